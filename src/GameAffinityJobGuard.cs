/*
 * Runs a helper process mode: when started with a marker argument plus seven identity arguments,
 * it checks them against a stored receipt, opens the owner process, the target process and a named
 * job, and then serves a line protocol on stdin/stdout. APPLY commands re-read the receipt,
 * require the "armed" phase and apply the mask under a per-job operation mutex. CLEAR, and any
 * failed apply, run Settle, which restores the record and marks it neutral, or removes it once the
 * target has exited. When the loop ends, settling is retried with backoff across target exit; if
 * that budget runs out, the process sleeps forever so its handles stay open. Receipts are
 * newline-separated, pipe-delimited rows capped at 256 with unique names, and every access goes
 * through one named mutex.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace PaviseApp {
    // Internal same-executable broker. It owns a private job only while receipted.
    internal static class GameAffinityJobGuard {
        /// <summary>
        /// Settled ends retrying with success; OrderingWait means settling was blocked only by
        /// pending thread recovery or a busy operation mutex and has its own budget at a fixed
        /// delay; Failed counts toward the three-failure budget.
        /// </summary>
        internal enum RecoveryOutcome { Settled, OrderingWait, Failed }

        /// <summary>
        /// Must be the first command-line token; for any other first token TryHandleArgs returns
        /// false so normal startup can continue.
        /// </summary>
        internal const string Argument = "--game-affinity-job-guard";

        /// <summary>
        /// Returns true whenever the marker is present, even on failure, and reports the outcome
        /// through Environment.ExitCode and ERR lines instead.
        /// </summary>
        internal static bool TryHandleArgs(string[] args) {
            if (args == null || args.Length == 0 || args[0] != Argument) return false;
            // Preset to failure so every early return below exits with 1.
            Environment.ExitCode = 1;
            int ownerPid, pid; long ownerBirth, birth; ulong orig, desired;
            // Layout: owner pid and birth, target pid and birth, original and desired masks, then
            // the job name, which must embed the target pid and birth. Pids must exceed 4 (so pid
            // 4 fails and pid 5 passes), and births and masks must be nonzero. Bad arguments exit
            // with 1 and write no reply.
            if (args.Length != 8 || !int.TryParse(args[1], out ownerPid) || ownerPid <= 4 ||
                !long.TryParse(args[2], out ownerBirth) || ownerBirth <= 0 ||
                !int.TryParse(args[3], out pid) || pid <= 4 ||
                !long.TryParse(args[4], out birth) || birth <= 0 ||
                !ulong.TryParse(args[5], out orig) || orig == 0 ||
                !ulong.TryParse(args[6], out desired) || desired == 0 ||
                !GameAffinityJobRecord.ValidName(args[7], pid, birth)) return true;
            IntPtr owner = IntPtr.Zero, target = IntPtr.Zero, job = IntPtr.Zero;
            try {
                // Both streams are rewrapped as UTF-8 without a BOM, and output is auto-flushed,
                // so each reply line leaves at once.
                Console.SetIn(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false), false));
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
                GameAffinityJobRecord rec;
                // The receipt must already hold this exact name, owner and target identity, with
                // the same masks as the arguments, before any handle is opened.
                if (!Find(args[7], ownerPid, ownerBirth, pid, birth, out rec) || rec.Original != orig || rec.Desired != desired) { Reply("ERR guardian-receipt-mismatch"); return true; }
                owner = GameAffinityJobNative.OpenIdentity(ownerPid, ownerBirth);
                if (owner == IntPtr.Zero) { Reply("ERR guardian-owner-identity"); return true; }
                target = GameAffinityJobNative.OpenTarget(rec.Pid, rec.Birth);
                if (target == IntPtr.Zero) { Reply("ERR guardian-target-identity-or-access"); return true; }
                job = GameAffinityJobNative.Open(rec.Name);
                if (job == IntPtr.Zero) { Reply("ERR guardian-job-open"); return true; }
                string jobError; uint flags; ulong jobMask;
                if (!GameAffinityJobNative.Inspect(job, out flags, out jobMask, out jobError)) { Reply("ERR guardian-job-inspect:" + jobError); return true; }
                Environment.ExitCode = Run(owner, target, job, rec) ? 0 : 1;
            } catch (Exception ex) {
                Environment.ExitCode = 1;
                // Writing the reply can itself throw if stdout is broken, so that is swallowed to
                // keep the exit code.
                try { Reply("ERR guardian-start:" + ex.GetType().Name); } catch { }
            } finally {
                // Any prefix of the three handles may be open, because a failure can occur between
                // opens, so each is checked for zero.
                if (job != IntPtr.Zero) Native.CloseHandle(job);
                if (target != IntPtr.Zero) Native.CloseHandle(target);
                if (owner != IntPtr.Zero) Native.CloseHandle(owner);
            }
            return true;
        }

        /// <summary>
        /// Returns false both when the store cannot be read and when no row matches all five
        /// identity fields; rec is null in both cases.
        /// </summary>
        private static bool Find(string name, int ownerPid, long ownerBirth, int pid, long birth, out GameAffinityJobRecord rec) {
            rec = null; List<GameAffinityJobRecord> rows;
            if (!GameAffinityJobReceiptStore.Read(out rows)) return false;
            foreach (var item in rows) if (item.Name == name && item.OwnerPid == ownerPid && item.OwnerBirth == ownerBirth && item.Pid == pid && item.Birth == birth) { rec = item; return true; }
            return false;
        }

        /// <summary>
        /// Runs SettleLocked under the job's operation mutex. SettleLocked's own reason wins.
        /// Otherwise, a 3-second lock timeout yields "recovery-operation-pending" and any other
        /// unproven result yields "recovery-operation-unconfirmed".
        /// </summary>
        private static bool Settle(IntPtr target, IntPtr job, GameAffinityJobRecord rec, out string why) {
            string failure = null;
            bool contended;
            bool proven = GameAffinityJobOperation.Run(rec, () => SettleLocked(target, job, rec, out failure), out contended);
            why = failure ?? (proven ? null : (contended ? "recovery-operation-pending" : "recovery-operation-unconfirmed"));
            return proven;
        }

        /// <summary>
        /// Reloads the receipt by name. An unreadable store fails. A missing receipt means only the
        /// job needs checking: it is verified neutral unless the target has signalled exit, in
        /// which case it is cleared. A receipt with a different identity fails. Otherwise
        /// restoration proceeds.
        /// </summary>
        private static bool SettleLocked(IntPtr target, IntPtr job, GameAffinityJobRecord rec, out string why) {
            GameAffinityJobRecord latest;
            if (!GameAffinityJobReceiptStore.Find(rec.Name, out latest)) { why = "receipt-unreadable"; return false; }
            if (latest == null) return Native.WaitForSingleObject(target, 0) != Native.WAIT_OBJECT_0
                ? GameAffinityJobNative.VerifyNeutral(job, out why)
                : GameAffinityJobNative.ClearForGoneTarget(job, out why);
            if (!rec.SameScope(latest)) { why = "receipt-scope-changed"; return false; }
            // Only the local copy is replaced, picking up the freshest phase and thread root; the
            // caller's record is not changed.
            rec = latest;
            uint wait = Native.WaitForSingleObject(target, 0);
            // While the target is alive, an armed receipt with a thread recovery root must show no
            // recovery debt before restoring. Failing to check also blocks.
            if (wait == Native.WAIT_TIMEOUT) {
                bool pending;
                if (!rec.TryThreadRecoveryPending(out pending)) { why = "thread-recovery-unconfirmed"; return false; }
                if (pending) { why = "thread-recovery-pending"; return false; }
            }
            // Restores whether the target is alive or has exited; any other wait result, such as a
            // failed wait, is reported as unreadable.
            if (wait == Native.WAIT_TIMEOUT || wait == Native.WAIT_OBJECT_0) {
                if (!GameAffinityJobNative.RestoreRecord(rec, job, target, out why)) return false;
                rec.Phase = "neutral";
                // The neutral phase is saved before removal, so a failure after this point leaves
                // a neutral receipt rather than an armed one.
                if (!GameAffinityJobReceiptStore.Save(rec)) { why = "receipt-neutral"; return false; }
                // The receipt is dropped only if the target has exited by now; a live target keeps
                // its neutral receipt.
                if (Native.WaitForSingleObject(target, 0) == Native.WAIT_OBJECT_0 && !GameAffinityJobReceiptStore.Remove(rec.Name)) { why = "receipt-remove"; return false; }
                return true;
            }
            why = "restore-process-unreadable";
            return false;
        }

        /// <summary>
        /// Writes one protocol line and flushes it immediately.
        /// </summary>
        private static void Reply(string text) { Console.WriteLine(text); Console.Out.Flush(); }

        /// <summary>
        /// Makes at most three settle attempts with waits of 500 then 1000 ms between them and none
        /// after the last, so the 30000 cap is never reached here. A throwing settle counts as
        /// failure, and a throwing wait falls back to Thread.Sleep.
        /// </summary>
        internal static bool RetainRecoveryUntilSettled(Func<bool> settle, Action<int> wait) {
            const int maxAttempts = 3;
            int delay = 500;
            for (int attempt = 1; attempt <= maxAttempts; attempt++) {
                bool proved = false;
                try { proved = settle(); } catch { proved = false; }
                if (proved) return true;
                if (attempt == maxAttempts) break;
                try { wait(delay); } catch { Thread.Sleep(delay); }
                delay = Math.Min(30000, delay * 2);
            }
            return false;
        }

        /// <summary>
        /// Maps a bool settle onto Settled or Failed, so OrderingWait never occurs and only the
        /// three-failure budget applies.
        /// </summary>
        internal static bool RetainRecoveryAcrossTargetExit(Func<bool> settle, Action<int> wait, Func<bool> targetGone, Func<bool> waitForTargetExit, int initialDelay) {
            return RetainRecoveryAcrossTargetExitTyped(() => settle() ? RecoveryOutcome.Settled : RecoveryOutcome.Failed, wait, targetGone, waitForTargetExit, initialDelay);
        }
        /// <summary>
        /// Works in a live phase and an orphaned phase (target exited). Each phase allows three
        /// Failed results with the delay doubling from initialDelay (500, then 1000, then stop) or
        /// RecoveryOrderingObservationLimit OrderingWait results. When the live budget runs out, it
        /// blocks on waitForTargetExit and, if the target really exited, restarts in the orphaned
        /// phase. Exhausting the orphaned budget, or an exit wait that fails, returns false.
        /// </summary>
        internal static bool RetainRecoveryAcrossTargetExitTyped(Func<RecoveryOutcome> settle, Action<int> wait, Func<bool> targetGone, Func<bool> waitForTargetExit, int initialDelay) {
            bool orphaned = false;
            try { orphaned = targetGone(); } catch { orphaned = false; }
            int failures = 0, observations = 0;
            int delay = initialDelay;
            while (true) {
                bool goneBefore = orphaned;
                if (!orphaned) { try { goneBefore = targetGone(); } catch { goneBefore = false; } }
                // Seeing the exit during the loop also resets the counters, so the orphaned phase
                // gets its full budget.
                if (!orphaned && goneBefore) { orphaned = true; failures = 0; observations = 0; delay = initialDelay; }
                RecoveryOutcome outcome = RecoveryOutcome.Failed;
                try { outcome = settle(); } catch { outcome = RecoveryOutcome.Failed; }
                if (outcome == RecoveryOutcome.Settled) return true;
                if (outcome == RecoveryOutcome.OrderingWait) {
                    observations++;
                    if (observations < GameAffinityJobRecord.RecoveryOrderingObservationLimit) {
                        // Ordering waits use the fixed initial delay, with no doubling and no
                        // failure count. At 120 observations and 500 ms, that is roughly a minute
                        // of waiting.
                        try { wait(initialDelay); } catch { Thread.Sleep(initialDelay); }
                        continue;
                    }
                    Logger.Warn("守护恢复顺序预算已耗尽，观测次数=" + observations + "；保留原所有权，停止主动尝试");
                } else {
                    failures++;
                    Logger.Warn("守护恢复：阶段=" + (orphaned ? "target-exit" : "live") + " 尝试=" + failures + "/3；保留原所有权");
                }
                // Reached when either the failure or the observation budget is exactly used up.
                if (failures >= 3 || observations >= GameAffinityJobRecord.RecoveryOrderingObservationLimit) {
                    if (orphaned) return false;
                    bool gone = false;
                    try { gone = waitForTargetExit(); } catch { gone = false; }
                    if (!gone) return false;
                    orphaned = true; failures = 0; observations = 0; delay = initialDelay;
                } else {
                    try { wait(delay); } catch { Thread.Sleep(delay); }
                    delay *= 2;
                }
            }
        }

        /// <summary>
        /// Waits up to delay ms but wakes early when the target exits, so the next settle runs
        /// promptly. If the target already looks gone, or the wait fails, a plain sleep keeps the
        /// retry from spinning.
        /// </summary>
        private static void WaitForRecovery(IntPtr target, int delay) {
            if (!GameAffinityJobNative.Alive(target)) { Thread.Sleep(delay); return; }
            switch (Native.WaitForSingleObject(target, (uint)delay)) {
            case Native.WAIT_OBJECT_0:
            case Native.WAIT_TIMEOUT: break;
            default: Thread.Sleep(delay); break;
            }
        }

        /// <summary>
        /// A background reader feeds lines into a queue bounded at 8. A line over 128 characters, a
        /// full queue, end of input or a read error completes adding, which the loop treats as
        /// losing the owner. The loop polls every 250 ms and ends when the owner or target dies.
        /// Whenever Run returns, it returns true.
        /// </summary>
        private static bool Run(IntPtr ownerProcess, IntPtr target, IntPtr job, GameAffinityJobRecord rec) {
            BlockingCollection<string> commands = new BlockingCollection<string>(8);
            Thread reader = new Thread(() => { try { string text; while ((text = Console.ReadLine()) != null) { if (text.Length > 128 || !commands.TryAdd(text)) break; } } catch { } finally { commands.CompleteAdding(); } }) { IsBackground = true };
            reader.Start();
            bool failed = false;
            try {
                // Sent only after the receipt, handles and job have all been validated.
                Reply("READY");
                while (GameAffinityJobNative.Alive(ownerProcess) && GameAffinityJobNative.Alive(target)) {
                    if (commands.IsAddingCompleted) break;
                    string line; if (!commands.TryTake(out line, 250)) continue;
                    // Rechecked after dequeuing so a command that arrives just as the owner exits
                    // is not acted on.
                    if (!GameAffinityJobNative.Alive(ownerProcess) || commands.IsAddingCompleted) break;
                    // A failed CLEAR sets failed, which makes the next APPLY be refused and end
                    // the session; a successful CLEAR resets it.
                    if (line == "CLEAR") { failed = !Settle(target, job, rec, out line); Reply(failed ? "ERR " + line : "OK"); continue; }
                    string[] p = line.Split(' ');
                    bool overrideThreads = p.Length == 4 && p[3] == "override";
                    ulong desired, original;
                    // Accepted forms are "APPLY desired original" and "APPLY desired original
                    // override", with nonzero decimal masks. Any other line gets one ERR and ends
                    // the loop, which leads into final recovery.
                    if ((p.Length != 3 && !overrideThreads) || p[0] != "APPLY" || failed || !ulong.TryParse(p[1], out desired) || desired == 0 || !ulong.TryParse(p[2], out original) || original == 0) {
                        Reply("ERR invalid-command-or-recovery-pending"); break;
                    }
                    GameAffinityJobRecord latest;
                    // Before every APPLY the stored receipt must be armed and carry the same masks
                    // as the command.
                    if (!Find(rec.Name, rec.OwnerPid, rec.OwnerBirth, rec.Pid, rec.Birth, out latest) || latest.Phase != "armed" || latest.Desired != desired || latest.Original != original) { Reply("ERR receipt-not-armed"); break; }
                    rec = latest;
                    string applyFailure = null;
                    // The owner is checked again inside the operation lock, so nothing is applied
                    // for an owner that left while this was waiting for the lock.
                    bool applied = GameAffinityJobOperation.Run(rec, () => {
                        if (!GameAffinityJobNative.Alive(ownerProcess) || commands.IsAddingCompleted) {
                            applyFailure = "forward-owner-lost"; return false;
                        }
                        return GameAffinityJobNative.Apply(job, target, rec.Birth, rec.Desired, overrideThreads, out applyFailure);
                    });
                    // Lock contention or a lock error without a specific message is reported as
                    // "apply-operation-pending".
                    string failure = applyFailure ?? (applied ? null : "apply-operation-pending");
                    if (applied) Reply("OK");
                    else {
                        string applyFailureText = failure;
                        // A failed apply is settled at once. The reply carries the apply reason
                        // plus the recovery reason only when settling also failed, for example
                        // "ERR forward-owner-lost; recovery=thread-recovery-pending".
                        failed = !Settle(target, job, rec, out failure); Reply("ERR " + applyFailureText + (failed ? "; recovery=" + failure : "")); }
                }
            } catch { } finally {
                // Runs on every loop exit, including exceptions. Only thread-recovery-pending and
                // recovery-operation-pending count as ordering waits. Exit is probed with a zero
                // timeout, while the exit wait is infinite.
                if (!RetainRecoveryAcrossTargetExitTyped(delegate {
                        string why;
                        return Settle(target, job, rec, out why) ? RecoveryOutcome.Settled :
                            (why == "thread-recovery-pending" || why == "recovery-operation-pending" ? RecoveryOutcome.OrderingWait : RecoveryOutcome.Failed);
                    }, delegate(int waitDelay) { WaitForRecovery(target, waitDelay); },
                    delegate { return Native.WaitForSingleObject(target, 0) == Native.WAIT_OBJECT_0; },
                    delegate { return Native.WaitForSingleObject(target, Native.INFINITE) == Native.WAIT_OBJECT_0; }, 500)) {
                    Logger.Warn("游戏亲和性守护恢复预算已耗尽，保留所有权，不再主动尝试");
                    Thread.Sleep(Timeout.Infinite); // Keep the job/token alive until the OS reaps this guardian.
                }
            }
            return true;
        }
    }

    /// <summary>
    /// One receipt row; Phase is one of prepared, armed or neutral.
    /// </summary>
    internal sealed class GameAffinityJobRecord {
        /// <summary>
        /// Per-phase cap on OrderingWait results in the guardian's final recovery.
        /// </summary>
        internal const int RecoveryOrderingObservationLimit = 120;
        internal string Name, Phase;
        internal string ThreadRecoveryRoot;
        internal int Pid, OwnerPid;
        internal long Birth, OwnerBirth;
        internal ulong Original, Desired;
        /// <summary>
        /// Fields in order: name, pid, birth, original, desired, phase, owner pid, owner birth, and
        /// Base64 of the UTF-8 root. A null root encodes as an empty field, so the output always
        /// has nine fields.
        /// </summary>
        internal string Encode() { return string.Join("|", new [] { Name, Pid.ToString(CultureInfo.InvariantCulture), Birth.ToString(CultureInfo.InvariantCulture), Original.ToString(CultureInfo.InvariantCulture), Desired.ToString(CultureInfo.InvariantCulture), Phase, OwnerPid.ToString(CultureInfo.InvariantCulture), OwnerBirth.ToString(CultureInfo.InvariantCulture), Convert.ToBase64String(Encoding.UTF8.GetBytes(ThreadRecoveryRoot ?? "")) }); }
        /// <summary>
        /// Rows with ten or more fields are skipped by the store instead of failing the read. They
        /// vanish on the next write, because only parsed rows are re-encoded.
        /// </summary>
        internal static bool RetiredFormat(string line) { return line != null && line.Split('|').Length >= 10; }
        /// <summary>
        /// Expects the fixed prefix, a 32-digit non-empty GUID in "N" form, then ".pid.birth". For
        /// pid 1234 and birth 5, the suffix is 39 characters ending in ".1234.5".
        /// </summary>
        internal static bool ValidName(string name, int pid, long birth) {
            if (name == null || !name.StartsWith("Local\\Pavise.GameAffinity.V1.", StringComparison.Ordinal)) return false;
            string suffix = name.Substring("Local\\Pavise.GameAffinity.V1.".Length);
            string identity = "." + pid.ToString(CultureInfo.InvariantCulture) + "." + birth.ToString(CultureInfo.InvariantCulture);
            Guid g;
            return suffix.Length == 32 + identity.Length && suffix.EndsWith(identity, StringComparison.Ordinal) &&
                Guid.TryParseExact(suffix.Substring(0, 32), "N", out g) && g != Guid.Empty;
        }
        /// <summary>
        /// Returns null on any bad field, using the same bounds as the command line. Eight fields
        /// mean no root. A non-empty root must be rooted and already equal to its full path, so a
        /// path containing ".." is rejected. Invalid Base64 also gives null.
        /// </summary>
        internal static GameAffinityJobRecord Parse(string line) {
            string[] p = line.Split('|'); GameAffinityJobRecord r = new GameAffinityJobRecord();
            if ((p.Length != 8 && p.Length != 9) ||
                !int.TryParse(p[1], out r.Pid) || r.Pid <= 4 || !long.TryParse(p[2], out r.Birth) || r.Birth <= 0 ||
                !ulong.TryParse(p[3], out r.Original) || r.Original == 0 || !ulong.TryParse(p[4], out r.Desired) || r.Desired == 0 || !int.TryParse(p[6], out r.OwnerPid) || r.OwnerPid <= 4 || !long.TryParse(p[7], out r.OwnerBirth) || r.OwnerBirth <= 0 ||
                !ValidName(p[0], r.Pid, r.Birth) || (p[5] != "prepared" && p[5] != "armed" && p[5] != "neutral")) return null;
            r.Name = p[0]; r.Phase = p[5];
            try {
                r.ThreadRecoveryRoot = p.Length >= 9 ? Encoding.UTF8.GetString(Convert.FromBase64String(p[8])) : "";
                if (r.ThreadRecoveryRoot.Length > 0 && (!Path.IsPathRooted(r.ThreadRecoveryRoot) ||
                    Path.GetFullPath(r.ThreadRecoveryRoot) != r.ThreadRecoveryRoot)) return null;
            } catch { return null; }
            return r;
        }
        /// <summary>
        /// Treats an unconfirmed check as pending.
        /// </summary>
        internal bool ThreadRecoveryPending() { bool p; return TryThreadRecoveryPending(out p) ? p : true; }
        /// <summary>
        /// Returns false only when a check was needed and failed. Records that are not armed, or
        /// have no root, report not pending without consulting the store.
        /// </summary>
        internal bool TryThreadRecoveryPending(out bool pending) {
            pending = false;
            return Phase != "armed" || string.IsNullOrEmpty(ThreadRecoveryRoot) || HardThreadFileStore.TryCanonicalRootHasRecoveryDebt(ThreadRecoveryRoot, out pending);
        }
        /// <summary>
        /// Compares identity only, ignoring phase, masks and root, so a record whose phase changed
        /// is still the same scope.
        /// </summary>
        internal bool SameScope(GameAffinityJobRecord other) {
            return other != null && Name == other.Name && Pid == other.Pid && Birth == other.Birth && OwnerPid == other.OwnerPid && OwnerBirth == other.OwnerBirth;
        }
    }

    internal static class GameAffinityJobReceiptStore {
        /// <summary>
        /// Local\ scopes this mutex to the current session, serializing all receipt access by
        /// processes in it.
        /// </summary>
        private const string MutexName = @"Local\Pavise.GameAffinity.ReceiptWriter.V1";
        /// <summary>
        /// Waits up to 3 seconds for the mutex, treating an abandoned mutex as owned. Any
        /// unparseable row, duplicate name, more than 256 rows, missing setting or exception fails
        /// the whole access. Writes re-encode every row, save durably, then reload to confirm.
        /// </summary>
        private static bool Access(Func<List<GameAffinityJobRecord>, bool> action, bool write) {
            bool owned = false;
            try { using (Mutex m = new Mutex(false, MutexName)) {
                    try { owned = m.WaitOne(3000); } catch (AbandonedMutexException) { owned = true; }
                    if (!owned) return false;
                    try { string raw; if (!Settings.TryLoadStr("GameAffinityJobReceiptsV1", out raw)) return false;
                        List<GameAffinityJobRecord> rows = new List<GameAffinityJobRecord>(); HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                        foreach (string one in (raw ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                            string trimmed = one.TrimEnd('\r'); if (GameAffinityJobRecord.RetiredFormat(trimmed)) continue;
                            GameAffinityJobRecord r = GameAffinityJobRecord.Parse(trimmed);
                            // The check happens before adding, so a 257th valid row fails the
                            // read.
                            if (r == null || !seen.Add(r.Name) || rows.Count >= 256) return false; rows.Add(r);
                        }
                        // A read-only access returns here without re-encoding or saving.
                        if (!action(rows)) return false; if (!write) return true;
                        var encoded = new string[rows.Count]; for (int i = 0; i < encoded.Length; i++) encoded[i] = rows[i].Encode();
                        string updated = string.Join("\n", encoded);
                        string verified;
                        // A write only counts when the reloaded text equals exactly what was
                        // saved.
                        return Settings.SaveStrDurable("GameAffinityJobReceiptsV1", updated) &&
                            Settings.TryLoadStr("GameAffinityJobReceiptsV1", out verified) && verified == updated;
                    } finally { m.ReleaseMutex(); }
                } }
            catch { return false; }
        }
        /// <summary>
        /// records is null when the read fails.
        /// </summary>
        internal static bool Read(out List<GameAffinityJobRecord> records) { List<GameAffinityJobRecord> result = null; bool ok = Access(rows => { result = rows; return true; }, false); records = result; return ok; }
        /// <summary>
        /// Replaces any row with the same name; adding a new name fails only if it would make 257
        /// rows.
        /// </summary>
        internal static bool Save(GameAffinityJobRecord rec) { return Access(rows => { rows.RemoveAll(row => row.Name == rec.Name); rows.Add(rec); return rows.Count <= 256; }, true); }
        /// <summary>
        /// Returns true with rec null when the store is readable but holds no such row, and false
        /// only when the read fails; SettleLocked relies on this difference.
        /// </summary>
        internal static bool Find(string name, out GameAffinityJobRecord rec) { rec = null; List<GameAffinityJobRecord> rows; if (!Read(out rows)) return false; foreach (var r in rows) if (r.Name == name) { rec = r; break; } return true; }
        /// <summary>
        /// Removing a name that is absent still rewrites the store and succeeds.
        /// </summary>
        internal static bool Remove(string name) { return Access(rows => { rows.RemoveAll(row => row.Name == name); return true; }, true); }
    }

    /// <summary>
    /// Serializes apply and settle work per job through a mutex named after the job with
    /// ".operation" appended.
    /// </summary>
    internal static class GameAffinityJobOperation {
        internal static bool Run(GameAffinityJobRecord rec, Func<bool> action) { bool ignored; return Run(rec, action, out ignored); }
        /// <summary>
        /// contended becomes true only when the 3-second wait times out. An abandoned mutex counts
        /// as owned. Exceptions from the mutex or the action return false with contended left
        /// false.
        /// </summary>
        internal static bool Run(GameAffinityJobRecord rec, Func<bool> action, out bool contended) {
            contended = false;
            try { using (Mutex m = new Mutex(false, rec.Name + ".operation")) {
                    bool owned;
                    try { owned = m.WaitOne(3000); } catch (AbandonedMutexException) { owned = true; }
                    if (!owned) { contended = true; return false; }
                    try { return action(); } finally { m.ReleaseMutex(); }
                } } catch { return false; }
        }
    }
}
