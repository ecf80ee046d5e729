/*
 * Finds the newest release line from a plain-text version file. FetchLatest sends one request per
 * source from Sources, in parallel. Any response that is non-empty and contains '|' is collected
 * and cancels the wait, while the caller's thread polls every 100 ms until a result arrives or the
 * timeout passes. Among the collected lines it keeps the one whose text before the first '|' is
 * the highest version per IsNewer, which compares number lists built by ParseVersion. Failures
 * yield null, not exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ResSync
{
    public static class UpdateChecker
    {
        public const string CurrentVersion = "V1.1";
        /// <summary>
        /// Tried together rather than in order.
        /// </summary>
        public static readonly string[] Urls = new string[]
        {
            "https://cdn.jsdelivr.net/gh/rensaLix/ResSync@main/version.txt",
            "https://raw.githubusercontent.com/rensaLix/ResSync/main/version.txt",
            "https://mirror.ghproxy.com/https://raw.githubusercontent.com/rensaLix/ResSync/main/version.txt",
            "https://ghfast.top/https://raw.githubusercontent.com/rensaLix/ResSync/main/version.txt"
        };

        /// <summary>
        /// Where version.txt is read: mail.cfg's update_url when set, otherwise the built-in
        /// mirrors given.
        /// </summary>
        public static string[] Sources(string[] builtIn)
        {
            string u = AppConfig.Get("update_url", "");
            return u.Length > 0 ? new string[] { u } : builtIn;
        }

        public static string FetchLatest(int timeoutMs)
        {
            try
            {
                // This protocol setting applies to the whole process, not just these requests.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var results = new ConcurrentBag<string>();
                var cts = new CancellationTokenSource();
                var tasks = new List<Task>();
                foreach (string u in Sources(Urls))
                {
                    Action attempt = delegate
                    {
                        try
                        {
                            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
                            req.Method = "GET";
                            req.Timeout = timeoutMs;
                            req.ReadWriteTimeout = timeoutMs;
                            req.UserAgent = "ResSync-Updater";
                            req.Headers.Add("Cache-Control", "no-cache");
                            req.Headers.Add("Pragma", "no-cache");
                            using (WebResponse resp = req.GetResponse())
                            using (Stream s = resp.GetResponseStream())
                            using (StreamReader rd = new StreamReader(s))
                            {
                                string v = rd.ReadToEnd().Trim();
                                if (!string.IsNullOrEmpty(v) && v.Contains("|"))
                                {
                                    results.Add(v);
                                    // Cancelling prevents unstarted tasks from running and ends
                                    // the polling loop below. Requests already in flight continue
                                    // until their own timeout, and anything they add afterwards is
                                    // ignored.
                                    cts.Cancel();
                                }
                            }
                        }
                        catch
                        {
                        }
                    };
                    tasks.Add(Task.Run(attempt, cts.Token));
                }
                // Polls in 100 ms slices: a 3000 ms timeout allows at most 30 sleeps, and anything
                // under 200 ms still waits one slice.
                int ticks = Math.Max(1, timeoutMs / 100);
                for (int i = 0; i < ticks && results.IsEmpty && !cts.IsCancellationRequested; i++)
                    Thread.Sleep(100);
                cts.Cancel();
                string best = null;
                string bestVer = null;
                // Two fast sources can both answer before the loop notices. The higher version
                // wins, and a tie keeps the one enumerated first.
                foreach (string r in results)
                {
                    string ver = r.Split('|')[0].Trim();
                    if (bestVer == null || IsNewer(ver, bestVer))
                    {
                        bestVer = ver;
                        best = r;
                    }
                }
                // Returns the whole line, not just the version, or null when no source answered in
                // time.
                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compares numerically part by part, counting missing parts as 0. So 1.1 against 1.1.0 is
        /// not newer, and 1.10 against 1.9 is newer. Unparsable input on either side gives false.
        /// </summary>
        public static bool IsNewer(string candidate, string current)
        {
            try
            {
                int[] a = ParseVersion(candidate);
                int[] b = ParseVersion(current);
                if (a == null || b == null) return false;
                int n = Math.Max(a.Length, b.Length);
                for (int i = 0; i < n; i++)
                {
                    int x = i < a.Length ? a[i] : 0;
                    int y = i < b.Length ? b[i] : 0;
                    if (x != y) return x > y;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Drops one leading v or V, then keeps the leading digits of each dot-separated part and
        /// stops at the first part without any. For example, "V1.2rc.3" gives [1, 2, 3], "1.x.3"
        /// gives [1], and no digits at all gives null.
        /// </summary>
        private static int[] ParseVersion(string version)
        {
            try
            {
                if (string.IsNullOrEmpty(version)) return null;
                string v = version.Trim();
                if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                    v = v.Substring(1);
                List<int> parts = new List<int>();
                string[] segs = v.Split('.');
                foreach (string seg in segs)
                {
                    string s = seg.Trim();
                    int j = 0;
                    while (j < s.Length && char.IsDigit(s[j])) j++;
                    if (j == 0) break;
                    int n;
                    // A digit run too large for int also ends parsing there.
                    if (!int.TryParse(s.Substring(0, j), out n)) break;
                    parts.Add(n);
                }
                if (parts.Count == 0) return null;
                return parts.ToArray();
            }
            catch
            {
                return null;
            }
        }
    }
}
