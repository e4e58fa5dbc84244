/*
 * Installs an app carried inside this executable as embedded resources into a per-user folder
 * under local application data, and can remove it again. Main runs Uninstall when the first
 * argument is /uninstall; otherwise it waits for the app to exit, runs Install, and launches the
 * app unless /quiet is given. Install copies this setup executable into the folder so that the
 * current user's uninstall registry entry can call it later. Uninstall can first run the app with
 * undo arguments, then deletes the shortcuts and the registry entry, and leaves deleting the
 * folder to a delayed cmd.exe process. Any exception that reaches Main is shown in a message box
 * and gives exit code 1.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// Carries its app inside and installs per user.
internal static class Setup {
    private const string AppName = "Zero Frame";
    private const string Site = "https://www.app-site.example";
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZeroFrame";

    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "Zero Frame");
    private static readonly string AppExe = Path.Combine(Dir, "ZeroFrame.exe");
    private static readonly string SetupExe = Path.Combine(Dir, "Zero Frame Setup.exe");

    /// Files older installs left in the install folder.
    private static readonly string[] LegacyScripts =
        { "Zero Frame.ps1", "Start Zero Frame.bat", "Undo Zero Frame.bat" };

    private static readonly string DesktopShortcut =
        Path.Combine(Desktop(), AppName + ".lnk");
    private static readonly string StartShortcut =
        Path.Combine(StartMenu(), AppName + ".lnk");

    [STAThread]
    private static int Main(string[] args) {
        try {
            // Only the first argument selects the action, and case is ignored, while /quiet is
            // found anywhere; a lone "/quiet" therefore installs without launching.
            string action = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            bool quiet = Has(args, "/quiet");
            if (action == "/uninstall") return Uninstall(quiet);
            WaitForAppToClose();
            Install();
            if (!quiet) Launch(AppExe, "");
            return 0;
        } catch (Exception ex) {
            MessageBox.Show("Zero Frame Setup couldn't finish: " + ex.Message,
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// The match must be exact apart from case, so "/QUIET" counts but "/quiet:1" does not.
    /// </summary>
    private static bool Has(string[] args, string value) {
        foreach (string arg in args)
            if (arg.Equals(value, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Both paths are made absolute before an ordinal case-insensitive compare, so segments such as
    /// ".." are resolved first.
    /// </summary>
    private static bool SamePath(string a, string b) {
        return Path.GetFullPath(a)
            .Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    }

    private static string StartMenu() {
        return Environment.GetFolderPath(Environment.SpecialFolder.Programs);
    }

    private static string Desktop() {
        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    /// Windows will not overwrite a running exe, so give the app a few
    /// seconds to close first.
    private static void WaitForAppToClose() {
        // 40 checks spaced 250 ms apart cap the wait at about 10 seconds, after which it returns
        // even if the process is still running; the name is matched without ".exe".
        for (int i = 0; i < 40; i++) {
            if (Process.GetProcessesByName("ZeroFrame").Length == 0) return;
            Thread.Sleep(250);
        }
    }

    private static void Extract(string name, string path) {
        // File.Create truncates any existing file, so each install overwrites the previous copy
        // with the embedded resource of that manifest name.
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (Stream target = File.Create(path)) {
            source.CopyTo(target);
        }
    }

    /// <summary>
    /// Every exception is swallowed, so a missing or locked file is left in place without stopping
    /// install or uninstall.
    /// </summary>
    private static void SafeDelete(string path) {
        try { File.Delete(path); } catch (Exception) { }
    }

    private static void Install() {
        Directory.CreateDirectory(Dir);
        Extract("ZeroFrame.exe", AppExe);
        Extract("README.txt", Path.Combine(Dir, "README.txt"));

        // Add/Remove Programs points at this copy to uninstall.
        if (!SamePath(Application.ExecutablePath, SetupExe))
            File.Copy(Application.ExecutablePath, SetupExe, true);

        // Leftover scripts, shortcuts and an uninstall entry under other names are cleared, and
        // each failure is ignored; DeleteSubKeyTree with false does not throw when the key is
        // absent.
        foreach (string name in LegacyScripts) SafeDelete(Path.Combine(Dir, name));
        string[] legacyLinks = {
            Path.Combine(StartMenu(), "ZeroDelay.lnk"),
            Path.Combine(StartMenu(), "Undo ZeroDelay.lnk"),
            Path.Combine(Desktop(), "ZeroDelay.lnk") };
        foreach (string link in legacyLinks) SafeDelete(link);
        try {
            Registry.CurrentUser.DeleteSubKeyTree(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZeroDelay", false);
        } catch (Exception) { }

        // Shortcuts are written after the cleanup above, so none of them is deleted by it; the
        // second one runs the app with --undo.
        Shortcut(StartShortcut, AppExe, "", "Open Zero Frame");
        Shortcut(Path.Combine(StartMenu(), "Undo Zero Frame.lnk"), AppExe, "--undo",
            "Put back every setting Zero Frame changed");
        Shortcut(DesktopShortcut, AppExe, "", "Open Zero Frame");

        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", v.Major + "." + v.Minor + "." + v.Build);
            key.SetValue("Publisher", "Example Publisher");
            key.SetValue("DisplayIcon", AppExe);
            key.SetValue("InstallLocation", Dir);
            key.SetValue("UninstallString", "\"" + SetupExe + "\" /uninstall");
            key.SetValue("QuietUninstallString", "\"" + SetupExe + "\" /uninstall /quiet");
            key.SetValue("URLInfoAbout", Site);
            // NoModify and NoRepair hide those options in the installed programs list, and
            // EstimatedSize is read in kilobytes.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            key.SetValue("EstimatedSize", 400, RegistryValueKind.DWord);
        }
    }

    private static void Shortcut(string lnk, string target, string arguments,
                                 string description) {
        // The shell COM object is driven entirely through late-bound reflection calls, and the
        // shortcut file is only written when Save runs at the end.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(shellType);
        object item = shellType.InvokeMember("CreateShortcut",
            BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        Type itemType = item.GetType();
        itemType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, item,
            new object[] { target });
        itemType.InvokeMember("Arguments", BindingFlags.SetProperty, null, item,
            new object[] { arguments });
        itemType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, item,
            new object[] { Dir });
        // ",0" picks the first icon stored in the app executable.
        itemType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, item,
            new object[] { AppExe + ",0" });
        itemType.InvokeMember("Description", BindingFlags.SetProperty, null, item,
            new object[] { description });
        itemType.InvokeMember("Save", BindingFlags.InvokeMethod, null, item, null);
    }

    /// Returns false when the system refused to open the program.
    private static bool Launch(string exe, string arguments, bool wait = false) {
        try {
            // Only a Win32Exception, such as the shell refusing to start the file, becomes false;
            // other exceptions go up to Main. The wait happens only when asked for and a process
            // object was returned.
            Process process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = true, WorkingDirectory = Dir });
            if (wait && process != null) process.WaitForExit();
            return true;
        } catch (Win32Exception) { return false; }
    }

    private static int Uninstall(bool quiet) {
        if (!quiet) {
            DialogResult answer = MessageBox.Show(
                "Uninstall " + AppName + "?\n\n" +
                "Yes: put back every setting it changed, then remove it.\n" +
                "No: remove the app and keep your current settings.",
                "Uninstall " + AppName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel returns 0 with nothing changed.
            if (answer == DialogResult.Cancel) return 0;
            // Settings are put back only on Yes and only while the app is still on disk. A quiet
            // uninstall never puts them back. If the app can't be started, nothing is removed.
            if (answer == DialogResult.Yes && File.Exists(AppExe)
                && !Launch(AppExe, "--undo --yes", true)) {
                MessageBox.Show("Windows didn't start " + AppName + ", so your settings were not " +
                    "put back and nothing was removed.", "Uninstall " + AppName,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }

        // Every path that reaches removal, quiet ones included, waits here so the app can exit
        // after any undo run.
        WaitForAppToClose();
        foreach (string link in new[] { StartShortcut,
            Path.Combine(StartMenu(), "Undo " + AppName + ".lnk"), DesktopShortcut })
            SafeDelete(link);
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); }
        catch (Exception) { }

        // The running uninstaller cannot delete itself, so a separate
        // command waits briefly and then removes the folder.
        Process.Start(new ProcessStartInfo("cmd.exe",
            "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + Dir + "\"") {
            UseShellExecute = false, CreateNoWindow = true });

        // The delete command runs in the background after a short delay, so this message does not
        // wait for the folder to disappear.
        if (!quiet) MessageBox.Show(AppName + " was removed.", AppName,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }
}
