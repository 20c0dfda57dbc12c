using System;

namespace PaviseApp
{
    /// <summary>
    /// Only selects the clear-core constructor of CriticalThreadRule.
    /// </summary>
    internal struct ClearCoreTag
    {
    }

    internal interface IHardThreadCandidateReads
    {
        HardThreadMachine ReadProcessScope();
    }

    /// <summary>
    /// The guardian-side files of one session, removed in HardThreadCleanupPart order.
    /// </summary>
    internal interface IHardThreadCleanupFiles
    {
        bool OriginalSourceReady { get; }
        bool ClosureCertain { get; }
        bool DeleteExact(HardThreadCleanupPart part);
        bool HeldElsewhere(HardThreadCleanupPart part);
    }

    /// <summary>
    /// EnterUse must be a re-entrant exclusive lock: forward operations nest it.
    /// </summary>
    internal interface IHardThreadGate
    {
        HardThreadTarget Target { get; }
        bool AllowWorkers { get; }
        IDisposable EnterUse();
        void RequireActive();
        void RequireRecovery();
    }

    internal interface IHardThreadGuardian : IDisposable
    {
        HardThreadGuardianActor Actor { get; }
        bool ResourcesClosed { get; }
        void OnLost(Action onLost);
        void RequireForward();
        void NoteSettled(HardThreadSettledSource settled);
    }

    internal interface IHardThreadNative : IDisposable
    {
        HardThreadMachine ReadMachine();
        HardThreadObserved ReadThread(HardThreadIdentity thread);
        bool Set(HardThreadIdentity thread, ushort group, ulong mask, out ushort previousGroup, out ulong previousMask);
    }

    internal interface IHardThreadPlacementBatch : IHardThreadPlacementReads, IDisposable
    {
        void Complete();
    }

    internal interface IHardThreadPlacementBatchReads
    {
        IHardThreadPlacementBatch BeginPlacementBatch();
    }

    internal interface IHardThreadPlacementReads
    {
        HardThreadObserved ReadPlacement(HardThreadIdentity thread);
    }

    internal interface IHardThreadSettledStore
    {
        HardThreadSettledSource CaptureSettled(HardThreadTarget target, long revision);
    }

    internal interface IHardThreadStore : IDisposable
    {
        HardThreadJournal Load(HardThreadTarget target);
        void Save(long expectedRevision, HardThreadJournal journal);
    }

    internal interface IHardThreadTransientReads
    {
        bool ReleaseUnowned(string[] retainedIdentities);
    }

    /// <summary>
    /// None must stay 0: a rule that is not a comparison leaves the arm at its default.
    /// </summary>
    internal enum SchedulingComparisonArm
    {
        None = 0,
        Original = 1,
        PlusOne = 2,
        PlusTwo = 3,
    }
}
