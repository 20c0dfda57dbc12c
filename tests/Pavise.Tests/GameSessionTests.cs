using System;
using System.Collections.Generic;
using System.Diagnostics;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    /// <summary>A running guard shares process-wide parts (recovery cycle, laboratory session, log), so these run alone.</summary>
    [CollectionDefinition("GameSession", DisableParallelization = true)]
    public class GameSessionCollection { }

    [Collection("GameSession")]
    public class GameSessionTests
    {
        [Fact]
        public void LibraryGameActivatesTheMatchAndItsExitEndsItAfterTheGrace()
        {
            string dir = TestKit.NewDir(), exe = TestKit.LibraryGame(dir, "g1", "Session Test Game");
            Assert.True(Settings.SaveStr(GameMode.ExitGraceKey, "2"));
            GameExtension.Current = new CompositeGameExtension();
            long logStart = TestKit.LogEnd;
            List<GameDetection> seen = new List<GameDetection>();
            using (GameMode mode = new GameMode(dir))
            {
                mode.StateChanged += () => { lock (seen) seen.Add(mode.Current); };
                Assert.True(mode.Start());
                Process game = Process.Start(exe, "60");
                try
                {
                    Assert.True(TestKit.WaitFor(() => mode.Current != null, 10000));
                    Assert.Equal("Session Test Game", mode.Current.Profile.Name);
                    Assert.Equal(game.Id, mode.Current.RendererPid);
                    Assert.True(TestKit.WaitFor(() => mode.Activity != null, 5000));
                    string token = mode.SessionToken;
                    game.Kill();
                    Stopwatch grace = Stopwatch.StartNew();
                    Assert.True(TestKit.WaitFor(() => mode.Current == null, 15000));
                    Assert.True(grace.ElapsedMilliseconds >= 1500);
                    List<LogEventEntry> events = null;
                    // The restore closes the match with "SESSION [token] restored".
                    Assert.True(TestKit.WaitFor(() => (events = LogStreamView.ParseEvents(TestKit.LogSince(logStart))).Exists(e => e.SessionToken == token && e.Phase == "restored"), 10000));
                    // The activation line and the match end are both attributed to the match's token.
                    LogEventEntry start = events.Find(e => e.Raw.Contains("Session Test Game") && (e.Raw.Contains("游戏模式激活 检测到") || e.Raw.Contains("Game mode activated")));
                    LogEventEntry end = events.Find(e => e.Raw.Contains("本局结束 Session Test Game") || e.Raw.Contains("Match ended Session Test Game"));
                    Assert.Equal(token, start.SessionToken);
                    Assert.Equal(token, end.SessionToken);
                    Assert.Equal("Session Test Game", start.SessionName);
                    Assert.Contains(ActionLogProjection.Project(events, 4, token), e => e.Message.Length > 0);
                }
                finally { if (!game.HasExited) game.Kill(); }
            }
            lock (seen) Assert.Contains(seen, d => d != null);
        }

        private sealed class FakeProcesses
        {
            internal readonly Dictionary<int, int> Classes = new Dictionary<int, int>();
            internal readonly List<string> Writes = new List<string>();
            internal BackgroundSweep Sweep(long session)
            {
                BackgroundSweep sweep = new BackgroundSweep(session);
                sweep.ReadPriority = (pid, birth) => Classes.TryGetValue(pid, out int c) ? c : 0;
                sweep.WritePriority = (pid, birth, value) => { Writes.Add(pid + "=" + value); Classes[pid] = value; return true; };
                sweep.ReadServices = (names, cancel) => new Dictionary<string, ServiceHostBinding>();
                return sweep;
            }
        }

        private static ProcEntry Row(int pid, string name, int session = 1, int parent = 1) => new ProcEntry { Pid = pid, ParentPid = parent, Session = session, Creation = 1000 + pid, Name = name, Path = @"C:\Apps\" + name + ".exe" };

        [Fact]
        public void SweepGovernsOnlyOrdinaryBackgroundAndRestoresWhatItStillOwns()
        {
            FakeProcesses fake = new FakeProcesses();
            foreach (int pid in new[] { 100, 200, 300, 400, 500, 600, 700, 800 }) fake.Classes[pid] = BackgroundSweep.Normal;
            fake.Classes[500] = 0x80;   // already high: not ours to change
            fake.Classes.Remove(800);    // exits before it is read
            ProcessSnapshot snapshot = new ProcessSnapshot(new[] {
                Row(100, "PaviseAuto"), Row(200, "game"), Row(300, "helper"), Row(400, "explorer"), Row(500, "high"),
                Row(600, "other", session: 0), Row(700, "tool"), Row(800, "gone"), Row(900, "chrome") });
            GameDetection detection = new GameDetection { Profile = new GameProfile { Id = "g", Name = "G" }, RendererPid = 200, RendererCreation = 1200 };
            WhitelistRule.TryCreate(WhitelistRuleKind.Name, "chrome", out WhitelistRule chrome);
            BackgroundSweep sweep = fake.Sweep(7);
            Assert.Equal(2, sweep.Apply(snapshot, detection, PolicyResolver.For(detection.Profile), new[] { chrome }, 1, 100));
            Assert.Equal(new[] { "300=16384", "700=16384" }, fake.Writes.ToArray());
            Assert.Equal(0, sweep.Apply(snapshot, detection, PolicyResolver.For(detection.Profile), new[] { chrome }, 1, 100));
            fake.Classes[700] = 0x20;    // someone else set the class back: left as it is
            fake.Writes.Clear();
            Assert.True(sweep.Restore());
            Assert.Equal(new[] { "300=32" }, fake.Writes.ToArray());
            BackgroundRecoveryLedger.Snapshot counts = sweep.Ledger.Capture();
            Assert.Equal(1, counts.Restored);
            Assert.Equal(1, counts.OtherGovernance);
            Assert.Equal(1, counts.NotRequired);
            Assert.Equal(1, counts.Exited);
        }

        [Fact]
        public void CompetitiveSceneWidensTheSweepScopeToIdle()
        {
            ProcessSnapshot snapshot = new ProcessSnapshot(new[] { Row(200, "game"), Row(300, "helper") });
            GameDetection detection = new GameDetection { Profile = new GameProfile { Id = "g", Name = "G" }, RendererPid = 200, RendererCreation = 1200 };
            try
            {
                foreach (string scene in new[] { "0", "1" })
                {
                    Assert.True(Settings.SaveStr("PerformancePreset", scene));
                    FakeProcesses fake = new FakeProcesses();
                    fake.Classes[300] = BackgroundSweep.Normal;
                    long log = TestKit.LogEnd;
                    BackgroundSweep sweep = fake.Sweep(9);
                    sweep.Apply(snapshot, detection, PolicyResolver.For(detection.Profile), null, 1, 1);
                    Assert.Equal(scene == "1" ? BackgroundSweep.Idle : BackgroundSweep.BelowNormal, fake.Classes[300]);
                    Assert.Equal(scene == "1", TestKit.LogSince(log).Contains(Lang.T("t.gamemodesweep.5")));
                    Assert.True(sweep.Restore());
                }
            }
            finally { Settings.SaveStr("PerformancePreset", ""); }
        }

        [Fact]
        public void FamilyBackgroundOverrideGovernsTheGamesOwnHelpersForThatMatchOnly()
        {
            ProcessSnapshot snapshot = new ProcessSnapshot(new[] { Row(200, "game"), Row(300, "launcher") });
            GameProfile plain = new GameProfile { Id = "g", Name = "G" };
            GameProfile tuned = plain.Clone();
            tuned.Overrides["GameFamilyBackground"] = "1";
            foreach (GameProfile profile in new[] { plain, tuned })
            {
                FakeProcesses fake = new FakeProcesses();
                fake.Classes[200] = fake.Classes[300] = BackgroundSweep.Normal;
                GameDetection detection = new GameDetection { Profile = profile, RendererPid = 200, RendererCreation = 1200 };
                detection.FamilyPids.Add(200); detection.FamilyPids.Add(300);
                BackgroundSweep sweep = fake.Sweep(8);
                sweep.Apply(snapshot, detection, PolicyResolver.For(profile), null, 1, 1);
                Assert.Equal(profile == tuned ? new[] { "300=16384" } : new string[0], fake.Writes.ToArray());
                Assert.True(sweep.Restore());
                Assert.Equal(BackgroundSweep.Normal, fake.Classes[300]);
            }
        }
    }
}
