using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    [CollectionDefinition("SettingsPage", DisableParallelization = true)]
    public class SettingsPageCollection { }

    /// <summary>
    /// The Settings and About pages' jobs through the classes their handlers call. One process-wide
    /// store, so these run alone.
    /// </summary>
    [Collection("SettingsPage")]
    public class SettingsPageTests
    {
        private const string Sid = "S-1-5-21-1000-2000-3000-1001";

        [Fact]
        public void LanguageSwitchIsStoredAndTranslatesAtOnce()
        {
            try
            {
                Lang.Set(1);
                Assert.Equal("General", Lang.T("sec.app"));
                Assert.Equal("en", Settings.LoadStr("Lang", ""));
                Lang.Cur = 0;
                Lang.Init();
                Assert.Equal(1, Lang.Cur);
                // Anything but English selects Chinese.
                Lang.Set(7);
                Assert.Equal("常规", Lang.T("sec.app"));
                Assert.Equal("zh", Settings.LoadStr("Lang", ""));
            }
            finally { Lang.Set(0); }
        }

        [Fact]
        public void InterfaceScaleSnapsToItsSteps()
        {
            try
            {
                Dpi.SetPercent(130);
                Assert.Equal(125, Dpi.Percent);
                Assert.Equal(1.25f, Dpi.Scale);
                Assert.Equal("125", Settings.LoadStr(Dpi.PercentKey, ""));
                Dpi.SetPercent(400);
                Assert.Equal(300, Dpi.Percent);
                Dpi.SetPercent(50);
                Assert.Equal(0, Dpi.Percent);
            }
            finally { Dpi.SetPercent(0); }
        }

        [Fact]
        public void ModeAnimationPickIsSavedAtOnceForTheEditedModeOnly()
        {
            int standard = CoreMotionPreferences.Get(PerformancePreset.Standard);
            int pick = CoreMotionCatalog.DisplayId(5);
            using (var panel = new MotionAppearancePanel(PerformancePreset.Competitive))
            {
                int applied = 0;
                panel.Applied += delegate { applied++; };
                panel.SelectMotion(pick);
                Assert.Equal(1, applied);
                Assert.Equal(CoreMotionCatalog.Key(pick), Settings.LoadStr(CoreMotionPreferences.PreferenceKey(PerformancePreset.Competitive), ""));
                Assert.Equal(pick, CoreMotionPreferences.Get(PerformancePreset.Competitive));
                Assert.Equal(standard, CoreMotionPreferences.Get(PerformancePreset.Standard));
                // An unknown id changes nothing.
                panel.SelectMotion(-3);
                Assert.Equal(1, applied);
                panel.SelectMotion(CoreMotionCatalog.DefaultFor(PerformancePreset.Competitive));
            }
        }

        [Fact]
        public void ReleaseNotesStayNewUntilShown()
        {
            Settings.TryRemove("LastSeenNotesVersion", false);
            Assert.True(ReleaseNotes.HasUnseen);
            Assert.Equal(App.Version, ReleaseNotes.Current.Version);
            using (GameMode mode = new GameMode(TestKit.NewDir()))
            using (PanelForm form = new PanelForm(mode))
            {
                form.Show();
                form.Navigate(PanelForm.PageId.About);
                Assert.False(ReleaseNotes.HasUnseen);
            }
        }

        private static string Manifest(string version = "9.0.0.0", string url = "https://cdn.example/Pavise.exe", string extra = "")
        {
            return "{\"version\":\"" + version + "\",\"size\":1024,\"sha256\":\"" + new string('a', 64) + "\",\"urls\":[\"" + url + "\"],\"signature\":\"AAAA\"" + extra + "}";
        }

        [Fact]
        public void UpdateManifestIsRefusedWithoutTheSignerKeyAndForBadFields()
        {
            // Well formed, but this build carries no signer key: nothing verifies.
            Assert.Throws<CryptographicException>(() => SelfUpdateManifest.ParseAndVerify(Manifest()));
            Assert.Throws<InvalidDataException>(() => SelfUpdateManifest.ParseAndVerify(Manifest(version: "9.0")));
            Assert.Throws<InvalidDataException>(() => SelfUpdateManifest.ParseAndVerify(Manifest(url: "http://cdn.example/Pavise.exe")));
            Assert.Throws<InvalidDataException>(() => SelfUpdateManifest.ParseAndVerify(Manifest(extra: ",\"size2\":1")));
            Assert.Throws<InvalidDataException>(() => SelfUpdateManifest.ParseAndVerify("{\"version\":\"9.0.0.0\",\"version\":\"9.0.0.1\"}"));
        }

        [Fact]
        public void RedirectsMustStayOnHttpsWithoutUserInformation()
        {
            Uri ignored;
            Assert.True(SelfUpdateManifest.IsAllowedRedirect(new Uri("https://a.example/x"), new Uri("https://b.example/y")));
            Assert.False(SelfUpdateManifest.IsAllowedRedirect(new Uri("https://a.example/x"), new Uri("http://a.example/x")));
            Assert.False(SelfUpdateManifest.IsHttpsUrl("https://user:pw@a.example/x", out ignored));
            Assert.False(SelfUpdateManifest.IsHttpsUrl("/relative", out ignored));
        }

        [Fact]
        public void DownloadIsBoundBySizeAndHash()
        {
            byte[] body = Encoding.ASCII.GetBytes("not an executable");
            Assert.Throws<InvalidDataException>(() => SelfUpdateDownload.CopyBounded(new MemoryStream(body), new MemoryStream(), body.Length - 1, -1, null, CancellationToken.None));
            Assert.Throws<InvalidDataException>(() => SelfUpdateDownload.CopyBounded(new MemoryStream(body), new MemoryStream(), 1024, body.Length + 1, null, CancellationToken.None));
            Assert.Throws<InvalidDataException>(() => SelfUpdateDownload.CopyBounded(new MemoryStream(), new MemoryStream(), 1024, -1, null, CancellationToken.None));
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllBytes(path, body);
            try
            {
                string hash;
                using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(body)).Replace("-", "").ToLowerInvariant();
                var package = new SelfUpdatePackage { Version = "9.0.0.0", Size = body.Length, Sha256 = hash };
                package.Size++;
                Assert.Throws<InvalidDataException>(() => SelfUpdateDownload.VerifyDownloadedFile(package, path, CancellationToken.None));
                package.Size--;
                package.Sha256 = hash.ToUpperInvariant();
                Assert.Throws<InvalidDataException>(() => SelfUpdateDownload.VerifyDownloadedFile(package, path, CancellationToken.None));
                // Size and hash match, but the file is no assembly of the signed version.
                package.Sha256 = hash;
                Assert.Throws<BadImageFormatException>(() => SelfUpdateDownload.VerifyDownloadedFile(package, path, CancellationToken.None));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void UpdateCheckLocksTheOwnerAndEndsInManualDownload()
        {
            using (var owner = new System.Windows.Forms.Form())
            {
                owner.Show();
                UpdateDialog dialog = UpdateDialog.ShowFor(owner, null, delegate { });
                Func<Func<bool>, bool> pump = done =>
                {
                    for (int i = 0; i < 800 && !done(); i++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(50); }
                    return done();
                };
                // While the check runs, one update holds the gate and the main window is locked.
                Assert.True(pump(() => SelfUpdateGate.IsBusy));
                Assert.False(owner.Enabled);
                Assert.False(SelfUpdateGate.TryBegin());
                // No feed answers with a verified manifest: the manual download view, unlocked.
                Assert.True(pump(() => !SelfUpdateGate.IsBusy));
                Assert.True(owner.Enabled);
                Assert.True(dialog.Controls["UpdateFailureReason"].Visible);
                Assert.True(dialog.Controls["UpdateStart"].Visible);
                dialog.Close();
            }
        }

        [Fact]
        public void ResetClearsPreferencesAndUserFilesButKeepsRecoveryRecords()
        {
            Directory.CreateDirectory(Paths.Data);
            string games = Path.Combine(Paths.Data, "Pavise.games.txt"), other = Path.Combine(Paths.Data, "keep.txt");
            File.WriteAllText(games, "x");
            File.WriteAllText(other, "x");
            Settings.SaveStr("UiLight", "1");
            Settings.SaveStr("PrevRefreshHz", "144");
            try
            {
                // A runtime that does not stop leaves everything in place.
                ResetDataReport refused = AppDataReset.Execute(Paths.Data, () => false);
                Assert.False(refused.Completed);
                Assert.Equal(Lang.T("wipe.stopfail"), refused.Failure);
                Assert.True(File.Exists(games));
                Assert.False(AppDataReset.Execute(Path.Combine(Paths.Data, "Sub"), () => true).Completed);

                ResetDataReport report = AppDataReset.Execute(Paths.Data, () => true);
                Assert.True(report.Completed, report.Failure);
                Assert.False(File.Exists(games));
                Assert.True(File.Exists(other));
                Assert.Equal("", Settings.LoadStr("UiLight", ""));
                Assert.Equal("144", Settings.LoadStr("PrevRefreshHz", ""));
            }
            finally
            {
                // The reset suspends writes for the rest of the process; the program reopens, the
                // tests go on.
                typeof(Settings).GetField("suspended", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                typeof(Logger).GetField("suspended", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                Settings.TryRemove("PrevRefreshHz", false);
                File.Delete(other);
            }
        }

        [Fact]
        public void AiPromptHoldsTheCurrentSettings()
        {
            Settings.Save("AutoHideOnGame", false);
            try
            {
                string features = AiTuningFeatureCatalog.Describe(null);
                string line = features.Split('\n').First(l => l.Contains("[AutoHideOnGame]"));
                Assert.EndsWith("当前：关", line.TrimEnd());
                string prompt = AiTuningPrompt.Build("[处理器] X", features, "");
                Assert.Contains("[处理器] X", prompt);
                Assert.Contains(line.TrimEnd(), prompt);
                Assert.Throws<ArgumentException>(() => AiTuningPrompt.Build("", " ", ""));
            }
            finally { Settings.TryRemove("AutoHideOnGame", false); }
        }

        [Fact]
        public void SpiOwnerRecordLifeCycleRoundTripsAndRefusesBadStates()
        {
            string closure = new string('c', 64);
            var initial = new SpiOwnerRecord(Sid, 0L, SpiOwnerPhase.Closed, null, closure);
            Assert.Equal(initial.Bytes(), SpiOwnerRecord.Parse(initial.Bytes()).Bytes());
            // A manual owner is the quiesced kind: its receipt stamp round-trips.
            var stamp = new SpiOwnerStamp(1L, Guid.NewGuid().ToString("N"), new SpiOwnerIdentity(SpiOwnerKind.Manual, Sid, Guid.NewGuid().ToString("N")));
            Assert.True(SpiOwnerStamp.FromManualReceiptOwner(stamp.ManualReceiptOwner).Same(stamp));
            foreach (SpiOwnerPhase phase in new[] { SpiOwnerPhase.Held, SpiOwnerPhase.RestoreOnly, SpiOwnerPhase.Closed })
            {
                var record = new SpiOwnerRecord(Sid, 1L, phase, stamp, phase == SpiOwnerPhase.Closed ? closure : "");
                SpiOwnerRecord parsed = SpiOwnerRecord.Parse(record.Bytes());
                Assert.Equal(phase, parsed.Phase);
                Assert.True(parsed.OwnerMatches(stamp));
            }
            Assert.Throws<InvalidDataException>(() => new SpiOwnerRecord(Sid, 1L, SpiOwnerPhase.Held, stamp, closure));
            Assert.Throws<InvalidDataException>(() => new SpiOwnerRecord(Sid, 0L, SpiOwnerPhase.Closed, stamp, closure));
            Assert.Throws<InvalidDataException>(() => new SpiOwnerRecord(Sid, 2L, SpiOwnerPhase.Held, stamp, ""));
            byte[] padded = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(initial.Bytes()).Replace("generation\t0", "generation\t00"));
            Assert.Throws<InvalidDataException>(() => SpiOwnerRecord.Parse(padded));
        }

        [Fact]
        public void StartBootstrapClaimsTheLeaseOnceAndPublishesItsResult()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lock");
            using (Program.MainInstanceBootstrapLease lease = Program.MainInstanceBootstrapLease.TryAcquire(path))
            {
                SpiBootstrapResult first = SharedSpiBootstrap.Prepare(lease);
                Assert.Same(first, SharedSpiBootstrap.LastResult);
                SpiBootstrapResult second = SharedSpiBootstrap.Prepare(lease);
                Assert.False(second.Initialized);
                Assert.Contains("already claimed", second.Detail);
            }
            File.Delete(path);
        }

        /// <summary>Runs use over a guard on a fresh folder and the shown main window with its Settings page built.</summary>
        private static void OnSettingsPage(Action<GameMode, PanelForm> use)
        {
            string data = TestKit.NewDir();
            try
            {
                using (GameMode mode = new GameMode(data))
                using (PanelForm form = new PanelForm(mode))
                {
                    form.Show();
                    form.Navigate(PanelForm.PageId.Settings);
                    use(mode, form);
                }
            }
            finally { Directory.Delete(data, true); }
        }

        private static T Find<T>(Control form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        [Fact]
        public void AutoHideSwitchIsStoredForTheMatchWindow()
        {
            try
            {
                OnSettingsPage((mode, form) =>
                {
                    Toggle autoHide = Find<Toggle>(form, "SettingsAutoHide");
                    Assert.True(autoHide.Checked);
                    autoHide.Checked = false;
                    Assert.False(Settings.Load("AutoHideOnGame", true));
                });
            }
            finally { Settings.TryRemove("AutoHideOnGame", false); }
        }

        [Fact]
        public void ExitGraceChoiceIsStoredAndReadByTheGuard()
        {
            try
            {
                OnSettingsPage((mode, form) =>
                {
                    TechSelect grace = Find<TechSelect>(form, "SettingsExitGrace");
                    Assert.Equal(Lang.F("set.exitgrace.seconds", 8), grace.SelectedText);
                    grace.SelectIndex(Array.IndexOf(GameMode.ExitGraceChoices, 15));
                    Assert.Equal(15, mode.ExitGraceSeconds);
                });
            }
            finally { Settings.TryRemove(GameMode.ExitGraceKey, false); }
        }

        [Fact]
        public void StartupSwitchReportsTheFailedTaskAndStaysOff()
        {
            bool hadCopies = Directory.Exists(StartupPayload.ManagedRoot);
            string shown = null;
            var closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms)
                    if (open.Text == Lang.T("set.autostart")) { shown = open.Text; open.Close(); return; }
            };
            try
            {
                OnSettingsPage((mode, form) =>
                {
                    Func<Func<bool>, bool> pump = done => TestKit.WaitFor(() => { Application.DoEvents(); return done(); }, 30000);
                    Toggle autostart = Find<Toggle>(form, "SettingsAutostart");
                    // No schtasks here: the query gives no answer, so the switch reads off.
                    Assert.True(pump(() => autostart.Enabled));
                    Assert.False(autostart.Checked);
                    closer.Start();
                    autostart.Checked = true;
                    Assert.True(pump(() => shown != null && autostart.Enabled));
                    Assert.False(autostart.Checked);
                });
            }
            finally
            {
                closer.Dispose();
                if (!hadCopies && Directory.Exists(StartupPayload.ManagedRoot)) Directory.Delete(StartupPayload.ManagedRoot, true);
            }
        }

        [Fact]
        public void UninstallTriesEachRestoreAndKeepsTheUnfinishedRecord()
        {
            const string receipt = "1|7|0|5";
            Settings.SaveStr("LinkMetricReceipt", receipt);
            long from = TestKit.LogEnd;
            var tried = new List<string>();
            try
            {
                // The network interface is out of reach here (no WMI): that restore stays unfinished.
                Assert.Equal(1, PanelForm.RestoreRecorded(tried.Add));
                Assert.Equal(receipt, Settings.LoadStr("LinkMetricReceipt", ""));
                Assert.Equal(14, tried.Count);
                Assert.Contains("卸载还原 | checkup linkmetric | 未完成", TestKit.LogSince(from));
            }
            finally { Settings.TryRemove("LinkMetricReceipt", false); }
        }

        [Fact]
        public void LegacyCleanupAtStartRemovesRetiredPreferences()
        {
            Settings.SaveStr("PerfMonitorEnabledV2", "1");
            LegacyMonitoringCleanup.Start();
            for (int i = 0; i < 50 && Settings.LoadStr("PerfMonitorEnabledV2", "") != ""; i++) Thread.Sleep(100);
            Assert.Equal("", Settings.LoadStr("PerfMonitorEnabledV2", ""));
        }
    }
}
