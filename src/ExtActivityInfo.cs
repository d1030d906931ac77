/*
 * Extends ActivityInfo with one public string field named content.
 */
namespace MiviRen
{
    class ExtActivityInfo : ActivityInfo
    {
        public string content;
    }
}
