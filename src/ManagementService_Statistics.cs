/*
 * Builds daily player statistics for each selected server over a date range and returns them as
 * JSON or as a CSV download. For each server and day, the private worker runs a series of scalar
 * queries against that server's database for registered, active and paying players and recharge
 * totals. It derives rate and average figures from those counts and adds retention counts for
 * later days that have already begun. Both entry points parse the begin and end strings and gather
 * rows server by server in the order getServers returns them. They differ only in the roles passed
 * to CheckSession and in the output format.
 */
using MiviRen;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiviRen
{
    internal partial class ManagementService : IStatisticsProtocolImpl
    {
        /// <summary>
        /// 查询查询留存数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="session"></param>
        /// <param name="sid">区服</param>
        /// <param name="begin">开始日期</param>
        /// <param name="end">结束日期</param>
        void IStatisticsProtocolImpl.queryRetainAsync(WebServiceContext ctx, string session, string sids, string begin, string end)
        {
            // No roles are passed here, while the CSV export below passes statsRoles.
            var userInfo = CheckSession(ctx, session);

            List<ServerItem> servers = getServers(sids, ',');

            // DateTime.Parse throws on an unreadable date before any server is queried.
            System.DateTime dtBegin = DateTime.Parse(begin);
            System.DateTime dtEnd = DateTime.Parse(end);

            var statis = new List<RetainStatis>();

            for (int i = 0; i < servers.Count; ++i)
            {
                var registerCounts = queryRetainAsync(servers[i], dtBegin, dtEnd);
                statis.AddRange(registerCounts);
            }

            ctx.SendResult(statis);
        }

        private List<RetainStatis> queryRetainAsync(ServerItem server, DateTime begin, DateTime end)
        {
            // now is the midnight that starts tomorrow, so today's data is included and the loop
            // never reaches a future day.
            DateTime now = DateTime.Now.Date.AddDays(1);

            var statis = new List<RetainStatis>();
            // Days run from begin's date through end inclusive, with one RetainStatis per server
            // per day; a range of day 1 to day 3 gives three rows for each server. If begin falls
            // after end, no rows are produced.
            for (var dt = begin.Date; dt <= end; dt = dt.AddDays(1))
            {
                if( dt >= now )
                {
                    break;
                }

                DateTime dtNext = dt.AddDays(1);

                var retain = new RetainStatis();
                // The row is added before its fields are filled, so a day whose counts are all
                // zero still appears.
                statis.Add(retain);

                retain.time = dt.ToString("yyyy-MM-dd");
                retain.sid = server.sid;
                retain.server = server.name;
                // Each count covers the half-open day from dt up to dtNext. regUserCount counts
                // t_player rows with pid above 0 whose vipExpired falls in that day.
                retain.regUserCount = ExecuteScalar<int>(server, "select count(pid) from t_player where pid>0 and sid=@p0 and vipExpired>=@p1 and vipExpired<@p2;", server.sid, dt, dtNext);
                retain.activeUserCount = ExecuteScalar<int>(server, "select count(distinct(pid)) from t_remain where sid=@p0 and time>=@p1 and time<@p2;", server.sid, dt, dtNext);
                retain.rechargeUserCount = ExecuteScalar<int>(server, "select count(distinct(pid)) from t_player_recharge where platform>0 and sid=@p0 and time>=@p1 and time<@p2;", server.sid, dt, dtNext);
                retain.rechargeCount = ExecuteScalar<int>(server, "select count(id) from t_player_recharge where platform>0 and sid=@p0 and time>=@p1 and time<@p2;", server.sid, dt, dtNext);
                retain.rechargeAmount = ExecuteScalar<int>(server, "select sum(money) from t_player_recharge where platform>0 and sid=@p0 and time>=@p1 and time<@p2;", server.sid, dt, dtNext);
                // regRechargeAmount sums only recharges made on this day by players whose
                // vipExpired is also on this day.
                retain.regRechargeAmount = ExecuteScalar<int>(server, "select sum(t_player_recharge.money) from t_player_recharge left join t_player on(t_player_recharge.sid=t_player.sid and t_player_recharge.pid=t_player.pid) where t_player_recharge.platform>0 and t_player_recharge.sid=@p0 and t_player_recharge.time>=@p1 and t_player_recharge.time<@p2 and t_player.vipExpired>=@p1 and t_player.vipExpired<@p2;", server.sid, dt, dtNext);

                // payRate divides paying players by active plus registered players; for example,
                // 10 payers with 100 active and 25 registered gives 10/125 = 0.08. The zero check
                // tests only activeUserCount, as does activeArpu's below.
                retain.payRate = retain.activeUserCount != 0 ? ((float)retain.rechargeUserCount / (retain.activeUserCount + retain.regUserCount)) : 0;
                retain.regArpu = retain.regUserCount != 0 ? ((float)retain.regRechargeAmount / retain.regUserCount) : 0;
                retain.activeArpu = retain.activeUserCount != 0 ? ((float)retain.rechargeAmount / (retain.activeUserCount + retain.regUserCount)) : 0;
                // arppu divides the day's recharge amount by the number of paying players; for
                // example, 500 over 10 payers gives 50.
                retain.arppu = retain.rechargeUserCount != 0 ? ((float)retain.rechargeAmount / retain.rechargeUserCount) : 0;

                // retainN counts players registered on day dt who appear in t_remain on day dt
                // plus N-1, and is queried only once that day has begun. For example, with today
                // as day 10, a dt of day 8 gets retain2 and retain3, while retain4 onward keep
                // their defaults.
                if (dt.AddDays(1) < now)
                {
                    retain.retain2 = ExecuteScalar<int>(server, "select count(distinct(t_player.pid)) from t_player left join t_remain on(t_player.sid=t_remain.sid and t_player.pid=t_remain.pid) where t_player.pid>0 and t_player.sid=@p0 and t_player.vipExpired>=@p1 and t_player.vipExpired<@p2 and t_remain.time>=@p3 and t_remain.time<@p4;", server.sid, dt, dtNext, dt.AddDays(1), dt.AddDays(2));
                    if (dt.AddDays(2) < now)
                    {
                        retain.retain3 = ExecuteScalar<int>(server, "select count(distinct(t_player.pid)) from t_player left join t_remain on(t_player.sid=t_remain.sid and t_player.pid=t_remain.pid) where t_player.pid>0 and t_player.sid=@p0 and t_player.vipExpired>=@p1 and t_player.vipExpired<@p2 and t_remain.time>=@p3 and t_remain.time<@p4;", server.sid, dt, dtNext, dt.AddDays(2), dt.AddDays(3));
                        if (dt.AddDays(3) < now)
                        {
                            retain.retain4 = ExecuteScalar<int>(server, "select count(distinct(t_player.pid)) from t_player left join t_remain on(t_player.sid=t_remain.sid and t_player.pid=t_remain.pid) where t_player.pid>0 and t_player.sid=@p0 and t_player.vipExpired>=@p1 and t_player.vipExpired<@p2 and t_remain.time>=@p3 and t_remain.time<@p4;", server.sid, dt, dtNext, dt.AddDays(3), dt.AddDays(4));
                            if (dt.AddDays(4) < now)
                            {
                                retain.retain5 = ExecuteScalar<int>(server, "select count(distinct(t_player.pid)) from t_player left join t_remain on(t_player.sid=t_remain.sid and t_player.pid=t_remain.pid) where t_player.pid>0 and t_player.sid=@p0 and t_player.vipExpired>=@p1 and t_player.vipExpired<@p2 and t_remain.time>=@p3 and t_remain.time<@p4;", server.sid, dt, dtNext, dt.AddDays(4), dt.AddDays(5));
                                if (dt.AddDays(5) < now)
                                {
                                    retain.retain6 = ExecuteScalar<int>(server, "select count(distinct(t_player.pid)) from t_player left join t_remain on(t_player.sid=t_remain.sid and t_player.pid=t_remain.pid) where t_player.pid>0 and t_player.sid=@p0 and t_player.vipExpired>=@p1 and t_player.vipExpired<@p2 and t_remain.time>=@p3 and t_remain.time<@p4;", server.sid, dt, dtNext, dt.AddDays(5), dt.AddDays(6));

                                    if (dt.AddDays(6) < now)
                                    {
                                        retain.retain7 = ExecuteScalar<int>(server, "select count(distinct(t_player.pid)) from t_player left join t_remain on(t_player.sid=t_remain.sid and t_player.pid=t_remain.pid) where t_player.pid>0 and t_player.sid=@p0 and t_player.vipExpired>=@p1 and t_player.vipExpired<@p2 and t_remain.time>=@p3 and t_remain.time<@p4;", server.sid, dt, dtNext, dt.AddDays(6), dt.AddDays(7));

                                        // retain15 and retain30 use offsets of 14 and 29 days.
                                        // Because of the nesting, they are tried only after
                                        // retain7 has been queried.
                                        if (dt.AddDays(14) < now)
                                        {
                                            retain.retain15 = ExecuteScalar<int>(server, "select count(distinct(t_player.pid)) from t_player left join t_remain on(t_player.sid=t_remain.sid and t_player.pid=t_remain.pid) where t_player.pid>0 and t_player.sid=@p0 and t_player.vipExpired>=@p1 and t_player.vipExpired<@p2 and t_remain.time>=@p3 and t_remain.time<@p4;", server.sid, dt, dtNext, dt.AddDays(14), dt.AddDays(15));

                                            if (dt.AddDays(29) < now)
                                            {
                                                retain.retain30 = ExecuteScalar<int>(server, "select count(distinct(t_player.pid)) from t_player left join t_remain on(t_player.sid=t_remain.sid and t_player.pid=t_remain.pid) where t_player.pid>0 and t_player.sid=@p0 and t_player.vipExpired>=@p1 and t_player.vipExpired<@p2 and t_remain.time>=@p3 and t_remain.time<@p4;", server.sid, dt, dtNext, dt.AddDays(29), dt.AddDays(30));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return statis;
        }

        /// <summary>
        /// The CSV export requires this role, whereas queryRetainAsync passes no role list to
        /// CheckSession.
        /// </summary>
        UserType[] statsRoles = new UserType[] { UserType.联运操作 };

        void IStatisticsProtocolImpl.exportRetainCSV(WebServiceContext ctx, string session, string sids,
                                                       string begin, string end, string fn)
        {
            var userInfo = CheckSession(ctx, session, statsRoles);

            List<ServerItem> servers = getServers(sids, ',');
            System.DateTime dtBegin = DateTime.Parse(begin);
            System.DateTime dtEnd = DateTime.Parse(end);

            var statis = new List<RetainStatis>();

            for (int i = 0; i < servers.Count; ++i)
            {
                var registerCounts = queryRetainAsync(servers[i], dtBegin, dtEnd);
                statis.AddRange(registerCounts);
            }

            // SendCSV writes the same rows the JSON query returns, one per server per day.
            SendCSV(ctx, statis, fn);
        }
    }
}
