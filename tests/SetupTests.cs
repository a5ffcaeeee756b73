/*
 * Tests the installer end to end: most tests start the built Setup.exe as a child process with
 * switches such as /S and /DIR=, then check files in a per-test scratch folder and values under
 * the Uninstall key. Child processes read that key through the same Mono registry folder. Tests
 * that need this process's own mutex, a window or static state reach into the Setup type by
 * reflection through Call, Field, Words and Wizard. The static constructor must set
 * MONO_REGISTRY_PATH and PATH before any Setup process starts, because children inherit the
 * environment. Each instance's constructor makes a scratch folder current, and Dispose undoes that
 * and removes the key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Tunvex.Installer.Tests
{
    /// <summary>
    /// Runs the built Setup.exe from a scratch folder, as users do. Mono keeps HKLM under
    /// MONO_REGISTRY_PATH, here a temp folder that this process and every Setup it starts share.
    /// What only one process can see (the app's mutex) or needs a window goes through the Setup
    /// class itself, loaded here.
    /// </summary>
    public class SetupTests : IDisposable
    {
        const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Tunvex";
        /// <summary>
        /// CodeBase is a file URI, so Uri.LocalPath turns it into a plain path to the folder
        /// holding the tests and Setup.exe.
        /// </summary>
        static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(SetupTests).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// A new GUID per run keeps this run's registry apart from any other; the "N" format gives
        /// 32 hex digits with no hyphens.
        /// </summary>
        static readonly string Registry = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Lets reflection find private and public, static and instance members alike.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// Setup.exe is loaded into this process as an assembly so its internal type can be called
        /// directly.
        /// </summary>
        static readonly Type Setup = Assembly.LoadFrom(Path.Combine(Bin, "Setup.exe")).GetType("Tunvex.Installer.Setup");
        /// <summary>
        /// Each test instance gets its own folder, so tests do not see each other's files.
        /// </summary>
        readonly string scratch = Path.Combine(Path.GetTempPath(), "setup-scratch-" + Guid.NewGuid().ToString("N"));

        static SetupTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
            // stubs/ on PATH gives the uninstaller's copy the cmd.exe that deletes it.
            var repo = Bin;
            while (!Directory.Exists(Path.Combine(repo, "stubs"))) { repo = Path.GetDirectoryName(repo); }
            // The ":" is the Unix PATH separator, and putting stubs first means it is searched
            // before the existing entries.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public SetupTests()
        {
            Directory.CreateDirectory(scratch);
            // Children started with UseShellExecute off inherit this folder; the shortcut test
            // later reads Tunvex.lnk from here.
            Environment.CurrentDirectory = scratch;
        }

        public void Dispose()
        {
            // Leaves scratch before deleting it, since the current directory may not be removable.
            Environment.CurrentDirectory = Bin;
            Directory.Delete(scratch, true);
            using (var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // With false, no error is raised when a test never wrote the key or uninstall
                // already removed it.
                reg.DeleteSubKeyTree(Key, false);
            }
            if (Directory.Exists(Registry)) { Directory.Delete(Registry, true); }
        }

        static int Run(string exe, params string[] args)
        {
            // Each argument is wrapped in double quotes, so a path with spaces such as "inst dir"
            // stays one argument.
            var p = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\"")));
            p.UseShellExecute = false;
            using (var process = Process.Start(p))
            {
                process.WaitForExit();
                // The exit code is Setup's result: 0 on success, and the tests expect 1 on cancel,
                // 2 when the app is running and 3 when the folder cannot be made.
                return process.ExitCode;
            }
        }

        static int RunSetup(params string[] args) { return Run(Path.Combine(Bin, "Setup.exe"), args); }

        static object Value(string name)
        {
            using (var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = reg.OpenSubKey(Key))
            {
                // Returns null both when the key is absent and when the value is, and the tests
                // read that as "not installed".
                return key == null ? null : key.GetValue(name);
            }
        }

        /// <summary>
        /// The args must match the method's parameter types, and anything the method throws arrives
        /// wrapped in TargetInvocationException.
        /// </summary>
        static object Call(string method, params object[] args) { return Setup.GetMethod(method, Hidden).Invoke(null, args); }

        static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, Hidden).GetValue(owner); }

        static Dictionary<string, string[]> Words() { return (Dictionary<string, string[]>)Setup.GetField("Words", Hidden).GetValue(null); }

        static Form Wizard(string folder)
        {
            // The folder is the only argument passed to the nested SetupForm's constructor.
            return (Form)Activator.CreateInstance(Setup.GetNestedType("SetupForm", Hidden), folder);
        }

        [Fact]
        public void SilentInstallWritesFilesShortcutAndUninstallEntry()
        {
            var folder = Path.Combine(scratch, "inst dir");
            // The space in "inst dir" checks that the quoting in Run carries through to Setup.
            Assert.Equal(0, RunSetup("/S", "/DIR=" + folder, "/DESKTOP"));

            var uninstall = Path.Combine(folder, "Uninstall.exe");
            var written = new[] { Path.Combine(folder, "Tunvex.exe"), Path.Combine(folder, "legal", "license.txt"), uninstall };
            Assert.All(written, f => Assert.True(File.Exists(f), f));
            Assert.Contains(Path.Combine(folder, "Tunvex.exe"), File.ReadAllLines(Path.Combine(scratch, "Tunvex.lnk")));

            var version = AssemblyName.GetAssemblyName(written[0]).Version;
            Assert.Equal(version.Major + "." + version.Minor + "." + version.Build, Value("DisplayVersion"));
            Assert.Equal(folder, Value("InstallLocation"));
            Assert.Equal("\"" + uninstall + "\" /uninstall", Value("UninstallString"));
            Assert.Equal("\"" + uninstall + "\" /uninstall /S", Value("QuietUninstallString"));
            // Expects the summed bytes of the three written files divided by 1024 with the
            // fraction dropped, so 5000 bytes gives 4.
            Assert.Equal((int)(written.Sum(f => new FileInfo(f).Length) / 1024), Value("EstimatedSize"));
        }

        [Fact]
        public void ReinstallWithoutDirLandsInTheEarlierFolder()
        {
            var folder = Path.Combine(scratch, "first");
            Assert.Equal(0, RunSetup("/S", "/DIR=" + folder));
            // Removing the exe proves the second run really wrote the file again.
            File.Delete(Path.Combine(folder, "Tunvex.exe"));

            Assert.Equal(0, RunSetup("/S"));
            Assert.True(File.Exists(Path.Combine(folder, "Tunvex.exe")));
            // Without /DIR, the second run must reuse InstallLocation from the registry rather
            // than a Tunvex folder under the current directory.
            Assert.False(Directory.Exists(Path.Combine(scratch, "Tunvex")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SilentUninstallRemovesSetupsOwnFilesAndTheKey(bool userFile)
        {
            var folder = Path.Combine(scratch, "inst");
            Assert.Equal(0, RunSetup("/S", "/DIR=" + folder));
            var mine = Path.Combine(folder, "notes.txt");
            if (userFile) { File.WriteAllText(mine, "mine"); }

            // Stage 1 returns at once; the key goes last in stage 2.
            Assert.Equal(0, Run(Path.Combine(folder, "Uninstall.exe"), "/S"));
            // Polls up to 300 times at 100 ms, about 30 seconds, until stage 2 removes the key.
            for (var i = 0; i < 300 && Value("InstallLocation") != null; i++) { Thread.Sleep(100); }

            Assert.Null(Value("InstallLocation"));
            Assert.False(File.Exists(Path.Combine(folder, "Tunvex.exe")));
            Assert.False(File.Exists(Path.Combine(folder, "Uninstall.exe")));
            Assert.False(Directory.Exists(Path.Combine(folder, "legal")));
            Assert.False(File.Exists(Path.Combine(scratch, "Tunvex.lnk")));
            // A file Setup did not write must survive, and so must the folder that holds it.
            Assert.Equal(userFile, File.Exists(mine));
            Assert.Equal(userFile, Directory.Exists(folder));
        }

        [Fact]
        public void RunningAppStopsSilentInstallAndUninstall()
        {
            var folder = Path.Combine(scratch, "inst");
            Assert.Equal(0, RunSetup("/S", "/DIR=" + folder));
            var other = Path.Combine(scratch, "other");

            // The mutex is created without owning it, and the test expects its named existence
            // alone to stop Setup. Only this process sees this mutex, hence Call instead of
            // RunSetup.
            using (new Mutex(false, "Tunvex.SingleInstance"))
            {
                Assert.Equal(2, Call("Install", other, false, true));
                Assert.Equal(2, Call("Uninstall", true, true));
            }

            Assert.False(Directory.Exists(other));
            Assert.True(File.Exists(Path.Combine(folder, "Tunvex.exe")));
            Assert.Equal(folder, Value("InstallLocation"));
        }

        [Fact]
        public void WizardInstallsOnInstallAndReportsCancel()
        {
            var folder = Path.Combine(scratch, "wizard");
            var form = Wizard(folder);
            // Clearing the box keeps the install from starting the app.
            Field<CheckBox>(form, "launchBox").Checked = false;
            // The click waits for Shown so that Application.Run's message loop is running, and the
            // click must end up closing the form for Run to return.
            form.Shown += delegate { Field<Button>(form, "installButton").PerformClick(); };
            Application.Run(form);

            Assert.Equal(0, Field<int>(form, "Result"));
            Assert.True(File.Exists(Path.Combine(folder, "Tunvex.exe")));
            Assert.Equal(folder, Value("InstallLocation"));

            var cancelled = Wizard(folder);
            cancelled.Shown += delegate { ((Button)cancelled.CancelButton).PerformClick(); };
            Application.Run(cancelled);
            Assert.Equal(1, Field<int>(cancelled, "Result"));
        }

        [Theory]
        [InlineData("fr-FR", "Installation de Tunvex")]
        [InlineData("ja-JP", "Tunvex Setup")]
        public void WizardSpeaksTheUiLanguageElseEnglish(string culture, string title)
        {
            var before = Thread.CurrentThread.CurrentUICulture;
            // English first, as at a fresh start.
            Setup.GetField("words", Hidden).SetValue(null, Words()["en"]);
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
                // Japanese has no table, so the expected title stays English.
                Call("PickLanguage");
                using (var form = Wizard(scratch)) { Assert.Equal(title, form.Text); }
            }
            finally { Thread.CurrentThread.CurrentUICulture = before; }
        }

        [Fact]
        public void EveryLanguageHasEachStringAndEachFormats()
        {
            // The number of names in the W enum is the length every string list must have.
            var count = Enum.GetNames(Setup.GetNestedType("W", Hidden)).Length;
            var words = Words();
            Assert.Equal(new[] { "de", "en", "es", "fr", "tr" }, words.Keys.OrderBy(k => k));
            foreach (var list in words.Values)
            {
                Assert.Equal(count, list.Length);
                // string.Format throws FormatException on a placeholder beyond {1} or a malformed
                // brace, so this checks that each string takes at most two arguments.
                foreach (var line in list) { Assert.NotNull(string.Format(line, "Tunvex", "2.4.1")); }
            }
        }

        [Fact]
        public void SilentInstallBelowAFileExitsThreeAndWritesNoKey()
        {
            var file = Path.Combine(scratch, "file");
            File.WriteAllText(file, "");
            // A folder cannot be made beneath a regular file, so Setup is expected to exit with 3
            // before writing the key.
            Assert.Equal(3, RunSetup("/S", "/DIR=" + Path.Combine(file, "inst")));
            Assert.Null(Value("InstallLocation"));
        }
    }
}
