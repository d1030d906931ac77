/*
 * Statistics, user-account, suggestion and console endpoints of ManagementService. Each web
 * handler first calls CheckSession, most of them with a required role; statistics handlers then
 * resolve the comma-separated sids into ServerItem objects with getServers and run parameterised
 * SQL once per server through QueryObjects or QueryValues. Results either go back with
 * ctx.SendResult or are streamed as a CSV download via SendCSV. Each export handler calls the same
 * query helper as its query handler, so both work from the same rows. User handlers change
 * gm_account through DatabaseMysql and record each change with OperationLog.
 */
using MiviRen;
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Web;
using MySql.Data.MySqlClient;

namespace MiviRen
{  
    /// <summary>
    /// Response form of OnlineStatis: the 96 quarter fields become one int array, index N holding
    /// quarterN, so clients get a list instead of 96 named members.
    /// </summary>
    internal class OnlineStatisRet
    {
        public string time;
        public int sid;
        public string server;

        /// <summary>
        /// Allocated per instance with length 96; the copy in queryOnlineAsync writes every index
        /// from 0 to 95.
        /// </summary>
        public int[] counts = new int[96];
    }

    internal partial class ManagementService : ServiceBase, IStatisticsProtocolImpl,
        IUserProtocolImpl, ISuggestProtocolImpl, ICmdLine
    {
        /// <summary>
        /// Static, so one list is shared by every ManagementService instance in the process.
        /// </summary>
        static List<ServerItem> Servers = new List<ServerItem>();

        /// <summary>
        /// One result row of queryServerPlayerCount: the server's sid and name with the number of
        /// players that matched the filters.
        /// </summary>
        class ServerPlayerCountData
        {
            public int sid;
            public int count;
            public string server;
        }

        #region 在线人数统计

        /// <summary>
        /// Online-count endpoint: needs a session with statsRoles, collects t_online rows for each
        /// requested server over whole days from begin to end, and turns each row into an
        /// OnlineStatisRet. Rows from all servers go into one flat list, server by server in the
        /// order getServers returns them.
        /// </summary>
        void IStatisticsProtocolImpl.queryOnlineAsync(WebServiceContext ctx, string session, string sids
            , string begin, string end)
        {            
            UserInfo sender = CheckSession(ctx, session, statsRoles);

            // getServers is given ',' as separator, so sids is a comma-separated list; the loop
            // below runs one query for each server it returns.
            var servers = getServers(sids, ',');            

            // DateTime.Parse throws on null or unparseable text, so a bad date fails the request
            // before any query runs.
            DateTime beginTime = DateTime.Parse(begin);
            DateTime endTime = DateTime.Parse(end);

            var list = new List<OnlineStatis>();

            for (int i = 0; i < servers.Count; i++)
            {
                var ret = queryOnlineAsync(servers[i], beginTime, endTime);
                list.AddRange(ret);
            }

            // Capacity preset to the row count, because exactly one OnlineStatisRet is made from
            // each OnlineStatis.
            var retList = new List<OnlineStatisRet>(list.Count);

            for (int i = 0; i < list.Count; i++)
            {
                var a = list[i];
                var obj = new OnlineStatisRet();
                // Added before its fields are set; the list holds the same object, so the
                // assignments below still reach the result.
                retList.Add(obj);

                obj.sid = a.sid;
                obj.server = a.server;
                obj.time = a.time;

                // quarterN is copied into counts[N] field by field, so index N of the response
                // always matches column quarterN.
                obj.counts[0] = a.quarter0;
                obj.counts[1] = a.quarter1;
                obj.counts[2] = a.quarter2;
                obj.counts[3] = a.quarter3;
                obj.counts[4] = a.quarter4;
                obj.counts[5] = a.quarter5;
                obj.counts[6] = a.quarter6;
                obj.counts[7] = a.quarter7;
                obj.counts[8] = a.quarter8;
                obj.counts[9] = a.quarter9;
                obj.counts[10] = a.quarter10;
                obj.counts[11] = a.quarter11;
                obj.counts[12] = a.quarter12;
                obj.counts[13] = a.quarter13;
                obj.counts[14] = a.quarter14;
                obj.counts[15] = a.quarter15;
                obj.counts[16] = a.quarter16;
                obj.counts[17] = a.quarter17;
                obj.counts[18] = a.quarter18;
                obj.counts[19] = a.quarter19;
                obj.counts[20] = a.quarter20;
                obj.counts[21] = a.quarter21;
                obj.counts[22] = a.quarter22;
                obj.counts[23] = a.quarter23;
                obj.counts[24] = a.quarter24;
                obj.counts[25] = a.quarter25;
                obj.counts[26] = a.quarter26;
                obj.counts[27] = a.quarter27;
                obj.counts[28] = a.quarter28;
                obj.counts[29] = a.quarter29;
                obj.counts[30] = a.quarter30;
                obj.counts[31] = a.quarter31;
                obj.counts[32] = a.quarter32;
                obj.counts[33] = a.quarter33;
                obj.counts[34] = a.quarter34;
                obj.counts[35] = a.quarter35;
                obj.counts[36] = a.quarter36;
                obj.counts[37] = a.quarter37;
                obj.counts[38] = a.quarter38;
                obj.counts[39] = a.quarter39;
                obj.counts[40] = a.quarter40;
                obj.counts[41] = a.quarter41;
                obj.counts[42] = a.quarter42;
                obj.counts[43] = a.quarter43;
                obj.counts[44] = a.quarter44;
                obj.counts[45] = a.quarter45;
                obj.counts[46] = a.quarter46;
                obj.counts[47] = a.quarter47;
                obj.counts[48] = a.quarter48;
                obj.counts[49] = a.quarter49;
                obj.counts[50] = a.quarter50;
                obj.counts[51] = a.quarter51;
                obj.counts[52] = a.quarter52;
                obj.counts[53] = a.quarter53;
                obj.counts[54] = a.quarter54;
                obj.counts[55] = a.quarter55;
                obj.counts[56] = a.quarter56;
                obj.counts[57] = a.quarter57;
                obj.counts[58] = a.quarter58;
                obj.counts[59] = a.quarter59;
                obj.counts[60] = a.quarter60;
                obj.counts[61] = a.quarter61;
                obj.counts[62] = a.quarter62;
                obj.counts[63] = a.quarter63;
                obj.counts[64] = a.quarter64;
                obj.counts[65] = a.quarter65;
                obj.counts[66] = a.quarter66;
                obj.counts[67] = a.quarter67;
                obj.counts[68] = a.quarter68;
                obj.counts[69] = a.quarter69;
                obj.counts[70] = a.quarter70;
                obj.counts[71] = a.quarter71;
                obj.counts[72] = a.quarter72;
                obj.counts[73] = a.quarter73;
                obj.counts[74] = a.quarter74;
                obj.counts[75] = a.quarter75;
                obj.counts[76] = a.quarter76;
                obj.counts[77] = a.quarter77;
                obj.counts[78] = a.quarter78;
                obj.counts[79] = a.quarter79;
                obj.counts[80] = a.quarter80;
                obj.counts[81] = a.quarter81;
                obj.counts[82] = a.quarter82;
                obj.counts[83] = a.quarter83;
                obj.counts[84] = a.quarter84;
                obj.counts[85] = a.quarter85;
                obj.counts[86] = a.quarter86;
                obj.counts[87] = a.quarter87;
                obj.counts[88] = a.quarter88;
                obj.counts[89] = a.quarter89;
                obj.counts[90] = a.quarter90;
                obj.counts[91] = a.quarter91;
                obj.counts[92] = a.quarter92;
                obj.counts[93] = a.quarter93;
                obj.counts[94] = a.quarter94;
                obj.counts[95] = a.quarter95;
            }

            ctx.SendResult(retList);
        }

        /// <summary>
        /// Loads one server's t_online rows over whole days: begin is cut back to midnight and end
        /// is moved to midnight of the following day, and the query uses time&gt;=begin and
        /// time&lt;end. Example: begin at 15:30 on day D becomes 00:00 of D, and end at 08:00 on
        /// day E becomes 00:00 of E+1, so all of day E is included.
        /// </summary>
        List<OnlineStatis> queryOnlineAsync(ServerItem server, DateTime begin, DateTime end)
        {
            begin = begin.Date;
            end = end.Date.AddDays(1);

            // @p0, @p1 and @p2 bind by position to server.sid, begin and end.
            var items = QueryObjects<OnlineStatis>(server, @"select * from t_online where sid=@p0 and time>=@p1 and time<@p2;", 
                    server.sid, begin, end);

            for (int i = 0; i < items.Count; i++)
            {
                items[i].server = server.name;
            }

            return items;
        }

        /// <summary>
        /// CSV variant of the online query: same session check, server list and day range, but the
        /// raw OnlineStatis rows go to SendCSV with the file name fn instead of being converted to
        /// OnlineStatisRet.
        /// </summary>
        void IStatisticsProtocolImpl.exportOnlineCSV(WebServiceContext ctx, string session, string sids
            , string begin, string end, string fn)
        {
            UserInfo sender = CheckSession(ctx, session, statsRoles);

            var servers = getServers(sids, ',');

            DateTime beginTime = DateTime.Parse(begin);
            DateTime endTime = DateTime.Parse(end);

            var list = new List<OnlineStatis>();

            for (int i = 0; i < servers.Count;i++)
            {
                var ret = queryOnlineAsync(servers[i], beginTime, endTime);
                list.AddRange(ret);
            }

            SendCSV(ctx, list, fn);
        }

        #endregion

        #region 玩家等级统计

        /// <summary>
        /// Level histogram endpoint: one LevelStatisRet per requested server, holding the server's
        /// name, sid and the level and count rows from queryPlayerLvDataAsync.
        /// </summary>
        void IStatisticsProtocolImpl.queryPlayerLvAsync(WebServiceContext ctx, string session
            , string sids, int? minLv, int? maxLv)
        {
            UserInfo sender = CheckSession(ctx, session, statsRoles);

            var servers = getServers(sids, ',');

            var retList = new List<LevelStatisRet>();

            for (int i = 0; i < servers.Count; i++)
            {
                var server = servers[i];
                var ret = queryPlayerLvDataAsync(server, minLv, maxLv);

                retList.Add(new LevelStatisRet()
                {
                    result = ret,
                    server = server.name,
                    sid = server.sid
                });
            }

            ctx.SendResult(retList);
        }

        List<LevelStatis> queryPlayerLvDataAsync(ServerItem server, int? minLv, int? maxLv)
        {
            // pid>0 leaves out rows whose pid is zero or negative.
            string sql = @"select `level`, count(`pid`) as count from `t_player` where `pid`>0 and `sid`=@p0";

            if (minLv.HasValue)
            {
                sql += " and `level`>=@p1";
            }

            if (maxLv.HasValue)
            {
                sql += " and `level`<=@p2";
            }

            sql += " group by `level` order by `level` asc;";

            return QueryObjects<LevelStatis>(server, sql, server.sid,minLv, maxLv);
        }

        /// <summary>
        /// Export variant of the level histogram: each server's level rows are flattened into
        /// LevelStatisData entries tagged with the server's name and sid, so one CSV can hold
        /// several servers.
        /// </summary>
        void IStatisticsProtocolImpl.exportPlayerLvAsync(WebServiceContext ctx, string session
            , string sids, int? minLv, int? maxLv, string fn)
        {
            UserInfo sender = CheckSession(ctx, session, statsRoles);

            var servers = getServers(sids, ',');

            var list = new List<LevelStatisData>();

            for (int i = 0; i < servers.Count; i++)
            {
                var server = servers[i];
                var ret = queryPlayerLvDataAsync(servers[i], minLv, maxLv);

                for (int j = 0; j < ret.Count; j++)
                {
                    var l = ret[j];                    
                    list.Add(new LevelStatisData()
                    {
                        count = l.count,
                        level = l.level,                        
                        server = server.name,
                        sid = server.sid
                    });
                }
            }

            SendCSV(ctx, list, fn);
        }

        #endregion

        #region 类别人数统计

        /// <summary>
        /// Counts players per server, with optional level bounds and an optional vipExpired window.
        /// Unlike the other statistics endpoints, a null or empty sids is rejected with
        /// ServiceException code -3 before any server lookup. An empty begin or end leaves that
        /// bound out instead of reaching DateTime.Parse.
        /// </summary>
        void IStatisticsProtocolImpl.queryServerPlayerCount(WebServiceContext ctx, string session
            , string sids, int? minLv, int? maxLv
            , string begin, string end)
        {
            UserInfo sender = CheckSession(ctx, session, statsRoles);

            if (string.IsNullOrEmpty(sids)) throw new ServiceException(-3, "缺少服务器参数");

            var servers = getServers(sids, ',');

            DateTime? start = null;
            DateTime? stop = null;

            if (!string.IsNullOrEmpty(begin))
            {
                start = DateTime.Parse(begin);
            }

            if (!string.IsNullOrEmpty(end))
            {
                stop = DateTime.Parse(end);
            }

            var result = queryServerPlayerCount(servers, minLv, maxLv, start, stop);

            ctx.SendResult(result);
        }

        List<ServerPlayerCountData>  queryServerPlayerCount(List<ServerItem> servers, int? minLv, int? maxLv, DateTime? start, DateTime? end)
        {
            string sql = "select count(sid) from t_player where pid>0 and sid=@p0";

            if (minLv.HasValue) sql += " and level>=@p1";
            if (maxLv.HasValue) sql += " and level<=@p2";

            // The date window filters on vipExpired, not on any creation or activity time.
            if (start.HasValue) sql += " and vipExpired>=@p3";
            if (end.HasValue) sql += " and vipExpired<=@p4";

            sql+= ";";

            var list = new List<ServerPlayerCountData>();
            for (int i = 0; i < servers.Count; i++)
            {
                var server = servers[i];
                var obj = new ServerPlayerCountData()
                {
                    sid = server.sid,
                    server = server.name
                };
                // QueryValues returns a list; [0] takes the single value produced by the
                // count(sid) aggregate.
                obj.count = QueryValues<int>(servers[i], sql, server.sid, minLv, maxLv, start, end)[0];
                list.Add(obj);
            }

            return list;
        }

        /// <summary>
        /// Same count as queryServerPlayerCount, sent as a CSV whose first four lines echo the
        /// filters minLv, maxLv, begin and end, followed by the result table.
        /// </summary>
        void IStatisticsProtocolImpl.exportServerPlayerCount(WebServiceContext ctx, string session
            , string sids, int? minLv, int? maxLv
            , string begin, string end
            , string fn)
        {
            UserInfo sender = CheckSession(ctx, session, statsRoles);

            if (string.IsNullOrEmpty(sids)) throw new ServiceException(-3, "缺少服务器参数");

            var servers = getServers(sids, ',');

            DateTime? start = null;
            DateTime? stop = null;

            if (!string.IsNullOrEmpty(begin))
            {
                start = DateTime.Parse(begin);
            }

            if (!string.IsNullOrEmpty(end))
            {
                stop = DateTime.Parse(end);
            }

            var result = queryServerPlayerCount(servers, minLv, maxLv, start, stop);

            // GetEncoding("GBK") depends on the CodePagesEncodingProvider that Program.Main
            // registers at startup. The MemoryStream underneath is what SendCSV reads back, and
            // disposing the writer here also disposes it after the response is written.
            using (var stream = new StreamWriter(new MemoryStream(), Encoding.GetEncoding("GBK")))
            {
                // string.Format writes nothing for a null argument, so an unset minLv gives an
                // empty cell after "minLv:,".
                stream.WriteLine(string.Format("minLv:,{0}", minLv));
                stream.WriteLine(string.Format("maxLv:,{0}", maxLv));
                stream.WriteLine(string.Format("begin:,{0}", begin));
                stream.WriteLine(string.Format("end:,{0}", end));

                // The four filter lines are still in the writer's buffer; SendCSV appends the
                // table and flushes, so everything goes out as one body.
                SendCSV(ctx, stream, result, fn);
            }
        }

        #endregion

        /// <summary>
        /// Writes lines as CSV into stream and sends the whole buffer as a file download. The
        /// header row lists the public field names of T, and each data row writes those fields
        /// through Format, every cell followed by a comma, so each line ends with a trailing comma.
        /// stream must wrap a MemoryStream, because its buffer is read back after flushing.
        /// </summary>
        void SendCSV<T>(WebServiceContext ctx, StreamWriter stream, List<T> lines, string fn)
        {
            var type = typeof(T);
            // Type.GetFields returns public fields, inherited public ones included; properties are
            // not part of the output.
            var fields = type.GetFields();
            
            for (int i = 0; i < fields.Length; i++)
            {
                stream.Write("{0},", fields[i].Name);
            }
            stream.WriteLine();

            for (int j = 0; j < lines.Count; j++)
            {
                var line = lines[j];

                for (int i = 0; i < fields.Length; i++)
                {
                    var vv = fields[i].GetValue(line);
                    stream.Write("{0},", Format(vv));
                }
                stream.WriteLine();
            }

            // Flush moves the buffered characters into the MemoryStream, so Position then equals
            // the number of encoded bytes.
            stream.Flush();

            long count = stream.BaseStream.Position;
            // GetBuffer returns the underlying array, which can be longer than the data, so only
            // the first count bytes are written. If BaseStream is not a MemoryStream the cast
            // yields null and GetBuffer throws.
            byte[] bytes = (stream.BaseStream as MemoryStream).GetBuffer();

            var Response = ctx.Response;

            // HttpUtility.UrlEncode turns non-ASCII characters into percent escapes and spaces
            // into '+' in the header file name.
            Response.AddHeader("Content-Disposition", string.Format("attachment; filename=\"{0}\"", HttpUtility.UrlEncode(fn)));
            Response.ContentType = "application/csv";
            // The declared length is the same count of bytes written on the next line.
            Response.ContentLength64 = count;
            Response.OutputStream.Write(bytes, 0, (int)count);
            ctx.Close();
        }

        // --- console ----        

        void ICmdLine.LoadItems(string fn)
        {
            // Console command: loads item data from the file fn through GameTables.
            GameTables.loadItems(fn);
        }

        /// <summary>
        /// Passes prefixText and count to GameTables.suggest; CheckSession gets no role here,
        /// unlike the other handlers in this class.
        /// </summary>
        void ISuggestProtocolImpl.suggest(WebServiceContext ctx, string session, string prefixText, int count)
        {
            UserInfo sender = CheckSession(ctx, session);

            var list = GameTables.suggest(prefixText, count);
            ctx.SendResult(list);
        }

        /// <summary>
        /// Stores the password only after HashPwd, so the plain text is not written to gm_account.
        /// The log call follows the insert, and casting type to UserType shows the member name in
        /// the log text when type matches one, otherwise the number.
        /// </summary>
        void IUserProtocolImpl.addUser(WebServiceContext ctx, string session, string account, int type, string name, string pwd)
        {
            UserInfo sender = CheckSession(ctx, session, UserType.账户管理员);

            DatabaseMysql.ExecuteSQL(@"INSERT INTO gm_account(account,name,type,password) VALUES(@p0,@p1,@p2,@p3);", account,
                name, type, HashPwd(pwd));//哈希密码

            OperationLog(sender, "添加用户", string.Format("添加用户 account:{0} type: {1} name: {2}", account, (UserType)type, name));
        }

        /// <summary>
        /// The removal is logged before the DELETE runs, so the log entry is already written if the
        /// delete then fails. Deletion is by account value, so every row with that account is
        /// removed.
        /// </summary>
        void IUserProtocolImpl.removeUser(WebServiceContext ctx, string session, string account)
        {
            UserInfo sender = CheckSession(ctx, session, UserType.账户管理员);

            OperationLog(sender, "删除用户", string.Format("删除用户：{0}", account));
            DatabaseMysql.ExecuteSQL("DELETE FROM gm_account WHERE account=@p0;", account);
        }

        /// <summary>
        /// Uses the same HashPwd as addUser, so both paths store passwords in one form; the log
        /// entry is written before the update.
        /// </summary>
        void IUserProtocolImpl.resetPassword(WebServiceContext ctx, string session, string account, string pwd)
        {
            UserInfo sender = CheckSession(ctx, session, UserType.账户管理员);

            pwd = HashPwd(pwd);//哈希密码

            OperationLog(sender, "重置密码", string.Format("重置{0}的登录密码", account));
            
                DatabaseMysql.ExecuteSQL("UPDATE gm_account SET password=@p0 WHERE account=@p1;", pwd, account);
        }

        /// <summary>
        /// Returns every gm_account row as UserData, behind the same role check as the other user
        /// operations.
        /// </summary>
        void IUserProtocolImpl.users(WebServiceContext ctx, string session)
        {
            UserInfo sender = CheckSession(ctx, session, UserType.账户管理员);

            var list = DatabaseMysql.QueryObjects<UserData>("SELECT * FROM gm_account;");
            ctx.SendResult(list);
        }
    }
}
