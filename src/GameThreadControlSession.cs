/*
 * Keeps the priority and ideal processor of chosen threads in a target process at desired values.
 * It persists every intended change in a revisioned journal, checks and corrects drift on a
 * periodic tick, and writes original values back when recovery is requested. Admit turns caller
 * roles into journal rows, each with a Priority field and an Ideal field. Tick rereads the process
 * and calls Step on each due field; Step reads the thread, saves a write intent, calls the native
 * setter, then reads back. The journal, the status text and the fault flags are shared under the
 * sync lock, while stopping and generation are atomic so RequestStop can halt a running pass.
 * StopRecovery restores written fields within fixed pass and attempt budgets, and Dispose releases
 * native and store only when no restore debt or fault remains.
 */
namespace PaviseApp
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Text;
    using System.Threading;

    internal sealed class GameThreadControlSession : IDisposable
    {
        /// <summary>
        /// Guards journal, detail, the fault flags, inNative and disposed. Every entry point takes
        /// it with Monitor.Enter(sync, ref locked) and releases it only when it was actually
        /// acquired.
        /// </summary>
        private readonly object sync = new object();
        private readonly IGameThreadControlNative native;
        private readonly IGameThreadControlStore store;
        private readonly IGameThreadControlAuthority authority;
        private readonly Func<long> clock;
        private readonly GameThreadDiagnosticLog diagnosticLog;
        /// <summary>
        /// Encoded form of the rule given at construction, or empty when none was given.
        /// Time-critical admission requires the journal's stored rule to equal it exactly.
        /// </summary>
        private readonly string authorizedRule;
        /// <summary>
        /// Working copy loaded from the store at construction. Save persists a clone of it, and its
        /// Revision advances only after the store accepts that clone.
        /// </summary>
        private GameThreadControlJournal journal;
        /// <summary>
        /// Latest human-readable status. Trace and several failure paths overwrite it, and
        /// CapabilityDetail appends notes to it when it is reported.
        /// </summary>
        private string detail = "等待角色准入";
        /// <summary>
        /// Clock value before which TickCore skips native work and only re-evaluates cached
        /// verification. Each full pass sets it to now plus 2000.
        /// </summary>
        private long nextTick;
        /// <summary>
        /// Bumped by RequestStop. Passes capture it as an epoch, and Forward compares against that
        /// epoch so a pass already in flight stops before its next write.
        /// </summary>
        private int generation;
        /// <summary>
        /// 1 once a stop was requested, otherwise 0. It is seeded from the persisted Stopping flag,
        /// so a journal reloaded after a stop stays stopped.
        /// </summary>
        private int stopping;
        /// <summary>
        /// Reentrancy flag for TickCore, claimed with CompareExchange and always cleared in its
        /// outermost finally.
        /// </summary>
        private int ticking;
        /// <summary>
        /// Set when store.Save throws. It blocks Admit and Tick and stops time-critical rows;
        /// StopRecoveryCore clears it only after reloading the persisted revision.
        /// </summary>
        private bool storageFault;
        private bool disposed;
        /// <summary>
        /// True only while a native setter runs. ReleaseTransientReads and StopRecoveryCore skip
        /// their work while it is set.
        /// </summary>
        private bool inNative;
        /// <summary>
        /// Set when handle release or closure fails. It forces Admit, Tick and StopRecovery to
        /// report false and makes Dispose refuse to release resources.
        /// </summary>
        private bool handleFault;

        /// <summary>
        /// Thin factory that asks the recovery carrier to open the session; a null carrier is
        /// rejected before any work is done.
        /// </summary>
        internal static GameThreadControlSession CreateNative(
            CriticalThreadHardAffinitySession original,
            CriticalThreadRule rule = null)
        {
            if (original == null) {
                throw new ArgumentNullException("原线程恢复承载");
            }
            return original.OpenGameThreadControl(rule);
        }

        /// <summary>
        /// Builds a one-line status report: process values first, then one segment per row. The
        /// nested ManagedFieldCount, VerifiedCount, AllVerified, HasDebt and CapabilityDetail calls
        /// take sync again on the same thread, which Monitor allows because it is reentrant.
        /// </summary>
        internal string Describe()
        {
            bool locked = false;
            try {
                Monitor.Enter(sync, ref locked);
                StringBuilder text = new StringBuilder();
                text.Append("进程编号=").Append(journal.Target.ProcessId)
                    .Append("；进程创建=").Append(journal.Target.ProcessCreation)
                    .Append("；进程类别原值=0x").Append(journal.OriginalProcessClass.ToString("X"))
                    .Append("；进程类别读回=")
                    .Append(journal.ProcessObservedKnown
                            ? "0x" + journal.ObservedProcessClass.ToString("X")
                            : "未知")
                    .Append("；类别核验毫秒=")
                    .Append(journal.ProcessObservedMilliseconds)
                    .Append("；字段范围=线程优先级与理想核，亲和性另计")
                    .Append("；角色数=").Append(journal.Rows.Count)
                    .Append("；受管属性=").Append(ManagedFieldCount)
                    .Append("；已核验属性=").Append(VerifiedCount)
                    .Append("；完整核验=").Append(AllVerified)
                    .Append("；运行写入=")
                    .Append(Stopped ? "已停止" : ManagedFieldCount == 0 ? "无受管线程属性，未新增属性写入" : "每两秒串行核验，漂移持续纠正")
                    .Append("；恢复债务=").Append(HasDebt)
                    .Append("；详情=")
                    .Append(CapabilityDetail());
                foreach (GameThreadControlRow row in journal.Rows) {
                    text.Append(" | 线程=").Append(row.Thread.Tid)
                        .Append('/').Append(row.Thread.Creation)
                        .Append("；角色=").Append(row.Name);
                    DescribeField(text, "优先级", row.Priority);
                    DescribeField(text, "理想核", row.Ideal);
                }
                return text.ToString();
            } finally {
                if (locked) {
                    Monitor.Exit(sync);
                }
            }
        }

        /// <summary>
        /// Unmanaged fields show only their reason text, or a default note when none was recorded.
        /// Managed fields dump their values, phase and every counter, so failed admissions and
        /// retries show up in the report.
        /// </summary>
        private static void DescribeField(
            StringBuilder text,
            string name,
            GameThreadControlField field)
        {
            if (!field.Managed) {
                text.Append('；').Append(name)
                    .Append("={受管=False 说明=")
                    .Append(string.IsNullOrEmpty(field.Detail) ? "未接管，未声明本字段原值与目标" : field.Detail)
                    .Append('}');
                return;
            }
            text.Append("；").Append(name)
                .Append("={受管=").Append(field.Managed)
                .Append(" 原值=").Append(field.Original)
                .Append(" 目标=").Append(field.Desired)
                .Append(" 已施加=")
                .Append(field.AppliedKnown ? field.Applied.ToString() : "未确认")
                .Append(" 目标进程类=0x").Append(field.DesiredProcessClass.ToString("X"))
                .Append(" 实际末次写值=").Append(field.Written)
                .Append(" 当前策略核验=").Append(field.PolicyVerified)
                .Append(" 当前=")
                .Append(field.ObservedKnown ? field.Observed.ToString() : "未知")
                .Append(" 阶段=").Append(field.Phase)
                .Append(" 首次准入尝试=").Append(field.AdmissionFailures)
                .Append(" 运行尝试=").Append(field.RuntimeAttempts)
                .Append(" 核验纠正=").Append(field.Corrections)
                .Append(" 恢复尝试=").Append(field.RestoreAttempts)
                .Append(" 下次尝试毫秒=").Append(field.NextAttempt)
                .Append(" 最近读取毫秒=").Append(field.LastObservedMilliseconds)
                .Append(" 最近核验毫秒=").Append(field.LastVerifiedMilliseconds)
                .Append('}');
        }

        /// <summary>
        /// Only the log callback and the rule are optional; the other four dependencies are
        /// rejected when null. The journal is loaded before the rule is checked, so a rejected rule
        /// still leaves the store loaded.
        /// </summary>
        internal GameThreadControlSession(
            IGameThreadControlNative native,
            IGameThreadControlStore store,
            IGameThreadControlAuthority authority,
            Func<long> clock,
            Action<string> log,
            CriticalThreadRule rule = null)
        {
            if (native == null || store == null || authority == null || clock == null) {
                throw new ArgumentNullException("统一线程控制边界");
            }
            this.native = native;
            this.store = store;
            this.authority = authority;
            this.clock = clock;
            // Loading first lets the stored stop state, revision and rule govern this session
            // instead of fresh defaults.
            journal = store.Load();
            stopping = journal.Stopping ? 1 : 0;
            // Each log line is prefixed with the target process id read from the journal at the
            // moment the line is written. A null log stays null, so the diagnostic log gets no
            // sink.
            diagnosticLog = new GameThreadDiagnosticLog(
                log == null ? (Action<string>)null
                    : delegate(string text) {
                    log("统一线程控制：进程编号=" + journal.Target.ProcessId + "；" + text);
                });
            // A supplied rule must be the time-critical render kind; no other rule may grant
            // time-critical authority.
            if (rule != null && !rule.IsTimeCriticalRender) {
                throw new ArgumentException("时间关键授权必须来自对应的原始规则");
            }
            authorizedRule = rule == null ? "" : rule.Encode();
            // Only a journal that was never saved and has no rows and no rule adopts the new rule.
            // A persisted rule is kept, and TimeCriticalAuthorized then fails if it differs from
            // this session's rule.
            if (journal.Revision == 0 && journal.Rows.Count == 0 && string.IsNullOrEmpty(journal.Rule)) {
                journal.Rule = authorizedRule;
            }
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds without forming timestamp*1000, which could
        /// overflow. Example: frequency 10,000,000 and timestamp 25,000,000 give 2*1000 +
        /// 5,000,000*1000/10,000,000 = 2500.
        /// </summary>
        internal static long NowMilliseconds()
        {
            long timestamp = Stopwatch.GetTimestamp();
            long frequency = Stopwatch.Frequency;
            return timestamp / frequency * 1000 + timestamp % frequency * 1000 / frequency;
        }

        /// <summary>
        /// Debt means restoration is not settled: a storage or handle fault, or any pending restore
        /// the policy reports in the journal.
        /// </summary>
        internal bool HasDebt
        {
            get { bool locked = false; try { Monitor.Enter(sync, ref locked);
                    return storageFault || handleFault || GameThreadControlPolicy.Pending(journal);
            } finally { if (locked) { Monitor.Exit(sync); } } }
        }

        /// <summary>
        /// Lock-free read so hot paths and Forward can test the stop flag without taking sync.
        /// </summary>
        internal bool Stopped { get { return Volatile.Read(ref stopping) != 0; } }
        internal string Detail
        {
            get {
                bool locked = false;
                try {
                    Monitor.Enter(sync, ref locked);
                    return CapabilityDetail();
                } finally { if (locked) { Monitor.Exit(sync); } }
            }
        }

        /// <summary>
        /// Adds a note when the last observed class is 256, which the detail text calls Realtime.
        /// It appends each unmanaged priority reason only when that text is not already present
        /// (ordinal search), so rows that share a reason repeat it once.
        /// </summary>
        private string CapabilityDetail()
        {
            string text = detail;
            if (journal.ProcessObservedKnown && journal.ObservedProcessClass == 256u) {
                text += "；当前 Realtime 类别不新增线程提优，仅按归属撤回本方增量；理想核和亲和性独立核验";
            }
            foreach (GameThreadControlRow row in journal.Rows) {
                if (!row.Priority.Managed && !string.IsNullOrEmpty(row.Priority.Detail)
                    && text.IndexOf(row.Priority.Detail, StringComparison.Ordinal) < 0) {
                    text += "；" + row.Priority.Detail;
                }
            }
            return text;
        }

        /// <summary>
        /// Hands out journal.Clone() taken under the lock rather than the live journal instance.
        /// </summary>
        internal GameThreadControlJournal Snapshot
        {
            get { bool locked = false; try { Monitor.Enter(sync, ref locked);
                    return journal.Clone();
            } finally { if (locked) { Monitor.Exit(sync); } } }
        }

        /// <summary>
        /// Counts managed, non-terminal fields, at most two per row (Priority and Ideal). Terminal
        /// fields drop out once their thread is gone or restored.
        /// </summary>
        internal int ManagedFieldCount
        {
            get
            {
                bool locked = false;
                try {
                    Monitor.Enter(sync, ref locked);
                    int count = 0;
                    foreach (GameThreadControlRow row in journal.Rows) {
                        GameThreadControlField[] fields = new GameThreadControlField[] {
                            row.Priority, row.Ideal
                        };
                        foreach (GameThreadControlField item in fields) {
                            if (item.Managed && !item.Terminal) {
                                count++;
                            }
                        }
                    }
                    return count;
                } finally {
                    if (locked) {
                        Monitor.Exit(sync);
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates full verification against the current clock under the lock.
        /// </summary>
        internal bool AllVerified
        {
            get {
                bool locked = false;
                try {
                    Monitor.Enter(sync, ref locked);
                    return CompleteVerification(clock());
                } finally {
                    if (locked) {
                        Monitor.Exit(sync);
                    }
                }
            }
        }

        /// <summary>
        /// True only when the process class was read within the last 4000 ms and every managed live
        /// field is admitted, applied, verified and observed at its desired value within 4000 ms. A
        /// priority field also needs its target class to match the observed class. A negative age
        /// (clock behind the stamp) fails as well. Example: observed at 10000 and now 14001 gives
        /// an age of 4001, so the result is false. With no managed fields the result is false, not
        /// vacuously true.
        /// </summary>
        private bool CompleteVerification(long now)
        {
            if (Stopped || storageFault || !journal.ProcessObservedKnown
                || now - journal.ProcessObservedMilliseconds < 0
                || now - journal.ProcessObservedMilliseconds > 4000) {
                return false;
            }
            int managed = 0;
            foreach (GameThreadControlRow row in journal.Rows) {
                GameThreadControlField[] fields = new GameThreadControlField[] {
                    row.Priority, row.Ideal
                };
                foreach (GameThreadControlField field in fields) {
                    if (!field.Managed || field.Terminal) {
                        continue;
                    }
                    managed++;
                    if (!field.InitialAdmitted || !field.AppliedKnown || !field.PolicyVerified
                        || !field.ObservedKnown || field.Observed != field.Desired
                        || ReferenceEquals(field, row.Priority) && field.DesiredProcessClass != journal.ObservedProcessClass
                        || now - field.LastObservedMilliseconds < 0
                        || now - field.LastObservedMilliseconds > 4000) {
                        return false;
                    }
                }
            }
            return managed > 0;
        }

        /// <summary>
        /// Clears every known flag so verification reports false until a later pass reads the
        /// values again.
        /// </summary>
        private void InvalidateObservations()
        {
            journal.ProcessObservedKnown = false;
            foreach (GameThreadControlRow row in journal.Rows) {
                GameThreadControlField[] fields = new GameThreadControlField[] {
                    row.Priority, row.Ideal
                };
                foreach (GameThreadControlField field in fields) {
                    field.ObservedKnown = false;
                }
            }
        }

        /// <summary>
        /// Counts fields that pass the same per-field test as CompleteVerification. Only
        /// ProcessObservedKnown is checked at the process level, not its age, and nothing is
        /// counted while stopped.
        /// </summary>
        internal int VerifiedCount
        {
            get
            {
                bool locked = false;
                try {
                    Monitor.Enter(sync, ref locked);
                    if (!journal.ProcessObservedKnown || Stopped) {
                        return 0;
                    }
                    int count = 0;
                    foreach (GameThreadControlRow row in journal.Rows) {
                        GameThreadControlField[] fields = new GameThreadControlField[] {
                            row.Priority, row.Ideal
                        };
                        foreach (GameThreadControlField item in fields) {
                            if (item.Managed && !item.Terminal
                                && item.AppliedKnown && item.PolicyVerified
                                && item.ObservedKnown && item.Observed == item.Desired
                                && item.InitialAdmitted
                                && (!ReferenceEquals(item, row.Priority)
                                    || journal.ProcessObservedKnown
                                    && item.DesiredProcessClass == journal.ObservedProcessClass)
                                && clock() - item.LastObservedMilliseconds >= 0
                                && clock() - item.LastObservedMilliseconds <= 4000) {
                                count++;
                            }
                        }
                    }
                    return count;
                } finally {
                    if (locked) {
                        Monitor.Exit(sync);
                    }
                }
            }
        }

        /// <summary>
        /// Optimistic save: the store receives the revision the journal currently holds plus a
        /// clone carrying the next revision. The in-memory revision advances only after the store
        /// accepts it.
        /// </summary>
        private void Save()
        {
            GameThreadControlJournal candidate = journal.Clone();
            // Checked arithmetic throws on overflow here, before the try, so that failure does not
            // set storageFault.
            candidate.Revision = checked(journal.Revision + 1);
            try {
                store.Save(journal.Revision, candidate);
                journal.Revision = candidate.Revision;
            } catch {
                // A failed save marks storage as unreliable and stops at the first time-critical
                // row, since with storageFault set that check is true for any row with limit 15.
                // The exception is then rethrown to the caller.
                storageFault = true;
                foreach (GameThreadControlRow row in journal.Rows) {
                    if (StopFailedTimeCriticalControl(row)) {
                        break;
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Every traced message also becomes the current detail. The diagnostic log buffers it by
        /// category and key until a later Flush.
        /// </summary>
        private void Trace(string key, string text, long now, string category = "控制状态")
        {
            detail = text;
            diagnosticLog.Record(category, key, text, now);
        }

        /// <summary>
        /// Priority-only reads use the narrower reader when native implements it; otherwise the
        /// full read serves both kinds.
        /// </summary>
        private GameThreadControlObserved Read(HardThreadIdentity identity, bool priorityOnly)
        {
            IGameThreadPriorityReader reader = priorityOnly ? native as IGameThreadPriorityReader : null;
            return reader == null ? native.Read(identity) : reader.ReadPriority(identity);
        }

        /// <summary>
        /// Turns ordinary read exceptions into a traced null result, which callers treat as an
        /// unknown process. Handle-closure failures are rethrown after the session stops.
        /// </summary>
        private GameThreadControlProcess ReadProcessForMaintenance()
        {
            try {
                return native.ReadProcess();
            } catch (Exception exception) {
                if (StopForClosureFailure(exception)) {
                    throw;
                }
                Trace(
                    "process-read-error",
                    "进程身份或类别读取异常；" + exception.Message,
                    clock(),
                    "进程读取未确认");
                return null;
            }
        }

        /// <summary>
        /// Returns true for handle-closure failures so callers rethrow. Only the first one sets
        /// handleFault, requests a stop and traces; later ones just return true.
        /// </summary>
        private bool StopForClosureFailure(Exception error)
        {
            if (!HardThreadClosureFailure.Contains(error)) {
                return false;
            }
            if (handleFault) {
                return true;
            }
            handleFault = true;
            RequestStop();
            Trace(
                "handle-close",
                "线程观察句柄关闭未确认，停止新增写入并保留恢复归属；" + error.Message,
                clock(),
                "句柄收尾未确认");
            return true;
        }

        /// <summary>
        /// Requires a non-empty allowed mask, a journal rule equal to the construction rule, and
        /// the policy's judgment that this rule is time-critical.
        /// </summary>
        private bool TimeCriticalAuthorized
        {
            get {
                return journal.Target.AllowedMask != 0
                    && journal.Rule == authorizedRule
                    && GameThreadControlPolicy.TimeCriticalRule(authorizedRule);
            }
        }

        /// <summary>
        /// Adds a per-thread check on top of rule authorization: the authority must implement the
        /// time-critical interface and confirm this thread's placement.
        /// </summary>
        private bool TimeCriticalPlacement(HardThreadIdentity identity)
        {
            IGameThreadTimeCriticalAuthority timeAuthority = authority as IGameThreadTimeCriticalAuthority;
            return TimeCriticalAuthorized
                && timeAuthority != null
                && timeAuthority.IsPlacementVerified(identity);
        }

        /// <summary>
        /// Decides whether this role set may touch time-critical state. Without any limit-15 role,
        /// admission is allowed only if the journal rule is not time-critical. With one, the call
        /// must hold exactly that single priority-only role, and the journal may hold at most that
        /// same thread. Example: roles with limits 15 and 2 give Length 2, so the result is false.
        /// </summary>
        private bool TimeCriticalRoles(GameThreadControlRole[] roles)
        {
            bool hasTimeCritical = Array.Exists(
                roles,
                delegate(GameThreadControlRole role) {
                    return role != null && role.PriorityLimit == 15;
                });
            if (!hasTimeCritical) {
                return !GameThreadControlPolicy.TimeCriticalRule(journal.Rule);
            }
            if (!TimeCriticalAuthorized
                || roles.Length != 1
                || roles[0] == null
                || !roles[0].Priority
                || roles[0].Ideal.HasValue
                || journal.Rows.Count > 1
                || journal.Rows.Count == 1 && journal.Rows[0].Thread.Key != roles[0].Thread.Key) {
                return false;
            }
            return TimeCriticalPlacement(roles[0].Thread);
        }

        internal bool Admit(GameThreadControlRole[] roles)
        {
            // The authority's use scope is taken before the lock and spans the whole admission.
            using (IDisposable operation = authority.EnterUse()) {
                bool locked = false;
                try {
                    Monitor.Enter(sync, ref locked);
                    bool admitted;
                    try {
                        admitted = AdmitCore(roles);
                    } finally {
                        // Transient read handles are released and the log is flushed even when
                        // AdmitCore throws. A failed release raises handleFault, which turns a
                        // successful admission into false.
                        try {
                            ReleaseTransientReads();
                        } finally {
                            diagnosticLog.Flush(clock(), Stopped);
                        }
                    }
                    return admitted && !handleFault;
                } finally {
                    if (locked) {
                        Monitor.Exit(sync);
                    }
                }
            }
        }

        private bool AdmitCore(GameThreadControlRole[] roles)
        {
            // Rejects calls after dispose, stop or a storage fault, and role arrays that are empty
            // or longer than 512.
            if (disposed || Stopped || storageFault || roles == null
                || roles.Length == 0 || roles.Length > 512) {
                return false;
            }
            // With an empty allowed mask no ideal processor can be checked, so any role asking for
            // one fails the whole call.
            if (journal.Target.AllowedMask == 0) {
                if (Array.Exists(roles, delegate(GameThreadControlRole role) {
                    return role != null && role.Ideal.HasValue;
                })) {
                    return false;
                }
            }
            if (!TimeCriticalRoles(roles)) {
                return false;
            }
            // Authority is checked before any native read of the process.
            authority.RequireForward();
            GameThreadControlProcess process = native.ReadProcess();
            if (process == null || process.Read != HardThreadRead.Known) {
                return false;
            }
            // The baseline class is captured only when the journal has no rows, so later
            // admissions keep the first one.
            if (journal.Rows.Count == 0) {
                journal.OriginalProcessClass = process.PriorityClass;
            }
            // The class observation is recorded even if a later role is rejected and no row is
            // added.
            journal.ObservedProcessClass = process.PriorityClass;
            journal.ProcessObservedMilliseconds = clock();
            journal.ProcessObservedKnown = true;
            // Rows are staged in created and added only after every role passes, so a rejected
            // call adds no rows.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<GameThreadControlRow> created = new List<GameThreadControlRow>();
            List<string> admissionFailures = new List<string>();
            bool sawIdeal = false;
            foreach (GameThreadControlRole role in roles) {
                // A null role, a thread key repeated in the same call, a thread created before the
                // target process, or an ideal request under an empty mask rejects the whole call.
                if (role == null || !seen.Add(role.Thread.Key)
                    || role.Thread.Creation < journal.Target.ProcessCreation
                    || (journal.Target.AllowedMask == 0 && role.Ideal.HasValue)) {
                    return false;
                }
                sawIdeal |= role.Ideal.HasValue;
                GameThreadControlRow row = journal.Rows.Find(delegate(GameThreadControlRow candidate) {
                    return candidate.Thread.Key == role.Thread.Key;
                });
                // A thread already in the journal is accepted unchanged when its limit matches and
                // is never re-captured; a different limit rejects the whole call.
                if (row != null) {
                    if (row.PriorityLimit != role.PriorityLimit) {
                        return false;
                    }
                    continue;
                }
                // Roles without an ideal request read only the priority.
                GameThreadControlObserved observed = Read(role.Thread, !role.Ideal.HasValue);
                // An unknown priority is fatal only when priority is the sole thing requested;
                // with an ideal request the row is still admitted for its ideal processor.
                if (observed == null || observed.Read != HardThreadRead.Known
                    || role.Priority && !observed.PriorityKnown && !role.Ideal.HasValue) {
                    return false;
                }
                GameThreadControlRow next = new GameThreadControlRow {
                    Thread = role.Thread,
                    Name = role.Name,
                    PriorityLimit = role.PriorityLimit
                };
                int priorityTarget;
                // Priority is managed only when the policy both admits the current class, priority
                // and limit and produces a target from them.
                if (role.Priority && observed.PriorityKnown
                    && GameThreadControlPolicy.InitiallyManaged(
                        process.PriorityClass,
                        observed.Priority,
                        next.PriorityLimit)
                    && GameThreadControlPolicy.PriorityTarget(
                        process.PriorityClass,
                        observed.Priority,
                        next.PriorityLimit,
                        out priorityTarget)) {
                    Capture(
                        next.Priority,
                        observed.Priority,
                        priorityTarget,
                        clock());
                    next.Priority.DesiredProcessClass = process.PriorityClass;
                } else {
                    // The reason chain is checked in order: not requested, unknown value, class
                    // 256, a priority outside -2..2, class 128 with limit 15, then a generic
                    // refusal. So a class 256 process with priority 5 reports the class reason.
                    next.Priority.Detail = !role.Priority
                        ? "不适用：当前角色未请求线程提优"
                        : !observed.PriorityKnown
                            ? "线程优先级原值未知，未接管优先级；理想核独立核验"
                            : process.PriorityClass == 256u
                                ? "按策略保留游戏原有 Realtime 类别，不新增线程提优；理想核和亲和性独立核验"
                                : observed.Priority < -2 || observed.Priority > 2
                                    ? "按策略保留游戏原有特殊线程优先级，不新增线程提优；理想核和亲和性独立核验"
                                    : process.PriorityClass == 128u && next.PriorityLimit == 15
                                        ? "保留 High 类别，不新增时间关键15；普通线程提优按各自角色准入"
                                        : "当前进程类别未准入线程提优，未接管";
                    // Each distinct refusal reason is kept once for the final detail text.
                    if (role.Priority && !admissionFailures.Contains(next.Priority.Detail)) {
                        admissionFailures.Add(next.Priority.Detail);
                    }
                }
                if (role.Ideal.HasValue) {
                    // The ideal processor is managed only when its current value is known and the
                    // requested processor lies in the thread's allowed set; both values are stored
                    // encoded.
                    if (observed.IdealKnown && IdealAllowed(role.Ideal.Value, observed, process)) {
                        Capture(
                            next.Ideal,
                            GameThreadControlPolicy.Encode(observed.Ideal),
                            GameThreadControlPolicy.Encode(role.Ideal.Value),
                            clock());
                    } else {
                        next.Ideal.Detail = "理想核原值或当前范围未确认，未接管";
                        Trace(
                            role.Thread.Key + "-ideal-admission",
                            "线程=" + role.Thread.Tid + "；理想核原值或当前范围未确认，仅保留已核验字段，未接管理想核",
                            clock(),
                            "首次字段准入未确认");
                    }
                } else {
                    next.Ideal.Detail = "不适用：当前角色未请求理想核，固定亲和性另行核验";
                }
                created.Add(next);
            }
            // The 512-row cap also applies to the combined total, checked before anything is
            // added.
            if (journal.Rows.Count + created.Count > 512) {
                return false;
            }
            journal.Rows.AddRange(created);
            // Saved only when new rows were added. If the save throws, the rows stay in memory,
            // storageFault is set and the exception leaves Admit.
            if (created.Count > 0) {
                Save();
            }
            // Detail reports how many fields were taken over, followed by any refusal reasons and
            // the missing-ideal note.
            int managed = ManagedFieldCount;
            detail = managed == 0
                ? "线程优先级与理想核均未接管；亲和性另行核验"
                : "已接管 " + managed + " 项线程优先级/理想核，等待正常周期施加与读回；亲和性另行核验";
            if (admissionFailures.Count > 0) {
                detail += "；" + string.Join("；", admissionFailures.ToArray());
            }
            if (!sawIdeal) {
                detail += "；理想核不适用：当前角色未请求";
            }
            return true;
        }

        /// <summary>
        /// Tells the native side which thread keys still need read handles; it releases the others.
        /// Skipped while a native write is in progress or after an earlier fault. A false result or
        /// an exception sets handleFault and stops the session.
        /// </summary>
        private void ReleaseTransientReads()
        {
            IHardThreadTransientReads transient = native as IHardThreadTransientReads;
            if (transient == null || handleFault || inNative) {
                return;
            }
            List<string> keys = new List<string>();
            foreach (GameThreadControlRow row in journal.Rows) {
                if (NeedsReadOwnership(row.Priority) || NeedsReadOwnership(row.Ideal)) {
                    keys.Add(row.Thread.Key);
                }
            }
            try {
                handleFault = !transient.ReleaseUnowned(keys.ToArray());
            } catch {
                handleFault = true;
            }
            if (handleFault) {
                RequestStop();
                detail = "线程观察句柄关闭未确认，停止新增写入并保留恢复归属";
                Trace("handle-close", detail, clock(), "句柄收尾未确认");
            }
        }

        /// <summary>
        /// A field keeps its read handle while it is managed and live and the session may still
        /// need to read it: after a storage fault, once admitted, while admission tries remain
        /// (fewer than 3), or when it holds a write to restore.
        /// </summary>
        private bool NeedsReadOwnership(GameThreadControlField field)
        {
            return field.Managed && !field.Terminal
                && (storageFault || field.InitialAdmitted
                    || field.AdmissionFailures < 3
                    || field.HasWritten);
        }

        /// <summary>
        /// Makes the current value the original, observed and applied baseline. When it already
        /// equals the target, the field is admitted and verified at once with no write. Otherwise
        /// it waits in Observing for Step. Example: original 0 and desired 2 leave AppliedKnown and
        /// InitialAdmitted false.
        /// </summary>
        private static void Capture(GameThreadControlField field, int original, int desired, long now)
        {
            field.Managed = true;
            field.Original = original;
            field.Desired = desired;
            field.Observed = original;
            field.ObservedKnown = true;
            field.Applied = original;
            field.AppliedKnown = original == desired;
            field.InitialAdmitted = original == desired;
            field.Phase = GameThreadControlPhase.Observing;
            field.PolicyVerified = original == desired;
            field.LastCheckedMilliseconds = field.LastObservedMilliseconds = now;
            if (field.InitialAdmitted) {
                field.LastVerifiedMilliseconds = now;
            }
        }

        /// <summary>
        /// The target must be in the thread's current group, the process must span one group only,
        /// the placement must be known, and the processor bit must be set in the allowed mask.
        /// Example: Number 3 with Allowed 0b1010 tests 8 &amp; 10 = 8, so it is allowed; Number 2
        /// tests 4 &amp; 10 = 0, so it is not.
        /// </summary>
        private static bool IdealAllowed(
            GameThreadControlProcessor target,
            GameThreadControlObserved observed,
            GameThreadControlProcess process)
        {
            return !process.MultipleGroups && observed.PlacementKnown
                && target.Group == observed.Group && target.Number < 64
                && (observed.Allowed & (1UL << target.Number)) != 0;
        }

        internal bool Tick()
        {
            bool verified;
            try
            {
                // TickCore takes and releases the lock itself; the lock is taken again here to
                // combine its result with handleFault.
                bool result = TickCore();
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(sync, ref lockTaken);
                    verified = result && !handleFault;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(sync);
                    }
                }
            }
            finally
            {
                // The diagnostic log is flushed even when the pass threw.
                bool diagnosticLock = false;
                try {
                    Monitor.Enter(sync, ref diagnosticLock);
                    diagnosticLog.Flush(clock(), Stopped);
                } finally {
                    if (diagnosticLock) {
                        Monitor.Exit(sync);
                    }
                }
            }
            return verified;
        }

        private bool TickCore()
        {
            // The stop check and the CompareExchange keep a second caller from running a pass
            // while another is active; the second caller simply gets false.
            if (Stopped || Interlocked.CompareExchange(ref ticking, 1, 0) != 0) {
                return false;
            }
            try {
                using (IDisposable operation = authority.EnterUse()) {
                    bool locked = false;
                    try {
                        Monitor.Enter(sync, ref locked);
                        long now = clock();
                        if (disposed || Stopped) {
                            return false;
                        }
                        // Under a storage fault no native work runs, and limit-15 rows are
                        // stopped.
                        if (storageFault) {
                            foreach (GameThreadControlRow row in journal.Rows) {
                                if (StopFailedTimeCriticalControl(row)) {
                                    break;
                                }
                            }
                            return false;
                        }
                        // Between passes the cached state is re-evaluated instead of touching the
                        // native side.
                        if (now < nextTick) {
                            return CompleteVerification(now);
                        }
                        // The next pass is scheduled before the due check, so a tick with nothing
                        // due still waits 2000 ms.
                        nextTick = now + 2000;
                        if (!HasDueField(now)) {
                            return CompleteVerification(now);
                        }
                        // The epoch is captured before any native read so a stop requested during
                        // the pass stops every later write.
                        int epoch = Volatile.Read(ref generation);
                        authority.RequireForward();
                        // An unknown read backs off every due field and keeps the rules. A gone
                        // process marks all fields terminal and stops the session.
                        GameThreadControlProcess process = ReadProcessForMaintenance();
                        if (process == null || process.Read == HardThreadRead.Unknown) {
                            FailProcessObservation(now, null, "进程身份或类别读取未知，暂停写入并保留规则");
                            return false;
                        }
                        if (process.Read == HardThreadRead.Gone) {
                            RequestStop();
                            MarkGone();
                            return false;
                        }
                        // The pass-start class is both recorded and passed to Step as the baseline
                        // that later class reads are compared against.
                        journal.ObservedProcessClass = process.PriorityClass;
                        journal.ProcessObservedMilliseconds = now;
                        journal.ProcessObservedKnown = true;
                        foreach (GameThreadControlRow row in journal.Rows) {
                            if (!Forward(epoch)) {
                                break;
                            }
                            // Priority is handled before Ideal for each row. The pass breaks if a
                            // time-critical row stopped, the class observation was lost or changed
                            // during the priority step, the generation moved, or storage failed.
                            Step(row, row.Priority, true, process, now, epoch);
                            if (StopFailedTimeCriticalControl(row) || (!journal.ProcessObservedKnown
                                || journal.ObservedProcessClass != process.PriorityClass
                                || !Forward(epoch)
                                || storageFault)) {
                                break;
                            }
                            Step(row, row.Ideal, false, process, now, epoch);
                        }
                        // Read the clock again because native calls in the loop took time.
                        return CompleteVerification(clock());
                    } finally {
                        if (locked) {
                            Monitor.Exit(sync);
                        }
                    }
                }
            } catch (Exception exception) {
                // Any exception ends the pass. Closure failures are flagged, every observation is
                // invalidated so verification reports false, the detail keeps the message, and
                // time-critical rows are stopped.
                bool locked = false;
                try {
                    Monitor.Enter(sync, ref locked);
                    StopForClosureFailure(exception);
                    InvalidateObservations();
                    detail = "运行核验未完成；保留规则和收据；" + exception.Message;
                    foreach (GameThreadControlRow row in journal.Rows) {
                        if (StopFailedTimeCriticalControl(row)) {
                            break;
                        }
                    }
                } finally {
                    if (locked) {
                        Monitor.Exit(sync);
                    }
                }
                return false;
            } finally {
                // Transient reads are released and the ticking flag is cleared even after
                // exceptions, so a later Tick can run.
                try {
                    bool locked = false;
                    try {
                        Monitor.Enter(sync, ref locked);
                        ReleaseTransientReads();
                    } finally {
                        if (locked) {
                            Monitor.Exit(sync);
                        }
                    }
                } finally {
                    Volatile.Write(ref ticking, 0);
                }
            }
        }

        private bool Forward(int epoch)
        {
            // A pass may keep writing only while it is not stopped or disposed and no RequestStop
            // has bumped the generation since it started.
            return !Stopped && !disposed && Volatile.Read(ref generation) == epoch;
        }

        private static bool FieldDue(GameThreadControlField field, long now)
        {
            // A field is due when it is managed and live, its backoff has elapsed, and it is
            // admitted or has fewer than 3 admission failures. An unadmitted field is never tried
            // again after its third failure.
            return field.Managed && !field.Terminal
                && now >= field.NextAttempt
                && (field.InitialAdmitted
                    || field.AdmissionFailures < 3);
        }

        private bool HasDueField(long now)
        {
            foreach (GameThreadControlRow row in journal.Rows) {
                if (FieldDue(row.Priority, now) || FieldDue(row.Ideal, now)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clears observation and verification and raises the failure count, capped at 5, which
        /// sets the policy backoff. It returns true only when it charged an admission failure,
        /// which callers use to decide whether to save. Example: an unadmitted field at 2 failures
        /// that is charged reaches 3, gets the budget-exhausted note, and returns true, and
        /// FieldDue then excludes it.
        /// </summary>
        private static bool FailObservation(
            GameThreadControlField field,
            long now,
            bool chargeAdmission,
            string reason)
        {
            field.ObservedKnown = false;
            field.PolicyVerified = false;
            field.Failures = Math.Min(5, field.Failures + 1);
            field.NextAttempt = now + GameThreadControlPolicy.Backoff(field.Failures);
            field.Detail = reason;
            if (!chargeAdmission || field.InitialAdmitted
                || field.AdmissionFailures >= 3) {
                if (!field.InitialAdmitted
                    && field.AdmissionFailures >= 3) {
                    field.Detail += "；首次接管预算耗尽，未生效，停止该字段的首次尝试";
                }
                return false;
            }
            field.AdmissionFailures++;
            if (field.AdmissionFailures >= 3) {
                field.Detail += "；首次接管预算耗尽，未生效，停止该字段的首次尝试";
            }
            return true;
        }

        /// <summary>
        /// Invalidates all observations, then backs off every due field and charges each an
        /// admission failure. chargedField is included even when not due but is never charged,
        /// because Step already counted that attempt before writing. Saves only when a counter
        /// changed, then stops time-critical rows that are now exhausted.
        /// </summary>
        private void FailProcessObservation(long now, GameThreadControlField chargedField, string reason)
        {
            InvalidateObservations();
            bool changed = false;
            bool budgetExhausted = false;
            foreach (GameThreadControlRow row in journal.Rows) {
                GameThreadControlField[] fields = new GameThreadControlField[] {
                    row.Priority, row.Ideal
                };
                foreach (GameThreadControlField field in fields) {
                    if (!FieldDue(field, now) && !ReferenceEquals(field, chargedField)) {
                        continue;
                    }
                    changed |= FailObservation(
                        field,
                        now,
                        !ReferenceEquals(field, chargedField),
                        reason);
                    budgetExhausted |= !field.InitialAdmitted
                        && field.AdmissionFailures >= 3;
                }
            }
            if (changed) {
                Save();
            }
            Trace(
                "process-unknown",
                reason + (budgetExhausted ? "；首次字段接管预算耗尽，未生效；已接管字段仍按退避维护" : ""),
                now,
                "进程读取未确认");
            foreach (GameThreadControlRow row in journal.Rows) {
                if (StopFailedTimeCriticalControl(row)) {
                    break;
                }
            }
        }

        /// <summary>
        /// Charges one admission failure, saves only when a counter changed, and traces the reason.
        /// The next interval is added to the trace unless the admission budget is exhausted.
        /// </summary>
        private void FailFieldObservation(
            GameThreadControlRow row,
            GameThreadControlField field,
            bool priority,
            long now,
            string key,
            string reason,
            string category = "属性读取未确认")
        {
            if (FailObservation(field, now, true, reason)) {
                Save();
            }
            Trace(
                row.Thread.Key + key,
                "线程=" + row.Thread.Tid + "；属性=" + (priority ? "优先级" : "理想核")
                    + "；" + field.Detail + (!field.InitialAdmitted
                        && field.AdmissionFailures >= 3
                        ? ""
                        : "；下次间隔毫秒=" + GameThreadControlPolicy.Backoff(field.Failures)),
                now,
                category);
        }

        /// <summary>
        /// Applies only to limit-15 rows. It stops the session when storage failed, or when the
        /// priority field was never admitted and has used 3 admission attempts. A true result tells
        /// the callers' loops to break.
        /// </summary>
        private bool StopFailedTimeCriticalControl(GameThreadControlRow row)
        {
            if (row.PriorityLimit != 15
                || !storageFault
                    && (row.Priority.InitialAdmitted
                    || row.Priority.AdmissionFailures < 3)) {
                return false;
            }
            RequestStop();
            detail = storageFault
                ? "时间关键账本状态未确认，停止新增写入并等待原账本恢复"
                : "时间关键首次接管预算已耗尽，停止新增写入并等待原账本恢复";
            return true;
        }

        private void Step(
            GameThreadControlRow row,
            GameThreadControlField field,
            bool priority,
            GameThreadControlProcess process,
            long now,
            int epoch)
        {
            // Every native step below is skipped for a field that is not due.
            if (!FieldDue(field, now)) {
                return;
            }
            // The check time is recorded even when the read then fails.
            field.LastCheckedMilliseconds = now;
            GameThreadControlObserved observed;
            // Handle-closure failures propagate; other read errors only back off this field.
            try {
                observed = Read(row.Thread, priority);
            } catch (Exception exception) {
                if (StopForClosureFailure(exception)) {
                    throw;
                }
                FailFieldObservation(
                    row,
                    field,
                    priority,
                    now,
                    priority ? "-priority-read" : "-ideal-read",
                    "原生读取异常，暂停该属性写入；" + exception.Message);
                return;
            }
            // A gone thread ends only this field; the row's other field finds out on its own step.
            if (observed != null && observed.Read == HardThreadRead.Gone) {
                field.Terminal = true;
                field.Phase = GameThreadControlPhase.Gone;
                Save();
                return;
            }
            if (observed == null || observed.Read == HardThreadRead.Unknown
                || priority && !observed.PriorityKnown || !priority && !observed.IdealKnown) {
                FailFieldObservation(
                    row,
                    field,
                    priority,
                    now,
                    priority ? "-priority-read" : "-ideal-read",
                    "原生读回未知，暂停该属性写入");
                return;
            }
            // These remember the old target so a retarget can be saved even when no write happens.
            int previousDesired = field.Desired;
            uint previousProcessClass = field.DesiredProcessClass;
            // For an ideal field or a row whose limit is not 15 this is always true; for a
            // limit-15 priority it holds only while placement is verified. It later decides
            // PolicyVerified.
            bool timeCritical = !priority || row.PriorityLimit != 15
                || TimeCriticalPlacement(row.Thread);
            if (priority) {
                int priorityTarget;
                // The target is recomputed from Original and the current class on every pass, so a
                // class change retargets the field. A limit-15 row without placement targets its
                // Original, undoing its own boost.
                if (!GameThreadControlPolicy.PriorityTarget(
                    process.PriorityClass,
                    field.Original,
                    row.PriorityLimit,
                    out priorityTarget)) {
                    FailFieldObservation(
                        row,
                        field,
                        priority,
                        now,
                        "-priority-scope",
                        "当前进程类别或优先级目标无法核验，暂停该属性写入",
                        "范围未确认");
                    return;
                }
                field.Desired = row.PriorityLimit == 15 && !timeCritical
                    ? field.Original
                    : priorityTarget;
                field.DesiredProcessClass = process.PriorityClass;
                // A limit-15 row whose target is not 15 cannot be policy-verified.
                if (row.PriorityLimit == 15 && field.Desired != 15) {
                    timeCritical = false;
                }
            } else if (!IdealAllowed(GameThreadControlPolicy.Decode(field.Desired), observed, process)) {
                FailFieldObservation(
                    row,
                    field,
                    priority,
                    now,
                    "-ideal-scope",
                    "理想核不属于当前线程、进程及既有范围，暂停该属性写入",
                    "范围未确认");
                return;
            }
            // Observed and its timestamp are updated only after the read and the scope checks
            // succeed.
            field.Observed = priority ? observed.Priority : GameThreadControlPolicy.Encode(observed.Ideal);
            field.ObservedKnown = true;
            field.LastObservedMilliseconds = clock();
            // Reserved means no new priority boost may be written: class 256, or a limit-15 row
            // without placement. An external value is then left alone unless it still equals this
            // session's own last write.
            bool reservedAboveNormal = priority
                && (process.PriorityClass == 256u
                    || row.PriorityLimit == 15 && !timeCritical);
            // Current value already matches: nothing is written. Applied and the verification
            // state are refreshed instead.
            if (field.Observed == field.Desired) {
                bool changedScope = previousDesired != field.Desired
                    || previousProcessClass != field.DesiredProcessClass
                    || !field.AppliedKnown || field.Applied != field.Desired;
                field.Applied = field.Desired;
                field.AppliedKnown = true;
                field.PolicyVerified = timeCritical;
                // For priority the process is read again after the thread read, so verification
                // holds only if the class did not change meanwhile.
                if (priority) {
                    GameThreadControlProcess readbackProcess = ReadProcessForMaintenance();
                    journal.ProcessObservedKnown = readbackProcess != null
                        && readbackProcess.Read == HardThreadRead.Known;
                    if (journal.ProcessObservedKnown) {
                        journal.ObservedProcessClass = readbackProcess.PriorityClass;
                        journal.ProcessObservedMilliseconds = clock();
                    }
                    field.PolicyVerified = timeCritical
                        && journal.ProcessObservedKnown
                        && readbackProcess.PriorityClass == field.DesiredProcessClass;
                    // A gone process ends everything; an unknown read backs off every field, this
                    // one included without a charge.
                    if (!journal.ProcessObservedKnown) {
                        if (readbackProcess != null
                            && readbackProcess.Read == HardThreadRead.Gone) {
                            RequestStop();
                            MarkGone();
                            return;
                        }
                        FailProcessObservation(now, null, "线程读回后进程身份或类别未知，暂停写入并保留规则");
                        if (changedScope) {
                            Save();
                        }
                        return;
                    }
                }
                // A match resets the backoff to the regular 2000 ms cadence.
                field.Failures = 0;
                field.NextAttempt = clock() + 2000;
                // A first read already at target, with no failed admissions and verified policy,
                // admits the field read-only without any write.
                if (!field.InitialAdmitted && field.AdmissionFailures == 0
                    && field.PolicyVerified) {
                    field.InitialAdmitted = true;
                    field.Detail = "首次读取已符合冻结规则，明确只读接管，尚未产生本方写入";
                    changedScope = true;
                }
                if (field.InitialAdmitted && field.PolicyVerified) {
                    field.LastVerifiedMilliseconds = field.LastObservedMilliseconds;
                }
                // Saved only when something persistent changed, so steady passes do not bump the
                // revision.
                if (changedScope) {
                    Save();
                }
                return;
            }
            // A reserved field whose value is not this session's write is left untouched. No save
            // and no backoff happen, so it is checked again on the next pass.
            if (reservedAboveNormal && (!field.HasWritten || field.Observed != field.Written)) {
                field.PolicyVerified = false;
                Trace(
                    row.Thread.Key + "-priority-preserved",
                    "线程=" + row.Thread.Tid + "；当前类别或时间关键资格不准入新增提优，外部优先级保持原样；保留恢复记录",
                    now,
                    "外部优先级保留");
                return;
            }
            // A stop that arrived during the reads cancels the write before any intent is
            // recorded.
            if (!Forward(epoch)) {
                return;
            }
            authority.RequireForward();
            // The clone is the rollback point for every path that aborts before the native call.
            GameThreadControlField previous = field.Clone();
            // Attempts are counted before writing and are not undone by CancelUnwrittenIntent, so
            // aborted attempts still use up the admission budget.
            if (!field.InitialAdmitted) {
                field.AdmissionFailures++;
            }
            bool runtimeCorrection = field.InitialAdmitted;
            if (runtimeCorrection) {
                field.RuntimeAttempts++;
            }
            // In the reserved case, when the current value is still this session's earlier write,
            // Written keeps that value until the new write is acknowledged, so recovery still
            // recognizes the value on the thread as its own.
            bool preservePreviousWrite = reservedAboveNormal
                && previous.HasWritten && field.Observed == previous.Written;
            // Write ownership is marked before the native call so recovery knows about the write
            // even if the process dies mid-write.
            field.HasWritten = true;
            field.Written = preservePreviousWrite ? previous.Written : field.Desired;
            field.AppliedKnown = false;
            field.PolicyVerified = false;
            field.Phase = GameThreadControlPhase.Intent;
            field.Detail = priority
                ? "优先级写前原值为已核验快照；API 不提供原子前值"
                : "理想核写前意图已记录，等待 API 返回实际前值";
            // The intent must be persisted before writing; if saving fails, the in-memory intent
            // is rolled back and the exception is rethrown.
            try {
                Save();
            } catch {
                CancelUnwrittenIntent(field, previous);
                throw;
            }
            // A stop that raced the save is rolled back, and the rollback is persisted too.
            if (!Forward(epoch)) {
                CancelUnwrittenIntent(field, previous);
                Save();
                return;
            }
            bool acknowledgedBeforeWrite;
            GameThreadControlProcess writeProcess;
            // Re-checks everything just before writing: a known process with the same class as at
            // pass start, a known thread value, an ideal target still allowed, placement for a
            // priority of 15, and in the reserved case the thread still holding the previous
            // write.
            try {
                authority.RequireForward();
                writeProcess = ReadProcessForMaintenance();
                GameThreadControlObserved writeObserved = writeProcess != null
                    && writeProcess.Read == HardThreadRead.Known
                    ? Read(row.Thread, priority)
                    : null;
                acknowledgedBeforeWrite = Forward(epoch)
                    && writeProcess != null
                    && writeProcess.Read == HardThreadRead.Known
                    && writeProcess.PriorityClass == process.PriorityClass
                    && writeObserved != null
                    && writeObserved.Read == HardThreadRead.Known
                    && (!priority || writeObserved.PriorityKnown)
                    && (priority || writeObserved.IdealKnown
                        && IdealAllowed(GameThreadControlPolicy.Decode(field.Desired), writeObserved, writeProcess))
                    && (!priority || row.PriorityLimit != 15 || field.Desired != 15 || TimeCriticalPlacement(row.Thread))
                    && (!reservedAboveNormal || writeObserved.Priority == previous.Written);
                if (acknowledgedBeforeWrite) {
                    authority.RequireForward();
                }
            } catch (Exception exception) {
                // On an exception the intent is rolled back first. A closure failure persists the
                // rollback and rethrows; otherwise the field backs off without another admission
                // charge and the rollback is saved.
                CancelUnwrittenIntent(field, previous);
                if (StopForClosureFailure(exception)) {
                    Save();
                    throw;
                }
                if (Forward(epoch)) {
                    FailObservation(
                        field,
                        now,
                        false,
                        "写前核验异常，撤回未执行的意图并退避；" + exception.Message);
                    Trace(
                        row.Thread.Key + (priority ? "-priority-read" : "-ideal-read"),
                        field.Detail,
                        now,
                        "属性读取未确认");
                }
                Save();
                return;
            }
            if (!acknowledgedBeforeWrite) {
                // A failed pre-write check rolls back. An unknown process backs off every due
                // field; any other mismatch backs off only this field.
                CancelUnwrittenIntent(field, previous);
                if (Forward(epoch)) {
                    if (writeProcess == null || writeProcess.Read == HardThreadRead.Unknown) {
                        FailProcessObservation(now, field, "写前进程身份或类别未知，撤回未执行的意图并保留规则");
                    } else {
                        FailObservation(
                            field,
                            now,
                            false,
                            "写前身份、权限或范围未确认，撤回未执行的意图并退避");
                    }
                }
                Save();
                return;
            }
            // Marked unknown before writing so a failed write leaves no stale observation.
            field.ObservedKnown = false;
            // Flags the native call window; it is cleared in finally even if the setter throws.
            inNative = true;
            bool acknowledged;
            GameThreadControlProcessor acknowledgedProcessor;
            try {
                if (priority) {
                    acknowledged = native.SetPriority(row.Thread, field.Desired);
                } else {
                    acknowledged = native.SetIdeal(
                        row.Thread,
                        GameThreadControlPolicy.Decode(field.Desired),
                        out acknowledgedProcessor);
                    // The setter reports the processor held before the write. It is kept only the
                    // first time, so the restore target is the value from before this session's
                    // first write.
                    if (acknowledged && !field.PreviousKnown) {
                        field.Previous = GameThreadControlPolicy.Encode(acknowledgedProcessor);
                        field.PreviousKnown = true;
                    }
                }
            } finally {
                inNative = false;
            }
            // An acknowledged write moves the field to Written; a preserved earlier write is now
            // replaced by the new target.
            if (acknowledged) {
                field.Phase = GameThreadControlPhase.Written;
                field.Applied = field.Desired;
                if (preservePreviousWrite) {
                    field.Written = field.Desired;
                }
            }
            // The acknowledged phase is persisted before the readback, so a crash afterward still
            // shows the write.
            Save();
            GameThreadControlObserved readback;
            // A readback exception, other than a closure failure, counts as unknown while keeping
            // write ownership.
            try {
                readback = Read(row.Thread, priority);
            } catch (Exception exception) {
                if (StopForClosureFailure(exception)) {
                    throw;
                }
                readback = null;
                Trace(
                    row.Thread.Key + (priority ? "-priority-read" : "-ideal-read"),
                    "写后原生读回异常，保留本方写入及恢复归属；" + exception.Message,
                    now,
                    "属性读取未确认");
            }
            field.ObservedKnown = readback != null
                && readback.Read == HardThreadRead.Known
                && (priority ? readback.PriorityKnown : readback.IdealKnown);
            if (field.ObservedKnown) {
                field.Observed = priority ? readback.Priority : GameThreadControlPolicy.Encode(readback.Ideal);
                field.LastObservedMilliseconds = clock();
            }
            // The effect counts as verified only when the setter acknowledged and a known readback
            // equals the target. Admission also needs the row's limit to be other than 15 or the
            // time-critical flag to hold.
            bool effectVerified = acknowledged && field.ObservedKnown && field.Observed == field.Desired;
            if (effectVerified) {
                field.Applied = field.Desired;
                field.AppliedKnown = true;
                if (row.PriorityLimit != 15 || timeCritical) {
                    field.InitialAdmitted = true;
                }
            }
            // A priority write is valid only under the class it was computed for. An unknown or
            // changed class marks the field unverified and retries it after 2000 ms. A gone
            // process stops everything, and an unknown one also backs off all due fields.
            if (priority) {
                GameThreadControlProcess postWriteProcess = ReadProcessForMaintenance();
                journal.ProcessObservedKnown = postWriteProcess != null
                    && postWriteProcess.Read == HardThreadRead.Known;
                if (journal.ProcessObservedKnown) {
                    journal.ObservedProcessClass = postWriteProcess.PriorityClass;
                    journal.ProcessObservedMilliseconds = clock();
                }
                if (!journal.ProcessObservedKnown
                    || postWriteProcess.PriorityClass != process.PriorityClass) {
                    field.PolicyVerified = false;
                    field.NextAttempt = clock() + 2000;
                    field.Detail = effectVerified
                        ? "优先级相对值与本方效果已读回，写后进程类别变化；本轮策略基准未确认，下个周期重算"
                        : "优先级写后身份、类别或相对值未确认，保留首次有限准入及恢复归属";
                    if (!journal.ProcessObservedKnown) {
                        if (postWriteProcess != null
                            && postWriteProcess.Read == HardThreadRead.Gone) {
                            RequestStop();
                            MarkGone();
                            return;
                        }
                        // Makes the field due now so FailProcessObservation backs it off along
                        // with the other due fields.
                        field.NextAttempt = now;
                        FailProcessObservation(
                            now,
                            field,
                            "优先级写后进程身份或类别未知，保留本方效果与恢复归属");
                    }
                    Save();
                    return;
                }
            }
            // Success: priority verification follows the time-critical flag, and an ideal field is
            // checked against the actual readback. Corrections count only for runtime corrections
            // that verify.
            if (effectVerified) {
                field.Applied = field.Desired;
                field.AppliedKnown = true;
                if (row.PriorityLimit != 15 || timeCritical) {
                    field.InitialAdmitted = true;
                }
                field.PolicyVerified = priority
                    ? timeCritical
                    : IdealAllowed(GameThreadControlPolicy.Decode(field.Desired), readback, process);
                field.Phase = field.PolicyVerified
                    ? GameThreadControlPhase.Verified
                    : GameThreadControlPhase.Written;
                field.Failures = 0;
                field.NextAttempt = clock() + 2000;
                if (field.PolicyVerified) {
                    field.LastVerifiedMilliseconds = field.LastObservedMilliseconds;
                }
                if (runtimeCorrection && field.PolicyVerified) {
                    field.Corrections++;
                }
                field.Detail = field.PolicyVerified
                    ? "写入及实际读回已确认；字段继续受管，不补充启动或恢复预算"
                    : "原生效果已读回，当前范围策略未确认，保留归属并等待正常核验";
                Save();
                string trace = row.Thread.Key + (priority ? "-priority-write" : "-ideal-write");
                string text = "线程=" + row.Thread.Tid + "；属性=" + (priority ? "优先级" : "理想核")
                    + (field.PolicyVerified ? "；已按规则纠正并读回；目标=" : "；原生效果已确认，策略范围未确认；目标=")
                    + field.Desired;
                Trace(
                    trace,
                    text,
                    now,
                    field.PolicyVerified ? "字段纠偏已核验" : "字段效果待核验");
            } else {
                // An unconfirmed write or readback loses its applied state and backs off, with
                // failures capped at 5; write ownership stays recorded for recovery.
                field.AppliedKnown = false;
                field.PolicyVerified = false;
                field.Failures = Math.Min(5, field.Failures + 1);
                field.NextAttempt = clock() + GameThreadControlPolicy.Backoff(field.Failures);
                field.Detail = "原生写入或读回未确认；运行纠正按退避继续，首次准入仍有上限";
                Save();
                Trace(
                    row.Thread.Key + (priority ? "-priority-fail" : "-ideal-fail"),
                    "线程=" + row.Thread.Tid + "；属性=" + (priority ? "优先级" : "理想核")
                        + "；未核验，保留规则；下次间隔毫秒=" + GameThreadControlPolicy.Backoff(field.Failures),
                    now,
                    "字段写入未确认");
            }
        }

        /// <summary>
        /// Puts back the write-ownership and phase fields from the clone taken before the intent.
        /// Attempt counters are not restored, and the field is left unverified.
        /// </summary>
        private static void CancelUnwrittenIntent(
            GameThreadControlField field,
            GameThreadControlField previous)
        {
            field.HasWritten = previous.HasWritten;
            field.Written = previous.Written;
            field.Applied = previous.Applied;
            field.AppliedKnown = previous.AppliedKnown;
            field.Previous = previous.Previous;
            field.PreviousKnown = previous.PreviousKnown;
            field.Phase = previous.Phase;
            field.PolicyVerified = false;
            field.Detail = "写前代次、权限或范围变化，已撤回未执行的原生写入意图";
        }

        /// <summary>
        /// Safe without the lock. Bumping the generation makes every running pass fail Forward
        /// before its next write.
        /// </summary>
        internal void RequestStop()
        {
            Interlocked.Exchange(ref stopping, 1);
            Interlocked.Increment(ref generation);
        }

        internal bool StopRecovery()
        {
            // The stop is requested before the lock so a running pass stops at its next Forward
            // check and then releases the lock.
            RequestStop();
            using (IDisposable operation = authority.EnterUse()) {
                bool locked = false;
                try {
                    Monitor.Enter(sync, ref locked);
                    bool recovered;
                    try {
                        recovered = StopRecoveryCore();
                    } finally {
                        try {
                            // Handle release is skipped while a native write is in progress; the
                            // log is flushed as stopped.
                            if (!inNative) {
                                ReleaseTransientReads();
                            }
                        } finally {
                            diagnosticLog.Flush(clock(), true);
                        }
                    }
                    return recovered && !handleFault;
                } finally {
                    if (locked) {
                        Monitor.Exit(sync);
                    }
                }
            }
        }

        private bool StopRecoveryCore()
        {
            // After dispose nothing is touched; the result only says whether debt remains.
            if (disposed) {
                return !storageFault && !GameThreadControlPolicy.Pending(journal);
            }
            if (inNative) {
                return false;
            }
            authority.RequireRecovery();
            try {
                // Exited and live targets have separate budgets of 3 passes each. The counter
                // rises before any work, so failing passes still use it up. Example: with
                // RecoveryPasses at 3 the call returns the current debt status without reading
                // anything.
                bool exit = native.TargetExited;
                if (exit ? journal.ExitRecoveryPasses >= 3
                    : journal.RecoveryPasses >= 3) {
                    return !storageFault && !GameThreadControlPolicy.Pending(journal);
                }
                if (exit) {
                    journal.ExitRecoveryPasses++;
                } else {
                    journal.RecoveryPasses++;
                }
                // After a storage fault the persisted revision is reloaded so the next save's
                // expected revision matches the store; the in-memory rows are kept as they are.
                if (storageFault) {
                    GameThreadControlJournal persisted = store.Load();
                    journal.Revision = persisted.Revision;
                    storageFault = false;
                }
                // The stop state is persisted before any restore write.
                journal.Stopping = true;
                Save();
                // An exited target has no attributes left to restore, so every field is marked
                // gone.
                if (exit) {
                    MarkGone();
                    return true;
                }
                GameThreadControlProcess process = native.ReadProcess();
                if (process != null && process.Read == HardThreadRead.Gone) {
                    MarkGone();
                    return true;
                }
                // Each row's Priority is restored before its Ideal; the result is true only when
                // the journal reports nothing pending.
                foreach (GameThreadControlRow row in journal.Rows) {
                    Recover(row, row.Priority, true);
                    Recover(row, row.Ideal, false);
                }
                detail = GameThreadControlPolicy.Pending(journal)
                    ? "线程属性恢复待确认，保留原账本与归属"
                    : "线程属性恢复已确认";
                return !GameThreadControlPolicy.Pending(journal);
            } catch (Exception exception) {
                // A closure failure is flagged; any exception leaves the debt in place and returns
                // false.
                StopForClosureFailure(exception);
                detail = "线程属性恢复未完成；" + exception.Message;
                return false;
            }
        }

        private void Recover(GameThreadControlRow row, GameThreadControlField field, bool priority)
        {
            // Nothing pending: a managed field that never wrote has nothing to undo and becomes
            // terminal.
            if (!GameThreadControlPolicy.Pending(field)) {
                if (field.Managed && !field.HasWritten) {
                    field.Terminal = true;
                }
                return;
            }
            // Each field gets at most 3 restore attempts, counted and saved before any action.
            if (field.RestoreAttempts >= 3) {
                return;
            }
            field.RestoreAttempts++;
            Save();
            // A gone thread settles the field; an unknown read leaves it pending for a later
            // attempt.
            GameThreadControlObserved observed = Read(row.Thread, priority);
            if (observed != null && observed.Read == HardThreadRead.Gone) {
                field.Terminal = true;
                field.Phase = GameThreadControlPhase.Gone;
                Save();
                return;
            }
            if (observed == null || observed.Read != HardThreadRead.Known
                || priority && !observed.PriorityKnown
                || !priority && !observed.IdealKnown) {
                return;
            }
            int current = priority ? observed.Priority : GameThreadControlPolicy.Encode(observed.Ideal);
            field.Observed = current;
            field.ObservedKnown = true;
            field.LastObservedMilliseconds = clock();
            // Priority restores to Original. Ideal restores to the processor the setter reported
            // before the first write, or Original when none was reported. A restore value recorded
            // earlier overrides both.
            int restoreValue = priority
                ? field.Original
                : field.PreviousKnown ? field.Previous : field.Original;
            if (field.RestoreValueKnown) {
                restoreValue = field.RestoreValue;
            }
            // Already at the restore value: the field is settled without writing.
            if (current == restoreValue) {
                field.Terminal = true;
                field.Phase = GameThreadControlPhase.Restored;
                Save();
                return;
            }
            // Without a reported prior ideal processor the field stays in debt rather than
            // guessing a target.
            if (!priority && !field.PreviousKnown) {
                field.Detail = "理想核 API 实际前值未落盘，保留恢复债务";
                Save();
                return;
            }
            // If the current value is not this session's last write, another writer changed it
            // after this session, and that value is not overwritten.
            int expectedWritten = field.Written;
            if (current != expectedWritten) {
                field.Detail = "关闭后属性不再匹配本方写值，保留记录并避免覆盖外部后写值";
                Save();
                return;
            }
            // The restore intent and its target are persisted before the write.
            field.Phase = GameThreadControlPhase.Restoring;
            field.RestoreValue = restoreValue;
            Save();
            authority.RequireRecovery();
            // One more read right before the write confirms the value is still what was just seen.
            GameThreadControlObserved writeback = Read(row.Thread, priority);
            if (writeback == null || writeback.Read != HardThreadRead.Known
                || (priority
                    ? !writeback.PriorityKnown || writeback.Priority != current
                    : !writeback.IdealKnown
                        || GameThreadControlPolicy.Encode(writeback.Ideal) != current)) {
                return;
            }
            // The setter runs inside the inNative window, which is cleared in finally.
            inNative = true;
            bool changed;
            GameThreadControlProcessor writeProcessor;
            try {
                if (priority) {
                    changed = native.SetPriority(row.Thread, restoreValue);
                } else {
                    changed = native.SetIdeal(
                        row.Thread,
                        GameThreadControlPolicy.Decode(restoreValue),
                        out writeProcessor);
                    // If the ideal setter reports a prior processor different from what was read,
                    // the value changed in between. That processor becomes the new restore target
                    // and the value just written becomes this session's write, so the next attempt
                    // writes it back.
                    if (changed && GameThreadControlPolicy.Encode(writeProcessor) != current) {
                        field.RestoreValue = GameThreadControlPolicy.Encode(writeProcessor);
                        field.RestoreValueKnown = true;
                        field.Written = restoreValue;
                        Save();
                        return;
                    }
                }
            } finally {
                inNative = false;
            }
            // An unacknowledged write leaves the field pending for its remaining attempts.
            if (!changed) {
                return;
            }
            field.Written = restoreValue;
            Save();
            // Only a readback equal to the restore value settles the field; otherwise it stays
            // pending.
            GameThreadControlObserved readback = Read(row.Thread, priority);
            if (readback != null && readback.Read == HardThreadRead.Known
                && (priority
                    ? readback.PriorityKnown && readback.Priority == restoreValue
                    : readback.IdealKnown
                        && GameThreadControlPolicy.Encode(readback.Ideal) == restoreValue)) {
                field.Observed = restoreValue;
                field.LastObservedMilliseconds = clock();
                field.Terminal = true;
                field.Phase = GameThreadControlPhase.Restored;
                Save();
            }
        }

        /// <summary>
        /// Marks every field terminal and gone and persists the stop. A save failure propagates
        /// before detail is updated.
        /// </summary>
        private void MarkGone()
        {
            journal.Stopping = true;
            foreach (GameThreadControlRow row in journal.Rows) {
                GameThreadControlField[] fields = new GameThreadControlField[] {
                    row.Priority, row.Ideal
                };
                foreach (GameThreadControlField field in fields) {
                    field.Terminal = true;
                    field.Phase = GameThreadControlPhase.Gone;
                }
            }
            Save();
            detail = "原进程或线程已退出，原属性不再存在";
        }

        public void Dispose()
        {
            // The stop is requested before the lock so a running pass stops first; a second call
            // after success returns early.
            RequestStop();
            using (IDisposable operation = authority.EnterUse()) {
                bool locked = false;
                try {
                    Monitor.Enter(sync, ref locked);
                    diagnosticLog.Flush(clock(), true);
                    if (disposed) {
                        return;
                    }
                    // While debt or a fault remains, Dispose throws and keeps native and store
                    // open so StopRecovery can still run. Native is disposed before store.
                    if (GameThreadControlPolicy.Pending(journal) || storageFault || handleFault) {
                        throw new InvalidOperationException("统一线程恢复未结清，保留资源归属");
                    }
                    native.Dispose();
                    store.Dispose();
                    disposed = true;
                } finally {
                    if (locked) {
                        Monitor.Exit(sync);
                    }
                }
            }
        }
    }
}
