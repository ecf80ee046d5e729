/*
 * Tests the main window against a monitor description file and a scripted game: switching and
 * restoring, auto sync, the recorded original resolution, settings, language, theme, tray and
 * exit. The constructor deletes the saved settings, original-resolution and pending-switch files,
 * writes a primary monitor at 1920x1080@144, resets the static detector and profile state, and
 * sets the game config to 1280x960 with mode 0. Tests reach private fields and methods by name
 * through reflection, all on the UI thread via TestEnv.Ui. They read the applied mode from the
 * description's third field. Dispose disposes the window without its exit path, unless a test has
 * already closed it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ResSync.Tests
{
    /// <summary>
    /// The main window as Program creates it, on the display and game stand-ins: the switch and
    /// restore, auto sync, the original resolution and its recovery, settings, the manual game
    /// resolution and re-detection.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        static TestEnvReady _ = TestEnvReady.Now;
        /// <summary>
        /// {0} is the current mode. The supported list has no mode narrower than 1280, so a test
        /// that needs one appends it.
        /// </summary>
        const string Monitor = @"\\.\DISPLAY1 primary {0} 1920x1080@144 1920x1080@60 1600x1200@60 1440x1080@144 1280x960@144 1280x960@60";
        string display;
        MainForm form;

        public MainFormTests()
        {
            // Each test starts with no saved settings, no recorded original and no pending-switch
            // marker.
            foreach (string f in new[] { "app_settings.txt", "original_resolution.txt", "switch_pending.txt" })
                File.Delete(Path.Combine(TestEnv.AppData, f));
            display = TestEnv.Display(string.Format(Monitor, "1920x1080@144"));
            DisplayApi.TargetDevice = "";
            GameProfiles.CurrentId = 0;
            GameDetector.AccountRegion = 0;
            GameDetector.ClearAllManualGameResolution();
            GameDetector.ClearAllUserConfigPath();
            TestEnv.MailCfg(TestEnv.Servers());
            // The game config says 1280x960 in mode 0, so the switch target in these tests is
            // 1280x960.
            TestEnv.Stub("game/game.sh", "set", "1280x960", "0");
            GameDetector.ResetConfigScanCache();
            GameDetector.InvalidateConfigCache();
            TestEnv.OnDialog = null;
        }

        public void Dispose()
        {
            TestEnv.OnDialog = null;
            TestEnv.Stub("game/game.sh", "stop");
            if (form != null) Close(form);
        }

        static MainForm Open()
        {
            MainForm f = null;
            // Pumps messages for 300 ms after Show, since the condition is never true, so startup
            // work queued on the UI thread runs before the test goes on.
            TestEnv.Ui(() => { f = new MainForm(); f.Show(); TestEnv.PumpUntil(() => false, 300); });
            return f;
        }

        /// <summary>Ends a window without its exit path (which stops the shared detection thread).</summary>
        static void Close(MainForm f)
        {
            TestEnv.Ui(() =>
            {
                // The timers are stopped before Dispose so they cannot tick on a window being torn
                // down.
                TestEnv.Get<Timer>(f, "updateTimer").Stop();
                TestEnv.Get<Timer>(f, "healthCheckTimer").Stop();
                f.Dispose();
            });
        }

        /// <summary>
        /// For example, "1920x1080@144".
        /// </summary>
        string Current { get { return File.ReadAllText(display).Split(' ')[2]; } }

        bool WaitFor(string mode, int ms = 15000)
        {
            bool ok = false;
            // Pumps UI messages, for up to 15 s by default, until the detection loop has applied
            // the mode.
            TestEnv.Ui(() => ok = TestEnv.PumpUntil(() => Current == mode, ms));
            return ok;
        }

        static void Hotkey(MainForm f, int id)
        {
            TestEnv.Ui(() =>
            {
                // 0x0312 is the Win32 WM_HOTKEY message, with the hotkey id in WParam. In these
                // tests, id 1 switches and id 2 restores.
                Message m = Message.Create(f.Handle, 0x0312, new IntPtr(id), IntPtr.Zero);
                // WndProc is protected, so the hotkey message is delivered through reflection.
                typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { m });
            });
        }

        string Status { get { string s = null; TestEnv.Ui(() => s = TestEnv.Get<Label>(form, "lblStatus").Text); return s; } }

        /// <summary>
        /// Exists while the desktop is switched to the game's resolution; a restore removes it.
        /// </summary>
        string PendingFile { get { return Path.Combine(TestEnv.AppData, "switch_pending.txt"); } }

        [Fact]
        public void HotkeysSwitchToTheGameResolutionAndRestoreTheOriginal()
        {
            form = Open();
            Hotkey(form, 1);
            // The rate stays at 144, because 1280x960 is listed at 144.
            Assert.Equal("1280x960@144", Current);
            Assert.True(File.Exists(PendingFile));
            Assert.Contains("1280×960", Status);

            Hotkey(form, 2);
            Assert.Equal("1920x1080@144", Current);
            Assert.False(File.Exists(PendingFile));
        }

        [Fact]
        public void AutoSyncSwitchesWhenTheGameStartsAndRestoresWhenItExits()
        {
            form = Open();
            // OnClick is protected, so the click is raised through reflection. Auto sync is saved
            // immediately as autoSync=True.
            TestEnv.Ui(() => TestEnv.Call(TestEnv.Get<ValButton>(form, "btnSyncMaster"), "OnClick", EventArgs.Empty));
            Assert.Contains("autoSync=True", File.ReadAllText(Path.Combine(TestEnv.AppData, "app_settings.txt")));

            TestEnv.Stub("game/game.sh", "start", "1280x960", "0");
            Assert.True(WaitFor("1280x960@144"), "no switch when the game started: " + Current);
            TestEnv.Stub("game/game.sh", "stop");
            Assert.True(WaitFor("1920x1080@144"), "no restore when the game exited: " + Current);

            // With no game, a desktop the user changes by hand is left as it is.
            File.WriteAllText(display, string.Format(Monitor, "1600x1200@60"));
            // Waits only 1.5 s here, because the expected outcome is that nothing changes.
            Assert.False(WaitFor("1920x1080@144", 1500), "the user's own desktop was reverted");
        }

        [Fact]
        public void OriginalResolutionIsRecordedAndALeftOverSwitchIsUndoneAtStart()
        {
            form = Open();
            // The original is stored as "width,height,rate".
            Assert.Equal("1920,1080,144", File.ReadAllText(Path.Combine(TestEnv.AppData, "original_resolution.txt")));
            Close(form);

            // The last run ended while switched: the marker is there and the desktop is still at the game's size.
            File.WriteAllText(PendingFile, "x");
            // Recreates a run that ended while switched: the marker is present and the desktop is
            // at 1280x960@60.
            File.WriteAllText(display, string.Format(Monitor, "1280x960@60"));
            form = Open();
            // At start, the desktop is restored to the recorded 1920x1080@144 and the marker is
            // deleted.
            Assert.Equal("1920x1080@144", Current);
            Assert.False(File.Exists(PendingFile));

            // With the game still running the switch is kept, and so is the marker.
            Close(form);
            File.WriteAllText(PendingFile, "x");
            File.WriteAllText(display, string.Format(Monitor, "1280x960@60"));
            TestEnv.Stub("game/game.sh", "start", "1280x960", "0");
            form = Open();
            Assert.Equal("1280x960@60", Current);
            Assert.True(File.Exists(PendingFile));
            // The window treats itself as already switched, so a later restore still applies.
            Assert.True(TestEnv.Get<bool>(form, "hasSwitched"));

            // A desktop narrower than 1280 with no backup is still the one the restore goes back to.
            Close(form);
            TestEnv.Stub("game/game.sh", "stop");
            File.Delete(PendingFile);
            File.Delete(Path.Combine(TestEnv.AppData, "original_resolution.txt"));
            // The appended mode makes 1024x768@60 one of the supported modes, so it can be
            // restored to.
            File.WriteAllText(display, string.Format(Monitor, "1024x768@60") + " 1024x768@60");
            form = Open();
            Hotkey(form, 1);
            // Only the size is asserted, not the rate chosen for 1280x960.
            Assert.StartsWith("1280x960", Current);
            System.Threading.Thread.Sleep(100);   // past SafeChangeResolution's 90 ms throttle
            Hotkey(form, 2);
            Assert.Equal("1024x768@60", Current);
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            form = Open();
            TestEnv.Ui(() =>
            {
                // Sets four private fields directly, then the static region, profile and a manual
                // size for profile 3, and saves everything.
                foreach (var kv in new (string, object)[] { ("autoDetectGame", true), ("noMidGameSwitch", false), ("animSpeed", 0.5), ("exitToTrayChoice", (bool?)true) })
                    typeof(MainForm).GetField(kv.Item1, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, kv.Item2);
                GameDetector.AccountRegion = 2;
                GameProfiles.CurrentId = 3;
                GameDetector.SetManualGameResolutionFor(3, 1440, 1080);
                TestEnv.Call(form, "SaveAppSettings");
            });
            Close(form);
            // Resetting the statics before reopening proves that the values asserted below came
            // from the settings file.
            GameDetector.AccountRegion = 0;
            GameProfiles.CurrentId = 0;
            GameDetector.ClearAllManualGameResolution();

            form = Open();
            Assert.True(TestEnv.Get<bool>(form, "autoDetectGame"));
            Assert.False(TestEnv.Get<bool>(form, "noMidGameSwitch"));
            Assert.Equal(0.5, TestEnv.Get<double>(form, "animSpeed"));
            Assert.True(TestEnv.Get<bool?>(form, "exitToTrayChoice"));
            Assert.Equal(2, GameDetector.AccountRegion);
            Assert.Equal(3, GameProfiles.CurrentId);
            Assert.Equal(1440, GameDetector.GetManualGameResolution(3).Width);
        }

        [Fact]
        public void RefreshButtonSetsTheGameResolutionByHand()
        {
            form = Open();
            // The handler returns true only for the InputDialog it fills and confirms. Other forms
            // go their normal way.
            TestEnv.OnDialog = f =>
            {
                if (!(f is InputDialog)) return false;
                TestEnv.Get<TextBox>(f, "txtWidth").Text = "1440";
                TestEnv.Get<TextBox>(f, "txtHeight").Text = "1080";
                TestEnv.Call(f, "TryConfirm");
                return true;
            };
            TestEnv.Ui(() =>
            {
                // The refresh button is found by its "⟳" text among the toolbar's controls.
                Control refresh = TestEnv.Get<Panel>(form, "toolbar").Controls.Cast<Control>().First(c => c.Text == "⟳");
                TestEnv.Call(refresh, "OnClick", EventArgs.Empty);
            });
            Assert.Equal(1440, GameDetector.ReadConfig().Width);
            Assert.Contains("manualRes0=1440x1080", File.ReadAllText(Path.Combine(TestEnv.AppData, "app_settings.txt")));
            Hotkey(form, 1);
            // The hand-entered 1440x1080 becomes the switch target, and the current 144 rate is
            // kept.
            Assert.Equal("1440x1080@144", Current);
        }

        [Fact]
        public void RedetectDropsTheCachedConfigLocation()
        {
            form = Open();
            Assert.Equal(1280, GameDetector.ReadConfig().Width);
            // Another account's config appears; the scan result is cached until re-detection.
            string other = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALORANT", "Saved", "Config", "other-na", "Windows");
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, "GameUserSettings.ini"), "ResolutionSizeX=1600\nResolutionSizeY=1200\nFullscreenMode=0\n");
            // A modification time one minute in the future makes this file the newer one for a
            // fresh scan.
            File.SetLastWriteTime(Path.Combine(other, "GameUserSettings.ini"), DateTime.Now.AddMinutes(1));
            try
            {
                // Still 1280, because the cached scan result has not been dropped yet.
                Assert.Equal(1280, GameDetector.ReadConfig().Width);
                // ResetAndDetect drops the cache, so the newer file's 1600 width is picked up.
                TestEnv.Ui(() => TestEnv.Call(form, "ResetAndDetect"));
                Assert.Equal(1600, TestEnv.Get<int>(form, "lastGameW"));
                Assert.Contains("re-detect", Status, StringComparison.OrdinalIgnoreCase);
            }
            finally { Directory.Delete(Path.GetDirectoryName(other), true); }

        }

        [Fact]
        public void BorderlessGameLeavesTheDesktopAloneUnlessTheGuardIsOff()
        {
            form = Open();
            TestEnv.Ui(() => TestEnv.Call(form, "SetAutoSyncState", true));
            // The game starts at 1280x960 in borderless mode 1, with settings left at their
            // defaults.
            TestEnv.Stub("game/game.sh", "start", "1280x960", "1");
            TestEnv.Ui(() => TestEnv.PumpUntil(() => Status.Contains("Borderless fullscreen detected")));
            Assert.Contains("Borderless fullscreen detected", Status);
            Assert.Equal("1920x1080@144", Current);

            // Turning noMidGameSwitch off lets the next detection pass switch the desktop to the
            // game's size.
            typeof(MainForm).GetField("noMidGameSwitch", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, false);
            Assert.True(WaitFor("1280x960@144"), "no switch with the guard off: " + Current);
        }

        [Fact]
        public void LanguageMenuSwitchesSavesAndRetextsTheWindow()
        {
            form = Open();
            TestEnv.OnDialog = f =>
            {
                if (!(f is LangMenuForm)) return false;
                ((LangMenuForm)f).Picked = LangType.DE;
                f.Close();
                return true;
            };
            try
            {
                TestEnv.Ui(() => TestEnv.Call(form, "EnsureToolbox"));
                TestEnv.Ui(() => TestEnv.Call(form, "ShowLangMenu"));
                Assert.Equal(LangType.DE, Lang.Current);
                Assert.Contains("lang=6", File.ReadAllText(Path.Combine(TestEnv.AppData, "app_settings.txt")));
                string texts = null, toolbox = null;
                TestEnv.Ui(() => texts = TestEnv.AllText(TestEnv.Get<Panel>(form, "sidebar")));
                Assert.Contains("Einstellungen", texts);
                Assert.Contains("Deutsch", texts);
                // The toolbox is built again after the language change, and its text must be in
                // German too.
                TestEnv.Ui(() => { TestEnv.Call(form, "EnsureToolbox"); toolbox = TestEnv.AllText(TestEnv.Get<ToolboxForm>(form, "_toolbox")); });
                Assert.Contains("Pro-Einstellungen", toolbox);
            }
            finally { Lang.Current = LangType.EN; }
        }

        [Fact]
        public void ThemePickedInSettingsIsKept()
        {
            form = Open();
            // Picks a theme different from the current one: 3 when the current is 2, otherwise 2.
            int before = ValTheme.ThemeId, pick = before == 2 ? 3 : 2;
            bool picked = false;
            TestEnv.OnDialog = f =>
            {
                if (!(f is SettingsForm)) return false;
                // As the theme picker's button does: the choice is written and Settings ends with OK.
                if (!picked) { picked = true; TestEnv.Call(f, "SwitchThemeAndRestart", pick); f.DialogResult = DialogResult.OK; }
                return true;
            };
            try
            {
                TestEnv.Ui(() => TestEnv.Call(form, "ShowSettings"));
                Assert.Equal(pick, ValTheme.ThemeId);
                Assert.Contains("theme=" + pick, File.ReadAllLines(Path.Combine(TestEnv.AppData, "app_settings.txt")));
            }
            finally { ValTheme.ApplyTheme(before); }
        }

        [Fact]
        public void ClosingTheToolboxLeavesTheMainWindowWorking()
        {
            form = Open();
            bool closed = false;
            TestEnv.OnDialog = f =>
            {
                if (!(f is ToolboxForm)) return false;
                // One click on ✕; a second during the pop-out animation would close it for real.
                if (!closed) { closed = true; f.Close(); }
                return true;
            };
            TestEnv.Ui(() =>
            {
                TestEnv.Call(form, "ShowToolbox");
                // After the toolbox closes, the main window must be enabled again.
                Assert.True(form.Enabled);
            });
        }

        [Fact]
        public void ExitRestoresTheDesktopAndKeepsTheWindowWhereItWas()
        {
            // The game is running before the window opens, so the switch below is not undone by
            // auto sync.
            TestEnv.Stub("game/game.sh", "start", "1280x960", "0");
            form = Open();
            TestEnv.Ui(() => TestEnv.Call(form, "SetAutoSyncState", true));
            Hotkey(form, 1);
            Assert.Equal("1280x960@144", Current);
            System.Threading.Thread.Sleep(100);   // past SafeChangeResolution's 90 ms throttle
            TestEnv.Ui(() =>
            {
                // False selects a real exit instead of hiding to the tray.
                typeof(MainForm).GetField("exitToTrayChoice", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, (bool?)false);
                form.Location = new System.Drawing.Point(123, 77);
                form.Close();
                // A real exit ends with the window disposed; pumping for up to 5 s gives the exit
                // path time to restore and save.
                Assert.True(TestEnv.PumpUntil(() => form.IsDisposed, 5000));
                form = null;
            });
            Assert.Equal("1920x1080@144", Current);
            Assert.False(File.Exists(PendingFile));
            string[] saved = File.ReadAllLines(Path.Combine(TestEnv.AppData, "app_settings.txt"));
            Assert.Contains("winX=123", saved);
            Assert.Contains("winY=77", saved);
            Assert.Contains("autoSync=True", saved);

            // The exit stopped the shared detection thread; the next window starts a new one.
            FieldInfo thread = typeof(MainForm).Assembly.GetType("ResSync.DetectionService").GetField("_thread", BindingFlags.NonPublic | BindingFlags.Static);
            ((System.Threading.Thread)thread.GetValue(null)).Join(5000);
            // Clears the static thread field after joining it, so the next MainForm sees no thread
            // and starts its own.
            thread.SetValue(null, null);
        }

        [Fact]
        public void SettingsOutsideTheirRangesAreIgnored()
        {
            // Each value is out of range or unparsable, except manualRes1, which must survive
            // while the rest fall back to defaults.
            File.WriteAllLines(Path.Combine(TestEnv.AppData, "app_settings.txt"), new[]
            {
                "lang=12", "accountRegion=5", "gameProfile=42", "manualRes0=600x480", "manualRes1=1440x1080", "manualRes77=1440x1080",
                "animSpeed=fast", "targetMonitor=\\\\.\\DISPLAY9", "winX=abc", "winY=100",
            });
            form = Open();
            Assert.Equal(LangType.EN, Lang.Current);
            Assert.Equal(0, GameDetector.AccountRegion);
            Assert.Equal(0, GameProfiles.CurrentId);
            Assert.Null(GameDetector.GetManualGameResolution(0));
            Assert.Equal(1440, GameDetector.GetManualGameResolution(1).Width);
            Assert.Equal(0.0, TestEnv.Get<double>(form, "animSpeed"));
            Assert.Equal("", DisplayApi.TargetDevice);
            // An invalid winX means no saved position, so the window is centred.
            Assert.Equal(FormStartPosition.CenterScreen, form.StartPosition);
            // UIAnim.Speed is static, so it is put back to 1.0 for later tests.
            UIAnim.Speed = 1.0;
        }

        [Fact]
        public void ToolsOpenTheConfigAndDataFoldersInExplorer()
        {
            form = Open();
            // The log records one line for each call to open Explorer.
            string log = Path.Combine(TestEnv.Home, "standin", "explorer.log");
            File.Delete(log);
            TestEnv.Ui(() => { TestEnv.Call(form, "OpenConfigFolder"); TestEnv.Call(form, "OpenAppDataDir"); });
            TestEnv.Ui(() => TestEnv.PumpUntil(() => File.Exists(log) && File.ReadAllLines(log).Length >= 2, 5000));
            string[] calls = File.ReadAllLines(log);
            Assert.Contains(calls, l => l.StartsWith("/select,") && l.EndsWith("GameUserSettings.ini"));
            // The data folder may be logged with a trailing slash, so that slash is trimmed before
            // comparing.
            Assert.Contains(calls, l => l.TrimEnd('/') == TestEnv.AppData);
        }

        [Fact]
        public void SilentStartGoesToTheTrayWithAutoSyncOn()
        {
            // SilentBoot is static; finally turns it off so later windows open visibly.
            AppRuntime.SilentBoot = true;
            try { form = Open(); }
            finally { AppRuntime.SilentBoot = false; }
            TestEnv.Ui(() =>
            {
                Assert.False(form.Visible);
                Assert.NotNull(TestEnv.Get<NotifyIcon>(form, "trayIcon"));
                Assert.True(TestEnv.Get<bool>(form, "autoSync"));
                // The tray icon is disposed here, since the window is disposed later without its
                // exit path.
                TestEnv.Get<NotifyIcon>(form, "trayIcon").Dispose();
            });
        }

        [Fact]
        public void ClosingGoesToTheTrayWhoseMenuSwitchesAndRestores()
        {
            form = Open();
            TestEnv.Ui(() =>
            {
                typeof(MainForm).GetField("exitToTrayChoice", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, (bool?)true);
                form.Close();
                // Closing with the tray choice hides the window instead of disposing it.
                Assert.False(form.IsDisposed);
                Assert.False(form.ShowInTaskbar);
                NotifyIcon tray = TestEnv.Get<NotifyIcon>(form, "trayIcon");
                // The tray menu's items switch and restore in the same way as the hotkeys.
                TestEnv.Get<ToolStripMenuItem>(form, "trayItemSwitch").PerformClick();
                Assert.Equal("1280x960@144", Current);
                TestEnv.Get<ToolStripMenuItem>(form, "trayItemRestore").PerformClick();
                Assert.Equal("1920x1080@144", Current);
                tray.Dispose();
            });
        }
    }
}
