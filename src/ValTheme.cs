/*
 * Holds the application's shared look: a table of 26 theme definitions (14 light, then 12 dark),
 * the static colour slots that controls read when painting, and a fixed set of fonts. ApplyTheme
 * selects a ThemeDef by index and derives every colour slot from its accent. It blends fixed greys
 * toward the accent with Mix, using the light or the dark recipe depending on the Light flag. The
 * static constructor applies the default theme, so the slots hold real colours before any control
 * reads them. Controls that read the slots at paint time, as ValToggle does, show a new theme on
 * their next repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;

namespace ResSync
{
    public static class ValTheme
    {
        // 26 套：前 14 浅色（雾蓝首位，默认），后 12 暗色。
        public const int DEFAULT_THEME = 0; // 雾蓝（默认）

        // 主题数据表：CN/EN 显示名、亮/暗、强调色 RGB
        public sealed class ThemeDef
        {
            /// <summary>
            /// Display names used by ThemeDisplayName. Light selects which ApplyTheme recipe runs,
            /// and R, G and B hold the accent.
            /// </summary>
            public readonly string CN, EN;
            public readonly bool Light;
            public readonly int R, G, B;
            /// <summary>
            /// Builds a new opaque Color on each read.
            /// </summary>
            public Color Accent { get { return Color.FromArgb(R, G, B); } }
            public ThemeDef(string cn, string en, bool light, int r, int g, int b)
            { CN = cn; EN = en; Light = light; R = r; G = g; B = b; }
        }

        // 14 套浅色 + 12 套暗色
        public static readonly ThemeDef[] Themes = new ThemeDef[]
        {
            // ---- 浅色 14（默认在前：雾蓝）----
            new ThemeDef("雾蓝（默认）",  "Mist",      true, 91, 124, 240), // 0 雾蓝 #5b7cf0
            new ThemeDef("石墨",          "Graphite",  true, 100, 110, 124), // 1 石墨
            new ThemeDef("翡翠",          "Emerald",   true, 16, 185, 129), // 2 翡翠
            new ThemeDef("青碧",          "Cyan",      true, 14, 165, 168), // 3 青碧
            new ThemeDef("海盐",          "Marina",    true, 56, 152, 220), // 4 海盐
            new ThemeDef("靛紫",          "Indigo",    true, 108, 92, 231), // 5 靛紫
            new ThemeDef("玫瑰",          "Rose",      true, 232, 78, 132), // 6 玫瑰
            new ThemeDef("珊瑚",          "Coral",     true, 244, 96, 88),  // 7 珊瑚
            new ThemeDef("琥珀",          "Amber",     true, 245, 158, 11), // 8 琥珀
            new ThemeDef("抹茶",          "Matcha",    true, 108, 160, 78), // 9 抹茶
            new ThemeDef("沙丘",          "Dune",      true, 196, 150, 96), // 10 沙丘
            new ThemeDef("勃艮第",        "Burgundy",  true, 150, 60, 92),  // 11 勃艮第
            new ThemeDef("薰衣草",        "Lavender",  true, 150, 130, 230), // 12 薰衣草
            new ThemeDef("蜜桃",          "Peach",     true, 245, 140, 110), // 13 蜜桃
            // ---- 暗色 12（0 午夜 ~ 11 纯黑）----
            new ThemeDef("午夜",      "Midnight",  false, 96, 132, 250), // 0
            new ThemeDef("靛夜",      "Indigo Night", false, 122, 104, 240), // 1
            new ThemeDef("暗紫",      "Nightfall", false, 150, 105, 245), // 2
            new ThemeDef("暗红",      "Ember",     false, 230, 80, 90),  // 3
            new ThemeDef("暗青",      "Abyss",     false, 45, 190, 180), // 4
            new ThemeDef("暗绿",      "Forest",    false, 72, 175, 112), // 5
            new ThemeDef("暗金",      "Gold",      false, 215, 175, 70), // 6
            new ThemeDef("墨黑",      "Ink",       false, 150, 158, 172), // 7
            new ThemeDef("暗粉",      "Blossom",   false, 235, 110, 165), // 8
            new ThemeDef("深海",      "Deep Sea",  false, 64, 140, 210), // 9
            new ThemeDef("暗橙",      "Copper",    false, 225, 130, 60), // 10
            new ThemeDef("纯黑",      "Obsidian",  false, 120, 130, 145)  // 11
        };

        public static int ThemeCount { get { return Themes.Length; } }
        /// <summary>
        /// Indexes Themes directly with ThemeId, so it depends on ThemeId staying in range, as
        /// ApplyTheme ensures.
        /// </summary>
        public static bool IsLight { get { return Themes[ThemeId].Light; } }

        /// <summary>
        /// Maps stored ids from an earlier numbering: 0 becomes 2, 1 becomes 0, and 2 becomes 1.
        /// Other values pass through unchecked, and ApplyTheme later sends any out-of-range id to
        /// the default theme.
        /// </summary>
        public static int MigrateLegacyId(int oldId)
        {
            switch (oldId)
            {
                case 0: return 2;  // -> 翡翠
                case 1: return 0;  // -> 雾蓝
                case 2: return 1;  // -> 石墨
                default: return oldId;
            }
        }

        // 主题本地化显示名
        public static string ThemeDisplayName(int id)
        {
            // An out-of-range id shows the default theme's name instead of throwing.
            if (id < 0 || id >= ThemeCount) id = DEFAULT_THEME;
            var d = Themes[id];
            // The Chinese name is used for both CN and TW. Every other language gets the English
            // name.
            return (Lang.Current == LangType.CN || Lang.Current == LangType.TW) ? d.CN : d.EN;
        }


        // 全局强调色（默认雾蓝 #5b7cf0 = ThemeId 0）；ApplyTheme 按 ThemeId 派生
        public static int ThemeId = 0;

        // 背景（由 ApplyTheme 按主题派生）；浅色为明亮冷底，暗色为薄染冷灰
        public static Color BG;
        public static Color BG_DARK;
        public static Color CARD;
        public static Color BORDER;

        // 强调色（由 ApplyTheme 派生）；ACCENT_HOVER=Lighter(强调,0.12)，ACCENT_PRESS=Darker(强调,0.16)
        public static Color ACCENT;
        public static Color ACCENT_HOVER;
        public static Color ACCENT_PRESS;
        /// <summary>
        /// The initial White is replaced by ApplyTheme's luminance-based choice when the static
        /// constructor runs.
        /// </summary>
        public static Color ON_ACCENT = Color.White;

        // 文字 / 中性（浅色主题降冷灰）
        public static Color TEXT;
        public static Color TEXT_DIM;
        public static Color BTN_BG;
        public static Color BTN_HOVER;

        // 状态色
        public static Color GREEN;
        public static Color YELLOW;

        // 工具栏 / 禁用 / 高亮色槽（由 ApplyTheme 派生）
        public static Color TOOLBAR;
        public static Color DISABLED_BG;
        public static Color DISABLED_TEXT;
        public static Color CARD_HILITE;

        /// <summary>
        /// Static field initializers run in the order they are written, so this must stay above the
        /// fonts that use it as their family name.
        /// </summary>
        private static readonly string F = ResolveUiFont();
        public static readonly Font F8 = new Font(F, 8f);
        public static readonly Font F85 = new Font(F, 8.5f);
        public static readonly Font F85B = new Font(F, 8.5f, FontStyle.Bold);
        public static readonly Font F9 = new Font(F, 9f);
        public static readonly Font F9B = new Font(F, 9f, FontStyle.Bold);
        public static readonly Font F95 = new Font(F, 9.5f);
        public static readonly Font F95B = new Font(F, 9.5f, FontStyle.Bold);
        public static readonly Font F10 = new Font(F, 10f);
        public static readonly Font F10B = new Font(F, 10f, FontStyle.Bold);
        public static readonly Font F105B = new Font(F, 10.5f, FontStyle.Bold);
        public static readonly Font F11B = new Font(F, 11f, FontStyle.Bold);
        public static readonly Font F12B = new Font(F, 12f, FontStyle.Bold);
        public static readonly Font F13B = new Font(F, 13f, FontStyle.Bold);
        public static readonly Font F14B = new Font(F, 14f, FontStyle.Bold);
        public static readonly Font F16B = new Font(F, 16f, FontStyle.Bold);
        public static readonly Font F18B = new Font(F, 18f, FontStyle.Bold);
        public static readonly Font F20B = new Font(F, 20f, FontStyle.Bold);
        public static readonly Font F22B = new Font(F, 22f, FontStyle.Bold);

        // 预览大字号（固定 Arial）
        public static readonly Font FArial30B = new Font("Arial", 30f, FontStyle.Bold);
        /// <summary>
        /// These preview fonts stay Arial whatever ResolveUiFont returns.
        /// </summary>
        public static readonly Font FArial14B = new Font("Arial", 14f, FontStyle.Bold);
        public static readonly Font FArial24B = new Font("Arial", 24f, FontStyle.Bold);

        /// <summary>
        /// One shared format that centres text both horizontally and vertically.
        /// </summary>
        public static readonly StringFormat SF_CENTER = new StringFormat
        { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        /// <summary>
        /// Runs after all field initializers. It fills every colour slot before the first read from
        /// outside the class.
        /// </summary>
        static ValTheme()
        {
            ApplyTheme(DEFAULT_THEME);
        }

        /// <summary>
        /// Per-channel linear blend, rounded, with full alpha. A t between 0 and 1 keeps channels
        /// within 0 to 255. Example: blending (245,246,249) toward the default accent (91,124,240)
        /// at 0.05 gives (237,240,249), the default BG.
        /// </summary>
        private static Color Mix(Color a, Color b, double t)
        {
            int r = (int)Math.Round(a.R + (b.R - a.R) * t);
            int g = (int)Math.Round(a.G + (b.G - a.G) * t);
            int bl = (int)Math.Round(a.B + (b.B - a.B) * t);
            return Color.FromArgb(r, g, bl);
        }
        /// <summary>
        /// Example with the default accent: Lighter at 0.12 gives (111,140,242) for hover, and
        /// Darker at 0.16 gives (76,104,202) for press.
        /// </summary>
        private static Color Lighter(Color c, double t) { return Mix(c, Color.White, t); }
        private static Color Darker(Color c, double t) { return Mix(c, Color.Black, t); }

        // 按主题派生强调色与背景。
        public static void ApplyTheme(int id)
        {
            // An out-of-range id falls back to the default, which keeps ThemeId valid for IsLight.
            ThemeId = (id >= 0 && id < Themes.Length) ? id : DEFAULT_THEME;
            var def = Themes[ThemeId];
            var a = def.Accent;
            var ah = Lighter(a, 0.12);      // 悬停
            var ap = Darker(a, 0.16);       // 按下
            // Weighted brightness of the accent decides the text colour on top of it. The default
            // accent scores about 127, so it gets white. Amber (245,158,11) scores about 167,
            // reaching 150, so it gets the dark (30,32,38).
            double lum = 0.299 * a.R + 0.587 * a.G + 0.114 * a.B;
            ON_ACCENT = lum >= 150 ? Color.FromArgb(30, 32, 38) : Color.White;
            // Light recipe: near-white bases tinted toward the accent by 3.5 to 15 percent, with
            // fixed dark text and fixed status colours.
            if (def.Light)
            {
                // 浅色主题：明亮冷底 + 薄染强调
                var bgL = Mix(Color.FromArgb(245, 246, 249), a, 0.05);
                var darkL = Mix(Color.FromArgb(233, 236, 242), a, 0.08);
                var cardL = Mix(Color.FromArgb(255, 255, 255), a, 0.035);
                var borderL = Mix(Color.FromArgb(226, 230, 238), a, 0.10);
                var btnL = Mix(Color.FromArgb(238, 241, 246), a, 0.08);
                var hvL = Mix(Color.FromArgb(228, 232, 241), a, 0.15);
                var toolL = Mix(Color.FromArgb(255, 255, 255), a, 0.05);
                BG = bgL; BG_DARK = darkL; CARD = cardL; BORDER = borderL;
                ACCENT = a; ACCENT_HOVER = ah; ACCENT_PRESS = ap;
                TEXT = Color.FromArgb(23, 27, 35);
                TEXT_DIM = Color.FromArgb(85, 95, 112);
                BTN_BG = btnL; BTN_HOVER = hvL;
                GREEN = Color.FromArgb(42, 158, 110);
                YELLOW = Color.FromArgb(192, 134, 18);
                TOOLBAR = toolL;
                DISABLED_BG = Color.FromArgb(240, 242, 246);
                DISABLED_TEXT = Color.FromArgb(178, 184, 196);
                CARD_HILITE = Color.FromArgb(255, 255, 255);
            }
            else
            {
                // 暗色主题：薄染冷灰阶
                var bg = Mix(Color.FromArgb(12, 13, 16), a, 0.10);
                // Dark recipe: near-black bases tinted toward the accent by 7 to 20 percent. Text
                // is near-white, and the dim text and disabled colours are tinted too.
                var dark = Mix(Color.FromArgb(8, 9, 12), a, 0.07);
                var card = Mix(Color.FromArgb(21, 23, 28), a, 0.12);
                var border = Mix(Color.FromArgb(42, 46, 54), a, 0.15);
                var btn = Mix(Color.FromArgb(28, 31, 37), a, 0.12);
                var hv = Mix(Color.FromArgb(41, 45, 53), a, 0.20);
                var tool = Mix(Color.FromArgb(16, 17, 21), a, 0.10);
                var card2Bg = Mix(Color.FromArgb(26, 29, 34), a, 0.10);
                var disT = Mix(Color.FromArgb(108, 114, 126), a, 0.10);
                var cardHi = Mix(Color.FromArgb(60, 64, 74), a, 0.20);

                BG = bg; BG_DARK = dark; CARD = card; BORDER = border;
                ACCENT = a; ACCENT_HOVER = ah; ACCENT_PRESS = ap;
                TEXT = Color.FromArgb(238, 240, 244);
                TEXT_DIM = Mix(Color.FromArgb(160, 164, 174), a, 0.08);
                BTN_BG = btn; BTN_HOVER = hv;
                GREEN = Color.FromArgb(88, 202, 134);
                YELLOW = Color.FromArgb(230, 180, 68);
                TOOLBAR = tool;
                DISABLED_BG = card2Bg;
                DISABLED_TEXT = disT;
                CARD_HILITE = cardHi;
            }
        }

        /// <summary>
        /// Returns the first name in the preference list that is installed. The font collection is
        /// disposed after the lookup.
        /// </summary>
        private static string ResolveUiFont()
        {
            var pref = new[] { "Microsoft YaHei UI", "Microsoft YaHei", "Segoe UI", "Microsoft JhengHei UI", "PingFang SC", "Noto Sans CJK SC", "Arial" };
            try
            {
                using (var col = new InstalledFontCollection())
                {
                    // The HashSet uses the default case-sensitive string comparison, so names must
                    // match exactly.
                    var set = new HashSet<string>(col.Families.Select(f => f.Name));
                    foreach (string p in pref) if (set.Contains(p)) return p;
                }
            }
            catch { }
            // Reached when no preferred name is installed or the lookup throws.
            return "Microsoft Sans Serif";
        }
    }
}
