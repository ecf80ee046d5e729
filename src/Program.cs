/*
 * Starts the application as a single instance. It first opts into DPI awareness and a 1 ms timer
 * period, then uses a named mutex either to become the running instance or, after a 2.5 s wait, to
 * surface the existing instance and exit. The running instance installs global exception handlers
 * and reads language and theme from app_settings.txt under roaming AppData before any UI text is
 * built. It then records the silent-start flag, optionally starts the splash, and runs MainForm
 * until it closes, after which it releases the mutex. An exception escaping startup is shown in
 * the custom dialog, with a plain MessageBox as the fallback.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;

namespace ResSync
{
    internal static class Program
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced from startup until Main releases it
        /// after the message loop ends.
        /// </summary>
        private static Mutex singleInstanceMutex;

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        // 找到已经在运行的 ResSync（排除自己，按进程名查），把它叫到前台；成功时返回 true。
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        /// <summary>
        /// The ShowWindow command that restores a minimized window to its previous size and
        /// position. It is used only when IsIconic reports the window as minimized.
        /// </summary>
        private const int SW_RESTORE = 9;

        /// <summary>
        /// Walks every process sharing this executable's process name and skips its own id. It
        /// restores and activates the first one whose main window handle is non-zero, then returns
        /// true. A process with a zero handle is disposed and skipped. The method returns false
        /// when no such window exists or when enumeration throws.
        /// </summary>
        private static bool BringExistingInstanceToFront()
        {
            try
            {
                int mine = System.Diagnostics.Process.GetCurrentProcess().Id;
                string name = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                System.Diagnostics.Process[] all = System.Diagnostics.Process.GetProcessesByName(name);
                foreach (System.Diagnostics.Process p in all)
                {
                    if (p.Id == mine) { try { p.Dispose(); } catch { } continue; }
                    IntPtr h = p.MainWindowHandle;
                    if (h != IntPtr.Zero)
                    {
                        try
                        {
                            if (IsIconic(h)) ShowWindow(h, SW_RESTORE);
                            SetForegroundWindow(h);
                        }
                        catch { }
                        try { p.Dispose(); } catch { }
                        return true;
                    }
                    try { p.Dispose(); } catch { }
                }
            }
            catch { }
            return false;
        }

        [STAThread]
        static void Main()
        {
            // 让本进程自己做显示缩放，避免高 DPI 下系统把窗体位图拉伸变糊。
            try { SetProcessDPIAware(); } catch { }
            // 向系统申请 1ms 的定时精度，让界面动画更平滑。
            try { timeBeginPeriod(1); } catch { }

            bool createdNew;
            // initiallyOwned true gives this thread ownership only when createdNew comes back
            // true. Otherwise another process holds the name, and this thread owns nothing until
            // WaitOne succeeds.
            singleInstanceMutex = new Mutex(true, "ResSync_SingleInstance_Mutex", out createdNew);
            if (!createdNew)
            {
                // 先等一会儿锁：旧进程可能正在退出。拿到锁就正常启动；
                // 真有另一个活着的实例才把它叫到前台、自己退出。
                bool acquired = false;
                // WaitOne returns true if the holder releases the mutex or exits within 2500 ms,
                // and any exception from the wait is treated as not acquired.
                try { acquired = singleInstanceMutex.WaitOne(2500); } catch { }
                if (!acquired)
                {
                    bool silent = false;
                    try
                    {
                        foreach (string arg in Environment.GetCommandLineArgs())
                            if (arg.Equals("--silent", StringComparison.OrdinalIgnoreCase)) silent = true;
                    }
                    catch { }
                    // Because of short-circuiting, "--silent" skips both the search for the
                    // existing window and the message box, so a silent second launch just exits.
                    // Without the flag, the box appears only when no existing window could be
                    // brought forward.
                    if (!silent && !BringExistingInstanceToFront())
                    {
                        using (CustomMessageBox ui = new CustomMessageBox("ResSync", Lang.T("程序已经在运行中！\n请检查任务栏或系统托盘。", "ResSync is already running!\nCheck taskbar or system tray.", "程式已經在運行中！\n請檢查工作列或系統托盤。", "プログラムは既に実行中です！\nタスクバーまたはシステムトレイを確認してください。", "프로그램이 이미 실행 중입니다!\n작업 표시줄 또는 시스템 트레이를 확인하세요.", "ResSync est déjà en cours d'exécution !\nVérifiez la barre des tâches ou la zone de notification.", "ResSync wird bereits ausgeführt!\nTaskleiste oder Infobereich prüfen.", "¡ResSync ya se está ejecutando!\nRevisa la barra de tareas o la bandeja.", "ResSync уже запущен!\nПроверьте панель задач или трей.")))
                        {
                            ui.ShowDialog();
                        }
                    }
                    // Exits without releasing the mutex, which this thread never acquired on this
                    // path.
                    return;
                }
            }

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Failures on the UI thread are logged first and then shown with message and stack
                // trace. If the custom dialog itself fails, a standard MessageBox with only the
                // message is used instead.
                Application.ThreadException += (s, e) =>
                {
                    DiagnosticsLog.Exception("ThreadException", e.Exception);
                    try { using (CustomMessageBox c = new CustomMessageBox(Lang.T("错误", "Error", "錯誤", "エー", "오류", "Erreur", "Fehler", "Error", "Ошибка"), e.Exception.Message + "\n\n" + e.Exception.StackTrace)) { c.ShowDialog(); } }
                    catch { try { MessageBox.Show(Lang.T("错误: ", "Error: ", "錯誤: ", "エラー", "오류: ", "Erreur : ", "Fehler: ", "Error: ", "Ошибка: ") + e.Exception.Message, "ResSync", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { } }
                };
                // ExceptionObject is not guaranteed to be an Exception, so ex may be null. The log
                // call still runs with it, and the dialog falls back to an "unknown error" text.
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    Exception ex = e.ExceptionObject as Exception;
                    DiagnosticsLog.Exception("UnhandledException", ex);
                    try { using (CustomMessageBox c = new CustomMessageBox(Lang.T("严重错误", "Fatal Error", "嚴重錯誤", "致命的エラー", "치명적 오류", "Erreur fatale", "Schwerwiegender Fehler", "Error fatal", "Критическая ошибка"), ex != null ? ex.Message : Lang.T("未知错误", "Unknown error", "未知錯誤", "不明なエラー", "알 수 없는 오류", "Erreur inconnue", "Unbekannter Fehler", "Error desconocido", "Неизвестная ошибка"))) { c.ShowDialog(); } }
                    catch { try { MessageBox.Show(Lang.T("严重错误: ", "Fatal: ", "嚴重錯誤: ", "致命的", "치명적", "Fatal : ", "Fatal: ", "Fatal: ", "Критическая: ") + (ex != null ? ex.Message : Lang.T("未知", "Unknown", "未知", "不明", "알 수 없음", "Inconnu", "Unbekannt", "Desconocido", "Неизвестно")), "ResSync", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { } }
                };

                // 必须在创建 MainForm 之前确定语言/主题：构造函数里就会用到 Lang.T
                bool silentStart = false;
                try
                {
                    foreach (string arg in Environment.GetCommandLineArgs())
                        if (arg.Equals("--silent", StringComparison.OrdinalIgnoreCase)) silentStart = true;
                }
                catch { }
                try
                {
                    // app_settings.txt under the roaming AppData "ResSync" folder. A missing file
                    // leaves theme 0 and falls through to the system language.
                    string cfgPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ResSync", "app_settings.txt");
                    int savedTheme = 0;
                    bool sawThemeV2 = false, sawLang = false;
                    if (System.IO.File.Exists(cfgPath))
                    {
                        string[] lines = System.IO.File.ReadAllLines(cfgPath);
                        // 没有 themev2 标记的旧配置，主题编号要先迁移到新编号。
                        sawThemeV2 = Array.Exists(lines, x => x.StartsWith("themev2="));
                        foreach (string l in lines)
                        {
                            int li;
                            // Only ids 0–8 are accepted, matching the nine strings every Lang.T
                            // call supplies. An out-of-range or non-numeric value is ignored, as
                            // if no language had been saved.
                            if (l.StartsWith("lang=") && int.TryParse(l.Substring(5), out li) && li >= 0 && li <= 8)
                            {
                                Lang.Current = (LangType)li;
                                sawLang = true;
                            }
                            // The themev2 flag anywhere in the file marks every theme= line as a
                            // new id, as LoadAppSettings reads it (SaveAppSettings writes theme=
                            // before themev2=1). If several theme= lines appear, the last valid
                            // one wins.
                            int n;
                            if (l.StartsWith("theme=") && int.TryParse(l.Substring(6), out n) && n >= 0 && n < ValTheme.ThemeCount)
                                savedTheme = sawThemeV2 ? n : ValTheme.MigrateLegacyId(n);
                        }
                    }
                    // 没存过语言时跟随系统而不是永远落到简体中文，国际版首次启动就不用先切一次
                    if (!sawLang) Lang.Current = Lang.FromSystemCulture();
                    // Applied even when the file is missing or has no valid theme line, in which
                    // case theme 0 is used. If reading the file throws, this step is skipped
                    // together with the language fallback.
                    ValTheme.ApplyTheme(savedTheme);
                }
                catch { }

                // Set before MainForm is constructed so its startup code can see whether this is a
                // silent launch.
                AppRuntime.SilentBoot = silentStart;
                DiagnosticsLog.Info("程序启动 (语言=" + Lang.CurrentName + ", 主题=" + ValTheme.ThemeDisplayName(ValTheme.ThemeId) + ", 静默=" + (silentStart ? "是" : "否") + ")");

                // This thread owns the WinForms synchronization context before the splash's thread
                // makes a window: under Mono awaits come back to the thread that made it first.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

                // 静默自启时不显示启动动画。
                if (!silentStart)
                    LoadingHost.Start();

                // Blocks until MainForm closes. The mutex is released only on a normal return; an
                // exception here goes to the launch-error dialog below instead.
                Application.Run(new MainForm());
                if (singleInstanceMutex != null)
                {
                    // ReleaseMutex requires the calling thread to own the mutex. Both paths that
                    // reach this point leave the main thread as owner, either by creating the
                    // mutex or by acquiring it with WaitOne.
                    singleInstanceMutex.ReleaseMutex();
                    singleInstanceMutex.Dispose();
                    singleInstanceMutex = null;
                }
            }
            catch (Exception ex)
            {
                // Startup exceptions show the message and stack trace in the custom dialog,
                // falling back to a plain MessageBox with the message alone.
                try { using (CustomMessageBox c = new CustomMessageBox(Lang.T("启动失败", "Launch Error", "啟動失敗", "起動エー", "시작 오류", "Erreur de lancement", "Startfehler", "Error de inicio", "Ошибка запуска"), Lang.T("启动失败: ", "Launch failed: ", "啟動失敗: ", "起動に失敗", "시작 실패: ", "Échec du lancement : ", "Start fehlgeschlagen: ", "Error al iniciar: ", "Ошибка запуска: ") + ex.Message + "\n\n" + ex.StackTrace)) { c.ShowDialog(); } }
                catch { try { MessageBox.Show(Lang.T("启动失败: ", "Launch failed: ", "啟動失敗: ", "起動に失敗", "시작 실패: ", "Échec du lancement : ", "Start fehlgeschlagen: ", "Error al iniciar: ", "Ошибка запуска: ") + ex.Message, "ResSync", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { } }
            }
        }

        /// <summary>
        /// Called once at startup with 1 to ask the system for 1 ms timer resolution; its return
        /// value is ignored.
        /// </summary>
        [DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint uMilliseconds);
    }
}
