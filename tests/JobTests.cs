/*
 * End-to-end tests that drive the running management service over HTTP, one test per group of API
 * calls. Each test checks both the JSON replies and the rows that land in the GM database and in
 * the two game databases. Every call goes through the shared fixture held in gm: its Result, Call,
 * Upload and Download helpers post anonymous argument objects. Exec, Rows and Scalar seed and
 * inspect the databases directly. Many tests clear the tables they touch first, so counts and
 * orderings are exact. They rely on players 101 and 102 on server 1 and 201 on server 2, which no
 * test here inserts.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static ManagementService.Tests.ServiceFixture;

namespace ManagementService.Tests;

/// <summary>
/// One test a job of the GM API, called over HTTP on the started service.
/// </summary>
[Collection("service")]
public class JobTests
{
    /// <summary>
    /// The fixture handed to the constructor by xUnit; every test reaches the service, its log, its
    /// sessions and the database helpers through it.
    /// </summary>
    readonly ServiceFixture gm;
    /// <summary>
    /// Read once for the class and reused by every activity upload; tests compare stored content
    /// with GbkText of these same bytes rather than with the raw file.
    /// </summary>
    static readonly byte[] SevenLogin = DataFile("1_七日登陆.csv");
    /// <summary>
    /// The first two entries of GameDbs, treated as the databases of servers 1 and 2; Job04 expects
    /// the first server item's connection string to be Conn(Game1).
    /// </summary>
    static readonly string Game1 = GameDbs[0], Game2 = GameDbs[1];

    public JobTests(ServiceFixture fixture)
    {
        gm = fixture;
    }

    /// <summary>
    /// Formats a time as yyyy-MM-dd HH:mm:ss, the text the tests pass in startTime, endTime and
    /// similar fields. Fractions of a second are dropped, so T(DateTime.Today) ends in 00:00:00,
    /// and its first 10 characters are the date that replies show in their time field (see Job23).
    /// </summary>
    internal static string T(DateTime time) => time.ToString("yyyy-MM-dd HH:mm:ss");

    [Fact]
    public void Job01_StartsFromConfigAndTypedCommands()
    {
        // These lines come from the fixture's own instance, which wrote the config file when it
        // started.
        Assert.Contains("config written: ManagementService.cfg", gm.Log);
        Assert.Contains("service manager: 127.0.0.1:9100 session test-session", gm.Log);
        // The web root serves static files, and index.html comes back verbatim.
        Assert.Equal("<h1>GM</h1>", new HttpClient().GetStringAsync(gm.Url + "index.html").Result);

        var log = new StringBuilder();
        // A second instance runs in the same working directory with four console commands: an
        // unknown one, LoadServers with two arguments although it takes none, a valid LoadServers
        // and exit. Unlike the first start, it is expected to log "config loaded" for the same
        // file.
        var second = Start(gm.WorkDir, log, "NoSuchCommand 1", "LoadServers 1 2", "LoadServers", "exit");
        // The timed wait bounds the test at 20 seconds if exit is never processed. The untimed
        // wait that follows also lets asynchronously redirected output finish reaching the log
        // before it is read.
        Assert.True(second.WaitForExit(20000));
        second.WaitForExit();
        var text = log.ToString();
        Assert.Contains("config loaded: ManagementService.cfg", text);
        // Bad commands are reported and skipped: the instance keeps reading and still runs
        // LoadServers and exit after them.
        Assert.Contains("unknown command: NoSuchCommand", text);
        Assert.Contains("LoadServers takes 0 arguments, got 2", text);
        Assert.Contains("command: LoadServers", text);
        Assert.Contains("service exit", text);
    }

    [Fact]
    public void Job02_SignIn()
    {
        // The session from signing in is checked by verify, which echoes the account and its type.
        var session = gm.Login("pw");
        var user = gm.Result("AuthProtocol/verify", new { session });
        Assert.Equal("pw", (string)user["account"]);
        Assert.Equal(1, (int)user["type"]);
        // A successful login also records lastLogin on the gm_account row.
        Assert.NotNull(Scalar(GmDb, "select lastLogin from gm_account where account='pw'"));

        // Call returns the whole reply, so the refusal message for a wrong old password can be
        // read from its message field.
        Assert.Equal("旧密码错误", (string)gm.Call("AuthProtocol/changePassword", new { session, oldPwd = "x", newPwd = "pw2" })["message"]);
        Assert.True((bool)gm.Result("AuthProtocol/changePassword", new { session, oldPwd = "pw", newPwd = "pw2" }));
        // After the change the old password is refused and the new one is accepted.
        Assert.Equal("密码错误", (string)gm.Call("AuthProtocol/login", new { name = "pw", password = "pw" })["message"]);
        gm.Login("pw", "pw2");
        // Exactly one password-change entry is expected in gm_operation for this account, written
        // under the name Pw.
        Assert.Equal(1L, Scalar(GmDb, "select count(*) from gm_operation where operation='修改密码' and name='Pw'"));
    }

    [Fact]
    public void Job03_GmAccounts()
    {
        var session = gm.Admin;
        // Two accounts are created with types 3 and 0; the listing reports the stored type, and u1
        // can sign in with the password it was given.
        gm.Result("UserProtocol/addUser", new { session, account = "u1", type = 3, name = "User1", pwd = "p1" });
        gm.Result("UserProtocol/addUser", new { session, account = "u2", type = 0, name = "User2", pwd = "p2" });
        var users = (JArray)gm.Result("UserProtocol/users", new { session });
        Assert.Equal(3, (int)users.Single(u => (string)u["account"] == "u1")["type"]);
        gm.Login("u1", "p1");

        // After resetPassword, sign-in uses the new password.
        gm.Result("UserProtocol/resetPassword", new { session, account = "u1", pwd = "new" });
        gm.Login("u1", "new");
        // removeUser deletes the account row rather than hiding it: it is gone both from the
        // listing and from gm_account.
        gm.Result("UserProtocol/removeUser", new { session, account = "u2" });
        users = (JArray)gm.Result("UserProtocol/users", new { session });
        Assert.DoesNotContain(users, u => (string)u["account"] == "u2");
        Assert.Equal(0L, Scalar(GmDb, "select count(*) from gm_account where account='u2'"));
    }

    [Fact]
    public void Job04_GameServers()
    {
        var session = gm.Ops;
        // Servers 1 and 2 are already configured when the test starts, and the second one's name
        // is S2.
        Assert.Equal(new[] { 1, 2 }, gm.Result("ServerProtocol/ids", new { session }).ToObject<int[]>());
        Assert.Equal("S2", (string)gm.Result("ServerProtocol/getServerDatas", new { session })[1]["name"]);
        Assert.Equal(Conn(Game1), (string)gm.Result("ServerProtocol/getServerItems", new { session })[0]["connectionString"]);

        // addServer replies with the server list, from which the new row is picked by sid; later
        // calls address it by that row's id, not by its sid.
        var added = gm.Result("ServerProtocol/addServer", new { session, sid = 3, symbol = "s3", name = "S3", path = "/s3", clientURL = "http://c3", connection = Conn(Game1), agentPrefix = "a3", openTime = "2026-12-01 10:00:00", showSdk = "1" });
        var id = (int)added.Single(s => (int)s["sid"] == 3)["id"];
        // Most fields are sent empty; the row check below reads back only name, clientURL and
        // openTime.
        Assert.True((bool)gm.Result("ServerProtocol/modifyServer", new { session, id, sid = 3, symbol = "", name = "S3b", path = "", clientURL = "http://c3b", connection = "", agentPrefix = "", openTime = "", showSdk = "" }));
        // modifyServerOpen sends an empty name, yet the stored name stays S3b, so empty fields
        // here leave the row's values alone.
        Assert.True((bool)gm.Result("ServerProtocol/modifyServerOpen", new { session, id, sid = 3, name = "", openTime = "2027-01-02 03:04:05", showSdk = "" }));
        var row = Rows(GmDb, "select * from gm_game_server where sid=3").Single();
        Assert.Equal("S3b", row["name"]);
        Assert.Equal("http://c3b", row["clientURL"]);
        Assert.Equal(new DateTime(2027, 1, 2, 3, 4, 5), row["openTime"]);
        // The exported CSV quotes text fields, so the name appears in double quotes.
        Assert.Contains("\"S3b\"", gm.Download("ServerProtocol/exportServer", new { session, fn = "servers.csv" }));

        // After deletion the id list is back to the two original servers and no row with sid 3
        // remains.
        gm.Result("ServerProtocol/deleteServer", new { session, id });
        Assert.Equal(new[] { 1, 2 }, gm.Result("ServerProtocol/ids", new { session }).ToObject<int[]>());
        Assert.Equal(0L, Scalar(GmDb, "select count(*) from gm_game_server where sid=3"));
    }

    [Fact]
    public void Job05_CdKeyGifts()
    {
        var session = gm.Yw;
        Assert.True((bool)gm.Result("CDKeyProtocol/addCDKeyGift", new { session, serial = 10, name = "giftA", desc = "first", content = "1001;5|1002;1", tag = 1 }));
        Assert.True((bool)gm.Result("CDKeyProtocol/addCDKeyGift", new { session, serial = 11, name = "giftB", desc = "second", content = "1001;1", tag = 2 }));
        // Only the name gets a new value; desc, content and tag are sent empty, and the row check
        // shows desc and tag keep their earlier values "first" and 1.
        Assert.True((bool)gm.Result("CDKeyProtocol/modifyCDKeyGift", new { session, serial = 10, name = "giftA2", desc = "", content = "", tag = "" }));
        Has(Rows(GmDb, "select * from t_cdkey_reward where serial=10").Single(), new { name = "giftA2", desc = "first", tag = 1 });

        // The name filter matches part of a name, so "gift" finds giftA2 and giftB; the tag filter
        // picks out exactly one gift.
        Assert.Equal(2, gm.Result("CDKeyProtocol/queryCDKeyGift", new { session, name = "gift" }).Count());
        Assert.Equal("giftB", (string)gm.Result("CDKeyProtocol/queryCDKeyGift", new { session, tag = 2 }).Single()["name"]);
        Assert.Contains("\"giftA2\"", gm.Download("CDKeyProtocol/exportCDKeyGift", new { session, serial = 10, fileName = "gifts.csv" }));

        gm.Result("CDKeyProtocol/deleteCDKeyGift", new { session, serial = 11 });
        // Deleting serial 11 leaves one row, the modified serial 10.
        Assert.Equal(1L, Scalar(GmDb, "select count(*) from t_cdkey_reward"));
    }

    [Fact]
    public void Job06_CdKeys()
    {
        var session = gm.Ops;
        // The first upload comes from the data file; the second is built inline, each line holding
        // a key, a type and a serial.
        Assert.True((bool)gm.Upload("CDKeyProtocol/uploadCDKey", new { session }, "cdkeys.csv", DataFile("cdkeys.csv"))["result"]);
        Assert.True((bool)gm.Upload("CDKeyProtocol/uploadCDKey", new { session }, "more.csv", Encoding.ASCII.GetBytes("CCC-001,3,12\r\nCCC-002,3,12\r\n"))["result"]);
        // Five keys in total: the two inline lines plus three from cdkeys.csv.
        Assert.Equal(5L, Scalar(GmDb, "select count(*) from t_cd_key"));

        var groups = gm.Result("CDKeyProtocol/queryCDKey", new { session });
        // Without filters, queryCDKey groups keys by serial. For example, 10:1:2 is serial 10,
        // type 1, two keys, and the two inline keys form group 12:3:2.
        Assert.Equal(new[] { "10:1:2", "11:2:1", "12:3:2" }, groups.Select(g => $"{g["serial"]}:{g["type"]}:{g["count"]}"));
        // A code filter narrows the reply to the single group that holds that key.
        Assert.Equal(10, (int)gm.Result("CDKeyProtocol/queryCDKey", new { session, code = "AAA-002" }).Single()["serial"]);
        var csv = gm.Download("CDKeyProtocol/exportCDKey", new { session, serial = 12, fileName = "keys.csv" });
        Assert.Contains("\"CCC-001\"", csv);
        Assert.Contains("\"CCC-002\"", csv);

        // deleteCDKey removes every key of a serial and returns how many it removed: two for
        // serial 10, leaving 5 - 2 = 3.
        Assert.Equal(2, (int)gm.Result("CDKeyProtocol/deleteCDKey", new { session, serial = 10 }));
        Assert.Equal(3L, Scalar(GmDb, "select count(*) from t_cd_key"));
    }

    [Fact]
    public void Job07_AddActivitiesWithTable()
    {
        // Both game databases are cleared so the id-ordered name lists below are exact.
        Exec(Game1, "delete from t_activities");
        Exec(Game2, "delete from t_activities");
        var start = T(DateTime.Now.AddDays(1));
        var end = T(DateTime.Now.AddDays(3));
        // args is an anonymous object. The with expressions below copy it and change only the
        // named properties, so the second call keeps type, sort, p0 and the times.
        var args = new { session = gm.Ops, sid = 1, type = 1, name = "a1", sort = 1, p0 = 7, startTime = start, endTime = end };
        Assert.True((bool)gm.Upload("PlayerActivityProtocol/add", args, "1_七日登陆.csv", SevenLogin)["result"]);
        // Single-server calls write only to their sid's database: a1 lands on server 1 and a2 on
        // server 2.
        Assert.True((bool)gm.Upload("PlayerActivityProtocol/addActivityAsync", args with { sid = 2, name = "a2" }, "1_七日登陆.csv", SevenLogin)["result"]);
        // The batch call takes a comma list of sids and writes a3 to each of them, so both
        // databases end with it after their own activity.
        Assert.True((bool)gm.Upload("PlayerActivityProtocol/addActivityBatchAsync", new { session = gm.Ops, sids = "1,2", type = 1, name = "a3", sort = 2, p0 = 0, startTime = T(DateTime.Now.AddDays(10)), endTime = T(DateTime.Now.AddDays(12)) }, "1_七日登陆.csv", SevenLogin)["result"]);

        Assert.Equal(new[] { "a1", "a3" }, Rows(Game1, "select name from t_activities order by id").Select(r => r["name"]));
        Assert.Equal(new[] { "a2", "a3" }, Rows(Game2, "select name from t_activities order by id").Select(r => r["name"]));
        // The new row is expected with state 0, modify 1 and the uploaded file as its content.
        Has(Rows(Game1, "select * from t_activities where name='a1'").Single(), new { sid = 1, p0 = 7, state = 0, modify = 1, content = GbkText(SevenLogin) });
    }

    [Fact]
    public void Job08_ReadActivities()
    {
        Exec(Game1, "delete from t_activities");
        Exec(Game2, "delete from t_activities");
        // Three rows are seeded straight into the databases: r1 (server 1, type 1, state 0), r2
        // (server 1, type 2, state 1) and r3 (server 2, type 1, state 0).
        var insert = "insert into t_activities(sid,type,name,start,end,state,content) values(@p0,@p1,@p2,now(),now()+interval 1 day,@p3,'c')";
        Exec(Game1, insert, 1, 1, "r1", 0);
        Exec(Game1, insert, 1, 2, "r2", 1);
        Exec(Game2, insert, 2, 1, "r3", 0);
        var session = gm.Ops;

        // A sid filter counts only that server's rows (r1, r2), while a type filter alone counts
        // across both servers (r1, r3).
        Assert.Equal(2, (int)gm.Result("PlayerActivityProtocol/count", new { session, sid = 1 }));
        Assert.Equal(2, (int)gm.Result("PlayerActivityProtocol/count", new { session, type = 1 }));
        // state 0 picks r1 and r3 from both servers; start and count page through the result.
        Assert.Equal(new[] { "r1", "r3" }, gm.Result("PlayerActivityProtocol/get", new { session, state = 0, start = 0, count = 10 }).Select(a => (string)a["name"]));
        // With reverse the listing is read from the other end. r2 is second of three in either
        // direction, so start 1 with count 1 yields it.
        Assert.Equal(new[] { "r2" }, gm.Result("PlayerActivityProtocol/get", new { session, reverse = true, start = 1, count = 1 }).Select(a => (string)a["name"]));
        // The name filter matches the shared prefix r, and type 1 narrows it to r1 and r3.
        Assert.Equal(new[] { "r1", "r3" }, gm.Result("PlayerActivityProtocol/getActivityAsync", new { session, sids = "1,2", name = "r", type = 1 }).Select(a => (string)a["name"]));
        // The export for sids 1 holds both server-1 rows and nothing from server 2; its header
        // starts with the table's columns.
        var csv = gm.Download("PlayerActivityProtocol/exportCSV", new { session, sids = "1", fn = "activities.csv" });
        Assert.StartsWith("id,sid,type,name,", csv);
        Assert.Contains("\"r1\"", csv);
        Assert.Contains("\"r2\"", csv);
        Assert.DoesNotContain("\"r3\"", csv);
    }

    [Fact]
    public void Job09_ChangeActivities()
    {
        Exec(Game1, "delete from t_activities");
        Exec(Game2, "delete from t_activities");
        // One future activity per server with content 'old', so each later step can tell whether
        // content was replaced.
        var insert = "insert into t_activities(sid,type,name,start,end,state,content) values(@p0,1,@p1,now()+interval 1 day,now()+interval 2 day,0,'old')";
        Exec(Game1, insert, 1, "m1");
        Exec(Game2, insert, 2, "m2");
        // The int cast of a single scalar is exact because Game1 holds just one row here.
        var id = (int)Scalar(Game1, "select id from t_activities");
        var start = DateTime.Today.AddDays(2);
        // sort and p0 are sent empty, and the times move to midnight two days from today.
        var args = new { session = gm.Ops, type = 1, sid = 1, sort = "", p0 = "", name = "m1b", startTime = T(start), endTime = T(start.AddDays(3)) };
        Dictionary<string, object> Row(string db) => Rows(db, "select * from t_activities").Single();

        // This first modify carries no file, and the check below shows content stays 'old'.
        Assert.True((bool)gm.Result("PlayerActivityProtocol/modify", args));
        // Has compares only the listed columns, so start and end are checked against the exact
        // DateTime values that T formatted.
        Has(Row(Game1), new { name = "m1b", start, end = start.AddDays(3), content = "old" });
        // The same modify with a file attached also replaces content.
        Assert.True((bool)gm.Upload("PlayerActivityProtocol/modify", args with { name = "m1c" }, "1_七日登陆.csv", SevenLogin)["result"]);
        Has(Row(Game1), new { name = "m1c", content = GbkText(SevenLogin) });

        // The row is found by type 1 and sid 1, and sort "5" is stored as the number 5.
        Assert.True((bool)gm.Result("PlayerActivityProtocol/modifyActivityByTypeAsync", args with { sort = "5", name = "m1d" }));
        Has(Row(Game1), new { name = "m1d", sort = 5 });
        // Here the row is addressed by the id read above, and the new end is one day after start.
        Assert.True((bool)gm.Upload("PlayerActivityProtocol/modifyActivityByIdAsync", new { session = gm.Ops, id, sid = 1, p0 = 9, name = "m1e", startTime = T(start), endTime = T(start.AddDays(1)) }, "1_七日登陆.csv", SevenLogin)["result"]);
        Has(Row(Game1), new { name = "m1e", p0 = 9, end = start.AddDays(1) });
        // The batch call renames the type-1 activity on both servers. No file is attached, so
        // server 2 keeps its 'old' content.
        Assert.True((bool)gm.Result("PlayerActivityProtocol/modifyActivityByTypeBatchAsync", new { session = gm.Ops, type = 1, sids = "1,2", name = "mb", startTime = T(start), endTime = T(start.AddDays(4)) }));
        Has(Row(Game1), new { name = "mb" });
        Has(Row(Game2), new { name = "mb", content = "old" });
    }

    [Fact]
    public void Job09_DeleteActivities()
    {
        Exec(Game1, "delete from t_activities");
        Exec(Game2, "delete from t_activities");
        var insert = "insert into t_activities(sid,type,name,start,end,state) values(@p0,@p1,@p2,now(),now(),@p3)";
        foreach (var (type, state) in new[] { (1, 0), (2, 0), (3, 2), (4, 2), (5, 3) }) Exec(Game1, insert, 1, type, "d" + type, state);
        foreach (var (type, state) in new[] { (3, 2), (6, 1) }) Exec(Game2, insert, 2, type, "e" + type, state);
        // Looks up an id by name on server 1, where each name occurs once.
        int Id(string name) => (int)Scalar(Game1, "select id from t_activities where name=@p0", name);
        var session = gm.Ops;

        // Four single-server deletes on server 1. d1 and d2 go by id, state 3 removes d5, and type
        // 4 with state 2 removes d4. d3 shares state 2 but has type 3, so it stays.
        gm.Result("PlayerActivityProtocol/delete", new { session, id = Id("d1"), sid = 1 });
        gm.Result("PlayerActivityProtocol/deleteActivityById", new { session, id = Id("d2"), sid = 1 });
        gm.Result("PlayerActivityProtocol/deleteActivityByState", new { session, state = 3, sid = 1 });
        gm.Result("PlayerActivityProtocol/deleteActivityByTypeAndState", new { session, type = 4, state = 2, sid = 1 });
        Assert.Equal(new[] { "d3" }, Rows(Game1, "select name from t_activities").Select(r => r["name"]));
        // The batch deletes span both servers: type 3 with state 2 removes d3 and e3, then state 1
        // removes e6, leaving both tables empty.
        gm.Result("PlayerActivityProtocol/deleteActivityByTypeAndStateBatch", new { session, type = 3, state = 2, sids = "1,2" });
        gm.Result("PlayerActivityProtocol/deleteActivityByStateBatch", new { session, state = 1, sids = "1,2" });
        Assert.Equal(0L, Scalar(Game1, "select count(*) from t_activities"));
        Assert.Equal(0L, Scalar(Game2, "select count(*) from t_activities"));
    }

    [Fact]
    public void Job10_ActivityTemplates()
    {
        // Templates are kept in t_event_reward of the GM database, apart from the activities they
        // are later applied to.
        Exec(GmDb, "delete from t_event_reward");
        Exec(Game1, "delete from t_activities");
        Exec(Game2, "delete from t_activities");
        var session = gm.Ops;
        // time is empty; tplA has delay 0 and 3 days, and tplB, made with with, has delay 1 and 5
        // days.
        var args = new { session, tag = "spring", type = 1, name = "tplA", sort = 1, p0 = 0, time = "", delay = 0, days = 3 };
        Assert.True((bool)gm.Upload("PlayerActivityProtocol/addActivityConfig", args, "1_七日登陆.csv", SevenLogin)["result"]);
        Assert.True((bool)gm.Upload("PlayerActivityProtocol/addActivityConfig", args with { name = "tplB", delay = 1, days = 5 }, "1_七日登陆.csv", SevenLogin)["result"]);
        // The tag filter "spr" matches the tag spring and returns tplA then tplB; their ids feed
        // the later calls.
        var configs = gm.Result("PlayerActivityProtocol/getActivityConfig", new { session, tag = "spr" });
        Assert.Equal(new[] { "tplA", "tplB" }, configs.Select(c => (string)c["name"]));
        var (a, b) = ((int)configs[0]["id"], (int)configs[1]["id"]);

        // No file is attached here, so content keeps the text uploaded with tplA while name and
        // days change.
        Assert.True((bool)gm.Result("PlayerActivityProtocol/modifyActivityConfig", new { session, id = a, tag = "", type = 1, name = "tplA2", days = 4 }));
        Assert.Equal((4, GbkText(SevenLogin)), ((int)Scalar(GmDb, "select days from t_event_reward where id=@p0", a), (string)Scalar(GmDb, "select content from t_event_reward where id=@p0", a)));
        // The template export is a key/value layout that starts with the number of templates under
        // the tag.
        var csv = gm.Download("PlayerActivityProtocol/loadActivityConfig", new { session, tag = "spring", fn = "templates.csv" });
        Assert.StartsWith("count:,2", csv);
        Assert.Contains("name:,tplA2", csv);

        // Applying tplA2 (delay 0, 4 days) to server 1 gives an activity that ends at midnight
        // four days from today, with the template's content.
        Assert.True((bool)gm.Result("PlayerActivityProtocol/applyActivityConfigTo", new { session, id = a, sids = "1", throwConflictException = true }));
        Has(Rows(Game1, "select * from t_activities").Single(), new { name = "tplA2", end = DateTime.Today.AddDays(4), content = GbkText(SevenLogin) });
        // tplB overlaps tplA2 on server 2, so without throwing it is left out there.
        Assert.True((bool)gm.Result("PlayerActivityProtocol/applyActivityConfigs", new { session, ids = $"{a},{b}", sids = "2", throwConflictException = false }));
        // Only tplA2 reaches server 2, and the call still returns true.
        Assert.Equal(new[] { "tplA2" }, Rows(Game2, "select name from t_activities").Select(r => r["name"]));

        gm.Result("PlayerActivityProtocol/deleteActivityConfig", new { session, id = b });
        // Deleting tplB leaves only tplA2 among the templates.
        Assert.Equal(new[] { "tplA2" }, Rows(GmDb, "select name from t_event_reward").Select(r => r["name"]));
    }

    [Fact]
    public void Job11_UploadEventReward()
    {
        // One upload with sids 1,2 writes the reward file into each game database's
        // t_event_reward.
        Assert.True((bool)gm.Upload("PlayerActivityProtocol/uploadEventReward", new { session = gm.Ops, sids = "1,2" }, "1_七日登陆.csv", SevenLogin)["result"]);
        foreach (var db in GameDbs)
        {
            Has(Rows(db, "select * from t_event_reward").Single(), new { act = "1", content = GbkText(SevenLogin) });
        }
        // The copy in server 2's database carries sid 2, so each copy is stamped with its own
        // server.
        Assert.Equal(2, Scalar(Game2, "select sid from t_event_reward"));
    }

    [Fact]
    public void Job12_Announcements()
    {
        Exec(GmDb, "delete from t_announce");
        var session = gm.Ro;
        Assert.True((bool)gm.Result("AnnounceProtocol/create", new { session, sid = 1, content = "hello" }));
        Assert.True((bool)gm.Result("AnnounceProtocol/create", new { session, sid = 2, content = "world\n" }));
        // The test polls with Eventually instead of reading once, allowing the write to land after
        // create returns.
        Eventually(() => (long)Scalar(GmDb, "select count(*) from t_announce") == 2);
        Assert.True((bool)gm.Result("AnnounceProtocol/modify", new { session, sid = 1, content = "hi" }));
        // Content is stored with a trailing newline: hi becomes hi\n, while world\n, which already
        // ends in one, stays as it is.
        Eventually(() => (string)Scalar(GmDb, "select content from t_announce where sid=1") == "hi\n");

        var items = gm.Result("AnnounceProtocol/query", new { session });
        // query lists both servers' announcements in sid order with their stored content.
        Assert.Equal(new[] { "1:hi\n", "2:world\n" }, items.Select(i => $"{i["sid"]}:{i["content"]}"));
        // In the CSV the newline stays inside the quoted content field.
        Assert.Contains("2,\"world\n\",", gm.Download("AnnounceProtocol/exportCSV", new { session, fn = "announce.csv" }));
    }

    [Fact]
    public void Job13_FakeRecharge()
    {
        Exec(Game1, "delete from t_player_recharge");
        var args = new { session = gm.Ops, sid = 1, pid = 101, goodsid = 3, money = 6.0, diamond = 60 };
        Assert.True((bool)gm.Result("PlayerFakeRechargeProtocol/create", args));
        // With pid 999 instead, the call reports false, and the Single below shows it wrote no
        // row.
        Assert.False((bool)gm.Result("PlayerFakeRechargeProtocol/create", args with { pid = 999 }));

        var row = Rows(Game1, "select * from t_player_recharge").Single();
        // The stored row has platform 0, paysdk gmtool and the given goods, money and diamond
        // amounts; money 6.0 reads back as 6.
        Has(row, new { pid = 101, platform = 0, paysdk = "gmtool", goodsid = 3, money = 6, adddiamond = 60 });
        // Order ids start with FK; the rest is read back from the row rather than predicted.
        Assert.StartsWith("FK", (string)row["orderid"]);
        // The log is polled because the broadcast may be logged after the call returns. The
        // expected text uses the stored order id, and the doubled braces in the interpolated
        // string are literal braces of the JSON payload.
        Eventually(() => gm.Log.Contains($"broadcast recharge to 127.0.0.1:9100 session test-session: {{\"id\":0,\"sid\":1,\"pid\":101,\"platform\":0,\"paysdk\":null,\"orderid\":\"{row["orderid"]}\""));
        // The newest gm_operation entry names this operation.
        Assert.Contains("假充值", (string)Scalar(GmDb, "select operation from gm_operation order by id desc limit 1"));
    }

    [Fact]
    public void Job14_Mails()
    {
        Exec(Game1, "delete from t_player_mails");
        Exec(Game2, "delete from t_player_mails");
        var session = gm.Ro;
        Assert.Equal(1, (int)gm.Result("PlayerMailProtocol/add", new { session, sid = 1, pid = 101, title = "Hello", items = "1001;5", detail = "d" }));
        // Duplicate pids are sent once: 101,102,101 yields two mails.
        Assert.Equal(2, (int)gm.Result("PlayerMailProtocol/sendMails", new { session, sid = 1, pids = "101,102,101", title = "Batch", items = "1002;1|1001;2", detail = "d" }));
        // A playerLv of 15 leaves only player 102 (level 20, see Job25) among the three players on
        // servers 1 and 2, so one mail is sent.
        Assert.Equal(1, (int)gm.Result("PlayerMailProtocol/sendServerMails", new { session, sids = "1,2", playerLv = 15, title = "Level", items = "1001;1", detail = "d" }));
        // Without playerLv every player of server 2 gets the mail, and there is one, 201.
        Assert.Equal(1, (int)gm.Result("PlayerMailProtocol/sendServerMails", new { session, sids = "2", title = "All", items = "1001;1", detail = "d" }));
        // An empty items string is accepted.
        Assert.Equal(1, (int)gm.Result("PlayerMailProtocol/add", new { session, sid = 2, pid = 201, title = "Plain", items = "", detail = "d" }));

        Assert.Equal(2, (int)gm.Result("PlayerMailProtocol/count", new { session, sid = 1, pid = 101 }));
        // Server 1, pid 101 holds Hello and one Batch mail, making 2. Over all servers, Hello, two
        // Batch, Level, All and Plain make 6.
        Assert.Equal(6, (int)gm.Result("PlayerMailProtocol/count", new { session }));
        var mails = gm.Result("PlayerMailProtocol/get", new { session, sid = 1, title = "Batch" });
        // Batch mails come back in pid order with their items text unchanged.
        Assert.Equal(new[] { 101, 102 }, mails.Select(m => (int)m["pid"]));
        Assert.Equal("1002;1|1001;2", (string)mails[0]["items"]);
        // The export for pid 102 holds its Batch and Level mails and none of 101's.
        var csv = gm.Download("PlayerMailProtocol/exportCSV", new { session, sid = 1, pid = 102, fn = "mails.csv" });
        Assert.Contains("\"Batch\"", csv);
        Assert.Contains("\"Level\"", csv);
        Assert.DoesNotContain("\"Hello\"", csv);
    }

    [Fact]
    public void Job15_MarqueeNotices()
    {
        Exec(Game1, "delete from t_system_notice");
        Exec(Game2, "delete from t_system_notice");
        var session = gm.Ops;
        var (begin, end) = (T(DateTime.Now.AddHours(1)), T(DateTime.Now.AddHours(2)));
        Assert.True((bool)gm.Result("PlayerNoticeProtocol/add", new { session, sid = 1, type = 1, content = "n1", loop = 3, duration = 10, beginTime = begin, endTime = end }));
        // add writes one notice to server 1; addNotice writes n2 to each listed server.
        Assert.True((bool)gm.Result("PlayerNoticeProtocol/addNotice", new { session, sids = "1,2", type = 2, content = "n2", loop = 1, duration = 5, beginTime = begin, endTime = end }));

        Assert.Equal(new[] { "n1", "n2" }, gm.Result("PlayerNoticeProtocol/get", new { session, sid = 1 }).Select(n => (string)n["content"]));
        // Filtering by type 2 across both servers returns n2 once per server, in sid order.
        Assert.Equal(new[] { 1, 2 }, gm.Result("PlayerNoticeProtocol/getNotice", new { session, sids = "1,2", type = 2 }).Select(n => (int)n["sid"]));
        Assert.Contains("\"n1\"", gm.Download("PlayerNoticeProtocol/exportCSV", new { session, sid = 1, fn = "notices.csv" }));

        var id = (int)Scalar(Game1, "select id from t_system_notice where content='n1'");
        // Removing n1 by id leaves n2 on server 1; the type delete then clears server 2, and
        // deleteAllNotice clears the rest of server 1.
        gm.Result("PlayerNoticeProtocol/deleteNotice", new { session, sid = 1, id });
        Assert.Equal(new[] { "n2" }, Rows(Game1, "select content from t_system_notice").Select(r => r["content"]));
        gm.Result("PlayerNoticeProtocol/deleteNoticeByType", new { session, sids = "2", type = 2 });
        Assert.Equal(0L, Scalar(Game2, "select count(*) from t_system_notice"));
        gm.Result("PlayerNoticeProtocol/deleteAllNotice", new { session, sids = "1" });
        Assert.Equal(0L, Scalar(Game1, "select count(*) from t_system_notice"));
    }

    [Fact]
    public void Job16_PlatformAppSettings()
    {
        var session = gm.Ops;
        gm.Result("PlatformProtocol/addAppSetting", new { session, serial = 1, cname = "appA", ctag = "7", type = "ios", content = "ca", forUrl = "http://a" });
        gm.Result("PlatformProtocol/addAppSetting", new { session, serial = 2, cname = "appB", ctag = "8", type = "android", content = "cb", forUrl = "http://b" });
        // cname matches part of the name; ctag 7 picks out only appA.
        Assert.Equal(2, gm.Result("PlatformProtocol/queryAppSetting", new { session, cname = "app" }).Count());
        Assert.Equal("appA", (string)gm.Result("PlatformProtocol/queryAppSetting", new { session, ctag = 7 }).Single()["cname"]);

        // Every field of serial 1 is replaced, and the row check reads each back except type.
        Assert.True((bool)gm.Result("PlatformProtocol/modifyAppSetting", new { session, serial = 1, cname = "appA2", ctag = "9", type = "ios", content = "new", forUrl = "http://a2" }));
        Has(Rows(GmDb, "select * from gm_paltform_app where serial=1").Single(), new { cname = "appA2", ctag = "9", content = "new", forUrl = "http://a2" });
        gm.Result("PlatformProtocol/deleteAppSetting", new { session, serial = 2 });
        // After deleting serial 2 only serial 1 is left; the boxed column value is compared as
        // object.
        Assert.Equal(new object[] { 1 }, Rows(GmDb, "select serial from gm_paltform_app").Select(r => r["serial"]));
    }

    [Fact]
    public void Job17_Bans()
    {
        var session = gm.Ro;
        // Release time is midnight seven days ahead, which the stored releaseTime must equal
        // exactly.
        var release = DateTime.Today.AddDays(7);
        Assert.True((bool)gm.Result("PlayerBanProtocol/banPlayer", new { session, sid = 1, pid = 101, type = 2, time = T(release), reason = "cheat" }));
        // The ban listing is searched by part of the player name and returns the player together
        // with its ban fields.
        var ban = gm.Result("PlayerBanProtocol/queryPlayerBansAsync", new { session, sids = "1", name = "li" }).Single();
        Assert.Equal(("Alice", "qq:alice", 1, 2, "cheat"), ((string)ban["name"], (string)ban["account"], (int)ban["platform"], (int)ban["banType"], (string)ban["banReason"]));
        Assert.Equal(release, Rows(Game1, "select releaseTime from t_player_ban where pid=101").Single()["releaseTime"]);

        // After release the player still appears, now with banType 0, while its row in
        // t_player_ban is deleted.
        Assert.True((bool)gm.Result("PlayerBanProtocol/releasePlayer", new { session, sid = 1, pid = 101 }));
        Assert.Equal(0, (int)gm.Result("PlayerBanProtocol/queryPlayerBansAsync", new { session, sids = "1", pid = 101 }).Single()["banType"]);
        Assert.Equal(0L, Scalar(Game1, "select count(*) from t_player_ban"));
    }

    [Fact]
    public void Job18_MuteWords()
    {
        var session = gm.Ro;
        // Four words: bad on channel 1 with time 60, worse on 2, evil with an empty channel list
        // and ugly on 3.
        gm.Result("PlayerBanProtocol/addMuteWorld", new { session, channels = "1", keyword = "bad", time = 60 });
        gm.Result("PlayerBanProtocol/addMuteWorld", new { session, channels = "2", keyword = "worse", time = 0 });
        gm.Result("PlayerBanProtocol/addMuteWorld", new { session, channels = "", keyword = "evil", time = 0 });
        gm.Result("PlayerBanProtocol/addMuteWorld", new { session, channels = "3", keyword = "ugly", time = 0 });
        // A channel query returns that channel's words plus the one with no channels, so channel 1
        // yields bad and evil.
        Assert.Equal(new[] { "bad", "evil" }, gm.Result("PlayerBanProtocol/queryMuteWord", new { session, channels = "1" }).Select(w => (string)w["keyword"]));
        int Id(string word) => (int)Scalar(GmDb, "select id from t_mute_words where keyword=@p0", word);

        var id = Id("bad");
        // Only keyword and time are sent; channels stays 1 and state reads 1.
        gm.Result("PlayerBanProtocol/modifyMuteWord", new { session, id, keyword = "bad2", time = 30 });
        Has(Rows(GmDb, "select * from t_mute_words where id=@p0", id).Single(), new { channels = "1", keyword = "bad2", time = 30, state = 1 });
        gm.Result("PlayerBanProtocol/deleteMuteWord", new { session, id = Id("evil") });
        // deleteMuteWords takes a comma list of ids and removes both.
        gm.Result("PlayerBanProtocol/deleteMuteWords", new { session, ids = $"{Id("worse")},{Id("ugly")}" });
        // Without a channel filter the only word left is bad2.
        Assert.Equal(new[] { "bad2" }, gm.Result("PlayerBanProtocol/queryMuteWord", new { session }).Select(w => (string)w["keyword"]));
    }

    [Fact]
    public void Job19_PlayerOperationLog()
    {
        // The rows go into a monthly copy of t_operation_log whose suffix matches the query range
        // below. create ... like copies the base table's layout, and the delete clears rows a
        // previous run left behind.
        Exec(Game1, "create table if not exists t_operation_log_202603 like t_operation_log");
        Exec(Game1, "delete from t_operation_log_202603");
        foreach (var (day, op) in new[] { (2, "login"), (3, "buy"), (4, "login") })
        {
            Exec(Game1, "insert into t_operation_log_202603(sid,pid,time,operation,args) values(1,101,@p0,@p1,'x')", new DateTime(2026, 3, day), op);
        }
        // A row for player 102, which none of the pid 101 queries may count.
        Exec(Game1, "insert into t_operation_log_202603(sid,pid,time,operation) values(1,102,'2026-03-02','login')");
        var args = new { session = gm.Ro, sid = 1, pid = 101, startTime = "2026-03-01", endTime = "2026-03-31", operations = "login" };

        // Within the range pid 101 has login, buy, login: the login filter counts 2 and an empty
        // filter counts all 3.
        Assert.Equal(2, (int)gm.Result("PlayerOperationProtocol/count", args));
        Assert.Equal(3, (int)gm.Result("PlayerOperationProtocol/count", args with { operations = "" }));
        // A comma list of operations matches any of them, and results come back in time order.
        var ops = gm.Result("PlayerOperationProtocol/get", args with { operations = "buy,login" });
        Assert.Equal(new[] { "login", "buy", "login" }, ops.Select(o => (string)o["operation"]));
        // The export gets its own argument object with operations buy, so only the buy row
        // appears.
        var csv = gm.Download("PlayerOperationProtocol/exportCSV", new { args.session, sid = 1, pid = 101, startTime = "2026-03-01", endTime = "2026-03-31", operations = "buy", fn = "ops.csv" });
        Assert.Contains("\"buy\"", csv);
        Assert.DoesNotContain("\"login\"", csv);
    }

    [Fact]
    public void Job20_PlayerQuery()
    {
        var session = gm.Ro;
        var alice = gm.Result("PlayerQueryProtocol/queryPlayerDetailAsync", new { session, sids = "1", pid = 101 }).Single();
        // Player 101's detail includes an items array whose second entry is 1002.
        Assert.Equal(("Alice", "qq:alice", 1, 1002), ((string)alice["name"], (string)alice["account"], (int)alice["platform"], (int)alice["items"][1]));
        // With an empty sids list the search covers every server and finds the account on server 2
        // as player 201.
        var carol = gm.Result("PlayerQueryProtocol/queryPlayerDetailByAccountAsync", new { session, sids = "", account = "carol" }).Single();
        Assert.Equal((2, 201, "wx:carol"), ((int)carol["sid"], (int)carol["pid"], (string)carol["account"]));

        // minlevel 15 keeps only player 102 (level 20) on server 1; the header lists the exported
        // player columns.
        var csv = gm.Download("PlayerQueryProtocol/exportPlayerDetailAsync", new { session, sids = "1", minlevel = 15, fn = "players.csv" });
        Assert.StartsWith("sid,pid,level,name,gender,icon,money,exp,energy,gem,recharge,fight,n0,n1,n2,n3,n4,lastActive,vipExpired,fcount,", csv);
        Assert.Contains("1,102,20,\"Bob\",", csv);
        Assert.DoesNotContain("Alice", csv);
        // A temporary player 103 with level 1 and empty time fields is added for the account
        // export. The finally block removes it even if the download throws, so other tests still
        // see only the seeded players.
        Exec(Game1, "insert into t_player(sid,pid,name,level,lastActive,vipExpired) values(1,103,'Dan',1,'','')");
        try
        {
            csv = gm.Download("PlayerQueryProtocol/exportPlayerAccountAsync", new { session, sids = "1", begin = 101, fn = "accounts.csv" });
        }
        finally
        {
            Exec(Game1, "delete from t_player where pid=103");
        }
        // The account export lists 102's account and the new player 103, but not 101's account.
        Assert.Contains("\"qq:bob\"", csv);
        Assert.Contains("1,\"Dan\",1,", csv);
        Assert.DoesNotContain("alice", csv);
    }

    [Fact]
    public void Job21_Recharges()
    {
        Exec(Game1, "delete from t_player_recharge");
        Exec(Game2, "delete from t_player_recharge");
        // Four recharges an hour ago: o1 (101, platform 1), o2 (102, platform 2) and o3 (101,
        // platform 0) on server 1, and o4 (201, platform 1) on server 2.
        var insert = "insert into t_player_recharge(sid,pid,platform,orderid,money,time) values(@p0,@p1,@p2,@p3,@p4,now() - interval 1 hour)";
        Exec(Game1, insert, 1, 101, 1, "o1", 6);
        Exec(Game1, insert, 1, 102, 2, "o2", 30);
        Exec(Game1, insert, 1, 101, 0, "o3", 1);
        Exec(Game2, insert, 2, 201, 1, "o4", 12);
        // sids, pid and platform are sent empty, and the window runs from a day before now to a
        // day after.
        var args = new { session = gm.Ops, sids = "", pid = "", platform = "", startTime = T(DateTime.Now.AddDays(-1)), endTime = T(DateTime.Now.AddDays(1)) };

        // The unfiltered query returns o1, o2 and o4 across both servers and leaves out o3, the
        // platform 0 order.
        Assert.Equal(new[] { "o1", "o2", "o4" }, gm.Result("PlayerRechargeProtocol/queryRechargeAsync", args).Select(r => (string)r["orderid"]));
        // platform 999999 returns exactly o3.
        Assert.Equal(new[] { "o3" }, gm.Result("PlayerRechargeProtocol/queryRechargeAsync", args with { platform = "999999" }).Select(r => (string)r["orderid"]));
        // A pid filter of 102 finds only o2, worth 30.
        Assert.Equal(30, (int)gm.Result("PlayerRechargeProtocol/queryRechargeAsync", args with { pid = "102" }).Single()["money"]);
        // The export is limited to server 1 and pid 101 within the same window.
        var csv = gm.Download("PlayerRechargeProtocol/exportRechargeAsync", new { args.session, sids = "1", pid = 101, args.startTime, args.endTime, fn = "recharge.csv" });
        Assert.Contains("\"o1\"", csv);
        Assert.DoesNotContain("\"o2\"", csv);
    }

    [Fact]
    public void Job22_RawSql()
    {
        var session = gm.Ops;
        // The statement runs on each listed server. columns is a JSON string of grid columns of
        // width 70, and results holds one JSON string per server in sids order, with every value
        // as a string.
        var reply = gm.Result("RunSQLProtocol/runQuerySQL", new { session, sids = "1,2", sql = "select pid,name from t_player order by pid" });
        Assert.Equal("[{\"id\":\"pid\",\"header\":\"pid\",\"width\":70},{\"id\":\"name\",\"header\":\"name\",\"width\":70}]", (string)reply["columns"]);
        Assert.Equal(new[] { "[{\"pid\":\"101\",\"name\":\"Alice\"},{\"pid\":\"102\",\"name\":\"Bob\"}]", "[{\"pid\":\"201\",\"name\":\"Carol\"}]" }, reply["results"].ToObject<string[]>());
        // Double quotes produced by the query survive the JSON encoding and parse back in the said
        // column.
        reply = gm.Result("RunSQLProtocol/runQuerySQL", new { session, sids = "2", sql = "select concat('say \"', name, '\"') as said from t_player" });
        Assert.Equal("say \"Carol\"", (string)JArray.Parse((string)reply["results"][0])[0]["said"]);
        // A leading byte order mark is trimmed and line endings are normalised before comparing.
        // The CSV holds the server name, then the quoted header and values.
        var csv = gm.Download("RunSQLProtocol/exportQuery", new { session, sids = "2", sql = "select name from t_player", fn = "query.csv" }, true);
        Assert.Equal("S2\r\n\"name\"\r\n\"Carol\"\r\n", csv.TrimStart('\uFEFF').ReplaceLineEndings("\r\n"));

        // runSQL reports affected rows per server as text ending in the platform newline.
        Assert.Equal("Server: S2  |  1 row affected" + Environment.NewLine, (string)gm.Result("RunSQLProtocol/runSQL", new { session, sids = "2", sql = "update t_player set fcount=fcount+1 where pid=201" }));
        Assert.Equal(1, Scalar(Game2, "select fcount from t_player where pid=201"));
        // fcount is reset to 0 so the increment check above holds on the next run.
        Exec(Game2, "update t_player set fcount=0");
    }

    [Fact]
    public void Job23_Retention()
    {
        Exec(Game1, "delete from t_remain");
        Exec(Game1, "delete from t_player_recharge");
        var (yesterday, today) = (DateTime.Today.AddDays(-1), DateTime.Today);
        // t_remain rows as (sid, pid, time): yesterday only 102 appears; today 101 appears for the
        // first time and 102 twice.
        Exec(Game1, "insert into t_remain values(1,102,@p0),(1,102,@p1),(1,101,@p1),(1,102,@p2)", yesterday.AddHours(2), today.AddSeconds(2), today.AddSeconds(3));
        Exec(Game1, "insert into t_player_recharge(sid,pid,platform,money,time) values(1,102,1,30,@p0)", yesterday.AddHours(3));
        var args = new { session = gm.Ops, sids = "1", begin = T(yesterday), end = T(today), fn = "retain.csv" };

        var days = gm.Result("StatisticsProtocol/queryRetainAsync", args);
        // One entry per day from begin to end inclusive, labelled with the date part of T.
        Assert.Equal(new[] { T(yesterday).Substring(0, 10), T(today).Substring(0, 10) }, days.Select(d => (string)d["time"]));
        var first = days[0];
        // Yesterday has one new player (102), one active player, one paying player and one
        // recharge of 30. All 30 came from players new that day, and retain2 is 1 because 102
        // comes back today.
        Assert.Equal(new[] { 1, 1, 1, 1, 30, 30, 1 }, new[] { "regUserCount", "activeUserCount", "rechargeUserCount", "rechargeCount", "rechargeAmount", "regRechargeAmount", "retain2" }.Select(k => (int)first[k]));
        // Today has one new player (101), two active players (102's two rows count once) and no
        // recharge.
        Assert.Equal(new[] { 1, 2, 0 }, new[] { "regUserCount", "activeUserCount", "rechargeAmount" }.Select(k => (int)days[1][k]));
        var csv = gm.Download("StatisticsProtocol/exportRetainCSV", args);
        Assert.StartsWith("sid,server,time,regUserCount,", csv);
        // Each CSV line carries sid, quoted server name and quoted date before the day's figures.
        Assert.Contains("1,\"S1\",\"" + T(yesterday).Substring(0, 10) + "\",1,1,1,1,30,30,", csv);
    }

    [Fact]
    public void Job24_Online()
    {
        Exec(Game1, "delete from t_online");
        Exec(Game2, "delete from t_online");
        var (yesterday, today) = (DateTime.Today.AddDays(-1), DateTime.Today);
        Exec(Game1, "insert into t_online(sid,time,quarter0,quarter37) values(1,@p0,5,12),(1,@p1,0,3)", yesterday, today);
        Exec(Game1, "insert into t_online(sid,time) values(1,@p0)", today.AddDays(1));
        // Server 1 gets rows for yesterday (quarter0 5, quarter37 12), today (quarter37 3) and
        // tomorrow; server 2 gets today with quarter95 7.
        Exec(Game2, "insert into t_online(sid,time,quarter95) values(2,@p0,7)", today);
        // The window runs from 14:00 yesterday to 09:00 today, and rows cover whole days:
        // yesterday's and today's rows are returned, tomorrow's is not.
        var args = new { session = gm.Ops, sids = "1,2", begin = T(yesterday.AddHours(14)), end = T(today.AddHours(9)), fn = "online.csv" };

        var rows = gm.Result("StatisticsProtocol/queryOnlineAsync", args);
        Assert.Equal(new[] { "S1", "S1", "S2" }, rows.Select(r => (string)r["server"]));
        Assert.Equal((5, 12, 3, 7), ((int)rows[0]["counts"][0], (int)rows[0]["counts"][37], (int)rows[1]["counts"][37], (int)rows[2]["counts"][95]));
        // Each row carries counts for 96 quarter hours, indexed from quarter0.
        Assert.Equal(96, rows[0]["counts"].Count());
        var csv = gm.Download("StatisticsProtocol/exportOnlineCSV", args);
        Assert.StartsWith("time,sid,server,quarter0,quarter1,", csv);
        // The header plus the three returned rows make four lines.
        Assert.Equal(4, csv.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
    }

    [Fact]
    public void Job25_LevelsAndCounts()
    {
        var session = gm.Ops;
        var levels = gm.Result("StatisticsProtocol/queryPlayerLvAsync", new { session, sids = "1,2" });
        // Server 1 has one player at level 10 and one at 20; server 2 has one at 10.
        Assert.Equal(new[] { "S1:10=1,20=1", "S2:10=1" }, levels.Select(l => l["server"] + ":" + string.Join(",", l["result"].Select(r => $"{r["level"]}={r["count"]}"))));
        var csv = gm.Download("StatisticsProtocol/exportPlayerLvAsync", new { session, sids = "1,2", minLv = 15, fn = "levels.csv" });
        // minLv 15 keeps only the level-20 entry, and server 2 then has no line at all.
        Assert.Equal("sid,server,level,count,\r\n1,\"S1\",20,1,\r\n", csv.ReplaceLineEndings("\r\n"));

        var counts = gm.Result("StatisticsProtocol/queryServerPlayerCount", new { session, sids = "1,2", minLv = 10 });
        // minLv 10 counts 2 on server 1 and 1 on server 2.
        Assert.Equal(new[] { 2, 1 }, counts.Select(c => (int)c["count"]));
        // begin set to today leaves one of server 1's two players.
        Assert.Equal(1, (int)gm.Result("StatisticsProtocol/queryServerPlayerCount", new { session, sids = "1", begin = T(DateTime.Today) }).Single()["count"]);
        csv = gm.Download("StatisticsProtocol/exportServerPlayerCount", new { session, sids = "1", maxLv = 15, fn = "counts.csv" });
        // The count export starts with one line per filter, left empty when not given. It then
        // lists server 1, where maxLv 15 leaves only the level-10 player.
        Assert.Equal("minLv:,\r\nmaxLv:,15\r\nbegin:,\r\nend:,\r\nsid,count,server,\r\n1,1,\"S1\",\r\n", csv.ReplaceLineEndings("\r\n"));
    }

    [Fact]
    public void Job26_ItemLookup()
    {
        var session = gm.Ro;
        // Items are matched by id prefix, returned in id order and cut at count: 10 matches 1001,
        // 1002 and 10250.
        Assert.Equal(new[] { 1001, 1002, 10250 }, gm.Result("SuggestProtocol/suggest", new { session, prefixText = "10", count = 5 }).Select(i => (int)i["id"]));
        Assert.Equal(new[] { 1001 }, gm.Result("SuggestProtocol/suggest", new { session, prefixText = "10", count = 1 }).Select(i => (int)i["id"]));
        // A name prefix matches by name.
        Assert.Equal("钻石", (string)gm.Result("SuggestProtocol/suggest", new { session, prefixText = "钻", count = 5 }).Single()["name"]);
        // An empty prefix returns nothing.
        Assert.Empty(gm.Result("SuggestProtocol/suggest", new { session, prefixText = "", count = 5 }));
    }
}
