/*
 * Keeps CPU-affinity leases on game processes, each identified by pid plus process birth time. For
 * a new lease it checks the target's identity and original mask, creates a named job, saves a
 * receipt and starts a guardian child process from this same assembly. It then asks the guardian
 * over its standard input and output to apply, or later clear, the desired mask. Every changing
 * call holds the instance gate through an Operation permit, and each permit entry and exit
 * republishes an immutable LeaseView that the query members read without locking. Failed releases
 * are throttled per entry, and the static Recover sweep handles receipts left by earlier owners
 * under its own per-receipt budgets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PaviseApp
{
    // A published immutable snapshot makes arbitration and placement observation
    // wait-free. Changing actions use an operation permit and republish under
    // the lease's own exclusion.
    internal sealed class GameAffinityJobLease {
        internal const string ReceiptKey = "GameAffinityJobReceiptsV1";
        /// <summary>
        /// Process-wide count of failed receipt-store reads in Recover, guarded by
        /// orphanRecoveryGate. At 3, Recover stops reading for the rest of the process lifetime.
        /// </summary>
        private static int orphanReadFailures;
        /// <summary>
        /// Tick before which Recover skips reading the receipt store. After failure n it is set 4*n
        /// seconds ahead, so the waits are 4 s and then 8 s.
        /// </summary>
        private static long orphanReadNext;
        /// <summary>
        /// Set when Recover fails or a receipt cannot be deleted. It is published as
        /// UnscopedPending, so HasPendingFor reports pending for every pid until ReleaseExcept or
        /// Ensure gets a successful Recover.
        /// </summary>
        private bool recoveryPending;
        /// <summary>
        /// Number of permits currently held. Monitor is reentrant, so nested calls such as Stop
        /// into ReleaseAll push this to 2, and the view stays Busy until the outermost permit is
        /// disposed.
        /// </summary>
        private int operationDepth;
        /// <summary>
        /// Mutable per-target lease state, read and written only while the instance gate is held.
        /// Name is the job name and also the receipt key. GuardPid and GuardBirth mirror this
        /// entry's registration in the static guardians map.
        /// </summary>
        private sealed class Entry {
            internal int Pid;
            internal long Birth;
            internal ulong Original, Desired;
            internal string Name;
            internal nint Process, Job;
            internal Process Guard;
            internal GameAffinityJobProtocol Protocol;
            internal int GuardPid;
            internal long GuardBirth;
            /// <summary>
            /// Active means APPLY succeeded and was verified. Pending means an arm or release did
            /// not finish. ProtocolLost makes Command refuse to send anything more to the guardian.
            /// </summary>
            internal bool Active, Pending, ProtocolLost;
            /// <summary>
            /// Release throttle state. NextRecovery is the earliest retry tick. RecoveryDelay
            /// doubles from 500 ms up to a 30000 ms cap. RecoveryAttempts stops active retries at
            /// 3, and ordering observations have their own limit.
            /// </summary>
            internal long NextRecovery;
            internal int RecoveryDelay;
            internal int RecoveryAttempts;
            internal int RecoveryOrderingObservations;
            /// <summary>
            /// Set on the first observed target exit so the budget resets only once per lease.
            /// </summary>
            internal bool RecoveryExitPhase;
            /// <summary>
            /// Guardian liveness and target exit as seen at the last counted failure. A change in
            /// either lets ReleaseLocked retry before the backoff expires.
            /// </summary>
            internal bool RecoveryGuardAlive;
            internal bool RecoveryTargetGone;
            internal GameAffinityJobRecord Record;
        }
        /// <summary>
        /// Immutable snapshot read without locks. Busy means some operation holds the gate.
        /// UnscopedPending carries recoveryPending, which is not tied to any pid.
        /// </summary>
        private sealed class LeaseView {
            internal readonly EntryView[] Entries;
            internal readonly bool Pending, Active, Busy, UnscopedPending;
            internal LeaseView(
                EntryView[] entries,
                bool pending,
                bool active,
                bool busy,
                bool unscopedPending
            ) {
                Entries = entries;
                Pending = pending;
                Active = active;
                Busy = busy;
                UnscopedPending = unscopedPending;
            }
        }
        /// <summary>
        /// Per-entry part of the snapshot. Its Active flag is true only when the entry is active
        /// and not pending.
        /// </summary>
        private sealed class EntryView {
            internal readonly int Pid;
            internal readonly long Birth;
            internal readonly bool Active;
            internal readonly bool Pending;
            internal readonly string Name;
            internal EntryView(Entry entry) {
                Pid = entry.Pid;
                Birth = entry.Birth;
                Active = entry.Active && !entry.Pending;
                Pending = entry.Pending;
                Name = entry.Name;
            }
        }
        /// <summary>
        /// Permit returned by BeginOperation while the gate is held. Dispose nulls the owner first,
        /// so a second Dispose does nothing and the gate is exited exactly once.
        /// </summary>
        private sealed class Operation : IDisposable {
            private GameAffinityJobLease owner;
            internal Operation(GameAffinityJobLease owner) { this.owner = owner; }
            public void Dispose() {
                GameAffinityJobLease owner = this.owner;
                if (owner == null) return;
                this.owner = null;
                try {
                    // Decrement before publishing so the new view's Busy flag reflects the depth
                    // after this permit ends. If publishing throws, readers get UnknownView, and
                    // the finally block still releases the gate.
                    owner.operationDepth--;
                    owner.PublishView();
                } catch { owner.view = UnknownView; throw; }
                finally { Monitor.Exit(owner.gate); }
            }
        }
        private readonly object gate = new object();
        private readonly Dictionary<int, Entry> leases =
            new Dictionary<int,Entry>();
        /// <summary>
        /// Volatile, so lock-free readers always pick up the latest fully built snapshot reference.
        /// It starts as an empty, idle view.
        /// </summary>
        private volatile LeaseView view = new LeaseView(new EntryView[0], false, false, false, false);
        /// <summary>
        /// Static registry from guardian pid to birth, shared by all lease instances. StartGuard
        /// adds entries, and GuardAlive removes one only when the birth still matches.
        /// </summary>
        private static readonly object guardianGate = new object();
        private static readonly Dictionary<int,long> guardians = new Dictionary<int,long>();
        /// <summary>
        /// Must be empty or an absolute path. Ensure normalises it with GetFullPath and stores it
        /// in the receipt.
        /// </summary>
        internal string ThreadRecoveryRoot { get; set; }
        /// <summary>
        /// Read once per Ensure. When set, admission uses the process-only check and the APPLY
        /// command carries the extra "override" word.
        /// </summary>
        internal bool OverrideThreadPlacement;
        private static readonly object orphanRecoveryGate = new object();
        /// <summary>
        /// Static per-receipt recovery budgets, keyed ordinally by receipt name and guarded by
        /// orphanRecoveryGate, so they persist across Recover sweeps.
        /// </summary>
        private static readonly Dictionary<string, OrphanRecoveryBudget> orphanRecovery =
            new Dictionary<string, OrphanRecoveryBudget>(StringComparer.Ordinal);
        /// <summary>
        /// Failures stops at 3 and OrderingObservations stops at the record limit. Next is the
        /// backoff tick. Each exit flag resets the counts once. Job and Process cache handles
        /// across sweeps until a recovery succeeds.
        /// </summary>
        private sealed class OrphanRecoveryBudget {
            internal int Failures;
            internal int OrderingObservations;
            internal long Next;
            internal bool ExitPhase;
            internal bool OwnerExitObserved;
            internal nint Job, Process;
        }
        /// <summary>
        /// Published when a view cannot be built. With every flag true, HasPending, HasPendingFor
        /// and HasLease report true and IsActive reports false, so readers treat the state as
        /// unsettled.
        /// </summary>
        private static readonly LeaseView UnknownView =
            new LeaseView(new EntryView[0], true, true, true, true);
        /// <summary>
        /// With wait false it uses TryEnter and returns null when another operation holds the gate;
        /// a using block over null disposes nothing. If publishing throws, the depth is rolled
        /// back, UnknownView is set, the gate is exited and the exception is rethrown.
        /// </summary>
        private Operation BeginOperation(bool wait = true) {
            Operation permit = new Operation(this);
            if (wait) Monitor.Enter(gate);
            else if (!Monitor.TryEnter(gate)) return null;
            operationDepth++;
            try { PublishView(); return permit; }
            catch { operationDepth--; view = UnknownView; Monitor.Exit(gate); throw; }
        }
        /// <summary>
        /// Must run while the gate is held. Pending combines recoveryPending with any entry's
        /// Pending. Active uses raw Entry.Active, so an active but pending entry still makes
        /// HasActive true.
        /// </summary>
        private void PublishView() {
            EntryView[] entries = new EntryView[leases.Count];
            int i = 0; bool pending = recoveryPending; bool active = false;
            foreach (Entry entry in leases.Values) {
                entries[i++] = new EntryView(entry);
                pending |= entry.Pending; active |= entry.Active;
            }
            view = new LeaseView(entries, pending, active, operationDepth > 0, recoveryPending);
        }
        // Foreground scans use this wait-free snapshot.
        internal bool HasPending {
            // A running operation is reported as pending because the entries may be mid-change.
            get { LeaseView v = view; return v.Busy || v.Pending; }
        }
        internal bool HasActive {
            get { return view.Active; }
        }
        /// <summary>
        /// Answers true whenever the answer is uncertain: the gate is busy, recovery is unscoped,
        /// or either id is not positive. A known exact pid and birth returns that entry's Pending.
        /// An unknown pair, such as pid 1234 with a birth matching no entry, returns false.
        /// </summary>
        internal bool HasPendingFor(int pid, long birth) {
            LeaseView v = view;
            if (v.Busy || v.UnscopedPending || pid <= 0 || birth <= 0) return true;
            foreach (EntryView entry in v.Entries)
                if (entry.Pid == pid && entry.Birth == birth) return entry.Pending;
            return false;
        }
        /// <summary>
        /// A busy view is treated as owning every target, so callers hold back while an operation
        /// runs.
        /// </summary>
        internal bool HasLease(int pid, long birth) {
            LeaseView v = view;
            if (v.Busy) return true;
            foreach (EntryView entry in v.Entries)
                if (entry.Pid == pid && entry.Birth == birth) return true;
            return false;
        }
        /// <summary>
        /// A busy view reports inactive, and a pending entry is never active in the snapshot.
        /// </summary>
        internal bool IsActive(int pid, long birth) {
            LeaseView v = view;
            if (v.Busy) return false;
            foreach (EntryView entry in v.Entries)
                if (entry.Pid == pid && entry.Birth == birth) return entry.Active;
            return false;
        }
        /// <summary>
        /// Matches only the exact guardian incarnation. A reused pid with a different birth is not
        /// a guardian.
        /// </summary>
        internal static bool IsGuardian(int pid, long birth) {
            lock (guardianGate) { long known; return pid > 0 && birth > 0 && guardians.TryGetValue(pid, out known) && known == birth; }
        }
        /// <summary>
        /// Settled means the receipts could be read and none for this exact pid and birth is in a
        /// phase other than "neutral". A target with no receipt at all counts as settled.
        /// </summary>
        internal static bool TargetRecoverySettled(int pid, long birth, out string reason) {
            reason = null;
            List<GameAffinityJobRecord> records;
            if (!GameAffinityJobReceiptStore.Read(out records)) {
                reason = "receipt-unreadable"; return false;
            }
            foreach (GameAffinityJobRecord record in records) {
                if (record.Pid == pid && record.Birth == birth && record.Phase != "neutral") {
                    reason = "job-recovery-pending"; return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Side effect: once the guardian has exited, it unregisters the guardian (only if the
        /// registered birth matches) and clears GuardPid and GuardBirth. If HasExited throws, the
        /// guardian is treated as alive, so callers never discard one they cannot observe.
        /// </summary>
        private static bool GuardAlive(Entry entry) {
            if (entry.Guard == null) return false;
            try {
                if (!entry.Guard.HasExited) return true;
                lock (guardianGate) { long birth; if (guardians.TryGetValue(entry.GuardPid, out birth) && birth == entry.GuardBirth) guardians.Remove(entry.GuardPid); }
                entry.GuardPid = 0; entry.GuardBirth = 0; return false;
            }
            catch { return true; }
        }
        private static string ReadReply(Entry entry) {
            if (entry.Protocol == null) throw new InvalidOperationException("guardian-reader-missing");
            // The reply is awaited with a 3000 argument. Command treats a null reply as the
            // guardian having ended.
            return entry.Protocol.ReadReply(3000);
        }
        /// <summary>
        /// Sends one command line and expects one reply line. "OK" is success. A null reply marks
        /// the protocol lost. Any other reply becomes the reason without marking it lost. Any
        /// exception marks it lost and revokes the reader.
        /// </summary>
        private static bool Command(Entry entry, string command, out string reason) {
            reason = null;
            try {
                if (!GuardAlive(entry) || entry.ProtocolLost) { reason = "guardian-lost"; return false; }
                entry.Guard.StandardInput.WriteLine(command); entry.Guard.StandardInput.Flush();
                string reply = ReadReply(entry);
                if (reply == "OK") return true;
                if (reply == null) entry.ProtocolLost = true;
                reason = reply == null ? "guardian-ended" : reply; return false;
            }
            catch (Exception ex) { entry.ProtocolLost = true; if (entry.Protocol != null) entry.Protocol.Revoke(); reason = "guardian:" + ex.GetType().Name; return false; }
        }
        /// <summary>
        /// Refuses while an earlier guardian is still alive, then disposes the old reader and
        /// process. It launches this assembly with the guard switch and the owner pid and birth,
        /// target pid and birth, original mask, desired mask and job name, and succeeds only after
        /// a READY reply.
        /// </summary>
        private bool StartGuard(Entry entry, out string reason) {
            reason = null;
            try {
                if (GuardAlive(entry)) { reason = "previous-guardian-live"; return false; }
                if (entry.Protocol != null) { entry.Protocol.Dispose(); entry.Protocol = null; }
                if (entry.Guard != null) entry.Guard.Dispose();
                entry.ProtocolLost = false;
                ProcessStartInfo start = new ProcessStartInfo(
                    typeof(GameAffinityJobLease).Assembly.Location,
                    "--game-affinity-job-guard " + entry.Record.OwnerPid + " " + entry.Record.OwnerBirth + " " + entry.Pid + " " + entry.Birth + " " + entry.Original + " " + entry.Desired + " " + entry.Name);
                start.UseShellExecute = false; start.CreateNoWindow = true; start.WindowStyle = ProcessWindowStyle.Hidden;
                start.RedirectStandardInput = true; start.RedirectStandardOutput = true;
                // Replies are decoded as UTF-8 without a byte-order mark.
                start.StandardOutputEncoding = new UTF8Encoding(false);
                entry.Guard = Process.Start(start);
                entry.Protocol = new GameAffinityJobProtocol(entry.Guard);
                long birth; long cpu; ulong cycles;
                // The guardian's own birth must be readable and positive, so that it is registered
                // by exact identity rather than by pid alone.
                if (!Native.QueryProcessSample(entry.Guard.Handle, out birth, out cpu, out cycles) || birth <= 0) { reason = "guardian-identity"; return false; }
                entry.GuardPid = entry.Guard.Id; entry.GuardBirth = birth;
                lock (guardianGate) guardians[entry.GuardPid] = birth;
                if (ReadReply(entry) == "READY") return true;
                reason = "guardian-not-ready";
            }
            catch (Exception ex) { entry.ProtocolLost = true; reason = "guardian-start:" + ex.GetType().Name; }
            return false;
        }
        /// <summary>
        /// Marks the protocol lost and revokes the reader before closing standard input, so no
        /// further command can be sent. With wait true it waits up to 3000 ms, then calls
        /// GuardAlive so an exited guardian is unregistered.
        /// </summary>
        private static void RequestGuardExit(Entry entry, bool wait = true) {
            if (entry.Guard == null) return;
            entry.ProtocolLost = true;
            if (entry.Protocol != null) entry.Protocol.Revoke();
            try { entry.Guard.StandardInput.Close(); } catch { }
            if (wait) {
                try { entry.Guard.WaitForExit(3000); } catch { }
            }
            GuardAlive(entry);
        }
        /// <summary>
        /// Releases everything the entry owns and zeroes each field, so a repeat call does nothing.
        /// </summary>
        private static void CloseSettled(Entry entry) {
            if (entry.Protocol != null) { entry.Protocol.Dispose(); entry.Protocol = null; }
            if (entry.Guard != null) {
                try { entry.Guard.Dispose(); } catch { }
                entry.Guard = null;
            }
            if (entry.Process != IntPtr.Zero) { Native.CloseHandle(entry.Process); entry.Process = IntPtr.Zero; }
            if (entry.Job != IntPtr.Zero) { Native.CloseHandle(entry.Job); entry.Job = IntPtr.Zero; }
        }
        /// <summary>
        /// Creates or reuses the lease for one exact target and arms the job with desiredMask.
        /// Order matters: a lease held by an older incarnation is torn down first, orphans are
        /// recovered, identity and the original mask are checked, the receipt is saved as prepared,
        /// the guardian is started, and the receipt moves to armed only just before APPLY is sent.
        /// </summary>
        internal bool Ensure(int pid, long birth, string name, ulong originalMask, ulong desiredMask, out string reason) {
            using (Operation permit = BeginOperation()) {
            reason = null;
            // Pids 0 through 4 are rejected, zero masks are rejected, and only 64-bit processes
            // proceed.
            if (pid <= 4 || birth <= 0 || originalMask == 0 || desiredMask == 0 || IntPtr.Size != 8) { reason = "invalid-target"; return false; }
            string threadRoot;
            try {
                if (!string.IsNullOrEmpty(ThreadRecoveryRoot) && !System.IO.Path.IsPathRooted(ThreadRecoveryRoot)) {
                    reason = "invalid-thread-recovery-root"; return false;
                }
                threadRoot = string.IsNullOrEmpty(ThreadRecoveryRoot)
                    ? "" : System.IO.Path.GetFullPath(ThreadRecoveryRoot);
            } catch {
                reason = "invalid-thread-recovery-root"; return false;
            }
            Entry entry;
            // Same pid but a different birth means the lease belongs to an earlier process that
            // reused this pid. It must be released, its guardian stopped and its receipt deleted
            // before a new lease may take the slot.
            if (leases.TryGetValue(pid, out entry) && entry.Birth != birth) {
                if (!ReleaseLocked(entry, out reason)) return false;
                RequestGuardExit(entry);
                if (GuardAlive(entry)) {
                    entry.Pending = true;
                    reason = "guardian-exit-pending";
                    return false;
                }
                CloseSettled(entry);
                leases.Remove(pid);
                if (!GameAffinityJobReceiptStore.Remove(entry.Name)) {
                    recoveryPending = true;
                    reason = "receipt-remove"; return false;
                }
                entry = null;
            }
            if (entry == null) {
                // Orphan receipts are handled before any new job is made. A failed Recover sets
                // recoveryPending, which makes HasPendingFor report pending for every target.
                if (!Recover(out reason)) { recoveryPending = true; return false; }
                recoveryPending = false;
                nint process = GameAffinityJobNative.OpenTarget(pid, birth);
                if (process == IntPtr.Zero) { reason = "process-access"; return false; }
                // Checks that the handle opened by pid still belongs to the process with this
                // birth, so a reused pid is not leased.
                if (!GameAffinityJobNative.Matches(process, birth)) {
                    Native.CloseHandle(process); reason = "target-identity"; return false;
                }
                if (!string.IsNullOrEmpty(name) && !string.Equals(Native.ImageName(process), name, StringComparison.OrdinalIgnoreCase)) {
                    Native.CloseHandle(process); reason = "target-name"; return false;
                }
                ulong original;
                // The caller's expected original mask must match the live one. That value is what
                // recovery later restores.
                if (!Native.TryQueryAffinity(process, out original) || original != originalMask) {
                    Native.CloseHandle(process); reason = "original-affinity-changed"; return false;
                }
                // The GUID makes every job name unique even for the same target. For pid 1234 and
                // birth 5678 the name is the prefix, 32 hex digits, then ".1234.5678". "Local\"
                // places the job in the session's kernel namespace.
                string jobName = "Local\\Pavise.GameAffinity.V1." + Guid.NewGuid().ToString("N") + "." + pid + "." + birth;
                nint job = GameAffinityJobNative.Create(jobName, out reason);
                if (job == IntPtr.Zero) { Native.CloseHandle(process); return false; }
                int ownerPid; using (Process self = Process.GetCurrentProcess()) ownerPid = self.Id;
                long ownerBirth; long ownerCpu; ulong ownerCycles;
                // IntPtr(-1) is the Windows pseudo handle for the current process. The owner's
                // birth goes into the receipt so Recover can tell whether this owner later exited.
                if (!Native.QueryProcessSample(new IntPtr(-1), out ownerBirth, out ownerCpu, out ownerCycles)) {
                    Native.CloseHandle(process); Native.CloseHandle(job); reason = "owner-identity"; return false;
                }
                entry = new Entry { Pid = pid, Birth = birth, Original = originalMask, Desired = desiredMask, Name = jobName, Process = process, Job = job };
                entry.Record = new GameAffinityJobRecord {
                    Name = jobName, Pid = pid, Birth = birth, Original = originalMask, Desired = desiredMask,
                    OwnerPid = ownerPid, OwnerBirth = ownerBirth, Phase = "prepared",
                    ThreadRecoveryRoot = threadRoot
                };
                // The entry joins the lease table before the receipt is saved. A save failure then
                // leaves it pending and visible to Release instead of leaking its handles.
                leases.Add(pid, entry);
                if (!GameAffinityJobReceiptStore.Save(entry.Record)) { entry.Pending = true; reason = "receipt-write"; return false; }
                // A failed guardian start releases the prepared receipt; the cleanup reason is
                // discarded and the start reason is returned.
                if (!StartGuard(entry, out reason)) { string cleanup; ReleaseLocked(entry, out cleanup); return false; }
            }
            if (entry.Pending) { reason = "recovery-pending"; return false; }
            // An active lease with the same mask only needs verifying, not re-arming.
            if (entry.Active && entry.Desired == desiredMask) return VerifyLocked(entry, desiredMask, out reason);
            // Admit the current process mask against the game's thread placement
            // before the Job is armed.
            bool overrideThreads = OverrideThreadPlacement;
            // The current process mask is checked against the game's thread placement before
            // arming. With override set, only the process-level check runs.
            ulong proposed;
            if (!Native.TryQueryAffinity(entry.Process, out proposed) ||
                !(overrideThreads
                    ? GameThreadAffinityAdmission.CheckProcessOnly(
                        entry.Process, pid, birth, proposed, out reason)
                    : GameThreadAffinityAdmission.Check(
                        entry.Process, pid, birth, proposed, out reason))) {
                // Covers a failed mask query, for which no check ran to set a reason.
                if (reason == null) reason = "game-thread-affinity-process-mask-unreadable";
                return false;
            }
            // Changing the mask of an active lease first releases it back to neutral, so APPLY
            // always starts from the original mask.
            if (entry.Active && !ReleaseLocked(entry, out reason)) return false;
            // A dead guardian is released through the recovery path and then replaced before any
            // command is sent.
            if (!GuardAlive(entry)) {
                if (!ReleaseLocked(entry, out reason)) return false;
                if (!StartGuard(entry, out reason)) return false;
            }
            ulong before;
            // Re-read after any release, because the live mask must again equal the expected
            // original before arming.
            if (!Native.TryQueryAffinity(entry.Process, out before) || before != originalMask) {
                reason = "original-affinity-changed"; return false;
            }
            entry.Original = originalMask; entry.Desired = desiredMask;
            // The armed receipt is saved before APPLY is sent, so if the owner dies mid-apply,
            // Recover finds an armed receipt and restores it.
            entry.Record.Original = entry.Original; entry.Record.Desired = desiredMask; entry.Record.Phase = "armed";
            entry.Record.ThreadRecoveryRoot = threadRoot;
            if (!GameAffinityJobReceiptStore.Save(entry.Record)) {
                entry.Pending = true; reason = "receipt-arm"; return false;
            }
            // The APPLY arguments are the desired mask, the original mask and an optional
            // "override". Both the guardian reply and a native check of the job are required. On
            // failure the lease is released, and any release failure is appended as "; recovery=".
            if (!Command(entry, "APPLY " + desiredMask + " " + entry.Original + (overrideThreads ? " override" : ""), out reason) ||
                !GameAffinityJobNative.Verify(entry.Job, entry.Process, entry.Record.Birth, entry.Record.Desired, out reason)) {
                string released;
                string recovery = reason;
                if (!ReleaseLocked(entry, out released)) recovery += "; recovery=" + released;
                reason = recovery;
                return false;
            }
            // Only this path sets Active, after APPLY and the native check have both passed.
            entry.Active = true; entry.Pending = false;
            return true;
            }
        }
        /// <summary>
        /// Needs an active, non-pending lease with the same requested mask and a live guardian with
        /// an intact protocol. A lost guardian marks the entry pending so the next release handles
        /// it.
        /// </summary>
        private bool VerifyLocked(Entry entry, ulong desiredMask, out string reason) {
            reason = null;
            if (entry.Desired != desiredMask) { reason = "job-requested-mask-changed"; return false; }
            if (!entry.Active || entry.Pending) { reason = "job-not-active"; return false; }
            if (!GuardAlive(entry) || entry.ProtocolLost) {
                entry.Pending = true; reason = "guardian-lost"; return false;
            }
            return GameAffinityJobNative.Verify(entry.Job, entry.Process, entry.Record.Birth, entry.Record.Desired, out reason);
        }
        /// <summary>
        /// Does not block: if another operation holds the gate, it returns "job-operation-pending"
        /// at once instead of waiting.
        /// </summary>
        internal bool Verify(int pid, long birth, ulong desiredMask, out string reason) {
            using (Operation permit = BeginOperation(false)) {
                if (permit == null) { reason = "job-operation-pending"; return false; }
            Entry entry;
            if (!leases.TryGetValue(pid, out entry) || entry.Birth != birth) {
                reason = "job-not-owned"; return false;
            }
            return VerifyLocked(entry, desiredMask, out reason);
            }
        }
        /// <summary>
        /// Throttling wrapper around ReleaseCore. An already neutral, idle entry succeeds
        /// immediately. Otherwise three ordering reasons count as observations, and every other
        /// failure counts as an attempt with doubling backoff. When either count reaches its limit,
        /// the receipt and handles are kept and further calls return the exhausted reason.
        /// </summary>
        private bool ReleaseLocked(Entry entry, out string reason) {
            if (!entry.Active && !entry.Pending && entry.Record.Phase == "neutral") {
                reason = null;
                return true;
            }
            long now = AutoCores.NowTicks;
            bool targetGone = Native.WaitForSingleObject(entry.Process, 0) == Native.WaitObject0;
            // The first observed target exit restarts the recovery budget.
            if (targetGone && !entry.RecoveryExitPhase) {
                entry.RecoveryExitPhase = true;
                entry.RecoveryAttempts = 0;
                entry.RecoveryOrderingObservations = 0;
                entry.NextRecovery = 0;
            }
            // The budget is reached once. Even if the lease remains pending, do
            // not format/log every tick thereafter.
            if (entry.RecoveryAttempts >= 3 ||
                    entry.RecoveryOrderingObservations >= GameAffinityJobRecord.RecoveryOrderingObservationLimit) {
                RecoveryAttemptTrace.Exhausted(
                    entry.RecoveryExitPhase ? null
                    : new Func<bool>(() => Native.WaitForSingleObject(entry.Process, 0) == Native.WaitObject0));
                reason = "recovery-budget-exhausted; receipt-and-handles-retained";
                return false;
            }
            // Waits out the backoff only while nothing has changed. If the guardian's liveness or
            // the target's exit state differs from the last failure, the retry runs early.
            if (entry.Pending && now < entry.NextRecovery) {
                bool guardAlive = GuardAlive(entry);
                if (guardAlive == entry.RecoveryGuardAlive &&
                        targetGone == entry.RecoveryTargetGone) {
                    RecoveryAttemptTrace.DeferredFor(
                        TimeSpan.FromTicks(entry.NextRecovery - now));
                    reason = "recovery-backoff";
                    return false;
                }
            }
            bool released = ReleaseCore(entry, out reason);
            // Success clears every throttle counter, so a later lease problem starts with a fresh
            // budget.
            if (released) {
                entry.NextRecovery = 0; entry.RecoveryDelay = 0; entry.RecoveryAttempts = 0;
                entry.RecoveryOrderingObservations = 0;
            }
            else if (reason == "thread-recovery-pending" ||
                     reason == "recovery-operation-pending" ||
                     reason == "guardian-forward-revocation-pending") {
                entry.Pending = true;
                entry.RecoveryOrderingObservations++;
                if (entry.RecoveryOrderingObservations >= GameAffinityJobRecord.RecoveryOrderingObservationLimit) {
                    RecoveryAttemptTrace.Exhausted(
                        entry.RecoveryExitPhase ? null
                        : new Func<bool>(() => Native.WaitForSingleObject(entry.Process, 0) == Native.WaitObject0));
                } else {
                    RecoveryAttemptTrace.DeferredFor(TimeSpan.FromSeconds(1));
                }
                if (entry.RecoveryOrderingObservations == 1 ||
                        entry.RecoveryOrderingObservations == GameAffinityJobRecord.RecoveryOrderingObservationLimit) {
                    Logger.Warn("游戏亲和性恢复顺序：目标=" + entry.Pid + "/" + entry.Birth +
                        " 观测=" + entry.RecoveryOrderingObservations + "/" + GameAffinityJobRecord.RecoveryOrderingObservationLimit +
                        " 原因=" + reason + (entry.RecoveryOrderingObservations == GameAffinityJobRecord.RecoveryOrderingObservationLimit
                        ? "；已停止主动尝试，保留回执和句柄" : ""));
                }
            } else {
                // A non-finishable condition must still be throttled and must
                // eventually become terminal.
                entry.RecoveryAttempts++;
                entry.Pending = true;
                // Example: failures give delays of 500, 1000 and 2000 ms. The third failure
                // reaches the limit of 3, so the 30000 ms cap is not reached within one budget.
                entry.RecoveryDelay = entry.RecoveryDelay == 0 ? 500 : Math.Min(30000, entry.RecoveryDelay * 2);
                entry.NextRecovery = AutoCores.NowTicks + TimeSpan.FromMilliseconds(entry.RecoveryDelay).Ticks;
                // The state is saved at failure time so that the next call can detect a change and
                // skip the backoff.
                entry.RecoveryGuardAlive = GuardAlive(entry);
                entry.RecoveryTargetGone = Native.WaitForSingleObject(entry.Process, 0) == Native.WaitObject0;
                if (entry.RecoveryAttempts >= 3) RecoveryAttemptTrace.Exhausted(
                    entry.RecoveryExitPhase ? null
                    : new Func<bool>(() => Native.WaitForSingleObject(entry.Process, 0) == Native.WaitObject0));
                else RecoveryAttemptTrace.DeferredFor(TimeSpan.FromTicks(entry.NextRecovery - AutoCores.NowTicks));
                Logger.Warn("游戏亲和性恢复：目标=" + entry.Pid + "/" + entry.Birth + " 尝试=" + entry.RecoveryAttempts + "/3 原因=" + reason + (entry.RecoveryAttempts == 3 ? "；已停止主动重试，保留回执和句柄" : "；恢复尚未完成"));
            }
            return released;
        }
        /// <summary>
        /// Tries the least invasive route first. While the target lives, thread-affinity recovery
        /// must be confirmed finished. A live guardian gets CLEAR. If that fails, the guardian is
        /// told to exit without waiting, and only once it is gone does this process restore the job
        /// itself from the receipt.
        /// </summary>
        private bool ReleaseCore(Entry entry, out string reason) {
            reason = null;
            if (!entry.Active && !entry.Pending && entry.Record.Phase == "neutral") return true;
            // While the target is alive, a missing thread-recovery marker is also
            // non-neutral; the lease remains pending until that marker state exists.
            if (Native.WaitForSingleObject(entry.Process, 0) != Native.WaitObject0) {
                bool restorePending;
                if (!entry.Record.TryThreadRecoveryPending(out restorePending)) {
                    entry.Pending = true;
                    reason = "thread-recovery-unconfirmed";
                    return false;
                }
                if (restorePending) {
                    entry.Pending = true; reason = "thread-recovery-pending"; return false;
                }
            }
            // A successful CLEAR updates only the in-memory record phase to neutral.
            if (GuardAlive(entry) && Command(entry, "CLEAR", out reason)) {
                entry.Active = false; entry.Pending = false; entry.Record.Phase = "neutral"; return true;
            }
            // No wait here, so a slow guardian exit returns as pending rather than blocking the
            // gate.
            RequestGuardExit(entry, false);
            if (GuardAlive(entry)) {
                entry.Pending = true;
                reason = "guardian-forward-revocation-pending";
                return false;
            }
            string failure = null;
            bool inProgress;
            // The live receipt is read inside the recovery operation. The restore
            // happens before the neutral write.
            bool recovered = GameAffinityJobOperation.Run(entry.Record, delegate() {
                GameAffinityJobRecord live;
                if (!GameAffinityJobReceiptStore.Find(entry.Name, out live)) {
                    failure = "receipt-unreadable"; return false;
                }
                bool targetGone = Native.WaitForSingleObject(entry.Process, 0) == Native.WaitObject0;
                if (live == null) {
                    // A missing receipt never counts as recovered on its own.
                    if (!targetGone)
                        return GameAffinityJobNative.VerifyNeutral(entry.Job, out failure);
                    return GameAffinityJobNative.ClearForGoneTarget(entry.Job, out failure);
                }
                // A receipt that no longer describes the same scope is left alone rather than
                // being restored.
                if (!entry.Record.SameScope(live)) {
                    failure = "receipt-scope-changed"; return false;
                }
                if (!targetGone) {
                    // Live thread-affinity recovery must finish first.
                    bool threadPending;
                    if (!live.TryThreadRecoveryPending(out threadPending)) {
                        failure = "thread-recovery-unconfirmed"; return false;
                    }
                    if (threadPending) {
                        failure = "thread-recovery-pending"; return false;
                    }
                }
                // Restore happens before the neutral save, so a crash in between leaves a
                // non-neutral receipt that a later recovery will redo.
                if (!GameAffinityJobNative.RestoreRecord(live, entry.Job, entry.Process, out failure))
                    return false;
                live.Phase = "neutral";
                if (!GameAffinityJobReceiptStore.Save(live)) {
                    failure = "receipt-neutral"; return false;
                }
                // The record re-read from the store replaces the in-memory copy, so later scope
                // checks compare against what was saved.
                entry.Record = live;
                return true;
            }, out inProgress);
            if (!recovered) {
                entry.Pending = true;
                reason = failure ?? (inProgress ? "recovery-operation-pending" : "recovery-operation-unconfirmed");
                return false;
            }
            entry.Record.Phase = "neutral";
            entry.Active = false; entry.Pending = false;
            return true;
        }
        /// <summary>
        /// An unknown or superseded pid and birth counts as already released.
        /// </summary>
        internal bool Release(int pid, long birth, out string reason) {
            using (Operation permit = BeginOperation()) {
                Entry entry;
                if (!leases.TryGetValue(pid, out entry) || entry.Birth != birth) { reason = null; return true; }
                return ReleaseLocked(entry, out reason);
            }
        }
        /// <summary>
        /// Releases every lease except the one given. Leases whose target has exited also have
        /// their guardian stopped, handles closed and receipt deleted. It keeps going after
        /// individual failures; the last failure reason wins. Passing 0,0 keeps nothing, because
        /// Ensure never stores pid 0.
        /// </summary>
        internal bool ReleaseExcept(int keepPid, long keepBirth, out string reason) {
            using (Operation permit = BeginOperation()) {
                reason = null;
                bool ok = true;
                List<Entry> exited = new List<Entry>();
                foreach (Entry entry in leases.Values) {
                    if (entry.Pid == keepPid && entry.Birth == keepBirth) continue;
                    string itemReason;
                    if (!ReleaseLocked(entry, out itemReason)) { ok = false; reason = itemReason; continue; }
                    // Guardian cleanup waits only after its target is gone, so
                    // ordinary neutral polling never blocks on Win32 wait APIs.
                    if (Native.WaitForSingleObject(entry.Process, 0) == Native.WaitObject0) exited.Add(entry);
                }
                // Removal happens in a second loop because the dictionary cannot change while
                // leases.Values is being enumerated.
                foreach (Entry entry in exited) {
                    RequestGuardExit(entry);
                    if (GuardAlive(entry)) {
                        RecoveryAttemptTrace.DeferredFor(TimeSpan.FromSeconds(1));
                        entry.Pending = true; ok = false; reason = "guardian-exit-pending";
                    } else {
                        CloseSettled(entry);
                        leases.Remove(entry.Pid);
                        // A receipt that could not be deleted sets recoveryPending, so the
                        // following Recover retries it.
                        if (!GameAffinityJobReceiptStore.Remove(entry.Name)) {
                            recoveryPending = true; ok = false; reason = "receipt-remove";
                        }
                    }
                }
                if (recoveryPending)
                    recoveryPending = !Recover(out reason);
                return ok && !recoveryPending;
            }
        }
        internal bool ReleaseAll(out string reason) {
            return ReleaseExcept(0, 0, out reason);
        }
        /// <summary>
        /// Overloads that discard the reason string.
        /// </summary>
        internal bool ReleaseAll() {
            string ignored; return ReleaseAll(out ignored);
        }
        internal bool Stop() {
            string ignored; return Stop(out ignored);
        }
        /// <summary>
        /// ReleaseAll re-enters the gate this permit already holds. The list copy allows removal
        /// during the loop. It returns at the first guardian still alive, leaving later leases in
        /// place.
        /// </summary>
        internal bool Stop(out string reason) {
            using (Operation permit = BeginOperation()) {
                if (!ReleaseAll(out reason)) return false;
                foreach (Entry entry in new List<Entry>(leases.Values)) {
                    RequestGuardExit(entry);
                    if (GuardAlive(entry)) {
                        entry.Pending = true; reason = "guardian-exit-pending"; return false;
                    }
                    CloseSettled(entry); leases.Remove(entry.Pid);
                }
                return true;
            }
        }
        /// <summary>
        /// Static sweep over all stored receipts, serialised by orphanRecoveryGate. It skips
        /// receipts owned by this live process and neutral receipts whose target and owner are both
        /// alive. The rest are restored or removed under per-receipt budgets. It returns false if
        /// any receipt remains unsettled or the store cannot be read.
        /// </summary>
        internal static bool Recover(out string reason) {
            lock (orphanRecoveryGate) {
            reason = null;
            long now = AutoCores.NowTicks;
            // Read failures are budgeted globally: reads stop after 3 failures, and between
            // failures they wait out the 4 s or 8 s backoff.
            if (orphanReadFailures >= 3 || now < orphanReadNext) {
                if (orphanReadFailures >= 3) RecoveryAttemptTrace.Exhausted(null);
                else RecoveryAttemptTrace.DeferredFor(TimeSpan.FromTicks(orphanReadNext - now));
                reason = "receipt-read-budget-or-backoff; recovery retained";
                return false;
            }
            List<GameAffinityJobRecord> records;
            if (!GameAffinityJobReceiptStore.Read(out records)) {
                orphanReadFailures++;
                orphanReadNext = now + TimeSpan.FromSeconds(4 * orphanReadFailures).Ticks;
                // The schedule gets the next attempt as UTC ticks: now plus the remaining
                // monotonic delay.
                RecoveryAttemptTrace.FailureSchedule(
                    orphanReadFailures, 3, DateTime.UtcNow.Ticks + orphanReadNext - now);
                Logger.Warn("游戏亲和性遗留回执读取失败=" + orphanReadFailures + "/" + 3 +
                    "；保留恢复状态");
                reason = "receipt-unreadable"; return false;
            }
            int currentPid;
            using (Process current = Process.GetCurrentProcess()) currentPid = current.Id;
            bool ok = true;
            foreach (GameAffinityJobRecord record in records) {
                // Probe yields IdentityGone when that exact pid and birth has exited, and
                // IdentityMatch when it is alive. Any other value is treated as unreadable.
                int targetProbe = GameAffinityJobNative.Probe(record.Pid, record.Birth);
                int ownerProbe = GameAffinityJobNative.Probe(record.OwnerPid, record.OwnerBirth);
                // A neutral receipt whose exact target has exited is handled even while its owner
                // lives. Otherwise a receipt stays with an owner that is still running, or whose
                // state cannot be read.
                bool neutralTarget = record.Phase == "neutral" && targetProbe == Native.IdentityGone;
                bool ownerGone = ownerProbe == Native.IdentityGone;
                bool ownerPending = !neutralTarget && !ownerGone;
                // Persist a neutral receipt after the exact game exits;
                // otherwise a restart could reapply stale affinity to
                // that game's same-PID successor.
                if (!ownerPending ||
                        (record.Phase != "neutral" && (record.OwnerPid != currentPid || ownerProbe != Native.IdentityMatch))) {
                        string budgetKey = record.Name;
                        OrphanRecoveryBudget budget;
                        // A budget first seen after the owner has already exited starts with that
                        // exit recorded, so it is not reset a second time.
                        if (!orphanRecovery.TryGetValue(budgetKey, out budget))
                            orphanRecovery[budgetKey] = budget = new OrphanRecoveryBudget { OwnerExitObserved = ownerProbe == Native.IdentityGone };
                        // The first observed owner exit restarts the counts, since the receipt has
                        // just become recoverable.
                        if (ownerProbe == Native.IdentityGone && !budget.OwnerExitObserved) {
                            budget.OwnerExitObserved = true;
                            budget.Failures = 0;
                            budget.OrderingObservations = 0;
                            budget.Next = 0;
                        }
                        if (targetProbe == Native.IdentityGone && !budget.ExitPhase) {
                            // Each newly exited target incarnation gets its own
                            // full budget.
                            budget.ExitPhase = true;
                            budget.Failures = 0;
                            budget.OrderingObservations = 0;
                            budget.Next = 0;
                        }
                        // Exhausted budgets are reported and skipped on every sweep. Backoff only
                        // defers.
                        if (budget.Failures >= 3 || budget.OrderingObservations >= GameAffinityJobRecord.RecoveryOrderingObservationLimit || now < budget.Next) {
                            if (budget.Failures >= 3 || budget.OrderingObservations >= GameAffinityJobRecord.RecoveryOrderingObservationLimit) {
                                ReportOrphanExhausted(record, budget);
                            } else {
                                RecoveryAttemptTrace.DeferredFor(TimeSpan.FromTicks(budget.Next - now));
                            }
                            ok = false;
                            reason = "orphan-recovery-budget-or-backoff; receipt retained";
                            continue;
                        }
                        // A live previous owner counts as an ordering observation spaced 30 s
                        // apart, and only the first and final observations are logged.
                        if (ownerPending) {
                            ok = false;
                            reason = ownerProbe == Native.IdentityMatch
                                ? "previous-owner-live"
                                : "previous-owner-unreadable";
                            if (ownerProbe == Native.IdentityMatch) {
                                budget.OrderingObservations++;
                                budget.Next = AutoCores.NowTicks + TimeSpan.FromSeconds(30).Ticks;
                                if (budget.OrderingObservations >= GameAffinityJobRecord.RecoveryOrderingObservationLimit) {
                                    ReportOrphanExhausted(record, budget);
                                } else {
                                    RecoveryAttemptTrace.DeferredFor(TimeSpan.FromTicks(budget.Next - AutoCores.NowTicks));
                                }
                                if (budget.OrderingObservations == 1 ||
                                        budget.OrderingObservations == GameAffinityJobRecord.RecoveryOrderingObservationLimit) {
                                    Logger.Warn("游戏亲和性遗留所有者顺序：回执=" + record.Name +
                                        " 观测=" + budget.OrderingObservations + "/" + GameAffinityJobRecord.RecoveryOrderingObservationLimit +
                                        " 原因=" + reason +
                                        (budget.OrderingObservations == GameAffinityJobRecord.RecoveryOrderingObservationLimit
                                            ? "；已停止主动尝试，保留回执和句柄" : ""));
                                }
                            } else {
                                // Unreadable ownership is a finite failure. Still
                                // throttle it and retain the receipt for later attempts.
                                budget.Failures++;
                                // Example: unreadable ownership waits 4 s after the first failure
                                // and 8 s after the second; the third failure exhausts the budget.
                                budget.Next = AutoCores.NowTicks + TimeSpan.FromSeconds(4 * budget.Failures).Ticks;
                                if (budget.Failures >= 3)
                                    ReportOrphanExhausted(record, budget);
                                else
                                    RecoveryAttemptTrace.DeferredFor(TimeSpan.FromTicks(budget.Next - AutoCores.NowTicks));
                                Logger.Warn("游戏亲和性遗留所有者身份：回执=" + record.Name +
                                    " 失败详情=" + budget.Failures + "/3 原因=" + reason +
                                    (budget.Failures >= 3 ? "；已停止主动尝试，保留回执和句柄" : ""));
                            }
                            continue;
                        }
                        bool recovered;
                        string recordReason;
                        try {
                            // An exception becomes a failure reason, so one bad receipt does not
                            // stop the sweep over the others.
                            recovered = RecoverRecord(record, targetProbe, budget, out recordReason);
                        } catch (Exception ex) {
                            recovered = false;
                            recordReason = "recovery-exception:" + ex.GetType().Name;
                        }
                        // Pending thread restores or operations count as ordering
                        // observations; other failures use the failure budget.
                        if (!recovered) {
                            if (recordReason == "thread-recovery-pending" ||
                                    recordReason == "recovery-operation-pending") {
                                ok = false;
                                reason = recordReason;
                                // budget.Next is not advanced here, so the next sweep retries this
                                // receipt right away.
                                budget.OrderingObservations++;
                                if (budget.OrderingObservations >= GameAffinityJobRecord.RecoveryOrderingObservationLimit) {
                                    ReportOrphanExhausted(record, budget);
                                } else {
                                    RecoveryAttemptTrace.DeferredFor(TimeSpan.FromSeconds(1));
                                }
                                if (budget.OrderingObservations == 1 ||
                                        budget.OrderingObservations == GameAffinityJobRecord.RecoveryOrderingObservationLimit) {
                                    Logger.Warn("游戏亲和性遗留顺序检查：回执=" + record.Name +
                                        " 观测=" + budget.OrderingObservations + "/" + GameAffinityJobRecord.RecoveryOrderingObservationLimit +
                                        " 原因=" + reason +
                                        (budget.OrderingObservations == GameAffinityJobRecord.RecoveryOrderingObservationLimit
                                            ? "；已停止主动尝试，保留回执和句柄" : ""));
                                }
                                continue;
                            }
                        }
                        if (!recovered) {
                            // Other failures advance the failure budget with the same 4 s and 8 s
                            // backoff, ending at 3.
                            ok = false; reason = recordReason; budget.Failures++;
                            budget.Next = AutoCores.NowTicks + TimeSpan.FromSeconds(4 * budget.Failures).Ticks;
                            if (budget.Failures >= 3) ReportOrphanExhausted(record, budget);
                            else {
                                RecoveryAttemptTrace.DeferredFor(TimeSpan.FromTicks(budget.Next - AutoCores.NowTicks));
                            }
                            Logger.Warn("游戏亲和性遗留恢复：回执=" + record.Name +
                                " 失败详情=" + budget.Failures + "/3 原因=" + reason +
                                (budget.Failures >= 3 ? "；已停止主动尝试，保留回执" : ""));
                        }
                }
            }
            return ok; }
        }
        /// <summary>
        /// Once exhausted, only a newly seen target or owner exit would reset this budget in
        /// Recover. The callback reports whether such an exit has happened, and is null when both
        /// exits were already recorded.
        /// </summary>
        private static void ReportOrphanExhausted(GameAffinityJobRecord record,
            OrphanRecoveryBudget budget) {
            RecoveryAttemptTrace.Exhausted(
                budget.ExitPhase && budget.OwnerExitObserved ? null :
                new Func<bool>(() => (!budget.ExitPhase &&
                        GameAffinityJobNative.Probe(record.Pid, record.Birth) == Native.IdentityGone) ||
                    (!budget.OwnerExitObserved &&
                        GameAffinityJobNative.Probe(
                        record.OwnerPid, record.OwnerBirth) == Native.IdentityGone)));
        }
        /// <summary>
        /// Handles one orphan receipt. A neutral receipt for a gone target is deleted. A live
        /// target needs thread recovery confirmed finished. The job is opened by name, and a
        /// missing job lets the receipt be dropped unless it is armed for a live target. Otherwise
        /// the job is restored inside the operation and the receipt is written back as neutral.
        /// </summary>
        private static bool RecoverRecord(GameAffinityJobRecord record, int targetProbe,
                OrphanRecoveryBudget budget, out string reason) {
            reason = null;
            if (record.Phase == "neutral" && targetProbe == Native.IdentityGone) {
                // A stale neutral receipt for an exited target is simply removed.
                if (GameAffinityJobReceiptStore.Remove(record.Name)) {
                    CloseRecoveredOrphan(budget);
                    return true;
                }
                reason = "receipt-remove"; return false;
            }
            if (targetProbe != Native.IdentityGone) {
                bool restorePending;
                if (!record.TryThreadRecoveryPending(out restorePending)) {
                    reason = "thread-recovery-unconfirmed"; return false;
                }
                if (restorePending) {
                    // Terminal sweep cannot signal the worker; it must leave
                    // the receipt pending for the next normal worker/startup.
                    reason = "thread-recovery-pending"; return false;
                }
            }
            // The job handle is cached in the budget, so later sweeps reuse it instead of
            // reopening by name.
            if (budget.Job == IntPtr.Zero) budget.Job = GameAffinityJobNative.Open(record.Name);
            nint job = budget.Job;
            // The error must be read right after the open attempt; later calls could overwrite it.
            int openError = job == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
            if (job == IntPtr.Zero) {
                // A job that no longer exists cannot hold the receipted masks.
                // An armed receipt for a live target is retained.
                if (openError == 2 && (record.Phase != "armed" || targetProbe == Native.IdentityGone)) {
                    if (GameAffinityJobReceiptStore.Remove(record.Name)) {
                        CloseRecoveredOrphan(budget);
                        return true;
                    }
                    reason = "receipt-remove"; return false;
                }
                // Any other open failure, or an armed receipt for a live target whose job is
                // missing, is kept.
                reason = "job-handle-lost; game-exit-required";
                return false;
            }
            nint process = budget.Process;
            bool recovered = false;
            try {
                // A process handle is needed only for a live target. For a gone target, zero is
                // passed to RestoreRecord instead.
                if (targetProbe != Native.IdentityGone) {
                    if (process == IntPtr.Zero) process = budget.Process = GameAffinityJobNative.OpenRestore(record.Pid, record.Birth);
                    if (process == IntPtr.Zero) { reason = "recovery-process-access"; return false; }
                }
                string plannedFailure = null;
                bool inProgress;
                // Same steps as the in-lease recovery, except that for a gone target the neutral
                // receipt is also deleted. The neutral save comes before the delete, so a failed
                // delete still leaves a neutral receipt.
                bool planned = GameAffinityJobOperation.Run(record, delegate() {
                    GameAffinityJobRecord live;
                    if (!GameAffinityJobReceiptStore.Find(record.Name, out live)) {
                        plannedFailure = "receipt-unreadable"; return false;
                    }
                    if (live == null) {
                        if (targetProbe != Native.IdentityGone) return GameAffinityJobNative.VerifyNeutral(job, out plannedFailure);
                        return GameAffinityJobNative.ClearForGoneTarget(job, out plannedFailure);
                    }
                    if (!record.SameScope(live)) {
                        plannedFailure = "receipt-scope-changed"; return false;
                    }
                    if (targetProbe != Native.IdentityGone) {
                        bool restorePending;
                        if (!live.TryThreadRecoveryPending(out restorePending)) {
                            plannedFailure = "thread-recovery-unconfirmed"; return false;
                        }
                        if (restorePending) {
                            plannedFailure = "thread-recovery-pending"; return false;
                        }
                    }
                    bool restored = GameAffinityJobNative.RestoreRecord(
                        live, job, targetProbe == Native.IdentityGone ? IntPtr.Zero : process,
                        out plannedFailure);
                    if (!restored) return false;
                    live.Phase = "neutral";
                    if (!GameAffinityJobReceiptStore.Save(live)) {
                        plannedFailure = "receipt-neutral"; return false;
                    }
                    if (targetProbe == Native.IdentityGone && !GameAffinityJobReceiptStore.Remove(live.Name)) {
                        plannedFailure = "receipt-remove";
                        return false;
                    }
                    return true;
                }, out inProgress);
                // A reason reported by the delegate takes precedence. A failure without one is
                // labelled pending or unconfirmed from inProgress.
                reason = plannedFailure ?? (planned ? null
                    : (inProgress ? "recovery-operation-pending" : "recovery-operation-unconfirmed"));
                if (planned) {
                    recovered = true;
                    return true;
                }
                return false;
            }
            finally {
                // Handles are closed only after success. A failure keeps them cached in the budget
                // for the next sweep.
                if (recovered) CloseRecoveredOrphan(budget);
            }
        }
        /// <summary>
        /// Closes and zeroes the cached handles, so a repeat call does nothing.
        /// </summary>
        private static void CloseRecoveredOrphan(OrphanRecoveryBudget budget) {
            if (budget.Process != IntPtr.Zero) { Native.CloseHandle(budget.Process); budget.Process = IntPtr.Zero; }
            if (budget.Job != IntPtr.Zero) { Native.CloseHandle(budget.Job); budget.Job = IntPtr.Zero; }
        }
    }
}
