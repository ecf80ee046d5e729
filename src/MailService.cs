/*
 * Sends plain-text and HTML mail over SMTP and fetches feedback mail back over POP3 with SSL,
 * using one set of account settings that EnsureLoaded reads from AppConfig once. Each send method
 * builds a MailMessage and passes it to Send, which takes ownership, disposes it and turns any
 * failure into a returned message string, with null meaning sent. SendFeedback puts the "ResSync
 * 反馈" tag in its subjects, and FetchInbox filters on that tag after listing the mailbox and
 * retrieving the highest-numbered messages. Each retrieved message goes through ParseRawMail,
 * which separates headers from body and uses the MIME helpers to decode encoded-word subjects,
 * transfer encodings, charsets and multipart bodies into the displayable text stored in
 * FeedbackMail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Windows.Forms;

namespace ResSync
{
    /// <summary>
    /// 邮件发送（SMTP）：反馈 / 技术支持 / 回复邮件都走这里，收件箱为配置里的反馈收件箱。
    /// SMTP / POP3 账号从 AppConfig（mail.cfg）读取。
    /// </summary>
    public static class MailService
    {
        #region SMTP 配置

        /// <summary>
        /// These are defaults until EnsureLoaded overwrites them; a field keeps its default if
        /// AppConfig throws before that field is read.
        /// </summary>
        private static string _smtpHost = "smtp.qq.com";
        private static int _smtpPort = 587;
        private static string _smtpUser = "";
        private static string _smtpPass = "";
        private static string _fromName = "ResSync";
        /// <summary>
        /// When the config has no "to" key this falls back to the SMTP user, and SendFeedback also
        /// falls back to the user when it is empty, so by default feedback lands in the sending
        /// account's own mailbox.
        /// </summary>
        private static string _feedbackTo = "";
        /// <summary>
        /// Empty means there is no archive box: HasArchiveTarget is false and SendArchive sends
        /// nothing.
        /// </summary>
        private static string _archiveTo = "";   // AI 判废的反馈转存箱

        // POP3（收回邮箱反馈消息）配置——放在同一份 mail.cfg（AppConfig）里，与 SMTP 共用 user/pass
        private static string _popHost = "pop.qq.com";
        private static int _popPort = 995;

        private static bool _loaded;

        private static void EnsureLoaded()
        {
            if (_loaded) { return; }
            // The flag is set before anything is read, so loading runs at most once even if
            // AppConfig throws part way; fields read before the exception keep their new values
            // and the rest keep their defaults.
            _loaded = true;
            try
            {
                _smtpHost = AppConfig.Get("host", "smtp.qq.com");
                _smtpPort = AppConfig.GetInt("port", 587);
                _smtpUser = AppConfig.Get("user", "");
                _smtpPass = AppConfig.Get("pass", "");
                _fromName = AppConfig.Get("fromname", "ResSync");
                _feedbackTo = AppConfig.Get("to", _smtpUser);
                _archiveTo = AppConfig.Get("archive_to", "");
                _popHost = AppConfig.Get("pop_host", "pop.qq.com");
                _popPort = AppConfig.GetInt("pop_port", 995);
            }
            catch { }
        }

        /// <summary>SMTP 账号是否已配置。</summary>
        public static bool Configured
        {
            get
            {
                EnsureLoaded();
                // Both user and password must be non-empty. Every send method and FetchInbox
                // checks this before connecting anywhere.
                return !String.IsNullOrEmpty(_smtpUser) && !String.IsNullOrEmpty(_smtpPass);
            }
        }

        #endregion

        #region 发送

        /// <summary>
        /// 通过 SMTP 发送邮件（SSL）。返回 null 表示成功，否则返回具体的失败原因（供排查）。
        /// </summary>
        private static string Send(MailMessage msg)
        {
            try
            {
                // A new client is made for each message, and using closes its connection right
                // after the send.
                using (SmtpClient client = new SmtpClient(_smtpHost, _smtpPort))
                {
                    // With EnableSsl, SmtpClient upgrades the plain connection through STARTTLS,
                    // which fits the default port of 587; the 60000 ms timeout caps the
                    // synchronous Send at 60 seconds.
                    client.EnableSsl = true;
                    client.DeliveryMethod = SmtpDeliveryMethod.Network;
                    client.Credentials = new NetworkCredential(_smtpUser, _smtpPass);
                    client.Timeout = 60000;
                    client.Send(msg);
                }
                return null;
            }
            catch (Exception ex)
            {
                // Only the exception text is returned, so callers treat any non-null result as a
                // failure and show it as is.
                return ex.Message;
            }
            finally { try { msg.Dispose(); } catch { } }
        }

        /// <summary>
        /// 发送一封反馈/技术支持邮件到配置的"反馈收件箱"。<paramref name="contact"/> 为对方的联系邮箱（用于回复，可空，
        /// 会同时写进正文以便在邮箱端不打开"回复"也能看到）。
        /// </summary>
        public static string SendFeedback(string contact, string title, string content, AiReviewer.Result review = null, string[] attachments = null)
        {
            EnsureLoaded();
            if (!Configured)
            {
                return Lang.T("邮件服务未配置：请在程序目录放置 mail.cfg（user/pass 等）后重试。",
                              "Mail service not configured: place a mail.cfg (user/pass) next to the app and retry.");
            }

            // The message is created outside the try so the catch below can still dispose it when
            // building fails.
            MailMessage msg = new MailMessage();
            try
            {
                msg.From = new MailAddress(_smtpUser, _fromName, Encoding.UTF8);
                msg.To.Add(String.IsNullOrEmpty(_feedbackTo) ? _smtpUser : _feedbackTo);
                if (!String.IsNullOrEmpty(contact))
                {
                    // MailAddress throws on a malformed contact; that is ignored, so the mail
                    // still goes out without Reply-To and the contact text still appears in the
                    // body.
                    try { msg.ReplyToList.Add(new MailAddress(contact)); } catch { }
                }

                // —— 标题带判定前缀，收件箱里一眼可辨 ——
                String verdictPrefix = "";
                if (review != null && review.Judged)
                {
                    String engine = (review.Source == "local") ? "预筛" : "AI";
                    // Example: Source "local" with Useful false gives "【预筛:已归档】"; any other Source
                    // is labelled AI. A null or unjudged review adds no prefix.
                    verdictPrefix = "【" + engine + (review.Useful ? ":有用】" : ":已归档】");
                }
                // The fixed "ResSync 反馈" text is the substring FetchInbox filters on, so changing
                // it hides these mails from the fetched list; an empty title becomes "(无标题)".
                msg.Subject = "【ResSync 反馈】" + verdictPrefix + (String.IsNullOrEmpty(title) ? "(无标题)" : title);

                // —— 正文顶部先列 AI 判定，方便筛选 ——
                StringBuilder body = new StringBuilder();
                body.AppendLine("反馈人联系邮箱：" + (contact ?? "（未填写）"));
                // The timestamp is the sending machine's local time, not the server's.
                body.AppendLine("客户端版本：V1.1 正式版  时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                if (review != null && review.Judged)
                {
                    String judgeSrc = (review.Source == "local") ? "本地预筛" : "AI 预审";
                    // A null Category prints as "other" and a null Summary prints as an empty
                    // string.
                    body.AppendLine(judgeSrc + "：" + (review.Useful ? "有用" : "无用") + " · 类型 " + (review.Category ?? "other"));
                    body.AppendLine((review.Source == "local" ? "预筛摘要" : "AI 摘要") + "：" + (review.Summary ?? ""));
                }
                body.AppendLine("------------------------------------------------");
                body.AppendLine(content ?? "");

                // —— 追加附件，收件箱里直接可下载 ——
                if (attachments != null && attachments.Length > 0)
                {
                    StringBuilder attLog = new StringBuilder();
                    foreach (String path in attachments)
                    {
                        try
                        {
                            // Missing paths are skipped silently, and an exception for one path
                            // skips only that path, not the whole mail.
                            if (!String.IsNullOrEmpty(path) && File.Exists(path))
                            {
                                msg.Attachments.Add(new Attachment(path));
                                // The attachment is added before its size is read, so if FileInfo
                                // throws the file is still attached but has no line in the list.
                                attLog.AppendLine("  · " + Path.GetFileName(path) + "  (" + FormatSize(new FileInfo(path).Length) + ")");
                            }
                        }
                        catch { }
                    }
                    // The attachment section appears only when at least one file was listed.
                    // Example: three paths with one missing gives "附件 2 个".
                    if (attLog.Length > 0)
                    {
                        body.AppendLine("------------------------------------------------");
                        body.AppendLine("附件 " + msg.Attachments.Count + " 个：");
                        body.Append(attLog.ToString());
                    }
                }
                msg.Body = body.ToString();
                msg.BodyEncoding = Encoding.UTF8;
                msg.SubjectEncoding = Encoding.UTF8;
                msg.IsBodyHtml = false;
                // Send disposes msg itself, so the catch below only handles failures that happen
                // while the message is built.
                return Send(msg);
            }
            // A title with a line break or a bad sender address throws while the message is
            // built; that is returned as the failure text too, as Send does.
            catch (Exception ex) { try { msg.Dispose(); } catch { } return ex.Message; }
        }

        /// <summary>
        /// 是否配置了"归档箱"（被 AI 判废的反馈会转投到那里，减少对主收件箱的打扰）。
        /// </summary>
        public static bool HasArchiveTarget
        {
            // Reading this triggers the one-time config load, then reports whether archive_to was
            // non-empty.
            get { EnsureLoaded(); return !String.IsNullOrEmpty(_archiveTo); }
        }

        /// <summary>
        /// 把一条已被 AI 判废的反馈转存到归档箱（不附截图/日志，只留原文+判定原因）。
        /// 未配置或没配归档箱时返回 null；发送失败时返回失败原因。
        /// </summary>
        public static string SendArchive(string contact, string title, string content, AiReviewer.Result review)
        {
            EnsureLoaded();
            // Null is returned both when nothing is sent and on success, so a null result does not
            // prove a mail went out; check Configured and HasArchiveTarget first when that
            // difference matters.
            if (!Configured || String.IsNullOrEmpty(_archiveTo)) { return null; }
            try
            {
                // The archive copy has no attachments and no Reply-To: only the text, the contact
                // and the verdict.
                MailMessage msg = new MailMessage();
                msg.From = new MailAddress(_smtpUser, _fromName, Encoding.UTF8);
                msg.To.Add(_archiveTo);
                msg.Subject = "【ResSync 反馈·已归档】" + (String.IsNullOrEmpty(title) ? "(无标题)" : title);
                StringBuilder body = new StringBuilder();
                body.AppendLine("（这条反馈被 AI 预审判定为无用，已归档，不占用主邮箱）");
                // A null or unjudged review prints "未预审"; otherwise Category and Summary are
                // joined with " / ", and a null in either prints as empty.
                body.AppendLine("AI 预审：" + (review != null && review.Judged ? review.Category + " / " + review.Summary : "未预审"));
                body.AppendLine("反馈人联系邮箱：" + (contact ?? "（未填写）"));
                body.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                body.AppendLine("------------------------------------------------");
                body.AppendLine(content ?? "");
                msg.Body = body.ToString();
                msg.BodyEncoding = Encoding.UTF8;
                msg.SubjectEncoding = Encoding.UTF8;
                msg.IsBodyHtml = false;
                return Send(msg);
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// 给收件人回一封纯文本邮件（自动回复），From 仍是 ResSync 反馈箱。
        /// </summary>
        public static string SendReply(string to, string subject, string body)
        {
            EnsureLoaded();
            if (!Configured)
            {
                return Lang.T("邮件服务未配置：请在程序目录放置 mail.cfg（user/pass 等）后重试。",
                              "Mail service not configured: place a mail.cfg (user/pass) next to the app and retry.");
            }
            try
            {
                MailMessage m = new MailMessage();
                m.From = new MailAddress(_smtpUser, _fromName, Encoding.UTF8);
                // An empty or malformed recipient throws here, and the catch returns the exception
                // text like a send failure.
                m.To.Add(to);
                m.Subject = subject;
                m.Body = body;
                m.BodyEncoding = Encoding.UTF8;
                m.SubjectEncoding = Encoding.UTF8;
                m.IsBodyHtml = false;               // 纯文本回复
                return Send(m);
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// 发 HTML 回复邮件（文本+HTML 双版本），图片用内嵌图片（cid）显示到邮件里（不是附件）。
        /// </summary>
        public static string SendReplyHtml(string to, string subject, string html, string plainText,
            Dictionary<string, byte[]> images)
        {
            EnsureLoaded();
            if (!Configured)
            {
                return Lang.T("邮件服务未配置：请在程序目录放置 mail.cfg（user/pass 等）后重试。",
                              "Mail service not configured: place a mail.cfg (user/pass) next to the app and retry.");
            }
            try
            {
                MailMessage m = new MailMessage();
                m.From = new MailAddress(_smtpUser, _fromName, Encoding.UTF8);
                m.To.Add(to);
                m.Subject = subject;
                m.BodyEncoding = Encoding.UTF8;
                m.SubjectEncoding = Encoding.UTF8;
                // The plain text goes in Body and the HTML in an alternate view, so clients that
                // render HTML show the HTML and the rest fall back to this text.
                m.Body = plainText ?? "";
                m.IsBodyHtml = false;

                // Each dictionary key becomes a ContentId, so the HTML must refer to an image as
                // "cid:" followed by its key.
                AlternateView av = AlternateView.CreateAlternateViewFromString(html ?? "", Encoding.UTF8, "text/html");
                List<Stream> streams = new List<Stream>();
                if (images != null)
                {
                    foreach (KeyValuePair<String, Byte[]> kv in images)
                    {
                        try
                        {
                            // Null or empty image data is skipped, and an exception for one entry
                            // drops only that image.
                            if (kv.Value == null || kv.Value.Length == 0) { continue; }
                            MemoryStream ms = new MemoryStream(kv.Value);
                            streams.Add(ms);
                            // Every image is labelled image/png whatever its real format.
                            LinkedResource res = new LinkedResource(ms, "image/png");
                            res.ContentId = kv.Key;
                            res.TransferEncoding = System.Net.Mime.TransferEncoding.Base64;
                            av.LinkedResources.Add(res);
                        }
                        catch { }
                    }
                }
                m.AlternateViews.Add(av);
                // The image streams must stay open while Send writes the message, so they are
                // disposed only after Send has returned.
                try { return Send(m); }
                finally { foreach (Stream s in streams) { try { s.Dispose(); } catch { } } }
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>把字节数格式化成易读的大小（B / KB / MB）。</summary>
        private static string FormatSize(long bytes)
        {
            try
            {
                // Examples: 1023 gives "1023 B", 1536 gives "1.5 KB", and 5242880 gives "5.0 MB";
                // the decimal mark follows the current culture.
                if (bytes < 1024) { return bytes + " B"; }
                else if (bytes < 1024 * 1024) { double kb = bytes / 1024.0; return kb.ToString("0.0") + " KB"; }
                else { double mb = bytes / 1024.0 / 1024.0; return mb.ToString("0.0") + " MB"; }
            }
            catch { return bytes + " B"; }
        }

        #endregion

        #region POP3 取回系统反馈消息

        /// <summary>
        /// 连接 POP3 服务器，下载反馈箱里的最新<paramref name="maxCount"/>封邮件（按从新到旧排序），只保留标题含"ResSync 反馈"的。
        /// 连接失败、SSL 握手失败或服务器响应异常时抛出带说明的 Exception，方便调用方给出提示。
        /// </summary>
        public static List<FeedbackMail> FetchInbox(int maxCount = 40)
        {
            EnsureLoaded();
            List<FeedbackMail> list = new List<FeedbackMail>();
            // Unlike the send methods, fetching reports every setup and protocol failure by
            // throwing, with the server's reply in the message.
            if (!Configured) { throw new Exception("邮件未配置：mail.cfg 里缺少 user / pass"); }

            using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
            {
                // The connection is plain TCP, and TLS is added by SslStream right after, so the
                // port must be an implicit-TLS POP3 port such as the default 995.
                try { client.Connect(_popHost, _popPort); }
                catch (Exception ex) { throw new Exception("无法连接 POP3 服务器 " + _popHost + ":" + _popPort + " —— " + ex.Message); }
                // The timeouts apply to reads and writes after connecting; a read that stalls for
                // 30 seconds throws out of FetchInbox.
                client.ReceiveTimeout = 30000;
                client.SendTimeout = 30000;

                // Passing false means disposing ssl also closes the underlying network stream.
                System.Net.Security.SslStream ssl = new System.Net.Security.SslStream(client.GetStream(), false);
                try
                {
                    // The server certificate is checked against _popHost with the default
                    // validation.
                    try { ssl.AuthenticateAsClient(_popHost); }
                    catch (Exception ex) { throw new Exception("SSL 握手失败 —— " + ex.Message); }
                    // UTF-8 without a BOM stops the writer from sending BOM bytes in front of the
                    // first command.
                    UTF8Encoding utf8NoBom = new UTF8Encoding(false);
                    using (StreamReader sr = new StreamReader(ssl, utf8NoBom))
                    using (StreamWriter wr = new StreamWriter(ssl, utf8NoBom))
                    {
                        // POP3 lines must end in CRLF, and AutoFlush sends each command at once;
                        // without it ReadLine would wait for a reply to a command still in the
                        // buffer.
                        wr.NewLine = "\r\n";
                        wr.AutoFlush = true;
                        // The server greets first, and every single-line reply must start with
                        // "+OK"; a "-ERR" or a closed stream throws with that line.
                        String line = sr.ReadLine();
                        if (line == null || !line.StartsWith("+OK")) { throw new Exception("POP3 连接响应异常：" + (line ?? "(无响应)")); }

                        wr.WriteLine("USER " + _smtpUser);
                        line = sr.ReadLine();
                        if (line == null || !line.StartsWith("+OK")) { throw new Exception("POP3 用户名错误（" + _smtpUser + "）：" + (line ?? "(无响应)")); }

                        wr.WriteLine("PASS " + _smtpPass);
                        line = sr.ReadLine();
                        if (line == null || !line.StartsWith("+OK")) { throw new Exception("POP3 授权码错误（请确认 mail.cfg 的 pass 是 QQ 邮箱授权码，且 POP3 服务已开启）：" + (line ?? "(无响应)")); }

                        // STAT only has to succeed; the message count it returns is not used.
                        wr.WriteLine("STAT");
                        line = sr.ReadLine();
                        if (line == null || !line.StartsWith("+OK")) { throw new Exception("POP3 STAT 失败：" + (line ?? "(无响应)")); }

                        List<int> ids = new List<int>();
                        // LIST answers "+OK", then one "number size" line per message, then a line
                        // holding only ".".
                        wr.WriteLine("LIST");
                        line = sr.ReadLine();
                        if (line == null || !line.StartsWith("+OK")) { throw new Exception("POP3 LIST 失败：" + (line ?? "(无响应)")); }
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (line == ".") { break; }
                            String[] parts = line.Split(' ');
                            int mid;
                            // Lines whose first field is not a number are skipped.
                            if (parts.Length >= 1 && Int32.TryParse(parts[0], out mid)) { ids.Add(mid); }
                        }

                        // Keeps the highest message numbers and reverses them. Example: 100
                        // messages and maxCount 40 keep 61..100, which are then fetched as 100
                        // down to 61; maxCount limits retrievals, and the subject filter may leave
                        // fewer.
                        if (ids.Count > maxCount) { ids = ids.GetRange(ids.Count - maxCount, maxCount); }
                        ids.Reverse();

                        foreach (int id in ids)
                        {
                            try
                            {
                                // An exception while fetching or parsing one message skips it and
                                // moves on to the next.
                                FeedbackMail mail = RetrOne(wr, sr, id);
                                if (mail == null || mail.Raw.Length == 0) { continue; }
                                // The match is case-insensitive on the decoded subject, so encoded
                                // subjects containing the tag are found too.
                                if (mail.Subject.IndexOf("ResSync 反馈", StringComparison.OrdinalIgnoreCase) >= 0) { list.Add(mail); }
                            }
                            catch { }
                        }
                        // No DELE is sent, so QUIT leaves every message on the server, and each
                        // fetch downloads them again.
                        try { wr.WriteLine("QUIT"); } catch { }
                    }
                }
                finally { using (ssl) {} }
            }
            return list;
        }

        private static FeedbackMail RetrOne(StreamWriter writer, StreamReader reader, int id)
        {
            writer.WriteLine("RETR " + id);
            String first = reader.ReadLine();
            // After "-ERR" no data lines follow, so returning null here keeps the stream in step
            // for the next RETR.
            if (first == null || !first.StartsWith("+OK")) { return null; }

            List<String> rawLines = new List<String>();
            String line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line == ".") { break; }
                // POP3 doubles a leading dot on data lines, and this removes one: "..x" becomes
                // ".x", while a lone "." ends the message.
                if (line.StartsWith("..")) { line = line.Substring(1); }
                rawLines.Add(line);
            }
            return ParseRawMail(rawLines);
        }

        private static FeedbackMail ParseRawMail(List<String> lines)
        {
            // The first empty line separates headers from body. If there is none, split stays -1,
            // all lines are read as headers, and the body loop starts at 0, so the body also holds
            // every line.
            int split = -1;
            for (int i = 0; i < lines.Count; i++) { if (lines[i].Length == 0) { split = i; break; } }

            Dictionary<String, String> headers = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            String lastKey = "";
            int hlim = (split >= 0) ? split : lines.Count;
            for (int i = 0; i < hlim; i++)
            {
                String h = lines[i];
                // A line starting with a space or tab is a folded continuation and is joined to
                // the previous header with one space; a repeated header name keeps its last value.
                if (h.Length > 0 && (h[0] == ' ' || h[0] == '\t'))
                {
                    if (lastKey.Length > 0 && headers.ContainsKey(lastKey)) { headers[lastKey] = headers[lastKey] + " " + h.Trim(); }
                    continue;
                }
                int idx = h.IndexOf(':');
                // idx > 0 skips lines with no colon and lines that start with one.
                if (idx > 0) { lastKey = h.Substring(0, idx).Trim(); headers[lastKey] = h.Substring(idx + 1).Trim(); }
            }
            StringBuilder bodySb = new StringBuilder();
            // AppendLine rejoins lines with Environment.NewLine, and this is why
            // ParseMultipartText looks for "\r\n\r\n" first and "\n\n" after.
            for (int i = split + 1; i < lines.Count; i++) { bodySb.AppendLine(lines[i]); }
            String body = bodySb.ToString();

            // Only Subject is MIME-decoded, while From, Date and Message-Id stay raw. Lookups
            // ignore case, so a "Message-ID" header matches.
            String subject = DecodeMime(headers.ContainsKey("Subject") ? headers["Subject"] : "");
            String from = headers.ContainsKey("From") ? headers["From"] : "";
            String date = headers.ContainsKey("Date") ? headers["Date"] : "";
            String msgId = headers.ContainsKey("Message-Id") ? headers["Message-Id"] : "";

            String ct = headers.ContainsKey("Content-Type") ? headers["Content-Type"] : "";
            String cte = headers.ContainsKey("Content-Transfer-Encoding") ? headers["Content-Transfer-Encoding"].ToLowerInvariant() : "";
            String displayBody;
            // For multipart content each part is decoded with its own encoding and charset, and
            // the top-level Content-Transfer-Encoding is not used.
            if (ct.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase)) { displayBody = ParseMultipartText(body, ct); }
            else
            {
                byte[] raw = DecodeTransfer(body, cte);
                displayBody = DecodeBytes(raw, ParseCharset(ct));
            }

            FeedbackMail mail = new FeedbackMail();
            mail.Subject = subject;
            mail.From = from;
            mail.Date = date;
            mail.MessageId = msgId;
            // Raw is rebuilt display text: the decoded subject line, a blank line, then the
            // decoded body, not the original message source.
            mail.Raw = "Subject: " + subject + "\r\n\r\n" + displayBody;
            return mail;
        }

        #region MIME 解码

        private static String ParseCharset(String contentType)
        {
            // Without a charset parameter the text is read as UTF-8. Example: text/plain;
            // charset="gb2312" gives gb2312.
            String charset = "utf-8";
            int p = contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
            if (p >= 0)
            {
                String rest = contentType.Substring(p + "charset=".Length);
                int semi = rest.IndexOf(';');
                if (semi >= 0) { rest = rest.Substring(0, semi); }
                rest = rest.Trim().Trim('"').Trim('\'');
                if (rest.Length > 0) { charset = rest; }
            }
            return charset;
        }

        private static byte[] DecodeTransfer(String raw, String enc)
        {
            try
            {
                // Base64 is cleaned of line breaks first, and if it still won't decode the text's
                // own UTF-8 bytes are returned. Any other encoding, such as 7bit, 8bit or none,
                // returns the text as read.
                if (enc.Contains("base64")) { try { return Convert.FromBase64String(CleanBase64(raw)); } catch { return Encoding.UTF8.GetBytes(raw); } }
                if (enc.Contains("quoted-printable")) { return DecodeQuotedPrintableBytes(raw); }
            }
            catch { }
            return Encoding.UTF8.GetBytes(raw);
        }

        private static String ExtractBoundary(String contentType)
        {
            // Example: multipart/mixed; boundary="abc" gives abc, with quotes removed; no boundary
            // parameter gives an empty string.
            int p = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (p < 0) { return ""; }
            String rest = contentType.Substring(p + "boundary=".Length);
            int semi = rest.IndexOf(';');
            if (semi >= 0) { rest = rest.Substring(0, semi); }
            return rest.Trim().Trim('"').Trim('\'');
        }

        private static String ParseMultipartText(String raw, String contentType)
        {
            try
            {
                String boundary = ExtractBoundary(contentType);
                if (boundary.Length == 0) { return raw; }
                String delim = "--" + boundary;
                // Example: boundary b and "pre--b\r\nheaders\r\n\r\nbody--b--" split into the
                // preamble, one part and a remainder starting with "--", which marks the closing
                // delimiter.
                String[] parts = raw.Split(new String[] { delim }, StringSplitOptions.None);
                String plain = "";
                String html = "";
                // Index 0 is the preamble before the first delimiter and is skipped.
                for (int i = 1; i < parts.Length; i++)
                {
                    String part = parts[i];
                    if (part.StartsWith("--")) { break; }
                    part = part.TrimStart('\r', '\n');
                    int ds = part.IndexOf("\r\n\r\n");
                    int sepLen = 4;
                    // When no CRLF blank line is found, a bare LF blank line is used; if neither
                    // exists, the whole part is treated as headers with an empty body.
                    if (ds < 0) { ds = part.IndexOf("\n\n"); sepLen = 2; }
                    String pHeaders = (ds >= 0) ? part.Substring(0, ds) : part;
                    String pBody = (ds >= 0) ? part.Substring(ds + sepLen) : "";

                    Dictionary<String, String> ph = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
                    String pLast = "";
                    // Line endings are normalised to LF so the part headers can be folded and
                    // parsed like the top-level headers.
                    String[] phs = pHeaders.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                    foreach (String h in phs)
                    {
                        if (h.Length > 0 && (h[0] == ' ' || h[0] == '\t'))
                        {
                            if (pLast.Length > 0 && ph.ContainsKey(pLast)) { ph[pLast] = ph[pLast] + " " + h.Trim(); }
                            continue;
                        }
                        int idx = h.IndexOf(':');
                        if (idx > 0) { pLast = h.Substring(0, idx).Trim(); ph[pLast] = h.Substring(idx + 1).Trim(); }
                    }

                    String ctype = ph.ContainsKey("Content-Type") ? ph["Content-Type"] : "";
                    String cte = ph.ContainsKey("Content-Transfer-Encoding") ? ph["Content-Transfer-Encoding"].ToLowerInvariant() : "";
                    byte[] bytes = DecodeTransfer(pBody, cte);
                    String decoded = DecodeBytes(bytes, ParseCharset(ctype));

                    // Nested multipart parts match neither text type, so their contents are not
                    // searched; with no top-level text part, the raw body is returned.
                    if (ctype.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase))
                    {
                        // Among text/plain parts the longest after trimming wins, while for
                        // text/html only the first is kept.
                        if (plain.Length == 0 || decoded.Trim().Length > plain.Trim().Length) { plain = decoded; }
                    }
                    else if (ctype.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) && html.Length == 0) { html = decoded; }
                }
                // Plain text wins over HTML; HTML comes back as markup, not as rendered text.
                if (plain.Trim().Length > 0) { return plain.Trim(); }
                if (html.Trim().Length > 0) { return html.Trim(); }
                return raw;
            }
            catch { return raw; }
        }

        private static String DecodeMime(String s)
        {
            // Decodes RFC 2047 encoded words of the form =?charset?B or Q?data?= and copies the
            // text around them unchanged.
            if (String.IsNullOrEmpty(s)) { return ""; }
            try
            {
                StringBuilder sb = new StringBuilder();
                int idx = 0;
                while (idx < s.Length)
                {
                    int start = s.IndexOf("=?", idx, StringComparison.Ordinal);
                    if (start < 0) { sb.Append(s.Substring(idx)); break; }
                    sb.Append(s.Substring(idx, start - idx));
                    int pos = start;
                    String charset = null;
                    List<byte> bytes = new List<byte>();
                    // Consecutive encoded words with the same charset are collected into one byte
                    // list before decoding, so a multibyte character split across two words still
                    // decodes correctly.
                    while (pos < s.Length && s.IndexOf("=?", pos, StringComparison.Ordinal) == pos)
                    {
                        int q1 = s.IndexOf('?', pos + 2);
                        int q2 = (q1 >= 0) ? s.IndexOf('?', q1 + 1) : -1;
                        int end = (q2 >= 0) ? s.IndexOf("?=", q2 + 1, StringComparison.Ordinal) : -1;
                        // An encoded word that doesn't close ends the run, and any bytes gathered
                        // so far are still decoded.
                        if (q1 < 0 || q2 < 0 || end < 0) { break; }
                        String cs = s.Substring(pos + 2, q1 - pos - 2);
                        char enc = s[q1 + 1];
                        String encoded = s.Substring(q2 + 1, end - q2 - 1);
                        if (enc != 'B' && enc != 'b' && enc != 'Q' && enc != 'q') { break; }
                        if (charset == null) { charset = cs; }
                        else if (!String.Equals(charset, cs, StringComparison.OrdinalIgnoreCase)) { break; }
                        byte[] chunk;
                        if (enc == 'B' || enc == 'b')
                        {
                            try { chunk = Convert.FromBase64String(CleanBase64(encoded)); }
                            catch { break; }
                        }
                        else { chunk = DecodeQuotedPrintableBytes(encoded.Replace('_', ' ')); }
                        bytes.AddRange(chunk);
                        pos = end + 2;
                        int ws = pos;
                        while (ws < s.Length && (s[ws] == ' ' || s[ws] == '\t' || s[ws] == '\r' || s[ws] == '\n')) { ws++; }
                        // Whitespace is dropped only when another encoded word follows; before
                        // plain text it stays.
                        if (s.IndexOf("=?", ws, StringComparison.Ordinal) == ws) { pos = ws; }
                    }
                    if (bytes.Count > 0) { sb.Append(DecodeBytes(bytes.ToArray(), charset ?? "utf-8")); }
                    else
                    {
                        // When nothing decodes at this "=?", the '=' is copied literally and
                        // scanning moves on one character, which keeps the loop going. Example: "x
                        // =?bad" comes back unchanged.
                        if (pos == start) { sb.Append(s[start]); pos = start + 1; }
                    }
                    idx = pos;
                }
                return sb.ToString();
            }
            catch { return s; }
        }

        private static byte[] DecodeQuotedPrintableBytes(String s)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    for (int i = 0; i < s.Length; i++)
                    {
                        char c = s[i];
                        if (c == '=')
                        {
                            // "=" followed by CRLF is a soft line break and is dropped, joining
                            // the two lines.
                            if (i + 2 < s.Length && s[i + 1] == '\r' && s[i + 2] == '\n') { i += 2; continue; }
                            if (i + 2 < s.Length)
                            {
                                int v;
                                // "=XX" with two hex digits becomes that byte. Example: "a=3Db"
                                // gives the bytes of "a=b".
                                if (Int32.TryParse(s.Substring(i + 1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out v))
                                {
                                    ms.WriteByte((byte)v); i += 2; continue;
                                }
                            }
                            // An "=" that is not followed by a valid hex pair is kept as a literal
                            // "=".
                            ms.WriteByte((byte)'=');
                        }
                        else if (c <= 127) { ms.WriteByte((byte)c); }
                        else { byte[] b = Encoding.UTF8.GetBytes(c.ToString()); ms.Write(b, 0, b.Length); }
                    }
                    return ms.ToArray();
                }
            }
            catch { return Encoding.UTF8.GetBytes(s ?? ""); }
        }

        private static String DecodeBytes(byte[] bytes, String charset)
        {
            // An unknown or unavailable charset makes GetEncoding throw, and the bytes are then
            // read as UTF-8.
            try { return Encoding.GetEncoding(charset).GetString(bytes); }
            catch { return Encoding.UTF8.GetString(bytes); }
        }

        private static String CleanBase64(String s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                // Keeps only the Base64 alphabet and padding, which removes CR, LF and spaces from
                // folded Base64 text.
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '+' || c == '/' || c == '=') { sb.Append(c); }
            }
            return sb.ToString();
        }

        #endregion

        #endregion
    }

    /// <summary>POP3 取回的一封反馈邮件摘要。</summary>
    public sealed class FeedbackMail
    {
        public String Subject = "";       // 解码后的标题（可能带【AI:有用】等判定前缀）
        /// <summary>
        /// From, Date and MessageId hold the raw header text; Date is not parsed into a date value.
        /// </summary>
        public String From = "";
        public String Date = "";
        public String MessageId = "";
        public String Raw = "";            // Subject + 解码后的正文（展示在预览窗里）

        /// <summary>
        /// Example: Date "D" and Subject "S" show as "D   S"; an empty Date shows only the subject.
        /// </summary>
        public override String ToString()
        {
            // 列表里展示的文字：先日期再标题
            return (Date.Length > 0 ? Date + "   " : "") + Subject;
        }
    }
}
