/*
 * Shows a borderless, always-on-top modal message dialog in the app's theme, and supplies a dark
 * renderer for tool strips and menus. The dialog's constructor measures the message to size
 * itself, clips the window to a rounded rectangle, and lays out a title, a divider, the message
 * and an OK button at fixed offsets. OnPaint then outlines the same rounded shape. Each static
 * Show overload creates one dialog, shows it modally and disposes it. DarkToolStripRenderer paints
 * backgrounds, selected items, text, separators, the image margin and the border with theme
 * colours and rounded shapes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ResSync
{
    class CustomMessageBox : Form
    {
        public CustomMessageBox(string title, string message)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = ValTheme.BG;
            ForeColor = ValTheme.TEXT;
            Font = ValTheme.F95;
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;
            // KeyPreview lets the form's KeyDown handler see Enter and Escape even while the OK
            // button has focus.
            KeyPreview = true;
            UIAnim.Smooth(this);

            // The width is fixed and only the height adapts to the message. If measuring throws,
            // msgH keeps 80, which gives a dialog 200 px tall.
            int W = 400;
            int msgH = 80;
            try {
                using (Graphics g = CreateGraphics())
                {
                    Font f = ValTheme.F10;
                    // Measures the wrapped height at width W - 64; a null message is measured as
                    // empty.
                    SizeF sz = g.MeasureString(message ?? "", f, W - 64);
                    // The height is rounded up, given 10 px of slack, then floored at 50 below.
                    // Example: a measured height of 37.2 gives 38 + 10 = 48, raised to 50, so H =
                    // 60 + 50 + 60 = 170.
                    msgH = (int)Math.Ceiling(sz.Height) + 10;
                }
            } catch {}
            if (msgH < 50) msgH = 50;

            // The 60 px above the message holds the title and divider (divider at y 50, message at
            // y 62); the 60 px below holds the button.
            int H = 60 + msgH + 60;
            Size = new Size(W, H);

            // The region clips the window itself to a rounded rectangle with corner radius 12;
            // OnPaint draws the border along the same path.
            using (GraphicsPath path = DrawHelper.RoundRect(new Rectangle(0, 0, W - 1, H - 1), 12))
                Region = new Region(path);

            Label tl = new Label
            {
                Text = title,
                Font = ValTheme.F12B,
                ForeColor = ValTheme.ACCENT,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(24, 20)
            };
            Controls.Add(tl);

            Panel div = new Panel
            {
                BackColor = ValTheme.BORDER,
                Size = new Size(W - 48, 1),
                Location = new Point(24, 50)
            };
            Controls.Add(div);

            Label ml = new Label
            {
                Text = message,
                Font = ValTheme.F10,
                ForeColor = ValTheme.TEXT,
                BackColor = Color.Transparent,
                AutoSize = false,
                Size = new Size(W - 48, msgH),
                Location = new Point(24, 62),
                TextAlign = ContentAlignment.TopLeft
            };
            Controls.Add(ml);

            // The button is anchored 24 px from the right edge and 50 px from the bottom, so it
            // follows the computed height; with H at 170 it sits at (276, 120).
            ValButton ok = new ValButton
            {
                Text = Lang.T("确定","OK","確定","OK","확인","OK","OK","Aceptar","ОК"),
                Width = 100, Height = 36, CutSize = 6,
                NormalBg = ValTheme.ACCENT, HoverBg = ValTheme.ACCENT_HOVER, PressBg = ValTheme.ACCENT_PRESS,
                NormalText = ValTheme.ON_ACCENT, HoverText = ValTheme.ON_ACCENT,
                BorderColor = ValTheme.ACCENT, Font = ValTheme.F10B,
                Location = new Point(W - 124, H - 50)
            };
            ok.Click += (s, e) => Close();
            Controls.Add(ok);

            KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape) Close(); };
            // Runs while the form still exists, before the using block in Show disposes it.
            FormClosing += (s, e) => DrawHelper.DisposeControlFonts(this, null);
        }

        /// <summary>
        /// Each overload blocks until the dialog closes and then disposes it. The first two use the
        /// fixed title "ResSync", and only the second parents the dialog to owner.
        /// </summary>
        public static void Show(string message)
        {
            using (var box = new CustomMessageBox("ResSync", message)) box.ShowDialog();
        }
        public static void Show(IWin32Window owner, string message)
        {
            using (var box = new CustomMessageBox("ResSync", message)) box.ShowDialog(owner);
        }
        public static void Show(string title, string message)
        {
            using (var box = new CustomMessageBox(title, message)) box.ShowDialog();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The outline is drawn after the base paint so it sits on top of the background.
            base.OnPaint(e);
            using (var pen = new Pen(ValTheme.BORDER, 1.5f))
            using (var path = DrawHelper.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 12))
                e.Graphics.DrawPath(pen, path);
        }
    }

    /// <summary>
    /// No override calls the base renderer, so the parts they cover never fall back to the system
    /// look.
    /// </summary>
    public class DarkToolStripRenderer : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var b = new SolidBrush(ValTheme.CARD))
                e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            ToolStripItem item = e.Item;
            // Inset 2 px on each side and 1 px shorter than the item, so the rounded highlights of
            // neighbouring items don't touch.
            Rectangle rc = new Rectangle(2, 0, item.Width - 4, item.Height - 1);
            if (item.Enabled && item.Selected)
            {
                using (GraphicsPath path = DrawHelper.RoundRect(rc, 4))
                using (SolidBrush b = new SolidBrush(ValTheme.BTN_HOVER))
                    e.Graphics.FillPath(b, path);
            }
            else
            {
                // Unselected and disabled items get a plain card fill, so a disabled item never
                // shows the hover highlight.
                using (SolidBrush b = new SolidBrush(ValTheme.CARD))
                    e.Graphics.FillRectangle(b, rc);
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items use the dim colour; an unset ForeColor (Color.Empty) falls back to
            // the theme text colour.
            e.TextColor = !e.Item.Enabled ? ValTheme.TEXT_DIM
                : (e.Item.ForeColor == Color.Empty ? ValTheme.TEXT : e.Item.ForeColor);
            e.TextFont = e.Item.Font ?? ValTheme.F9;
            int leftPad = 24, rightPad = 20;
            // The text always starts 24 px from the item's left edge, ignoring TextRectangle.X.
            // The box is widened by 20 px so EndEllipsis trims later.
            Rectangle r = new Rectangle(leftPad, e.TextRectangle.Y, e.TextRectangle.Width + rightPad, e.TextRectangle.Height);
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, r, e.TextColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // Draws a horizontal line at mid-height, inset 8 px on each side, in the border colour
            // at alpha 40.
            using (Pen p = new Pen(Color.FromArgb(40, ValTheme.BORDER)))
                e.Graphics.DrawLine(p, 8, e.Item.Height / 2, e.Item.Width - 8, e.Item.Height / 2);
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            // Filled with the background colour so no separate icon column shows.
            using (SolidBrush b = new SolidBrush(ValTheme.CARD))
                e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // Draws a rounded outline with radius 6 around the whole strip.
            using (Pen p = new Pen(ValTheme.BORDER, 1f))
            using (GraphicsPath path = DrawHelper.RoundRect(new Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1), 6))
                e.Graphics.DrawPath(p, path);
        }
    }
}
