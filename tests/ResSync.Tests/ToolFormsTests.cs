/*
 * Checks the crosshair tools and local services. CrossCheckForm and AimTrainerForm are built and
 * driven on TestEnv's single UI thread through TestEnv.Ui, and their private fields and handlers
 * are reached with TestEnv.Get and TestEnv.Call. ValCrosshair, MyCrosshairs, AiReviewer, AppConfig
 * and Lang are called directly. The tests share process-wide state such as mail.cfg, the
 * MyCrosshairs file and Lang.Current, and the assembly turns off parallel test runs. For that
 * reason several tests first set or afterwards restore the state they rely on.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ResSync.Tests
{
    public class CrosshairTests
    {
        /// <summary>
        /// Reading TestEnvReady.Now runs TestEnv's static constructor, which sets up the private
        /// HOME, the ports and English, before any test here touches them.
        /// </summary>
        static TestEnvReady _ = TestEnvReady.Now;

        [Fact]
        public void CrossCheckFormDecodesAPastedCode()
        {
            TestEnv.Ui(() =>
            {
            using (var f = new CrossCheckForm())
            {
                // "decoded" is read straight after setting Text, with no message pumping, so the
                // form must decode while the text change is being handled.
                TestEnv.Get<TextBox>(f, "txtCode").Text = "0;s;1;P;c;5;o;1;d;1;z;3;0b;1;0l;4;0o;2;0a;1;0f;0;1b;0";
                var c = TestEnv.Get<ProSettings.Cross>(f, "decoded");
                Assert.NotNull(c);
                Assert.Equal("#00FFFF", c.Color);
                Assert.True(c.CenterDot && c.Outlines && c.ShowInner);
                Assert.False(c.ShowOuter);
                Assert.Equal(4, c.InnerLength);

                // Text that is not a code must set "decoded" back to null rather than leave the
                // previous result in place.
                TestEnv.Get<TextBox>(f, "txtCode").Text = "hello world, not a code";
                Assert.Null(TestEnv.Get<ProSettings.Cross>(f, "decoded"));
            }
            });
        }

        [Fact]
        public void AimTrainerTurnsOnlyOnTheUsersOwnMouseMoves()
        {
            TestEnv.Ui(() =>
            {
                using (var f = new AimTrainerForm(new ProSettings.ProPlayer { Name = "t" }, new ProSettings.Cross()))
                {
                    // Show gives the arena panel a real size, and the aim point below is computed
                    // from that size.
                    f.Show();
                    TestEnv.Call(f, "StartRound");
                    var arena = TestEnv.Get<Panel>(f, "arena");
                    // The aim point is at the horizontal middle and 42% of the way down; an
                    // 800x500 arena would give (400, 210).
                    var aim = new System.Drawing.Point(arena.Width / 2, (int)(arena.Height * 0.42f));
                    System.Action<int, int> move = (x, y) => TestEnv.Call(f, "Arena_MouseMove", arena, new MouseEventArgs(MouseButtons.None, 0, x, y, 0));

                    // The warp's echoes land on the aim point: the first is flagged, the next is not.
                    move(aim.X + 100, aim.Y);
                    // Only the first, 100-pixel move may turn the camera. If the return to the aim
                    // point were counted as a move, the yaw would come back towards 0.
                    move(aim.X, aim.Y);
                    move(aim.X, aim.Y);
                    Assert.Equal(-0.3f, TestEnv.Get<float>(f, "camYaw"), 4);
                    // Every move keeps the same y, so the pitch must stay exactly 0.
                    Assert.Equal(0f, TestEnv.Get<float>(f, "camPitch"));

                    // A new round's bots are born on the new round's clock, not the last one's.
                    System.Threading.Thread.Sleep(50);
                    // After the 50 ms sleep, a BornAt stamped from the previous round's clock
                    // would be larger than the fresh clock's reading, and the check below would
                    // fail.
                    TestEnv.Call(f, "StartRound");
                    long now = TestEnv.Get<System.Diagnostics.Stopwatch>(f, "clock").ElapsedMilliseconds;
                    foreach (object bot in TestEnv.Get<System.Collections.IList>(f, "bots"))
                        Assert.True(TestEnv.Get<long>(bot, "BornAt") <= now);
                }
            });
        }

        [Fact]
        public void CustomColourWinsAndOuterLinesTurnOnWithoutTheirSwitch()
        {
            var c = new ProSettings.Cross();
            // The u colour must win over the one chosen by c, and the outer lines count as shown
            // even though no switch for them is set.
            Assert.True(ValCrosshair.Decode("0;P;c;8;u;FF0000FF;1l;6;1v;2", c));
            Assert.Equal("#FF0000", c.Color);
            Assert.True(c.ShowOuter);
            Assert.Equal(6, c.OuterLength);
            // A code with nothing after its P marker returns false.
            Assert.False(ValCrosshair.Decode("0;P;", new ProSettings.Cross()));

            // An all-zero u is no custom colour, and the preset replaces a colour already there.
            c = new ProSettings.Cross { Color = "#FFFFFF" };
            Assert.True(ValCrosshair.Decode("0;P;c;5;u;00000000", c));
            Assert.Equal("#00FFFF", c.Color);
        }

        [Fact]
        public void MyCrosshairsKeepsCodesAcrossReloadAndUpdatesByCode()
        {
            // Saved crosshairs live under the run's shared AppData, so entries from earlier tests
            // are cleared first.
            MyCrosshairs.Clear();
            MyCrosshairs.Add("Mine", "T1", "0;P;c;5;o;1");
            MyCrosshairs.Add("Other", "", "0;P;c;1;o;1");
            // "Renamed" has the same code as "Mine", so it replaces that entry instead of adding a
            // third, which leaves two.
            MyCrosshairs.Add("Renamed", "T2", "0;P;c;5;o;1");
            // Reload reads the list back from my_crosshairs.txt, so the counts below prove the
            // entries were written to disk.
            MyCrosshairs.Reload();
            var all = MyCrosshairs.All();
            Assert.Equal(2, all.Count);
            Assert.Equal("Other", all[0].Name);
            Assert.Equal("Renamed", all[1].Name);
            Assert.Equal("T2", all[1].Team);
            Assert.True(File.Exists(Path.Combine(TestEnv.AppData, "my_crosshairs.txt")));
            // An empty code is refused, and Add returns null.
            Assert.Null(MyCrosshairs.Add("x", "y", ""));
        }
    }

    public class LocalServicesTests
    {
        static TestEnvReady _ = TestEnvReady.Now;

        [Fact]
        public void LocalReviewerSortsJunkFromFeedback()
        {
            // With mail.cfg holding only a comment there is no server to ask, so Review must judge
            // by itself and report Source "local".
            TestEnv.MailCfg("# no servers");
            var bug = AiReviewer.Review("Crash", "The program crashes when I press F9");
            Assert.True(bug.Judged && bug.Useful);
            Assert.Equal("bug", bug.Category);
            Assert.Equal("local", bug.Source);

            var ad = AiReviewer.Review("", "代练上分 加微信 xxx");
            Assert.False(ad.Useful);
            Assert.Equal("spam", ad.Category);
            // A lone punctuation mark and a long run of a single letter are both judged not
            // useful.
            Assert.False(AiReviewer.Review("", "!").Useful);
            Assert.False(AiReviewer.Review("", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa").Useful);
        }

        [Fact]
        public void MailCfgFirstKeyWinsAndCommentsAreSkipped()
        {
            // The keys match regardless of case (HOST, Port) and spaces around '=' are trimmed.
            // The first occurrence wins, so the value is first.example and not second. Lines
            // starting with '#' are skipped. An empty value such as "to=" falls back to the
            // default. A value is split only at its first '=', so pass becomes "a=b".
            TestEnv.MailCfg("# host=commented", "HOST = first.example", "host=second", "port=2525", "to=", "pass=a=b");
            Assert.Equal("first.example", AppConfig.Get("host"));
            Assert.Equal(2525, AppConfig.GetInt("Port", 1));
            Assert.Equal("fallback", AppConfig.Get("to", "fallback"));
            Assert.Equal("a=b", AppConfig.Get("pass"));
            Assert.Equal(7, AppConfig.GetInt("missing", 7));
        }

        [Fact]
        public void LanguageFollowsTheSystemCulture()
        {
            // The culture and Lang.Current are process-wide, so the finally block puts back the
            // old culture and the EN that TestEnv set.
            CultureInfo old = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-TW");
                Assert.Equal(LangType.TW, Lang.FromSystemCulture());
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
                Assert.Equal(LangType.CN, Lang.FromSystemCulture());
                // de-AT maps by its language to DE, while the unsupported pt-BR falls back to EN.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-AT");
                Assert.Equal(LangType.DE, Lang.FromSystemCulture());
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
                Assert.Equal(LangType.EN, Lang.FromSystemCulture());
                Lang.Current = LangType.TW;
                Assert.Equal("繁體中文", Lang.CurrentName);
            }
            finally { Thread.CurrentThread.CurrentUICulture = old; Lang.Current = LangType.EN; }
        }
    }
}
