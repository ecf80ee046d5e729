/*
 * Downloads public pro-player pages from a settings website and parses their HTML with regular
 * expressions into four kinds of result: player lists, team directories, team rosters and
 * per-player crosshair and settings snapshots. GetPlayers, GetTeams, GetRoster and GetDetail each
 * check their cache first: a cache file younger than its age limit is used if it parses to
 * something. Otherwise the page is downloaded and parsed, and a non-empty result is written back.
 * If the download fails, whatever cache file exists is used, however old. Each cache format is
 * written by one ToCache-style method and read by its partner, so their field orders must change
 * together. Most methods swallow exceptions and return empty arrays, null, empty strings or
 * defaults instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ResSync
{
    /// <summary>
    /// prosettings.net 职业选手数据：直接抓取公开页面。
    /// 只读：本功能从不写入游戏配置。
    /// 全部网络抓取都做了容错：失败时返回空列表/null，由调用方给出提示，绝不抛出。
    /// </summary>
    public static class ProSettings
    {
        /// <summary>
        /// Twenty seconds, used as both the response timeout and the read/write timeout in
        /// Download.
        /// </summary>
        private const int TimeoutMs = 20000;

        /// <summary>地区显示名（与 Region 的 0..4 对应）。按游戏区分：无畏契约为 区服，其余游戏为 地理大区。</summary>
        public static string[] RegionNames(string game)
        {
            // The five names are indexed by the values RegionOf returns (0 to 4), so their order
            // must match RegionOf's branches. Only the "valorant" slug gets the server-region
            // names; every other slug, including unknown ones, gets the geographic set. Each entry
            // passes nine variants to Lang.T.
            if (game == "valorant")
                return new string[] { Lang.T("中国", "China", "中國", "中国", "중국", "Chine", "China", "China", "Китай"),
                                      Lang.T("太平洋", "Pacific", "太平洋", "パシフィック", "태평양", "Pacifique", "Pazifik", "Pacífico", "Пацифика"),
                                      Lang.T("EMEA", "EMEA", "EMEA", "EMEA", "EMEA", "EMEA", "EMEA", "EMEA", "EMEA"),
                                      Lang.T("美洲", "Americas", "美洲", "アメリカス", "아메리카", "Amériques", "Amerika", "América", "Америка"),
                                      Lang.T("其他", "Other", "其他", "その他", "기타", "Autre", "Sonstige", "Otros", "Другое") };
            // Index 2 is the region that RegionOf gives to any non-empty country it does not
            // recognise, so "Europe" also covers countries from outside Europe.
            return new string[] { Lang.T("亚洲", "Asia", "亞洲", "アジア", "아시아", "Asie", "Asien", "Asia", "Азия"),
                                  Lang.T("亚太", "APAC", "亞太", "アジア太平洋", "아시아태평양", "APAC", "APAC", "APAC", "АТР"),
                                  Lang.T("欧洲", "Europe", "歐洲", "ヨーロッパ", "유럽", "Europe", "Europa", "Europa", "Европа"),
                                  Lang.T("美洲", "Americas", "美洲", "アメリカス", "아메리카", "Amériques", "Amerika", "América", "Америка"),
                                  Lang.T("其他", "Other", "其他", "その他", "기타", "Autre", "Sonstige", "Otros", "Другое") };
        }

        /// <summary>游戏条目：标识 + 默认显示名；AppGameId 用于自动选对游戏。</summary>
        public static readonly GameEntry[] Games = new GameEntry[] {
            new GameEntry("valorant", "无畏契约 (VALORANT)", 0),
            new GameEntry("cs2", "反恐精英 2 (CS2)", 1),
            new GameEntry("overwatch-2", "守望先锋 2 (OW2)", 3),
            new GameEntry("fortnite", "堡垒之夜 (Fortnite)", 4),
            new GameEntry("pubg", "绝地求生 (PUBG)", 5),
            new GameEntry("rainbow-six-siege", "彩虹六号 (R6)", 6),
            new GameEntry("league-of-legends", "英雄联盟 (LOL)", 8)
        };

        /// <summary>
        /// Pairs a site slug with a fallback display name and an ID that DefaultGameIndex compares
        /// against GameProfiles.CurrentId.
        /// </summary>
        public sealed class GameEntry
        {
            /// <summary>
            /// Used as the {0} value in the list URL, as part of cache keys, and as the game name
            /// when matching roster headings.
            /// </summary>
            public readonly string Slug;
            public readonly string Display;
            public readonly int AppGameId;      // 对应 GameProfiles.CurrentId
            /// <summary>
            /// The constructor stores its arguments as given, with no checks.
            /// </summary>
            public GameEntry(string slug, string display, int appGameId)
            { Slug = slug; Display = display; AppGameId = appGameId; }
        }

        /// <summary>列表显示名：按界面语言给出。</summary>
        public static string GameDisplay(GameEntry entry)
        {
            // A null entry gives an empty string. A slug without a case here, or an exception from
            // Lang.T, falls back to the entry's own Display text.
            try
            {
                if (entry == null) return "";
                // The cases are matched on Slug rather than on Display, so renaming a Display
                // string does not affect which label is returned.
                switch (entry.Slug)
                {
                    case "valorant": return Lang.T("无畏契约 (VALORANT)", "VALORANT", "特戰英豪 (VALORANT)", "VALORANT", "VALORANT", "VALORANT", "VALORANT", "VALORANT", "VALORANT");
                    case "cs2": return Lang.T("反恐精英 2 (CS2)", "Counter-Strike 2 (CS2)", "絕對武力 2 (CS2)", "Counter-Strike 2 (CS2)", "Counter-Strike 2 (CS2)", "Counter-Strike 2 (CS2)", "Counter-Strike 2 (CS2)", "Counter-Strike 2 (CS2)", "Counter-Strike 2 (CS2)");
                    case "overwatch-2": return Lang.T("守望先锋 2 (OW2)", "Overwatch 2 (OW2)", "鬥陣特攻 2 (OW2)", "Overwatch 2 (OW2)", "Overwatch 2 (OW2)", "Overwatch 2 (OW2)", "Overwatch 2 (OW2)", "Overwatch 2 (OW2)", "Overwatch 2 (OW2)");
                    case "fortnite": return Lang.T("堡垒之夜 (Fortnite)", "Fortnite", "要塞英雄 (Fortnite)", "Fortnite", "Fortnite", "Fortnite", "Fortnite", "Fortnite", "Fortnite");
                    case "pubg": return Lang.T("绝地求生 (PUBG)", "PUBG", "絕地求生 (PUBG)", "PUBG", "PUBG", "PUBG", "PUBG", "PUBG", "PUBG");
                    case "rainbow-six-siege": return Lang.T("彩虹六号 (R6)", "Rainbow Six Siege (R6)", "虹彩六號 (R6)", "Rainbow Six Siege (R6)", "Rainbow Six Siege (R6)", "Rainbow Six Siege (R6)", "Rainbow Six Siege (R6)", "Rainbow Six Siege (R6)", "Rainbow Six Siege (R6)");
                    case "league-of-legends": return Lang.T("英雄联盟 (LOL)", "League of Legends (LOL)", "英雄聯盟 (LOL)", "League of Legends (LOL)", "League of Legends (LOL)", "League of Legends (LOL)", "League of Legends (LOL)", "League of Legends (LOL)", "League of Legends (LOL)");
                    default: return entry.Display;
                }
            }
            catch { return entry.Display; }
        }

        /// <summary>默认选中的游戏下标：跟随当前选择的游戏。</summary>
        public static int DefaultGameIndex
        {
            // Returns the position in Games of the first entry whose AppGameId equals the current
            // profile ID. It returns 0, the first entry, when nothing matches or when reading the
            // profile throws.
            get
            {
                try
                {
                    int id = GameProfiles.CurrentId;
                    for (int i = 0; i < Games.Length; i++)
                        if (Games[i].AppGameId == id) return i;
                }
                catch { }
                return 0;
            }
        }

        /// <summary>国家 → 大地区映射。未知国家 → 其他。</summary>
        public static int RegionOf(string country)
        {
            // Matching is by substring on the lowercased, trimmed name, and the groups are tested
            // in order: 0, then 1, then 3. For example, "Hong Kong" gives 0, "South Korea" gives
            // 1, "United States" gives 3 and "Germany" gives 2.
            try
            {
                string c = (country ?? "").Trim().ToLowerInvariant();
                // Only an empty or null country reaches 4 here; a country this method does not
                // know still ends up as 2 at the end.
                if (c.Length == 0) return 4;
                // This group is checked first, so a name containing one of these words maps to 0
                // even if it also contains a word from a later group.
                if (c.Contains("china") || c.Contains("taiwan") || c.Contains("hong kong")
                 || c.Contains("macau") || c.Contains("macao")) return 0;
                if (c.Contains("korea") || c.Contains("japan") || c.Contains("singapore")
                 || c.Contains("malaysia") || c.Contains("indonesia") || c.Contains("thailand")
                 || c.Contains("philippines") || c.Contains("vietnam") || c.Contains("cambodia")
                 || c.Contains("india") || c.Contains("australia") || c.Contains("new zealand")
                 || c.Contains("mongolia") || c.Contains("kazakhstan") || c.Contains("pakistan")
                 || c.Contains("bangladesh") || c.Contains("sri lanka")) return 1;
                if (c.Contains("united states") || c.Contains("canada") || c.Contains("brazil")
                 || c.Contains("argentina") || c.Contains("chile") || c.Contains("colombia")
                 || c.Contains("peru") || c.Contains("mexico") || c.Contains("uruguay")
                 || c.Contains("venezuela") || c.Contains("ecuador") || c.Contains("bolivia")
                 || c.Contains("paraguay") || c.Contains("dominican")) return 3;
                // Any non-empty country that is not in one of the three lists lands here, so 2 is
                // the default bucket, not 4.
                return 2;
            }
            catch { return 4; }
        }

        /// <summary>页面标题里的游戏关键词。</summary>
        private static string GameKeyword(string game)
        {
            // The returned keyword is lowercase and is compared against lowercased labels. For
            // "valorant" and "cs2" the slug itself is used as the keyword.
            switch (game)
            {
                case "overwatch-2": return "overwatch 2";
                case "rainbow-six-siege": return "rainbow six";
                case "league-of-legends": return "league of legends";
                default: return game;  // valorant / cs2
            }
        }

        /// <summary>游戏名 label 是否属于该游戏（容错：含关键词即算）。</summary>
        private static bool IsGameLabel(string label, string game)
        {
            // The label is lowercased and searched for GameKeyword. For example, "Overwatch 2
            // Player Roster" matches "overwatch-2". For "cs2", a label that only spells out
            // "counter-strike" is also accepted.
            try
            {
                string l = (label ?? "").ToLowerInvariant();
                if (l.Contains(GameKeyword(game))) return true;
                return game == "cs2" && l.Contains("counter-strike");
            }
            catch { return false; }
        }

        /// <summary>数据源地址（config 键 pro_list_url / pro_player_url / pro_team_url / pro_teams_url 可覆盖）。</summary>
        private static string ListUrlFormat { get { return AppConfig.Get("pro_list_url", "https://prosettings.net/lists/{0}/"); } }
        /// <summary>
        /// These formats are read from AppConfig each time they are used. An override must keep the
        /// {0} placeholder, because callers fill it with string.Format.
        /// </summary>
        private static string PlayerUrlFormat { get { return AppConfig.Get("pro_player_url", "https://prosettings.net/players/{0}/"); } }
        private static string TeamUrlFormat { get { return AppConfig.Get("pro_team_url", "https://prosettings.net/teams/{0}/"); } }
        /// <summary>
        /// The teams index URL takes no slug; one page covers every game and is filtered later by
        /// its data-games IDs.
        /// </summary>
        private static string TeamsIndexUrl { get { return AppConfig.Get("pro_teams_url", "https://prosettings.net/teams/"); } }

        /// <summary>战队条目：slug 关联战队页，Name 显示名，Logo 完整 URL。</summary>
        public sealed class TeamInfo
        {
            /// <summary>
            /// The slug is taken from the team link and is the value GetRoster expects as teamSlug.
            /// </summary>
            public string Slug = "";
            public string Name = "";
            public string Logo = "";
            /// <summary>
            /// Region starts at 4 and RegionKnown at false. TeamsToCache stores only Slug, Name and
            /// Logo, so teams read back from the cache always have these defaults.
            /// </summary>
            public int Region = 4;
            public bool RegionKnown;
            /// <summary>
            /// Falls back to the slug when no name was parsed.
            /// </summary>
            public string Show { get { return Name.Length > 0 ? Name : Slug; } }
        }

        /// <summary>职业选手条目。Display 可能为空（网站部分行只有 URL 标识）；Name 为 URL slug。
        /// Region 见 RegionOf；TeamSlug 用于拉取核心成员；Detail 仅在请求详情阶段填充。</summary>
        public class ProPlayer
        {
            /// <summary>
            /// The player's URL slug. GetDetail puts it into the player URL and into its cache key,
            /// and it is the fallback for Show.
            /// </summary>
            public string Name = "";
            public string Display = "";
            public string Team = "";
            public string TeamSlug = "";
            public string Country = "";
            /// <summary>
            /// Filled by RegionOf from Country, so a player without a country still gets a value
            /// (4), which MajorityRegion ignores because Country is empty.
            /// </summary>
            public int Region;
            public string Resolution = "";
            public string Sensitivity = "";
            public string Dpi = "";
            public string Hz = "";
            public string Edpi = "";
            /// <summary>
            /// Set to true by ParseList and FromCache. Roster players built by ParseRoster or
            /// RosterFromCache leave it false.
            /// </summary>
            public bool StatsLoaded;          // 列表同步带出 Hz/DPI/Sens/Resolution
            public Cross Detail;
            /// <summary>列表展示名：优先昵称，随后退回 URL slug。</summary>
            public string Show { get { return Display.Length > 0 ? Display : Name; } }
        }

        /// <summary>一个游戏的核心成员（拉取战队页得来，缓存）。</summary>
        public static ProPlayer[] GetRoster(string teamSlug, string game, bool forceRefresh)
        {
            try
            {
                // An empty slug returns an empty array before any cache or network access.
                if (string.IsNullOrEmpty(teamSlug)) return new ProPlayer[0];
                // The key includes both the game and the team, because one team page can list
                // rosters for several games and each game's roster is cached separately.
                string key = "roster3_" + game + "_" + teamSlug;
                // A roster cached less than one day ago is returned only if it yields at least one
                // player. Otherwise the method goes on to download.
                if (!forceRefresh && Fresh(key, 1.0))
                {
                    var c = ReadCache(key);
                    if (!string.IsNullOrEmpty(c)) { var p = RosterFromCache(c); if (p.Length > 0) return p; }
                }
                string html = Download(string.Format(TeamUrlFormat, teamSlug));
                // When the download fails, any cache file for the key is used, however old. A
                // missing file gives an empty array.
                if (string.IsNullOrEmpty(html))
                {
                    string c = ReadCache(key);
                    return c != null ? RosterFromCache(c) : new ProPlayer[0];
                }
                var roster = ParseRoster(html, game);
                // Only a non-empty roster is written, so an empty parse never replaces a good
                // cache file. That call still returns the empty roster, not the cached one.
                if (roster.Length > 0) WriteCache(key, RosterToCache(roster));
                return roster;
            }
            catch { return new ProPlayer[0]; }
        }

        /// <summary>从战队页解析「核心成员」区段（所有列出的成员，不等于 5 个上场位）。</summary>
        private static ProPlayer[] ParseRoster(string html, string game)
        {
            var result = new List<ProPlayer>();
            try
            {
                // The section runs from this game's "Player Roster" heading to the next roster
                // heading, </main>, or the end of the page. This keeps other games' rosters on the
                // same team page out of the result. CS2 headings may use the full title, as
                // IsGameLabel allows.
                string section = "<h[23][^>]*>[^<]*" + (game == "cs2" ? "(?:cs2|counter-strike)" : Regex.Escape(GameKeyword(game)))
                    + "[^<]*Player Roster[^<]*</h[23]>(.*?)(?=<h[23][^>]*>[^<]*Player Roster|</main>|$)";
                // IgnoreCase lets the heading match in any letter case, and Singleline lets the
                // lazy group span newlines. Group 1 holds the section body.
                var m = Regex.Match(html, section, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // A page without this game's roster heading gives an empty result rather than
                // parsing the whole page.
                if (!m.Success) return result.ToArray();
                string body = m.Groups[1].Value;
                // Up to 1200 characters after each name are searched for flag and team. A link
                // further away is missed, and a nearby card's details can be picked up. They are
                // read in a lookahead, so the next card's name is still there for its own match.
                foreach (Match c in Regex.Matches(body, "<h4>\\s*<a href=\"(?:https://prosettings\\.net)?/players/([a-zA-Z0-9_\\-\\.]+)/\"[^>]*>([^<]+)</a>\\s*</h4>(?=(.{0,1200}))", RegexOptions.Singleline))
                {
                    // Group 1 is the player slug, group 2 is the link text, and group 3 is the
                    // text window that follows the name.
                    var p = new ProPlayer();
                    p.Name = c.Groups[1].Value;
                    p.Display = WebUtility.HtmlDecode(c.Groups[2].Value).Trim();
                    string det = c.Groups[3].Value;
                    // Group 1 captures the flag file name, but only the alt text in group 2 is
                    // used, as the country.
                    var f = Regex.Match(det, "rounded-rectangle/([a-z\\-]+)\\.svg\" alt=\"([^\"]+)\"");
                    if (f.Success) p.Country = f.Groups[2].Value.Trim();
                    // Region is set even when no flag was found, in which case RegionOf("") gives
                    // 4.
                    p.Region = RegionOf(p.Country);
                    // The first teams link in the window becomes the team slug, which may come
                    // from the next card if this card has none.
                    var t = Regex.Match(det, "href=\"(?:https://prosettings\\.net)?/teams/([a-zA-Z0-9_\\-\\.]+)/\"");
                    if (t.Success) p.TeamSlug = t.Groups[1].Value;
                    // The team name comes from the anchor inside a "player_team" element. A
                    // missing match leaves Team empty while TeamSlug may still be set.
                    var tn = Regex.Match(det, "player_team\"[^>]*>\\s*<a[^>]*>([^<]+)</a>", RegexOptions.Singleline);
                    if (tn.Success) p.Team = WebUtility.HtmlDecode(tn.Groups[1].Value).Trim();
                    result.Add(p);
                }
            }
            catch { }
            return result.ToArray();
        }

        /// <summary>按选手 slug 取配置快照；网络失败时退回缓存；完全无法得到 → null。</summary>
        public static Cross GetDetail(string name, bool forceRefresh)
        {
            try
            {
                // The key prefix "ch2_" separates player snapshots from the list, team and roster
                // caches in the same folder.
                if (string.IsNullOrEmpty(name)) return null;
                string key = "ch2_" + name;
                // A snapshot younger than three days is used only if it parses and HasAnything is
                // true. An empty or malformed cache file causes a download.
                if (!forceRefresh && Fresh(key, 3.0))
                {
                    var c = ReadCache(key);
                    if (!string.IsNullOrEmpty(c)) { var x = CrossFromCache(c); if (x != null && x.HasAnything) return x; }
                }
                string html = Download(string.Format(PlayerUrlFormat, name));
                // When the download fails, the cache is returned at any age. The result is null
                // when the file is missing or has fewer than 17 fields.
                if (string.IsNullOrEmpty(html))
                {
                    string c = ReadCache(key);
                    return c == null ? null : CrossFromCache(c);
                }
                var d = ParsePlayerPage(html);
                // Only a snapshot with something in it is cached. The method still returns d when
                // the page gave nothing, so a successful download never returns null.
                if (d != null && d.HasAnything) WriteCache(key, CrossToCache(d));
                return d;
            }
            catch { return null; }
        }

        /// <summary>解析选手页的 field-* 行与 og:image。可用代码还原的准星由 ValCrosshair 解出，仍有原始字段作补充。</summary>
        private static Cross ParsePlayerPage(string html)
        {
            var d = new Cross();
            try
            {
                string code = "";
                // The settings table marks each row with a "field-..." class. The code cell has
                // inner tags stripped without adding spaces, so the code text stays in one piece.
                var mc = Regex.Match(html, "field-code\"[^>]*>\\s*<th[^>]*>[^<]*</th>\\s*<td[^>]*>(.*?)</td>", RegexOptions.Singleline);
                if (mc.Success) code = WebUtility.HtmlDecode(Regex.Replace(mc.Groups[1].Value, "<[^>]+>", "")).Trim();
                if (code.Length == 0)
                {
                    // If there is no code row, the whole page is scanned for a semicolon code: a
                    // digit, an optional "s;number;" part, "P;", then at least 15 more code
                    // characters.
                    var mr = Regex.Match(html, "[0-9];(?:s;[0-9]+;)?P;[0-9A-Za-z;\\.\\-]{15,}");
                    if (mr.Success) code = mr.Value;
                }
                // Text that UsableCode rejects is dropped here. Because the raw value is still
                // non-empty, the next line marks the player as having an unusable code.
                d.Code = UsableCode(code) ? code : "";
                // 有代码字段却不是支持的格式 → 标记为无法还原
                d.CodeUnusable = d.Code.Length == 0 && code.Length > 0;
                d.Color = Field(html, "crosshaircolor");
                d.ShowInner = OnOff(Field(html, "showinnerlines"), false);
                d.InnerLength = Num(Field(html, "innerlinelength"));
                d.InnerThickness = Num(Field(html, "innerlinethickness"));
                d.InnerOffset = Num(Field(html, "innerlineoffset"));
                // Opacities and outline thickness default to 1.0 when the row is missing or
                // unparseable. Lengths, offsets and thicknesses default to 0.
                d.InnerOpacity = NumOr(Field(html, "innerlineopacity"), 1.0);
                d.ShowOuter = OnOff(Field(html, "showouterlines"), false);
                d.OuterLength = Num(Field(html, "outerlinelength"));
                d.OuterThickness = Num(Field(html, "outerlinethickness"));
                d.OuterOffset = Num(Field(html, "outerlineoffset"));
                d.OuterOpacity = NumOr(Field(html, "outerlineopacity"), 1.0);
                // Every OnOff toggle here falls back to false, so a missing row reads as "off".
                d.CenterDot = OnOff(Field(html, "centerdot"), false);
                d.CenterDotThickness = Num(Field(html, "centerdotthickness"));
                d.Outlines = OnOff(Field(html, "outlines"), false);
                d.OutlineThickness = NumOr(Field(html, "outlinethickness"), 1.0);
                d.OutlineOpacity = NumOr(Field(html, "outlineopacity"), 1.0);
                var mres = Regex.Match(html, "field-resolution\"[^>]*>\\s*<th[^>]*>[^<]*</th>\\s*<td[^>]*>(.*?)</td>", RegexOptions.Singleline);
                // Inner tags become spaces and line breaks are flattened, so a cell that spans
                // several lines becomes a single line of text.
                if (mres.Success) d.Resolution = WebUtility.HtmlDecode(Regex.Replace(mres.Groups[1].Value, "<[^>]+>", " ")).Replace("\r", " ").Replace("\n", " ").Trim();
                d.Dpi = Field(html, "dpi");
                d.Sensitivity = Field(html, "sensitivity");
                d.Hz = Field(html, "hz");
                d.Edpi = Field(html, "edpi");
                // 国家：头像框 alt
                var mf = Regex.Match(html, "rounded-rectangle/[a-z\\-]+\\.svg\" alt=\"([^\"]+)\"");
                if (mf.Success) d.Country = mf.Groups[1].Value.Trim();
                // 战队 Logo：选手页 team-logo 的 <img> 为 src 加 srcset（@2x 优先）。
                var mlogo = Regex.Match(html, "player-bio__team-logo.{0,700}?srcset=\"([^\"]+)\"", RegexOptions.Singleline);
                if (mlogo.Success) d.Logo = BestSrc(mlogo.Groups[1].Value);
                // A plain src attribute is used only when the srcset gave no absolute URL, because
                // BestSrc returns an empty string in that case.
                if ((d.Logo ?? "").Length == 0)
                {
                    var ml2 = Regex.Match(html, "player-bio__team-logo.{0,700}?src=\"([^\"]+)\"", RegexOptions.Singleline);
                    if (ml2.Success) d.Logo = ml2.Groups[1].Value.Trim();
                }
                // 照片：预加载的主图，其次 og:image
                var photos = new List<string>();
                // The preload image link is preferred. A link with fetchpriority="high" is tried
                // only when there is no preload image link.
                var mf2 = Regex.Match(html, "<link[^>]*rel=\"preload\"[^>]*as=\"image\"[^>]*href=\"([^\"]+)\"", RegexOptions.Singleline);
                if (!mf2.Success) mf2 = Regex.Match(html, "<link[^>]*fetchpriority=\"high\"[^>]*href=\"([^\"]+)\"", RegexOptions.Singleline);
                if (mf2.Success) AddPhoto(photos, mf2.Groups[1].Value);
                var mog = Regex.Match(html, "og:image\"[^>]*content=\"([^\"]+)\"");
                if (mog.Success) AddPhoto(photos, mog.Groups[1].Value);
                // Candidates are joined with "|". The order is the preload or high-priority image
                // first, then og:image, each preceded by a .png variant when it is a .webp file.
                d.Photo = string.Join("|", photos.ToArray());
                // 把代码字段还原成准星观感
                if (d.Code.Length > 0)
                {
                    // Decode runs after the raw fields are filled and receives the same object. If
                    // it throws, the error is swallowed and the page's own field values are still
                    // returned.
                    try { ValCrosshair.Decode(d.Code, d); } catch { }
                }
            }
            catch { }
            return d;
        }

        /// <summary>代码是否可用于逐像素预览：VALORANT 形如 0;s;128;0;P;...，CSGO 分享码形如 CSGO-xxxxx-...。</summary>
        private static bool UsableCode(string s)
        {
            try
            {
                string t = (s ?? "").Trim();
                // Anything under 12 characters is rejected outright. For example, "0;P;c;1;o;1"
                // (11 characters) fails here.
                if (t.Length < 12) return false;
                // A code that begins with "CSGO-" is accepted on length alone, with at least 25
                // characters. Its contents are not checked.
                if (t.StartsWith("CSGO-") && t.Length >= 25) return true;
                // Other codes must begin with digits, an optional "s;number;" segment and "P;",
                // and must be at least 20 characters long in total.
                return Regex.IsMatch(t, "^[0-9]+;(?:s;[0-9]+;)?P;") && t.Length >= 20;
            }
            catch { return false; }
        }

        /// <summary>图片 URL：.webp 先补一个同名 .png 候选，再加原地址。</summary>
        private static void AddPhoto(List<string> list, string url)
        {
            try
            {
                string u = (url ?? "").Trim();
                // Empty values and inline data: URIs add nothing.
                if (u.Length == 0 || u.StartsWith("data:")) return;
                string noDef = u;
                // For example, "…/photo.webp" adds "…/photo.png" first and then "…/photo.webp", so
                // the .png candidate comes first in the list. A non-.webp URL is added only once,
                // because noDef equals u.
                if (u.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
                    noDef = u.Substring(0, u.Length - 5) + ".png";
                // The Contains checks skip URLs that are already in the list, so the same image
                // from the preload link and from og:image appears only once.
                if (!list.Contains(noDef)) list.Add(noDef);
                if (!list.Contains(u)) list.Add(u);
            }
            catch { }
        }

        /// <summary>srcset 取 -2x 候选；没有时取第一个。</summary>
        private static string BestSrc(string srcset)
        {
            try
            {
                string first = "";
                // Only absolute http(s) URLs are picked up, each ending at a space or comma, so
                // width or density descriptors such as "2x" are left out.
                foreach (Match m in Regex.Matches(srcset ?? "", "(https?://[^\\s,]+)"))
                {
                    string u = m.Groups[1].Value.Trim();
                    if (u.Length == 0) continue;
                    if (first.Length == 0) first = u;
                    // For "…/logo.png 1x, …/logo-2x.png 2x" the second URL is returned straight
                    // away. Without any "-2x" URL the first one wins, and a srcset holding only
                    // relative paths gives "".
                    if (u.Contains("-2x")) return u;
                }
                return first;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reads the value cell of the table row whose class ends with "field-" plus name. The
        /// closing quote in the pattern means "dpi" only matches a class that ends exactly in
        /// "field-dpi", not "field-dpix". Tags become spaces, entities are decoded and line breaks
        /// are flattened. A missing row gives "".
        /// </summary>
        private static string Field(string html, string name)
        {
            try
            {
                var m = Regex.Match(html, "field-" + name + "\"[^>]*>\\s*<th[^>]*>[^<]*</th>\\s*<td[^>]*>(.*?)</td>", RegexOptions.Singleline);
                if (m.Success) return WebUtility.HtmlDecode(Regex.Replace(m.Groups[1].Value, "<[^>]+>", " ")).Replace("\r", " ").Replace("\n", " ").Trim();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Matching is case-insensitive and mostly by prefix. For example, "On (Green)" is true and
        /// "Off" is false. Any text that starts with "no" is false, and text that starts with "on"
        /// is true. Anything else returns the fallback.
        /// </summary>
        private static bool OnOff(string s, bool fallback)
        {
            try
            {
                string t = (s ?? "").Trim().ToLowerInvariant();
                if (t.StartsWith("on") || t.StartsWith("yes") || t == "true" || t == "1") return true;
                if (t.StartsWith("off") || t.StartsWith("no") || t == "false" || t == "0") return false;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Missing or unparseable text reads as 0.
        /// </summary>
        private static double Num(string s) { return NumOr(s, 0.0); }

        private static double NumOr(string s, double fallback)
        {
            try
            {
                // Removes "%" and "Hz" before parsing, so "80%" gives 80 and "144 Hz" gives 144.
                // The parse uses the invariant culture, so "0,5" fails and the fallback is
                // returned.
                string t = (s ?? "").Trim().Replace("%", "").Replace("Hz", "").Trim();
                double v;
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            }
            catch { }
            return fallback;
        }

        /// <summary>成员中最多的地区（只计有国家的成员）；无法判断 → -1。</summary>
        public static int MajorityRegion(ProPlayer[] roster)
        {
            try
            {
                // Returns -1 for a null or empty roster, and also when no member has a country.
                if (roster == null || roster.Length == 0) return -1;
                var counts = new Dictionary<int, int>();
                foreach (var p in roster)
                    if (p.Country.Length > 0) counts[p.Region] = counts.ContainsKey(p.Region) ? counts[p.Region] + 1 : 1;
                int region = -1;
                int best = 0;
                foreach (var kv in counts)
                    if (kv.Value > best) { best = kv.Value; region = kv.Key; }
                return region;
            }
            catch { return -1; }
        }

        /// <summary>一个游戏的战队名录（缓存 1 天）。</summary>
        public static TeamInfo[] GetTeams(string game, bool forceRefresh)
        {
            try
            {
                string key = "teams3_" + game;
                // The team directory is cached per game for one day and is used only if at least
                // one team parses from it.
                if (!forceRefresh && Fresh(key, 1.0))
                {
                    var c = ReadCache(key);
                    if (!string.IsNullOrEmpty(c)) { var t = TeamsFromCache(c); if (t.Length > 0) return t; }
                }
                string html = Download(TeamsIndexUrl);
                // A failed download and a page with no matching cards are handled the same way:
                // both fall back to the cache file at any age.
                var teams = !string.IsNullOrEmpty(html) ? ParseTeams(html, game) : new TeamInfo[0];
                if (teams.Length > 0) { WriteCache(key, TeamsToCache(teams)); return teams; }
                string c2 = ReadCache(key);
                return c2 != null ? TeamsFromCache(c2) : new TeamInfo[0];
            }
            catch { }
            return new TeamInfo[0];
        }

        /// <summary>
        /// 解析战队索引页。卡片带 data-games（逗号分隔数字 ID），据此按游戏过滤。
        /// 游戏 ID 可由 config 键 pro_game_id_{game} 指定，否则按已知战队投票得出。
        /// </summary>
        private static TeamInfo[] ParseTeams(string html, string game)
        {
            var result = new List<TeamInfo>();
            try
            {
                var ids = new List<string>();
                // A configured ID overrides voting and is the only ID used. Voting runs only when
                // this config value is empty.
                var cfg = AppConfig.Get("pro_game_id_" + game, "");
                if (cfg.Length > 0) { ids.Add(cfg.Trim()); }
                else
                {
                    // VoteGameIds loads this game's player list, which can itself download and
                    // write the list cache.
                    ids.AddRange(VoteGameIds(html, game));
                }

                // A card runs from its js-team-card div through its h4 team link to the first
                // "</div></div>". Group 1 is the data-games list, group 2 the team slug and group
                // 3 the name.
                foreach (Match m in Regex.Matches(html, "<div class=\"card[^\"]*js-team-card\"[^>]*data-games=\"([^\"]*)\".*?<h4>\\s*<a href=\"(?:https://prosettings\\.net)?/teams/([a-zA-Z0-9_\\-\\.]+)/\"[^>]*>([^<]+)</a>.*?</div></div>", RegexOptions.Singleline))
                {
                    // With no IDs, from either config or voting, every team card is accepted, so
                    // all games' teams are returned.
                    bool ok = ids.Count == 0;
                    for (int i = 0; !ok && i < ids.Count; i++) ok = IdIn(m.Groups[1].Value, ids[i]);
                    if (!ok) continue;
                    var t = new TeamInfo();
                    t.Slug = m.Groups[2].Value;
                    t.Name = WebUtility.HtmlDecode(m.Groups[3].Value).Trim();
                    // The logo is searched within the matched card text only: srcset through
                    // BestSrc first, then the plain src.
                    var ml = Regex.Match(m.Value, "srcset=\"([^\"]+)\"");
                    if (ml.Success) t.Logo = BestSrc(ml.Groups[1].Value);
                    if (t.Logo.Length == 0)
                    {
                        var ml2 = Regex.Match(m.Value, "src=\"([^\"]+)\"");
                        if (ml2.Success) t.Logo = ml2.Groups[1].Value.Trim();
                    }
                    result.Add(t);
                }
            }
            catch { }
            return result.ToArray();
        }

        /// <summary>按该游戏已知战队卡上出现的次数投票 data-games ID，取票数最高的（并列都纳入）。</summary>
        private static List<string> VoteGameIds(string html, string game)
        {
            var ids = new List<string>();
            try
            {
                var known = new HashSet<string>();
                // Every team slug from this game's player list counts as a known team, and only
                // cards for known teams vote.
                var ps = GetPlayers(game, false);
                for (int i = 0; i < ps.Length; i++) if (ps[i].TeamSlug.Length > 0) known.Add(ps[i].TeamSlug);
                if (known.Count == 0) return ids;
                var counts = new Dictionary<string, int>();
                // The team link must appear within 400 characters after the data-games attribute.
                // A card whose link is further away does not vote.
                foreach (Match m in Regex.Matches(html, "<div class=\"card[^\"]*js-team-card\"[^>]*data-games=\"([^\"]*)\".{0,400}?/teams/([a-zA-Z0-9_\\-\\.]+)/", RegexOptions.Singleline))
                {
                    if (!known.Contains(m.Groups[2].Value)) continue;
                    // Each ID listed on a known team's card gets one vote. For example, known
                    // cards with "3,7", "3" and "3,9" give 3 three votes and 7 and 9 one vote
                    // each.
                    foreach (var tok in m.Groups[1].Value.Split(','))
                    {
                        string id = tok.Trim();
                        if (id.Length > 0) counts[id] = counts.ContainsKey(id) ? counts[id] + 1 : 1;
                    }
                }
                int best = 0;
                foreach (var kv in counts) if (kv.Value > best) best = kv.Value;
                // If no ID reaches two votes, the method returns an empty list and ParseTeams then
                // applies no game filter.
                if (best < 2) return ids;   // 连 2 张都对不上 = 映射判据不成立，直接放弃本次
                // Every ID that ties for the top count is kept. With the counts above only "3" is
                // returned.
                foreach (var kv in counts) if (kv.Value == best) ids.Add(kv.Key);
            }
            catch { }
            return ids;
        }

        /// <summary>data-games（逗号分隔）是否包含某 ID（精确匹配，不可用 Contains：1 会误中 1755）。</summary>
        private static bool IdIn(string csv, string id)
        {
            try
            {
                // Tokens are trimmed and compared whole. For example, "1, 1755" contains "1755"
                // and also "1", but "11755" contains neither.
                var parts = (csv ?? "").Split(',');
                for (int i = 0; i < parts.Length; i++)
                    if (parts[i].Trim() == id) return true;
            }
            catch { }
            return false;
        }

        // ---------------- 网络 ----------------

        private static string Download(string url)
        {
            try
            {
                // SecurityProtocol is a process-wide setting, so assigning it here also affects
                // other requests the process makes.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) ResSync";
                req.Accept = "text/html,application/xhtml+xml";
                // The body is decoded as UTF-8 whatever charset the response declares. An HTTP
                // error status or a timeout throws inside the try, so the method returns null.
                using (WebResponse resp = req.GetResponse())
                using (Stream st = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(st, Encoding.UTF8)) return sr.ReadToEnd();
            }
            catch { return null; }
        }

        // ---------------- 缓存 ----------------

        private static string CacheDir
        {
            // Under the user's roaming application-data folder: ResSync\pro_cache. Each key
            // becomes one .txt file there.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ResSync", "pro_cache"); }
        }

        private static string CacheFile(string key)
        {
            try { return Path.Combine(CacheDir, key + ".txt"); } catch { return null; }
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be read. An existing empty file returns
        /// "", which every Get method treats as unusable when checking a fresh cache.
        /// </summary>
        private static string ReadCache(string key)
        {
            try { string f = CacheFile(key); if (f != null && File.Exists(f)) return File.ReadAllText(f, Encoding.UTF8); } catch { }
            return null;
        }

        /// <summary>
        /// Creates the folder on first write. UTF8Encoding(false) writes no byte-order mark, so the
        /// first field read back has no stray leading character.
        /// </summary>
        private static void WriteCache(string key, string content)
        {
            try
            {
                if (!Directory.Exists(CacheDir)) Directory.CreateDirectory(CacheDir);
                string f = CacheFile(key);
                if (f != null) File.WriteAllText(f, content ?? "", new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Compares the file's local last-write time with the current time. For example, a file
        /// written 20 hours ago is 0.83 days old and counts as fresh for a 1-day limit but not for
        /// 0.5.
        /// </summary>
        private static bool Fresh(string key, double days)
        {
            try { string f = CacheFile(key); return f != null && File.Exists(f) && (DateTime.Now - File.GetLastWriteTime(f)).TotalDays < days; }
            catch { }
            return false;
        }

        /// <summary>缓存写入时间（无缓存返回 MinValue）。</summary>
        public static DateTime CacheTime(string key)
        {
            try { string f = CacheFile(key); if (f != null && File.Exists(f)) return File.GetLastWriteTime(f); } catch { }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Deletes the same "list3_" file that GetPlayers reads, so the next call downloads again
        /// even without forceRefresh.
        /// </summary>
        public static void ClearListCache(string game)
        {
            try { string f = CacheFile("list3_" + game); if (f != null && File.Exists(f)) File.Delete(f); } catch { }
        }

        /// <summary>
        /// Uses the same "list3_" key as GetPlayers, so the time shown matches the cache that
        /// GetPlayers reads.
        /// </summary>
        public static System.DateTime ListCacheTime(string game) { return CacheTime("list3_" + game); }

        /// <summary>
        /// Clears the "teams3_" cache that GetTeams uses. Roster caches for the same game stay.
        /// </summary>
        public static void ClearTeamCache(string game)
        {
            try { string f = CacheFile("teams3_" + game); if (f != null && File.Exists(f)) File.Delete(f); } catch { }
        }

        private static void Delete(string key) { try { string f = CacheFile(key); if (f != null && File.Exists(f)) File.Delete(f); } catch { } }

        // ---------------- 列表解析 ----------------

        /// <summary>选手列表（带出 Hz/DPI/Sens/eDPI/分辨率）；缓存 1 天。</summary>
        public static ProPlayer[] GetPlayers(string game, bool forceRefresh)
        {
            try
            {
                string key = "list3_" + game;
                // A list cached less than one day ago is used only if at least one row parses from
                // it.
                if (!forceRefresh && Fresh(key, 1.0))
                {
                    var c = ReadCache(key);
                    if (!string.IsNullOrEmpty(c)) { var p = FromCache(c); if (p.Length > 0) return p; }
                }
                string html = Download(string.Format(ListUrlFormat, game));
                var fresh = !string.IsNullOrEmpty(html) ? ParseList(html) : new ProPlayer[0];
                // Only a non-empty parse is written back. An empty parse or a failed download
                // falls back to the existing cache file, however old.
                if (fresh.Length > 0) { WriteCache(key, ToCache(fresh)); return fresh; }
                string c2 = ReadCache(key);
                return c2 != null ? FromCache(c2) : new ProPlayer[0];
            }
            catch { }
            return new ProPlayer[0];
        }

        /// <summary>
        /// 解析列表页，每行形如
        ///   <tr ...><td class="name"><a href=".../players/{slug}/">Display</a></td>
        ///   <td ...><a href=".../teams/{team}/">...</a>
        ///   <img ... rounded-rectangle/xx.svg" alt="Country"> ...</td>...
        /// 字段列优先用表头名定位，找不到时用默认列号。
        /// </summary>
        private static ProPlayer[] ParseList(string html)
        {
            var result = new List<ProPlayer>();
            try
            {
                // Maps header text to column position, ignoring case. The first header with a
                // given text keeps its position.
                var idx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var hm = Regex.Match(html, "<thead.*?</thead>", RegexOptions.Singleline);
                if (hm.Success)
                {
                    int n = 0;
                    // n counts every th, including ones with empty text, so positions stay aligned
                    // with the td cells of each row.
                    foreach (Match th in Regex.Matches(hm.Value, "<th[^>]*>(.*?)</th>", RegexOptions.Singleline))
                    {
                        string t = Regex.Replace(th.Groups[1].Value, "<[^>]+>", " ").Trim();
                        if (t.Length > 0 && !idx.ContainsKey(t)) idx[t] = n;
                        n++;
                    }
                }
                // The pattern never crosses a "</tr>", so each match is exactly one row that
                // contains a class="name" cell. Header rows and other tables without that cell are
                // skipped.
                foreach (Match tr in Regex.Matches(html, "<tr[^>]*>(?:(?!</tr>).)*?class=\"name\">(?:(?!</tr>).)*?</tr>", RegexOptions.Singleline))
                {
                    string row = tr.Value;
                    var name = Regex.Match(row, "class=\"name\"><a href=\"(?:https://prosettings\\.net)?/players/([a-zA-Z0-9_\\-\\.]+)/\"");
                    if (!name.Success) continue;
                    var p = new ProPlayer();
                    p.Name = name.Groups[1].Value;
                    // The display name is read only when the anchor contains plain text. If the
                    // anchor has nested tags, Display stays empty and Show falls back to the slug.
                    var disp = Regex.Match(row, "class=\"name\"><a href=\"[^\"]*\">([^<]+)</a>");
                    p.Display = disp.Success ? WebUtility.HtmlDecode(disp.Groups[1].Value).Trim() : "";
                    var flag = Regex.Match(row, "rounded-rectangle/([a-z\\-]+)\\.svg\" alt=\"([^\"]+)\"");
                    if (flag.Success) p.Country = flag.Groups[2].Value.Trim();
                    p.Region = RegionOf(p.Country);
                    var team = Regex.Match(row, "href=\"(?:https://prosettings\\.net)?/teams/([a-zA-Z0-9_\\-\\.]+)/\"");
                    if (team.Success) p.TeamSlug = team.Groups[1].Value;
                    // Cells are matched by position, so a td nested inside another cell would
                    // shift the column numbers.
                    var cells = Regex.Matches(row, "<td[^>]*>(.*?)</td>", RegexOptions.Singleline);
                    // Header names are looked up first. The numbers are the positions used when
                    // the header lacks that text, and a missing cell yields "".
                    p.Team = Cell(cells, idx, "Team", 1);
                    p.Hz = Cell(cells, idx, "Hz", 4);
                    p.Dpi = Cell(cells, idx, "DPI", 5);
                    p.Sensitivity = Cell(cells, idx, "Sens", 6);
                    p.Edpi = Cell(cells, idx, "eDPI", 7);
                    p.Resolution = Cell(cells, idx, "Resolution", 11);
                    // Set even when every stat cell is empty, because the flag only records that
                    // the row came from the list page.
                    p.StatsLoaded = true;
                    result.Add(p);
                }
            }
            catch { }
            return result.ToArray();
        }

        private static string Cell(MatchCollection cells, Dictionary<string, int> cols, string column, int fallbackIndex)
        {
            try
            {
                int i = fallbackIndex;
                // A header position always wins over the fallback index, even if that position is
                // outside the row. In that case the result is "", not the fallback cell.
                if (cols != null && cols.ContainsKey(column)) i = cols[column];
                if (i >= 0 && i < cells.Count)
                {
                    string t = Regex.Replace(cells[i].Groups[1].Value, "<[^>]+>", " ");
                    return WebUtility.HtmlDecode(t).Replace("\r", " ").Replace("\n", " ").Trim();
                }
            }
            catch { }
            return "";
        }

        private static string CrossToCache(Cross c)
        {
            // Writes 25 fields in a fixed order. CrossFromCache reads them back by position, so
            // any new field must go at the end.
            string[] f = new string[] {
                Clean(c.Code), Clean(c.Color),
                c.ShowInner ? "1" : "0", F(c.InnerLength), F(c.InnerThickness), F(c.InnerOffset), F(c.InnerOpacity),
                c.ShowOuter ? "1" : "0", F(c.OuterLength), F(c.OuterThickness), F(c.OuterOffset), F(c.OuterOpacity),
                c.CenterDot ? "1" : "0", F(c.CenterDotThickness),
                c.Outlines ? "1" : "0", F(c.OutlineThickness), F(c.OutlineOpacity),
                Clean(c.Photo) + "\x01" + Clean(c.Logo),
                c.CodeUnusable ? "1" : "0",
                Clean(c.Resolution), Clean(c.Dpi), Clean(c.Sensitivity), Clean(c.Hz), Clean(c.Edpi), Clean(c.Country) };
            // Clean has removed tabs and line breaks from every text field, so splitting on tabs
            // gives back the same fields.
            return string.Join("\t", f);
        }

        private static Cross CrossFromCache(string text)
        {
            try
            {
                string[] p = (text ?? "").Split('\t');
                // Fewer than 17 fields means the record is not usable, and the method returns
                // null.
                if (p.Length < 17) return null;
                var c = new Cross();
                c.Code = p[0]; c.Color = p[1];
                c.ShowInner = p[2] == "1"; c.InnerLength = Num(p[3]); c.InnerThickness = Num(p[4]); c.InnerOffset = Num(p[5]); c.InnerOpacity = NumOr(p[6], 1);
                c.ShowOuter = p[7] == "1"; c.OuterLength = Num(p[8]); c.OuterThickness = Num(p[9]); c.OuterOffset = Num(p[10]); c.OuterOpacity = NumOr(p[11], 1);
                c.CenterDot = p[12] == "1"; c.CenterDotThickness = Num(p[13]);
                c.Outlines = p[14] == "1"; c.OutlineThickness = NumOr(p[15], 1); c.OutlineOpacity = NumOr(p[16], 1);
                // Fields after the first 17 are read only if present, so shorter records still
                // load with defaults for the later fields.
                if (p.Length > 17)
                {
                    var imgs = p[17].Split('\x01');
                    if (imgs.Length > 0) c.Photo = imgs[0];
                    if (imgs.Length > 1) c.Logo = imgs[1];
                }
                if (p.Length > 18) c.CodeUnusable = p[18] == "1";
                // Resolution through Country are read only when all 25 fields are present.
                if (p.Length > 24)
                {
                    c.Resolution = p[19]; c.Dpi = p[20]; c.Sensitivity = p[21]; c.Hz = p[22]; c.Edpi = p[23];
                    c.Country = p[24];
                }
                return c;
            }
            catch { return null; }
        }

        private static string TeamsToCache(TeamInfo[] teams)
        {
            var sb = new StringBuilder();
            // One team per line. Region and RegionKnown are not written.
            foreach (var t in teams) sb.AppendLine(string.Join("\t", new string[] { Clean(t.Slug), Clean(t.Name), Clean(t.Logo) }));
            return sb.ToString();
        }

        private static TeamInfo[] TeamsFromCache(string text)
        {
            var list = new List<TeamInfo>();
            try
            {
                foreach (var line in (text ?? "").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] p = line.Split('\t');
                    // Lines with fewer than 3 fields are skipped. An empty logo still gives 3
                    // fields, because the trailing tab is kept.
                    if (p.Length < 3) continue;
                    var t = new TeamInfo(); t.Slug = p[0]; t.Name = p[1]; t.Logo = p[2];
                    list.Add(t);
                }
            }
            catch { }
            return list.ToArray();
        }

        private static string RosterToCache(ProPlayer[] players)
        {
            var sb = new StringBuilder();
            foreach (var p in players)
                sb.AppendLine(string.Join("\t", new string[] { p.Name, Clean(p.Display), Clean(p.Team), Clean(p.TeamSlug), Clean(p.Country), p.Region.ToString() }));
            return sb.ToString();
        }

        private static ProPlayer[] RosterFromCache(string text)
        {
            var list = new List<ProPlayer>();
            try
            {
                foreach (var line in (text ?? "").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] p = line.Split('\t');
                    if (p.Length < 6) continue;
                    var pl = new ProPlayer();
                    pl.Name = p[0]; pl.Display = p[1]; pl.Team = p[2]; pl.TeamSlug = p[3]; pl.Country = p[4];
                    // Region is stored as an integer string. Unparseable text falls back to 4.
                    pl.Region = (int)NumOr(p[5], 4);
                    list.Add(pl);
                }
            }
            catch { }
            return list.ToArray();
        }

        private static string ToCache(ProPlayer[] players)
        {
            var sb = new StringBuilder();
            foreach (var p in players)
                sb.AppendLine(string.Join("\t", new string[] { p.Name, Clean(p.Display), Clean(p.Team), Clean(p.TeamSlug), Clean(p.Country), p.Region.ToString(), Clean(p.Hz), Clean(p.Dpi), Clean(p.Sensitivity), Clean(p.Edpi), Clean(p.Resolution) }));
            return sb.ToString();
        }

        private static ProPlayer[] FromCache(string text)
        {
            var list = new List<ProPlayer>();
            try
            {
                foreach (var line in (text ?? "").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] p = line.Split('\t');
                    if (p.Length < 11) continue;
                    var pl = new ProPlayer();
                    pl.Name = p[0]; pl.Display = p[1]; pl.Team = p[2]; pl.TeamSlug = p[3]; pl.Country = p[4];
                    pl.Region = (int)NumOr(p[5], 4);
                    pl.Hz = p[6]; pl.Dpi = p[7]; pl.Sensitivity = p[8]; pl.Edpi = p[9]; pl.Resolution = p[10];
                    // Rows loaded from the list cache are marked as having stats, just like
                    // freshly parsed rows.
                    pl.StatsLoaded = true;
                    list.Add(pl);
                }
            }
            catch { }
            return list.ToArray();
        }

        /// <summary>
        /// Up to four decimals, invariant culture, trailing zeros dropped. For example, 1.0 gives
        /// "1", 0.5 gives "0.5" and 0.123456 gives "0.1235".
        /// </summary>
        private static string F(double d) { return d.ToString("0.####", CultureInfo.InvariantCulture); }
        /// <summary>
        /// A null value becomes "". Tabs and line breaks become spaces so a value cannot break the
        /// tab-and-line cache formats.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

        /// <summary>职业准星（解析选手页得到）。</summary>
        public class Cross
        {
            /// <summary>
            /// True only when there is a code, an unusable-code flag or one of the three visibility
            /// toggles. A page that gives only colour, stats or images counts as empty and is not
            /// cached.
            /// </summary>
            public bool HasAnything
            {
                get { return Code.Length > 0 || CodeUnusable || ShowInner || ShowOuter || CenterDot; }
            }
            public string Code = "";
            /// <summary>
            /// Set only when code text was found but UsableCode rejected it. Code is then "".
            /// </summary>
            public bool CodeUnusable;   // 该选手有代码字段但格式不受支持
            public string Color = "";
            public bool ShowInner;
            public double InnerLength, InnerThickness, InnerOffset, InnerOpacity;
            public bool ShowOuter;
            public double OuterLength, OuterThickness, OuterOffset, OuterOpacity;
            public bool CenterDot;
            public double CenterDotThickness;
            public bool Outlines;
            public double OutlineThickness, OutlineOpacity;
            /// <summary>
            /// Holds "|"-separated image candidates in the order AddPhoto built them.
            /// </summary>
            public string Photo = "";
            public string Logo = "";
            public string Resolution = "";
            public string Dpi = "";
            public string Sensitivity = "";
            public string Hz = "";
            public string Edpi = "";
            public string Country = "";
        }
    }
}
