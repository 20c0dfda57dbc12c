/*
 * Keeps a saved journal of thread memory values that were raised to 5, and later puts them back,
 * with retries paced by a per-scope failure budget. FrameMemoryProtection.Apply first clears any
 * earlier journal through RestoreLocked, then checks each selected thread's current value, saves
 * and reads back the journal, and finally sets each value to 5. Restore and
 * ReleaseReservedPriority later set values still at 5 back to their recorded originals, then clear
 * or shrink the journal. Each restore goes through FrameRecoveryBudget.Run under the "memory"
 * scope, which blocks overlapping runs, allows three failures spaced 30 seconds apart, and forgets
 * the owner's budgets on success. Members that check reservations take
 * ThreadPriorityReservation.Gate before this class's gate.
 */
using System;
using System.Collections.Generic;

namespace PaviseApp
{
    /// <summary>
    /// Budgets are keyed by the owner's Phase plus the scope. When Sync raises the serial or a
    /// probe marks the target exited, the key changes and a fresh budget with zero failures is
    /// used.
    /// </summary>
    internal static class FrameRecoveryBudget
    {
        /// <summary>
        /// Failures counts failed runs since the last success. Due is the clock tick before which
        /// no new run starts. Running blocks overlapping runs of the same key.
        /// </summary>
        private sealed class Budget
        {
            internal int Failures;
            internal long Due;
            internal bool Running;
        }

        /// <summary>
        /// Snapshot of a scope's target, taken when the scope is first owned; only Serial and
        /// Exited change afterwards.
        /// </summary>
        private sealed class Owner
        {
            internal long Serial;
            internal long Birth;
            internal long Episode;
            internal int Target;
            internal string Configuration;
            internal string Receipt;
            internal bool Exited;

            /// <summary>
            /// Phase begins with Episode and a '|', which ForgetEpisode relies on. For Episode 4,
            /// Serial 7, Target 100, Birth 55, configuration "default" and a live target, it is
            /// "4|7|100|55|default|live".
            /// </summary>
            internal string Phase
            {
                get
                {
                    return Episode + "|" + Serial + "|" + Target + "|" +
                        Birth + "|" + Configuration + (Exited ? "|exited" : "|live");
                }
            }
        }

        private static readonly object gate = new object();
        private static readonly Dictionary<string, Budget> budgets =
            new Dictionary<string, Budget>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Owner> owners =
            new Dictionary<string, Owner>(StringComparer.Ordinal);
        private static long serial;
        private static long nextEpisode;
        private static int target;
        private static long birth;
        private static string configuration = "default";
        /// <summary>
        /// The last probe passed to ObserveExit, reused by the exhaustion callback in
        /// ReportSchedule.
        /// </summary>
        private static Func<int, long, int> exitProbe;

        /// <summary>
        /// Returns false for a serial older than the current one. An equal serial still replaces
        /// target, birth and configuration. A newer serial is copied into every existing owner, so
        /// their Phase, and therefore their budget key, changes. A null configuration becomes
        /// "default".
        /// </summary>
        internal static bool Sync(long gameSerial, int pid, long created, string materialConfig)
        {
            lock (gate)
            {
                if (gameSerial < serial) return false;
                if (gameSerial > serial)
                    foreach (Owner owner in owners.Values)
                        owner.Serial = gameSerial;
                serial = gameSerial;
                target = pid;
                birth = created;
                configuration = materialConfig ?? "default";
                return true;
            }
        }

        /// <summary>
        /// For serial 3, pid 10, created 20 and configuration "default" it returns
        /// "3\n10|20|default".
        /// </summary>
        internal static string Cycle(int pid, long created)
        {
            lock (gate)
            {
                return serial + "\n" + pid + "|" + created + "|" + configuration;
            }
        }

        /// <summary>
        /// Creates an owner only when the scope has none; an existing owner keeps its episode,
        /// target and receipt. A zero pid or created value falls back to the values from the last
        /// Sync. Each new owner gets the next episode number.
        /// </summary>
        internal static void Own(string scope, int pid = 0, long created = 0,
            string receipt = null)
        {
            lock (gate)
            {
                Owner owner;
                if (!owners.TryGetValue(scope, out owner))
                    owners[scope] = new Owner {
                        Episode = ++nextEpisode, Serial = serial,
                        Target = pid > 0 ? pid : target,
                        Birth = created > 0 ? created : birth,
                        Configuration = configuration, Receipt = receipt
                    };
            }
        }

        /// <summary>
        /// Drops the owner and its budgets only when the stored receipt equals the given one. Own
        /// without a receipt stores null, which a null argument matches.
        /// </summary>
        internal static void Settled(string scope, string receipt)
        {
            lock (gate)
            {
                Owner owner;
                if (owners.TryGetValue(scope, out owner) && owner.Receipt == receipt)
                {
                    owners.Remove(scope);
                    ForgetEpisode(owner);
                }
            }
        }

        /// <summary>
        /// Keys are collected into a list first, because removing from the dictionary while
        /// enumerating its keys would throw. The caller must hold gate.
        /// </summary>
        private static void ForgetEpisode(Owner owner)
        {
            // The trailing '|' keeps episode 1 from matching the keys of episode 12.
            string prefix = owner.Episode + "|";
            List<string> obsolete = new List<string>();
            foreach (string key in budgets.Keys)
                if (key.StartsWith(prefix, StringComparison.Ordinal)) obsolete.Add(key);
            foreach (string key in obsolete) budgets.Remove(key);
        }

        /// <summary>
        /// The probe runs outside the lock on a snapshot of the owners. A positive result marks the
        /// owner exited, which changes its Phase.
        /// </summary>
        internal static void ObserveExit(Func<int, long, int> processState)
        {
            List<Owner> observe = new List<Owner>();
            lock (gate) { exitProbe = processState; observe.AddRange(owners.Values); }
            foreach (Owner owner in observe)
                if (!owner.Exited && owner.Target > 0 && owner.Birth > 0 &&
                    processState(owner.Target, owner.Birth) > 0)
                    lock (gate) { owner.Exited = true; }
        }

        private static long Clock()
        {
            return AutoCores.NowTicks;
        }

        /// <summary>
        /// Reports why a run is not happening. While a run is in progress it reports a one-second
        /// deferral. Below three failures it reports the time left until Due. Otherwise it reports
        /// exhaustion with a callback. The callback returns true once this owner is gone or
        /// replaced, or its Phase differs from the snapshot, or the stored probe reports the target
        /// exited; otherwise it returns false.
        /// </summary>
        private static void ReportSchedule(string scope, Owner owner, Budget budget)
        {
            if (budget.Running)
            {
                RecoveryAttemptTrace.DeferredFor(TimeSpan.FromSeconds(1));
                return;
            }
            if (budget.Failures < 3)
            {
                RecoveryAttemptTrace.DeferredFor(TimeSpan.FromTicks(
                    Math.Max(0, budget.Due - Clock())));
                return;
            }
            string phase = owner.Phase;
            RecoveryAttemptTrace.Exhausted(() =>
            {
                Func<int, long, int> probe;
                Owner current;
                lock (gate)
                {
                    if (!owners.TryGetValue(scope, out current) ||
                        !ReferenceEquals(current, owner) || owner.Phase != phase)
                        return true;
                    probe = exitProbe;
                }
                if (!owner.Exited && owner.Target > 0 && owner.Birth > 0 &&
                    probe != null && probe(owner.Target, owner.Birth) > 0)
                {
                    lock (gate) owner.Exited = true;
                    return true;
                }
                return false;
            });
        }

        /// <summary>
        /// Runs work at most once at a time per owner phase and scope, and returns its result. It
        /// returns false without running when a run is in progress, three failures are recorded, or
        /// Due is still ahead. Success with no neutral check, or with neutral returning true,
        /// clears the budget and releases ownership. Success with neutral returning false leaves
        /// both unchanged. Failure adds one to Failures and pushes Due 30 seconds ahead.
        /// </summary>
        internal static bool Run(string scope, Func<bool> work, Func<bool> neutral = null)
        {
            Budget budget;
            Owner owner;
            string key;
            lock (gate)
            {
                // Own locks gate again, which Monitor allows on the same thread, and it guarantees
                // that owners[scope] exists on the next line.
                Own(scope);
                owner = owners[scope];
                key = owner.Phase + "|" + scope;
                if (!budgets.TryGetValue(key, out budget))
                    budgets[key] = budget = new Budget();
                // After the third failure this key stays blocked until Sync or an exit changes the
                // Phase, or the owner is removed.
                if (budget.Running || budget.Failures >= 3 || Clock() < budget.Due)
                {
                    ReportSchedule(scope, owner, budget);
                    return false;
                }
                // Running is set inside the lock and cleared in finally, so work runs outside gate
                // while no other Run on this key can start. An exception from work leaves ok false
                // and is counted as a failure.
                budget.Running = true;
            }

            bool ok = false;
            bool remove = false;
            try
            {
                ok = work();
                remove = ok && (neutral == null || neutral());
                return ok;
            }
            finally
            {
                lock (gate)
                {
                    budget.Running = false;
                    if (remove)
                    {
                        budget.Failures = 0;
                        budget.Due = 0;
                        ForgetEpisode(owner);
                        Owner current;
                        // Ownership is dropped only if the scope still maps to the owner this run
                        // started with, so an owner created in the meantime stays.
                        if (owners.TryGetValue(scope, out current) &&
                            ReferenceEquals(current, owner))
                            owners.Remove(scope);
                    }
                    else if (!ok)
                    {
                        budget.Failures++;
                        // After failures 1 and 2, ReportSchedule sees fewer than three and reports
                        // about 30 seconds. At the third failure it reports exhaustion and the log
                        // line is written once.
                        budget.Due = Clock() + TimeSpan.FromSeconds(30).Ticks;
                        ReportSchedule(scope, owner, budget);
                        if (budget.Failures == 3)
                            Logger.Log("线程协同恢复连续失败三次后暂停： " + scope +
                                "；保留恢复所有权");
                    }
                }
            }
        }
    }

    /// <summary>
    /// One journal row: the process and thread identities with their creation values, plus the
    /// value to put back on restore.
    /// </summary>
    internal sealed class FrameThreadReceipt
    {
        internal int Pid;
        internal int Tid;
        internal int Original;
        internal long ProcessBirth;
        internal long ThreadBirth;
        internal int Applied = 1;

        /// <summary>
        /// The field order matches what Parse reads back: pid 12, birth 900, tid 34, thread birth
        /// 901 and original 2 encode as "12|900|34|901|2".
        /// </summary>
        internal string Encode()
        {
            return Pid + "|" + ProcessBirth + "|" + Tid + "|" +
                   ThreadBirth + "|" + Original;
        }
    }

    internal static class FrameMemoryProtection
    {
        internal const string JournalKey = "FrameMemoryProtectionJournalV1";
        private static readonly object gate = new object();
        [ThreadStatic] private static string executionFailure;
        internal static string ExecutionFailure { get { return executionFailure; } }
        /// <summary>
        /// Any non-empty stored journal counts as residue, even one that fails Parse.
        /// </summary>
        internal static bool HasResidue
        {
            get
            {
                // 存储读取失败必须保守按残留处理。
                string raw;
                return !Settings.TryLoadStr(JournalKey, out raw) || raw.Length > 0;
            }
        }
        private static IFrameThreadMemory platform = new NativeFrameThreads();

        /// <summary>
        /// An empty string parses to no rows. Otherwise the first record must be "v1", followed by
        /// one or two rows. Each row needs five positive numbers, an original from 1 to 4, and a
        /// thread id not seen before. On false, rows may be partly filled; callers treat it as a
        /// failure.
        /// </summary>
        private static bool Parse(string raw, out List<FrameThreadReceipt> rows)
        {
            rows = new List<FrameThreadReceipt>();
            if (raw == "") return true;
            string[] records = raw.Split(';');
            if (records.Length < 2 || records.Length > 3 || records[0] != "v1") return false;
            HashSet<int> threads = new HashSet<int>();
            for (int i = 1; i < records.Length; i++)
            {
                string[] c = records[i].Split('|');
                FrameThreadReceipt r = new FrameThreadReceipt();
                if (c.Length != 5 ||
                    !int.TryParse(c[0], out r.Pid) ||
                    !long.TryParse(c[1], out r.ProcessBirth) ||
                    !int.TryParse(c[2], out r.Tid) ||
                    !long.TryParse(c[3], out r.ThreadBirth) ||
                    !int.TryParse(c[4], out r.Original) ||
                    r.Pid <= 0 || r.ProcessBirth <= 0 || r.Tid <= 0 ||
                    r.ThreadBirth <= 0 ||
                    r.Original < 1 ||
                    r.Original >= 5 ||
                    !threads.Add(r.Tid))
                    return false;
                // 恢复账本只接受一颗目标进程；读到混合键按损坏处理。
                if (rows.Count > 0 &&
                    (r.Pid != rows[0].Pid || r.ProcessBirth != rows[0].ProcessBirth))
                    return false;
                rows.Add(r);
            }
            return true;
        }

        /// <summary>
        /// Returns false when an earlier journal cannot be restored, the process stops being alive,
        /// the journal cannot be saved and read back, or a set fails. Every other early exit
        /// returns true without changing anything. The method holds gate throughout, so
        /// RestoreLocked runs inside it.
        /// </summary>
        internal static bool Apply(List<FrameThreadReceipt> selected,
            IFrameThreadMemory adapter, Func<bool> alive)
        {
            lock (gate)
            {
                executionFailure = null;
                // Any earlier journal must be emptied before a new one is written, since Parse
                // accepts rows from only one process.
                if (!RestoreLocked())
                {
                    executionFailure = "Previous memory protection restoration is incomplete";
                    return false;
                }
                if (!OvernightPerformancePolicy.Enabled) return true;
                // Nothing to do when there is no adapter or selection, the process is not alive,
                // or the first row's process is not under pressure.
                if (adapter == null || selected == null || selected.Count == 0 ||
                    !alive() || !adapter.UnderPressure(
                        selected[0].Pid, selected[0].ProcessBirth)) return true;
                List<FrameThreadReceipt> verified =
                    new List<FrameThreadReceipt>();
                foreach (FrameThreadReceipt receipt in selected)
                {
                    int current;
                    // A row is considered only if its selected Original is from -2 to 0 and the
                    // adapter read succeeds with a value from 1 to 4. That read value becomes the
                    // Original to restore.
                    if (receipt.Original >= -2 &&
                        receipt.Original < 1 &&
                        adapter.ReadMemory(receipt, out current) == 0 &&
                        current >= 1 &&
                        current < 5)
                    {
                        // 保留被核验原始值，而不是重复的选择副本。
                        verified.Add(new FrameThreadReceipt {
                            Pid = receipt.Pid,
                            ProcessBirth = receipt.ProcessBirth,
                            Tid = receipt.Tid,
                            ThreadBirth = receipt.ThreadBirth,
                            Original = current });
                    }
                }
                if (verified.Count == 0) return true;
                List<string> rows = new List<string> { "v1" };
                foreach (FrameThreadReceipt receipt in verified)
                    rows.Add(receipt.Encode());
                string journal = string.Join(";", rows.ToArray());
                // The journal is written before any value changes, so a record exists for
                // RestoreCore once sets begin.
                if (!alive()) return false;
                // Requires a saved write and an equal readback; on a mismatch nothing has been set
                // yet.
                if (!Settings.SaveStrDurable(JournalKey, journal) ||
                    !Settings.TryLoadStr(JournalKey, out string persisted) ||
                    journal != persisted)
                {
                    executionFailure = "Memory protection recovery record could not be saved or verified";
                    return false;
                }
                // Records the target process for the "memory" budget before any change; an
                // existing owner is kept as it is.
                FrameRecoveryBudget.Own("memory", selected[0].Pid,
                    selected[0].ProcessBirth);
                // From here on, restores use this adapter, including the RestoreLocked calls on
                // the failure paths below.
                platform = adapter;
                foreach (FrameThreadReceipt receipt in verified)
                {
                    if (!alive()) { RestoreLocked(); return false; }
                    // On a failed set, executionFailure is set only when the readback fails or
                    // shows the original or 5; any other readback leaves it null. In both cases
                    // every journaled row still at 5 is put back.
                    if (!platform.SetMemory(receipt, receipt.Original, 5))
                    {
                        int readback;
                        int probe = platform.ReadMemory(receipt, out readback);
                        if (probe <= 0 &&
                            (probe < 0 || readback == receipt.Original ||
                            readback == 5))
                            executionFailure = "Memory protection apply or readback failed";
                        RestoreLocked();
                        return false;
                    }
                }
                if (!alive()) { RestoreLocked(); return false; }
                return true;
            }
        }

        /// <summary>
        /// True only when the journal loads and parses, and every row reads back 5 with a zero
        /// status. An empty journal yields no rows and counts as healthy.
        /// </summary>
        internal static bool Healthy()
        {
            lock (gate)
            {
                if (!Settings.TryLoadStr(JournalKey, out string raw) ||
                    !Parse(raw, out List<FrameThreadReceipt> rows))
                    return false;
                foreach (FrameThreadReceipt receipt in rows)
                {
                    int current;
                    if (platform.ReadMemory(receipt, out current) != 0 ||
                        current != 5)
                        return false;
                }
                return true;
            }
        }

        internal static bool Restore()
        {
            lock (gate) { return RestoreLocked(); }
        }

        /// <summary>
        /// Same check as Healthy, but skips rows whose thread ThreadPriorityReservation holds. It
        /// takes that Gate before gate, the same order ReleaseReservedPriorityCore uses.
        /// </summary>
        internal static bool HealthyOutsideReservation()
        {
            lock (ThreadPriorityReservation.Gate)
            lock (gate)
            {
                if (!Settings.TryLoadStr(JournalKey, out string raw) ||
                    !Parse(raw, out List<FrameThreadReceipt> rows)) return false;
                foreach (FrameThreadReceipt receipt in rows)
                {
                    if (ThreadPriorityReservation.Contains(receipt.Pid,
                        receipt.ProcessBirth, receipt.Tid, receipt.ThreadBirth))
                        continue;
                    int current;
                    if (platform.ReadMemory(receipt, out current) != 0 ||
                        current != 5)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// The neutral check treats a run as complete only when the journal is now empty. If
        /// reserved rows are released but others remain, the budget and owner stay in place.
        /// </summary>
        internal static bool ReleaseReservedPriority()
        {
            if (!HasResidue) return true;
            return FrameRecoveryBudget.Run("memory", ReleaseReservedPriorityCore,
                () => Settings.TryLoadStr(JournalKey, out string raw) && raw.Length == 0);
        }

        /// <summary>
        /// Restores only the rows held by ThreadPriorityReservation and rewrites the journal with
        /// the rest. A failed read fails the run. A row not at 5, or read with a positive status,
        /// is dropped from the journal without a write. With two rows and one reserved, the journal
        /// becomes "v1;" plus the other row's encoding.
        /// </summary>
        private static bool ReleaseReservedPriorityCore()
        {
            lock (ThreadPriorityReservation.Gate)
            lock (gate)
            {
                if (!Settings.TryLoadStr(JournalKey, out string raw) ||
                    !Parse(raw, out List<FrameThreadReceipt> rows)) return false;
                List<string> keep = new List<string> { "v1" };
                bool any = false;
                foreach (FrameThreadReceipt receipt in rows)
                {
                    if (!ThreadPriorityReservation.Contains(receipt.Pid,
                        receipt.ProcessBirth, receipt.Tid, receipt.ThreadBirth))
                    {
                        keep.Add(receipt.Encode());
                        continue;
                    }
                    any = true;
                    int current;
                    int probe = platform.ReadMemory(receipt, out current);
                    // 只还原仍为 5 的值，不覆盖别人刚置下的值。
                    if (probe < 0 || probe == 0 && current == 5 &&
                        !platform.SetMemory(receipt,
                        5, receipt.Original)) return false;
                }
                // With no reserved rows, the journal is left untouched and the run reports
                // success.
                if (!any) return true;
                string updated = keep.Count == 1 ? "" : string.Join(";", keep.ToArray());
                // The journal is rewritten only if it still equals the version read earlier, and
                // the write is then read back.
                return Settings.TryLoadStr(JournalKey, out string latest) && latest == raw &&
                    Settings.SaveStrDurable(JournalKey, updated) &&
                    Settings.TryLoadStr(JournalKey, out latest) && latest == updated;
            }
        }

        /// <summary>
        /// Skips the budget when there is nothing to restore. A journal that cannot be read still
        /// goes through RestoreCore, which counts it as a failure.
        /// </summary>
        private static bool RestoreLocked()
        {
            if (!HasResidue) return true;
            return FrameRecoveryBudget.Run("memory", RestoreCore);
        }

        /// <summary>
        /// Unlike ReleaseReservedPriorityCore, a failed read or set does not stop the loop, so
        /// every row is tried before the result is decided.
        /// </summary>
        private static bool RestoreCore()
        {
            if (!Settings.TryLoadStr(JournalKey, out string raw) ||
                !Parse(raw, out List<FrameThreadReceipt> rows)) return false;
            // Reached only if the journal became empty after HasResidue was checked.
            if (raw == "") return true;
            bool complete = true;
            foreach (FrameThreadReceipt receipt in rows)
            {
                int current;
                int probe = platform.ReadMemory(receipt, out current);
                if (probe < 0) complete = false;
                else if (probe == 0 && current == 5 &&
                    !platform.SetMemory(receipt,
                    5, receipt.Original))
                    complete = false;
            }
            string latest;
            // The journal is cleared only when every row was handled and it still equals what was
            // read; this clear uses SaveStr, not SaveStrDurable.
            return complete && Settings.TryLoadStr(JournalKey, out latest) &&
                   latest == raw && Settings.SaveStr(JournalKey, "") &&
                   Settings.TryLoadStr(JournalKey, out latest) && latest == "";
        }
    }
}
