/*
 * Builds two borderless, rounded, always-on-top dialogs entirely in their constructors, taking
 * colours and fonts from ValTheme and texts from Lang.T. TextInputForm shows a title, a prompt,
 * one text box and OK/Cancel buttons. Enter and OK both go through Confirm, which stores the
 * trimmed text in Value and closes with DialogResult.OK. Escape and Cancel close with Cancel and
 * leave Value at its initial text. SponsorsForm shows a fixed message with a Close button, and
 * Escape also closes it. On FormClosing, both forms pass themselves to
 * DrawHelper.DisposeControlFonts.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ResSync
{
    /// <summary>
    /// Modal one-line text prompt in the style of InputDialog; Value holds the trimmed text when
    /// DialogResult is OK.
    /// </summary>
    internal class TextInputForm : Form
    {
        /// <summary>
        /// Confirm reads this field, and the tests find it by the name "txtValue" through
        /// reflection, so renaming it breaks them.
        /// </summary>
        private TextBox txtValue;
        /// <summary>
        /// Starts as initialValue, or "" when that is null, and only Confirm replaces it. After a
        /// Cancel it still holds the initial text, so callers must check DialogResult before using
        /// it.
        /// </summary>
        public string Value { get; private set; }

        public TextInputForm(string title, string prompt, string initialValue)
        {
            UIAnim.Smooth(this);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // The fixed size drives the window size, the rounded region and every control width.
            // baseW - 48 = 372 px leaves a 24 px margin on each side.
            int baseW = 420, baseH = 220;
            Size = new Size(baseW, baseH);
            BackColor = ValTheme.BG;
            ForeColor = ValTheme.TEXT;
            Font = ValTheme.F95;
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;
            // Without KeyPreview, the form's KeyDown would not see Escape or Enter while the text
            // box has focus.
            KeyPreview = true;
            Value = initialValue ?? "";
            KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
                // Marks the Return as handled so it is not passed on to the focused text box as
                // well as triggering Confirm.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Confirm(); }
            };

            // The window is clipped to a 419×219 rounded rectangle with radius 12. It is built
            // from baseW/baseH rather than Size, so it matches the fixed layout.
            using (GraphicsPath path = DrawHelper.RoundRect(new Rectangle(0, 0, baseW - 1, baseH - 1), 12))
                Region = new Region(path);

            Controls.Add(new Label { Text = title, Font = ValTheme.F13B, ForeColor = ValTheme.ACCENT, BackColor = Color.Transparent, AutoSize = true, Location = new Point(24, 20) });
            Controls.Add(new Panel { BackColor = ValTheme.BORDER, Size = new Size(baseW - 48, 1), Location = new Point(24, 52) });
            Controls.Add(new Label { Text = prompt, Font = ValTheme.F95, ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = false, Size = new Size(baseW - 48, 40), Location = new Point(24, 60), TextAlign = ContentAlignment.MiddleLeft });

            txtValue = new TextBox { Text = Value, Size = new Size(baseW - 48, 32), Location = new Point(24, 108), BackColor = ValTheme.CARD, ForeColor = ValTheme.TEXT, BorderStyle = BorderStyle.FixedSingle, Font = ValTheme.F11B };
            Controls.Add(txtValue);

            // OK spans x 156 to 276 and Cancel spans 288 to 388, which leaves a 12 px gap and a 32
            // px right margin in the 420 px window.
            ValButton btnOk = new ValButton { Text = Lang.T("确定", "OK", "確定", "OK", "확인", "OK", "OK", "Aceptar", "ОК"), Width = 120, Height = 38, CutSize = 6, NormalBg = ValTheme.ACCENT, HoverBg = ValTheme.ACCENT_HOVER, PressBg = ValTheme.ACCENT_PRESS, NormalText = ValTheme.ON_ACCENT, HoverText = ValTheme.ON_ACCENT, BorderColor = ValTheme.ACCENT, Font = ValTheme.F10B, Location = new Point(156, 160) };
            btnOk.Click += delegate { Confirm(); };
            Controls.Add(btnOk);

            ValButton btnCancel = new ValButton { Text = Lang.T("取消", "Cancel", "取消", "キャンセル", "취소", "Annuler", "Abbrechen", "Cancelar", "Отмена"), Width = 100, Height = 38, CutSize = 6, NormalBg = ValTheme.BTN_BG, HoverBg = ValTheme.BTN_HOVER, PressBg = ValTheme.ACCENT_PRESS, NormalText = ValTheme.TEXT_DIM, HoverText = ValTheme.ACCENT, BorderColor = ValTheme.BORDER, Font = ValTheme.F10B, Location = new Point(288, 160) };
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnCancel);

            // Selecting everything once the dialog is visible means typing replaces the initial
            // value instead of appending to it.
            Shown += delegate { txtValue.Focus(); txtValue.SelectAll(); };
            FormClosing += delegate { DrawHelper.DisposeControlFonts(this); };
        }

        private void Confirm()
        {
            // Example: "  mygame.exe " becomes "mygame.exe"; a null Text becomes "".
            Value = (txtValue.Text ?? "").Trim();
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// Settings › About › "Monthly sponsors". These sources carry no sponsor list, so the dialog
    /// says so.
    /// </summary>
    internal class SponsorsForm : Form
    {
        public SponsorsForm()
        {
            UIAnim.Smooth(this);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            int baseW = 420, baseH = 220;
            Size = new Size(baseW, baseH);
            BackColor = ValTheme.BG;
            ForeColor = ValTheme.TEXT;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            // Escape closes without setting DialogResult, the same as the Close button.
            KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
            using (GraphicsPath path = DrawHelper.RoundRect(new Rectangle(0, 0, baseW - 1, baseH - 1), 12))
                Region = new Region(path);

            Controls.Add(new Label { Text = Lang.T("每月赞助者", "Monthly Sponsors", "每月贊助者", "月間スポンサー", "이달의 후원자", "Sponsors du mois", "Sponsoren", "Patrocinadores", "Спонсоры"), Font = ValTheme.F13B, ForeColor = ValTheme.ACCENT, BackColor = Color.Transparent, AutoSize = true, Location = new Point(24, 20) });
            Controls.Add(new Panel { BackColor = ValTheme.BORDER, Size = new Size(baseW - 48, 1), Location = new Point(24, 52) });
            Controls.Add(new Label
            {
                Text = Lang.T("本月暂无赞助者名单。感谢每一位支持 ResSync 的朋友！", "No sponsor list this month. Thank you to everyone who supports ResSync!", "本月暫無贊助者名單。感謝每一位支持 ResSync 的朋友！", "今月のスポンサー一覧はありません。ResSync を支えてくださる皆さんに感謝します！", "이번 달 후원자 목록이 없습니다. ResSync를 응원해 주시는 모든 분께 감사드립니다!", "Pas de liste de sponsors ce mois-ci. Merci à tous ceux qui soutiennent ResSync !", "Diesen Monat keine Sponsorenliste. Danke an alle, die ResSync unterstützen!", "No hay lista de patrocinadores este mes. ¡Gracias a todos los que apoyan ResSync!", "В этом месяце списка спонсоров нет. Спасибо всем, кто поддерживает ResSync!"),
                Font = ValTheme.F95, ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = false, Size = new Size(baseW - 48, 80), Location = new Point(24, 66)
            });
            // baseW - 144 = 276, so the 120 px button ends at 396, keeping the 24 px right margin
            // used by the labels.
            ValButton btnClose = new ValButton { Text = Lang.T("关闭", "Close", "關閉", "閉じる", "닫기", "Fermer", "Schließen", "Cerrar", "Закрыть"), Width = 120, Height = 38, CutSize = 6, NormalBg = ValTheme.ACCENT, HoverBg = ValTheme.ACCENT_HOVER, PressBg = ValTheme.ACCENT_PRESS, NormalText = ValTheme.ON_ACCENT, HoverText = ValTheme.ON_ACCENT, BorderColor = ValTheme.ACCENT, Font = ValTheme.F10B, Location = new Point(baseW - 144, 160) };
            btnClose.Click += delegate { Close(); };
            Controls.Add(btnClose);
            FormClosing += delegate { DrawHelper.DisposeControlFonts(this, null); };
        }
    }
}
