/*
 * Drives the running service over HTTP through the shared fixture and checks how it refuses or
 * limits calls: session and role checks, raw SQL that is not a lone select, activity uploads with
 * bad times, overlaps or item tables, operation-log ranges that cross monthly tables, and queries
 * that lack a condition. Each test asserts the error code and message the service replies with.
 * Several tests then read the game databases directly to confirm that a refused call wrote
 * nothing. The tests share one service process and its seeded rows, so a test that counts rows
 * first clears the tables it counts.
 */
using Xunit;
using static ManagementService.Tests.JobTests;
using static ManagementService.Tests.ServiceFixture;

namespace ManagementService.Tests;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
[Collection("service")]
public class RuleTests
{
    readonly ServiceFixture gm;
    /// <summary>
    /// The fixture registers GameDbs[i] as server sid i + 1, so these are the databases of sid 1
    /// and sid 2.
    /// </summary>
    static readonly string Game1 = GameDbs[0], Game2 = GameDbs[1];

    public RuleTests(ServiceFixture fixture)
    {
        gm = fixture;
    }

    /// <summary>
    /// Code and message are compared as one tuple, so a failure shows both values.
    /// </summary>
    void Fails(int code, string message, string method, object args)
    {
        Assert.Equal((code, message), Reply(gm.Call(method, args)));
    }

    [Fact]
    public void CheckSessionRefusesUnknownSessionsAndRoles()
    {
        Fails(-101, "invalid session!", "ServerProtocol/getServerDatas", new { session = "no-such-session" });
        // ops has account type 3 and is still refused the user list; yw, with type 2, is refused
        // the fake-recharge call below.
        Fails(-10, "permission denied!", "UserProtocol/users", new { session = gm.Ops });
        Fails(-10, "permission denied!", "PlayerFakeRechargeProtocol/create", new { session = gm.Yw, sid = 1, pid = 101, goodsid = 1, money = 1, diamond = 1 });
        // Login takes no session, so an unknown account gets -1 and the service's own message
        // rather than the session error.
        Fails(-1, "用户不存在", "AuthProtocol/login", new { name = "nobody", password = "x" });
        // One argument set carries the fields that all of the listed methods read; with its empty
        // session, every one of them must answer -101.
        var args = new { session = "", sid = 1, sids = "1", type = 1, id = 1, pid = 101, name = "x", title = "x", startTime = T(DateTime.Now.AddDays(1)), endTime = T(DateTime.Now.AddDays(2)), fn = "x.csv" };
        foreach (var method in new[] { "PlayerActivityProtocol/count", "PlayerActivityProtocol/get", "PlayerActivityProtocol/add", "PlayerActivityProtocol/addActivityAsync", "PlayerActivityProtocol/addActivityBatchAsync",
            "PlayerActivityProtocol/modify", "PlayerActivityProtocol/modifyActivityByTypeAsync", "PlayerActivityProtocol/modifyActivityByIdAsync", "PlayerActivityProtocol/modifyActivityByTypeBatchAsync",
            "PlayerActivityProtocol/exportCSV", "PlayerActivityProtocol/uploadEventReward", "PlayerMailProtocol/count", "PlayerMailProtocol/get", "PlayerMailProtocol/exportCSV",
            "PlayerOperationProtocol/count", "PlayerOperationProtocol/get", "PlayerOperationProtocol/exportCSV" })
        {
            Fails(-101, "invalid session!", method, args);
        }
    }

    [Fact]
    public void RawQueriesMustBeSelectsOnly()
    {
        // None of these is a single plain select: one is not a select, one adds a second
        // statement, one adds a locking clause. All of them must be refused with code 2.
        foreach (var sql in new[] { "show tables", "update t_player set level=1", "select 1; drop table t_player", "SELECT * FROM t_player LOCK TABLES" })
        {
            Fails(2, "permission denied", "RunSQLProtocol/runQuerySQL", new { session = gm.Ops, sids = "1", sql });
        }
        Fails(2, "permission denied", "RunSQLProtocol/exportQuery", new { session = gm.Ops, sids = "1", sql = "delete from t_player", fn = "x.csv" });
        // An empty query is not an error; it yields a "none input" result.
        Assert.Equal("none input", (string)gm.Result("RunSQLProtocol/runSQL", new { session = gm.Ops, sids = "1", sql = "" }));
        // These statements get past the permission check but must fail with -1 when run, which the
        // two counts below confirm left the tables untouched.
        foreach (var sql in new[] { "select 1; replace into t_player_ban(sid,pid,banType) values(1,101,1)", "replace into t_player_ban(sid,pid,banType) select 1,101,1" })
        {
            Assert.Equal(-1, (int)gm.Call("RunSQLProtocol/runQuerySQL", new { session = gm.Ops, sids = "1", sql })["error"]);
        }
        Assert.Equal(0L, Scalar(Game1, "select count(*) from t_player_ban"));
        // Only the two players seeded on sid 1 remain, so neither the update nor the drop took
        // effect.
        Assert.Equal(2L, Scalar(Game1, "select count(*) from t_player"));
    }

    [Fact]
    public void ActivityTimesAndConflicts()
    {
        // Both game databases are cleared because the batch case counts rows on each.
        Exec(Game1, "delete from t_activities");
        Exec(Game2, "delete from t_activities");
        var file = DataFile("1_七日登陆.csv");
        var start = DateTime.Now.AddDays(1);
        var args = new { session = gm.Ops, sid = 1, type = 1, name = "t", sort = 0, p0 = 0, startTime = T(start), endTime = T(start) };
        // A start equal to the end must be refused.
        Assert.Equal("invalid time", (string)gm.Upload("PlayerActivityProtocol/add", args, "1_x.csv", file)["message"]);
        Assert.Equal("no longer effective activity", (string)gm.Upload("PlayerActivityProtocol/add", args with { startTime = T(start.AddDays(-5)), endTime = T(start.AddDays(-2)) }, "1_x.csv", file)["message"]);

        // Accepted activity runs from one to four days from now; the cases below are measured
        // against it.
        Assert.Null(gm.Upload("PlayerActivityProtocol/add", args with { endTime = T(start.AddDays(3)) }, "1_x.csv", file)["error"]);
        var overlap = args with { startTime = T(start.AddDays(2)), endTime = T(start.AddDays(4)) };
        // The window from three to five days from now overlaps the stored activity, which ends at
        // four, so code 201 is expected.
        Assert.Equal(201, (int)gm.Upload("PlayerActivityProtocol/add", overlap, "1_x.csv", file)["error"]);
        Assert.Equal(201, (int)gm.Upload("PlayerActivityProtocol/addActivityBatchAsync", new { overlap.session, sids = "2,1", type = 1, name = "b", sort = 0, p0 = 0, overlap.startTime, overlap.endTime }, "1_x.csv", file)["error"]);
        // Nothing reached sid 2, even though it is listed first and holds no conflict, so the
        // batch must write nothing once one server conflicts.
        Assert.Equal(0L, Scalar(Game2, "select count(*) from t_activities"));
        // Starting at four and a half days, after the first activity ends at four, this window no
        // longer overlaps and is stored.
        Assert.Null(gm.Upload("PlayerActivityProtocol/add", overlap with { startTime = T(start.AddDays(3.5)) }, "1_x.csv", file)["error"]);
        Assert.Equal(2L, Scalar(Game1, "select count(*) from t_activities"));
    }

    [Fact]
    public void ActivityTablesAreParsedAndCheckedAgainstTheItems()
    {
        Exec(Game1, "delete from t_activities");
        var args = new { session = gm.Ops, sid = 1, type = 1, name = "t", sort = 0, p0 = 0, startTime = T(DateTime.Now.AddDays(1)), endTime = T(DateTime.Now.AddDays(2)) };
        // Builds a GBK table with three header rows (names, types, labels) and one data row with
        // id 7, a quoted comment holding a comma, and the given item cell.
        byte[] Table(string items) => GbkBytes("id,ZHUSHI,getItem\r\nint,string,string\r\n编号,注释,道具\r\n7,\"a, b\"," + items + "\r\n");

        // An item cell quoted with a comma inside is accepted, and no unknown-item line is logged.
        Assert.Null(gm.Upload("PlayerActivityProtocol/add", args, "1_ok.csv", Table("\"1001,1|10250;2\""))["error"]);
        Assert.DoesNotContain("七日登陆表", gm.Log);
        // The window moves to days five to six so it does not overlap the first upload. Item 9999
        // is still accepted, but a log line naming it and row 7 must appear after the reply, hence
        // Eventually.
        Assert.Null(gm.Upload("PlayerActivityProtocol/add", args with { startTime = T(DateTime.Now.AddDays(5)), endTime = T(DateTime.Now.AddDays(6)) }, "1_unknown.csv", Table("1001;1|9999;2"))["error"]);
        Eventually(() => gm.Log.Contains("七日登陆表:未知的送道具:9999,id:7"));

        // An item with no count is rejected with -1.
        Assert.Equal(-1, (int)gm.Upload("PlayerActivityProtocol/add", args, "1_bad.csv", Table("1001"))["error"]);
        // The file name's leading number must match the activity type, so a 2_ file for type 1
        // fails.
        Assert.Equal((202, "upload file mismatch."), Reply(gm.Upload("PlayerActivityProtocol/add", args, "2_other.csv", Table("1001;1"))));
        Assert.Equal((-10, "no data."), Reply(gm.Upload("PlayerActivityProtocol/add", args, "1_short.csv", GbkBytes("id,getItem\r\nint,string\r\n"))));
        Assert.Equal((-8, "no file upload."), Reply(gm.Call("PlayerActivityProtocol/add", args)));
        // Only the two accepted uploads were stored.
        Assert.Equal(2L, Scalar(Game1, "select count(*) from t_activities"));
    }

    static (int, string) Reply(Newtonsoft.Json.Linq.JObject reply) => ((int)reply["error"], (string)reply["message"]);

    [Fact]
    public void OperationLogRangesSpanMonthlyTables()
    {
        foreach (var month in new[] { "202601", "202602" })
        {
            // Each monthly table copies the layout of t_operation_log and is emptied, so the
            // counts below see only the five rows inserted next.
            Exec(Game1, $"create table if not exists t_operation_log_{month} like t_operation_log");
            Exec(Game1, $"delete from t_operation_log_{month}");
        }
        foreach (var time in new[] { "2026-01-19 23:59:59", "2026-01-25", "2026-02-05", "2026-02-10", "2026-02-15" })
        {
            // Each row goes to the table named by the year and month cut from its time string
            // (characters 0–3 and 5–6).
            Exec(Game1, $"insert into t_operation_log_{time.Substring(0, 4)}{time.Substring(5, 2)}(sid,pid,time,operation) values(1,101,@p0,'login')", time);
        }
        // The start time is sent wrapped in double quotes, and the counts below show that it is
        // still read as a time.
        var args = new { session = gm.Ro, sid = 1, pid = 101, startTime = "\"2026-01-20\"", endTime = "2026-02-10", operations = "", reverse = false };

        // Of the five rows, the one a second before the start and the one stamped exactly at the
        // end time are both left out, which leaves two.
        Assert.Equal(2, (int)gm.Result("PlayerOperationProtocol/count", args));
        Assert.Equal(new[] { "2026-01-25", "2026-02-05" }, gm.Result("PlayerOperationProtocol/get", args).Select(o => ((DateTime)o["time"]).ToString("yyyy-MM-dd")));
        Assert.Equal(new[] { "2026-02-05", "2026-01-25" }, gm.Result("PlayerOperationProtocol/get", args with { reverse = true }).Select(o => ((DateTime)o["time"]).ToString("yyyy-MM-dd")));
        // Swapped bounds give the same count, so the service orders them itself.
        Assert.Equal(2, (int)gm.Result("PlayerOperationProtocol/count", args with { startTime = "2026-02-10", endTime = "2026-01-20" }));
        // A start in a month with no monthly table makes the count fail with -1.
        Assert.Equal(-1, (int)gm.Call("PlayerOperationProtocol/count", args with { startTime = "2025-12-31" })["error"]);
    }

    [Fact]
    public void QueriesWithoutAConditionAreRefused()
    {
        Fails(1, "lack of condition", "PlayerMailProtocol/get", new { session = gm.Ro, sid = 1 });
        Fails(1, "lack of condition", "PlayerMailProtocol/exportCSV", new { session = gm.Ro, sid = 1, fn = "m.csv" });
        Fails(1, "lack of condition", "PlayerBanProtocol/queryPlayerBansAsync", new { session = gm.Ro, sids = "1" });
        Fails(1, "lack of condition", "PlayerQueryProtocol/queryPlayerDetailAsync", new { session = gm.Ro, sids = "1" });
        Fails(-3, "缺少服务器参数", "StatisticsProtocol/queryServerPlayerCount", new { session = gm.Ops });
        // Server 9 is not registered, so the call fails with 98 before any player lookup.
        Fails(98, "server not exist", "PlayerMailProtocol/get", new { session = gm.Ro, sid = 9, pid = 101 });
        // A modify call that carries only an id changes nothing and answers -3.
        Fails(-3, "none modified", "PlayerBanProtocol/modifyMuteWord", new { session = gm.Ro, id = 1 });
    }
}
