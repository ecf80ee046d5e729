/*
 * Tests GameDetector's config reading, manual resolutions, process detection and launcher data
 * against a scripted game and launcher driven through TestEnv.Stub. xUnit builds a new instance
 * for each test, so the constructor resets GameDetector's and GameProfiles' static state and
 * caches before every test, and Dispose stops the game and launcher afterwards. Reset clears the
 * detector's four caches so the next call looks at files and processes again. Ini is where the
 * script writes profile 0's config.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace ResSync.Tests
{
    /// <summary>GameDetector against the game and launcher stand-in (stubs/game/game.sh).</summary>
    public class GameDetectorTests : IDisposable
    {
        static TestEnvReady _ = TestEnvReady.Now;

        static string Ini { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALORANT", "Saved", "Config", "standin-ap", "Windows", "GameUserSettings.ini"); } }

        public GameDetectorTests()
        {
            // Profile 0 and region 0 are the defaults the other assertions assume.
            GameProfiles.CurrentId = 0;
            GameDetector.AccountRegion = 0;
            // Manual resolutions and user config paths persist, so they are cleared to keep
            // earlier tests from changing ReadConfig.
            GameDetector.ClearAllManualGameResolution();
            GameDetector.ClearAllUserConfigPath();
            Reset();
        }

        public void Dispose()
        {
            TestEnv.Stub("game/game.sh", "stop");
            TestEnv.Stub("game/game.sh", "launcher", "stop");
        }

        static void Reset()
        {
            GameDetector.ResetConfigScanCache();
            GameDetector.InvalidateConfigCache();
            GameDetector.InvalidateRunningRegion();
            GameDetector.InvalidatePlayerNameCache();
        }

        [Fact]
        public void ConfigFileGivesSizeModeAndPath()
        {
            // Started before the game ever wrote its file: the file is found once it appears.
            if (File.Exists(Ini)) File.Delete(Ini);
            Reset();
            // With no config file, ReadConfig gives an empty config with Width 0.
            Assert.Equal(0, GameDetector.ReadConfig().Width);
            TestEnv.Stub("game/game.sh", "set", "1280x960", "1");
            Thread.Sleep(3100);
            GameConfig c = GameDetector.ReadConfig();
            Assert.Equal(1280, c.Width);
            Assert.Equal(960, c.Height);
            // Raw mode 1 is reported as "Borderless fullscreen".
            Assert.Equal(1, c.FullscreenModeRaw);
            Assert.Equal("Borderless fullscreen", c.FullscreenMode);
            Assert.Equal(Path.GetFullPath(Ini), Path.GetFullPath(c.Path));
            Assert.Equal(Path.GetFullPath(Ini), Path.GetFullPath(GameDetector.ScanConfigPath()));
            Assert.True(c.ModTime.HasValue);
            // Records that the values came from the file, not from a manual entry.
            Assert.Equal("Config", GameDetector.LastSource);

            // The game rewrites its file: a changed modification time is read again.
            Thread.Sleep(1100);
            // Mode "0" is written, and the next read must show raw 0.
            TestEnv.Stub("game/game.sh", "set", "1920x1080", "0");
            c = GameDetector.ReadConfig();
            Assert.Equal(1920, c.Width);
            Assert.Equal(0, c.FullscreenModeRaw);
        }

        [Fact]
        public void ManualResolutionWinsPerGame()
        {
            // Writes the file at 1920x1080 without a mode argument.
            TestEnv.Stub("game/game.sh", "set", "1920x1080");
            Reset();
            // Stores the size for the current profile, 0. Profile 1 gets none, as the assert below
            // checks.
            GameDetector.SetManualGameResolution(1440, 1080);
            GameConfig c = GameDetector.ReadConfig();
            Assert.Equal(1440, c.Width);
            Assert.Equal("Manual", c.Source);
            // Even with a manual size, the config path is still reported.
            Assert.NotNull(c.Path);
            Assert.Null(GameDetector.GetManualGameResolution(1));
            Assert.Equal(1080, GameDetector.GetManualGameResolution(0).Height);

            // Clearing the manual size makes ReadConfig return the file's 1920 again.
            GameDetector.ClearManualGameResolution();
            Assert.Equal(1920, GameDetector.ReadConfig().Width);
        }

        [Fact]
        public void MissingOrBrokenConfigGivesAnEmptyConfig()
        {
            // A path that does not exist gives Width 0 and raw mode -1.
            GameDetector.SetUserConfigPath(Path.Combine(TestEnv.Home, "nowhere.ini"));
            GameConfig c = GameDetector.ReadConfig();
            Assert.Equal(0, c.Width);
            Assert.Equal(-1, c.FullscreenModeRaw);

            string broken = Path.Combine(TestEnv.Home, "broken.ini");
            // Unparsable numbers, NUL characters and empty values still give Width 0, but the path
            // is reported.
            File.WriteAllText(broken, "ResolutionSizeX=abc\n\0\0garbage=\nFullscreenMode=\n");
            GameDetector.SetUserConfigPath(broken);
            c = GameDetector.ReadConfig();
            Assert.Equal(0, c.Width);
            Assert.Equal(broken, c.Path);

            // The user's path is kept in the app's data folder, per game.
            Assert.Contains("0=" + broken, File.ReadAllText(Path.Combine(TestEnv.AppData, "config_paths.txt")));
            // Profile 1 has no user path and no file the scan can find, so the scan gives null.
            GameProfiles.CurrentId = 1;
            Assert.Null(GameDetector.ScanConfigPath());
        }

        [Fact]
        public void RunningGameIsSeenAndSoIsItsExit()
        {
            Assert.Null(GameDetector.GetGameProcess());
            TestEnv.Stub("game/game.sh", "start", "1280x960");
            using (var p = GameDetector.GetGameProcess()) Assert.NotNull(p);
            // The process only counts for the profile it belongs to.
            GameProfiles.CurrentId = 1;
            Assert.Null(GameDetector.GetGameProcess());
            GameProfiles.CurrentId = 0;
            TestEnv.Stub("game/game.sh", "stop");
            // Gives the stopped process time to exit before checking again.
            Thread.Sleep(200);
            Assert.Null(GameDetector.GetGameProcess());
        }

        [Fact]
        public void LauncherFilesGivePlayerNameAndRegion()
        {
            Assert.False(GameDetector.IsLauncherRunning());
            // A launcher for region "asia" with a player name; it reads back as region 1.
            TestEnv.Stub("game/game.sh", "launcher", "asia", "Ace#KR1");
            Reset();
            Assert.True(GameDetector.IsLauncherRunning());
            Assert.Equal(1, GameDetector.DetectActiveRegion());
            Assert.Equal("Ace#KR1", GameDetector.GetPlayerName());

            TestEnv.Stub("game/game.sh", "launcher", "stop");
            Reset();
            Assert.Null(GameDetector.GetPlayerName());
            // After the launcher stops, the name is gone, but the last resolved region stays 1.
            Assert.Equal(1, GameDetector.LastResolvedRegion);

            // A "cn" launcher reads back as region 2.
            TestEnv.Stub("game/game.sh", "launcher", "cn", "龙#CN9");
            Reset();
            Assert.Equal(2, GameDetector.DetectRunningRegion());
            Assert.Equal("龙#CN9", GameDetector.GetPlayerName());
            // A fixed region reads that region's launcher only.
            GameDetector.AccountRegion = 1;
            GameDetector.InvalidatePlayerNameCache();
            Assert.Null(GameDetector.GetPlayerName());
        }
    }
}
