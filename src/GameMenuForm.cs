/*
 * Shows a borderless, rounded pop-up menu with one row per game profile and records which row was
 * clicked. It also holds the static game-profile registry: the selected index, a freely typed
 * process name and a scan of the process list. The menu builds its rows from GameProfiles.All,
 * CurrentId and DisplayName, and highlights the current profile. Clicking a row sets Picked and
 * closes the menu. Losing focus also closes it but leaves Picked at -1. ActiveProcessNames and
 * DetectRunningGameId both map the free-entry profile onto CustomProcess after removing a trailing
 * .exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ResSync
{
    public class GameMenuForm : Form
    {
        private bool _closing;
        /// <summary>
        /// Index of the clicked profile; it stays -1 when the menu closes by losing focus, so
        /// callers can tell a dismissal from a choice.
        /// </summary>
        public int Picked = -1;

        public GameMenuForm(Point location)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Location = location;

            int n = GameProfiles.All.Length;
            // With the ten profiles in All this gives 8 + 300 + 8 = 316 pixels; each row is 28
            // pixels tall, so every 30-pixel step leaves a 2-pixel gap.
            Size = new Size(210, 8 + n * 30 + 8);   // 8 top + n*30 + 8 bottom
            BackColor = ValTheme.CARD;
            ForeColor = ValTheme.TEXT;
            Font = ValTheme.F9;
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;
            try { Opacity = 0; } catch { }
            // Clips the window to a rounded rectangle of radius 10; OnPaint strokes the same path,
            // so the border follows the clipped edge.
            using (var path = DrawHelper.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 10))
                Region = new Region(path);

            int y = 8;
            for (int i = 0; i < n; i++)
            {
                // Copies the loop variable so each handler captures its own index; the for
                // variable is shared, so without the copy every handler would see n.
                int idx = i;
                bool current = GameProfiles.CurrentId == i;
                var lbl = new Label
                {
                    Text = "  " + GameProfiles.DisplayName(i),
                    Size = new Size(Width - 16, 28),
                    Location = new Point(8, y),
                    BackColor = current ? ValTheme.ACCENT : ValTheme.CARD,
                    ForeColor = current ? ValTheme.ON_ACCENT : ValTheme.TEXT,
                    Font = current ? ValTheme.F9B : ValTheme.F9,
                    Cursor = Cursors.Default,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                // Hover colours are skipped for the row that matches CurrentId when the event
                // fires, so the selected row keeps its accent highlight.
                lbl.MouseEnter += (s, e) => {
                    if (GameProfiles.CurrentId != idx) { lbl.BackColor = ValTheme.BTN_HOVER; lbl.ForeColor = ValTheme.ACCENT; }
                };
                lbl.MouseLeave += (s, e) => {
                    if (GameProfiles.CurrentId != idx) { lbl.BackColor = ValTheme.CARD; lbl.ForeColor = ValTheme.TEXT; }
                };
                lbl.Click += (s, e) => { Picked = idx; CloseAnimated(); };
                Controls.Add(lbl);
                y += 30;
            }

            // Deactivate may also fire while a row click is already closing the form; the _closing
            // flag in CloseAnimated turns that second call into a no-op.
            Deactivate += (s, e) => CloseAnimated();
            Shown += (s, e) => UIAnim.PopIn(this);
        }

        // Animated pop-in / dismiss.
        private void CloseAnimated() {
            try {
                // Makes the close run once however many events call it; if starting the pop-out
                // animation throws, the form is closed directly instead.
                if (_closing) return; _closing = true;
                UIAnim.PopOut(this, () => { try { Close(); } catch { } });
            } catch { try { Close(); } catch { } }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(ValTheme.BORDER, 1))
            using (var path = DrawHelper.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 10))
                e.Graphics.DrawPath(pen, path);
        }
    }

    /// <summary>
    /// Game profiles + process detection. Detection scans the system process list,
    /// never any specific window.
    /// </summary>
    public static class GameProfiles
    {
        public sealed class Profile
        {
            public readonly string CN;           // Chinese name
            public readonly string EN;           // English name
            public readonly string Short;         // compact tag shown in title bar
            public readonly string[] Processes;   // process names WITHOUT .exe
            public Profile(string cn, string en, string shortName, params string[] processes)
            { CN = cn; EN = en; Short = shortName; Processes = processes; }
        }

        // Process names WITHOUT ".exe".
        public static readonly Profile[] All = new Profile[]
        {
            new Profile("无畏契约",     "VALORANT",        "VAL",    "VALORANT-Win64-Shipping", "VALORANT"),
            new Profile("反恐精英 2",   "CS2",             "CS2",    "cs2"),
            new Profile("Apex 英雄",    "Apex Legends",    "APEX",   "r5apex", "r5apex_dx12"),
            new Profile("守望先锋 2",   "Overwatch 2",     "OW2",    "Overwatch"),
            new Profile("堡垒之夜",     "Fortnite",        "FN",     "FortniteClient-Win64-Shipping"),
            new Profile("绝地求生",     "PUBG",            "PUBG",   "TslGame"),
            new Profile("彩虹六号",     "Rainbow Six",     "R6",     "RainbowSix", "RainbowSix_BE", "RainbowSix_DX11"),
            new Profile("永劫无间",     "Naraka",          "NARAKA", "NarakaBladepoint"),
            new Profile("英雄联盟",     "League of Legends","LOL",    "League of Legends"),
            new Profile("其他游戏",     "Other",           "GAME"),
        };

        /// <summary>
        /// Index of the selected profile in All, 0 by default; here it is only written through
        /// CurrentId, which keeps it in range so Current never indexes outside the array.
        /// </summary>
        private static int _currentId;
        // A freely typed process name (case-insensitive),
        // used when CurrentId == OtherId (games not in the list / niche games).
        public const int OtherId = 9;
        private static string _customProcess = "";
        public static string CustomProcess { get { return _customProcess; } set { _customProcess = value ?? ""; } }

        public static int CurrentId
        {
            get { return _currentId; }
            // Out-of-range values fall back to 0 rather than throwing, so setting -1 or 10 selects
            // index 0.
            set { _currentId = (value >= 0 && value < All.Length) ? value : 0; }
        }

        public static Profile Current { get { return All[_currentId]; } }

        /// <summary>True when Valorant is the active game.</summary>
        public static bool IsValorant { get { return _currentId == 0; } }
        public static bool IsOther { get { return _currentId == OtherId; } }

        public static string DisplayName(int id)
        {
            // Uses the same fallback to index 0; CN and TW languages get the CN name, and every
            // other language gets the EN name.
            if (id < 0 || id >= All.Length) id = 0;
            return (Lang.Current == LangType.CN || Lang.Current == LangType.TW) ? All[id].CN : All[id].EN;
        }

        /// <summary>Process names (without .exe) of the currently selected game. For the free-entry
        /// profile this is the custom process, or empty when none is set.</summary>
        public static string[] ActiveProcessNames()
        {
            // Normalises the free-entry name, so " Game.EXE " becomes "Game"; a blank entry yields
            // an empty array, so nothing is matched.
            if (_currentId == OtherId)
            {
                string p = (_customProcess ?? "").Trim();
                if (p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) p = p.Substring(0, p.Length - 4);
                return p.Length > 0 ? new[] { p } : new string[0];
            }
            return All[_currentId].Processes;
        }

        /// <summary>Returns the index of the first known game whose process is currently running, or -1.
        /// Snapshot of visible processes only — never interacts with any specific window.</summary>
        public static int DetectRunningGameId()
        {
            try
            {
                // The set is case-insensitive, so profile names match however the process names
                // are cased.
                var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in Process.GetProcesses())
                {
                    // Reading ProcessName can throw, for example when the process has exited since
                    // the snapshot; such entries are skipped, and every Process object is
                    // disposed.
                    try { running.Add(p.ProcessName); } catch { }
                    finally { try { p.Dispose(); } catch { } }
                }
                // Profiles are tested in the order of All, so if two listed games are running at
                // once the lower index wins.
                for (int i = 0; i < All.Length; i++)
                {
                    if (i == OtherId) continue; // Other = a free process name, never auto-detected
                    foreach (var pn in All[i].Processes)
                        if (running.Contains(pn)) return i;
                }
                // The custom name is tried only after no listed profile matched; a whitespace-only
                // entry trims to empty and is ignored.
                if (!string.IsNullOrEmpty(_customProcess))
                {
                    string p = _customProcess.Trim();
                    if (p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) p = p.Substring(0, p.Length - 4);
                    if (p.Length > 0 && running.Contains(p)) return OtherId;
                }
            }
            catch { }
            // Returns -1 both when nothing matched and when the scan itself threw.
            return -1;
        }
    }
}
