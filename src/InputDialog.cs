/*
 * Asks the user for a width and height in a borderless, rounded, top-most dialog and returns the
 * numbers through InputWidth and InputHeight after an OK result. The constructor lays the controls
 * out top to bottom, measuring the message first so every row below moves down with it and the
 * window grows when the content needs more than 240 px. The OK button and Enter in either box
 * share one check in TryConfirm: a pass stores the values and closes with OK, a failure shakes the
 * window. Escape and Cancel close with Cancel and leave both properties at 0.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ResSync
{
    internal class InputDialog : Form
    {
        private TextBox txtWidth;
        private TextBox txtHeight;
        private bool shaking;
        /// <summary>
        /// Set only when TryConfirm accepts the input, so they are meaningful after an OK result.
        /// </summary>
        public int InputWidth { get; private set; }
        public int InputHeight { get; private set; }

        public InputDialog(string title, string message, int defaultW = 1600, int defaultH = 1024)
        {
            UIAnim.Smooth(this);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            int baseW = 420, baseH = 240;
            this.Size = new Size(baseW, baseH);
            BackColor = ValTheme.BG;
            ForeColor = ValTheme.TEXT;
            Font = ValTheme.F95;
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;
            KeyPreview = true;
            this.KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };

            // Clips the window to a 12 px rounded rectangle. OnPaint draws the matching border,
            // and the region is rebuilt below if the height changes.
            using (GraphicsPath path = DrawHelper.RoundRect(new Rectangle(0, 0, baseW - 1, baseH - 1), 12))
                Region = new Region(path);

            Label lblTitle = new Label()
            {
                Text = title,
                Font = ValTheme.F13B,
                ForeColor = ValTheme.ACCENT,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(24, 20)
            };
            Controls.Add(lblTitle);

            Panel line = new Panel() { BackColor = ValTheme.BORDER, Size = new Size(baseW - 48, 1), Location = new Point(24, 52) };
            Controls.Add(line);

            // 消息文字可能过长（英文提示），按宽度自动换行测高，避免被裁切
            int msgH = 30;
            try
            {
                using (Graphics mg = this.CreateGraphics())
                {
                    // Measured at the label's 372 px width (420 − 48). The label never gets less
                    // than 30 px, and if measuring throws, the 30 px default stands.
                    msgH = Math.Max(30, (int)Math.Ceiling(mg.MeasureString(message, ValTheme.F95, baseW - 48).Height));
                }
            }
            catch { }
            Label lblMsg = new Label()
            {
                Text = message,
                Font = ValTheme.F95,
                ForeColor = ValTheme.TEXT_DIM,
                BackColor = Color.Transparent,
                AutoSize = false,
                Size = new Size(baseW - 48, msgH),
                Location = new Point(24, 64),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(lblMsg);

            Label lblW = new Label() { Text = Lang.T("宽度", "Width", "寬度", "幅", "너비", "Largeur", "Breite", "Ancho", "Ширина"), Font = ValTheme.F95B, ForeColor = ValTheme.TEXT, BackColor = Color.Transparent, AutoSize = true, Location = new Point(24, 64 + msgH + 14) };
            Controls.Add(lblW);
            // Rows hang off msgH. With the 30 px minimum, the field labels sit at y 108, the text
            // boxes at 128 and the buttons at 170.
            int yRow = 64 + msgH + 34;
            txtWidth = new TextBox() { Text = defaultW.ToString(), Size = new Size(140, 32), Location = new Point(24, yRow), BackColor = ValTheme.CARD, ForeColor = ValTheme.TEXT, BorderStyle = BorderStyle.FixedSingle, Font = ValTheme.F11B, TextAlign = HorizontalAlignment.Center };
            Controls.Add(txtWidth);

            Label lblX = new Label() { Text = "×", Font = ValTheme.F14B, ForeColor = ValTheme.ACCENT, BackColor = Color.Transparent, AutoSize = true, Location = new Point(180, yRow + 4) };
            Controls.Add(lblX);

            Label lblH = new Label() { Text = Lang.T("高度", "Height", "高度", "高さ", "높이", "Hauteur", "Höhe", "Alto", "Высота"), Font = ValTheme.F95B, ForeColor = ValTheme.TEXT, BackColor = Color.Transparent, AutoSize = true, Location = new Point(210, 64 + msgH + 14) };
            Controls.Add(lblH);
            txtHeight = new TextBox() { Text = defaultH.ToString(), Size = new Size(140, 32), Location = new Point(210, yRow), BackColor = ValTheme.CARD, ForeColor = ValTheme.TEXT, BorderStyle = BorderStyle.FixedSingle, Font = ValTheme.F11B, TextAlign = HorizontalAlignment.Center };
            Controls.Add(txtHeight);

            // 输入框底 yRow+32px + 10px 底边距 = 按钮顶 yBtn
            int yBtn = yRow + 42;
            // Example: msgH 30 gives yBtn 170 and needH 220, so the 240 px base stays. msgH 60
            // gives yBtn 200 and needH 250, so the window grows by 10 px.
            int needH = yBtn + 50; // 按钮底+12px 留白
            if (needH > 240)
            {
                this.Height = needH;
                // A taller window needs a new region, or its lower part would stay clipped to the
                // old 240 px shape.
                using (GraphicsPath p2 = DrawHelper.RoundRect(new Rectangle(0, 0, this.Width - 1, this.Height - 1), 12))
                    Region = new Region(p2);
            }

            ValButton btnOk = new ValButton { Text = Lang.T("确定", "OK", "確定", "OK", "확인", "OK", "OK", "Aceptar", "ОК"), Width = 120, Height = 38, CutSize = 6, NormalBg = ValTheme.ACCENT, HoverBg = ValTheme.ACCENT_HOVER, PressBg = ValTheme.ACCENT_PRESS, NormalText = ValTheme.ON_ACCENT, HoverText = ValTheme.ON_ACCENT, BorderColor = ValTheme.ACCENT, Font = ValTheme.F10B, Location = new Point(156, yBtn) };
            // OK goes through the same validation as Enter, so an out-of-range value never closes
            // the dialog.
            btnOk.Click += delegate { TryConfirm(); };
            Controls.Add(btnOk);

            ValButton btnCancel = new ValButton { Text = Lang.T("取消", "Cancel", "取消", "キャンセル", "취소", "Annuler", "Abbrechen", "Cancelar", "Отмена"), Width = 100, Height = 38, CutSize = 6, NormalBg = ValTheme.BTN_BG, HoverBg = ValTheme.BTN_HOVER, PressBg = ValTheme.ACCENT_PRESS, NormalText = ValTheme.TEXT_DIM, HoverText = ValTheme.ACCENT, BorderColor = ValTheme.BORDER, Font = ValTheme.F10B, Location = new Point(288, yBtn) };
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnCancel);

            this.txtWidth.KeyDown += new KeyEventHandler(this.InputKeyDown);
            this.txtHeight.KeyDown += new KeyEventHandler(this.InputKeyDown);
            this.FormClosing += delegate { DrawHelper.DisposeControlFonts(this); };

        }

        private void InputKeyDown(object sender, KeyEventArgs e)
        {
            // Enter in either text box runs the same check as the OK button.
            if (e.KeyCode == Keys.Return) { TryConfirm(); }
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
        }

        private async void TryConfirm()
        {
            int w, h;
            // Both values must parse as integers after trimming and fall within 640–7680 by
            // 480–4320, bounds included. For example, "1920" × "1080" passes, while "600" or "abc"
            // for the width fails and starts the shake.
            if (int.TryParse(txtWidth.Text.Trim(), out w) && int.TryParse(txtHeight.Text.Trim(), out h) && w >= 640 && w <= 7680 && h >= 480 && h <= 4320)
            {
                InputWidth = w; InputHeight = h;
                DialogResult = DialogResult.OK;
                Close();
            }
            // A confirm during a running shake adds none, so no shake starts from an offset spot.
            else if (!shaking)
            {
                // 输入无效：抖动三次提示（异步短振，不阻塞 UI）
                shaking = true;
                // The starting spot is saved so the window can return to it. Each pass moves 5 px
                // right, then 5 px left, with 30 ms pauses, about 180 ms for three passes.
                Point original = this.Location;
                for (int i = 0; i < 3; i++)
                {
                    // The dialog can be closed during an await, so each step checks IsDisposed
                    // before touching the window.
                    if (this.IsDisposed) break;
                    this.Location = new Point(original.X + 5, original.Y);
                    await Task.Delay(30);
                    if (this.IsDisposed) break;
                    this.Location = new Point(original.X - 5, original.Y);
                    await Task.Delay(30);
                }
                if (!this.IsDisposed)
                {
                    // Back at the saved spot, focus goes to the width box with its text selected
                    // so the user can retype at once.
                    this.Location = original;
                    this.txtWidth.Focus();
                    this.txtWidth.SelectAll();
                }
                shaking = false;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a 1.5 px border on the same 12 px rounded outline as the region, using the
            // current Width and Height so it follows a grown window.
            using (Pen pen = new Pen(ValTheme.BORDER, 1.5f))
            using (GraphicsPath path = DrawHelper.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 12))
                e.Graphics.DrawPath(pen, path);
        }
    }
}
