/*
 * Shows a borderless, rounded dark dialog that lays out one card per theme, four to a row, under a
 * title, a subtitle and a close glyph. Clicking a card stores its index in SelectedId and sets
 * DialogResult to OK. The close glyph and Escape set it to Cancel. Pressing on the title, the
 * subtitle or the bare form background starts a drag that moves the window by an offset captured
 * at mouse-down. Every ThemeCard shares one static timer and list that ease a per-card hover value
 * between 0 and 1. Each card's paint reads that value to blend its fill and border toward the
 * theme's accent color, and marks the card whose index equals ValTheme.ThemeId.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ResSync
{
    /// <summary>
    /// 主题选择器：无边框深色窗体 + 缩略卡片（悬停渐变高亮）。
    /// 点击任一卡片即应用并关闭，已应用的主题带 ✓ 标记。
    /// </summary>
    class ThemePickerForm : Form
    {
        /// <summary>
        /// Stays -1 unless a card is clicked, so callers should read it only after an OK result.
        /// </summary>
        public int SelectedId = -1;

        /// <summary>
        /// The width fits four cards exactly: 18 margin + 4×128 + 3×12 gap + 18 margin = 584.
        /// </summary>
        const int WIN_W = 584, WIN_H = 668;   // 每行 4 列
        const int M = 18;                      // 左右边距
        const int CW = 128;                    // 卡片宽度
        const int CH = 62;                     // 卡片高度
        /// <summary>
        /// Gaps come out as 12 and 10, giving a column pitch of 140 and a row pitch of 72.
        /// </summary>
        const int GX = 140 - CW, GY = 72 - CH; // 列/行间距
        /// <summary>
        /// Sits just below the divider drawn at y = 64 in OnPaint.
        /// </summary>
        const int TOP0 = 70;                   // 首行上缘

        // 自绘无边框窗体的拖动状态
        bool _drag;
        /// <summary>
        /// Screen-space offset from the form's top-left corner to the cursor at mouse-down, kept so
        /// the window stays under the grab point while moving.
        /// </summary>
        int _dx, _dy;

        public ThemePickerForm()
        {
            UIAnim.Smooth(this);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            KeyPreview = true;
            BackColor = ValTheme.BG;
            // With no border, the client size equals the window size, so the rounded Region built
            // next from (0,0,WIN_W,WIN_H) covers the whole form.
            ClientSize = new Size(WIN_W, WIN_H);
            MinimizeBox = false; MaximizeBox = false;
            DoubleBuffered = true;

            // 圆角窗体边框
            using (GraphicsPath win = DrawHelper.RoundRect(new Rectangle(0, 0, WIN_W, WIN_H), 14))
                Region = new Region(win);

            // ── 标题栏区域：标题 + 副标题 + 关闭 ──
            Label lblTitle = new Label();
            // Every Lang.T call here passes the same text in nine languages in the same order.
            lblTitle.Text = Lang.T("选择界面主题", "Choose a theme", "選擇介面主題", "テーマを選択", "테마 선택",
                "Choisir un thème", "Design wählen", "Elegir tema", "Выбор темы");
            lblTitle.ForeColor = ValTheme.TEXT; lblTitle.BackColor = Color.Transparent;
            lblTitle.Font = ValTheme.F13B; lblTitle.Location = new Point(20, 15); lblTitle.Size = new Size(400, 22);
            lblTitle.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(lblTitle);

            Label lblSub = new Label();
            lblSub.Text = Lang.T("点击任意主题立即应用，当前主题带 ✓ 标记", "Click to apply instantly; current theme has a ✓",
                "點擊任意主題立即應用，當前主題帶 ✓ 標記", "クリックで即時適用、現在のテーマには ✓ 表示",
                "클릭 시 즉시 적용, 현재 테마에 ✓ 표시", "Clic pour appliquer, le thème actuel a un ✓",
                "Klick zum Anwenden, aktuelles Design mit ✓", "Clic para aplicar, el actual tiene ✓",
                "Нажмите, чтобы применить, текущая с ✓");
            lblSub.ForeColor = ValTheme.TEXT_DIM; lblSub.BackColor = Color.Transparent;
            lblSub.Font = ValTheme.F8; lblSub.Location = new Point(20, 40); lblSub.Size = new Size(480, 16);
            lblSub.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(lblSub);

            Label btnX = new Label();
            btnX.Text = "×"; btnX.Font = ValTheme.F14B; btnX.ForeColor = ValTheme.TEXT_DIM;
            // At x 544 with width 28 the glyph ends at 572, leaving a 12 px right margin in the
            // 584-wide window.
            btnX.BackColor = Color.Transparent; btnX.Location = new Point(544, 14); btnX.Size = new Size(28, 28);
            btnX.TextAlign = ContentAlignment.MiddleCenter; btnX.Cursor = Cursors.Default;
            // Hover is tested against the live cursor position at paint time, not tracked in a
            // field. The MouseEnter/MouseLeave handlers below only change the color and call
            // Invalidate to trigger this check.
            btnX.Paint += (s2, pe2) =>
            {
                Label bg = (Label)s2;
                if (bg.ClientRectangle.Contains(bg.PointToClient(Cursor.Position)))
                {
                    pe2.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath path = DrawHelper.RoundRect(new Rectangle(1, 1, bg.Width - 3, bg.Height - 3), 8))
                    using (SolidBrush hb = new SolidBrush(ValTheme.BTN_HOVER))
                        pe2.Graphics.FillPath(hb, path);
                }
            };
            btnX.Click += (s2, e2) => { DialogResult = DialogResult.Cancel; Close(); };
            btnX.MouseEnter += (s2, e2) => { btnX.ForeColor = ValTheme.ACCENT; btnX.Invalidate(); };
            btnX.MouseLeave += (s2, e2) => { btnX.ForeColor = ValTheme.TEXT_DIM; btnX.Invalidate(); };
            Controls.Add(btnX);

            // 标题栏拖动（MouseDown/Move/Up 给标题/副标题/窗体）
            MouseEventHandler DragDown = (s, e) =>
            {
                // Only the left button starts a drag.
                if (e.Button == MouseButtons.Left) { _drag = true; _dx = MousePosition.X - Left; _dy = MousePosition.Y - Top; }
            };
            // Moves the form to the cursor minus the saved offset, so the point that was grabbed
            // follows the mouse.
            MouseEventHandler DragMove = (s, e) => { if (_drag) Location = new Point(MousePosition.X - _dx, MousePosition.Y - _dy); };
            MouseEventHandler DragUp = (s, e) => { _drag = false; };
            lblTitle.MouseDown += DragDown; lblTitle.MouseMove += DragMove; lblTitle.MouseUp += DragUp;
            lblSub.MouseDown += DragDown; lblSub.MouseMove += DragMove; lblSub.MouseUp += DragUp;
            // Cards and the close glyph are not hooked, so pressing on them never starts a drag.
            MouseDown += DragDown; MouseMove += DragMove; MouseUp += DragUp;

            // ── 主题卡片 ──
            for (int i = 0; i < ValTheme.ThemeCount; i++)
            {
                // Example: i = 5 gives col 1, row 1, placing the card at (18 + 140, 70 + 72) =
                // (158, 142).
                int col = i % 4, row = i / 4;
                // A copy is needed because a C# for-loop variable is shared across iterations.
                // Capturing i directly would make every click handler see the final count.
                int id = i;
                ThemeCard card = new ThemeCard(i);
                card.Location = new Point(M + col * (CW + GX), TOP0 + row * (CH + GY));
                card.Size = new Size(CW, CH);
                // On a form shown with ShowDialog, setting DialogResult closes it.
                card.Click += (s2, e2) => { SelectedId = id; DialogResult = DialogResult.OK; };
                Controls.Add(card);
            }

            // 底部提示
            Label lblTip = new Label();
            lblTip.Text = Lang.T(
                "共 " + ValTheme.ThemeCount + " 套主题 · 悬停预览氛围色 · 点击即时切换",
                ValTheme.ThemeCount + " themes · hover to preview · click to apply",
                "共 " + ValTheme.ThemeCount + " 套主題 · 懸停預覽氛圍色 · 點擊即時切換",
                "全 " + ValTheme.ThemeCount + " テーマ · ホバーでプレビュー · クリックで適用",
                "총 " + ValTheme.ThemeCount + "개 테마 · 호버 미리보기 · 클릭 적용",
                ValTheme.ThemeCount + " thèmes · survol pour aperçu · clic",
                ValTheme.ThemeCount + " Designs · Vorschau per Hover · Klick",
                ValTheme.ThemeCount + " temas · vista al pasar el ratón · clic",
                ValTheme.ThemeCount + " тем · наведите для просмотра · клик");
            lblTip.ForeColor = ValTheme.TEXT_DIM; lblTip.BackColor = Color.Transparent;
            lblTip.Font = ValTheme.F8; lblTip.Location = new Point(20, 642); lblTip.Size = new Size(544, 16);
            lblTip.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(lblTip);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // KeyPreview is on, so Escape reaches the form even while a child control has focus.
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            base.OnKeyDown(e);
        }

        // 标题栏下分割线 + 圆角描边
        protected override void OnPaint(PaintEventArgs e)
        {
            // Drawn at y 64, between the subtitle (which ends at y 56) and the first card row
            // (which starts at y 70).
            using (Pen lp = new Pen(ValTheme.BORDER)) e.Graphics.DrawLine(lp, 20, 64, WIN_W - 20, 64);
            // The outline uses Width-1 and Height-1 so the pen's right and bottom edges stay
            // inside the clipping Region.
            using (Pen bp = new Pen(ValTheme.BORDER))
            using (GraphicsPath win = DrawHelper.RoundRect(new Rectangle(0, 0, this.Width - 1, this.Height - 1), 14))
                e.Graphics.DrawPath(bp, win);
            base.OnPaint(e);
        }

        // ══════════════ 主题卡片控件 ══════════════
        class ThemeCard : Control
        {
            /// <summary>
            /// Hover transition length in milliseconds.
            /// </summary>
            const int HV_DUR = 120;
            /// <summary>
            /// These statics are shared by all cards: one clock, one list of cards still animating,
            /// and one timer that runs only while that list is non-empty.
            /// </summary>
            static readonly Stopwatch _hvClock = Stopwatch.StartNew();
            static readonly List<ThemeCard> _hvActive = new List<ThemeCard>();
            static readonly System.Windows.Forms.Timer _hvTimer;

            int _themeId;
            Color _accent;
            bool _light;
            string _title;     // 主标题（中文，可附括注）
            string _subtitle;      // 副标题（英文）
            /// <summary>
            /// Current hover blend; 0 is idle and 1 is fully hovered.
            /// </summary>
            double _hv;      // 0..1 悬停过渡
            double _hvFrom, _hvTo;
            long _hvStart;

            /// <summary>
            /// Each 15 ms tick walks the list backwards so RemoveAt does not skip entries. Disposed
            /// cards are dropped. A card 60 ms into its animation gets t = 0.5 and an eased value.
            /// Once t reaches 1 the card snaps to its target and leaves the list. The timer stops
            /// when the list empties.
            /// </summary>
            static ThemeCard()
            {
                _hvTimer = new System.Windows.Forms.Timer { Interval = 15 };
                _hvTimer.Tick += (s, e) =>
                {
                    for (int i = _hvActive.Count - 1; i >= 0; i--)
                    {
                        ThemeCard c = _hvActive[i];
                        if (c.IsDisposed) { _hvActive.RemoveAt(i); continue; }
                        double t = (_hvClock.ElapsedMilliseconds - c._hvStart) / (double)HV_DUR;
                        if (t >= 1.0) { c._hv = c._hvTo; _hvActive.RemoveAt(i); }
                        else c._hv = UIAnim.LerpD(c._hvFrom, c._hvTo, UIAnim.EaseOut(t));
                        c.Invalidate();
                    }
                    if (_hvActive.Count == 0) _hvTimer.Stop();
                };
            }

            void HvTo(bool on)
            {
                double target = on ? 1.0 : 0.0;
                // Skips a restart when the card is already animating toward the same target.
                if (Math.Abs(target - _hvTo) < 0.001 && _hvActive.Contains(this)) return;
                // Starting from the current _hv lets a mouse-leave that arrives mid-fade reverse
                // smoothly instead of jumping.
                _hvFrom = _hv; _hvTo = target; _hvStart = _hvClock.ElapsedMilliseconds;
                if (!_hvActive.Contains(this)) _hvActive.Add(this);
                _hvTimer.Start();
            }

            /// <summary>
            /// Performs a per-channel linear blend clamped to [0,1]. The three-argument FromArgb
            /// makes the result opaque, so alpha is discarded. Example: black mixed with
            /// (200,100,0) at 0.25 gives (50,25,0).
            /// </summary>
            static Color Mix(Color a, Color b, double t)
            {
                if (t <= 0) return a; if (t >= 1) return b;
                return Color.FromArgb(
                    (int)Math.Round(a.R + (b.R - a.R) * t),
                    (int)Math.Round(a.G + (b.G - a.G) * t),
                    (int)Math.Round(a.B + (b.B - a.B) * t));
            }

            public ThemeCard(int id)
            {
                _themeId = id;
                ValTheme.ThemeDef td = ValTheme.Themes[id];
                _accent = td.Accent;
                _light = td.Light;
                _title = ValTheme.ThemeDisplayName(id);
                // The subtitle is left empty when the display name already equals the English
                // name, so it is not shown twice.
                _subtitle = (_title == td.EN) ? "" : td.EN;
                // 去掉括注，只留主名
                int bp = _title.IndexOf('（');
                // The full-width parenthesis is tried first, then the ASCII one.
                if (bp < 0) bp = _title.IndexOf('(');
                // The check is bp > 0 rather than bp >= 0, so a name that begins with a
                // parenthesis is kept whole instead of becoming empty.
                if (bp > 0) _title = _title.Substring(0, bp).Trim();

                // Transparent back color needs SupportsTransparentBackColor. The double-buffer
                // flags keep the 15 ms hover repaints from flickering.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.SupportsTransparentBackColor
                    | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
                Cursor = Cursors.Default;
            }

            protected override void OnMouseEnter(EventArgs e) { HvTo(true); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { HvTo(false); base.OnMouseLeave(e); }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                bool cur = (ValTheme.ThemeId == _themeId);
                double hv = _hv;

                // 缩略卡主色不随全局主题变化：
                // 深色主题从近黑底向强调色混，浅色主题从浅灰底向强调色混
                Color cardBase = _light ? Color.FromArgb(249, 250, 253) : Color.FromArgb(17, 17, 22);
                // Example: a dark theme that is fully hovered and current mixes 0.22 + 0.15 + 0.05
                // = 0.42 of the accent; an idle light theme mixes 0.10.
                double mix = (_light ? 0.10 : 0.22) + 0.15 * hv + (cur ? 0.05 : 0.0);
                Color main = Mix(cardBase, _accent, mix);
                Color mainTxt = _light ? Color.FromArgb(28, 34, 48) : Color.FromArgb(238, 238, 243);
                Color subTxt = _light ? Color.FromArgb(112, 121, 138) : Color.FromArgb(176, 178, 192);

                // The rectangle is inset by 1 and shrunk by 3 so the 2 px current-theme border
                // stays inside the control.
                Rectangle rr = new Rectangle(1, 1, Width - 3, Height - 3);
                int rd = 10;
                using (GraphicsPath p = DrawHelper.RoundRect(rr, rd))
                using (SolidBrush bg = new SolidBrush(main))
                    g.FillPath(bg, p);

                // 顶边高光
                Color hiTop = Color.FromArgb(_light ? 34 : 26, 255, 255, 255);
                using (Pen hp = new Pen(hiTop))
                    g.DrawLine(hp, 11, 2, Width - 12, 2);

                // 主题色侧边色条
                {
                    // The accent stripe keeps 13 px top and bottom margins; on a 62-high card it
                    // is 36 px tall.
                    using (GraphicsPath stripe = DrawHelper.RoundRect(new Rectangle(11, 13, 5, Height - 26), 3))
                    using (SolidBrush bar = new SolidBrush(_accent)) g.FillPath(bar, stripe);
                }

                // 文本：主标题 + 副标题
                {
                    // Text starts right of the stripe and stops 22 px short of the right edge,
                    // leaving room for the check badge. EndEllipsis trims long names.
                    TextRenderer.DrawText(g, _title, ValTheme.F95B,
                        new Rectangle(24, 8, Width - 46, 22), mainTxt,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    if (_subtitle.Length > 0)
                    {
                        TextRenderer.DrawText(g, _subtitle, ValTheme.F8,
                            new Rectangle(24, 32, Width - 46, 18), subTxt,
                            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    }
                }

                // 边框（当前 2px 强调色 / 悬停由灰渐变到主色）
                {
                    Color dimBorder = _light
                        ? Color.FromArgb(223, 228, 237) : Color.FromArgb(48, 48, 58);
                    // The current theme gets a solid accent border. Other cards blend from 0.25
                    // when idle up to 0.95 when fully hovered.
                    Color border = cur ? _accent : Mix(dimBorder, _accent, 0.25 + 0.7 * hv);
                    using (GraphicsPath bpath = DrawHelper.RoundRect(rr, rd))
                    using (Pen bp = new Pen(border, cur ? 2 : 1))
                        g.DrawPath(bp, bpath);
                }

                // 当前主题标记：右上角 ✓
                if (cur)
                {
                    // The badge is a 17 px circle inset 7 px from the top-right corner; on a
                    // 128-wide card cx = 104.
                    int cs = 17, cx = Width - cs - 7, cy = 7;
                    using (SolidBrush cb = new SolidBrush(_accent)) g.FillEllipse(cb, cx, cy, cs, cs);
                    TextRenderer.DrawText(g, "✓", ValTheme.F85B,
                        new Rectangle(cx, cy + 1, cs, cs - 1), Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
            }
        }
    }
}
