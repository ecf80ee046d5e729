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
            Home = Path.Combine(Path.GetTempPath(), "ressync-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
            ResSync.Lang.Current = ResSync.LangType.EN;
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
        public static void Stub(string script, params string[] args)
        {
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
            var psi = new System.Diagnostics.ProcessStartInfo("bash", "\"" + Path.Combine(root, "stubs", script) + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["RESSYNC_STANDIN_DIR"] = Path.Combine(Home, "standin");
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
