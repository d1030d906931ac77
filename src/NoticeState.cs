/*
 * Four notice states numbered 0 to 3, New through Ended.
 */
namespace MiviRen
{
    enum NoticeState : int
    {
        New = 0,
        Modified,
        Started,
        Ended
    }
}
