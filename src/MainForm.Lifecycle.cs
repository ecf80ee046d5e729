/*
 * Manages the main window's closing path and its periodic monitoring loop. OnFormClosing can keep
 * the process alive in the tray, ask the user once how to close, or cancel and hand off to
 * PlayCloseAnimation. That method sets _forceClose and posts Close(), so a second pass runs
 * cleanup: it puts back the desktop mode that was switched, stops detection, and disposes the
 * timers, watchers and tray icon. UpdateTimer_Tick reads the DetectionService snapshot on each
 * tick. Under autoSync it switches the desktop to the game's resolution, restores
 * originalResolution after the game is gone, and queues background scans for a running game.
 * HealthCheckTimer_Tick restarts updateTimer when lastTimerTick goes stale, and the deferred
 * methods sleep on their calling thread before posting startup work to the UI thread with
 * BeginInvoke.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ResSync
{
    public partial class MainForm
    {
        static readonly string AppDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ResSync");
        public static bool SplashDriving = false;

        /// <summary>
        /// A user close can pass through here twice: the first pass cancels and either hides to the
        /// tray or posts a new Close(), and the second pass, with _forceClose set, skips every
        /// branch and runs the cleanup below.
        /// </summary>
        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            // Runs before any branch decides whether the close goes ahead, so it also runs on
            // passes that are then cancelled; a failure is swallowed so closing is never blocked
            // by it.
            try { UnregisterGlobalHotkeys(); } catch { }

            // _forceClose is set by PlayCloseAnimation, so the Close() it posts goes straight to
            // cleanup.
            if (!_forceClose)
            {
                // trayExplicitExit is one-shot: it skips both the remembered tray choice and the
                // dialog for this close only, and execution continues to the animation check.
                if (trayExplicitExit)
                {
                    // Resetting the flag here means a later window close goes through the tray
                    // logic again.
                    trayExplicitExit = false; // fall through to dispose
                }
                else if (exitToTrayChoice == true && e.CloseReason == System.Windows.Forms.CloseReason.UserClosing)
                {
                    // Cancelling keeps the process alive. The bounds are stored before minimizing
                    // so the window can be restored to its normal size and position, and saved, as
                    // the choice below does, so a later exit from the tray keeps the position.
                    e.Cancel = true;
                    SaveAppSettings();
                    _lastNormalBounds = Bounds;
                    WindowState = System.Windows.Forms.FormWindowState.Minimized;
                    ShowInTaskbar = false;
                    EnsureTrayIcon();
                    return;
                }
                else if (e.CloseReason == System.Windows.Forms.CloseReason.UserClosing && !exitToTrayChoice.HasValue)
                {
                    // The dialog is shown only while exitToTrayChoice has no value, so once the
                    // user picks either option and it is saved, later user closes follow the
                    // stored choice without asking.
                    using (ChoiceDialog dlg = new ChoiceDialog(
                        Lang.T("选择关闭方式", "Choose Close Action", "選擇關閉方式", "閉じる方法を選択", "닫기 방식 선택", "Choisir l'action", "Schließaktion wählen", "Elegir acción", "Выберите действие"),
                        Lang.T("请选择关闭程序的方式", "Please choose how to close the program", "請選擇關閉程式的方式", "プログラムを閉じる方法を選択してください", "프로그램을 닫는 방법을 선택하세요.", "Veuillez choisir comment fermer le programme", "Bitte wählen Sie, wie das Programm geschlossen werden soll", "Elija cómo cerrar el programa", "Выберите, как закрыть программу"),
                        Lang.T("最小化到系统托盘", "Minimize to Tray", "最小化到系統托盤", "タスクトレイに最小化", "시스템 트레이로 최소화", "Réduire dans la barre d'état", "In die Taskleiste minimieren", "Minimizar a la bandeja", "Свернуть в трей"),
                        Lang.T("程序继续在后台运行，可随时恢复", "Keeps running in background, restore anytime", "程式繼續在背景執行，可隨時恢復", "バックグラウンドで実行を続け、いつでも復元可能", "백그라운드에서 계속 실행, 언제든지 복원 가능", "Continue à fonctionner en arrière-plan, restaurable à tout moment", "Läuft im Hintergrund weiter, jederzeit wiederherstellbar", "Sigue ejecutándose en segundo plano, restaurable en cualquier momento", "Продолжает работать в фоне, можно восстановить в любое время"),
                        Lang.T("直接退出程序", "Exit Program", "直接退出程式", "プログラムを終了", "프로그램 종료", "Quitter le programme", "Programm beenden", "Salir del programa", "Выйти из программы"),
                        Lang.T("完全关闭程序，释放所有资源", "Fully close, release all resources", "完全關閉程式，釋放所有資源", "プログラムを完全に閉じ、すべてのリソースを解放", "프로그램을 완전히 닫고 모든 리소스를 해제", "Fermer complètement, libérer toutes les ressources", "Vollständig schließen, alle Ressourcen freigeben", "Cerrar completamente, liberar todos los recursos", "Полностью закрыть, освободить все ресурсы")))
                    {
                        dlg.ShowDialog(this);
                        // Closing the dialog without picking an option cancels the whole close and
                        // leaves exitToTrayChoice null, so the dialog appears again on the next
                        // close.
                        if (dlg.Result == System.Windows.Forms.DialogResult.Cancel || dlg.Result == System.Windows.Forms.DialogResult.None)
                        {
                            e.Cancel = true;
                            return;
                        }
                        // Yes is the tray option: it records the choice and then takes the same
                        // minimize-to-tray steps as the remembered-choice branch above.
                        if (dlg.Result == System.Windows.Forms.DialogResult.Yes)
                        {
                            e.Cancel = true;
                            exitToTrayChoice = true;
                            SaveAppSettings();
                            _lastNormalBounds = Bounds;
                            WindowState = System.Windows.Forms.FormWindowState.Minimized;
                            ShowInTaskbar = false;
                            EnsureTrayIcon();
                            return;
                        }
                        // Any other result is treated as the exit option; it is stored as false
                        // and execution falls through to the animation check, so the form still
                        // closes through the posted second pass.
                        exitToTrayChoice = false;
                        SaveAppSettings();
                    }
                }

                // Only a user close of a visible, non-faded window (Opacity above 0.05) is
                // cancelled and re-issued through PlayCloseAnimation; closes for other reasons,
                // such as a Windows shutdown or an application exit call, go straight to cleanup
                // in this same pass.
                if (e.CloseReason == System.Windows.Forms.CloseReason.UserClosing && Visible && Opacity > 0.05)
                {
                    e.Cancel = true;
                    PlayCloseAnimation();
                    return;
                }
            }

            // Steps without their own try share this outer catch: an exception from one ends the
            // rest of the block, and base.OnFormClosing still runs afterwards.
            try
            {
                // The position is kept here, before auto sync is turned off, so the saved
                // autoSync stays the user's own.
                try { if (WindowState == System.Windows.Forms.FormWindowState.Normal) SaveAppSettings(); } catch { }
                try { SetAutoSyncState(false); } catch { }

                // Only a desktop mode this app switched is restored; originalResolution alone is
                // not enough, since hasSwitched is cleared whenever a restore has already
                // happened.
                if (hasSwitched && originalResolution != null)
                {
                    try
                    {
                        DisplayMode curMode = DisplayApi.GetCurrentMode();
                        if (curMode != null)
                        {
                            // Example: original 2560×1440@165 and current 1920×1080@60 gives
                            // resDiff true, so the original mode is set again.
                            bool resDiff = (curMode.Width != originalResolution.Width) || (curMode.Height != originalResolution.Height);
                            // A non-positive original frequency means it is not compared: original
                            // 1920×1080@0 against current 1920×1080@144 leaves the desktop
                            // unchanged.
                            bool freqDiff = originalResolution.Frequency > 0 && (curMode.Frequency != originalResolution.Frequency);
                            if (resDiff || freqDiff)
                                SafeChangeResolution(originalResolution.Width, originalResolution.Height, originalResolution.Frequency);
                        }
                        // Cleared even when no mode change was needed, but not when GetCurrentMode
                        // or SafeChangeResolution throws, because the catch skips this line.
                        hasSwitched = false;
                    }
                    catch { }
                }

                // Detection is stopped before updateTimer, the consumer of its snapshots, is
                // disposed.
                DetectionService.Stop();

                // Each object is nulled after disposal so these null checks skip it if this
                // cleanup is reached again.
                if (updateTimer != null)
                {
                    updateTimer.Stop();
                    updateTimer.Dispose();
                    updateTimer = null;
                }

                if (healthCheckTimer != null)
                {
                    healthCheckTimer.Stop();
                    healthCheckTimer.Dispose();
                    healthCheckTimer = null;
                }

                if (configWatcher != null)
                {
                    // Raising is switched off before Dispose so the watcher raises no further
                    // change events during teardown.
                    configWatcher.EnableRaisingEvents = false;
                    configWatcher.Dispose();
                    configWatcher = null;
                }

                // UpdateTimer_Tick recreates the account watchers whenever any of the three is
                // null, so all three follow the same disable, dispose and null order here.
                if (accountWatcherAclos != null) { accountWatcherAclos.EnableRaisingEvents = false; accountWatcherAclos.Dispose(); accountWatcherAclos = null; }
                if (accountWatcherRiot != null) { accountWatcherRiot.EnableRaisingEvents = false; accountWatcherRiot.Dispose(); accountWatcherRiot = null; }
                if (accountWatcherRiotLog != null) { accountWatcherRiotLog.EnableRaisingEvents = false; accountWatcherRiotLog.Dispose(); accountWatcherRiotLog = null; }

                if (trayIcon != null)
                {
                    // Visible is set to false before Dispose so the icon is taken out of the
                    // notification area at once.
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                    trayIcon = null;
                }

                // Stop skin-change fade timer.
                if (_skinFadeTimer != null)
                {
                    try { _skinFadeTimer.Stop(); _skinFadeTimer.Dispose(); } catch { }
                    _skinFadeTimer = null;
                }
            }
            catch { }

            // Reached on every pass that is not returned from early, including the cleanup pass,
            // and raises the FormClosing event for any subscribers.
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Sets _forceClose before posting Close() so OnFormClosing takes the cleanup path instead
        /// of cancelling again. Posted, because a Close() from inside OnFormClosing closes the form
        /// under Mono without raising FormClosing again, and the cleanup would never run.
        /// </summary>
        private void PlayCloseAnimation()
        {
            _forceClose = true;
            // If BeginInvoke throws, for example because the handle is gone, _forceClose stays
            // true and the next Close() goes directly to cleanup.
            try { BeginInvoke((Action)Close); } catch { }
        }

        /// <summary>
        /// Fills the client area with a vertical gradient from ValTheme.BG_DARK to ValTheme.BG. A
        /// zero-sized client area, as when minimized, returns early, because LinearGradientBrush
        /// rejects an empty rectangle.
        /// </summary>
        private void PaintBackground(object s, System.Windows.Forms.PaintEventArgs e)
        {
            try
            {
                if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
                using (LinearGradientBrush bgBrush = new LinearGradientBrush(ClientRectangle, ValTheme.BG_DARK, ValTheme.BG, 90f))
                {
                    e.Graphics.FillRectangle(bgBrush, ClientRectangle);
                }
            }
            catch { }
        }

        /// <summary>
        /// Sleeps 40 ms on the calling thread and then posts the watcher setup and the first
        /// refreshes to the UI thread. Nothing is posted if the form is disposed or has no handle
        /// yet.
        /// </summary>
        private void DeferredStartupInit()
        {
            try
            {
                Thread.Sleep(40);
                if (!IsDisposed && IsHandleCreated)
                {
                    BeginInvoke((Action)(() =>
                    {
                        // Each step has its own try, so a failure in one does not stop the others
                        // from running.
                        try { SetupAccountWatchers(); } catch { }
                        try { SetupConfigWatcher(); } catch { }
                        try { RefreshAll(); } catch { }
                        try { RefreshPlayerName(); } catch { }
                    }));
                }
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as DeferredStartupInit with a 600 ms delay, so PrimeToolbox is posted after
        /// the startup refresh work.
        /// </summary>
        private void DeferredPrimeToolbox()
        {
            try
            {
                Thread.Sleep(600);
                if (!IsDisposed && IsHandleCreated)
                {
                    BeginInvoke((Action)(() =>
                    {
                        try { PrimeToolbox(); } catch { }
                    }));
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread at each updateTimer interval, either 400 or 800 ms as chosen at
        /// the end. lastTimerTick is stamped first, so HealthCheckTimer_Tick sees the timer as
        /// alive even if the body below throws.
        /// </summary>
        private void UpdateTimer_Tick(object sender, EventArgs args)
        {
            lastTimerTick = DateTime.Now;

            try
            {
                // A null snapshot means detection has no result yet. All checks are skipped for
                // this tick, but the interval adjustment at the end still runs.
                var snap = DetectionService.Current;
                if (snap != null)
                {
                    var game = snap.Game;
                    bool gameRunning = snap.GameRunning;
                    bool modalOpen = IsAnyModalOpen();

                    bool resChanged = game.Width != lastGameW || game.Height != lastGameH;
                    if (resChanged)
                    {
                        int oldW = lastGameW, oldH = lastGameH;
                        lastGameW = game.Width; lastGameH = game.Height;
                        // A change is reported only when the previous size was positive, so the
                        // first reading after 0×0 updates the fields silently. From 1920×1080 to
                        // 1280×960, the status shows "1920×1080 →1280×960 [source]".
                        if (oldW > 0 && oldH > 0)
                        {
                            SetStatus(Lang.T("游戏分辨率: ", "GAME RES: ", "遊戲解析度: ", "ゲーム解像度: ", "게임 해상도: ", "Résolution du jeu: ", "SPIELAUFLÖSUNG: ", "Resolución del juego: ", "ИГРОВОЕ РАЗРЕШЕНИЕ: ") +
                                      oldW + "×" + oldH + " →" + game.Width + "×" + game.Height + " [" + game.Source + "]");
                            DiagnosticsLog.Info("游戏分辨率变化: " + oldW + "x" + oldH + " → " + game.Width + "x" + game.Height + " [" + game.Source + "]");
                        }
                    }

                    // Sync requires a game width between CONTENT_W and 7680 and a height between
                    // 480 and 4320. A game reporting 0×0 or 800×400 goes to the else branch, which
                    // re-arms the borderless hint.
                    if (autoSync && gameRunning && !modalOpen && game.Width >= CONTENT_W && game.Height >= 480 && game.Width <= 7680 && game.Height <= 4320)
                    {
                        gameWasRunning = true;
                        var current = snap.Desk;
                        bool needsSwitch = NeedsDesktopSwitch(current, game.Width, game.Height);

                        // True exclusive fullscreen vs borderless fullscreen window.
                        bool exclusiveFullscreen = (game.FullscreenModeRaw == 0);
                        try { if (!exclusiveFullscreen) exclusiveFullscreen = DisplayApi.IsExclusiveFullscreen(); } catch { }

                        // With noMidGameSwitch set, a non-exclusive game never triggers a switch
                        // here. midGameHintShown limits the message to once per stretch in which
                        // the sync guard holds.
                        if (noMidGameSwitch && !exclusiveFullscreen)
                        {
                            // Borderless / windowed: cannot (and must not) switch desktop resolution.
                            // Inform the user ONCE, then stop chasing.
                            if (needsSwitch && !midGameHintShown)
                            {
                                midGameHintShown = true;
                                SetStatus("⚠" + Lang.T(
                                    "检测到全屏无边框：未修改桌面分辨率（否则画面只剩左上角）。若要同步，请退出游戏后重开，或把游戏改成独占全屏。",
                                    "Borderless fullscreen detected: desktop resolution left unchanged (the picture would show only the top-left). To sync, restart the game or switch the game to exclusive fullscreen.",
                                    "偵測到全螢幕無邊框：未修改桌面解析度（否則畫面只剩左上角）。若要同步，請結束遊戲後重開，或把遊戲改成獨占全螢幕。",
                                    "ボーダーレス全画面を検出：デスクトップ解像度は変更しません（左上だけ表示になるため）。同期するにはゲームを再起動するか、排他的全画面にしてください。",
                                    "테두리 없는 전체 화면 감지: 데스크톱 해상도를 바꾸지 않습니다(화면이 왼쪽 위만 보임). 동기화하려면 게임을 다시 실행하거나 독점 전체 화면으로 바꾸세요.",
                                    "Plein écran sans bordure détecté : résolution inchangée (l'image serait tronquée). Relancez le jeu ou passez en plein écran exclusif.",
                                    "Randloses Vollbild erkannt: Auflösung unverändert (nur oben links sichtbar). Spiel neu starten oder auf exklusives Vollbild umstellen.",
                                    "Pantalla completa sin bordes detectada: resolución sin cambios (solo se vería arriba a la izquierda). Reinicia el juego o usa pantalla completa exclusiva.",
                                    "Обнаружен безрамочный полный экран: разрешение не изменено (виден только левый верхний угол). Перезапустите игру или включите эксклюзивный полный экран."));
                            }
                        }
                        else if (resChanged || (needsSwitch && (DateTime.Now - lastSyncTime).TotalSeconds >= (lastSyncFailed ? 10.0 : 0.15)))
                        {
                            // A switch is tried at once when the game size changed; otherwise only
                            // while needsSwitch holds and enough time has passed since
                            // lastSyncTime, 0.15 s normally or 10 s after a failure. After a
                            // failure at t=0, a tick at t=5 s is skipped and the first tick after
                            // t=10 s retries.
                            if (SafeChangeResolution(game.Width, game.Height, TargetFrequency(game.Width, game.Height)))
                            {
                                // hasSwitched enables the restore after the game exits and
                                // shortens the timer interval to 400 ms.
                                hasSwitched = true;
                                lastSyncFailed = false;
                                lastSyncTime = DateTime.Now;
                                switchCount++;
                                lastSyncAt = DateTime.Now;
                                DiagnosticsLog.Info("自动同步切换桌面: " + Fmt(current) + " → " + game.Width + "x" + game.Height + "@" + TargetFrequency(game.Width, game.Height) + (exclusiveFullscreen ? " [独占全屏]" : " [无边框]"));
                                SetStatus("✓" + Lang.T("自动同步: 桌面已切换到 ", "AUTO SYNC: DESKTOP →", "自動同步: 桌面已切換到 ", "自動同期: デスクトップを切り替えました ", "자동 동기화: 데스크톱 전환됨", "Sync auto : bureau basculé vers ", "AUTO-SYNC: DESKTOP WECHSELT ZU ", "Sincronización automática: escritorio cambiado a ", "АВТО-СИНХРОНИЗАЦИЯ: РАБОЧИЙ СТОЛ ПЕРЕКЛЮЧЕН НА ") + game.Width + "×" + game.Height + GetAspectRatio(game.Width, game.Height) + (exclusiveFullscreen ? " " + Lang.T("（独占全屏）", "(exclusive fullscreen)", "（獨占全螢幕）", "（排他的全画面）", "(독점 전체 화면)", "(plein écran exclusif)", "(exklusives Vollbild)", "(pantalla completa exclusiva)", "(эксклюзивный полный экран)") : " " + Lang.T("（无边框）", "(borderless)", "（無邊框）", "（ボーダーレス）", "(테두리 없음)", "(sans bordure)", "(randlos)", "(sin bordes)", "(безрамочный)")));
                            }
                            else
                            {
                                // lastSyncTime is stamped on failure too, so the 10 s wait counts
                                // from the failed attempt.
                                lastSyncFailed = true;
                                lastSyncTime = DateTime.Now;
                                SetStatus("⚠" + Lang.T("自动同步失败，10秒后重试", "AUTO SYNC FAILED, RETRY IN 10S", "自動同步失敗，10秒後重試", "自動同期に失敗、10秒後に再試行", "자동 동기화 실패, 10초 후 재시도", "Échec de la sync auto, nouvelle tentative dans 10s", "AUTO-SYNC FEHLGESCHLAGEN, ERNEUTER VERSUCH IN 10S", "Error de sincronización automática, reintentar en 10s", "СБОЙ АВТО-СИНХРОНИЗАЦИИ, ПОВТОР ЧЕРЕЗ 10С"));
                            }
                        }
                    }
                    else
                    {
                        midGameHintShown = false;
                    }

                    // The desktop is restored only after this app saw the game running, or when
                    // the launcher is gone too. A desktop changed while only the launcher runs is
                    // left alone, and so is one this app never switched.
                    if (autoSync && !gameRunning && (gameWasRunning || !snap.LauncherRunning))
                    {
                        // Without a stored originalResolution nothing is restored, and hasSwitched
                        // and gameWasRunning keep their values.
                        if (originalResolution != null)
                        {
                            var cur = snap.Desk;
                            // Compared the same way as at close: the frequency counts only when
                            // the original one is positive.
                            if (cur != null && hasSwitched && (cur.Width != originalResolution.Width || cur.Height != originalResolution.Height ||
                                (originalResolution.Frequency > 0 && cur.Frequency != originalResolution.Frequency)))
                            {
                                // A failed restore also stamps lastSyncTime, so the next attempt
                                // waits at least 0.25 s after it.
                                if ((DateTime.Now - lastSyncTime).TotalSeconds >= 0.25)
                                {
                                    // Taken before the mode change, so the logged gap is measured
                                    // from the previous attempt to the start of this one.
                                    double sinceLastSync = (DateTime.Now - lastSyncTime).TotalSeconds;
                                    bool restored = SafeChangeResolution(originalResolution.Width, originalResolution.Height, originalResolution.Frequency);
                                    lastSyncTime = DateTime.Now;
                                    if (restored)
                                    {
                                        // Clearing both ends the restore attempts. From now on,
                                        // another restore needs the game to be seen running again
                                        // or the launcher to be gone.
                                        hasSwitched = false;
                                        gameWasRunning = false;
                                        DiagnosticsLog.Info("恢复原始分辨率: " + Fmt(cur) + " → " + Fmt(originalResolution) + " [游戏进程已消失] 间隔=" + sinceLastSync.ToString("0.0") + "s");
                                        SetStatus("✓" + Lang.T("游戏已退出，已恢复原始分辨率", "GAME EXITED, ORIGINAL RES RESTORED", "遊戲已退出，已恢復原始解析度", "ゲーム終了、元の解像度に復元しました", "게임 종료, 원본 해상도로 복원", "Jeu fermé, résolution d'origine restaurée", "SPIEL BEENDET, ORIGINALAUFLÖSUNG WIEDERHERGESTELLT", "Juego cerrado, resolución original restaurada", "ИГРА ЗАКРЫТА, ИСХОДНОЕ РАЗРЕШЕНИЕ ВОССТАНОВЛЕНО"));
                                    }
                                    else
                                    {
                                        DiagnosticsLog.Warn("恢复原始分辨率失败: " + Fmt(cur) + " → " + Fmt(originalResolution));
                                        SetStatus("⚠" + Lang.T("恢复原始分辨率失败，2秒后重试", "Restore failed, retry in 2s", "恢復原始解析度失敗，2秒後重試", "元の解像度の復元に失敗、2秒後に再試行", "원본 해상도 복원 실패, 2초 후 재시도", "Échec restauration, nouvel essai dans 2s", "Wiederherstellung fehlgeschlagen, erneut in 2s", "Fallo al restaurar, reintentar en 2s", "Сбой восстановления, повтор через 2с"));
                                    }
                                }
                            }
                            else
                            {
                                // The desktop already matches the original, or this app never
                                // switched it, so the switch state is cleared without a mode change.
                                hasSwitched = false;
                                gameWasRunning = false;
                            }
                        }
                    }

                    // A change in snap.ActiveRegion drops the GameDetector player-name cache
                    // before the name refresh below.
                    int reg = snap.ActiveRegion;
                    if (reg != lastActiveRegion)
                    {
                        lastActiveRegion = reg;
                        GameDetector.InvalidatePlayerNameCache();
                    }
                    // The UI refreshes run only while the window is shown and not minimized, so a
                    // window hidden in the tray does no display work on these ticks.
                    if (Visible && WindowState != FormWindowState.Minimized)
                        RefreshPlayerName();

                    // At most every 10 s, the account watchers are set up again if any of the
                    // three is still null, for example after a failed setup at startup.
                    if ((DateTime.Now - lastWatcherCheck).TotalSeconds >= 10)
                    {
                        lastWatcherCheck = DateTime.Now;
                        if (accountWatcherAclos == null || accountWatcherRiot == null || accountWatcherRiotLog == null) SetupAccountWatchers();
                    }
                    if (Visible && WindowState != FormWindowState.Minimized)
                        RefreshStatus();

                    // The scan for a running game runs only with autoDetectGame on, no game
                    // running, no modal open and no earlier scan pending, and at most every 2 s.
                    if (autoDetectGame && !gameRunning && !modalOpen && !autoGameScanBusy)
                    {
                        if ((DateTime.Now - lastAutoGameScan).TotalSeconds >= 2)
                        {
                            lastAutoGameScan = DateTime.Now;
                            // Set on the UI thread before queuing and cleared in the posted
                            // callback, or in the catch if BeginInvoke throws, so at most one scan
                            // is pending at a time.
                            autoGameScanBusy = true;
                            ThreadPool.QueueUserWorkItem(delegate(object state)
                            {
                                // Stays -1 when no game is found or DetectRunningGameId throws,
                                // and -1 never triggers a switch.
                                int runningGameId = -1;
                                try { runningGameId = GameProfiles.DetectRunningGameId(); } catch { }
                                try
                                {
                                    BeginInvoke((Action)(() =>
                                    {
                                        // Cleared before the IsDisposed check, so the flag is
                                        // released even when the callback arrives after disposal.
                                        autoGameScanBusy = false;
                                        if (IsDisposed) return;
                                        try
                                        {
                                            // SwitchGame is called only for a detected id that
                                            // differs from GameProfiles.CurrentId, so an already
                                            // active game is not switched again.
                                            if (runningGameId >= 0 && runningGameId != GameProfiles.CurrentId)
                                                SwitchGame(runningGameId, false);
                                        }
                                        catch { }
                                    }));
                                }
                                catch { autoGameScanBusy = false; }
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the body is logged and shown in the status line; the interval
                // step below runs regardless.
                DiagnosticsLog.Exception("updateTimer", ex);
                try { SetStatus("⚠" + Lang.T("监控异常: ", "Monitor error: ", "監控異常: ", "監視エラー", "모니터 오류: ", "Erreur de surveillance: ", "ÜBERWACHUNGSFEHLER: ", "Error de monitoreo: ", "ОШИБКА МОНИТОРИНГА: ") + ex.Message); } catch { }
            }

            try
            {
                // While a switch made by auto sync is in place, the timer runs every 400 ms
                // instead of 800 ms and asks DetectionService for a fresh snapshot each tick, so
                // the restore path sees a game exit sooner.
                bool recent = autoSync && hasSwitched;
                int desiredInterval = recent ? 400 : 800;
                if (updateTimer.Interval != desiredInterval) updateTimer.Interval = desiredInterval;
                if (recent) DetectionService.RequestRefresh();
            }
            catch { }
        }

        /// <summary>
        /// If updateTimer has not ticked for more than 10 s, it is stopped and started again.
        /// lastTimerTick is then reset so the next check does not restart it again right away.
        /// </summary>
        private void HealthCheckTimer_Tick(object sender, EventArgs args)
        {
            try
            {
                if ((DateTime.Now - lastTimerTick).TotalSeconds > 10)
                {
                    try { updateTimer.Stop(); } catch { }
                    try { updateTimer.Start(); } catch { }
                    lastTimerTick = DateTime.Now;
                    SetStatus("✓" + Lang.T("定时器已自动恢复", "Timer auto-restored", "定時器已自動恢復", "タイマーを自動復旧しました", "타이머 자동 복구", "Minuteur restauré", "Timer wiederhergestellt", "Temporizador restaurado", "Таймер восстановлен"));
                }
            }
            catch { }
        }

        private void RegisterHotkeys_Handler(object sender, EventArgs args)
        {
            // Hotkey registration failures are swallowed so they do not escape the event handler.
            try { RegisterGlobalHotkeys(); } catch { }
        }

        /// <summary>
        /// Starts the form hidden in the tray. Bounds are stored before minimizing, as in the close
        /// path, and with AppRuntime.SilentApply set, auto sync is switched on if it is off.
        /// </summary>
        private void StartHiddenInTray(object sender, EventArgs args)
        {
            try
            {
                EnsureTrayIcon();
                _lastNormalBounds = Bounds;
                WindowState = System.Windows.Forms.FormWindowState.Minimized;
                ShowInTaskbar = false;
                Hide();
                if (AppRuntime.SilentApply && !autoSync) SetAutoSyncState(true);
            }
            catch { }
        }
    }
}
