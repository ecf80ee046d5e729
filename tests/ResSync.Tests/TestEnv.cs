using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ResSync.Tests
{
    /// <summary>
    /// Test helpers: a private HOME per test run, mail.cfg next to the assembly, and access to the
    /// forms' private members.
    /// </summary>
    static class TestEnv
    {
        public static readonly string Home;

        static TestEnv()
        {
            // One folder per test process; those of finished runs are removed.
            string all = Path.Combine(Path.GetTempPath(), "ressync-tests");
            int me = System.Diagnostics.Process.GetCurrentProcess().Id;
            if (Directory.Exists(all))
                foreach (string d in Directory.GetDirectories(all))
                {
                    int pid;
                    if (int.TryParse(Path.GetFileName(d), out pid) && pid != me && !Directory.Exists("/proc/" + pid))
                        try { Directory.Delete(d, true); } catch { }
                }
            Home = Path.Combine(all, me.ToString());
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
            Environment.SetEnvironmentVariable("RESSYNC_STANDIN_DIR", Path.Combine(Home, "standin"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "explorer") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("SMTP_PORT", FreePort().ToString());
            Environment.SetEnvironmentVariable("POP3_PORT", FreePort().ToString());
            Environment.SetEnvironmentVariable("HTTP_PORT", FreePort().ToString());
            File.WriteAllBytes(Path.Combine(Home, "update.bin"), new byte[] { 0x4D, 0x5A, 1, 2, 3 });
            Environment.SetEnvironmentVariable("UPDATE_FILE", Path.Combine(Home, "update.bin"));
            Environment.SetEnvironmentVariable("RESSYNC_WATCH_PID", System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
            ResSync.Lang.Current = ResSync.LangType.EN;
            AppDomain.CurrentDomain.ProcessExit += delegate
            {
                if (_servers != null) try { Stub("servers/start.sh", "stop"); } catch { }
            };
        }

        static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string[] _servers;
        public static string Spool { get { return Path.Combine(Home, "standin", "spool"); } }

        /// <summary>Starts the server stand-ins once and returns the mail.cfg lines that point at them.</summary>
        public static string[] Servers()
        {
            if (_servers == null)
            {
                string dir = Path.Combine(Home, "cfg");
                Stub("servers/start.sh", dir);
                _servers = File.ReadAllLines(Path.Combine(dir, "mail.cfg"));
            }
            return _servers;
        }

        // ---- one UI thread for every form the tests make ----
        static System.Threading.Thread _ui;
        static readonly System.Collections.Concurrent.BlockingCollection<Action> _uiWork = new System.Collections.Concurrent.BlockingCollection<Action>();
        /// <summary>Texts of the message boxes that were shown and closed by the tests' auto-closer.</summary>
        public static readonly System.Collections.Generic.List<string> Dialogs = new System.Collections.Generic.List<string>();

        /// <summary>A test's own handling of the windows that come up; true when it took the window.</summary>
        public static Func<System.Windows.Forms.Form, bool> OnDialog;

        /// <summary>
        /// Runs the action on the tests' UI thread and waits; exceptions come back to the caller.
        /// Every form a test makes goes through here: Mono's WinForms posts (BeginInvoke, awaits)
        /// to the thread that first made a window.
        /// </summary>
        public static void Ui(Action a)
        {
            if (_ui == null)
            {
                _ui = new System.Threading.Thread(() =>
                {
                    // As Application.Run would: awaits in the forms come back to this thread.
                    System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
                    var closer = new System.Windows.Forms.Timer { Interval = 50 };
                    closer.Tick += delegate
                    {
                        foreach (System.Windows.Forms.Form f in new System.Collections.ArrayList(System.Windows.Forms.Application.OpenForms))
                        {
                            if (!f.Visible || f.IsDisposed) continue;
                            if (OnDialog != null && OnDialog(f)) continue;
                            if (f is ResSync.CustomMessageBox || f is ResSync.ChoiceDialog) { Dialogs.Add(AllText(f)); f.Close(); }
                        }
                    };
                    closer.Start();
                    foreach (Action w in _uiWork.GetConsumingEnumerable()) w();
                }) { IsBackground = true };
                _ui.SetApartmentState(System.Threading.ApartmentState.STA);
                _ui.Start();
            }
            if (System.Threading.Thread.CurrentThread == _ui) { a(); return; }
            Exception err = null;
            using (var done = new System.Threading.ManualResetEventSlim())
            {
                _uiWork.Add(() => { try { a(); } catch (Exception ex) { err = ex; } finally { done.Set(); } });
                done.Wait();
            }
            if (err is TargetInvocationException && err.InnerException != null) err = err.InnerException;
            if (err != null) throw new Exception(err.Message, err);
        }

        /// <summary>On the UI thread: pumps messages until the condition holds or the time is up.</summary>
        public static bool PumpUntil(Func<bool> until, int ms = 15000)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!until())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return true;
        }

        public static string AllText(System.Windows.Forms.Control c)
        {
            string s = c.Text ?? "";
            foreach (System.Windows.Forms.Control k in c.Controls) s += "\n" + AllText(k);
            return s;
        }

        public static string AppData { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ResSync"); } }

        /// <summary>Writes mail.cfg beside the assembly and makes AppConfig read it again.</summary>
        public static void MailCfg(params string[] lines)
        {
            string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mail.cfg");
            File.WriteAllLines(p, lines);
            ResSync.AppConfig.Reload();
        }

        /// <summary>Sets up the display stand-in's monitors, one line each; returns the file.</summary>
        public static string Display(params string[] monitors)
        {
            string p = Path.Combine(Home, "display.txt");
            File.WriteAllLines(p, monitors);
            Environment.SetEnvironmentVariable("RESSYNC_DISPLAY", p);
            return p;
        }

        /// <summary>Runs a stand-in script from stubs/ (e.g. "game/game.sh", "start", "1280x960") and waits for it.</summary>
        /// <summary>The checkout's root folder.</summary>
        public static string Root { get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..")); } }

        public static void Stub(string script, params string[] args)
        {
            string root = Root;
            var psi = new System.Diagnostics.ProcessStartInfo("bash", "\"" + Path.Combine(root, "stubs", script) + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(script + " failed: " + p.ExitCode);
            }
        }

        public static T Get<T>(object o, string name)
        {
            Type t = o as Type ?? o.GetType();
            object target = o is Type ? null : o;
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, all);
                if (f != null) return (T)f.GetValue(target);
                PropertyInfo p = t.GetProperty(name, all);
                if (p != null) return (T)p.GetValue(target, null);
            }
            throw new MissingMemberException(name);
        }

        public static object Call(object o, string name, params object[] args)
        {
            Type t = o as Type ?? o.GetType();
            object target = o is Type ? null : o;
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            for (; t != null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(all))
                    if (m.Name == name && m.GetParameters().Length == args.Length && m.DeclaringType == t)
                        return m.Invoke(target, args);
            throw new MissingMethodException(name);
        }
    }
}

namespace ResSync.Tests
{
    /// <summary>Touching TestEnvReady.Now runs TestEnv's static set-up first.</summary>
    sealed class TestEnvReady
    {
        public static readonly TestEnvReady Now = new TestEnvReady();
        TestEnvReady() { var h = TestEnv.Home; }
    }
}
