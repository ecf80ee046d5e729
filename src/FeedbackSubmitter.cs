using System;
using System.IO;
using System.Net;
using System.Text;

namespace ResSync
{
    /// <summary>
    /// Server-side feedback: when mail.cfg names a feedback_url, the form posts the feedback and
    /// its files there (multipart/form-data) and the server screens and delivers it, so the client
    /// skips the AI screen and the mail.
    /// </summary>
    public static class FeedbackSubmitter
    {
        static string Url { get { return AppConfig.Get("feedback_url", ""); } }

        public static bool Enabled { get { return Url.Length > 0; } }

        /// <summary>Null on success, otherwise the error text for the user. Runs on a worker thread.</summary>
        public static string Submit(string contact, string title, string content, string[] attachments)
        {
            try
            {
                string boundary = "----ResSync" + Guid.NewGuid().ToString("N");
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
                req.Method = "POST";
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.Timeout = 60000;
                req.ReadWriteTimeout = 60000;
                req.UserAgent = "ResSync/1.0";
                using (MemoryStream body = new MemoryStream())
                {
                    Action<string> write = s => { byte[] b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); };
                    string[][] fields = { new[] { "app", "ResSync" }, new[] { "token", AiReviewer.APP_TOKEN }, new[] { "contact", contact ?? "" }, new[] { "title", title ?? "" }, new[] { "content", content ?? "" } };
                    foreach (string[] f in fields)
                        write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + f[0] + "\"\r\n\r\n" + f[1] + "\r\n");
                    foreach (string path in attachments ?? new string[0])
                    {
                        if (!File.Exists(path)) continue;
                        write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName(path).Replace("\"", "") + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                        byte[] data = File.ReadAllBytes(path);
                        body.Write(data, 0, data.Length);
                        write("\r\n");
                    }
                    write("--" + boundary + "--\r\n");
                    req.ContentLength = body.Length;
                    using (Stream s = req.GetRequestStream()) body.WriteTo(s);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) return null;
            }
            catch (WebException ex)
            {
                HttpWebResponse r = ex.Response as HttpWebResponse;
                if (r == null) return ex.Message;
                using (r)
                using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                {
                    string msg = sr.ReadToEnd().Trim();
                    return (int)r.StatusCode + " " + (msg.Length > 0 && msg.Length < 300 ? msg : r.StatusDescription);
                }
            }
            catch (Exception ex) { return ex.Message; }
        }
    }

    /// <summary>
    /// Video attachments: the form attaches one frame of a video beside it. The frame is taken
    /// with ffmpeg where the host has it; elsewhere there is none.
    /// </summary>
    public static class VideoThumb
    {
        static readonly string[] VideoExts = { ".mp4", ".mov", ".avi", ".mkv", ".wmv", ".webm", ".m4v" };

        public static bool IsVideo(string path)
        {
            string ext = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();
            return Array.IndexOf(VideoExts, ext) >= 0;
        }

        /// <summary>Saves a frame from about one second in as a PNG and returns its path, or null.</summary>
        public static string TryCreate(string videoPath)
        {
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "ResSync");
                Directory.CreateDirectory(dir);
                string outPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(videoPath) + "_thumb_" + DateTime.Now.ToString("HHmmss") + ".png");
                var psi = new System.Diagnostics.ProcessStartInfo("ffmpeg", "-y -loglevel error -ss 1 -i \"" + videoPath + "\" -frames:v 1 \"" + outPath + "\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    p.StandardError.ReadToEnd();
                    if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } return null; }
                }
                return File.Exists(outPath) ? outPath : null;
            }
            catch { return null; }
        }
    }
}
