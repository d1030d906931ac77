/*
 * Serves the activity part of a management web service. Each request comes in through an explicit
 * IPlayerActivityProtocolImpl member, checks the session with CheckSession, and resolves one or
 * more game servers from sid values. It then runs positional-parameter SQL either against each
 * server's t_activities table or, through DatabaseMysql, against the central t_event_reward table.
 * Uploaded activity files arrive as multipart form data, are decoded as GBK and checked as CSV,
 * and their raw text is stored as activity content. Stored configs become per-server activities in
 * applyActivityConfigTo, which works out a date window first and then inserts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MiviRen;

namespace MiviRen
{
    partial class ManagementService
        : ServiceBase
        , ICDKeyProtocolImpl
        , ICmdLine
        , IPlayerActivityProtocolImpl
        , IAnnounceProtocolImpl
        , IAuthProtocolImpl
        , IPlayerFakeRechargeProtocolImpl
        , IPlayerMailProtocolImpl
        , IPlayerNoticeProtocolImpl
        , IPlatformProtocolImpl
        , IPlayerBanProtocolImpl
        , IPlayerOperationProtocolImpl
        , IPlayerQueryProtocolImpl
        , IPlayerRechargeProtocolImpl
        , IPlayerRetentionProtocolImpl
        , IRunSQLProtocolImpl
        , IServerProtocolImpl
        , IStatisticsProtocolImpl
        , ISuggestProtocolImpl
        , IUserProtocolImpl
    {
        private void modifyActivity(ServerItem server, ActivityInfo item, int? sort, int? p0, string name, DateTime start, DateTime end, string file)
        {
            string sql = "update t_activities set `name`=@p1,`start`=@p2,`end`=@p3";
            if (sort.HasValue) sql += ",`sort`=@p4";
            if (p0.HasValue) sql += ",`p0`=@p5";
            // A null or empty file keeps the stored content, and `modify` is set to 1 only when
            // content is replaced.
            if (!string.IsNullOrEmpty(file)) sql += ",`content`=@p6,`modify`=@p7";
            sql += " where `id`=@p0;";
            ExecuteSQL(server, sql, item.id, name, start, end, sort, p0, file, 1);
        }

        #region IPlayerActivityProtocolImpl Members
        /// <summary>
        /// Parses both times first; DateTime.Parse throws on malformed input, and checkActivityTime
        /// runs before any server work. The upload is parsed before the lookup, so a file whose
        /// name does not match the type fails early. Only the activity returned by the
        /// started-or-upcoming lookup for this type and window is changed; when there is none, the
        /// response is false.
        /// </summary>
        void IPlayerActivityProtocolImpl.modifyActivityByTypeAsync(WebServiceContext ctx, string session, int type
            , int sid, int? sort, int? p0, string name, string startTime, string endTime
            )
        {
            var user = CheckSession(ctx, session);
            DateTime start = DateTime.Parse(startTime);
            DateTime end = DateTime.Parse(endTime);
            checkActivityTime(start, end);
            string file = null;
            // The file is optional here. A request that is not multipart leaves file null, so the
            // stored content is kept.
            if (ctx.RequestFormat == WSMessageFormat.MultipartFormData)
            {
                file = parseEventData(ctx, type);
            }
            var server = getServer(sid);
            var item = queryFirstStartedOrWillStartActivityInfoByTypeAsync(server, type, start, end);
            if (item == null)
            {
                ctx.SendResult(false);
                return;
            }
            modifyActivityByTypeAsync(server, item, sort, p0, name, start, end, file);
            ctx.SendResult(true);
        }

        /// <summary>
        /// Unlike the type-based variant, the upload is parsed after the lookup, because the
        /// expected type comes from the stored activity (item.type). The uploaded file name's
        /// prefix must therefore match that activity's type.
        /// </summary>
        void IPlayerActivityProtocolImpl.modifyActivityByIdAsync(WebServiceContext ctx, string session, int id
            , int sid, int? sort, int? p0, string name, string startTime, string endTime)
        {
            var user = CheckSession(ctx, session);
            DateTime start = DateTime.Parse(startTime);
            DateTime end = DateTime.Parse(endTime);
            checkActivityTime(start, end);
            var server = getServer(sid);
            var item = queryActivityInfoByIdAsync(server, id);
            if (item == null)
            {
                ctx.SendResult(false);
                return;
            }
            string file = null;
            if (ctx.RequestFormat == WSMessageFormat.MultipartFormData)
            {
                file = parseEventData(ctx, item.type);
            }
            modifyActivityByIdAsync(server, id, sort, p0, name, start, end, file);
            ctx.SendResult(true);
        }

        /// <summary>
        /// The upload is parsed once, and the same content goes to every listed server. A server
        /// with no matching activity is skipped without notice, and the response is true even when
        /// nothing was updated.
        /// </summary>
        void IPlayerActivityProtocolImpl.modifyActivityByTypeBatchAsync(WebServiceContext ctx, string session, int type
            , string sids, int? sort, int? p0, string name, string startTime, string endTime)
        {
            var user = CheckSession(ctx, session);
            DateTime start = DateTime.Parse(startTime);
            DateTime end = DateTime.Parse(endTime);
            checkActivityTime(start, end);
            string file = null;
            if (ctx.RequestFormat == WSMessageFormat.MultipartFormData)
            {
                file = parseEventData(ctx, type);
            }
            var servers = getServers(sids, ',');
            for (var i = 0; i < servers.Count; ++i)
            {
                var item = queryFirstStartedOrWillStartActivityInfoByTypeAsync(servers[i], type, start, end);
                if (item == null) continue;

                modifyActivityByTypeAsync(servers[i], item, sort, p0, name, start, end, file);
            }
            ctx.SendResult(true);
        }

        private void modifyActivityByTypeAsync(ServerItem server, ActivityInfo item, int? sort, int? p0, string name, DateTime start, DateTime end, string file)
        {
            string sql = "update t_activities set `name`=@p1,`start`=@p2,`end`=@p3";
            if (sort.HasValue) sql += ",`sort`=@p4";
            if (p0.HasValue) sql += ",`p0`=@p5";
            if (!string.IsNullOrEmpty(file)) sql += ",`content`=@p6,`modify`=@p7";
            sql += " where `id`=@p0;";
            ExecuteSQL(server, sql, item.id, name, start, end, sort, p0, file, 1);
        }

        /// <summary>
        /// Takes the id directly instead of an ActivityInfo; the column and parameter layout is the
        /// same as the other update builders.
        /// </summary>
        private void modifyActivityByIdAsync(ServerItem server, int id, int? sort, int? p0, string name, DateTime start, DateTime end, string file)
        {
            string sql = "update t_activities set `name`=@p1,`start`=@p2,`end`=@p3";
            if (sort.HasValue) sql += ",`sort`=@p4";
            if (p0.HasValue) sql += ",`p0`=@p5";
            if (!string.IsNullOrEmpty(file)) sql += ",`content`=@p6,`modify`=@p7";
            sql += " where `id`=@p0;";
            ExecuteSQL(server, sql, id, name, start, end, sort, p0, file, 1);
        }

        /// <summary>
        /// Does not check that the activity exists; the response is true even when no row matched.
        /// </summary>
        void IPlayerActivityProtocolImpl.delete(WebServiceContext ctx, string session, int id, int sid)
        {
            var user = CheckSession(ctx, session);
            var server = getServer(sid);
            deleteActivityById(server, id);
            ctx.SendResult(true);
        }

        void IPlayerActivityProtocolImpl.deleteActivityByState(WebServiceContext ctx, string session, int state, int sid)
        {
            var user = CheckSession(ctx, session);
            var server = getServer(sid);
            deleteActivityByState(server, state);
            ctx.SendResult(true);
        }

        /// <summary>
        /// Runs the same state delete against each server listed in the comma-separated sids, one
        /// server after another.
        /// </summary>
        void IPlayerActivityProtocolImpl.deleteActivityByStateBatch(WebServiceContext ctx, string session, int state, string sids)
        {
            var user = CheckSession(ctx, session);
            var servers = getServers(sids, ',');
            for (var i = 0; i < servers.Count; ++i)
            {
                deleteActivityByState(servers[i], state);
            }
            ctx.SendResult(true);
        }

        void IPlayerActivityProtocolImpl.deleteActivityByTypeAndState(WebServiceContext ctx, string session, int type, int state, int sid)
        {
            var user = CheckSession(ctx, session);
            var server = getServer(sid);
            deleteActivityByTypeAndState(server, type, state);
            ctx.SendResult(true);
        }

        void IPlayerActivityProtocolImpl.deleteActivityByTypeAndStateBatch(WebServiceContext ctx, string session, int type, int state, string sids)
        {
            var user = CheckSession(ctx, session);
            var servers = getServers(sids, ',');
            for (var i = 0; i < servers.Count; ++i)
            {
                deleteActivityByTypeAndState(servers[i], type, state);
            }
            ctx.SendResult(true);
        }

        void IPlayerActivityProtocolImpl.deleteActivityById(WebServiceContext ctx, string session, int id, int sid)
        {
            var user = CheckSession(ctx, session);
            var server = getServer(sid);
            deleteActivityById(server, id);
            ctx.SendResult(true);
        }

        /// <summary>
        /// Filters on the server's own sid as well as state, so only rows tagged with that server's
        /// id are removed.
        /// </summary>
        private void deleteActivityByState(ServerItem server, int state)
        {
            string sql = "delete from t_activities where `sid`=@p0 and `state`=@p1;";
            ExecuteSQL(server, sql, server.sid, state);
        }

        /// <summary>
        /// Adds a type filter to the state delete; rows are still limited to this server's sid.
        /// </summary>
        private void deleteActivityByTypeAndState(ServerItem server, int type, int state)
        {
            string sql = "delete from t_activities where `sid`=@p0 and `type`=@p1 and `state`=@p2;";
            ExecuteSQL(server, sql, server.sid, type, state);
        }

        /// <summary>
        /// Matches on id alone, with no sid condition.
        /// </summary>
        private void deleteActivityById(ServerItem server, int id)
        {
            string sql = "delete from t_activities where id=@p0;";
            ExecuteSQL(server, sql, id);
        }

        void IPlayerActivityProtocolImpl.exportCSV(WebServiceContext ctx, string session, string sids, string name, int? type, int? state, string fn)
        {
            var user = CheckSession(ctx, session);
            var servers = getServers(sids, ',');
            exportCSV(ctx, servers, type, state, name, fn);
        }

        /// <summary>
        /// Passes the filters to get and streams its rows to the client as CSV under the file name
        /// fn.
        /// </summary>
        private void exportCSV(WebServiceContext ctx, List<ServerItem> servers, int? type, int? state, string name, string fn)
        {
            var vals = get(servers, type, state, name);
            SendCSV(ctx, vals, fn);
        }

        private void exportActivityDetail(WebServiceContext ctx, List<ServerItem> servers, int? type, int? state, string name, string fn)
        {
            string sql = "SELECT * FROM t_activities where `sid`=@p0";
            if (type.HasValue)
            {
                sql += " and `type`=@p1";
            }
            if (state.HasValue)
            {
                sql += " and `state`=@p2";
            }
            if (!string.IsNullOrEmpty(name))
            {
                sql += " and `name` like @p3";
                // Wraps the name for a substring match; for example, "spring" becomes "%spring%".
                name = string.Format("%{0}%", name);
            }
            sql += ";";
            for (var i = 0; i < servers.Count; ++i)
            {
                var server = servers[i];
                var vals = QueryObjects<ExtActivityInfo>(server, sql, server.sid, type, state, name);
            }
        }

        #region 上传活动配置
        /// <summary>
        /// Takes the multipart boundary from the Content-Type header: the text after "boundary=" (9
        /// characters), prefixed with "--" as it appears in the body. For example, "boundary=abc"
        /// gives "--abc". Exactly one part must be present, and at least two CSV rows are required.
        /// </summary>
        private List<string[]> ParseCSV(WebServiceContext ctx)
        {
            if (ctx.RequestFormat != WSMessageFormat.MultipartFormData)
                throw new ServiceException(-8, "no file upload.");
            string ct = ctx.Request.Headers["Content-Type"];
            string boundary = "--" + ct.Substring(ct.IndexOf("boundary=") + 9);
            List<MultipartFormData> datas = MultipartFormData.Parse(boundary, ctx.RawRequestBody);
            if (datas.Count != 1) throw new ServiceException(-10, "no upload file.");
            string content = Encoding.GetEncoding("GBK").GetString(datas[0].Data);
            Log.Info(content);
            var vals = Util.ParseCSV(content, true);
            if (vals.Count < 2) throw new ServiceException(-10, "no data.");
            return vals;
        }

        /// <summary>
        /// The activity key is the file name up to the first underscore; for example,
        /// "12_reward.csv" gives "12". REPLACE INTO overwrites any existing row that conflicts on a
        /// unique key instead of failing.
        /// </summary>
        private void UploadEventReward(ServerItem server, string fileName, string content)
        {
            string act = fileName.Split('_')[0];
            string sql = "replace into t_event_reward values(@p0,@p1,@p2);";
            ExecuteSQL(server, sql, server.sid, act, content);
        }

        /// <summary>
        /// Handles the upload the same way as ParseCSV but requires at least four CSV rows. The
        /// parsed rows serve only as a check; the raw text is what gets stored on each server.
        /// </summary>
        void IPlayerActivityProtocolImpl.uploadEventReward(WebServiceContext ctx, string session, string sids)
        {
            var user = CheckSession(ctx, session);
            if (ctx.RequestFormat != WSMessageFormat.MultipartFormData)
                throw new ServiceException(-8, "no file upload.");
            var servers = getServers(sids, ',');
            string ct = ctx.Request.Headers["Content-Type"];
            string boundary = "--" + ct.Substring(ct.IndexOf("boundary=") + 9);
            List<MultipartFormData> datas = MultipartFormData.Parse(boundary, ctx.RawRequestBody);
            if (datas.Count != 1) throw new ServiceException(-10, "no upload file.");
            string fileName = datas[0].Arguments["filename"];
            string content = Encoding.GetEncoding("GBK").GetString(datas[0].Data);
            Log.Info(content);
            var vals = Util.ParseCSV(content, true);
            if (vals.Count < 4) throw new ServiceException(-10, "no data.");
            for (var i = 0; i < servers.Count; ++i)
            {
                UploadEventReward(servers[i], fileName, content);
            }
            ctx.SendResult(true);
        }
        #endregion

        #region 定制活动配置
        /// <summary>
        /// Writes to the central database rather than to a server. A null time is stored as given.
        /// </summary>
        private void addActivityConfig(string tag, int type, string name, int sort, int p0, DateTime? time, int delay, int days, string file)
        {
            DatabaseMysql.ExecuteSQL("insert into t_event_reward set type=@p0,name=@p1,sort=@p2,p0=@p3,days=@p4,content=@p5,tag=@p6,time=@p7,delay=@p8;"
                , type, name, sort, p0, days, file, tag, time, delay);
        }
        private void modifyActivityConfig(int id, string tag, string name, int? sort, int? p0, DateTime? time, int? delay, int? days, string file)
        {
            string sql = "update t_event_reward set name=@p1";
            if (sort.HasValue) sql += ",sort=@p2";
            if (p0.HasValue) sql += ",p0=@p3";
            if (days.HasValue) sql += ",days=@p4";
            if (!string.IsNullOrEmpty(file)) sql += ",content=@p5";
            if (!string.IsNullOrEmpty(tag)) sql += ",tag=@p6";
            if (time.HasValue) sql += ",time=@p7";
            if (delay.HasValue) sql += ",delay=@p8";
            sql += " where id=@p0;";
            DatabaseMysql.ExecuteSQL(sql, id, name, sort, p0, days, file, tag, time, delay);
        }
        /// <summary>
        /// Start is the current time, or the config's time if that is later, moved forward by delay
        /// days. End is start plus days, cut to midnight. Example: at 10:00 on day D with no time,
        /// delay 1 and days 3, start is D+1 10:00 and end is D+4 00:00. If the id is not found,
        /// nothing happens.
        /// </summary>
        private void applyActivityConfigTo(int id, List<ServerItem> servers, bool throwConflictException)
        {
            var vals = DatabaseMysql.QueryObjects<ActivityConfig>("select * from t_event_reward where id=@p0;", id);
            if (vals.Count > 0)
            {
                var item = vals[0];
                var start = DateTime.Now;
                if (!string.IsNullOrEmpty(item.time))
                {
                    var t1 = DateTime.Parse(item.time);
                    if (t1 > start) start = t1;
                }
                if (item.delay > 0)
                {
                    start = start.AddDays(item.delay);
                }
                var end = start.AddDays(item.days).Date;
                // All servers are checked before any insert, so an exception from any check ends
                // the request before any server gets the new activity.
                var hasActivities = new bool[servers.Count];
                for (var i = 0; i < servers.Count; ++i)
                {
                    hasActivities[i] = checkNewActivity(servers[i], item.type, start, end, throwConflictException);
                }
                for (var i = 0; i < servers.Count; ++i)
                {
                    // Inserts only on servers where checkNewActivity returned false.
                    if (!hasActivities[i]) addActivityAsync(servers[i], item.type, item.name, item.sort, item.p0, start, end, item.content);
                }
            }
        }
        /// <summary>
        /// Applies configs one id at a time. An exception on a later id leaves the activities
        /// already added for earlier ids in place.
        /// </summary>
        private void applyActivityConfigsTo(int[] ids, List<ServerItem> servers, bool throwConflictException)
        {
            for (var i = 0; i < ids.Length; ++i)
            {
                applyActivityConfigTo(ids[i], servers, throwConflictException);
            }
        }
        /// <summary>
        /// Restricted to the two listed user types. The file is mandatory here, because
        /// parseEventData throws when the request is not multipart. An empty time becomes null.
        /// </summary>
        void IPlayerActivityProtocolImpl.addActivityConfig(WebServiceContext ctx, string session, string tag, int type, string name, int sort, int p0, string time, int delay, int days)
        {
            var user = CheckSession(ctx, session, UserType.联运操作, UserType.运维操作);
            string file = parseEventData(ctx, type);
            DateTime? dt = null;
            if (!string.IsNullOrEmpty(time))
            {
                dt = DateTime.Parse(time);
            }
            addActivityConfig(tag, type, name, sort, p0, dt, delay, days, file);
            ctx.SendResult(true);
        }
        /// <summary>
        /// Same access rule as adding. The file is optional, and without it the stored content is
        /// kept.
        /// </summary>
        void IPlayerActivityProtocolImpl.modifyActivityConfig(WebServiceContext ctx, string session, int id, string tag, int type, string name, int? sort, int? p0, string time, int? delay, int? days)
        {
            var user = CheckSession(ctx, session, UserType.联运操作, UserType.运维操作);
            string file = null;
            if (ctx.RequestFormat == WSMessageFormat.MultipartFormData)
            {
                file = parseEventData(ctx, type);
            }
            DateTime? dt = null;
            if (!string.IsNullOrEmpty(time))
            {
                dt = DateTime.Parse(time);
            }
            modifyActivityConfig(id, tag, name, sort, p0, dt, delay, days, file);
            ctx.SendResult(true);
        }
        void IPlayerActivityProtocolImpl.applyActivityConfigTo(WebServiceContext ctx, string session, int id, string sids, bool throwConflictException)
        {
            var user = CheckSession(ctx, session, UserType.联运操作, UserType.运维操作);
            var servers = getServers(sids, ',');
            applyActivityConfigTo(id, servers, throwConflictException);
            ctx.SendResult(true);
        }
        void IPlayerActivityProtocolImpl.applyActivityConfigs(WebServiceContext ctx, string session, string ids, string sids, bool throwConflictException)
        {
            var user = CheckSession(ctx, session, UserType.联运操作, UserType.运维操作);
            // Each comma-separated id goes through int.Parse, so an empty or non-numeric entry
            // such as "3,,4" throws before any server is touched.
            var idLst = ids.Split(',').Select(e => int.Parse(e)).ToArray();
            var servers = getServers(sids, ',');
            applyActivityConfigsTo(idLst, servers, throwConflictException);
            ctx.SendResult(true);
        }
        /// <summary>
        /// A given id overrides every other filter. Otherwise "where id&gt;0" lets each optional
        /// filter start with "and". Name and tag are matched as substrings, and all four values are
        /// passed by position.
        /// </summary>
        private List<ActivityConfig> getActivityConfig(int? id, string tag, int? type, string name)
        {
            string sql = "select * from t_event_reward";
            if (id.HasValue)
            {
                sql += " where id=@p0";
            }
            else
            {
                sql += " where id>0";
                if (type.HasValue)
                {
                    sql += " and type=@p1";
                }
                if (!string.IsNullOrEmpty(name))
                {
                    name = string.Format("%{0}%", name);
                    sql += " and name like @p2";
                }
                if (!string.IsNullOrEmpty(tag))
                {
                    tag = string.Format("%{0}%", tag);
                    sql += " and tag like @p3";
                }
            }
            sql += ";";
            return DatabaseMysql.QueryObjects<ActivityConfig>(sql, id, type, name, tag);
        }
        void IPlayerActivityProtocolImpl.getActivityConfig(WebServiceContext ctx, string session, int? id, string tag, int? type, string name)
        {
            var user = CheckSession(ctx, session, UserType.联运操作, UserType.运维操作);
            var vals = getActivityConfig(id, tag, type, name);
            ctx.SendResult(vals);
        }
        void IPlayerActivityProtocolImpl.loadActivityConfig(WebServiceContext ctx, string session, int? id, string tag, int? type, string name, string fn)
        {
            var user = CheckSession(ctx, session, UserType.联运操作, UserType.运维操作);
            var lst = getActivityConfig(id, tag, type, name);
            // Builds a GBK text file in memory. It starts with a "count:,N" line and a blank line.
            // Each config then gets "key:,value" lines, which split into two columns in a
            // spreadsheet, followed by its raw content and three blank lines.
            var stream = new StreamWriter(new MemoryStream(), Encoding.GetEncoding("GBK"));
            stream.WriteLine(string.Format("count:,{0}", lst.Count));
            stream.WriteLine();
            for (var i = 0; i < lst.Count; ++i)
            {
                var item = lst[i];
                stream.WriteLine(string.Format("id:,{0}", item.id));
                stream.WriteLine(string.Format("tag:,{0}", item.tag));
                stream.WriteLine(string.Format("type:,{0}", item.type));
                stream.WriteLine(string.Format("name:,{0}", item.name));
                stream.WriteLine(string.Format("days:,{0}", item.days));
                stream.WriteLine(string.Format("sort:,{0}", item.sort));
                stream.WriteLine(string.Format("p0:,{0}", item.p0));
                stream.WriteLine("content:");
                stream.Write(item.content);
                stream.WriteLine();
                stream.WriteLine();
                stream.WriteLine();
            }
            stream.Flush();
            // After Flush, Position equals the number of bytes written. GetBuffer can return a
            // larger array than that, so only contentLength bytes are sent.
            long contentLength = stream.BaseStream.Position;
            byte[] bytes = ((MemoryStream)stream.BaseStream).GetBuffer();
            var response = ctx.Response;
            // The file name is URL-encoded so that non-ASCII names can be carried in the header.
            response.AddHeader("Content-Disposition", string.Format("attachment; filename=\"{0}\"", System.Web.HttpUtility.UrlEncode(fn)));
            response.ContentType = "application/csv";
            response.ContentLength64 = contentLength;
            response.OutputStream.Write(bytes, 0, (int)contentLength);
            ctx.Close();
        }
        /// <summary>
        /// Without an id, the statement has no WHERE clause and removes every row in
        /// t_event_reward.
        /// </summary>
        void IPlayerActivityProtocolImpl.deleteActivityConfig(WebServiceContext ctx, string session, int? id)
        {
            var user = CheckSession(ctx, session, UserType.联运操作, UserType.运维操作);
            string sql = "delete from t_event_reward";
            if (id.HasValue)
            {
                sql += " where id=@p0";
            }
            sql += ";";
            DatabaseMysql.ExecuteSQL(sql, id);
            ctx.SendResult(true);
        }
        private void applyActivityConfigGroupTo(int id, int? delay, DateTime? start, DateTime? end, List<ServerItem> servers, bool throwConflictException)
        {
        }
        #endregion
        /// <summary>
        /// The upload's file name must begin with an integer equal to type, followed by an
        /// underscore. For example, "5_x.csv" passes for type 5, while a non-numeric prefix makes
        /// int.Parse throw and a different number gives error 202. At least four CSV rows are
        /// required, checkEventData then validates the text for the ActivityType, and the raw
        /// GBK-decoded text is returned.
        /// </summary>
        private string parseEventData(WebServiceContext ctx, int type)
        {
            if (ctx.RequestFormat != WSMessageFormat.MultipartFormData)
                throw new ServiceException(-8, "no file upload.");
            string ct = ctx.Request.Headers["Content-Type"];
            string boundary = "--" + ct.Substring(ct.IndexOf("boundary=") + 9);
            List<MultipartFormData> datas = MultipartFormData.Parse(boundary, ctx.RawRequestBody);
            if (datas.Count != 1) throw new ServiceException(-10, "no upload file.");
            string fileName = datas[0].Arguments["filename"];
            var names = fileName.Split('_');
            int t1 = int.Parse(names[0]);
            if (t1 != type)
            {
                throw new ServiceException(202, "upload file mismatch.");
            }
            string content = Encoding.GetEncoding("GBK").GetString(datas[0].Data);
            Log.Info(content);
            var rows = Util.ParseCSV(content, true);
            if (rows.Count < 4) throw new ServiceException(-10, "no data.");
            checkEventData((ActivityType)type, content);
            return content;
        }
        #endregion
    }
}
