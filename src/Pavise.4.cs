/*
 * Turns one pre-placement frame capture sample into a fixed evidence record and decides from it
 * which threads of a process may be admitted. UnifiedThreadCaptureEvidence copies the sample and
 * pins the presenter and worker threads to thread-id-plus-creation identities.
 * UnifiedThreadAdmissionPolicy.Select runs the shared gates: process identity, a 65-second
 * freshness window, sample validity, a single submission stream and a still-present presenter.
 * SelectEnhanced and SelectPresenterPriority start from Select, then add relation checks and CPU
 * ready-queue checks through UnifiedThreadPressurePolicy.Accept. UnifiedThreadRuntimeSampling
 * reads process CPU and per-thread CPU times for a role set, and any identity mismatch makes the
 * whole read fail.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PaviseApp
{
    /// <summary>
    /// An immutable record built once per sample; the admission policies read only these fields,
    /// never the sample itself.
    /// </summary>
    internal sealed class UnifiedThreadCaptureEvidence
    {
        internal readonly int Pid;
        internal readonly int PresenterTid;
        internal readonly int WorkerTid;
        internal readonly int Streams;
        internal readonly int StablePartners;
        /// <summary>
        /// Birth is the process creation time and, together with Pid, identifies the process;
        /// Observed is the capture time and must share the tick unit of the now passed to Select.
        /// </summary>
        internal readonly long Birth;
        internal readonly long Observed;
        /// <summary>
        /// True only when the sample reports a valid present, no capture issue and zero lost
        /// events; a null sample leaves it false.
        /// </summary>
        internal readonly bool Valid;
        internal readonly bool StreamsKnown;
        internal readonly bool PresentIdentityOnly;
        /// <summary>
        /// Stays null unless the sample's thread map holds a positive creation time for that thread
        /// id, so a role is never pinned by its thread number alone.
        /// </summary>
        internal readonly HardThreadIdentity Presenter;
        internal readonly HardThreadIdentity Worker;
        internal readonly ThreadRelationSnapshot Relation;
        internal readonly string FailureReason;

        /// <summary>
        /// FailureReason is computed before the null check, so a null sample still gets a readable
        /// reason while every other field keeps its default value.
        /// </summary>
        internal UnifiedThreadCaptureEvidence(FrameCoordinationSample sample, long observed) {
            Observed = observed;
            FailureReason = CaptureFailure(sample);
            if (sample == null) return;
            Pid = sample.Pid;
            Birth = sample.Birth;
            PresenterTid = sample.PresentTid;
            WorkerTid = sample.WorkerTid;
            PresentIdentityOnly = sample.PresentIdentityOnly;
            Streams = sample.PresentStreamCount;
            StreamsKnown = sample.PresentStreamsKnown;
            StablePartners = sample.StablePartnerCount;
            Valid = sample.PresentValid && sample.Issue == FrameCaptureIssue.None &&
                    sample.LostEvents == 0;
            Relation = sample.Relation;
            // A zero or negative thread id means no candidate was chosen; the map lookup is
            // skipped and Presenter stays null, which Select later rejects.
            if (sample.PresentTid > 0) {
                long creation;
                if (sample.Threads.TryGetValue(sample.PresentTid, out creation) && creation > 0L)
                    Presenter = new HardThreadIdentity(sample.PresentTid, creation);
            }
            if (sample.WorkerTid > 0) {
                long creation;
                if (sample.Threads.TryGetValue(sample.WorkerTid, out creation) && creation > 0L)
                    Worker = new HardThreadIdentity(sample.WorkerTid, creation);
            }
        }

        /// <summary>
        /// Returns an empty string when the sample has no stage. Otherwise it appends the stage
        /// plus a note on where the failure came from: stages starting with "ledger-" or "channel-"
        /// point to this program's own capture side, and any other stage counts as a system call
        /// return.
        /// </summary>
        private static string TraceOrigin(FrameCoordinationSample sample) {
            string stage = sample.TraceStage ?? "";
            if (stage.Length == 0) return "";
            string owner = stage.StartsWith("ledger-", StringComparison.Ordinal)
                ? "（本程序采集回执未就绪，不是系统拒绝）"
                : stage.StartsWith("channel-", StringComparison.Ordinal)
                    ? "（本程序采集通道占用或已关闭）" : "（系统调用返回）";
            return "；失败阶段=" + stage + owner;
        }

        /// <summary>
        /// Joins every problem found, separated by full-width semicolons, with a separator added
        /// only once text exists. For example, no issue, 2 lost events and 3 streams gives
        /// "丢失事件=2；成功提交流数量=3". The selection and relation reasons are skipped when their text
        /// already appears, for example inside Detail.
        /// </summary>
        private static string CaptureFailure(FrameCoordinationSample sample) {
            if (sample == null) return "采样未返回";
            string reason = sample.Issue == FrameCaptureIssue.None
                ? ""
                : FrameCoordinationSample.IssueText(sample.Issue) +
                  "；采集错误=" + sample.Issue + "；返回码=" + sample.TraceCode + TraceOrigin(sample);
            if (sample.LostEvents != 0)
                reason += (reason.Length == 0 ? "" : "；") + "丢失事件=" + sample.LostEvents;
            if (!string.IsNullOrEmpty(sample.Detail))
                reason += (reason.Length == 0 ? "" : "；") + sample.Detail;
            if (!string.IsNullOrEmpty(sample.PresentSelectionReason) &&
                reason.IndexOf(sample.PresentSelectionReason, StringComparison.Ordinal) < 0)
                reason += (reason.Length == 0 ? "" : "；") + "呈现选择=" + sample.PresentSelectionReason;
            if (sample.Relation != null && !sample.Relation.Valid
                && !string.IsNullOrEmpty(sample.Relation.Reason)
                && reason.IndexOf(sample.Relation.Reason, StringComparison.Ordinal) < 0)
                reason += (reason.Length == 0 ? "" : "；") + "线程关系=" + sample.Relation.Reason;
            // Repeats the stream gates that Select applies, so a rejection message names an
            // unknown source field or a stream count other than one.
            if (!sample.PresentStreamsKnown)
                reason += (reason.Length == 0 ? "" : "；") + "呈现来源字段未核验";
            else if (sample.PresentStreamCount != 1)
                reason += (reason.Length == 0 ? "" : "；") + "成功提交流数量=" + sample.PresentStreamCount;
            // A fully clean sample still gets the generic text here; Select reads FailureReason
            // only when Valid is false.
            return reason.Length == 0 ? "采样未通过完整性核验" : reason;
        }
    }

    internal static class UnifiedThreadAdmissionPolicy
    {
        /// <summary>
        /// Each gate sets reason and returns an empty array, and the gate order decides which
        /// message the caller sees. The manual flag changes only the success text, and the result
        /// holds at most the presenter.
        /// </summary>
        internal static HardThreadIdentity[] Select(
            UnifiedThreadCaptureEvidence evidence, ThreadTimes current, CriticalThreadHotspot[] hotspots,
            int pid, long birth, long now, bool manual, out string reason) {
            reason = "尚未完成可用于准入的放置前观察；CPU 热点仅作候选";
            if (evidence == null) return new HardThreadIdentity[0];
            // A reused pid with a different creation time fails here, so evidence from an earlier
            // process instance is never applied.
            if (evidence.Pid != pid || evidence.Birth != birth) {
                reason = "放置前观察的进程身份不匹配";
                return new HardThreadIdentity[0];
            }
            // A now earlier than the observation means the clocks cannot be ordered, so the
            // evidence is refused instead of treated as fresh.
            if (now < evidence.Observed) {
                reason = "放置前观察的时间顺序不可核验";
                return new HardThreadIdentity[0];
            }
            // With 100 ns ticks the limit is 650,000,000; evidence observed 66 seconds ago, a
            // difference of 660,000,000, is refused.
            if (now - evidence.Observed > TimeSpan.FromSeconds(65.0).Ticks) {
                reason = "放置前观察已超过 65 秒新鲜度，不用旧证据接管新角色";
                return new HardThreadIdentity[0];
            }
            if (!evidence.Valid) {
                reason = "放置前观察无效：" + evidence.FailureReason;
                return new HardThreadIdentity[0];
            }
            if (!CriticalThreadObservation.Valid(current, birth, now)) {
                reason = "当前线程身份或 CPU 快照不可核验";
                return new HardThreadIdentity[0];
            }
            if (!evidence.StreamsKnown) {
                reason = "呈现来源字段未核验；不能把提交最多的线程当作游戏主线程";
                return new HardThreadIdentity[0];
            }
            if (evidence.Streams != 1) {
                reason = "成功提交流数量=" + evidence.Streams + "，不满足单一来源条件";
                return new HardThreadIdentity[0];
            }
            if (evidence.Presenter == null) {
                reason = "放置前观察缺少固定呈现候选身份";
                return new HardThreadIdentity[0];
            }
            // The current snapshot must still contain the presenter identity, so a thread id
            // reused by a new thread is not admitted under the old role.
            if (!CriticalThreadRuntimePolicy.Contains(current, evidence.Presenter)) {
                reason = "呈现候选身份已变化；不把复用线程号接入旧规则";
                return new HardThreadIdentity[0];
            }
            reason = manual
                ? "已确认单一呈现提交候选；手动目标仅固定该角色，不声称整核独占或完整关键路径"
                : "两半窗口内单一来源及呈现身份均已核验；只准入呈现角色，不据此确认伙伴或完整关键路径";
            return new HardThreadIdentity[1] { evidence.Presenter };
        }

        /// <summary>
        /// Succeeds only after Select succeeds, and then requires a confirmed single
        /// presenter–worker pair with sustained CPU queueing; it returns the worker first and the
        /// presenter second.
        /// </summary>
        internal static HardThreadIdentity[] SelectEnhanced(
            UnifiedThreadCaptureEvidence evidence, ThreadTimes current,
            CriticalThreadHotspot[] hotspots, int pid, long birth, long now, out string reason) {
            HardThreadIdentity[] presenter = Select(evidence, current, hotspots, pid, birth, now, false, out reason);
            if (presenter.Length == 0) return presenter;
            CriticalThreadHotspot[] stableHotspots = hotspots ?? new CriticalThreadHotspot[0];
            // Takes the first non-null hotspot and counts the non-null hotspots whose CpuShare
            // lies within 0.10 of it, the first one included. Shares 0.40, 0.35 and 0.48 give a
            // count of 3 and a rejection. Only distance from the first hotspot is tested, not
            // distance between each pair.
            CriticalThreadHotspot first = Array.Find(stableHotspots, delegate(CriticalThreadHotspot item) {
                return item != null;
            });
            if (first != null && Array.FindAll(stableHotspots, delegate(CriticalThreadHotspot item) {
                return item != null && Math.Abs(item.CpuShare - first.CpuShare) <= 0.10;
            }).Length >= 3) {
                reason = "多个相近高负载候选存在可互换线程池歧义；不启用伙伴增强，独立呈现角色另行判断";
                return new HardThreadIdentity[0];
            }
            // Exactly one stable partner is accepted; zero or several partners are refused, and
            // none is picked from a larger group.
            if (evidence.StablePartners != 1) {
                reason = "关联工作组为空或超过首版两角色额度；不从已知组中任意截取伙伴";
                return new HardThreadIdentity[0];
            }
            ThreadRelationSnapshot relation = evidence.Relation;
            if (relation == null) {
                reason = "放置前观察缺少线程关系摘要";
                return new HardThreadIdentity[0];
            }
            // Lost events or an invalid summary make the ready-queue and link counts below
            // unreliable, so they are not used.
            if (!relation.Valid || relation.LostEvents != 0) {
                reason = "线程关系摘要无效：" + relation.Reason + "；丢失事件=" + relation.LostEvents;
                return new HardThreadIdentity[0];
            }
            if (relation.OverflowedThreads != 0) {
                reason = "关系观察存在溢出或完整性未知；不把竞争候选缺失当作唯一伙伴；溢出桶=" + relation.OverflowedThreads;
                return new HardThreadIdentity[0];
            }
            // The relation must describe the same process and the same two identities, matched by
            // tid and creation, as the evidence, and the worker must also still be present in the
            // current snapshot.
            if (relation.Pid != pid || relation.Birth != birth || relation.Presenter == null ||
                relation.Worker == null || evidence.Worker == null ||
                relation.Presenter.Tid != evidence.Presenter.Tid ||
                relation.Presenter.Creation != evidence.Presenter.Creation ||
                relation.Worker.Tid != evidence.Worker.Tid ||
                relation.Worker.Creation != evidence.Worker.Creation ||
                !CriticalThreadRuntimePolicy.Contains(current, evidence.Worker)) {
                reason = "固定关键角色组尚未确认；不依据 CPU 排名或无效 Ready 摘要提优";
                return new HardThreadIdentity[0];
            }
            if (relation.Presenter.StateConflicts != 0 || relation.Worker.StateConflicts != 0) {
                reason = "关键角色调度状态存在歧义：呈现=" + relation.Presenter.StateConflicts +
                    "；伙伴=" + relation.Worker.StateConflicts;
                return new HardThreadIdentity[0];
            }
            // Every direction, presenter to worker and back, must be seen at least 3 times in each
            // half of the window, so a link seen in one half only is refused.
            if (relation.ForwardFirst < 3 || relation.ForwardSecond < 3 ||
                relation.ReverseFirst < 3 || relation.ReverseSecond < 3) {
                reason = "两半窗口的双向关联不足：呈现到伙伴=" + relation.ForwardFirst + "/" +
                    relation.ForwardSecond + "；伙伴到呈现=" + relation.ReverseFirst + "/" +
                    relation.ReverseSecond;
                return new HardThreadIdentity[0];
            }
            if (relation.PresentIntervals < 16) {
                reason = "成功 Present 间隔不足：" + relation.PresentIntervals + "/16";
                return new HardThreadIdentity[0];
            }
            // Refuses when both roles have fewer than 3 ready intervals or when their combined
            // ready time is not positive, which is the case when the frame rate is bound by
            // waiting rather than by CPU queueing.
            if ((relation.Presenter.ReadyIntervals < 3 && relation.Worker.ReadyIntervals < 3) ||
                relation.Presenter.ReadyMs + relation.Worker.ReadyMs <= 0.0) {
                reason = "当前没有足够的 CPU 就绪排队证据；等待 GPU 或限帧不启用伙伴增强";
                return new HardThreadIdentity[0];
            }
            string presenterPressure;
            string workerPressure;
            // Both roles are evaluated so that a rejection can report both messages; one
            // qualifying role is enough, and the success text uses the presenter's message when
            // the presenter qualifies.
            bool presenterPersistent = UnifiedThreadPressurePolicy.Accept(
                relation, relation.Presenter, out presenterPressure);
            bool workerPersistent = UnifiedThreadPressurePolicy.Accept(
                relation, relation.Worker, out workerPressure);
            if (!presenterPersistent && !workerPersistent) {
                reason = "关联角色未取得持续CPU排队资格；" + presenterPressure + "；" + workerPressure;
                return new HardThreadIdentity[0];
            }
            reason = "首次窗口存在稳定双向关联及持续CPU排队；" +
                (presenterPersistent ? presenterPressure : workerPressure);
            return new HardThreadIdentity[2] { evidence.Worker, evidence.Presenter };
        }

        /// <summary>
        /// Calls Select with no hotspots, then requires the relation to match the presenter
        /// identity and the presenter alone to pass Accept. The appended reason is whatever text
        /// was written last: Select's success text when an earlier relation test fails, otherwise
        /// Accept's message.
        /// </summary>
        internal static HardThreadIdentity[] SelectPresenterPriority(
            UnifiedThreadCaptureEvidence evidence, ThreadTimes current,
            int pid, long birth, long now, out string reason) {
            HardThreadIdentity[] presenter = Select(evidence, current, null, pid, birth, now, false, out reason);
            if (presenter.Length == 0) return presenter;
            ThreadRelationSnapshot relation = evidence.Relation;
            if (relation == null || relation.Pid != pid || relation.Birth != birth ||
                relation.Presenter == null || relation.Presenter.Tid != presenter[0].Tid ||
                relation.Presenter.Creation != presenter[0].Creation ||
                !UnifiedThreadPressurePolicy.Accept(relation, relation.Presenter, out reason)) {
                reason = "呈现角色已识别，持续排队资格未确认；" + reason;
                return new HardThreadIdentity[0];
            }
            reason = "仅呈现角色具有持续CPU排队资格，只做普通提优且不写优先核；" + reason;
            return presenter;
        }
    }

    internal static class UnifiedThreadPressurePolicy
    {
        /// <summary>
        /// Requires sustained CPU queueing in both halves of the window for one role, with its
        /// numbers placed in reason whenever the inputs are well formed.
        /// </summary>
        internal static bool Accept(
            ThreadRelationSnapshot relation, ThreadRelationMetrics role, out string reason) {
            reason = "缺少可核验的两半窗口 CPU 排队证据";
            // Any malformed half-window, such as NaN values, zero duration or ready time above
            // known time, fails before ratios are computed, so no division by zero occurs.
            if (relation == null || !relation.Valid || relation.LostEvents != 0 ||
                role == null || role.StateConflicts != 0 ||
                !Window(relation.FirstHalfDurationMs, role.KnownFirstMs, role.ReadyFirstMs) ||
                !Window(relation.SecondHalfDurationMs, role.KnownSecondMs, role.ReadySecondMs)) return false;
            // Example: a first half of 1000 ms with 950 ms known and 15 ms ready gives 95%
            // coverage and 1.5% ready time.
            double knownFirst = role.KnownFirstMs / relation.FirstHalfDurationMs;
            double knownSecond = role.KnownSecondMs / relation.SecondHalfDurationMs;
            double readyFirst = role.ReadyFirstMs / relation.FirstHalfDurationMs;
            double readySecond = role.ReadySecondMs / relation.SecondHalfDurationMs;
            reason = "线程=" + role.Tid + "；前后半已知覆盖=" + Percent(knownFirst) + "/" +
                Percent(knownSecond) + "；前后半Ready占窗口=" + Percent(readyFirst) + "/" +
                Percent(readySecond) + "；ReadyP95毫秒=" +
                role.ReadyP95Ms.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            // Both halves need at least 90% coverage and at least 1% ready time, and the role
            // needs at least 2 ready intervals in each half, at least 4 in total, and a finite P95
            // of at least 0.2 ms.
            if (knownFirst < .90 || knownSecond < .90 || readyFirst < .01 || readySecond < .01 ||
                role.ReadyFirstIntervals < 2 || role.ReadySecondIntervals < 2 ||
                role.ReadyIntervals < 4 || !Finite(role.ReadyP95Ms) || role.ReadyP95Ms < .2) {
                reason += "；未达到持续排队门槛：两半覆盖90%、各自Ready占1%、各2次起始片段且P95至少0.2毫秒";
                return false;
            }
            reason += "；两半持续CPU排队已核验，收益仍由独立对照判断";
            return true;
        }
        /// <summary>
        /// The 0.000001 slack absorbs floating rounding when ready equals known or known equals
        /// duration.
        /// </summary>
        private static bool Window(double duration, double known, double ready) {
            return Finite(duration) && Finite(known) && Finite(ready) && duration > 0.0 &&
                known >= 0.0 && ready >= 0.0 && known <= duration + .000001 &&
                ready <= known + .000001;
        }
        private static bool Finite(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
        /// <summary>
        /// Uses the invariant culture so the decimal separator does not depend on locale; 0.015
        /// becomes "1.50%".
        /// </summary>
        private static string Percent(double value) {
            return (100.0 * value).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }
    }

    internal static class UnifiedThreadRuntimeSampling
    {
        /// <summary>
        /// Upper bound on the roles that Read will open thread handles for in one call.
        /// </summary>
        internal const int MaximumRoles = 32;

        /// <summary>
        /// Fails when the pid is not positive, the birth is not positive, the handle cannot be
        /// opened, or the creation time differs from birth. The handle is closed on every path.
        /// </summary>
        internal static bool ReadProcessCpu(int pid, long birth, out long processCpu) {
            processCpu = 0L;
            if (pid <= 0 || birth <= 0L) return false;
            IntPtr process = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (process == IntPtr.Zero) return false;
            try {
                long creation;
                ulong ignored;
                return Native.QueryProcessSample(process, out creation, out processCpu, out ignored) &&
                    creation == birth && processCpu >= 0L;
            } finally { Native.CloseHandle(process); }
        }

        /// <summary>
        /// All or nothing: any bad role, unopened handle, identity mismatch or overflow returns
        /// null and never a partial snapshot.
        /// </summary>
        internal static ThreadTimes Read(int pid, long birth, HardThreadIdentity[] roles) {
            if (pid <= 0 || birth <= 0L || roles == null || roles.Length == 0 || roles.Length > MaximumRoles)
                return null;
            IntPtr process = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (process == IntPtr.Zero) return null;
            try {
                long processBirth, processCpu;
                ulong cycles;
                if (!Native.QueryProcessSample(process, out processBirth, out processCpu, out cycles) ||
                    processBirth != birth)
                    return null;
                // The three lists are filled together, so index i in Ids, Created and Cpu
                // describes the same thread.
                List<long> ids = new List<long>(roles.Length);
                List<long> created = new List<long>(roles.Length);
                List<long> cpu = new List<long>(roles.Length);
                HashSet<int> seen = new HashSet<int>();
                foreach (HardThreadIdentity role in roles) {
                    // A null role or a repeated tid rejects the whole read instead of counting a
                    // thread twice.
                    if (role == null || !seen.Add(role.Tid)) return null;
                    IntPtr thread = Native.OpenThread(Native.THREAD_QUERY_LIMITED_INFORMATION, false, role.Tid);
                    if (thread == IntPtr.Zero) return null;
                    try {
                        long itemBirth, exit, kernel, user;
                        // The thread must belong to this pid, carry the pinned creation time,
                        // report no exit time, and have non-negative kernel and user times.
                        if (Native.QueryThreadOwnerPid(thread) != pid || !Native.GetThreadTimes(thread,
                            out itemBirth, out exit, out kernel, out user) ||
                            itemBirth != role.Creation || exit != 0L || kernel < 0L || user < 0L)
                            return null;
                        ids.Add(role.Tid);
                        created.Add(itemBirth);
                        // Checked addition turns an overflowing sum into an OverflowException,
                        // which the catch below turns into null.
                        cpu.Add(checked(kernel + user));
                    } finally { Native.CloseHandle(thread); }
                }
                // Require one coherent process generation across birth, CPU,
                // and ownership reads, and across every role conversion above.
                if (Native.QueryProcessIdentityState(process, birth) != Native.IdentityMatch) return null;
                // The snapshot is stamped with AutoCores.NowTicks after all reads and keyed by the
                // process birth, which the validity checks in later calls compare against.
                return new ThreadTimes { Creation = birth, ProcessCpu = processCpu,
                    Ticks = AutoCores.NowTicks, Ids = ids.ToArray(), Created = created.ToArray(),
                    Cpu = cpu.ToArray() };
            } catch (OverflowException) { return null;
            } finally { Native.CloseHandle(process); }
        }
    }
}
