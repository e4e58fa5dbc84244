using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace ZeroFrame.Tests {
    [CollectionDefinition("machine")]
    public class MachineCollection : ICollectionFixture<Machine> { }

    /// <summary>
    /// tests.runsettings gives the test host its own HOME and machine registry under Root. This
    /// puts stubs/ on PATH and sets the engine's data folder aside until the tests are done.
    /// </summary>
    public class Machine : IDisposable {
        public const string Root = "/tmp/zeroframe-tests";
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly string Stubs = Path.Combine(Repo, "stubs");
        public static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZeroFrame");
        private static readonly string Saved = Data + ".before-tests";
        public readonly string OldPath = Environment.GetEnvironmentVariable("PATH");

        public Machine() {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(Root);
            if (Directory.Exists(Data)) Directory.Move(Data, Saved);
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + OldPath);
        }

        public void Dispose() {
            Environment.SetEnvironmentVariable("PATH", OldPath);
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
            if (Directory.Exists(Saved)) Directory.Move(Saved, Data);
            Directory.Delete(Root, true);
        }

        public static object Value(RegistryKey hive, string key, string name) {
            using (RegistryKey k = hive.OpenSubKey(key)) return k == null ? null : k.GetValue(name);
        }
    }
}
