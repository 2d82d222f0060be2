/*
 * Keeps a plain-text list of cloud upload links, newest first, in Paths.HistoryFile. Load parses
 * each tab-separated line into a time, link and name. Add reloads the list, puts the new entry in
 * front, trims it to 30 and rewrites the whole file. Both methods log exceptions and swallow them,
 * so Load can return an empty or partial list instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SolleTor
{
    /// <summary>
    /// История загрузок в облако.
    /// Формат: время<TAB>ссылка<TAB>имя файла. В списке последние 30.
    /// </summary>
    internal static class History
    {
        public static List<(DateTime time, string link, string name)> Load()
        {
            List<(DateTime, string, string)> list = new List<(DateTime, string, string)>();
            try
            {
                if (!File.Exists(Paths.HistoryFile)) return list;
                foreach (string line in File.ReadAllLines(Paths.HistoryFile, Encoding.UTF8))
                {
                    string[] p = line.Split('\t');
                    // Lines with fewer than two fields are skipped. When the third field is
                    // absent, the name becomes an empty string.
                    if (p.Length >= 2)
                    {
                        // Add writes times in round-trip "o" format. If parsing fails, t stays
                        // DateTime.MinValue and the entry is still kept.
                        DateTime t; DateTime.TryParse(p[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t);
                        list.Add((t, p[1], p.Length > 2 ? p[2] : ""));
                    }
                }
            }
            catch (Exception e) { Log.Error("история", e); }
            return list;
        }

        public static void Add(string link, string name)
        {
            try
            {
                List<(DateTime time, string link, string name)> all = Load();
                all.Insert(0, (DateTime.Now, link, name));
                // Because the new entry is inserted first, the oldest entries are the ones cut.
                // After each Add the file holds at most 30 lines.
                if (all.Count > 30) all = all.Take(30).ToList();
                // The file is written as UTF-8 without a byte order mark, and Load reads it back
                // as UTF-8.
                File.WriteAllLines(Paths.HistoryFile,
                    all.Select(x => x.time.ToString("o", CultureInfo.InvariantCulture) + "\t" + x.link + "\t" + x.name),
                    new UTF8Encoding(false));
            }
            catch (Exception e) { Log.Error("история", e); }
        }
    }
}
