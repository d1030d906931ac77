/*
 * Serves the management back end's handlers for bulk player mail, scrolling server notices, CSV
 * export, app package settings, player bans, per-player operation counts and mute words. Each
 * public or interface handler first calls CheckSession, sometimes limited to certain user types,
 * then hands off to private helpers that build SQL and run it either against one game server
 * (QueryObjects, ExecuteSQL, ExecuteScalar with a ServerItem) or against the central database
 * through DatabaseMysql. Arguments are passed by position, so placeholder @pN is bound to the Nth
 * value; values for filters left out of the SQL are still passed but not referenced. Handlers that
 * span several servers parse a comma-separated sids string with getServers and loop over the
 * result, replying through ctx.SendResult or a streamed CSV file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.IO;
using MySql.Data.MySqlClient;
namespace MiviRen
{
    internal partial class ManagementService : ServiceBase,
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
        /// <summary>
        /// Mails every player on one server who matches the optional filters and returns how many
        /// players matched. Two statements share one WHERE text: a select that counts the players,
        /// then an INSERT ... SELECT that writes one mail row per matching player in a single
        /// statement, so no per-player loop runs in C#.
        /// </summary>
        private int sendServerMails(ServerItem server, int? playerLv, int? battleLv, int? days, string sender, string title, string items, string detail)
        {
            string sql = "select `sid`,`pid` from `t_player` where";
            var condition = " `pid`>0";

            condition += " and `sid`=@p0";
            // Lifted comparison on int?: a null filter compares as false, just like zero or a
            // negative value, so the clause is only added for a positive value. For example,
            // playerLv 30 and days 7 give " `pid`>0 and `sid`=@p0 and `level`>=@p1 and
            // DATEDIFF(now(),`lastActive`)<=@p3".
            if (playerLv > 0)
            {
                condition += " and `level`>=@p1";
            }
            if (battleLv > 0)
            {
                condition += " and `n3`>=@p2";
            }
            if (days > 0)
            {
                condition += " and DATEDIFF(now(),`lastActive`)<=@p3";
            }
            sql += condition + ";";

            // Only the row count is used; the rows themselves are not read.
            var pids = QueryObjects<PlayerData>(server, sql, server.sid, playerLv, battleLv, days);
            if (pids.Count > 0)
            {
                // The same condition text is reused, so @p0..@p3 keep their meaning and the mail
                // fields follow as @p4..@p7. The time column is set by now() on the database side.
                sql = string.Format("insert into `t_player_mails`(`sid`,`pid`,`sender`,`title`,`detail`,`items`,`time`)\r\nselect `sid`,`pid`,@p4,@p5,@p6,@p7,now() from `t_player` where {0};", condition);
                // Argument order must match the placeholders: detail is @p6 and items is @p7,
                // which is the reverse of the method's parameter order.
                ExecuteSQL(server, sql, server.sid, playerLv, battleLv, days, sender, title, detail, items);
            }
            return pids.Count;
        }

        /// <summary>
        /// Runs sendServerMails once per server, one after another, and returns the sum of matched
        /// players. If one server throws, servers already handled keep their mail.
        /// </summary>
        private int sendServersMails(List<ServerItem> servers, int? playerLv, int? battleLv, int? days, string sender, string title, string items, string detail)
        {
            int result = 0;
            for (int i = 0; i < servers.Count; i++)
            {
                result += sendServerMails(servers[i],playerLv,battleLv, days,sender,title,items,detail);
            }
            return result;
        }

        /// <summary>
        /// Exports mail rows from one server as a CSV download. getMails does the lookup; at least
        /// a player id or a title must be given.
        /// </summary>
        void IPlayerMailProtocolImpl.exportCSV(WebServiceContext ctx, string session, int sid, int? pid, string title, string fn)
        {
            var user = CheckSession(ctx, session);
            if (!pid.HasValue && string.IsNullOrEmpty(title))
            {
                throw new ServiceException(ErrorCode.LackOfParameter, "lack of condition");
            }
            ServerItem server = getServer(sid);
            List<MailData> lines = getMails(server, pid, title);
            SendCSV(ctx, lines, fn);
        }

        /// <summary>
        /// Builds a literal WHERE clause instead of using placeholders. The sid is an int, and the
        /// time strings are passed through MySqlHelper.EscapeString and wrapped in single quotes.
        /// The "id&gt;=0" base lets each later filter begin with " AND". Both time bounds are
        /// tested against the beginTime column.
        /// </summary>
        private string GetCondition(int? sid, string beginTime, string endTime)
        {
            string condition = "WHERE id>=0";
            if (sid.HasValue)
            {
                condition += " AND sid=" + sid.Value.ToString();
            }
            if (!string.IsNullOrEmpty(beginTime))
            {
                condition += " AND beginTime>='" + MySqlHelper.EscapeString(beginTime) + "'";
            }
            if (!string.IsNullOrEmpty(endTime))
            {
                condition += " AND beginTime<='" + MySqlHelper.EscapeString(endTime) + "'";
            }
            return condition;
        }

        /// <summary>
        /// Returns the notices of one server, or of every known server when sid is null, filtered
        /// by the notice start time.
        /// </summary>
        void IPlayerNoticeProtocolImpl.get(WebServiceContext ctx, string session, int? sid, string beginTime, string endTime)
        {
            UserInfo user = CheckSession(ctx, session, UserType.只读用户, UserType.GM客服, UserType.运维操作, UserType.联运操作);
            var result = getNotices(sid, beginTime,endTime);
            ctx.SendResult(result);
        }

        /// <summary>
        /// Like get, but spans the servers named in a comma-separated sids list and can also filter
        /// by notice type and state.
        /// </summary>
        void IPlayerNoticeProtocolImpl.getNotice(WebServiceContext ctx, string session, string sids, string beginTime, string endTime, int? type, int? state)
        {
            UserInfo user = CheckSession(ctx, session, UserType.只读用户, UserType.GM客服, UserType.运维操作, UserType.联运操作);
            var servers = getServers(sids, ',');
            DateTime? start = null;
            if (!string.IsNullOrEmpty(beginTime))
            {
                // DateTime.Parse throws FormatException on text it cannot read, so a bad time
                // string fails the whole request before any query runs.
                start = DateTime.Parse(beginTime);
            }
            DateTime? end = null;
            if (!string.IsNullOrEmpty(endTime))
            {
                end = DateTime.Parse(endTime);
            }
            var result = new List<NoticeData>();
            for (int i = 0; i < servers.Count;i++ )
            {
                var notices = getNotice(servers[i], type, state, start, end);
                // Null or empty per-server results are skipped, so the reply is an empty list
                // rather than null when nothing matches.
                if (notices != null && notices.Count > 0)
                {
                    result.AddRange(notices);
                }
            }
            ctx.SendResult(result);
        }

        /// <summary>
        /// Parses the optional time strings once, then picks either the single-server or the
        /// all-servers overload depending on whether sid is given.
        /// </summary>
        private List<NoticeData> getNotices(int? sid, string beginTime, string endTime)
        {
            DateTime? beginSysTime = null;
            DateTime? endSysTime = null;
            if (!string.IsNullOrEmpty(beginTime))
            {
                beginSysTime = DateTime.Parse(beginTime);
            }
            if (!string.IsNullOrEmpty(endTime))
            {
                endSysTime = DateTime.Parse(endTime);
            }
            
            if (sid.HasValue)
            {
                var server = getServer(sid.Value);
                return getNotices(server, beginSysTime, endSysTime);
            }
            else
            {
                return getNotices(Servers, beginSysTime, endSysTime);
            }
        }

        private List<NoticeData> getNotices(ServerItem server, DateTime? beginTime, DateTime? endTime)
        {
            string sql = "select * from t_system_notice where sid=@p0";
            if (beginTime != null)
            {
                sql += " and beginTime>=@p1";
            }
            if (endTime != null)
            {
                sql += " and beginTime<=@p2";
            }
            sql += ";";
            return QueryObjects<NoticeData>(server, sql, server.sid, beginTime, endTime);
        }

        /// <summary>
        /// Runs the per-server query for each server in order and concatenates the lists; it does
        /// not sort across servers.
        /// </summary>
        private List<NoticeData> getNotices(List<ServerItem> servers, DateTime? beginTime, DateTime? endTime)
        {
            var result = new List<NoticeData>();
            for (int i = 0; i < servers.Count;i++ )
            {
                var serverResult = getNotices(servers[i], beginTime, endTime);
                result.AddRange(serverResult);
            }
            return result;
        }

        private List<NoticeData> getNotice(ServerItem server, int? type, int? state, DateTime? start, DateTime? end)
        {
            string sql = "select * from t_system_notice where sid=@p0";
            if (type.HasValue)
            {
                sql += " and type=@p1";
            }
            if (state.HasValue)
            {
                sql += " and state=@p2";
            }
            if (start!=null)
            {
                sql += " and beginTime>=@p3";
            }
            if (end != null)
            {
                sql += " and beginTime<=@p4";
            }
            sql += ";";
            return QueryObjects<NoticeData>(server, sql, server.sid, type, state, start,end);
        }

        /// <summary>
        /// Adds one notice to one server and replies with the helper's result, which is always true
        /// when no exception is thrown. Unlike addNotice below, it writes no operation log.
        /// </summary>
        void IPlayerNoticeProtocolImpl.add(WebServiceContext ctx, string session, int sid, int type, string content, int loop, int duration, string beginTime, string endTime)
        {
            UserInfo user = CheckSession(ctx, session, UserType.运维操作, UserType.联运操作);
            var result = addNotice(sid, type, content, loop, duration, beginTime, endTime);
            ctx.SendResult(result);
        }

        /// <summary>
        /// Parses the two times once, then inserts the same notice on every listed server in turn.
        /// The operation log is written only after every insert succeeds, so a failure partway
        /// through leaves notices on the earlier servers with no log entry.
        /// </summary>
        void IPlayerNoticeProtocolImpl.addNotice(WebServiceContext ctx, string session, string sids, int type, string content, int loop, int duration, string beginTime, string endTime)
        {
            UserInfo operUser = CheckSession(ctx, session, UserType.运维操作, UserType.联运操作);
            var servers = getServers(sids, ',');
            DateTime start = DateTime.Parse(beginTime);
            DateTime end = DateTime.Parse(endTime);
            for (int i = 0; i < servers.Count;i++ )
            {
                addNotice(servers[i], type, content, loop, duration, start, end);
            }
            // The log payload records the raw sids string and the original time strings, not the
            // parsed values.
            OperationLog(operUser, "添加走马灯", JSON.Serialize(new { sids, type, loop, duration, beginTime, endTime, content }));
            ctx.SendResult(true);
        }

        /// <summary>
        /// Parses the time strings and resolves the server, then defers to the ServerItem overload.
        /// A bad time string throws before the server is looked up.
        /// </summary>
        private bool addNotice(int sid, int type, string content, int loop, int duration, string beginTime, string endTime)
        {
            var startTime = DateTime.Parse(beginTime);
            var endSysTime = DateTime.Parse(endTime);
            var server = getServer(sid);
            return addNotice(server, type, content, loop, duration, startTime, endSysTime);
        }

        /// <summary>
        /// Each new notice row starts with state 0. The return value is fixed at true; database
        /// errors surface only as exceptions from ExecuteSQL.
        /// </summary>
        private bool addNotice(ServerItem server, int type, string content, int loop, int duration, DateTime beginTime, DateTime endTime)
        {
            string sql = "INSERT INTO t_system_notice(`sid`,`content`,`loop`,`duration`,`beginTime`,`endTime`,`type`,`state`) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,0);";
            ExecuteSQL(server, sql, server.sid, content, loop, duration, beginTime, endTime, type);
            return true;
        }

        /// <summary>
        /// Removes a single notice by id on one server, using deleteNoticeById's two-step
        /// delete/update.
        /// </summary>
        void IPlayerNoticeProtocolImpl.deleteNotice(WebServiceContext ctx, string session, int sid, int id)
        {
            UserInfo operUser = CheckSession(ctx, session, UserType.运维操作, UserType.联运操作);
            var server = getServer(sid);
            deleteNoticeById(server, sid, id);
            ctx.SendResult(true);
        }

        void IPlayerNoticeProtocolImpl.deleteNoticeByType(WebServiceContext ctx, string session, string sids, int type)
        {
            UserInfo operUser = CheckSession(ctx, session, UserType.运维操作, UserType.联运操作);
            var servers = getServers(sids, ',');
            for (int i = 0; i < servers.Count; i++)
            {
                deleteNoticeByType(servers[i], type);
            }
            ctx.SendResult(true);
        }

        void IPlayerNoticeProtocolImpl.deleteAllNotice(WebServiceContext ctx, string session, string sids)
        {
            UserInfo operUser = CheckSession(ctx, session, UserType.运维操作, UserType.联运操作);
            var servers = getServers(sids, ',');
            for (int i = 0; i < servers.Count; i++)
            {
                deleteAllNotice(servers[i]);
            }
            ctx.SendResult(true);
        }

        /// <summary>
        /// Two statements run in one call. Rows in the Ended or New state are deleted outright.
        /// Rows in the Modified or Started state are kept, their state is set to Modified and their
        /// endTime is moved to 120 seconds from now. The states are handled as two disjoint pairs,
        /// so the order of the two statements does not change which rows are touched. The sid
        /// parameter is not bound; server.sid is.
        /// </summary>
        private void deleteNoticeById(ServerItem server, int sid, int id)
        {
            string sql = "delete from t_system_notice where sid=@p0 and id=@p1 and (state=@p2 or state=@p3);\r\nupdate t_system_notice set endTime=date_add(now(), interval @p4 second),state=@p5 where sid=@p0 and id=@p1 and (state=@p5 or state=@p6);";
            ExecuteSQL(server, sql, server.sid, id, (int)NoticeState.Ended, (int)NoticeState.New, 120, (int)NoticeState.Modified, (int)NoticeState.Started);
        }

        /// <summary>
        /// Same delete/update rule as deleteNoticeById, applied to every notice of the given type
        /// on the server.
        /// </summary>
        private void deleteNoticeByType(ServerItem server, int type)
        {
            string sql = "delete from t_system_notice where sid=@p0 and type=@p1 and (state=@p2 or state=@p3);\r\nupdate t_system_notice set endTime=date_add(now(), interval @p4 second),state=@p5 where sid=@p0 and type=@p1 and (state=@p5 or state=@p6);";
            ExecuteSQL(server, sql, server.sid, type, (int)NoticeState.Ended, (int)NoticeState.New, 120, (int)NoticeState.Modified, (int)NoticeState.Started);
        }

        /// <summary>
        /// Same delete/update rule, applied to all notices on the server; the placeholder numbers
        /// shift down by one because there is no type or id filter.
        /// </summary>
        private void deleteAllNotice(ServerItem server)
        {
            string sql = "delete from t_system_notice where sid=@p0 and (state=@p1 or state=@p2);\r\nupdate t_system_notice set endTime=date_add(now(), interval @p3 second),state=@p4 where sid=@p0 and (state=@p4 or state=@p5);";
            ExecuteSQL(server, sql, server.sid, (int)NoticeState.Ended, (int)NoticeState.New, 120, (int)NoticeState.Modified, (int)NoticeState.Started);
        }

        /// <summary>
        /// Turns one field value into CSV cell text. Null becomes an empty cell, and strings are
        /// quoted with inner quotes doubled, e.g. say "hi" becomes "say ""hi""". Any other value
        /// uses its ToString output unquoted.
        /// </summary>
        string Format(object v)
        {
            if (v == null)
            {
                return "";
            }
            Type type = v.GetType();
            if (type == typeof(string))
            {
                string fv = (string)v;
                return '"' + fv.Replace("\"", "\"\"") + '"';
            }
            return v.ToString();
        }

        /// <summary>
        /// Writes the list as a GBK-encoded CSV into memory and sends it as a file attachment, then
        /// closes the context. Columns come from the public fields of T through reflection;
        /// properties are not included.
        /// </summary>
        void SendCSV<T>(WebServiceContext ctx, List<T> lines, string fn)
        {
            Type type = typeof(T);
            StreamWriter sw = new StreamWriter(new MemoryStream(), Encoding.GetEncoding("GBK"));
            FieldInfo[] fields = type.GetFields();
            for (int i = 0; i < fields.Length; i++)
            {
                // Every header and data cell is followed by a comma, so each line ends with a
                // trailing comma.
                sw.Write("{0},", fields[i].Name);
            }
            sw.WriteLine();
            for (int j = 0; j < lines.Count; j++)
            {
                T line = lines[j];
                for (int k = 0; k < fields.Length; k++)
                {
                    object fieldValue = fields[k].GetValue(line);
                    sw.Write("{0},", Format(fieldValue));
                }
                sw.WriteLine();
            }
            sw.Flush();
            // Flush must come before reading Position, or bytes still held by the writer would be
            // left out of the length.
            long len = sw.BaseStream.Position;
            // GetBuffer returns the stream's whole internal array, which can be longer than the
            // data, so only len bytes are written below.
            byte[] data = ((MemoryStream)sw.BaseStream).GetBuffer();
            var response = ctx.Response;
            // The file name is URL-encoded before being placed inside the quoted
            // Content-Disposition value.
            response.AddHeader("Content-Disposition", string.Format("attachment; filename=\"{0}\"", HttpUtility.UrlEncode(fn)));
            response.ContentType = "application/csv";
            response.ContentLength64 = len;
            response.OutputStream.Write(data, 0, (int)len);
            ctx.Close();
        }

        /// <summary>
        /// Exports the same notice list as the get handler, filtered by optional server and
        /// start-time range, as a CSV download.
        /// </summary>
        void IPlayerNoticeProtocolImpl.exportCSV(WebServiceContext ctx, string session, int? sid, string beginTime, string endTime, string fn)
        {
            UserInfo user = CheckSession(ctx, session, UserType.只读用户, UserType.运维操作, UserType.联运操作);
            List<NoticeData> lines = getNotices(sid, beginTime, endTime);
            SendCSV(ctx, lines, fn);
        }

        /// <summary>
        /// Queries the central app package table with optional filters. The "where 1=1" base lets
        /// each filter be appended with " and".
        /// </summary>
        private List<PackageSetting> queryAppSetting(int? serial, string cname, int? ctag, int? type)
        {
            StringBuilder sql = new StringBuilder("select * from gm_paltform_app where 1=1");
            if (serial.HasValue)
            {
                sql.Append(" and `serial`=@p0");
            } 
            if (!string.IsNullOrEmpty(cname))
            {
                // cname is wrapped in % signs for a substring LIKE match; an empty cname leaves
                // this filter out entirely.
                cname = string.Format("%{0}%", cname);
                sql.Append(" and `cname` like @p1");
            }
            if (ctag.HasValue)
            {
                sql.Append(" and `ctag`=@p2");
            }
            if (type.HasValue)
            {
                sql.Append(" and `type`=@p3");    
            }
            sql.Append(";");
            return DatabaseMysql.QueryObjects<PackageSetting>(sql.ToString(), serial, cname, ctag, type);
        }

        /// <summary>
        /// Public handler that returns the package settings matching the optional filters, open to
        /// the two listed user types.
        /// </summary>
        public void queryAppSetting(WebServiceContext ctx, string session, int? serial, string cname, int? ctag, int? type)
        {
            UserInfo user = CheckSession(ctx, session, UserType.运维操作, UserType.联运操作);
            var result = queryAppSetting(serial, cname, ctag, type);
            ctx.SendResult(result);
        }

        /// <summary>
        /// Replaces all five editable columns of the package row with the given serial. It writes
        /// the operation log, including the caller's IP, before validating, so rejected requests
        /// are logged too.
        /// </summary>
        public void modifyAppSetting(WebServiceContext ctx, string session, int serial, string cname, string ctag, string type, string content, string forUrl)
        {
            UserInfo user = CheckSession(ctx, session, UserType.运维操作, UserType.联运操作);
            OperationLog(user, "修改配置包", JSON.Serialize(new { serial, cname, ctag, type, content, forUrl, ip = ctx.Request.RemoteEndPoint.Address.ToString() }));
            // Replies false without touching the table only when cname, ctag and type are all
            // empty. If any one is set, the others are still written as given, including empty
            // values.
            if(string.IsNullOrEmpty(cname) && string.IsNullOrEmpty(ctag) && string.IsNullOrEmpty(type))
            {
                ctx.SendResult(false);
                return;
            }
            var sql = "update gm_paltform_app set `cname`=@p1,`ctag`=@p2,`type`=@p3,`content`=@p4,`forUrl`=@p5 where `serial`=@p0;";
            DatabaseMysql.ExecuteSQL(sql, serial, cname, ctag, type, content,forUrl);
            ctx.SendResult(true);
        }

        /// <summary>
        /// Logs the call with the caller's IP and deletes the package row by serial; the reply is
        /// true even if no row matched.
        /// </summary>
        public void deleteAppSetting(WebServiceContext ctx, string session, int serial)
        {
            UserInfo user = CheckSession(ctx, session, UserType.运维操作, UserType.联运操作);
            OperationLog(user, "删除配置包", JSON.Serialize(new { serial, ip = ctx.Request.RemoteEndPoint.Address.ToString() }));
            var sql = "delete from gm_paltform_app where `serial`=@p0;";
            DatabaseMysql.ExecuteSQL(sql, serial);
            ctx.SendResult(true);
        }

        /// <summary>
        /// Logs the call with the caller's IP, then inserts a new package row with all six columns
        /// taken from the arguments.
        /// </summary>
        public void addAppSetting(WebServiceContext ctx, string session, int serial, string cname, string ctag, string type, string content, string forUrl)
        {
            UserInfo user = CheckSession(ctx, session, UserType.运维操作 ,UserType.联运操作);
            OperationLog(user, "添加配置包", JSON.Serialize(new { serial, cname, ctag, type, content, forUrl, ip = ctx.Request.RemoteEndPoint.Address.ToString() }));
            var sql = "insert into gm_paltform_app(`serial`,`cname`,`ctag`,`type`,`content`,`forUrl`)values(@p0,@p1,@p2,@p3,@p4,@p5);";
            DatabaseMysql.ExecuteSQL(sql, serial,cname,ctag,type,content,forUrl);
            ctx.SendResult(true);
        }
        /// <summary>
        /// Returns true when no package row has this cname and ctag pair, i.e. the pair is still
        /// free; the integer phone argument is bound as the ctag value.
        /// </summary>
        public async Task<bool> CheckAppSetting(string name, int phone)
        {
            var sql = "select * from gm_paltform_app where cname=@p0 and ctag=@p1";
            var data = await DatabaseMysql.QueryObjectsAsync<PackageSetting>(sql, name, phone);
            bool results;
            if(data.Count > 0)
            {
                results = false;
            }
            else
            {
                results = true;
            }
            return results;
        }

        /// <summary>
        /// Runs synchronously despite its name. It collects player rows with ban details from every
        /// listed server into one reply.
        /// </summary>
        void IPlayerBanProtocolImpl.queryPlayerBansAsync(WebServiceContext ctx, string session, string sids, int? pid, int? minLv, int? maxLv, string name)
        {
            UserInfo user = CheckSession(ctx, session);
            var servers = getServers(sids, ',');
            // Requires at least one of pid, level bounds or name; otherwise it throws
            // LackOfParameter. The check comes after getServers, so a bad sids list fails first.
            if (!pid.HasValue && !minLv.HasValue && !maxLv.HasValue && string.IsNullOrEmpty(name))
            {
                throw new ServiceException(ErrorCode.LackOfParameter, "lack of condition");
            }
            var all = new List<PlayerBanData>();
            for (int i = 0; i < servers.Count; i++)
            {
                var result = queryPlayerBanDatasAsync(servers[i], pid, minLv, maxLv, name);
                all.AddRange(result);
            }
            ctx.SendResult(all);
        }

        /// <summary>
        /// Three sources are merged: players from the server's t_player, bans from the server's
        /// t_player_ban, and account data from the central t_account.
        /// </summary>
        private List<PlayerBanData> queryPlayerBanDatasAsync(ServerItem server, int? pid, int? minLv, int? maxLv, string name)
        {
            string sql = "select * from t_player where pid > 0 and sid=@p0";
            if (pid.HasValue)
            {
                sql += " and pid=@p1";
            }
            if (minLv.HasValue)
            {
                sql += " and level>=@p2";
            }
            if (maxLv.HasValue)
            {
                sql += " and level<=@p3";
            }
            if (!string.IsNullOrEmpty(name))
            {
                sql += " and name like @p4";
            }
            sql += ";";
            // The name is always wrapped as %name%; when no name is given, that value is bound to
            // @p4 but the SQL never refers to it.
            var all = QueryObjects<PlayerBanData>(server, sql, server.sid, pid, minLv, maxLv, string.Format("%{0}%", name));
            sql = "select * from t_player_ban where sid=@p0";
            if (pid.HasValue)
            {
                sql += " and pid=@p1";
            }
            sql += ";";
            // Without a pid filter this loads every ban on the server, which is then matched in
            // memory against the player list.
            var bans = QueryObjects<BanData>(server, sql, server.sid, pid);
            for (int i = 0; i < all.Count; i++)
            {
                var r = all[i];
                // One central query per player. When several account rows share the pid, the first
                // one returned is used.
                var accounts = DatabaseMysql.QueryObjects<AccountData>("select * from t_account where pid=@p0;", r.pid);
                if (accounts.Count > 0)
                {
                    r.account = accounts[0].account;
                    r.platform = accounts[0].platform;
                }
                // Players without a ban row keep the default values of the ban fields.
                var ban = bans.FirstOrDefault(e => e.sid == r.sid && e.pid == r.pid);
                if (ban != null)
                {
                    r.banType = ban.banType;
                    r.banReason = ban.banReason;
                    r.releaseTime = ban.releaseTime;
                    r.time = ban.time;
                }
            }
            return all;
        }

        /// <summary>
        /// Writes or overwrites a ban on one player. The release time text must parse as a
        /// DateTime, or FormatException is thrown before any SQL runs.
        /// </summary>
        void IPlayerBanProtocolImpl.banPlayer(WebServiceContext ctx, string session, int sid, int pid, int type, string time, string reason)
        {
            UserInfo user = CheckSession(ctx, session);
            var server = getServer(sid);
            DateTime releaseTime = DateTime.Parse(time);
            // REPLACE INTO removes any existing row that clashes on a unique key before inserting,
            // so re-banning can replace an earlier ban. The ban time is set by now().
            string sql = "replace into t_player_ban(`sid`,`pid`,`banType`,`banReason`,`releaseTime`,`time`) values(@p0,@p1,@p2,@p3,@p4,now());";
            ExecuteSQL(server, sql, sid, pid, type, reason, releaseTime);
            ctx.SendResult(true);
        }

        /// <summary>
        /// Lifts a ban by deleting the player's ban row; the reply is true whether or not a row
        /// existed.
        /// </summary>
        void IPlayerBanProtocolImpl.releasePlayer(WebServiceContext ctx, string session, int sid, int pid)
        {
            UserInfo user = CheckSession(ctx, session);
            var server = getServer(sid);
            string sql = "delete from t_player_ban where sid=@p0 and pid=@p1;";
            ExecuteSQL(server, sql, sid, pid);
            ctx.SendResult(true);
        }

        int IPlayerOperationProtocolImpl.count(WebServiceContext ctx, string session, int sid, int pid, string startTime, string endTime, string operations)
        {
            var user = CheckSession(ctx, session);
            int result = countPlayerOp(sid, pid, startTime, endTime, operations);
            return result;
        }

        /// <summary>
        /// Counts a player's logged operations over a time range that may span months. Missing
        /// times default to the current moment, so supplying only one bound measures from or to
        /// now. The range is split at month starts and each piece is counted in its own monthly
        /// table.
        /// </summary>
        private int countPlayerOp(int sid, int pid, string startTime, string endTime, string operations)
        {
            var server = getServer(sid);
            DateTime start = DateTime.Now;
            DateTime end = DateTime.Now;
            string[] ops = null;
            // Surrounding double quotes are stripped before the emptiness check, so a value of ""
            // counts as missing.
            startTime = startTime.Trim('"');
            if (!string.IsNullOrEmpty(startTime))
            {
                start = DateTime.Parse(startTime);
            }
            endTime = endTime.Trim('"');
            if (!string.IsNullOrEmpty(endTime))
            {
                end = DateTime.Parse(endTime);
            }
            if (!string.IsNullOrEmpty(operations))
            {
                ops = operations.Split(',');
            }
            int result = 0;
            var timePoint = GetOpTimePoint(start, end);
            // Each neighbouring pair of points forms one half-open segment. For example, a range
            // from mid-January to early March gives the points start, 1 Feb, 1 Mar, end, which
            // means three queries.
            for (int i = 0, j = timePoint.Count - 1; i < j; i++)
            {
                result += countPlayerOp(server, pid, timePoint[i], timePoint[i + 1], ops);
            }
            return result;
        }

        private int countPlayerOp(ServerItem server, int pid, DateTime start, DateTime end, string[] ops)
        {
            // The table name comes from the segment start's year and month. Segments never cross a
            // month start, and the upper bound is exclusive, so each segment falls within one
            // table.
            string sql = string.Format("select count(id) from t_operation_log_{0} where sid=@p0 and pid=@p1 and time>=@p2 and time<@p3", start.ToString("yyyyMM"));
            if (ops != null && ops.Length > 0)
            {
                // Each operation name is escaped with MySqlHelper.EscapeString and single-quoted
                // into a literal IN list, because the number of names varies.
                sql += string.Format(" and operation in({0})", string.Join(",", ops.Select(op => "'" + MySqlHelper.EscapeString(op) + "'")));
            }
            sql += ";";
            int count = ExecuteScalar<int>(server, sql, server.sid, pid, start, end);
            return count;
        }

        /// <summary>
        /// Returns the player's operation rows from getPlayerOps. When reverse is set, the list is
        /// flipped in place before it is sent.
        /// </summary>
        void IPlayerOperationProtocolImpl.get(WebServiceContext ctx, string session, int sid, int pid, string startTime, string endTime, string operations, bool reverse)
        {
            var user = CheckSession(ctx, session);
            var result = getPlayerOps(sid, pid, startTime, endTime, operations);
            if (reverse)
            {
                result.Reverse();
            }
            ctx.SendResult(result);
        }

        /// <summary>
        /// Returns the cut points for splitting a time range at calendar-month starts: the start,
        /// then the first day of each following month that is before the end, then the end.
        /// Reversed inputs are swapped first.
        /// </summary>
        private List<DateTime> GetOpTimePoint(DateTime start, DateTime end)
        {
            if (start > end)
            {
                var tmp = start;
                start = end;
                end = tmp;
            }
            var ym = start.Date;
            // The first cut after start is the first day of the month after start's month, taken
            // from the date part.
            ym = new DateTime(ym.Year, ym.Month, 1);
            DateTime p = start;
            var p2 = ym.AddMonths(1);
            var tp = new List<DateTime> { p };
            while (true)
            {
                // The last cut is clamped to end. If start and end are equal, the list is [start,
                // end], which gives one empty segment.
                if (p2 > end)
                {
                    p2 = end;
                }
                tp.Add(p2);
                if (p2 >= end)
                {
                    break;
                }
                p2 = p2.AddMonths(1);
            }
            return tp;
        }


        /// <summary>
        /// Builds a literal WHERE clause for one player's operations. The sid and pid are formatted
        /// as numbers. Time strings have their double quotes stripped, are parsed, and are written
        /// back with DateTime.ToString(), so their text follows the current culture's format.
        /// </summary>
        private string GetCondition(int sid, int pid, string startTime, string endTime, string operations)
        {
            string condition = string.Format("WHERE sid={0} AND pid={1}", sid, pid);
            startTime = startTime.Trim('"');
            endTime = endTime.Trim('"');
            if (!string.IsNullOrEmpty(startTime))
            {
                startTime = DateTime.Parse(startTime).ToString();
                condition += " AND time>='" + startTime + "'";
            }
            if (!string.IsNullOrEmpty(endTime))
            {
                endTime = DateTime.Parse(endTime).ToString();
                condition += " AND time<='" + endTime + "'";
            }
            if(!string.IsNullOrEmpty(operations))
            {
                var ops = operations.Split(',');
                // Operation names are escaped and quoted one by one into an IN list, as in the
                // per-month count query.
                condition += string.Format(" AND operation in({0})", string.Join(",", ops.Select(op => "'" + MySqlHelper.EscapeString(op) + "'")));
            }
            return condition;
        }

        /// <summary>
        /// Lists mute words, optionally filtered by exact channels value and by keyword substring.
        /// </summary>
        void IPlayerBanProtocolImpl.queryMuteWord(WebServiceContext ctx, string session, string channels, string keyword)
        {
            var user = CheckSession(ctx, session);
            string sql = "select * from t_mute_words";
            if (!string.IsNullOrEmpty(channels))
            {
                sql += " where channels=@p0";
            }
            if (!string.IsNullOrEmpty(keyword))
            {
                keyword = string.Format("%{0}%", keyword);
                // Only the channels clause adds an "=", so its presence shows that a WHERE already
                // exists and the keyword filter must join with " and".
                if (sql.Contains("="))
                {
                    sql += " and keyword like @p1";
                }
                else
                {
                    sql += " where keyword like @p1";
                }
            }
            sql += ";";
            var result = DatabaseMysql.QueryObjects<MuteWordData>(sql, channels, keyword);
            ctx.SendResult(result);
        }

        /// <summary>
        /// Inserts a mute word with state 0. An empty keyword is accepted as a no-op and still
        /// replies true. An empty channels value is stored as "1".
        /// </summary>
        void IPlayerBanProtocolImpl.addMuteWorld(WebServiceContext ctx, string session, string channels, string keyword, int time)
        {
            var user = CheckSession(ctx, session);
            if (string.IsNullOrEmpty(keyword))
            {
                ctx.SendResult(true);
                return;
            }
            if (string.IsNullOrEmpty(channels))
            {
                channels = "1";
            }
            string sql = "insert into t_mute_words(channels,keyword,`time`,`state`) values(@p0,@p1,@p2,@p3);";
            DatabaseMysql.ExecuteSQL(sql, channels, keyword, time, 0);
            ctx.SendResult(true);
        }

        void IPlayerBanProtocolImpl.deleteMuteWord(WebServiceContext ctx, string session, int id)
        {
            var user = CheckSession(ctx, session);
            string sql = "delete from t_mute_words where id=@p0;";
            DatabaseMysql.ExecuteSQL(sql, id);
            ctx.SendResult(true);
        }

        /// <summary>
        /// Deletes mute words that match all of the given filters. The "id&gt;0" base allows every
        /// filter to begin with " and", and with no filters every row with a positive id is
        /// deleted.
        /// </summary>
        void IPlayerBanProtocolImpl.deleteMuteWords(WebServiceContext ctx, string session, string channels, string keyword, string ids)
        {
            var user = CheckSession(ctx, session);
            string sql = "delete from t_mute_words where id>0";
            if (!string.IsNullOrEmpty(channels))
            {
                sql += " and channels=@p0";
            }
            if (!string.IsNullOrEmpty(keyword))
            {
                keyword = string.Format("%{0}%", keyword);
                sql += " and keyword like @p1";
            }
            if (!string.IsNullOrEmpty(ids))
            {
                // Each comma-separated entry is parsed as an int, so a non-numeric entry throws
                // FormatException before the delete runs.
                var li = ids.Split(',').Select(e => int.Parse(e)).ToList();
                sql += string.Format(" and id in({0})", ids);
            }
            sql += ";";
            DatabaseMysql.ExecuteSQL(sql, channels, keyword);
            ctx.SendResult(true);
        }

        /// <summary>
        /// Updates one mute word by id. At least one of channels, keyword or time must be given, or
        /// it throws with code -3.
        /// </summary>
        void IPlayerBanProtocolImpl.modifyMuteWord(WebServiceContext ctx, string session, int id, string channels, string keyword, int? time)
        {
            var user = CheckSession(ctx, session);
            if (string.IsNullOrEmpty(channels) && string.IsNullOrEmpty(keyword) && !time.HasValue)
            {
                throw new ServiceException(-3, "none modified");
            }
            // Every successful modify also sets state to 1, bound through @p1; only the supplied
            // columns are added to the SET list.
            string sql = "update t_mute_words set state=@p1";
            if (!string.IsNullOrEmpty(channels))
            {
                sql += ",channels=@p2";
            }
            if (!string.IsNullOrEmpty(keyword))
            {
                sql += ",keyword=@p3";
            }
            if (time.HasValue)
            {
                sql += ",time=@p4";
            }
            sql += " where id=@p0;";
            DatabaseMysql.ExecuteSQL(sql, id, 1, channels, keyword, time);
            ctx.SendResult(true);
        }
    }
}
