using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    /// <summary>The quantum row reads the value the drawer's quantum test writes, so these run in its collection.</summary>
    [Collection("GlobalPreferences")]
    public class CheckupTests
    {
        private const string PriorityKey = @"SYSTEM\CurrentControlSet\Control\PriorityControl";
        private const string NetKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        private const string LayersKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        private const string Device = @"PCI\VEN_TEST&DEV_CHECKUP\0";
        private static readonly string AffinityKey = IrqDeviceInventory.EnumRoot + Device + IrqDeviceInventory.AffinityPath;

        private static RegistryKey Machine(string path) { return Registry.LocalMachine.CreateSubKey(path); }

        [Fact]
        public void NetworkRepairShowsRepairsAndRestoresTheOriginal()
        {
            RepairTweak net = RepairCatalog.Find("net");
            using (RegistryKey key = Machine(NetKey)) key.SetValue("NetworkThrottlingIndex", 200, RegistryValueKind.DWord);
            try
            {
                Assert.True(net.NeedsRepair());
                Assert.Contains("200", net.Describe());
                Assert.True(net.Repair());
                using (RegistryKey key = Machine(NetKey)) Assert.Equal(10, key.GetValue("NetworkThrottlingIndex"));
                Assert.True(net.RepairedByPavise());
                Assert.False(net.NeedsRepair());
                Assert.True(net.Restore());
                using (RegistryKey key = Machine(NetKey)) Assert.Equal(200, key.GetValue("NetworkThrottlingIndex"));
                Assert.False(net.RepairedByPavise());

                // A valid value is left alone, so there is nothing to restore.
                using (RegistryKey key = Machine(NetKey)) key.SetValue("NetworkThrottlingIndex", 20, RegistryValueKind.DWord);
                Assert.True(net.Repair());
                Assert.False(net.RepairedByPavise());
                Assert.True(net.Restore());
                using (RegistryKey key = Machine(NetKey)) Assert.Equal(20, key.GetValue("NetworkThrottlingIndex"));
            }
            finally { using (RegistryKey key = Machine(NetKey)) key.DeleteValue("NetworkThrottlingIndex", false); }
        }

        [Fact]
        public void FthRepairTouchesOnlyShimmedProgramsAndRestoresThem()
        {
            RepairTweak fth = RepairCatalog.Find("fth");
            const string shimmed = "C:/CheckupTest/crashy.exe", other = "C:/CheckupTest/other.exe";
            using (RegistryKey layers = Machine(LayersKey))
            {
                layers.SetValue(shimmed, "~ FaultTolerantHeap");
                layers.SetValue(other, "~ WIN7RTM");
            }
            try
            {
                Assert.True(fth.NeedsRepair());
                Assert.True(fth.Repair());
                using (RegistryKey layers = Machine(LayersKey))
                {
                    Assert.Null(layers.GetValue(shimmed));
                    Assert.Equal("~ WIN7RTM", layers.GetValue(other));
                }
                using (RegistryKey key = Machine(@"SOFTWARE\Microsoft\FTH")) Assert.Equal(new[] { "crashy.exe" }, key.GetValue("ExclusionList"));
                Assert.True(fth.RepairedByPavise());
                Assert.True(fth.Restore());
                using (RegistryKey layers = Machine(LayersKey)) Assert.Equal("~ FaultTolerantHeap", layers.GetValue(shimmed));
                using (RegistryKey key = Machine(@"SOFTWARE\Microsoft\FTH")) Assert.Null(key.GetValue("ExclusionList"));
                Assert.False(fth.RepairedByPavise());
            }
            finally
            {
                using (RegistryKey layers = Machine(LayersKey)) { layers.DeleteValue(shimmed, false); layers.DeleteValue(other, false); }
                using (RegistryKey key = Machine(@"SOFTWARE\Microsoft\FTH")) key.DeleteValue("ExclusionList", false);
            }
        }

        [Fact]
        public void QuantumRowShowsTheAuditFindingAndItsLinkOpensTheDrawerAtTheQuantumCard()
        {
            string data = TestKit.NewDir();
            object before;
            using (RegistryKey key = Machine(PriorityKey))
            {
                before = key.GetValue("Win32PrioritySeparation");
                // Foreground separation bits 3: undocumented, so the audit warns and offers the setting.
                key.SetValue("Win32PrioritySeparation", 0x27, RegistryValueKind.DWord);
            }
            try
            {
                using (GameMode mode = new GameMode(data))
                using (PanelForm form = new PanelForm(mode))
                {
                    form.Show();
                    form.Navigate(PanelForm.PageId.Checkup);
                    QuantumAudit.Finding finding = QuantumAudit.Inspect();
                    Assert.True(finding.Warn && finding.OfferSetting);
                    RogLinkButton link = (RogLinkButton)form.Controls.Find("QuantumAuditLink", true)[0];
                    SettingCard row = (SettingCard)link.Parent.Parent;
                    Assert.True(TestKit.WaitFor(() => { Application.DoEvents(); return link.Visible; }, 10000));
                    Assert.Equal(finding.Value, row.StatusText);
                    Assert.Equal(Theme.Warning, row.StatusColor);
                    Assert.Equal(finding.Note, row.Desc);
                    link.AccessibleActivate();
                    PerformanceDrawer drawer = (PerformanceDrawer)form.Controls["PerformanceDrawer"];
                    Assert.Equal(2, drawer.Category);
                    Assert.True(drawer.Grids[2].Visible);
                }
            }
            finally
            {
                using (RegistryKey key = Machine(PriorityKey))
                    if (before == null) key.DeleteValue("Win32PrioritySeparation", false); else key.SetValue("Win32PrioritySeparation", before, RegistryValueKind.DWord);
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void InterruptCheckOffWindowsReportsAFailureWithoutCapturing()
        {
            GpuIrqResult r = GpuIrqCheck.Inspect(1000, () => false);
            Assert.Equal(GpuIrqOutcome.Failed, r.Outcome);
            Assert.Equal(Lang.T("irqcheck.needadmin"), r.Detail);
            Assert.Equal(GpuIrqOutcome.Failed, GpuIrqCheck.Run(() => false, null).Outcome);
            Assert.Equal(GpuIrqOutcome.Cancelled, GpuIrqCheck.Inspect(1000, () => true).Outcome);
        }

        [Fact]
        public void PercentileIsTheUpperEdgeOfTheRankBucketCappedByTheMaximum()
        {
            long[] buckets = new long[InterruptAttribution.BucketUpperUs.Length];
            buckets[0] = 197; buckets[8] = 3;
            Assert.Equal(500.0, IrqPercentile.ApproxUs(buckets, 900, 0.99));
            Assert.Equal(420.0, IrqPercentile.ApproxUs(buckets, 420, 0.99));
            buckets[buckets.Length - 1] = 1000;
            Assert.Equal(12345.0, IrqPercentile.ApproxUs(buckets, 12345, 0.99));
            Assert.Equal(77.0, IrqPercentile.ApproxUs(new long[0], 77, 0.99));
        }

        [Fact]
        public void VerdictNeedsEvidenceARegionAndAFreeTarget()
        {
            string reason;
            GpuIrqSample gpu = new GpuIrqSample { Events = 500, Seen = 0x3 };
            Assert.Equal(GpuIrqOutcome.NoEvidence, GpuIrqCheck.Evaluate(new GpuIrqSample { Events = 299, Seen = 0x3 }, 0x1, 0xC, out reason));
            Assert.Equal(GpuIrqOutcome.NoRegion, GpuIrqCheck.Evaluate(gpu, 0, 0, out reason));
            Assert.Equal(GpuIrqOutcome.Clear, GpuIrqCheck.Evaluate(gpu, 0xC, 0x3, out reason));
            Assert.Equal(GpuIrqOutcome.NoTarget, GpuIrqCheck.Evaluate(gpu, 0x1, 0, out reason));
            Assert.Equal(GpuIrqOutcome.Scheduled, GpuIrqCheck.Evaluate(gpu, 0x1, 0xC, out reason));
            gpu.MultiMessage = true;
            Assert.Equal(GpuIrqOutcome.Skipped, GpuIrqCheck.Evaluate(gpu, 0x1, 0xC, out reason));
            Assert.Equal("irqcheck.reason.multimessage", reason);
            // Whole physical cores: the region never splits a core, and covering every CPU is no region.
            ulong[] cores = { 0x3, 0xC };
            Assert.Equal(0x3UL, GpuIrqCheck.GameRegion(new AutoCorePlan { Exclusive = 0x1 }, 0xF, cores));
            Assert.Equal(0UL, GpuIrqCheck.GameRegion(new AutoCorePlan { Exclusive = 0x5 }, 0xF, cores));
            Assert.Equal(0xCUL, GpuIrqCheck.TargetFor(0x3, 0xF, 0xF, true));
        }

        [Fact]
        public void VerificationRollsBackWhenSlowerIgnoredOrReset()
        {
            GpuIrqState st = new GpuIrqState { Target = 0xC, BaselineP99 = 40 };
            string reason;
            Assert.True(GpuIrqCheck.Verify(new GpuIrqSample { Seen = 0x4, P99Us = 140 }, st, false, out reason));
            Assert.False(GpuIrqCheck.Verify(new GpuIrqSample { Seen = 0x4, P99Us = 141 }, st, false, out reason));
            Assert.Equal("irqcheck.reason.slower", reason);
            Assert.False(GpuIrqCheck.Verify(new GpuIrqSample { Seen = 0x5, P99Us = 10 }, st, false, out reason));
            Assert.Equal("irqcheck.reason.ignored", reason);
            Assert.False(GpuIrqCheck.Verify(new GpuIrqSample { Seen = 0x4, P99Us = 10 }, st, true, out reason));
            Assert.Equal("irqcheck.reason.reset", reason);
            // After a placement run, a write still waiting for its reboot is what the page shows.
            Settings.SaveStr(GpuIrqCheck.StateKey, new GpuIrqState { Phase = GpuIrqPhase.Pending, DeviceId = Device }.Encode());
            try
            {
                GpuIrqResult shown = GpuIrqCheck.AfterFix(null, new GpuIrqResult { Outcome = GpuIrqOutcome.Scheduled });
                Assert.Equal(GpuIrqOutcome.NeedsVerification, shown.Outcome);
            }
            finally { Settings.SaveStr(GpuIrqCheck.StateKey, ""); }
        }

        [Fact]
        public void PlacementWritesThePolicyAndRestoreAllPutsBackTheOriginal()
        {
            // The same keys as the engine inside GpuIrqCheck, so RestoreAll undoes this placement.
            IrqAffinityEngine engine = new IrqAffinityEngine("GpuIrqAutoOn", "GpuIrqAuto_", "GPU IRQ ");
            using (RegistryKey key = Machine(AffinityKey)) key.SetValue("DevicePolicy", 0, RegistryValueKind.DWord);
            try
            {
                Assert.True(engine.Enable(new List<string> { Device }, 0xC));
                using (RegistryKey key = Machine(AffinityKey))
                {
                    Assert.Equal(4, key.GetValue("DevicePolicy"));
                    Assert.Equal(BitConverter.GetBytes(0xCUL), key.GetValue("AssignmentSetOverride"));
                }
                // A second placement keeps the first original.
                Assert.True(engine.Enable(new List<string> { Device }, 0x8));
                Assert.True(GpuIrqCheck.HasResidue);
                Settings.SaveStr(GpuIrqCheck.StateKey, new GpuIrqState { Phase = GpuIrqPhase.Applied, DeviceId = Device, Target = 0x8 }.Encode());

                Assert.True(GpuIrqCheck.RestoreAll());
                using (RegistryKey key = Machine(AffinityKey))
                {
                    Assert.Equal(0, key.GetValue("DevicePolicy"));
                    Assert.Null(key.GetValue("AssignmentSetOverride"));
                }
                Assert.False(GpuIrqCheck.HasResidue);
                Assert.Equal(GpuIrqPhase.None, GpuIrqCheck.LoadState().Phase);
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(IrqDeviceInventory.EnumRoot + @"PCI\VEN_TEST&DEV_CHECKUP", false); }
        }
    }
}
