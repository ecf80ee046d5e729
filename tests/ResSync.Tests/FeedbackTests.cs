/*
 * FeedbackTests fill FeedbackForm's named controls and call its private Send through reflection on
 * the UI thread. The outcome is taken from the newest message text recorded in TestEnv.Dialogs,
 * then checked against the mail inbox, the spool folders and the app data files. Fresh deletes the
 * cooldown file and rewrites the mail configuration, so each test starts with no earlier sends
 * counted. FaqAndPromptTests check that FaqForm filters its list in place and that TextInputForm
 * returns trimmed text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ResSync.Tests
{
    /// <summary>FeedbackForm's own send path against the mail, AI and feedback stand-ins (stubs/servers).</summary>
    public class FeedbackTests
    {
        static TestEnvReady _ = TestEnvReady.Now;

        /// <summary>
        /// The send limit's record. The refused-input test shows that sends rejected before sending
        /// never create it.
        /// </summary>
        static string CooldownFile { get { return Path.Combine(TestEnv.AppData, "feedback_cooldown.txt"); } }

        /// <summary>Fills the form, presses send and waits for the message box it ends with; returns its text.</summary>
        static string Send(string contact, string title, string content, params string[] files)
        {
            string result = null;
            TestEnv.Ui(() =>
            {
                using (var f = new FeedbackForm())
                {
                    f.Show();
                    TestEnv.Get<ComboBox>(f, "cmbContact").Text = contact;
                    TestEnv.Get<TextBox>(f, "txtTitle").Text = title;
                    TestEnv.Get<TextBox>(f, "txtContent").Text = content;
                    // The array is wrapped in an object[] so reflection passes it as AddPaths'
                    // single argument rather than spreading it into separate ones.
                    if (files.Length > 0) TestEnv.Call(f, "AddPaths", new object[] { files });
                    // The count is taken before sending, so the wait ends only on a dialog
                    // produced by this send.
                    int before = TestEnv.Dialogs.Count;
                    TestEnv.Call(f, "Send");
                    Assert.True(TestEnv.PumpUntil(() => TestEnv.Dialogs.Count > before), "no result dialog");
                    result = TestEnv.Dialogs[TestEnv.Dialogs.Count - 1];
                }
            });
            return result;
        }

        static List<FeedbackMail> Inbox() { return MailService.FetchInbox(40); }

        static void Fresh(params string[] extra)
        {
            File.Delete(CooldownFile);
            // Extra lines such as feedback_url come first, followed by all the server lines from
            // TestEnv.Servers().
            TestEnv.MailCfg(extra.Concat(TestEnv.Servers()).ToArray());
        }

        [Fact]
        public void FeedbackReachesTheMailboxWithAttachmentAndVerdict()
        {
            Fresh();
            string shot = Path.Combine(TestEnv.Home, "shot.png");
            using (var bmp = new System.Drawing.Bitmap(8, 8)) bmp.Save(shot, System.Drawing.Imaging.ImageFormat.Png);
            string text = Send("me@example.com", "F9 crash", "The app crashes when I press F9 in game", shot, Path.Combine(TestEnv.Home, "notes.exe"));
            Assert.Contains("Sent", text);

            FeedbackMail mail = Inbox().First(m => m.Subject.Contains("F9 crash"));
            // The subject carries the feedback tag and the AI verdict in brackets.
            Assert.Contains("【ResSync 反馈】【AI:有用】", mail.Subject);
            Assert.Contains("crashes when I press F9", mail.Raw);
            // The newest raw message in the spool/mail folder that names the attachment is the one
            // this send produced.
            string eml = Directory.GetFiles(Path.Combine(TestEnv.Spool, "mail")).Select(File.ReadAllText).Last(t => t.Contains("shot.png"));
            Assert.Contains("X-Envelope-To: author@example.com", eml);
            Assert.Contains("me@example.com", eml);
        }

        [Fact]
        public void JunkIsArchivedNotSent()
        {
            Fresh();
            // The inbox size before the send lets the test prove that exactly one message was
            // added.
            int before = Inbox().Count;
            string text = Send("", "", "buy now!!! casino promo code www.example.com");
            Assert.Contains("Archived, not sent", text);
            Assert.Contains("buy now", File.ReadAllText(Path.Combine(TestEnv.AppData, "feedback_archive.log")));
            var mails = Inbox();
            // Only the archive copy went out, to archive_to, never the feedback itself.
            Assert.Equal(before + 1, mails.Count);
            Assert.Contains("已归档", mails.First().Subject);
        }

        [Fact]
        public void BadContactOrEmptyContentIsRefusedBeforeSending()
        {
            Fresh();
            int before = Inbox().Count;
            // Malformed addresses: no local part, a domain starting with a dot, a domain with no
            // dot, and a space in the local part.
            foreach (string bad in new[] { "@x.com", "a@.com", "a@b", "a b@c.de" })
                Assert.Contains("Invalid contact email", Send(bad, "t", "a real problem here"));
            // Content that is a single letter padded with spaces counts as no feedback.
            Assert.Contains("Please write some feedback", Send("a@b.cd", "title only", "  x "));
            Assert.Equal(before, Inbox().Count);
            // Refused sends count toward no limit.
            Assert.False(File.Exists(CooldownFile));
        }

        [Fact]
        public void TheFourthSendInFiveMinutesIsBlocked()
        {
            Fresh();
            // Three successful sends inside the window; a fourth form then opens with btnSend
            // disabled.
            for (int i = 0; i < 3; i++) Assert.Contains("Sent", Send("", "limit " + i, "The switch fails on my second monitor"));
            TestEnv.Ui(() =>
            {
                using (var f = new FeedbackForm())
                {
                    f.Show();
                    Control send = TestEnv.Get<Control>(f, "btnSend");
                    Assert.False(send.Enabled);
                    Assert.Contains("Too frequent", send.Text);
                }
            });
        }

        [Fact]
        public void ServerSideSubmitKeepsTheFilesAndADeadServerGivesTheError()
        {
            Fresh("feedback_url=" + TestEnv.Servers().First(l => l.StartsWith("ai_url=")).Replace("ai_url=", "").Replace("/ai/chat/completions", "/feedback"));
            string log = Path.Combine(TestEnv.Home, "log.png");
            File.WriteAllBytes(log, new byte[] { 1, 2, 3 });
            Assert.Contains("Sent", Send("x@y.org", "region", "Region shows ASIA but I am on CN", log));
            // Folder names are ordered, and the last one is taken as this submission's.
            string dir = Directory.GetDirectories(Path.Combine(TestEnv.Spool, "feedback")).OrderBy(d => d).Last();
            Assert.Contains("Region shows ASIA", File.ReadAllText(Path.Combine(dir, "feedback.json")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(dir, "log.png")));

            // Nothing answers on localhost port 1, so the submit must fail and the form must
            // report "Failed".
            Fresh("feedback_url=http://localhost:1/feedback");
            string text = Send("", "down", "Nothing works after the update");
            Assert.Contains("Failed", text);
        }
    }

    public class FaqAndPromptTests
    {
        static TestEnvReady _ = TestEnvReady.Now;

        [Fact]
        public void FaqSearchFindsAnswersAndShowsNothingForUnknownWords()
        {
            TestEnv.Ui(() =>
            {
                using (var f = new FaqForm())
                {
                    // The form's own list; a change to txtSearch filters it in place, so its Count
                    // is read after each change.
                    var items = TestEnv.Get<System.Collections.IList>(f, "items");
                    int all = items.Count;
                    Assert.True(all >= 6);
                    TestEnv.Get<TextBox>(f, "txtSearch").Text = "rebind";   // only in an answer
                    Assert.Single(items);
                    TestEnv.Get<TextBox>(f, "txtSearch").Text = "zeppelin";
                    Assert.Empty(items);
                    // A whitespace-only query shows the full list again.
                    TestEnv.Get<TextBox>(f, "txtSearch").Text = "  ";
                    Assert.Equal(all, items.Count);
                }
            });
        }

        [Fact]
        public void TextInputFormGivesBackWhatWasTyped()
        {
            TestEnv.Ui(() =>
            {
                using (var f = new TextInputForm("Other game", "Process name", "old.exe"))
                {
                    // Shown fires inside ShowDialog's modal loop, so the typed text and Confirm
                    // run while the dialog is open and ShowDialog then returns OK.
                    f.Shown += delegate { TestEnv.Get<TextBox>(f, "txtValue").Text = "  mygame.exe "; TestEnv.Call(f, "Confirm"); };
                    Assert.Equal(DialogResult.OK, f.ShowDialog());
                    Assert.Equal("mygame.exe", f.Value);
                }
            });
        }
    }
}
