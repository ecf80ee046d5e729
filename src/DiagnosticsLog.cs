/*
 * Keeps an in-memory, thread-safe log of the most recent 200 timestamped lines for diagnostics
 * display. Add formats each line and appends it under _lock, dropping the oldest entry once the
 * cap is passed. Info, Warn, Error and Exception only choose a fixed category label and build the
 * message. Dump returns the newest lines as one string.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ResSync
{
    internal static class DiagnosticsLog
    {
        private static readonly List<string> _entries = new List<string>();
        private static readonly object _lock = new object();
        private static readonly DateTime _start = DateTime.Now;
        private const int MaxEntries = 200;

        public static DateTime StartTime { get { return _start; } }
        public static int Count { get { lock (_lock) return _entries.Count; } }

        public static void Add(string category, string message)
        {
            // Failures are swallowed so logging never throws into the caller.
            try
            {
                // Uses local time of day only, e.g. "14:03:07 [category] text"; a null message
                // becomes empty.
                string line = DateTime.Now.ToString("HH:mm:ss") + " [" + category + "] " + (message ?? "");
                lock (_lock)
                {
                    _entries.Add(line);
                    if (_entries.Count > MaxEntries)
                        _entries.RemoveAt(0);
                }
            }
            catch { }
        }

        public static void Info(string message) { Add("信息", message); }
        public static void Warn(string message) { Add("警告", message); }
        public static void Error(string message) { Add("错误", message); }

        public static void Exception(string where, Exception ex)
        {
            if (ex == null) return;
            string detail = ex.GetType().Name + ": " + ex.Message;
            try
            {
                // Keeps the first three stack-trace lines, trimmed; blank lines still count toward
                // the three but are not appended.
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    string[] frames = ex.StackTrace.Split(new char[] { '\n' });
                    for (int i = 0; i < frames.Length && i < 3; i++)
                    {
                        string f = frames[i].Trim();
                        if (f.Length > 0) detail += "\n           " + f;
                    }
                }
            }
            catch { }
            Add("异常", where + " → " + detail);
        }

        public static string Dump(int maxLines)
        {
            lock (_lock)
            {
                if (_entries.Count == 0) return "（暂无记录）";
                // Takes the newest maxLines entries: with 200 stored and maxLines 50, entries
                // 150–199 are returned. A maxLines of zero or less gives an empty string.
                int start = Math.Max(0, _entries.Count - maxLines);
                StringBuilder sb = new StringBuilder();
                for (int i = start; i < _entries.Count; i++)
                    sb.AppendLine(_entries[i]);
                return sb.ToString().TrimEnd();
            }
        }
    }
}
