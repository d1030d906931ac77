// Stand-in for the web service framework that the GM service was written against: an
// HttpListener that serves the protocol methods of a service as JSON and the files of a folder.
// Written small from its callers in src/; the wire format is written down in README.md.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiviRen
{
    public enum WSMessageFormat
    {
        JSON,
        JSON_GZIP,
        MultipartFormData,
    }

    /// <summary>
    /// One part of a multipart/form-data body: its bytes and the values of its Content-Disposition
    /// header (name, filename).
    /// </summary>
    public class MultipartFormData
    {
        public byte[] Data;
        public Dictionary<string, string> Arguments = new Dictionary<string, string>();

        public static List<MultipartFormData> Parse(string boundary, byte[] body)
        {
            var parts = new List<MultipartFormData>();
            var mark = Encoding.ASCII.GetBytes(boundary);
            var at = IndexOf(body, mark, 0);
            while (at >= 0)
            {
                var start = at + mark.Length;
                if (start + 1 >= body.Length || (body[start] == '-' && body[start + 1] == '-')) break;
                var next = IndexOf(body, mark, start);
                if (next < 0) break;
                var headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headerEnd < 0 || headerEnd > next) break;
                var part = new MultipartFormData();
                foreach (var line in Encoding.UTF8.GetString(body, start, headerEnd - start).Split("\r\n"))
                {
                    if (!line.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var pair in line.Substring(20).Split(';'))
                    {
                        var kv = pair.Split('=', 2);
                        if (kv.Length == 2) part.Arguments[kv[0].Trim()] = kv[1].Trim().Trim('"');
                    }
                }
                var dataStart = headerEnd + 4;
                part.Data = body[dataStart..(next - 2)];
                parts.Add(part);
                at = next;
            }
            return parts;
        }

        static int IndexOf(byte[] data, byte[] value, int from)
        {
            var at = data.AsSpan(from).IndexOf(value);
            return at < 0 ? -1 : at + from;
        }
    }

    /// <summary>
    /// One request to a protocol method and its reply.
    /// </summary>
    public class WebServiceContext
    {
        public HttpListenerRequest Request { get; private set; }
        public HttpListenerResponse Response { get; private set; }
        public NameValueCollection QueryString { get; private set; }
        public byte[] RawRequestBody { get; private set; }
        public WSMessageFormat RequestFormat { get; private set; }
        internal bool Closed { get; private set; }

        public WebServiceContext(HttpListenerContext http, byte[] body)
        {
            Request = http.Request;
            Response = http.Response;
            QueryString = HttpUtility.ParseQueryString(Request.Url.Query);
            RawRequestBody = body;
            if ((Request.ContentType ?? "").StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                RequestFormat = WSMessageFormat.MultipartFormData;
            }
            else if (string.Equals(Request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            {
                RequestFormat = WSMessageFormat.JSON_GZIP;
            }
        }

        public void SendResult(object value)
        {
            Send(new Dictionary<string, object> { { "result", value } });
        }

        public void SendException(ServiceException error)
        {
            Send(new Dictionary<string, object> { { "error", error.Code }, { "message", error.Message } });
        }

        internal void Send(object reply)
        {
            Closed = true;
            var bytes = Encoding.UTF8.GetBytes(JSON.Serialize(reply));
            Response.ContentType = "application/json; charset=utf-8";
            Response.ContentLength64 = bytes.Length;
            Response.OutputStream.Write(bytes, 0, bytes.Length);
            Close();
        }

        public void Close()
        {
            Closed = true;
            Response.Close();
        }

        /// <summary>
        /// The request's arguments by name: the query string, then a form-urlencoded or JSON body.
        /// </summary>
        internal Dictionary<string, string> Arguments()
        {
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in QueryString.AllKeys.Where(k => k != null)) args[key] = QueryString[key];
            if (RequestFormat == WSMessageFormat.MultipartFormData || RawRequestBody.Length == 0) return args;
            var bytes = RawRequestBody;
            if (RequestFormat == WSMessageFormat.JSON_GZIP)
            {
                using (var unzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
                using (var text = new MemoryStream())
                {
                    unzip.CopyTo(text);
                    bytes = text.ToArray();
                }
            }
            var body = Encoding.UTF8.GetString(bytes).Trim();
            if (body.StartsWith("{"))
            {
                foreach (var p in JObject.Parse(body).Properties())
                {
                    args[p.Name] = p.Value.Type == JTokenType.Null ? null : p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None);
                }
            }
            else
            {
                var form = HttpUtility.ParseQueryString(body);
                foreach (var key in form.AllKeys.Where(k => k != null)) args[key] = form[key];
            }
            return args;
        }
    }

    /// <summary>
    /// Serves GET or POST /{Protocol}/{method} for each I{Protocol}Impl interface of the added
    /// service, and the files of the added folder for any other path. Requests run on the
    /// service's ServiceContext, one at a time.
    /// </summary>
    public class WebServiceHolder
    {
        readonly HttpListener _listener = new HttpListener();
        readonly Dictionary<string, MethodInfo> _methods = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        ServiceBase _service;
        string _folder;

        public void AddHostUrl(string url)
        {
            _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
        }

        public void AddService(ServiceBase service)
        {
            _service = service;
            foreach (var type in service.GetType().GetInterfaces().Where(t => t.Name.StartsWith("I") && t.Name.EndsWith("ProtocolImpl")))
            {
                var protocol = type.Name.Substring(1, type.Name.Length - 5);
                foreach (var method in type.GetMethods())
                {
                    _methods["/" + protocol + "/" + method.Name] = method;
                }
            }
        }

        public void AddFolder(string folder)
        {
            _folder = Path.GetFullPath(folder);
        }

        public void Launch()
        {
            _listener.Start();
            Log.Info("webservice listening on {0}", string.Join(", ", _listener.Prefixes));
            var thread = new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var http = _listener.GetContext();
                        var body = new MemoryStream();
                        http.Request.InputStream.CopyTo(body);
                        _service.Context.Post(_ => Handle(http, body.ToArray()), null);
                    }
                    catch (Exception e)
                    {
                        Log.Error("webservice: {0}", e.Message);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Name = "WebService";
            thread.Start();
        }

        void Handle(HttpListenerContext http, byte[] body)
        {
            try
            {
                Serve(http, body);
            }
            catch (Exception e)
            {
                Log.Error("webservice: {0} {1}", http.Request.Url.AbsolutePath, e.Message);
            }
        }

        void Serve(HttpListenerContext http, byte[] body)
        {
            MethodInfo method;
            if (!_methods.TryGetValue(http.Request.Url.AbsolutePath.TrimEnd('/'), out method))
            {
                SendFile(http);
                return;
            }
            var ctx = new WebServiceContext(http, body);
            try
            {
                var args = ctx.Arguments();
                var values = method.GetParameters().Select((p, i) => i == 0 ? ctx : Bind(p.ParameterType, args.TryGetValue(p.Name, out var v) ? v : null)).ToArray();
                var result = method.Invoke(_service, values);
                if (!ctx.Closed) ctx.SendResult(result);
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException) e = e.InnerException;
                var error = e as ServiceException;
                if (error == null) Log.Error("{0} failed: {1}\n{2}", method.Name, e.Message, e.StackTrace);
                if (ctx.Closed) return;
                if (error != null) ctx.SendException(error);
                else ctx.Send(new Dictionary<string, object> { { "error", -1 }, { "message", e.Message } });
            }
        }

        /// <summary>
        /// A missing text argument is "", a missing or empty nullable is null, a missing number
        /// or bool is 0/false.
        /// </summary>
        static object Bind(Type type, string value)
        {
            if (type == typeof(string)) return value ?? "";
            var inner = Nullable.GetUnderlyingType(type);
            if (string.IsNullOrEmpty(value)) return inner != null ? null : Activator.CreateInstance(type);
            var target = inner ?? type;
            if (target == typeof(bool)) return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        void SendFile(HttpListenerContext http)
        {
            var response = http.Response;
            var path = HttpUtility.UrlDecode(http.Request.Url.AbsolutePath).TrimStart('/');
            var file = _folder == null ? null : Path.GetFullPath(Path.Combine(_folder, path.Length == 0 ? "index.html" : path));
            if (file == null || !file.StartsWith(_folder) || !File.Exists(file))
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            var types = new Dictionary<string, string> { { ".html", "text/html" }, { ".js", "application/javascript" }, { ".css", "text/css" }, { ".json", "application/json" } };
            response.ContentType = types.TryGetValue(Path.GetExtension(file), out var type) ? type : "application/octet-stream";
            var bytes = File.ReadAllBytes(file);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
