/*
 * Row types for game configuration tables: each holds its raw columns and, in most cases, a Parse
 * method that turns string columns into Item objects, integer lists or nested lists through
 * ExtMethods helpers and the GameTables separators. Parsed fields keep their defaults until Parse
 * runs, so they hold data only after it. Most Parse methods return true once done; three catch
 * exceptions, log them and return false, and the rest have no catch, so any exception from parsing
 * reaches the caller. BucketPrefab and ProbReward each parse one comma-separated triple of
 * integers.
 */
using System;
using System.Collections.Generic;

namespace MiviRen
{   
    public class table_开服基金
    {
        public int lv;
        public int grade;
        public string award;

        public System.Collections.Generic.List<Item> parsedAward;

        /// <summary>
        /// Returns true once ToItemList returns; an exception from it is not caught here.
        /// </summary>
        public bool Parse()
        {
            // award is an item string, like the reward columns in the other tables.
            parsedAward = ExtMethods.ToItemList(award, GameTables.itemSeparator1, GameTables.itemSeparator2);

            return true;
        }
    }

    /// <summary>
    /// Nine separate item columns, each parsed with itemSeparator1 into one Item; parsedItemN
    /// corresponds to itemN.
    /// </summary>
    public class table_自由定制
    {
        public int id;
        public string item1;
        public string item2;
        public string item3;
        public string item4;
        public string item5;
        public string item6;
        public string item7;
        public string item8;
        public string item9;

        public Item parsedItem1;
        public Item parsedItem2;
        public Item parsedItem3;
        public Item parsedItem4;
        public Item parsedItem5;
        public Item parsedItem6;
        public Item parsedItem7;
        public Item parsedItem8;
        public Item parsedItem9;

        public bool Parse()
        {
            parsedItem1 = ExtMethods.ToItem(item1, GameTables.itemSeparator1);
            parsedItem2 = ExtMethods.ToItem(item2, GameTables.itemSeparator1);
            parsedItem3 = ExtMethods.ToItem(item3, GameTables.itemSeparator1);
            parsedItem4 = ExtMethods.ToItem(item4, GameTables.itemSeparator1);
            parsedItem5 = ExtMethods.ToItem(item5, GameTables.itemSeparator1);
            parsedItem6 = ExtMethods.ToItem(item6, GameTables.itemSeparator1);
            parsedItem7 = ExtMethods.ToItem(item7, GameTables.itemSeparator1);
            parsedItem8 = ExtMethods.ToItem(item8, GameTables.itemSeparator1);
            parsedItem9 = ExtMethods.ToItem(item9, GameTables.itemSeparator1);

            return true;
        }
    }

    public class table_月份登录
    {
        public int id;
        public int type;
        public string day0;
        public string day1;
        public string day2;
        public string day3;
        public string day4;
        public string day5;
        public string day6;
        public string day7;
        public string day8;
        public string day9;
        public string day10;
        public string day11;
        public string day12;
        public string day13;
        public string day14;
        public string day15;
        public string day16;
        public string day17;
        public string day18;
        public string day19;
        public string day20;
        public string day21;
        public string day22;
        public string day23;
        public string day24;
        public string day25;
        public string day26;
        public string day27;
        public string day28;
        public string day29;
        public string day30;

        /// <summary>
        /// Holds 31 entries, matching day0..day30; each day string is converted by ToItem.
        /// </summary>
        public Item[] parsedReward = new Item[31];

        /// <summary>
        /// Each day goes through the ToItem overload without a separator, unlike tables that pass
        /// GameTables.itemSeparator1.
        /// </summary>
        public bool Parse()
        {
            parsedReward[0] = ExtMethods.ToItem(day0);
            parsedReward[1] = ExtMethods.ToItem(day1);
            parsedReward[2] = ExtMethods.ToItem(day2);
            parsedReward[3] = ExtMethods.ToItem(day3);
            parsedReward[4] = ExtMethods.ToItem(day4);
            parsedReward[5] = ExtMethods.ToItem(day5);
            parsedReward[6] = ExtMethods.ToItem(day6);
            parsedReward[7] = ExtMethods.ToItem(day7);
            parsedReward[8] = ExtMethods.ToItem(day8);
            parsedReward[9] = ExtMethods.ToItem(day9);

            parsedReward[10] = ExtMethods.ToItem(day10);
            parsedReward[11] = ExtMethods.ToItem(day11);
            parsedReward[12] = ExtMethods.ToItem(day12);
            parsedReward[13] = ExtMethods.ToItem(day13);
            parsedReward[14] = ExtMethods.ToItem(day14);
            parsedReward[15] = ExtMethods.ToItem(day15);

            parsedReward[16] = ExtMethods.ToItem(day16);
            parsedReward[17] = ExtMethods.ToItem(day17);
            parsedReward[18] = ExtMethods.ToItem(day18);
            parsedReward[19] = ExtMethods.ToItem(day19);

            parsedReward[20] = ExtMethods.ToItem(day20);
            parsedReward[21] = ExtMethods.ToItem(day21);
            parsedReward[22] = ExtMethods.ToItem(day22);
            parsedReward[23] = ExtMethods.ToItem(day23);
            parsedReward[24] = ExtMethods.ToItem(day24);
            parsedReward[25] = ExtMethods.ToItem(day25);
            parsedReward[26] = ExtMethods.ToItem(day26);
            parsedReward[27] = ExtMethods.ToItem(day27);
            parsedReward[28] = ExtMethods.ToItem(day28);
            parsedReward[29] = ExtMethods.ToItem(day29);
            parsedReward[30] = ExtMethods.ToItem(day30);

            return true;
        }
    }

    public class table_消费活动
    {
        public int id;
        public int type; // 0:钻石，1:代币
        public int cost; 
        public string reward;
        public int recharge;

        public Item parsedReward;

        public bool Parse()
        {
            // Same separator-less ToItem overload as table_月份登录.
            parsedReward = ExtMethods.ToItem(reward);

            return true;
        }
    }

    public class BucketPrefab
    {
        public int serial;
        public int goods;
        public int num;

        /// <summary>
        /// Parses "serial,goods,num"; for example "2,1005,3" gives serial 2, goods 1005 and num 3.
        /// Null or empty input throws, fewer than three fields throws IndexOutOfRangeException, a
        /// non-number throws FormatException, and fields after the third are ignored.
        /// </summary>
        public static BucketPrefab Parse(string str)
        {
            var t = new BucketPrefab();

            if( string.IsNullOrEmpty(str) )
            {
                throw new Exception("BucketPrefab::Parse:null or empty str");
            }

            var fields = str.Split(',');

            t.serial = int.Parse(fields[0]);
            t.goods = int.Parse(fields[1]);
            t.num = int.Parse(fields[2]);

                return t;            
        }
    }

    public class ProbReward
    {
        public int prob;
        public int type;
        public int count;

        /// <summary>
        /// Same three-integer layout as BucketPrefab, here prob, type and count, but null or empty
        /// input is only logged and returns an object whose three fields are all 0; short or
        /// non-numeric input still throws.
        /// </summary>
        public static ProbReward Parse(string str)
        {
            var t = new ProbReward();

            if (string.IsNullOrEmpty(str))
            {
                Log.Error("ProbReward::Parse:null or empty str");
            }
            else
            {
                var fields = str.Split(',');

                t.prob = int.Parse(fields[0]);
                t.type = int.Parse(fields[1]);
                t.count = int.Parse(fields[2]);
            }

            return t;
        }
    }

    public class table_稀世珍宝
    {
        public int id;
        public int type;
        public int count;
        public int price;
        public int star;
        public string bucketPrefab;
        public int cd;
        public int day;

        public List<BucketPrefab> parsedBucketPrefab;

        /// <summary>
        /// The list is recreated on each call, so calling Parse twice does not duplicate entries.
        /// Each piece returned by Utils.SplitKeepQuoted(bucketPrefab, ':') must be a
        /// serial,goods,num triple; a bad piece throws out of BucketPrefab.Parse, so true is
        /// returned only when every piece parsed.
        /// </summary>
        public bool Parse()
        {
            parsedBucketPrefab = new List<BucketPrefab>();

            var lists = Utils.SplitKeepQuoted(bucketPrefab, ':');

            foreach (var str in lists)
            {
                parsedBucketPrefab.Add(BucketPrefab.Parse(str));
            }

            return true;
        }
    }

    public class table_魔方转盘
    {
        public int id;
        public string Name;
        public int price;
        public string area;
        public string list;
        public List<int> parsedArea;
        public List<int> parsedList;

        /// <summary>
        /// The two columns use different separators: area is split with itemSeparator2 and list
        /// with itemSeparator1.
        /// </summary>
        public bool Parse()
        {
            parsedArea = ExtMethods.ToIntList(area, GameTables.itemSeparator2);
            parsedList = ExtMethods.ToIntList(list, GameTables.itemSeparator1);
            return true;
        }
    }
    
    public class table_水果忍者
    {
        public int id;
        public string Name;
        public int price;
        public string Item;
        public List<int> parsedItem;

        public bool Parse()
        {
            parsedItem = ExtMethods.ToIntList(Item, GameTables.itemSeparator1);
            return true;
        }
    }
    
    public class table_贺岁红包
    {
        public int id;
        public int gem;
        public int itemnum1;
        public int item1;
        public int itemnum2;
        public int item2;
        public int itemnum3;
        public int item3;
        public int itemnum4;
        public int item4;
        public int itemnum5;
        public int item5;
        public int gift;
        public string ZHUSHI;
        public Item[] parsedItem = new Item[5];

        /// <summary>
        /// Builds the Items straight from the paired integer columns, itemN as the type and
        /// itemnumN as the count, so no string parsing takes place.
        /// </summary>
        public bool Parse()
        {
            parsedItem[0] = new Item() { type = item1, count = itemnum1 };
            parsedItem[1] = new Item() { type = item2, count = itemnum2 };
            parsedItem[2] = new Item() { type = item3, count = itemnum3 };
            parsedItem[3] = new Item() { type = item4, count = itemnum4 };
            parsedItem[4] = new Item() { type = item5, count = itemnum5 };
            return true;
        }
    }

    public class table_欢乐扭蛋
    {
        public int id;
        public string twis;
        public string twis1;
        public string twis2;
        public int gem;
        public int number;
        public string award;
        public string award2;
        public string random;
        public string detection;
        public int ssgem;
        public string ssaward;
        public string ssaward2;
        public int diamondscond;
        public int probability;
        public int songshu;
        public string ZHUSHI;
        public int parsedAward;
        public int parsedRand;
        public int parsedDetection;
        public int parsedAward2;
        public int parsedSSaward2;
        /// <summary>
        /// These five columns must each hold a plain integer; int.Parse throws on null, empty or
        /// non-numeric text, and nothing here catches it. The other string columns stay unparsed.
        /// </summary>
        public bool Parse()
        {
            parsedAward = int.Parse(award);
            parsedRand = int.Parse(random);
            parsedDetection = int.Parse(detection);
            parsedAward2 = int.Parse(award2);
            parsedSSaward2 = int.Parse(ssaward2);
            return true;
        }
    }

    public class table_VIP每日礼包
    {
        public int id;
        public int vipLevel;
        public string rewardList;
        public string ZHUSHI;

        public List<Item> parsedRewardList;

        /// <summary>
        /// An exception from ToItemList is logged with its stack trace and turned into false, and
        /// parsedRewardList keeps the value it had before the call.
        /// </summary>
        public bool Parse()
        {
            try
            {
                parsedRewardList = ExtMethods.ToItemList(rewardList, GameTables.itemSeparator1, GameTables.itemSeparator2);
            }
            catch (Exception e)
            {
                Log.Error("{0}\n{1}", e.Message, e.StackTrace);
                return false;
            }

            return true;
        }
    }

    public class table_一元礼包
    {
        public int id;
        public string ZHUSHI;
        public string itemDay;

        public List<Item> parsedItem;

        /// <summary>
        /// No catch here, unlike table_VIP每日礼包, so a parsing exception reaches the caller.
        /// </summary>
        public bool Parse()
        {
            parsedItem = ExtMethods.ToItemList(itemDay, GameTables.itemSeparator1, GameTables.itemSeparator2);

            return true;
        }
    }

    public class table_圆圆月饼
    {
        public int id;
        public string picture;
        public int overeat;
        public string Item;
        public int big;
        public int feed;
        public string award;
        public string top;
        public int itemId;


        public List<Item> parsedAward;

        public List<List<Item>> rankReward;

        public string[] rankMailReward; // 原始配表数据


        /// <summary>
        /// top holds one reward list per rank, separated by ':': rankMailReward keeps the raw
        /// pieces and rankReward[i] is ToItemList of piece i, so both have the same length; for
        /// example a top with two ':' gives three entries in each. top must not be null, since
        /// Split is called on it directly.
        /// </summary>
        public bool Parse()
        {
            // The Item column is converted into the integer itemId by ExtMethods.ToInt.
            itemId = ExtMethods.ToInt(Item);
            parsedAward = ExtMethods.ToItemList(award, GameTables.itemSeparator1, GameTables.itemSeparator2);

            // string.Split keeps empty pieces, so a trailing ':' adds an entry for an empty
            // string.
            rankMailReward = top.Split(':');
            int len = rankMailReward.Length;
            rankReward = new List<List<Item>>(len);
            for (int i = 0; i < len; i++)
            {
                string s = rankMailReward[i];
                var list = ExtMethods.ToItemList(s, GameTables.itemSeparator1, GameTables.itemSeparator2);
                rankReward.Add(list);
            }

            return true;
        }
    }

    public class table_中秋集字
    {
        public int id;
        public int sort;
        //价格
        public string price;
        public int countLimit;
        //物品
        public string goods;

        public List<Item> costItems;

        public List<Item> reward;

        /// <summary>
        /// goods fills reward and price fills costItems; both use the same two separators.
        /// </summary>
        public bool Parse()
        {
            reward = ExtMethods.ToItemList(goods, GameTables.itemSeparator1, GameTables.itemSeparator2);
            costItems = ExtMethods.ToItemList(price, GameTables.itemSeparator1, GameTables.itemSeparator2);

            return true;
        }
    }

    public class table_元旦精灵
    {
        public int id;
        public int money;
        public string itemBuy;

        public List<int> parsedItemBuy;

        public bool Parse()
        {
            parsedItemBuy = ExtMethods.ToIntList(itemBuy, GameTables.itemSeparator1);

            return true;
        }

    }

    public class table_天天充值
    {
        public int id;
        public int time;
        public int doses;
        public string Item;

        public List<Item> parsedItem;

        /// <summary>
        /// Same pattern as table_VIP每日礼包: a failure is logged and returns false, leaving parsedItem
        /// unchanged.
        /// </summary>
        public bool Parse()
        {
            try
            {
                parsedItem = ExtMethods.ToItemList(Item, GameTables.itemSeparator1, GameTables.itemSeparator2);
            }
            catch (Exception e)
            {
                Log.Error("{0}\n{1}", e.Message, e.StackTrace);
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// No Parse method; every column is already an integer.
    /// </summary>
    public class table_天降钻石
    {
        public int ID;
        public int recharge;
        public int doses;
        public int Price;
        public int acquiresmall;
        public int acquiremax;
    }

    public class table_幸运转盘
    {
        public int id;
        public int weight;
        public string items;
        public string price;
        public int experience;
        public int integral;
        public int upgrade;
        public string award;
        public int time;
        public string commodity;
        public int StorePrice;
        public int zoumadeng1;
        public int zoumadeng2;

        public Item parsedItems;

        public Item parsedPrice;

        public List<Item> parsedAward;

        public Item parsedCommodity;

        /// <summary>
        /// items is always parsed, while price, award and commodity are parsed only when non-empty,
        /// so their parsed fields stay null for blank columns and must be checked before use.
        /// </summary>
        public bool Parse()
        {
            parsedItems = ExtMethods.ToItem(items, GameTables.itemSeparator1);

            if (!string.IsNullOrEmpty(price))
            {
                parsedPrice = ExtMethods.ToItem(price, GameTables.itemSeparator1);
            }

            if (!string.IsNullOrEmpty(award))
            {
                parsedAward = ExtMethods.ToItemList(award, GameTables.itemSeparator1, GameTables.itemSeparator2);
            }

            if (!string.IsNullOrEmpty(commodity))
            {
                parsedCommodity = ExtMethods.ToItem(commodity, GameTables.itemSeparator1);
            }

            return true;
        }
    }

    /// <summary>
    /// No Parse method, so preview and RewardList stay raw strings.
    /// </summary>
    public class table_充值49元
    {
        public int ID;
        public int Price;
        public string preview;
        public string RewardList;
    }
    public class table_十连福利
    {
        public int id;
        public int draws;
        public string award;
    }
    public class table_七日登陆
    {
        public int id;
        public string ZHUSHI;
        public string getItem;

        public List<Item> parsedGetItem;

        /// <summary>
        /// A failure is logged with its stack trace and returns false instead of throwing.
        /// </summary>
        public bool Parse()
        {
            try
            {
                parsedGetItem = ExtMethods.ToItemList(getItem, GameTables.itemSeparator1, GameTables.itemSeparator2);

            }
            catch (Exception e)
            {
                Log.Error("{0}\n{1}", e.Message, e.StackTrace);
                return false;
            }

            return true;
        }
    }

}
