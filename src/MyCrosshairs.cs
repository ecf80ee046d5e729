/*
 * Keeps the saved crosshair share codes, each with a name and team, in a tab-separated UTF-8 file.
 * All() loads the file once into a static cache. Add, Remove and Clear change that cached list in
 * place and then rewrite the whole file through Save, while Reload replaces the cache from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ResSync
{
    /// <summary>
    /// My saved crosshairs: captured share codes + a user note (name / team).
    /// Stored one per line in
    /// %APPDATA%\ResSync\my_crosshairs.txt (name \t team \t code \t ticks).
    /// </summary>
    public static class MyCrosshairs
    {
        /// <summary>
        /// Show falls back to "?" for an empty Name. SavedAt stays DateTime.MinValue for lines
        /// without a usable time field.
        /// </summary>
        public sealed class Item
        {
            public string Name = "";
            public string Team = "";
            public string Code = "";
            public DateTime SavedAt = DateTime.MinValue;
            public string Show { get { return Name.Length > 0 ? Name : "?"; } }
        }

        private static List<Item> cache;

        /// <summary>
        /// Creates the folder on each read if it is missing. It returns null if building the path
        /// or creating the folder throws, which Load treats as no file and Save as a failed write.
        /// </summary>
        public static string FilePath
        {
            get
            {
                try
                {
                    string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ResSync", "my_crosshairs.txt");
                    if (!Directory.Exists(Path.GetDirectoryName(p))) Directory.CreateDirectory(Path.GetDirectoryName(p));
                    return p;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Returns the cached list itself, so callers see the later in-place changes made by Add,
        /// Remove and Clear.
        /// </summary>
        public static List<Item> All() { if (cache == null) cache = Load(); return cache; }
        public static void Reload() { cache = Load(); }

        private static List<Item> Load()
        {
            List<Item> list = new List<Item>();
            try
            {
                string p = FilePath;
                if (p == null || !File.Exists(p)) return list;
                foreach (string line in File.ReadAllLines(p, Encoding.UTF8))
                {
                    // Lines with fewer than three fields or an empty code are skipped, and fields
                    // after the fourth are ignored; "Main\tA\tXYZ" loads with SavedAt MinValue.
                    string[] f = (line ?? "").Split(new char[] { '\t' });
                    if (f.Length >= 3 && f[2].Length > 0)
                        list.Add(new Item { Name = f[0], Team = f[1], Code = f[2], SavedAt = f.Length > 3 ? ParseTime(f[3]) : DateTime.MinValue });
                }
            }
            catch { }
            return list;
        }

        private static DateTime ParseTime(string s)
        {
            // Reads back the ticks written by Save. Zero, negative or non-numeric text gives
            // MinValue, and so do ticks out of range, because the constructor's exception is
            // caught.
            try { long t; if (long.TryParse(s, out t) && t > 0) return new DateTime(t, DateTimeKind.Local); } catch { }
            return DateTime.MinValue;
        }

        public static Item Add(string name, string team, string code)
        {
            try
            {
                if (string.IsNullOrEmpty(code)) return null;
                List<Item> list = All();
                Item ex = null;
                // Codes are compared exactly. A matching entry is updated in place and keeps its
                // position, while a new one is inserted first.
                foreach (Item it in list) { if (it.Code == code) { ex = it; break; } }
                if (ex == null) { ex = new Item(); list.Insert(0, ex); }
                ex.Name = name ?? ""; ex.Team = team ?? ""; ex.Code = code; ex.SavedAt = DateTime.Now;
                // On a failed write it returns null, but the cached list keeps the change.
                return Save(list) ? ex : null;
            }
            catch { return null; }
        }

        public static void Remove(Item item)
        {
            // Removes by reference, so only an Item obtained from All() is found.
            try { if (item == null) return; List<Item> list = All(); list.Remove(item); Save(list); } catch { }
        }

        public static void Clear()
        {
            try { List<Item> list = All(); list.Clear(); Save(list); } catch { }
        }

        /// <summary>False when the file could not be written.</summary>
        private static bool Save(List<Item> list)
        {
            try
            {
                string p = FilePath; if (p == null) return false;
                StringBuilder sb = new StringBuilder();
                // Clean turns tabs and line breaks into spaces so no field can split a line or
                // shift columns. A MinValue SavedAt is written as 0 and reads back as MinValue.
                foreach (Item it in list) sb.AppendLine(Clean(it.Name) + "\t" + Clean(it.Team) + "\t" + Clean(it.Code) + "\t" + it.SavedAt.Ticks);
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(p, sb.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        private static string Clean(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim(); }
    }
}
