/*
 * Runs the borderless main window: the constructor loads saved state, builds the controls, starts
 * the periodic timers and detection, and defers slower startup work to the moment the window is
 * first shown. BuildUI creates the toolbar, sidebar, content panel and status strip, and runs
 * again after a theme or language change. UpdateSideNav restyles the page buttons to match
 * activePage. The hasSwitched property writes or deletes a marker file in step with its flag. Two
 * global hotkeys are registered against the window handle, and WndProc sends their messages to
 * DoSwitch or DoRestore.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ResSync
{
    /// <summary>
    /// The main window's own part: constants, fields, the constructor that sets everything going,
    /// BuildUI with the toolbar, sidebar, content and status strip, and the hotkeys.
    /// </summary>
    public partial class MainForm : Form
    {
        // STATUS_H: status strip, header badge and button height. PAD: card inner margin.
        // CONTENT_W: narrowest content, and the narrowest game width accepted. PAGE_H: page height.
        private const int STATUS_H = 30;
        private const int PAD = 20;
        private const int CONTENT_W = 640;
        private const int PAGE_H = 328;

        // ---- chrome ----
        private Panel toolbar, sidebar, contentPanel;
        private ValButton btnClose, btnMaximize, btnMinimize;
        private ValButton[] sideNav;
        private Label lblStatus;
        /// <summary>
        /// _forceClose is checked by SetAutoSyncState, so a state change made while closing is not
        /// saved.
        /// </summary>
        private bool _winDrag, _winRestoredOnPress, _reskinning, _wasMinimized, _forceClose;
        private Point _winDragStart;
        private System.Windows.Forms.Timer _skinFadeTimer;
        private Rectangle _lastNormalBounds;

        // ---- pages and tab bar ----
        private Panel tabBar;
        private int[] tabWidths;
        /// <summary>
        /// _introShiftY is the vertical offset PlayIntro animates from 18 down to 0 while the pages
        /// slide into place.
        /// </summary>
        private int thumbX, thumbW, activePage, pageBaseY = 72, _introShiftXTab, _introShiftY;
        private System.Windows.Forms.Timer _thumbTimer;
        private Panel pageOverview, pageDetails, pageTools;

        // ---- overview and tools (BuildContent) ----
        private Panel badgePanel, matchPill;
        private Label lblGameName, lblPlayer, capDesk, capHeroGame, lblDeskVal, lblMonitorVal, lblMatchVal, lblHeroGameVal, lblHint, lblSyncDesc, lblSyncTip, lblConfigVal;
        private ValButton regionBtnLabel, gameBtnLabel, btnSyncMaster, btnSwitch, btnRestore, btnCopyInfo;
        private ValCard heroCard, actionCard, toolsCard, gridCard;

        // ---- details grid (never built: the page stays hidden) ----
        private Label capGame, capOriginal, capDDesk, capScale, capMode, capProc, capLauncher, capDSource, capCount, capLast, capHz, capSource, capAutoState, capUptime, capDWith;
        private Label lblGameVal, lblOriginalVal, lblDDesk, lblScaleVal, lblModeVal, lblGameProcVal, lblLauncherVal, lblDSource, lblSwitchCountVal, lblLastSyncVal, lblHzVal, lblSourceVal, lblAutoStateVal, lblUptimeVal, lblDWith;

        // ---- tray ----
        private NotifyIcon trayIcon;
        private ToolStripMenuItem trayItemShow, trayItemAutoSync, trayItemSwitch, trayItemRestore, trayItemExit;
        private bool trayExplicitExit;

        // ---- timers and watchers ----
        private System.Windows.Forms.Timer updateTimer, healthCheckTimer, statusFlashTimer;
        private FileSystemWatcher configWatcher, accountWatcherAclos, accountWatcherRiot, accountWatcherRiotLog;

        // ---- child windows ----
        private ToolboxForm _toolbox;
        private bool _toolboxCloseAnimating;
        private Form _gameMenu;
        private ToolTip _regionTip;

        // ---- sync state ----
        private DisplayMode originalResolution;
        private bool autoSync, gameWasRunning, midGameHintShown, lastSyncFailed, autoGameScanBusy;
        private bool _hasSwitched;
        private DateTime lastSyncTime, lastResChange, lastAutoGameScan, lastWatcherCheck, lastTimerTick = DateTime.Now;
        private DateTime? lastSyncAt;
        private int switchCount, lastGameW, lastGameH, lastActiveRegion;
        private readonly object resLock = new object();

        // ---- settings ----
        private bool autoStart, autoDetectGame, noMidGameSwitch = true;
        private double animSpeed = 1.0;
        private bool? exitToTrayChoice;
        private int savedWinX = int.MinValue, savedWinY = int.MinValue;
        /// <summary>The original desktop mode, "W,H,Hz".</summary>
        private readonly string backupFile = AppDataPath("original_resolution.txt");
        /// <summary>Exists only while the desktop is switched; a left-over one means the last run ended mid-switch.</summary>
        private readonly string switchPendingFile = AppDataPath("switch_pending.txt");

        // ---- misc ----
        private string currentPlayerName = "", currentConfigPath, lastStatusMsg, updateAvailableVersion;
        private DateTime lastConfigChange, lastAccountFileChange, _lastRegionClick;
        private int _busySince;

        /// <summary>Switched by this program; the pending-switch marker follows it.</summary>
        private bool hasSwitched
        {
            // The field is set before the file is touched, so the in-memory flag is correct even
            // when the marker write or delete throws and the exception is swallowed.
            get { return _hasSwitched; }
            set
            {
                _hasSwitched = value;
                try
                {
                    // The marker holds the switch time in the sortable "s" format, such as
                    // 2000-01-31T13:45:00.
                    if (value) File.WriteAllText(switchPendingFile, DateTime.Now.ToString("s"));
                    else if (File.Exists(switchPendingFile)) File.Delete(switchPendingFile);
                }
                catch { }
            }
        }

        public MainForm()
        {
            // Layout stays suspended while the window's properties and the whole control tree are
            // set up. ResumeLayout(false) then resumes it without an immediate layout pass, and
            // PositionToolbarButtons places the window buttons explicitly.
            SuspendLayout();
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            BackColor = ValTheme.BG;
            ForeColor = ValTheme.TEXT;
            Text = "ResSync";
            ClientSize = new Size(1120, 620);
            // The width is the sidebar, gutter, narrowest content and margin: 184+48+640+40 = 912.
            // The height is the 60 px toolbar, 400 of content, the 30 px status strip and 40 of
            // margin, so 530.
            MinimumSize = new Size(184 + 48 + CONTENT_W + 40, 60 + 400 + STATUS_H + 40);
            // The icon is cosmetic, so a drawing or handle failure leaves the default icon rather
            // than aborting construction.
            try { Icon = MakeIcon(); } catch { }
            Paint += PaintBackground;

            // These steps run before BuildUI, so the controls are built after the saved settings,
            // window position and pending-switch state have been loaded.
            LoadAppSettings();
            LoadSavedWindowPosition();
            ApplySavedWindowPosition();
            InitOriginalResolution();
            RecoverPendingSwitch();

            BuildUI();
            ResumeLayout(false);
            PositionToolbarButtons();
            // Each of these refreshes is wrapped on its own, so one failing does not stop the
            // window from opening or the others from running.
            try { UpdateRegionLabel(); } catch { }
            try { RefreshPlayerName(); } catch { }
            try { PrimeInitialDisplay(); } catch { }
            // A minimized window reports a tiny client size, so the toolbar buttons are only
            // repositioned for normal or maximized states.
            Resize += delegate { if (WindowState != FormWindowState.Minimized) PositionToolbarButtons(); };

            DetectionService.Start();
            // Both are WinForms timers, so their Tick handlers run on the UI thread: one every 800
            // ms and a slower one every 5 s.
            updateTimer = new System.Windows.Forms.Timer { Interval = 800 };
            updateTimer.Tick += UpdateTimer_Tick;
            updateTimer.Start();
            healthCheckTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            healthCheckTimer.Tick += HealthCheckTimer_Tick;
            healthCheckTimer.Start();

            // The hotkeys need a window handle, and RegisterGlobalHotkeys returns early without
            // one, so registration waits for HandleCreated.
            HandleCreated += RegisterHotkeys_Handler;
            // Shown handlers run in subscription order, so the silent-boot handler runs before the
            // deferred startup handler below.
            if (AppRuntime.SilentBoot) Shown += StartHiddenInTray;
            Shown += delegate
            {
                LoadingHost.Stop();
                // Both threads are background threads, so they cannot keep the process alive after
                // the window closes.
                new Thread(DeferredStartupInit) { IsBackground = true }.Start();
                new Thread(DeferredPrimeToolbox) { IsBackground = true }.Start();
                StartSilentUpdateCheck();
                PlayIntro();
            };
        }

        /// <summary>The app's badge drawn at 32 px; the tray icon reuses it.</summary>
        private static Icon MakeIcon()
        {
            using (Bitmap bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    AppIcon.DrawBadge(g, new RectangleF(0, 0, 32, 32), ValTheme.ACCENT, ValTheme.ON_ACCENT, 7);
                // The bitmap is disposed on leaving the using block, after GetHicon has produced
                // the handle the icon is made from.
                return Icon.FromHandle(bmp.GetHicon());
            }
        }

        /// <summary>Pages slide up into place once the window is shown.</summary>
        private void PlayIntro()
        {
            // With animation speed at zero or below, the intro is skipped and _introShiftY stays
            // 0.
            if (UIAnim.Speed <= 0) return;
            _introShiftY = 18;
            // Over 320 ms the offset falls from 18 px to 0, relaying the content on each frame.
            // For example, t = 0.5 gives round(18 × 0.5) = 9 px. The completion callback sets
            // exactly 0, so rounding never leaves a residual shift.
            UIAnim.Animate(this, 320, UIAnim.EaseOutQuint,
                t => { _introShiftY = (int)Math.Round(18 * (1 - t)); LayoutContent(); },
                () => { _introShiftY = 0; LayoutContent(); });
        }

        /// <summary>A file in the app's data folder, which is created when missing.</summary>
        private static string AppDataPath(string fileName)
        {
            // These paths are computed in field initializers, so the folder is created during
            // construction. CreateDirectory does nothing if the folder exists, and a failure is
            // ignored so a path is still returned.
            try { Directory.CreateDirectory(AppDataDir); } catch { }
            return Path.Combine(AppDataDir, fileName);
        }

        private Panel MakePagePanel()
        {
            return new BufferedPanel { BackColor = Color.Transparent };
        }

        /// <summary>
        /// accent only picks the idle text colour. UpdateSideNav later overrides the colours of the
        /// two page buttons.
        /// </summary>
        private ValButton MakeSideBtn(string text, bool accent)
        {
            return new ValButton
            {
                Text = text, Width = 160, Height = 38, CutSize = 8, Font = ValTheme.F95B, TabStop = false,
                NormalBg = Color.Transparent, HoverBg = ValTheme.BTN_HOVER, PressBg = ValTheme.ACCENT_PRESS,
                NormalText = accent ? ValTheme.TEXT : ValTheme.TEXT_DIM, HoverText = ValTheme.ACCENT, BorderColor = Color.Transparent,
            };
        }

        /// <summary>
        /// Builds the control tree: toolbar (title, ⟳, window buttons), sidebar (pages and the
        /// dialogs), the content pages and the status strip. Runs again after a theme or language
        /// change, once the old controls are gone.
        /// </summary>
        private void BuildUI()
        {
            // The build uses at least the minimum width, so controls anchored from the right start
            // at valid positions even before the first resize.
            int w = Math.Max(ClientSize.Width, MinimumSize.Width);

            toolbar = new BufferedPanel { BackColor = ValTheme.ACCENT, Bounds = new Rectangle(0, 0, w, 60) };
            toolbar.Paint += (s, e) =>
            {
                AppIcon.DrawBadge(e.Graphics, new RectangleF(20, 14, 32, 32), ValTheme.ON_ACCENT, ValTheme.ACCENT, 8);
                using (SolidBrush b = new SolidBrush(ValTheme.ON_ACCENT)) e.Graphics.DrawString("RESSYNC", ValTheme.F13B, b, 62, 17);
            };
            btnMinimize = MakeWindowBtn("—");
            btnMinimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            btnMaximize = MakeWindowBtn(WindowState == FormWindowState.Maximized ? "❐" : "□");
            btnMaximize.Click += delegate { ToggleMaximize(); };
            btnClose = MakeWindowBtn("✕");
            btnClose.Click += delegate { Close(); };
            ValButton btnManual = MakeWindowBtn("⟳");
            // The refresh button is placed 46×3+54 = 192 px from the right edge, for example at x
            // = 928 in a 1120 px window. Its right anchor keeps that gap as the window resizes.
            btnManual.Location = new Point(w - 46 * 3 - 54, 14);
            btnManual.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnManual.Click += delegate { ManualResRoutine(); };
            // A new ToolTip is created on every build, including rebuilds after a theme or
            // language change.
            new ToolTip().SetToolTip(btnManual, Lang.T("手动指定游戏分辨率", "Set game resolution", "手動指定遊戲解析度", "ゲーム解像度を手動設定", "게임 해상도 수동 설정", "Définir la résolution du jeu", "Spielauflösung setzen", "Fijar resolución del juego", "Задать разрешение игры"));
            toolbar.Controls.AddRange(new Control[] { btnManual, btnMinimize, btnMaximize, btnClose });
            AttachWindowDrag(toolbar);
            Controls.Add(toolbar);

            sidebar = new BufferedPanel { BackColor = ValTheme.BG_DARK };
            // There are two page buttons, index 0 Overview and index 1 Tools, matching the values
            // SwitchPage and activePage use.
            sideNav = new ValButton[2];
            string[] pages = { Lang.T("概览", "Overview", "概覽", "概要", "개요", "Aperçu", "Übersicht", "Resumen", "Обзор"), Lang.T("工具", "Tools", "工具", "ツール", "도구", "Outils", "Werkzeuge", "Herramientas", "Инструменты") };
            for (int i = 0; i < pages.Length; i++)
            {
                // The loop variable is copied so each click handler captures its own page index
                // rather than the shared counter.
                int page = i;
                sideNav[i] = MakeSideBtn(pages[i], true);
                // The page buttons sit at y = 16 and 60, and the dialog entries below start at
                // 120.
                sideNav[i].Location = new Point(12, 16 + i * 44);
                sideNav[i].Click += delegate { SwitchPage(page); };
                sidebar.Controls.Add(sideNav[i]);
            }
            var entries = new Tuple<string, Action>[]
            {
                Tuple.Create(Lang.T("工具箱", "Toolbox", "工具箱", "ツールボックス", "도구 상자", "Boîte à outils", "Werkzeugkasten", "Caja de herramientas", "Инструментарий"), (Action)ShowToolbox),
                Tuple.Create(Lang.T("设置", "Settings", "設定", "設定", "설정", "Paramètres", "Einstellungen", "Ajustes", "Настройки"), (Action)ShowSettings),
                Tuple.Create(Lang.T("常见问题", "FAQ", "常見問題", "よくある質問", "자주 묻는 질문", "FAQ", "FAQ", "Preguntas", "Вопросы"), (Action)(() => { using (var f = new FaqForm()) f.ShowDialog(this); })),
                Tuple.Create(Lang.T("帮助", "Help", "說明", "ヘルプ", "도움말", "Aide", "Hilfe", "Ayuda", "Помощь"), (Action)ShowHelp),
                Tuple.Create(Lang.T("关于", "About", "關於", "情報", "정보", "À propos", "Über", "Acerca de", "О программе"), (Action)ShowAbout),
                Tuple.Create(Lang.CurrentName, (Action)ShowLangMenu),
            };
            for (int i = 0; i < entries.Length; i++)
            {
                ValButton b = MakeSideBtn(entries[i].Item1, false);
                // The six entries are spaced 42 px apart: y = 120, 162, 204, 246, 288 and 330.
                b.Location = new Point(12, 120 + i * 42);
                Action act = entries[i].Item2;
                // A failing dialog is logged instead of letting the exception escape the click
                // handler.
                b.Click += delegate { try { act(); } catch (Exception ex) { DiagnosticsLog.Exception("Sidebar", ex); } };
                sidebar.Controls.Add(b);
            }
            Controls.Add(sidebar);

            contentPanel = new BufferedPanel { BackColor = Color.Transparent };
            Controls.Add(contentPanel);
            BuildContent();

            // The status strip shows the last status message if one exists, so a rebuild keeps the
            // current status instead of resetting to Ready.
            lblStatus = new Label { AutoSize = false, BackColor = ValTheme.BG_DARK, ForeColor = ValTheme.TEXT_DIM, Font = ValTheme.F9, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0), Text = "●  " + (lastStatusMsg ?? Lang.T("就绪", "Ready", "就緒", "準備完了", "준비됨", "Prêt", "Bereit", "Listo", "Готово")) };
            Controls.Add(lblStatus);
            // This runs after the buttons exist, so the highlight matches activePage after a
            // rebuild.
            UpdateSideNav();
            UpdateSyncMaster();
        }

        private void UpdateSideNav()
        {
            // Called before BuildUI has run, or while controls are being torn down for a rebuild,
            // it skips null and disposed buttons instead of failing.
            if (sideNav == null) return;
            for (int i = 0; i < sideNav.Length; i++)
            {
                ValButton b = sideNav[i];
                if (b == null || b.IsDisposed) continue;
                bool on = i == activePage;
                b.NormalBg = on ? ValTheme.ACCENT : Color.Transparent;
                b.HoverBg = on ? ValTheme.ACCENT_HOVER : ValTheme.BTN_HOVER;
                b.NormalText = on ? ValTheme.ON_ACCENT : ValTheme.TEXT;
                b.HoverText = on ? ValTheme.ON_ACCENT : ValTheme.ACCENT;
                b.Invalidate();
            }
        }

        /// <summary>Picks a language from the menu, saves it and rebuilds every text, the tray's too.</summary>
        private void ShowLangMenu()
        {
            LangType? picked;
            // The menu is opened at client point (196, 300), converted to screen coordinates.
            // Picked stays null when the menu closes without a choice.
            using (var menu = new LangMenuForm(PointToScreen(new Point(196, 300))))
            {
                menu.ShowDialog(this);
                picked = menu.Picked;
            }
            // Dismissing the menu or choosing the current language changes nothing, so there is no
            // rebuild.
            if (picked == null || picked.Value == Lang.Current) return;
            Lang.Current = picked.Value;
            BetaUI.PersistLang();
            if (trayIcon != null)
            {
                // The tray icon is only recreated if one already exists, so its menu texts are
                // rebuilt in the new language. The old icon is hidden before disposal.
                trayIcon.Visible = false; trayIcon.Dispose(); trayIcon = null;
                EnsureTrayIcon();
            }
            RebuildVisualsCore();
            // The toolbox is rebuilt in the new language when next opened, as after a theme change.
            try { if (_toolbox != null && !_toolbox.IsDisposed) _toolbox.Dispose(); } catch { }
            _toolbox = null;
        }

        private void ToggleMaximize()
        {
            if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
            else
            {
                // A borderless form maximizes over the whole screen by default. Bounding it to the
                // working area of the screen it is on keeps the taskbar visible.
                MaximizedBounds = Screen.FromControl(this).WorkingArea;
                WindowState = FormWindowState.Maximized;
            }
            // The glyph shows the action available next: restore (❐) while maximized, maximize (□)
            // otherwise.
            if (btnMaximize != null) btnMaximize.Text = WindowState == FormWindowState.Maximized ? "❐" : "□";
            PositionToolbarButtons();
        }

        /// <summary>
        /// Turns auto sync on or off and updates the button and tray. A user's toggle is saved; the
        /// exit path (OnFormClosing, after _forceClose or with the window hidden) is not, so the
        /// saved choice survives closing.
        /// </summary>
        private void SetAutoSyncState(bool on)
        {
            autoSync = on;
            UpdateSyncMaster();
            try { UpdateTrayMenu(); } catch { }
            // Saving only happens while the window is visible, not force-closing and not disposed,
            // so state changes made on the exit path leave the saved setting as the user last
            // chose it.
            if (Visible && !_forceClose && !IsDisposed) SaveAppSettings();
        }

        // ---- global hotkeys ----
        private const int WM_HOTKEY = 0x0312, HOTKEY_SWITCH = 1, HOTKEY_RESTORE = 2;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private void RegisterGlobalHotkeys()
        {
            // Registration is skipped when hotkeys are disabled or no handle exists yet. The
            // HandleCreated subscription covers the second case.
            if (!AppRuntime.HotkeyEnabled || !IsHandleCreated) return;
            try
            {
                // Keys are registered with no modifiers. A disallowed configured key falls back to
                // F9 (0x78) for switch and F10 (0x79) for restore. A refused registration, for
                // example when another program already holds the key, is only logged, and the
                // other hotkey is still tried.
                if (!RegisterHotKey(Handle, HOTKEY_SWITCH, 0, (uint)SafeVk(AppRuntime.HotkeySwitchVk, 0x78)))
                    DiagnosticsLog.Warn("热键注册失败: " + VkToText(SafeVk(AppRuntime.HotkeySwitchVk, 0x78)));
                if (!RegisterHotKey(Handle, HOTKEY_RESTORE, 0, (uint)SafeVk(AppRuntime.HotkeyRestoreVk, 0x79)))
                    DiagnosticsLog.Warn("热键注册失败: " + VkToText(SafeVk(AppRuntime.HotkeyRestoreVk, 0x79)));
            }
            catch (Exception ex) { DiagnosticsLog.Warn("热键不可用: " + ex.Message); }
        }

        private void UnregisterGlobalHotkeys()
        {
            if (!IsHandleCreated) return;
            try { UnregisterHotKey(Handle, HOTKEY_SWITCH); UnregisterHotKey(Handle, HOTKEY_RESTORE); } catch { }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY)
            {
                // wParam holds the id the hotkey was registered with, which selects the switch or
                // the restore action.
                int id = m.WParam.ToInt32();
                if (id == HOTKEY_SWITCH) DoSwitch();
                else if (id == HOTKEY_RESTORE) DoRestore();
                // Hotkey messages are handled here and not passed to the base WndProc.
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Any key the settings form does not accept is replaced by the given default.
        /// </summary>
        private int SafeVk(int vk, int fallbackVk) { return SettingsForm.HotkeyAllowed(vk) ? vk : fallbackVk; }

        private string VkToText(int vk) { return SettingsForm.VkDisplayName(vk); }
    }
}
