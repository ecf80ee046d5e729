using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace ResSync.Tests
{
    /// <summary>The update check (Settings › About › Check Update, and the silent check) against the update stand-in.</summary>
    public class UpdateTests
    {
        static TestEnvReady _ = TestEnvReady.Now;

        static void Serve(string version)
        {
            // Sets a config made of the server entries only, with no update_url line.
            TestEnv.MailCfg(TestEnv.Servers());
            File.WriteAllText(Path.Combine(TestEnv.Spool, "update_version.txt"), version);
        }

        /// <summary>Presses Settings › About › Check Update and returns the dialog it ends with.</summary>
        static string CheckInSettings()
        {
            string text = null;
            TestEnv.Ui(() =>
            {
                using (var s = new SettingsForm())
                {
                    // Records the dialog count first so that only a dialog raised by this press
                    // ends the wait.
                    int before = TestEnv.Dialogs.Count;
                    TestEnv.Call(s, "CheckForUpdate", new ValButton());
                    // Keeps pumping UI messages until a new dialog appears; if none does, the test
                    // fails with "no answer".
                    Assert.True(TestEnv.PumpUntil(() => TestEnv.Dialogs.Count > before), "no answer");
                    text = TestEnv.Dialogs.Last();
                }
            });
            return text;
        }

        [Fact]
        public void NewerVersionIsReportedWithItsDownload()
        {
            Serve("V1.2");
            string latest = UpdateChecker.FetchLatest(3000);
            Assert.StartsWith("V1.2|http://", latest);
            // The answer has the form "version|url", so the second field is the download address.
            string url = latest.Split('|')[1].Trim();
            using (var wc = new WebClient()) Assert.Equal(File.ReadAllBytes(Path.Combine(TestEnv.Home, "update.bin")), wc.DownloadData(url));
            Assert.Contains("V1.2", CheckInSettings());
        }

        [Fact]
        public void SameVersionIsNotAnUpdate()
        {
            // The settings dialog must report "up to date" when the served version is V1.1.
            Serve("V1.1");
            Assert.Contains("up to date", CheckInSettings());
        }

        [Fact]
        public void UnreachableOrMalformedFileMeansNoUpdate()
        {
            // Points update_url at port 1 on localhost to stand for an unreachable server.
            TestEnv.MailCfg(new[] { "update_url=http://localhost:1/version.txt" }.Concat(TestEnv.Servers()).ToArray());
            Assert.Null(UpdateChecker.FetchLatest(1500));
            Assert.Contains("Cannot connect", CheckInSettings());

            string bad = Path.Combine(TestEnv.Home, "version.txt");
            // This text has no '|' separator, so FetchLatest must return null.
            File.WriteAllText(bad, "V9.9 no separator");
            TestEnv.MailCfg(new[] { "update_url=" + new Uri(bad).AbsoluteUri }.Concat(TestEnv.Servers()).ToArray());
            Assert.Null(UpdateChecker.FetchLatest(1500));
        }
    }
}
