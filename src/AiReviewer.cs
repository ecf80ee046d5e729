/*
 * Classifies one piece of user feedback (title plus content) as useful or not, with a category and
 * a short summary, and returns a Result that the sender uses to tag and archive it. Review reads
 * AppConfig on every call and picks one of three paths: a POST to a gateway, a chat-completion
 * POST sent with a bearer key, or keyword and character rules that run offline. Both network paths
 * share Json for escaping, PostJson for transport, and the text scanners ReadBool and
 * ExtractString for reading replies. On those paths, an empty reply, an exception or the lack of a
 * usable verdict leaves Judged false. Archive runs separately and appends the feedback and its
 * verdict to a per-user log file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

// 反馈预审：
//  ① 配置了审计网关（review_url）→ 交给网关判定，key 托管在服务端
//  ② 否则配置了 ai_key → 直连 AI 接口
//  ③ 都没有 → 本地规则（过短 / 广告 / 无意义重复 → 判无用）
// 网关或 AI 不可用时返回「未判」，由发送端打 [AI审核未完成] 标签原样发出，绝不吞反馈。
//
// 公开发行的应用内绝对不能内置 key（客户端可被反编译）。
namespace ResSync
{
    public static class AiReviewer
    {
        // 默认审计接口地址；与此相同视为「未配置网关」。
        public const string DEFAULT_REVIEW_URL = "https://review.example.com/api/review";
        // 应用标识，随请求发往网关
        public const string APP_TOKEN = "ressync-v1";

        /// <summary>
        /// ParseReply finds its fields by searching for the VERDICT, CATEGORY and SUMMARY labels
        /// that this prompt demands, so renaming a label here means changing the parser too. Only
        /// the direct path sends this prompt; the gateway receives the raw title and content.
        /// </summary>
        private const string SYSTEM_PROMPT =
            "你是 ResSync 的反馈预审助手。ResSync 是一个把桌面分辨率与游戏分辨率同步的 Windows 小工具（支持无畏契约等游戏）。" +
            "你的任务是过滤垃圾，不是审核质量——默认判 USEFUL。" +
            "只有明显属于以下情况才判 USELESS：纯广告/推广、纯乱码或无意义字符、纯辱骂或人身攻击。" +
            "只要反馈里包含任何与软件使用相关的信息（哪怕是抱怨、提问、很短的描述、情绪化表达），都判 USEFUL。拿不准时一律判 USEFUL。" +
            "严格只输出下面三行，不要输出任何多余文字、不要用 markdown：\n" +
            "VERDICT: USEFUL 或 USELESS\n" +
            "CATEGORY: bug 或 suggestion 或 question 或 other 或 spam 或 abuse\n" +
            "SUMMARY: 不超过40字的中文一句话摘要";

        /// <summary>
        /// Each property reads AppConfig again on every access. Get with a default also returns the
        /// default when the configured value is empty, so a blank review_url line counts as no
        /// gateway and a blank ai_key as no key.
        /// </summary>
        static string ReviewUrl { get { return AppConfig.Get("review_url", DEFAULT_REVIEW_URL); } }
        static string ApiUrl { get { return AppConfig.Get("ai_url", "https://api.deepseek.com/chat/completions"); } }
        static string ApiKey { get { return AppConfig.Get("ai_key", ""); } }
        static string ApiModel { get { return AppConfig.Get("ai_model", "deepseek-chat"); } }

        // 有可用的「审计网关」或直连 key 就算「已配置 AI 预审」；都没有时走纯本地规则
        public static bool Configured
        {
            get
            {
                // This repeats the test in the first two branches of Review. If the two drift
                // apart, Configured will report a path that Review does not take.
                string u = ReviewUrl;
                if (!string.IsNullOrEmpty(u) && u != DEFAULT_REVIEW_URL) return true;
                return !string.IsNullOrEmpty(ApiKey);
            }
        }

        /// <summary>
        /// The defaults describe the unreviewed outcome. Any early return from a network path hands
        /// back Judged false with Useful still true, so the feedback is never marked useless by
        /// accident.
        /// </summary>
        public sealed class Result
        {
            public bool Judged = false;        // true=已分类；false=未判 → 由发送端打 [AI审核未完成] 兜底
            public bool Useful = true;
            public string Category = "other";
            public string Summary = "";
            public string Source = "";         // local(本地规则) / ai(真实模型) / 空(未判)
        }

        // 预审入口（阻塞调用，由发送端放工作线程里跑，会稍慢几秒）
        // 优先级：应用方审计网关（key 在服务端） > 直连 AI（应用内 ai_key）> 纯本地规则
        public static Result Review(string title, string content)
        {
            // The URL is read once into a local, so the check and the call use the same value even
            // if the config is reloaded in between.
            string gatewayUrl = ReviewUrl;
            if (!string.IsNullOrEmpty(gatewayUrl) && gatewayUrl != DEFAULT_REVIEW_URL) return ReviewViaGateway(gatewayUrl, title, content);
            if (!string.IsNullOrEmpty(ApiKey)) return ReviewDirect(title, content);
            return LocalReview(title, content);
        }

        // 经应用方审计网关（review_url）：key 不在客户端；网关不通 / 无有效判定 → 返回未判
        static Result ReviewViaGateway(string url, string title, string content)
        {
            Result res = new Result();
            try
            {
                // The JSON body is built by concatenation. Every variable value goes through Json,
                // so quotes, backslashes and control characters in the feedback cannot break the
                // object.
                string body = "{\"app\":\"ResSync\",\"ver\":1,\"token\":" + Json(APP_TOKEN) +
                              ",\"title\":" + Json(title) + ",\"content\":" + Json(content) + "}";
                // A null bearer makes PostJson send no Authorization header.
                string resp = PostJson(url, body, null);
                if (string.IsNullOrEmpty(resp)) return res;
                // The reply is scanned as text rather than parsed, and ReadBool takes the first
                // occurrence of each quoted key.
                bool? judged = ReadBool(resp, "judged");
                bool? useful = ReadBool(resp, "useful");
                if (judged == null && useful == null) return res;  // 网关没给出有效判定 → 未判
                if (judged.HasValue && judged.Value == false) return res;  // 网关明示未判
                // Example: a reply of {"useful":false} gives judged null and useful false, passes
                // both checks and sets Useful false. A reply of only {"judged":true} also passes,
                // and Useful stays true.
                res.Useful = useful ?? true;
                int endPos;
                string cat = ExtractString(resp, "category", 0, out endPos);
                // Asterisks, backticks and spaces left over from markdown-style replies are
                // stripped. A missing or empty category keeps the default "other".
                if (!string.IsNullOrEmpty(cat)) res.Category = cat.Trim().Trim('*', '`', ' ');
                string sm = ExtractString(resp, "summary", 0, out endPos);
                if (!string.IsNullOrEmpty(sm)) res.Summary = sm.Trim();
                // Judged is set only after all parsing succeeds. An exception earlier in the block
                // goes to catch and returns Judged false, even if Useful was already changed.
                res.Source = "ai"; res.Judged = true;
                return res;
            }
            catch { }
            return res;
        }

        // 直连 AI（应用内配置 ai_key）：内置 key 可被反编译 → 仅自用/内测安全
        static Result ReviewDirect(string title, string content)
        {
            Result res = new Result();
            try
            {
                // A null or empty title is shown as a placeholder, and null content becomes empty
                // text, so the model always sees both labels.
                string user = "标题：" + (string.IsNullOrEmpty(title) ? "(无)" : title) + "\n内容：\n" + (content ?? "");
                // stream is false so the whole reply arrives as one body for ReadToEnd. The low
                // temperature and the 300-token cap keep the three-line answer short and stable.
                string body = "{\"model\":" + Json(ApiModel) + ",\"temperature\":0.2,\"max_tokens\":300,\"stream\":false," +
                              "\"messages\":[{\"role\":\"system\",\"content\":" + Json(SYSTEM_PROMPT) + "}," +
                              "{\"role\":\"user\",\"content\":" + Json(user) + "}]}";
                string resp = PostJson(ApiUrl, body, ApiKey);
                if (string.IsNullOrEmpty(resp)) return res;

                // The search for "content" starts at the "message" key, so any content key earlier
                // in the reply is skipped and the assistant's text is read.
                int msgIdx = resp.IndexOf("\"message\"", StringComparison.Ordinal);
                if (msgIdx < 0) return res;
                int endPos;
                // ExtractString turns \n escapes into real newlines, which ParseReply needs in
                // order to split the labelled lines.
                string mContent = ExtractString(resp, "content", msgIdx, out endPos);
                if (string.IsNullOrEmpty(mContent)) return res;

                ParseReply(mContent, res);
                res.Source = "ai"; res.Judged = true;
                return res;
            }
            catch { }
            return res;
        }

        // 纯本地规则（离线可用）
        // 只在「非常有把握是垃圾」时判无用（广告/推广、过短、极端重复）；
        // 拿不准的一律判有用 —— 过滤垃圾是这一层唯一的工作，不靠它做语义判断
        static Result LocalReview(string title, string content)
        {
            Result r = new Result();
            // The local path always counts as judged, so the sender never tags its result as
            // unreviewed.
            r.Source = "local"; r.Judged = true;
            // Title and content are joined with a space, so the letter count, keyword checks and
            // repeat check all cover both fields together.
            string all = ((title ?? "") + " " + (content ?? "")).Trim();
            // Lowercasing lets Latin keywords such as "QQ" or "BUG" match the lowercase lists.
            // Chinese text is unchanged by it.
            string low = all.ToLowerInvariant();

            int letters = 0;
            // CJK characters count as letters. Text of only punctuation or symbols, or with a
            // single character, gives letters < 2.
            foreach (char c in all) { if (char.IsLetterOrDigit(c)) letters++; }
            if (letters < 2) { r.Useful = false; r.Category = "spam"; r.Summary = "内容过短"; return r; }

            string[] ads = { "加群", "加微信", "加qq", "代练", "代打", "免费领", "点击链接", "刷单", "兼职", "日结",
                             "引流", "博彩", "赌博", "色情", "办证", "贷款", "发票" };
            // The ad check runs before the repeat check and before categorising, so text
            // containing an ad phrase is spam even if it also describes a crash.
            foreach (string a in ads)
                if (low.IndexOf(a, StringComparison.Ordinal) >= 0) { r.Useful = false; r.Category = "spam"; r.Summary = "疑似广告推广"; return r; }

            // Example: "aaaaaaaaaaaa" passes the letter check with 12 letters, then is caught here
            // as spam.
            if (HasLongRepeat(all)) { r.Useful = false; r.Category = "spam"; r.Summary = "无意义重复内容"; return r; }

            // 能分类就分类（不影响有用判定）：拿不准就保持 other
            if (ContainsAny(low, new string[] { "崩溃", "闪退", "报错", "错误", "失败", "异常", "bug", "error", "crash", "无法", "无效" })) r.Category = "bug";
            else if (ContainsAny(low, new string[] { "建议", "希望", "能不能", "增加", "支持", "添加", "优化", "feature", "suggest" })) r.Category = "suggestion";
            else if (ContainsAny(low, new string[] { "怎么", "如何", "求助", "为什么", "why" })) r.Category = "question";

            // 摘要兜底：截断的反馈全文
            string flat = all.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            while (flat.IndexOf("  ", StringComparison.Ordinal) >= 0) flat = flat.Replace("  ", " ");
            // The length counts UTF-16 chars. A 50-char text keeps its first 40 chars plus an
            // ellipsis, and text of 40 chars or fewer is kept whole.
            r.Summary = flat.Length > 40 ? flat.Substring(0, 40) + "…" : flat;
            return r;
        }

        // 本地档案：每条反馈 append 一段记录（有用/无用都存）。appdata\ResSync\feedback_archive.log
        public static void Archive(string contact, string title, string content, Result review)
        {
            try
            {
                // This is the same per-user AppData folder that BetaUI.PersistLang writes to.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ResSync");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                StringBuilder sb = new StringBuilder();
                // Each entry starts with a local-time header line and ends with a blank line,
                // which separates records in the appended log.
                sb.AppendLine("=== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===");
                sb.AppendLine("联系邮箱: " + (string.IsNullOrEmpty(contact) ? "(未填写)" : contact));
                sb.AppendLine("标题: " + (title ?? ""));
                // A null review or one with Judged false is written as a fixed placeholder, so
                // unreviewed entries can be told apart from judged ones.
                sb.AppendLine("预审: " + (review != null && review.Judged
                    ? ((review.Useful ? "有用" : "无用") + " / " + review.Source + " / " + review.Category + " / " + review.Summary)
                    : "未预审"));
                sb.AppendLine(content ?? "");
                sb.AppendLine();
                // AppendAllText creates the file if it is missing. Any IO error is swallowed, so
                // archiving never stops the feedback from being sent.
                File.AppendAllText(Path.Combine(dir, "feedback_archive.log"), sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        // 解析 AI 结构化文本输出（VERDICT / CATEGORY / SUMMARY）
        static void ParseReply(string text, Result r)
        {
            // The fields are reset first, so a reply that lacks any label falls back to useful,
            // "other" and an empty summary.
            r.Useful = true; r.Category = "other"; r.Summary = "";
            // The labels are found case-insensitively through an uppercase copy. That copy has the
            // same length, so its indexes address the original text directly.
            string up = text.ToUpperInvariant();
            int vi = up.IndexOf("VERDICT", StringComparison.Ordinal);
            if (vi >= 0)
            {
                int nl = text.IndexOf('\n', vi);
                // The verdict line runs from VERDICT to the next newline. Example: "VERDICT:
                // USELESS\nCATEGORY: bug" gives "VERDICT: USELESS", which sets Useful false;
                // without a newline, the rest of the text is used.
                string vline = (nl > vi ? text.Substring(vi, nl - vi) : text.Substring(vi)).ToUpperInvariant();
                if (vline.IndexOf("USELESS", StringComparison.Ordinal) >= 0 ||
                    vline.IndexOf("NOT USEFUL", StringComparison.Ordinal) >= 0 ||
                    vline.IndexOf("INVALID", StringComparison.Ordinal) >= 0)
                    r.Useful = false;
            }
            int ci = up.IndexOf("CATEGORY", StringComparison.Ordinal);
            // An empty value keeps the default set above, so a bare "CATEGORY:" line does not
            // blank the category.
            if (ci >= 0) { string c = ReadLineValue(text, ci); if (c.Length > 0) r.Category = c; }
            int si = up.IndexOf("SUMMARY", StringComparison.Ordinal);
            if (si >= 0) { string s = ReadLineValue(text, si); if (s.Length > 0) r.Summary = s; }
        }

        static string ReadLineValue(string text, int keyPos)
        {
            // The value is the text after the first ':' that follows the label, up to the next
            // newline. Example: "CATEGORY: **bug**\r\n" yields "bug" once whitespace, asterisks
            // and the \r are trimmed.
            int colon = text.IndexOf(':', keyPos);
            if (colon < 0) return "";
            int nl = text.IndexOf('\n', colon);
            string v = nl > colon ? text.Substring(colon + 1, nl - colon - 1) : text.Substring(colon + 1);
            return v.Trim().Trim('*', '`', ' ', '\r', '\t');
        }

        // 从一段 JSON 里找某个布尔字段：true / false / 没有
        static bool? ReadBool(string json, string key)
        {
            try
            {
                // Returns true or false only when the value literally starts with true or false. A
                // quoted "true", a number or null all give null, which callers treat as absent.
                int i = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
                if (i < 0) return null;
                // The search starts after the quoted key (its length plus two quotes), so a ':'
                // inside the key cannot be picked up.
                int colon = json.IndexOf(':', i + key.Length + 2);
                if (colon < 0) return null;
                string rest = json.Substring(colon + 1).TrimStart();
                if (rest.StartsWith("true", StringComparison.OrdinalIgnoreCase)) return true;
                if (rest.StartsWith("false", StringComparison.OrdinalIgnoreCase)) return false;
            }
            catch { }
            return null;
        }

        static bool ContainsAny(string haystack, string[] needles)
        {
            // The match is ordinal and case-sensitive. LocalReview passes lowercased text, so the
            // needles must be lowercase for Latin words to match.
            foreach (string n in needles)
                if (haystack.IndexOf(n, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        // 同一字符连续出现 >= 12 次视为无意义重复
        static bool HasLongRepeat(string text)
        {
            try
            {
                // run counts the current streak of identical chars, including spaces and
                // punctuation inside the text. It returns as soon as the streak reaches 12, so
                // eleven in a row is not enough.
                int run = 1;
                for (int i = 1; i < text.Length; i++)
                {
                    if (text[i] == text[i - 1]) { run++; if (run >= 12) return true; }
                    else run = 1;
                }
            }
            catch { }
            return false;
        }

        // 轻量 JSON 字符串转义
        static string Json(string s)
        {
            // The result is always a quoted JSON string literal, and null input becomes the empty
            // string "" rather than the JSON null.
            StringBuilder sb = new StringBuilder("\"");
            if (s != null)
            {
                foreach (char ch in s)
                {
                    switch (ch)
                    {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\t': sb.Append("\\t"); break;
                        case '\b': sb.Append("\\b"); break;
                        case '\f': sb.Append("\\f"); break;
                        default:
                            if (ch < 0x20) sb.Append("\\u" + ((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                            else sb.Append(ch);
                            break;
                    }
                }
            }
            sb.Append("\"");
            return sb.ToString();
        }

        // 发一个 POST JSON 请求，返回响应体字符串（失败返回 null）
        static string PostJson(string url, string body, string bearer)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                // Timeout governs getting the request stream and the response, while
                // ReadWriteTimeout governs each stream read or write. A slow call can therefore
                // take somewhat longer than 15 s in total.
                req.Timeout = 15000;         // 预审给 15 秒
                req.ReadWriteTimeout = 15000;
                req.UserAgent = "ResSync/1.0";
                // The header is added only for a non-empty bearer, which is how the gateway call
                // goes out without one.
                if (!string.IsNullOrEmpty(bearer)) req.Headers["Authorization"] = "Bearer " + bearer;
                byte[] data = Encoding.UTF8.GetBytes(body);
                // ContentLength must be the UTF-8 byte count, not the char count; each Chinese
                // char takes three bytes.
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                // GetResponse throws WebException for non-success status codes. The catch turns
                // that into null, so error bodies never reach the reply parsers.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream rs = resp.GetResponseStream())
                using (StreamReader reader = new StreamReader(rs, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch { return null; }
        }

        // JSON 取字符串字段（按转义规则解析），endPos = 字符串结束后的位置
        static string ExtractString(string json, string key, int startAt, out int endPos)
        {
            // endPos is set to startAt first, so it holds a value on every early return.
            endPos = startAt;
            // startAt lets callers begin the search after an anchor, as ReviewDirect does with
            // "message".
            int ki = json.IndexOf("\"" + key + "\"", startAt, StringComparison.Ordinal);
            if (ki < 0) return null;
            int colon = json.IndexOf(':', ki + key.Length + 2);
            if (colon < 0) return null;
            int i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            // A value that is not a string (a number, null, an object) gives null rather than
            // text.
            if (i >= json.Length || json[i] != '"') return null;
            i++;
            StringBuilder sb = new StringBuilder();
            while (i < json.Length)
            {
                char c = json[i];
                // A backslash that is the last char of the input has no escape letter after it, so
                // the else branch appends it as a literal.
                if (c == '\\' && i + 1 < json.Length)
                {
                    i++;
                    char n = json[i];
                    switch (n)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'u':
                            int code;
                            if (i + 4 < json.Length && int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            {
                                sb.Append((char)code);
                                i += 4;
                            }
                            break;
                        default: sb.Append(n); break;
                    }
                    // This steps past the escape letter, or past the 'u' when its hex digits were
                    // not consumed.
                    i++;
                }
                else if (c == '"') { i++; break; }
                else { sb.Append(c); i++; }
            }
            endPos = i;
            return sb.ToString();
        }
    }
}
