/*
 * Asks the user to pick between two options in a borderless, always-on-top dialog and reports the
 * choice in Result: Yes for the first option, No for the second, and Cancel for the ✕ label or
 * Escape. The height comes from measured text. The message height sets a first estimate, the two
 * option buttons and their wrapped descriptions are stacked below it, and the form grows if that
 * stack needs more room. Each size change rebuilds the rounded Region so the clip matches the
 * final height.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System;

namespace ResSync {
    public class ChoiceDialog : Form {
        /// <summary>
        /// Stays at DialogResult.None, its default value, if the form closes without one of the
        /// handlers below setting it.
        /// </summary>
        public DialogResult Result { get; private set; }

        public ChoiceDialog(string title, string message, string option1Title, string option1Desc, string option2Title, string option2Desc) {
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
            BackColor = ValTheme.BG; ForeColor = ValTheme.TEXT; Font = ValTheme.F95;
            ShowInTaskbar = false; TopMost = true;
            DoubleBuffered = true; KeyPreview = true;
            UIAnim.Smooth(this);
            const int w = 420;
            // A provisional 300 px clip, replaced once the real height is known.
            using (GraphicsPath p0 = DrawHelper.RoundRect(new Rectangle(0, 0, w - 1, 299), 12)) Region = new Region(p0);

            Label lblTitle = new Label { Text = title, Font = ValTheme.F13B, ForeColor = ValTheme.ACCENT, BackColor = Color.Transparent, AutoSize = true, Location = new Point(24, 20) };
            Controls.Add(lblTitle);

            Panel div = new Panel { BackColor = ValTheme.BORDER, Size = new Size(w - 48, 1), Location = new Point(24, 52) };
            Controls.Add(div);

            // Compute the message height before placing the option buttons, so the
            // dialog can grow for long messages instead of overlapping them.
            int msgH = 30;
            // If measuring fails, msgH stays 30. Otherwise it is at least 20 px and is rounded up,
            // so wrapped text is never clipped.
            try { using (Graphics g = CreateGraphics()) msgH = Math.Max(20, (int)Math.Ceiling(g.MeasureString(message, ValTheme.F10, w - 48).Height)); } catch { }

            // First estimate: 100 px plus the message plus 160 px for the options. Worked example:
            // a 40 px message gives 300 px.
            int formH = 100 + msgH + 160;
            Size = new Size(w, formH);
            using (GraphicsPath pResize = DrawHelper.RoundRect(new Rectangle(0, 0, w - 1, formH - 1), 12)) Region = new Region(pResize);

            int msgY = 62;
            Label lblMsg = new Label { Text = message, Font = ValTheme.F10, ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = false, Size = new Size(w - 48, msgH), Location = new Point(24, msgY), TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(lblMsg);

            // Buttons are 60 px tall. Each description sits 2 px below its button at x 36 and is
            // 294 px wide (420 - 126), measured at that width so the label fits its wrapped text.
            int btnY = msgY + msgH + 8;
            ValButton btn1 = new ValButton { Text = option1Title, Width = w - 48, Height = 60, CutSize = 8, NormalBg = ValTheme.CARD, HoverBg = ValTheme.ACCENT, PressBg = ValTheme.ACCENT_PRESS, NormalText = ValTheme.TEXT, HoverText = ValTheme.ON_ACCENT, BorderColor = ValTheme.BORDER, Font = ValTheme.F11B, Location = new Point(24, btnY) };
            btn1.Click += delegate { Result = DialogResult.Yes; Close(); };
            Controls.Add(btn1);

            int desc1H = 20;
            if (!string.IsNullOrEmpty(option1Desc)) { try { using (Graphics g = CreateGraphics()) desc1H = Math.Max(20, (int)Math.Ceiling(g.MeasureString(option1Desc, ValTheme.F9, w - 48 - 48 - 30).Height)); } catch { } }
            Label lbl1 = new Label { Text = option1Desc, Font = ValTheme.F9, ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = false, Size = new Size(w - 48 - 48 - 30, desc1H), Location = new Point(36, btnY + 62), TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Default };
            // Clicking the description counts as choosing the first option.
            lbl1.Click += delegate { Result = DialogResult.Yes; Close(); };
            Controls.Add(lbl1);

            // The second button follows the first description after a 15 px gap. Continuing the
            // example: btnY = 62 + 40 + 8 = 110, and a one-line description (20 px) gives btn2Y =
            // 110 + 60 + 20 + 15 = 205.
            int btn2Y = btnY + 60 + desc1H + 15;
            ValButton btn2 = new ValButton { Text = option2Title, Width = w - 48, Height = 60, CutSize = 8, NormalBg = ValTheme.CARD, HoverBg = ValTheme.BTN_HOVER, PressBg = ValTheme.ACCENT_PRESS, NormalText = ValTheme.TEXT, HoverText = ValTheme.ACCENT, BorderColor = ValTheme.BORDER, Font = ValTheme.F11B, Location = new Point(24, btn2Y) };
            btn2.Click += delegate { Result = DialogResult.No; Close(); };
            Controls.Add(btn2);

            int desc2H = 20;
            if (!string.IsNullOrEmpty(option2Desc)) { try { using (Graphics g = CreateGraphics()) desc2H = Math.Max(20, (int)Math.Ceiling(g.MeasureString(option2Desc, ValTheme.F9, w - 48 - 48 - 30).Height)); } catch { } }
            Label lbl2 = new Label { Text = option2Desc, Font = ValTheme.F9, ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = false, Size = new Size(w - 48 - 48 - 30, desc2H), Location = new Point(36, btn2Y + 62), TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Default };
            // The second label takes clicks only when it has text, so an empty area below the
            // button does nothing.
            if (!string.IsNullOrEmpty(option2Desc)) lbl2.Click += delegate { Result = DialogResult.No; Close(); };
            Controls.Add(lbl2);

            // grow the form if the option block runs past the initial estimate
            int finalH = btn2Y + 60 + desc2H + 20;
            // Continuing the example: finalH = 205 + 60 + 20 + 20 = 305, which exceeds the 300
            // estimate, so the form grows by 5 px. Longer descriptions widen that gap.
            if (finalH > formH) {
                formH = finalH; Size = new Size(w, formH);
                using (GraphicsPath p2 = DrawHelper.RoundRect(new Rectangle(0, 0, w - 1, formH - 1), 12)) Region = new Region(p2);
            }

            // 顶部关闭（取消）
            Label btnClose = new Label { Text = "✕", Font = ValTheme.F12B, ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(w - 30, 18), Cursor = Cursors.Default };
            btnClose.Click += delegate { Result = DialogResult.Cancel; Close(); };
            btnClose.MouseEnter += delegate { btnClose.ForeColor = ValTheme.ACCENT; };
            btnClose.MouseLeave += delegate { btnClose.ForeColor = ValTheme.TEXT_DIM; };
            Controls.Add(btnClose);

            // The form itself catches Escape because KeyPreview is set.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { Result = DialogResult.Cancel; Close(); } };
            FormClosing += delegate { DrawHelper.DisposeControlFonts(this, null); };
        }

        /// <summary>
        /// Region clips the form to the rounded shape but draws no edge. A 1.5 px border is stroked
        /// along the same radius-12 outline after the base paint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (Pen bp = new Pen(ValTheme.BORDER, 1.5f))
            using (GraphicsPath fp = DrawHelper.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 12))
                e.Graphics.DrawPath(bp, fp);
        }
    }
}
