/*
 * Lists pro players for the chosen game, narrows them by region, team and search text, and paints
 * the selected player's settings and crosshair in a custom-drawn ProfilePanel. Player lists, team
 * lists, per-player detail, rosters and images are fetched on thread-pool workers. Results come
 * back through BeginInvoke, and each callback first checks that the game slug or selected player
 * is still the one it asked for before it writes allPlayers, allTeams, teamRegion or the panel. A
 * team's region is learned from the most common region among its players' countries, from rosters
 * fetched one team at a time, or from a background scan with at most four workers. Action buttons
 * store or switch the resolution, copy codes and names, and open helper dialogs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace ResSync
{
    public class ToolboxForm : Form
    {
        /// <summary>
        /// Shared fonts for the panel's numbers, crosshair code and photo initial, built once
        /// through Mono so every ProfilePanel draws with the same instances.
        /// </summary>
        static readonly System.Drawing.Font MonoNum = Mono(12.5f, FontStyle.Bold);
        static readonly System.Drawing.Font MonoCode = Mono(9f, FontStyle.Regular);
        static readonly System.Drawing.Font MonoBig = Mono(26f, FontStyle.Bold);

        /// <summary>
        /// If building the font with the first family throws, the same size and style are retried
        /// with the second family, so the static fields are still set.
        /// </summary>
        private static System.Drawing.Font Mono(float size, FontStyle style)
        {
            try { return new System.Drawing.Font("Consolas", size, style); }
            catch { return new System.Drawing.Font("Courier New", size, style); }
        }

        // 装饰面板：职业选手参数 + 准星
        private sealed class ProfilePanel : Panel
        {
            /// <summary>
            /// Player shown by the panel. The form sets it and then calls Invalidate. While it is
            /// null, OnPaint draws only the card and a prompt.
            /// </summary>
            public ProSettings.ProPlayer Player;
            /// <summary>
            /// Detail record that feeds the crosshair preview, the colour swatch and the code text.
            /// It may be null before detail arrives or when the fetch returned nothing.
            /// </summary>
            public ProSettings.Cross Cross;
            /// <summary>
            /// Loaded off the UI thread and handed over in a BeginInvoke callback. When it is null,
            /// DrawPhoto paints a gradient with the name's first letter instead.
            /// </summary>
            public Image Photo;
            /// <summary>
            /// Optional team badge. When it is set, the team line moves right to make room for it.
            /// </summary>
            public Image Logo;
            /// <summary>
            /// True while detail for Player is being fetched. The crosshair area then shows a
            /// loading message and neither the preview nor the missing-data reason.
            /// </summary>
            public bool Loading;
            /// <summary>
            /// BuildStats on the form fills these. A null entry, or one with Max of zero, leaves
            /// DrawStatBar drawing only the empty track.
            /// </summary>
            public FieldStat Sens, Dpi, Edpi, Hz;   // 参数条用的量程
            /// <summary>
            /// Right-aligned, top-anchored format for the hint text drawn across from the crosshair
            /// preview caption.
            /// </summary>
            static readonly StringFormat SF_RIGHT = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near };

            public ProfilePanel()
            {
                // User painting with optimized double buffering and redraw on resize means the
                // fixed-coordinate layout is repainted whole on each size change, without flicker.
                DoubleBuffered = true;
                BackColor = ValTheme.CARD;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                       | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            /// <summary>
            /// Every position is a fixed pixel coordinate inside the panel; only the right-hand
            /// tag, divider lines, crosshair box and code box depend on Width. The body sits in a
            /// try with an empty catch, so an exception partway through leaves a partly drawn frame
            /// and does not reach the message loop.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                try
                {
                    var g = e.Graphics;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    // Width - 1 and Height - 1 keep the 1 px border path inside the client area,
                    // so its right and bottom edges are not cut off.
                    using (var p = DrawHelper.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 12))
                    {
                        using (var b = new SolidBrush(ValTheme.CARD)) g.FillPath(b, p);
                        using (var pen = new Pen(ValTheme.BORDER, 1)) g.DrawPath(pen, p);
                    }
                    // With no player only the prompt is drawn, and the method returns before any
                    // code that reads player fields.
                    if (Player == null)
                    {
                        using (var b = new SolidBrush(ValTheme.TEXT_DIM))
                            g.DrawString(Lang.T("从左侧选一名选手查看资料", "Pick a player on the left",
                                "從左側選一名選手查看資料", "左から選手を選択", "왼쪽에서 선수를 선택하세요",
                                "Choisissez un joueur à gauche", "Wähle links einen Spieler", "Elige un jugador a la izquierda", "Выберите игрока слева"), ValTheme.F95, b, 22, 22);
                        return;
                    }

                    // The rest of OnPaint reads the player through this local.
                    var player = Player;

                    // 头像
                    DrawPhoto(g, new Rectangle(20, 18, 80, 80));

                    // 名字
                    using (var b = new SolidBrush(ValTheme.TEXT))
                        g.DrawString(player.Show, ValTheme.F16B, b, 116, 20);

                    // 分辨率标
                    string res = player.Resolution.Length > 0 ? player.Resolution + RatioOf(player.Resolution)
                               : Lang.T("待获取", "n/a", "待取得", "未取得", "미확인", "à venir", "ausstehend", "pendiente", "нет данных");
                    // The tag's width follows the measured text plus 22 px of padding, and the tag
                    // sits 20 px in from the right edge. Example: text 98.3 px wide gives tagW =
                    // 99 + 22 = 121 and X = Width - 141.
                    SizeF rs = g.MeasureString(res, ValTheme.F95B);
                    int tagW = (int)Math.Ceiling(rs.Width) + 22;
                    // The 28 px tall tag starts at y 22, level with the name, and its text is
                    // drawn 6 px lower inside it.
                    var tagR = new Rectangle(Width - 20 - tagW, 22, tagW, 28);
                    using (var pth = DrawHelper.RoundRect(tagR, 8))
                    {
                        using (var b = new SolidBrush(Color.FromArgb(22, ValTheme.ACCENT))) g.FillPath(b, pth);
                        using (var pen = new Pen(Color.FromArgb(60, ValTheme.ACCENT), 1)) g.DrawPath(pen, pth);
                    }
                    using (var b = new SolidBrush(ValTheme.ACCENT))
                        g.DrawString(res, ValTheme.F95B, b,
                            new RectangleF(tagR.X, tagR.Y + 6, tagR.Width, tagR.Height), ValTheme.SF_CENTER);

                    // 左下：战队
                    int lx = 116;
                    // With a logo, an 18 px image is fitted inside a 22 px dark rounded box, and
                    // the team text start moves from 116 to 146 so it doesn't overlap.
                    if (Logo != null)
                    {
                        var box = new Rectangle(116, 58, 22, 22);
                        using (var pth = DrawHelper.RoundRect(box, 6))
                        using (var b = new SolidBrush(ValTheme.BG_DARK)) g.FillPath(b, pth);
                        DrawFit(g, Logo, new Rectangle(118, 60, 18, 18));
                        lx = 146;
                    }
                    using (var b = new SolidBrush(ValTheme.TEXT_DIM))
                    {
                        // An empty team shows as "-". A non-empty country is appended after a
                        // dotted separator, so "Team · Country" or just "- · Country".
                        var team = player.Team.Length > 0 ? player.Team : "-";
                        if (player.Country.Length > 0) team += "   ·   " + player.Country;
                        g.DrawString(team, ValTheme.F10, b, lx, 61);
                    }
                    // 赛区标签（按游戏取赛区名）
                    string[] regNames = ProSettings.RegionNames(CurrentGameSlug);
                    // Region names come from the static CurrentGameSlug, so the index is checked
                    // against this game's array. The second condition leaves out the tag for
                    // region 4 when the player has no country.
                    if (player.Region >= 0 && player.Region < regNames.Length
                        && (player.Country.Length > 0 || player.Region != 4))   // 没填国家且赛区为 4 就不贴
                    {
                        string reg = regNames[player.Region];
                        SizeF rsz = g.MeasureString(reg, ValTheme.F8);
                        // The tag's width is the measured name plus 16 px, and the name is centred
                        // with a 2 px top inset.
                        var rr = new Rectangle(116, 84, (int)Math.Ceiling(rsz.Width) + 16, 18);
                        using (var pth = DrawHelper.RoundRect(rr, 5))
                        using (var b = new SolidBrush(Color.FromArgb(24, ValTheme.ACCENT))) g.FillPath(b, pth);
                        using (var b = new SolidBrush(ValTheme.ACCENT))
                            g.DrawString(reg, ValTheme.F8, b,
                                new RectangleF(rr.X, rr.Y + 2, rr.Width, rr.Height), ValTheme.SF_CENTER);
                    }

                    // 参数四格 + 占 ProSettings 收录里的强度
                    Line(g, 112);
                    // Captions for the four columns. Their order must match vals and stats below,
                    // because one index i reads all three arrays.
                    string[] cap = {
                        Lang.T("灵敏度", "SENSITIVITY", "靈敏度", "感度", "감도", "SENSIBILITÉ", "EMPFINDLICHKEIT", "SENSIBILIDAD", "ЧУВСТВ."),
                        Lang.T("鼠标 DPI", "MOUSE DPI", "滑鼠 DPI", "マウスDPI", "마우스 DPI", "DPI SOURIS", "MAUS-DPI", "DPI RATÓN", "DPI МЫШИ"),
                        "eDPI",
                        Lang.T("回报率", "POLLING RATE", "回報率", "ポーリング", "폴링", "FRÉQUENCE", "ABFRAGERATE", "SONDEO", "ОПРОС"),
                    };
                    // The "Hz" suffix is added only to a non-empty value, so a missing polling
                    // rate stays empty and Nz shows "-". ParseNum strips the suffix again when the
                    // bar is drawn.
                    string[] vals = { player.Sensitivity, player.Dpi, player.Edpi, player.Hz.Length > 0 ? player.Hz + " Hz" : "" };
                    // The four range objects in the same order as the captions. Any of them may be
                    // null before BuildStats has run.
                    FieldStat[] stats = { Sens, Dpi, Edpi, Hz };
                    for (int i = 0; i < 4; i++)
                    {
                        // Columns are 114 px apart from x 20, so they start at 20, 134, 248 and
                        // 362. Each column after the first gets a faint divider 8 px to its left.
                        int x = 20 + i * 114;
                        if (i > 0)
                        {
                            using (var pen = new Pen(Color.FromArgb(70, ValTheme.BORDER), 1))
                                g.DrawLine(pen, x - 8, 126, x - 8, 180);
                        }
                        using (var b = new SolidBrush(ValTheme.TEXT_DIM)) g.DrawString(cap[i], ValTheme.F8, b, x, 126);
                        // Nz turns an empty value into "-" so the column never looks blank.
                        using (var b = new SolidBrush(ValTheme.TEXT)) g.DrawString(Nz(vals[i]), MonoNum, b, x, 141);
                        // Each bar is 100 px wide at y 174. ParseNum returns 0 for text it can't
                        // read, and DrawStatBar then draws only the track.
                        DrawStatBar(g, new Rectangle(x, 174, 100, 5), ParseNum(vals[i]), stats[i]);
                    }

                    // 准星预览
                    Line(g, 196);
                    using (var b = new SolidBrush(ValTheme.TEXT_DIM))
                    {
                        g.DrawString(Lang.T("准星预览", "CROSSHAIR", "準星預覽", "クロスヘア", "조준선 미리보기",
                            "APERÇU DU CROSSHAIR", "CROSSHAIR-VORSCHAU", "VISTA DE MIRA", "ПРИЦЕЛ"), ValTheme.F85, b, 20, 210);
                        g.DrawString(Lang.T("按选手参数等比示意", "drawn to scale from settings", "按選手參數等比示意", "設定値から再現", "설정값 기준 재현",
                            "d'après les réglages", "nach Einstellungen", "según ajustes", "по настройкам"), ValTheme.F8, b,
                            new RectangleF(20, 212, 282, 16), SF_RIGHT);
                    }
                    // The preview box keeps 20 px margins on both sides and is 114 px tall. The
                    // same rectangle serves all three states below.
                    var cross = new Rectangle(20, 230, Width - 40, 114);
                    // Three mutually exclusive states: the fetch is still running, CrosshairView
                    // can render Cross, or neither, in which case a reason is shown on a dark box.
                    if (Loading)
                    {
                        using (var pth = DrawHelper.RoundRect(cross, 10))
                        using (var b = new SolidBrush(Color.FromArgb(11, 12, 16))) g.FillPath(b, pth);
                        using (var b = new SolidBrush(Color.FromArgb(150, 255, 255, 255)))
                            g.DrawString(Lang.T("正在获取准星…", "loading crosshair…", "正在取得準星…", "取得中…", "불러오는 중…",
                                "chargement…", "laden…", "cargando…", "загрузка…"), ValTheme.F9, b, cross, ValTheme.SF_CENTER);
                    }
                    else if (CrosshairView.CanDraw(Cross))
                    {
                        CrosshairView.Draw(g, cross, Cross);
                    }
                    else
                    {
                        using (var pth = DrawHelper.RoundRect(cross, 10))
                        using (var b = new SolidBrush(Color.FromArgb(11, 12, 16))) g.FillPath(b, pth);
                        using (var b = new SolidBrush(Color.FromArgb(130, 255, 255, 255)))
                        {
                            // When Cross exists with a code or with CodeUnusable set, the data
                            // exists but can't be drawn. When Cross is null or carries neither,
                            // the text says there is no crosshair data.
                            string reason = Cross != null && (Cross.Code.Length > 0 || Cross.CodeUnusable)
                                ? Lang.T("该游戏站点没有提供可还原的准星参数", "no drawable crosshair data on the site",
                                    "該遊戲站點沒有提供可還原的準星參數", "コードのみ", "코드만 제공",
                                    "code seul", "nur Code", "solo código", "только код")
                                : Lang.T("该选手没有收录准星", "no crosshair data", "該選手沒有收錄準星", "データなし", "데이터 없음",
                                    "aucune donnée", "keine Daten", "sin datos", "нет данных");
                            g.DrawString(reason, ValTheme.F9, b, cross, ValTheme.SF_CENTER);
                        }
                    }

                    // 准星代码
                    using (var b = new SolidBrush(ValTheme.TEXT_DIM))
                        g.DrawString(Lang.T("准星代码", "CROSSHAIR CODE", "準星代碼", "クロスヘアコード", "조준선 코드",
                            "CODE CROSSHAIR", "CROSSHAIR-CODE", "CÓDIGO DE MIRA", "КОД ПРИЦЕЛА"), ValTheme.F8, b, 20, 356);
                    // The 12 px colour swatch beside the code caption is drawn only when there is
                    // a code to go with it. Its colour comes from Cross.Color through
                    // CrosshairView.ColorFrom.
                    if (Cross != null && Cross.Code.Length > 0)
                    {
                        Color swatch = CrosshairView.ColorFrom(Cross.Color);
                        var sw = new Rectangle(Width - 32, 355, 12, 12);
                        using (var pth = DrawHelper.RoundRect(sw, 3))
                        {
                            using (var b = new SolidBrush(swatch)) g.FillPath(b, pth);
                            using (var pen = new Pen(Color.FromArgb(90, ValTheme.BORDER), 1)) g.DrawPath(pen, pth);
                        }
                    }
                    using (var b = new SolidBrush(ValTheme.TEXT))
                    {
                        // Falls back in order: the real code, then a hash-only note when
                        // CodeUnusable is set, then a not-available note. A null Cross goes
                        // straight to the last case.
                        string code = Cross != null && Cross.Code.Length > 0
                            ? Cross.Code
                            : (Cross != null && Cross.CodeUnusable
                                ? Lang.T("（站点只提供哈希，游戏内无法导入）", "(site gives only a hash)", "（站點只提供雜湊，無法匯入）", "（ハッシュのみ）", "(해시만 제공)",
                                    "(hash uniquement)", "(nur Hash)", "(solo hash)", "(только хэш)")
                                : Lang.T("（未收录）", "(not available)", "（未收錄）", "（未収録）", "(없음)", "(indisponible)", "(nicht verfügbar)", "(no disponible)", "(нет данных)"));
                        // Without a string format the code wraps inside the 62 px tall box, so a
                        // long code spreads over several lines and is clipped at the bottom of the
                        // box.
                        g.DrawString(code, MonoCode, b, new RectangleF(20, 374, Width - 40, 62));
                    }
                }
                catch { }
            }

            /// <summary>
            /// Clips to a rounded 12 px rectangle so both the photo and the placeholder get round
            /// corners. Graphics state is saved and restored so the clip doesn't affect anything
            /// OnPaint draws afterwards.
            /// </summary>
            private void DrawPhoto(Graphics g, Rectangle box)
            {
                using (var pth = DrawHelper.RoundRect(box, 12))
                {
                    var state = g.Save();
                    g.SetClip(pth);
                    if (Photo != null)
                    {
                        DrawCover(g, Photo, box);
                    }
                    else
                    {
                        // Placeholder background: a 60 degree gradient from a lighter to a darker
                        // grey across the box.
                        using (var b = new LinearGradientBrush(box,
                            Color.FromArgb(38, 41, 48), Color.FromArgb(16, 17, 21), 60f))
                            g.FillRectangle(b, box);
                        // 斜条纹装饰
                        using (var pen = new Pen(Color.FromArgb(28, 255, 255, 255), 1))
                            for (int x = -box.Height; x < box.Width; x += 12)
                                g.DrawLine(pen, box.X + x, box.Bottom, box.X + x + box.Height, box.Y);
                        // 无照片就给名字首字母当头像
                        string ini = Player != null && Player.Show.Length > 0
                            ? Player.Show.Substring(0, 1).ToUpperInvariant() : "?";
                        // The initial is the first character of Show in upper case, or "?" when
                        // there is no name, centred in the box with the large mono font.
                        using (var b = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
                            g.DrawString(ini, MonoBig, b, new RectangleF(box.X, box.Y, box.Width, box.Height), ValTheme.SF_CENTER);
                    }
                    // The clip is restored before the border is drawn, so the 1 px outline is not
                    // cut in half by the clip edge.
                    g.Restore(state);
                    // Only a real photo gets an outline. The placeholder's gradient already marks
                    // the box edge.
                    if (Photo != null)
                        using (var pen = new Pen(Color.FromArgb(40, ValTheme.BORDER), 1))
                            g.DrawPath(pen, pth);
                }
            }

            // 裁切铺满（cover）
            static void DrawCover(Graphics g, Image img, Rectangle box)
            {
                try
                {
                    // Compares the box aspect ar with the image aspect ir and crops the source to
                    // the box aspect, centred, so the box is filled with no distortion. Example:
                    // 80×80 box, 200×100 image: ir 2 > ar 1, so sh = 100, sw = 100, sx = 50, sy =
                    // 0, and the middle square is drawn.
                    double ar = (double)box.Width / box.Height;
                    double ir = (double)img.Width / img.Height;
                    int sw, sh;
                    // A wider image keeps its full height and is trimmed left and right. A taller
                    // one keeps its full width and is trimmed top and bottom.
                    if (ir > ar) { sh = img.Height; sw = (int)Math.Round(img.Height * ar); }
                    else { sw = img.Width; sh = (int)Math.Round(img.Width / ar); }
                    int sx = (img.Width - sw) / 2, sy = (img.Height - sh) / 2;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(img, box, new Rectangle(sx, sy, sw, sh), GraphicsUnit.Pixel);
                }
                catch { }
            }

            // 完整显示（冠名图等长条 logo 不裁切）
            static void DrawFit(Graphics g, Image img, Rectangle box)
            {
                try
                {
                    // Scales by the smaller of the two ratios so the whole image fits, then
                    // centres it. Example: 18×18 box and a 90×30 logo give s = 0.2, w = 18, h = 6,
                    // and the logo is drawn 6 px below the box top.
                    double s = Math.Min((double)box.Width / img.Width, (double)box.Height / img.Height);
                    // Clamping to at least 1 px keeps a very thin image from producing a zero-size
                    // destination.
                    int w = Math.Max(1, (int)Math.Round(img.Width * s));
                    int h = Math.Max(1, (int)Math.Round(img.Height * s));
                    var dst = new Rectangle(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(img, dst);
                }
                catch { }
            }

            // The end comes from the panel's width, not the clip, which may be only part of it.
            void Line(Graphics g, int y)
            {
                // The divider keeps the same 20 px side margins as the rest of the layout.
                using (var pen = new Pen(ValTheme.BORDER, 1))
                    g.DrawLine(pen, 20, y, Width - 20, y);
            }

            // 画参数条：绝对量程条 + 平均值标记
            static void DrawStatBar(Graphics g, Rectangle bar, double value, FieldStat stat)
            {
                try
                {
                    // The full-width track is drawn first, so it still shows when the method
                    // returns early below.
                    using (var pth = DrawHelper.RoundRect(bar, 2))
                    using (var b = new SolidBrush(Color.FromArgb(120, ValTheme.BORDER))) g.FillPath(b, pth);
                    // With no range object, a non-positive maximum or a non-positive value there
                    // is nothing to scale, and only the empty track stays.
                    if (stat == null || stat.Max <= 0 || value <= 0) return;
                    // The fill is the value's share of the largest value in the current scope,
                    // capped at full width, with at least 3 px so tiny values stay visible.
                    // Example: value 800, Max 1600 and a 100 px bar give 50 px.
                    double frac = Math.Min(1.0, value / stat.Max);
                    int w = Math.Max(3, (int)Math.Round(bar.Width * frac));
                    using (var pth = DrawHelper.RoundRect(new Rectangle(bar.X, bar.Y, w, bar.Height), 2))
                    using (var b = new SolidBrush(ValTheme.ACCENT)) g.FillPath(b, pth);
                    // The average marker is a 2 px line reaching 2 px above and below the bar.
                    // Example: Avg 400, Max 1600 on a 100 px bar puts it at bar.X + 25.
                    if (stat.Avg > 0)
                    {
                        int ax = bar.X + (int)Math.Round(bar.Width * Math.Min(1.0, stat.Avg / stat.Max));
                        using (var pen = new Pen(Color.FromArgb(200, ValTheme.TEXT), 2))
                            g.DrawLine(pen, ax, bar.Y - 2, ax, bar.Bottom + 2);
                    }
                }
                catch { }
            }

            // 1920×1080 → 16:9；1024×768 → 4:3
            static string RatioOf(string res)
            {
                try
                {
                    // Lowercasing lets "1920X1080" split like "1920x1080". Anything that doesn't
                    // give exactly two parts returns an empty suffix.
                    var t = res.ToLowerInvariant().Split('x');
                    if (t.Length != 2) return "";
                    // Invariant parsing. A non-numeric part throws, and the catch returns "", so
                    // the tag then shows the bare resolution.
                    int w = int.Parse(t[0].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    int h = int.Parse(t[1].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    // Both sides are divided by their greatest common divisor: 1920 and 1080 share
                    // 120, giving "  16:9". 1280×1024 gives "  5:4". The two leading spaces
                    // separate the ratio from the resolution in the tag.
                    int g = Gcd(w, h);
                    return "  " + (w / g) + ":" + (h / g);
                }
                catch { return ""; }
            }

            /// <summary>
            /// Euclid's algorithm by repeated remainder. A result of 0 (both inputs 0) becomes 1,
            /// so RatioOf never divides by zero and "0x0" comes out as "0:0".
            /// </summary>
            static int Gcd(int a, int b) { while (b != 0) { int t = a % b; a = b; b = t; } return a > 0 ? a : 1; }

            /// <summary>
            /// Strips "Hz" and "%" and parses with the invariant culture. NumberStyles.Float allows
            /// no thousands separator, so "1,600" fails and gives 0. Callers treat 0 as missing.
            /// </summary>
            static double ParseNum(string s)
            {
                try
                {
                    string t = (s ?? "").Trim().Replace("Hz", "").Replace("%", "").Trim();
                    double v;
                    if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v)) return v;
                }
                catch { }
                return 0;
            }

            /// <summary>
            /// Shows "-" for a null or empty value.
            /// </summary>
            static string Nz(string s) { return string.IsNullOrEmpty(s) ? "-" : s; }
        }

        /// <summary>
        /// Largest positive value and mean of the positive values for one column. BuildStats
        /// computes both, and zero in either means there was nothing to measure.
        /// </summary>
        private sealed class FieldStat
        {
            public readonly double Max, Avg;
            public FieldStat(double max, double avg) { Max = max; Avg = avg; }
        }

        // ---------------------------------------------------------------- 选项（战队按赛区归类）
        private sealed class TeamPick
        {
            /// <summary>
            /// Marks the single "all teams" entry that RebuildTeamFilter and ResetAll put first.
            /// Filtering code tests this flag, not Slug.
            /// </summary>
            public bool All;
            public string Slug = "";
            public string Name = "";
            /// <summary>
            /// Region index learned for the team, or -1 when still unknown. A team with -1 is left
            /// out whenever a specific region is chosen.
            /// </summary>
            public int Region = -1;
            /// <summary>
            /// Used as menu item text and, with an arrow added, as the pill caption.
            /// </summary>
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Group row in the player list. OnPlayerSelected casts the selected item to a player, so
        /// picking a header does nothing, and MeasureItem gives it a shorter row.
        /// </summary>
        private sealed class TeamHeader
        {
            /// <summary>
            /// Region name, or the ungrouped label, drawn before the count.
            /// </summary>
            public readonly string Title;
            /// <summary>
            /// Number of players listed under this header after filtering.
            /// </summary>
            public readonly int Count;
            public TeamHeader(string title, int count) { Title = title; Count = count; }
        }

        // 菜单配色跟随当前主题
        private sealed class ThemedMenuColors : ProfessionalColorTable
        {
            /// <summary>
            /// Each getter returns the current ValTheme value on every call, so menus built earlier
            /// still pick up the colours in effect when they are drawn.
            /// </summary>
            public override Color ToolStripDropDownBackground { get { return ValTheme.CARD; } }
            public override Color MenuItemSelected { get { return ValTheme.BTN_HOVER; } }
            public override Color MenuItemBorder { get { return ValTheme.BORDER; } }
            public override Color MenuBorder { get { return ValTheme.BORDER; } }
            public override Color ImageMarginGradientBegin { get { return ValTheme.CARD; } }
            public override Color ImageMarginGradientMiddle { get { return ValTheme.CARD; } }
            public override Color ImageMarginGradientEnd { get { return ValTheme.CARD; } }
            public override Color SeparatorDark { get { return ValTheme.BORDER; } }
            public override Color SeparatorLight { get { return ValTheme.BORDER; } }
        }

        private sealed class ThemedMenuRenderer : ToolStripProfessionalRenderer
        {
            public ThemedMenuRenderer() : base(new ThemedMenuColors()) { }
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                // Text colour is chosen per item from its Enabled state before the base renderer
                // draws the text.
                try { e.TextColor = e.Item.Enabled ? ValTheme.TEXT : ValTheme.DISABLED_TEXT; }
                catch { }
                base.OnRenderItemText(e);
            }
        }

        // 通知主窗体设置已变（手动分辨率已更新）
        public static Action OnSettingsChanged;

        private ValButton pillGame, pillRegion, pillTeam;
        private ContextMenuStrip menuGame, menuRegion, menuTeam;
        /// <summary>
        /// Index into ProSettings.Games. CurrentSlug reads it, and SetGame changes it only for a
        /// valid index.
        /// </summary>
        private int gameIndex;
        /// <summary>
        /// 0 means all regions. Any other value r selects regionNames[r - 1], so code that filters
        /// subtracts one and treats -1 as no filter.
        /// </summary>
        private int regionIndex;
        /// <summary>
        /// Current entry of teamPicks. RebuildTeamFilter replaces it on every rebuild and keeps the
        /// same team when it is still listed.
        /// </summary>
        private TeamPick teamPick;
        /// <summary>
        /// Region names for the current game, reloaded by ResetAll. The grouped list, the region
        /// menu and the region pill all index it.
        /// </summary>
        private string[] regionNames = new string[0];
        /// <summary>
        /// Rebuilt from scratch each time. Index 0 is the All entry, and RebuildTeamMenu maps menu
        /// positions straight onto these indices.
        /// </summary>
        private List<TeamPick> teamPicks = new List<TeamPick>();
        private TextBox txtSearch;
        private ListBox lstPlayers;
        private Panel listWrap;
        private ProfilePanel panel;
        private Label lblStatus;
        private ValButton btnApplyRes, btnSwitchNow, btnCopyCross, btnCopyName, btnMyCrosshairs, btnNameHint, btnRefresh, btnScanRegions, btnTry, btnCheck;
        /// <summary>
        /// Player pool behind the list. LoadList replaces it and MergeRoster swaps in a longer
        /// copy. The player objects are shared with the list and are changed in place by
        /// ApplyDetail and MergeRoster.
        /// </summary>
        private ProSettings.ProPlayer[] allPlayers = new ProSettings.ProPlayer[0];
        /// <summary>
        /// Team list from GetTeams. StartRegionScan and UpdateStatus count only these teams.
        /// </summary>
        private ProSettings.TeamInfo[] allTeams = new ProSettings.TeamInfo[0];
        /// <summary>
        /// Team slug to region index, filled by LearnTeamRegions, LearnTeamRegionsFromRoster and
        /// StartRegionScan. A later write for the same slug replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, int> teamRegion = new Dictionary<string, int>();
        /// <summary>
        /// Team slug to display name, learned from players. RebuildTeamFilter uses it to list teams
        /// that GetTeams did not return.
        /// </summary>
        private readonly Dictionary<string, string> teamName = new Dictionary<string, string>();
        /// <summary>
        /// Slugs whose roster was already requested, so EnsureRoster asks at most once per team
        /// until a refresh or reset clears the set.
        /// </summary>
        private readonly HashSet<string> rosterTried = new HashSet<string>();
        private readonly HashSet<string> regionScanned = new HashSet<string>();
        /// <summary>
        /// loading and loadingTeams stop a second fetch of the same kind from starting while one is
        /// running. scanning does the same for the region scan. forceDetail makes the next detail
        /// fetch bypass the cache once, after Refresh.
        /// </summary>
        private bool loading, loadingTeams, scanning, forceDetail;
        /// <summary>
        /// Selected player. Async callbacks compare against it and drop their results when the
        /// selection has moved on.
        /// </summary>
        private ProSettings.ProPlayer current;
        /// <summary>
        /// Static, so the nested panel can read it while painting region tags. It is set from
        /// CurrentSlug in the constructor, in Prewarm and on every game change.
        /// </summary>
        static string CurrentGameSlug = "valorant";

        public ToolboxForm()
        {
            // Borderless window with the close button and title drawn by this form. It stays out
            // of the taskbar and is centred on its parent.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1000, 700);
            BackColor = ValTheme.BG;
            ForeColor = ValTheme.TEXT;
            Font = ValTheme.F9;
            ShowInTaskbar = false;
            this.DoubleBuffered = true;
            KeyPreview = true;
            // Each time the form becomes visible, an opacity that isn't fully opaque is set back
            // to 1.
            VisibleChanged += delegate
            {
                if (Visible) { try { if (Math.Abs(Opacity - 1.0) >= 0.0001) Opacity = 1; } catch { } }
            };

            // Round-cornered window shape taken from the initial 1000×700 size. It is built once
            // here and not recomputed on resize.
            using (var rp = DrawHelper.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 14))
                Region = new Region(rp);

            // Paints the 4×20 accent bar beside the title directly on the form.
            Paint += delegate (object s, PaintEventArgs e)
            {
                try { e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var b = new SolidBrush(ValTheme.ACCENT)) e.Graphics.FillRectangle(b, 24, 22, 4, 20); } catch { }
            };

            // 标题 + 关闭
            var title = new Label { Text = Lang.T("职业选手设置", "Pro settings", "職業選手設定", "プロ設定", "프로 설정", "Réglages pro", "Pro-Einstellungen", "Ajustes pro", "Настройки про"), Font = ValTheme.F16B, ForeColor = ValTheme.TEXT, BackColor = Color.Transparent, AutoSize = true, Location = new Point(38, 18) };
            Controls.Add(title);
            var sub = new Label { Text = Lang.T("分辨率 / 灵敏度 / 准星 · 数据来自 prosettings.net", "Resolution / sensitivity / crosshair · source prosettings.net", "解析度 / 靈敏度 / 準星 · 資料來自 prosettings.net", "解像度 / 感度 / クロスヘア · データ元 prosettings.net", "해상도 / 감도 / 조준선 · 출처 prosettings.net", "Résolution / sensibilité / crosshair · prosettings.net", "Auflösung / Empfindlichkeit / Crosshair", "Resolución / sensibilidad / mira · prosettings.net", "Разрешение / чувствительность / прицел"), Font = ValTheme.F85, ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(40, 48) };
            Controls.Add(sub);
            // 46 px wide at x 954, so its right edge meets the form's 1000 px width.
            var closeBtn = new Button { Text = "✕", Size = new Size(46, 44), Location = new Point(954, 0), BackColor = Color.Transparent, ForeColor = ValTheme.TEXT_DIM, FlatStyle = FlatStyle.Flat, Font = ValTheme.F10B, Cursor = Cursors.Default };
            closeBtn.FlatAppearance.BorderSize = 0;
            closeBtn.Click += delegate { Close(); };
            Controls.Add(closeBtn);

            // 筛选条：游戏 / 赛区 / 战队 / 搜索
            pillGame = MakePill(220, new Point(24, 76));
            menuGame = new ContextMenuStrip { Renderer = new ThemedMenuRenderer() };
            // The loop index is copied into gidx because a C# for loop shares one variable across
            // iterations. Without the copy, every menu item would call SetGame with the final
            // count.
            for (int i = 0; i < ProSettings.Games.Length; i++)
            {
                int gidx = i;
                menuGame.Items.Add(ProSettings.GameDisplay(ProSettings.Games[i]), null, delegate { SetGame(gidx); });
            }
            // The default game index is used only when it is in range; otherwise the first game is
            // chosen.
            int gd = ProSettings.DefaultGameIndex;
            gameIndex = (gd >= 0 && gd < ProSettings.Games.Length) ? gd : 0;
            try { pillGame.Text = ProSettings.GameDisplay(ProSettings.Games[gameIndex]) + " ▾"; } catch { }
            // Each pill opens its menu 2 px below its own bottom edge.
            pillGame.Click += delegate { menuGame.Show(pillGame, new Point(0, pillGame.Height + 2)); };
            Controls.Add(pillGame);

            pillRegion = MakePill(150, new Point(252, 76));
            menuRegion = new ContextMenuStrip { Renderer = new ThemedMenuRenderer() };
            pillRegion.Click += delegate { menuRegion.Show(pillRegion, new Point(0, pillRegion.Height + 2)); };
            Controls.Add(pillRegion);

            pillTeam = MakePill(240, new Point(410, 76));
            menuTeam = new ContextMenuStrip { Renderer = new ThemedMenuRenderer() };
            pillTeam.Click += delegate { menuTeam.Show(pillTeam, new Point(0, pillTeam.Height + 2)); };
            Controls.Add(pillTeam);

            txtSearch = new TextBox
            {
                Location = new Point(658, 78), Size = new Size(140, 26),
                BackColor = ValTheme.CARD, ForeColor = ValTheme.TEXT, BorderStyle = BorderStyle.FixedSingle, Font = ValTheme.F9
            };
            // The list is filtered again on every keystroke. FilterList rebuilds the whole list
            // each time.
            txtSearch.TextChanged += delegate { FilterList(); };
            Controls.Add(txtSearch);

            btnRefresh = new ValButton { Text = Lang.T("刷新数据", "Refresh", "重新整理", "更新", "새로고침", "Rafraîchir", "Aktualisieren", "Actualizar", "Обновить"), Size = new Size(170, 30), Location = new Point(806, 76),
                Font = ValTheme.F85, CutSize = 7, TabStop = false,
                NormalBg = ValTheme.BTN_BG, HoverBg = ValTheme.BTN_HOVER, PressBg = ValTheme.ACCENT_PRESS,
                NormalText = ValTheme.TEXT, HoverText = ValTheme.ACCENT, BorderColor = ValTheme.BORDER };
            // Refresh makes the next detail fetch bypass the cache, forgets which rosters and
            // scans were tried, clears this game's list and team caches, then forces a list
            // reload.
            btnRefresh.Click += delegate
            { forceDetail = true; rosterTried.Clear(); regionScanned.Clear(); ProSettings.ClearListCache(CurrentGameSlug); ProSettings.ClearTeamCache(CurrentGameSlug); LoadList(true); };
            Controls.Add(btnRefresh);

            // 选手列表
            listWrap = new Panel { Location = new Point(24, 116), Size = new Size(440, 424), BackColor = ValTheme.CARD };
            listWrap.Paint += delegate (object s, PaintEventArgs e)
            {
                try
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var p = DrawHelper.RoundRect(new Rectangle(0, 0, 439, 423), 12))
                    using (var pen = new Pen(ValTheme.BORDER, 1)) e.Graphics.DrawPath(pen, p);
                }
                catch { }
            };
            Controls.Add(listWrap);

            // OwnerDrawVariable lets MeasureItem give header rows 28 px and player rows 44 px.
            // IntegralHeight off lets the box fill its space exactly.
            lstPlayers = new ListBox
            {
                Location = new Point(11, 11), Size = new Size(418, 402),
                BackColor = ValTheme.CARD, ForeColor = ValTheme.TEXT,
                BorderStyle = BorderStyle.None, Font = ValTheme.F9,
                DrawMode = DrawMode.OwnerDrawVariable, ItemHeight = 44, IntegralHeight = false,
                ScrollAlwaysVisible = true
            };
            lstPlayers.DrawItem += LstPlayers_DrawItem;
            lstPlayers.MeasureItem += LstPlayers_MeasureItem;
            lstPlayers.SelectedIndexChanged += delegate { OnPlayerSelected(); };
            listWrap.Controls.Add(lstPlayers);
            // Called after lstPlayers exists, because it hooks the list's MouseDown and sets its
            // context menu.
            SetupListMenu();

            // 状态栏随数据来源更新
            lblStatus = new Label { ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = false, Size = new Size(440, 56), Location = new Point(24, 546), Font = ValTheme.F85 };
            Controls.Add(lblStatus);

            btnScanRegions = MakeActionBtn(Lang.T("识别其余战队的赛区（按名单里的国旗）", "Detect regions for the remaining teams",
                "識別其餘戰隊的賽區", "残りのチーム地域を判定", "나머지 팀 지역 판별", "Détecter les régions",
                "Regionen erkennen", "Detectar regiones", "Определить регионы"), 24, 606, 440, 28);
            btnScanRegions.Font = ValTheme.F85;
            btnScanRegions.Click += delegate { StartRegionScan(); };
            Controls.Add(btnScanRegions);

            // 右侧资料面板
            panel = new ProfilePanel { Location = new Point(480, 116), Size = new Size(496, 560) };
            Controls.Add(panel);

            btnApplyRes = MakeActionBtn(Lang.T("设为手动分辨率", "Use as manual res", "設為手動解析度", "手動解像度に設定", "수동 해상도로 설정",
                "Définir la résolution", "Als Auflösung setzen", "Usar como resolución", "Сделать разрешением"), 20, 474, 222, 36);
            // false only stores the manual resolution. The other button passes true, which also
            // switches the display when the monitor supports it.
            btnApplyRes.Click += delegate { ApplyResolution(false); };
            panel.Controls.Add(btnApplyRes);

            btnSwitchNow = MakeActionBtn(Lang.T("立即切换桌面", "Switch desktop now", "立即切換桌面", "今すぐ切替", "지금 전환",
                "Basculer maintenant", "Jetzt umschalten", "Cambiar ahora", "Переключить сейчас"), 254, 474, 222, 36);
            btnSwitchNow.Click += delegate { ApplyResolution(true); };
            panel.Controls.Add(btnSwitchNow);

            btnCopyCross = new ValButton { Text = Lang.T("复制准星代码", "Copy code", "複製準星代碼", "コードをコピー", "코드 복사", "Copier le code", "Code kopieren",
                "Copiar código", "Копировать код"), Size = new Size(236, 38), Location = new Point(20, 516),
                Font = ValTheme.F9B, CutSize = 8, TabStop = false,
                NormalBg = ValTheme.ACCENT, HoverBg = ValTheme.ACCENT_HOVER, PressBg = ValTheme.ACCENT_PRESS,
                NormalText = ValTheme.ON_ACCENT, HoverText = ValTheme.ON_ACCENT, BorderColor = ValTheme.BORDER };
            btnCopyCross.Click += delegate { CopyCrosshair(); };
            panel.Controls.Add(btnCopyCross);

            btnCopyName = new ValButton { Text = Lang.T("★ 存到我的准星", "★ Save to my crosshairs", "★ 存到我的準星", "★ 保存する", "★ 내 조준선에 저장",
                "★ Enregistrer", "★ Speichern", "★ Guardar", "★ Сохранить"), Size = new Size(212, 38), Location = new Point(264, 516),
                Font = ValTheme.F9B, CutSize = 8, TabStop = false,
                NormalBg = ValTheme.BTN_BG, HoverBg = ValTheme.BTN_HOVER, PressBg = ValTheme.ACCENT_PRESS,
                NormalText = ValTheme.TEXT, HoverText = ValTheme.ACCENT, BorderColor = ValTheme.BORDER };
            btnCopyName.Click += delegate { SaveToMyCrosshairs(); };
            panel.Controls.Add(btnCopyName);

            btnMyCrosshairs = new ValButton { Text = Lang.T("★ 我的准星（点这里管理）", "★ My crosshairs", "★ 我的準星（點這裡管理）", "★ マイクロスヘア", "★ 내 조준선",
                "★ Mes crosshairs", "★ Meine Crosshairs", "★ Mis miras", "★ Мои прицелы"), Size = new Size(236, 22), Location = new Point(20, 440),
                Font = ValTheme.F8, CutSize = 5, TabStop = false,
                NormalBg = ValTheme.CARD, HoverBg = ValTheme.BTN_HOVER, PressBg = ValTheme.ACCENT_PRESS,
                NormalText = ValTheme.ACCENT, HoverText = ValTheme.ACCENT, BorderColor = ValTheme.BORDER };
            btnMyCrosshairs.Click += delegate { OpenMyCrosshairs(); };
            panel.Controls.Add(btnMyCrosshairs);

            btnNameHint = new ValButton { Text = Lang.T("复制名字（国际服改名用）", "Copy name (non-CN clients)", "複製名字（國際服改名用）",
                "名前をコピー（海外クライアント）", "이름 복사(해외 클라이언트)", "Copier le nom (hors CN)",
                "Namen kopieren (nicht CN)", "Copiar nombre (no CN)", "Копировать имя (не CN)"), Size = new Size(236, 22), Location = new Point(262, 440),
                Font = ValTheme.F8, CutSize = 5, TabStop = false,
                NormalBg = ValTheme.CARD, HoverBg = ValTheme.BTN_HOVER, PressBg = ValTheme.ACCENT_PRESS,
                NormalText = ValTheme.TEXT_DIM, HoverText = ValTheme.ACCENT, BorderColor = ValTheme.BORDER };
            btnNameHint.Click += delegate { CopyName(); };
            panel.Controls.Add(btnNameHint);

            btnTry = new ValButton { Text = Lang.T("试枪", "Try it", "試槍", "試し打ち", "사격 연습", "Essayer", "Testen", "Probar", "Пострелять"), Size = new Size(76, 26), Location = new Point(310, 204),
                Font = ValTheme.F85B, CutSize = 6, TabStop = false,
                NormalBg = ValTheme.BTN_BG, HoverBg = ValTheme.ACCENT, PressBg = ValTheme.ACCENT_PRESS,
                NormalText = ValTheme.ACCENT, HoverText = ValTheme.ON_ACCENT, BorderColor = ValTheme.BORDER };
            btnTry.Click += delegate { OpenTrainer(); };
            panel.Controls.Add(btnTry);

            btnCheck = new ValButton { Text = Lang.T("校验代码", "Check code", "校驗代碼", "コード検証", "코드 검증", "Vérifier le code",
                "Code prüfen", "Verificar código", "Проверить код"), Size = new Size(90, 26), Location = new Point(392, 204),
                Font = ValTheme.F85B, CutSize = 6, TabStop = false,
                NormalBg = ValTheme.BTN_BG, HoverBg = ValTheme.ACCENT, PressBg = ValTheme.ACCENT_PRESS,
                NormalText = ValTheme.ACCENT, HoverText = ValTheme.ON_ACCENT, BorderColor = ValTheme.BORDER };
            btnCheck.Click += delegate { OpenCrossCheck(); };
            panel.Controls.Add(btnCheck);

            // The first list and team loads start when the form is first shown. If Prewarm already
            // started them, the loading flags turn these calls away.
            Shown += delegate
            {
                LoadList(false);
                LoadTeams(false);
            };
            // KeyPreview set above lets Escape close the form even while a child control has
            // focus.
            KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
            // Buttons start disabled until a player is selected.
            SetButtons(false);
            // The slug must be set before ResetAll, which loads region names by it. ResetAll also
            // needs the pills, list and panel, so it comes after they are built.
            CurrentGameSlug = CurrentSlug;
            ResetAll();
        }

        protected override CreateParams CreateParams
        {
            // ORs an extended window style bit into the parameters the window is created with. It
            // applies only when the handle is created.
            get { var cp = base.CreateParams; cp.ExStyle |= 0x02000000; return cp; }
        }

        // ------------------------------------------------ 列表菜单 / 预热 / 选手页

        // 右键列表：和单击一样的操作都给到右键（试枪、复制、存准星、名字、打开选手页）
        void SetupListMenu()
        {
            try
            {
                // One shared context menu gives right-click the same actions as the panel buttons.
                // Each action works on current, which the MouseDown handler below updates first.
                var menu = new ContextMenuStrip();
                menu.Renderer = new ThemedMenuRenderer();
                menu.BackColor = ValTheme.CARD; menu.ForeColor = ValTheme.TEXT;
                menu.ShowImageMargin = false; menu.Font = ValTheme.F9;
                AddMenu(menu, Lang.T("🎯 用这个准星试枪", "🎯 Try this crosshair", "🎯 用這個準星試槍", "🎯 このクロスヘアで練習", "🎯 이 조준선으로 연습",
                    "🎯 Essayer cette visée", "🎯 Damit üben", "🎯 Probar esta mira", "🎯 Пострелять с ним"), delegate { OpenTrainer(); });
                AddMenu(menu, Lang.T("📋 复制准星代码", "📋 Copy code", "📋 複製準星代碼", "📋 コードをコピー", "📋 코드 복사",
                    "📋 Copier le code", "📋 Code kopieren", "📋 Copiar código", "📋 Копировать код"), delegate { CopyCrosshair(); });
                AddMenu(menu, Lang.T("★ 存到我的准星", "★ Save to my crosshairs", "★ 存到我的準星", "★ 保存する", "★ 내 조준선에 저장",
                    "★ Enregistrer", "★ Speichern", "★ Guardar", "★ Сохранить"), delegate { SaveToMyCrosshairs(); });
                AddMenu(menu, Lang.T("⧉ 复制名字（国际服改名用）", "⧉ Copy name (non-CN)", "⧉ 複製名字（國際服）", "⧉ 名前をコピー", "⧉ 이름 복사",
                    "⧉ Copier le nom", "⧉ Namen kopieren", "⧉ Copiar nombre", "⧉ Копировать имя"), delegate { CopyName(); });
                menu.Items.Add(new ToolStripSeparator());
                AddMenu(menu, Lang.T("🔍 打开选手页（prosettings）", "🔍 Open player page", "🔍 開啟選手頁（prosettings）", "🔍 選手ページを開く", "🔍 선수 페이지 열기",
                    "🔍 Ouvrir la fiche", "🔍 Spielerseite öffnen", "🔍 Abrir ficha", "🔍 Открыть страницу"), delegate { OpenPlayerPage(); });
                // 右键无条件先把所在行选中（ContextMenuStrip 会在 MouseDown 之后弹出）
                lstPlayers.MouseDown += delegate (object s, MouseEventArgs e)
                {
                    try
                    {
                        if (e.Button == MouseButtons.Right)
                        {
                            // IndexFromPoint returns -1 away from any row, so only a real row is
                            // selected. Setting SelectedIndex raises SelectedIndexChanged, which
                            // makes the clicked player current before the menu opens.
                            int idx = lstPlayers.IndexFromPoint(e.Location);
                            if (idx >= 0 && idx < lstPlayers.Items.Count) lstPlayers.SelectedIndex = idx;
                        }
                    }
                    catch { }
                };
                lstPlayers.ContextMenuStrip = menu;
            }
            catch { }
        }

        /// <summary>
        /// Each item gets the theme text colour and its click handler. Errors are swallowed, so a
        /// failing item doesn't stop the menu from being built.
        /// </summary>
        static void AddMenu(ContextMenuStrip menu, string text, EventHandler handler)
        {
            try
            {
                var item = new ToolStripMenuItem(text);
                item.ForeColor = ValTheme.TEXT;
                item.Click += handler;
                menu.Items.Add(item);
            }
            catch { }
        }

        void OpenPlayerPage()
        {
            try
            {
                // The page URL is built from Name, not from the display name Show. A player
                // without a Name is skipped.
                if (current == null || current.Name.Length == 0) return;
                ShellOpen.Url("https://prosettings.net/players/" + current.Name + "/");
            }
            catch { }
        }

        // 对外预热：设置面板打开前就把选手列表取好，点开直接有数据
        public void Prewarm()
        {
            try
            {
                // Same sequence as a game change: set the slug, reset state, then start both
                // loads, so the list is ready before the form is shown.
                CurrentGameSlug = CurrentSlug;
                ResetAll();
                LoadList(false);
                LoadTeams(false);
            }
            catch { }
        }

        // ---------------------------------------------------------------- 控件
        ValButton MakePill(int w, Point loc)
        {
            // Shared look for the three filter pills. Their text is set later by SetGame,
            // SetRegion, SetTeam or ResetAll.
            return new ValButton
            {
                Size = new Size(w, 32), Location = loc, Font = ValTheme.F9B, CutSize = 16, TabStop = false,
                NormalBg = ValTheme.BTN_BG, HoverBg = ValTheme.BTN_HOVER, PressBg = ValTheme.ACCENT_PRESS,
                NormalText = ValTheme.TEXT, HoverText = ValTheme.ACCENT, BorderColor = ValTheme.BORDER
            };
        }

        ValButton MakeActionBtn(string text, int x, int y, int w, int h)
        {
            // Shared look for the plain action buttons, so they differ only in text and placement.
            return new ValButton
            {
                Text = text, Size = new Size(w, h), Location = new Point(x, y), Font = ValTheme.F9B, CutSize = 8, TabStop = false,
                NormalBg = ValTheme.BTN_BG, HoverBg = ValTheme.BTN_HOVER, PressBg = ValTheme.ACCENT_PRESS,
                NormalText = ValTheme.TEXT, HoverText = ValTheme.ACCENT, BorderColor = ValTheme.BORDER
            };
        }

        // 列表行绘制：选中时圆角底色 + 色条，赛区分组用标题行
        void LstPlayers_DrawItem(object s, DrawItemEventArgs e)
        {
            try
            {
                // DrawItem can arrive with an index of -1 or beyond the item count, for example
                // while the list is empty, so those calls draw nothing.
                if (e.Index < 0 || e.Index >= lstPlayers.Items.Count) return;
                var h = lstPlayers.Items[e.Index] as TeamHeader;
                // Header rows get a dark full-width background, a 3 px accent strip on the left
                // and "title · count" text, ending in an ellipsis when too long.
                if (h != null)
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var b = new SolidBrush(ValTheme.BG_DARK)) e.Graphics.FillRectangle(b, e.Bounds);
                    using (var b = new SolidBrush(ValTheme.ACCENT)) e.Graphics.FillRectangle(b, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
                    TextRenderer.DrawText(e.Graphics, h.Title + "  ·  " + h.Count, ValTheme.F9B,
                        new Rectangle(e.Bounds.X + 14, e.Bounds.Y, e.Bounds.Width - 14, e.Bounds.Height),
                        ValTheme.TEXT, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                    return;
                }
                var p = lstPlayers.Items[e.Index] as ProSettings.ProPlayer;
                if (p == null) return;
                // A selected player row gets a rounded tint inset 6 px sideways and 4 px
                // vertically, plus a 3 px accent bar. Other rows get a faint bottom divider, 14 px
                // in from each side.
                bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(ValTheme.CARD)) e.Graphics.FillRectangle(b, e.Bounds);
                if (sel)
                {
                    var r = new Rectangle(e.Bounds.X + 6, e.Bounds.Y + 4, e.Bounds.Width - 12, e.Bounds.Height - 8);
                    using (var pth = DrawHelper.RoundRect(r, 8))
                    using (var b = new SolidBrush(Color.FromArgb(26, ValTheme.ACCENT))) e.Graphics.FillPath(b, pth);
                    using (var pth = DrawHelper.RoundRect(new Rectangle(r.X + 8, r.Y + 8, 3, r.Height - 16), 2))
                    using (var b = new SolidBrush(ValTheme.ACCENT)) e.Graphics.FillPath(b, pth);
                }
                else
                {
                    using (var pen = new Pen(Color.FromArgb(90, ValTheme.BORDER), 1))
                        e.Graphics.DrawLine(pen, e.Bounds.X + 14, e.Bounds.Bottom - 1, e.Bounds.Right - 14, e.Bounds.Bottom - 1);
                }
                // The name is drawn in a 200 px box starting 24 px in. The subtitle below is
                // right-aligned in a box starting at 170.
                TextRenderer.DrawText(e.Graphics, p.Show, ValTheme.F10B,
                    new Rectangle(e.Bounds.X + 24, e.Bounds.Y, 200, e.Bounds.Height),
                    ValTheme.TEXT, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                string sub = p.Team;
                // Players whose resolution is still unknown (StatsLoaded false) get a pending
                // marker after the team. With no team and stats loaded, the subtitle is empty and
                // is skipped.
                if (!p.StatsLoaded)
                    sub += " · " + Lang.T("待获取", "n/a", "待取得", "未取得", "미확인", "à venir", "ausstehend", "pendiente", "нет данных");
                if (sub.Length > 0)
                {
                    var col = ValTheme.TEXT_DIM;
                    TextRenderer.DrawText(e.Graphics, sub, ValTheme.F85,
                        new Rectangle(e.Bounds.X + 170, e.Bounds.Y, e.Bounds.Width - 190, e.Bounds.Height),
                        col, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.Right);
                }
            }
            catch { }
        }

        void LstPlayers_MeasureItem(object s, MeasureItemEventArgs e)
        {
            try
            {
                // Headers are 28 px and players 44 px. Any failure also falls back to 44 px, so a
                // row never gets a zero height.
                if (e.Index >= 0 && e.Index < lstPlayers.Items.Count
                    && lstPlayers.Items[e.Index] is TeamHeader) e.ItemHeight = 28;
                else e.ItemHeight = 44;
            }
            catch { e.ItemHeight = 44; }
        }

        void SetButtons(bool enabled)
        {
            try
            {
                // Both resolution buttons need a non-empty resolution, and the copy and save
                // buttons need a loaded code. The name and trainer buttons need only a selected
                // player. The check and My crosshairs buttons are not changed here.
                btnApplyRes.Enabled = enabled && current != null && current.Resolution.Length > 0;
                btnSwitchNow.Enabled = enabled && current != null && current.Resolution.Length > 0;
                btnCopyCross.Enabled = enabled && current != null && current.Detail != null && current.Detail.Code.Length > 0;
                btnCopyName.Enabled = enabled && current != null && current.Detail != null && current.Detail.Code.Length > 0;
                btnNameHint.Enabled = enabled && current != null;
                btnTry.Enabled = enabled && current != null;
            }
            catch { }
        }

        // 准星代码校验器（独立小窗）
        void OpenCrossCheck()
        {
            try
            {
                // Modal dialog owned by this form. using disposes it once it closes.
                using (var f = new CrossCheckForm()) f.ShowDialog(this);
            }
            catch { }
        }

        // 开 Aim Trainer，并带上这名选手的数据和准星
        void OpenTrainer()
        {
            try
            {
                if (current == null) return;
                // The trainer takes the detail record, so it opens only after detail has arrived.
                // Until then a status message asks the user to retry.
                if (current.Detail == null)
                {
                    SetStatus(Lang.T("准星参数还在获取中，稍等一下再试", "still loading crosshair — try again in a second", "準星參數還在取得中，稍等一下再試", "取得中です", "불러오는 중", "chargement…", "lädt noch…", "cargando…", "загрузка…"));
                    return;
                }
                using (var f = new AimTrainerForm(current, current.Detail))
                    f.ShowDialog(this);
            }
            catch { }
        }

        void SetStatus(string s)
        {
            // Async callbacks call this, so it checks first that the label still exists and is not
            // disposed.
            try { if (lblStatus != null && !lblStatus.IsDisposed) lblStatus.Text = s; } catch { }
        }

        // 当前游戏的网站简称
        string CurrentSlug
        {
            get
            {
                try
                {
                    // Falls back to "valorant" when the index is out of range or Games can't be
                    // read, so callers always get a slug.
                    if (gameIndex >= 0 && gameIndex < ProSettings.Games.Length)
                        return ProSettings.Games[gameIndex].Slug;
                }
                catch { }
                return "valorant";
            }
        }

        void SetGame(int idx)
        {
            try
            {
                // An out-of-range index is ignored. Choosing the game already shown still goes
                // through OnGameChanged and reloads everything.
                if (idx < 0 || idx >= ProSettings.Games.Length) return;
                gameIndex = idx;
                pillGame.Text = ProSettings.GameDisplay(ProSettings.Games[idx]) + " ▾";
                OnGameChanged();
            }
            catch { }
        }

        void SetRegion(int r)
        {
            try
            {
                // r = 0 shows the all-regions caption. Any other r uses regionNames[r - 1], so r =
                // 2 shows the second region name.
                regionIndex = r;
                // 0 = 全部，后面依次是按游戏定的几个赛区
                pillRegion.Text = (r == 0 ? Lang.T("全部赛区", "All regions", "全部賽區", "すべての地域", "모든 지역",
                    "Toutes régions", "Alle Regionen", "Todas las regiones", "Все регионы") : regionNames[r - 1]) + " ▾";
                // The team menu is rebuilt for the new region before filtering, so FilterList sees
                // the team pick as it stands after the rebuild.
                RebuildTeamFilter();
                FilterList();
                // The filter may have reset the pick to all teams, so the bars are scaled again.
                BuildStats();
            }
            catch { }
        }

        void SetTeam(int idx)
        {
            try
            {
                // The index comes from the team menu, which RebuildTeamMenu numbers in the order
                // of teamPicks.
                if (idx < 0 || idx >= teamPicks.Count) return;
                teamPick = teamPicks[idx];
                pillTeam.Text = teamPick.ToString() + " ▾";
                // OnTeamChanged fetches the roster if needed, rescales the bars and filters the
                // list.
                OnTeamChanged();
            }
            catch { }
        }

        // 赛区菜单 / 战队菜单
        void RebuildRegionMenu()
        {
            try
            {
                menuRegion.Items.Clear();
                // Item 0 always means all regions. The items after it pass 1..n, the index
                // SetRegion expects.
                menuRegion.Items.Add(Lang.T("全部赛区", "All regions", "全部賽區", "すべての地域", "모든 지역",
                    "Toutes régions", "Alle Regionen", "Todas las regiones", "Все регионы"), null, delegate { SetRegion(0); });
                for (int i = 0; i < regionNames.Length; i++)
                {
                    // A per-iteration copy of the index, for the same closure reason as the game
                    // menu.
                    int r = i + 1;
                    menuRegion.Items.Add(regionNames[i], null, delegate { SetRegion(r); });
                }
            }
            catch { }
        }

        void RebuildTeamMenu()
        {
            try
            {
                menuTeam.Items.Clear();
                for (int i = 0; i < teamPicks.Count; i++)
                {
                    // Each menu item keeps its own copy of the index it passes to SetTeam.
                    int idx = i;
                    menuTeam.Items.Add(teamPicks[i].ToString(), null, delegate { SetTeam(idx); });
                }
            }
            catch { }
        }

        // 切游戏：清掉所有缓存，按新游戏重载
        void OnGameChanged()
        {
            try
            {
                // Runs the same reset and reload as Prewarm. Loads for the previous game that are
                // still running notice the slug change and start again for this game.
                CurrentGameSlug = CurrentSlug;
                ResetAll();
                LoadList(false);
                LoadTeams(false);
            }
            catch { }
        }

        void OnTeamChanged()
        {
            try
            {
                // Choosing one team fetches its roster once, so players with no recorded settings
                // still appear. The bars are then scaled to that team and the list becomes flat.
                if (teamPick != null && !teamPick.All) EnsureRoster(teamPick.Slug);
                BuildStats();
                FilterList();
            }
            catch { }
        }

        // 切游戏时把页面状态打回初始（避免拿着上一个游戏的数据继续筛选）
        void ResetAll()
        {
            try
            {
                // Every per-game collection is emptied, and current and the panel are cleared, so
                // nothing from the previous game is used while filtering. The loading flags are
                // not touched here.
                allPlayers = new ProSettings.ProPlayer[0];
                allTeams = new ProSettings.TeamInfo[0];
                teamRegion.Clear();
                teamName.Clear();
                rosterTried.Clear();
                regionScanned.Clear();
                current = null;
                lstPlayers.Items.Clear();
                // Region names are reloaded for the new game, and the region pick goes back to
                // all.
                regionNames = ProSettings.RegionNames(CurrentGameSlug);
                regionIndex = 0;
                pillRegion.Text = Lang.T("全部赛区", "All regions", "全部賽區", "すべての地域", "모든 지역",
                    "Toutes régions", "Alle Regionen", "Todas las regiones", "Все регионы") + " ▾";
                RebuildRegionMenu();
                // The team choice drops back to a single All entry until the team list and player
                // list arrive.
                teamPicks = new List<TeamPick>();
                teamPicks.Add(new TeamPick { All = true, Name = Lang.T("全部战队", "All teams", "全部戰隊", "すべてのチーム", "모든 팀", "Toutes les équipes", "Alle Teams", "Todos los equipos", "Все команды") });
                teamPick = teamPicks[0];
                pillTeam.Text = teamPick.ToString() + " ▾";
                RebuildTeamMenu();
                panel.Player = null; panel.Cross = null; panel.Photo = null; panel.Logo = null;
                panel.Invalidate();
            }
            catch { }
        }

        // 选手列表
        void LoadList(bool force)
        {
            // Only one list load runs at a time. A second call while one is running returns at
            // once.
            if (loading) return;
            loading = true;
            SetButtons(false);
            // The panel and buttons are cleared while loading, because the player objects behind
            // them are about to be replaced.
            panel.Player = null; panel.Cross = null; panel.Photo = null; panel.Logo = null;
            panel.Invalidate();
            SetStatus(Lang.T("正在获取选手列表…", "Loading player list…", "正在取得選手清單…", "選手一覧を取得中…", "선수 목록 불러오는 중…",
                "Chargement…", "Spielerliste wird geladen…", "Cargando lista…", "Загрузка списка…"));
            // The slug is captured before queueing, so the callback can tell whether the game
            // changed while the worker ran.
            string slug = CurrentSlug;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ProSettings.ProPlayer[] arr = new ProSettings.ProPlayer[0];
                // A failed fetch leaves an empty array, and a failed cache-time read leaves
                // MinValue, which UpdateStatus treats as no time.
                try { arr = ProSettings.GetPlayers(slug, force); } catch { }
                DateTime t = DateTime.MinValue;
                try { t = ProSettings.ListCacheTime(slug); } catch { }
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        // The flag is cleared before the slug check, so the LoadList call below
                        // can start a fresh load for the game now selected.
                        loading = false;
                        if (IsDisposed) return;
                        // A result for a game that is no longer selected is discarded, and a load
                        // for the current game starts instead.
                        if (slug != CurrentSlug) { LoadList(false); return; }
                        allPlayers = arr;
                        // Regions are learned before the team menu is rebuilt, so the region
                        // filter can place teams. BuildStats runs after RebuildTeamFilter because
                        // the rebuild may reset the team pick.
                        LearnTeamRegions();
                        RebuildTeamFilter();
                        FilterList();
                        BuildStats();
                        UpdateStatus(t);
                        // GetPlayers gives an empty list when neither the site nor the cache had
                        // one, so that is said rather than a count of zero.
                        if (arr.Length == 0) SetStatus(Lang.T("选手列表获取失败，请检查网络后重试", "Could not load the player list; check your network and retry", "選手清單取得失敗，請檢查網路後重試", "選手一覧を取得できませんでした。ネットワークを確認してください", "선수 목록을 불러오지 못했습니다. 네트워크를 확인하세요", "Impossible de charger la liste, vérifiez le réseau", "Spielerliste konnte nicht geladen werden, Netzwerk prüfen", "No se pudo cargar la lista, revisa la red", "Не удалось загрузить список, проверьте сеть"));
                    }));
                }
                catch { loading = false; }
            });
        }

        // 战队名单（含有选手但没录数据的战队）
        void LoadTeams(bool force)
        {
            // Same guard-and-capture pattern as LoadList, for the team list.
            if (loadingTeams) return;
            loadingTeams = true;
            string slug = CurrentSlug;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ProSettings.TeamInfo[] arr = new ProSettings.TeamInfo[0];
                try { arr = ProSettings.GetTeams(slug, force); } catch { }
                try
                {
                    // If BeginInvoke throws, for instance when no window handle exists yet, the
                    // result is dropped and the flag is cleared, so a later call can load again.
                    BeginInvoke((Action)(() =>
                    {
                        loadingTeams = false;
                        if (IsDisposed) return;
                        // A team list for a game no longer shown is discarded, and a reload for
                        // the current game starts.
                        if (slug != CurrentSlug) { LoadTeams(false); return; }
                        allTeams = arr;
                        RebuildTeamFilter();
                    }));
                }
                catch { loadingTeams = false; }
            });
        }

        // 用已加载的选手顺便学习「战队 → 赛区」（按队员国籍多数归类）
        void LearnTeamRegions()
        {
            try
            {
                // Counts players per team per region index. Players without a team slug or country
                // are skipped, so a region guessed without a country doesn't vote.
                var count = new Dictionary<string, Dictionary<int, int>>();
                foreach (var p in allPlayers)
                {
                    if (p.TeamSlug.Length == 0 || p.Country.Length == 0) continue;
                    Dictionary<int, int> m;
                    if (!count.TryGetValue(p.TeamSlug, out m)) { m = new Dictionary<int, int>(); count[p.TeamSlug] = m; }
                    m[p.Region] = m.ContainsKey(p.Region) ? m[p.Region] + 1 : 1;
                    // The most recent non-empty team name seen for a slug is the one kept.
                    if (p.Team.Length > 0) teamName[p.TeamSlug] = p.Team;
                }
                foreach (var kv in count)
                {
                    int best = -1, bestN = 0;
                    // The most common region wins, and a tie keeps the first one reached at that
                    // count. Example: three players in region 1 and two in region 0 give region 1.
                    foreach (var c in kv.Value) if (c.Value > bestN) { bestN = c.Value; best = c.Key; }
                    if (best >= 0) teamRegion[kv.Key] = best;   // 出现次数最多的国籍所属赛区
                }
            }
            catch { }
        }

        // 重建战队菜单：按当前赛区过滤 + 名单里有但还没选手数据的战队一起进来
        void RebuildTeamFilter()
        {
            try
            {
                // The slug of a specific team pick is kept, so the same team stays chosen when it
                // survives the new region filter.
                string keeping = null;
                if (teamPick != null && !teamPick.All) keeping = teamPick.Slug;
                int need = regionIndex - 1;   // -1 = 全部
                teamPicks = new List<TeamPick>();
                teamPicks.Add(new TeamPick { All = true, Name = Lang.T("全部战队", "All teams", "全部戰隊", "すべてのチーム", "모든 팀", "Toutes les équipes", "Alle Teams", "Todos los equipos", "Все команды") });
                var seen = new HashSet<string>();
                // Teams from GetTeams come first. A team with an unknown region (-1) is left out
                // whenever a specific region is chosen.
                foreach (var t in allTeams)
                {
                    int r = RegionOfTeam(t.Slug);
                    if (need >= 0 && r != need) continue;
                    // A team with no name is listed under its slug.
                    teamPicks.Add(MakePick(t.Slug, t.Name.Length > 0 ? t.Name : t.Slug, r));
                    seen.Add(t.Slug);
                }
                // Teams known only from player records are added after them. seen stops a team
                // from appearing twice.
                foreach (var kv in teamName)
                {
                    if (seen.Contains(kv.Key)) continue;
                    int r = RegionOfTeam(kv.Key);
                    if (need >= 0 && r != need) continue;
                    teamPicks.Add(MakePick(kv.Key, kv.Value, r));
                }
                // When the kept team is no longer listed, the pick falls back to index 0, the All
                // entry. Example: team X in region 2, region switched to 1, and the pick becomes
                // All.
                int idx = 0;
                if (keeping != null) for (int i = 0; i < teamPicks.Count; i++)
                    if (!teamPicks[i].All && teamPicks[i].Slug == keeping) { idx = i; break; }
                teamPick = teamPicks[idx];
                try { pillTeam.Text = teamPick.ToString() + " ▾"; } catch { }
                RebuildTeamMenu();
            }
            catch { }
        }

        TeamPick MakePick(string slug, string name, int region)
        {
            return new TeamPick { Slug = slug, Name = name, Region = region };
        }

        int RegionOfTeam(string slug)
        {
            try
            {
                int r;
                // A null slug or a team with no learned region gives -1.
                if (slug != null && teamRegion.TryGetValue(slug, out r)) return r;
            }
            catch { }
            return -1;
        }

        // 取一支战队的名单补全赛区（每战队一次请求）
        void EnsureRoster(string slug)
        {
            try
            {
                // The slug is marked as tried before the request goes out, so choosing the team
                // again doesn't repeat the fetch even when this one fails or returns nothing.
                if (slug == null || slug.Length == 0 || rosterTried.Contains(slug)) return;
                rosterTried.Add(slug);
                string game = CurrentSlug;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    ProSettings.ProPlayer[] roster = new ProSettings.ProPlayer[0];
                    try { roster = ProSettings.GetRoster(slug, game, false); } catch { }
                    try
                    {
                        BeginInvoke((Action)(() =>
                        {
                            // A roster that arrives after the game changed is ignored.
                            if (IsDisposed || game != CurrentSlug) return;
                            // Players are merged before regions are learned, and both happen
                            // before the team menu, list and bars are rebuilt from the grown pool.
                            MergeRoster(roster, slug);
                            LearnTeamRegionsFromRoster(roster, slug);
                            RebuildTeamFilter();
                            FilterList();
                            BuildStats();
                            UpdateStatus(ProSettings.ListCacheTime(game));
                        }));
                    }
                    catch { }
                });
            }
            catch { }
        }

        // 把名单补进选手池（没录灵敏度的冷门选手也能看到）
        void MergeRoster(ProSettings.ProPlayer[] roster, string slug)
        {
            try
            {
                // Works on a copy of the pool and publishes it as a new array at the end. An empty
                // or null roster leaves the pool as it was.
                if (roster == null || roster.Length == 0) return;
                var list = new List<ProSettings.ProPlayer>(allPlayers);
                foreach (var p in roster)
                {
                    ProSettings.ProPlayer exist = null;
                    // Players are matched by Name with a linear search, so each roster player
                    // scans the whole list.
                    foreach (var e in list) if (e.Name == p.Name) { exist = e; break; }
                    if (exist != null)
                    {
                        // Only empty fields of a matched player are filled. Country and region are
                        // copied together, so the region always belongs to the country.
                        if (exist.TeamSlug.Length == 0) exist.TeamSlug = slug;
                        if (exist.Team.Length == 0) exist.Team = p.Team;
                        if (exist.Country.Length == 0) { exist.Country = p.Country; exist.Region = p.Region; }
                    }
                    else
                    {
                        // New players without a team slug get the roster's slug, so selecting that
                        // team finds them.
                        if (p.TeamSlug.Length == 0) p.TeamSlug = slug;
                        list.Add(p);
                    }
                }
                allPlayers = list.ToArray();
            }
            catch { }
        }

        // 名单里的队员国籍也喂给「战队 → 赛区」
        void LearnTeamRegionsFromRoster(ProSettings.ProPlayer[] roster, string slug)
        {
            try
            {
                if (roster == null || roster.Length == 0) return;
                // Majority vote among roster members that have a country, using the same rule as
                // LearnTeamRegions. It overwrites any earlier region for this slug.
                var m = new Dictionary<int, int>();
                foreach (var p in roster)
                    if (p.Country.Length > 0) m[p.Region] = m.ContainsKey(p.Region) ? m[p.Region] + 1 : 1;
                int best = -1, bestN = 0;
                foreach (var c in m) if (c.Value > bestN) { bestN = c.Value; best = c.Key; }
                if (best >= 0) teamRegion[slug] = best;
            }
            catch { }
        }

        // 后台逐队查赛区：最多 4 并发 × 每队一次请求
        void StartRegionScan()
        {
            try
            {
                // Teams that already have a region are skipped. When none are left, a done message
                // is shown and no worker starts.
                if (scanning) return;
                string game = CurrentSlug;
                var todo = new List<string>();
                foreach (var t in allTeams) if (RegionOfTeam(t.Slug) < 0) todo.Add(t.Slug);
                if (todo.Count == 0)
                {
                    SetStatus(Lang.T("所有战队都已识别赛区 ✓", "all teams already have a region ✓", "所有戰隊都已識別賽區 ✓", "すべて判定済み ✓", "모두 판별됨 ✓", "toutes détectées ✓", "alle erkannt ✓", "todas detectadas ✓", "все определены ✓"));
                    return;
                }
                scanning = true;
                btnScanRegions.Enabled = false;
                int total = todo.Count;
                // One-element arrays give the worker lambdas and UI callbacks shared, changeable
                // counters. next is changed only under gate; progress is changed only inside UI
                // callbacks, which all run on the UI thread.
                int[] progress = new int[] { 0 };
                int[] next = new int[] { -1 };
                object gate = new object();
                // At most four workers. Example: 10 teams start 4 workers, which take indices 0 to
                // 9 one at a time until next passes the end.
                int workers = Math.Min(4, total);
                for (int w = 0; w < workers; w++)
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        while (true)
                        {
                            string slug;
                            lock (gate)
                            {
                                // Taking the next index inside the lock hands each team to exactly
                                // one worker.
                                next[0]++;
                                if (next[0] >= todo.Count) break;
                                slug = todo[next[0]];
                            }
                            int region = -1;
                            // A failed roster fetch leaves -1. The team still counts toward
                            // progress but gets no region.
                            try { region = ProSettings.MajorityRegion(ProSettings.GetRoster(slug, game, false)); } catch { }
                            // Copies for the callback, so it reads this iteration's values after
                            // the worker has moved on to the next team.
                            int r = region;
                            string s = slug;
                            try
                            {
                                BeginInvoke((Action)(() =>
                                {
                                    if (IsDisposed) return;
                                    // A region learned for a game no longer shown is not kept.
                                    if (r >= 0 && game == CurrentSlug) teamRegion[s] = r;
                                    progress[0]++;
                                    SetStatus(Lang.T("正在识别战队赛区 ", "Detecting team regions ", "正在識別戰隊賽區 ", "チーム地域を判定中 ", "팀 지역 판별 중 ", "Détection ", "Erkenne ", "Detectando ", "Определение ") + progress[0] + " / " + total + "…");
                                    // The scan ends when callbacks for all teams have run. Only
                                    // then is the button enabled again and the team menu and list
                                    // rebuilt with the new regions.
                                    if (progress[0] >= total)
                                    {
                                        scanning = false;
                                        btnScanRegions.Enabled = true;
                                        RebuildTeamFilter();
                                        FilterList();
                                        UpdateStatus(ProSettings.ListCacheTime(CurrentSlug));
                                    }
                                }));
                            }
                            catch { }
                        }
                    });
            }
            catch { scanning = false; }
        }

        // 按搜索框 + 战队筛
        void FilterList()
        {
            try
            {
                // A specific team gives a flat list of that team's players, matched
                // case-insensitively, and the region filter is ignored. Otherwise the region
                // filter applies and the rows are grouped by region.
                string q = (txtSearch.Text ?? "").Trim();
                int need = regionIndex - 1;
                string slug = (teamPick != null && !teamPick.All) ? teamPick.Slug : null;
                bool grouped = slug == null;
                var groups = grouped ? new Dictionary<int, List<ProSettings.ProPlayer>>() : null;
                var unmatched = grouped ? new List<ProSettings.ProPlayer>() : null;
                var flat = grouped ? null : new List<ProSettings.ProPlayer>();
                foreach (var p in allPlayers)
                {
                    if (slug != null ? !string.Equals(p.TeamSlug, slug, StringComparison.OrdinalIgnoreCase)
                                     : (need >= 0 && p.Region != need))
                        continue;
                    // The search matches the display name or the team name, case-insensitively, as
                    // a substring.
                    if (q.Length > 0 && p.Show.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                        && p.Team.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (grouped)
                    {
                        // Players whose region index falls outside this game's names are collected
                        // as ungrouped and listed after all regions.
                        if (p.Region >= 0 && p.Region < regionNames.Length)
                        {
                            List<ProSettings.ProPlayer> g;
                            if (!groups.TryGetValue(p.Region, out g)) { g = new List<ProSettings.ProPlayer>(); groups[p.Region] = g; }
                            g.Add(p);
                        }
                        else unmatched.Add(p);
                    }
                    else flat.Add(p);
                }
                // BeginUpdate and EndUpdate stop a repaint for every added row. If clearing raises
                // a selection change, OnPlayerSelected returns on the null item, so current and
                // the panel keep the previous player.
                lstPlayers.BeginUpdate();
                lstPlayers.Items.Clear();
                if (grouped)
                {
                    // 按赛区分组出队员
                    for (int r = 0; r < regionNames.Length; r++)
                    {
                        List<ProSettings.ProPlayer> g;
                        if (!groups.TryGetValue(r, out g)) continue;
                        lstPlayers.Items.Add(new TeamHeader(regionNames[r], g.Count));
                        foreach (var p in g) lstPlayers.Items.Add(p);
                    }
                    if (unmatched.Count > 0)
                    {
                        lstPlayers.Items.Add(new TeamHeader(Lang.T("未分组", "Ungrouped", "未分組", "未分類", "미분류", "Non groupé", "Ohne Gruppe", "Sin grupo", "Без группы"), unmatched.Count));
                        foreach (var p in unmatched) lstPlayers.Items.Add(p);
                    }
                }
                else
                {
                    foreach (var p in flat) lstPlayers.Items.Add(p);
                }
                lstPlayers.EndUpdate();
            }
            catch { }
        }

        void UpdateStatus(DateTime listTime)
        {
            try
            {
                // The total counts every player in the pool, including merged roster players,
                // whatever the current filter.
                string s = Lang.T("共 ", "Total: ", "共 ", "合計 ", "총 ", "Total : ", "Gesamt: ", "Total: ", "Всего: ") + allPlayers.Length
                    + Lang.T(" 名选手", " players", " 名選手", " 名", " 명", " joueurs", " Spieler", " jugadores", " игроков");
                int known = 0;
                // Only teams from GetTeams are counted as known or unknown. Teams known only from
                // player records are left out of both numbers.
                foreach (var t in allTeams) if (RegionOfTeam(t.Slug) >= 0) known++;
                s += "   ·   " + Lang.T("战队 ", "teams ", "戰隊 ", "チーム ", "팀 ", "Équipes : ", "Teams: ", "Equipos: ", "Команд: ")
                    + allTeams.Length + Lang.T(" 支（已识别赛区 ", " (region known for ", " 支（已識別賽區 ", " チーム（地域判明 ", " 팀(지역 확인 ", " (régions connues : ", " (Regionen bekannt: ", " (regiones conocidas: ", " (регионов: ") + known + "）";
                // The age line is added only when the cache gave a real time.
                if (listTime > DateTime.MinValue)
                    s += "\r\n" + Lang.T("数据更新于 ", "data from ", "資料更新於 ", "データ更新: ", "데이터 갱신: ", "données du ", "Daten vom ", "datos del ", "данные от ") + RelativeTime(listTime);
                SetStatus(s);
            }
            catch { }
        }

        static string RelativeTime(DateTime t)
        {
            try
            {
                double m = (DateTime.Now - t).TotalMinutes;
                // Under an hour shows whole minutes, at least 1, so 20 seconds reads "1". Under a
                // day shows hours, so 130 minutes reads "2". Anything older shows month-day and
                // time.
                if (m < 60) return Math.Max(1, m).ToString("0") + Lang.T(" 分钟前", " min ago", " 分鐘前", " 分前", "분 전", " min", " Min.", " min", " мин назад");
                if (m < 24 * 60) return (m / 60).ToString("0") + Lang.T(" 小时前", " h ago", " 小時前", " 時間前", "시간 전", " h", " Std.", " h", " ч назад");
                return t.ToString("MM-dd HH:mm");
            }
            catch { return ""; }
        }

        void OnPlayerSelected()
        {
            // Header rows and an empty selection are ignored. A player fills the panel at once
            // with what is already known.
            var p = lstPlayers.SelectedItem as ProSettings.ProPlayer;
            if (p == null) return;
            current = p;
            panel.Player = p;
            panel.Cross = p.Detail;
            panel.Photo = null; panel.Logo = null;
            // The panel shows its loading state only when detail still has to be fetched.
            panel.Loading = p.Detail == null;
            panel.Invalidate();
            SetButtons(true);

            // 已经取过详情就直接上图，否则去取（分辨率/准星来自选手粒度请求）
            if (p.Detail != null) { LoadImages(p); return; }

            // The refresh flag is used once and cleared, so only the first selection after Refresh
            // bypasses the cache.
            bool force = forceDetail;
            forceDetail = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ProSettings.Cross c = null;
                try { c = ProSettings.GetDetail(p.Name, force); } catch { }
                Image photo = null, logo = null;
                // The photo and logo are fetched on the worker too, so the callback only assigns
                // them.
                try { if (c != null) { photo = LoadPhoto(c.Photo); logo = ProImage.Get(c.Logo); } } catch { }
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        // A result is dropped when the form is gone or another player has been
                        // selected since.
                        if (IsDisposed || current != p) return;
                        // Writing detail into the shared player record means a later selection
                        // skips the fetch. When detail is null, nothing is stored, the panel shows
                        // the no-data message, and the next selection tries again.
                        ApplyDetail(p, c);
                        panel.Cross = c;
                        panel.Photo = photo;
                        panel.Logo = logo;
                        panel.Loading = false;
                        panel.Invalidate();
                        SetButtons(true);
                    }));
                }
                catch { }
            });
        }

        void ApplyDetail(ProSettings.ProPlayer p, ProSettings.Cross c)
        {
            try
            {
                // Only non-empty detail values replace the player's list values, so a field
                // missing from the detail page doesn't wipe one from the list.
                if (c == null) return;
                p.Detail = c;
                if (c.Resolution.Length > 0) p.Resolution = c.Resolution;
                if (c.Dpi.Length > 0) p.Dpi = c.Dpi;
                if (c.Sensitivity.Length > 0) p.Sensitivity = c.Sensitivity;
                if (c.Hz.Length > 0) p.Hz = c.Hz;
                if (c.Edpi.Length > 0) p.Edpi = c.Edpi;
                // Country is filled only when the list lacked it, and the region is recomputed
                // from it at the same time.
                if (c.Country.Length > 0 && p.Country.Length == 0) { p.Country = c.Country; p.Region = ProSettings.RegionOf(c.Country); }
                // StatsLoaded depends only on a resolution being present. It drives the pending
                // marker in the list and the resolution buttons.
                p.StatsLoaded = p.Resolution.Length > 0;
            }
            catch { }
        }

        void LoadImages(ProSettings.ProPlayer p)
        {
            // Same discard rule as the detail fetch: images for a player who is no longer current
            // are not shown.
            ThreadPool.QueueUserWorkItem(delegate
            {
                Image photo = null, logo = null;
                try { if (p.Detail != null) { photo = LoadPhoto(p.Detail.Photo); logo = ProImage.Get(p.Detail.Logo); } } catch { }
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        if (IsDisposed || current != p) return;
                        panel.Photo = photo; panel.Logo = logo;
                        panel.Invalidate();
                        SetButtons(true);
                    }));
                }
                catch { }
            });
        }

        static Image LoadPhoto(string candidates)
        {
            try
            {
                if (string.IsNullOrEmpty(candidates)) return null;
                // The photo field holds '|'-separated candidate URLs, tried in order, and the
                // first one that loads wins. Example: with "a|b", b is tried only when a gives
                // null.
                foreach (var u in candidates.Split('|'))
                {
                    var img = ProImage.Get(u.Trim());
                    if (img != null) return img;
                }
            }
            catch { }
            return null;
        }

        // 四个参数各自的最大值 + 平均值，面板参数条用来画「强度」
        void BuildStats()
        {
            try
            {
                // 选了战队就只统计该队选手
                var src = allPlayers;
                // With a team chosen, the bars use only that team's players. When the pool has
                // none of them yet, the whole pool is used so the bars still have a scale.
                if (teamPick != null && !teamPick.All)
                {
                    var mine = new List<ProSettings.ProPlayer>();
                    foreach (var p in allPlayers) if (string.Equals(p.TeamSlug, teamPick.Slug, StringComparison.OrdinalIgnoreCase)) mine.Add(p);
                    if (mine.Count > 0) src = mine.ToArray();
                }
                double sMax = 0, sSum = 0, dMax = 0, dSum = 0, eMax = 0, eSum = 0, hMax = 0, hSum = 0;
                int sN = 0, dN = 0, eN = 0, hN = 0;
                foreach (var p in src)
                {
                    // Only values that parse above zero count toward each column's maximum and
                    // mean. Example: sensitivities "0.3", "0.4" and "" give Max 0.4 and Avg 0.35.
                    double v = ParseNum(p.Sensitivity); if (v > 0) { sMax = Math.Max(sMax, v); sSum += v; sN++; }
                    v = ParseNum(p.Dpi); if (v > 0) { dMax = Math.Max(dMax, v); dSum += v; dN++; }
                    v = ParseNum(p.Edpi); if (v > 0) { eMax = Math.Max(eMax, v); eSum += v; eN++; }
                    v = ParseNum(p.Hz); if (v > 0) { hMax = Math.Max(hMax, v); hSum += v; hN++; }
                }
                // New FieldStat objects replace the old ones. The panel uses them on its next
                // repaint.
                panel.Sens = new FieldStat(sMax, sN > 0 ? sSum / sN : 0);
                panel.Dpi = new FieldStat(dMax, dN > 0 ? dSum / dN : 0);
                panel.Edpi = new FieldStat(eMax, eN > 0 ? eSum / eN : 0);
                panel.Hz = new FieldStat(hMax, hN > 0 ? hSum / hN : 0);
            }
            catch { }
        }

        /// <summary>
        /// Same parsing as the panel's copy: strips "Hz" and "%", uses the invariant culture, and
        /// returns 0 when the text can't be read.
        /// </summary>
        static double ParseNum(string s)
        {
            try
            {
                string t = (s ?? "").Trim().Replace("Hz", "").Replace("%", "").Trim();
                double v;
                if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v)) return v;
            }
            catch { }
            return 0;
        }

        bool ParseRes(out int w, out int h)
        {
            // The outputs are zeroed first, so every false return leaves w and h at 0.
            w = 0; h = 0;
            try
            {
                if (current == null) return false;
                var t = current.Resolution.ToLowerInvariant().Split('x');
                if (t.Length != 2) return false;
                // These TryParse calls use the current culture, unlike ParseNum and RatioOf.
                if (!int.TryParse(t[0].Trim(), out w)) return false;
                if (!int.TryParse(t[1].Trim(), out h)) return false;
                // Only sizes from 640×480 up to 7680×4320 are accepted. Example: "2560x1440"
                // passes, "320x240" is rejected.
                return w >= 640 && h >= 480 && w <= 7680 && h <= 4320;
            }
            catch { return false; }
        }

        void ApplyResolution(bool switchNow)
        {
            try
            {
                int w, h;
                if (!ParseRes(out w, out h)) { SetStatus("⚠" + Lang.T("该选手没有可用的分辨率数据", "No usable resolution for this player", "該選手沒有可用的解析度資料", "解像度データがありません", "해상도 데이터 없음", "Aucune résolution", "Keine Auflösung", "Sin resolución", "Нет разрешения")); return; }
                // The manual resolution is stored and the main window told before any switch, so
                // it stays saved even when the monitor check or the switch below fails.
                GameDetector.SetManualGameResolution(w, h);
                // 立刻通知主窗体设置已变
                if (OnSettingsChanged != null) { try { OnSettingsChanged(); } catch { } }
                if (switchNow)
                {
                    bool supported = false;
                    // The monitor is checked before switching. When the check throws, the mode
                    // counts as unsupported and nothing is switched.
                    try { supported = DisplayApi.IsResolutionSupported(w, h); } catch { }
                    if (!supported) { SetStatus("⚠" + Lang.T("显示器不支持该分辨率，未切换", "Monitor does not support it, not switched", "顯示器不支援此解析度，未切換", "モニターが未対応のため切替しません", "모니터 미지원, 전환 안 함", "Non pris en charge par l'écran", "Monitor unterstützt es nicht", "El monitor no lo soporta", "Монитор не поддерживает")); return; }
                    bool ok = false;
                    // ChangeResolution's result, or false if it throws, chooses between the
                    // success and failure status.
                    try { ok = DisplayApi.ChangeResolution(w, h, 0); } catch { }
                    SetStatus(ok ? "✓" + Lang.T("已切换到 ", "Switched to ", "已切換到 ", "切替完了 ", "전환됨 ", "Basculé vers ", "Gewechselt zu ", "Cambiado a ", "Переключено на ") + w + "×" + h
                                 : "✗" + Lang.T("切换失败", "Switch failed", "切換失敗", "切替失敗", "전환 실패", "Échec", "Fehlgeschlagen", "Error", "Сбой"));
                }
                else SetStatus("✓" + Lang.T("已设为手动分辨率 ", "Saved as manual resolution ", "已設為手動解析度 ", "手動解像度に設定 ", "수동 해상도로 설정 ",
                    "Défini comme résolution ", "Als Auflösung gesetzt ", "Definido como resolución ", "Задано разрешение ") + w + "×" + h + Lang.T("（下次启动游戏自动切换）", " (applies on next game launch)", "（下次啟動遊戲自動切換）", "（次回起動時に自動切替）", "(다음 게임 실행 시 자동 적용)", " (appliqué au prochain lancement)", " (gilt beim nächsten Start)", " (se aplica al iniciar el juego)", " (применится при следующем запуске)"));
            }
            catch { }
        }

        // 把当前选手「名字 + 战队 + 准星代码」存进「我的准星」
        void SaveToMyCrosshairs()
        {
            try
            {
                // Saving needs a loaded code. The name and team are stored next to it.
                if (current == null || current.Detail == null || current.Detail.Code.Length == 0)
                { SetStatus(Lang.T("准星代码还没取到，稍等一下再存", "crosshair code not loaded yet", "準星代碼還沒取到，稍等一下再存", "コード未取得", "코드 미로드", "code non chargé", "Code nicht geladen", "código no cargado", "код не загружен")); return; }
                // A null result from MyCrosshairs.Add is reported as a failed save.
                if (MyCrosshairs.Add(current.Show, current.Team, current.Detail.Code) == null)
                { SetStatus("✗" + Lang.T("保存失败", "Save failed", "儲存失敗", "保存に失敗しました", "저장 실패", "Échec de l'enregistrement", "Speichern fehlgeschlagen", "Error al guardar", "Ошибка сохранения")); return; }
                SetStatus("✓" + Lang.T("已存到「我的准星」：", "saved to My crosshairs: ", "已存到「我的準星」：", "保存しました: ", "저장됨: ", "enregistré : ", "gespeichert: ", "guardado: ", "сохранено: ") + current.Show
                    + Lang.T("。国服游戏里不能给准星改名，所以名字记在工具里 —— 点「★ 我的准星」随时复制回游戏。",
                        ". Names live in the tool (the CN client can't rename). Open \"★ My crosshairs\" to copy it back any time.",
                        "。國服遊戲裡不能給準星改名，所以名字記在工具裡 —— 點「★ 我的準星」隨時複製回遊戲。",
                        "。中国クライアントは改名できないため名前はツール側に保存します。",
                        "。중국 클라이언트는 이름 변경이 안 되므로 이름은 도구에 저장됩니다.",
                        ". Le client CN ne permet pas de renommer : le nom est stocké ici.",
                        ". Der CN-Client erlaubt kein Umbenennen — Namen liegen hier.",
                        ". El cliente CN no permite renombrar: el nombre está aquí.",
                        ". В клиенте CN переименование недоступно — имя хранится здесь."));
            }
            catch { }
        }

        void OpenMyCrosshairs()
        {
            try
            {
                // Modal dialog for managing saved crosshairs. It is disposed when closed.
                using (var f = new MyCrosshairsForm()) f.ShowDialog(this);
            }
            catch { }
        }

        // 名字复制：国际服游戏里可以手动改准星昵称，把选手名复制出来方便粘贴
        void CopyName()
        {
            try
            {
                if (current == null) return;
                string n = current.Show;
                // An empty name returns quietly, which also keeps Clipboard.SetText from being
                // called with an empty string, since it throws on one.
                if (n.Length == 0) return;
                Clipboard.SetText(n);
                SetStatus("✓" + Lang.T("名字已复制：", "name copied: ", "名字已複製：", "名前をコピー: ", "이름 복사됨: ", "nom copié : ", "Name kopiert: ", "nombre copiado: ", "имя скопировано: ") + n + Lang.T("（进游戏 → 设置 → 准星 → 编辑名称 → Ctrl+V）", " (in game → Settings → Crosshair → Edit Profile Name → Ctrl+V)", "（進遊戲 → 設定 → 準星 → 編輯名稱 → Ctrl+V）", "（設定 → クロスヘア → 名前を編集 → Ctrl+V）", "（설정 → 조준선 → 이름 편집 → Ctrl+V）", " (Paramètres → Crosshair → Modifier le nom → Ctrl+V)", " (Einstellungen → Crosshair → Namen bearbeiten → Ctrl+V)", " (Ajustes → Mira → Editar nombre → Ctrl+V)", " (Настройки → Прицел → Изменить имя → Ctrl+V)"));
            }
            catch { }
        }

        void CopyCrosshair()
        {
            try
            {
                // Copying needs the detail's code. Without it, a status asks the user to wait or
                // select the player again.
                if (current == null || current.Detail == null || current.Detail.Code.Length == 0)
                { SetStatus(Lang.T("准星代码还没取到，稍等一下或重新点选该选手", "Crosshair not loaded yet — reselect the player", "準星代碼還沒取到，稍等一下或重新點選", "コード未取得", "코드 미로드", "Code non chargé", "Code nicht geladen", "Código no cargado", "Код не загружен")); return; }
                // Only the code goes to the clipboard. The status text explains how to add the
                // name afterwards.
                Clipboard.SetText(current.Detail.Code);
                SetStatus("✓" + Lang.T("准星代码已复制 → 进游戏：设置 → 准星 → 导入。注意：代码里不含名称（游戏本身如此），导入后点「编辑名称」，再点右边「复制名字」粘上就行。",
                    "Code copied → in game: Settings → Crosshair → Import. Note: the code has no name (by design) — after importing click \"Edit Profile Name\", then use \"Copy name\" on the right and paste it.",
                    "準星代碼已複製 → 進遊戲：設定 → 準星 → 匯入。注意：代碼裡不含名稱（遊戲本身如此），匯入後點「編輯名稱」，再點右邊「複製名字」貼上即可。",
                    "コードをコピー → 設定 → クロスヘア → インポート。コードに名前は含まれません。インポート後に「名前を編集」し、右の「名前をコピー」で貼り付け。",
                    "코드 복사됨 → 설정 → 조준선 → 가져오기. 코드에는 이름이 없습니다. 가져온 뒤 '이름 편집' 후 오른쪽 '이름 복사'로 붙여넣으세요.",
                    "Code copié → Paramètres → Crosshair → Importer. Le code ne contient pas de nom ; après import, cliquez « Modifier le nom » puis « Copier le nom ».",
                    "Code kopiert → Einstellungen → Crosshair → Import. Der Code enthält keinen Namen; danach \"Namen bearbeiten\" und rechts \"Namen kopieren\".",
                    "Código copiado → Ajustes → Mira → Importar. El código no incluye nombre; tras importar pulsa \"Editar nombre\" y usa \"Copiar nombre\".",
                    "Код скопирован → Настройки → Прицел → Импорт. Имени в коде нет; после импорта нажмите «Изменить имя» и «Копировать имя»."));
            }
            catch { }
        }
    }
}
