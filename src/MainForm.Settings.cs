/*
 * Restores the desktop resolution, builds a diagnostics report for the clipboard, hosts the
 * toolbox and settings dialogs, and stores preferences as key=value lines in app_settings.txt.
 * SaveAppSettings writes the whole set each time, and LoadAppSettings and LoadSavedWindowPosition
 * read it back. ShowSettings copies the dialog's values into fields and statics and then saves, so
 * a change survives a restart only after a save. The backup file holds "width,height,frequency":
 * ShowSettings writes it and DoRestore reads it when no resolution was recorded in memory. The
 * toolbox window is built once and hidden rather than closed, so the same instance is reused.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Media;
using System.Linq;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Globalization;
using System.Text;

namespace ResSync {
    public partial class MainForm : Form {
        /// <summary>
        /// Returns true only when SafeChangeResolution succeeds. The in-memory originalResolution
        /// wins over the backup file, and any exception is shown in the status line and returns
        /// false.
        /// </summary>
        private bool DoRestore() {
            try {
                int rw, rh, rf;
                if (originalResolution != null) {
                    rw = originalResolution.Width; rh = originalResolution.Height; rf = originalResolution.Frequency;
                    SetStatus(Lang.T("正在恢复原始分辨率（程序启动时记录）...", "RESTORING ORIGINAL RES (recorded at launch)...", "正在恢復原始解析度（程式啟動時記錄）...", "元の解像度を復元中（起動時に記録）...", "원본 해상도 복구 중 (시작 시 기록)...", "Restauration de la résolution d'origine (enregistrée au lancement)...", "ORIGINALAUFLÖSUNG WIEDERHERSTELLEN (beim Start aufgezeichnet)...", "Restaurando resolución original (grabada al iniciar)...", "ВОССТАНОВЛЕНИЕ ИСХОДНОГО РАЗРЕШЕНИЯ (записано при запуске)..."));
                } else {
                    // With no in-memory record the backup file is the only source, so a missing
                    // file ends the restore before the display is touched.
                    if (!File.Exists(backupFile)) {
                        SetStatus(Lang.T("没有找到已保存的原始分辨率", "NO SAVED ORIGINAL RES", "沒有找到已儲存的原始解析度", "保存された元の解像度が見つかりません", "저장된 원본 해상도를 찾을 수 없음", "Aucune résolution d'origine enregistrée", "KEINE GESPEICHERTE ORIGINALAUFLÖSUNG", "No hay resolución original guardada", "СОХРАНЕННОЕ ИСХОДНОЕ РАЗРЕШЕНИЕ НЕ НАЙДЕНО"));
                        return false;
                    }
                    // The file text splits on commas, so "1920,1080,144" gives rw=1920, rh=1080
                    // and later rf=144. Fewer than two fields, or a width or height that is not an
                    // integer, is reported as corrupted.
                    string[] parts = File.ReadAllText(backupFile).Split(',');
                    if (parts.Length < 2 || !int.TryParse(parts[0], out rw) || !int.TryParse(parts[1], out rh)) {
                        SetStatus(Lang.T("备份文件格式错误", "BACKUP FILE CORRUPTED", "備份檔案格式錯誤", "バックアップファイルの形式が不正です", "백업 파일 형식 오류", "Fichier de sauvegarde corrompu", "BACKUPDATEI BESCHÄDIGT", "Archivo de respaldo corrupto", "ФАЙЛ РЕЗЕРВНОЙ КОПИИ ПОВРЕЖДЕН"));
                        return false;
                    }
                    // The frequency is optional. With "1920,1080", or a third field that does not
                    // parse, rf ends up 0 because TryParse writes 0 on failure.
                    rf = 0; if (parts.Length > 2) int.TryParse(parts[2], out rf);
                    SetStatus(Lang.T("正在恢复原始分辨率...", "RESTORING ORIGINAL RES...", "正在恢復原始解析度...", "元の解像度を復元中...", "원본 해상도 복구 중...", "Restauration de la résolution d'origine...", "ORIGINALAUFLÖSUNG WIEDERHERSTELLEN...", "Restaurando resolución original...", "ВОССТАНОВЛЕНИЕ ИСХОДНОГО РАЗРЕШЕНИЯ..."));
                }
                // The last-change timestamp is set to its minimum just before the change call, so
                // this restore starts as if no earlier change time were recorded.
                lastResChange = DateTime.MinValue;
                bool success = SafeChangeResolution(rw, rh, rf);
                // Clearing hasSwitched marks the desktop as no longer switched, which the
                // diagnostics report reads back. The status line then reads, for example,
                // "✓…1920×1080".
                if (success) { hasSwitched = false; SetStatus("✓" + Lang.T("已恢复原始分辨率 ", "ORIGINAL RES RESTORED ", "已恢復原始解析度 ", "元の解像度を復元しました ", "원본 해상도 복구 완료", "Résolution d'origine restaurée ", "ORIGINALAUFLÖSUNG WIEDERHERGESTELLT ", "Resolución original restaurada ", "ИСХОДНОЕ РАЗРЕШЕНИЕ ВОССТАНОВЛЕНО ") + rw + "×" + rh); }
                else SetStatus("✗" + Lang.T("恢复失败", "RESTORE FAILED", "恢復失敗", "復元に失敗しました", "복구 실패", "Échec de la restauration", "WIEDERHERSTELLUNG FEHLGESCHLAGEN", "Error al restaurar", "СБОЙ ВОССТАНОВЛЕНИЯ"));
                // Runs on both the success and failure paths, so the UI shows the state the change
                // call left behind.
                RefreshStatus();
                return success;
            } catch (Exception ex) {
                // The exception message is appended to the localized prefix, so the user sees the
                // cause.
                SetStatus(Lang.T("错误: ", "Error: ", "錯誤: ", "エラー", "오류: ", "Erreur : ", "Fehler: ", "Error: ", "Ошибка: ") + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a plain-text report in bracketed sections and places it on the clipboard. Each
        /// probe that can throw has its own try/catch, so a failing probe drops only its own line
        /// and the rest of the report is still built. Failures outside those guards go to the outer
        /// catch, which logs the exception and shows its message.
        /// </summary>
        private void CopyDiagnostics() {
            try {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("===== ResSync 诊断报告 =====");
                sb.AppendLine("时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine();

                sb.AppendLine("[基本信息]");
                sb.AppendLine("版本: V1.1");
                sb.AppendLine("语言: " + Lang.CurrentName + " (" + (int)Lang.Current + ")");
                sb.AppendLine("主题: " + ValTheme.ThemeDisplayName(ValTheme.ThemeId) + " (" + ValTheme.ThemeId + ")");
                sb.AppendLine("当前游戏: " + GameProfiles.DisplayName(GameProfiles.CurrentId) + " (id=" + GameProfiles.CurrentId + (GameProfiles.IsOther ? ", 自定义进程=" + GameProfiles.CustomProcess : "") + ")");
                // Hours come from the truncated TotalHours rather than Hours, so a 26-hour run
                // prints "26h 5m 3s" instead of wrapping to 2h.
                try { TimeSpan up = DateTime.Now - DiagnosticsLog.StartTime; sb.AppendLine("运行时长: " + (int)up.TotalHours + "h " + up.Minutes + "m " + up.Seconds + "s"); } catch { }
                sb.AppendLine("OS: " + Environment.OSVersion.VersionString + " (" + (Environment.Is64BitOperatingSystem ? "x64" : "x86") + ")");
                try { sb.AppendLine(".NET: " + Environment.Version.ToString()); } catch { }
                try { sb.AppendLine("系统区域: " + CultureInfo.CurrentCulture.Name); } catch { }
                // The using block disposes the Process object returned by GetCurrentProcess once
                // its name and id are read.
                try { using (Process me = Process.GetCurrentProcess()) sb.AppendLine("进程: " + me.ProcessName + " PID=" + me.Id); } catch { }
                sb.AppendLine();

                sb.AppendLine("[显示器]");
                try {
                    Screen[] all = Screen.AllScreens;
                    sb.AppendLine("显示器数量: " + all.Length);
                    for (int i = 0; i < all.Length; i++) {
                        Screen s = all[i];
                        // Strips the "\\.\" and "\\?\" device prefixes, so "\\.\DISPLAY1" prints
                        // as "DISPLAY1".
                        string devName = s.DeviceName.Replace("\\\\.\\", "").Replace("\\\\?\\", "");
                        sb.AppendLine("  #" + (i + 1) + ": " + devName + (s.Primary ? " (主屏)" : "") + " " + s.Bounds.Width + "x" + s.Bounds.Height + " " + s.BitsPerPixel + "bit");
                    }
                } catch { }
                // If the query throws or returns null, curDesk stays null. The desktop line then
                // prints N/A and the match check below is forced to false.
                DisplayMode curDesk = null; try { curDesk = DisplayApi.GetCurrentMode(); } catch { }
                sb.AppendLine("当前桌面: " + (curDesk == null ? "N/A" : curDesk.Width + "x" + curDesk.Height + "@" + curDesk.Frequency + "Hz"));
                sb.AppendLine();

                sb.AppendLine("[分辨率状态]");
                // A failed or null config read falls back to a fresh GameConfig, so the lines
                // below can dereference gcfg; a width of 0 then prints N/A.
                GameConfig gcfg = null; try { gcfg = GameDetector.ReadConfig(); } catch { }
                if (gcfg == null) gcfg = new GameConfig();
                sb.AppendLine("游戏分辨率: " + (gcfg.Width > 0 ? gcfg.Width + "x" + gcfg.Height : "N/A") + "  [来源: " + (string.IsNullOrEmpty(gcfg.Source) ? "未知" : gcfg.Source) + "]");
                sb.AppendLine("显示模式: " + (string.IsNullOrEmpty(gcfg.FullscreenMode) ? "未知" : gcfg.FullscreenMode) + " (raw=" + gcfg.FullscreenModeRaw + ")");
                sb.AppendLine("原始分辨率: " + (originalResolution == null ? "N/A" : originalResolution.Width + "x" + originalResolution.Height + "@" + originalResolution.Frequency + "Hz"));
                // Counts as matching only with a known desktop mode, a positive game width, and
                // equal width and height. Refresh rate is not compared.
                bool match = curDesk != null && gcfg.Width > 0 && curDesk.Width == gcfg.Width && curDesk.Height == gcfg.Height;
                sb.AppendLine("匹配状态: " + (match ? "一致" : "不一致"));
                if (gcfg.Width > 0 && gcfg.Height > 0) {
                    // The support check runs only when both dimensions are positive. A negative
                    // answer adds a note that this may explain a failed switch.
                    try { sb.AppendLine("该分辨率显示器支持: " + (DisplayApi.IsResolutionSupported(gcfg.Width, gcfg.Height) ? "是" : "否（可能是切换失败的原因）")); } catch { }
                }
                sb.AppendLine();

                sb.AppendLine("[检测详情]");
                string[] rname = { "自动/未知", "亚服", "国服" };
                // Region codes 0 to 2 index rname directly. Any other value is shown as entry 0,
                // so an unexpected code cannot index past the array.
                int accIdx = (GameDetector.AccountRegion >= 0 && GameDetector.AccountRegion <= 2) ? GameDetector.AccountRegion : 0;
                sb.AppendLine("账号区域设置: " + rname[accIdx]);
                try { int liveR = GameDetector.DetectActiveRegion(); sb.AppendLine("实时检测区域: " + rname[(liveR >= 0 && liveR <= 2) ? liveR : 0]); } catch { }
                try { int procR = GameDetector.DetectRunningRegion(); sb.AppendLine("运行进程区域: " + rname[(procR >= 0 && procR <= 2) ? procR : 0]); } catch { }
                string procInfo = "未运行";
                // The using block disposes the process returned by GetGameProcess. The inner catch
                // still reports "运行中" when reading the name or id throws, for example if the
                // process exits between lookup and read.
                try { using (Process gp = GameDetector.GetGameProcess()) { if (gp != null) { try { procInfo = "运行中 (" + gp.ProcessName + ", PID=" + gp.Id + ")"; } catch { procInfo = "运行中"; } } } } catch { }
                sb.AppendLine("游戏进程: " + procInfo);
                try { sb.AppendLine("登录器: " + (GameDetector.IsLauncherRunning() ? "已开启" : "未开启")); } catch { }
                try { sb.AppendLine("玩家昵称: " + (string.IsNullOrEmpty(GameDetector.PlayerName) ? "（未检测到）" : GameDetector.PlayerName)); } catch { }
                sb.AppendLine("检测来源: " + (string.IsNullOrEmpty(GameDetector.LastSource) ? "N/A" : GameDetector.LastSource));
                sb.AppendLine("检测调试: " + (string.IsNullOrEmpty(GameDetector.LastDebugInfo) ? "N/A" : GameDetector.LastDebugInfo));
                sb.AppendLine();

                sb.AppendLine("[自动同步]");
                sb.AppendLine("自动同步: " + (autoSync ? "开" : "关"));
                sb.AppendLine("本次切换次数: " + switchCount);
                // When lastSyncAt is set, the line shows its clock time plus RelativeTime's text;
                // otherwise it shows "尚未同步".
                sb.AppendLine("上次同步: " + (lastSyncAt.HasValue ? lastSyncAt.Value.ToString("HH:mm:ss") + " (" + RelativeTime(lastSyncAt.Value) + ")" : "尚未同步"));
                sb.AppendLine("已切换桌面: " + (hasSwitched ? "是" : "否"));
                sb.AppendLine();

                sb.AppendLine("[设置]");
                // SafeVk is given each stored key plus a fallback code, and VkToText renders the
                // result. Both keys are listed only when hotkeys are enabled.
                sb.AppendLine("全局热键: " + (AppRuntime.HotkeyEnabled ? "开 (切换=" + VkToText(SafeVk(AppRuntime.HotkeySwitchVk, 0x78)) + ", 恢复=" + VkToText(SafeVk(AppRuntime.HotkeyRestoreVk, 0x79)) + ")" : "关"));
                sb.AppendLine("开机自启: " + (autoStart ? "是" : "否"));
                sb.AppendLine("静默后台: " + (AppRuntime.SilentApply ? "是" : "否"));
                // exitToTrayChoice has three states: true, false, and unset (null), which prints
                // as "未设置".
                sb.AppendLine("关闭方式: " + (exitToTrayChoice.HasValue ? (exitToTrayChoice.Value ? "最小化到托盘" : "直接退出") : "未设置"));
                sb.AppendLine();

                sb.AppendLine("[配置文件]");
                sb.AppendLine(string.IsNullOrEmpty(gcfg.Path) ? "未找到" : gcfg.Path);
                sb.AppendLine();

                sb.AppendLine("[运行日志]（最近记录，异常/警告会标出）");
                // Only the most recent 150 log entries are included, through
                // DiagnosticsLog.Dump(150).
                sb.AppendLine(DiagnosticsLog.Dump(150));

                // A clipboard failure throws into the outer catch, so the success status is shown
                // only after the copy completes.
                Clipboard.SetText(sb.ToString());
                SetStatus("✓" + Lang.T("诊断信息已复制到剪贴板", "Diagnostics copied to clipboard", "診斷資訊已複製到剪貼簿", "診断情報をクリップボードにコピーしました", "진단 정보가 클립보드에 복사됨", "Diagnostic copié dans le presse-papiers", "Diagnose in Zwischenablage kopiert", "Diagnóstico copiado al portapapeles", "Диагностика скопирована в буфер обмена"));
            } catch (Exception ex) {
                DiagnosticsLog.Exception("CopyDiagnostics", ex);
                SetStatus(Lang.T("复制失败: ", "Copy failed: ", "複製失敗: ", "コピー失敗: ", "복사 실패: ", "Échec copie : ", "Kopieren fehlgeschlagen: ", "Error al copiar: ", "Ошибка копирования: ") + ex.Message);
            }
        }

        /// <summary>
        /// If the toolbox is already visible it is brought forward instead of opening a second
        /// modal loop. Opacity below 0.02 is treated as a window left faded and is reset to full.
        /// </summary>
        private void ShowToolbox() {
            try {
                // The save callback is assigned before every show, so settings changed inside the
                // toolbox are written through SaveAppSettings.
                ToolboxForm.OnSettingsChanged = new Action(SaveAppSettings);
                EnsureToolbox();
                // EnsureToolbox swallows its own errors, so the instance can still be missing or
                // disposed here; the method returns quietly in that case.
                if (_toolbox == null || _toolbox.IsDisposed) return;

                if (_toolbox.Visible) {
                    try { if (_toolbox.Opacity < 0.02) _toolbox.Opacity = 1.0; } catch { }
                    _toolbox.Activate();
                    return;
                }

                // 工具箱以模态方式居中打开,关闭后刷新界面
                _toolbox.StartPosition = FormStartPosition.CenterParent;
                // This call blocks until the toolbox is hidden. The refreshes then show any
                // changes made inside it. Under Mono only a real close re-enables the owner that
                // ShowDialog disabled, so a hidden toolbox would leave this window dead.
                _toolbox.ShowDialog(this);
                Enabled = true;
                RefreshAll();
                RefreshStatus();
            } catch { }
        }

        /// <summary>
        /// Creates the toolbox only when none exists or it was disposed, so repeated calls reuse
        /// one instance. The FormClosing handler turns a user close into an animated hide: it
        /// cancels the close, sets the animating flag, plays PopOut, then hides the window. While
        /// the flag is set, further user closes pass through uncancelled instead of starting a
        /// second animation. Closes for any other reason are never cancelled.
        /// </summary>
        private void EnsureToolbox() {
            try {
                if (_toolbox != null && !_toolbox.IsDisposed) return;
                ToolboxForm.OnSettingsChanged = new Action(SaveAppSettings);
                _toolbox = new ToolboxForm();
                _toolbox.FormClosing += (s, e) => {
                    try {
                        if (e.CloseReason == CloseReason.UserClosing && !_toolboxCloseAnimating) {
                            e.Cancel = true;
                            _toolboxCloseAnimating = true;
                            UIAnim.PopOut(_toolbox, () => {
                                // Opacity goes back to 1 after hiding because PopOut may leave the
                                // window faded; otherwise the next ShowDialog could show a
                                // transparent window.
                                try { _toolbox.Hide(); if (Math.Abs(_toolbox.Opacity - 1.0) >= 0.0001) _toolbox.Opacity = 1.0; } catch { }
                                _toolboxCloseAnimating = false;
                            });
                        }
                    } catch { }
                };
            } catch { }
        }

        /// <summary>
        /// Builds the toolbox ahead of first use: reading Handle forces the native window to exist
        /// before Prewarm runs. Does nothing when a live instance already exists.
        /// </summary>
        private void PrimeToolbox() {
            try {
                if (_toolbox != null && !_toolbox.IsDisposed) return;    // 已创建则跳过
                EnsureToolbox();
                // Checks again because EnsureToolbox hides its failures and can leave _toolbox
                // null.
                if (_toolbox == null) return;
                IntPtr h = _toolbox.Handle;          // 强制创建窗口句柄

                _toolbox.Prewarm();
            } catch { }
        }

        // 恢复上次关闭时的窗口位置;位置不可用时保持默认居中。
        private void LoadSavedWindowPosition() {
            // Reads only the winX and winY keys. A missing or unparsable entry leaves the field as
            // it was, and ApplySavedWindowPosition treats int.MinValue as unset.
            try {
                string file = AppDataPath("app_settings.txt");
                if (!File.Exists(file)) return;
                foreach (var line in File.ReadAllLines(file)) {
                    int v;
                    // Substring(5) skips the five-character "winX=" prefix, so "winX=-1200" yields
                    // -1200, a valid position on a monitor left of the primary.
                    if (line.StartsWith("winX=")) { if (int.TryParse(line.Substring(5).Trim(), out v)) savedWinX = v; }
                    else if (line.StartsWith("winY=")) { if (int.TryParse(line.Substring(5).Trim(), out v)) savedWinY = v; }
                }
            } catch { }
        }

        /// <summary>
        /// Needs both coordinates. It builds the window rectangle at the saved corner with the
        /// current size and uses the position only if that rectangle overlaps some screen's working
        /// area. A partial overlap is enough, so the window may start partly off-screen but
        /// reachable.
        /// </summary>
        private void ApplySavedWindowPosition() {
            try {
                if (savedWinX == int.MinValue || savedWinY == int.MinValue) return;
                Rectangle area = new Rectangle(savedWinX, savedWinY, Width, Height);
                // 保存时的显示器布局若已不存在，保留默认居中。
                bool ok = false;
                foreach (Screen s in Screen.AllScreens) {
                    if (s.WorkingArea.IntersectsWith(area)) { ok = true; break; }
                }
                if (!ok) return;
                // Location is honoured at first show only with Manual start position; otherwise
                // the form's start-position rule would override the saved coordinates.
                StartPosition = FormStartPosition.Manual;
                Location = new Point(savedWinX, savedWinY);
            } catch { }
        }

        /// <summary>
        /// Fills the dialog from current state and applies its values only on OK, then saves and
        /// updates the Run entry. The theme change and SetupConfigWatcher run after every close, OK
        /// or not. The theme is applied after the OK branch's save, so a second save is needed to
        /// record it.
        /// </summary>
        private void ShowSettings() {
            using (SettingsForm s = new SettingsForm()) {
                // An unset close choice is shown in the dialog as exit-to-tray; after OK it is
                // stored as a definite true or false.
                s.ExitToTray = exitToTrayChoice ?? true;
                s.AutoStart = autoStart;
                s.SilentApply = AppRuntime.SilentApply;
                s.AutoDetectGame = autoDetectGame;
                s.NoMidGameSwitch = noMidGameSwitch;
                s.AnimSpeed = animSpeed;
                s.TargetMonitor = DisplayApi.TargetDevice;
                s.HotkeyOn = AppRuntime.HotkeyEnabled;
                // The original-resolution fields are filled only when a record exists, and
                // UpdateOrigResUI then refreshes the dialog's display of them.
                if (originalResolution != null) { s.OrigW = originalResolution.Width; s.OrigH = originalResolution.Height; s.OrigFreq = originalResolution.Frequency; s.UpdateOrigResUI(); }

                if (s.ShowDialog(this) == DialogResult.OK) {
                    // On OK the record is rebuilt from the dialog even if unchanged, and written
                    // in the "w,h,f" form DoRestore parses. A failed file write is ignored, and
                    // the in-memory copy is still used.
                    originalResolution = new DisplayMode { Width = s.OrigW, Height = s.OrigH, Frequency = s.OrigFreq };
                    GameDetector.SetOriginalDesktopResolution(s.OrigW, s.OrigH);          // 同步给检测器并写入备份文件
                    try { File.WriteAllText(backupFile, s.OrigW + "," + s.OrigH + "," + s.OrigFreq); } catch { }
                    exitToTrayChoice = s.ExitToTray;
                    autoStart = s.AutoStart;
                    AppRuntime.SilentApply = s.SilentApply;
                    autoDetectGame = s.AutoDetectGame;
                    noMidGameSwitch = s.NoMidGameSwitch;
                    animSpeed = s.AnimSpeed; UIAnim.Speed = animSpeed;
                    // 目标显示器有变化时更新
                    string newMon = s.TargetMonitor ?? "";
                    // Compares case-insensitively, with null treated as empty. When both settings
                    // resolve to the same device name, the switch is treated as the same monitor
                    // and the recorded original resolution is kept.
                    if (!string.Equals(DisplayApi.TargetDevice ?? "", newMon, StringComparison.OrdinalIgnoreCase)) {
                        bool sameMon = string.Equals(DisplayApi.ResolveDeviceName(DisplayApi.TargetDevice), DisplayApi.ResolveDeviceName(newMon), StringComparison.OrdinalIgnoreCase);
                        DisplayApi.TargetDevice = newMon;
                        // For a real monitor change, the current mode is taken as the new original
                        // only if it is at least 1280 wide with a positive height; for example,
                        // 2560×1440@165 becomes the record and the backup "2560,1440,165".
                        // Otherwise the old record stays.
                        if (!sameMon) {
                            // 换屏了:之前记的"原始分辨率"属于旧屏——按当前合理分辨率重记一次,并覆盖备份,让恢复对上号
                            try { DisplayMode cur = DisplayApi.GetCurrentMode(); if (cur != null && cur.Width >= 1280 && cur.Height > 0) { originalResolution = cur; GameDetector.SetOriginalDesktopResolution(cur.Width, cur.Height); try { File.WriteAllText(backupFile, cur.Width + "," + cur.Height + "," + cur.Frequency); } catch { } SetStatus(Lang.T("目标显示器已更新，原始分辨率记为 ", "Target monitor updated, original res = ", "目標顯示器已更新，原始解析度記為 ", "対象モニターを更新、元の解像度 = ", "대상 모니터 변경, 원본 해상도 = ", "Écran cible mis à jour, résolution = ", "Zielmonitor geändert, Auflösung = ", "Monitor actualizado, resolución = ", "Целевой монитор обновлён, разрешение = ") + cur.Width + "×" + cur.Height); } } catch { }
                        }
                    }
                    // 热键:开启或改键时重注册,关闭时解绑
                    bool wasOn = AppRuntime.HotkeyEnabled;
                    AppRuntime.HotkeyEnabled = s.HotkeyOn;
                    int oldSw = AppRuntime.HotkeySwitchVk, oldRe = AppRuntime.HotkeyRestoreVk;
                    // A key code of zero or less from the dialog keeps the current key, so
                    // keysChanged only reflects real reassignments.
                    if (s.HotkeySwitchVk > 0) AppRuntime.HotkeySwitchVk = s.HotkeySwitchVk;
                    if (s.HotkeyRestoreVk > 0) AppRuntime.HotkeyRestoreVk = s.HotkeyRestoreVk;
                    bool keysChanged = oldSw != AppRuntime.HotkeySwitchVk || oldRe != AppRuntime.HotkeyRestoreVk;
                    // Hotkeys are re-registered when turned on or when keys change while on.
                    // Unregistering first drops the old keys before the new ones are registered.
                    // Turning hotkeys off unregisters only if they were on.
                    if (AppRuntime.HotkeyEnabled) { if (!wasOn || keysChanged) { UnregisterGlobalHotkeys(); RegisterGlobalHotkeys(); } }
                    else if (wasOn) UnregisterGlobalHotkeys();
                    // The save runs before ApplyAutoStart, and ApplyAutoStart reads autoStart and
                    // SilentApply, so the Run entry's "--silent" flag follows the new silent
                    // setting.
                    SaveAppSettings();
                    ApplyAutoStart();
                }
                RefreshStatus();
                
                // A negative PendingTheme means no theme was picked, and picking the current theme
                // is skipped. The check runs whether or not the dialog returned OK.
                if (s.PendingTheme >= 0 && s.PendingTheme != ValTheme.ThemeId) {
                    BeginBusy(Lang.T("正在切换主题…", "Switching theme…", "正在切換主題…", "テーマを切り替え中…", "테마 전환 중…", "Changement de thème…", "Design wird gewechselt…", "Cambiando tema…", "Смена темы…"));
                    try {
                        ValTheme.ApplyTheme(s.PendingTheme);
                        // The OK branch above saved the old theme over the one the dialog wrote.
                        SaveAppSettings();
                        ReSkinVisuals();
                        // The old toolbox is disposed and cleared so that EnsureToolbox builds a
                        // fresh one under the new theme.
                        try { if (_toolbox != null && !_toolbox.IsDisposed) _toolbox.Dispose(); } catch { }
                        _toolbox = null;
                    } finally {
                        // The busy state is cleared in finally, so it ends even when applying the
                        // theme throws; that exception still leaves ShowSettings.
                        EndBusy();
                    }
                }
                
                SetupConfigWatcher();
            }
        }

        /// <summary>
        /// Rewrites every key each time, so the file always holds the full current set. Booleans
        /// are written through bool.ToString as "True" or "False", which LoadAppSettings tests with
        /// Contains("True"). All errors are swallowed, and a failed save leaves the previous file
        /// in place.
        /// </summary>
        private void SaveAppSettings() {
            try {
                string file = AppDataPath("app_settings.txt");
                // An unset close choice is stored as "None". On load it matches neither "True" nor
                // "False", so the field keeps its default.
                string closeAct = exitToTrayChoice.HasValue ? exitToTrayChoice.Value.ToString() : "None";
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("closeAction=" + closeAct);
                sb.AppendLine("autoStart=" + autoStart);
                sb.AppendLine("lang=" + (int)Lang.Current);
                sb.AppendLine("accountRegion=" + GameDetector.AccountRegion);
                sb.AppendLine("autoSync=" + autoSync);
                sb.AppendLine("autoDetectGame=" + autoDetectGame);
                sb.AppendLine("noMidGameSwitch=" + noMidGameSwitch);
                // Invariant culture with "0.###" writes 1.25 as "1.25" and 1.23456 as "1.235",
                // keeping a dot separator that the invariant parse in LoadAppSettings accepts
                // under any system culture.
                sb.AppendLine("animSpeed=" + animSpeed.ToString("0.###", CultureInfo.InvariantCulture));
                sb.AppendLine("targetMonitor=" + (DisplayApi.TargetDevice ?? ""));
                sb.AppendLine("silentApply=" + AppRuntime.SilentApply);
                sb.AppendLine("hotkey=" + AppRuntime.HotkeyEnabled);
                // VK:非 ASCII 按键(小键盘等)靠这个才能持久化
                sb.AppendLine("hotkeySwitchVk=" + AppRuntime.HotkeySwitchVk);
                sb.AppendLine("hotkeyRestoreVk=" + AppRuntime.HotkeyRestoreVk);
                sb.AppendLine("theme=" + ValTheme.ThemeId);
                sb.AppendLine("themev2=1");                       // 新编号主题集:读取时据此跳过旧编号迁移
                // 窗口处于正常状态时保存左上角坐标
                try { if (WindowState == FormWindowState.Normal) { sb.AppendLine("winX=" + Location.X); sb.AppendLine("winY=" + Location.Y); } } catch { }
                sb.AppendLine("gameProfile=" + GameProfiles.CurrentId);
                sb.AppendLine("gameProcess=" + GameProfiles.CustomProcess);
                // 各游戏手动分辨率都带下来,切方案不丢第二个游戏的设置
                for (int i = 0; i < GameProfiles.All.Length; i++) { DisplayMode m = GameDetector.GetManualGameResolution(i); if (m != null && m.Width > 0 && m.Height > 0) sb.AppendLine("manualRes" + i + "=" + m.Width + "x" + m.Height); }
                // 先写临时文件再替换原文件,避免中途失败把偏好覆盖成破文件
                string saveTmp = file + ".tmp";
                // UTF-8 without a byte-order mark, so the first line starts exactly with its key;
                // a leading BOM would make that line fail its StartsWith test on load.
                File.WriteAllText(saveTmp, sb.ToString(), new UTF8Encoding(false));
                // File.Replace needs an existing target, so the first save moves the temp file
                // into place instead. A null backup name means no backup copy is kept.
                if (File.Exists(file)) File.Replace(saveTmp, file, null);
                else File.Move(saveTmp, file);
            } catch { }
        }

        /// <summary>
        /// A single pass tests each line against every key prefix, so a later duplicate overrides
        /// an earlier one. Values outside the accepted ranges (language 0–8, region 0–2, theme,
        /// profile, key codes above 0) leave the current setting untouched. An absent file returns
        /// early and skips EnsureValidTargetDevice.
        /// </summary>
        private void LoadAppSettings() {
            try {
                string file = AppDataPath("app_settings.txt");
                if (!File.Exists(file)) return;
                string[] lines = File.ReadAllLines(file);
                // The themev2 marker is searched across the whole file before the loop because it
                // is written after the theme line. Without the marker, a stored theme id is passed
                // through MigrateLegacyId.
                bool themeUpgraded = Array.Exists(lines, l => l.StartsWith("themev2="));
                foreach (var line in lines) {
                    if (line.StartsWith("closeAction=")) {
                        string val = line.Substring(12).Trim();
                        if (val == "True") exitToTrayChoice = true;
                        else if (val == "False") exitToTrayChoice = false;
                    }
                    // Boolean keys use Contains("True"), so "False", an empty value or anything
                    // else reads as false.
                    if (line.StartsWith("autoStart=")) autoStart = line.Contains("True");
                    // Substring(5) skips "lang=", so "lang=3" selects language 3. Values outside
                    // 0–8 are ignored.
                    if (line.StartsWith("lang=")) { int l; if (int.TryParse(line.Substring(5), out l) && l >= 0 && l <= 8) Lang.Current = (LangType)l; }
                    if (line.StartsWith("accountRegion=")) { int r; if (int.TryParse(line.Substring(14), out r) && r >= 0 && r <= 2) GameDetector.AccountRegion = r; }
                    if (line.StartsWith("autoSync=")) autoSync = line.Contains("True");
                    if (line.StartsWith("autoDetectGame=")) autoDetectGame = line.Contains("True");
                    if (line.StartsWith("noMidGameSwitch=")) noMidGameSwitch = line.Contains("True");
                    // Parsed with invariant culture to match how SaveAppSettings wrote it, and
                    // UIAnim.Speed is updated immediately from the field.
                    if (line.StartsWith("animSpeed=")) { double.TryParse(line.Substring("animSpeed=".Length).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out animSpeed); UIAnim.Speed = animSpeed; }
                    if (line.StartsWith("targetMonitor=")) { DisplayApi.TargetDevice = line.Substring("targetMonitor=".Length).Trim(); }
                    if (line.StartsWith("silentApply=")) AppRuntime.SilentApply = line.Contains("True");
                    // The prefix includes "=", so the "hotkeySwitchVk=" and "hotkeyRestoreVk="
                    // lines do not match here.
                    if (line.StartsWith("hotkey=")) AppRuntime.HotkeyEnabled = line.Contains("True");
                    { int vk; if (line.StartsWith("hotkeySwitchVk=") && int.TryParse(line.Substring("hotkeySwitchVk=".Length), out vk) && vk > 0) AppRuntime.HotkeySwitchVk = vk; }
                    { int vk; if (line.StartsWith("hotkeyRestoreVk=") && int.TryParse(line.Substring("hotkeyRestoreVk=".Length), out vk) && vk > 0) AppRuntime.HotkeyRestoreVk = vk; }
                    { int t; if (line.StartsWith("theme=") && int.TryParse(line.Substring(6), out t) && t >= 0 && t < ValTheme.ThemeCount) ValTheme.ApplyTheme(themeUpgraded ? t : ValTheme.MigrateLegacyId(t)); }
                    { int p; if (line.StartsWith("gameProfile=") && int.TryParse(line.Substring("gameProfile=".Length), out p) && p >= 0 && p < GameProfiles.All.Length) GameProfiles.CurrentId = p; }
                    // The process name is stored as-is, without Trim, and may be empty.
                    if (line.StartsWith("gameProcess=")) GameProfiles.CustomProcess = line.Substring("gameProcess=".Length);
                    // For "manualRes1=2560x1440", eq is 10, the index text between the 9-character
                    // prefix and "=" is "1", and the value splits on 'x' into 2560 and 1440. The
                    // entry is applied only with a valid profile index, width of at least
                    // CONTENT_W and height of at least 480.
                    if (line.StartsWith("manualRes")) { int eq = line.IndexOf('='), idx; string[] wh; int pw, ph; if (eq > 0 && int.TryParse(line.Substring("manualRes".Length, eq - "manualRes".Length), out idx) && idx >= 0 && idx < GameProfiles.All.Length) { wh = line.Substring(eq + 1).Split('x'); if (wh.Length == 2 && int.TryParse(wh[0], out pw) && int.TryParse(wh[1], out ph) && pw >= CONTENT_W && ph >= 480) GameDetector.SetManualGameResolutionFor(idx, pw, ph); } }
                }
                // Runs once after the loop, so it sees the final targetMonitor value from the
                // file.
                DisplayApi.EnsureValidTargetDevice();
            } catch { }
        }

        /// <summary>
        /// Writes or removes the "ResSync" value under the current user's Run key. The executable
        /// path is wrapped in quotes so a path with spaces stays one argument, and " --silent" is
        /// appended when silent apply is on. DeleteValue with false does not throw when the value
        /// is absent, and a missing Run key skips everything.
        /// </summary>
        private void ApplyAutoStart() {
            try {
                string exePath = Application.ExecutablePath;
                using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true)) {
                    if (rk == null) return;
                    if (autoStart) { string cmd = "\"" + exePath + "\""; if (AppRuntime.SilentApply) cmd += " --silent"; rk.SetValue("ResSync", cmd); }
                    else rk.DeleteValue("ResSync", false);
                }
            } catch { }
        }

        /// <summary>
        /// Opens a modal About dialog with a localized title and the sections from
        /// GetAboutSections; the using block disposes it after it closes.
        /// </summary>
        private void ShowAbout() {
            string aboutText = ""; 
            using (InfoForm aboutForm = new InfoForm(Lang.T("关于 ResSync", "About ResSync", "關於 ResSync", "ResSyncについて", "ResSync 정보", "À propos de ResSync", "Über ResSync", "Acerca de ResSync", "О ResSync"), aboutText, GetAboutSections())) { aboutForm.ShowDialog(this); }
        }
    }
}
