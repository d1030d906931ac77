// Stand-in for the service framework that the GM service was written against: log, JSON,
// config file, service loop with typed console commands, service base and service manager.
// Written small from its callers in src/.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MiviRen
{
    /// <summary>
    /// Console log: one line with time, level, thread name and message.
    /// </summary>
    public static class Log
    {
        static void Write(string level, string tag, string format, object[] args)
        {
            var text = args == null || args.Length == 0 ? format : string.Format(format, args);
            var thread = Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString();
            var prefix = tag == null ? "" : "[" + tag + "] ";
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}{4}", DateTime.Now, level, thread, prefix, text);
        }

        public static void Debug(string format, params object[] args) { Write("DEBUG", null, format, args); }
        public static void Info(string format, params object[] args) { Write("INFO", null, format, args); }
        public static void Warning(string format, params object[] args) { Write("WARN", null, format, args); }
        public static void Error(string format, params object[] args) { Write("ERROR", null, format, args); }
        public static void Fatal(string format, params object[] args) { Write("FATAL", null, format, args); }
        public static void DebugTag(string tag, string format, params object[] args) { Write("DEBUG", tag, format, args); }
        public static void InfoTag(string tag, string format, params object[] args) { Write("INFO", tag, format, args); }
        public static void WarnTag(string tag, string format, params object[] args) { Write("WARN", tag, format, args); }
        public static void ErrorTag(string tag, string format, params object[] args) { Write("ERROR", tag, format, args); }
    }

    /// <summary>
    /// JSON through Newtonsoft.Json; public fields are written.
    /// </summary>
    public static class JSON
    {
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static object Parse(string text)
        {
            return JsonConvert.DeserializeObject(text);
        }
    }

    /// <summary>
    /// Settings of type T kept in a JSON file.
    /// </summary>
    public static class Configuration<T> where T : new()
    {
        public static T AppSettings = new T();

        public static bool Load(string path)
        {
            try
            {
                AppSettings = JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T();
                Log.Info("config loaded: {0}", path);
                return true;
            }
            catch (Exception e)
            {
                Log.Warning("config {0} not loaded: {1}", path, e.Message);
                return false;
            }
        }

        public static void Save(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(AppSettings, Formatting.Indented));
            Log.Info("config written: {0}", path);
        }
    }

    /// <summary>
    /// The service loop: work posted from any thread runs one item at a time on the thread that
    /// calls Run, until Exit.
    /// </summary>
    public class ServiceContext : SynchronizationContext
    {
        readonly BlockingCollection<Tuple<SendOrPostCallback, object>> _queue = new BlockingCollection<Tuple<SendOrPostCallback, object>>();

        public ServiceContext()
        {
            SetSynchronizationContext(this);
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _queue.Add(Tuple.Create(d, state));
        }

        public void Exit()
        {
            _queue.Add(Tuple.Create<SendOrPostCallback, object>(null, null));
        }

        public void Run()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                var work = _queue.Take();
                if (work.Item1 == null) break;
                work.Item1(work.Item2);
            }
        }

        /// <summary>
        /// Reads commands from the console, one a line: a method of commandType by name and its
        /// arguments split on spaces (double quotes keep spaces). "exit" ends Run.
        /// </summary>
        public void LaunchCmdline(Type commandType, object target)
        {
            var thread = new Thread(() =>
            {
                string read;
                while ((read = Console.ReadLine()) != null)
                {
                    var line = read.Trim();
                    if (line.Length == 0) continue;
                    if (line == "exit")
                    {
                        Exit();
                        break;
                    }
                    Post(_ => RunCommand(commandType, target, line), null);
                }
            });
            thread.IsBackground = true;
            thread.Name = "Cmdline";
            thread.Start();
        }

        static void RunCommand(Type commandType, object target, string line)
        {
            var words = Utils.SplitKeepQuoted(line, ' ').Where(w => w.Length > 0).ToArray();
            var method = commandType.GetMethods().FirstOrDefault(m => string.Equals(m.Name, words[0], StringComparison.OrdinalIgnoreCase));
            if (method == null)
            {
                Log.Error("unknown command: {0}", words[0]);
                return;
            }
            var parameters = method.GetParameters();
            if (parameters.Length != words.Length - 1)
            {
                Log.Error("{0} takes {1} arguments, got {2}", method.Name, parameters.Length, words.Length - 1);
                return;
            }
            Log.Info("command: {0}", line);
            try
            {
                var args = parameters.Select((p, i) => Convert.ChangeType(words[i + 1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
                method.Invoke(target, args);
            }
            catch (Exception e)
            {
                Log.Error("command {0} failed: {1}", method.Name, (e.InnerException ?? e).Message);
            }
        }
    }

    [Flags]
    public enum ProtocolFlag
    {
    }

    public enum ServiceStatus
    {
        Opened,
    }

    public static class ErrorCode
    {
        public const int LackOfParameter = 1;
    }

    /// <summary>
    /// An error that the web service answers as {"error": Code, "message": Message}.
    /// </summary>
    public class ServiceException : Exception
    {
        public int Code { get; private set; }

        public ServiceException(int code, string message) : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Base of a service: made under a ServiceContext, which runs its work.
    /// </summary>
    public abstract class ServiceBase
    {
        public ServiceContext Context { get; private set; }

        protected ServiceBase(ProtocolFlag flags)
        {
            Context = SynchronizationContext.Current as ServiceContext;
        }

        protected void UpdateStatus(ServiceStatus status)
        {
            Log.Info("service status: {0}", status);
        }

        protected Task ConnectServiceManager(string uri, int port, string sessionId, Action connected)
        {
            ServiceManager.Target = string.Format("{0}:{1} session {2}", uri, port, sessionId);
            Log.Info("service manager: {0}", ServiceManager.Target);
            connected?.Invoke();
            return Task.CompletedTask;
        }

        public void Close()
        {
            Log.Info("service closed");
        }
    }

    /// <summary>
    /// Stand-in for the service manager, the server that commands the game servers; it is not
    /// rebuilt here: a broadcast is only logged with what would be sent.
    /// </summary>
    public static class ServiceManager
    {
        public static string Target;

        public static void Broadcast(string name, string json)
        {
            Log.InfoTag("ServiceManager", "broadcast {0} to {1}: {2}", name, Target ?? "(not connected)", json);
        }
    }
}
