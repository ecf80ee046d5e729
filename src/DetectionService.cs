/*
 * Keeps a regularly refreshed snapshot of game, launcher, desktop and player state for the rest of
 * the app. A background thread calls Refresh with player lookup. It then waits about 0.4 s while
 * the game, the launcher or a player name is present, and about 1.2 s otherwise; RequestRefresh or
 * Stop wakes it early. Refresh builds a fresh DetectionSnapshot from GameDetector and DisplayApi
 * probes and swaps it in under _gate, so Current returns either the old or the new object as a
 * whole.
 */
using System.Threading;

namespace ResSync
{
    public sealed class DetectionSnapshot
    {
        public GameConfig Game;
        public DisplayMode Desk;
        public bool GameRunning;
        public bool LauncherRunning;
        public int ActiveRegion;
        public string PlayerName;
    }

    internal static class DetectionService
    {
        private static readonly object _gate = new object();
        private static readonly AutoResetEvent _kick = new AutoResetEvent(false);
        private static DetectionSnapshot _snap;
        private static Thread _thread;
        /// <summary>
        /// Volatile so the loop thread sees Stop's write without taking a lock.
        /// </summary>
        private static volatile bool _stop;

        public static DetectionSnapshot Current
        {
            get { lock (_gate) { return _snap; } }
        }

        public static void Start()
        {
            if (_thread != null) return;
            _stop = false;
            _thread = new Thread(Loop) { IsBackground = true };
            _thread.Start();
        }

        public static void Stop()
        {
            _stop = true;
            // Setting the event cuts the current wait short, so the loop checks _stop right away
            // instead of after up to 1.2 s.
            try { _kick.Set(); } catch { }
        }

        public static void RequestRefresh()
        {
            try { _kick.Set(); } catch { }
        }

        private static void Loop()
        {
            while (!_stop)
            {
                try { Refresh(true); } catch { }
                bool busy;
                try
                {
                    var s = _snap;
                    busy = s != null && (s.GameRunning || s.LauncherRunning || !string.IsNullOrEmpty(s.PlayerName));
                }
                catch { busy = false; }
                // Each slice is a 100 ms wait: 4 slices make about 0.4 s when busy, and 12 make
                // about 1.2 s when idle.
                int slices = busy ? 4 : 12;
                for (int i = 0; i < slices && !_stop; i++)
                {
                    // An AutoResetEvent stays signalled until a wait consumes it, so a kick that
                    // arrives during Refresh still ends the next wait at once.
                    if (_kick.WaitOne(100)) break;
                }
            }
        }

        /// <summary>
        /// Each probe is wrapped on its own, so a failing probe leaves only its own field at the
        /// default (null, false or 0) while the rest still update. With withPlayer false, the new
        /// snapshot has a null PlayerName, which also pushes the loop toward its idle interval.
        /// </summary>
        public static void Refresh(bool withPlayer = false)
        {
            try { GameDetector.UpdateMonitorResolution(); } catch { }

            DetectionSnapshot s = new DetectionSnapshot();

            try { s.Desk = DisplayApi.GetCurrentMode(); }
            catch { s.Desk = null; }

            GameConfig gc = null;
            try { gc = GameDetector.ReadConfig(); } catch { }
            // A default GameConfig keeps Game non-null even when the config can't be read.
            if (gc == null) gc = new GameConfig();

            bool running = false;
            try
            {
                using (var p = GameDetector.GetGameProcess()) running = (p != null);
            }
            catch { running = false; }
            s.GameRunning = running;

            if (running)
            {
                try
                {
                    // While the game runs, the live window size overrides the configured
                    // resolution. Source is replaced only when GameDetector reports a non-empty
                    // one.
                    DisplayMode live = GameDetector.GetGameWindowResolution();
                    if (live != null)
                    {
                        gc.Width = live.Width;
                        gc.Height = live.Height;
                        if (!string.IsNullOrEmpty(GameDetector.LastSource))
                            gc.Source = GameDetector.LastSource;
                    }
                }
                catch { }
            }
            s.Game = gc;

            try { s.LauncherRunning = GameDetector.IsLauncherRunning(); } catch { s.LauncherRunning = false; }
            try { s.ActiveRegion = GameDetector.DetectActiveRegion(); } catch { s.ActiveRegion = 0; }
            if (withPlayer)
            {
                try { s.PlayerName = GameDetector.GetPlayerName(); } catch { s.PlayerName = null; }
            }

            lock (_gate) { _snap = s; }
        }
    }
}
