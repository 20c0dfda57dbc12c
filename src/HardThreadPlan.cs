using System;
using System.Collections.Generic;

namespace PaviseApp
{
    /// <summary>
    /// A frozen placement plan for one target: candidates get their chosen masks, explicit worker
    /// placements theirs, and under AvoidWorkers every other thread goes to Workers, the allowed
    /// processors minus every physical core that holds a candidate or placement bit. Built only
    /// from live topology, and deterministic, so a rebuild from the same machine read compares
    /// equal.
    /// </summary>
    internal sealed class HardThreadPlan
    {
        internal readonly HardThreadTarget Target;
        internal readonly HardThreadChoice[] Choices;
        internal readonly HardThreadChoice[] WorkerPlacements;
        internal readonly HardThreadWorkerMode WorkerMode;
        internal readonly bool RequireWorkerCoverage, PreserveOriginalMasks, SharedCandidate, SelectedWorkersOnly, FloatingCandidates;
        internal readonly ushort Group;
        internal readonly ulong ProcessMask;
        internal readonly ulong Workers;
        readonly Dictionary<string, ulong> candidates = new Dictionary<string, ulong>(StringComparer.Ordinal);
        readonly Dictionary<string, ulong> placements = new Dictionary<string, ulong>(StringComparer.Ordinal);

        HardThreadPlan(HardThreadTarget target, HardThreadMachine machine, HardThreadChoice[] choices, HardThreadWorkerMode workerMode,
            bool requireWorkerCoverage, bool preserveOriginalMasks, HardThreadChoice[] workerPlacements, bool sharedCandidate,
            bool selectedWorkersOnly, bool floatingCandidates)
        {
            Target = target; WorkerMode = workerMode; RequireWorkerCoverage = requireWorkerCoverage;
            PreserveOriginalMasks = preserveOriginalMasks; SharedCandidate = sharedCandidate;
            SelectedWorkersOnly = selectedWorkersOnly; FloatingCandidates = floatingCandidates;
            Group = machine.Group; ProcessMask = machine.ProcessMask;
            Choices = (HardThreadChoice[])choices.Clone();
            WorkerPlacements = workerPlacements == null ? new HardThreadChoice[0] : (HardThreadChoice[])workerPlacements.Clone();
            ulong usable = ProcessMask & target.AllowedMask;
            ulong taken = 0UL;
            foreach (HardThreadChoice choice in Choices)
            {
                if (choice == null || choice.Thread == null || choice.Mask == 0UL || candidates.ContainsKey(choice.Thread.Key))
                    throw new ArgumentException("candidate choices must be unique and non-empty");
                // Floating candidates are only observed, so their range need not be writable.
                if ((choice.Mask & ~(floatingCandidates ? ProcessMask : usable)) != 0UL)
                    throw new ArgumentException("candidate mask lies outside the allowed process range");
                candidates.Add(choice.Thread.Key, choice.Mask);
                taken |= choice.Mask;
            }
            foreach (HardThreadChoice placement in WorkerPlacements)
            {
                if (placement == null || placement.Thread == null || placement.Mask == 0UL ||
                    (placement.Mask & ~usable) != 0UL || candidates.ContainsKey(placement.Thread.Key) ||
                    placements.ContainsKey(placement.Thread.Key))
                    throw new ArgumentException("worker placements must be unique, non-empty and allowed");
                placements.Add(placement.Thread.Key, placement.Mask);
                taken |= placement.Mask;
            }
            if (workerMode != HardThreadWorkerMode.AvoidWorkers) return;
            if (machine.PhysicalCores == null || machine.PhysicalCores.Length == 0)
                throw new NotSupportedException("physical core topology unavailable");
            ulong cleared = 0UL;
            foreach (ulong core in machine.PhysicalCores)
                if ((core & taken) != 0UL) cleared |= core;
            Workers = usable & ~cleared;
            if (Workers == 0UL && !selectedWorkersOnly)
                throw new InvalidOperationException("no allowed physical core remains for other threads");
        }

        internal static HardThreadPlan Create(HardThreadTarget target, HardThreadMachine machine, HardThreadChoice[] choices,
            HardThreadWorkerMode workerMode, bool requireWorkerCoverage, bool preserveOriginalMasks,
            HardThreadChoice[] workerPlacements, bool sharedCandidate, bool selectedWorkersOnly, bool floatingCandidates)
        {
            if (target == null || machine == null || choices == null || choices.Length == 0 || choices.Length > 64)
                throw new ArgumentException("original target, machine and candidates are required");
            if (!Enum.IsDefined(typeof(HardThreadWorkerMode), workerMode))
                throw new ArgumentException("worker mode");
            if (machine.Read != HardThreadRead.Known)
                throw new InvalidOperationException("original process observation unavailable");
            if (machine.GroupCount != 1 || machine.Group != 0)
                throw new NotSupportedException("multiple processor groups unsupported");
            if (!machine.CpuSetsEmpty)
                throw new InvalidOperationException("process CPU Sets are assigned");
            if (machine.ProcessMask == 0UL || target.AllowedMask == 0UL)
                throw new InvalidOperationException("no processor may be written for this target");
            if ((requireWorkerCoverage || selectedWorkersOnly || (workerPlacements != null && workerPlacements.Length != 0)) &&
                workerMode != HardThreadWorkerMode.AvoidWorkers)
                throw new InvalidOperationException("worker placement requires worker avoidance");
            return new HardThreadPlan(target, machine, choices, workerMode, requireWorkerCoverage, preserveOriginalMasks,
                workerPlacements, sharedCandidate, selectedWorkersOnly, floatingCandidates);
        }

        internal bool IsCandidate(HardThreadIdentity thread)
        {
            return thread != null && candidates.ContainsKey(thread.Key);
        }

        internal bool IsWorkerPlacement(HardThreadIdentity thread)
        {
            return thread != null && placements.ContainsKey(thread.Key);
        }

        /// <summary>
        /// 0 means no processor of this plan fits the thread.
        /// </summary>
        internal ulong MaskFor(HardThreadIdentity thread)
        {
            ulong mask;
            if (thread == null) return 0UL;
            if (candidates.TryGetValue(thread.Key, out mask) || placements.TryGetValue(thread.Key, out mask)) return mask;
            return WorkerMode == HardThreadWorkerMode.AvoidWorkers ? Workers : 0UL;
        }

        /// <summary>
        /// A floating candidate keeps its original mask, so it is only observed. Ordinary workers
        /// keep the part of their original mask inside Workers when original masks are preserved.
        /// </summary>
        internal ulong MaskFor(HardThreadIdentity thread, ulong originalMask)
        {
            if (FloatingCandidates && IsCandidate(thread)) return originalMask;
            if (thread == null || IsCandidate(thread) || IsWorkerPlacement(thread)) return MaskFor(thread);
            ulong workers = MaskFor(thread);
            return PreserveOriginalMasks ? originalMask & workers : workers;
        }
    }
}
