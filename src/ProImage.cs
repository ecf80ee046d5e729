using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ResSync
{
    /// <summary>
    /// Pro 用：图片的下载 + 本地缓存 + 返回可 GDI+ 画的 Image。
    /// 图片存到 %AppData%\ResSync\pro_cache\img\。
    /// 任何失败都返回 null（由调用方退回首字母占位）。
    /// 返回的 Image 会留在内存缓存中共享，调用方不应释放它。
    /// </summary>
    public static class ProImage
    {
        // 内存缓存（按 URL）
        private static readonly Dictionary<string, Image> Mem = new Dictionary<string, Image>();
        private static readonly HashSet<string> Bad = new HashSet<string>();  // 下载失败的，避免反复打
        private static readonly object Gate = new object();

        // 文件名为 URL 的 MD5 hex（32 字符 [a-f0-9]），不可能含路径分隔符
        private static string Dir
        {
            get
            {
                try
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ResSync", "pro_cache", "img");
                }
                catch { return null; }
            }
        }

        private static string FileOf(string url)
        {
            try
            {
                // Dir is read again by the caller for CreateDirectory.
                var baseDir = Dir; if (baseDir == null) return null;
                using (var md5 = MD5.Create())
                {
                    var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(url));
                    var sb = new StringBuilder(hash.Length * 2);
                    for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                    // sb 只含 [a-f0-9] hex 字符 → 绝无 / \ .. 等路径元素
                    return Path.Combine(baseDir, sb.ToString() + ".img");
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// 取图。优先内存 → 再磁盘 → 都没有才下载（同步，阻塞最多 12 秒）。
        /// 调用方应在后台线程调用本方法（避免卡 UI）。
        /// 返回 null 表示取不到，调用方退回首字母占位。
        /// </summary>
        public static Image Get(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;

            // 1) 内存
            lock (Gate) { Image im; if (Mem.TryGetValue(url, out im)) return im; if (Bad.Contains(url)) return null; }

            Image img = null;
            try
            {
                var file = FileOf(url);
                if (file == null) return null;

                // 2) 磁盘
                if (!File.Exists(file))
                {
                    // 3) 下载（小文件，12 秒超时）
                    var bytes = Download(url, 12000);
                    // A null or empty download is remembered in Bad, so later calls return null at
                    // once without going to the network again. This lasts until the process ends.
                    if (bytes == null || bytes.Length == 0) { lock (Gate) Bad.Add(url); return null; }
                    Directory.CreateDirectory(Dir);
                    // The bytes are written to disk before decoding is tried. They go to a file of
                    // this call's own and are then moved into place, so a second thread fetching
                    // the same URL neither collides with this write nor reads it half done.
                    string tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllBytes(tmp, bytes);
                    try { File.Move(tmp, file); } catch { File.Delete(tmp); }
                }
                // 从文件载入（不锁文件：先整体读入内存）
                // The stream is left open: GDI+ may read from it again later, when the image is
                // drawn, and a MemoryStream holds nothing that needs releasing.
                img = Image.FromStream(new MemoryStream(File.ReadAllBytes(file)));
            }
            // A cached file that cannot be decoded is removed, so a later run downloads it again.
            catch { img = null; try { File.Delete(FileOf(url)); } catch { } }

            // Mem is filled outside the download step. Two threads asking for the same URL at once
            // may both download it, and the later one's Image replaces the earlier in Mem.
            if (img != null) lock (Gate) Mem[url] = img;
            else lock (Gate) Bad.Add(url);
            return img;
        }

        private static byte[] Download(string url, int timeout)
        {
            try
            {
                // This assigns the protocol for the whole process, not only for this request.
                // Tls12 was not a default protocol on .NET 4.5.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = timeout;
                // Timeout covers the wait for the response. ReadWriteTimeout covers each Read on
                // the stream, so a slow body is also cut off.
                req.ReadWriteTimeout = timeout;
                req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) ResSync";
                using (var resp = req.GetResponse())
                using (var s = resp.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    var buf = new byte[8192]; int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                    return ms.ToArray();
                }
            }
            catch { return null; }
        }
    }
}
