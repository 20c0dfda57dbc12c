/*
 * Holds the results of one thread and frame-present capture for a game process: identity, CPU
 * times, event counters, present-stream summaries and the issue that ended the capture. The
 * capture code fills the public fields directly and records per-thread CPU readings taken before
 * and after the trace window. CpuZeroGrowthVerified later checks those readings to prove that a
 * thread did no work inside the window. Reject marks the sample unusable and sets its issue text.
 * DescribePresentCapture turns the present-related fields into one diagnostic line.
 */
using System.Collections.Generic;
using System.Globalization;

namespace PaviseApp
{
    internal sealed class FrameCoordinationSample
    {
        internal int Pid; internal int PresentTid; internal int WorkerTid; internal long Birth;
        internal bool Valid;
        internal bool PresentValid;
        internal bool NoChangeNeeded;
        internal bool PriorityReserved;
        internal bool PresenterOnly;
        internal bool PresentIdentityOnly;
        internal bool LayoutObservation;
        internal string Detail;
        /// <summary>
        /// Only CpuMs starts at zero. The other two CPU figures start at -1, and code that reads
        /// them has to handle that.
        /// </summary>
        internal double CpuMs, ConsumerCpuMs = -1, CallerCpuMs = -1;
        internal int ProcessingYields;
        internal int ThreadIdentityReadFailures;
        internal int FirstThreadIdentityError;
        internal int FirstUnverifiedThreadId;
        internal string FirstThreadIdentityStage;
        internal FrameCaptureIssue Issue;
        internal int TraceCode;
        internal int Events, SystemEvents, SchedulerSwitches;
        internal uint LostEvents;
        /// <summary>
        /// The trace strings start empty rather than null. DescribePresentCapture reads
        /// TraceFailureDetail.Length without a null check.
        /// </summary>
        internal string TraceStage = "";
        internal string TraceFailureDetail = "";
        internal ThreadRelationSnapshot Relation;
        internal bool PresentStreamsKnown;
        internal int PresentStreamCount;
        internal int StablePartnerCount;
        internal string PresentFirstHalf;
        internal string PresentSecondHalf;
        internal string PresentSelectionReason;
        internal string PresentSources;
        internal int PresentSourceReadSuccesses;
        internal int PresentSourceReadFailures;
        internal int PresentFlagsReadFailures;
        internal int UntrackedPresentEvents;
        internal int UnsupportedPresentEvents;
        /// <summary>
        /// Both version fields use -1 to mean that no such event was seen. The description prints
        /// that case as a placeholder instead of a number.
        /// </summary>
        internal int FirstUnsupportedPresentVersion = -1;
        internal int UnmatchedPresentStops;
        internal int ReplacedPresentStarts;
        internal int UnclosedPresentStarts;
        internal int ZeroPresentSources;
        internal int EdgePresentStops;
        internal int EdgePresentStarts;
        internal int PresentSourceCapacityEvents;
        internal uint FirstPropertyFailureCode;
        internal int FirstPropertyFailureVersion = -1;
        internal Dictionary<int, long> Threads = new Dictionary<int, long>();
        private readonly Dictionary<int, CpuReading> cpuBefore = new Dictionary<int, CpuReading>();
        private readonly Dictionary<int, CpuReading> cpuAfter = new Dictionary<int, CpuReading>();

        /// <summary>
        /// Counts every failure but keeps the thread id, error and stage of the first failure only.
        /// Later calls change only the counter.
        /// </summary>
        internal void RecordThreadIdentityFailure(int tid, int error, string stage)
        {
            ThreadIdentityReadFailures++;
            if (ThreadIdentityReadFailures != 1) return;
            FirstUnverifiedThreadId = tid;
            FirstThreadIdentityError = error;
            FirstThreadIdentityStage = stage;
        }

        /// <summary>
        /// Joins the present-capture counters into a single full-width-semicolon-separated line.
        /// Unset string summaries print placeholders. The TDH error code prints only once a failure
        /// version has been recorded, since FirstPropertyFailureCode's default of 0 is not a real
        /// error.
        /// </summary>
        internal string DescribePresentCapture()
        {
            return "捕获Issue=" + Issue +
                "；采集用途=" + (PresentIdentityOnly ? "仅呈现身份，调度关系未采集" : "完整或兼容观察") +
                "；呈现选择=" + (PresentSelectionReason ?? Detail ?? "尚未完成") +
                (TraceFailureDetail.Length == 0 ? "" : "；ETW证据=" + TraceFailureDetail) +
                "；单呈现角色已核验=" + PresentValid + "；前半提交=" + (PresentFirstHalf ?? "未汇总") +
                "；后半提交=" + (PresentSecondHalf ?? "未汇总") +
                "；逐来源提交=" + (PresentSources ?? "未汇总") +
                "；来源读取成功=" + PresentSourceReadSuccesses +
                "；来源读取失败=" + PresentSourceReadFailures +
                "；Flags读取失败=" + PresentFlagsReadFailures +
                "；零来源=" + ZeroPresentSources +
                "；首次TDH错误码=" + (FirstPropertyFailureVersion < 0
                    ? "无" : FirstPropertyFailureCode.ToString(CultureInfo.InvariantCulture)) +
                "；首次TDH错误版本=" + (FirstPropertyFailureVersion < 0
                    ? "无" : FirstPropertyFailureVersion.ToString(CultureInfo.InvariantCulture)) +
                "；未跟踪呈现事件=" + UntrackedPresentEvents +
                "；不支持呈现版本事件=" + UnsupportedPresentEvents +
                "；首次不支持版本=" + (FirstUnsupportedPresentVersion < 0
                    ? "无" : FirstUnsupportedPresentVersion.ToString(CultureInfo.InvariantCulture)) +
                "；未配对结束=" + UnmatchedPresentStops +
                "；重复开始=" + ReplacedPresentStarts +
                "；采集结束仍未配对开始=" + UnclosedPresentStarts +
                "；窗口边界提交=" + EdgePresentStops + "/" + EdgePresentStarts +
                "；来源容量事件=" + PresentSourceCapacityEvents;
        }

        /// <summary>
        /// A later call for the same thread overwrites the earlier reading. "At" holds the time
        /// after the read finished, so the reading is known to come before At.
        /// </summary>
        internal void RecordThreadCpuBefore(int tid, long creation, long kernel, long user, long readAfter)
        {
            cpuBefore[tid] = new CpuReading { Creation = creation, Kernel = kernel, User = user, At = readAfter };
        }

        /// <summary>
        /// "At" holds the time just before the read started, so the reading is known to come after
        /// At. Together with the before reading, this brackets the window from both sides.
        /// </summary>
        internal void RecordThreadCpuAfter(int tid, long creation, long kernel, long user, long readBefore)
        {
            cpuAfter[tid] = new CpuReading { Creation = creation, Kernel = kernel, User = user, At = readBefore };
        }

        /// <summary>
        /// Returns true only when both readings exist for the thread and share its creation time,
        /// so a reused thread id fails. The before reading must end by begin and the after reading
        /// must start at or after end. Kernel and user times must also be equal, for example kernel
        /// 500 and user 200 in both readings. Any growth, a missing reading, a negative time or
        /// begin &gt;= end gives false.
        /// </summary>
        internal bool CpuZeroGrowthVerified(int tid, long creation, long begin, long end)
        {
            CpuReading reading;
            CpuReading completed;
            return tid > 0 && creation > 0L && begin < end &&
                cpuBefore.TryGetValue(tid, out reading) && cpuAfter.TryGetValue(tid, out completed) &&
                reading.Creation == creation && completed.Creation == creation &&
                reading.At <= begin && completed.At >= end &&
                reading.Kernel >= 0L && reading.User >= 0L && completed.Kernel >= reading.Kernel &&
                completed.User >= reading.User && completed.Kernel == reading.Kernel &&
                completed.User == reading.User;
        }

        /// <summary>
        /// Changes this instance in place and returns it, so a capture path can return a rejected
        /// sample in one expression. Extra text is appended after " | " only when it is non-empty.
        /// </summary>
        internal FrameCoordinationSample Reject(FrameCaptureIssue issue, string extra = null)
        {
            Valid = false;
            PresentValid = false;
            Issue = issue;
            Detail = IssueText(issue) + (string.IsNullOrEmpty(extra) ? "" : " | " + extra);
            return this;
        }

        /// <summary>
        /// Each case passes a Chinese and an English message to PerformancePolicy.Text. Issues
        /// without their own case, such as InsufficientEvidence, fall through to the generic "no
        /// stable evidence yet" message.
        /// </summary>
        internal static string IssueText(FrameCaptureIssue issue)
        {
            switch (issue)
            {
                case FrameCaptureIssue.Canceled: return PerformancePolicy.Text(
                    "前台或守护状态变化，本轮采样取消", "Focus or guard state changed; capture canceled");
                case FrameCaptureIssue.TargetChanged: return PerformancePolicy.Text(
                    "游戏进程已退出或切换，本轮采样取消", "Game process exited or changed; capture canceled");
                case FrameCaptureIssue.TargetUnavailable: return PerformancePolicy.Text(
                    "游戏进程身份暂时无法核验", "Game process identity could not be verified");
                case FrameCaptureIssue.ThreadBudget: return PerformancePolicy.Text(
                    "游戏线程数量超过采样预算", "Game thread count exceeds the capture budget");
                case FrameCaptureIssue.TraceUnavailable: return PerformancePolicy.Text(
                    "线程事件采样未能启动", "Thread event capture could not start");
                case FrameCaptureIssue.TraceStopFailed: return PerformancePolicy.Text(
                    "线程事件采样未正常结束", "Thread event capture did not stop cleanly");
                case FrameCaptureIssue.EventsLost: return PerformancePolicy.Text(
                    "采样事件丢失，本轮样本弃用", "Capture events were lost; sample discarded");
                case FrameCaptureIssue.EventBudget: return PerformancePolicy.Text(
                    "游戏相关事件数量超过采样预算，本轮样本弃用", "Game event count exceeds the capture budget; sample discarded");
                case FrameCaptureIssue.SystemEventBudget: return PerformancePolicy.Text(
                    "系统事件数量超过采样预算，本轮样本弃用", "System event count exceeds the capture budget; sample discarded");
                case FrameCaptureIssue.EdgeBudget: return PerformancePolicy.Text(
                    "线程关联数量超过采样预算，本轮样本弃用", "Thread dependency count exceeds the capture budget; sample discarded");
                case FrameCaptureIssue.DecodeFailed: return PerformancePolicy.Text(
                    "线程事件解析异常，本轮样本弃用", "Thread event decoding failed; sample discarded");
                case FrameCaptureIssue.CpuBudget: return PerformancePolicy.Text(
                    "采样 CPU 耗时超过预算，本轮样本弃用", "Capture CPU time exceeds the budget; sample discarded");
                case FrameCaptureIssue.CaptureFailed: return PerformancePolicy.Text(
                    "线程采样发生异常", "Thread capture failed");
                default: return PerformancePolicy.Text("暂未取得稳定线程证据", "Stable thread evidence is not available yet");
            }
        }

        /// <summary>
        /// A per-thread snapshot of creation, kernel and user times, plus the bracketing timestamp
        /// At described in the Record methods.
        /// </summary>
        private sealed class CpuReading
        {
            internal long Creation, Kernel, User, At;
        }
    }
}
