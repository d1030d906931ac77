/*
 * Validates uploaded activity CSV files by activity type, stores and returns announcements,
 * handles GM tool login and sessions, writes an operation log, creates GM-side recharge orders,
 * and counts, queries and sends player mails on one or several game servers. Nearly every protocol
 * entry point first calls CheckSession, which throws when the session row is missing or the role
 * is not allowed and otherwise refreshes the session's lastActive time. A session only exists
 * after login has inserted it into gm_session, so login must come before the other calls. The mail
 * helpers are overloaded on a nullable sid, a single ServerItem and a server list: a null sid fans
 * out over Servers, and the list overloads sum counts or concatenate results from the per-server
 * overload. The operation calls record who did what through OperationLog after the main action.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiviRen
{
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
        /// <summary>
        /// Parses the CSV text once, then picks the activity type: most types load the rows into
        /// their typed table, run the GameTables Parse method and return that table's Check result.
        /// A few types only load the rows, and some return true without reading the file at all.
        /// Any type matched by neither the switch nor the if chain below falls through to the final
        /// return true.
        /// </summary>
        bool checkEventData(ActivityType type, String file)
        {
            Log.Info("ActivityType.{0}", type);
            // rowsData is built before the type is known, so the file is parsed even for types
            // that return true without using it.
            var rowsData = CSVReader.ParseContent(file);
            // Every case in this switch returns, so a matching type never reaches the if chain;
            // types not listed here continue below it.
            switch (type)
            {

                //七日登陆
                case ActivityType.SevenLogin:
                    {
                        var tbl = CSVReader.LoadAsObjects<table_七日登陆>(rowsData);
                        // Here the value from Parse, if any, is not kept, and Check receives the
                        // loaded table itself. The DiamondSpend case below instead passes Parse's
                        // return value to Check.
                        GameTables.ParseTHuoSevenLgTbl(tbl);
                        return GameTables.CheckTHuoSevenLgTbl(tbl);
                    }


                //转盘
                case ActivityType.ZhuanPan:
                    {
                        var tbl = CSVReader.LoadAsObjects<table_转盘活动>(rowsData);
                        GameTables.ParseTHuoZhuanPanTbl(tbl);
                        return GameTables.CheckTHuoZhuanPanTbl(tbl);
                    }


                //战场
                case ActivityType.ActivityBattle:
                    {
                        var tbl = CSVReader.LoadAsObjects<table_活动战斗>(rowsData);
                        GameTables.ParseTHuoZhandouTbl(tbl);
                        return GameTables.CheckTHuoZhandouTbl(tbl);
                    }



                //累计充值

                case ActivityType.SumRecharge:
                    {
                        var tbl = CSVReader.LoadAsObjects<table_累计充值活动>(rowsData);
                        GameTables.ParseTHuoRechargeSumTbl(tbl);
                        return GameTables.CheckTHuoRechargeSumTbl(tbl);
                    }



                //钻石消费
                case ActivityType.DiamondSpend:
                    {
                        var tbl = CSVReader.LoadAsObjects<table_钻石消费>(rowsData);
                        // In this pattern Parse produces the value that Check validates, so Check
                        // only sees what Parse built from the table.
                        var parsed = GameTables.ParseTDiamondConTbl(tbl);

                        return GameTables.CheckTDiamondConTbl(parsed);
                    }



                case ActivityType.FlashElf:
                    {

                        //闪光精灵
                        var tbl = CSVReader.LoadAsObjects<table_闪光精灵>(rowsData);
                        var parsed = GameTables.ParseTFlashElfTbl(tbl);
                        return GameTables.CheckTFlashElfTbl(parsed);
                    }


                case ActivityType.PremiumPacks:
                    {


                        //超值优惠礼包
                        var tbl = CSVReader.LoadAsObjects<table_超值优惠礼包>(rowsData);
                        var parsed = GameTables.ParseTPremiumPacksTbl(tbl);
                        return GameTables.CheckTPremiumPacksTbl(parsed);
                    }

                case ActivityType.SuperElf:
                    {
                        //超级精灵
                        var tbl = CSVReader.LoadAsObjects<table_超级精灵>(rowsData);
                        var parsed = GameTables.ParseTHuoSuperElfTbl(tbl);
                        return GameTables.CheckTHuoSuperElfTbl(parsed);
                    }

                case ActivityType.RechargeElf:
                    {
                        //累计充值精灵类型 
                        var tbl = CSVReader.LoadAsObjects<table_累冲精灵>(rowsData);
                        var parsed = GameTables.ParseTRechargeElfinTbl(tbl);
                        return GameTables.CheckTRechargeElfinTbl(parsed);
                    }

                case ActivityType.AppointmentGift:
                    {

                        //预约礼包
                        var tbl = CSVReader.LoadAsObjects<table_预约礼包>(rowsData);
                        var parsed = GameTables.ParseTAppointmentGiftTbl(tbl);
                        return GameTables.CheckTAppointmentGiftTbl(parsed);
                    }

                case ActivityType.Timing:
                    {
                        //每日送礼
                        var tbl = CSVReader.LoadAsObjects<table_每日送礼>(rowsData);
                        GameTables.ParseTDailyGiftsTbl(tbl);
                        return GameTables.CheckTDailyGiftsTbl(tbl);
                    }

                case ActivityType.ChristmasEve:
                    {
                        //圣诞精灵
                        var tbl = CSVReader.LoadAsObjects<table_元旦精灵>(rowsData);
                        var parsed = GameTables.ParseTChristmasEveTbl(tbl);
                        return GameTables.CheckTChristmasEveTbl(parsed);
                    }

                
            }








            // Types not handled by the switch are matched here; each branch returns its own
            // result.
            if (type == ActivityType.OneYuanRecharge)
            {
                //一元充值
                var tbl = CSVReader.LoadAsObjects<table_一元礼包>(rowsData);
                var parsed = GameTables.ParseTHuoOneRMBTbl(tbl);
                return GameTables.CheckTHuoOneRMBTbl(parsed);
            }
            else if (type == ActivityType.FirstRecharge)
            {
                //首充礼包类型

                var tbl = CSVReader.LoadAsObjects<table_首充礼包>(rowsData);
                var parsed = GameTables.ParseTHuoRechargeFirstTbl(tbl);
                return GameTables.CheckTHuoRechargeFirstTbl(parsed);
            }

            else if (type == ActivityType.MonthCard)
            {
                //月卡类型（首冲大礼后）
                return true;
            }

            else if (type == ActivityType.SuperCard)
            {
                //超值月卡类型（首冲大礼后）
                return true;
            }


            else if (type == ActivityType.DailyVipGift)
            {
                //VIP每日礼包
                var tbl = CSVReader.LoadAsObjects<table_VIP每日礼包>(rowsData);
                GameTables.ParseTHuoVipfuliTbl(tbl);
                return GameTables.CheckTHuoVipfuliTbl(tbl);
            }


            else if (type == ActivityType.GrowthPlan)
            {

                //成长计划
                var tbl = CSVReader.LoadAsObjects<table_成长计划>(rowsData);
                GameTables.ParseTHuoChengZhangTbl(tbl);
                return GameTables.CheckTHuoChengZhangTbl(tbl);
            }

           

            else if (type == ActivityType.ShenShouJiangLin)
            {
                //神兽降临
                var tbl = CSVReader.LoadAsObjects<table_神兽降临>(rowsData);
                var parsed = GameTables.ParseTHuoRedElfTbl(tbl);
                return GameTables.CheckTHuoRedElfTbl(parsed);
            }

            else if (type == ActivityType.DailyDiamondSpend)
            {

                //每日消费
                var tbl = CSVReader.LoadAsObjects<table_每日消费>(rowsData);
                GameTables.ParseTDailyConTbl(tbl);
                return GameTables.CheckTDailyConTbl(tbl);
            }
            else if (type == ActivityType.DailyRecharged)
            {


                //每日充值
                var tbl = CSVReader.LoadAsObjects<table_每日充值>(rowsData);
                GameTables.ParseTDailyRechargeTbl(tbl);
                return GameTables.CheckTDailyRechargeTbl(tbl);
            }
            else if (type == ActivityType.PlayerLvReach)
            {
                //等级活动
                var tbl = CSVReader.LoadAsObjects<table_等级活动>(rowsData);
                var parsed = GameTables.ParseTLvActivityTbl(tbl);
                return GameTables.CheckTLvActivityTbl(parsed);
            }


            else if (type == ActivityType.DailyRechargeGift)
            {

                //充值49元送好礼
                var tbl = CSVReader.LoadAsObjects<table_充值49元>(rowsData);
                var parsed = GameTables.ParseTRecharge49Tbl(tbl);
                return GameTables.CheckTRecharge49Tbl(parsed);
            }

            else if (type == ActivityType.MammonRabbit)
            {
                //财神兔
                var tbl = CSVReader.LoadAsObjects<table_财神兔>(rowsData);
                GameTables.ParseTMammonRabbitTbl(tbl);
                // This Check takes no argument, so it can only validate state held elsewhere, such
                // as whatever the preceding Parse call left. Keep the two calls in this order.
                return GameTables.CheckTMammonRabbitTbl();
            }
            else if (type == ActivityType.Collent)
            {
                //年年集字
                var tbl = CSVReader.LoadAsObjects<table_集字活动>(rowsData);
                var parsed = GameTables.ParseTHuoCollentTbl(tbl);
                return GameTables.CheckTHuoCollentTbl(parsed);
            }

            else if (type == ActivityType.TDecennium)
            {
                //十连福利
                var tbl = CSVReader.LoadAsObjects<table_十连福利>(rowsData);
                var parsed = GameTables.ParseTDecenniumTbl(tbl);
                return GameTables.CheckTDecenniumTbl(parsed);
            }


            else if (type == ActivityType.FesLogin)
            {

                //登录有礼
                var tbl = CSVReader.LoadAsObjects<table_登录有礼>(rowsData);
                var parsed = GameTables.ParseTHuoPolitTbl(tbl);
                return GameTables.CheckTHuoPolitTbl(parsed);
            }

            else if (type == ActivityType.GoldenEggs)
            {
                //金蛋送礼
                CSVReader.LoadAsObjects<table_金蛋送礼>(rowsData);
                // Only loading into the typed table is done here, so any failure can only come
                // from LoadAsObjects; otherwise the upload is accepted.
                return true;
            }

            else if (type == ActivityType.DrawDiamond)
            {


                //天降钻石
                CSVReader.LoadAsObjects<table_天降钻石>(rowsData);
                // Same as GoldenEggs: loading the rows is the only step, and true follows if it
                // returns.
                return true;
            }
            else if (type == ActivityType.FirstGroupon)
            {
                //首充团购
                var tbl = CSVReader.LoadAsObjects<table_首充团购>(rowsData);
                var parsed = GameTables.ParseTFirstGrouponTbl(tbl);
                return GameTables.CheckTFirstGrouponTbl(parsed);
            }

            else if (type == ActivityType.OpenCompetition)
            {

                //开服竞赛
                var tbl = CSVReader.LoadAsObjects<table_开服竞赛>(rowsData);
                var parsed = GameTables.ParseTOpenCompetitionTbl(tbl);
                return GameTables.CheckTOpenCompetitionTbl(parsed);
            }
            else if (type == ActivityType.MidCollent)
            {

                //中秋集字
                var tbl = CSVReader.LoadAsObjects<table_中秋集字>(rowsData);
                var parsed = GameTables.ParseTHappyMidAutumnTbl(tbl);
                return GameTables.CheckTHappyMidAutumnTbl(parsed);
            }

            else if (type == ActivityType.MidCakeMoon)
            {

                //月饼活动
                var tbl = CSVReader.LoadAsObjects<table_月饼活动>(rowsData);
                var parsed = GameTables.ParseTMoonCakeTbl(tbl);

                return GameTables.CheckTMoonCakeTbl(parsed);
            }

            else if (type == ActivityType.MidRet)
            {
                //圆圆月饼
                var tbl = CSVReader.LoadAsObjects<table_圆圆月饼>(rowsData);
                GameTables.ParseTYuanyuanTbl(tbl);
                return GameTables.CheckTYuanyuanTbl(tbl);
            }

            else if (type == ActivityType.RechargeDouble)
            {
                //双倍返回
                return true;
            }
            else if (type == ActivityType.Consumption)
            {
                var tbl = CSVReader.LoadAsObjects<table_消费大血拼>(rowsData);
                var parsed = GameTables.ParseTHuoConsumptionTbl(tbl);
                return GameTables.CheckTHuoConsumptionTbl(parsed);
            }

            else if (type == ActivityType.PrimeCharge)
            {

                //至尊首充
                var tbl = CSVReader.LoadAsObjects<table_至尊首充>(rowsData);
                var parsed = GameTables.ParseTPrimeRechargeTbl(tbl);
                return GameTables.CheckTPrimeRechargeTbl(parsed);
            }
            else if (type == ActivityType.TestFree)
            {
                return true;
            }
            else if (type == ActivityType.Hallowmas)
            {

                //万圣节活动和万圣节超值不用解析（动态解析）
                return true;
            }

            else if (type == ActivityType.EveryRecharge)
            {

                //天天充值
                var tbl = CSVReader.LoadAsObjects<table_天天充值>(rowsData);
                GameTables.ParseTEverydayRechargeTbl(tbl);
                return GameTables.CheckTEverydayRechargeTbl(tbl);
            }

            else if (type == ActivityType.BigCompete)
            {

                //开服大比拼
                var tbl = CSVReader.LoadAsObjects<table_开服大比拼>(rowsData);
                var parsed = GameTables.ParseTBigCompeteTbl(tbl);
                return GameTables.CheckTBigCompeteTbl(parsed);
            }

            else if (type == ActivityType.VipBack)
            {

                //vip回馈活动与VIP回馈特惠不用解析
                return true;
            }

            else if (type == ActivityType.NewYearEntrance)
            {

                //元旦活动只是入口，不用解析
                return true;
            }

            else if (type == ActivityType.LuckZhuanPan)
            {
                //幸运转盘
                var tbl = CSVReader.LoadAsObjects<table_幸运转盘>(rowsData);
                var parsed = GameTables.ParseTLuckZhuanPanTbl(tbl);
                return GameTables.CheckTLuckZhuanPanTbl(parsed);
            }
            else if (type == ActivityType.lvAc2)
            {
                //等级活动2
                var tbl = CSVReader.LoadAsObjects<table_等级活动2>(rowsData);
                GameTables.ParseTLvActivity2Tbl(tbl);
                return GameTables.CheckTLvActivity2Tbl(tbl);
            }



            // Reached only by types that none of the branches above match; such uploads are
            // accepted unchecked.
            return true;
        }

        /// <summary>
        /// Normalizes announcement text so it always ends with a newline. For example, null or ""
        /// becomes "\n", "abc" becomes "abc\n", and "abc\n" is returned unchanged.
        /// </summary>
        string checkAnnounceContent(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                content = "\n";
            }
            else
            {
                if (!content.EndsWith("\n"))
                {
                    content += "\n";
                }
            }
            return content;
        }

        /// <summary>
        /// Inserts an announcement row for the given sid. The statement goes through
        /// ExecuteSQLAsync, and true is sent right after that call returns.
        /// </summary>
        void IAnnounceProtocolImpl.create(WebServiceContext ctx, string session, int sid, string content)
        {
            // No roles are passed, so any valid session is accepted; the returned user is not
            // used, and the call matters only for its exception and its lastActive update.
            var user = CheckSession(ctx, session);
            content = checkAnnounceContent(content);
            DatabaseMysql.ExecuteSQLAsync("insert t_announce(`sid`,`content`) values(@p0,@p1);", sid, content);
            ctx.SendResult(true);
        }

        /// <summary>
        /// Exports every row of t_announce as a CSV named fn, with no sid filter.
        /// </summary>
        void IAnnounceProtocolImpl.exportCSV(WebServiceContext ctx, string session, string fn)
        {
            var user = CheckSession(ctx, session);

            var datas = queryAnnounce();
            SendCSV(ctx, datas, fn);
        }

        /// <summary>
        /// Overwrites the content of the announcement with this sid. If no row has that sid,
        /// nothing changes, but true is still sent.
        /// </summary>
        void IAnnounceProtocolImpl.modify(WebServiceContext ctx, string session, int sid, string content)
        {
            var user = CheckSession(ctx, session);

            content = checkAnnounceContent(content);
            DatabaseMysql.ExecuteSQLAsync("update t_announce set `content`=@p1 where `sid`=@p0;", sid, content);
            ctx.SendResult(true);
        }

        /// <summary>
        /// Returns every stored announcement to any holder of a valid session.
        /// </summary>
        void IAnnounceProtocolImpl.query(WebServiceContext ctx, string session)
        {
            var user = CheckSession(ctx, session);
            var items = queryAnnounce();
            ctx.SendResult(items);

        }

        /// <summary>
        /// Shared by query and exportCSV, so both always return the same full table.
        /// </summary>
        List<AnnounceData> queryAnnounce()
        {
            var sql = "select * from t_announce;";
            return DatabaseMysql.QueryObjects<AnnounceData>(sql);
        }

        /// <summary>
        /// Writes the action to the log under a tag and also inserts a gm_operation row, stamped
        /// with the database's NOW(). The insert is synchronous, so a database error here escapes
        /// to the caller after the main action has already run.
        /// </summary>
        void OperationLog(UserInfo user, string operation, string content)
        {
            Log.InfoTag("用户操作", "{0} {1}: {2}", user.name, operation, content);
            DatabaseMysql.ExecuteSQL("INSERT INTO gm_operation(name,operation,content,time) VALUES(@p0,@p1,@p2,NOW());",
                user.name, operation, content);
        }

        /// <summary>
        /// Appends SALT to the plaintext, encodes it as UTF-8, hashes it with MD5 and hex-encodes
        /// the digest. The same input always yields the same string, which is how login and
        /// changePassword compare against the stored password column.
        /// </summary>
        static string HashPwd(string pwd)
        {
            return Util.HexString(Util.MD5Hash(System.Text.UTF8Encoding.UTF8.GetBytes(pwd + SALT)));
        }

        /// <summary>
        /// Resolves a session to its account by joining gm_session with gm_account. An unknown
        /// session throws -101. When types is non-empty, the user's type must be one of them,
        /// otherwise -10 is thrown. For example, a call with rechargeRoles from a user whose type
        /// is not in that array throws before lastActive is touched.
        /// </summary>
        UserInfo CheckSession(WebServiceContext ctx, string session, params UserType[] types)
        {
            var result = DatabaseMysql.QueryObjects<UserInfo>(
                "SELECT * FROM gm_session,gm_account WHERE session=@p0 AND gm_session.account=gm_account.account;",
                session);
            if (result.Count == 0)
            {
                throw new ServiceException(-101, "invalid session!");
            }

            // If the join returns several rows, only the first is used.
            var user = result[0];

            Log.Debug("查出的数据集:{0}", JSON.Serialize(user));

            // An empty types array means no role restriction at all.
            if (types.Length > 0 && !types.Contains(user.type))
            {
                throw new ServiceException(-10, "permission denied!");
            }

            // lastActive is refreshed only after both checks pass, so rejected calls leave the
            // session's activity time as it was.
            DatabaseMysql.ExecuteSQL("UPDATE gm_session SET lastActive=NOW() WHERE session=@p0;", session);

            return user;
        }

        /// <summary>
        /// Looks up the account by name, compares the salted hash of the given password with the
        /// stored one, then creates a new session. Failures are sent through SendException and the
        /// method returns normally instead of throwing.
        /// </summary>
        void IAuthProtocolImpl.login(WebServiceContext ctx, string name, string password)
        {
            var param = Configuration<AppSetting>.AppSettings;

            var hashPwd = HashPwd(password);
            // The password is hashed before the lookup, so a hash is computed even for unknown
            // accounts.
            var tts = DatabaseMysql.QueryObjects<UserData>("SELECT * FROM gm_account WHERE account=@p0;", name);

            if (tts.Count == 0)
            {
                ctx.SendException(new ServiceException(-1, "用户不存在"));
                return;
            }

            var userData = tts[0];

            Log.Debug("待验证:name:{0}  库存:name:{1}", name, userData.name);

            // A stored null password never matches, even though hashPwd is never null.
            if (userData.password == null || userData.password != hashPwd)
            {
                ctx.SendException(new ServiceException(-1, "密码错误"));
                return;
            }

            // The GUID string becomes the key that CheckSession later matches against
            // gm_session.session.
            var session = Guid.NewGuid().ToString();
            var userInfo = new UserInfo()
            {
                name = userData.name,
                session = session,
                type = userData.type,
            };

            // The client address from the request is recorded in the login entry of the operation
            // log.
            OperationLog(userInfo, "登陆系统", string.Format("{0}({1})登陆系统。", userData.name, ctx.Request.RemoteEndPoint.Address.ToString()));

            // Both statements run in one call. @p1 is the account, used by the UPDATE and the
            // INSERT; @p0 is the new session, used only by the INSERT.
            DatabaseMysql.ExecuteSQL("UPDATE gm_account SET lastLogin=NOW() WHERE account=@p1; INSERT INTO gm_session(session,account,lastActive) VALUES(@p0,@p1,NOW());", session, userData.account);

            // The client receives the name, the new session and the account type, and sends the
            // session back on later calls.
            ctx.SendResult(userInfo);
        }

        /// <summary>
        /// Re-validates an existing session instead of taking a password, then stamps lastLogin and
        /// logs it the same way as a fresh login.
        /// </summary>
        void IAuthProtocolImpl.verify(WebServiceContext ctx, string session)
        {
            var user = CheckSession(ctx, session);

            DatabaseMysql.ExecuteSQL("UPDATE gm_account SET lastLogin=NOW() WHERE account=@p0;", user.account);

            OperationLog(user, "登陆系统", string.Format("{0}({1})登陆系统。", user.name, ctx.Request.RemoteEndPoint.Address.ToString()));
            ctx.SendResult(user);
        }

        /// <summary>
        /// Both passwords are hashed first, so the stored hash is compared and overwritten, never
        /// the plaintext.
        /// </summary>
        void IAuthProtocolImpl.changePassword(WebServiceContext ctx, string session, string oldPwd, string newPwd)
        {
            var user = CheckSession(ctx, session);

            oldPwd = HashPwd(oldPwd);
            newPwd = HashPwd(newPwd);

            // The account row is read again to get the stored password hash. CheckSession already
            // matched a gm_account row for this account in its join.
            var datas = DatabaseMysql.QueryObjects<UserData>("SELECT * FROM gm_account WHERE account=@p0;", user.account);

            // On a mismatch, only the error is sent; the password and the operation log are left
            // unchanged.
            if (datas[0].password != oldPwd)
            {
                ctx.SendException(new ServiceException(-1, "旧密码错误"));
            }
            else
            {
                OperationLog(user, "修改密码", string.Format("{0}修改了登录密码。", user.name));
                DatabaseMysql.ExecuteSQL("UPDATE gm_account SET password=@p0 WHERE account=@p1;", newPwd, user.account);
                ctx.SendResult(true);
            }
        }

        /// <summary>
        /// Only users whose type is in rechargeRoles may call this. A null result from create means
        /// the player was not found on that server, and false is sent without a log entry.
        /// </summary>
        void IPlayerFakeRechargeProtocolImpl.create(WebServiceContext ctx, string session, int sid, int pid, int goodsid, double money, int diamond)
        {
            var user = CheckSession(ctx, session, rechargeRoles);
            var server = getServer(sid);

            var ret = create(server, pid, goodsid, money, diamond);
            if (ret == null)
            {
                ctx.SendResult(false);
            }
            else
            {
                // The log stores the generated order id, so each GM-created order can be traced to
                // the user who made it.
                OperationLog(user, "假充值", JSON.Serialize(new { sid = sid, pid = pid, goodsid = ret.goodsid, money = money, diamond = diamond, orderid = ret.orderid, ip = ctx.Request.RemoteEndPoint.Address.ToString() }));
                ctx.SendResult(true);
            }
        }

        /// <summary>
        /// Checks that the player exists on this server with a positive pid, writes a recharge row
        /// marked with paysdk "gmtool", platform 0 and state 0, then broadcasts the order. The
        /// order id is used as both orderid and customorder. It returns null, with nothing written,
        /// when the player is missing.
        /// </summary>
        OrderItem create(ServerItem server, int pid, int goodsid, double money, int diamond)
        {
            var player = QueryObjects<PlayerData>(server, "select * from `t_player` where `pid`>0 and `sid`=@p0 and `pid`=@p1;", server.sid, pid);
            if (player.Count == 0)
            {
                return null;
            }

            // The id is "FK" followed by the local time formatted as yyyyMMddHHmmssffff, that is,
            // 18 digits down to ten-thousandths of a second.
            var orderid = "FK" + DateTime.Now.ToString("yyyyMMddHHmmssffff");
            var sql = "insert into t_player_recharge(sid,pid,platform,paysdk,orderid,customorder,goodsid,money,adddiamond,state,time) values(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,now());";
            ExecuteSQL(server, sql, server.sid, pid, 0, "gmtool", orderid, orderid, goodsid, money, diamond, 0);

            // time here is the local DateTime.Now, taken separately from the now() the database
            // stored in the row.
            var data = new OrderItem()
            {
                sid = server.sid,
                pid = pid,
                goodsid = goodsid,
                money = money,
                adddiamond = diamond,
                orderid = orderid,
                state = 0,
                time = DateTime.Now,
                platform = 0,
            };

            // The broadcast is handed to Context.Post rather than called inline; it sends the same
            // order data as JSON under the "recharge" name.
            Context.Post((_) =>
            {
                ServiceManager.Broadcast("recharge", JSON.Serialize(data));
            }, null);

            return data;
        }

        /// <summary>
        /// Builds a WHERE clause string. It starts with "id&gt;=0" so every optional filter can be
        /// appended with AND. For example, sid 3, no pid and title a'b give "WHERE id&gt;=0 AND
        /// sid=3 AND title= 'a\'b'", because sid and pid are ints appended as text and the title is
        /// escaped by MySqlHelper.EscapeString.
        /// </summary>
        string GetCondition(int? sid, int? pid, string title)
        {
            var condition = "WHERE id>=0";

            if (sid != null)
            {
                condition += " AND sid=" + sid.Value;
            }

            if (pid != null)
            {
                condition += " AND pid=" + pid.Value;
            }

            if (!string.IsNullOrEmpty(title))
            {
                condition += " AND title= '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(title) + "'";
            }
            return condition;
        }

        /// <summary>
        /// Null or empty item strings pass. Otherwise the string is split on '|' into entries and
        /// each entry on ';', and the first two fields must parse as ints. "1001;5|1002;3" passes.
        /// A non-number throws FormatException, and an entry without ';' throws
        /// IndexOutOfRangeException. It never returns false, so callers rely on the exception to
        /// stop before any mail is written.
        /// </summary>
        bool CheckItemsFormation(string items)
        {
            if (string.IsNullOrEmpty(items))
            {
                return true;
            }
            var parts = items.Split('|');
            for (var i = 0; i < parts.Length; ++i)
            {
                var part = parts[i];
                var kp = part.Split(';');
                var id = int.Parse(kp[0]);
                var cnt = int.Parse(kp[1]);
            }
            return true;
        }

        /// <summary>
        /// Parses a separated id list into distinct ints; "5,7,5" gives two ids. Going through a
        /// HashSet means the list order is not guaranteed to follow the input, and an empty field
        /// makes int.Parse throw.
        /// </summary>
        List<int> getPIDs(string pids, params char[] separator)
        {
            HashSet<int> pidSet = new HashSet<int>();

            var idlist = pids.Split(separator);
            for (var i = 0; i < idlist.Length; ++i)
            {
                pidSet.Add(int.Parse(idlist[i]));
            }

            return pidSet.ToList();
        }

        /// <summary>
        /// Any valid session may count mails; the result is returned directly rather than through
        /// SendResult.
        /// </summary>
        int IPlayerMailProtocolImpl.count(WebServiceContext ctx, string session, int? sid, int? pid, string title)
        {
            var user = CheckSession(ctx, session);
            return countMails(sid, pid, title);
        }

        /// <summary>
        /// A null sid sums the counts over every server in Servers.
        /// </summary>
        int countMails(int? sid, int? pid, string title)
        {
            if (sid != null)
            {
                var server = getServer(sid.Value);
                return countMails(server, pid, title);
            }
            else
            {
                return countMails(Servers, pid, title);
            }
        }

        int countMails(ServerItem server, int? pid, string title)
        {
            var sql = "select count(id) from t_player_mails where sid=@p0";

            if (pid != null)
            {
                sql += " and pid=@p1";
            }

            if (!string.IsNullOrEmpty(title))
            {
                sql += " and title like @p2";
            }

            sql += ";";

            return ExecuteScalar<int>(server, sql, server.sid, pid, string.Format("%{0}%", title));
        }

        /// <summary>
        /// Queries each server in turn and adds the counts; an empty list gives 0.
        /// </summary>
        int countMails(List<ServerItem> servers, int? pid, string title)
        {
            int total = 0;
            for (var i = 0; i < servers.Count; ++i)
            {
                total += countMails(servers[i], pid, title);
            }
            return total;
        }

        /// <summary>
        /// At least a pid or a title is required, so a request can never fetch every mail on a
        /// server; only one server is searched.
        /// </summary>
        void IPlayerMailProtocolImpl.get(WebServiceContext ctx, string session, int sid, int? pid, string title)
        {
            var user = CheckSession(ctx, session);
            if (pid == null && string.IsNullOrEmpty(title))
            {
                throw new ServiceException(ErrorCode.LackOfParameter, "lack of condition");
            }

            var server = getServer(sid);
            var items = getMails(server, pid, title);
            ctx.SendResult(items);
        }

        /// <summary>
        /// A null sid searches every server in Servers; otherwise only the given one is searched.
        /// </summary>
        List<MailData> getMails(int? sid, int? pid, string title)
        {
            var mails = new List<MailData>();

            if (sid != null)
            {
                var server = getServer(sid.Value);
                mails = getMails(server, pid, title);
                return mails;
            }
            else
            {
                mails = getMails(Servers, pid, title);
                return mails;
            }
        }

        /// <summary>
        /// Uses the same optional-clause building as countMails. Each returned mail's time is
        /// shifted forward by 8 hours before being returned.
        /// </summary>
        List<MailData> getMails(ServerItem server, int? pid, string title)
        {
            var sql = "select * from t_player_mails where sid=@p0";

            if (pid != null)
            {
                sql += " and pid=@p1";
            }

            if (!string.IsNullOrEmpty(title))
            {
                sql += " and title like @p2";
            }

            sql += ";";

            var items = QueryObjects<MailData>(server, sql, server.sid, pid, string.Format("%{0}%", title));

            if (items != null)
            {
                foreach (var mail in items)
                {
                    // The shift happens only in this per-server overload; the list overload gets
                    // it because it calls this one for each server.
                    mail.time = mail.time.AddHours(8);
                }
            }

            return items;
        }

        /// <summary>
        /// Concatenates the results server by server, in the order of the given list.
        /// </summary>
        List<MailData> getMails(List<ServerItem> servers, int? pid, string title)
        {
            var items = new List<MailData>();
            for (var i = 0; i < servers.Count; ++i)
            {
                var mails = getMails(servers[i], pid, title);
                items.AddRange(mails);
            }

            return items;
        }

        /// <summary>
        /// Sends one mail from the fixed sender "[System]". The item string is checked first, so a
        /// bad string throws before anything is written. The return value is 1 if the player exists
        /// and 0 otherwise, and it is also logged.
        /// </summary>
        int IPlayerMailProtocolImpl.add(WebServiceContext ctx, string session, int sid, int pid, string title, string items, string detail)
        {
            var user = CheckSession(ctx, session);

            var server = getServer(sid);
            CheckItemsFormation(items);
            var sender = "[System]";

            var ret = sendMail(server, pid, sender, title, items, detail);
            OperationLog(user, "发送邮件", JSON.Serialize(new { sid = sid, pid = pid, title = title, items = items, ret = ret, ip = ctx.Request.RemoteEndPoint.Address.ToString() }));
            return ret;
        }

        /// <summary>
        /// Inserts the mail only when the player row exists on this server; the 1 or 0 return lets
        /// the bulk senders count delivered mails by summing.
        /// </summary>
        int sendMail(ServerItem server, int pid, string sender, string title, string items, string detail)
        {
            var player = QueryObjects<PlayerData>(server, "select * from `t_player` where `sid`=@p0 and `pid`=@p1;", server.sid, pid);
            if (player.Count == 0)
            {
                return 0;
            }

            var sql = "insert into `t_player_mails`(`sid`,`pid`,`sender`,`title`,`detail`,`items`,`time`) values(@p0,@p1,@p2,@p3,@p4,@p5,now());";
            ExecuteSQL(server, sql, server.sid, pid, sender, title, detail, items);
            return 1;
        }

        /// <summary>
        /// Sends the same mail to each distinct pid on one server. For example, "10,11,10" with
        /// player 11 missing gives a total of 1, since the duplicate 10 is removed and 11 returns
        /// 0.
        /// </summary>
        int IPlayerMailProtocolImpl.sendMails(WebServiceContext ctx, string session, int sid, string pids, string title, string items, string detail)
        {
            var user = CheckSession(ctx, session);

            var server = getServer(sid);
            CheckItemsFormation(items);
            var sender = "[System]";
            int total = 0;

            var pidList = getPIDs(pids, ',');

            for (var i = 0; i < pidList.Count; ++i)
            {
                total += sendMail(server, pidList[i], sender, title, items, detail);
            }

            OperationLog(user, "单服群发邮件", JSON.Serialize(new { sid = sid, pids = pids, title = title, items = items, total = total, ip = ctx.Request.RemoteEndPoint.Address.ToString() }));
            return total;
        }

        /// <summary>
        /// Resolves the comma-separated sids to servers, runs the per-server bulk send with the
        /// optional playerLv, battleLv and days filters, and returns the summed count, which is
        /// also logged.
        /// </summary>
        int IPlayerMailProtocolImpl.sendServerMails(WebServiceContext ctx, string session, string sids, int? playerLv, int? battleLv, int? days, string title, string items, string detail)
        {
            var user = CheckSession(ctx, session);
            CheckItemsFormation(items);
            var sender = "[System]";
            var servers = getServers(sids, ',');
            int total = 0;

            for (var i = 0; i < servers.Count; ++i)
            {
                total += sendServerMails(servers[i], playerLv, battleLv, days, sender, title, items, detail);
            }

            OperationLog(user, "群发邮件", JSON.Serialize(new { sids = sids, playerLv = playerLv, battleLv = battleLv, days = days, title = title, items = items, total = total, ip = ctx.Request.RemoteEndPoint.Address.ToString() }));
            return total;
        }

        /// <summary>
        /// Same flow as the protocol method but without a session or an operation log; it hands the
        /// whole server list to sendServersMails.
        /// </summary>
        int sendServerMails(string sids, int? playerLv, int? battleLv, int? days, string title, string items, string detail)
        {
            CheckItemsFormation(items);
            var sender = "[System]";
            var servers = getServers(sids, ',');

            return sendServersMails(servers, playerLv, battleLv, days, sender, title, items, detail);
        }

        /// <summary>
        /// A null sid sends to every server in Servers through the list overload; otherwise only
        /// the given server receives the mails.
        /// </summary>
        int sendServerMails(int? sid, int? playerLv, int? battleLv, int? days, string sender, string title, string items, string detail)
        {
            if (sid != null)
            {
                var server = getServer(sid.Value);

                return sendServerMails(server, playerLv, battleLv, days, sender, title, items, detail);
            }
            else
            {
                return sendServersMails(Servers, playerLv, battleLv, days, sender, title, items, detail);
            }
        }
    }
}
