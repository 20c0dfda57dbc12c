using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    public class ThreadBoostTests
    {
        internal sealed class Gate : IHardThreadGate
        {
            readonly object held = new object();
            internal Gate(HardThreadTarget target) { Target = target; }
            public HardThreadTarget Target { get; private set; }
            public bool AllowWorkers { get { return false; } }
            public IDisposable EnterUse() { Monitor.Enter(held); return new Exit(held); }
            public void RequireActive() { }
            public void RequireRecovery() { }
            sealed class Exit : IDisposable { object o; internal Exit(object o) { this.o = o; } public void Dispose() { if (o != null) Monitor.Exit(o); o = null; } }
        }

        /// <summary>A process of four two-thread cores whose threads' group affinities live in a table.</summary>
        internal sealed class Threads : IHardThreadNative
        {
            internal readonly Dictionary<string, ulong> Masks = new Dictionary<string, ulong>();
            internal int Writes;
            internal bool Refuse;
            public HardThreadMachine ReadMachine()
            {
                return new HardThreadMachine { Read = HardThreadRead.Known, GroupCount = 1, ProcessMask = 0xFF, CpuSetsEmpty = true, PhysicalCores = new ulong[] { 0x3, 0xC, 0x30, 0xC0 } };
            }
            public HardThreadObserved ReadThread(HardThreadIdentity thread)
            {
                ulong mask;
                return Masks.TryGetValue(thread.Key, out mask)
                    ? new HardThreadObserved { Read = HardThreadRead.Known, Mask = mask, CpuSetsEmpty = true, ThreadPriorityKnown = true }
                    : new HardThreadObserved { Read = HardThreadRead.Gone };
            }
            public bool Set(HardThreadIdentity thread, ushort group, ulong mask, out ushort previousGroup, out ulong previousMask)
            {
                previousGroup = 0;
                previousMask = 0;
                if (Refuse) return false;
                previousMask = Masks[thread.Key];
                Masks[thread.Key] = mask;
                Writes++;
                return true;
            }
            public void Dispose() { }
        }

        static readonly HardThreadIdentity render = new HardThreadIdentity(11, 500), other = new HardThreadIdentity(12, 600);

        static HardThreadTarget Target() { return new HardThreadTarget(Guid.NewGuid(), 4242, 1000, "/games/game.exe", 0xFF); }

        static CriticalThreadHardAffinitySession Open(HardThreadTarget target, Threads native, string root)
        {
            return new CriticalThreadHardAffinitySession(new Gate(target), native, new HardThreadFileStore(root));
        }

        static Threads Game()
        {
            Threads native = new Threads();
            native.Masks[render.Key] = 0xFF;
            native.Masks[other.Key] = 0xFF;
            return native;
        }

        static bool Pin(CriticalThreadHardAffinitySession session)
        {
            HardThreadPlan plan = session.CreatePlan(new[] { new HardThreadChoice(render, 0x4) });
            return session.Apply(plan, new[] { render }, HardThreadCoverage.CandidatesOnly);
        }

        [Fact]
        public void HardAffinityPinsCorrectsDriftAndRestoresOnlyItsOwnWrite()
        {
            string root = TestKit.NewDir();
            Threads native = Game();
            HardThreadTarget target = Target();
            using (CriticalThreadHardAffinitySession session = Open(target, native, root))
            {
                Assert.True(Pin(session));
                Assert.Equal(0x4UL, native.Masks[render.Key]);
                Assert.Equal(0xFFUL, native.Masks[other.Key]);
                Assert.True(HardThreadFileStore.CanonicalRootHasRecoveryDebt(root));
                native.Masks[render.Key] = 0x8;
                session.MaintainApplied(AutoCores.NowTicks + TimeSpan.FromSeconds(10).Ticks);
                Assert.Equal(0x4UL, native.Masks[render.Key]);
                // A refused restore write leaves the row for the next pass to retry.
                native.Refuse = true;
                Assert.False(session.Restore());
                native.Refuse = false;
                Assert.True(session.Restore());
                Assert.Equal(0xFFUL, native.Masks[render.Key]);
            }
            Assert.False(HardThreadFileStore.CanonicalRootHasRecoveryDebt(root));
        }

        [Fact]
        public void HardAffinityRestoreLeavesAValueTheGameChangedItself()
        {
            Threads native = Game();
            HardThreadTarget target = Target();
            using (CriticalThreadHardAffinitySession session = Open(target, native, TestKit.NewDir()))
            {
                Assert.True(Pin(session));
                native.Masks[render.Key] = 0x30;
                int writes = native.Writes;
                Assert.False(session.Restore());
                Assert.Equal(0x30UL, native.Masks[render.Key]);
                Assert.Equal(writes, native.Writes);
            }
        }

        [Fact]
        public void HardAffinityJournalSurvivesACrashAndRecoveryRestoresIt()
        {
            string root = TestKit.NewDir();
            Threads native = Game();
            HardThreadTarget target = Target();
            CriticalThreadHardAffinitySession crashed = Open(target, native, root);
            Assert.True(Pin(crashed));
            crashed.Dispose();
            Assert.Equal(0x4UL, native.Masks[render.Key]);
            using (CriticalThreadHardAffinitySession recovery = Open(target, native, root))
            {
                Assert.Equal(HardThreadStatus.RecoveryPending, recovery.Status);
                Assert.False(Pin(recovery));
                Assert.True(recovery.Restore());
            }
            Assert.Equal(0xFFUL, native.Masks[render.Key]);
            Assert.False(HardThreadFileStore.CanonicalRootHasRecoveryDebt(root));
        }

        [Fact]
        public void LedgerStoreRefusesAStaleRevisionAndStartUpRecoveryCreatesTheRoot()
        {
            string root = TestKit.NewDir();
            HardThreadTarget target = Target();
            using (HardThreadFileStore store = new HardThreadFileStore(root))
            {
                HardThreadJournal journal = store.Load(target);
                journal.Revision = 1;
                store.Save(0, journal);
                HardThreadJournal stale = store.Load(target);
                Assert.Equal(1, stale.Revision);
                stale.Revision = 1;
                Assert.Throws<IOException>(() => store.Save(0, stale));
            }
            string data = TestKit.NewDir();
            Directory.CreateDirectory(LegacyPurge.HardThreadRoot(data));
            bool undetermined;
            Assert.False(HardThreadFileStore.TryCanonicalRootHasRecoveryDebt(LegacyPurge.HardThreadRoot(data), out undetermined));
            Assert.True(GameMode.RecoverThreadBoost(data));
            Assert.True(File.Exists(Path.Combine(LegacyPurge.HardThreadRoot(data), "hard-thread-root.lock")));
            Assert.False(LegacyPurge.HasHardThreadRecoveryDebt(data));
        }

        internal sealed class Priorities : IGameThreadControlNative
        {
            internal readonly Dictionary<string, int> Values = new Dictionary<string, int>();
            public bool TargetExited { get { return false; } }
            public GameThreadControlObserved Read(HardThreadIdentity identity)
            {
                int value;
                if (!Values.TryGetValue(identity.Key, out value)) return new GameThreadControlObserved { Read = HardThreadRead.Gone };
                return new GameThreadControlObserved { Read = HardThreadRead.Known, PriorityKnown = true, IdealKnown = true, PlacementKnown = true, Priority = value, Allowed = 0xFF };
            }
            public GameThreadControlProcess ReadProcess() { return new GameThreadControlProcess { Read = HardThreadRead.Known, PriorityClass = 0x20 }; }
            public bool SetPriority(HardThreadIdentity identity, int value) { Values[identity.Key] = value; return true; }
            public bool SetIdeal(HardThreadIdentity identity, GameThreadControlProcessor value, out GameThreadControlProcessor previous) { previous = value; return false; }
            public void Dispose() { }
        }

        internal sealed class MemoryControlStore : IGameThreadControlStore
        {
            internal GameThreadControlJournal Saved;
            public GameThreadControlJournal Load() { return Saved.Clone(); }
            public void Save(long revision, GameThreadControlJournal journal)
            {
                if (revision != Saved.Revision) throw new IOException("revision");
                Saved = journal.Clone();
                Saved.Revision = revision + 1;
                journal.Revision = revision + 1;
            }
            public void Dispose() { }
        }

        internal sealed class Authority : IGameThreadControlAuthority
        {
            public IDisposable EnterUse() { return new MemoryStream(); }
            public void RequireForward() { }
            public void RequireRecovery() { }
        }

        [Fact]
        public void GameThreadControlRaisesAChosenThreadAndStopRestoresItsOriginalPriority()
        {
            Priorities native = new Priorities();
            native.Values[render.Key] = 0;
            native.Values[other.Key] = 0;
            MemoryControlStore store = new MemoryControlStore { Saved = new GameThreadControlJournal { Target = new HardThreadTarget(Guid.NewGuid(), 4242, 100, "/games/game.exe", 0xFF) } };
            long now = 100000;
            GameThreadControlSession session = new GameThreadControlSession(native, store, new Authority(), () => now += 3000, null);
            Assert.True(session.Admit(new[] { new GameThreadControlRole(render, true, null, "presenter") }), session.Detail);
            session.Tick();
            Assert.Equal(2, native.Values[render.Key]);
            Assert.Equal(0, native.Values[other.Key]);
            Assert.True(session.HasDebt);
            session.RequestStop();
            Assert.True(session.StopRecovery(), session.Detail);
            Assert.Equal(0, native.Values[render.Key]);
            Assert.False(session.HasDebt);
        }

        [Fact]
        public void BestEffortBatchWithoutASampleKeepsTheChoicesOnly()
        {
            HardThreadTarget target = Target();
            HardThreadPlan plan = HardThreadPlan.Create(target, new Threads().ReadMachine(), new[] { new HardThreadChoice(render, 0x4) },
                HardThreadWorkerMode.AvoidWorkers, false, false, null, false, false, false);
            HardThreadCoverage coverage;
            HardThreadIdentity[] batch = CriticalThreadRuntimePolicy.Batch(null, plan, null, out coverage);
            Assert.Equal(new[] { render.Key }, Array.ConvertAll(batch, t => t.Key));
            Assert.Equal(HardThreadCoverage.Partial, coverage);
        }

        [Fact]
        public void ManualCorePlanBoundsTheGameOnlyWhenItsRuleIsOnAndValid()
        {
            ulong[] cores = { 0x3, 0xC, 0x30, 0xC0 };
            ManualCorePlan plan = new ManualCorePlan(0xF0, false, ManualCorePlan.Stamp(0xFF, cores));
            Assert.Equal(0xFFUL, CriticalThreadAllowedRange.Evaluate(false, plan, 0xFF, cores, 0, true, true).Mask);
            Assert.Equal(0xF0UL, CriticalThreadAllowedRange.Evaluate(true, plan, 0xFF, cores, 0, true, true).Mask);
            Assert.NotNull(CriticalThreadAllowedRange.Evaluate(true, null, 0xFF, cores, 0, true, true).Error);
            Assert.NotNull(CriticalThreadAllowedRange.Evaluate(true, plan, 0xFF, cores, 0, true, false).Error);
        }

        [Fact]
        public void AffinityJobReceiptIsBoundToItsGameAndWaitsForTheThreadLedgers()
        {
            string root = TestKit.NewDir();
            string name = "Local\\Pavise.GameAffinity.V1." + Guid.NewGuid().ToString("N") + ".4242.1000";
            GameAffinityJobRecord record = new GameAffinityJobRecord { Name = name, Pid = 4242, Birth = 1000, Original = 0xFF, Desired = 0xF0, Phase = "armed", OwnerPid = 77, OwnerBirth = 5, ThreadRecoveryRoot = root };
            GameAffinityJobRecord parsed = GameAffinityJobRecord.Parse(record.Encode());
            Assert.True(parsed.SameScope(record) && parsed.Desired == 0xF0 && parsed.ThreadRecoveryRoot == root);
            Assert.Null(GameAffinityJobRecord.Parse(record.Encode().Replace("|4242|", "|4243|")));
            record.ThreadRecoveryRoot = "relative/root";
            Assert.Null(GameAffinityJobRecord.Parse(record.Encode()));
            // A root without its lock file is undetermined and counts as pending until the store creates it.
            Assert.True(parsed.ThreadRecoveryPending());
            new HardThreadFileStore(root).Dispose();
            Assert.False(parsed.ThreadRecoveryPending());
            Threads native = Game();
            CriticalThreadHardAffinitySession left = Open(Target(), native, root);
            Assert.True(Pin(left));
            left.Dispose();
            Assert.True(parsed.ThreadRecoveryPending());
        }
    }
}
