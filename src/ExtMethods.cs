using System;
using System.Collections.Generic;
using MiviRen;

namespace MiviRen
{
   public static class ExtMethods
   {
      /// <summary>
      /// Returns 0 for null, empty or unparsable input, so a result of 0 cannot tell a real "0"
      /// apart from bad text.
      /// </summary>
      public static int ToInt(this string str)
      {
         if (string.IsNullOrEmpty(str))
         {
            Log.Warning("ToInt:null or empty str");
            return 0;
         }
         int i;
         if(!int.TryParse(str, out i))
         {
            Log.Warning("ToInt:invalid str:{0}", str);
            return 0;
         }
         return i;
      }

      public static List<int> ToIntList (this string str, params char[] separator)
      {
         List<int> list = new List<int>();
         // Null is treated as an empty string, so it yields an empty list with a warning instead
         // of an exception.
         string[] arr = (str ?? "").Split(separator, StringSplitOptions.RemoveEmptyEntries);
         int n = arr.Length;
         if (n == 0)
         {
            Log.Warning("ToIntList:invalid str:{0}",str);
            return list;
         }
         // Example: "3,,x,5" split on ',' gives "3", "x" and "5", because the empty entry is
         // dropped; "x" is logged and skipped, giving [3, 5].
         for (int i = 0; i < n; ++i)
         {
            int val;
            if(!int.TryParse(arr[i],out val))
            {
               Log.Warning("ToIntList:bad str:{0}", str);
               continue;
            }
            list.Add(val);
         }
         return list;
      }

      public static List<double> ToDoubleList (this string str, params char[] separator)
      {
         List<double> list = new List<double>();
         if (string.IsNullOrEmpty(str))
         {
            Log.Warning("ToDoubleList:null or empty str");
            return list;
         }
         string[] arr = str.Split(separator, StringSplitOptions.RemoveEmptyEntries);
         int n = arr.Length;
         if (n == 0)
         {
            Log.Warning("ToDoubleList:invalid str:{0}", str);
            return list;
         }
         for (int i = 0; i < n; ++i)
         {
            double val;
            // This overload of double.TryParse follows the current culture's number format, so the
            // accepted decimal separator depends on the machine's settings.
            if (!double.TryParse(arr[i], out val))
            {
               Log.Warning("ToDoubleList:bad str:{0}", str);
               continue;
            }
            list.Add(val);
         }
         return list;
      }

      public static Item ToItem(this string str, params char[] separator)
      {
         if (string.IsNullOrEmpty(str))
         {
            Log.Warning("ToItem:null or empty str");
            return new Item();
         }

         // Expects "type<sep>count" and ignores any later tokens; for example, "3:10" split on ':'
         // gives type 3 and count 10.
         string[] arr = str.Split(separator, StringSplitOptions.RemoveEmptyEntries);
         int type = int.Parse(arr[0]);
         int count = int.Parse(arr[1]);
         Item item = new Item() { type = type, count = count };
         return item;
      }

      public static List<Item> ToItemList (this string str, char[] separator1, char[] separator2)
      {
         List<Item> list = new List<Item>();
         // Example: "1:5;2:3" with separator1 ':' and separator2 ';' gives two items, (1,5) and
         // (2,3).
         string[] arr = str.Split(separator2, StringSplitOptions.RemoveEmptyEntries);
         for (int i = 0, n = arr.Length; i < n; ++i)
         {
            Item item = ToItem(arr[i], separator1);
            list.Add(item);
         }
         return list;
      }

      public static ProbReward ToProbReward(this string str, params char[] separator)
      {
         ProbReward probReward = new ProbReward();
         if (string.IsNullOrEmpty(str))
         {
            Log.Error("ProbReward::Parse:null or empty str");
         }
         else
         {
            // Token order is prob, type, count, so "50,2,1" gives prob 50, type 2 and count 1.
            string[] arr = str.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            probReward.prob = Int32.Parse(arr[0]);
            probReward.type = Int32.Parse(arr[1]);
            probReward.count = Int32.Parse(arr[2]);
         }
         return probReward;
      }

      public static List<ProbReward> ToProbRewardList (this string str, char[] separator1, char[] separator2)
      {
         List<ProbReward> list = new List<ProbReward>();
         if (string.IsNullOrEmpty(str))
         {
            Log.Error("ToProbRewardList:null or empty str");
         }
         else
         {
            string[] arr = str.Split(separator2, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0, n = arr.Length; i < n; ++i)
            {
               ProbReward probReward = ToProbReward(arr[i], separator1);
               // Only rewards whose type is above zero are kept.
               if(probReward != null && probReward.type > 0)
               {
                  list.Add(probReward);
               }
            }
         }
         return list;
      }

      /// <summary>
      /// Fewer than two elements are left as they are. A Random built with a fixed seed repeats the
      /// same order.
      /// </summary>
      public static void Shuffle<T> (this IList<T> arr, Random r)
      {
         int n = arr.Count;
         for (int i = 0; i < n; ++i)
         {
            // Each position swaps with an index drawn from itself to the end (Fisher-Yates), and
            // the list is changed in place.
            var j = r.Next(i, n);
            T elem = arr[j];
            arr[j] = arr[i];
            arr[i] = elem;
         }
      }
   }
}
