using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ResSync
{
    /// <summary>
    /// Sees the game: its configured resolution and display mode (VALORANT's GameUserSettings.ini,
    /// or a file the user names), its process and window, the launcher, the account region and the
    /// player name, plus the manual resolution per game. Called from the detection thread and the
    /// UI thread at once, so every cache sits behind one lock.
    /// </summary>
    public static class GameDetector
    {
        static readonly object _lock = new object();

        // Launcher processes (without .exe) per region: 1 = ASIA (Riot Client), 2 = CN (ACLOS).
        static readonly string[] RiotProcesses = { "RiotClientServices", "Riot Client", "RiotClientUx" };
        static readonly string[] AclosProcesses = { "ACLOS" };

        static string LocalAppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        static string RoamingAppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }

        // ---------------- state (guarded by _lock) ----------------
        static readonly Dictionary<int, DisplayMode> _manual = new Dictionary<int, DisplayMode>();
        static Dictionary<int, string> _userPaths;
        static string _scanPath; static bool _scanDone; static DateTime _scanAt;
        static GameConfig _cfgCache; static string _cfgCachePath; static DateTime _cfgCacheTime; static int _cfgCacheId;
        static DisplayMode _window; static DisplayMode _monitor; static DisplayMode _original;
        static int _switching;
        static int _runningRegion = -1; static DateTime _runningRegionAt;
        static string _player; static bool _playerValid; static DateTime _playerAt;

        static volatile string _lastSource = "";
        public static string LastSource { get { return _lastSource; } }
        public static string LastDebugInfo { get; private set; }
        public static string PlayerName { get; private set; }

        /// <summary>0 = auto, 1 = ASIA, 2 = CN; saved as accountRegion=.</summary>
        public static int AccountRegion { get; set; }
        public static int LastResolvedRegion { get; private set; }

        static string ConfigLabel { get { return Lang.T("配置文件", "Config", "設定", "設定ファイル", "설정 파일", "Fichier de config", "Konfigurationsdatei", "Archivo de config", "Файл конфигурации"); } }
        static string ManualLabel { get { return Lang.T("手动设置", "Manual", "手動設定", "手動設定", "수동 설정", "Manuel", "Manuell", "Manual", "Вручную"); } }
        static string WindowLabel { get { return Lang.T("游戏窗口", "Game window", "遊戲視窗", "ゲームウィンドウ", "게임 창", "Fenêtre du jeu", "Spielfenster", "Ventana del juego", "Окно игры"); } }

        // ---------------- desktop / program switches ----------------
        public static void SetOriginalDesktopResolution(int w, int h)
        {
            lock (_lock) _original = new DisplayMode { Width = w, Height = h };
        }

        public static void UpdateMonitorResolution()
        {
            DisplayMode m = DisplayApi.GetCurrentMode();
            lock (_lock) _monitor = m;
        }

        /// <summary>While the program changes the mode, the game window's size is in flux and is not read.</summary>
        public static void BeginProgramSwitch() { lock (_lock) _switching++; }
        public static void EndProgramSwitch() { lock (_lock) { if (_switching > 0) _switching--; } }

        // ---------------- manual resolution per game ----------------
        public static void SetManualGameResolution(int w, int h) { SetManualGameResolutionFor(GameProfiles.CurrentId, w, h); }

        public static void SetManualGameResolutionFor(int profileId, int w, int h)
        {
            lock (_lock) { _manual[profileId] = new DisplayMode { Width = w, Height = h }; _cfgCache = null; }
        }

        public static DisplayMode GetManualGameResolution() { return GetManualGameResolution(GameProfiles.CurrentId); }

        public static DisplayMode GetManualGameResolution(int profileId)
        {
            lock (_lock)
            {
                DisplayMode m;
                return _manual.TryGetValue(profileId, out m) ? new DisplayMode { Width = m.Width, Height = m.Height } : null;
            }
        }

        public static void ClearManualGameResolution() { lock (_lock) { _manual.Remove(GameProfiles.CurrentId); _cfgCache = null; } }
        public static void ClearAllManualGameResolution() { lock (_lock) { _manual.Clear(); _cfgCache = null; } }

        // ---------------- user config path per game (kept in the app's data folder) ----------------
        static string UserPathsFile { get { return Path.Combine(RoamingAppData, "ResSync", "config_paths.txt"); } }

        static Dictionary<int, string> UserPaths()
        {
            if (_userPaths != null) return _userPaths;
            _userPaths = new Dictionary<int, string>();
            try
            {
                if (File.Exists(UserPathsFile))
                    foreach (string line in File.ReadAllLines(UserPathsFile, Encoding.UTF8))
                    {
                        int eq = line.IndexOf('='), id;
                        if (eq > 0 && int.TryParse(line.Substring(0, eq), out id) && eq + 1 < line.Length) _userPaths[id] = line.Substring(eq + 1);
                    }
            }
            catch { }
            return _userPaths;
        }

        static void SaveUserPaths()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UserPathsFile));
                List<string> lines = new List<string>();
                foreach (KeyValuePair<int, string> kv in UserPaths()) lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(UserPathsFile, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception ex) { DiagnosticsLog.Exception("SaveUserPaths", ex); }
        }

        public static void SetUserConfigPath(string path)
        {
            lock (_lock) { UserPaths()[GameProfiles.CurrentId] = path ?? ""; SaveUserPaths(); DropConfigCaches(); }
        }

        public static string GetUserConfigPath()
        {
            lock (_lock) { string p; return UserPaths().TryGetValue(GameProfiles.CurrentId, out p) ? p : ""; }
        }

        public static void ClearUserConfigPath() { lock (_lock) { UserPaths().Remove(GameProfiles.CurrentId); SaveUserPaths(); DropConfigCaches(); } }
        public static void ClearAllUserConfigPath() { lock (_lock) { UserPaths().Clear(); SaveUserPaths(); DropConfigCaches(); } }

        static void DropConfigCaches() { _cfgCache = null; _scanDone = false; _scanPath = null; }

        // ---------------- config file ----------------
        /// <summary>
        /// The config file of the current game: the user's path if set, else for VALORANT the most
        /// recently written %LocalAppData%\VALORANT\Saved\Config\&lt;account&gt;\Windows\GameUserSettings.ini.
        /// Null when there is none.
        /// </summary>
        public static string ScanConfigPath()
        {
            lock (_lock)
            {
                string user;
                if (UserPaths().TryGetValue(GameProfiles.CurrentId, out user) && !string.IsNullOrEmpty(user)) return user;
                if (!GameProfiles.IsValorant) return null;
                // A found file is kept while it exists; finding none is retried after 3 s, as the
                // game writes its file on first start.
                if (_scanDone && (_scanPath == null ? (DateTime.Now - _scanAt).TotalSeconds < 3 : File.Exists(_scanPath))) return _scanPath;
                _scanDone = true;
                _scanAt = DateTime.Now;
                _scanPath = null;
                try
                {
                    string root = Path.Combine(LocalAppData, "VALORANT", "Saved", "Config");
                    DateTime best = DateTime.MinValue;
                    if (Directory.Exists(root))
                        foreach (string dir in Directory.GetDirectories(root))
                        {
                            string p = Path.Combine(dir, "Windows", "GameUserSettings.ini");
                            if (!File.Exists(p)) continue;
                            DateTime t = File.GetLastWriteTime(p);
                            if (t > best) { best = t; _scanPath = p; }
                        }
                }
                catch (Exception ex) { DiagnosticsLog.Exception("ScanConfigPath", ex); }
                return _scanPath;
            }
        }

        public static void ResetConfigScanCache() { lock (_lock) { _scanDone = false; _scanPath = null; } }
        public static void InvalidateConfigCache() { lock (_lock) _cfgCache = null; }

        /// <summary>
        /// The game's resolution and display mode. A manual resolution for the current game wins
        /// over the file. Never null: nothing known gives an empty GameConfig.
        /// </summary>
        public static GameConfig ReadConfig()
        {
            string path = ScanConfigPath();
            lock (_lock)
            {
                GameConfig cfg = null;
                DateTime stamp = DateTime.MinValue;
                try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) stamp = File.GetLastWriteTime(path); } catch { }
                if (_cfgCache != null && _cfgCachePath == path && _cfgCacheTime == stamp && _cfgCacheId == GameProfiles.CurrentId) cfg = _cfgCache;
                else
                {
                    cfg = ParseConfig(path, stamp);
                    DisplayMode man;
                    if (_manual.TryGetValue(GameProfiles.CurrentId, out man))
                    {
                        cfg.Width = man.Width; cfg.Height = man.Height; cfg.Source = ManualLabel;
                    }
                    _cfgCache = cfg; _cfgCachePath = path; _cfgCacheTime = stamp; _cfgCacheId = GameProfiles.CurrentId;
                }
                if (cfg.Width > 0 && _window == null) _lastSource = cfg.Source;
                LastDebugInfo = "cfg=" + (path ?? "-") + " size=" + cfg.Width + "x" + cfg.Height + " mode=" + cfg.FullscreenModeRaw
                    + " window=" + (_window == null ? "-" : _window.Width + "x" + _window.Height) + " region=" + LastResolvedRegion;
                return Copy(cfg);
            }
        }

        static GameConfig Copy(GameConfig c)
        {
            return new GameConfig { Width = c.Width, Height = c.Height, Source = c.Source, Path = c.Path, FullscreenMode = c.FullscreenMode, FullscreenModeRaw = c.FullscreenModeRaw, ModTime = c.ModTime };
        }

        /// <summary>Reads ResolutionSizeX/Y and FullscreenMode (0 exclusive, 1 borderless, 2 windowed) from an ini.</summary>
        static GameConfig ParseConfig(string path, DateTime stamp)
        {
            GameConfig cfg = new GameConfig();
            if (string.IsNullOrEmpty(path)) return cfg;
            cfg.Path = path;
            if (stamp == DateTime.MinValue) return cfg;
            cfg.ModTime = stamp;
            try
            {
                Dictionary<string, int> v = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                string text;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader sr = new StreamReader(fs)) text = sr.ReadToEnd();
                foreach (Match m in Regex.Matches(text, @"^\s*(\w+)\s*=\s*(-?\d+)\s*$", RegexOptions.Multiline))
                {
                    int n;
                    if (!v.ContainsKey(m.Groups[1].Value) && int.TryParse(m.Groups[2].Value, out n)) v[m.Groups[1].Value] = n;
                }
                int w, h, mode;
                if ((v.TryGetValue("ResolutionSizeX", out w) && v.TryGetValue("ResolutionSizeY", out h)) ||
                    (v.TryGetValue("LastUserConfirmedResolutionSizeX", out w) && v.TryGetValue("LastUserConfirmedResolutionSizeY", out h)))
                {
                    if (w > 0 && h > 0) { cfg.Width = w; cfg.Height = h; cfg.Source = ConfigLabel; }
                }
                if (v.TryGetValue("FullscreenMode", out mode) || v.TryGetValue("LastConfirmedFullscreenMode", out mode))
                {
                    cfg.FullscreenModeRaw = mode;
                    cfg.FullscreenMode = mode == 0 ? Lang.T("独占全屏", "Exclusive fullscreen", "獨佔全螢幕", "排他的フルスクリーン", "전체 화면(독점)", "Plein écran exclusif", "Exklusiver Vollbildmodus", "Pantalla completa exclusiva", "Эксклюзивный полноэкранный")
                        : mode == 1 ? Lang.T("无边框全屏", "Borderless fullscreen", "無邊框全螢幕", "ボーダーレス", "테두리 없는 전체 화면", "Plein écran fenêtré", "Randloses Vollbild", "Pantalla completa sin bordes", "Безрамочный полноэкранный")
                        : Lang.T("窗口化", "Windowed", "視窗化", "ウィンドウ", "창 모드", "Fenêtré", "Fenstermodus", "Ventana", "Оконный");
                }
            }
            catch (Exception ex) { DiagnosticsLog.Warn("读取游戏配置失败: " + ex.Message); }
            return cfg;
        }

        // ---------------- process and window ----------------
        /// <summary>The running process of the current game, or null. The caller disposes it.</summary>
        public static Process GetGameProcess()
        {
            foreach (string name in GameProfiles.ActiveProcessNames())
            {
                Process[] ps;
                try { ps = Process.GetProcessesByName(name); } catch { continue; }
                Process found = null;
                foreach (Process p in ps)
                {
                    if (found == null) { try { if (!p.HasExited) { found = p; continue; } } catch { } }
                    p.Dispose();
                }
                if (found != null) return found;
            }
            return null;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr hwnd, out RECT rect);

        /// <summary>
        /// The running game window's client size, or null when there is no readable window, a
        /// manual resolution is set, or the window just covers the untouched desktop (a borderless
        /// window says nothing about the game's own resolution). Sets LastSource.
        /// </summary>
        public static DisplayMode GetGameWindowResolution()
        {
            lock (_lock)
            {
                if (_manual.ContainsKey(GameProfiles.CurrentId)) return null;
                if (_switching > 0) return _window;
            }
            DisplayMode found = null;
            try
            {
                using (Process p = GetGameProcess())
                {
                    IntPtr h = p == null ? IntPtr.Zero : p.MainWindowHandle;
                    RECT r;
                    if (h != IntPtr.Zero && GetClientRect(h, out r) && r.Right - r.Left >= 640 && r.Bottom - r.Top >= 480)
                        found = new DisplayMode { Width = r.Right - r.Left, Height = r.Bottom - r.Top };
                }
            }
            catch { }
            lock (_lock)
            {
                if (found != null && _original != null && _monitor != null
                    && found.Width == _monitor.Width && found.Height == _monitor.Height
                    && _monitor.Width == _original.Width && _monitor.Height == _original.Height)
                    found = null;
                _window = found;
                if (found != null) _lastSource = WindowLabel;
                return found;
            }
        }

        /// <summary>Forgets the detected window size and source, which belong to the previous game.</summary>
        public static void ResetGameResolution() { lock (_lock) { _window = null; _lastSource = ""; } }

        // ---------------- launcher and region ----------------
        static bool AnyRunning(string[] names)
        {
            foreach (string n in names)
            {
                try
                {
                    Process[] ps = Process.GetProcessesByName(n);
                    foreach (Process p in ps) p.Dispose();
                    if (ps.Length > 0) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>VALORANT's launcher (Riot Client or ACLOS) is running; other games have none here.</summary>
        public static bool IsLauncherRunning()
        {
            if (!GameProfiles.IsValorant) return false;
            return DetectRunningRegion() != 0;
        }

        /// <summary>Region of the running launcher: 2 = CN (ACLOS), 1 = ASIA (Riot Client), 0 = none. Cached for 2 s.</summary>
        public static int DetectRunningRegion()
        {
            lock (_lock)
                if (_runningRegion >= 0 && (DateTime.Now - _runningRegionAt).TotalSeconds < 2) return _runningRegion;
            int r = AnyRunning(AclosProcesses) ? 2 : AnyRunning(RiotProcesses) ? 1 : 0;
            lock (_lock)
            {
                _runningRegion = r; _runningRegionAt = DateTime.Now;
                if (r != 0) LastResolvedRegion = r;
            }
            return r;
        }

        public static void InvalidateRunningRegion() { lock (_lock) _runningRegion = -1; }

        /// <summary>The region in use: the fixed AccountRegion, else the running launcher's.</summary>
        public static int DetectActiveRegion()
        {
            int fixedRegion = AccountRegion;
            return fixedRegion == 1 || fixedRegion == 2 ? fixedRegion : DetectRunningRegion();
        }

        // ---------------- player name ----------------
        static readonly Regex NameRx = new Regex("\"game_name\"\\s*:\\s*\"([^\"]+)\"(?:\\s*,\\s*\"tag_line\"\\s*:\\s*\"([^\"]+)\")?");

        /// <summary>
        /// The logged-in player (name#tag) from the launcher's files: for CN the last login in
        /// %AppData%\ACLOS\logs\main.log; for ASIA, while the Riot Client's lockfile exists, the
        /// last login in its newest log. Null when nobody is logged in. Cached until invalidated
        /// or for 10 s.
        /// </summary>
        public static string GetPlayerName()
        {
            lock (_lock)
                if (_playerValid && (DateTime.Now - _playerAt).TotalSeconds < 10) return _player;
            string name = null;
            try
            {
                int region = DetectActiveRegion();
                if (region != 1) name = LastName(Path.Combine(RoamingAppData, "ACLOS", "logs", "main.log"));
                if (name == null && region != 2)
                {
                    string riot = Path.Combine(LocalAppData, "Riot Games", "Riot Client");
                    string logs = Path.Combine(riot, "Logs", "Riot Client Logs");
                    if (File.Exists(Path.Combine(riot, "Config", "lockfile")) && Directory.Exists(logs))
                    {
                        string newest = null; DateTime best = DateTime.MinValue;
                        foreach (string f in Directory.GetFiles(logs, "*.log"))
                        {
                            DateTime t = File.GetLastWriteTime(f);
                            if (t > best) { best = t; newest = f; }
                        }
                        if (newest != null) name = LastName(newest);
                    }
                }
            }
            catch (Exception ex) { DiagnosticsLog.Warn("读取玩家名失败: " + ex.Message); }
            lock (_lock) { _player = name; _playerValid = true; _playerAt = DateTime.Now; PlayerName = name; }
            return name;
        }

        /// <summary>The last game_name/tag_line in a log; a later "logout" line means nobody.</summary>
        static string LastName(string file)
        {
            if (!File.Exists(file)) return null;
            string text;
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader sr = new StreamReader(fs)) text = sr.ReadToEnd();
            MatchCollection ms = NameRx.Matches(text);
            if (ms.Count == 0) return null;
            Match m = ms[ms.Count - 1];
            if (text.IndexOf("logout", m.Index, StringComparison.OrdinalIgnoreCase) >= 0) return null;
            return m.Groups[2].Success ? m.Groups[1].Value + "#" + m.Groups[2].Value : m.Groups[1].Value;
        }

        public static void InvalidatePlayerNameCache() { lock (_lock) _playerValid = false; }
    }
}
