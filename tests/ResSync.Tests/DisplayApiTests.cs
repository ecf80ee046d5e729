/*
 * xUnit tests that drive DisplayApi against a monitor description written by TestEnv.Display. Each
 * monitor is one space-separated line: the device name, "primary" or "-", the current mode, then
 * the supported modes as WxH@Hz. The file path returned by TestEnv.Display is the one
 * ChangeResolution rewrites, so a test can read the applied mode back from it.
 * DisplayApi.TargetDevice is static, so several tests set it to "" (the primary) before relying on
 * it.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ResSync.Tests
{
    /// <summary>DisplayApi on the display stand-in (stubs/display), whose monitors live in a text file.</summary>
    public class DisplayApiTests
    {
        /// <summary>
        /// A static initializer that evaluates TestEnvReady.Now when the class is first used, so
        /// the test environment is ready before any test here runs.
        /// </summary>
        static TestEnvReady _ = TestEnvReady.Now;

        [Fact]
        public void SwitchChangesTheModeAndReadsItBack()
        {
            // Current mode 1920x1080@144, followed by five supported modes.
            string file = TestEnv.Display(@"\\.\DISPLAY1 primary 1920x1080@144 1920x1080@144 1920x1080@60 1280x960@144 1280x960@60");
            DisplayApi.TargetDevice = "";
            // With frequency 0, DisplayApi picks the rate itself. Here 1280x960 is offered at 144
            // and 60, and the result is 144, as the asserts below check.
            Assert.True(DisplayApi.ChangeResolution(1280, 960, 0));
            DisplayMode m = DisplayApi.GetCurrentMode();
            Assert.Equal(1280, m.Width);
            Assert.Equal(960, m.Height);
            Assert.Equal(144, m.Frequency);
            // The description file itself is rewritten, with the new mode as the third field.
            Assert.Contains("primary 1280x960@144", File.ReadAllText(file));
            Assert.True(DisplayApi.ChangeResolution(1920, 1080, 60));
            Assert.Equal(60, DisplayApi.GetCurrentMode().Frequency);
        }

        [Fact]
        public void ModeTheMonitorLacksIsRefusedAndTheDesktopStays()
        {
            TestEnv.Display(@"\\.\DISPLAY1 primary 1920x1080@144 1920x1080@144 1280x960@60");
            DisplayApi.TargetDevice = "";
            // 1440x1080 is not listed, so the change is refused.
            Assert.False(DisplayApi.ChangeResolution(1440, 1080, 0));
            // 1280x960 exists only at 60, so asking for 144 is refused rather than switched to
            // another rate.
            Assert.False(DisplayApi.ChangeResolution(1280, 960, 144));
            Assert.False(DisplayApi.IsResolutionSupported(1440, 1080));
            DisplayMode m = DisplayApi.GetCurrentMode();
            Assert.Equal(1920, m.Width);
            Assert.Equal(144, m.Frequency);
        }

        [Fact]
        public void PickFrequencyPrefersTheBaselineElseTheHighestRate()
        {
            TestEnv.Display(@"\\.\DISPLAY1 primary 1920x1080@144 1920x1080@144 1920x1080@60 1280x960@75 1280x960@60");
            DisplayApi.TargetDevice = "";
            // The baseline 60 is offered at 1920x1080, so it is returned as is.
            Assert.Equal(60, DisplayApi.PickFrequency(null, 1920, 1080, 60));
            // 1280x960 has no 144, so the highest listed rate wins: 75 over 60.
            Assert.Equal(75, DisplayApi.PickFrequency(null, 1280, 960, 144));
            // A size with no listed mode gives 0.
            Assert.Equal(0, DisplayApi.PickFrequency(null, 800, 600, 60));
        }

        [Fact]
        public void TargetDeviceResolvesAndFallsBackToThePrimaryWhenGone()
        {
            TestEnv.Display(@"\\.\DISPLAY1 - 2560x1440@60 2560x1440@60",
                            @"\\.\DISPLAY2 primary 1920x1080@60 1920x1080@60 1280x960@60");
            // An empty name resolves to the primary, even though DISPLAY2 is listed second.
            Assert.Equal(@"\\.\DISPLAY2", DisplayApi.ResolveDeviceName(""));
            // Matching ignores case, and the listed spelling is returned.
            Assert.Equal(@"\\.\DISPLAY1", DisplayApi.ResolveDeviceName(@"\\.\display1"));
            Assert.Equal(2, DisplayApi.GetMonitors().Count());

            DisplayApi.TargetDevice = @"\\.\DISPLAY1";
            Assert.Equal(2560, DisplayApi.GetCurrentMode().Width);
            DisplayApi.EnsureValidTargetDevice();
            Assert.Equal(@"\\.\DISPLAY1", DisplayApi.TargetDevice);

            // A device that is not present is cleared to "", and reads then fall back to the
            // primary's 1920 width.
            DisplayApi.TargetDevice = @"\\.\DISPLAY7";
            DisplayApi.EnsureValidTargetDevice();
            Assert.Equal("", DisplayApi.TargetDevice);
            Assert.Equal(1920, DisplayApi.GetCurrentMode().Width);
        }

        [Fact]
        public void MonitorDeviceTurnsOffAndOnAndExclusiveFullscreenIsSeen()
        {
            TestEnv.Display(@"\\.\DISPLAY1 primary 1920x1080@144 1920x1080@144");
            Assert.False(DisplayApi.IsMonitorDeviceDisabled());
            Assert.True(DisplayApi.SetMonitorDeviceEnabled(false));
            Assert.True(DisplayApi.IsMonitorDeviceDisabled());
            Assert.True(DisplayApi.SetMonitorDeviceEnabled(true));
            Assert.False(DisplayApi.IsMonitorDeviceDisabled());

            try
            {
                // The game is started at 1280x960 with window mode "1", which does not count as
                // exclusive fullscreen; mode "0" does.
                TestEnv.Stub("game/game.sh", "start", "1280x960", "1");
                Assert.False(DisplayApi.IsExclusiveFullscreen());
                TestEnv.Stub("game/game.sh", "start", "1280x960", "0");
                Assert.True(DisplayApi.IsExclusiveFullscreen());
            }
            finally { TestEnv.Stub("game/game.sh", "stop"); }
            Assert.False(DisplayApi.IsExclusiveFullscreen());
        }
    }
}
