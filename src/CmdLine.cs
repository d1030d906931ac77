/*
 * Declares a callback that reports an integer progress value, and an interface for connecting,
 * launching and loading servers and items.
 */
using System.Threading.Tasks;

namespace MiviRen
{
    public delegate void SetProgressDelegate(int value);

    interface ICmdLine
    {


        Task ConnectServiceManager(string uri, int port , string sessionId);
        void Launch(string host, string folder);

        void SetConnectionString(string str);
        void LoadServers();
        void LoadItems(string fn);
    }
}
