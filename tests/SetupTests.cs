using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ZeroFrame.Tests {
    /// <summary>
    /// Runs the built Setup under Mono as a child process, with HOME and the working folder in
    /// a temporary folder, no display and stubs/ on PATH. Under Mono the Start menu folder is "",
    /// so Setup's Start menu shortcuts are relative to the working folder.
    /// </summary>
    [Collection("machine")]
    public class SetupTests {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string SetupExe = Path.Combine(Machine.Repo, "Setup", "bin",
            new DirectoryInfo(Bin).Parent.Name, "net48", "Zero Frame Setup.exe");

        private static string Install(string home) {
            return Path.Combine(home, ".local", "share", "Programs", "Zero Frame");
        }

        private static int Run(string home, string args) {
            var psi = new ProcessStartInfo("mono", "\"" + SetupExe + "\" " + args) {
                UseShellExecute = false, WorkingDirectory = home, RedirectStandardError = true };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables.Remove("DISPLAY");
            using (Process p = Process.Start(psi)) {
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void QuietInstallExtractsTheAppAndRemovesLegacyScripts() {
            string home = Path.Combine(Machine.Root, "install");
            string dir = Install(home);
            Directory.CreateDirectory(dir);
            string[] legacy = { "Zero Frame.ps1", "Start Zero Frame.bat", "Undo Zero Frame.bat" };
            foreach (string name in legacy) File.WriteAllText(Path.Combine(dir, name), "old");

            // Mono has no COM, so Type.GetTypeFromProgID can't make the shortcuts and Setup ends
            // in its error path, whose message box can't open without a display. The exit code
            // says only that; the files are what the install did.
            Run(home, "/quiet");
            Assert.Equal(File.ReadAllBytes(Path.Combine(Bin, "ZeroFrame.exe")), File.ReadAllBytes(Path.Combine(dir, "ZeroFrame.exe")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Machine.Repo, "Setup", "README.txt")), File.ReadAllBytes(Path.Combine(dir, "README.txt")));
            Assert.Equal(File.ReadAllBytes(SetupExe), File.ReadAllBytes(Path.Combine(dir, "Zero Frame Setup.exe")));
            Assert.All(legacy, name => Assert.False(File.Exists(Path.Combine(dir, name)), name));
        }

        [Fact]
        public void QuietUninstallRemovesShortcutsAndThenTheFolder() {
            string home = Path.Combine(Machine.Root, "uninstall");
            string dir = Install(home);
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            File.WriteAllText(Path.Combine(dir, "ZeroFrame.exe"), "app");
            string[] links = { Path.Combine(home, "Zero Frame.lnk"), Path.Combine(home, "Undo Zero Frame.lnk"), Path.Combine(home, "Desktop", "Zero Frame.lnk") };
            foreach (string link in links) File.WriteAllText(link, "link");

            Assert.Equal(0, Run(home, "/uninstall /quiet"));
            Assert.All(links, l => Assert.False(File.Exists(l), l));
            // cmd.exe removes the folder about 2 seconds after Setup has gone.
            for (int i = 0; i < 40 && Directory.Exists(dir); i++) Thread.Sleep(250);
            Assert.False(Directory.Exists(dir));
        }
    }
}
