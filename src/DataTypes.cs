/*
 * Plain data classes with public fields, and no behaviour apart from two auto-properties, for rows
 * of game and admin tables: mute words, notices, per-server online counts, operation logs, orders,
 * package settings, player, ban, recharge and retention records, servers, and query results.
 * OnlineStatis is filled by QueryObjects<T> in ManagementService. Its rows can also be handed to
 * SendCSV, and the shown SendCSV reflects over public fields, so a field's name becomes a header
 * cell there. PlayerBanData extends PlayerData and ServerItem extends ServerData, so the base
 * fields are also public fields of the derived objects.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace MiviRen
{
    internal class MuteWordData
    {
        public int id;
        public string channels;
        public string keyword;
        public int time;
        public int state;
    }

    internal class NoticeData
    {
        public int id;
        public int sid;
        public int type;
        public string beginTime;
        public string endTime;
        public string content;
        public int duration;
        public int loop;
        public int state;
    }

    /// <summary>
    /// One t_online row for one server: a time, a sid and 96 count fields named quarter0 to
    /// quarter95. ManagementService copies quarterN into OnlineStatisRet.counts[N] by name, one
    /// field at a time, so renaming, adding or removing a quarter field needs the same edit in that
    /// copy.
    /// </summary>
    internal class OnlineStatis
    {
        public string time;
        public int sid;
        /// <summary>
        /// queryOnlineAsync overwrites this with ServerItem.name on every loaded row, so it names
        /// the server the row was read from.
        /// </summary>
        public string server;

        /// <summary>
        /// Each count is a ushort and so lies in 0..65535; the copy into OnlineStatisRet widens it
        /// to int.
        /// </summary>
        public ushort quarter0;
        public ushort quarter1;
        public ushort quarter2;
        public ushort quarter3;
        public ushort quarter4;
        public ushort quarter5;
        public ushort quarter6;
        public ushort quarter7;
        public ushort quarter8;
        public ushort quarter9;
        public ushort quarter10;
        public ushort quarter11;
        public ushort quarter12;
        public ushort quarter13;
        public ushort quarter14;
        public ushort quarter15;
        public ushort quarter16;
        public ushort quarter17;
        public ushort quarter18;
        public ushort quarter19;
        public ushort quarter20;
        public ushort quarter21;
        public ushort quarter22;
        public ushort quarter23;
        public ushort quarter24;
        public ushort quarter25;
        public ushort quarter26;
        public ushort quarter27;
        public ushort quarter28;
        public ushort quarter29;
        public ushort quarter30;
        public ushort quarter31;
        public ushort quarter32;
        public ushort quarter33;
        public ushort quarter34;
        public ushort quarter35;
        public ushort quarter36;
        public ushort quarter37;
        public ushort quarter38;
        public ushort quarter39;
        public ushort quarter40;
        public ushort quarter41;
        public ushort quarter42;
        public ushort quarter43;
        public ushort quarter44;
        public ushort quarter45;
        public ushort quarter46;
        public ushort quarter47;
        public ushort quarter48;
        public ushort quarter49;
        public ushort quarter50;
        public ushort quarter51;
        public ushort quarter52;
        public ushort quarter53;
        public ushort quarter54;
        public ushort quarter55;
        public ushort quarter56;
        public ushort quarter57;
        public ushort quarter58;
        public ushort quarter59;
        public ushort quarter60;
        public ushort quarter61;
        public ushort quarter62;
        public ushort quarter63;
        public ushort quarter64;
        public ushort quarter65;
        public ushort quarter66;
        public ushort quarter67;
        public ushort quarter68;
        public ushort quarter69;
        public ushort quarter70;
        public ushort quarter71;
        public ushort quarter72;
        public ushort quarter73;
        public ushort quarter74;
        public ushort quarter75;
        public ushort quarter76;
        public ushort quarter77;
        public ushort quarter78;
        public ushort quarter79;
        public ushort quarter80;
        public ushort quarter81;
        public ushort quarter82;
        public ushort quarter83;
        public ushort quarter84;
        public ushort quarter85;
        public ushort quarter86;
        public ushort quarter87;
        public ushort quarter88;
        public ushort quarter89;
        public ushort quarter90;
        public ushort quarter91;
        public ushort quarter92;
        public ushort quarter93;
        public ushort quarter94;
        public ushort quarter95;
    }

    internal class OperationData
    {
        public int id;
        public int sid;
        public int pid;
        /// <summary>
        /// Held as a DateTime, while most other records here keep their times as strings.
        /// </summary>
        public DateTime time;
        public string operation;
        public string args;
        public string result;
    }

    public class OrderItem
    {
        public int id;
        public int sid;
        public int pid;
        public int platform;
        public string paysdk;
        public string orderid;
        public int goodsid;
        public double money;
        public int adddiamond;
        public byte state;
        public DateTime time;
    }

    public class PackageSetting
    {
        public int serial;
        public string cname;
        public string ctag;
        public string type;
        public string content;
        public string forUrl;
    }

    /// <summary>
    /// Adds server and character fields to the AccountData base.
    /// </summary>
    internal class PlayerAccountData : AccountData
    {
        public int sid;
        public string name;
        public int level;
        public int battleLv;
        public string createTime;
    }

    /// <summary>
    /// Inherits every PlayerData field, so a ban record also carries sid, pid, level, name and the
    /// rest alongside its ban fields.
    /// </summary>
    internal class PlayerBanData : PlayerData
    {
        public string account;
        public int platform;
        public int banType;
        public string banReason;
        public string releaseTime;
        public string time;
    }

    /// <summary>
    /// Base class of PlayerBanData; sid, pid, level and vipExpired share their names with the
    /// t_player columns that ManagementService filters on.
    /// </summary>
    internal class PlayerData
    {
        public int sid;
        public int pid;
        public int level;
        public string name;
        public int gender;
        public string icon;
        public long money;
        public long exp;
        public long energy;
        public int gem;
        public int recharge;
        public int fight;
        public int n0;
        public int n1;
        public int n2;
        public int n3;
        public int n4;
        public string lastActive;
        /// <summary>
        /// A string here, while queryServerPlayerCount compares the vipExpired column against
        /// DateTime parameters in SQL.
        /// </summary>
        public string vipExpired;
        public int fcount;
    }

    /// <summary>
    /// Pairs a System.Data DataSet with the name of the server it came from.
    /// </summary>
    public class QueryDataSet
    {
        public DataSet DataSet { get; set; }
        public string ServerName { get; set; }
    }

    public class QueryRet
    {
        public string columns;
        public List<string> results;
    }

    internal class RechargeData
    {
        public int sid;
        public int pid;
        public int platform;
        public string orderid;
        /// <summary>
        /// An int here, while OrderItem.money is a double, so moving a value between the two needs
        /// a conversion.
        /// </summary>
        public int money;
        public int adddiamond;
        public int state;
        public string time;
    }

    internal class RetainStatis
    {
        public int sid;
        public string server;
        public string time;
        public int regUserCount;
        public int activeUserCount;
        public int rechargeUserCount;
        public int rechargeCount;
        public int rechargeAmount;
        public int regRechargeAmount;
        public float payRate;
        public float regArpu;
        public float activeArpu;
        public float arppu;
        public int retain2;
        public int retain3;
        public int retain4;
        public int retain5;
        public int retain6;
        public int retain7;
        public int retain15;
        public int retain30;
    }

    internal class ServerData
    {
        public int id;
        public string symbol;
        public int sid;
        public string name;
        public string path;
        public string clientURL;
        public string openTime;
        public string showSdk;
    }

    internal class ServerItem : ServerData
    {
        public string agentPrefix;
        public string connectionString;
    }
}
