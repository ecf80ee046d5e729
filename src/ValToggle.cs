/*
 * A pill-shaped on/off switch whose knob position _pos moves between 0 and 1 over 150 ms. A single
 * static timer shared by every instance advances all the toggles that are currently animating.
 * OnPaint eases _pos and blends between the off colour and ValTheme.ACCENT, reading the theme
 * colours each time it paints. A click, Space or Enter flips the state and raises Toggled. Setting
 * On from code animates the switch without raising Toggled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ResSync
{
    // 滑块开关：圆角底条 + 白色圆形滑块，开启色取强调色（ACCENT）
    public class ValToggle : Control
    {
        // 开关过渡动画
        private const int TG_DUR = 150;
        /// <summary>
        /// _pos is the knob's progress from 0 (off) to 1 (on). _posFrom, _posTo and _posStart
        /// describe the animation in progress.
        /// </summary>
        private bool _on;
        private double _pos, _posFrom, _posTo;
        private long _posStart;
        /// <summary>
        /// Shared by all instances: one clock, one 15 ms timer and the list of toggles still
        /// animating.
        /// </summary>
        private static readonly Stopwatch _tgClock = Stopwatch.StartNew();
        private static readonly Timer _tgTimer = new Timer { Interval = 15 };
        private static readonly List<ValToggle> _tgActive = new List<ValToggle>();

        static ValToggle()
        {
            _tgTimer.Tick += AnimTick;
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt does not skip the next entry. The timer stops once
        /// no toggle remains.
        /// </summary>
        private static void AnimTick(object o, EventArgs e)
        {
            for (int i = _tgActive.Count - 1; i >= 0; i--)
            {
                var c = _tgActive[i];
                if (c.IsDisposed) { _tgActive.RemoveAt(i); continue; }
                // Example: 75 ms into the 150 ms run gives k = 0.5, which is eased before
                // interpolating. From k = 1 onward the knob snaps to its target.
                double k = (_tgClock.ElapsedMilliseconds - c._posStart) / (double)TG_DUR;
                if (k >= 1.0) { c._pos = c._posTo; _tgActive.RemoveAt(i); }
                else c._pos = UIAnim.LerpD(c._posFrom, c._posTo, UIAnim.EaseOut(k));
                c.Invalidate();
            }
            if (_tgActive.Count == 0) _tgTimer.Stop();
        }

        /// <summary>
        /// Before the control has a window handle, the knob jumps straight to its target, since no
        /// animation can be shown yet.
        /// </summary>
        private void AnimateTo(bool on)
        {
            _on = on;
            double target = on ? 1 : 0;
            if (!IsHandleCreated) { _pos = _posFrom = _posTo = target; Invalidate(); return; }
            // Starts from the current _pos, so reversing mid-animation continues from where the
            // knob is instead of jumping.
            _posFrom = _pos; _posTo = target; _posStart = _tgClock.ElapsedMilliseconds;
            if (!_tgActive.Contains(this)) _tgActive.Add(this);
            _tgTimer.Start();
        }

        public bool On { get { return _on; } set { AnimateTo(value); } }
        public event EventHandler Toggled;

        public ValToggle()
        {
            // Selectable and TabStop allow keyboard focus. SupportsTransparentBackColor is needed
            // for the transparent BackColor set next.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Default;   // 不用小手
            Size = new Size(56, 26);
            TabStop = true;             // 可 Tab 聚焦
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space and Enter go through OnClick, so they flip the state and raise Toggled just as
            // a mouse click does.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { OnClick(EventArgs.Empty); e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                if (Width <= 0 || Height <= 0) return;
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                double t = UIAnim.EaseOut(_pos);
                // 关闭底色：浅色主题用淡灰，暗色主题用按钮底色
                Color offBg = ValTheme.IsLight ? Color.FromArgb(208, 215, 227) : ValTheme.BTN_BG;
                // The background blends from the off colour to the accent using the same eased
                // value that positions the knob.
                Color bgc = UIAnim.Lerp(offBg, ValTheme.ACCENT, t);
                {
                    var r = new Rectangle(0, 0, Width - 1, Height - 1);
                    using (var p = DrawHelper.RoundRect(r, r.Height / 2))
                    using (var b = new SolidBrush(bgc))
                        e.Graphics.FillPath(b, p);
                }
                // on 时滑块居右，关闭时居左（按 On 状态过渡）
                int d = Height - 8; int left = 4; int right = Width - d - 4;
                // At the default 56 by 26 size, the knob diameter is 18 and its x moves from 4 to
                // 34. A faint shadow one pixel lower is drawn under the white knob.
                int sx = (int)Math.Round(UIAnim.LerpD(left, right, t));
                var r2 = new Rectangle(sx, 4, d, d);
                using (var b = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                    e.Graphics.FillEllipse(b, new Rectangle(r2.X, r2.Y + 1, d, d));
                using (var b = new SolidBrush(Color.White))
                    e.Graphics.FillEllipse(b, r2);
                using (var p = new Pen(Color.FromArgb(222, 226, 232), 1f))
                    e.Graphics.DrawEllipse(p, r2);
            }
            catch { }
        }

        protected override void OnClick(EventArgs e)
        {
            // The state flips before Toggled fires, so handlers already see the new On value.
            AnimateTo(!_on);
            if (Toggled != null) Toggled(this, EventArgs.Empty);
            base.OnClick(e);
        }
    }
}
