using System;
using System.Collections.Generic;

namespace MiviRen
{
    /// <summary>
    /// Settings of ManagementService.cfg, loaded or written at start.
    /// </summary>
    class AppSetting
    {
    }

    /// <summary>
    /// One reward entry of an item string "type;count".
    /// </summary>
    public class Item
    {
        public int type;
        public int count;
    }

    /// <summary>
    /// One row of the item catalogue; ID is the text form of id, filled by GameTables.loadItems.
    /// </summary>
    public class ItemData
    {
        public int id;
        public string ID;
        public string name;
    }

    class CDKeyGiftData
    {
        public int serial;
        public string name;
        public string desc;
        public string content;
        public int tag;
        public DateTime time;
    }

    class CDKeyData
    {
        public string code;
        public int type;
        public int serial;
        public int count;
    }

    /// <summary>
    /// One row of t_activities without its content column.
    /// </summary>
    class ActivityInfo
    {
        public int id;
        public int sid;
        public int type;
        public string name;
        public int sort;
        public int p0;
        public DateTime start;
        public DateTime end;
        public int state;
        public int modify;
    }

    /// <summary>
    /// One activity template of t_event_reward in the GM database.
    /// </summary>
    class ActivityConfig
    {
        public int id;
        public string tag;
        public int type;
        public string name;
        public int sort;
        public int p0;
        public int days;
        public int delay;
        public string time;
        public string content;
    }

    class AnnounceData
    {
        public int sid;
        public string content;
    }

    class MailData
    {
        public int id;
        public int sid;
        public int pid;
        public string sender;
        public string title;
        public string detail;
        public string items;
        public DateTime time;
    }

    class BanData
    {
        public int sid;
        public int pid;
        public int banType;
        public string banReason;
        public string releaseTime;
        public string time;
    }

    class AccountData
    {
        public string account;
        public int platform;
        public int pid;
        public int lastServer;
        public string registerTime;
    }

    class LevelStatis
    {
        public int level;
        public int count;
    }

    class LevelStatisRet
    {
        public int sid;
        public string server;
        public List<LevelStatis> result;
    }

    class LevelStatisData
    {
        public int sid;
        public string server;
        public int level;
        public int count;
    }
}
