/*
 * Manages the game server list held in the Servers collection and its backing gm_game_server
 * table. Protocol methods check the session and log add and modify requests through OperationLog,
 * then call private helpers that write the table. Modify always reloads the whole collection from
 * the table afterwards; add appends the new item, or reloads when the table already has that sid.
 * Delete removes the entry from both the table and the collection directly. Lookups by sid or row
 * id read only the in-memory collection and fail with error 98 when nothing matches, so the
 * helpers must keep the table and the collection in step.
 */
using MiviRen;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiviRen
{
    internal partial class ManagementService : ICmdLine, IServerProtocolImpl
    {
        /// <summary>
        /// 查询所有Server的ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="session"></param>
        List<int> IServerProtocolImpl.ids(WebServiceContext ctx, string session)
        {
            // The returned list holds each server's sid, not its row id, taken from the in-memory
            // collection.
            return getServerIds();
        }

        /// <summary>
        /// 查询所有Server
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="session"></param>
        void IServerProtocolImpl.getServerDatas(WebServiceContext ctx, string session)
        {
            var userInfo = CheckSession(ctx, session);
            var servers = getServerDatas();
            ctx.SendResult(servers);
        }

        /// <summary>
        /// Only name, open time and showSdk are updated here. The sid argument is logged, but
        /// modifyServer receives the stored sid of the row, so the sid cannot change through this
        /// call.
        /// </summary>
        void IServerProtocolImpl.modifyServerOpen(WebServiceContext ctx, string session, int id, int sid, string name, string openTime, string showSdk)
        {
            var userInfo = CheckSession(ctx,
                                        session,
                                        UserType.运维操作, UserType.联运操作);
            var server = getServerById(id);

            // Logging happens before the time is parsed, so a malformed openTime still leaves a
            // log entry even though DateTime.Parse then throws.
            OperationLog(userInfo, "修改开服计划", JSON.Serialize(new { id = id, sid = sid, name = name, openTime = openTime, ip = ctx.Request.RemoteEndPoint.Address.ToString() }));

            DateTime? outOpenTime = null;
            if (!string.IsNullOrEmpty(openTime))
            {
                // An empty openTime keeps the current open time; this call has no way to clear it.
                outOpenTime = DateTime.Parse(openTime);
            }

            modifyServer(id, server.sid, null, name, null, null, null, null, outOpenTime, showSdk);
            ctx.SendResult(true);
        }

        void IServerProtocolImpl.getServerItems(WebServiceContext ctx, string session)
        {
            var userInfo = CheckSession(ctx, session, UserType.联运操作, UserType.Operator);
            // Sends the cached ServerItem records as they are, not the reduced ServerData
            // projection.
            var servers = Servers;
            ctx.SendResult(servers);
        }

        void IServerProtocolImpl.addServer(WebServiceContext ctx, string session, int sid, string symbol, string name, string path, string clientURL, string connection, string agentPrefix, string openTime, string showSdk)
        {
            var userInfo = CheckSession(ctx, session, UserType.联运操作, UserType.Operator);

            // The time is parsed before logging, so a bad open time fails without a log entry,
            // unlike in modifyServerOpen.
            DateTime dtOpenTime = DateTime.Parse(openTime);

            OperationLog(userInfo, "添加游戏服", JSON.Serialize(new { sid = sid, name = name, symbol = symbol, path = path, agentPrefix = agentPrefix, openTime = openTime, 
                clientURL = clientURL, showSdk = showSdk, ip = ctx.Request.RemoteEndPoint.Address.ToString() }));

            addServer(sid, symbol, name, path, clientURL, connection, agentPrefix, dtOpenTime, showSdk);
            // The full list is returned whether or not addServer inserted anything, so a duplicate
            // sid is not reported as an error.
            var servers = getServerDatas();
            ctx.SendResult(servers);
        }

        void IServerProtocolImpl.modifyServer(WebServiceContext ctx, string session, int id, int sid, string symbol, string name, string path, string clientURL, string connection, string agentPrefix, string openTime, string showSdk)
        {
            var userInfo = CheckSession(ctx, session, UserType.联运操作, UserType.Operator);
            var server = getServerById(id);

            OperationLog(userInfo, "修改游戏服", JSON.Serialize(new { id = id, sid = sid, name = name, symbol = symbol, path = path, agentPrefix = agentPrefix, 
                openTime = openTime, clientURL = clientURL, ip = ctx.Request.RemoteEndPoint.Address.ToString() }));

            DateTime? outOpenTime = null;
            if (!string.IsNullOrEmpty(openTime))
            {
                outOpenTime = DateTime.Parse(openTime);
            }

            // The cached server.sid, not the sid argument, goes into the where clause; the sid
            // argument only reaches the log.
            modifyServer(id, server.sid, symbol, name, path, clientURL, connection, agentPrefix, outOpenTime, showSdk);
            ctx.SendResult(true);
        }

        /// <summary>
        /// Builds an UPDATE that sets only the non-empty arguments, so an empty string or a null
        /// openTime leaves that column unchanged. Parameters are positional: p0 id, p1 sid, p2
        /// symbol, p3 name, p4 path, p5 clientURL, p6 connection, p7 agentPrefix, p8 openTime, p9
        /// showSdk. Every value is passed even when its placeholder is absent from the text.
        /// </summary>
        private void modifyServer(int id, int sid, string symbol, string name, string path, string clientURL, string connection, string agentPrefix, DateTime? openTime, string showSdk)
        {
            if (!string.IsNullOrEmpty(symbol) ||
                !string.IsNullOrEmpty(name) ||
                !string.IsNullOrEmpty(path) ||
                !string.IsNullOrEmpty(clientURL) ||
                !string.IsNullOrEmpty(connection) ||
                !string.IsNullOrEmpty(agentPrefix) ||
                !string.IsNullOrEmpty(showSdk) ||
                openTime != null)
            {
                // Setting sid=@p1 writes the current value back and gives the SET list a first
                // item, so every optional part can start with a comma. For example, a name-only
                // change yields: update gm_game_server set sid=@p1,name=@p3 where id=@p0 and
                // sid=@p1;
                string sql = "update gm_game_server set sid=@p1";
                if (!string.IsNullOrEmpty(symbol))
                {
                    sql += ",symbol=@p2";
                }

                if (!string.IsNullOrEmpty(name))
                {
                    sql += ",name=@p3";
                }

                if (!string.IsNullOrEmpty(path))
                {
                    sql += ",path=@p4";
                }

                if (!string.IsNullOrEmpty(clientURL))
                {
                    sql += ",clientURL=@p5";
                }

                if (!string.IsNullOrEmpty(connection))
                {
                    sql += ",connectionString=@p6";
                }

                if (!string.IsNullOrEmpty(agentPrefix))
                {
                    sql += ",agentPrefix=@p7";
                }

                if (openTime != null)
                {
                    sql += ",openTime=@p8";
                }

                if (!string.IsNullOrEmpty(showSdk))
                {
                    sql += ",showSdk=@p9";
                }

                sql += " where id=@p0 and sid=@p1;";

                DatabaseMysql.ExecuteSQL(sql, id, sid, symbol, name, path, clientURL, connection, agentPrefix, openTime, showSdk);
                // The whole collection is reloaded from the table so the cache reflects the
                // change. When no field was supplied, neither the update nor the reload happens.
                loadServers();
            }
        }

        void IServerProtocolImpl.deleteServer(WebServiceContext ctx, string session, int id)
        {
            var userInfo = CheckSession(ctx, session, UserType.联运操作, UserType.Operator);
            var server = getServerById(id);

            string sql = "delete from gm_game_server where id=@p0 and sid=@p1;";
            DatabaseMysql.ExecuteSQL(sql, server.id, server.sid);

            // The cached entry is removed in place instead of reloading, so no further query is
            // made.
            Servers.RemoveAll(s => s.id == server.id);
            ctx.SendResult(true);
        }

        void IServerProtocolImpl.exportServer(WebServiceContext ctx, string session, string fn)
        {
            var userInfo = CheckSession(ctx, session, UserType.联运操作, UserType.Operator);
            // Reads the table directly rather than the cached collection, so every stored column
            // is exported.
            List<ServerItem> servers = DatabaseMysql.QueryObjects<ServerItem>("select * from gm_game_server;");
            SendCSV(ctx, servers, fn);
        }

        private List<int> getServerIds()
        {
            return Servers.Select(s => s.sid).ToList();
        }

        private void addServer(int sid, string symbol, string name, string path, string clientURL, string connection, string agentPrefix, DateTime openTime, string showSdk)
        {
            // If the sid is already in the cache, the call does nothing.
            var server = Servers.FirstOrDefault(s => s.sid == sid);
            if (server == null)
            {
                var items = DatabaseMysql.QueryObjects<ServerItem>("select * from gm_game_server where sid=@p0;", sid);
                // The sid exists in the table but not in the cache, so the cache is reloaded
                // instead of inserting a second row.
                if (items.Count != 0)
                {
                    loadServers();
                    return;
                }

                // The cached copy stores openTime as text in yyyy-MM-dd HH:mm:ss form, while the
                // insert below passes the DateTime itself.
                server = new ServerItem
                {
                    sid = sid,
                    name = name,
                    symbol = symbol,
                    path = path,
                    agentPrefix = agentPrefix,
                    clientURL = clientURL,
                    connectionString = connection,
                    openTime = openTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    showSdk = showSdk,
                };

                // The INSERT and SELECT LAST_INSERT_ID run in one call, so the new row's generated
                // id comes back as the scalar and is parsed into server.id.
                server.id = int.Parse(DatabaseMysql.ExecuteScalar("INSERT INTO gm_game_server(sid,symbol,name,path,clientURL,connectionString,agentPrefix,openTime,showSdk) " +
                    "value(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8);" +
                    "SELECT LAST_INSERT_ID();",
                    sid,
                    symbol,
                    name,
                    path,
                    clientURL,
                    connection,
                    agentPrefix,
                    openTime, showSdk).ToString());

                // The new item is appended to the cache without a reload, so it lands at the end
                // whatever its sid.
                Servers.Add(server);
            }
            return;
        }

        private void loadServers()
        {
            var items = DatabaseMysql.QueryObjects<ServerItem>("select * from gm_game_server;");
            // Replaces the list reference as a whole; lists handed out earlier by getServers still
            // point at the old one.
            Servers = items;
        }

        private ServerItem getServer(int sid)
        {
            // Looks up by sid, whereas getServerById below uses the table row id. Both throw code
            // 98 when nothing matches.
            ServerItem server = Servers.FirstOrDefault(s => s.sid == sid);
            if (server == null)
            {
                throw new ServiceException(98, "server not exist");
            }
            return server;
        }

        private ServerItem getServerById(int id)
        {
            ServerItem server = Servers.FirstOrDefault(s => s.id == id);
            if (server == null)
            {
                throw new ServiceException(98, "server not exist");
            }
            return server;
        }

        /// <summary>
        /// Both bounds are inclusive, and either may be null to leave that side open; for example,
        /// 5 and null gives every sid from 5 up. With both null, the shared Servers list itself is
        /// returned, not a copy.
        /// </summary>
        private List<ServerItem> getServers(int? sidMin, int? sidMax)
        {
            List<ServerItem> servers;
            if (sidMin != null && sidMax != null)
            {
                servers = Servers.Where(s => s.sid >= sidMin && s.sid <= sidMax).ToList();
            }
            else if (sidMin != null && sidMax == null)
            {
                servers = Servers.Where(s => s.sid >= sidMin).ToList();
            }
            else if (sidMin == null && sidMax != null)
            {
                servers = Servers.Where(s => s.sid <= sidMax).ToList();
            }
            else
            {
                servers = Servers;
            }

            return servers;
        }

        /// <summary>
        /// Keeps the input order and any repeats, so "3,1,3" yields server 3, server 1, server 3.
        /// Sids with no cached server are dropped.
        /// </summary>
        private List<ServerItem> getServers(string sids, params char[] separator)
        {
            // A null or blank list selects every server, after logging a warning.
            if (sids == null || sids.Trim() == string.Empty)
            {
                Log.Warning("sid is not exist in ManagementService_Server 218");
                return Servers;
            }

            // int.Parse runs inside the per-server comparison. Whenever the cache holds at least
            // one server, it throws on a non-numeric or empty token, such as the middle of "1,,2".
            var servers = sids.Split(separator).Select(sid => Servers.FirstOrDefault(s => s.sid == int.Parse(sid))).Where(s => s != null).ToList();
            return servers;
        }

        private List<ServerData> getServerDatas()
        {
            // Copies only the listed fields; the connection string and agent prefix are left out.
            var servers = Servers.Select(s => new ServerData
            {
                clientURL = s.clientURL,
                id = s.id,
                name = s.name,
                path = s.path,
                sid = s.sid,
                symbol = s.symbol,
                openTime = s.openTime,
                showSdk = s.showSdk
            }).ToList();

            return servers;
        }
    }
}
