/*
 * Declares the calls of the management web service: each interface groups one protocol's remote
 * calls, and each method is one endpoint. With the WebServiceHolder shown, the first parameter
 * receives the request's WebServiceContext, and every other parameter is filled by its name from
 * the query string or the request body, so the parameter names here are part of the wire format. A
 * method's return value is sent as {"result": value} unless the method has already answered
 * through the context. A ServiceException is sent as its code and message, and any other failure
 * is sent with error -1. Every method except login takes session as its second parameter.
 */
using System.Collections.Generic;

namespace MiviRen
{
    // The protocol interfaces that ManagementService implements; WebServiceHolder serves each
    // method as /{Protocol}/{method}, Protocol being the name without the leading I and the trailing Impl.
    interface ICDKeyProtocolImpl
    {
        /// <summary>
        /// serial and tag are plain int, so a missing or empty argument binds to 0 instead of
        /// failing; a missing name, desc or content binds to "".
        /// </summary>
        void addCDKeyGift(WebServiceContext ctx, string session, int serial, string name, string desc, string content, int tag);
        void deleteCDKeyGift(WebServiceContext ctx, string session, int serial);
        /// <summary>
        /// tag is int? here, unlike in addCDKeyGift, so an absent or empty tag binds to null and
        /// the implementation can tell it apart from 0.
        /// </summary>
        void modifyCDKeyGift(WebServiceContext ctx, string session, int serial, string name, string desc, string content, int? tag);
        /// <summary>
        /// Every filter is nullable or text; a missing text filter arrives as "", never null, and
        /// start and end are passed on unparsed.
        /// </summary>
        void queryCDKeyGift(WebServiceContext ctx, string session, int? serial, string name, string desc, string content, int? tag, string start, string end);
        void exportCDKeyGift(WebServiceContext ctx, string session, int? serial, string name, string desc, string content, int? tag, string start, string end, string fileName);
        /// <summary>
        /// When the body is multipart/form-data, the holder takes arguments from the query string
        /// only, so session must be in the URL; the uploaded parts stay in ctx.RawRequestBody for
        /// the implementation to split, for example with MultipartFormData.Parse.
        /// </summary>
        void uploadCDKey(WebServiceContext ctx, string session);
        void deleteCDKey(WebServiceContext ctx, string session, int? serial, int? type, string code);
        void queryCDKey(WebServiceContext ctx, string session, int? serial, int? type, string code);
        /// <summary>
        /// The file name argument is called fileName here and in exportCDKeyGift, but fn in the
        /// other export calls; a client must send the name that each method declares.
        /// </summary>
        void exportCDKey(WebServiceContext ctx, string session, int? serial, int? type, string code, string fileName);
    }

    /// <summary>
    /// The holder binds arguments by the parameter names declared in these interfaces, not by those
    /// of the implementing class. Method names are matched without regard to case, so two methods
    /// here whose names differ only in case would share one route.
    /// </summary>
    interface IPlayerActivityProtocolImpl
    {
        /// <summary>
        /// sort and p0 bind to null when absent or empty, while the plain int type and sid bind to
        /// 0.
        /// </summary>
        void modifyActivityByTypeAsync(WebServiceContext ctx, string session, int type, int sid, int? sort, int? p0, string name, string startTime, string endTime);
        void modifyActivityByIdAsync(WebServiceContext ctx, string session, int id, int sid, int? sort, int? p0, string name, string startTime, string endTime);
        /// <summary>
        /// sids arrives as one raw string; the holder does no splitting, so its list format is
        /// decided by the implementation alone.
        /// </summary>
        void modifyActivityByTypeBatchAsync(WebServiceContext ctx, string session, int type, string sids, int? sort, int? p0, string name, string startTime, string endTime);
        void delete(WebServiceContext ctx, string session, int id, int sid);
        void deleteActivityByState(WebServiceContext ctx, string session, int state, int sid);
        void deleteActivityByStateBatch(WebServiceContext ctx, string session, int state, string sids);
        void deleteActivityByTypeAndState(WebServiceContext ctx, string session, int type, int state, int sid);
        void deleteActivityByTypeAndStateBatch(WebServiceContext ctx, string session, int type, int state, string sids);
        void deleteActivityById(WebServiceContext ctx, string session, int id, int sid);
        void exportCSV(WebServiceContext ctx, string session, string sids, string name, int? type, int? state, string fn);
        void uploadEventReward(WebServiceContext ctx, string session, string sids);
        void addActivityConfig(WebServiceContext ctx, string session, string tag, int type, string name, int sort, int p0, string time, int delay, int days);
        void modifyActivityConfig(WebServiceContext ctx, string session, int id, string tag, int type, string name, int? sort, int? p0, string time, int? delay, int? days);
        /// <summary>
        /// A bool binds to true only for "1" or "true" in any case; anything else, such as "yes",
        /// and a missing value give false.
        /// </summary>
        void applyActivityConfigTo(WebServiceContext ctx, string session, int id, string sids, bool throwConflictException);
        void applyActivityConfigs(WebServiceContext ctx, string session, string ids, string sids, bool throwConflictException);
        void getActivityConfig(WebServiceContext ctx, string session, int? id, string tag, int? type, string name);
        void loadActivityConfig(WebServiceContext ctx, string session, int? id, string tag, int? type, string name, string fn);
        void deleteActivityConfig(WebServiceContext ctx, string session, int? id);
        /// <summary>
        /// Unlike IPlayerMailProtocolImpl.count, this count returns nothing, so unless it answers
        /// through ctx the reply is {"result": null}.
        /// </summary>
        void count(WebServiceContext ctx, string session, int? sid, int? type, int? state);
        /// <summary>
        /// start and count are plain int, so a request without them binds to 0 for both.
        /// </summary>
        void get(WebServiceContext ctx, string session, int? sid, int? type, int? state, bool reverse, int start, int count);
        void getActivityAsync(WebServiceContext ctx, string session, string sids, string name, int? type, int? state);
        /// <summary>
        /// In a JSON body, a number such as "sid": 3 is turned into the text "3" before binding, so
        /// JSON numbers and quoted numbers both work; a JSON null is treated like a missing
        /// argument.
        /// </summary>
        void add(WebServiceContext ctx, string session, int sid, int type, string name, int sort, int p0, string startTime, string endTime);
        void addActivityAsync(WebServiceContext ctx, string session, int sid, int type, string name, int sort, int p0, string startTime, string endTime);
        void addActivityBatchAsync(WebServiceContext ctx, string session, string sids, int type, string name, int sort, int p0, string startTime, string endTime);
        void modify(WebServiceContext ctx, string session, int type, int sid, int? sort, int? p0, string name, string startTime, string endTime);
    }

    /// <summary>
    /// exportCSV also appears in other interfaces; the routes stay apart through the protocol
    /// prefix, for example /AnnounceProtocol/exportCSV and /PlayerMailProtocol/exportCSV.
    /// </summary>
    interface IAnnounceProtocolImpl
    {
        void create(WebServiceContext ctx, string session, int sid, string content);
        void exportCSV(WebServiceContext ctx, string session, string fn);
        void modify(WebServiceContext ctx, string session, int sid, string content);
        void query(WebServiceContext ctx, string session);
    }

    interface IAuthProtocolImpl
    {
        /// <summary>
        /// login takes no session; a missing name or password binds to "".
        /// </summary>
        void login(WebServiceContext ctx, string name, string password);
        void verify(WebServiceContext ctx, string session);
        void changePassword(WebServiceContext ctx, string session, string oldPwd, string newPwd);
    }

    interface IPlayerFakeRechargeProtocolImpl
    {
        /// <summary>
        /// money is converted with the invariant culture, so "12.5" binds to 12.5, while "12,5"
        /// fails to convert and is answered with error -1 before create is called.
        /// </summary>
        void create(WebServiceContext ctx, string session, int sid, int pid, int goodsid, double money, int diamond);
    }

    interface IPlayerMailProtocolImpl
    {
        /// <summary>
        /// The int returned becomes the reply; returning 7 sends {"result": 7}.
        /// </summary>
        int count(WebServiceContext ctx, string session, int? sid, int? pid, string title);
        void get(WebServiceContext ctx, string session, int sid, int? pid, string title);
        /// <summary>
        /// The int returned by add is sent as the result unless add has already answered through
        /// ctx.
        /// </summary>
        int add(WebServiceContext ctx, string session, int sid, int pid, string title, string items, string detail);
        int sendMails(WebServiceContext ctx, string session, int sid, string pids, string title, string items, string detail);
        /// <summary>
        /// playerLv, battleLv and days are nullable, so an absent or empty value binds to null, not
        /// 0.
        /// </summary>
        int sendServerMails(WebServiceContext ctx, string session, string sids, int? playerLv, int? battleLv, int? days, string title, string items, string detail);
        void exportCSV(WebServiceContext ctx, string session, int sid, int? pid, string title, string fn);
    }

    interface IPlayerNoticeProtocolImpl
    {
        void get(WebServiceContext ctx, string session, int? sid, string beginTime, string endTime);
        void getNotice(WebServiceContext ctx, string session, string sids, string beginTime, string endTime, int? type, int? state);
        void add(WebServiceContext ctx, string session, int sid, int type, string content, int loop, int duration, string beginTime, string endTime);
        void addNotice(WebServiceContext ctx, string session, string sids, int type, string content, int loop, int duration, string beginTime, string endTime);
        void deleteNotice(WebServiceContext ctx, string session, int sid, int id);
        void deleteNoticeByType(WebServiceContext ctx, string session, string sids, int type);
        void deleteAllNotice(WebServiceContext ctx, string session, string sids);
        void exportCSV(WebServiceContext ctx, string session, int? sid, string beginTime, string endTime, string fn);
    }

    interface IPlatformProtocolImpl
    {
        /// <summary>
        /// ctag and type are int? here, but addAppSetting and modifyAppSetting take them as
        /// strings, which bind to any text without conversion.
        /// </summary>
        void queryAppSetting(WebServiceContext ctx, string session, int? serial, string cname, int? ctag, int? type);
        void modifyAppSetting(WebServiceContext ctx, string session, int serial, string cname, string ctag, string type, string content, string forUrl);
        void deleteAppSetting(WebServiceContext ctx, string session, int serial);
        void addAppSetting(WebServiceContext ctx, string session, int serial, string cname, string ctag, string type, string content, string forUrl);
    }

    interface IPlayerBanProtocolImpl
    {
        void queryPlayerBansAsync(WebServiceContext ctx, string session, string sids, int? pid, int? minLv, int? maxLv, string name);
        void banPlayer(WebServiceContext ctx, string session, int sid, int pid, int type, string time, string reason);
        void releasePlayer(WebServiceContext ctx, string session, int sid, int pid);
        void queryMuteWord(WebServiceContext ctx, string session, string channels, string keyword);
        /// <summary>
        /// The route keeps this method's spelling, /PlayerBanProtocol/addMuteWorld, so renaming it
        /// changes the URL that clients call.
        /// </summary>
        void addMuteWorld(WebServiceContext ctx, string session, string channels, string keyword, int time);
        void deleteMuteWord(WebServiceContext ctx, string session, int id);
        void deleteMuteWords(WebServiceContext ctx, string session, string channels, string keyword, string ids);
        void modifyMuteWord(WebServiceContext ctx, string session, int id, string channels, string keyword, int? time);
    }

    interface IPlayerOperationProtocolImpl
    {
        /// <summary>
        /// The int returned is sent as the result, as in IPlayerMailProtocolImpl.count.
        /// </summary>
        int count(WebServiceContext ctx, string session, int sid, int pid, string startTime, string endTime, string operations);
        /// <summary>
        /// reverse follows the bool rule: only "1" or "true" turn it on.
        /// </summary>
        void get(WebServiceContext ctx, string session, int sid, int pid, string startTime, string endTime, string operations, bool reverse);
        void exportCSV(WebServiceContext ctx, string session, int sid, int pid, string startTime, string endTime, string operations, string fn);
    }

    interface IPlayerQueryProtocolImpl
    {
        void queryPlayerDetailAsync(WebServiceContext ctx, string session, string sids, string name, int? pid, int? minlevel, int? maxlevel);
        void exportPlayerDetailAsync(WebServiceContext ctx, string session, string sids, string name, int? pid, int? minlevel, int? maxlevel, string fn);
        void queryPlayerDetailByAccountAsync(WebServiceContext ctx, string session, string sids, string account);
        void exportPlayerAccountAsync(WebServiceContext ctx, string session, string sids, int? begin, string fn);
    }

    interface IPlayerRechargeProtocolImpl
    {
        void queryRechargeAsync(WebServiceContext ctx, string session, string sids, int? pid, int? platform, string startTime, string endTime);
        void exportRechargeAsync(WebServiceContext ctx, string session, string sids, int? pid, int? platform, string startTime, string endTime, string fn);
    }

    /// <summary>
    /// Declares no methods, so the holder registers no route under this protocol.
    /// </summary>
    interface IPlayerRetentionProtocolImpl
    {
    }

    interface IRunSQLProtocolImpl
    {
        void runQuerySQL(WebServiceContext ctx, string session, string sids, string sql);
        void exportQuery(WebServiceContext ctx, string session, string sids, string sql, string fn);
        void runSQL(WebServiceContext ctx, string session, string sids, string sql);
    }

    interface IServerProtocolImpl
    {
        /// <summary>
        /// The returned list is serialized as a JSON array, for example {"result": [1, 2, 3]}.
        /// </summary>
        List<int> ids(WebServiceContext ctx, string session);
        void getServerDatas(WebServiceContext ctx, string session);
        /// <summary>
        /// id and sid are plain int; a request without them binds to 0 rather than being refused by
        /// the holder.
        /// </summary>
        void modifyServerOpen(WebServiceContext ctx, string session, int id, int sid, string name, string openTime, string showSdk);
        void getServerItems(WebServiceContext ctx, string session);
        void addServer(WebServiceContext ctx, string session, int sid, string symbol, string name, string path, string clientURL, string connection, string agentPrefix, string openTime, string showSdk);
        void modifyServer(WebServiceContext ctx, string session, int id, int sid, string symbol, string name, string path, string clientURL, string connection, string agentPrefix, string openTime, string showSdk);
        void deleteServer(WebServiceContext ctx, string session, int id);
        void exportServer(WebServiceContext ctx, string session, string fn);
    }

    interface IStatisticsProtocolImpl
    {
        void queryOnlineAsync(WebServiceContext ctx, string session, string sids, string begin, string end);
        void exportOnlineCSV(WebServiceContext ctx, string session, string sids, string begin, string end, string fn);
        void queryPlayerLvAsync(WebServiceContext ctx, string session, string sids, int? minLv, int? maxLv);
        void exportPlayerLvAsync(WebServiceContext ctx, string session, string sids, int? minLv, int? maxLv, string fn);
        void queryServerPlayerCount(WebServiceContext ctx, string session, string sids, int? minLv, int? maxLv, string begin, string end);
        void exportServerPlayerCount(WebServiceContext ctx, string session, string sids, int? minLv, int? maxLv, string begin, string end, string fn);
        void queryRetainAsync(WebServiceContext ctx, string session, string sids, string begin, string end);
        void exportRetainCSV(WebServiceContext ctx, string session, string sids, string begin, string end, string fn);
    }

    interface ISuggestProtocolImpl
    {
        /// <summary>
        /// count is a plain int, so a missing count binds to 0.
        /// </summary>
        void suggest(WebServiceContext ctx, string session, string prefixText, int count);
    }

    interface IUserProtocolImpl
    {
        void addUser(WebServiceContext ctx, string session, string account, int type, string name, string pwd);
        void removeUser(WebServiceContext ctx, string session, string account);
        void resetPassword(WebServiceContext ctx, string session, string account, string pwd);
        void users(WebServiceContext ctx, string session);
    }
}
