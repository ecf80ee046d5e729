/*
 * Holds the process-wide UI language and picks the matching string for it. Current is a static
 * field read by T on every call, so changing it through Next or assignment affects only text built
 * afterwards. FromSystemCulture maps the OS UI culture to a starting language.
 */
using System;
using System.Globalization;

namespace ResSync
{
    public static class Lang
    {
        public static LangType Current = LangType.CN;
        public static string[] LangNames = new string[] { "简体中文", "繁體中文", "English", "日本語", "한국어", "Français", "Deutsch", "Español", "Русский" };

        public static bool CN { get { return Current == LangType.CN; } }
        /// <summary>
        /// Indexes LangNames by the enum's integer value, so the array must list names in LangType
        /// order.
        /// </summary>
        public static string CurrentName { get { return LangNames[(int)Current]; } }

        public static LangType FromSystemCulture()
        {
            try
            {
                // Compared lowercased by prefix: "fr-CA" gives FR, while "pt-BR" matches nothing
                // and falls through to English, as does any exception.
                string name = (CultureInfo.CurrentUICulture.Name ?? "").ToLowerInvariant();
                if (name.StartsWith("zh"))
                {
                    // zh-TW / zh-HK / zh-MO 走繁体，否则简体
                    if (name.Contains("tw") || name.Contains("hk") || name.Contains("mo")) return LangType.TW;
                    return LangType.CN;
                }
                if (name.StartsWith("ja")) return LangType.JA;
                if (name.StartsWith("ko")) return LangType.KO;
                if (name.StartsWith("fr")) return LangType.FR;
                if (name.StartsWith("de")) return LangType.DE;
                if (name.StartsWith("es")) return LangType.ES;
                if (name.StartsWith("ru")) return LangType.RU;
            }
            catch { }
            return LangType.EN;
        }

        /// <summary>
        /// Missing Traditional Chinese text falls back to the simplified text; every other missing
        /// language falls back to English.
        /// </summary>
        public static string T(string cn, string en, string tw = null, string ja = null, string ko = null,
                              string fr = null, string de = null, string es = null, string ru = null)
        {
            switch (Current)
            {
                case LangType.CN: return cn;
                case LangType.TW: return tw == null ? cn : tw;
                case LangType.JA: return ja == null ? en : ja;
                case LangType.KO: return ko == null ? en : ko;
                case LangType.FR: return fr == null ? en : fr;
                case LangType.DE: return de == null ? en : de;
                case LangType.ES: return es == null ? en : es;
                case LangType.RU: return ru == null ? en : ru;
                default: return en;
            }
        }

        public static void Next()
        {
            int v = (int)Current + 1;
            // Wraps after nine values, one per LangNames entry, so Next on the last language
            // returns to index 0.
            if (v >= 9) v = 0;
            Current = (LangType)v;
        }
    }
}
