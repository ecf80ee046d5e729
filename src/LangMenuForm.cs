/*
 * Shows a top-most, borderless popup listing every entry of Lang.LangNames as a clickable row,
 * with the current language highlighted. A click stores the choice in Picked and closes the popup,
 * while losing focus closes it with Picked still null. Both routes go through CloseAnimated, so
 * they share one pop-out animation.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ResSync
{
    public class LangMenuForm : Form
    {
        /// <summary>
        /// Stays null unless a row is clicked, so a closed form with null means no choice was made.
        /// </summary>
        public LangType? Picked = null;

        public LangMenuForm(Point location)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Location = location;
            // 294 px fits nine 28 px rows stepped every 30 px from y 8 (the last ends at 276),
            // plus bottom padding.
            Size = new Size(160, 294);
            BackColor = ValTheme.CARD;
            ForeColor = ValTheme.TEXT;
            Font = ValTheme.F9;
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;
            // 整体淡入（弹出过渡）
            try { Opacity = 0; } catch { }

            using (GraphicsPath path = DrawHelper.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 10))
                Region = new Region(path);

            int yy = 8;
            for (int i = 0; i < Lang.LangNames.Length; i++)
            {
                // Copy of the loop index for the closures below, so each row reports its own
                // language rather than the final loop value.
                int idx = i;
                Label lbl = new Label();
                lbl.Text = "  " + Lang.LangNames[i];
                lbl.Size = new Size(144, 28);
                lbl.Location = new Point(8, yy);
                lbl.BackColor = (int)Lang.Current == i ? ValTheme.ACCENT : ValTheme.CARD;
                lbl.ForeColor = (int)Lang.Current == i ? ValTheme.ON_ACCENT : ValTheme.TEXT;
                lbl.Font = (int)Lang.Current == i ? ValTheme.F9B : ValTheme.F9;
                lbl.Cursor = Cursors.Default; // 原生箭头
                lbl.TextAlign = ContentAlignment.MiddleLeft;
                // 普通悬停（无滑块）：背景变暗 + 文字变红
                lbl.MouseEnter += delegate { if ((int)Lang.Current != idx) { lbl.BackColor = ValTheme.BTN_HOVER; lbl.ForeColor = ValTheme.ACCENT; } };
                // Both hover handlers skip the current language's row so its accent highlight
                // stays.
                lbl.MouseLeave += delegate { if ((int)Lang.Current != idx) { lbl.BackColor = ValTheme.CARD; lbl.ForeColor = ValTheme.TEXT; } };
                lbl.Click += delegate { Picked = (LangType)idx; this.CloseAnimated(); };
                Controls.Add(lbl);
                yy += 30;
            }
            // 失去焦点（点空白）→ 弹回动画关闭
            this.Deactivate += delegate { this.CloseAnimated(); };
            // 弹出动画
            this.Shown += delegate { UIAnim.PopIn(this); };
            this.FormClosing += delegate { DrawHelper.DisposeControlFonts(this); };
        }

        private bool _closing = false;
        private void CloseAnimated()
        {
            try
            {
                // Click and Deactivate can both reach here; the flag makes later calls return so
                // PopOut starts once. If starting the animation throws, the outer catch closes the
                // form at once instead.
                if (_closing) return;
                _closing = true;
                UIAnim.PopOut(this, delegate { try { Close(); } catch { } });
            }
            catch { try { Close(); } catch { } }
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try { base.OnFormClosing(e); } catch { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(ValTheme.BORDER, 1f))
            using (GraphicsPath path = DrawHelper.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 10))
                e.Graphics.DrawPath(pen, path);
        }
    }
}
