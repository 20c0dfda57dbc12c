using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PaviseApp.Tests
{
    public class OverviewTests
    {
        /// <summary>Records the steps; available memory reads 1 GB before the pass and 2 GB after it.</summary>
        private sealed class FakeMemory : IManualMemoryNative
        {
            internal readonly List<ManualMemoryStep> Steps = new List<ManualMemoryStep>();
            internal Func<ManualMemoryStep, int> Status = step => 0;
            private int queries;
            public int Execute(ManualMemoryStep step) { lock (Steps) Steps.Add(step); return Status(step); }
            public bool TryQuery(out ManualMemorySnapshot snapshot)
            {
                snapshot = new ManualMemorySnapshot { TotalBytes = 16UL << 30, AvailableBytes = (queries++ < 3 ? 1UL : 2UL) << 30 };
                return true;
            }
        }

        private static readonly Action<int> NoWait = ms => { };
        private static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        private static GameMode NewGameMode()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pavise-overview-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return new GameMode(dir);
        }

        private static string Names(IEnumerable<ManualMemoryStep> steps) { return string.Join(",", steps); }

        private static void Pump(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++) { Application.DoEvents(); Thread.Sleep(20); }
        }

        [Fact]
        public void CleanButtonRunsTheFullPassOnAWorkerAndShowsTheGain()
        {
            var memory = new FakeMemory();
            using (GameMode mode = NewGameMode())
            using (var page = new PanelForm.OverviewPage(mode, memory, true))
            {
                Assert.NotEqual(IntPtr.Zero, page.Handle);
                page.Cleanup.CleanButton.PerformClick();
                Pump(() => page.Cleanup.StatusText.EndsWith("+1.00 GB"));
                Assert.EndsWith("+1.00 GB", page.Cleanup.StatusText);
                Assert.False(page.Cleanup.CleanButton.Busy);
                Assert.Equal(Names(ManualMemoryCleaner.OrderedSteps), Names(memory.Steps));
            }
        }

        [Fact]
        public void GuardSwitchTurnsTheGuardOnAndOffAndTheLineFollows()
        {
            using (GameMode mode = NewGameMode())
            using (var page = new PanelForm.OverviewPage(mode, new FakeMemory(), true))
            {
                Assert.NotEqual(IntPtr.Zero, page.Handle);
                Assert.Equal(Lang.T("st.off"), page.Guard.Value);
                page.Switch.PerformClick();
                Pump(() => page.Guard.Value == Lang.T("st.mon"));
                Assert.True(mode.IsRunning);
                Assert.Equal(Lang.T("st.mon"), page.Guard.Value);
                page.Switch.PerformClick();
                Pump(() => page.Guard.Value == Lang.T("st.off"));
                Assert.False(mode.IsRunning);
                Assert.False(Settings.Load(GameMode.SwitchKey, true));
            }
        }

        [Fact]
        public void PageShowsUnknownUsageAndTheGpuFailureOffWindows()
        {
            if (Windows) return;
            using (GameMode mode = NewGameMode())
            using (var form = new Form())
            using (var page = new PanelForm.OverviewPage(mode, new FakeMemory(), false))
            {
                form.Controls.Add(page);
                form.Show();
                // The sampling budget is shared by every reader of the process: after three failed
                // starts (earlier pages of this run) it pauses instead.
                string[] failed = { PerformancePolicy.Text("读取失败", "Read failed"), PerformancePolicy.Text("读取暂停", "Sampling paused") };
                Pump(() => Array.IndexOf(failed, page.Gpu.Value) >= 0);
                Assert.Contains(page.Gpu.Value, failed);
                Assert.Equal("--", page.Cpu.Value);
                Assert.Equal("--", page.Memory.Value);
                Assert.Equal(ManualMemoryText.Permission, page.Cleanup.StatusText);
                Assert.False(page.Cleanup.CleanButton.Enabled);
                Assert.Equal(SecurityCompatibilityPresentation.NeedsWarning(SecurityProductCatalog.StartupSnapshot), page.Security.Visible);
            }
        }

        [Fact]
        public void TelemetryRules()
        {
            Assert.Equal(40.0, OverviewTelemetryReader.CpuPercentFromDeltas(600, 800, 200));
            Assert.Null(OverviewTelemetryReader.CpuPercentFromDeltas(900, 800, 200));
            Assert.Null(OverviewTelemetryReader.CpuPercentFromDeltas(0, 0, 0));
            const string engine3 = "luid_0x00000000_0x0000D1F2_phys_0_eng_3";
            Assert.Equal(engine3, OverviewTelemetryReader.GpuEngineKey("pid_1234_" + engine3 + "_engtype_3D#2"));
            Assert.Null(OverviewTelemetryReader.GpuEngineKey("pid_1234_" + engine3 + "_engtype_Copy"));
            Assert.Equal(90.0, OverviewTelemetryReader.AggregateGpu3D(new[] {
                new KeyValuePair<string, double>("pid_1_" + engine3 + "_engtype_3D", 30),
                new KeyValuePair<string, double>("pid_2_" + engine3 + "_engtype_3D", 50),
                new KeyValuePair<string, double>("pid_1_luid_0x00000000_0x0000D1F2_phys_0_eng_4_engtype_3D", 90),
                new KeyValuePair<string, double>("pid_3_" + engine3 + "_engtype_3D", double.NaN) }));
            Assert.Equal(100.0, OverviewTelemetryReader.AggregateGpu3D(new[] {
                new KeyValuePair<string, double>("pid_1_" + engine3 + "_engtype_3D", 70),
                new KeyValuePair<string, double>("pid_2_" + engine3 + "_engtype_3D", 50) }));
            Assert.Null(OverviewTelemetryReader.AggregateGpu3D(new[] { new KeyValuePair<string, double>("bogus", 10) }));
            Assert.Equal("DDR5", OverviewTelemetryReader.MemoryTypeName(34));
            Assert.Null(OverviewTelemetryReader.MemoryTypeName(99));
        }

        [Fact]
        public void GpuBudgetWaitsAfterAFailureAndPausesAfterThreeFailedInitializations()
        {
            var budget = new OverviewGpuSamplingBudget();
            string detail; bool blocked;
            Assert.True(budget.CanSample(true, out detail, out blocked));
            budget.Failed(true, "PdhOpenQuery", "0x1");
            Assert.False(budget.CanSample(true, out detail, out blocked));
            Assert.False(blocked);
            Assert.Contains("PdhOpenQuery 0x1", detail);
            budget.Failed(true, "PdhOpenQuery", "0x1");
            budget.Failed(true, "PdhAddEnglishCounter", "0x2");
            Assert.False(budget.CanSample(false, out detail, out blocked));
            Assert.True(blocked);
            Assert.Contains("PdhAddEnglishCounter 0x2", detail);
            if (Windows) return;
            // Off Windows the reader's PDH calls fail: the first sample reports the failure, the
            // next one waits for the back-off.
            using (var reader = new OverviewTelemetryReader(new OverviewGpuSamplingBudget()))
            {
                OverviewResourceSnapshot first = reader.Sample(), second = reader.Sample();
                Assert.Null(first.GpuPercent);
                Assert.Equal(PerformancePolicy.Text("读取失败", "Read failed"), first.GpuUsageStatus);
                Assert.Equal(PerformancePolicy.Text("等待重试", "Retry pending"), second.GpuUsageStatus);
            }
        }

        [Fact]
        public void WithAGamePresentOnlyPaviseIsTrimmed()
        {
            var memory = new FakeMemory();
            var progress = new List<ManualMemoryStep>();
            ManualMemoryReport report = new ManualMemoryCleaner(memory, NoWait, () => true).Run(null, (n, step) => progress.Add(step));
            Assert.Equal(Names(new[] { ManualMemoryStep.PaviseMemory }), Names(memory.Steps));
            Assert.Equal(Names(memory.Steps), Names(progress));
            Assert.True(report.GameProtected && report.Completed);
            Assert.False(report.EscalatedToGameProtection);
            Assert.Equal(ManualMemoryText.T("轻量回收完成", "Light cleanup completed", "軽量解放完了") + " · " + ManualMemoryText.GameHint, ManualMemoryText.Summary(report));
        }

        [Fact]
        public void GameProtectedStatusFallsBackToTheLightPass()
        {
            var memory = new FakeMemory { Status = step => step == ManualMemoryStep.CombinePages ? ManualMemoryCleaner.StatusGameProtected : 0 };
            ManualMemoryReport report = new ManualMemoryCleaner(memory, NoWait).Run(null, null);
            Assert.Equal(Names(new[] { ManualMemoryStep.CombinePages, ManualMemoryStep.PaviseMemory }), Names(memory.Steps));
            Assert.True(report.EscalatedToGameProtection && report.Completed);
        }

        [Fact]
        public void ReportTextsAndStepStates()
        {
            var partial = new FakeMemory { Status = step => step == ManualMemoryStep.FileCache ? unchecked((int)0xC0000061) : 0 };
            ManualMemoryReport report = new ManualMemoryCleaner(partial, NoWait).Run(null, null);
            Assert.Equal(ManualMemoryStepState.PermissionDenied, report.Steps[2].State);
            Assert.Equal(ManualMemoryText.T("可用 ", "Available ", "利用可能 ") + "+1.00 GB · " + ManualMemoryText.T("部分完成", "Partially completed", "一部完了"),
                ManualMemoryText.Summary(report));

            StandbyMemoryControl.ManualCleanupActive = 1;
            try { report = new ManualMemoryCleaner(partial, NoWait).Run(null, null); }
            finally { StandbyMemoryControl.ManualCleanupActive = 0; }
            Assert.True(report.Busy);
            Assert.Equal(ManualMemoryText.T("已有清理正在运行", "A cleanup is already running", "解放処理は実行中です"), ManualMemoryText.Outcome(report));

            if (Windows) return;
            // Off Windows every native step is unsupported and no memory reading is available.
            report = new ManualMemoryCleaner(new ManualMemoryNative(), NoWait).Run(null, null);
            Assert.Equal(ManualMemoryCleaner.OrderedSteps.Length, report.Steps.Count);
            Assert.All(report.Steps, step => Assert.Equal(ManualMemoryStepState.Unsupported, step.State));
            Assert.Equal(ManualMemoryText.T("清理未完成", "Cleanup incomplete", "未完了") + " · " + ManualMemoryText.T("内存读数不可用", "Memory readings unavailable", "メモリ値を取得できません"),
                ManualMemoryText.Summary(report));
        }
    }
}
