/*
 * These MainForm members run the game side of the window. They fade status and label colours with
 * short timers. They watch the game's settings file and the launcher's files so the UI refreshes
 * when those change. They let the user pick a game from a popup and switch to it. They also record
 * and restore the desktop resolution. File watcher events arrive off the UI thread, are throttled
 * by timestamp fields, and are posted to the UI thread with BeginInvoke before any control is
 * touched. A game switch restores the saved desktop mode, resets per-game sync state, clears
 * GameDetector caches, re-points the config watcher and then refreshes everything. The original
 * resolution comes from backupFile or the live mode via InitOriginalResolution, and
 * RecoverPendingSwitch uses it to undo a switch left from an earlier run.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

namespace ResSync
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Fades lblStatus from TEXT to TEXT_DIM over 850 ms, ticking every 15 ms. Any fade already
        /// running on the shared statusFlashTimer is stopped and disposed first, so repeated calls
        /// restart the fade instead of stacking timers.
        /// </summary>
        private void AnimateStatusFlash() {
            try {
                if (statusFlashTimer != null) { statusFlashTimer.Stop(); statusFlashTimer.Dispose(); statusFlashTimer = null; }
                if (lblStatus == null || lblStatus.IsDisposed) return;
                var sw = Stopwatch.StartNew();
                statusFlashTimer = new Timer { Interval = 15 };
                statusFlashTimer.Tick += (s, e) => {
                    try {
                        // p is the elapsed fraction of the fade, for example 425 ms gives 0.5. It
                        // can pass 1 on the last tick before the stop check below runs.
                        double p = sw.ElapsedMilliseconds / 850.0;
                        double b = UIAnim.EaseOut(p);
                        lblStatus.ForeColor = UIAnim.Lerp(ValTheme.TEXT, ValTheme.TEXT_DIM, b);
                    } catch {}
                    // The last tick sets the exact end colour, because timer jitter means the
                    // eased value there is not exactly 1. It also clears the field so the next
                    // call finds no running fade.
                    if (sw.ElapsedMilliseconds >= 850) {
                        try { lblStatus.ForeColor = ValTheme.TEXT_DIM; } catch {}
                        try { statusFlashTimer.Stop(); statusFlashTimer.Dispose(); } catch {}
                        statusFlashTimer = null; sw.Stop();
                    }
                };
                statusFlashTimer.Start();
            } catch {}
        }
        /// <summary>
        /// Uses the same fade as the status label, from flashColor to normalColor over 620 ms, but
        /// each call owns a local timer. Overlapping calls on one label therefore each write
        /// ForeColor until their own timer ends.
        /// </summary>
        private void FlashLabel(Label lbl, Color flashColor, Color normalColor) {
            if (lbl == null || lbl.IsDisposed) return;
            try {
                var sw = Stopwatch.StartNew();
                var t = new Timer { Interval = 15 };
                t.Tick += (s, e) => {
                    try {
                        double p = sw.ElapsedMilliseconds / 620.0;
                        double b = UIAnim.EaseOut(p);
                        lbl.ForeColor = UIAnim.Lerp(flashColor, normalColor, b);
                    } catch {}
                    if (sw.ElapsedMilliseconds >= 620.0) {
                        try { lbl.ForeColor = normalColor; } catch {}
                        try { t.Stop(); t.Dispose(); } catch {}
                        sw.Stop();
                    }
                };
                t.Start();
            } catch {}
        }

        /// <summary>
        /// Replaces the watcher on the current profile's settings file. Events are disabled before
        /// disposal so no handler fires during teardown. If ScanConfigPath returns null or empty,
        /// configWatcher stays null. SwitchGame and RefreshAll call this again, so the watched
        /// folder follows the current game.
        /// </summary>
        private void SetupConfigWatcher()
        {
            try
            {
                if (configWatcher != null)
                {
                    configWatcher.EnableRaisingEvents = false;
                    configWatcher.Dispose();
                    configWatcher = null;
                }
                string scanPath = GameDetector.ScanConfigPath();
                if (!string.IsNullOrEmpty(scanPath))
                {
                    string dir = Path.GetDirectoryName(scanPath);
                    // Only the directory of the scanned path is used; the filter is always the
                    // fixed name GameUserSettings.ini. FileName in NotifyFilter is what lets
                    // Created and Renamed fire, while Size and LastWrite drive Changed.
                    configWatcher = new FileSystemWatcher(dir, "GameUserSettings.ini");
                    configWatcher.IncludeSubdirectories = false;
                    configWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                    configWatcher.Changed += OnConfigChanged;
                    configWatcher.Created += OnConfigChanged;
                    configWatcher.Renamed += OnConfigChanged;
                    configWatcher.EnableRaisingEvents = true;
                }
            }
            catch { }
        }

        private void OnConfigChanged(object sender, FileSystemEventArgs e)
        {
            if (this.IsDisposed || this.Disposing) return;
            // One save often raises several events, so any event within 300 ms of the last
            // accepted one is dropped. For example, events at 0, 120 and 350 ms cause refreshes at
            // 0 and 350 only.
            if ((DateTime.Now - lastConfigChange).TotalMilliseconds < 300) return;
            lastConfigChange = DateTime.Now;
            try
            {
                // BeginInvoke needs a window handle, so that is checked here. The queued action
                // checks disposal again because the form may close between posting and running.
                if (this.IsDisposed || !this.IsHandleCreated) return;
                this.BeginInvoke(new Action(() => {
                    if (this.IsDisposed) return;
                    try { RefreshStatus(); } catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Creates up to three watchers, each only while its field is null and its folder exists. A
        /// later call adds folders that have appeared since, without duplicating existing watchers.
        /// All three feed OnAccountFileChanged.
        /// </summary>
        private void SetupAccountWatchers()
        {
            try
            {
                if (accountWatcherAclos == null)
                {
                    string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ACLOS", "logs");
                    if (Directory.Exists(logDir))
                    {
                        // This watcher follows one log file under the roaming AppData folder. Only
                        // content changes and creation are observed, not deletion.
                        accountWatcherAclos = new FileSystemWatcher(logDir, "main.log");
                        accountWatcherAclos.NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite;
                        accountWatcherAclos.Changed += OnAccountFileChanged;
                        accountWatcherAclos.Created += OnAccountFileChanged;
                        accountWatcherAclos.EnableRaisingEvents = true;
                    }
                }
                if (accountWatcherRiot == null)
                {
                    string configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Riot Games", "Riot Client", "Config");
                    if (Directory.Exists(configDir))
                    {
                        // This watcher alone also handles Deleted, so the lockfile disappearing
                        // triggers a refresh just as its creation does.
                        accountWatcherRiot = new FileSystemWatcher(configDir, "lockfile");
                        accountWatcherRiot.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                        accountWatcherRiot.Changed += OnAccountFileChanged;
                        accountWatcherRiot.Created += OnAccountFileChanged;
                        accountWatcherRiot.Deleted += OnAccountFileChanged;
                        accountWatcherRiot.EnableRaisingEvents = true;
                    }
                }
                if (accountWatcherRiotLog == null)
                {
                    string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Riot Games", "Riot Client", "Logs", "Riot Client Logs");
                    if (Directory.Exists(logDir))
                    {
                        // Any .log file in the client log folder counts, so rotation to a new log
                        // file raises Created.
                        accountWatcherRiotLog = new FileSystemWatcher(logDir, "*.log");
                        accountWatcherRiotLog.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                        accountWatcherRiotLog.Changed += OnAccountFileChanged;
                        accountWatcherRiotLog.Created += OnAccountFileChanged;
                        accountWatcherRiotLog.EnableRaisingEvents = true;
                    }
                }
            }
            catch { }
        }

        private void OnAccountFileChanged(object sender, FileSystemEventArgs e)
        {
            if (this.IsDisposed || this.Disposing) return;
            // Uses the same throttle as the config watcher but with a 500 ms window. Accepted
            // events clear the player-name cache before RefreshPlayerName runs, so the new name is
            // not served from stale cache.
            if ((DateTime.Now - lastAccountFileChange).TotalMilliseconds < 500) return;
            lastAccountFileChange = DateTime.Now;
            try
            {
                if (this.IsDisposed || !this.IsHandleCreated) return;
                this.BeginInvoke(new Action(() => {
                    if (this.IsDisposed) return;
                    try { GameDetector.InvalidatePlayerNameCache(); RefreshPlayerName(); } catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Acts as a toggle: if a menu is already open, this call closes it and returns. Otherwise
        /// it opens a new popup just below the anchor.
        /// </summary>
        private void ShowGameMenu(Control anchor)
        {
            try
            {
                if (anchor == null || anchor.IsDisposed) return;
                var workArea = Screen.FromControl(this).WorkingArea;
                int pw = 210;
                // Allows 8 px padding above and below plus one STATUS_H row per profile. With 10
                // profiles and a STATUS_H of 30, ph = 8 + 300 + 8 = 316.
                int ph = 8 + GameProfiles.All.Length * STATUS_H + 8;
                Point p = anchor.PointToScreen(new Point(0, anchor.Height + 2));
                int x = p.X;
                int y = p.Y;
                // If the popup would end within 4 px of the work-area bottom, it flips above the
                // anchor, with its top ph + 2 px above the anchor's top. Overflow on the right
                // shifts it left so it ends 4 px inside the edge.
                if (y + ph > workArea.Bottom - 4) { y = anchor.PointToScreen(new Point(0, -ph - 2)).Y; }
                if (x + pw > workArea.Right - 4) { x = workArea.Right - pw - 4; }
                if (_gameMenu != null && !_gameMenu.IsDisposed) {
                    try { _gameMenu.Close(); } catch {}
                    _gameMenu = null;
                    return;
                }
                var popupMenu = new GameMenuForm(new Point(x, y));
                // _gameMenu is cleared first so the next click opens a fresh menu. A negative
                // Picked means nothing was chosen. The switch is posted so it runs after the close
                // completes, and it runs inline only if posting throws.
                popupMenu.FormClosed += (s, e) => {
                    try {
                        try { popupMenu.Hide(); } catch { }
                        _gameMenu = null;
                        int picked = popupMenu.Picked;
                        if (picked >= 0) {
                            try { this.BeginInvoke(new Action(() => SwitchGame(picked, true))); } catch { SwitchGame(picked, true); }
                        }
                    } catch { }
                };
                popupMenu.Show();
                _gameMenu = popupMenu;
            }
            catch { }
        }

        /// <summary>
        /// Reselecting the current game is ignored unless promptCustomProcess is true, which lets
        /// the same entry reopen the process-name prompt. The restore below must run before the
        /// state reset, because it depends on hasSwitched.
        /// </summary>
        private void SwitchGame(int id, bool promptCustomProcess)
        {
            try
            {
                if (id < 0 || id >= GameProfiles.All.Length) return;
                if (id == GameProfiles.CurrentId && !promptCustomProcess) return;

                // Restore the previous game's resolution before changing the current game id.
                try {
                    // Only undoes a switch that auto-sync made and recorded. With auto-sync off,
                    // the desktop mode is left as it is.
                    if (autoSync && hasSwitched && originalResolution != null)
                        SafeChangeResolution(originalResolution.Width, originalResolution.Height, originalResolution.Frequency);
                } catch { }
                // After this reset the new game starts with no recorded switch, no sync history,
                // no mid-game hint shown and an unknown game size.
                hasSwitched = false;
                gameWasRunning = false;
                midGameHintShown = false;
                lastSyncTime = DateTime.MinValue;
                lastSyncFailed = false;
                lastGameW = 0; lastGameH = 0;

                GameProfiles.CurrentId = id;
                // The process-name dialog opens only for id 9 with prompting. Cancel keeps the
                // previous CustomProcess, but CurrentId has already changed either way.
                if (id == 9 && promptCustomProcess)
                {
                    using (var f = new TextInputForm(Lang.T("其他游戏", "Other game", "其他遊戲", "その他のゲーム", "기타 게임", "Autre jeu", "Anderes Spiel", "Otro juego", "Другая игра"), Lang.T("请输入游戏进程名（如 game.exe）", "Enter the game process name (e.g. game.exe)", "請輸入遊戲進程名（如 game.exe）", "ゲームのプロセス名を入力（例 game.exe）", "게임 프로세스 이름 입력 (예: game.exe)", "Entrez le nom du processus (ex. game.exe)", "Prozessname eingeben (z.B. game.exe)", "Introduce el proceso del juego (ej. game.exe)", "Введите имя процесса (напр. game.exe)"), GameProfiles.CustomProcess))
                    { if (f.ShowDialog(this) == DialogResult.OK) GameProfiles.CustomProcess = f.Value; }
                }
                // All GameDetector caches are cleared before the labels, layout and watcher are
                // updated, so those steps read the new profile rather than cached data from the
                // old one.
                GameDetector.InvalidateConfigCache();
                GameDetector.ResetConfigScanCache();
                GameDetector.InvalidatePlayerNameCache();
                GameDetector.ResetGameResolution();
                if (gameBtnLabel != null && !gameBtnLabel.IsDisposed) gameBtnLabel.Invalidate();
                // The badge depends on the current game, so repaint it too.
                if (badgePanel != null && !badgePanel.IsDisposed) badgePanel.Invalidate();
                UpdateGameNameLabel(); LayoutContent(); UpdateRegionLabel(); SaveAppSettings();
                // 配置监听换目录，强制重探
                try { SetupConfigWatcher(); } catch { }
                DetectionService.RequestRefresh();
                RefreshAll(); RefreshPlayerName();
                SetStatus(Lang.T("已切换游戏: ", "Game: ", "已切換遊戲: ", "ゲーム: ", "게임: ", "Jeu : ", "Spiel: ", "Juego: ", "Игра: ") + GameProfiles.DisplayName(GameProfiles.CurrentId));
            }
            catch { }
        }

        private void UpdateGameNameLabel()
        {
            try { if (lblGameName != null && !lblGameName.IsDisposed) lblGameName.Text = GameProfiles.DisplayName(GameProfiles.CurrentId); } catch { }
        }

        /// <summary>
        /// Maps 1 and 2 to fixed region labels. Every other value, including 0, reads as automatic.
        /// </summary>
        private static string RegionName(int r)
        {
            switch (r) { case 1: return Lang.T("亚服", "ASIA", "亞服", "アジア", "아시아", "Asie", "Asien", "Asia", "Азия"); case 2: return Lang.T("国服", "CN", "國服", "中国", "중국", "Chine", "China", "China", "Китай"); default: return Lang.T("自动", "AUTO", "自動", "自動", "자동", "Auto", "Auto", "Auto", "Авто"); }
        }
        /// <summary>
        /// Prefers the region seen on the running client. A result of 0 means none was found and
        /// falls back to LastResolvedRegion. Any exception yields 0, which RegionName shows as
        /// automatic.
        /// </summary>
        private static int DetectedRegion()
        {
            try { int d = GameDetector.DetectRunningRegion(); return d != 0 ? d : GameDetector.LastResolvedRegion; } catch { return 0; }
        }
        private void UpdateRegionLabel()
        {
            if (regionBtnLabel == null || regionBtnLabel.IsDisposed) return;
            // Region is a Valorant-only concept; hide the badge when running another game
            if (!GameProfiles.IsValorant) { regionBtnLabel.Visible = false; return; }
            regionBtnLabel.Visible = true;
            string t = RegionName(GameDetector.AccountRegion);
            // The label is only reassigned and repainted when its text actually changes, which
            // avoids a redraw on every refresh.
            if (regionBtnLabel.Text != t) { regionBtnLabel.Text = t; regionBtnLabel.Invalidate(); }
            // The tooltip is created once and reused. In automatic mode (AccountRegion 0) its text
            // carries the currently detected region, so it is rebuilt on each call. A fixed region
            // shows the click-cycle hint instead.
            try { if (_regionTip == null) _regionTip = new ToolTip(); _regionTip.SetToolTip(regionBtnLabel, GameDetector.AccountRegion == 0 ? Lang.T("自动：当前检测到 ", "Auto: currently detected ", "自動：目前偵測到 ", "自動：現在検出 ", "자동: 현재 감지 ", "Auto : détecté ", "Auto: erkannt ", "Auto: detectado ", "Авто: обнаружено ") + RegionName(DetectedRegion()) : Lang.T("固定使用该区域（点击循环：自动 → 亚服 → 国服）", "Fixed region (click cycles: Auto -> ASIA -> CN)", "固定使用該區域（點擊循環：自動 → 亞服 → 國服）", "このリージョンで固定（クリックで巡回）", "이 지역 고정(클릭 시 순환)", "Région fixe (clic : Auto → Asie → Chine)", "Feste Region (Klick wechselt)", "Región fija (clic para cambiar)", "Фиксированный регион (клик — переключение)")); } catch { }
        }

        private void RefreshPlayerName()
        {
            if (lblPlayer == null || lblPlayer.IsDisposed) return;
            if (lblGameName != null && !lblGameName.IsDisposed) lblGameName.Text = GameProfiles.DisplayName(GameProfiles.CurrentId);
            // Non-Valorant games have no player login; clear the stored name and
            // only show whether the game is running
            if (!GameProfiles.IsValorant)
            {
                // Clearing currentPlayerName matters because UpdateLauncherStatus treats any
                // non-empty name as logged in. With an empty name and false passed in, the
                // launcher label reads closed.
                currentPlayerName = "";
                var nsnap = DetectionService.Current;
                bool gameUp = nsnap != null && nsnap.GameRunning;
                lblPlayer.Text = gameUp ? Lang.T("游戏运行中 · 分辨率同步可用", "Game running - sync ready", "遊戲運行中 · 解析度同步可用", "ゲーム実行中 · 同期可能", "게임 실행 중 · 동기화 가능", "Jeu en cours - sync prêt", "Spiel läuft - Sync bereit", "Juego en curso - sync listo", "Игра запущена - синхр. готова") : Lang.T("等待游戏启动", "Waiting for game", "等待遊戲啟動", "ゲームの起動を待機", "게임 시작 대기", "En attente du jeu", "Warte auf Spiel", "Esperando al juego", "Ожидание игры");
                lblPlayer.ForeColor = gameUp ? ValTheme.GREEN : ValTheme.TEXT_DIM;
                UpdateLauncherStatus(false);
                return;
            }
            // 登录态由 DetectionService 解析，这里只读快照
            var snap = DetectionService.Current;
            // A null snapshot leaves every label with its previous text.
            if (snap != null)
            {
                string pname = snap.PlayerName;
                if (!string.IsNullOrEmpty(pname)) { currentPlayerName = pname; lblPlayer.Text = pname; lblPlayer.ForeColor = ValTheme.TEXT; }
                else { currentPlayerName = ""; lblPlayer.Text = Lang.T("当前未登录", "Not logged in", "目前未登入", "未ログイン", "로그인되지 않음", "Non connecté", "Nicht angemeldet", "No has iniciado sesión", "Не в сети"); lblPlayer.ForeColor = ValTheme.TEXT_DIM; }
                UpdateLauncherStatus(snap.LauncherRunning);
            }
        }
        /// <summary>
        /// A stored name shows logged in (green) even if the launcher is reported closed. A running
        /// launcher with no name shows not logged in (yellow), and neither case shows closed. A
        /// null argument queries IsLauncherRunning directly. For example, true with an empty name
        /// gives yellow.
        /// </summary>
        private void UpdateLauncherStatus(bool? launcherState = null)
        {
            if (lblLauncherVal == null || lblLauncherVal.IsDisposed) return;
            try
            {
                bool launcherRunning = launcherState ?? GameDetector.IsLauncherRunning();
                bool accountAvailable = launcherRunning || !string.IsNullOrEmpty(currentPlayerName);
                bool loggedIn = !string.IsNullOrEmpty(currentPlayerName);
                if (accountAvailable)
                {
                    if (loggedIn)
                    {
                        lblLauncherVal.Text = Lang.T("已登录", "Logged in", "已登入", "ログイン中", "로그인됨", "Connecté", "Angemeldet", "Con sesión", "Вход выполнен");
                        lblLauncherVal.ForeColor = ValTheme.GREEN;
                    }
                    else
                    {
                        lblLauncherVal.Text = Lang.T("未登录", "Not logged in", "未登入", "未ログイン", "로그인 안 됨", "Non connecté", "Nicht angemeldet", "Sin sesión", "Без входа");
                        lblLauncherVal.ForeColor = ValTheme.YELLOW;
                    }
                }
                else
                {
                    lblLauncherVal.Text = Lang.T("未开启", "CLOSED", "未開啟", "未起動", "실행 안 됨", "Fermé", "Geschlossen", "Cerrado", "Закрыто");
                    lblLauncherVal.ForeColor = ValTheme.TEXT_DIM;
                }
            } catch { }
        }

        /// <summary>
        /// switchPendingFile marks a game-resolution switch that was not undone. If the game is
        /// still running, the marker stays and hasSwitched is set so the normal restore can run
        /// later. This needs originalResolution, so it only acts after InitOriginalResolution has
        /// set it.
        /// </summary>
        private void RecoverPendingSwitch()
        {
            try {
                if (!File.Exists(switchPendingFile) || originalResolution == null) return;
                bool running = false;
                // The Process object only proves the game exists, so it is disposed at once.
                try { Process p = GameDetector.GetGameProcess(); if (p != null) { running = true; try { p.Dispose(); } catch { } } } catch { }
                if (running) { hasSwitched = true; return; }
                // The marker is deleted before the restore is tried, so a failing restore is not
                // retried from it on the next start.
                File.Delete(switchPendingFile);
                DisplayMode cur = DisplayApi.GetCurrentMode();
                if (cur == null) return;
                // Only width and height are compared, so a mode that differs only in refresh rate
                // is left alone.
                if (cur.Width == originalResolution.Width && cur.Height == originalResolution.Height) return;
                DiagnosticsLog.Warn("检测到上次异常退出时停留在游戏分辨率，正在还原: " + cur.Width + "x" + cur.Height + " → " + originalResolution.Width + "x" + originalResolution.Height);
                SafeChangeResolution(originalResolution.Width, originalResolution.Height, originalResolution.Frequency);
            } catch { }
        }

        /// <summary>
        /// Does nothing once a value is set. The backup holds "width,height[,hz]", for example
        /// "1920,1080,144". Entries with a width under 1280 or a non-positive height are rejected,
        /// and the file is deleted.
        /// </summary>
        private void InitOriginalResolution()
        {
            if (originalResolution != null) return;
            try
            {
                if (File.Exists(backupFile))
                {
                    string[] parts = File.ReadAllText(backupFile).Split(',');
                    if (parts.Length >= 2)
                    {
                        int hz = 0;
                        int w, h;
                        if (int.TryParse(parts[0], out w) && int.TryParse(parts[1], out h) && w >= 1280 && h > 0)
                        {
                            // A missing or unparsable third field leaves hz at 0, so
                            // "1920,1080,abc" gives Frequency 0.
                            if (parts.Length > 2) int.TryParse(parts[2], out hz);
                            originalResolution = new DisplayMode { Width = w, Height = h, Frequency = hz };
                            GameDetector.SetOriginalDesktopResolution(w, h);
                            return;
                        }
                    }
                    try { File.Delete(backupFile); } catch { }
                }
                // A live mode is accepted under the same bounds and written as the backup. Because
                // the file is read first, later starts reuse this first recorded mode even if the
                // screen is at game resolution then.
                DisplayMode cur = DisplayApi.GetCurrentMode();
                if (cur != null && cur.Width >= 1280 && cur.Height > 0)
                {
                    originalResolution = cur;
                    GameDetector.SetOriginalDesktopResolution(cur.Width, cur.Height);
                    try { File.WriteAllText(backupFile, cur.Width + "," + cur.Height + "," + cur.Frequency); } catch { }
                    return;
                }
                // Last resort when neither the file nor the live mode passes the check: the live
                // mode still, which the monitor surely supports, and a fixed mode only when there
                // is none. It is not written to the backup, so a valid mode can be recorded on the
                // next start.
                originalResolution = cur != null && cur.Width > 0 && cur.Height > 0 ? cur : new DisplayMode { Width = 2560, Height = 1440, Frequency = 300 };
                GameDetector.SetOriginalDesktopResolution(originalResolution.Width, originalResolution.Height);
            }
            catch { originalResolution = new DisplayMode { Width = 2560, Height = 1440, Frequency = 300 }; }
        }

        /// <summary>
        /// For a running game, the measured window size overrides the config-file values, and
        /// Source is taken from LastSource when it is set.
        /// </summary>
        private void RefreshAll()
        {
            try
            {
                if (originalResolution == null) InitOriginalResolution();
                GameConfig cfg = GameDetector.ReadConfig();
                Process gp = GameDetector.GetGameProcess();
                bool running = (gp != null);
                if (gp != null) { try { gp.Dispose(); } catch { } }
                if (running)
                {
                    DisplayMode gameRes = GameDetector.GetGameWindowResolution();
                    if (gameRes != null)
                    {
                        cfg.Width = gameRes.Width;
                        cfg.Height = gameRes.Height;
                        if (!string.IsNullOrEmpty(GameDetector.LastSource)) cfg.Source = GameDetector.LastSource;
                    }
                }
                // If no positive size was found, the config is read a second time. A usable result
                // there is labelled as coming from the config file.
                if (cfg.Width <= 0 || cfg.Height <= 0)
                {
                    GameConfig fbCfg = GameDetector.ReadConfig();
                    if (fbCfg.Width > 0 && fbCfg.Height > 0) { cfg.Width = fbCfg.Width; cfg.Height = fbCfg.Height; cfg.Source = Lang.T("配置文件", "Config", "設定", "設定ファイル", "설정 파일", "Fichier de config", "Konfigurationsdatei", "Archivo de config", "Файл конфигурации"); }
                }
                // The size is stored even when zero, so a failed detection also clears the
                // previous game's size.
                lastGameW = cfg.Width; lastGameH = cfg.Height;
                if (cfg.Width <= 0 || cfg.Height <= 0) { SetStatus(Lang.T("警告: 未检测到游戏分辨率，请先启动游戏或手动指定配置路径", "WARNING: Game resolution not detected, launch game or set config path", "警告: 未檢測到遊戲解析度，請先啟動遊戲或手動指定設定路徑", "警告: ゲーム解像度が検出されません。ゲームを起動するか、設定パスを手動で指定してください。", "경고: 게임 해상도가 감지되지 않았습니다. 게임을 시작하거나 설정 경로를 수동으로 지정하세요", "AVERTISSEMENT : Résolution du jeu non détectée, lancez le jeu ou définissez le chemin de config", "WARNUNG: Spielauflösung nicht erkannt, Spiel starten oder Config-Pfad festlegen", "ADVERTENCIA: Resolución del juego no detectada, inicia el juego o establece la ruta de config", "ПРЕДУПРЕЖДЕНИЕ: Разрешение игры не обнаружено, запустите игру или укажите путь к конфигу")); }
                RefreshStatus();
                // The config watcher is recreated on every refresh, so a settings path that
                // appears later starts being watched.
                SetupConfigWatcher();
            }
            catch (Exception ex) { SetStatus(Lang.T("错误: ", "Error: ", "錯誤: ", "エラー", "오류: ", "Erreur : ", "Fehler: ", "Error: ", "Ошибка: ") + ex.Message); }
        }

        /// <summary>
        /// Fills the value labels with cheap data before detection finishes: the live desktop mode,
        /// and the saved original mode with its aspect ratio and refresh rate. The game, process
        /// and launcher fields get a placeholder until real results arrive.
        /// </summary>
        private void PrimeInitialDisplay()
        {
            try
            {
                if (lblDeskVal != null)
                {
                    DisplayMode cur = DisplayApi.GetCurrentMode();
                    if (cur != null)
                    {
                        lblDeskVal.Text = cur.Width + " × " + cur.Height;
                        lblDeskVal.ForeColor = ValTheme.TEXT;
                    }
                }
                if (lblOriginalVal != null && originalResolution != null)
                {
                    lblOriginalVal.Text = originalResolution.Width + " × " + originalResolution.Height + GetAspectRatio(originalResolution.Width, originalResolution.Height) + " @ " + originalResolution.Frequency + "Hz";
                    lblOriginalVal.ForeColor = ValTheme.GREEN;
                }
                string searching = Lang.T("检测中…", "Detecting…", "檢測中…", "検出中…", "확인 중…", "Détection…", "Erkennung…", "Detectando…", "Поиск…");
                if (lblGameVal != null)
                {
                    lblGameVal.Text = searching;
                    lblGameVal.ForeColor = ValTheme.TEXT_DIM;
                }
                if (lblGameProcVal != null)
                {
                    lblGameProcVal.Text = searching;
                    lblGameProcVal.ForeColor = ValTheme.TEXT_DIM;
                }
                if (lblModeVal != null)
                {
                    lblModeVal.Text = "—";
                    lblModeVal.ForeColor = ValTheme.TEXT_DIM;
                }
                if (lblLauncherVal != null)
                {
                    lblLauncherVal.Text = searching;
                    lblLauncherVal.ForeColor = ValTheme.TEXT_DIM;
                }
            }
            catch { }
        }
    }
}
