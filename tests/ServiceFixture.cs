/*
 * Resets and seeds the databases the service reads, starts the built service as a child dotnet
 * process, and gives the tests helpers to call it over HTTP and to read or write the databases
 * directly. The constructor empties every table, seeds five accounts, registers two game servers
 * on the two game databases and adds three players. It then launches the service on a free port by
 * typing commands to its console, waits for the opened status and signs in four of the accounts.
 * Console output collects in a locked buffer that Log reads. xUnit builds one instance for the
 * "service" collection and disposes it at the end, which tells the service to exit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ManagementService.Tests;

/// <summary>
/// Starts the built service as Program.Main runs it, against the GM database and two game
/// databases that tests/run.sh prepares (game servers 1 and 2), and signs in one account a role.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    /// <summary>
    /// The GM_TEST_DB environment variable can replace the GM database name.
    /// </summary>
    public static readonly string GmDb = Environment.GetEnvironmentVariable("GM_TEST_DB") ?? "gm_test";
    public static readonly string[] GameDbs = { "game_test1", "game_test2" };
    public static string Conn(string db) => $"Server=127.0.0.1;Database={db};Uid=gm;Pwd=gm";
    public static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
    /// <summary>
    /// The service DLL is found in src/bin under the name of the folder above the test output
    /// folder, so it comes from the same build configuration as the tests.
    /// </summary>
    static readonly string Dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0/ManagementService.dll"));
    /// <summary>
    /// GBK is not among .NET's default encodings; the static constructor registers the code-pages
    /// provider before GetEncoding, which would otherwise throw.
    /// </summary>
    static readonly Encoding Gbk;

    /// <summary>
    /// Each fixture gets a fresh temporary working directory for the service.
    /// </summary>
    public readonly string WorkDir = Directory.CreateTempSubdirectory("gm").FullName;
    public readonly string Url;
    public readonly string Admin, Ops, Yw, Ro;
    readonly HttpClient _http = new HttpClient();
    readonly Process _service;
    readonly StringBuilder _log = new StringBuilder();

    static ServiceFixture()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Gbk = Encoding.GetEncoding("GBK");
    }

    public ServiceFixture()
    {
        foreach (var db in GameDbs.Prepend(GmDb))
        {
            foreach (var table in Rows(db, "show tables").Select(r => (string)r.Values.First()))
            {
                // Monthly operation-log tables are dropped because tests create them; every other
                // table is truncated so its schema stays.
                Exec(db, table.StartsWith("t_operation_log_") ? $"drop table {table}" : $"truncate table {table}");
            }
        }
        // Account types run from 4 down to 0; pw, with type 1, is seeded but never signed in.
        foreach (var (account, type) in new[] { ("admin", 4), ("ops", 3), ("yw", 2), ("ro", 0), ("pw", 1) })
        {
            // The stored hash is md5 of the account followed by a fixed suffix. Login defaults the
            // password to the account name, which this seeding must match.
            Exec(GmDb, "insert into gm_account(account,name,type,password) values(@p0,@p1,@p2,md5(concat(@p0,'YOUR_SALT_HERE')))",
                account, char.ToUpper(account[0]) + account.Substring(1), type);
        }
        for (var i = 0; i < 2; i++)
        {
            Exec(GmDb, "insert into gm_game_server(sid,symbol,name,connectionString,openTime) values(@p0,@p1,@p2,@p3,now())",
                i + 1, "s" + (i + 1), "S" + (i + 1), Conn(GameDbs[i]));
        }
        var today = DateTime.Today;
        // Server index 0 is sid 1, so Alice and Bob belong to sid 1 and Carol to sid 2.
        SeedPlayer(0, 101, "Alice", 10, 50, DateTime.Now, today.AddSeconds(1), "[1001,1002]");
        SeedPlayer(0, 102, "Bob", 20, 80, DateTime.Now.AddDays(-30), today.AddDays(-1).AddHours(1), "{\"a\":1}");
        SeedPlayer(1, 201, "Carol", 10, 10, DateTime.Now, today.AddSeconds(1), "[]");
        foreach (var (account, platform, pid, sid) in new[] { ("qq:alice", 1, 101, 1), ("qq:bob", 1, 102, 1), ("wx:carol", 2, 201, 2) })
        {
            // These rows link an account string and platform number to the pid and sid of the
            // players seeded above.
            Exec(GmDb, "insert into t_account values(@p0,@p1,@p2,@p3,'2026-01-01 10:00:00')", account, platform, pid, sid);
        }

        var port = FreePort();
        Url = $"http://127.0.0.1:{port}/";
        Directory.CreateDirectory(Path.Combine(WorkDir, "www"));
        File.WriteAllText(Path.Combine(WorkDir, "www", "index.html"), "<h1>GM</h1>");
        // Commands are typed in this order: GM connection string, item table, launch on the URL
        // with the www folder, then the service-manager connection.
        _service = Start(WorkDir, _log,
            "SetConnectionString " + Conn(GmDb),
            "LoadItems " + Path.Combine(Data, "items.csv"),
            $"Launch {Url} {Path.Combine(WorkDir, "www")}",
            "ConnectServiceManager 127.0.0.1 9100 test-session");
        // Polls up to 100 times, 100 ms apart, for the opened line; the wait ends without an
        // assertion if the line never shows.
        for (var i = 0; i < 100 && !Log.Contains("service status: Opened"); i++) Thread.Sleep(100);
        Admin = Login("admin");
        Ops = Login("ops");
        Yw = Login("yw");
        Ro = Login("ro");
    }

    void SeedPlayer(int server, int pid, string name, int level, int n3, DateTime lastActive, DateTime registered, string items)
    {
        var sid = server + 1;
        Exec(GameDbs[server], "insert into t_player(sid,pid,name,level,n3,lastActive,vipExpired) values(@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
            sid, pid, name, level, n3, lastActive.ToString("yyyy-MM-dd HH:mm:ss"), registered.ToString("yyyy-MM-dd HH:mm:ss"));
        Exec(GameDbs[server], "insert into t_player_storage values(@p0,@p1,@p2)", sid, pid, items);
    }

    static int FreePort()
    {
        // Binding to port 0 lets the system choose a free port, which is read and released for the
        // service to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Runs the service in workDir with its console output in log, and types the commands.
    /// </summary>
    public static Process Start(string workDir, StringBuilder log, params string[] commands)
    {
        var info = new ProcessStartInfo("dotnet", $"\"{Dll}\"")
        {
            WorkingDirectory = workDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        var process = Process.Start(info);
        // Output handlers run on other threads, so every append locks the builder, and Log takes
        // the same lock.
        process.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // All commands are written at once and flushed so the service reads them without waiting.
        foreach (var command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
        return process;
    }

    public string Log
    {
        get { lock (_log) return _log.ToString(); }
    }

    public string Login(string account, string password = null)
    {
        return (string)Result("AuthProtocol/login", new { name = account, password = password ?? account })["session"];
    }

    static Dictionary<string, string> Form(object args)
    {
        // Reads each property of the anonymous argument object as a form field, converted with the
        // invariant culture so numbers do not depend on the machine's locale.
        return args.GetType().GetProperties().ToDictionary(p => p.Name, p => Convert.ToString(p.GetValue(args), System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// POSTs the arguments as a form, as the GM web client does; gives the whole JSON reply.
    /// </summary>
    public JObject Call(string method, object args)
    {
        var reply = _http.PostAsync(Url + method, new FormUrlEncodedContent(Form(args))).Result;
        return JObject.Parse(reply.Content.ReadAsStringAsync().Result);
    }

    /// <summary>
    /// The result of a call that must not fail.
    /// </summary>
    public JToken Result(string method, object args)
    {
        var reply = Call(method, args);
        // A reply without an error key counts as success; on failure the whole reply becomes the
        // assertion message.
        Assert.True(reply["error"] == null, reply.ToString());
        return reply["result"];
    }

    /// <summary>
    /// Downloads an export; the text of the file, decoded as GBK unless utf8.
    /// </summary>
    public string Download(string method, object args, bool utf8 = false)
    {
        var reply = _http.PostAsync(Url + method, new FormUrlEncodedContent(Form(args))).Result;
        // An export must come back as application/csv, or the download fails before decoding.
        Assert.Equal("application/csv", reply.Content.Headers.ContentType?.MediaType);
        return (utf8 ? Encoding.UTF8 : Gbk).GetString(reply.Content.ReadAsByteArrayAsync().Result);
    }

    /// <summary>
    /// Uploads one file as a browser does (multipart, the file the only part), the arguments in
    /// the query string.
    /// </summary>
    public JObject Upload(string method, object args, string fileName, byte[] file)
    {
        // Arguments go in the escaped query string, because the body holds only the file.
        var query = string.Join("&", Form(args).Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value ?? "")));
        var body = new MemoryStream();
        var head = Encoding.UTF8.GetBytes($"--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{fileName}\"\r\nContent-Type: text/csv\r\n\r\n");
        var tail = Encoding.UTF8.GetBytes("\r\n--XyZ--\r\n");
        body.Write(head);
        body.Write(file);
        body.Write(tail);
        var content = new ByteArrayContent(body.ToArray());
        // The multipart header with the XyZ boundary used in head and tail is set by hand, since
        // the body is built as raw bytes.
        content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=XyZ");
        var reply = _http.PostAsync(Url + method + "?" + query, content).Result;
        return JObject.Parse(reply.Content.ReadAsStringAsync().Result);
    }

    public static byte[] DataFile(string name) => File.ReadAllBytes(Path.Combine(Data, name));

    public static string GbkText(byte[] bytes) => Gbk.GetString(bytes);

    public static byte[] GbkBytes(string text) => Gbk.GetBytes(text);

    public static int Exec(string db, string sql, params object[] args)
    {
        using var conn = new MySqlConnection(Conn(db));
        conn.Open();
        var command = new MySqlCommand(sql, conn);
        // Arguments bind to @p0, @p1 and so on in order; each call opens and closes its own
        // connection.
        for (var i = 0; i < args.Length; i++) command.Parameters.AddWithValue("p" + i, args[i]);
        return command.ExecuteNonQuery();
    }

    public static List<Dictionary<string, object>> Rows(string db, string sql, params object[] args)
    {
        using var conn = new MySqlConnection(Conn(db));
        conn.Open();
        var command = new MySqlCommand(sql, conn);
        for (var i = 0; i < args.Length; i++) command.Parameters.AddWithValue("p" + i, args[i]);
        using var reader = command.ExecuteReader();
        var rows = new List<Dictionary<string, object>>();
        while (reader.Read())
        {
            // Each row maps column name to value, as returned by the reader.
            rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue));
        }
        return rows;
    }

    /// <summary>
    /// Asserts the row's columns named in expected hold its values.
    /// </summary>
    public static void Has(Dictionary<string, object> row, object expected)
    {
        foreach (var p in expected.GetType().GetProperties()) Assert.Equal(p.GetValue(expected), row[p.Name]);
    }

    /// <summary>
    /// Returns the first column of the first row, or null if there are no rows; MySQL counts come
    /// back as long, hence the 0L and 2L in the tests.
    /// </summary>
    public static object Scalar(string db, string sql, params object[] args) => Rows(db, sql, args).Select(r => r.Values.First()).FirstOrDefault();

    /// <summary>
    /// Waits for work the service finishes after it has replied.
    /// </summary>
    public static void Eventually(Func<bool> done)
    {
        // Retries up to 50 times, 100 ms apart, then asserts one last time.
        for (var i = 0; i < 50 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    public void Dispose()
    {
        _service.StandardInput.WriteLine("exit");
        _service.StandardInput.Flush();
        // The service gets 10 seconds to exit after the exit command before it is killed.
        if (!_service.WaitForExit(10000)) _service.Kill();
    }
}

/// <summary>
/// Test classes marked [Collection("service")] share this one fixture and do not run in parallel
/// with each other.
/// </summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>
{
}
