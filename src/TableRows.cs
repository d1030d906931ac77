/*
 * Row classes hold a table's raw columns and, through Parse, turn item strings into Item values or
 * lists using the separators kept in GameTables: ToItem reads one item with itemSeparator1 and
 * ToItemList reads several with itemSeparator1 and itemSeparator2. Some Parse methods catch any
 * exception, log it and return false; the others let exceptions reach the caller, returning true
 * when they finish, or nothing in two cases. Several rows without Parse are read instead by the
 * THuoPacks and THuoReach constructors, which copy chosen fields and parse rewards at once. Parsed
 * list fields stay null until parsing runs.
 */
using System;
using MiviRen;
using System.Collections.Generic;


namespace MiviRen
{
    public class table_开服大比拼
    {
        public int id;
        public string rank;
        public string lv;
        public string genius;
        public string fighting;
        public Item parsedRank;
        public List<Item> parsedLv;
        public List<Item> parsedGenius;
        public List<Item> parsedFighting;
        /// <summary>
        /// Reads rank as one item and the other three columns as lists; with no try block, an
        /// exception from any call leaves the later fields unset and reaches the caller.
        /// </summary>
        public bool Parse() {
            parsedRank = rank.ToItem(GameTables.itemSeparator1);
            parsedLv = lv.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            parsedGenius = genius.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            parsedFighting = fighting.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            return true;
        }
    }

    public class table_开服竞赛
    {
        public int id;
        public string contest;
        public int rewards;
        public int title;
        public int condition;
        public int duration;
        public string introduce;
        public string top;
        public List<Item> reward;
        public bool Parse() {
            // The reward list is taken from contest; the int rewards column is not used here.
            reward = contest.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);  
            return true;
        }
    }

    public class table_成长计划
    {
        public int id;
        public int level;
        public string rewardList;
        public Item item;

        public bool Parse()
        {
            // Any exception is logged with the table name, message and stack trace and turned into
            // false; item then keeps whatever value it had before.
            try
            {
                item = rewardList.ToItem(GameTables.itemSeparator1);
            }
            catch (Exception ex)
            {
                Log.Error("成长计划表:\n{0}\n{1}", ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }
    }

    public class table_月饼活动
    {
        public int id;
        public int money;
        public string Item;
        public List<Item> parsedItem;
        public bool Parse()
        {
            parsedItem = Item.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            return true;
        }
    }
    public class table_每日充值         //表格表头
    {
        public int ID;      //固定ID
        public int Price;       //所需价格
        public string RewardList;       //可获得道具列表
        public List<Item> parsedRewardList;
        public bool Parse()
        {
            parsedRewardList = RewardList.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            return true;
        }
    }
    public class table_每日消费
    {
        public int ID;      //固定ID
        public int CostMoneyType;       //消费的钻石类型
        public int Price;       //所需消耗价格
        public string RewardList;       //可获得道具列表
        public List<Item> parsedRewardList;
        public bool Parse()
        {
            parsedRewardList = RewardList.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            return true;
        }
    }

    public class table_每日送礼     //表格表头
    {
        public int ID;      //固定ID
        public string time;     //时间
        public string endtime;      //结束时间
        public string RewardList;       //可获得道具列表
        public TimeSpan parsedTime;
        public TimeSpan parsedEndTime;
        public List<Item> parsedRewardList;
        public bool Parse()
        {
            try
            {
                // TimeSpan.Parse takes forms such as "08:30" (8 h 30 min) or "1.02:00:00" (1 day 2
                // h) and throws on null or unreadable text, which makes Parse return false. If
                // time parses but endtime fails, parsedTime holds the new value while
                // parsedEndTime and parsedRewardList keep their old ones.
                parsedTime = TimeSpan.Parse(time);
                parsedEndTime = TimeSpan.Parse(endtime);
                parsedRewardList = RewardList.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            }
            catch (Exception ex)
            {
                Log.Error("{0}\n{1}", ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }
    }

    public class table_活动战斗
    {
        public int id;
        public int elfShow;
        public string lootPreview;
        public string loot; 
        public int formation;     
        public List<int> parsedLootPreview;
        public List<int> parsedLoot;

        public bool Parse()
        {
            try
            {
                // The preview is a flat list of ints split on itemSeparator1 alone, unlike loot,
                // which is read as items.
                parsedLootPreview = lootPreview.ToIntList(GameTables.itemSeparator1);
                var list = loot.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
                // A fresh list on each call, so parsing the same row twice does not double the
                // loot.
                parsedLoot = new List<int>();
                // Each item adds its type count times: type 5 count 3 followed by type 7 count 1
                // gives 5, 5, 5, 7, and a count of zero or less adds nothing. An exception partway
                // leaves a partial list and returns false.
                foreach (var item in list)
                {
                    for (int i = 0; i < item.count; i++)
                    {
                        parsedLoot.Add(item.type);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("{0}\n{1}", ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }
    }

    public class table_消费大血拼
    {
        public int ID;
        public string Item;
        public List<Item> parsedItem;
        public bool Parse()
        {
            parsedItem = Item.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            return true;
        }
    }

    public class table_登录有礼     
    {
        public int id;      
        public string ZHUSHI;   
        public string getItem;      
        public List<Item> parsedGetItem;
        public bool Parse()
        {
            parsedGetItem = getItem.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            return true;
        }
    }
    public class table_神兽降临
    {
        public int ID;      //固定ID
        public string Item;       //可获得道具列表
        public List<Item> parsedItem;
        
                
        public bool Parse()
        {
            try
            {
                parsedItem = Item.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            }
            catch (Exception ex)
            {
                // The log line carries the table name so a failing row can be traced to this
                // table.
                Log.Error("神兽降临表:\n{0}\n{1}", ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }
    }
    /// <summary>
    /// No Parse here; the THuoReach constructor taking this row uses Lv as its target and parses
    /// Item as the rewards.
    /// </summary>
    public class table_等级活动
    {
        public int ID;      //固定ID
        public int Lv;       //等级
        public string Item;       //可获得道具列表

    }

    public class table_等级活动2
    {
        public int ID;      //固定ID
        public int Lv;       //等级
        public string Item;       //可获得道具列表
        public List<Item> parsedItem;
        /// <summary>
        /// Returns nothing, so a failure shows only as an exception from ToItemList.
        /// </summary>
        public void Parse()
        {
            parsedItem = Item.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);            
        }
    }

    public class table_累冲精灵     //表格表头
    {
        public int ID;      //固定ID
        public int doses;
        public string preview;
        public string Item;         //可获得道具列表
        public Item parsedPreview;
        public List<Item> parsedItem;
        public bool Parse()
        {
            try
            {
                // If preview fails, the Item list is never reached and keeps its previous value;
                // the error is logged with the table name and false returned.
                parsedPreview = preview.ToItem(GameTables.itemSeparator1);
                parsedItem = Item.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            }
            catch (Exception ex)
            {
                Log.Error("累冲精灵表:\n{0}\n{1}", ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }
    }
    public class table_累计充值活动
    {
        public int id;      //档位
        public int price;       //所需价格
        public string reward;       //所得礼包
        public List<Item> parsedReward;
        public bool Parse()
        {
            try
            {
                parsedReward = reward.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            }
            catch (Exception ex)
            {
                Log.Error("{0}\n{1}", ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }
    }
    public class table_至尊首充
    {
        public int ID;      //固定ID
        public int doses;
        public string preview;
        public string Item;         //可获得道具列表
        public List<Item> parsedItem;
        public bool Parse()
        {
            // Only Item is parsed; doses and preview stay as raw columns.
            parsedItem = Item.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            return true;
        }
    }

    public class table_财神兔     //表格表头
    {
        public int ID;      //固定ID
        public int Lv;       //等级
        public int Price;       //所需价格
        /// <summary>
        /// Item is an int column here, so this row has nothing to parse.
        /// </summary>
        public int Item;

    }

    /// <summary>
    /// Has no Parse; the THuoPacks constructor copies these fields and parses RewardList.
    /// </summary>
    public class table_超值优惠礼包
    {
        public int ID;      //固定ID
        public int CostMoneyType;       //消费的钻石类型
        public int Price;       //所需消耗价格
        public int CountLimit;      //购买限制
        public string RewardList;       //可获得道具列表

    }

    public class table_超级精灵     //表格表头
    {
        public int ID;      //固定ID
        public string Item;         //可获得道具列表
        public List<Item> parsedItem;

        public bool Parse()
        {
            try
            {
                parsedItem = Item.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            }
            catch (Exception ex)
            {
                Log.Error("超级精灵表:\n{0}\n{1}", ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }
    }

    public class table_转盘活动 {
        public int id;
        public int weight;
        public string items;
        public Item parsedItems;
        public bool Parse() {
            try {
                // A null or empty items column is skipped, leaving parsedItems unset, and Parse
                // still returns true.
                if (!string.IsNullOrEmpty(items)) {
                    parsedItems = items.ToItem(GameTables.itemSeparator1);
                }
            }
            catch (Exception ex) {
                Log.Error("{0}\n{1}", ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }
    }

    public class table_金蛋送礼 {
        public int id;
        public string Preview;
        public int costItemType;
        public int costItemCount;
        /// <summary>
        /// No Parse; every column but Preview is an int, and Preview stays a raw string.
        /// </summary>
        public int loot;
    }

    /// <summary>
    /// Read through THuoReach, where Price becomes the target.
    /// </summary>
    public class table_钻石消费 {
        public int ID;      //固定ID
        public int CostMoneyType;       //货币类型
        public int Price;       //消费价格
        public string RewardList;       //可获得道具列表
    }

    /// <summary>
    /// Read through THuoReach, where Money becomes the target.
    /// </summary>
    public class table_闪光精灵 {
        public int ID;      //固定ID
        public int Money;       //消费价格
        public string RewardList;       //可获得道具列表
    }

    public class table_集字活动 {
        public int id;
        public int sort;
        public string price;
        public int countLimit;
        public string goods;
        public List<Item> costItems;
        public List<Item> reward;
        /// <summary>
        /// goods becomes the reward list and price the list of items spent, both as item lists;
        /// nothing catches a failure.
        /// </summary>
        public void Parse() {
            reward = goods.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            costItems = price.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
        }
    }

    public class table_预约礼包 {
        public int ID;
        public string itemForFree;
        public string itemForPay;
        public int itemCost;
        public Item parsedItemForFree;
        public Item parsedItemForPay;
        public bool Parse() {
            // Each column holds one item read with itemSeparator1 only; itemCost stays a plain
            // int.
            parsedItemForFree = itemForFree.ToItem(GameTables.itemSeparator1);
            parsedItemForPay = itemForPay.ToItem(GameTables.itemSeparator1);
            return true;
        }
    }

    public class table_首充团购
    {
        public int ID;      //固定ID
        public int doses;       //购买人数
        public int population;  //百分比
        public string Item;         //可获得道具列表
        public List<Item> parsedItem;

        public bool Parse()
        {
            parsedItem = Item.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
            return true;
        }
    }

    /// <summary>
    /// No Parse; Item stays the raw string.
    /// </summary>
    public class table_首充礼包
    {
        public int ID;      //固定ID
        public string Item;         //可获得道具列表
    }

    public class THuoPacks
    {
        public int id;
        public int moneyType;
        public int price;
        public int count;
        public List<Item> reward;
        /// <summary>
        /// Keeps the unparsed string next to the parsed reward list.
        /// </summary>
        public string rewardList;

        /// <summary>
        /// Copies id, money type, price and purchase limit, then parses RewardList at once; any
        /// exception from the parse escapes the constructor.
        /// </summary>
        public THuoPacks(table_超值优惠礼包 data)
        {
            id = data.ID;
            moneyType = data.CostMoneyType;
            price = data.Price;
            count = data.CountLimit;
            rewardList = data.RewardList;
            reward = rewardList.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
        }
    }

    /// <summary>
    /// Brings rows of several tables to one shape: an id, a numeric target and a reward list. The
    /// target comes from Price for 钻石消费 and 充值49元, Money for 闪光精灵, Lv for 等级活动 and draws for 十连福利.
    /// </summary>
    public class THuoReach
    {
        public int id;
        public int target;
        public List<Item> reward;

        public THuoReach(table_钻石消费 data)
        {
            id = data.ID;
            target = data.Price;
            reward = data.RewardList.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
        }

        public THuoReach(table_闪光精灵 data)
        {
            id = data.ID;
            target = data.Money;
            reward = data.RewardList.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
        }

        public THuoReach(table_等级活动 data)
        {
            id = data.ID;
            target = data.Lv;
            reward = data.Item.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
        }

        public THuoReach(table_充值49元 data)
        {
            id = data.ID;
            target = data.Price;
            reward = data.RewardList.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
        }

        /// <summary>
        /// This row names its columns id, draws and award, so those fill id, target and reward.
        /// </summary>
        public THuoReach(table_十连福利 data)
        {
            id = data.id;
            target = data.draws;
            reward = data.award.ToItemList(GameTables.itemSeparator1, GameTables.itemSeparator2);
        }
    }
}
