/*
 * Shows the changelog in a borderless, always-on-top 470×430 dialog with rounded corners. It has a
 * title and version row, a divider, a scrollable text area filled from Changelog.Text, and a close
 * button; Escape also closes it.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace ResSync {
    public class ChangelogForm : Form {
        public ChangelogForm() {
            int w = 470, h = 430;
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
            BackColor = ValTheme.BG; ForeColor = ValTheme.TEXT; Font = ValTheme.F95;
            ShowInTaskbar = false; TopMost = true;
            // KeyPreview lets the form's KeyDown see Escape even while a child control has focus.
            DoubleBuffered = true; KeyPreview = true;
            Size = new Size(w, h);
            UIAnim.Smooth(this);
            // Clips the window to a rounded rectangle of radius 12. Using w - 1 and h - 1 keeps
            // the outline inside the 470×430 bounds.
            using (GraphicsPath p = DrawHelper.RoundRect(new Rectangle(0, 0, w - 1, h - 1), 12)) Region = new Region(p);

            Label title = new Label { Text = Lang.T("更新日志", "Changelog", "更新日誌", "更新履歴", "변경 내역", "Journal des mises à jour", "Änderungsprotokoll", "Historial de cambios", "История изменений"), Font = ValTheme.F13B, ForeColor = ValTheme.ACCENT, BackColor = Color.Transparent, AutoSize = true, Location = new Point(24, 20) };
            Controls.Add(title);

            Label version = new Label { Text = "ResSync V1.1", Font = ValTheme.F9, ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(w - 142, 27) };
            Controls.Add(version);

            Panel div = new Panel { BackColor = ValTheme.BORDER, Size = new Size(w - 48, 1), Location = new Point(24, 52) };
            Controls.Add(div);

            // A 290 px tall area from y 64 to 354, ending above the close button at y 366.
            // AutoScroll lets long text scroll.
            Panel panel = new Panel { Location = new Point(24, 64), Size = new Size(w - 48, h - 140), BackColor = Color.Transparent, AutoScroll = true };
            // MaximumSize caps the width at 396 px, 26 px narrower than the panel. AutoSize
            // therefore wraps the text and grows it only downward, leaving room beside it for the
            // panel's vertical scrollbar.
            Label content = new Label { Text = Changelog.Text, Font = ValTheme.F95, ForeColor = ValTheme.TEXT, BackColor = Color.Transparent, AutoSize = true, MaximumSize = new Size(w - 48 - 26, 0), Location = new Point(0, 0) };
            panel.Controls.Add(content);
            Controls.Add(panel);

            ValButton close = new ValButton { Text = Lang.T("关闭", "Close", "關閉", "閉じる", "닫기", "Fermer", "Schließen", "Cerrar", "Закрыть"), Size = new Size(w - 48, 38), Location = new Point(24, h - 64), Font = ValTheme.F9B, CutSize = 8, NormalBg = ValTheme.ACCENT, HoverBg = ValTheme.ACCENT_HOVER, PressBg = ValTheme.ACCENT_PRESS, NormalText = ValTheme.ON_ACCENT, HoverText = ValTheme.ON_ACCENT, BorderColor = ValTheme.BORDER, TabStop = false };
            close.Click += delegate { Close(); };
            Controls.Add(close);

            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { Close(); } };
        }
    }
}
