/*
 * Draws the splash window by hand: a badge, the RESSYNC title, a status line and a rounded bar
 * whose knob swings back and forth. The knob position comes only from a static stopwatch, so each
 * repaint places it by elapsed time rather than by counting ticks, and the Timer just requests
 * repaints of the bar strip. SetStatus and ReSkin change what is drawn and invalidate.
 * SlideOutAndClose stops the timer and animates the window away before closing, and OnFormClosed
 * disposes the timer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ResSync
{
    /// <summary>
    /// 启动过渡页。
    /// 在独立的 UI 线程中运行，进度条是纯时间动画，
    /// 主线程一卡住它仍然会动，让用户知道应用活着。
    /// </summary>
    internal class LoadingForm : Form
    {
        // 进度条布局
        private const int BarX = 24;
        private const int BarW = 312;
        private const int BarY = 110;
        private const int BarH = 5;
        /// <summary>
        /// Knob width. It travels BarW − BarKnob = 224 px along the 312 px track.
        /// </summary>
        private const int BarKnob = 88;

        /// <summary>
        /// Static, so it starts when the class is first used and keeps running across instances;
        /// only its elapsed milliseconds are read.
        /// </summary>
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        private readonly Timer _timer;
        private string _status;

        public LoadingForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(360, 150);
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = ValTheme.BG;
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            try { Opacity = 0.995; } catch { }
            _status = Lang.T("正在启动…", "Starting…", "正在啟動…", "起動中…", "시작 중…", "Démarrage…", "Wird gestartet…", "Iniciando…", "Запуск…");
            // Every 8 ms it invalidates only the strip from y 108 to 117 around the 5 px bar at y
            // 110, so the text and badge are not repainted on each tick.
            _timer = new Timer { Interval = 8 };
            _timer.Tick += delegate
            {
                try
                {
                    if (IsDisposed || Disposing) return;
                    Invalidate(new Rectangle(BarX, 108, BarW, 9));
                }
                catch { }
            };
            this.Shown += delegate { try { _timer.Start(); } catch { } };
        }

        /// <summary>
        /// 停止进度动画，向上滑出并淡出，结束后关闭。
        /// </summary>
        public void SlideOutAndClose()
        {
            try { if (_timer != null) _timer.Stop(); }
            catch { }
            try
            {
                int startTop = this.Top;
                // For each progress value t, the window rises up to 16 px from where it started
                // and opacity scales from 0.995 toward 0 at t = 1. The last delegate closes the
                // form.
                UIAnim.Animate(this, 420, new Func<double, double>(UIAnim.EaseIn), delegate (double t)
                {
                    try
                    {
                        this.Top = startTop - (int)Math.Round(16 * t);
                        Opacity = Math.Max(0, 0.995 * (1 - t));
                    }
                    catch { }
                }, delegate { try { Close(); } catch { } });
            }
            catch { try { Close(); } catch { } }
        }

        public void SetStatus(string s)
        {
            // Repaints only the text area around the status line drawn at y 54.
            try { _status = s; Invalidate(new Rectangle(24 - 4, 44, 320, 40)); }
            catch { }
        }

        public void ReSkin()
        {
            try { this.BackColor = ValTheme.BG; this.Invalidate(); }
            catch { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var bg = new SolidBrush(ValTheme.BG))
                    e.Graphics.FillRectangle(bg, ClientRectangle);
                using (var border = new Pen(ValTheme.BORDER, 1f))
                {
                    e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
                }
                AppIcon.DrawBadge(e.Graphics, new RectangleF(24, 24, 52, 52), ValTheme.ACCENT, ValTheme.ON_ACCENT, 12);
                using (var b = new SolidBrush(ValTheme.TEXT))
                    e.Graphics.DrawString("RESSYNC", ValTheme.F14B, b, 92, 28);
                using (var b = new SolidBrush(ValTheme.TEXT_DIM))
                    e.Graphics.DrawString(_status, ValTheme.F9, b, 92, 54);
                using (var path = DrawHelper.RoundRect(new Rectangle(BarX, BarY, BarW, BarH), 3))
                using (var b = new SolidBrush(ValTheme.BTN_BG))
                    e.Graphics.FillPath(b, path);
                // Worked example: at 375 ms into a 1500 ms cycle, phase is 0.25, sin gives 1, s is
                // 1 and the knob sits at x 248 (24 + 224). At 1125 ms, s is 0 and it is back at x
                // 24.
                double phase = (_clock.ElapsedMilliseconds % 1500) / 1500.0;
                double s = (Math.Sin(phase * Math.PI * 2) * 0.5 + 0.5);
                int travel = BarW - BarKnob;
                int knobX = BarX + (int)Math.Round(s * travel);
                using (var path = DrawHelper.RoundRect(new Rectangle(knobX, BarY, BarKnob, BarH), 3))
                using (var b = new SolidBrush(ValTheme.ACCENT))
                    e.Graphics.FillPath(b, path);
            }
            catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                if (_timer != null)
                {
                    // Stopped and released when the form closes, so it no longer invalidates a
                    // closed window.
                    _timer.Stop();
                    _timer.Dispose();
                }
            }
            catch { }
            base.OnFormClosed(e);
        }
    }
}
