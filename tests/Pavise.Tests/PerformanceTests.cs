using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    /// <summary>The flyout writes global preferences other tests read; it runs alone.</summary>
    [CollectionDefinition("GlobalPreferences", DisableParallelization = true)]
    public class GlobalPreferencesCollection { }

    [Collection("GlobalPreferences")]
    public class PerformanceTests
    {
        private sealed class Backend : IConfigurationPresetBackend
        {
            internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();
            internal readonly HashSet<string> Ineligible = new HashSet<string>();
            internal string Failure, Identity = "";
            public string Read(ConfigurationPresetEntry entry) { string value; return Values.TryGetValue(entry.Key, out value) ? value : "0"; }
            public ConfigurationPresetAvailability Inspect(ConfigurationPresetEntry entry)
            {
                return Ineligible.Contains(entry.Key) ? ConfigurationPresetAvailability.No("blocked") : ConfigurationPresetAvailability.Yes();
            }
            public bool Write(ConfigurationPresetEntry entry, string value, Func<bool> cancelled, out string detail)
            {
                if (Failure != null) { detail = Failure; return false; }
                Values[entry.Key] = value; detail = "saved"; return true;
            }
            public bool SaveIdentity(string identity) { Identity = identity; return true; }
            public string LoadIdentity() { return Identity; }
        }

        /// <summary>The per-app GPU preference values and the manager's journal, in memory.</summary>
        private sealed class GpuPreferences : IAppGpuPreferenceControl, IAppGpuPreferenceLedger
        {
            internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();
            private string journal = "";
            public bool Supported { get { return true; } }
            public bool IsExecutablePresent(string path) { return true; }
            public bool TryRead(string path, out string value) { Values.TryGetValue(path, out value); return true; }
            public AppGpuPreferenceWriteResult CompareExchange(string path, string expected, string replacement)
            {
                string current;
                Values.TryGetValue(path, out current);
                if (current != expected) return AppGpuPreferenceWriteResult.Changed;
                if (replacement == null) Values.Remove(path); else Values[path] = replacement;
                return AppGpuPreferenceWriteResult.Written;
            }
            public bool TryRead(out string value) { value = journal; return true; }
            public bool TryWrite(string value) { journal = value; return true; }
        }

        private static PerformanceDrawer Drawer(Backend backend)
        {
            return new PerformanceDrawer(backend, id => id == "AutoOpenGlThreadsV1" ? "failed" : "") { Queue = work => { work(null); return true; } };
        }

        private static GameMode Mode()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pavise-perf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return new GameMode(dir);
        }

        [Fact]
        public void CategoryBarShowsOnlyTheChosenCategory()
        {
            using (Form form = new Form())
            {
                PerformanceDrawer drawer = Drawer(new Backend());
                form.Controls.Add(drawer);
                form.Show();
                drawer.Bar.Select(2, true);
                Assert.Equal(2, drawer.Category);
                Assert.True(drawer.Grids[2].Visible);
                Assert.False(drawer.Grids[0].Visible);
                Assert.Contains(drawer.Cards["EnvQuantumProfileV1"].Card, drawer.Grids[2].Controls.Find("EnvQuantumProfileV1", true));
            }
        }

        [Fact]
        public void CardSavesThroughItsBackEndAndKeepsTheStoredStateAfterAFailedApply()
        {
            Backend backend = new Backend();
            backend.Ineligible.Add("NvMaxPerf");
            PerformanceDrawer drawer = Drawer(backend);
            drawer.RefreshAll();
            PerformanceDrawer.Feature nv = drawer.Cards["NvMaxPerf"];
            Assert.Equal("blocked", nv.Card.LockText);
            Assert.False(nv.Host.Enabled);
            PerformanceFeatureCard openGl = drawer.Cards["AutoOpenGlThreadsV1"].Card;
            Assert.Equal(PerformanceTuning.Label("failed"), openGl.StatusText);
            Assert.True(openGl.StatusRequiresAttention);
            // The windowed-game and VRR cards read the DirectX preference itself, unreadable off Windows.
            if (Native.OsBuild() == 0) Assert.Equal(Lang.T("env.graphics.unknown"), drawer.Cards["WindowedOptimizations"].Card.LockText);

            PerformanceDrawer.Feature feature = drawer.Cards["GmPauseUpdate"];
            Toggle toggle = (Toggle)feature.Host;
            toggle.Checked = true;
            Assert.Equal("1", backend.Values["GmPauseUpdate"]);
            Assert.Equal("saved", feature.Card.StatusText);
            Assert.False(feature.Card.StatusRequiresAttention);

            backend.Failure = "write refused";
            toggle.Checked = false;
            Assert.True(toggle.Checked);
            Assert.Equal("write refused", feature.Card.StatusText);
            Assert.True(feature.Card.StatusRequiresAttention);
            Assert.False(feature.Host.Busy);
        }

        [Fact]
        public void QuantumPickerSelectsAndSavesTheProfileAndWithdrawsAFailedEnable()
        {
            PerformanceDrawer drawer = Drawer(new Backend());
            PerformanceDrawer.Feature quantum = drawer.Cards[PerformanceActionCatalog.Quantum];
            drawer.Apply(quantum, "3");
            Assert.Equal("36", Settings.LoadStr(QuantumProfiles.SettingKey, ""));
            Assert.Equal(!quantum.Card.StatusRequiresAttention, Settings.Load("EnvQuantumProfileV1", false));
        }

        [Fact]
        public void PresetPreferenceAwaitsVerificationOnlyWhenItTurnsOn()
        {
            GameMode mode = Mode();
            string detail;
            bool pending;
            Settings.TryRemove("LabGpuPowerMaxV1", false);
            Assert.True(mode.ApplyConfigurationPresetPreference("LabGpuPowerMaxV1", "1", out detail, out pending));
            Assert.True(pending);
            // Saving the same value again, or turning it off, leaves nothing to verify.
            Assert.True(mode.ApplyConfigurationPresetPreference("LabGpuPowerMaxV1", "1", out detail, out pending));
            Assert.False(pending);
            Assert.True(mode.ApplyConfigurationPresetPreference("LabGpuPowerMaxV1", "0", out detail, out pending));
            Assert.False(pending);
            Settings.TryRemove("LabGpuPowerMaxV1", false);
        }

        /// <summary>
        /// Without a record the card's only button, restore, is disabled and the card shows Inspect's reason; it
        /// offers restore for a receipt left in the settings and runs it through its controller.
        /// </summary>
        private static void RestoreRunsThroughTheController(string key, string receiptKey, string receipt, Func<LaboratoryManualState> inspect)
        {
            Settings.Remove(receiptKey);
            PerformanceDrawer drawer = Drawer(new Backend());
            PerformanceDrawer.Feature feature = drawer.Cards[key];
            PillButton action = (PillButton)feature.Host;
            drawer.RefreshAll();
            Assert.False(action.Enabled);
            Assert.Equal(PerformancePolicy.Text("恢复", "Restore"), action.Text);
            Assert.Equal(inspect().Reason, feature.Card.LockText);
            Assert.True(Settings.SaveStr(receiptKey, receipt));
            try
            {
                drawer.RefreshAll();
                Assert.True(action.Enabled);
                Assert.Equal(PerformancePolicy.Text("恢复", "Restore"), action.Text);
                action.PerformClick();
                // The device cannot be matched here: the controller keeps its record and the card shows why.
                Assert.NotEqual("", feature.Card.StatusText);
                Assert.Equal(feature.Card.LockText, feature.Card.StatusText);
                Assert.True(feature.Card.StatusRequiresAttention);
                Assert.Equal(receipt, Settings.LoadStr(receiptKey, ""));
            }
            finally { Settings.Remove(receiptKey); }
        }

        [Fact]
        public void ClockRepairCardShowsItsStateAndRestoresAReceipt()
        {
            ClockRepairReceipt receipt = new ClockRepairReceipt { Phase = "applied", EntryId = Guid.NewGuid().ToString("B"), Boot = BootSessionIdentity.Create(Guid.NewGuid(), 1), Attempted = 1 };
            receipt.Values.Add(new KeyValuePair<uint, ulong>(ClockRepairNative.UsePlatformClock, 1));
            RestoreRunsThroughTheController(LaboratoryClockRepair.Key, LaboratoryClockRepair.ReceiptKey, receipt.Encode(), LaboratoryClockRepair.Inspect);
        }

        [Fact]
        public void AudioEffectsCardRestoresAReceipt()
        {
            Func<string, string> text = value => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
            RestoreRunsThroughTheController(LaboratoryAudioEffects.Key, LaboratoryAudioEffects.ReceiptKey,
                "1;A;" + text("{0.0.0.00000000}.{speakers}") + ";0;" + text("fx1") + ";" + text("Speakers"), LaboratoryAudioEffects.Inspect);
        }

        [Fact]
        public void AppGpuPreferenceDialogAddsTwoProgramsAndRestoresTheSelectedOne()
        {
            GpuPreferences store = new GpuPreferences();
            using (AppGpuPreferenceDialog dialog = new AppGpuPreferenceDialog(new AppGpuPreferenceManager(store, store)))
            {
                ListBox list = (ListBox)dialog.Controls["AppGpuPreferenceList"];
                dialog.Add("/games/one.exe");
                dialog.Add("/games/two.exe");
                Assert.Equal(2, list.Items.Count);
                Assert.Equal("GpuPreference=1;", store.Values["/games/two.exe"]);
                Assert.Equal(Lang.T("apppref.nextlaunch"), dialog.Controls["AppGpuPreferenceStatus"].Text);
                Assert.False(dialog.Controls["AppGpuPreferenceForget"].Enabled);
                list.SelectedIndex = 0;
                ((PillButton)dialog.Controls["AppGpuPreferenceRestore"]).PerformClick();
                Assert.Single(list.Items);
                Assert.StartsWith("two · ", (string)list.Items[0]);
                Assert.False(store.Values.ContainsKey("/games/one.exe"));
            }
        }

        [Fact]
        public void StrategyFlyoutSavesSceneGovernanceAndPower()
        {
            int changes = 0;
            using (StrategyFlyout flyout = new StrategyFlyout())
            {
                GameMode mode = Mode();
                PanelForm.BindStrategyFlyout(flyout, mode, () => changes++);
                PanelForm.LoadStrategy(flyout, mode);
                flyout.Scene.IndexChanged(1);
                Assert.Equal("1", Settings.LoadStr("PerformancePreset", ""));
                flyout.BackgroundGovernance.SelectIndex(2);
                Assert.Equal("1", PolicyResolver.RawGlobalValue("GmSuppress"));
                Assert.Equal(BackgroundGovernancePolicy.Aggressive, BackgroundGovernancePolicy.Load());
                flyout.BackgroundGovernance.SelectIndex(0);
                Assert.Equal("0", PolicyResolver.RawGlobalValue("GmSuppress"));
                flyout.Power.SelectIndex(1);
                Assert.True(PowerPlan.NoSwitchSelected);
                Assert.Equal(4, changes);
                flyout.Scene.IndexChanged(0);
                flyout.BackgroundGovernance.SelectIndex(1);
                flyout.Power.SelectIndex(0);
                Assert.Equal(BackgroundGovernancePolicy.Normal, BackgroundGovernancePolicy.Load());
            }
        }

        [Fact]
        public void FlyoutAndDrawerCloseOnAPressElsewhereInTheWindow()
        {
            using (Form form = new Form())
            {
                Button elsewhere = new Button();
                StrategyFlyout flyout = new StrategyFlyout();
                flyout.Dismiss = () => flyout.Visible = false;
                bool dismissed = false;
                PerformanceDrawer drawer = Drawer(new Backend());
                drawer.Dismiss = () => dismissed = true;
                form.Controls.AddRange(new Control[] { elsewhere, flyout, drawer });
                form.Show();
                Message inside = Message.Create(drawer.Bar.Handle, 0x201, IntPtr.Zero, IntPtr.Zero);
                drawer.PreFilterMessage(ref inside);
                Assert.False(dismissed);
                Message press = Message.Create(elsewhere.Handle, 0x201, IntPtr.Zero, IntPtr.Zero);
                flyout.PreFilterMessage(ref press);
                drawer.PreFilterMessage(ref press);
                Assert.False(flyout.Visible);
                Assert.True(dismissed);
            }
        }

        [Fact]
        public void GuideAppliesThePresetAndShowsTheResult()
        {
            Backend backend = new Backend();
            ConfigurationPresetRuntime runtime = new ConfigurationPresetRuntime(backend, () => 0, null, () => 1,
                work => { work(null); return true; }, () => "phase");
            bool done = false;
            using (ConfigurationPresetGuideDialog dialog = new ConfigurationPresetGuideDialog(null))
            {
                Assert.True(PanelForm.ApplyPreset(runtime, dialog, ConfigurationPresetKind.Extreme, () => done = true));
                Assert.True(runtime.WaitForCompletion(10000));
                for (int i = 0; i < 100 && !done; i++) System.Threading.Thread.Sleep(20);
                Assert.True(done);
                Assert.False(dialog.Busy);
            }
            Assert.Equal("on", backend.Values["NvLowLat"]);
            Assert.StartsWith("3|extreme|", backend.Identity);
            Assert.Equal(ConfigurationPresetKind.Extreme, new ConfigurationPresetCoordinator(backend).CurrentPreset());
        }

        [Fact]
        public void PresetIdentityFollowsTheFingerprintAndIneligibleEnabledEntriesAreWithdrawn()
        {
            Backend backend = new Backend();
            backend.Values["GmPauseUpdate"] = "1";
            backend.Ineligible.Add("GmPauseUpdate");
            ConfigurationPresetCoordinator coordinator = new ConfigurationPresetCoordinator(backend);
            ConfigurationPresetResult result = coordinator.Apply(ConfigurationPresetKind.Default, null);
            Assert.Equal("0", backend.Values["GmPauseUpdate"]);
            Assert.Equal(0, result.Failed);
            Assert.Equal(ConfigurationPresetKind.Default, coordinator.CurrentPreset());
            backend.Values["GmMmcss"] = "0";
            Assert.Null(coordinator.CurrentPreset());
            backend.Identity = "4|default|" + coordinator.Fingerprint();
            Assert.Null(coordinator.CurrentPreset());
        }

        [Fact]
        public void ReceiptRestoresOnlyWhileTheWrittenValueIsStillThere()
        {
            string value = "0";
            Func<string> read = () => value;
            Func<string, bool> write = next => { value = next; return true; };
            foreach (bool userChanged in new[] { false, true })
            {
                value = "0";
                string target = "HKLM\\Test\\Value" + userChanged;
                Assert.True(PerformanceActionStore.Change("EnvTestReceiptV1", target, "1", read, write, v => v == "1"));
                PerformanceActionStore.Receipt receipt = PerformanceActionStore.All().Find(r => r.Target == target);
                Assert.Equal("0", receipt.Original);
                if (userChanged) value = "7";
                Assert.True(PerformanceActionStore.Restore(receipt, read, write, v => false));
                Assert.Equal(userChanged ? "7" : "0", value);
                Assert.Null(PerformanceActionStore.All().Find(r => r.Target == target));
            }
        }
    }
}
