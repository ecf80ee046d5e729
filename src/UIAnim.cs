/*
 * Runs time-based WinForms animations. Run starts a Stopwatch and a thread-pool timer that every 6
 * ms queues one Frame onto the owner control's UI thread. Frame maps elapsed time through an
 * easing curve, hands the eased value to a step callback, and calls done once at the end. A
 * started WinForms Timer with no Tick handler serves as the cancel handle: Frame checks its
 * Enabled flag each tick, so stopping it ends the animation silently. The fade, pop and
 * smooth-close helpers build on Run to animate Form opacity and position, and Speed scales every
 * duration.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ResSync
{
    public static class UIAnim
    {
        /// <summary>
        /// Global duration divisor read by Scaled: values above 1 speed animations up, and zero or
        /// negative makes them finish in 1 ms.
        /// </summary>
        public static double Speed = 1.0;
        /// <summary>
        /// Period in milliseconds of the ticker in Run. Only one frame may be queued at a time, so
        /// the real frame rate can be lower.
        /// </summary>
        private const int FrameInterval = 6;

        /// <summary>
        /// Divides dur by Speed and rounds, never returning less than 1. For example, 300 at Speed
        /// 1.5 gives 200, and at Speed 0.5 gives 600.
        /// </summary>
        private static int Scaled(int dur)
        {
            if (Speed <= 0) return 1;
            int d = (int)Math.Round(dur / Speed);
            return d < 1 ? 1 : d;
        }

        /// <summary>
        /// Cubic ease-out with inputs clamped to 0..1: t = 0.5 gives 1 - 0.125 = 0.875.
        /// </summary>
        public static double EaseOut(double t)
        {
            if (t <= 0) return 0;
            if (t >= 1) return 1;
            double u = 1 - t;
            return 1 - u * u * u;
        }

        /// <summary>
        /// Cubic ease-in, the mirror of EaseOut: t = 0.5 gives 0.125.
        /// </summary>
        public static double EaseIn(double t)
        {
            if (t <= 0) return 0;
            if (t >= 1) return 1;
            return t * t * t;
        }

        /// <summary>
        /// Quintic ease-out, sharper than EaseOut and Run's default curve: t = 0.5 gives 1 -
        /// 0.03125 = 0.96875.
        /// </summary>
        public static double EaseOutQuint(double t)
        {
            if (t <= 0) return 0;
            if (t >= 1) return 1;
            double u = 1 - t;
            return 1 - u * u * u * u * u;
        }

        /// <summary>
        /// Inside 0..1 the result rises past 1 before settling. For example, t = 0.5 gives u = -0.5
        /// and 1 - 0.3377 + 0.4254 ≈ 1.088, so callers must tolerate values above 1.
        /// </summary>
        public static double EaseOutBack(double t)
        {
            if (t <= 0) return 0;
            if (t >= 1) return 1;
            const double c1 = 1.70158;
            const double c3 = c1 + 1;
            double u = t - 1;
            return (1 + c3 * u * u * u) + c1 * u * u;
        }

        /// <summary>
        /// Symmetric about t = 0.5, where both branches give 0.5. For example, t = 0.25 gives 4 ×
        /// 0.015625 = 0.0625.
        /// </summary>
        public static double EaseInOut(double t)
        {
            if (t <= 0) return 0;
            if (t >= 1) return 1;
            return t < 0.5
                ? 4 * t * t * t
                : 1 - Math.Pow(-2 * t + 2, 3) / 2;
        }

        /// <summary>
        /// Unclamped, so a t above 1 extrapolates past b.
        /// </summary>
        public static double LerpD(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Blends and rounds each ARGB channel separately, clamping t so every channel stays in
        /// range. Halfway from R 0 to 255 gives 127.5, which rounds to 128.
        /// </summary>
        public static Color Lerp(Color a, Color b, double t)
        {
            if (t <= 0) return a;
            if (t >= 1) return b;
            int r = (int)Math.Round(a.R + (b.R - a.R) * t);
            int g = (int)Math.Round(a.G + (b.G - a.G) * t);
            int bl = (int)Math.Round(a.B + (b.B - a.B) * t);
            int al = (int)Math.Round(a.A + (b.A - a.A) * t);
            return Color.FromArgb(al, r, g, bl);
        }

        /// <summary>
        /// The ten-minute interval and the missing Tick handler mean this timer does nothing by
        /// itself; only its Enabled state matters, which Frame polls.
        /// </summary>
        private static Timer NewHandle()
        {
            var h = new Timer();
            h.Interval = 600000;
            h.Start();
            return h;
        }

        /// <summary>
        /// Per-animation state, shared by the ticker callback and by Frame on the UI thread.
        /// </summary>
        private sealed class Track
        {
            public Stopwatch Sw;
            public int Dur;
            public Func<double, double> Ease;
            public Action<double> Step;
            public Action Done;
            public Timer Handle;
            /// <summary>
            /// Holds 1 while a Frame is queued or running, so the ticker drops ticks instead of
            /// piling up BeginInvoke calls.
            /// </summary>
            public int Pending;
            /// <summary>
            /// NaN makes the first frame always call Step.
            /// </summary>
            public double Last = double.NaN;
        }

        /// <summary>
        /// Runs on the owner's UI thread. raw is elapsed time divided by Dur, capped at 1, so with
        /// Dur 200 and 50 ms elapsed, raw is 0.25.
        /// </summary>
        private static void Frame(Track track, System.Threading.Timer ticker)
        {
            bool alive;
            // A stopped handle, or one whose Enabled read throws, ends the animation here, and
            // Done is never called.
            try { alive = track.Handle.Enabled; }
            catch { alive = false; }
            if (!alive)
            {
                try { ticker.Dispose(); }
                catch { }
                return;
            }
            double raw = Math.Min(1.0, track.Sw.Elapsed.TotalMilliseconds / track.Dur);
            double v = track.Ease(raw);
            // Step is skipped when the eased value moved less than 0.0008 since the last call. The
            // first and final frames always pass, so the end value is delivered.
            if (double.IsNaN(track.Last) || Math.Abs(v - track.Last) >= 0.0008 || raw >= 1.0)
            {
                track.Last = v;
                // Callback errors are swallowed so the completion block below still runs on the
                // final frame.
                try { track.Step(v); }
                catch { }
            }
            // The ticker stops first, then the handle and stopwatch are released, and only then is
            // Done called, so Done can start a new animation while this one no longer ticks.
            if (raw >= 1.0)
            {
                try { ticker.Dispose(); }
                catch { }
                try
                {
                    track.Handle.Stop();
                    track.Handle.Dispose();
                }
                catch { }
                try { track.Sw.Stop(); }
                catch { }
                if (track.Done != null)
                    try { track.Done(); }
                    catch { }
            }
        }

        /// <summary>
        /// Returns the cancel handle. If owner is null or has no window handle yet, no frames run,
        /// neither step nor done is ever called, and the handle comes back already disposed.
        /// </summary>
        public static Timer Animate(Control owner, int dur, Func<double, double> ease, Action<double> step, Action done)
        {
            return Run(owner, dur, ease, step, done);
        }

        private static Timer Run(Control owner, int dur, Func<double, double> ease, Action<double> step, Action done)
        {
            var track = new Track();
            track.Sw = Stopwatch.StartNew();
            // Scaled already returns at least 1; Max keeps Dur a safe divisor regardless.
            track.Dur = Math.Max(1, Scaled(dur));
            // A null ease falls back to EaseOutQuint.
            track.Ease = ease ?? EaseOutQuint;
            track.Step = step;
            track.Done = done;
            track.Handle = NewHandle();
            if (owner != null && owner.IsHandleCreated)
            {
                var captured = owner;
                // The cancel handle belongs to this thread, so it is released here too.
                var ui = SynchronizationContext.Current;
                // Declared before it is assigned so the callback can capture the variable and
                // dispose its own timer.
                System.Threading.Timer ticker = null;
                ticker = new System.Threading.Timer(delegate
                {
                    // Claims the Pending flag; if a frame is still queued, this tick is dropped.
                    if (Interlocked.CompareExchange(ref track.Pending, 1, 0) != 0)
                        return;
                    try
                    {
                        captured.BeginInvoke((Action)(delegate
                        {
                            try { Frame(track, ticker); }
                            catch { }
                            // Cleared after the frame so the next tick can queue another one.
                            Interlocked.Exchange(ref track.Pending, 0);
                        }));
                    }
                    catch
                    {
                        // BeginInvoke fails once the owner's handle is gone, so ticking stops, and
                        // the cancel handle with it.
                        Interlocked.Exchange(ref track.Pending, 0);
                        try { ticker.Dispose(); }
                        catch { }
                        // The handle is disposed through the context captured above rather than on
                        // this pool thread; with no context it stays undisposed.
                        try { if (ui != null) ui.Post(delegate { try { track.Handle.Dispose(); } catch { } }, null); }
                        catch { }
                    }
                }, null, 0, FrameInterval);
            }
            // With no frames to run, the cancel handle is not left running either.
            else track.Handle.Dispose();
            return track.Handle;
        }

        /// <summary>
        /// Clamps v to 0..1, snaps it to a multiple of 1/255, and skips the set when the form
        /// already shows that value. For example, 0.5 becomes 128/255 ≈ 0.502.
        /// </summary>
        private static void ApplyOpacity(Form f, double v)
        {
            try
            {
                if (v < 0) v = 0;
                if (v > 1) v = 1;
                double s = Math.Round(v * 255.0) / 255.0;
                if (Math.Abs(f.Opacity - s) < 0.0001) return;
                f.Opacity = s;
            }
            catch { }
        }

        private static void SetLocation(Form f, int x, int y)
        {
            try
            {
                if (f.Left == x && f.Top == y) return;
                f.Location = new Point(x, y);
            }
            catch { }
        }

        public static Timer FadeIn(Form form, double from, int dur)
        {
            if (form == null || dur <= 0) return null;
            try
            {
                var f = form;
                ApplyOpacity(f, from);
                // Starts at -1 so the first frame, at step 0, applies the starting opacity again.
                int lastStep = -1;
                return Run(f, dur, EaseOutQuint, delegate(double t)
                {
                    // Quantises the eased value into steps 0..3, giving three opacity levels.
                    // Starting from 0, t below 1/3 keeps 0, t below 2/3 gives 0.5, and from 2/3 on
                    // gives 1. Under EaseOutQuint the first jump comes at about 8% of the
                    // duration.
                    int step = (int)Math.Floor(t * 3.0);
                    if (step > lastStep)
                    {
                        lastStep = step;
                        ApplyOpacity(f, from + (1.0 - from) * Math.Min(1.0, step / 2.0));
                    }
                }, delegate
                {
                    ApplyOpacity(f, 1.0);
                });
            }
            catch
            {
                // On failure the form is made fully opaque, so it cannot stay invisible.
                try { form.Opacity = 1.0; } catch { }
                return null;
            }
        }

        public static Timer FadeTo(Form form, double target, int dur, bool easeIn, Action onDone)
        {
            // With nothing to animate, the form jumps to target and onDone still runs, so callers
            // can rely on it.
            if (form == null || dur <= 0)
            {
                try { if (form != null) form.Opacity = target; } catch { }
                try { if (onDone != null) onDone(); } catch { }
                return null;
            }
            try
            {
                var f = form;
                // Tweens from the current opacity, so FadeTo can follow an earlier fade without a
                // jump.
                double start = f.Opacity;
                return Run(f, dur, easeIn ? (Func<double, double>)EaseIn : EaseOutQuint, delegate(double t)
                {
                    ApplyOpacity(f, LerpD(start, target, t));
                }, delegate
                {
                    ApplyOpacity(f, target);
                    try { if (onDone != null) onDone(); }
                    catch { }
                });
            }
            catch
            {
                try { if (onDone != null) onDone(); } catch { }
                return null;
            }
        }

        public static void PopIn(Form form)
        {
            if (form == null) return;
            try
            {
                var f = form;
                int x = f.Left, y = f.Top;
                ApplyOpacity(f, 0);
                SetLocation(f, x, y + 22);
                // Starting at 0, unlike FadeIn, means step 0 changes nothing and the form keeps
                // the opacity 0 set above.
                int lastStep = 0;
                Run(f, 300, EaseOutQuint, delegate(double t)
                {
                    // The offset shrinks with the eased value: t = 0.5 leaves the form 11 px below
                    // its place.
                    SetLocation(f, x, y + (int)Math.Round(22.0 * (1.0 - t)));
                    int step = (int)Math.Floor(t * 3.0);
                    if (step > lastStep)
                    {
                        lastStep = step;
                        ApplyOpacity(f, Math.Min(1.0, step / 2.0));
                    }
                }, delegate
                {
                    // Restores exact opacity and position in case throttled frames stopped short.
                    ApplyOpacity(f, 1.0);
                    SetLocation(f, x, y);
                });
            }
            catch
            {
                try { form.Opacity = 1.0; } catch { }
            }
        }

        public static void PopOut(Form form, Action onDone)
        {
            if (form == null)
            {
                if (onDone != null) onDone();
                return;
            }
            try
            {
                var f = form;
                int x = f.Left, y = f.Top;
                int lastStepOut = 0;
                Run(f, 240, EaseOut, delegate(double t)
                {
                    SetLocation(f, x, y + (int)Math.Round(4.0 * t));
                    int step = (int)Math.Floor(t * 3.0);
                    if (step > lastStepOut)
                    {
                        lastStepOut = step;
                        // Step 1 gives 0.5; steps 2 and 3 give 0 after clamping.
                        ApplyOpacity(f, Math.Max(0.0, 1.0 - step / 2.0));
                    }
                }, delegate
                {
                    ApplyOpacity(f, 0);
                    if (onDone != null)
                        try { onDone(); }
                        catch { }
                });
            }
            catch
            {
                if (onDone != null)
                    try { onDone(); }
                    catch { }
            }
        }

        /// <summary>
        /// Call before the form is shown: opacity is set to 0 here and only PopIn, run on Shown,
        /// brings it back.
        /// </summary>
        public static void Smooth(Form f)
        {
            if (f == null) return;
            SmoothClose(f);
            ApplyOpacity(f, 0);
            f.Shown += delegate { PopIn(f); };
        }

        public static void SmoothClose(Form f)
        {
            if (f == null) return;
            bool gone = false;
            // The first user close is cancelled and PopOut plays; its callback closes the form
            // again, and the gone flag lets that second close through.
            f.FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (gone) return;
                // A modal dialog closing with a result set is not delayed.
                if (f.Modal && f.DialogResult != DialogResult.None) return;
                // Closes not started by the user, such as shutdown, are not delayed.
                if (e.CloseReason != CloseReason.UserClosing) return;
                gone = true;
                e.Cancel = true;
                var self = f;
                PopOut(self, delegate
                {
                    try { self.Close(); }
                    catch { }
                });
            };
        }
    }
}
