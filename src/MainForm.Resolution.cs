/*
 * Keeps the status panel in step with the latest detection snapshot, and switches the desktop to
 * the game's resolution on request. RefreshStatus reads DetectionService.Current, building one
 * first if none exists, then fills each label, so it can run repeatedly with no side effects
 * beyond currentConfigPath. DoSwitch takes the live game window size over the config value, checks
 * it, and calls SafeChangeResolution. SafeChangeResolution throttles calls under resLock, wraps
 * the change in GameDetector's Begin/EndProgramSwitch pair, and checks the result, rolling back
 * when no game is running. A successful switch updates hasSwitched, switchCount and lastSyncAt,
 * and RefreshStatus then shows them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
namespace ResSync
{
    public partial class MainForm : Form
    {
        private void RefreshStatus()
        {
            // Returns early while the form is being torn down or before the core labels exist, so
            // the method is harmless to call at any point in the form's lifetime.
            if (IsDisposed || Disposing || lblDeskVal == null || lblHeroGameVal == null || lblHint == null) return; 
            // The outer catch swallows every error, so a failure part-way leaves the labels
            // already written in this pass as they are, and the rest keep their previous values.
            try
            {
                DetectionSnapshot snap = DetectionService.Current;
                if (snap == null)
                {
                    // 首次尚无快照：若此时兜底刷新失败则静默忽略（保持上一帧）；
                    // 但至少保证下面拿到的 snap 一直是「最新快照」而非永远空白。
                    try { DetectionService.Refresh(false); snap = DetectionService.Current; } catch { }
                    // If no snapshot can be built, the method returns and every label keeps the
                    // previous frame's text.
                    if (snap == null) return;
                }
                DisplayMode desk = snap.Desk;
                GameConfig game = snap.Game;

                // The launcher counts as open if the snapshot reports it running or if a player
                // name is already known, so either source alone lights the status.
                bool launcherRunning = !string.IsNullOrEmpty(currentPlayerName);
                bool launcherOpen = snap.LauncherRunning || launcherRunning;
                UpdateLauncherStatus(launcherOpen);
                // The region label is refreshed here only while the account region is still 0;
                // once a region is set, this call is skipped.
                try { if (GameDetector.AccountRegion == 0) UpdateRegionLabel(); } catch { }
                if (lblOriginalVal != null)
                {
                    if (originalResolution != null) lblOriginalVal.Text = originalResolution.Width + " × " + originalResolution.Height;
                    else lblOriginalVal.Text = Lang.T("未设置", "Not set", "未設定", "未設定", "설정 안 됨", "Non défini", "Nicht gesetzt", "No establecido", "Не задано");
                    lblOriginalVal.ForeColor = ValTheme.GREEN;
                }
                string newTxt = desk != null ? desk.Width + " × " + desk.Height : Lang.T("获取失败", "N/A", "獲取失敗", "取得失敗", "가져오기 실패", "Échec", "FEHLER", "ERROR", "ОШИБКА");
                Color newCol = desk != null ? ValTheme.TEXT : ValTheme.ACCENT;
                // The label flashes only when its text actually changes. Otherwise only the colour
                // is reapplied, so an unchanged desktop size does not flash on every refresh.
                if (lblDeskVal.Text != newTxt)
                {
                    lblDeskVal.Text = newTxt;
                    FlashLabel(lblDeskVal, ValTheme.ACCENT, newCol);
                }
                else
                {
                    lblDeskVal.ForeColor = newCol;
                }
                if (lblGameVal != null)
                {
                    // A width and height both above zero count as a detected game resolution; any
                    // zero or negative value shows the not-detected text in dim colour.
                    if (game.Width > 0 && game.Height > 0)
                        lblGameVal.Text = game.Width + " × " + game.Height; 
                    else
                        lblGameVal.Text = Lang.T("未检测到", "NOT DETECTED", "未偵測到", "未検", "감지되지 않음", "Non détecté", "Nicht erkannt", "No detectado", "Не обнаружено"); 
                    lblGameVal.ForeColor = (game.Width > 0 && game.Height > 0) ? ValTheme.TEXT : ValTheme.TEXT_DIM; 
                }
                if (lblModeVal != null) { lblModeVal.Text = game.FullscreenMode; lblModeVal.ForeColor = ValTheme.TEXT; }
                // A null desktop mode never matches. Only width and height are compared, so a
                // refresh-rate difference still shows as matched.
                bool matched = desk != null && desk.Width == game.Width && desk.Height == game.Height;
                lblMatchVal.Text = matched ? "✓ " + Lang.T("已一致", "MATCHED", "已一致", "一致", "일치", "Cohérent", "ÜBEREINSTIMMUNG", "COINCIDE", "СОВПАДАЕТ")
                                           : "✗ " + Lang.T("不一致", "MISMATCH", "不一致", "不一致", "불일치", "Incohérent", "KEINE ÜBEREINSTIMMUNG", "NO COINCIDE", "НЕ СОВПАДАЕТ"); 
                lblMatchVal.ForeColor = matched ? ValTheme.GREEN : ValTheme.YELLOW;  
                // 缩放比
                if (lblScaleVal != null)
                {
                    // Scale is shown only when the desktop is known and the game size meets the
                    // minimums (CONTENT_W wide, 480 high); smaller or missing sizes show a dash.
                    if (desk != null && game.Width >= CONTENT_W && game.Height >= 480)
                    {
                        // 主尺度：宽度百分比
                        int pct = (int)Math.Round(100.0 * game.Width / desk.Width);
                        // Aspect ratios are compared with a 0.02 tolerance. For example, game
                        // 1280×960 on desktop 1920×1080 gives pct = round(100·1280/1920) = 67, ga
                        // = 1.333 and gd = 1.778. Because ga < gd the label is "67% · Stretched";
                        // 2560×1440 on 1920×1080 would be "133% · Native".
                        double ga = (double)game.Width / game.Height, gd = (double)desk.Width / desk.Height;
                        string fit; Color fc;
                        if (Math.Abs(ga - gd) < 0.02) { fit = Lang.T("等比", "Native", "等比", "ネイティブ", "원본비", "Natif", "Original", "Nativa", "Нативно"); fc = ValTheme.GREEN; }
                        else if (ga < gd) { fit = Lang.T("拉伸", "Stretched", "拉伸", "ストレッチ", "늘림", "Étiré", "Gestreckt", "Estirado", "Растянут"); fc = ValTheme.YELLOW; }
                        else { fit = Lang.T("黑边", "Letterbox", "黑邊", "黒帯", "레터박스", "Bordures", "Balken", "Barras", "Рамки"); fc = ValTheme.YELLOW; }
                        lblScaleVal.Text = pct + "% · " + fit; lblScaleVal.ForeColor = fc;
                    }
                    else { lblScaleVal.Text = "—"; lblScaleVal.ForeColor = ValTheme.TEXT_DIM; }
                }
                if (lblHeroGameVal != null)
                {
                    if (game.Width > 0 && game.Height > 0)
                    {
                        // Uses the same width percentage as the scale label. The 0 fallback is
                        // never shown, because the suffix is appended only when the desktop is
                        // known.
                        int sp = desk != null ? (int)Math.Round(100.0 * game.Width / desk.Width) : 0;
                        lblHeroGameVal.Text = game.Width + " × " + game.Height + (desk != null ? "  ·  " + sp + "%" : "");
                        lblHeroGameVal.ForeColor = ValTheme.TEXT;
                    }
                    else
                    {
                        lblHeroGameVal.Text = Lang.T("未检测到游戏分辨率", "Not detected", "未偵測到遊戲解析度", "ゲーム解像度未検出", "게임 해상도 미감지", "Non détecté", "Nicht erkannt", "No detectada", "Не обнаружено");
                        lblHeroGameVal.ForeColor = ValTheme.TEXT_DIM;
                    }
                }
                if (lblMonitorVal != null)
                {
                    try
                    {
                        Screen[] screens = Screen.AllScreens;
                        string pname = "DISPLAY1";
                        // Takes the first primary screen and strips the "\\.\" or "\\?\" prefix
                        // from its device name, so "\\.\DISPLAY1" becomes "DISPLAY1". If no screen
                        // is flagged primary, the default "DISPLAY1" stays.
                        foreach (Screen s in screens) if (s.Primary) { pname = s.DeviceName.Replace("\\\\.\\", "").Replace("\\\\?\\", ""); break; }
                        // The refresh-rate and aspect prefix appears only when the desktop rate is
                        // above zero. For 1920×1080@144 it reads "@ 144Hz  ·   (16:9)  ·  ", with
                        // the extra space coming from GetAspectRatio.
                        string hz = (desk != null && desk.Frequency > 0) ? "@ " + desk.Frequency + "Hz  ·  " + GetAspectRatio(desk.Width, desk.Height) + "  ·  " : "";
                        // The screen count is appended only when more than one display is
                        // attached; a single display shows just the primary name.
                        lblMonitorVal.Text = hz + (screens.Length > 1
                            ? Lang.T("主屏 ", "Primary ", "主螢幕 ", "メイン ", "주 모니터 ", "Écran principal ", "Hauptbildschirm ", "Pantalla principal ", "Основной ") + pname + " · " + Lang.T("共", "x", "共", "合計", "총", "x", "x", "x", "x") + " " + screens.Length + " " + Lang.T("台显示器", "displays", "台顯示器", "台", "대", "écrans", "Monitore", "pantallas", "экранов")
                            : Lang.T("主屏 ", "Primary ", "主螢幕 ", "メイン ", "주 모니터 ", "Écran principal ", "Hauptbildschirm ", "Pantalla principal ", "Основной ") + pname);
                    }
                    catch { lblMonitorVal.Text = ""; }
                }
                if (lblSwitchCountVal != null) { lblSwitchCountVal.Text = switchCount + " " + Lang.T("次", "x", "次", "回", "회", "x", "x", "x", "x"); lblSwitchCountVal.ForeColor = switchCount > 0 ? ValTheme.TEXT : ValTheme.TEXT_DIM; }
                if (lblHzVal != null) { lblHzVal.Text = desk != null ? desk.Frequency + " Hz" : "—"; lblHzVal.ForeColor = ValTheme.TEXT; }
                if (lblSourceVal != null)
                {
                    if (AppRuntime.HotkeyEnabled)
                    {
                        // Each hotkey code goes through SafeVk with its own fallback code before
                        // being turned into text, so switch and restore always show a key name
                        // when hotkeys are on.
                        string switchKey = VkToText(SafeVk(AppRuntime.HotkeySwitchVk, 0x78));
                        string restoreKey = VkToText(SafeVk(AppRuntime.HotkeyRestoreVk, 0x79));
                        lblSourceVal.Text = switchKey + " / " + restoreKey;
                        lblSourceVal.ForeColor = ValTheme.TEXT;
                    }
                    else
                    {
                        lblSourceVal.Text = Lang.T("已关闭", "OFF", "已關閉", "オフ", "꺼짐", "Désactivé", "Aus", "Desactivada", "ВЫКЛ");
                        lblSourceVal.ForeColor = ValTheme.TEXT_DIM;
                    }
                }
                if (lblAutoStateVal != null) { lblAutoStateVal.Text = autoSync ? Lang.T("已开启", "ON", "已開啟", "オン", "켜짐", "Activé", "An", "Activada", "ВКЛ") : Lang.T("已关闭", "OFF", "已關閉", "オフ", "꺼짐", "Désactivé", "Aus", "Desactivada", "ВЫКЛ"); lblAutoStateVal.ForeColor = autoSync ? ValTheme.GREEN : ValTheme.TEXT_DIM; }
                if (lblUptimeVal != null) { lblUptimeVal.Text = autoStart ? Lang.T("已开启", "ON", "已開啟", "オン", "켜짐", "Activé", "An", "Activada", "ВКЛ") : Lang.T("已关闭", "OFF", "已關閉", "オフ", "꺼짐", "Désactivé", "Aus", "Desactivada", "ВЫКЛ"); lblUptimeVal.ForeColor = autoStart ? ValTheme.GREEN : ValTheme.TEXT_DIM; }
                if (lblLastSyncVal != null)
                {
                    // Last sync is shown as relative time from lastSyncAt, which DoSwitch sets on
                    // a successful switch; with no value yet it shows the dim "Never" text.
                    if (lastSyncAt.HasValue) { lblLastSyncVal.Text = RelativeTime(lastSyncAt.Value); lblLastSyncVal.ForeColor = ValTheme.TEXT; }
                    else { lblLastSyncVal.Text = Lang.T("尚未同步", "Never", "尚未同步", "未同期", "아직 없음", "Jamais", "Nie", "Nunca", "Ещё нет"); lblLastSyncVal.ForeColor = ValTheme.TEXT_DIM; }
                }
                // 实时刷新状态栏文本（静态标签换语言）
                if (capGame != null) capGame.Text = Lang.T("游戏分辨率", "Game res", "遊戲解析度", "ゲーム解像度", "게임 해상도", "Jeu", "Spiel", "Juego", "Игра");
                if (capOriginal != null) capOriginal.Text = Lang.T("原始分辨率", "Original", "原始解析度", "元の解像度", "원본 해상도", "Origine", "Original", "Original", "Исходное");
                if (capDDesk != null) capDDesk.Text = Lang.T("当前桌面", "Desktop", "目前桌面", "現在の画面", "현재 화면", "Bureau", "Desktop", "Escritorio", "Стол");
                if (capScale != null) capScale.Text = Lang.T("缩放比", "Scale", "縮放比", "比率", "비율", "Échelle", "Skalierung", "Escala", "Масштаб");
                if (capMode != null) capMode.Text = Lang.T("画面模式", "Mode", "畫面模式", "モード", "모드", "Mode", "Modus", "Modo", "Режим");
                if (capProc != null) capProc.Text = Lang.T("游戏进程", "Game", "遊戲進程", "ゲーム", "게임", "Jeu", "Spiel", "Juego", "Игра");
                if (capLauncher != null) capLauncher.Text = Lang.T("启动器", "Launcher", "啟動器", "ランチャー", "런처", "Lanceur", "Launcher", "Launcher", "Лаунчер");
                if (capDSource != null) capDSource.Text = Lang.T("配置来源", "Source", "配置來源", "取得元", "소스", "Source", "Quelle", "Fuente", "Источник");
                if (capCount != null) capCount.Text = Lang.T("切换次数", "Switches", "切換次數", "切替回数", "전환 횟수", "Basculements", "Wechsel", "Cambios", "Переключений");
                if (capLast != null) capLast.Text = Lang.T("上次同步", "Last sync", "上次同步", "前回同期", "마지막 동기화", "Dernier sync", "Letzte Sync", "Última sync", "Посл. синхр.");
                if (capHz != null) capHz.Text = Lang.T("刷新率", "Refresh", "更新率", "リフレッシュ", "주사율", "Rafraîch.", "Bildwiederhol.", "Refresco", "Частота");
                if (capSource != null) capSource.Text = Lang.T("热键", "Hotkeys", "熱鍵", "ホットキー", "단축키", "Raccourcis", "Tasten", "Atajos", "Клавиши");
                if (capAutoState != null) capAutoState.Text = Lang.T("自动同步", "Auto sync", "自動同步", "自動同期", "자동 동기화", "Sync auto", "Auto-Sync", "Sincroniza.", "Авто-синхр.");
                if (capUptime != null) capUptime.Text = Lang.T("开机自启", "Autostart", "開機自啟", "自動起動", "자동 시작", "Démarrage", "Autostart", "Autoarranque", "Автозапуск");
                if (capDWith != null) capDWith.Text = Lang.T("显示器", "Monitor", "顯示器", "モニター", "모니터", "Écran", "Monitor", "Monitor", "Монитор");
                // Reads the same snapshot desktop mode as desk above; any exception here resets
                // only this label to a dim dash.
                if (lblDDesk != null) try
                {
                    DisplayMode ddesk = snap.Desk;
                    lblDDesk.Text = ddesk != null ? ddesk.Width + "×" + ddesk.Height : "-";
                    lblDDesk.ForeColor = ValTheme.TEXT;
                }
                catch { lblDDesk.Text = "-"; lblDDesk.ForeColor = ValTheme.TEXT_DIM; }   

                if (lblDSource != null)
                {
                    string src = GameDetector.LastSource;
                    lblDSource.Text = string.IsNullOrEmpty(src) ? "-" : src;
                    lblDSource.ForeColor = string.IsNullOrEmpty(src) ? ValTheme.TEXT_DIM : ValTheme.TEXT;
                }
                // Screen.PrimaryScreen is read directly here, separately from the screen loop
                // above, with the same device-name prefix stripping.
                if (lblDWith != null) try { lblDWith.Text = Screen.PrimaryScreen.DeviceName.Replace("\\\\.\\", "").Replace("\\\\?\\", ""); lblDWith.ForeColor = ValTheme.TEXT; }
                catch { lblDWith.Text = "-"; lblDWith.ForeColor = ValTheme.TEXT_DIM; }
                UpdateSyncMaster();
                UpdateSyncTip();
                {
                    if (lblHint != null)
                    {
                        bool running = snap.GameRunning;
                        string baseTip;
                        // The hint follows a fixed priority: missing game resolution first, then
                        // matched, then game running, then auto sync off, and last the auto-sync
                        // message. Only the first condition that holds decides the text.
                        if (game.Width < CONTENT_W || game.Height < 480)
                            baseTip = Lang.T("尚未获取到游戏分辨率：请先运行一次游戏，或点右上角 ⟳ 手动指定", "No game resolution yet: run the game once, or tap ⟳ to set it manually", "尚未獲取到遊戲解析度：請先執行一次遊戲，或點右上 ⟳ 手動指定", "ゲーム解像度が未取得：ゲームを一度起動するか、右上 ⟳ で手動指定", "게임 해상도 없음: 게임을 한 번 실행하거나 ⟳ 로 직접 지정", "Aucune résolution jeu : lancez le jeu ou ⟳", "Noch keine Spielauflösung: Spiel starten oder ⟳", "Sin resolución: ejecuta el juego o pulsa ⟳", "Нет разрешения игры: запустите игру или нажмите ⟳");
                        else if (matched)
                            baseTip = Lang.T("桌面分辨率已与游戏一致，当前无需切换", "Desktop already matches the game — no switch needed", "桌面解析度已與遊戲一致，目前無需切換", "デスクトップはゲームと一致、切替不要です", "데스크톱이 게임과 일치하여 전환 불필요", "Le bureau correspond déjà au jeu", "Desktop entspricht bereits dem Spiel", "El escritorio ya coincide con el juego", "Рабочий стол уже совпадает с игрой");
                        else if (running)
                            baseTip = Lang.T("游戏正在运行，但桌面分辨率不一致，点「切换到游戏分辨率」即可同步", "Game is running but desktop mismatches — tap SWITCH TO GAME to sync", "遊戲運行中但桌面不一致，點「切換到遊戲解析度」即可同步", "ゲーム実行中だがデスクトップが不一致、「ゲーム解像度に切替」で同期", "게임 실행 중이나 해상도 불일치, 「게임 해상도로 전환」 클릭", "Jeu en cours, bureau différent : CHANGER RÉSOLUTION", "Spiel läuft, Desktop weicht ab: ZUR SPIELAUFLOESUNG", "Juego en curso, escritorio distinto: CAMBIAR", "Игра запущена, но рабочий стол отличается — нажмите ПЕРЕКЛЮЧИТЬ");
                        else if (!autoSync)
                            baseTip = Lang.T("开启右侧「自动同步」：游戏启动自动切换、退出自动恢复，全程无需手动", "Turn on AUTO SYNC at right: switches on launch, restores on exit — hands-free", "開啟右側「自動同步」：遊戲啟動自動切換、退出自動恢復，無需手動", "右側の「自動同期」をオンに：起動で自動切替・終了で復元、手動不要", "우측 「자동 동기화」를 켜면 시작 시 전환·종료 시 복원을 자동으로", "Activez SYNC AUTO à droite : tout est automatique", "AUTO-SYNC rechts aktivieren: vollautomatisch", "Activa Sincronización a la derecha: todo automático", "Включите АВТО-СИНХР. справа: всё автоматически");
                        else
                            baseTip = string.Format(Lang.T("自动同步已开启：游戏启动时将自动切到 {0}×{1}，退出后自动恢复", "Auto sync on: will switch to {0}x{1} on launch and restore on exit", "自動同步已開啟：遊戲啟動時自動切到 {0}×{1}，退出後自動恢復", "自動同期オン：起動時に {0}×{1} へ自動切替、終了で復元", "자동 동기화 켜짐: 시작 시 {0}x{1}로 전환, 종료 시 복원", "Sync auto : passage à {0}x{1} au lancement, retour à la sortie", "Auto-Sync an: beim Start {0}x{1}, beim Beenden zurück", "Sincronización: {0}x{1} al iniciar, restaurar al salir", "Авто-синхр.: {0}x{1} при старте, отмена при выходе"), game.Width, game.Height);
                        lblHint.Text = baseTip;
                        // While the game runs, a second line with the fullscreen mode is added. An
                        // empty mode string shows as the localized "Unknown".
                        if (running)
                        {
                            string mode = game.FullscreenMode;
                            if (string.IsNullOrEmpty(mode)) mode = Lang.T("未知", "Unknown", "未知", "不明", "알 수 없음", "Inconnu", "Unbekannt", "Desconocido", "Неизвестно");
                            lblHint.Text = baseTip + "\r\n" + Lang.T("显示模式：", "Display mode: ", "顯示模式：", "表示モード：", "표시 모드: ", "Mode : ", "Anzeigemodus: ", "Modo: ", "Режим: ") + mode;
                        }
                    }
                    if (lblGameProcVal != null)
                    {
                        if (snap.GameRunning)
                        {
                            lblGameProcVal.Text = Lang.T("运行", "RUNNING", "運行", "実行", "실행 ", "En cours", "Wird ausgeführt", "En ejecución", "Запущено");
                            lblGameProcVal.ForeColor = ValTheme.GREEN;
                        }
                        else
                        {
                            lblGameProcVal.Text = Lang.T("未运行", "NOT RUNNING", "未運行", "未実行", "실행 중 아님", "Non démarré", "Nicht gestartet", "No ejecutado", "Не запущено");
                            lblGameProcVal.ForeColor = ValTheme.TEXT_DIM;
                        }
                    }
                    // This return leaves RefreshStatus entirely, but only the config label and
                    // currentConfigPath come after it, so nothing else is skipped.
                    if (lblConfigVal == null || lblConfigVal.IsDisposed) return;
                    // currentConfigPath is set as a side effect of refreshing, and is cleared to
                    // null whenever the snapshot has no config path.
                    if (!string.IsNullOrEmpty(game.Path))
                    {
                        currentConfigPath = game.Path;
                        lblConfigVal.Text = game.Path;
                        // The file's modification time is appended as month-day and hour:minute,
                        // e.g. "  (03-14 21:07)".
                        if (game.ModTime.HasValue) lblConfigVal.Text += "  (" + game.ModTime.Value.ToString("MM-dd HH:mm") + ")";
                    }
                    else
                    {
                        currentConfigPath = null;
                        // With no config path, the message depends on the active game profile: a
                        // manual-setup prompt for VALORANT, otherwise a note that only VALORANT
                        // configs are parsed.
                        lblConfigVal.Text = GameProfiles.IsValorant
                            ? Lang.T("未找到（点设置手动指定）", "NOT FOUND (SET MANUALLY)", "未找到（點設定手動指定）", "未検出（設定で手動指定）", "찾을 수 없음 (설정에서 지정)", "Introuvable (à définir)", "Nicht gefunden (manuell)", "No encontrado (configurar)", "Не найдено (задать вручную)")
                            : Lang.T("该游戏不解析配置（仅无畏契约）", "Not parsed for this game (VALORANT only)", "該遊戲不解析設定（僅無畏契約）", "このゲームは設定を解析しません（VALORANTのみ）", "이 게임은 설정을 분석하지 않음 (VALORANT 전용)", "Non analysé pour ce jeu (VALORANT uniquement)", "Für dieses Spiel nicht ausgewertet (nur VALORANT)", "No se analiza para este juego (solo VALORANT)", "Не анализируется для этой игры (только VALORANT)");
                    }
                }
            } catch { }
        }
        /// <summary>
        /// Reduces the size with Euclid's algorithm and returns it with a leading space. For
        /// 1920×1080 the remainders run 840, 240, 120, 0, so gcd = 120 and the result is " (16:9)".
        /// Any non-positive side returns an empty string.
        /// </summary>
        private string GetAspectRatio(int w, int h) 
        {
            if (w <= 0 || h <= 0) return "";
            int gcd = w, b = h;
            while (b != 0) { int t = b; b = gcd % b; gcd = t; }
            int ratioW = w / gcd, ratioH = h / gcd;
            return " (" + ratioW + ":" + ratioH + ")";
        }
        /// <summary>
        /// Buckets elapsed time from now: under 8 s gives the localized "now", under a minute gives
        /// whole seconds, under an hour whole minutes, and above that whole hours (e.g. 125 s →
        /// "2m", 3700 s → "1h"). A future time gives a negative value and so also reads as "now".
        /// </summary>
        private string RelativeTime(DateTime t) 
        {
            double sec = (DateTime.Now - t).TotalSeconds;
            if (sec < 8) return Lang.T("刚刚", "now", "剛剛", "たった今", "방금", "à l'instant", "gerade", "ahora", "только что");
            if (sec < 60) return ((int)sec) + "s";           
            if (sec < 3600) return ((int)(sec / 60)) + "m";  
            return ((int)(sec / 3600)) + "h";                
        }
        /// <summary>
        /// Formats a mode as width x height @ rate, e.g. "1920x1080@60". A null mode or any
        /// exception gives "?".
        /// </summary>
        private static string Fmt(DisplayMode m)
        {
            try
            {
                if (m == null) return "?";
                return m.Width + "x" + m.Height + "@" + m.Frequency;
            }
            catch { return "?"; }
        }

        /// <summary>
        /// A switch is needed when the desktop size differs, or when the size is equal but both the
        /// target rate and the desktop rate are above 1 and differ. For example, 1920×1080@60
        /// against a target of 144 Hz returns true. A null desktop or any exception returns false.
        /// </summary>
        private bool NeedsDesktopSwitch(DisplayMode desk, int width, int height)
        {
            try
            {
                if (desk == null) return false;
                if (desk.Width != width || desk.Height != height) return true;
                int freq = TargetFrequency(width, height);
                return freq > 1 && desk.Frequency > 1 && desk.Frequency != freq;
            }
            catch { return false; }
        }

        /// <summary>
        /// The baseline refresh rate comes from the saved original resolution if its rate is
        /// positive, otherwise from the current display mode. DisplayApi.PickFrequency then chooses
        /// the rate for the requested size, and any exception gives 0.
        /// </summary>
        private int TargetFrequency(int width, int height)
        {
            try
            {
                int baseline = originalResolution != null && originalResolution.Frequency > 0
                    ? originalResolution.Frequency
                    : 0;
                if (baseline <= 0)
                {
                    DisplayMode cur = DisplayApi.GetCurrentMode();
                    if (cur != null && cur.Frequency > 0) baseline = cur.Frequency;
                }
                return DisplayApi.PickFrequency(null, width, height, baseline);
            }
            catch { return 0; }
        }

        /// <summary>
        /// All resolution changes go through resLock, so two callers cannot change the mode at the
        /// same time.
        /// </summary>
        private bool SafeChangeResolution(int w, int h, int freq)
        {
            lock (resLock)
            {
                // A call within 90 ms of the last recorded change is logged and refused with
                // false, without touching the display.
                if ((DateTime.Now - lastResChange).TotalMilliseconds < 90)
                {
                    DiagnosticsLog.Warn(string.Format("分辨率切换被节流跳过: {0}x{1}{2}", w, h, freq > 0 ? "@" + freq + "Hz" : ""));
                    return false;
                }

                DisplayMode before = null;
                // The mode is captured before the change so that a change which fails to take
                // effect can be rolled back to it.
                try { before = DisplayApi.GetCurrentMode(); } catch { }

                // Marks the change as program-initiated for GameDetector. The matching
                // EndProgramSwitch is in the finally block, so the pair stays balanced even when
                // the change throws.
                GameDetector.BeginProgramSwitch();
                try
                {
                    bool ok = DisplayApi.ChangeResolution(w, h, freq);
                    if (ok)
                    {
                        // 切换后校验：显卡/显示器可能不支持该模式，
                        // 不生效就回滚到切换前的模式。
                        DisplayMode now = null;
                        try { now = DisplayApi.GetCurrentMode(); } catch { }
                        // Checks the new mode only when it can be read with a positive width. If
                        // the read fails, the change is treated as successful.
                        if (now != null && now.Width > 0 &&
                            (now.Width != w || now.Height != h))
                        {
                            // 游戏运行中时禁止自动回滚。
                            bool gameRunning = false;
                            // The game process is only tested for existence and then disposed;
                            // while it runs, a mismatch is only logged and not rolled back.
                            try { Process gameProcess = GameDetector.GetGameProcess(); if (gameProcess != null) { gameRunning = true; try { gameProcess.Dispose(); } catch { } } } catch { }
                            if (gameRunning)
                            {
                                DiagnosticsLog.Warn(string.Format("切换后校验不一致（游戏运行中，不回滚）: 目标 {0}x{1}，实际 {2}x{3}",
                                    w, h, now.Width, now.Height));
                            }
                            else
                            {
                                DiagnosticsLog.Warn(string.Format("分辨率切换未生效，已回滚: 目标 {0}x{1}，实际 {2}x{3}",
                                    w, h, now.Width, now.Height));
                                try
                                {
                                    // Rolls back only when the earlier mode is known and differs
                                    // from what the display now shows; any error during rollback
                                    // is ignored.
                                    if (before != null && before.Width > 0 &&
                                        (before.Width != now.Width || before.Height != now.Height))
                                        DisplayApi.ChangeResolution(before.Width, before.Height, before.Frequency);
                                }
                                catch { }
                                // The throttle timestamp is updated after a rollback as well, so
                                // an immediate retry within 90 ms is refused. A call where
                                // ChangeResolution returns false leaves the timestamp unchanged.
                                lastResChange = DateTime.Now;
                                return false;
                            }
                        }
                        lastResChange = DateTime.Now;
                        DiagnosticsLog.Info("分辨率切换成功: " + w + "x" + h + (freq > 0 ? "@" + freq + "Hz" : "（沿用刷新率）"));
                    }
                    else
                    {
                        DiagnosticsLog.Error("分辨率切换失败: " + w + "x" + h + (freq > 0 ? "@" + freq + "Hz" : "（沿用刷新率）") + "（显示器可能不支持该模式）");
                    }
                    return ok;
                }
                catch (Exception ex)
                {
                    DiagnosticsLog.Exception("SafeChangeResolution", ex);
                    return false;
                }
                finally
                {
                    GameDetector.EndProgramSwitch();
                }
            }
        }

        private void DoSwitch()
        {
            try
            {
                // The current desktop mode is read directly from DisplayApi here rather than from
                // the snapshot, so the check below uses the display's state at click time.
                DisplayMode desk = DisplayApi.GetCurrentMode();
                GameConfig g = GameDetector.ReadConfig();

                // 一体化：检测到运行中的游戏窗口就用它，否则退回配置/兜底
                DisplayMode live = GameDetector.GetGameWindowResolution();
                // A detected running game window overrides the size read from the config file.
                if (live != null)
                {
                    g.Width = live.Width; g.Height = live.Height;
                }

                if (g.Width <= 0 || g.Height <= 0)
                {
                    SetStatus(Lang.T("未获取到游戏分辨率", "GAME RES NOT FOUND", "未獲取到遊戲解析度", "ゲーム解像度が取得できません", "게임 해상도를 찾을 수 없음", "Résolution du jeu introuvable", "SPIELAUFLÖSUNG NICHT GEFUNDEN", "Resolución del juego no encontrada", "ИГРОВОЕ РАЗРЕШЕНИЕ НЕ НАЙДЕНО"));
                    return;
                }
                // Accepted sizes run from CONTENT_W × 480 up to 7680 × 4320; anything outside sets
                // an invalid-resolution status without switching.
                if (g.Width < CONTENT_W || g.Height < 480 || g.Width > 7680 || g.Height > 4320)
                {
                    SetStatus(Lang.T("分辨率数值无效", "INVALID RESOLUTION", "解析度數值無效", "解像度の値が無効です", "해상도 값이 잘못되었습니다", "Résolution invalide", "UNGÜLTIGE AUFLÖSUNG", "Resolución inválida", "НЕДОПУСТИМОЕ РАЗРЕШЕНИЕ"));
                    return;
                }
                // Only width and height are compared, so a desktop at the right size but a
                // different refresh rate is reported as already at game resolution.
                if (desk != null && desk.Width == g.Width && desk.Height == g.Height)
                {
                    SetStatus(Lang.T("桌面已经是游戏分辨率", "DESKTOP ALREADY AT GAME RES", "桌面已經是遊戲解析度", "デスクトップは既にゲーム解像度で", "데스크톱이 이미 게임 해상도임", "Le bureau est déjà à la résolution du jeu", "DESKTOP BEREITS AUF SPIELAUFLÖSUNG", "El escritorio ya está a la resolución del juego", "РАБОЧИЙ СТОЛ УЖЕ В ИГРОВОМ РАЗРЕШЕНИИ"));
                    return;
                }

                SetStatus(Lang.T("正在切换到 ", "SWITCHING TO ", "正在切換到 ", "切り替え中 ", "전환 중 ", "Commutation vers ", "WECHSEL ZU ", "Cambiando a ", "ПЕРЕКЛЮЧЕНИЕ НА ") + g.Width + "×" + g.Height + "...");
                // Passes 0 as the frequency; SafeChangeResolution logs this case as keeping the
                // current refresh rate.
                if (SafeChangeResolution(g.Width, g.Height, 0))
                {
                    hasSwitched = true;
                    switchCount++;
                    lastSyncAt = DateTime.Now;
                    string okMsg = "✓" + Lang.T("切换成功！桌面现在是 ", "SWITCHED! DESKTOP IS NOW ", "切換成功！桌面現在是 ", "切替成功！デスクトップは現在 ", "전환 성공! 데스크톱은 현재 ", "Commuté ! Le bureau est maintenant ", "UMGESCHALTET! DESKTOP IST JETZT ", "¡Cambiado! El escritorio ahora es ", "ПЕРЕКЛЮЧЕНО! РАБОЧИЙ СТОЛ ТЕПЕРЬ ") + g.Width + "×" + g.Height;
                    try
                    {
                        DetectionSnapshot sn = DetectionService.Current;
                        // After a successful switch, a warning is appended if the last snapshot
                        // shows the game running; a missing snapshot or an error just leaves the
                        // plain success text.
                        if (sn != null && sn.GameRunning)
                            okMsg += "   ⚠" + Lang.T("游戏正在运行，需重启游戏才能生效", "Game is running - restart the game to apply", "遊戲正在執行，需重啟遊戲才生效", "ゲーム実行中：再起動で反映されます", "게임 실행 중 - 재시작해야 적용됩니다", "Jeu en cours : relancez le jeu", "Spiel läuft - Spiel neu starten", "Juego en ejecución: reinicia el juego", "Игра запущена — перезапустите игру");
                    }
                    catch { }
                    SetStatus(okMsg);
                }
                else SetStatus("✗" + Lang.T("切换失败，显示器可能不支持该分辨率", "SWITCH FAILED, UNSUPPORTED RES", "切換失敗，顯示器可能不支援該解析度", "切替失敗、モニターがこの解像度をサポートしていない可能性があります", "전환 실패, 모니터가 해당 해상도를 지원하지 않을 수 있음", "Échec de la commutation, résolution non prise en charge", "WECHSEL FEHLGESCHLAGEN, AUFLÖSUNG NICHT UNTERSTÜTZT", "Error al cambiar, resolución no soportada", "СБОЙ ПЕРЕКЛЮЧЕНИЯ, РАЗРЕШЕНИЕ НЕ ПОДДЕРЖИВАЕТСЯ"));

                // The status is refreshed after success or failure so the new switch count and
                // last-sync time appear straight away.
                RefreshStatus();
            }
            catch (Exception ex) { SetStatus(Lang.T("错误: ", "Error: ", "錯誤: ", "エラー", "오류: ", "Erreur : ", "Fehler: ", "Error: ", "Ошибка: ") + ex.Message); }
        }
    }
}
