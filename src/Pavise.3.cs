/*
 * Two schedulers for background system adjustments. ThreadRuntimeCorrectionPolicy keeps a
 * per-property in-flight flag and a backoff time. A caller runs TryBegin, does the work, then
 * calls Complete with whether it verified, and that sets when the property is next due.
 * TimerModeController drives two timer settings: Sync asks CheckDue whether each item is due, runs
 * Step to apply or restore it while journaling "on|boot" or "off|boot" through Settings, then
 * ScheduleCheck times the next check from when the pass finished. Each Step result string is
 * stored in TickState or GlobalState and read by the next CheckDue, and schedule state changes
 * only under the gate or Gate lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace PaviseApp
{
    /// <summary>Bounded continuation policy for the existing thread correction
    /// sweep. The tick remains the only scheduler; this type merely chooses which
    /// already-admitted property work becomes due on each process-level pass.</summary>
    internal sealed class ThreadRuntimeCorrectionPolicy
    {
        /// <summary>
        /// This interval is also the base of the failure backoff in Complete.
        /// </summary>
        internal const long NormalInterval = 20000000L; // 2 seconds; FILETIME/DateTime Ticks
        internal const long MaximumDelay = 300000000L;  // 30 seconds
        /// <summary>
        /// Caps how many distinct property keys are retained, so arbitrary strings cannot grow the
        /// dictionary without limit.
        /// </summary>
        private const int MaximumProperties = 512;
        private readonly object gate = new object();
        /// <summary>
        /// The ordinal comparer makes keys that differ only in case separate entries.
        /// </summary>
        private readonly Dictionary<string, State> states = new Dictionary<string, State>(StringComparer.Ordinal);
        private sealed class State
        {
            /// <summary>
            /// Running is set by TryBegin and cleared only by Complete. Failures counts consecutive
            /// unverified completions, capped at 5. Next is the tick time before which TryBegin
            /// refuses.
            /// </summary>
            internal bool Running;
            internal int Failures;
            internal long Next;
        }
        internal bool TryBegin(string property, long now)
        {
            // An empty property or a non-positive time is refused before any state is created.
            if (string.IsNullOrEmpty(property) || now <= 0) return false;
            State state;
            lock (gate)
            {
                if (!states.TryGetValue(property, out state))
                {
                    // The product and external clients use a small fixed set.
                    // Never let a programming error turn this into retained
                    // arbitrary caller strings.
                    if (states.Count >= MaximumProperties)
                        return false;
                    states.Add(property, state = new State());
                }
                // A new entry has Next 0, so its first TryBegin with a positive time succeeds. An
                // entry that is already running refuses a second concurrent begin.
                if (state.Running || now < state.Next) return false;
                state.Running = true;
                return true;
            }
        }
        internal void Complete(string property, long now, bool verified)
        {
            State state;
            lock (gate)
            {
                // Complete acts only on an entry that TryBegin marked Running. A stray or repeated
                // call is ignored.
                if (!states.TryGetValue(property, out state) || !state.Running)
                    return;
                state.Running = false;
                if (verified)
                    state.Failures = 0;
                else if (state.Failures < 5)
                    state.Failures++;
                // Worked backoff: failures 1 gives 2 s shifted by 0, which is 2 s; 2 gives 4 s; 3
                // gives 8 s; 4 gives 16 s; 5 gives 32 s, clamped to 30 s. A verified result resets
                // failures and waits 2 s.
                long delay = verified ? NormalInterval
                    : Math.Min(MaximumDelay, NormalInterval << Math.Max(0, state.Failures - 1));
                // Saturates at long.MaxValue instead of overflowing when now is near the maximum.
                state.Next = now > long.MaxValue - delay ? long.MaxValue : now + delay;
            }
        }
        internal long NextDue(string property)
        {
            State state;
            lock (gate)
                return states.TryGetValue(property, out state) ? state.Next : 0;
        }

        /// <summary>Discard retained state for an internally acquired job after
        /// its owning thread has exited without merging. A completed property
        /// remains eligible for its normal interval; truly inactive properties
        /// do not retain unbounded per-property state.</summary>
        internal bool ForgetExited(string property)
        {
            State state;
            lock (gate)
            {
                // A missing entry counts as already forgotten.
                if (!states.TryGetValue(property, out state)) return true;
                // A running entry is kept and false is returned, so Complete can still find it
                // later.
                if (state.Running) return false;
                return states.Remove(property);
            }
        }
    }
    /// <summary>Fixed observation pair for one process tick interval.</summary>
    internal sealed class ThreadTimes
    {
        public long Ticks, Creation, ProcessCpu;
        public long[] Ids, Created, Cpu;
    }

    /// <summary>Per-boot evidence machines for the two low-level timer settings.
    /// Product-only availability authorizes no write; a boot identity must be
    /// strictly observed in a later session before ownership is claimed.</summary>
    internal sealed class TimerModeController
    {
        /// <summary>
        /// Memory of one timer item between Sync passes: the inputs it was last checked with,
        /// whether forward work was blocked, the failure count, the next check time and its
        /// recovery budget. The RecoveryAttemptTrace calls below also pass 3.
        /// </summary>
        private sealed class CheckSchedule
        {
            internal bool Initialized;
            internal bool Wanted;
            internal bool ForwardStopped;
            internal int BuildClass;
            internal int Failures;
            internal long NextCheck;
            internal readonly AutomaticRecoveryBudget Recovery = new AutomaticRecoveryBudget(3);
        }

        /// <summary>Invalidate transient availability and automatic-failure
        /// knowledge for the boot identity being consumed by this cycle, so the
        /// next synchronization runs immediately and durable timer ownership can
        /// restore. The lock serializes this with both timer sync paths.</summary>
        internal void BeginAutomaticCycle(string identity)
        {
            // The same lock as Sync, so a cycle start cannot interleave with a pass that is half
            // done.
            lock (Gate)
            {
                ActionFailureStore.BeginAutomaticCycle(
                    "AutoTimerTick", "system", identity, 1);
                ActionFailureStore.BeginAutomaticCycle(
                    "AutoGlobalTimer", "system", identity, 1);
                // Only when the budget accepts the new identity are the item's stop flag cleared
                // and NextCheck zeroed. That makes the next CheckDue time test pass at once, and
                // Failures is resynced from the budget.
                if (tickSchedule.Recovery.BeginCycle(identity))
                {
                    tickSchedule.ForwardStopped = false;
                    tickSchedule.NextCheck = 0;
                    tickSchedule.Failures = tickSchedule.Recovery.FailureCount;
                }
                if (globalSchedule.Recovery.BeginCycle(identity))
                {
                    globalSchedule.ForwardStopped = false;
                    globalSchedule.NextCheck = 0;
                    globalSchedule.Failures = globalSchedule.Recovery.FailureCount;
                }
            }
        }

        internal readonly object Gate = new object();
        /// <summary>
        /// Assignable delegates to the timer operations. Sync and Step reach the settings only
        /// through these fields.
        /// </summary>
        internal Func<int> OsBuild = Native.OsBuild;
        internal Func<string> Boot = BootSessionIdentity.Read;
        internal Func<bool> TickOn = TimerTickTweak.CurrentlyOn;
        internal Func<bool> TickOwned = () => TimerTickTweak.OwnsState;
        internal Func<bool> TickEnable = TimerTickTweak.Enable;
        internal Func<bool> TickRestore = TimerTickTweak.Restore;
        internal Func<bool> GlobalOn = GlobalTimerResTweak.CurrentlyOn;
        internal Func<bool> GlobalOwned = () => GlobalTimerResTweak.OwnsState;
        internal Func<bool> GlobalEnable = GlobalTimerResTweak.Enable;
        internal Func<bool> GlobalRestore = GlobalTimerResTweak.Restore;
        /// <summary>
        /// An empty state means nothing to do. The fields are volatile because GlobalReady and
        /// other readers may read them without taking Gate.
        /// </summary>
        internal volatile string TickState = "";
        internal volatile string GlobalState = "";
        private readonly CheckSchedule tickSchedule = new CheckSchedule();
        private readonly CheckSchedule globalSchedule = new CheckSchedule();
        internal bool GlobalReady { get { return GlobalState == "ready"; } }

        /// <summary>Synchronizes both timers with the environment preferences
        /// under the interaction lock.</summary>
        internal void SyncEnvironmentPreferences()
        {
            // Reads the preferences and build outside Sync, then enters Gate again through Sync.
            // That is allowed because Monitor locks are reentrant.
            lock (Gate)
                Sync(PerformancePolicy.EnvironmentPreference("AutoTimerTick"),
                    PerformancePolicy.EnvironmentPreference("AutoGlobalTimer"),
                    OsBuild(), DateTime.UtcNow.Ticks);
        }

        internal void Sync(bool tickWanted, bool globalWanted, int build, long now)
        {
            // Serialize the two independent get-modify-set sequences per command
            // or tick. Neither timer operation can implicitly update the other.
            lock (Gate)
                SyncLocked(tickWanted, globalWanted, build, now);
        }

        // Callers must hold Gate for the whole operation.
        private void SyncLocked(bool tickWanted, bool globalWanted, int build, long now)
        {
            // Build classes: 2 for 20348 and above, 1 for 1 through 19040, and 0 otherwise,
            // including 0 and 19041 through 20347. For example 22000 gives 2, 17763 gives 1 and
            // 19045 gives 0. The tick item always passes class 0, so a build change never
            // retriggers it.
            int buildClass = build >= 20348 ? 2 : (build > 0 && build < 19041 ? 1 : 0);
            bool tickCheck = CheckDue(tickSchedule, tickWanted, 0, TickState, now);
            bool globalCheck = CheckDue(globalSchedule, globalWanted, buildClass, GlobalState, now);
            if (!tickCheck && !globalCheck)
                return;

            // Time the bounded pass itself so the next check is scheduled from
            // its completion rather than from its start.
            var timer = Stopwatch.StartNew();
            string boot;
            // A failing identity read becomes null, which Step checks through
            // BootSessionIdentity.Valid.
            try { boot = Boot(); } catch { boot = null; }
            if (tickCheck)
            {
                NoteCheck(tickSchedule, tickWanted, 0);
                TickState = Step("AutoTimerTickBoot",
                    tickWanted, boot, TickOn, TickOwned, TickEnable, TickRestore, tickSchedule.Recovery);
                // Read after Step so that the next CheckDue can skip forward attempts while the
                // action stays blocked.
                tickSchedule.ForwardStopped = ActionFailureStore.IsBlocked(
                    "AutoTimerTick", "system");
                // The next check is measured from when this item's work ended, not from when the
                // pass started.
                ScheduleCheck(tickSchedule, TickState, now + timer.Elapsed.Ticks);
            }
            if (globalCheck)
            {
                NoteCheck(globalSchedule, globalWanted, buildClass);
                // The global setting is enabled only on build class 2. Otherwise Step runs with
                // want false, which restores any setting this code owns.
                GlobalState = Step("AutoGlobalTimerBoot",
                    globalWanted && buildClass == 2, boot, GlobalOn, GlobalOwned, GlobalEnable, GlobalRestore,
                    globalSchedule.Recovery);
                globalSchedule.ForwardStopped = ActionFailureStore.IsBlocked(
                    "AutoGlobalTimer",
                    "system");
                // Classes 1 and 0 report "ready" or "unsupported" without a write, but
                // "restore-failed" is kept so that it is still retried.
                if (globalWanted && buildClass != 2 && GlobalState != "restore-failed")
                    GlobalState = buildClass == 1 ? "ready" : "unsupported";
                ScheduleCheck(globalSchedule, GlobalState, now + timer.Elapsed.Ticks);
            }
        }

        private static bool CheckDue(CheckSchedule schedule, bool wanted, int buildClass, string state, long now)
        {
            // A failed restore waits while the budget is spent or its NextCheck has not arrived,
            // and each skipped pass traces the schedule.
            if (state == "restore-failed" && (!schedule.Recovery.CanAttempt
                || (schedule.Initialized && now < schedule.NextCheck)))
            {
                RecoveryAttemptTrace.FailureSchedule(schedule.Recovery.FailureCount,
                    3, schedule.NextCheck);
                return false;
            }
            // While forward work is stopped, wanted passes are skipped unless a restore is still
            // outstanding.
            if (wanted && schedule.ForwardStopped && state != "restore-failed") return false;
            if (!wanted && state == "unverified" && !schedule.Recovery.CanAttempt) return false;
            // Settled results are not rechecked unless want or build class changes: unwanted with
            // nothing to do or already restored, or unsupported.
            if (schedule.Initialized && schedule.Wanted == wanted && schedule.BuildClass == buildClass &&
                ((!wanted && (state == "" || state == "restored")) || state == "unsupported"))
                return false;
            // Otherwise the item is due on its first pass, on any change of input, or once
            // NextCheck has passed.
            return !schedule.Initialized || schedule.Wanted != wanted || schedule.BuildClass != buildClass
                || now >= schedule.NextCheck;
        }
        private static void NoteCheck(CheckSchedule schedule, bool wanted, int buildClass)
        {
            // Recorded before Step so that the next CheckDue can compare the new inputs with
            // these.
            schedule.Initialized = true;
            schedule.Wanted = wanted;
            schedule.BuildClass = buildClass;
        }
        private static void ScheduleCheck(CheckSchedule schedule, string state, long completedAt)
        {
            bool failure = state == "failed" || state == "restore-failed";
            // A restore failure mirrors the budget's count, "failed" adds one up to 8, and any
            // other state resets the count to 0.
            schedule.Failures = state == "restore-failed" ? schedule.Recovery.FailureCount
                : failure ? Math.Min(8, schedule.Failures + 1) : 0;
            // Worked backoff for failed or stopped: failures 0 or 1 gives 30 s, 2 gives 60, 3
            // gives 120, 4 gives 240, and 5 or more gives 480 clamped to 300. Other states wait
            // 300 s.
            int seconds = (failure || state == "stopped")
                ? Math.Min(300, 30 * (1 << Math.Min(4, Math.Max(0, schedule.Failures - 1))))
                : 300;
            schedule.NextCheck = completedAt + TimeSpan.FromSeconds(seconds).Ticks;
            if (state == "restore-failed")
                RecoveryAttemptTrace.FailureSchedule(schedule.Recovery.FailureCount,
                    3, schedule.NextCheck);
        }

        /// <summary>One automatic timer item: forward apply is admitted by the
        /// shared reservation; explicit OFF may restore its owned setting even
        /// while forward work is stopped. States:
        /// "" (nothing to do), "ready", "pending-reboot", "unverified", "restored",
        /// "restore-pending-reboot", "unsupported", "restore-failed",
        /// "stopped" (breaker open).</summary>
        internal static string Step(string slot, bool want, string boot,
            Func<bool> read, Func<bool> owned, Func<bool> enable, Func<bool> restore,
            AutomaticRecoveryBudget recovery = null)
        {
            // Maps the journal slot to the failure-store action key. Any other slot is used as its
            // own key.
            string action = slot == "AutoTimerTickBoot"
                ? "AutoTimerTick"
                : slot == "AutoGlobalTimerBoot"
                    ? "AutoGlobalTimer"
                    : slot;
            // Records whether TryBeginApply succeeded, so that the skip paths cancel only an apply
            // this call began.
            bool admitted = false;
            try
            {
                // The journal holds an "on|", "off|", "seen-on|" or "seen-off|" prefix followed by
                // a boot identity, or nothing.
                string saved = Settings.LoadStr(slot, "");
                if (want)
                {
                    // A blocked action first restores any owned setting. Only once that works is
                    // the apply cancelled and "stopped" reported.
                    if (ActionFailureStore.IsBlocked(action, "system"))
                    {
                        if (!RestoreOwnedTimer(owned, restore, recovery))
                            return "restore-failed";
                        ActionFailureStore.CancelApply(action, "system");
                        return "stopped";
                    }
                    // An isolated action must restore its owned setting before a new apply. If
                    // that fails, the action is tripped.
                    if (ActionFailureStore.IsIsolated(action, "system") &&
                        !RestoreOwnedTimer(owned, restore, recovery))
                    {
                        ActionFailureStore.Trip(action, "system",
                            "Timer setting recovery incomplete before apply", null);
                        return "restore-failed";
                    }
                    string sessionGeneration;
                    if (!ActionFailureStore.TryBeginApply(action, "system", out sessionGeneration))
                        return "stopped"; // exactly one bounded process-level attempt
                    admitted = true;
                    bool on = read();
                    if (!on)
                    {
                        // Without a valid boot identity the journal cannot record the session, so
                        // the apply is cancelled with no write.
                        if (!BootSessionIdentity.Valid(boot)) { ActionFailureStore.CancelApply(action, "system"); return "unverified"; }
                        string pre = "on|" + boot;
                        // The journal is saved durably and read back before the setting changes,
                        // so the changing boot is on record before any write.
                        if (!Settings.SaveStrDurable(slot, pre) ||
                            Settings.LoadStr(slot, "") != pre)
                            throw new InvalidOperationException("Timer boot journal persistence failed");
                        saved = pre;
                        // A failed enable throws into the general catch, which trips the action
                        // and restores the owned setting.
                        if (!on && !enable())
                            throw new InvalidOperationException("Timer setting apply failed");
                    }
                    if (!read())
                        throw new InvalidOperationException("Timer setting readback failed");
                    // Compares the journaled boot with the current one: the same boot gives
                    // "pending-reboot" and a later different boot gives "ready".
                    string observed = RebootStatus(slot, saved, boot, "on", "ready", "pending-reboot");
                    if (observed == "failed")
                        throw new InvalidOperationException("Timer observation journal persistence failed");
                    if (observed == "unverified") { ActionFailureStore.CancelApply(action, "system"); return observed; }
                    // If the failure store refuses completion, the applied setting is undone and
                    // the pass reports "stopped".
                    if (!ActionFailureStore.CompleteApply(action, "system"))
                    {
                        if (!RestoreOwnedTimer(owned, restore, recovery))
                            return "restore-failed";
                        ActionFailureStore.CancelApply(action, "system");
                        return "stopped";
                    }
                    // The block is checked again after completion, so a block raised during
                    // completion reports "stopped".
                    return ActionFailureStore.IsBlocked(action, "system")
                        ? "stopped" : observed;
                }
                // Want is false: only a setting this code owns is restored, after journaling
                // "off|boot" in the same durable, read-back way.
                if (owned())
                {
                    if (!BootSessionIdentity.Valid(boot))
                    {
                        // Recording false counts the attempt against the recovery budget that
                        // CheckDue consults.
                        if (recovery != null) recovery.Record(false);
                        return "restore-failed";
                    }
                    string pre = "off|" + boot;
                    if (!Settings.SaveStrDurable(slot, pre) ||
                        Settings.LoadStr(slot, "") != pre)
                    {
                        if (recovery != null) recovery.Record(false);
                        return "restore-failed";
                    }
                    saved = pre;
                    if (!RestoreOwnedTimer(owned, restore, recovery))
                        return "restore-failed";
                    ActionFailureStore.CancelApply(action, "system");
                }
                // Covers both a restore made just now and one journaled in an earlier pass. A
                // journal starting "on|" for a setting that is not owned falls through to "".
                if (saved.StartsWith("off|", StringComparison.Ordinal) || saved.StartsWith("seen-off|", StringComparison.Ordinal))
                {
                    string restored = RebootStatus(slot, saved, boot, "off",
                        "restored", "restore-pending-reboot");
                    if (restored == "unverified" || restored == "restore-failed")
                    {
                        // An unconfirmed or failed restore still costs the budget an attempt.
                        if (recovery != null) recovery.Record(false);
                    }
                    return restored;
                }
                return "";
            }
            catch (NotSupportedException) { // unavailable product boundary
                // An unavailable platform reports "unsupported", but only after any owned setting
                // is restored.
                return SkipTimerApply(action, want, admitted, owned, restore, "unsupported", recovery);
            }
            catch (OperationCanceledException) { // serialized worker is closing
                // Cancellation leaves no state to report, again after restoring when the item was
                // wanted.
                return SkipTimerApply(action, want, admitted, owned, restore, "", recovery);
            }
            catch (Exception ex)
            {
                // An unwanted pass that throws counts as a failed restore. A wanted pass trips the
                // action, restores, and reports "stopped".
                if (!want) { if (recovery != null) recovery.Record(false); return "restore-failed"; }
                ActionFailureStore.Trip(action, "system", ex.Message, null);
                if (!RestoreOwnedTimer(owned, restore, recovery)) return "restore-failed";
                ActionFailureStore.CancelApply(action, "system");
                return "stopped";
            }
        }
        private static bool RestoreOwnedTimer(Func<bool> owned, Func<bool> restore, AutomaticRecoveryBudget recovery)
        {
            // A spent budget refuses without calling the delegates.
            if (recovery != null && !recovery.CanAttempt) return false;
            bool ok;
            bool ownedBefore = false;
            try
            {
                ownedBefore = owned();
                // Succeeds when nothing was owned, or when restore returned true and ownership is
                // gone afterwards. Any exception counts as failure.
                ok = !ownedBefore || (restore() && !owned());
            }
            catch { ok = false; }
            if (recovery != null) recovery.Record(ok);
            // The recovery is completed only when something owned was actually restored.
            if (recovery != null && ok && ownedBefore) recovery.CompleteRecovery();
            return ok;
        }
        private static string SkipTimerApply(string action, bool want, bool admitted,
            Func<bool> owned, Func<bool> restore, string state, AutomaticRecoveryBudget recovery)
        {
            // An unwanted skip leaves the restore unconfirmed, so it is counted and reported as a
            // failed restore.
            if (!want)
            {
                if (recovery != null) recovery.Record(false);
                return "restore-failed";
            }
            // A skipped apply cannot leave an owned setting behind; restoration
            // failure is visible work.
            if (!RestoreOwnedTimer(owned, restore, recovery))
            {
                ActionFailureStore.Trip(action, "system",
                    "Timer setting recovery after skipped apply remains incomplete", null);
                return "restore-failed";
            }
            // Only an apply this call began is cancelled.
            if (admitted)
                ActionFailureStore.CancelApply(action, "system");
            return state;
        }

        /// <summary>A saved value is valid only after a different boot identity
        /// has been observed. A seen intermediate state still permits an explicit
        /// restore and then requires confirmation in a third boot.</summary>
        private static string RebootStatus(string slot, string saved, string boot, string direction,
            string confirmed, string pending)
        {
            // Example: saved "seen-on|A" with direction "on" gives prefix "seen-on|" and prior
            // boot "A". Saved "off|B" with direction "on" gives an empty prior boot.
            bool seen = saved.StartsWith("seen-" + direction + "|", StringComparison.Ordinal);
            string prefix = (seen ? "seen-" : "") + direction + "|";
            string priorBoot = saved.StartsWith(prefix, StringComparison.Ordinal) ? saved.Substring(prefix.Length) : "";
            // A later boot confirms the state. The same boot stays pending, or becomes
            // "unverified" once the state was only seen.
            switch (BootSessionIdentity.Compare(priorBoot, boot))
            {
                case IrqRebootState.Rebooted:
                    return confirmed;
                case IrqRebootState.AwaitingReboot:
                    return seen ? "unverified" : pending;
                default:
                    // When the current identity is valid but none was journaled,
                    // "seen-direction|boot" is written so that a later, different boot can confirm
                    // the state.
                    if (BootSessionIdentity.Valid(boot) && !BootSessionIdentity.Valid(priorBoot))
                    {
                        string seenState = "seen-" + direction + "|" + boot;
                        if (!Settings.SaveStrDurable(slot, seenState) ||
                            Settings.LoadStr(slot, "") != seenState)
                            return direction == "on" ? "failed" : "restore-failed";
                    }
                    return "unverified"; // systems without a reliable identity
            }
        }
    }
}
