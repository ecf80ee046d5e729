/*
 * Turns a VALORANT crosshair share code into fields of a ProSettings.Cross, and can also list the
 * code's raw key/value pairs for inspection. Decode and Explain both check the text with
 * LooksLikeCode and then call ParsePrimary, which splits on semicolons and pairs keys with values
 * only inside the first P section. Decode maps selected keys onto the target through Num, Int,
 * ParseHex and PresetColor, and writes only the fields whose keys are present. Explain prints each
 * listed key with a localized label from KeyDesc. Parse and format failures are caught and give
 * false, empty text or fallback values instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace ResSync
{
    // 准星代码解析器：把 VALORANT 的准星分享代码解码成 ProSettings.Cross 字段。
    public static class ValCrosshair
    {
        // 解码准星分享代码。若有字段写进 into 则返回 true。
        // 误差项（m/f）不影响外观，不碰它。
        //
        // 描边不透明度超过此值才视为开启
        private const double OUTLINE_MIN = 0.02;

        /// <summary>
        /// Quick shape test that runs before any parsing. After trimming, the text needs at least
        /// 12 characters, a leading '0' and a "P;" somewhere. Null is treated as empty and fails,
        /// so both public entry points reject it here.
        /// </summary>
        public static bool LooksLikeCode(string code)
        {
            try
            {
                string s = (code ?? "").Trim();
                // 准星 code 开头是 0，且含 P 原语
                return s.Length >= 12 && s[0] == '0' && s.IndexOf("P;") >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Fields are written in place as their keys are met, so a partial code leaves the other
        /// fields of into unchanged. Returns false without writing anything when into is null, the
        /// text fails LooksLikeCode, or the P section yields no pairs.
        /// </summary>
        public static bool Decode(string code, ProSettings.Cross into)
        {
            try
            {
                if (into == null || !LooksLikeCode(code)) return false;
                var f = ParsePrimary(code);
                if (f.Count == 0) return false;

                // Set once a recognised key is applied. The t and z keys update their fields
                // without setting it.
                bool changed = false;
                string v;

                // ---- 颜色：u 是自定义色（十六进制），没有自定义色就用预设色盘 ----
                // u=00000000 是“未自定义”的占位，A=0 且 rgb 全 0，不能照单全收
                // It counts as no custom colour. ParseHex reads only the first six hex digits, so
                // the alpha is looked at in the text itself.
                if (f.TryGetValue("u", out v) && v.Trim().TrimStart('#').Trim('0').Length > 0)
                {
                    // Example: u=FF0000FF still has non-zero digits after trimming '0', so
                    // ParseHex reads FF, 00, 00 and Color becomes "#FF0000". The trailing alpha
                    // pair is dropped.
                    var c = ParseHex(v);
                    into.Color = "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
                    changed = true;
                }
                else if (f.ContainsKey("c"))
                {
                    // c=8 表示自定义色；没有 u 时退回 c 所指的色盘色
                    {
                        // c is rounded by Int and looked up in PresetColor. Any index outside 1 to
                        // 7 gives white, and that includes 8 and non-numeric text (Num returns 0
                        // for it).
                        var presetColor = PresetColor(Int(f["c"]));
                        into.Color = "#" + presetColor.R.ToString("X2") + presetColor.G.ToString("X2") + presetColor.B.ToString("X2");
                    }
                    changed = true;
                }

                double number;

                // ---- 描边：o 超过 OUTLINE_MIN 即开启，值本身就是 0~1 的不透明度 ----
                if (f.TryGetValue("o", out v))
                {
                    // Example: o=0.5 turns outlines on at opacity 0.5. o=0.01 stores opacity 0.01
                    // but leaves Outlines off, because 0.01 is not above OUTLINE_MIN. o=3 is
                    // clamped to 1, and a negative value gives 0.
                    number = Num(v);
                    into.Outlines = number > OUTLINE_MIN;
                    into.OutlineOpacity = number > 0 ? Math.Min(1, number) : 0;
                    changed = true;
                }
                if (f.TryGetValue("t", out v))
                {
                    number = Num(v);
                    // A zero, negative or unparsable thickness keeps whatever value into already
                    // had.
                    if (number > 0) into.OutlineThickness = number;
                }

                // ---- 中心点：d 开关，z 粗细 ----
                if (f.TryGetValue("d", out v))
                {
                    // Flags count as on only above 0.5. So "1" is on, while "0" and unparsable
                    // text are off.
                    into.CenterDot = Num(v) > 0.5;
                    changed = true;
                }
                if (f.TryGetValue("z", out v))
                {
                    number = Num(v);
                    if (number > 0) into.CenterDotThickness = number;
                }

                // ---- 内外线：按方向分组解码 ----
                if (f.TryGetValue("0b", out v))
                {
                    // Inner-line switch. The length, thickness and offset lines that follow copy
                    // their numbers as-is, including 0 or negative values.
                    into.ShowInner = Num(v) > 0.5;
                    changed = true;
                }
                if (f.TryGetValue("0l", out v)) { into.InnerLength = Num(v); changed = true; }
                if (f.TryGetValue("0v", out v)) { into.InnerThickness = Num(v); changed = true; }
                if (f.TryGetValue("0o", out v)) { into.InnerOffset = Num(v); changed = true; }
                // A zero or unparsable opacity becomes 1 (fully opaque), which differs from
                // outline opacity, where 0 stays 0. Values above 1 are clamped to 1.
                if (f.TryGetValue("0a", out v)) { number = Num(v); into.InnerOpacity = number > 0 ? Math.Min(1, number) : 1; changed = true; }

                // An explicit 1b decides the outer lines. If 1b is absent, the presence of any of
                // 1l, 1v, 1o or 1a alone switches them on.
                if (f.TryGetValue("1b", out v))
                {
                    into.ShowOuter = Num(v) > 0.5;
                    changed = true;
                }
                else if (f.ContainsKey("1l") || f.ContainsKey("1v") || f.ContainsKey("1o") || f.ContainsKey("1a"))
                {
                    // 有 1 组字段却没有开关位：视为开启
                    into.ShowOuter = true;
                    changed = true;
                }
                // These do not touch changed: whenever any of these keys exists, one of the two
                // branches above has already set it.
                if (f.TryGetValue("1l", out v)) into.OuterLength = Num(v);
                if (f.TryGetValue("1v", out v)) into.OuterThickness = Num(v);
                if (f.TryGetValue("1o", out v)) into.OuterOffset = Num(v);
                if (f.TryGetValue("1a", out v)) { number = Num(v); into.OuterOpacity = number > 0 ? Math.Min(1, number) : 1; }

                return changed;
            }
            catch { return false; }
        }

        // ---- 自检：逐键列出解出的原始参数（调试用）----
        // 换算出的 Cross 字段只能看出“归一化之后”的结果；
        // 哪边是内、哪边是外，只有原始键值里才写得清楚。
        public static string Explain(string code)
        {
            try
            {
                // Non-codes give an empty string rather than an exception.
                if (!LooksLikeCode(code)) return "";
                var f = ParsePrimary(code);
                var sb = new StringBuilder();
                // 与 Decode 读取的键逐一对应，多读一个键就在这里补一个
                var keys = new[] { "c", "u", "o", "t", "d", "a", "z",
                                   "0b", "0l", "0v", "0o", "0a",
                                   "1b", "1l", "1v", "1o", "1a",
                                   "0t", "1t", "0g", "1g", "0m", "1m", "0f", "1f",
                                   "h", "f", "m", "s", "e" };
                // Lines follow the order of the keys array. Keys missing from the code are
                // skipped, and keys in the code but not in the array are never shown.
                foreach (var key in keys)
                {
                    if (!f.TryGetValue(key, out string v)) continue;
                    // Each line is the key padded to 4 characters, " = ", the value padded to 10,
                    // then the label, so the columns line up.
                    sb.AppendLine(key.PadRight(4) + " = " + v.PadRight(10) + "  " + KeyDesc(key));
                }
                // TrimEnd removes the newline AppendLine adds after the last entry.
                return sb.ToString().TrimEnd();
            }
            catch { return ""; }
        }

        // 键的释义，dump 列里对照着看；没有对应项的标记位落到默认说明
        private static string KeyDesc(string key)
        {
            try
            {
                // 分组前缀 0/1 转成内线/外线
                string grp = "";
                string rest = key;
                // A two-character key starting with 0 or 1 is split into a group label and the
                // remainder; for example, "0l" gives the inner label plus "l". Every other key
                // keeps an empty group and is matched whole.
                if (key.Length == 2 && (key[0] == '0' || key[0] == '1'))
                {
                    grp = key[0] == '0' ? Lang.T("内线", "inner", "內線", "内側", "내부",
                                                 "interne", "innen", "interna", "внутр.")
                                        : Lang.T("外线", "outer", "外線", "外側", "외부",
                                                 "externe", "außen", "externa", "внеш.");
                    rest = key.Substring(1);
                }
                // The two "o" cases are separated by their when guards: with a group prefix the
                // key means offset, without one it means outline opacity. Single keys such as "m"
                // and "f" get their label with no prefix. Anything unmatched, such as "h", "s" or
                // "e", falls to the default label.
                switch (rest)
                {
                    case "c": return Lang.T("颜色序号（8 = 自定义）", "colour index (8 = custom)", "顏色序號（8 = 自訂）", "色番号（8 = カスタム）", "색상 번호 (8 = 사용자 지정)",
                                            "index de couleur (8 = perso)", "Farbindex (8 = eigen)", "índice de color (8 = personal)", "номер цвета (8 = свой)");
                    case "u": return Lang.T("自定义颜色", "custom colour", "自訂顏色", "カスタムカラー", "사용자 지정 색",
                                            "couleur perso", "eigene Farbe", "color personal", "свой цвет");
                    case "o" when grp.Length > 0: return grp + Lang.T("偏移", "offset", "偏移", "オフセット", "오프셋",
                                                  "décalage", "Versatz", "desplazamiento", "смещение");
                    case "t": return grp + Lang.T("粗细", "thickness", "粗細", "太さ", "두께",
                                                  "épaisseur", "Stärke", "grosor", "толщина");
                    case "d": return Lang.T("中心点开关", "centre dot on/off", "中心點開關", "中心点のオン/オフ", "중심점 켜기/끄기",
                                            "point central on/off", "Punkt an/aus", "punto central on/off", "точка вкл/выкл");
                    // Ungrouped "a" is labelled as centre-dot opacity; grouped "0a" and "1a" are
                    // labelled as line opacity.
                    case "a": return grp.Length > 0
                                        ? grp + Lang.T("不透明度", "opacity", "不透明度", "不透明度", "불투명도",
                                                       "opacité", "Deckkraft", "opacidad", "непрозрачность")
                                        : Lang.T("中心点不透明度", "centre dot opacity", "中心點不透明度", "中心点の不透明度", "중심점 불투명도",
                                                 "opacité du point", "Punkt-Deckkraft", "opacidad del punto", "непрозрачность точки");
                    case "z": return Lang.T("中心点粗细", "centre dot thickness", "中心點粗細", "中心点の太さ", "중심점 두께",
                                            "épaisseur du point", "Punkt-Stärke", "grosor del punto", "толщина точки");
                    case "b": return grp + Lang.T("开关", "on/off", "開關", "オン/オフ", "켜기/끄기",
                                                  "on/off", "an/aus", "on/off", "вкл/выкл");
                    case "l": return grp + Lang.T("长度", "length", "長度", "長さ", "길이",
                                                  "longueur", "Länge", "longitud", "длина");
                    case "v": return grp + Lang.T("粗细", "thickness", "粗細", "太さ", "두께",
                                                  "épaisseur", "Stärke", "grosor", "толщина");
                    case "g": return grp + Lang.T("偏移（旧键）", "offset (legacy)", "偏移（舊鍵）", "オフセット（旧）", "오프셋(구)",
                                                  "décalage (ancien)", "Versatz (alt)", "desplazamiento (ant.)", "смещение (стар.)");
                    case "m": return grp + Lang.T("移动误差", "movement error", "移動誤差", "移動エラー", "이동 오차",
                                                  "erreur de mouvement", "Bewegungsfehler", "error de movimiento", "ошибка движения");
                    case "f": return grp + Lang.T("开火误差", "firing error", "開火誤差", "発砲エラー", "발사 오차",
                                                  "erreur de tir", "Schussfehler", "error de disparo", "ошибка стрельбы");
                    // o 无方向前缀：描边不透明度（0 关）
                    case "o" when grp.Length == 0: return Lang.T("描边不透明度（0 = 关）", "outline opacity (0 = off)", "描邊不透明度（0 = 關）", "アウトライン不透明度（0 = なし）", "테두리 불투명도 (0 = 끔)",
                                                                 "opacité du contour (0 = off)", "Umriss-Deckkraft (0 = aus)", "opacidad del contorno (0 = no)", "непрозрачность обводки (0 = выкл)");
                    default: return Lang.T("开关 / 误差项", "flag / error term", "開關 / 誤差項", "スイッチ / 誤差項", "스위치 / 오차항",
                                           "option / erreur", "Schalter / Fehler", "opción / error", "флаг / ошибка");
                }
            }
            catch { return ""; }
        }

        // 只取 P 区段，遇到 A、S 或下一个 P 区段即停。
        // 同一字段会出多份，一律取**首次出现**——
        // 字典的 [] 赋值是“后者覆盖”，所以先查 ContainsKey。
        private static Dictionary<string, string> ParsePrimary(string code)
        {
            var dict = new Dictionary<string, string>();
            try
            {
                // Example: "0;P;c;5;o;1;A;c;7" splits into segments. The P section starts at index
                // 1, so c=5 and o=1 are collected, and reading stops at A, so the later c=7 is
                // never read.
                var seg = (code ?? "").Split(';');
                int start = -1;
                for (int i = 0; i < seg.Length; i++)
                { if (seg[i].Trim() == "P") { start = i; break; } }
                if (start < 0) return dict;
                int i2 = start + 1;
                while (i2 < seg.Length)
                {
                    string key = seg[i2].Trim();
                    if (key == "A" || key == "S" || key == "P") break; // 进入下一个区段
                    // An empty segment advances by one only, so the next non-empty segment is
                    // taken as a key.
                    if (key.Length == 0) { i2++; continue; }
                    // A key in the last segment has no value after it and is stored with an empty
                    // string.
                    string val = (i2 + 1 < seg.Length) ? seg[i2 + 1].Trim() : "";
                    // Duplicates keep their first value; for example, "P;c;5;c;7" gives c=5.
                    if (!dict.ContainsKey(key)) dict[key] = val; // 取首：重复键不会从后一段冲掉前一段
                    i2 += 2;
                }
            }
            catch { }
            // Returns whatever pairs were collected before any exception.
            return dict;
        }

        /// <summary>
        /// Reads with the invariant culture, so "0.5" parses on every system locale while "0,5"
        /// fails. Null, empty and unparsable text all give 0.
        /// </summary>
        private static double Num(string s)
        {
            try
            {
                double v;
                if (double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            }
            catch { }
            return 0.0;
        }

        private static int Int(string s)
        {
            try
            {
                // Math.Round defaults to rounding half to even, so 2.5 becomes 2 and 3.5 becomes
                // 4.
                return (int)Math.Round(Num(s));
            }
            catch { return 1; }
        }

        // "#RRGGBB" 或 "RRGGBB"（可含 AA 但忽略）
        public static Color ParseHex(string hex)
        {
            try
            {
                // Example: "#1A2B3C" gives RGB 26, 43, 60 at full alpha. Text shorter than six
                // digits, or with non-hex digits (Convert throws and the catch handles it), gives
                // white.
                string s = (hex ?? "").Trim();
                if (s.StartsWith("#")) s = s.Substring(1);
                if (s.Length < 6) return Color.White;
                int r = Convert.ToInt32(s.Substring(0, 2), 16);
                int g = Convert.ToInt32(s.Substring(2, 2), 16);
                int b = Convert.ToInt32(s.Substring(4, 2), 16);
                return Color.FromArgb(r, g, b);
            }
            catch { return Color.White; }
        }

        // VALORANT 色盘 c 编号（保守取值）
        private static Color PresetColor(int idx)
        {
            // Indices 1 to 7 each have a fixed opaque RGB. Any other index gives white.
            switch (idx)
            {
                case 1: return Color.FromArgb(255, 255, 255);
                case 2: return Color.FromArgb(0, 255, 0);
                case 3: return Color.FromArgb(170, 255, 0);
                case 4: return Color.FromArgb(255, 255, 0);
                case 5: return Color.FromArgb(0, 255, 255);
                case 6: return Color.FromArgb(255, 0, 255);
                case 7: return Color.FromArgb(255, 0, 0);
                default: return Color.FromArgb(255, 255, 255);
            }
        }
    }
}
