using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    [Collection("GameSession")]
    public class SessionPartsTests
    {
        [Fact]
        public void AutoAddTakesAForegroundGpuGameOnTheSecondLookAndRespectsTheIgnoreList()
        {
            const string exe = @"C:\Games\Nova\nova.exe";
            GameMode mode = new GameMode(TestKit.NewDir());
            List<GameProcessSnapshot> processes = new List<GameProcessSnapshot> {
                new GameProcessSnapshot { Pid = 40, Creation = 7, Name = "nova", Path = exe, Visible = true, Foreground = true } };
            Dictionary<int, double> busy = new Dictionary<int, double> { { 40, 42 } };
            Assert.True(Settings.Save(GameMode.AutoAddKey, true));
            try
            {
                // Unknown windows or GPU (as on Linux) and a switched-off setting add nothing.
                for (int i = 0; i < 2; i++) { mode.AutoAdd(processes, busy, false); mode.AutoAdd(processes, null, true); }
                Assert.Empty(mode.GetProfiles());
                mode.AutoAdd(processes, busy, true);
                Assert.Empty(mode.GetProfiles());
                mode.AutoAdd(processes, busy, true);
                GameProfile added = Assert.Single(mode.GetProfiles());
                Assert.Equal(exe, added.ExecutablePath);

                Assert.True(mode.RemoveGame(added.Id));
                for (int i = 0; i < 3; i++) mode.AutoAdd(processes, busy, true);
                Assert.Empty(mode.GetProfiles());
                // A manual re-add lifts the ignore entry.
                string error;
                Assert.NotNull(mode.AddGame(exe, out error));
                Assert.Empty(mode.GetAutoAddIgnoredPaths());
            }
            finally { Settings.Save(GameMode.AutoAddKey, false); }
        }

        private sealed class Machine
        {
            internal readonly Dictionary<int, int> Cpu = new Dictionary<int, int>();
            internal readonly List<string> Gpu = new List<string>();
            internal bool GpuRestores = true;
            internal int Read(int pid, long birth) { return Cpu.TryGetValue(pid, out int c) ? c : 0; }
            internal bool Write(int pid, long birth, int value) { Cpu[pid] = value; return true; }
            internal bool RunGpu(GpuPriorityLease lease, int pid, long birth, bool restore, Func<bool> checkpoint)
            {
                Gpu.Add(pid + (restore ? " restore" : " apply"));
                if (!restore) { lease.Phase = 'A'; lease.Previous = 2; lease.Applied = GpuPriorityLease.Idle; return checkpoint(); }
                return GpuRestores;
            }
        }

        private static ProcEntry Row(int pid, string name) => new ProcEntry { Pid = pid, ParentPid = 1, Session = 1, Creation = 1000 + pid, Name = name, Path = @"C:\Apps\" + name + ".exe" };

        [Fact]
        public void SweepReceiptsWithTheirGpuDemotionSurviveACrashAndAreRestoredAtTheNextStart()
        {
            Machine machine = new Machine();
            foreach (int pid in new[] { 300, 400, 700 }) machine.Cpu[pid] = BackgroundSweep.Normal;
            BackgroundSweep sweep = new BackgroundSweep(31) {
                ReadPriority = machine.Read, WritePriority = machine.Write, RunGpu = machine.RunGpu, HagsOff = () => true,
                ReadServices = (names, cancel) => new Dictionary<string, ServiceHostBinding>()
            };
            GameDetection detection = new GameDetection { Profile = new GameProfile { Id = "g", Name = "G" }, RendererPid = 200, RendererCreation = 1200 };
            ProcessSnapshot snapshot = new ProcessSnapshot(new[] { Row(200, "game"), Row(300, "helper"), Row(400, "tool"), Row(700, "chat") });
            Assert.Equal(3, sweep.Apply(snapshot, detection, PolicyResolver.For(detection.Profile), null, 1, 1));
            Assert.Equal(new[] { "300 apply", "400 apply", "700 apply" }, machine.Gpu.ToArray());
            Assert.Contains("300|1300|32|16384|A,2,0", Settings.LoadStr(BackgroundSweep.JournalKey, ""));

            // The run ends without a restore. At the next start: 300 still reads as written, 700 was
            // changed by someone else (left as it is), 400 cannot be read yet (kept for later).
            machine.Cpu[700] = 0x8000;
            machine.Gpu.Clear();
            long log = TestKit.LogEnd;
            Func<int, long, int> read = (pid, birth) => pid == 400 ? -1 : machine.Read(pid, birth);
            Assert.False(BackgroundSweep.Recover(read, machine.Write, machine.RunGpu));
            Assert.Equal(BackgroundSweep.Normal, machine.Cpu[300]);
            Assert.Equal(0x8000, machine.Cpu[700]);
            Assert.Equal(3, machine.Gpu.Count);
            Assert.Contains(Lang.T("log.program.2") + 1 + Lang.T("log.program.3"), TestKit.LogSince(log));
            Assert.Equal("400|1400|32|16384|A,2,0", Settings.LoadStr(BackgroundSweep.JournalKey, ""));
            // A GPU class still held keeps its receipt even when the CPU class is settled.
            machine.GpuRestores = false;
            Assert.False(BackgroundSweep.Recover(machine.Read, machine.Write, machine.RunGpu));
            Assert.Equal("400|1400|32|0|A,2,0", Settings.LoadStr(BackgroundSweep.JournalKey, ""));
            machine.GpuRestores = true;
            Assert.True(BackgroundSweep.Recover(machine.Read, machine.Write, machine.RunGpu));
            Assert.Equal("", Settings.LoadStr(BackgroundSweep.JournalKey, ""));
            sweep.Restore();
        }

        private sealed class Plans : IManagedPowerPlans
        {
            public bool Exists(Guid scheme) => true;
            public bool IsOwned(Guid scheme) => false;
            public uint? Read(Guid scheme, Guid sub, Guid setting, bool ac) => null;
            public bool Write(Guid scheme, Guid sub, Guid setting, bool ac, uint value) => false;
            public string Name(Guid scheme) => null;
            public Guid Create(Guid source, string name) => Guid.Empty;
            public bool Delete(Guid scheme) => false;
        }

        [Fact]
        public void MatchSwitchesToTheChosenPlanAndRestoresThePreviousOneAtItsEnd()
        {
            Guid system = Guid.NewGuid(), chosen = Guid.NewGuid();
            Guid active = system;
            IManagedPowerPlans plans = PowerPlan.Plans; Func<Guid> readActive = PowerPlan.ReadActive; Func<Guid, bool> setActive = PowerPlan.SetActive;
            PowerPlan.Plans = new Plans();
            PowerPlan.ReadActive = () => active;
            PowerPlan.SetActive = plan => { active = plan; return true; };
            string dir = TestKit.NewDir(), exe = TestKit.LibraryGame(dir, "p1", "Plan Game");
            Assert.True(Settings.SaveStr(GameMode.ExitGraceKey, "0"));
            Assert.True(Settings.SaveStr(PowerPlan.ChoiceKey, chosen.ToString("D")));
            GameExtension.Current = new CompositeGameExtension();
            try
            {
                using (GameMode mode = new GameMode(dir))
                {
                    Assert.True(mode.Start());
                    Process game = Process.Start(exe, "60");
                    try
                    {
                        Assert.True(TestKit.WaitFor(() => mode.Current != null && active == chosen, 10000));
                        Assert.Equal(system.ToString("D") + "," + chosen.ToString("D"), Settings.LoadStr(PowerPlan.ReceiptKey, ""));
                        game.Kill();
                        Assert.True(TestKit.WaitFor(() => mode.Current == null && active == system, 10000));
                        Assert.Equal("", Settings.LoadStr(PowerPlan.ReceiptKey, ""));
                    }
                    finally { if (!game.HasExited) game.Kill(); }
                }
                // "Don't switch" switches nothing.
                Settings.SaveStr(PowerPlan.ChoiceKey, "off");
                Assert.Null(PowerPlan.ActivateMatchPlan());
                Assert.Equal(system, active);
            }
            finally
            {
                Settings.SaveStr(PowerPlan.ChoiceKey, "managed");
                Settings.SaveStr(GameMode.ExitGraceKey, "");
                PowerPlan.Plans = plans; PowerPlan.ReadActive = readActive; PowerPlan.SetActive = setActive;
            }
        }

        private const string SystemProfile = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

        private static object Value(RegistryKey root, string path, string name)
        {
            using (RegistryKey key = root.OpenSubKey(path)) return key == null ? null : key.GetValue(name);
        }

        [Fact]
        public void MmcssIsWrittenWhileTheGuardRunsAndPutBackWhenItsSwitchGoesOff()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SystemProfile)) { key.SetValue("SystemResponsiveness", 20); key.DeleteValue("NoLazyMode", false); }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SystemProfile + @"\Tasks\Games")) key.SetValue("Scheduling Category", "Medium");
            Assert.True(Settings.Save(Mmcss.Key, true));
            try
            {
                using (GameMode mode = new GameMode(TestKit.NewDir()))
                {
                    Assert.True(mode.Start());
                    Assert.True(TestKit.WaitFor(() => "High".Equals(Value(Registry.LocalMachine, SystemProfile + @"\Tasks\Games", "Scheduling Category")), 10000));
                    Assert.Equal(10, Value(Registry.LocalMachine, SystemProfile, "SystemResponsiveness"));
                    Assert.Equal(1, Value(Registry.LocalMachine, SystemProfile, "NoLazyMode"));
                    // The originals are the recovery record that the next start restores after a crash.
                    Assert.Equal("=20", Settings.LoadStr("Mmcss_SystemResponsiveness", ""));
                    Assert.Equal("__pavise_absent__", Settings.LoadStr("Mmcss_NoLazyMode", ""));
                    Assert.True(Settings.Save(Mmcss.Key, false));
                    Assert.True(TestKit.WaitFor(() => "Medium".Equals(Value(Registry.LocalMachine, SystemProfile + @"\Tasks\Games", "Scheduling Category")), 10000));
                    Assert.Equal(20, Value(Registry.LocalMachine, SystemProfile, "SystemResponsiveness"));
                    Assert.Null(Value(Registry.LocalMachine, SystemProfile, "NoLazyMode"));
                    Assert.Equal("", Settings.LoadStr("Mmcss_SystemResponsiveness", ""));
                }
            }
            finally { Settings.Remove(Mmcss.Key); }
        }

        [Fact]
        public void GameDvrIsTurnedOffWhileTheGuardRunsAndRestoredWhenItStops()
        {
            const string store = @"System\GameConfigStore", capture = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(store)) key.SetValue("GameDVR_Enabled", 1);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(capture)) key.DeleteValue("AppCaptureEnabled", false);
            Settings.Remove(GameDvr.Key);
            long log = TestKit.LogEnd;
            using (GameMode mode = new GameMode(TestKit.NewDir()))
            {
                Assert.True(mode.Start());
                Assert.True(TestKit.WaitFor(() => 0.Equals(Value(Registry.CurrentUser, capture, "AppCaptureEnabled")), 10000));
                Assert.Equal(0, Value(Registry.CurrentUser, store, "GameDVR_Enabled"));
            }
            Assert.Equal(1, Value(Registry.CurrentUser, store, "GameDVR_Enabled"));
            Assert.Null(Value(Registry.CurrentUser, capture, "AppCaptureEnabled"));
            Assert.Contains(LogText.Record("AUTO [] " + Lang.T("set.dvr") + " | " + PerformanceTuning.Label("restored")), TestKit.LogSince(log));
        }

        private sealed class InputLanguages : IGameInputLanguageApi, IGameInputProcessLease
        {
            internal static readonly IntPtr Pinyin = new IntPtr(0x08040804), English = new IntPtr(0x04090409);
            internal int GamePid;
            internal IntPtr Current = Pinyin;
            internal readonly List<IntPtr> Requests = new List<IntPtr>();
            public int CurrentProcessId => 1;
            public long Creation { get; private set; }
            public bool IsAlive => true;
            public void Dispose() { }
            public bool TryGetForeground(out GameInputWindow window) { window = new GameInputWindow { Handle = new IntPtr(5), ProcessId = GamePid, ThreadId = 9 }; return GamePid != 0; }
            public IGameInputProcessLease OpenProcess(int pid, out bool knownGone)
            {
                knownGone = false;
                using (Process game = Process.GetProcessById(pid)) Creation = game.StartTime.ToUniversalTime().ToFileTimeUtc();
                return this;
            }
            public IntPtr[] GetKeyboardLayouts() => new[] { Pinyin, English };
            public IntPtr GetKeyboardLayout(uint threadId) => Current;
            public bool IsIme(IntPtr layout) => false;
            public GameInputSendResult SendRequest(GameInputWindow window, IntPtr layout, uint timeoutMs, Func<bool> mayContinue, out int error)
            {
                error = 0; Requests.Add(layout); Current = layout; return GameInputSendResult.Processed;
            }
        }

        [Fact]
        public void MatchEntrySwitchesTheGameWindowToTheEnglishLayoutOnce()
        {
            InputLanguages languages = new InputLanguages();
            IGameInputLanguageApi api = GameMode.InputLanguageApi;
            GameMode.InputLanguageApi = languages;
            string dir = TestKit.NewDir(), exe = TestKit.LibraryGame(dir, "e1", "English Game");
            Assert.True(Settings.Save("GmEnglishInputV1", true));
            GameExtension.Current = new CompositeGameExtension();
            long log = TestKit.LogEnd;
            try
            {
                using (GameMode mode = new GameMode(dir))
                {
                    Process game = Process.Start(exe, "60");
                    languages.GamePid = game.Id;
                    try
                    {
                        Assert.True(mode.Start());
                        Assert.True(TestKit.WaitFor(() => TestKit.LogSince(log).Contains(Lang.T("gm.englishinput") + " | "), 10000));
                        Assert.Equal(new[] { InputLanguages.English }, languages.Requests.ToArray());
                        Assert.Contains(LogText.Record("INFO AUTO [" + mode.SessionToken + "] " + Lang.T("gm.englishinput") + " | " + PerformanceTuning.Label("applied")), TestKit.LogSince(log));
                        Assert.Contains(Lang.F("log.englishinput.result", "English Game", Lang.T("englishinput.changed"), 0), TestKit.LogSince(log));
                    }
                    finally { game.Kill(); }
                }
            }
            finally { GameMode.InputLanguageApi = api; Settings.Save("GmEnglishInputV1", false); }
        }

        [Fact]
        public void CacheWarmReadsTheGameFilesUpToItsBudgetAndStopsOnceNoLongerIdle()
        {
            string dir = TestKit.NewDir();
            foreach (string name in new[] { "a.pak", "b.pak" }) System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, name), new byte[3 << 19]);
            Assert.Equal(2L << 20, CacheWarm.Read(2L << 20, new[] { dir, dir + "-missing" }, () => true));
            int checks = 0;
            long log = TestKit.LogEnd;
            Assert.Equal(1L << 20, CacheWarm.Read(long.MaxValue, new[] { dir }, () => ++checks < 2));
            Assert.Contains(Lang.T("cachewarm.stopped"), TestKit.LogSince(log));
        }

        [Fact]
        public void StandbyCleanupPurgesOnlyWhenBothThresholdsPassThenRestsAMinute()
        {
            Assert.True(Settings.SaveStr(GameMode.StandbyOptionsKey, "2048|0|250"));
            Assert.Equal(0, new GameMode(TestKit.NewDir()).StandbyCleaningOptions.FreeMegabytes);
            Assert.True(Settings.SaveStr(GameMode.StandbyOptionsKey, "2048|512|100"));
            Assert.Null(new GameMode(TestKit.NewDir()).StandbyCleaningOptions);
            const long MB = 1048576;
            long[] lists = { 2047 * MB, 100 * MB };
            int purges = 0;
            StandbyCleaner cleaner = new StandbyCleaner(new StandbyCleanerOptions { ListMegabytes = 2048, FreeMegabytes = 512, PollingMilliseconds = 250 }) {
                ReadLists = () => lists, Purge = () => { purges++; return 0; }
            };
            Assert.Null(cleaner.Check(0));
            lists = new[] { 2048 * MB, 512 * MB };
            Assert.Null(cleaner.Check(250));
            lists[1] = 511 * MB;
            Assert.Null(cleaner.Check(300));            // not yet due
            StandbyMemoryControl.ManualCleanupActive = 1;
            Assert.Null(cleaner.Check(500));            // a manual cleanup runs
            StandbyMemoryControl.ManualCleanupActive = 0;
            Assert.True(cleaner.Check(750));
            Assert.Null(cleaner.Check(60749));
            Assert.True(cleaner.Check(60750));
            Assert.Equal(2, purges);
            Settings.SaveStr(GameMode.StandbyOptionsKey, "");
        }

        [Fact]
        public void MatchPartsSwitchedOnAreTriedAtMatchEntryAndTheirFailuresReported()
        {
            string dir = TestKit.NewDir(), exe = TestKit.LibraryGame(dir, "d1", "Driver Game");
            string[] toggles = { "NvMaxPerf", "NvShaderCache", "NvVrrWindowed", "GmIntelEnduranceV1", "GmPauseUpdate" };
            foreach (string key in toggles) Assert.True(Settings.Save(key, true));
            Assert.True(Settings.SaveStr("NvLowLat", "on"));
            Assert.True(Settings.SaveStr(GameMode.ExitGraceKey, "0"));
            GameExtension.Current = new CompositeGameExtension();
            long log = TestKit.LogEnd;
            try
            {
                using (GameMode mode = new GameMode(dir))
                {
                    Assert.True(mode.Start());
                    Process game = Process.Start(exe, "60");
                    try
                    {
                        Assert.True(TestKit.WaitFor(() => mode.Current != null, 10000));
                        string token = mode.SessionToken;
                        game.Kill();
                        List<LogEventEntry> events = null;
                        Assert.True(TestKit.WaitFor(() => (events = LogStreamView.ParseEvents(TestKit.LogSince(log))).Exists(e => e.SessionToken == token && e.Phase == "restored"), 15000));
                        // On Linux neither nvapi64.dll nor ControlLib.dll loads and services are not controlled: each
                        // part reports its failure and leaves no record.
                        foreach (string item in new[] { "set.nvmax", "set.nvll", "set.nvshader", "set.nvvrr", "set.intel.endurance", "gm.pausewu" })
                            Assert.Contains(events, e => e.SessionToken == token && e.Module == "AUTO" && e.Raw.Contains(Lang.T(item) + " | " + PerformanceTuning.Label("failed")));
                        string text = TestKit.LogSince(log);
                        Assert.Contains(Lang.T("log.nvvrr.1"), text);
                        Assert.Contains(Lang.T("set.intel.none"), text);
                        Assert.False(NvDrsTweaks.Pending || NvVrrTweak.Pending || IntelEnduranceTweak.Pending);
                    }
                    finally { if (!game.HasExited) game.Kill(); }
                }
            }
            finally
            {
                foreach (string key in toggles) Settings.Remove(key);
                Settings.SaveStr("NvLowLat", "off");
                Settings.SaveStr(GameMode.ExitGraceKey, "");
            }
        }

        [Fact]
        public void DriverProfileSettingsStayWhileTheirKeyIsOnAndAreWrittenBackWhenItGoesOff()
        {
            Assert.True(Settings.SaveStr("NvDrsList", "kept.exe"));
            Assert.True(Settings.SaveStr("NvDrs_kept.exe", "pstate=absent;"));
            Assert.True(Settings.Save("NvMaxPerf", true));
            string restore = LogText.Record("AUTO [] " + Lang.T("set.nvmax") + " | " + PerformanceTuning.Label("restore-failed"));
            long log = TestKit.LogEnd;
            try
            {
                using (GameMode mode = new GameMode(TestKit.NewDir()))
                {
                    Assert.True(mode.Start());
                    System.Threading.Thread.Sleep(3000);
                    Assert.DoesNotContain(restore, TestKit.LogSince(log));
                    // Switched off: the original is written back (on Linux the driver is missing, so the record stays).
                    Assert.True(Settings.Save("NvMaxPerf", false));
                    Assert.True(TestKit.WaitFor(() => TestKit.LogSince(log).Contains(restore), 10000));
                    Assert.Equal("pstate=absent;", Settings.LoadStr("NvDrs_kept.exe", ""));
                }
            }
            finally { Settings.Remove("NvDrsList"); Settings.Remove("NvDrs_kept.exe"); Settings.Remove("NvMaxPerf"); }
        }
    }
}
