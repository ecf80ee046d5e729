/*
 * Owner-drawn flat button and card controls. ValButton paints a rounded shape whose background,
 * text and border colours blend toward hover values. One static 15 ms timer steps every button in
 * an active list, moving each hover level _hv toward 0 or 1 over 110 ms, and stops when the list
 * empties. A press from the mouse or Space/Return overrides the background, a key release raises
 * Click, and the caption font shrinks when the text would not fit. ValCard paints a rounded filled
 * panel with a faint highlight line along its top.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ResSync
{
    public class ValButton : Control
    {
        private const int HV_DUR = 110;
        private bool _hover, _press;
        /// <summary>
        /// Hover level 0..1 read by OnPaint; _hvFrom, _hvTo and _hvStart describe the tween in
        /// progress.
        /// </summary>
        private double _hv;
        private double _hvFrom, _hvTo;
        private long _hvStart;
        /// <summary>
        /// Text, width and size that _fitFont was computed for; _fitFont is null when the normal
        /// Font fits.
        /// </summary>
        private string _fitKey;
        private Font _fitFont;
        public Color NormalBg { get; set; }
        public Color HoverBg { get; set; }
        public Color PressBg { get; set; }
        public Color NormalText { get; set; }
        public Color HoverText { get; set; }
        public Color BorderColor { get; set; }
        public int CutSize { get; set; }

        /// <summary>
        /// Shared clock, so every button's _hvStart uses the same time base.
        /// </summary>
        private static readonly Stopwatch _hvClock = Stopwatch.StartNew();
        /// <summary>
        /// A WinForms timer, so ticks and list changes happen on the UI thread.
        /// </summary>
        private static readonly Timer _hvTimer;
        static ValButton()
        {
            _hvTimer = new Timer { Interval = 15 };
            _hvTimer.Tick += delegate
            {
                // Walks backwards so RemoveAt does not skip an entry. Disposed buttons are
                // dropped, and finished tweens snap to their target before removal.
                for (int i = _hvActive.Count - 1; i >= 0; i--)
                {
                    ValButton v = _hvActive[i];
                    if (v.IsDisposed) { _hvActive.RemoveAt(i); continue; }
                    // With _hvStart 55 ms ago, raw is 0.5 and _hv moves EaseOut(0.5) = 0.875 of
                    // the way from _hvFrom to _hvTo.
                    double raw = (_hvClock.ElapsedMilliseconds - v._hvStart) / (double)HV_DUR;
                    if (raw >= 1.0) { v._hv = v._hvTo; _hvActive.RemoveAt(i); }
                    else v._hv = UIAnim.LerpD(v._hvFrom, v._hvTo, UIAnim.EaseOut(raw));
                    v.Invalidate();
                }
                // Stops when idle; HvTo restarts it.
                if (_hvActive.Count == 0) _hvTimer.Stop();
            };
        }
        private static readonly List<ValButton> _hvActive = new List<ValButton>();
        /// <summary>
        /// Retargets from the current _hv: leaving mid-fade at 0.6 tweens from 0.6 to 0 over a full
        /// 110 ms. A repeated call toward the same target while still active is ignored.
        /// </summary>
        private void HvTo(bool on)
        {
            double t = on ? 1 : 0;
            if (Math.Abs(t - _hvTo) < 0.001 && _hvActive.Contains(this)) return;
            _hvFrom = _hv; _hvTo = t; _hvStart = _hvClock.ElapsedMilliseconds;
            if (!_hvActive.Contains(this)) _hvActive.Add(this);
            _hvTimer.Start();
        }

        public ValButton()
        {
            CutSize = 8;
            NormalBg = ValTheme.BTN_BG;
            HoverBg = ValTheme.BTN_HOVER;
            PressBg = ValTheme.ACCENT_PRESS;
            NormalText = ValTheme.TEXT;
            HoverText = ValTheme.ACCENT;
            BorderColor = ValTheme.BORDER;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick
                | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            BackColor = Color.Transparent;
            Cursor = Cursors.Default;
            Font = ValTheme.F95B;
            TabStop = true;
        }
        protected override void OnEnabledChanged(EventArgs e)
        {
            if (!Enabled) _press = false;
            Cursor = Cursors.Default;
            Invalidate();
            base.OnEnabledChanged(e);
        }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnMouseEnter(EventArgs e)
        {
            // Disabled buttons ignore entry, so no hover starts.
            if (Enabled) { _hover = true; HvTo(true); base.OnMouseEnter(e); }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            // While the mouse is captured, such as a held button dragged outside, the pressed look
            // stays until MouseUp.
            _hover = false; if (!Capture) _press = false; HvTo(false);
            base.OnMouseLeave(e);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (Enabled) { _press = true; Invalidate(); base.OnMouseDown(e); }
        }
        protected override void OnMouseUp(MouseEventArgs e) { _press = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The pressed look is set once per press despite key repeat; OnKeyUp raises the click.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                if (!_press) { _press = true; Invalidate(); e.Handled = true; }
            }
            base.OnKeyDown(e);
        }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                _press = false; Invalidate();
                e.Handled = true;
                OnClick(EventArgs.Empty);
            }
            base.OnKeyUp(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
            if (Width <= 0 || Height <= 0) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Color bg, txt, border;
            if (!Enabled)
            {
                bg = ValTheme.DISABLED_BG; txt = ValTheme.DISABLED_TEXT; border = BorderColor;
            }
            else
            {
                // The tick's value is eased once more here.
                double t = UIAnim.EaseOut(_hv);
                // Pressed overrides the hover blend completely.
                bg = _press ? PressBg : UIAnim.Lerp(NormalBg, HoverBg, t);
                txt = UIAnim.Lerp(NormalText, HoverText, t);
                // Keyboard focus gives a full accent border unless the mouse is over the button,
                // where the border follows the hover blend.
                double emph = Math.Max(t, (Focused && !_hover) ? 1.0 : 0.0);
                border = UIAnim.Lerp(BorderColor, ValTheme.ACCENT, emph);
            }
            // Inset 1 px and shrunk by 3 so the anti-aliased outline stays inside the control; Max
            // keeps tiny sizes drawable.
            Rectangle r = new Rectangle(1, 1, Math.Max(2, Width - 3), Math.Max(2, Height - 3));
            using (GraphicsPath p = DrawHelper.RoundRect(r, Math.Max(2, CutSize - 1)))
            using (SolidBrush b = new SolidBrush(bg))
            using (Pen pen = new Pen(border, 1f))
            {
                e.Graphics.FillPath(b, p);
                e.Graphics.DrawPath(pen, p);
            }
            Rectangle tr = new Rectangle(0, 0, Width, Height);
            {
                // Leaves 6 px of padding on each side of the caption.
                int availW = tr.Width - 12;
                Font fitFont = GetFitFont(availW, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(e.Graphics, this.Text, (fitFont != null ? fitFont : this.Font), tr,
                    txt, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            }
            }
            catch { }
        }

        // Shrink the text font just enough so it fits entirely.
        private Font GetFitFont(int availW, TextFormatFlags flags)
        {
            try
            {
                // Recomputes only when the text, the width or the base size changes.
                string key = Text + "|" + availW + "|" + Font.Size;
                if (key == _fitKey) return _fitFont ?? Font;
                // The cached font belongs to this button and is disposed before it is replaced.
                if (_fitFont != null) { try { _fitFont.Dispose(); } catch { } _fitFont = null; }
                _fitKey = key;
                Size desired = TextRenderer.MeasureText(Text, Font, System.Drawing.Size.Empty, flags);
                if (desired.Width <= availW) return Font;
                float fs = Font.Size;
                Font found = null;
                // Shrinks 0.4 pt at a time and keeps the first trial that fits. If none fits
                // before reaching 6 pt, the last trial is kept anyway. From 10 pt, the trials run
                // 9.6, 9.2 and onward.
                while (fs > 6f)
                {
                    fs -= 0.4f;
                    Font trial = new Font(Font.FontFamily, fs, Font.Style, System.Drawing.GraphicsUnit.Point);
                    bool fits = TextRenderer.MeasureText(Text, trial, System.Drawing.Size.Empty, flags).Width <= availW;
                    if (fits || fs <= 6f) { found = trial; break; }
                    trial.Dispose();
                }
                _fitFont = found;
                return found ?? Font;
            }
            catch { return Font; }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the cached fitted font, which is separate from Font.
            if (disposing && _fitFont != null) { try { _fitFont.Dispose(); } catch { } _fitFont = null; }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Static rounded panel that paints its own background, then calls base.OnPaint so Paint
    /// handlers draw on top.
    /// </summary>
    public class ValCard : Control
    {
        public int CutSize { get; set; }
        public Color BorderColor { get; set; }
        public Color FillColor { get; set; }
        public ValCard()
        {
            CutSize = 12;
            BorderColor = ValTheme.BORDER;
            FillColor = ValTheme.CARD;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
            if (Width > 0 && Height > 0)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                int cut = Math.Max(2, CutSize - 1);
                Rectangle r = new Rectangle(1, 1, Math.Max(2, Width - 3), Math.Max(2, Height - 3));
                using (GraphicsPath p = DrawHelper.RoundRect(r, cut))
                using (SolidBrush b = new SolidBrush(FillColor))
                using (Pen pen = new Pen(BorderColor, 1f))
                {
                    e.Graphics.FillPath(b, p);
                    e.Graphics.DrawPath(pen, p);
                }
                // The highlight is inset by at least 4 px. Width 200 with CutSize 12 gives cut 11
                // and a line from x 11 to 188 at y 2, white at alpha 45.
                int m = Math.Max(4, cut);
                using (Pen g = new Pen(Color.FromArgb(45, 255, 255, 255), 1f))
                    e.Graphics.DrawLine(g, m, 2, Math.Max(m + 1, Width - m - 1), 2);
            }
            }
            catch { }
            base.OnPaint(e);
        }
    }
}
