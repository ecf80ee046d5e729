/*
 * Remembers up to five recently used feedback email addresses, newest first, in a UTF-8 file next
 * to the executable, one address per line. The file is read lazily on first use, and every
 * Remember rewrites it from the in-memory list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ResSync {
    public static class ContactBook {
        const int MAX = 5; // 最近的邮箱数
        static readonly List<string> _list = new List<string>();
        static bool _loaded;

        static string FilePath {
            get {
                try { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "feedback_contact.txt"); }
                catch { return null; }
            }
        }

        public static string[] Items { get { EnsureLoaded(); return _list.ToArray(); } }
        /// <summary>
        /// Returns an empty string, not null, when nothing is stored.
        /// </summary>
        public static string Last { get { EnsureLoaded(); return _list.Count > 0 ? _list[0] : ""; } }

        static void EnsureLoaded() {
            if (_loaded) return;
            // Set before reading, so a missing or unreadable file leaves the list empty and is not
            // retried.
            _loaded = true;
            try {
                string p = FilePath;
                if (string.IsNullOrEmpty(p) || !File.Exists(p)) return;
                string[] lines = File.ReadAllLines(p, Encoding.UTF8);
                foreach (string l in lines) {
                    string t = l.Trim();
                    // Trims each line and drops blank lines and exact duplicates, keeping the
                    // first occurrence.
                    if (t.Length > 0 && !_list.Contains(t)) _list.Add(t);
                }
            } catch { }
        }

        public static void Remember(string email) {
            try {
                EnsureLoaded();
                if (string.IsNullOrEmpty(email)) return;
                string e = email.Trim();
                if (e.Length == 0) return;
                // Moves an existing address to the front instead of duplicating it. Example:
                // remembering c with [a, b, c, d, e] gives [c, a, b, d, e]; then f gives [f, c, a,
                // b, d], dropping e.
                _list.Remove(e);
                _list.Insert(0, e);
                while (_list.Count > MAX) _list.RemoveAt(_list.Count - 1);
                string p = FilePath;
                if (string.IsNullOrEmpty(p)) return;
                File.WriteAllLines(p, _list.ToArray(), Encoding.UTF8);
            } catch { }
        }
    }
}
