/*
 * Manages a process-wide timer resolution request of 5000 hundred-nanosecond units, plus a change
 * to the process power-throttling settings made before that request, and undoes both on release.
 * Callers drive it through Update, passing whether the lease is wanted and a current time in
 * TimeSpan ticks. Under one lock, UpdateLocked then acquires, audits the readback every few
 * seconds, re-requests when the readback drifts, or releases. Failures go to ActionFailureStore
 * under one action key, which can block or isolate later acquisitions. Release retries are spaced
 * by exponential backoff and gated by a recovery budget. Set and Query are delegates so the native
 * calls can be swapped.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace PaviseApp
{
    // Holds a process-wide timer resolution request and its power-throttling exemption.
    internal sealed class TimerResolutionLease
    {
        /// <summary>
        /// Target resolution in 100-ns units, the unit the trace labels use; 5000 is 0.5 ms, and a
        /// readback counts as reached only when it is at or below this value.
        /// </summary>
        internal const uint Desired = 5000u;
        /// <summary>
        /// Key under which every ActionFailureStore call here records, blocks, isolates or
        /// completes this action, always with the "system" scope.
        /// </summary>
        internal const string FailureAction = "GlobalTimerResolutionLeaseV1";
        /// <summary>
        /// Seconds between readback audits while the lease is held; ReadCurrent schedules the next
        /// audit this far ahead of now.
        /// </summary>
        internal const int AuditSeconds = 5;
        // Settling thread.Sleep(20ms) between samples - sample count acts as a
        // bounded settle window, not an unbounded poll.
        internal const int AcquireReadbackSamples = 3;
        /// <summary>
        /// With three samples, at most two sleeps happen, so acquisition waits at most about 40 ms
        /// for the readback to settle.
        /// </summary>
        internal const int AcquireReadbackDelayMs = 20;

        /// <summary>
        /// Both delegates follow the NTSTATUS convention checked throughout: a negative return is
        /// failure, zero or positive is success.
        /// </summary>
        internal delegate int Request(uint desired, bool acquire, out uint actual);
        internal Request Set;
        internal delegate int Read(out uint coarsest, out uint finest, out uint current);
        internal Read Query;

        private readonly object gate = new object();
        /// <summary>
        /// Both hold times in TimeSpan ticks, the same unit as the now argument; zero means no
        /// pending audit or no pending retry delay.
        /// </summary>
        private long nextAudit, releaseRetryAt;
        private int releaseFailures;
        private bool exemptionOwned;
        /// <summary>
        /// Power-throttling control and state as read before this lease first changed them; only
        /// the 4 bit of each is put back on cleanup.
        /// </summary>
        private int originalControl, originalState;
        private string nativeFailure, failureDetail;
        /// <summary>
        /// Non-null only during Acquire, so TraceAcquisition writes nothing outside an acquisition
        /// attempt.
        /// </summary>
        private StringBuilder acquisitionTrace;

        private readonly AutomaticRecoveryBudget recoveryBudget = new AutomaticRecoveryBudget(3);

        /// <summary>
        /// Opens a new automatic cycle in the store. When the budget reports a new cycle, it clears
        /// the retry delay and the audit time and takes the budget's failure count as the backoff
        /// exponent.
        /// </summary>
        internal void BeginAutomaticCycle(string identity)
        {
            lock (gate)
            {
                ActionFailureStore.BeginAutomaticCycle(FailureAction, "system", identity, 1);
                if (recoveryBudget.BeginCycle(identity))
                {
                    releaseRetryAt = 0; releaseFailures = recoveryBudget.FailureCount;
                    nextAudit = 0;
                }
            }
        }

        // Trace of the steps of the last acquisition attempt.
        internal string AcquisitionDetail
        {
            // Copied from the trace in Acquire's finally block, so it reflects the last attempt
            // that reached admission; it is empty before any such attempt.
            get { lock (gate) return acquisitionDetail ?? ""; }
        }

        /// <summary>
        /// Entries are joined with "; ", for example "exemption=not-required;
        /// ntSetStatus=0x00000000 ntSetActual100ns=5000".
        /// </summary>
        private void TraceAcquisition(string detail)
        {
            if (acquisitionTrace == null) return;
            if (acquisitionTrace.Length > 0) acquisitionTrace.Append("; ");
            acquisitionTrace.Append(detail);
        }
        private string acquisitionDetail;
        /// <summary>
        /// Set only by NativeSet, so when Set is replaced by another delegate it stays false and
        /// ConfirmAcquisitionExemption skips its check.
        /// </summary>
        private bool nativeAcquisition;

        internal string FailureDetail
        {
            get
            {
                lock (gate)
                {
                    // Prefers the locally recorded reason, falling back to the store's reason.
                    // While residue remains, a differing native failure is shown first, with the
                    // recorded reason appended as its cause.
                    string recorded = failureDetail ?? ActionFailureStore.FailureReason(FailureAction, "system");
                    if (HasResidue && !String.IsNullOrEmpty(nativeFailure) && nativeFailure != recorded)
                        return nativeFailure + (String.IsNullOrEmpty(recorded) ? "" : " cause={" + recorded + "}");
                    return recorded ?? "";
                }
            }
        }

        internal bool Active { get; private set; }
        /// <summary>
        /// True while a timer request is live or a power-throttling change made by this lease has
        /// not yet been restored.
        /// </summary>
        internal bool HasResidue { get { return Active || exemptionOwned; } }
        internal uint Actual { get; private set; }
        internal uint Finest { get; private set; }
        internal uint Coarsest { get; private set; }
        internal bool Verified { get; private set; }
        internal bool TargetReached
        {
            // A stale reading does not count: Verified is cleared before each query. For example,
            // Actual 5000 counts as reached, while 10000 does not.
            get { return Active && Verified && Actual != 0 && Actual <= Desired; }
        }
        internal bool Failed { get; private set; }

        internal string State
        {
            get
            {
                // A failure with nothing left to undo reads "stopped", while one with residue
                // reads "restore-failed"; an idle lease reads as the empty string.
                lock (gate)
                    return Failed ? (HasResidue ? "restore-failed" : "stopped")
                        : (!Active ? "" :
                           !Verified ? "timer-unverified" : (TargetReached ? "timer-locked" : "timer-limited"));
            }
        }

        internal TimerResolutionLease()
        {
            // Default delegates call the native APIs; assigning other delegates after construction
            // replaces them.
            Set = NativeSet;
            Query = NativeQuery;
        }

        internal string ReadState(out bool hasResidue) { lock (gate) { hasResidue = HasResidue; return State; } }

        // Snapshot of the last measurement; returns whether the lease is held.
        internal bool Readback(out bool verified, out uint actual, out uint finest)
        {
            lock (gate)
            {
                verified = Verified;
                actual = Actual;
                finest = Finest;
                return Active;
            }
        }

        // Lets the next update audit or acquire without waiting for the audit interval.
        internal void ResetAcquireAttempts() { lock (gate) nextAudit = 0; }

        /// <summary>
        /// Before a request on builds at or above 22000, this makes sure the current process
        /// (pseudo handle -1) has the power-throttling state that Native.TimerExemptOk accepts. It
        /// writes that state and reads it back, then issues the timer call. Release calls skip the
        /// exemption steps.
        /// </summary>
        private int NativeSet(uint desired, bool acquire, out uint actual)
        {
            actual = 0;
            if (acquire) nativeAcquisition = true;
            if (acquire && Native.OsBuild() >= 22000)
            {
                int control, state, win32, status;
                if (!Native.TryQueryPowerThrottling(new IntPtr(-1), out control,
                        out state, out win32, out status))
                {
                    nativeFailure = PowerReadFailure("exemption-query", win32, status);
                    TraceAcquisition("exemptionBefore=unreadable " + (nativeFailure ?? ""));
                    return -1;
                }
                TraceAcquisition("exemptionBefore=" + control + "/" + state);
                // Originals are captured only on the first change, so a second acquisition cannot
                // record this lease's own modified values as the state to restore.
                if (!exemptionOwned) { originalControl = control; originalState = state; }
                if (!Native.TimerExemptOk(control, state))
                {
                    // Ownership is taken before the write, so even a failed or partial write is
                    // still cleaned up later.
                    exemptionOwned = true;
                    if (!Native.RestorePowerThrottling(new IntPtr(-1),
                            control | 4, state & ~4, out win32))
                    {
                        nativeFailure = "stage=exemption-write api=SetProcessInformation win32=" + win32;
                        return -1;
                    }
                    int verifiedControl, verifiedState;
                    if (!Native.TryQueryPowerThrottling(new IntPtr(-1), out verifiedControl,
                            out verifiedState, out win32, out status))
                    {
                        nativeFailure = PowerReadFailure("exemption-readback", win32, status);
                        TraceAcquisition("exemptionAfter=unreadable " + (nativeFailure ?? ""));
                        return -1;
                    }
                    TraceAcquisition("exemptionAfter=" + verifiedControl + "/" + verifiedState);
                    if (!Native.TimerExemptOk(verifiedControl, verifiedState))
                    {
                        nativeFailure = "stage=exemption-readback result=mismatch control=" +
                            verifiedControl + " state=" + verifiedState;
                        return -1;
                    }
                }
                else
                    TraceAcquisition("exemptionAfter=" + control + "/" + state + " already-confirmed");
            }
            else if (acquire)
                TraceAcquisition("exemption=not-required");
            // Runs only after the exemption is confirmed, or not required, so the timer request
            // never precedes a failed exemption step on acquire.
            int result = Native.NtSetTimerResolution(desired, acquire, out actual);
            if (acquire) TraceAcquisition("ntSetStatus=0x" + result.ToString("X8")
                + " ntSetActual100ns=" + actual);
            if (result < 0)
                nativeFailure = TimerStatus(acquire ? "request" : "release",
                    "NtSetTimerResolution", result);
            return result;
        }

        private static string TimerStatus(string stage, string api, int status)
        {
            return "stage=" + stage + " api=" + api + " ntstatus=0x" + status.ToString("X8");
        }

        private static string PowerReadFailure(string stage, int win32, int status)
        {
            return TimerStatus(stage, "GetProcessInformation/NtQueryInformationProcess", status) +
                " win32=" + win32;
        }

        /// <summary>
        /// Falls back to a bare stage name when no native step recorded a more specific failure.
        /// </summary>
        private string CurrentFailure(string stage)
        {
            return String.IsNullOrEmpty(nativeFailure) ? "stage=" + stage : nativeFailure;
        }

        /// <summary>
        /// Attaches the current acquisition trace so the stored reason shows the steps that led up
        /// to the failure.
        /// </summary>
        private void RecordFailure(string reason)
        {
            if (acquisitionTrace != null && acquisitionTrace.Length > 0)
                reason += " request={" + acquisitionTrace + "}";
            failureDetail = reason;
            ActionFailureStore.Trip(FailureAction, "system", reason, null);
        }

        private static int NativeQuery(out uint coarsest, out uint finest, out uint current)
        {
            return Native.NtQueryTimerResolution(out coarsest, out finest, out current);
        }

        /// <summary>
        /// Restores only the 4 bit of control and state to their original values, keeping the other
        /// current bits. If the current state already fails TimerExemptOk, nothing is written and
        /// ownership is simply dropped. On failure, exemptionOwned stays true so a later attempt
        /// retries.
        /// </summary>
        private bool CleanupExemption()
        {
            if (!exemptionOwned) return true;
            try
            {
                nativeFailure = null;
                int current, state, win32, status;
                if (!Native.TryQueryPowerThrottling(new IntPtr(-1), out current, out state,
                        out win32, out status))
                {
                    nativeFailure = PowerReadFailure("exemption-restore-query", win32, status);
                    return false;
                }
                if (Native.TimerExemptOk(current, state))
                {
                    // Example: current control 5 with original control 1 gives (5 & ~4) | (1 & 4)
                    // = 1.
                    int desiredControl = (current & ~4) |
                        (originalControl & 4);
                    int desiredEnabled = (state & ~4) |
                        (originalState & 4);
                    if (!Native.RestorePowerThrottling(new IntPtr(-1), desiredControl,
                            desiredEnabled, out win32))
                    {
                        nativeFailure = "stage=exemption-restore-write api=SetProcessInformation win32=" + win32;
                        return false;
                    }
                    int verifiedControl, verifiedState;
                    if (!Native.TryQueryPowerThrottling(new IntPtr(-1), out verifiedControl,
                            out verifiedState, out win32, out status))
                    {
                        nativeFailure = PowerReadFailure("exemption-restore-readback", win32, status);
                        return false;
                    }
                    // Only the 4 bits are compared, since other bits may be changed by others
                    // between the write and the readback.
                    if ((verifiedControl & 4) !=
                            (originalControl & 4) ||
                        (verifiedState & 4) !=
                            (originalState & 4))
                    {
                        nativeFailure = "stage=exemption-restore-readback result=mismatch control=" +
                            verifiedControl + " state=" + verifiedState;
                        return false;
                    }
                }
                exemptionOwned = false;
                return true;
            }
            catch (Exception ex)
            {
                nativeFailure = "stage=exemption-restore exception=" + ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Returns true when the requested state holds: the lease is held and verified or at the
        /// floor, or the lease is fully released.
        /// </summary>
        internal bool Update(bool want, long now)
        {
            lock (gate)
            {
                long scheduledRetry = releaseRetryAt;
                Stopwatch operation = Stopwatch.StartNew();
                bool result = UpdateLocked(want, now);
                // A retry time scheduled during this call is pushed back by the call's own
                // duration, so the backoff counts from when the work ended rather than from the
                // now passed in.
                if (releaseRetryAt != scheduledRetry && releaseRetryAt > now)
                    releaseRetryAt += operation.Elapsed.Ticks;
                // The recovery schedule is traced only when a failure leaves something still
                // owned.
                if (!result && HasResidue)
                {
                    RecoveryAttemptTrace.FailureSchedule(recoveryBudget.FailureCount,
                        3, releaseRetryAt);
                }
                return result;
            }
        }

        private bool UpdateLocked(bool want, long now)
        {
            if (!want)
            {
                // Clearing the audit time makes the next wanted update audit or acquire
                // immediately.
                nextAudit = 0;
                // During backoff, or with the budget spent, nothing is attempted and success is
                // reported only if nothing is owned.
                if (now < releaseRetryAt || (HasResidue && !recoveryBudget.CanAttempt))
                    return !HasResidue;   // stay owned; never abandon a live lease
                if (!Active)
                {
                    // With no live request, only an owned exemption can remain, so release reduces
                    // to exemption cleanup.
                    bool recovery = HasResidue;
                    Verified = false;
                    Failed = !CleanupExemption();
                    recoveryBudget.Record(!Failed);
                    if (recovery && !Failed && !HasResidue) recoveryBudget.CompleteRecovery();
                    if (Failed) { RecordFailure(CurrentFailure("exemption-restore")); DelayRelease(now); }
                    else
                    {
                        ActionFailureStore.CancelApply(FailureAction, "system");
                        releaseFailures = 0; releaseRetryAt = 0;
                    }
                    return !Failed;
                }
                bool released = Release();
                if (!released) { RecordFailure(CurrentFailure("release")); DelayRelease(now); }
                else { ActionFailureStore.CancelApply(FailureAction, "system");
                    releaseFailures = 0; releaseRetryAt = 0; }
                return released;
            }
            // A blocked store refuses acquisition, but any residue is still released once the
            // backoff and the budget allow.
            if (ActionFailureStore.IsBlocked(FailureAction, "system"))
            {
                failureDetail = ActionFailureStore.FailureReason(FailureAction, "system");
                if (HasResidue && recoveryBudget.CanAttempt && now >= releaseRetryAt)
                {
                    if (!Release()) DelayRelease(now);
                    else { ActionFailureStore.CancelApply(FailureAction, "system");
                        releaseFailures = 0; releaseRetryAt = 0; }
                }
                Failed = true;
                return false;   // withheld: store blocked acquisition; keep retrying cleanup
            }
            // An isolated action must have any leftover request or exemption released before a
            // fresh acquisition is tried.
            if (ActionFailureStore.IsIsolated(FailureAction, "system"))
            {
                if (HasResidue)
                {
                    if (!recoveryBudget.CanAttempt || now < releaseRetryAt) return false;
                }
                if (HasResidue && !Release())
                {
                    RecordFailure(CurrentFailure("recovery-before-apply"));
                    DelayRelease(now);
                    return false;
                }
                nextAudit = 0;   // confirmed released
            }
            if (Active)
            {
                if (now < nextAudit) return !Failed;
                // Reads the resolution again; a failed read isolates the lease, which releases it.
                if (!ReadCurrent(now))
                    return Isolate(CurrentFailure("query"), now);
                if (TargetReached)
                {
                    Failed = false; return true;
                }
                // Numerically larger means coarser, so a system finest above 5000 makes the target
                // unreachable, and the floor is accepted as success.
                if (Finest > Desired)
                {
                    // The system floor is coarser than the target; nothing finer is reachable.
                    Failed = false;
                    return true;
                }
                // Release and request again to restore the target resolution.
                if (!Release(false))
                {
                    RecordFailure(CurrentFailure("release-before-maintenance"));
                    DelayRelease(now);
                    return false;
                }
                return Acquire(now);
            }
            return Acquire(now);
        }

        /// <summary>
        /// Admission is checked in the store first. The timer is then requested and read back up to
        /// three times with settling sleeps. Success is recorded with CompleteApply; any failure
        /// isolates the lease, releasing what was taken.
        /// </summary>
        private bool Acquire(long now)
        {
            string blocked;
            if (!ActionFailureStore.TryBeginApply(FailureAction, "system", out blocked))
            {
                Failed = true;
                failureDetail = String.IsNullOrEmpty(blocked) ? "stage=admission result=denied" : blocked;
                return false;
            }
            acquisitionTrace = new StringBuilder();
            nativeAcquisition = false;
            try
            {
                nativeFailure = null;
                uint actual;
                int result = Set(Desired, true, out actual);
                TraceAcquisition("setStatus=0x" + result.ToString("X8") +
                    " setActual100ns=" + actual);
                if (result >= 0)
                {
                    // Marked active before verification so that Isolate releases the request if
                    // any later step fails.
                    Active = true;
                    Actual = actual;
                    Failed = false;
                    for (int sample = 1; sample <= AcquireReadbackSamples; sample++)
                    {
                        // Native resolutions settle before Windows exposes the
                        // final request/floor pair; stop on the first settled
                        // verification.
                        if (sample > 1)
                        {
                            System.Threading.Thread.Sleep(AcquireReadbackDelayMs);
                            if (!ConfirmAcquisitionExemption(sample))
                                return Isolate(CurrentFailure("exemption-during-acquire"), now);
                        }
                        if (!ReadCurrent(now, sample))
                            return Isolate(CurrentFailure("query-after-acquire"), now);
                        // Stops sampling early once the target is reached, or once the floor shows
                        // the target cannot be reached.
                        if (TargetReached || Finest > Desired) break;
                    }
                    if (!TargetReached && Finest <= Desired)
                    {
                        return Isolate("stage=target-readback desired100ns=" + Desired +
                            " actual100ns=" + Actual + " finest100ns=" + Finest, now);
                    }
                    // Even a verified lease is isolated if its success cannot be persisted.
                    if (!ActionFailureStore.CompleteApply(FailureAction, "system"))
                        return Isolate("stage=completion-record result=persistence-failed", now);
                    failureDetail = null;
                    nativeFailure = null;
                    return true;
                }
                else if (String.IsNullOrEmpty(nativeFailure))
                    nativeFailure = TimerStatus("request", "NtSetTimerResolution", result);
                Verified = false;
                return Isolate(CurrentFailure("request"), now);
            }
            catch (Exception ex)
            {
                nativeFailure = "stage=request exception=" + ex.GetType().Name;
                Verified = false;
                return Isolate(CurrentFailure("request"), now);
            }
            finally
            {
                // Runs on every exit path, saving the trace and nulling it so later
                // TraceAcquisition calls do nothing.
                acquisitionDetail = acquisitionTrace.ToString();
                acquisitionTrace = null;
                nativeAcquisition = false;
            }
        }

        /// <summary>
        /// Between readback samples, checks that the exemption written by NativeSet is still in
        /// place; a mismatch aborts the acquisition.
        /// </summary>
        private bool ConfirmAcquisitionExemption(int sample)
        {
            if (!nativeAcquisition || Native.OsBuild() < 22000) return true;
            int control, state, win32, status;
            if (!Native.TryQueryPowerThrottling(new IntPtr(-1), out control, out state,
                    out win32, out status))
            {
                nativeFailure = PowerReadFailure("exemption-during-acquire", win32, status);
                TraceAcquisition("exemptionSample" + sample + "=unreadable " + (nativeFailure ?? ""));
                return false;
            }
            TraceAcquisition("exemptionSample" + sample + "=" + control + "/" + state);
            if (Native.TimerExemptOk(control, state)) return true;
            nativeFailure = "stage=exemption-during-acquire result=mismatch control=" +
                control + " state=" + state;
            return false;
        }

        /// <summary>
        /// Failed is set even when the release succeeds, so State reads "stopped" rather than idle.
        /// </summary>
        private bool Isolate(string reason, long now)
        {
            RecordFailure(reason);
            if (HasResidue && !Release()) DelayRelease(now);
            Failed = true;
            return false;
        }

        private void DelayRelease(long now)
        {
            // Backoff doubles from 30 seconds and is capped at 300: failures 0 to 4 give 30, 60,
            // 120, 240, then 300, since 480 exceeds the cap; the exponent itself stops at 4.
            int seconds = Math.Min(300, 30 * (1 << releaseFailures));
            releaseFailures = Math.Min(4, releaseFailures + 1);
            releaseRetryAt = now + TimeSpan.FromSeconds(seconds).Ticks;
        }

        /// <summary>
        /// Refuses to act when something is owned but the budget is spent. Each attempt's outcome
        /// is recorded in the budget, and recovery completes only when nothing is left owned.
        /// </summary>
        private bool Release(bool cleanup = true)
        {
            if (HasResidue && !recoveryBudget.CanAttempt) return false;
            bool recovery = HasResidue;
            bool released = ReleaseCore(cleanup);
            recoveryBudget.Record(released);
            if (recovery && released && !HasResidue) recoveryBudget.CompleteRecovery();
            return released;
        }

        /// <summary>
        /// With cleanup false, a successful release leaves the exemption owned and Failed cleared.
        /// </summary>
        private bool ReleaseCore(bool cleanup)
        {
            nativeFailure = null;
            if (!Active)
            {
                Failed = cleanup && !CleanupExemption();
                return !Failed;
            }
            try
            {
                uint actual;
                int result = Set(Desired, false, out actual);
                if (result >= 0)
                {
                    // The request is gone once the native release succeeds, so Active is cleared
                    // before the exemption cleanup, which may still fail.
                    Active = false; Actual = actual; Verified = false;
                    Failed = cleanup && !CleanupExemption();
                    return !Failed;
                }
                if (String.IsNullOrEmpty(nativeFailure))
                    nativeFailure = TimerStatus("release", "NtSetTimerResolution", result);
            }
            catch (Exception ex) { nativeFailure = "stage=release exception=" + ex.GetType().Name; }
            Failed = true;
            return false;
        }

        /// <summary>
        /// The next audit is scheduled before querying, so a failed read also waits the full
        /// interval. Values are stored only when the status succeeds, both finest and current are
        /// nonzero, and coarsest is at least finest.
        /// </summary>
        private bool ReadCurrent(long now, int acquisitionSample = 0)
        {
            nextAudit = now + TimeSpan.FromSeconds(AuditSeconds).Ticks;
            Verified = false;
            try
            {
                uint coarsest, finest, actual;
                int result = Query(out coarsest, out finest, out actual);
                if (acquisitionSample > 0)
                    TraceAcquisition("query" + acquisitionSample + "Status=0x" +
                        result.ToString("X8") + " actual100ns=" + actual +
                        " finest100ns=" + finest + " coarsest100ns=" + coarsest);
                if (result >= 0 && finest != 0 &&
                        coarsest >= finest && actual != 0)
                {
                    Coarsest = coarsest; Finest = finest; Actual = actual;
                    Verified = true;
                }
                else
                    nativeFailure = TimerStatus("query", "NtQueryTimerResolution", result) +
                        " coarsest100ns=" + coarsest + " finest100ns=" + finest +
                        " current100ns=" + actual;
            }
            catch (Exception ex)
            {
                if (acquisitionSample > 0)
                    TraceAcquisition("query" + acquisitionSample + "Exception=" + ex.GetType().Name);
                nativeFailure = "stage=query exception=" + ex.GetType().Name;
            }
            return Verified;
        }
    }
}
