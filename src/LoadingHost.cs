using System;
using System.Threading;
using System.Windows.Forms;

namespace ResSync
{
    /// <summary>
    /// Runs the splash on its own STA thread with its own message loop so it stays animated while
    /// the main thread loads.
    /// </summary>
    internal static class LoadingHost
    {
        private static LoadingForm _form;
        private static Thread _thread;

        public static void Start()
        {
            try
            {
                // Only one splash thread at a time.
                if (_thread != null && _thread.IsAlive) return;
                ManualResetEvent shown = new ManualResetEvent(false);
                _thread = new Thread(delegate ()
                {
                    try
                    {
                        _form = new LoadingForm();
                        _form.Shown += delegate { shown.Set(); };
                        Application.Run(_form);
                    }
                    catch { }
                    finally { shown.Set(); }
                });
                _thread.SetApartmentState(ApartmentState.STA);
                // Background thread so a lingering splash never keeps the process alive.
                _thread.IsBackground = true;
                _thread.Start();
                // The main window is built only once the splash is up: two threads building
                // windows at once is unsafe on some hosts (Mono's X11 driver).
                shown.WaitOne(3000);
            }
            catch { }
        }

        public static void Stop()
        {
            try
            {
                Thread thread = _thread;
                // Start gives up waiting after 3 s, so the splash thread may not have made the
                // form or its window handle yet; a close can't be marshalled there before that.
                for (int i = 0; i < 600 && thread != null && thread.IsAlive && (_form == null || !_form.IsHandleCreated); i++) Thread.Sleep(5);
                LoadingForm form = _form;
                // Fields cleared first so a later Start creates a fresh splash.
                _thread = null;
                _form = null;
                if (form != null && !form.IsDisposed)
                {
                    // The form belongs to the splash thread, so its methods must be marshalled
                    // there with BeginInvoke.
                    form.BeginInvoke(new Action(delegate
                    {
                        try { form.SlideOutAndClose(); } catch { }
                    }));
                }
                if (thread != null && thread.IsAlive)
                {
                    // Wait for the splash thread off the caller's thread so Stop returns without
                    // blocking for up to 3 s.
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { thread.Join(3000); } catch { }
                    });
                }
            }
            catch { }
        }
    }
}
