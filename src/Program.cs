/*
 * Entry point of the management service: registers code-page encodings, installs a last-chance
 * handler for unhandled exceptions, loads ManagementService.cfg or writes it when loading fails,
 * then runs ManagementService together with its console commands until the context exits.
 */
using System;
using System.Text;
using System.Threading;

namespace MiviRen
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Needed before any Encoding.GetEncoding("GBK") call, such as the one in the CSV
            // export.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var context = new ServiceContext();

            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                var ex = (Exception)e.ExceptionObject;

                // Each inner exception is logged on the way down, and the innermost one is then
                // reported as Fatal before the context is told to exit.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                    Log.Error("Error message: {0}\n\tCall Stack:{1}", ex.Message, ex.StackTrace);
                }

                Log.Fatal("UnhandledException. Error message: {0}\n\tCall Stack:{1}\n\n", ex.Message, ex.StackTrace);
                context.Exit();
            };

            try
            {
                Console.InputEncoding = Encoding.UTF8;
                Console.OutputEncoding = Encoding.UTF8;

                // When Load returns false, Save writes ManagementService.cfg, so the file exists
                // on the next start.
                if (!Configuration<AppSetting>.Load("ManagementService.cfg"))
                {
                    Configuration<AppSetting>.Save("ManagementService.cfg");
                }

                Thread.CurrentThread.Name = "Main";

                var service = new ManagementService(default(ProtocolFlag));
                context.LaunchCmdline(typeof(ICmdLine), service);
                context.Run();

                Log.Info("service exit");
                service.Close();
            }
            catch (Exception error)
            {
                Log.Error("service failed. error:{0}", error.Message);
            }
        }
    }
}
