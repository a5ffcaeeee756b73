using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace Tunvex.Installer.Tests
{
    /// <summary>
    /// Runs the built Setup.exe from a scratch folder, as users do. Mono keeps HKLM under
    /// MONO_REGISTRY_PATH, here a temp folder that this process and every Setup it starts share.
    /// </summary>
    public class SetupTests : IDisposable
    {
        const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Tunvex";
        static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(SetupTests).Assembly.CodeBase).LocalPath);
        static readonly string Registry = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
        readonly string scratch = Path.Combine(Path.GetTempPath(), "setup-scratch-" + Guid.NewGuid().ToString("N"));

        static SetupTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
            // stubs/ on PATH gives the uninstaller's copy the cmd.exe that deletes it.
            var repo = Bin;
            while (!Directory.Exists(Path.Combine(repo, "stubs"))) { repo = Path.GetDirectoryName(repo); }
            Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public SetupTests()
        {
            Directory.CreateDirectory(scratch);
            Environment.CurrentDirectory = scratch;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = Bin;
            Directory.Delete(scratch, true);
            using (var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                reg.DeleteSubKeyTree(Key, false);
            }
            Directory.Delete(Registry, true);
        }

        static int Run(string exe, params string[] args)
        {
            var p = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\"")));
            p.UseShellExecute = false;
            using (var process = Process.Start(p))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        static int RunSetup(params string[] args) { return Run(Path.Combine(Bin, "Setup.exe"), args); }

        static object Value(string name)
        {
            using (var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = reg.OpenSubKey(Key))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        [Fact]
        public void SilentInstallWritesFilesShortcutAndUninstallEntry()
        {
            var folder = Path.Combine(scratch, "inst dir");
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
            Assert.Equal((int)(written.Sum(f => new FileInfo(f).Length) / 1024), Value("EstimatedSize"));
        }
    }
}
