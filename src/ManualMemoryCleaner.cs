/*
 * Runs a fixed sequence of native memory-reclaiming steps through an injected IManualMemoryNative
 * and records each status in a ManualMemoryReport. Run claims a shared busy flag and operation
 * gate, samples memory before and after, and polls the caller's continue predicate between steps
 * and during pauses. When the game-present predicate fires, or a step returns the game-protected
 * status, the rest of the pass becomes the single PaviseMemory step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace PaviseApp {
    internal sealed class ManualMemoryCleaner {
        internal const int StatusUnsuccessful = unchecked((int)0xC0000001);
        internal const int StatusGameProtected = unchecked((int)0xC0000120);

        /// <summary>
        /// Steps run in this order; a report's ExpectedSteps defaults to its length.
        /// </summary>
        internal static readonly ManualMemoryStep[] OrderedSteps = {
            ManualMemoryStep.CombinePages,
            ManualMemoryStep.WorkingSets,
            ManualMemoryStep.FileCache,
            ManualMemoryStep.RegistryCache,
            ManualMemoryStep.ModifiedPages,
            ManualMemoryStep.StandbyLists
        };

        private readonly IManualMemoryNative native;
        private readonly Action<int> wait;
        private readonly Func<bool> gamePresent;

        internal ManualMemoryCleaner(IManualMemoryNative native,
                Action<int> wait = null, Func<bool> gamePresent = null) {
            if (native == null) throw new ArgumentNullException("native");
            this.native = native;
            // Waiting is injectable so pauses can be replaced; by default it blocks the thread.
            this.wait = wait ?? Thread.Sleep;
            this.gamePresent = gamePresent;
        }

        /// <summary>
        /// A null predicate means no game; an exception counts as a game being present, so failure
        /// leans toward the lighter cleanup.
        /// </summary>
        internal static bool ProtectGame(Func<bool> predicate) {
            try { return predicate != null && predicate(); }
            catch { return true; }
        }

        internal ManualMemoryReport Run(Func<bool> mayContinue,
                Action<int, ManualMemoryStep> progress) {
            var report = new ManualMemoryReport();
            // A concurrent Run returns at once with Busy set instead of waiting.
            if (Interlocked.CompareExchange(ref StandbyMemoryControl.ManualCleanupActive, 1, 0) != 0) {
                report.Busy = true;
                return report;
            }
            var elapsed = Stopwatch.StartNew();
            bool gateEntered = false;
            try {
                // Waits for the gate in 100 ms attempts so cancellation is noticed while another
                // holder keeps it.
                while (!(gateEntered = Monitor.TryEnter(
                        StandbyMemoryControl.OperationGate, 100))) {
                    if (!MayContinue(mayContinue)) { report.Cancelled = true; return report; }
                }
                report.Before = Sample(mayContinue);
                var steps = OrderedSteps;
                for (int index = 0; index < steps.Length; index++) {
                    if (!MayContinue(mayContinue)) { report.Cancelled = true; break; }
                    // Checked before progress is reported so the caller sees the PaviseMemory
                    // step; index 0 lets this same iteration run it.
                    if (!report.GameProtected && ProtectGame(gamePresent)) {
                        report.GameProtected = true;
                        // Escalation is recorded only if some full-pass step already ran.
                        report.EscalatedToGameProtection = report.Steps.Count > 0;
                        steps = new[] { ManualMemoryStep.PaviseMemory };
                        index = 0;
                        report.ExpectedSteps = 1;
                    }
                    var step = steps[index];
                    if (progress != null) { try { progress(index + 1, step); } catch { } }
                    if (!MayContinue(mayContinue)) { report.Cancelled = true; break; }
                    var stepClock = Stopwatch.StartNew();
                    // Rechecked just before executing; index -1 plus the loop increment restarts
                    // at the single PaviseMemory step.
                    if (!report.GameProtected && ProtectGame(gamePresent)) {
                        report.GameProtected = true;
                        report.EscalatedToGameProtection = report.Steps.Count > 0;
                        report.ExpectedSteps = 1;
                        steps = new[] { ManualMemoryStep.PaviseMemory };
                        index = -1;
                        continue;
                    }
                    int status;
                    // A throwing native call is recorded as StatusUnsuccessful, which Classify
                    // reports as Failed.
                    try { status = this.native.Execute(step); }
                    catch { status = StatusUnsuccessful; }
                    report.Steps.Add(new ManualMemoryStepResult {
                        Step = step, NativeStatus = status, State = Classify(status),
                        ElapsedMilliseconds = stepClock.ElapsedMilliseconds
                    });
                    // Checked after the step too, so a game-protected status from the native layer
                    // also switches to the PaviseMemory pass.
                    if (!report.GameProtected &&
                        (status == StatusGameProtected || ProtectGame(gamePresent))) {
                        report.GameProtected = true;
                        report.EscalatedToGameProtection = true;
                        steps = new[] { ManualMemoryStep.PaviseMemory };
                        report.ExpectedSteps = 1;
                        index = -1;
                        continue;
                    }
                    // After a successful modified-page step, a 500 ms pause comes before the
                    // standby purge.
                    if (step == ManualMemoryStep.ModifiedPages && status >= 0 &&
                            !Pause(500, mayContinue)) {
                        report.Cancelled = true;
                        break;
                    }
                }
                // The after sample is taken only when the 400 ms settle pause completes.
                if (!report.Cancelled && Pause(400, mayContinue))
                    report.After = Sample(mayContinue);
                if (!MayContinue(mayContinue)) report.Cancelled = true;
                return report;
            } finally {
                report.ElapsedMilliseconds = elapsed.ElapsedMilliseconds;
                if (gateEntered) Monitor.Exit(StandbyMemoryControl.OperationGate);
                Interlocked.Exchange(ref StandbyMemoryControl.ManualCleanupActive, 0);
            }
        }

        /// <summary>
        /// Takes up to three readings 100 ms apart and returns the median by available bytes: 5, 3
        /// and 4 GB sort to 3, 4, 5 and give 4 GB. With two valid readings the higher is returned.
        /// </summary>
        private ManualMemorySnapshot Sample(Func<bool> mayContinue) {
            var valid = new List<ManualMemorySnapshot>();
            for (int index = 0; index < 3; index++) {
                if (!MayContinue(mayContinue)) break;
                try {
                    ManualMemorySnapshot snapshot;
                    if (this.native.TryQuery(out snapshot) && snapshot != null && snapshot.IsValid)
                        valid.Add(snapshot);
                } catch { }
                if (index < 2 && !Pause(100, mayContinue)) break;
            }
            // Fewer than two valid readings, or readings disagreeing on total memory, give no
            // snapshot.
            if (valid.Count < 2) return null;
            ulong total = valid[0].TotalBytes;
            foreach (var sample in valid) {
                if (sample.TotalBytes != total) return null;
            }
            valid.Sort(delegate(ManualMemorySnapshot left, ManualMemorySnapshot right) {
                return left.AvailableBytes.CompareTo(right.AvailableBytes);
            });
            return valid[valid.Count / 2];
        }

        /// <summary>
        /// Waits in slices of at most 100 ms, checking the predicate before each, so 250 ms becomes
        /// 100, 100 and 50; false means cancelled.
        /// </summary>
        private bool Pause(int milliseconds, Func<bool> mayContinue) {
            for (int elapsed = 0; elapsed < milliseconds; elapsed += 100) {
                if (!MayContinue(mayContinue)) return false;
                this.wait(Math.Min(100, milliseconds - elapsed));
            }
            return MayContinue(mayContinue);
        }

        /// <summary>
        /// Null means run unconditionally; a throwing predicate stops the run.
        /// </summary>
        private static bool MayContinue(Func<bool> predicate) {
            try { return predicate == null || predicate(); }
            catch { return false; }
        }

        /// <summary>
        /// Any non-negative status is success; the listed negative codes map to Unsupported or
        /// PermissionDenied, all others to Failed.
        /// </summary>
        internal static ManualMemoryStepState Classify(int status) {
            uint code = unchecked((uint)status);
            if (status >= 0) return ManualMemoryStepState.Succeeded;
            switch (code) {
            case 0xC0000002U: // STATUS_NOT_IMPLEMENTED
            case 0xC0000003U: // STATUS_INVALID_INFO_CLASS
            case 0xC00000BBU: // STATUS_NOT_SUPPORTED
                return ManualMemoryStepState.Unsupported;
            case 0xC0000022U: // STATUS_ACCESS_DENIED
            case 0xC0000061U: // STATUS_PRIVILEGE_NOT_HELD
            case 0x80070005U: // E_ACCESSDENIED
            case 0x80070522U: // ERROR_PRIVILEGE_NOT_HELD
                return ManualMemoryStepState.PermissionDenied;
            default:
                return ManualMemoryStepState.Failed;
            }
        }
    }

    /// <summary>
    /// Outcome of one Run; Steps holds one entry per executed step, in order.
    /// </summary>
    internal sealed class ManualMemoryReport {
        internal ManualMemorySnapshot Before, After;
        internal bool Busy, Cancelled, GameProtected, EscalatedToGameProtection;
        internal long ElapsedMilliseconds;
        internal readonly List<ManualMemoryStepResult> Steps = new List<ManualMemoryStepResult>();
        // Pavise-only fallback is a different report shape: its one result
        // stands in for the full pass actually requested.
        internal int ExpectedSteps = ManualMemoryCleaner.OrderedSteps.Length;

        /// <summary>
        /// Without protection every expected step must succeed; with it, one successful
        /// PaviseMemory step suffices.
        /// </summary>
        internal bool Completed {
            get {
                if (Busy || Cancelled) return false;
                if (!GameProtected) return SucceededCount == ExpectedSteps;
                foreach (var step in Steps) {
                    if (step.Step == ManualMemoryStep.PaviseMemory &&
                        step.State == ManualMemoryStepState.Succeeded) return true;
                }
                return false;
            }
        }
        internal int SucceededCount {
            get {
                int count = 0;
                foreach (var step in Steps) {
                    if (step.State == ManualMemoryStepState.Succeeded) count++;
                }
                return count;
            }
        }
        /// <summary>
        /// Available-memory change between samples, null when either is missing, invalid or totals
        /// differ; 4 GB before and 6 GB after gives +2 GB.
        /// </summary>
        internal long? AvailableChangeBytes {
            get {
                if (Before == null || After == null || !Before.IsValid || !After.IsValid) return null;
                if (Before.TotalBytes != After.TotalBytes ||
                    Before.TotalBytes > long.MaxValue) return null;
                return (long)After.AvailableBytes - (long)Before.AvailableBytes;
            }
        }
    }

    internal sealed class ManualMemorySnapshot {
        internal ulong TotalBytes, AvailableBytes, CommittedBytes, CommitLimitBytes;
        internal ulong? StandbyBytes;
        /// <summary>
        /// A reading needs a nonzero total and no more available than total.
        /// </summary>
        internal bool IsValid { get { return TotalBytes > 0 && AvailableBytes <= TotalBytes; } }
    }

    /// <summary>
    /// Per-step record: the raw native status plus its classified state and duration.
    /// </summary>
    internal sealed class ManualMemoryStepResult {
        internal ManualMemoryStep Step;
        internal ManualMemoryStepState State;
        internal int NativeStatus;
        internal long ElapsedMilliseconds;
    }
}
