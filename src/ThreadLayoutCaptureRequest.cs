/*
 * Tracks one process, identified by pid and birth, through a bounded series of thread-role
 * captures, and decides when a capture may start and whether its result counts as a frozen
 * baseline. Callers report foreground changes and identity snapshots, poll NeedsCapture or
 * NextCaptureDueTicks, then pair TryBegin with Complete for the stage it returned. Complete
 * classifies the sample, moves the baseline state machine and stores per-stage auxiliary evidence.
 * Intervention, review and cancel requests reshape that state. Every field is read and written
 * under one lock, and the report callback is invoked only after that lock is released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PaviseApp
{
    internal sealed class ThreadLayoutCaptureRequest
    {
        /// <summary>
        /// Receives the stage title, a detail line and a usable flag after each completed capture;
        /// it may be null.
        /// </summary>
        private readonly Action<string, string, bool> report;
        private readonly bool workload;
        internal bool WorkloadObservation { get { return workload; } }
        internal readonly int Pid;
        internal readonly long Birth;
        internal readonly string Identity;
        internal readonly bool PresentIdentityOnly;
        private readonly object gate = new object();
        private readonly long createdAt;
        private readonly int maximumAttempts;
        /// <summary>
        /// Each usable baseline accepted in workload mode is appended here and never removed, so
        /// two confirmations leave two entries.
        /// </summary>
        private readonly List<UnifiedThreadCaptureEvidence> workloadBaselines =
            new List<UnifiedThreadCaptureEvidence>();
        private BaselineState baselineState = BaselineState.Pending;
        private bool foreground = true, capturing, canceled,
            captureForegroundLost;
        private bool rejudged, workloadConfirmation, roleReview;
        private long appliedAt, nextBaselineAt, foregroundSince;
        private long lastIdentitySnapshot;
        private int attempts, baselineAttempts, identityConfirmations;
        /// <summary>
        /// Holds the stage handed out by TryBegin; Complete ignores any call whose stage does not
        /// match, and -1 means no capture is running.
        /// </summary>
        private int activeStage = -1;
        private UnifiedThreadCaptureEvidence unifiedBaseline;
        private UnifiedThreadCaptureEvidence lastBaselineAttempt;
        /// <summary>
        /// Indexed by stage, so slot 0 holds the baseline capture's evidence and slot 1 the review
        /// capture's.
        /// </summary>
        private readonly CriticalThreadAuxiliaryEvidence[] evidence =
            new CriticalThreadAuxiliaryEvidence[2];
        internal ThreadLayoutCaptureRequest(int pid, long birth, string identity,
            long now, Action<string, string, bool> writer,
            bool workloadMode = false, bool presentIdentityOnly = false)
        {
            // Workload observation needs relation data that a present-identity-only capture does
            // not collect, so the two modes are rejected together.
            if (workloadMode && presentIdentityOnly) throw new ArgumentException(
                "工作组观察不能使用仅呈现身份采集", "presentIdentityOnly");
            Pid = pid;
            Birth = birth;
            Identity = identity;
            report = writer;
            PresentIdentityOnly = presentIdentityOnly;
            workload = workloadMode;
            // Workload mode gets three full captures and render mode two; every request below
            // stops once attempts reaches this number.
            maximumAttempts = workloadMode ? 3 : 2;
            createdAt = foregroundSince = now;
            // Ticks are TimeSpan ticks, 10,000,000 per second, so the first baseline becomes due
            // 15 seconds after creation.
            nextBaselineAt = now + TimeSpan.FromSeconds(15).Ticks;
        }
        /// <summary>
        /// A real change restarts the foreground timer and clears identity confirmations, so a
        /// capture needs fresh stable foreground time and two new snapshots.
        /// </summary>
        internal void SetForeground(bool value, long now)
        {
            lock (gate)
            {
                if (foreground == value) return;
                foreground = value;
                foregroundSince = now;
                identityConfirmations = 0;
                lastIdentitySnapshot = 0;
                // Losing foreground during a running capture is remembered so Complete refuses
                // that sample even if foreground has returned by then.
                if (!value && capturing) captureForegroundLost = true;
            }
        }
        /// <summary>
        /// Returns true once the baseline has left the waiting states, that is Frozen, Exhausted or
        /// Intervened, or once the request is canceled.
        /// </summary>
        internal bool ReadyForPlacement(long now)
        { lock (gate) return canceled ||
                (baselineState != BaselineState.Pending &&
                 baselineState != BaselineState.CoolingDown); }
        /// <summary>
        /// Counts consecutive valid snapshots up to 2. An invalid snapshot, a background state or a
        /// clock going backwards resets the count to 0, and a repeated timestamp is ignored.
        /// </summary>
        internal void ObserveIdentitySnapshot(bool valid, long now)
        {
            lock (gate)
            {
                if (!valid || !foreground || now < lastIdentitySnapshot)
                { identityConfirmations = 0; lastIdentitySnapshot = 0; return; }
                if (now == lastIdentitySnapshot) return;
                // A gap over 30 seconds restarts the count at 1. Example: snapshots at 0s and 10s
                // give 2, but a third at 50s drops back to 1.
                identityConfirmations = (lastIdentitySnapshot == 0 ||
                    now - lastIdentitySnapshot >
                    TimeSpan.FromSeconds(30).Ticks) ? 1 :
                    Math.Min(2, identityConfirmations + 1);
                lastIdentitySnapshot = now;
            }
        }
        /// <summary>
        /// long.MaxValue means no capture is due. Callers compare now against it, so it must be
        /// read under the lock.
        /// </summary>
        private long NextCaptureDueLocked()
        {
            if (canceled || capturing || attempts >= maximumAttempts ||
                !foreground || appliedAt > 0) return long.MaxValue;
            // The first baseline waits 15 seconds from both creation and the last foreground
            // change. Example: created at 0s, foreground since 8s, due at 23s.
            if (baselineState == BaselineState.Pending)
                return Math.Max(createdAt + TimeSpan.FromSeconds(15).Ticks,
                    foregroundSince + TimeSpan.FromSeconds(15).Ticks);
            // A retry waits until nextBaselineAt and also until 30 seconds of steady foreground;
            // Frozen, Exhausted and Intervened schedule nothing.
            return baselineState == BaselineState.CoolingDown ? Math.Max(nextBaselineAt,
                foregroundSince + TimeSpan.FromSeconds(30).Ticks) : long.MaxValue;
        }
        internal long NextCaptureDueTicks
        { get { lock (gate) return NextCaptureDueLocked(); } }
        internal bool HasUsableBaseline
        { get { lock (gate) return !canceled && unifiedBaseline != null; } }
        internal bool ObservationExhausted
        { get { lock (gate) return !capturing && (canceled ||
            attempts >= maximumAttempts || baselineState == BaselineState.Exhausted ||
            baselineState == BaselineState.Intervened); } }
        /// <summary>
        /// Requires the capture to be due and identity confirmed. A stale identity confirmation,
        /// over 30 seconds old, blocks it even when the time is due.
        /// </summary>
        internal bool NeedsCapture(long now)
        { ReadyForPlacement(now); lock (gate)
            return now >= NextCaptureDueLocked() && IdentityReadyLocked(now); }
        /// <summary>
        /// Unlike NeedsCapture, a running capture still needs an observer, so this stays true until
        /// Complete clears capturing.
        /// </summary>
        internal bool NeedsObserver(long now)
        { ReadyForPlacement(now); lock (gate)
            return !canceled &&
                (capturing || (now >= NextCaptureDueLocked() && IdentityReadyLocked(now))); }
        /// <summary>
        /// Needs two confirmations, and the latest one at most 30 seconds before now.
        /// </summary>
        private bool IdentityReadyLocked(long now)
        { return identityConfirmations >= 2 && now >= lastIdentitySnapshot &&
                now - lastIdentitySnapshot <= TimeSpan.FromSeconds(30).Ticks; }
        internal bool RejudgeAvailable
        { get { lock (gate) return !canceled && !capturing && !rejudged &&
                appliedAt == 0 && attempts < maximumAttempts &&
                baselineState == BaselineState.Frozen; } }
        /// <summary>
        /// Allowed once per request and only from Frozen. It drops the baseline and reopens
        /// CoolingDown due immediately, though the 30-second foreground floor in
        /// NextCaptureDueLocked still applies.
        /// </summary>
        internal bool TryRejudge(long now)
        { lock (gate)
          { if (canceled || capturing || rejudged || appliedAt != 0 ||
                attempts >= maximumAttempts ||
                baselineState != BaselineState.Frozen) return false;
            rejudged = true;
            workloadConfirmation = false;
            unifiedBaseline = null;
            lastBaselineAttempt = null;
            baselineState = BaselineState.CoolingDown;
            nextBaselineAt = now; return true; } }
        internal int WorkloadBaselineCount
        { get { lock (gate) return workloadBaselines.Count; } }
        /// <summary>
        /// Returns an empty array after Cancel, otherwise a copy of the list so callers never see
        /// later additions.
        /// </summary>
        internal UnifiedThreadCaptureEvidence[] ReadWorkloadBaselines()
        { bool ignored; return ReadWorkloadBaselines(out ignored); }
        internal UnifiedThreadCaptureEvidence[] ReadWorkloadBaselines(
            out bool currentBaselineUsable)
        {
            lock (gate)
            {
                currentBaselineUsable = !canceled &&
                    unifiedBaseline != null;
                return canceled ? new UnifiedThreadCaptureEvidence[0] :
                    workloadBaselines.ToArray();
            }
        }
        /// <summary>
        /// Collects another workload baseline 5 seconds from now while fewer than two exist. It
        /// does not set rejudged, so TryRejudge stays available afterwards.
        /// </summary>
        internal bool RequestWorkloadConfirmation(long now)
        {
            lock (gate)
            {
                if (!WorkloadObservation || canceled || capturing ||
                    appliedAt != 0 || attempts >= maximumAttempts ||
                    baselineState != BaselineState.Frozen ||
                    workloadBaselines.Count >= 2) return false;
                unifiedBaseline = lastBaselineAttempt = null;
                workloadConfirmation = true;
                baselineState = BaselineState.CoolingDown;
                nextBaselineAt = now + TimeSpan.FromSeconds(5).Ticks;
                return true;
            }
        }
        /// <summary>
        /// With two workload baselines already recorded, this spends the single rejudge on one more
        /// confirming capture.
        /// </summary>
        internal bool RequestWorkloadRoleConfirmation(long now)
        {
            lock (gate)
            {
                if (!WorkloadObservation || canceled || capturing ||
                    rejudged || appliedAt != 0 || attempts >= maximumAttempts ||
                    baselineState != BaselineState.Frozen ||
                    workloadBaselines.Count < 2) return false;
                rejudged = workloadConfirmation = true;
                unifiedBaseline = lastBaselineAttempt = null;
                baselineState = BaselineState.CoolingDown;
                nextBaselineAt = now + TimeSpan.FromSeconds(5).Ticks;
                return true;
            }
        }
        internal bool RequestWorkloadRoleReview(long now)
        { return RequestRoleReview(now, true); }
        internal bool RequestRenderRoleReview(long now)
        { return RequestRoleReview(now, false); }
        /// <summary>
        /// Unlike the other requests this may follow an applied intervention. It clears appliedAt
        /// and both evidence slots, so the next baseline describes the new role.
        /// </summary>
        private bool RequestRoleReview(long now, bool workloadMode)
        {
            lock (gate)
            {
                if (WorkloadObservation != workloadMode || canceled ||
                    capturing || rejudged || attempts >= maximumAttempts)
                    return false;
                rejudged = roleReview = true;
                appliedAt = 0;
                unifiedBaseline = lastBaselineAttempt = null;
                Array.Clear(evidence, 0, evidence.Length);
                baselineState = BaselineState.CoolingDown;
                nextBaselineAt = now + TimeSpan.FromSeconds(5).Ticks;
                return true;
            }
        }
        /// <summary>
        /// Stage 0 is a baseline capture, chosen while the state is Pending or CoolingDown. Every
        /// start consumes one attempt, and baseline starts are also counted separately.
        /// </summary>
        internal bool TryBegin(long now, out int stage)
        {
            stage = -1; ReadyForPlacement(now); lock (gate)
            {
                if (now < NextCaptureDueLocked() || !IdentityReadyLocked(now))
                    return false;
                stage = baselineState == BaselineState.Pending ||
                    baselineState == BaselineState.CoolingDown ? 0 : 1;
                // Clearing the lost-foreground flag here scopes it to this capture alone.
                capturing = true; captureForegroundLost = false;
                activeStage = stage; attempts++;
                if (stage == 0) baselineAttempts++;
                return true;
            }
        }
        internal void Complete(int stage, FrameCoordinationSample sample)
        { Complete(stage, sample, AutoCores.NowTicks); }
        internal void Complete(int stage, FrameCoordinationSample sample,
            long completedAt)
        {
            bool invalidated, foregroundInvalidated, auxiliaryUsable;
            bool usableBaseline = false;
            lock (gate)
            {
                // A late or duplicate Complete, or one for a different stage, leaves state
                // untouched and writes no report.
                if (!capturing || stage != activeStage) return;
                capturing = false; activeStage = -1;
                // A sample taken for a different purpose than this request was created for is
                // marked as a failed capture before it is judged.
                if (sample != null && (sample.PresentIdentityOnly !=
                        PresentIdentityOnly || (PresentIdentityOnly &&
                    (!sample.LayoutObservation || sample.PresenterOnly ||
                     sample.Relation != null))))
                    sample.Reject(FrameCaptureIssue.CaptureFailed,
                        "采集用途与原观察请求不一致，本轮样本弃用");
                // A baseline that finished after MarkApplied would describe the changed layout, so
                // it is excluded.
                invalidated = stage == 0 && appliedAt > 0;
                foregroundInvalidated = captureForegroundLost || !foreground;
                if (stage == 0 && !canceled && !invalidated && !foregroundInvalidated)
                {
                    lastBaselineAttempt = new UnifiedThreadCaptureEvidence(
                        sample, completedAt);
                    // Render mode needs a valid presenter and exactly one known present stream.
                    // Workload mode accepts no issue or insufficient evidence, but needs zero lost
                    // events and a valid workload relation graph.
                    usableBaseline = sample != null && sample.Pid == Pid &&
                        sample.Birth == Birth && (!WorkloadObservation ?
                            lastBaselineAttempt.Valid &&
                            lastBaselineAttempt.Presenter != null &&
                            sample.PresentStreamsKnown &&
                            sample.PresentStreamCount == 1 :
                            (sample.Issue == FrameCaptureIssue.None ||
                             sample.Issue ==
                                 FrameCaptureIssue.InsufficientEvidence) &&
                            sample.LostEvents == 0 && sample.Relation != null &&
                            sample.Relation.WorkloadValid);
                    if (usableBaseline)
                    {
                        unifiedBaseline = lastBaselineAttempt;
                        baselineState = BaselineState.Frozen;
                        if (WorkloadObservation)
                            workloadBaselines.Add(lastBaselineAttempt);
                    }
                }
                // A failed baseline goes to Intervened if an intervention landed, to Exhausted if
                // attempts are spent, otherwise retries 30 seconds later. Example in render mode:
                // a failure at 0s retries at 30s or later, and a second failure makes attempts 2
                // of 2, giving Exhausted.
                if (stage == 0 && !usableBaseline)
                {
                    if (invalidated) baselineState = BaselineState.Intervened;
                    else if (attempts >= maximumAttempts)
                        baselineState = BaselineState.Exhausted;
                    else { baselineState = BaselineState.CoolingDown;
                        nextBaselineAt = completedAt + TimeSpan.FromSeconds(30).Ticks; }
                }
                // Stricter than the baseline rule: the sample and its relation must both be valid,
                // belong to this pid and birth, and report no lost events.
                auxiliaryUsable = !canceled && !foregroundInvalidated &&
                    sample != null && sample.Pid == Pid && sample.Birth == Birth &&
                    !invalidated && sample.Valid && sample.Issue ==
                        FrameCaptureIssue.None && sample.LostEvents == 0 &&
                    sample.Relation != null && sample.Relation.Valid &&
                    sample.Relation.Pid == Pid && sample.Relation.Birth == Birth &&
                    sample.Relation.LostEvents == 0;
                // The slot is overwritten even when unusable, keeping the observation time with a
                // null relation.
                evidence[stage] = new CriticalThreadAuxiliaryEvidence {
                    Relation = auxiliaryUsable ? sample.Relation : null,
                    ObservedTicks = completedAt };
            }
            // The report is built outside the lock; Attempts re-acquires it, and the report
            // callback never runs while the lock is held.
            string title = stage == 0 ? "角色基线" : "角色复核";
            string strictRelation = "；关系可用=" + auxiliaryUsable;
            string detail = "采集次数=" + Attempts + "/" + maximumAttempts +
                "；基线已冻结=" + usableBaseline + strictRelation;
            if (PresentIdentityOnly)
                detail += "；采集用途=仅呈现身份；调度关系、CPU排队与换核分布=未采集";
            if (sample != null) detail += "；丢失事件=" + sample.LostEvents +
                "；返回码=" + sample.TraceCode + "；来源字段已核验=" +
                    sample.PresentStreamsKnown +
                "；成功提交流数量=" + sample.PresentStreamCount +
                "；呈现候选=" + sample.PresentTid + "；相关事件=" +
                sample.Events + "（参考=" + FrameCoordinationSampler.MaxRelevantEvents +
                "）；系统事件=" + sample.SystemEvents + "（参考=" +
                FrameCoordinationSampler.MaxSystemEvents +
                "）；采样CPU毫秒=" + CpuText(sample.CpuMs) +
                "（参考=" + CpuText(FrameCoordinationSampler.MaxCaptureCpuMs) +
                "）；事件消费CPU毫秒=" + CpuText(sample.ConsumerCpuMs) +
                "；采集调用CPU毫秒=" + CpuText(sample.CallerCpuMs) +
                "；后处理让出次数=" + sample.ProcessingYields +
                "；线程身份未核验=" +
                    sample.ThreadIdentityReadFailures;
            if (sample != null && sample.ThreadIdentityReadFailures > 0)
                detail += "；首个未核验TID=" +
                    sample.FirstUnverifiedThreadId + "；身份错误码=" +
                    sample.FirstThreadIdentityError + "；身份失败阶段=" +
                    sample.FirstThreadIdentityStage;
            if (sample != null && sample.Relation != null)
                detail += "；工作图可用=" + sample.Relation.WorkloadValid +
                    "；详细候选=" + sample.Relation.WorkloadThreads.Length +
                    "；溢出线程桶=" + sample.Relation.OverflowedThreads +
                    "；工作图截断=" + sample.Relation.WorkloadTruncated +
                    "；状态转换=" + sample.Relation.RecordedTransitions +
                    "（参考=" + ThreadRelationCollector.MaximumTransitions +
                    "）；状态块=" + sample.Relation.AllocatedBlocks +
                    "（参考=" + ThreadRelationCollector.MaximumBlocks + "）";
            if (WorkloadObservation && sample != null && sample.Relation != null &&
                !sample.Relation.WorkloadValid)
                detail += "；工作图原因=" +
                    ShortReason(sample.Relation.WorkloadReason);
            // The failure reason is taken from a fresh evidence object only when neither the
            // baseline nor the relation was usable.
            if (sample == null) detail += "；原因=采样未返回";
            else if (!usableBaseline && !auxiliaryUsable)
                detail += "；原因=" + ShortReason(
                    new UnifiedThreadCaptureEvidence(sample,
                        completedAt).FailureReason);
            if (invalidated) detail += "；采集期间已施加干预，本轮不能作为原布局基线";
            if (foregroundInvalidated)
                detail += "；采集期间前台资格中断，本轮不能作为准入基线";
            // Workload and present-identity-only requests report success by baseline usability;
            // render requests report it by relation usability.
            Write(title, detail, WorkloadObservation || PresentIdentityOnly ?
                usableBaseline : auxiliaryUsable);
        }
        /// <summary>
        /// Flattens line breaks and keeps at most 256 characters, so one reason stays on one log
        /// line.
        /// </summary>
        private static string ShortReason(string reason)
        { string text = (reason ?? "未知").Replace('\r', ' ').Replace('\n', ' ');
          return text.Length > 256 ? text.Substring(0, 256) : text; }
        /// <summary>
        /// NaN, infinite or negative CPU times print as unknown; others use three decimals with
        /// invariant formatting.
        /// </summary>
        private static string CpuText(double value)
        { return double.IsNaN(value) || double.IsInfinity(value) || value < 0 ?
                "未知" : value.ToString("F3", CultureInfo.InvariantCulture); }
        internal string DescribeState() { return DescribeState(AutoCores.NowTicks); }
        internal string DescribeState(long now)
        {
            lock (gate)
            {
                // Phase text checks canceled first and then capturing, so both hide the baseline
                // state. In CoolingDown, role review wins over workload confirmation, and that
                // wins over rejudge.
                string phase = canceled ? "已取消" : capturing ? "正在采集角色基线，尚未完成" :
                    baselineState == BaselineState.Pending ? "等待首次基线" :
                    baselineState == BaselineState.CoolingDown ?
                        (roleReview ? "原角色已退出，等待稳定前台后用剩余次数复核新角色" :
                        (workloadConfirmation ?
                            "等待稳定前台后使用剩余次数确认工作组角色" :
                        (rejudged ? "负载已升高，等待稳定前台后用剩余次数重新判定" :
                        "基线未通过，等待稳定前台后使用剩余次数"))) :
                    baselineState == BaselineState.Frozen ? "有效基线已冻结" :
                    baselineState == BaselineState.Exhausted ? "基线未通过，完整采集预算已耗尽" :
                    "已施加干预，禁止重建原布局基线";
                return "观察阶段=" + phase + "；完整采集次数=" + attempts + "/" +
                    maximumAttempts + "；基线采集次数=" + baselineAttempts +
                    "；连续身份确认=" + identityConfirmations + "/2；下次采集=" +
                    (NextCaptureDueLocked() == long.MaxValue ? "当前无新增采集" :
                        "至少等待" + Math.Ceiling(Math.Max(0,
                            NextCaptureDueLocked() - now) / 10000000.0) + "秒") +
                    "；接管后观察=" + (appliedAt > 0 ? "已停止追加" : "尚未施加干预");
            }
        }
        /// <summary>
        /// Falls back to the last baseline attempt when none was frozen, so the result may be an
        /// unusable sample. Returns null after Cancel or once Intervened.
        /// </summary>
        internal UnifiedThreadCaptureEvidence ReadUnifiedBaseline()
        { lock (gate) return canceled ||
              baselineState == BaselineState.Intervened ? null :
                (unifiedBaseline ?? lastBaselineAttempt); }
        /// <summary>
        /// Only the first call counts. Without a frozen baseline, the state becomes Intervened and
        /// the last attempt is dropped, so no pre-intervention layout can be read later.
        /// </summary>
        internal void MarkApplied(long now)
        {
            lock (gate) { if (canceled || appliedAt != 0) return;
                appliedAt = now; if (unifiedBaseline == null)
                { baselineState = BaselineState.Intervened; lastBaselineAttempt = null; }
            }
        }
        internal void Cancel() { lock (gate) canceled = true; }
        internal int Attempts { get { lock (gate) return attempts; } }
        /// <summary>
        /// Returns new objects built from the filled slots, zero to two, so callers cannot alter
        /// the stored evidence.
        /// </summary>
        internal CriticalThreadAuxiliaryEvidence[] ReadAuxiliaryEvidence()
        {
            lock (gate) {
                if (canceled) return new CriticalThreadAuxiliaryEvidence[0];
                List<CriticalThreadAuxiliaryEvidence> result =
                    new List<CriticalThreadAuxiliaryEvidence>(2);
                foreach (CriticalThreadAuxiliaryEvidence evidence in this.evidence)
                    if (evidence != null) result.Add(new CriticalThreadAuxiliaryEvidence {
                        Relation = evidence.Relation,
                        ObservedTicks = evidence.ObservedTicks });
                return result.ToArray();
            }
        }
        /// <summary>
        /// Exceptions from the report callback are swallowed so reporting cannot break Complete.
        /// </summary>
        private void Write(string stage, string detail, bool usable)
        { try { if (report != null) report(stage, detail, usable); } catch {} }
        /// <summary>
        /// Pending waits for the first baseline and CoolingDown waits for a retry. Frozen holds a
        /// usable baseline. Exhausted and Intervened are terminal until a role review reopens them.
        /// </summary>
        private enum BaselineState
        { Pending, CoolingDown, Frozen, Exhausted, Intervened }
    }
}
