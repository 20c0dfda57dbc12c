using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    public class BackEndTests
    {
        // ---- privacy ----
        sealed class FakePrivacy : IPrivacyBackend
        {
            internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();
            internal string Target;
            public PrivacyPlan Inspect(string action, string selectedTarget)
            {
                return new PrivacyPlan { Supported = true, Limited = true, Targets = new[] { new PrivacyTarget { Key = Target, Wanted = "d:1" } } };
            }
            public string Read(string action, string target) { string v; return Values.TryGetValue(target, out v) ? v : "absent"; }
            public bool Write(string action, string target, string value) { Values[target] = value; return true; }
        }

        static string Ctx(string inner) { return "ctx|" + Guid.NewGuid().ToString("N") + "|system|" + inner; }

        static void SetAndWait(string action, bool on)
        {
            using (var done = new ManualResetEventSlim())
            {
                Assert.True(PrivacyControl.Set(action, on, "", done.Set));
                Assert.True(done.Wait(10000));
            }
        }

        [Fact]
        public void BackgroundTasksItemIsSetAndRestoredWithItsAppRestartState()
        {
            const string action = "EnvPrivacyBackgroundGlobalV1";
            var fake = new FakePrivacy { Target = Ctx("reg|CU|SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\BackgroundAccessApplications|GlobalUserDisabled") };
            PrivacyControl.Bind(fake);
            try
            {
                SetAndWait(action, true);
                Assert.Equal("d:1", fake.Values[fake.Target]);
                Assert.Equal("pending-app-restart", PrivacyControl.State(action).State);
                Assert.True(PrivacyControl.PreferenceEnabled(action));
                SetAndWait(action, false);
                Assert.Equal("absent", fake.Values[fake.Target]);
                Assert.Equal("restore-pending-app-restart", PrivacyControl.State(action).State);
                // Restore only what was written: a value changed from outside after the apply stays.
                SetAndWait(action, true);
                fake.Values[fake.Target] = "d:0";
                SetAndWait(action, false);
                Assert.Equal("d:0", fake.Values[fake.Target]);
            }
            finally { PrivacyControl.Bind(new PrivacyNativeBackend()); }
        }

        [Fact]
        public void RetiredItemsAreRestoredInTheBackground()
        {
            const string action = "EnvPrivacyDiagnosticsV1";
            var fake = new FakePrivacy { Target = Ctx("reg|LM|SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection|AllowTelemetry") };
            PrivacyControl.Bind(fake);
            try
            {
                // A receipt left by an earlier version that wrote AllowTelemetry = 1 over 3.
                fake.Values[fake.Target] = "d:3";
                Assert.True(PerformanceActionStore.Change(action, fake.Target, "d:1", () => fake.Read(action, fake.Target),
                    v => fake.Write(action, fake.Target, v), v => v == "d:1"));
                Assert.True(PrivacyControl.TryRestoreRetired(() => true));
                for (int i = 0; i < 100 && PrivacyControl.Busy; i++) Thread.Sleep(50);
                Assert.Equal("d:3", fake.Values[fake.Target]);
                Assert.Equal("restored", PrivacyControl.State(action).State);
                Assert.DoesNotContain(PerformanceActionStore.All(), r => r.Id == action);
            }
            finally { PrivacyControl.Bind(new PrivacyNativeBackend()); }
        }

        [Fact]
        public void NtfsCachePoolsNeedEnoughMemory()
        {
            const ulong G = EnvironmentEnhancementEligibility.GiB;
            Assert.True(EnvironmentEnhancementEligibility.Fits(32 * G, 31 * G, 8 * G));
            Assert.False(EnvironmentEnhancementEligibility.Fits(16 * G, 15 * G, 8 * G));
            Assert.False(EnvironmentEnhancementEligibility.Fits(64 * G, 63 * G, 12 * G));
            // Installed size unknown: usable memory must reach 31 GiB.
            Assert.True(EnvironmentEnhancementEligibility.Fits(0, 31 * G, 8 * G));
            Assert.False(EnvironmentEnhancementEligibility.Fits(0, 30 * G, 8 * G));
        }

        // ---- maintenance ----
        sealed class FakeMaintenance : IMaintenanceControl
        {
            internal MaintenanceValue Value = new MaintenanceValue();
            static MaintenanceValue Copy(MaintenanceValue v) { return new MaintenanceValue { Exists = v.Exists, Kind = v.Kind, Value = v.Value }; }
            public bool TryRead(out MaintenanceValue value) { value = Copy(Value); return true; }
            public bool TryWrite(int value, MaintenanceValue expected)
            {
                if (!expected.SameAs(Value)) return false;
                Value = new MaintenanceValue { Exists = true, Kind = RegistryValueKind.DWord, Value = value }; return true;
            }
            public bool TryDelete(MaintenanceValue expected) { if (!expected.SameAs(Value)) return false; Value = new MaintenanceValue(); return true; }
            public MaintenanceRuntimeSnapshot QueryRuntime() { return null; }
        }
        static MaintenanceValue Dword(int v) { return new MaintenanceValue { Exists = true, Kind = RegistryValueKind.DWord, Value = v }; }

        [Fact]
        public void MaintenanceIsPausedForAMatchAndRestoredAfterARestart()
        {
            var control = new FakeMaintenance { Value = Dword(0) };
            var ledger = new OptionalServiceSettingsLedger("BackEndTests.Maintenance");
            Assert.True(new MaintenancePauseEngine(control, ledger).Activate());
            Assert.True(control.Value.IsDisabled);
            // The ledger survives the process: a new engine sees the residue and restores it.
            var restarted = new MaintenancePauseEngine(control, ledger);
            Assert.True(restarted.HasResidue);
            Assert.True(restarted.Restore());
            Assert.Equal(0, control.Value.Value);
            Assert.False(restarted.HasResidue);
        }

        [Fact]
        public void MaintenanceRestoresOnlyWhatItWrote()
        {
            var ledger = new OptionalServiceSettingsLedger("BackEndTests.Maintenance2");
            // An absent original is deleted again.
            var control = new FakeMaintenance();
            var engine = new MaintenancePauseEngine(control, ledger);
            Assert.True(engine.Activate());
            Assert.True(engine.Restore());
            Assert.False(control.Value.Exists);
            // Already disabled before the match: nothing is recorded and the value stays.
            control.Value = Dword(1);
            Assert.True(engine.Activate());
            Assert.False(engine.HasResidue);
            Assert.True(engine.Restore());
            Assert.True(control.Value.IsDisabled);
            // Re-enabled from outside during the match: left alone, the ledger is cleared.
            control.Value = Dword(0);
            Assert.True(engine.Activate());
            control.Value = Dword(2);
            Assert.True(engine.Restore());
            Assert.Equal(2, control.Value.Value);
            Assert.False(engine.HasResidue);
        }

        // ---- timer resolution ----
        [Fact]
        public void TimerResolutionIsHeldDuringAMatchAndReleased()
        {
            uint current = 156250; var requests = new List<bool>();
            var lease = new TimerResolutionLease();
            lease.Set = delegate(uint desired, bool acquire, out uint actual) { requests.Add(acquire); current = acquire ? desired : 156250; actual = current; return 0; };
            lease.Query = delegate(out uint coarsest, out uint finest, out uint now) { coarsest = 156250; finest = 5000; now = current; return 0; };
            lease.BeginAutomaticCycle("1\nBackEndTests");
            Assert.True(lease.Update(true, DateTime.UtcNow.Ticks));
            Assert.Equal("timer-locked", lease.State);
            Assert.True(lease.Update(false, DateTime.UtcNow.Ticks));
            Assert.Equal(new[] { true, false }, requests.ToArray());
            Assert.False(lease.HasResidue);
        }

        // ---- graphics preferences ----
        sealed class FakeGraphics : IGraphicsPreferenceStore
        {
            internal string Value, Receipt = "";
            internal Action OnSave;
            public string ReadValue() { return Value; }
            public bool WriteValue(string value) { Value = value; return true; }
            public string LoadReceipt() { return Receipt; }
            public bool SaveReceipt(string value) { Receipt = value; if (OnSave != null) OnSave(); return true; }
        }

        [Fact]
        public void WindowedOptimisationsAreSetAndRestoredFromTheReceiptAfterARestart()
        {
            var store = new FakeGraphics();
            Assert.True(new DirectXGlobalPreference("SwapEffectUpgradeEnable", false, () => true, store).Enable());
            Assert.Equal("1", store.Value);
            var restarted = new DirectXGlobalPreference("SwapEffectUpgradeEnable", false, () => true, store);
            Assert.True(restarted.HasResidue);
            Assert.True(restarted.Restore());
            Assert.Null(store.Value);
            Assert.False(restarted.HasResidue);
        }

        [Fact]
        public void GraphicsTransactionWritesByCompareAndSetAndLetsAnOutsideChoiceWin()
        {
            // A value that changes while the receipt is saved is not overwritten.
            var store = new FakeGraphics { Value = "1" };
            store.OnSave = () => { store.OnSave = null; store.Value = "0"; };
            Assert.False(new GraphicsPreferenceTransaction(store).Set("2"));
            Assert.Equal("0", store.Value);
            Assert.Equal("", store.Receipt);
            // Changed from outside after the apply: restore keeps the user's value.
            var transaction = new GraphicsPreferenceTransaction(store);
            Assert.True(transaction.Set("2"));
            store.Value = "1";
            Assert.True(transaction.Restore());
            Assert.Equal("1", store.Value);
            Assert.Equal("", store.Receipt);
        }

        // ---- per-app GPU preference ----
        sealed class FakeAppGpu : IAppGpuPreferenceControl, IAppGpuPreferenceLedger
        {
            internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            internal string Journal = "";
            public bool Supported { get { return true; } }
            public bool IsExecutablePresent(string path) { return true; }
            public bool TryRead(string path, out string value) { Values.TryGetValue(path, out value); return true; }
            public AppGpuPreferenceWriteResult CompareExchange(string path, string expected, string replacement)
            {
                string current; TryRead(path, out current);
                if (current != expected) return AppGpuPreferenceWriteResult.Changed;
                if (replacement == null) Values.Remove(path); else Values[path] = replacement;
                return AppGpuPreferenceWriteResult.Written;
            }
            public bool TryRead(out string value) { value = Journal; return true; }
            public bool TryWrite(string value) { Journal = value; return true; }
        }

        [Fact]
        public void AppGpuPreferenceIsSetToPowerSavingAndRestoredAfterARestart()
        {
            string game = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a.exe");
            var fake = new FakeAppGpu();
            AppGpuPreferenceChange change;
            var manager = new AppGpuPreferenceManager(fake, fake);
            Assert.Equal(AppGpuPreferenceResult.Success, manager.Preview(game, out change));
            Assert.Equal(AppGpuPreferenceResult.Success, manager.Apply(change, false));
            Assert.Equal("GpuPreference=1;", fake.Values[game]);
            var restarted = new AppGpuPreferenceManager(fake, fake);
            Assert.Equal(AppGpuPreferenceState.Owned, restarted.Entries()[0].State);
            Assert.Equal(AppGpuPreferenceResult.Success, restarted.Restore(game));
            Assert.False(fake.Values.ContainsKey(game));
            Assert.Empty(restarted.Entries());
        }

        [Fact]
        public void AppGpuPreferenceAsksBeforeOverwritingAndLeavesAnOutsideChange()
        {
            string game = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "b.exe");
            var fake = new FakeAppGpu();
            fake.Values[game] = "GpuPreference=2;";
            var manager = new AppGpuPreferenceManager(fake, fake);
            AppGpuPreferenceChange change;
            Assert.Equal(AppGpuPreferenceResult.NeedsConfirmation, manager.Preview(game, out change));
            Assert.Equal(AppGpuPreferenceResult.NeedsConfirmation, manager.Apply(change, false));
            // Changed between preview and apply: nothing is written and nothing recorded.
            fake.Values[game] = "GpuPreference=0;";
            Assert.Equal(AppGpuPreferenceResult.Changed, manager.Apply(change, true));
            Assert.Equal("GpuPreference=0;", fake.Values[game]);
            Assert.Empty(manager.Entries());
            // Changed from outside after the apply: restore refuses, the entry can be forgotten.
            Assert.Equal(AppGpuPreferenceResult.NeedsConfirmation, manager.Preview(game, out change));
            Assert.Equal(AppGpuPreferenceResult.Success, manager.Apply(change, true));
            fake.Values[game] = "GpuPreference=2;";
            Assert.Equal(AppGpuPreferenceResult.Changed, manager.Restore(game));
            Assert.Equal(AppGpuPreferenceState.ExternalChange, manager.Entries()[0].State);
            Assert.Equal(AppGpuPreferenceResult.Success, manager.Forget(game));
            Assert.Equal("GpuPreference=2;", fake.Values[game]);
        }

        // ---- laboratory power ----
        sealed class FakePower : ILaboratoryCurrentPowerPlatform
        {
            internal static readonly Guid Plan = Guid.NewGuid();
            internal readonly Dictionary<Guid, uint> Values = new Dictionary<Guid, uint>();
            internal readonly List<uint> EppWrites = new List<uint>();
            internal string Journal = "";
            internal long Clock = TimeSpan.FromDays(1).Ticks;
            internal double Watts = 20;
            public long Now { get { return Clock; } }
            public bool OnAc { get { return true; } }
            public bool HasBattery { get { return true; } }
            public string DeviceIdentity { get { return "3b2c9e4a-5f5e-4c1b-9d7a-2f4f5a6b7c8d"; } }
            public Guid ActivePlan() { return Plan; }
            public Guid ActiveManagedPlan() { return Plan; }
            public int PlanStatus(Guid plan) { return plan == Plan ? 1 : 0; }
            public int OwnerStatus(Guid plan) { return plan == Plan ? 1 : 0; }
            public bool EppSupported(Guid plan) { return true; }
            public uint? Read(Guid plan, Guid setting) { uint v; return Values.TryGetValue(setting, out v) ? v : (uint?)null; }
            public bool Write(Guid plan, Guid setting, uint value) { Values[setting] = value; if (setting == LaboratoryPower.Epp) EppWrites.Add(value); return true; }
            public bool Flush(Guid plan) { return true; }
            public bool Load(out string journal) { journal = Journal; return true; }
            public bool Save(string journal) { Journal = journal; return true; }
            public void ResetSampling() { }
            public LaboratoryPowerSample Sample(int pid, long creation)
            {
                return new LaboratoryPowerSample { IdentityValid = true, AdapterKnown = true, AdapterLow = 7, CpuPercent = 50, GpuPercent = 95, CpuWatts = Watts };
            }
        }

        [Fact]
        public void EppTrialRevertsWhenPackagePowerDoesNotDrop()
        {
            var power = new FakePower();
            power.Values[LaboratoryPower.Epp] = 33;
            var controller = new LaboratoryPowerController(power, new object());
            controller.BeginAutomaticCycle(1);
            // 20 s of heavy GPU and light CPU load raise EPP to 48; the 15 s check then sees only 1 W less.
            for (int i = 0; i < 10; i++)
            {
                if (power.EppWrites.Count > 0) power.Watts = 19;
                controller.Update(true, "default", 4242, 99);
                power.Clock += TimeSpan.FromSeconds(5).Ticks;
            }
            Assert.Equal(new uint[] { 48, 33 }, power.EppWrites.ToArray());
            Assert.Equal("", power.Journal);
        }

        [Fact]
        public void IdleStrategyJournalSurvivesARestartAndRestoresOnlyWhatItWrote()
        {
            var power = new FakePower();
            power.Values[LaboratoryPower.Disable] = 0; power.Values[LaboratoryPower.Promote] = 40; power.Values[LaboratoryPower.Scaling] = 1;
            var controller = new LaboratoryPowerController(power, new object());
            controller.BeginAutomaticCycle(1);
            controller.Update(false, "threshold", 0, 0);
            Assert.Equal(100u, power.Values[LaboratoryPower.Promote]);
            Assert.Equal(0u, power.Values[LaboratoryPower.Scaling]);
            Assert.NotEqual("", power.Journal);
            // Promotion changed from outside; a new controller (after a crash) restores the rest.
            power.Values[LaboratoryPower.Promote] = 70;
            Assert.True(new LaboratoryPowerController(power, new object()).Restore());
            Assert.Equal(70u, power.Values[LaboratoryPower.Promote]);
            Assert.Equal(1u, power.Values[LaboratoryPower.Scaling]);
            Assert.Equal("", power.Journal);
        }

        [Fact]
        public void LaboratorySessionAppliesTheSavedSelectionAndRestores()
        {
            Settings.SaveStr("LabCpuIdleStrategyV1", "disabled");
            try
            {
                var session = new LaboratorySession(new object());
                session.BeginAutomaticCycle(DateTime.UtcNow.Ticks);
                session.Queue(LaboratorySelection.Read(true, 0, 0));
                string expected = PerformancePolicy.Text("需要交流供电和可读取的当前电源方案", "Requires AC power and an accessible current power plan");
                for (int i = 0; i < 100 && session.State("LabCpuIdleStrategyV1") != expected; i++) Thread.Sleep(50);
                // Without a readable power plan (no powrprof here) the idle strategy waits for one.
                Assert.Equal(expected, session.State("LabCpuIdleStrategyV1"));
                Assert.True(session.WaitForRestore(10000));
                Assert.True(session.Close(5000));
            }
            finally { Settings.Remove("LabCpuIdleStrategyV1"); }
        }

        // ---- laboratory audio ----
        sealed class FakeAudio : ILaboratoryAudioDriver
        {
            internal LaboratoryAudioEndpoint Endpoint;
            internal int Opened, Silences;
            readonly ManualResetEvent ready = new ManualResetEvent(false);
            static LaboratoryAudioPeriod Period(uint current) { return new LaboratoryAudioPeriod { SampleRate = 48000, FormatIdentity = "f", Default = 480, Fundamental = 48, Minimum = 144, Maximum = 480, Current = current }; }
            public WaitHandle RenderReady { get { return ready; } }
            public long Revision { get { return 1; } }
            public LaboratoryAudioEndpoint DefaultEndpoint() { return Endpoint; }
            public LaboratoryAudioPeriod Open(string id) { Opened++; return Period(480); }
            public LaboratoryAudioPeriod Start(uint frames) { return Period(frames); }
            public LaboratoryAudioPeriod ReadPeriod() { return Period(144); }
            public void RenderSilence() { Silences++; }
            public void Close() { }
            public void Dispose() { }
        }

        [Fact]
        public void LowLatencyAudioRequestsTheMinimumPeriodAndSkipsBluetooth()
        {
            var driver = new FakeAudio { Endpoint = new LaboratoryAudioEndpoint { Id = "e1", ConnectionKnown = true } };
            var session = new LaboratoryAudioSession(driver, s => { });
            session.Refresh(1, true);
            Assert.True(session.Active);
            session.Render();
            Assert.Equal(1, driver.Silences);
            driver.Endpoint = new LaboratoryAudioEndpoint { Id = "bt", ConnectionKnown = true, Bluetooth = true };
            session.Refresh(2, true);
            Assert.False(session.Active);
            Assert.Equal(1, driver.Opened);
        }

        // ---- laboratory audio effects ----
        sealed class FakeEffects : IAudioEffectsNative
        {
            internal AudioEffectsEndpoint Endpoint = new AudioEffectsEndpoint { Id = "e1", Name = "Speakers", EffectIdentity = "fx", Active = true, ModernEffects = true, Property = AudioEffectsProperty.Enabled };
            AudioEffectsEndpoint Copy() { return new AudioEffectsEndpoint { Id = Endpoint.Id, Name = Endpoint.Name, EffectIdentity = Endpoint.EffectIdentity, Active = Endpoint.Active, ModernEffects = Endpoint.ModernEffects, Property = Endpoint.Property }; }
            public bool DefaultEndpoint(out AudioEffectsEndpoint endpoint, out string error) { endpoint = Copy(); error = ""; return true; }
            public bool Read(string id, out AudioEffectsEndpoint endpoint, out string error) { endpoint = Copy(); error = ""; return id == Endpoint.Id; }
            public bool Write(string id, AudioEffectsProperty property, out string error) { Endpoint.Property = property; error = ""; return true; }
        }

        [Fact]
        public void AudioEffectsBypassIsAppliedWithAReceiptAndRestored()
        {
            var native = new FakeEffects();
            var store = new LaboratoryManualSettingsStore("BackEndTests.AudioEffects");
            var controller = new LaboratoryAudioEffectsController(native, store);
            string error;
            Assert.True(controller.Apply(out error), error);
            Assert.Equal(AudioEffectsProperty.Disabled, native.Endpoint.Property);
            Assert.True(new LaboratoryAudioEffectsController(native, store).HasReceipt);
            Assert.True(controller.Restore(out error), error);
            Assert.Equal(AudioEffectsProperty.Enabled, native.Endpoint.Property);
            Assert.False(controller.HasReceipt);
        }
    }
}
