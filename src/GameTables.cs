/*
 * Keeps a lookup of known item ids loaded from a CSV item table, and uses it to validate many
 * activity tables. loadItems fills a list and an id-keyed dictionary. suggest and InvalidResource
 * reload them lazily from the remembered file name when the list is still null. Each ParseX method
 * calls Parse on the rows of one table. It then either keys them by id with ToDictionary, which
 * throws on a duplicate id, or returns the list or only its first row. The matching CheckX method
 * runs every referenced item type through InvalidResource, logs the first unknown one with its row
 * id, and in most cases returns false straight away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiviRen;

namespace MiviRen {
    public static class GameTables {

        /// <summary>
        /// File name given to the last loadItems call. It is the only source the lazy reloads in
        /// suggest and InvalidResource can use, so loadItems must run once before either of them
        /// can recover from a null list.
        /// </summary>
        private static string itemsFile;
        /// <summary>
        /// Rows in the order the CSV reader returned them. suggest scans this list, so its matches
        /// come back in file order.
        /// </summary>
        private static List<ItemData> _items;
        /// <summary>
        /// Same rows keyed by their numeric id. InvalidResource answers with a single key lookup
        /// here instead of scanning the list.
        /// </summary>
        private static Dictionary<int, ItemData> _itemsDic;

        /// <summary>
        /// 加载物品表
        /// </summary>
        /// <param name="fn">物品表文件名</param>
        public static void loadItems(string fn)
        {
            // The name is stored before loading so that a later lazy reload reads the same file.
            itemsFile = fn;
            // The item table is read with the GBK text encoding and mapped onto ItemData objects.
            _items = CSVReader.LoadAsObjects<ItemData>(fn, "GBK");
            // Copies the numeric id into the string ID so suggest can match digit prefixes. For
            // example, id 1203 becomes "1203", which matches the typed prefixes "1", "12" and
            // "120".
            _items.ForEach(e => e.ID = e.id.ToString());
            // ToDictionary throws if two rows share an id. This happens after _items has already
            // been replaced.
            _itemsDic = _items.ToDictionary(e => e.id);
        }

        /// <summary>
        /// Returns up to count items for an autocomplete box. Text that parses as an integer is
        /// matched against the start of the id string. Any other non-empty text is matched anywhere
        /// inside the item name.
        /// </summary>
        public static List<ItemData> suggest(string prefixText, int count)
        {
            // Reloads from itemsFile when the item list is still null. A list that is merely empty
            // is not reloaded.
            if(_items == null) {
                loadItems(itemsFile);
            }
            int id;
            // The parsed value is thrown away; TryParse only decides which kind of match to use.
            // It accepts a leading sign or surrounding spaces, so " 12" takes this branch, yet the
            // StartsWith test then compares against the text including the space.
            if (Int32.TryParse(prefixText, out id)) {
                // The StartsWith comparison is culture-sensitive and keeps file order. With prefix
                // "12" and count 2, ids 5, 12, 120 and 1201 return 12 and 120. A zero or negative
                // count returns an empty list.
                return _items.Where(i => i.ID.StartsWith(prefixText)).Take(count).ToList();
            } else {
                // Empty text fails TryParse and lands here. It returns no suggestions rather than
                // matching every name, which Contains("") would do.
                if(prefixText.Length == 0) {
                    return new List<ItemData>();
                } else {
                    // Contains is an ordinal, case-sensitive substring test on the name.
                    return _items.Where(i => i.name.Contains(prefixText)).Take(count).ToList();
                }
            }
        }

        /// <summary>
        /// Returns true when type is not a key in the item dictionary. Every Check method relies on
        /// this, so an item table loaded with the wrong content makes all of them fail.
        /// </summary>
        public static bool InvalidResource(int type)
        {
            if (_items == null) {
                loadItems(itemsFile);
            }
            ItemData item;
            // The looked-up row is ignored; only whether the key exists matters.
            return !_itemsDic.TryGetValue(type, out item);
        }

        /// <summary>
        /// Runs Parse on every row before keying the rows by id. A duplicate id throws from
        /// ToDictionary and no dictionary is returned.
        /// </summary>
        public static Dictionary<int, table_七日登陆> ParseTHuoSevenLgTbl(List<table_七日登陆> tbl)
        {
            foreach (var e in tbl) {
                e.Parse();
            }
            var d = tbl.ToDictionary(e => e.id);
            return d;
        }

        /// <summary>
        /// Checks each row's parsedGetItem list and stops at the first unknown item type.
        /// </summary>
        public static bool CheckTHuoSevenLgTbl(List<table_七日登陆> tbl)
        {
            foreach(var e in tbl) {
                var item = e.parsedGetItem;
                for(var  i=0; i<item.Count; i++) {
                    if (InvalidResource(item[i].type)) {
                        Log.Error("七日登陆表:未知的送道具:{0},id:{1}", item[i].type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs Parse on every row and returns the original list, not a dictionary.
        /// </summary>
        public static List<table_转盘活动> ParseTHuoZhuanPanTbl(List<table_转盘活动> tbl)
        {
            foreach (var e in tbl) {
                e.Parse();
            }
            // The dictionary is built only to detect duplicate ids. If ToDictionary throws, the
            // exception is logged and the list is still returned, so a duplicate does not stop
            // loading.
            try {
                var d = tbl.ToDictionary(e => e.id);
            } catch(Exception e) {
                Log.Error("转盘活动表:\n{0}\n{1}", e.Message, e.StackTrace);
            }
            return tbl;
        }

        public static bool CheckTHuoZhuanPanTbl(List<table_转盘活动> tbl)
        {
            foreach (var e in tbl) {
                // Rows whose parsedItems is null are skipped, so only rows that have an item are
                // checked.
                if(e.parsedItems!=null && InvalidResource(e.parsedItems.type)) {
                    Log.Error("转盘活动表:未知的送道具ID:{0},id:{1}", e.parsedItems.type, e.id);
                    return false;
                }
            }
            return true;
        }

        public static Dictionary<int, table_活动战斗> ParseTHuoZhandouTbl(List<table_活动战斗> tbl)
        {
            foreach (var e in tbl) {
                e.Parse();
            }
            var d = tbl.ToDictionary(e => e.id);
            return d;
        }

        /// <summary>
        /// Checks elfShow and every parsedLootPreview entry of each row. These are plain integers
        /// looked up directly as item ids.
        /// </summary>
        public static bool CheckTHuoZhandouTbl(List<table_活动战斗> tbl)
        {
            foreach (var e in tbl) {
                if (InvalidResource(e.elfShow)) {
                    Log.Error("活动战斗表:未知的展示宝可梦:{0},id:{1}", e.elfShow, e.id);
                    return false;
                }
                for(var i=0; i<e.parsedLootPreview.Count; i++) {
                    if (InvalidResource(e.parsedLootPreview[i])) {
                        Log.Error("活动战斗表:未知的掉落预览:{0},id:{1}", e.parsedLootPreview[i], e.id);
                        return false;
                    }
                }
                var list = e.parsedLoot;
            }
            return true;
        }

        /// <summary>
        /// Parses every row in place and returns the same list without keying it.
        /// </summary>
        public static List<table_累计充值活动> ParseTHuoRechargeSumTbl(List<table_累计充值活动> tbl)
        {
            foreach (var e in tbl) {
                e.Parse();
            }
            return tbl;
        }

        /// <summary>
        /// Checks each row's parsedReward list and stops at the first unknown type.
        /// </summary>
        public static bool CheckTHuoRechargeSumTbl(List<table_累计充值活动> tbl)
        {
            foreach (var e in tbl) {
                var list = e.parsedReward;
                for (var i = 0; i < list.Count; i++) {
                    if (InvalidResource(list[i].type)) {
                        Log.Error("累计充值活动表:未知的奖励:{0},id:{1}", list[i].type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Wraps every row in a THuoReach before keying by its id. This table's rows are not parsed
        /// separately here, and ToDictionary throws on a duplicate id.
        /// </summary>
        public static Dictionary<int, THuoReach> ParseTDiamondConTbl(List<table_钻石消费> tbl)
        {
            var d = tbl.Select(e => new THuoReach(e)).ToDictionary(e=>e.id);
            return d;
        }

        /// <summary>
        /// Takes the dictionary from ParseTDiamondConTbl and checks each value's reward list.
        /// </summary>
        public static bool CheckTDiamondConTbl(Dictionary<int, THuoReach> tbl)
        {
            foreach (var e in tbl.Values) {
                var list = e.reward;
                for (var i = 0; i < list.Count; i++) {
                    if (InvalidResource(list[i].type)) {
                        Log.Error("钻石消费表:未知的奖励:{0},id:{1}", list[i].type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same THuoReach wrapping and id keying as the diamond table, here applied to table_闪光精灵
        /// rows.
        /// </summary>
        public static Dictionary<int, THuoReach> ParseTFlashElfTbl(List<table_闪光精灵> tbl)
        {
            var d = tbl.Select(e => new THuoReach(e)).ToDictionary(e => e.id);
            return d;
        }

        /// <summary>
        /// Checks the reward types of every THuoReach built by ParseTFlashElfTbl.
        /// </summary>
        public static bool CheckTFlashElfTbl(Dictionary<int, THuoReach> tbl)
        {
            foreach (var e in tbl.Values) {
                for(var i=0; i<e.reward.Count; i++) {
                    if (InvalidResource(e.reward[i].type)) {
                        Log.Error("闪光精灵表:未知奖励类型:{0},id:{1}", e.reward[i].type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Wraps every row in a THuoPacks and keys the result by id; a duplicate id throws.
        /// </summary>
        public static Dictionary<int, THuoPacks> ParseTPremiumPacksTbl(List<table_超值优惠礼包> tbl)
        {
            var d = tbl.Select(e => new THuoPacks(e)).ToDictionary(e => e.id);
            return d;
        }

        /// <summary>
        /// The currency in moneyType must exist as an item id, just like the reward types. The
        /// currency is checked first, so a pack with a bad currency is reported before its rewards.
        /// </summary>
        public static bool CheckTPremiumPacksTbl(Dictionary<int, THuoPacks> tbl)
        {
            foreach(var e in tbl.Values) {
                if (InvalidResource(e.moneyType)) {
                    Log.Error("超值优惠礼包表:未知的消耗货币类型:{0},id:{1}", e.moneyType, e.id);
                    return false;
                }
                var items = e.reward;
                for(var i=0; i<items.Count; i++) {
                    if (InvalidResource(items[i].type)) {
                        Log.Error("超值优惠礼包表:未知的奖励:{0},id:{1}", items[i].type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uses only the first row; any further rows are ignored. An empty list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static table_超级精灵 ParseTHuoSuperElfTbl(List<table_超级精灵> tbl)
        {
            tbl[0].Parse();
            return tbl[0];
        }

        /// <summary>
        /// Checks the parsedItem list of the single row returned by ParseTHuoSuperElfTbl. The log
        /// message carries no row id because there is only one row.
        /// </summary>
        public static bool CheckTHuoSuperElfTbl(table_超级精灵 tbl)
        {
            var list = tbl.parsedItem;
            for(var i=0; i<list.Count; i++) {
                if (InvalidResource(list[i].type)) {
                    Log.Error("超级精灵表:未知奖励道具:{0}", list[i].type);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Parses every row in place and returns the same list.
        /// </summary>
        public static List<table_累冲精灵> ParseTRechargeElfinTbl(List<table_累冲精灵> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            return tbl;
        }

        /// <summary>
        /// Checks parsedItem on each row and reports the row by its ID member.
        /// </summary>
        public static bool CheckTRechargeElfinTbl(List<table_累冲精灵> tbl)
        {
            foreach(var e in tbl) {
                var items = e.parsedItem;
                for(var i=0; i<items.Count; i++) {
                    if (InvalidResource(items[i].type)) {
                        Log.Error("累冲精灵表:未知的奖励道具:{0},id:{1}", items[i].type, e.ID);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uses only the first row; an empty list throws ArgumentOutOfRangeException.
        /// </summary>
        public static table_一元礼包 ParseTHuoOneRMBTbl(List<table_一元礼包> tbl)
        {
            tbl[0].Parse();
            return tbl[0];
        }

        /// <summary>
        /// Any exception while reading or checking the items is logged and turned into false. A
        /// null parsedItem, for example, fails here rather than escaping to the caller.
        /// </summary>
        public static bool CheckTHuoOneRMBTbl(table_一元礼包 tbl)
        {
            try {
                var list = tbl.parsedItem;
                for(var i=0; i<list.Count; i++) {
                    if (InvalidResource(list[i].type)) {
                        Log.Error("一元礼包表:未知的购买获得道具:{0}", list[i].type);
                        return false;
                    }
                }
            } catch (Exception e) {
                Log.Error("1元礼包:\n{0}\n{1}", e.Message, e.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Separator sets passed, in this order, to ToItemList by the first-recharge methods. The
        /// arrays are public and mutable, so changing an element changes how that text is split
        /// wherever they are used.
        /// </summary>
        public static char[] itemSeparator1 = new char[] { ';', ',' };
        public static char[] itemSeparator2 = new char[] { '|' };

        /// <summary>
        /// Parses the Item text of the first row and discards the result; the row itself is
        /// returned unchanged. A malformed Item throws here if ToItemList throws.
        /// </summary>
        public static table_首充礼包 ParseTHuoRechargeFirstTbl(List<table_首充礼包> tbl)
        {
            tbl[0].Item.ToItemList(itemSeparator1, itemSeparator2);
            return tbl[0];
        }

        public static bool CheckTHuoRechargeFirstTbl(table_首充礼包 tbl)
        {
            try {
                // Parses the Item text again with the same separators. The list built in
                // ParseTHuoRechargeFirstTbl is not kept anywhere.
                var list = tbl.Item.ToItemList(itemSeparator1, itemSeparator2);
                for(var i=0; i<list.Count; i++) {
                    if (InvalidResource(list[i].type)) {
                        Log.Error("首充礼包表:未知的奖励道具:{0}", list[i].type);
                        return false;
                    }
                }
            } catch(Exception e) {
                Log.Error("首充礼包表:\n{0}\n{1}", e.Message, e.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses every row, then keys the rows by id; a duplicate id throws from ToDictionary.
        /// </summary>
        public static Dictionary<int, table_VIP每日礼包> ParseTHuoVipfuliTbl(List<table_VIP每日礼包> tbl)
        {
            foreach (var e in tbl) {
                e.Parse();
            }
            var d = tbl.ToDictionary(e => e.id);
            return d;
        }

        /// <summary>
        /// Takes the row list rather than the dictionary and checks parsedRewardList on each row.
        /// </summary>
        public static bool CheckTHuoVipfuliTbl(List<table_VIP每日礼包> tbl)
        {
            foreach(var e in tbl) {
                var list = e.parsedRewardList;
                for(var i=0; i<list.Count; i++) {
                    if (InvalidResource(list[i].type)) {
                        Log.Error("VIP每日礼包表:未知的奖励:{0},id:{1}", list[i].type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses every row and keys the rows by id.
        /// </summary>
        public static Dictionary<int, table_成长计划> ParseTHuoChengZhangTbl(List<table_成长计划> tbl)
        {
            foreach (var e in tbl) {
                e.Parse();
            }
            var d = tbl.ToDictionary(e => e.id);
            return d;
        }

        /// <summary>
        /// Each row carries a single item, so one lookup per row is enough.
        /// </summary>
        public static bool CheckTHuoChengZhangTbl(List<table_成长计划> tbl)
        {
            foreach(var e in tbl) {
                if (InvalidResource(e.item.type)) {
                    Log.Error("成长计划表:未知的奖励:{0},id:{1}", e.item.type, e.id);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Uses only the first row; an empty list throws ArgumentOutOfRangeException.
        /// </summary>
        public static table_神兽降临 ParseTHuoRedElfTbl(List<table_神兽降临> tbl)
        {
            tbl[0].Parse();
            return tbl[0];
        }

        public static bool CheckTHuoRedElfTbl(table_神兽降临 tbl)
        {
            var list = tbl.parsedItem;
            for(var i=0; i<list.Count; i++) {
                if (InvalidResource(list[i].type)) {
                    Log.Error("神兽降临表:未知的奖励道具:{0}", list[i].type);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Keys by the ID member rather than id, and ID must be an int to fit the dictionary type.
        /// </summary>
        public static Dictionary<int, table_每日消费> ParseTDailyConTbl(List<table_每日消费> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            var d = tbl.ToDictionary(e => e.ID);
            return d;
        }

        /// <summary>
        /// Walks parsedRewardList on each row and reports the row by ID.
        /// </summary>
        public static bool CheckTDailyConTbl(List<table_每日消费> tbl)
        {
            foreach(var e in tbl) {
                for(var i=0; i<e.parsedRewardList.Count; i++) {
                    if (InvalidResource(e.parsedRewardList[i].type)) {
                        Log.Error("每日消费表:未知的奖励物品:{0},id:{1}", e.parsedRewardList[i].type, e.ID);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses every row and keys the rows by ID; a duplicate ID throws.
        /// </summary>
        public static Dictionary<int, table_每日充值> ParseTDailyRechargeTbl(List<table_每日充值> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            var d = tbl.ToDictionary(e => e.ID);
            return d;
        }

        public static bool CheckTDailyRechargeTbl(List<table_每日充值> tbl)
        {
            foreach(var e in tbl) {
                for(var i=0; i<e.parsedRewardList.Count; i++) {
                    if (InvalidResource(e.parsedRewardList[i].type)) {
                        Log.Error("每日充值表:未知的奖励物品:{0},id:{1}", e.parsedRewardList[i].type, e.ID);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Wraps every row in a THuoReach and keys the result by its id.
        /// </summary>
        public static Dictionary<int, THuoReach> ParseTLvActivityTbl(List<table_等级活动> tbl)
        {
            var d = tbl.Select(e => new THuoReach(e)).ToDictionary(e => e.id);
            return d;
        }

        /// <summary>
        /// Logs every unknown reward type it finds instead of stopping at the first one.
        /// </summary>
        public static bool CheckTLvActivityTbl(Dictionary<int, THuoReach> tbl)
        {
            foreach(var e in tbl.Values) {
                foreach(var item in e.reward) {
                    if (InvalidResource(item.type)) {
                        Log.Error("未知的等级活动奖励物品类型:{0},id:{1}", item.type, e.id);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Wraps every row in a THuoReach and keys the result by id; a duplicate id throws.
        /// </summary>
        public static Dictionary<int, THuoReach> ParseTRecharge49Tbl(List<table_充值49元> tbl)
        {
            var d = tbl.Select(e => new THuoReach(e)).ToDictionary(e => e.id);
            return d;
        }

        public static bool CheckTRecharge49Tbl(Dictionary<int, THuoReach> tbl)
        {
            foreach(var e in tbl.Values) {
                foreach(var item in e.reward) {
                    if (InvalidResource(item.type)) {
                        Log.Error("未知的充值49元礼包奖励物品类型:{0},id:{1}", item.type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Keys the rows by ID without calling Parse on them.
        /// </summary>
        public static Dictionary<int, table_财神兔> ParseTMammonRabbitTbl(List<table_财神兔> tbl)
        {
            var d = tbl.ToDictionary(e => e.ID);
            return d;
        }

        public static bool CheckTMammonRabbitTbl()
        {
            return true;
        }

        /// <summary>
        /// Parses every row in place and returns the same list.
        /// </summary>
        public static List<table_集字活动> ParseTHuoCollentTbl(List<table_集字活动> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            return tbl;
        }

        /// <summary>
        /// Checks the items spent on each exchange (costItems) before the rewards it gives, so a
        /// bad cost is reported first.
        /// </summary>
        public static bool CheckTHuoCollentTbl(List<table_集字活动> tbl)
        {
            foreach(var e in tbl) {
                for(var i=0; i<e.costItems.Count; i++) {
                    if (InvalidResource(e.costItems[i].type)) {
                        Log.Error("集字活动表:未知的兑换所需道具:{0},id:{1}", e.costItems[i].type, e.id);
                        return false;
                    }
                }
                for(var i=0; i<e.reward.Count; i++) {
                    if (InvalidResource(e.reward[i].type)) {
                        Log.Error("集字活动表:未知的奖励道具:{0},id:{1}", e.reward[i].type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Wraps every row in a THuoReach and keys the result by id.
        /// </summary>
        public static Dictionary<int, THuoReach> ParseTDecenniumTbl(List<table_十连福利> tbl)
        {
            var d = tbl.Select(e => new THuoReach(e)).ToDictionary(e => e.id);
            return d;
        }

        public static bool CheckTDecenniumTbl(Dictionary<int, THuoReach> tbl)
        {
            foreach(var e in tbl.Values) {
                foreach(var item in e.reward) {
                    if (InvalidResource(item.type)) {
                        Log.Error("未知的十连福利礼包奖励物品类型:{0},id:{1}", item.type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses every row in place and returns the same list.
        /// </summary>
        public static List<table_登录有礼> ParseTHuoPolitTbl(List<table_登录有礼> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            return tbl;
        }

        public static bool CheckTHuoPolitTbl(List<table_登录有礼> tbl)
        {
            foreach(var e in tbl) {
                var list = e.parsedGetItem;
                for (var i = 0; i < list.Count; i++) {
                    if (InvalidResource(list[i].type)) {
                        Log.Error("登录有礼表:未知的送道具:{0},id:{1}", list[i].type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        public static bool ParseTGoldenEggsTbl()
        {
            return true;
        }

        public static bool CheckTGoldenEggsTbl()
        {
            return true;
        }

        public static bool ParseTDaysDiamondTbl()
        {
            return true;
        }
        public static bool CheckTDaysDiamondTbl()
        {
            return true;
        }

        /// <summary>
        /// Parses every row in place and returns the same list.
        /// </summary>
        public static List<table_首充团购> ParseTFirstGrouponTbl(List<table_首充团购> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            return tbl;
        }

        /// <summary>
        /// Checks parsedItem on each row and reports the row by ID.
        /// </summary>
        public static bool CheckTFirstGrouponTbl(List<table_首充团购> tbl)
        {
            foreach(var e in tbl) {
                var list = e.parsedItem;
                for(var i=0; i<list.Count; i++) {
                    if (InvalidResource(list[i].type)) {
                        Log.Error("首充团购表:未知的道具:{0},id:{1}", list[i].type, e.ID);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses every row in place and returns the same list.
        /// </summary>
        public static List<table_开服竞赛> ParseTOpenCompetitionTbl(List<table_开服竞赛> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            return tbl;
        }

        /// <summary>
        /// Checks the reward list of each row.
        /// </summary>
        public static bool CheckTOpenCompetitionTbl(List<table_开服竞赛> tbl)
        {
            foreach(var e in tbl) {
                var list = e.reward;
                for(var i=0; i<list.Count; i++) {
                    if (InvalidResource(list[i].type)) {
                        Log.Error("开服竞赛表:未知的奖励:{0},id:{1}", list[i].type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses every row in place and returns the same list.
        /// </summary>
        public static List<table_中秋集字> ParseTHappyMidAutumnTbl(List<table_中秋集字> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            return tbl;
        }

        /// <summary>
        /// Checks costItems and then reward on each row, stopping at the first unknown type.
        /// </summary>
        public static bool CheckTHappyMidAutumnTbl(List<table_中秋集字> tbl)
        {
            foreach (var e in tbl) {
                for (var i = 0; i < e.costItems.Count; i++) {
                    if (InvalidResource(e.costItems[i].type)) {
                        Log.Error("集字活动表:未知的兑换所需道具:{0},id:{1}", e.costItems[i].type, e.id);
                        return false;
                    }
                }
                for (var i = 0; i < e.reward.Count; i++) {
                    if (InvalidResource(e.reward[i].type)) {
                        Log.Error("集字活动表:未知的奖励道具:{0},id:{1}", e.reward[i].type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses every row in place and returns the same list.
        /// </summary>
        public static List<table_月饼活动> ParseTMoonCakeTbl(List<table_月饼活动> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            return tbl;
        }

        public static bool CheckTMoonCakeTbl(List<table_月饼活动> tbl)
        {
            foreach(var e in tbl) {
                var list = e.parsedItem;
                for(var i=0; i<list.Count; i++) {
                    if (InvalidResource(list[i].type)) {
                        Log.Error("月饼活动表:未知的奖励:{0},id:{1}", list[i].type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses every row and keys the rows by id.
        /// </summary>
        public static Dictionary<int, table_圆圆月饼> ParseTYuanyuanTbl(List<table_圆圆月饼> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            var d = tbl.ToDictionary(e => e.id);
            return d;
        }

        /// <summary>
        /// itemId and rankReward are read from the first row only, while award is checked on every
        /// row. An empty list throws ArgumentOutOfRangeException.
        /// </summary>
        public static bool CheckTYuanyuanTbl(List<table_圆圆月饼> tbl)
        {
            if (InvalidResource(tbl[0].itemId)) {
                Log.Error("圆圆月饼表:未知的消耗道具:{0}", tbl[0].itemId);
                return false;
            }
            // rankReward is a list of item lists, so both levels are walked. For example, two
            // groups holding 3 and 2 items mean 5 lookups, and the first unknown type ends the
            // check.
            var rankReward = tbl[0].rankReward;
            for(var i=0; i<rankReward.Count; i++) {
                var list = rankReward[i];
                for(var j=0; j<list.Count; j++) {
                    if (InvalidResource(list[j].type)) {
                        Log.Error("圆圆月饼表:未知的排行榜奖励:{0}", list[j].type);
                        return false;
                    }
                }
            }
            for(var i=0; i<tbl.Count; i++) {
                // Rows with a null or empty award string are skipped, so parsedAward is only read
                // where there is award text.
                if (!string.IsNullOrEmpty(tbl[i].award)) {
                    var list = tbl[i].parsedAward;
                    for(var j=0; j<list.Count; j++) {
                        if (InvalidResource(list[j].type)) {
                            Log.Error("圆圆月饼表:未知的奖励:{0},id:{1}", list[j].type, tbl[i].id);
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses every row in place and returns the same list.
        /// </summary>
        public static List<table_消费大血拼> ParseTHuoConsumptionTbl(List<table_消费大血拼> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            return tbl;
        }

        public static bool CheckTHuoConsumptionTbl(List<table_消费大血拼> tbl)
        {
            foreach(var e in tbl) {
                for (var i = 0; i < e.parsedItem.Count; i++) {
                    if (InvalidResource(e.parsedItem[i].type)) {
                        Log.Error("消费大血拼表:未知的奖励道具:{0},id:{1}", e.parsedItem[i].type, e.ID);
                        return false;
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Parses every row by index and returns the same list.
        /// </summary>
        public static List<table_至尊首充> ParseTPrimeRechargeTbl(List<table_至尊首充> tbl)
        {
            for(var i=0; i<tbl.Count; i++) {
                tbl[i].Parse();
            }
            return tbl;
        }

        /// <summary>
        /// Checks parsedItem on each row and reports the row by ID.
        /// </summary>
        public static bool CheckTPrimeRechargeTbl(List<table_至尊首充> tbl)
        {
            for(var i=0; i<tbl.Count; i++) {
                var list = tbl[i].parsedItem;
                for(var j=0; j<list.Count; j++) {
                    if (InvalidResource(list[j].type)) {
                        Log.Error("至尊首充表:未知的奖励道具:{0},id:{1}", list[j].type, tbl[i].ID);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses every row and keys the rows by id; a duplicate id throws.
        /// </summary>
        public static Dictionary<int, table_天天充值> ParseTEverydayRechargeTbl(List<table_天天充值> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            var d = tbl.ToDictionary(e => e.id);
            return d;
        }

        public static bool CheckTEverydayRechargeTbl(List<table_天天充值> tbl)
        {
            foreach(var e in tbl) {
                for (var i = 0; i < e.parsedItem.Count; i++) {
                    var item = e.parsedItem[i];
                    if (InvalidResource(item.type)) {
                        Log.Error("天天充值表:未知的道具:{0},id:{1}", item.type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses every row and keys the rows by ID; a duplicate ID throws.
        /// </summary>
        public static Dictionary<int, table_每日送礼> ParseTDailyGiftsTbl(List<table_每日送礼> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            var d = tbl.ToDictionary(e => e.ID);
            return d;
        }

        public static bool CheckTDailyGiftsTbl(List<table_每日送礼> tbl)
        {
            foreach(var e in tbl) {
                for (var i = 0; i < e.parsedRewardList.Count; i++) {
                    var item = e.parsedRewardList[i];
                    if (InvalidResource(item.type)) {
                        Log.Error("每日送礼表:未知的奖励:{0},id:{1}", item.type, e.ID);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses every row in place and returns the same list.
        /// </summary>
        public static List<table_开服大比拼> ParseTBigCompeteTbl(List<table_开服大比拼> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            return tbl;
        }

        /// <summary>
        /// Checks three lists per row in a fixed order: parsedLv, then parsedGenius, then
        /// parsedFighting. Each has its own error message so the log names which list held the
        /// unknown type.
        /// </summary>
        public static bool CheckTBigCompeteTbl(List<table_开服大比拼> tbl)
        {
            foreach(var e in tbl) {
                var list = e.parsedLv;
                for(var i=0; i<list.Count; i++) {
                    if (InvalidResource(list[i].type)) {
                        Log.Error("开服大比拼表:未知的等级比拼奖励:{0},id:{1}", list[i].type, e.id);
                        return false;
                    }
                }
                list = e.parsedGenius;
                for(var i=0; i<list.Count; i++) {
                    if (InvalidResource(list[i].type)) {
                        Log.Error("开服大比拼表:未知的精灵比拼奖励:{0},id:{1}", list[i].type, e.id);
                        return false;
                    }
                }
                list = e.parsedFighting;
                for(var i=0; i<list.Count; i++) {
                    if (InvalidResource(list[i].type)) {
                        Log.Error("开服大比拼表:未知的战力比拼奖励:{0},id:{1}", list[i].type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uses only the first row; an empty list throws ArgumentOutOfRangeException.
        /// </summary>
        public static table_元旦精灵 ParseTChristmasEveTbl(List<table_元旦精灵> tbl)
        {
            tbl[0].Parse();
            return tbl[0];
        }

        public static bool CheckTChristmasEveTbl(table_元旦精灵 tbl)
        {
            // parsedItemBuy holds plain integers, and each is looked up directly as an item id.
            var list = tbl.parsedItemBuy;
            for(var i=0; i<list.Count; i++) {
                if (InvalidResource(list[i])) {
                    Log.Error("元旦精灵表:未知的可选宝可梦:{0}", list[i]);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Uses only the first row; an empty list throws ArgumentOutOfRangeException.
        /// </summary>
        public static table_预约礼包 ParseTAppointmentGiftTbl(List<table_预约礼包> tbl)
        {
            tbl[0].Parse();
            return tbl[0];
        }

        /// <summary>
        /// Checks the two single items, parsedItemForFree and then parsedItemForPay. Neither is
        /// tested for null before use.
        /// </summary>
        public static bool CheckTAppointmentGiftTbl(table_预约礼包 tbl)
        {
            Item item = tbl.parsedItemForFree;
            if (InvalidResource(item.type)) {
                Log.Error("预约礼包表:未知的免费礼包:{0}", item.type);
                return false;
            }
            item = tbl.parsedItemForPay;
            if (InvalidResource(item.type)) {
                Log.Error("预约礼包表:未知的付费礼包:{0}", item.type);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses every row by index and returns the same list.
        /// </summary>
        public static List<table_幸运转盘> ParseTLuckZhuanPanTbl(List<table_幸运转盘> tbl)
        {
            for(var i=0; i<tbl.Count; i++) {
                tbl[i].Parse();
            }
            return tbl;
        }

        public static bool CheckTLuckZhuanPanTbl(List<table_幸运转盘> tbl)
        {
            for (var i = 0; i < tbl.Count; i++) {
                var e = tbl[i];
                // parsedItems is read without a null test, so every row needs it. Price, award and
                // commodity below are optional and skipped when null.
                if (InvalidResource(e.parsedItems.type)) {
                    Log.Error("幸运转盘表:未知的送道具ID:{0},id:{1}", e.parsedItems.type, e.id);
                    return false;
                }
                if(e.parsedPrice!=null && InvalidResource(e.parsedPrice.type)) {
                    Log.Error("幸运转盘表:未知的使用价格:{0},id:{1}", e.parsedPrice.type, e.id);
                    return false;
                }
                if(e.parsedAward != null) {
                    var list = e.parsedAward;
                    for (var j = 0; j < list.Count; j++) {
                        if (InvalidResource(list[j].type)) {
                            Log.Error("幸运转盘表:未知的奖励:{0},id:{1}", list[j].type, e.id);
                            return false;
                        }
                    }
                }
                if (e.parsedCommodity != null) {
                    if (InvalidResource(e.parsedCommodity.type)) {
                        Log.Error("幸运转盘表:未知的商品:{0},id:{1}", e.parsedCommodity.type, e.id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses every row and keys the rows by ID; a duplicate ID throws.
        /// </summary>
        public static Dictionary<int, table_等级活动2> ParseTLvActivity2Tbl(List<table_等级活动2> tbl)
        {
            foreach(var e in tbl) {
                e.Parse();
            }
            var d = tbl.ToDictionary(e => e.ID);
            return d;
        }

        /// <summary>
        /// Checks parsedItem on each row and reports the row by ID.
        /// </summary>
        public static bool CheckTLvActivity2Tbl(List<table_等级活动2> tbl)
        {
            foreach(var e in tbl) {
                var list = e.parsedItem;
                for(var i=0; i<list.Count; i++) {
                    if (InvalidResource(list[i].type)) {
                        Log.Error("等级活动2:未知的送道具:{0},id:{1}", list[i].type, e.ID);
                        return false;
                    }
                }
            }
            return true;
        }

    }
}
