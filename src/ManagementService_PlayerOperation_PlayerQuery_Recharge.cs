/*
 * Serves the management service's player operation-log, player query and recharge query requests.
 * Each request checks the session, resolves one or more game servers, runs MySQL queries on each
 * server and sends the merged rows as JSON or CSV. Most lookups come in overload sets. An entry
 * method parses the request into nullable filters, a per-server method builds SQL with positional
 * @pN placeholders, and a list method joins the per-server results in server order. Player detail
 * rows are read as column-name dictionaries and then get account fields from t_account, which is
 * queried without a server argument. The GetCondition overloads build WHERE clauses as literal
 * text rather than with parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using MySql.Data.MySqlClient;

namespace MiviRen {
    partial class ManagementService : ServiceBase,
        ICDKeyProtocolImpl,
        ICmdLine,
        IPlayerActivityProtocolImpl,
        IAnnounceProtocolImpl,
        IAuthProtocolImpl,
        IPlayerFakeRechargeProtocolImpl,
        IPlayerMailProtocolImpl,
        IPlayerNoticeProtocolImpl,
        IPlatformProtocolImpl,
        IPlayerBanProtocolImpl,
        IPlayerOperationProtocolImpl,
        IPlayerQueryProtocolImpl,
        IPlayerRechargeProtocolImpl,
        IPlayerRetentionProtocolImpl,
        IRunSQLProtocolImpl,
        IServerProtocolImpl,
        IStatisticsProtocolImpl,
        ISuggestProtocolImpl,
        IUserProtocolImpl
    {
        /*********************************************************************/
        /**
         * 获取玩家操作记录
         */
        List<OperationData> getPlayerOps(int sid, int pid, string startTime, string endTime, string operations)
        {
            var server = getServer(sid);
            // Both bounds default to the current time when the matching string is empty, so
            // leaving both empty gives a range of a single instant.
            var begin = DateTime.Now;
            var end = DateTime.Now;
            string[] ops = null;
            // Quotes around the value are stripped before the emptiness check, so startTime and
            // endTime must not be null, because Trim runs first. A string that DateTime.Parse
            // cannot read throws FormatException out of the request.
            startTime = startTime.Trim('"');
            if (!string.IsNullOrEmpty(startTime))
            {
                begin = DateTime.Parse(startTime);
            }
            endTime = endTime.Trim('"');
            if (!string.IsNullOrEmpty(endTime))
            {
                end = DateTime.Parse(endTime);
            }
            // A null or empty operations string leaves ops null, which means no filter on the
            // operation column. Otherwise the string is split on commas with no trimming, so "a,
            // b" yields " b" as the second value.
            if (!string.IsNullOrEmpty(operations))
            {
                ops = operations.Split(',');
            }
            // The range is cut into time points, and each adjacent pair forms one window from
            // points[i] up to points[i+1]. With fewer than two points the loop does not run and
            // the result is empty.
            var points = GetOpTimePoint(begin, end);
            var result = new List<OperationData>();
            for (int i = 0, count = (points.Count - 1); i < count; i++)
            {
                // Windows are queried in order, so the result is grouped window by window in
                // ascending time.
                var opinfos = getPlayerOps(server, pid, points[i], points[i + 1], ops);
                if (opinfos.Count > 0)
                {
                    result.AddRange(opinfos);
                }
            }
            return result;
        }
        /// <summary>
        /// Reads one time window of one player's operation logs on one server and maps the rows to
        /// OperationData through QueryObjects.
        /// </summary>
        List<OperationData> getPlayerOps(ServerItem server, int pid, DateTime start, DateTime end, string[] ops)
        {
            // The log is kept in one table per month. The table name is the window start formatted
            // as a four-digit year followed by a two-digit month, so a window reads only the table
            // of the month it starts in. The bounds are half-open (time>=start and time<end), so a
            // row exactly on a shared boundary appears in only one window.
            string sql = string.Format("select * from t_operation_log_{0} where sid=@p0 and pid=@p1 and time>=@p2 and time<@p3", start.ToString("yyyyMM"));
            // Placeholders follow argument positions: @p0 is the server id, @p1 pid, @p2 start and
            // @p3 end.
            var args = new List<object> { server.sid, pid, start, end };
            if (ops != null && ops.Length > 0)
            {
                // Operation names get placeholders from @p4 onward, in split order. For ops
                // {"a","b"} this appends " and operation in(@p4,@p5)", and args grows to six
                // values ending with "a" and "b".
                sql += string.Format(" and operation in({0})", string.Join(",", ops.Select((op, index) => "@p" + (index + 4)).ToList()));
                args.AddRange(ops);
            }
            sql += ";";
            return QueryObjects<OperationData>(server, sql, args.ToArray());
        }
        /// <summary>
        /// Exports the rows that getPlayerOps returns, written as a CSV file named fn after the
        /// session check.
        /// </summary>
        void IPlayerOperationProtocolImpl.exportCSV(WebServiceContext ctx, string session, int sid, int pid, string startTime, string endTime, string operations, string fn)
        {
            var user = CheckSession(ctx, session);
            List<OperationData> data = getPlayerOps(sid, pid, startTime, endTime, operations);
            SendCSV(ctx, data, fn);
        }

        /*********************************************************************/
        string GetCondition(int? sid, int? pid, int? minlevel, int? maxlevel)
        {
            // Builds a WHERE clause for a query whose tables are aliased c, t1 and t2, writing the
            // filter values into the text rather than as parameters. For sid 3 and maxlevel 50 it
            // returns the fixed join conditions followed by " AND t1.sid=3 AND level<=50". The
            // level column is left unqualified.
            var sql = "WHERE c.pid=t1.pid AND t1.sid=t2.sid AND t1.pid=t2.pid AND t1.pid>0";
            if (sid.HasValue)
            {
                sql += " AND t1.sid=" + sid;
            }
            if (pid.HasValue)
            {
                sql += " AND t1.pid=" + pid;
            }
            if (minlevel.HasValue)
            {
                sql += " AND level>=" + minlevel;
            }
            if (maxlevel.HasValue)
            {
                sql += " AND level<=" + maxlevel;
            }
            return sql;
        }

        /*********************************************************************/
        /**
         * 查询玩家数量
         */
        int countPlayer(int? sid, int? pid, int? minlevel, int? maxlevel)
        {
            // With a sid, counts on that one server. Without one, sums the counts over every
            // server in Servers.
            if (sid.HasValue)
            {
                var server = getServer(sid.Value);
                return countPlayer(server, pid, minlevel, maxlevel);
            }
            else
            {
                return countPlayer(Servers, pid, minlevel, maxlevel);
            }
        }

        int countPlayer(ServerItem server, int? pid, int? minlevel, int? maxlevel)
        {
            // Rows with pid 0 or below are excluded. Every argument is passed even when its
            // condition is not appended, so each @pN keeps its position (@p1 pid, @p2 minlevel,
            // @p3 maxlevel). Unused ones are simply not referenced.
            string sql = "select count(pid) from t_player where pid>0 and sid=@p0";
            if (pid.HasValue)
            {
                sql += " and pid=@p1";
            }
            if (minlevel.HasValue)
            {
                sql += " and level>=@p2";
            }
            if (maxlevel.HasValue)
            {
                sql += " and level<=@p3";
            }
            sql += ";";
            // count(pid) gives zero when no rows match, so a server without matching players adds
            // 0.
            return ExecuteScalar<int>(server, sql, server.sid, pid, minlevel, maxlevel);
        }

        /// <summary>
        /// Sums the per-server counts in an int. An empty list gives 0.
        /// </summary>
        int countPlayer(List<ServerItem> servers, int? pid, int? minlevel, int? maxlevel)
        {
            int count = 0;
            for (int i = 0, length = servers.Count; i < length; i++)
            {
                count += countPlayer(servers[i], pid, minlevel, maxlevel);
            }
            return count;
        }

        /*********************************************************************/
        /**
         * 查询玩家详细信息
         */
        void IPlayerQueryProtocolImpl.queryPlayerDetailAsync(WebServiceContext ctx, string session, string sids, string name, int? pid, int? minlevel, int? maxlevel)
        {
            var info = CheckSession(ctx, session);
            var servers = getServers(sids);
            // At least one of pid, name, minlevel or maxlevel must be given, or the request fails
            // with LackOfParameter. Without the check, the query would return every player on each
            // selected server.
            if (!pid.HasValue && string.IsNullOrEmpty(name) && !minlevel.HasValue && !maxlevel.HasValue)
            {
                throw new ServiceException(ErrorCode.LackOfParameter, "lack of condition");
            }
            var result = new List<Dictionary<string, object>>();
            // Results are appended server by server, in the order getServers returned them.
            for (int i = 0, length = servers.Count; i < length; i++)
            {
                var item = queryPlayerDetailAsync(servers[i], name, pid, minlevel, maxlevel);
                if (item.Count > 0)
                {
                    result.AddRange(item);
                }
            }
            ctx.SendResult(result);
        }

        /// <summary>
        /// Reads joined t_player and t_player_storage rows for one server as dictionaries keyed by
        /// column name, then adds account fields from t_account.
        /// </summary>
        List<Dictionary<string, object>> queryPlayerDetailAsync(ServerItem server, string nickName, int? pid, int? minlevel, int? maxlevel)
        {
            string sql = "select t1.*,t2.* from t_player AS t1,t_player_storage AS t2";
            sql += " where t1.pid>0 and t1.sid=t2.sid and t1.pid=t2.pid";
            sql += " and t1.sid=@p0";
            if (pid.HasValue)
            {
                sql += " and t1.pid=@p1";
            }
            if (minlevel.HasValue)
            {
                sql += " and t1.level>=@p2";
            }
            if (maxlevel.HasValue)
            {
                sql += " and t1.level<=@p3";
            }
            if (!string.IsNullOrEmpty(nickName))
            {
                // The name filter is a substring match, because the nickname is passed as %name%
                // in @p4. Any % or _ inside the nickname keeps its LIKE meaning.
                sql += " and t1.name like @p4";
            }
            sql += ";";
            var profiles = new List<Dictionary<string, object>>();
            using (var con = new MySqlConnection(server.connectionString))
            {
                try
                {
                    con.Open();
                    // All five values are always passed. When no name was given the pattern
                    // becomes %%, but it is not referenced then.
                    var reader = DatabaseMysql.ExecuteReader(con, sql, server.sid, pid, minlevel, maxlevel, string.Format("%{0}%", nickName));
                    while (reader.Read())
                    {
                        var result = new Dictionary<string, object>();
                        for (int i = 0, field = reader.FieldCount; i < field; i++)
                        {
                            // Both tables have columns named sid and pid. Only the first column of
                            // each name is kept, which is t_player's, because t1.* comes first in
                            // the select list.
                            string name = reader.GetName(i);
                            if (!result.ContainsKey(name))
                            {
                                if (reader.IsDBNull(i))
                                {
                                    result.Add(name, null);
                                }
                                else
                                {
                                    object value = reader.GetValue(i);
                                    // Strings that start with [ or { are parsed as JSON, so the
                                    // result carries nested structures. A string that fails to
                                    // parse is kept as raw text instead of failing the row.
                                    if (value.GetType() == typeof(string))
                                    {
                                        var s = value as string;
                                        if (s.StartsWith("[") || s.StartsWith("{"))
                                        {
                                            try
                                            {
                                                result.Add(name, JSON.Parse(s));
                                            }
                                            catch (Exception)
                                            {
                                                result.Add(name, value);
                                            }
                                        }
                                        else
                                        {
                                            result.Add(name, value);
                                        }
                                    }
                                    else
                                    {
                                        result.Add(name, value);
                                    }
                                }
                            }
                        }
                        profiles.Add(result);
                    }
                }
                catch (Exception e)
                {
                    // Any failure while opening or reading is logged and swallowed. A failing
                    // server then returns only the rows read before the error, possibly none,
                    // while the other servers' rows are still sent.
                    Log.Error("{0}\n{1}", e.Message, e.StackTrace);
                }
                finally
                {
                    con.Close();
                }
            }
            // Each profile triggers its own t_account query by pid, made without the server
            // argument used above. Only the first matching account is used, and a profile with no
            // account lacks the three keys. Dictionary.Add throws if the joined row already has a
            // column named platform, account or registerTime.
            for (int i = 0, count = profiles.Count; i < count; ++i)
            {
                var item = profiles[i];
                var accounts = DatabaseMysql.QueryObjects<AccountData>("select * from t_account where pid=@p0;", item["pid"]);
                if (accounts.Count > 0)
                {
                    var acc = accounts[0];
                    item.Add("platform", acc.platform);
                    item.Add("account", acc.account);
                    item.Add("registerTime", acc.registerTime);
                }
            }
            return profiles;
        }

        /// <summary>
        /// Merges the per-server detail rows in server order and returns them to the caller instead
        /// of sending them.
        /// </summary>
        List<Dictionary<string, object>> queryPlayerDetailAsync(List<ServerItem> servers, string nickName, int? pid, int? minlevel, int? maxlevel)
        {
            var result = new List<Dictionary<string, object>>();
            for (int i = 0, length = servers.Count; i < length; i++)
            {
                var item = queryPlayerDetailAsync(servers[i], nickName, pid, minlevel, maxlevel);
                if (item.Count > 0)
                {
                    result.AddRange(item);
                }
            }
            return result;
        }

        /*********************************************************************/
        /**
         * 查询玩家信息
         */
        List<Dictionary<string, object>> getPlayer(int? sid, int? pid, int? minlevel, int? maxlevel)
        {
            // Follows the same pattern as countPlayer: one server when sid is given, otherwise
            // every server in Servers.
            if (sid.HasValue)
            {
                var server = getServer(sid.Value);
                return getPlayer(server, pid, minlevel, maxlevel);
            }
            else
            {
                return getPlayer(Servers, pid, minlevel, maxlevel);
            }
        }

        /// <summary>
        /// Reads the same joined rows as queryPlayerDetailAsync for one server, but has no name
        /// filter. Its level conditions are unqualified, so the database decides which joined table
        /// supplies level.
        /// </summary>
        List<Dictionary<string, object>> getPlayer(ServerItem server, int? pid, int? minlevel, int? maxlevel)
        {
            string sql = "select t1.*,t2.* from t_player AS t1,t_player_storage AS t2";
            sql += " where t1.pid>0 and t1.sid=t2.sid and t1.pid=t2.pid";
            sql += " and t1.sid=@p0";
            if (pid.HasValue)
            {
                sql += " and t1.pid=@p1";
            }
            if (minlevel.HasValue)
            {
                sql += " and level>=@p2";
            }
            if (maxlevel.HasValue)
            {
                sql += " and level<=@p3";
            }
            sql += ";";
            var profiles = new List<Dictionary<string, object>>();
            using (var con = new MySqlConnection(server.connectionString))
            {
                try
                {
                    con.Open();
                    // The four values map to @p0 through @p3 whether or not their conditions were
                    // appended.
                    var reader = DatabaseMysql.ExecuteReader(con, sql, server.sid, pid, minlevel, maxlevel);
                    while (reader.Read())
                    {
                        var result = new Dictionary<string, object>();
                        for (int i = 0, field = reader.FieldCount; i < field; i++)
                        {
                            string name = reader.GetName(i);
                            if (!result.ContainsKey(name))
                            {
                                if (reader.IsDBNull(i))
                                {
                                    result.Add(name, null);
                                }
                                else
                                {
                                    object value = reader.GetValue(i);
                                    if (value.GetType() == typeof(string))
                                    {
                                        var s = value as string;
                                        if (s.StartsWith("[") || s.StartsWith("{"))
                                        {
                                            try
                                            {
                                                result.Add(name, JSON.Parse(s));
                                            }
                                            catch (Exception)
                                            {
                                                result.Add(name, value);
                                            }
                                        }
                                        else
                                        {
                                            result.Add(name, value);
                                        }
                                    }
                                    else
                                    {
                                        result.Add(name, value);
                                    }
                                }
                            }
                        }
                        profiles.Add(result);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("{0}\n{1}", e.Message, e.StackTrace);
                }
                finally
                {
                    con.Close();
                }
            }
            // Adds account fields as queryPlayerDetailAsync does: the first t_account match by
            // pid, with keys added only when a match exists.
            for (int i = 0, count = profiles.Count; i < count; ++i)
            {
                var item = profiles[i];
                var accounts = DatabaseMysql.QueryObjects<AccountData>("select * from t_account where pid=@p0;", item["pid"]);
                if (accounts.Count > 0)
                {
                    var acc = accounts[0];
                    item.Add("platform", acc.platform);
                    item.Add("account", acc.account);
                    item.Add("registerTime", acc.registerTime);
                }
            }
            return profiles;
        }

        /// <summary>
        /// Joins the per-server player rows in list order. An empty server list gives an empty
        /// result.
        /// </summary>
        List<Dictionary<string, object>> getPlayer(List<ServerItem> servers, int? pid, int? minlevel, int? maxlevel)
        {
            var result = new List<Dictionary<string, object>>();
            for (int i = 0, length = servers.Count; i < length; i++)
            {
                var item = getPlayer(servers[i], pid, minlevel, maxlevel);
                if (item.Count > 0)
                {
                    result.AddRange(item);
                }
            }
            return result;
        }

        /*********************************************************************/
        /**
         * 导出csv
         */
        void IPlayerQueryProtocolImpl.exportPlayerDetailAsync(WebServiceContext ctx, string session, string sids, string name, int? pid, int? minlevel, int? maxlevel, string fn)
        {
            // Applies the same session and filter checks as queryPlayerDetailAsync, then copies
            // the dictionary rows into PlayerData objects for the CSV writer.
            var info = CheckSession(ctx, session);
            var servers = getServers(sids);
            if (!pid.HasValue && string.IsNullOrEmpty(name) && !minlevel.HasValue && !maxlevel.HasValue)
            {
                throw new ServiceException(ErrorCode.LackOfParameter, "lack of condition");
            }
            var result = queryPlayerDetailAsync(servers, name, pid, minlevel, maxlevel);
            int length = result.Count;
            var profiles = new List<PlayerData>(length);
            // Public fields of PlayerData are matched to dictionary keys by exact name. Every
            // field must exist as a key, or the indexer throws KeyNotFoundException. Each value
            // must also be assignable to its field's type, or SetValue throws ArgumentException.
            FieldInfo[] fs = typeof(PlayerData).GetFields();
            string[] fieldNames = fs.Select(f => f.Name).ToArray();
            for (int i = 0; i < length; i++)
            {
                var dic = result[i];
                var data = new PlayerData();
                for (int j = 0, count = fs.Length; j < count; j++)
                {
                    object value = dic[fieldNames[j]];
                    // Null and DBNull values leave the field at its default value.
                    if (value != null && DBNull.Value != value)
                    {
                        fs[j].SetValue(data, value);
                    }
                }
                profiles.Add(data);
            }
            SendCSV(ctx, profiles, fn);
        }

        /// <summary>
        /// Finds a player by account name and returns the same detail rows as
        /// queryPlayerDetailAsync.
        /// </summary>
        void IPlayerQueryProtocolImpl.queryPlayerDetailByAccountAsync(WebServiceContext ctx, string session, string sids, string account)
        {
            var info = CheckSession(ctx, session);
            var result = new List<Dictionary<string, object>>();
            List<AccountData> accounts = null;
            // An account that contains a colon is matched exactly. Any other text is a suffix
            // match through LIKE '%text', so several accounts can match. account must not be null,
            // because Contains is called on it.
            if (account.Contains(":"))
            {
                accounts = DatabaseMysql.QueryObjects<AccountData>("select * from t_account where account=@p0;", account);
            }
            else
            {
                accounts = DatabaseMysql.QueryObjects<AccountData>("select * from t_account where account like @p0;", "%" + account);
            }
            if (accounts.Count > 0)
            {
                var servers = getServers(sids);
                // Only the first matched account's pid is used. With no match, the empty list is
                // sent.
                result = queryPlayerDetailAsync(servers, null, accounts[0].pid, null, null);
            }
            ctx.SendResult(result);
        }

        /// <summary>
        /// Exports account data for every player on the chosen servers. Access comes either from a
        /// valid session or from a token in the query string.
        /// </summary>
        void IPlayerQueryProtocolImpl.exportPlayerAccountAsync(WebServiceContext ctx, string session, string sids, int? begin, string fn)
        {
            // An empty session skips CheckSession and leaves info null, which routes the request
            // to the token check.
            var info = string.IsNullOrEmpty(session) ? null : CheckSession(ctx, session);
            if (info == null)
            {
                string token = ctx.QueryString["token"];
                // A missing or non-matching token still gets a response: an empty CSV named fn is
                // sent and nothing is queried.
                if (string.IsNullOrEmpty(token) || token != "EXPORT_TOKEN_PLACEHOLDER")
                {
                    SendCSV<PlayerAccountData>(ctx, new List<PlayerAccountData>(), fn);
                    return;
                }
            }
            var servers = getServers(sids);
            var result = new List<PlayerAccountData>();
            var length = servers.Count;
            for (int i = 0; i < length; i++)
            {
                // The same begin value is applied to every server.
                var item = queryPlayerAccountAsync(servers[i], begin);
                if (item.Count > 0)
                {
                    result.AddRange(item);
                }
            }
            SendCSV<PlayerAccountData>(ctx, result, fn);
        }

        /// <summary>
        /// Lists one server's players with their account data. Unlike the other per-server queries
        /// it has no sid condition, so every t_player row in that server's database with pid above
        /// 0 is returned.
        /// </summary>
        List<PlayerAccountData> queryPlayerAccountAsync(ServerItem server, int? begin)
        {
            // n3 and vipExpired are renamed to battleLv and createTime so that they bind to those
            // members of PlayerAccountData.
            string sql = "select sid,pid,name,level,n3 as battleLv,vipExpired as createTime from t_player where pid>0";
            if (begin.HasValue)
            {
                // With begin set, only pids strictly greater than it are returned. For example,
                // begin 100 keeps pid 101 and up.
                sql += " and pid>@p0";
            }
            sql += ";";
            var result = QueryObjects<PlayerAccountData>(server, sql, begin);
            for (int i = 0, length = result.Count; i < length; i++)
            {
                // Runs one t_account query per player, by pid, and uses only the first match. A
                // player with no account keeps default values in the four account members.
                var list = DatabaseMysql.QueryObjects<AccountData>("select * from t_account where pid=@p0;", result[i].pid);
                if (list.Count == 0) continue;
                result[i].account = list[0].account;
                result[i].lastServer = list[0].lastServer;
                result[i].platform = list[0].platform;
                result[i].registerTime = list[0].registerTime;
            }
            return result;
        }

        /// <summary>
        /// Builds a WHERE clause with the values written into the text: times in quotes, numbers as
        /// they are. With sidMin 1, pid 5 and empty times it returns "WHERE id&gt;=0 AND sid&gt;=1
        /// AND pid=5". Both time bounds are inclusive, and startTime and endTime must not be null
        /// because of the Trim calls.
        /// </summary>
        string GetCondition(int? pid, int? sidMin, int? sidMax, int? platform, string startTime, string endTime)
        {
            var sql = "WHERE id>=0";
            startTime = startTime.Trim('"');
            endTime = endTime.Trim('"');
            if (!string.IsNullOrEmpty(startTime))
            {
                sql += " AND time>=\'" + startTime + "\'";
            }
            if (!string.IsNullOrEmpty(endTime))
            {
                sql += " AND time<=\'" + endTime + "\'";
            }
            if (sidMin.HasValue)
            {
                sql += " AND sid>=" + sidMin;
            }
            if (sidMax.HasValue)
            {
                sql += " AND sid<=" + sidMax;
            }
            if (pid.HasValue)
            {
                sql += " AND pid=" + pid;
            }
            if (platform.HasValue)
            {
                sql += " AND platform=" + platform;
            }
            return sql;
        }

        /// <summary>
        /// Counts recharge rows on one server. A pid of 0 or below means no pid filter. The time
        /// range is half-open: time&gt;=start and time&lt;end.
        /// </summary>
        int count(ServerItem server, int? pid, int? platform, DateTime? startTime, DateTime? endTime)
        {
            string sql = "select count(*) from t_player_recharge where sid=@p0";
            if (pid.HasValue && pid.Value > 0)
            {
                sql += " and pid=@p1";
            }
            if (platform.HasValue)
            {
                sql += " and platform=@p2";
            }
            if (startTime.HasValue)
            {
                sql += " and time>=@p3";
            }
            if (endTime.HasValue)
            {
                sql += " and time<@p4";
            }
            sql += ";";
            // Arguments are passed in a fixed order, so @p1 through @p4 stay tied to pid,
            // platform, startTime and endTime.
            return ExecuteScalar<int>(server, sql, server.sid, pid, platform, startTime, endTime);
        }

        /// <summary>
        /// Sums count over the server list. An empty list gives 0.
        /// </summary>
        int count(List<ServerItem> servers, int? pid, int? platform, DateTime? startTime, DateTime? endTime)
        {
            int total = 0;
            for (int i = 0, length = servers.Count; i < length; i++)
            {
                total += count(servers[i], pid, platform, startTime, endTime);
            }
            return total;
        }

        /// <summary>
        /// Parses the time strings without stripping quotes, unlike the request handlers, then
        /// picks servers by the sid range before querying. An empty string leaves that bound open,
        /// and an unreadable one throws FormatException.
        /// </summary>
        List<RechargeData> get(int? pid, int? sidMin, int? sidMax, int? platform, string startTime, string endTime)
        {
            DateTime? start = null;
            DateTime? end = null;
            if (!string.IsNullOrEmpty(startTime))
            {
                start = DateTime.Parse(startTime);
            }
            if (!string.IsNullOrEmpty(endTime))
            {
                end = DateTime.Parse(endTime);
            }
            var servers = getServers(sidMin, sidMax);
            return get(servers, pid, platform, start, end);
        }

        /// <summary>
        /// Uses the same filters and half-open time range as count, but returns the matching rows
        /// as RechargeData.
        /// </summary>
        List<RechargeData> get(ServerItem server, int? pid, int? platform, DateTime? startTime, DateTime? endTime)
        {
            string sql = "select * from t_player_recharge where sid=@p0";
            if (pid.HasValue && pid.Value > 0)
            {
                sql += " and pid=@p1";
            }
            if (platform.HasValue)
            {
                sql += " and platform=@p2";
            }
            if (startTime.HasValue)
            {
                sql += " and time>=@p3";
            }
            if (endTime.HasValue)
            {
                sql += " and time<@p4";
            }
            sql += ";";
            return QueryObjects<RechargeData>(server, sql, server.sid, pid, platform, startTime, endTime);
        }

        /// <summary>
        /// Appends every server's rows in list order, empty results included.
        /// </summary>
        List<RechargeData> get(List<ServerItem> servers, int? pid, int? platform, DateTime? startTime, DateTime? endTime)
        {
            var result = new List<RechargeData>();
            for (int i = 0, length = servers.Count; i < length; i++)
            {
                var data = get(servers[i], pid, platform, startTime, endTime);
                result.AddRange(data);
            }
            return result;
        }

        /*********************************************************************/
        /**
         * 查询玩家充值流水
         */
        void IPlayerRechargeProtocolImpl.queryRechargeAsync(WebServiceContext ctx, string session, string sids, int? pid, int? platform, string startTime, string endTime)
        {
            // CheckSession receives rechargeRoles here, unlike the player query handlers.
            var info = CheckSession(ctx, session, rechargeRoles);
            var sList = getServers(sids);
            // Quotes are stripped before parsing, so both strings must be non-null. An empty
            // string leaves that bound open.
            startTime = startTime.Trim('"');
            endTime = endTime.Trim('"');

            DateTime? start = null;
            DateTime? end = null;
            if (!string.IsNullOrEmpty(startTime))
            {
                start = DateTime.Parse(startTime);
            }
            if (!string.IsNullOrEmpty(endTime))
            {
                end = DateTime.Parse(endTime);
            }
            var logs = new List<RechargeData>();
            for (int i = 0, length = sList.Count; i < length; ++i)
            {
                // Each server gets the same filters, and rows are appended in server order.
                var result = queryRechargeAsync(sList[i], pid, platform, start, end);
                if (result.Count > 0)
                {
                    logs.AddRange(result);
                }
            }
            ctx.SendResult(logs);
        }

        /// <summary>
        /// Platform handling has three cases. A platform of 0 returns no rows without querying.
        /// 999999 is turned into 0, so the query selects platform 0 rows. No platform excludes
        /// platform 0 rows. A given pid is always applied here, even 0, unlike count and get.
        /// </summary>
        List<RechargeData> queryRechargeAsync(ServerItem server, int? pid, int? platform, DateTime? startTime, DateTime? endTime)
        {
            if (platform.HasValue && platform == 0)
            {
                return new List<RechargeData>();
            }
            if (platform.HasValue && platform == 999999)
            {
                platform = 0;
            }
            string sql = "select * from t_player_recharge where sid=@p0";
            if (pid.HasValue)
            {
                sql += " and pid=@p1";
            }
            if (platform.HasValue)
            {
                sql += " and platform=@p2";
            }
            if (startTime.HasValue)
            {
                sql += " and time>=@p3";
            }
            if (endTime.HasValue)
            {
                sql += " and time<@p4";
            }
            if (!platform.HasValue)
            {
                // Added only when there is no platform filter. After the remapping above, platform
                // 0 rows can be reached only by passing 999999.
                sql += " and platform!=0";
            }
            sql += ";";
            var list = QueryObjects<RechargeData>(server, sql, server.sid, pid, platform, startTime, endTime);
            return list;
        }

        /*********************************************************************/
        /**
         * 导出csv
         */
        void IPlayerRechargeProtocolImpl.exportRechargeAsync(WebServiceContext ctx, string session, string sids, int? pid, int? platform, string startTime, string endTime, string fn)
        {
            // Runs the same steps as queryRechargeAsync and sends the rows as CSV named fn instead
            // of JSON.
            var info = CheckSession(ctx, session, rechargeRoles);
            var sList = getServers(sids);
            startTime = startTime.Trim('"');
            endTime = endTime.Trim('"');

            DateTime? start = null;
            DateTime? end = null;
            if (!string.IsNullOrEmpty(startTime))
            {
                start = DateTime.Parse(startTime);
            }
            if (!string.IsNullOrEmpty(endTime))
            {
                end = DateTime.Parse(endTime);
            }
            var logs = new List<RechargeData>();
            for (int i = 0, length = sList.Count; i < length; i++)
            {
                var result = queryRechargeAsync(sList[i], pid, platform, start, end);
                if (result.Count > 0)
                {
                    logs.AddRange(result);
                }
            }
            SendCSV(ctx, logs, fn);
        }

        /// <summary>
        /// Builds a WHERE clause on the beginTime column with both bounds inclusive and the strings
        /// written into the text in quotes. A null or empty string adds no condition, and no
        /// trimming is done first.
        /// </summary>
        string GetCondition(string beginTime, string endTime)
        {
            var sql = "WHERE pid>=0";
            if (!string.IsNullOrEmpty(beginTime))
            {
                sql += " AND beginTime>=\'" + beginTime + "\'";
            }
            if (!string.IsNullOrEmpty(endTime))
            {
                sql += " AND beginTime<=\'" + endTime + "\'";
            }
            return sql;
        }
    }
}
