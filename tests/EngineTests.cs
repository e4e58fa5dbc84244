using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace ZeroFrame.Tests {
    /// <summary>
    /// Calls the engine as MainUi and Program do. Every test undoes what it applied.
    /// </summary>
    [Collection("machine")]
    public class EngineTests {
        private const string Mouse = @"Control Panel\Mouse";
        private const string Profile = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        private const string Usb = @"SYSTEM\CurrentControlSet\Enum\USB";
        private readonly Machine machine;
        private readonly Engine engine = new Engine();

        public EngineTests(Machine machine) {
            this.machine = machine;
        }

        private List<Tweak> Pick(params string[] ids) {
            return engine.Tweaks.Where(t => ids.Contains(t.Id)).ToList();
        }

        [Fact]
        public void AppliedSelectionIsReadBackAndUndoneLastFirst() {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Mouse)) k.SetValue("MouseSpeed", "1");
            var lines = new List<string>();
            engine.OnLog = lines.Add;
            List<Tweak> sel = Pick("win.gamemode", "win.dvr", "win.network", "gpu.hags", "gpu.priority", "input.mouse");

            Assert.True(engine.ApplyAll(sel, false));
            // A second run journals the values the first one set; undo still ends on the originals.
            Assert.True(engine.ApplyAll(sel, false));
            Assert.All(sel, t => Assert.True(engine.IsApplied(t), t.Id));
            Assert.Equal(-1, Machine.Value(Registry.LocalMachine, Profile, "NetworkThrottlingIndex"));
            Assert.Equal("High", Machine.Value(Registry.LocalMachine, Profile + @"\Tasks\Games", "Scheduling Category"));
            Assert.Equal("0", Machine.Value(Registry.CurrentUser, Mouse, "MouseSpeed"));

            Assert.Equal(26, engine.UndoAll());
            Assert.Equal("1", Machine.Value(Registry.CurrentUser, Mouse, "MouseSpeed"));
            Assert.Null(Machine.Value(Registry.CurrentUser, Mouse, "MouseThreshold1"));
            Assert.Null(Machine.Value(Registry.LocalMachine, Profile, "NetworkThrottlingIndex"));
            Assert.Null(Machine.Value(Registry.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled"));
            Assert.All(sel, t => Assert.False(engine.IsApplied(t), t.Id));
            Assert.Equal(0, engine.UndoAll());

            Assert.All(lines, l => Assert.Matches(@"^\[\d\d:\d\d:\d\d\] ", l));
            Assert.EndsWith(lines.Last() + Environment.NewLine, File.ReadAllText(Path.Combine(Machine.Data, "zerodelay.log")));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Mouse, true)) k.DeleteValue("MouseSpeed");
        }

        [Fact]
        public void RestorePointGatesTheRunAndFailedTweaksDontStopOthers() {
            List<Tweak> sel = Pick("win.gamemode");
            Environment.SetEnvironmentVariable("PATH", Machine.Root);
            try {
                Assert.Null(engine.ApplyAll(sel, true));
                Assert.False(engine.IsApplied(sel[0]));
                Assert.False(Engine.HasBaseline());
                Assert.Equal(0, engine.UndoAll());

                // Without powercfg.exe the power plan fails; Game Mode is still applied.
                var lines = new List<string>();
                engine.OnLog = lines.Add;
                Assert.False(engine.ApplyAll(Pick("power.plan", "win.gamemode"), false));
                Assert.Contains(lines, l => l.Contains("Failed: High performance power plan"));
                Assert.True(engine.IsApplied(sel[0]));
                Assert.Equal(1, engine.UndoAll());
            } finally {
                Environment.SetEnvironmentVariable("PATH", Machine.Stubs + ":" + machine.OldPath);
            }

            Assert.False(engine.ApplyAll(sel, true));
            Assert.True(Engine.HasBaseline());
            Assert.Equal(1, engine.UndoAll());
            File.Delete(Directory.GetFiles(Machine.Data, "restorepoint*").Single());
        }

        [Fact]
        public void PowerPlanAndCoreParkingGoThroughPowercfgAndBack() {
            List<Tweak> sel = Pick("power.plan", "power.cores");
            Assert.All(sel, t => Assert.False(engine.IsApplied(t), t.Id));

            Assert.False(engine.ApplyAll(sel, false));
            Assert.All(sel, t => Assert.True(engine.IsApplied(t), t.Id));
            Check plan = engine.Checkup()[0];
            Assert.Equal("High performance", plan.Value);
            Assert.Equal("ok", plan.Level);

            Assert.Equal(2, engine.UndoAll());
            Assert.All(sel, t => Assert.False(engine.IsApplied(t), t.Id));
            Assert.Equal("Balanced", engine.Checkup()[0].Value);
        }

        [Fact]
        public void PresetsFollowTheRuleAndSkipPowerOnLaptops() {
            Assert.Equal(new[] { "win.gamemode", "win.dvr", "win.network", "gpu.hags", "gpu.priority", "input.mouse", "input.usb",
                "power.plan", "power.cores", "power.throttle", "maint.shaders", "maint.dism" }, engine.Tweaks.Select(t => t.Id));
            Assert.All(engine.Tweaks, t => Assert.Contains(t.Pack, Engine.PackOrder));
            Func<string, string[]> preset = p => engine.Tweaks.Where(t => engine.DefaultFor(t, p)).Select(t => t.Id).ToArray();
            Assert.False(engine.IsLaptop);
            Assert.Equal(new[] { "win.gamemode", "win.dvr", "win.network", "gpu.hags", "gpu.priority", "input.mouse", "maint.shaders" }, preset("Safe"));
            Assert.Equal(11, preset("Competitive").Length);

            const string battery = @"SYSTEM\CurrentControlSet\Enum\ACPI\PNP0C0A";
            Registry.LocalMachine.CreateSubKey(battery).Dispose();
            try {
                Assert.True(engine.IsLaptop);
                Assert.Equal(9, preset("Competitive").Length);
                Assert.DoesNotContain("power.plan", preset("Competitive"));
                Assert.DoesNotContain("power.cores", preset("Competitive"));
            } finally {
                Registry.LocalMachine.DeleteSubKeyTree(battery);
            }
        }

        [Fact]
        public void CheckupReadsThisMachine() {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(run)) for (int i = 0; i < 5; i++) k.SetValue("App" + i, "app.exe");
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(run)) k.SetValue("Driver", "driver.exe");
            try {
                List<Check> checks = engine.Checkup();
                Assert.Equal(new[] { "Power plan", "Memory", "Storage", "Startup apps" }, checks.Select(c => c.Area));
                Assert.Equal("Balanced", checks[0].Value);
                Assert.Equal("tip", checks[0].Level);
                long gb = (long)Math.Round(new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / 1073741824.0);
                Assert.Equal(gb + " GB", checks[1].Value);
                Assert.Equal(gb <= 16 ? "tip" : "ok", checks[1].Level);
                var drive = new DriveInfo(Path.GetPathRoot(Machine.Data));
                Assert.Equal(drive.AvailableFreeSpace / 1073741824 + " GB free", checks[2].Value);
                Assert.Equal("6 apps", checks[3].Value);
                Assert.Equal("tip", checks[3].Level);
            } finally {
                Registry.CurrentUser.DeleteSubKeyTree(run);
                Registry.LocalMachine.DeleteSubKeyTree(run);
            }
        }

        [Fact]
        public void UsbPowerSavingIsTurnedOffOnHidDevicesOnly() {
            Assert.Equal("no USB input devices found", Engine.HidDebug());
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Usb + @"\VID_046D&PID_C077\5&1")) k.SetValue("Service", "HidUsb");
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Usb + @"\VID_046D&PID_C31C\5&2")) k.SetValue("Service", "HidUsb");
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Usb + @"\VID_046D&PID_C31C\5&2\Device Parameters")) {
                k.SetValue("EnhancedPowerManagementEnabled", 0, RegistryValueKind.DWord);
                k.SetValue("SelectiveSuspendEnabled", 0, RegistryValueKind.DWord);
            }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Usb + @"\VID_0781&PID_5581\4C53")) k.SetValue("Service", "USBSTOR");
            try {
                List<Tweak> sel = Pick("input.usb");
                Assert.Equal("2 devices, 1 with power saving on", Engine.HidDebug());
                Assert.False(engine.IsApplied(sel[0]));

                Assert.True(engine.ApplyAll(sel, false));
                Assert.True(engine.IsApplied(sel[0]));
                Assert.Equal("2 devices, 0 with power saving on", Engine.HidDebug());
                Assert.Null(Machine.Value(Registry.LocalMachine, Usb + @"\VID_0781&PID_5581\4C53\Device Parameters", "SelectiveSuspendEnabled"));

                Assert.Equal(4, engine.UndoAll());
                Assert.Equal("2 devices, 1 with power saving on", Engine.HidDebug());
            } finally {
                Registry.LocalMachine.DeleteSubKeyTree(Usb);
            }
        }

        [Fact]
        public void MaintenanceEmptiesTheShaderCacheAndRunsDism() {
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache");
            Directory.CreateDirectory(Path.Combine(cache, "game"));
            File.WriteAllText(Path.Combine(cache, "index.bin"), "x");
            File.WriteAllText(Path.Combine(cache, "game", "shader.bin"), "x");
            var lines = new List<string>();
            engine.OnLog = lines.Add;

            Assert.False(engine.ApplyAll(Pick("maint.shaders", "maint.dism"), false));
            Assert.Empty(Directory.GetFileSystemEntries(cache));
            Assert.Contains(lines, l => l.EndsWith("Deleted 2 cached shader files."));
            Assert.Contains(lines, l => l.EndsWith("The component store was cleaned up."));
            Assert.Equal(0, engine.UndoAll());
            Directory.Delete(cache);
        }
    }
}
