/*
 * Reads key=value lines from mail.cfg beside the executable into a case-insensitive dictionary and
 * answers lookups from it. Every Get calls EnsureLoaded first, so the file is read once per
 * process unless Reload clears the map and reads again. The default and integer overloads build on
 * the plain Get.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// 外置配置层：AI / 邮件 / 审计网关等参数从程序目录下的 mail.cfg（UTF-8，key=value）读取。
// 文件不存在、读取失败时 Get 返回 null，调用方回退内置默认值。
namespace ResSync
{
    public static class AppConfig
    {
        static readonly Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static bool _loaded = false;

        static void EnsureLoaded()
        {
            if (_loaded) return;
            // The flag is set before reading, so a missing or failing file is not retried on later
            // calls; only Reload tries again.
            _loaded = true;
            try
            {
                string[] files = { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mail.cfg") };
                foreach (string p in files)
                {
                    try
                    {
                        if (!File.Exists(p)) continue;
                        string[] lines = File.ReadAllLines(p, Encoding.UTF8);
                        foreach (string line in lines)
                        {
                            string t = line.Trim();
                            // Blank lines and lines starting with #, ; or // are skipped.
                            if (t.Length == 0 || t.StartsWith("#") || t.StartsWith(";") || t.StartsWith("//")) continue;
                            int eq = t.IndexOf('=');
                            // A line with no '=' or with '=' first (an empty key) is skipped. The
                            // split is at the first '=', so "a=b=c" gives key "a" and value "b=c".
                            if (eq <= 0) continue;
                            string key = t.Substring(0, eq).Trim();
                            string val = t.Substring(eq + 1).Trim();
                            // 先出现的键优先，不被后面的同名键覆盖
                            if (!_map.ContainsKey(key)) _map[key] = val;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        public static string Get(string key)
        {
            EnsureLoaded();
            string v;
            if (_map.TryGetValue(key, out v)) return v;
            return null;
        }

        public static string Get(string key, string def)
        {
            string v = Get(key);
            // An empty value counts as missing, so "key=" in the file still yields the default.
            if (!string.IsNullOrEmpty(v)) return v;
            return def;
        }

        public static int GetInt(string key, int def)
        {
            int v;
            // int.TryParse returns false for null or non-numeric text, so an absent or malformed
            // entry gives def.
            if (int.TryParse(Get(key), out v)) return v;
            return def;
        }

        public static void Reload()
        {
            // The map is cleared before reading again, so keys removed from the file disappear
            // instead of lingering.
            _map.Clear();
            _loaded = false;
            EnsureLoaded();
        }
    }
}
