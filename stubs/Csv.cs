// Stand-in for the utility part of the framework that the GM service was written against: CSV
// parsing, table files loaded as objects, hashing and timing. Written small from its callers in
// src/.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MiviRen
{
    public static class Util
    {
        /// <summary>
        /// Rows of comma-separated cells; a double-quoted cell may hold commas, line breaks and
        /// doubled quotes. With skipEmptyLines, lines without any text are left out.
        /// </summary>
        public static List<string[]> ParseCSV(string content, bool skipEmptyLines)
        {
            var rows = new List<string[]>();
            var row = new List<string>();
            var cell = new StringBuilder();
            var quoted = false;
            for (var i = 0; i <= content.Length; i++)
            {
                var c = i < content.Length ? content[i] : '\n';
                if (quoted)
                {
                    if (c != '"') cell.Append(c);
                    else if (i + 1 < content.Length && content[i + 1] == '"') cell.Append(content[++i]);
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == ',')
                {
                    row.Add(cell.ToString());
                    cell.Clear();
                }
                else if (c == '\n')
                {
                    row.Add(cell.ToString().TrimEnd('\r'));
                    cell.Clear();
                    if (!skipEmptyLines || row.Count > 1 || row[0].Length > 0) rows.Add(row.ToArray());
                    row.Clear();
                }
                else cell.Append(c);
            }
            return rows;
        }

        public static byte[] MD5Hash(byte[] data)
        {
            return MD5.HashData(data);
        }

        public static string HexString(byte[] data)
        {
            return Convert.ToHexString(data).ToLowerInvariant();
        }
    }

    public static class Utils
    {
        /// <summary>
        /// Splits on separator outside double quotes; the quotes themselves are dropped.
        /// </summary>
        public static List<string> SplitKeepQuoted(string text, char separator)
        {
            var parts = new List<string>();
            var part = new StringBuilder();
            var quoted = false;
            foreach (var c in text)
            {
                if (c == '"') quoted = !quoted;
                else if (c == separator && !quoted)
                {
                    parts.Add(part.ToString());
                    part.Clear();
                }
                else part.Append(c);
            }
            parts.Add(part.ToString());
            return parts;
        }
    }

    /// <summary>
    /// Table files: line 1 holds the column names, lines 2 and 3 are header lines (type,
    /// description) that are skipped, data starts at line 4.
    /// </summary>
    public static class CSVReader
    {
        public static List<string[]> ParseContent(string content)
        {
            return Util.ParseCSV(content, true);
        }

        /// <summary>
        /// One object a data row, public fields filled by column name and converted to their type;
        /// an empty cell leaves its field at the default.
        /// </summary>
        public static List<T> LoadAsObjects<T>(List<string[]> rows) where T : new()
        {
            var fields = rows[0].Select(name => typeof(T).GetField(name.Trim())).ToArray();
            var list = new List<T>();
            foreach (var row in rows.Skip(3))
            {
                var item = new T();
                for (var i = 0; i < row.Length && i < fields.Length; i++)
                {
                    if (fields[i] == null || row[i].Length == 0) continue;
                    fields[i].SetValue(item, Convert.ChangeType(row[i], fields[i].FieldType, CultureInfo.InvariantCulture));
                }
                list.Add(item);
            }
            return list;
        }

        public static List<T> LoadAsObjects<T>(string file, string encodingName) where T : new()
        {
            return LoadAsObjects<T>(ParseContent(File.ReadAllText(file, Encoding.GetEncoding(encodingName))));
        }
    }

    public class TimeCounter
    {
        readonly Stopwatch _watch = Stopwatch.StartNew();

        public static TimeCounter BeginNew()
        {
            return new TimeCounter();
        }

        /// <summary>
        /// Microseconds since BeginNew.
        /// </summary>
        public long End()
        {
            return _watch.ElapsedTicks * 1000000 / Stopwatch.Frequency;
        }
    }

    /// <summary>
    /// Count and total time of each named operation.
    /// </summary>
    public static class PerfStatistic
    {
        static readonly ConcurrentDictionary<string, long[]> _items = new ConcurrentDictionary<string, long[]>();

        public static void AddItem(string name, int time)
        {
            var item = _items.GetOrAdd(name, _ => new long[2]);
            lock (item)
            {
                item[0]++;
                item[1] += time;
            }
        }
    }
}
