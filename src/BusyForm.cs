/*
 * Shows a borderless busy window on a separate STA thread that runs its own message loop, so the
 * animation keeps moving while the calling thread is busy. The window has a badge, a title, a
 * status line and a sliding progress bar. BusyHost keeps that thread and the single current
 * BusyForm in static fields. Show hides any earlier window, starts the thread and briefly waits
 * for the form to exist. Hide posts Close onto the splash thread, which ends its message loop,
 * then joins the thread and clears the fields.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ResSync {
    internal class BusyForm : Form {
        /// <summary>
        /// Static, so every instance reads the same running clock and the knob position depends
        /// only on elapsed time, not on how many ticks were painted.
        /// </summary>
        static readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// The track is 220×5 px and the knob is 66 px wide, so the knob can travel 220 - 66 = 154
        /// px.
        /// </summary>
        const int BarW = 220, BarH = 5, BarKnob = 66;
        readonly Timer _timer; readonly string _status;

        public BusyForm(string status, System.Drawing.Rectangle bounds, Color bg, Color accent) {
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
            Bounds = bounds; ShowInTaskbar = false; Accent = accent; BackColor = bg;
            DoubleBuffered = true; SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            _status = status;
            _timer = new Timer { Interval = 15 };
            _timer.Tick += delegate {
                // 只重绘进度条这一小块
                try {
                    if (IsDisposed || Disposing) return;
                    // Height/2 + 82 equals OnPaint's bar row, Height/2 - 64 + 146. The invalidated
                    // rectangle adds 2 px on every side of the 220×5 bar, so only the bar is
                    // repainted on each tick.
                    int by = Height / 2 + 82;
                    Invalidate(new Rectangle(Width / 2 - 110 - 2, by - 2, BarW + 4, BarH + 4));
                } catch { }
            };
            // The timer starts only once the window is shown, so no repaints are requested before
            // it is on screen.
            Shown += delegate { try { _timer.Start(); } catch { } };
        }

        public Color Accent { get; private set; }

        protected override void OnPaint(PaintEventArgs e) {
            try {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var bg = new SolidBrush(BackColor)) e.Graphics.FillRectangle(bg, ClientRectangle);

                // Places the 72 px badge so the block sits around the vertical middle, but never
                // closer than 20 px to the top.
                int bx = Height / 2 - 64; if (bx < 20) bx = 20;
                AppIcon.DrawBadge(e.Graphics, new RectangleF(Width / 2 - 36, bx, 72, 72), Accent, ValTheme.ON_ACCENT, 16);
                using (var tb = new SolidBrush(ValTheme.TEXT)) e.Graphics.DrawString("RESSYNC", ValTheme.F16B, tb, new RectangleF(0, bx + 82, Width, 26), ValTheme.SF_CENTER);
                using (var st = new SolidBrush(ValTheme.TEXT_DIM)) e.Graphics.DrawString(_status, ValTheme.F9, st, new RectangleF(0, bx + 110, Width, 20), ValTheme.SF_CENTER);

                // animated progress bar
                int bxPos = Width / 2 - 110, by = bx + 146;
                using (var track = DrawHelper.RoundRect(new Rectangle(bxPos, by, BarW, BarH), 3))
                using (var tb = new SolidBrush(ValTheme.BTN_BG)) e.Graphics.FillPath(tb, track);
                // Phase runs from 0 to 1 over each 1.5 s and the sine maps it to 0..1, starting at
                // the middle. Example: at 375 ms the phase is 0.25, tri is 1 and the knob sits at
                // bxPos + 154; at 1125 ms tri is 0 and it sits at bxPos.
                double phase = (_clock.ElapsedMilliseconds % 1500) / 1500.0;
                double tri = Math.Sin(phase * Math.PI * 2) * 0.5 + 0.5;
                int knobX = bxPos + (int)Math.Round(tri * (BarW - BarKnob));
                using (var knob = DrawHelper.RoundRect(new Rectangle(knobX, by, BarKnob, BarH), 3))
                using (var ab = new SolidBrush(Accent)) e.Graphics.FillPath(ab, knob);
            } catch { }
        }

        /// <summary>
        /// Stops and releases the timer so no Tick fires against a closed form.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            try { if (_timer != null) { _timer.Stop(); _timer.Dispose(); } } catch { }
            base.OnFormClosed(e);
        }
    }

    internal static class BusyHost {
        static BusyForm _form;
        static System.Threading.Thread _thread;
        /// <summary>
        /// Volatile because the splash thread sets it and Show polls it on the caller's thread.
        /// </summary>
        static volatile bool _ready;

        public static void Show(string status, System.Drawing.Rectangle bounds, Color bg, Color accent) {
            try {
                // Only one busy window exists at a time, so any earlier one is closed first.
                Hide();
                _ready = false;
                _thread = new System.Threading.Thread(delegate() {
                    try {
                        _form = new BusyForm(status, bounds, bg, accent);
                        _ready = true;
                        System.Windows.Forms.Application.Run(_form);
                    } catch { }
                });
                // WinForms windows need an STA thread. As a background thread it won't keep the
                // process alive on exit.
                _thread.SetApartmentState(System.Threading.ApartmentState.STA);
                _thread.IsBackground = true;
                _thread.Start();
                // Waits at most 60 × 5 ms = 300 ms for the form to be constructed. On timeout Show
                // returns anyway, and Hide's own wait covers the gap.
                for (int i = 0; i < 60 && !_ready; i++) System.Threading.Thread.Sleep(5);
            } catch { }
        }

        public static void Hide() {
            try {
                try {
                    System.Threading.Thread t = _thread;
                    // A Hide soon after Show can come before the splash thread has made the form
                    // or its window handle, and a close can't be marshalled there yet, so it waits
                    // for them (at most about 1 s) while that thread runs.
                    for (int i = 0; i < 200 && t != null && t.IsAlive && (_form == null || !_form.IsHandleCreated); i++) System.Threading.Thread.Sleep(5);
                    BusyForm f = _form;
                    // BeginInvoke posts Close onto the splash thread. Closing the main form ends
                    // Application.Run there, so the thread finishes and the Join, capped at 800
                    // ms, normally returns early.
                    if (f != null && !f.IsDisposed) f.BeginInvoke((Action)(delegate() { try { f.Close(); } catch { } }));
                    if (t != null && t.IsAlive) t.Join(800);
                } catch { }
            } finally {
                // Runs even if closing threw, so the next Show always starts from cleared state.
                _thread = null; _form = null; _ready = false;
            }
        }
    }
}
