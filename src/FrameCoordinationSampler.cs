/*
 * Samples a running process for a few seconds of event tracing to find the thread that steadily
 * completes presents and, optionally, a worker thread linked to it by ready-thread edges. Capture
 * snapshots the target's live threads, starts a FrameCoordinationTrace whose callback is
 * Evidence.Receive, and polls until the window ends, the caller cancels, or Receive marks the
 * evidence invalid. After the trace stops, the per-half present counts and dependency edges are
 * reduced by Dominant, SelectWorker and StablePartnerCount into the FrameCoordinationSample. The
 * capture and consumer threads share the Evidence object, and CPU use is checked against emergency
 * limits at several points.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace PaviseApp
{
    internal static class FrameCoordinationSampler
    {
        /// <summary>
        /// Only the constants that start with Emergency, plus CpuCheckInterval, are read anywhere
        /// in this class.
        /// </summary>
        internal const int MaxRelevantEvents = 750000;
        internal const int MaxSystemEvents = 1000000;
        /// <summary>
        /// Must stay a power of two, because Receive tests Count &amp; (CpuCheckInterval - 1) to
        /// run the CPU check once every 4096 events.
        /// </summary>
        internal const int CpuCheckInterval = 4096;
        internal const double MaxCaptureCpuMs = 500;
        internal const int EmergencySystemEvents = 4000000;
        internal const int EmergencyDependencyEdges = 262144;
        internal const int EmergencyPresentCounterKeys = 262144;
        internal const int EmergencyPresentSources = 4096;
        internal const int EmergencyInitialThreads = 16384;
        internal const double EmergencyCaptureCpuMs = 2000;
        /// <summary>
        /// Reads one named property of an event record into the caller's buffer. The code treats a
        /// status of 0 as success and anything else as a failed read.
        /// </summary>
        [DllImport("tdh.dll", EntryPoint = "TdhGetProperty")]
        static extern uint TdhGetProperty(ref Native.EventRecord record,
            uint contextCount, IntPtr context, uint count, ref Property property,
            uint bytes, byte[] data);

        /// <summary>
        /// NaN, infinite or negative readings are ignored one by one, so either known value can
        /// trip the 2000 ms limit alone. For example, consumer NaN and caller 2500 gives true, 1200
        /// plus 900 gives true through the sum, and NaN plus 1500 gives false.
        /// </summary>
        static bool CpuEmergencyExceeded(double consumer, double caller)
        {
            bool consumerKnown = KnownCpu(consumer), callerKnown = KnownCpu(caller);
            return consumerKnown && consumer > EmergencyCaptureCpuMs ||
                callerKnown && caller > EmergencyCaptureCpuMs ||
                consumerKnown && callerKnown && consumer + caller > EmergencyCaptureCpuMs;
        }

        static bool KnownCpu(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
        }

        /// <summary>
        /// Gives NaN when either reading is unknown or the clock went backwards, so a bad pair
        /// never turns into a negative or made-up duration.
        /// </summary>
        static double CpuSince(double before, double after)
        {
            return KnownCpu(before) && KnownCpu(after) && after >= before ?
                after - before : double.NaN;
        }

        /// <summary>
        /// These are the issues that make Capture skip the detailed present diagnostics and record
        /// only the emergency reason instead.
        /// </summary>
        static bool ResourceBudgetIssue(FrameCaptureIssue issue)
        {
            return issue == FrameCaptureIssue.EventBudget ||
                issue == FrameCaptureIssue.SystemEventBudget ||
                issue == FrameCaptureIssue.EdgeBudget ||
                issue == FrameCaptureIssue.CpuBudget || issue == FrameCaptureIssue.ThreadBudget;
        }

        /// <summary>
        /// The processor number is taken from the low bits of BufferContext. It uses 16 bits when
        /// header flag 512 is set and 8 bits otherwise, so the result is always between 0 and
        /// 65535.
        /// </summary>
        internal static int ProcessorIndex(ref Native.EventRecord record)
        {
            int mask = (record.EventHeader.Flags & 512) != 0 ? 65535 : 255;
            return (int)record.BufferContext & mask;
        }

        /// <summary>
        /// Returns the key with the highest count, but only when that count reaches both the
        /// minimum and the given share of all counts, and 0 otherwise. For example, {100:20, 200:5}
        /// with minimum 16 and share 0.7 gives 100 (20 ≥ 17.5), while {100:16, 200:8} gives 0 (16
        /// &lt; 16.8). On a tie, the first entry enumerated wins, and a real key of 0 cannot be
        /// told apart from "none".
        /// </summary>
        internal static int Dominant(Dictionary<int, int> counts, int minimum, double share)
        {
            int total = 0, best = 0, bestCount = 0;
            foreach (var item in counts)
            {
                total += item.Value;
                if (item.Value > bestCount) { bestCount = item.Value; best = item.Key; }
            }
            return bestCount < minimum || bestCount < total * share ? 0 : best;
        }

        /// <summary>
        /// Edge keys pack the readied thread in the high 32 bits and the releasing thread in the
        /// low 32 bits. So this returns the thread that most often readied the presenter, provided
        /// it did so at least 12 times and in at least 75% of the presenter's incoming edges.
        /// </summary>
        static int DominantWorker(Dictionary<long, int> edges, int presenter)
        {
            int total = 0, best = 0, bestCount = 0;
            foreach (var item in edges)
                if ((int)(item.Key >> 32) == presenter)
                {
                    total += item.Value;
                    if (item.Value > bestCount) { bestCount = item.Value; best = (int)item.Key; }
                }
            return bestCount < 12 || bestCount < total * 0.75 ? 0 : best;
        }

        /// <summary>
        /// The same worker must dominate both halves of the window. A worker seen in only one half,
        /// or a different winner in each half, gives 0.
        /// </summary>
        internal static int SelectWorker(Evidence evidence, int presenter)
        {
            if (evidence.PresenterOnly) return 0;
            int forward = DominantWorker(evidence.Edges[0], presenter);
            int reverse = DominantWorker(evidence.Edges[1], presenter);
            return forward != 0 && forward == reverse ? forward : 0;
        }

        /// <summary>
        /// Counts threads that woke the presenter at least 3 times and were woken by it at least 3
        /// times, in both halves. Any malformed edge array or a non-positive presenter gives 0.
        /// </summary>
        internal static int StablePartnerCount(Dictionary<long, int>[] edges, int presenter)
        {
            if (edges == null || edges.Length != 2 || edges[0] == null || edges[1] == null ||
                presenter <= 0) return 0;
            int partners = 0;
            foreach (var forwardEdge in edges[0])
            {
                int first = (int)(forwardEdge.Key >> 32);
                int second = (int)forwardEdge.Key;
                if (first != presenter || second <= 0 || second == presenter ||
                    forwardEdge.Value < 3) continue;
                // This builds the key for the opposite direction, in which the presenter is the
                // releasing thread that readied the partner.
                long reverse = (long)second << 32 | (uint)presenter;
                int reverseCount;
                if (!edges[0].TryGetValue(reverse, out reverseCount) || reverseCount < 3) continue;
                int secondForward, secondReverse;
                if (!edges[1].TryGetValue(forwardEdge.Key, out secondForward) ||
                    secondForward < 3 || !edges[1].TryGetValue(reverse, out secondReverse) ||
                    secondReverse < 3) continue;
                partners++;
            }
            return partners;
        }

        /// <summary>
        /// The checks are ordered by precedence. Trace stop or drain problems come first, then lost
        /// events, then decode failures, then cancellation (which keeps a budget fault if one was
        /// recorded), then a changed or missing target, and finally any recorded fault. A trace
        /// that reports lost events is not blamed for failing to stop.
        /// </summary>
        internal static FrameCaptureIssue CaptureIssue(bool admitted, int identityState,
            bool stopped, bool drained, int traceCode, uint lost, FrameCaptureIssue fault, double cpuMs)
        {
            if (traceCode != 0 || !drained || (!stopped && lost == 0)) return FrameCaptureIssue.TraceStopFailed;
            if (lost != 0) return FrameCaptureIssue.EventsLost;
            if (fault == FrameCaptureIssue.DecodeFailed) return fault;
            if (!admitted) return fault == FrameCaptureIssue.SystemEventBudget ||
                fault == FrameCaptureIssue.EventBudget || fault == FrameCaptureIssue.EdgeBudget ||
                fault == FrameCaptureIssue.CpuBudget ? fault : FrameCaptureIssue.Canceled;
            if (identityState > 0) return FrameCaptureIssue.TargetChanged;
            if (identityState < 0) return FrameCaptureIssue.TargetUnavailable;
            return fault != FrameCaptureIssue.None ? fault : FrameCaptureIssue.None;
        }

        /// <summary>
        /// The short overloads each pass false for the next option, so every public entry ends at
        /// the seven-argument Capture.
        /// </summary>
        internal static FrameCoordinationSample Capture(int pid, long birth,
            Func<bool> alive)
            => Capture(pid, birth, alive, false);

        /// <summary>
        /// This is used only for presenter-only captures, where no thread snapshot was taken. The
        /// presenter must still belong to the target, must not have exited, and must have a known
        /// creation time. On success, that creation time is stored so the identity check later has
        /// something to compare.
        /// </summary>
        static bool AdmitPresenter(FrameCoordinationSample sample, int tid)
        {
            IntPtr thread = Native.OpenThread(Native.THREAD_QUERY_LIMITED_INFORMATION,
                false, tid);
            if (thread == IntPtr.Zero) return false;
            try
            {
                long creationTicks;
                long exited, kernelTime100ns, userTime100ns;
                if (Native.QueryThreadOwnerPid(thread) != sample.Pid ||
                    !Native.GetThreadTimes(thread, out creationTicks, out exited,
                        out kernelTime100ns, out userTime100ns) || exited != 0 || creationTicks <= 0)
                    return false;
                sample.Threads[tid] = creationTicks;
                return true;
            }
            finally { Native.CloseHandle(thread); }
        }

        internal static FrameCoordinationSample Capture(int pid, long birth,
            Func<bool> alive, bool presenterOnly)
            => Capture(pid, birth, alive, presenterOnly, false);

        internal static FrameCoordinationSample Capture(int pid, long birth,
            Func<bool> alive, bool presenterOnly, bool layoutObservation)
            => Capture(pid, birth, alive, presenterOnly, layoutObservation, false);

        internal static FrameCoordinationSample Capture(int pid, long birth,
            Func<bool> alive, bool presenterOnly, bool layoutObservation,
            bool workloadObservation)
            => Capture(pid, birth, alive, presenterOnly, layoutObservation,
                workloadObservation, false);

        /// <summary>
        /// The three observation flags decide what Receive collects. Relation analysis needs
        /// layoutObservation, and it is not built for presenter-only or identity-only captures.
        /// </summary>
        internal static FrameCoordinationSample Capture(int pid, long birth,
            Func<bool> alive, bool presenterOnly, bool layoutObservation,
            bool workloadObservation, bool presentIdentityOnly)
        {
            // This reading of the calling thread's CPU time is the baseline for every later budget
            // check and for the final caller CPU figure.
            double captureThreadCpuStart = CaptureThreadCpuMs();
            var sample = new FrameCoordinationSample
            {
                Pid = pid, Birth = birth, PresenterOnly = presenterOnly,
                PresentIdentityOnly = presentIdentityOnly,
                LayoutObservation = layoutObservation
            };
            // The sample starts out rejected as InsufficientEvidence, so any early return without
            // a more specific reason reports that issue.
            sample.Reject(FrameCaptureIssue.InsufficientEvidence);
            var evidence = new Evidence
            {
                Sample = sample, PresenterOnly = presenterOnly,
                WorkloadObservation = workloadObservation
            };
            var trace = new FrameCoordinationTrace();
            try
            {
                // Identity-only capture is accepted only with layout observation, and only without
                // presenter-only or workload observation. Any other combination is rejected before
                // any work is done.
                if (presentIdentityOnly && (presenterOnly || !layoutObservation ||
                    workloadObservation))
                    return sample.Reject(FrameCaptureIssue.CaptureFailed,
                        "仅呈现身份采集的用途组合无效");
                if (!alive()) return sample.Reject(FrameCaptureIssue.Canceled);
                // ProcessState compares the target with its recorded birth. In this code, 0 means
                // unchanged, a positive value is reported as TargetChanged, and a negative value
                // as TargetUnavailable.
                int state = NativeFrameThreads.ProcessState(pid, birth);
                if (state != 0)
                    return sample.Reject(state > 0 ? FrameCaptureIssue.TargetChanged :
                        FrameCaptureIssue.TargetUnavailable);
                // Full captures need a fixed set of known threads, because ready-thread edges and
                // present events are kept only for threads in sample.Threads.
                if (!presenterOnly)
                {
                    using (var process = Process.GetProcessById(pid))
                    {
                        var initial = process.Threads;
                        // The whole snapshot is refused up front when it is over the thread limit,
                        // rather than filling the table partway first.
                        if (initial.Count > EmergencyInitialThreads)
                            return sample.Reject(FrameCaptureIssue.ThreadBudget,
                                "初始线程身份表超过采集应急上限");
                        foreach (ProcessThread thread in initial)
                        {
                            if (!alive()) return sample.Reject(FrameCaptureIssue.Canceled);
                            ReadInitialThreadIdentity(sample, thread.Id);
                            if (sample.Issue == FrameCaptureIssue.ThreadBudget) return sample;
                        }
                    }
                }
                // The process is checked again after the snapshot, so a target that exited or was
                // replaced while its threads were being read is not traced.
                if (sample.Issue == FrameCaptureIssue.ThreadBudget) return sample;
                if (!alive()) return sample.Reject(FrameCaptureIssue.Canceled);
                state = NativeFrameThreads.ProcessState(pid, birth);
                if (state != 0)
                    return sample.Reject(state > 0 ? FrameCaptureIssue.TargetChanged :
                        FrameCaptureIssue.TargetUnavailable);
                evidence.FixedThreadSet = !presenterOnly;
                // These unmanaged strings are the property names that Receive passes to
                // TdhGetProperty. The trace is given their cleanup, because the consumer may still
                // be reading them if the trace never drains.
                evidence.FlagsName = Marshal.StringToHGlobalUni("Flags");
                evidence.DxgiStreamName = Marshal.StringToHGlobalUni("pIDXGISwapChain");
                evidence.D3d9StreamName = Marshal.StringToHGlobalUni("pSwapchain");
                trace.OwnDrainedCleanup(evidence.ReleasePropertyNames);
                evidence.Begin = Stopwatch.GetTimestamp();
                // The window lasts 3.2 s and is split at 1.6 s into two halves. For example, with
                // a frequency of 10,000,000, Half is Begin + 16,000,000 and End is Begin +
                // 32,000,000 ticks.
                evidence.Half = evidence.Begin + Stopwatch.Frequency * 8 / 5;
                evidence.End = evidence.Begin + Stopwatch.Frequency * 16 / 5;
                if (layoutObservation && !presenterOnly && !presentIdentityOnly)
                    evidence.Relation = new ThreadRelationCollector(sample.Threads,
                        evidence.Begin, evidence.Half, evidence.End, Stopwatch.Frequency);
                // Preparation CPU is stored on the evidence so that Receive can add it to the
                // consumer's own CPU time during its periodic checks.
                evidence.CallerCpuBeforeEvents = CpuSince(captureThreadCpuStart,
                    CaptureThreadCpuMs());
                if (CpuEmergencyExceeded(double.NaN, evidence.CallerCpuBeforeEvents))
                    return sample.Reject(FrameCaptureIssue.CpuBudget, "采集准备的 CPU 已超过应急上限");
                if (!trace.Start(pid, evidence.Receive, presenterOnly || presentIdentityOnly))
                {
                    sample.TraceCode = trace.Error;
                    sample.TraceStage = trace.Stage;
                    sample.TraceFailureDetail = trace.FailureDetail;
                    return sample.Reject(FrameCaptureIssue.TraceUnavailable,
                        sample.TraceFailureDetail);
                }
                // Receive ends the wait early by setting Invalid when it hits a budget or a decode
                // fault. Otherwise the loop wakes every 100 ms until End or cancellation.
                while (Stopwatch.GetTimestamp() < evidence.End && alive() && !evidence.Invalid)
                    System.Threading.Thread.Sleep(100);
                bool stopped = trace.Stop();
                sample.CpuMs = trace.CpuMs;
                sample.TraceCode = trace.Error;
                sample.TraceStage = trace.Stage;
                if (trace.Error != 0) sample.TraceFailureDetail = trace.FailureDetail;
                sample.LostEvents = trace.Lost;
                sample.Events = evidence.RelevantCount;
                sample.SystemEvents = evidence.Count;
                sample.SchedulerSwitches = evidence.SchedulerSwitches;
                // alive() is read again here, so a cancellation during the window counts as not
                // admitted.
                FrameCaptureIssue issue = CaptureIssue(alive(), NativeFrameThreads.ProcessState(pid, birth),
                    stopped, trace.Drained, trace.Error, trace.Lost, evidence.Fault, sample.CpuMs);
                // The cumulative CPU check runs only when nothing else is already wrong. It covers
                // the consumer's CPU plus all caller CPU so far.
                if (issue == FrameCaptureIssue.None && CpuEmergencyExceeded(trace.CpuMs,
                    CpuSince(captureThreadCpuStart, CaptureThreadCpuMs())))
                    issue = FrameCaptureIssue.CpuBudget;
                // The present counts are read only when the trace reports it has drained.
                // Otherwise both halves stay 0, and the sample cannot be admitted later.
                int first = trace.Drained ? Dominant(evidence.Presents[0], 16, 0.7) : 0;
                int second = trace.Drained ? Dominant(evidence.Presents[1], 16, 0.7) : 0;
                if (trace.Drained)
                {
                    evidence.CompletePresentStreams();
                    // When a resource budget was hit, the detailed per-thread and per-source text
                    // is skipped and only the triggering issue is recorded.
                    if (!ResourceBudgetIssue(issue))
                        evidence.CompletePresentDiagnostics(first, second, issue);
                    else
                        sample.PresentSelectionReason = "完整采集触发应急保护：" + issue;
                }
                // Each call re-reads the caller's CPU time and can reject the sample with
                // CpuBudget while the relation is being built. It does this only when no other
                // issue is already pending.
                Func<double> consumerCpu = delegate
                {
                    double current = CaptureThreadCpuMs();
                    if (issue == FrameCaptureIssue.None || issue == FrameCaptureIssue.CpuBudget)
                    {
                        if (CpuEmergencyExceeded(trace.CpuMs, CpuSince(captureThreadCpuStart,
                            current)))
                            sample.Reject(FrameCaptureIssue.CpuBudget,
                                "采集及摘要处理的累计 CPU 超过应急上限");
                    }
                    return current;
                };
                Func<double> now = delegate
                { return Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency; };
                // The pacer gets caller CPU in ms, the wall clock in ms, and a yield that sleeps 1
                // ms and counts the yields in ProcessingYields.
                var processingPacer = new CaptureProcessingPacer(consumerCpu, now,
                    delegate
                    {
                        System.Threading.Thread.Sleep(1);
                        sample.ProcessingYields++;
                    });
                // A presenter is passed to Build only when both halves agree on one. The callback
                // given to Build stops the work on cancellation or on a CPU budget rejection, and
                // it checks alive() before and after pacing.
                if (evidence.Relation != null)
                    sample.Relation = trace.Drained
                        ? evidence.Relation.Build(sample,
                            first == second ? first : 0, evidence.Edges,
                            sample.Issue == FrameCaptureIssue.CpuBudget ? FrameCaptureIssue.CpuBudget : issue,
                            delegate(int tid, long created)
                            {
                                return VerifyRelationIdentity(sample, tid, created);
                            }, workloadObservation, delegate
                            {
                                if (!alive())
                                {
                                    sample.Reject(FrameCaptureIssue.Canceled);
                                    return false;
                                }
                                processingPacer.Continue();
                                if (sample.Issue == FrameCaptureIssue.CpuBudget)
                                    return false;
                                if (alive()) return true;
                                sample.Reject(FrameCaptureIssue.Canceled);
                                return false;
                            })
                        : ThreadRelationSnapshot.Unavailable(pid, birth, evidence.Begin,
                            evidence.End, Stopwatch.Frequency, sample.LostEvents,
                            "事件消费者尚未退出，保留现场并弃用关系摘要");
                // Rejections made during relation building, such as CpuBudget or Canceled, take
                // priority over the trace-level issue.
                if (sample.Issue != FrameCaptureIssue.None &&
                    sample.Issue != FrameCaptureIssue.InsufficientEvidence)
                    return sample;
                if (issue != FrameCaptureIssue.None)
                    return sample.Reject(issue, evidence.FaultDetail);
                // A presenter is accepted only when the same thread dominates both halves.
                // Otherwise the sample keeps its InsufficientEvidence rejection.
                if (first == 0 || first != second)
                    return sample;
                if (presenterOnly && !AdmitPresenter(sample, first)) return sample;
                sample.PresentTid = first;
                sample.WorkerTid = SelectWorker(evidence, first);
                sample.StablePartnerCount = StablePartnerCount(evidence.Edges, first);
                sample.Valid = true;
                sample.Issue = FrameCaptureIssue.None;
                long creation;
                // Present identity is valid only when exactly one known present source was seen
                // and the presenter is still the same live thread, which is checked by comparing
                // creation times.
                sample.PresentValid = layoutObservation && sample.PresentStreamsKnown &&
                    sample.PresentStreamCount == 1 &&
                    sample.Threads.TryGetValue(first, out creation) &&
                    VerifyRelationIdentity(sample, first, creation);
                sample.Detail = presenterOnly ? "presenter confirmed; presenter-only capture"
                    : sample.WorkerTid == 0 ? "presenter confirmed; no stable worker"
                    : "presenter and worker confirmed";
                // A final liveness and identity check means an admitted sample is never handed
                // back for a process that changed while the results were being reduced.
                if (!alive()) return sample.Reject(FrameCaptureIssue.Canceled);
                state = NativeFrameThreads.ProcessState(pid, birth);
                return state == 0 ? sample : sample.Reject(state > 0 ?
                    FrameCaptureIssue.TargetChanged : FrameCaptureIssue.TargetUnavailable);
            }
            catch (ArgumentException exception)
            {
                // ArgumentException is what Process.GetProcessById throws for a process that is no
                // longer running. In that case, or when the target is gone or changed,
                // TargetChanged is reported instead of a generic failure.
                return !alive() || NativeFrameThreads.ProcessState(pid, birth) > 0
                    ? sample.Reject(FrameCaptureIssue.TargetChanged)
                    : sample.Reject(FrameCaptureIssue.CaptureFailed,
                        exception.GetType().Name + ": " + exception.Message);
            }
            catch (Win32Exception exception)
            {
                return sample.Reject(FrameCaptureIssue.TargetUnavailable,
                    "code=" + exception.NativeErrorCode);
            }
            catch (Exception exception)
            {
                return sample.Reject(FrameCaptureIssue.CaptureFailed,
                    exception.GetType().Name + ": " + exception.Message);
            }
            finally
            {
                // Setting Invalid first makes any later callback return straight away, before the
                // trace is stopped again on every exit path.
                evidence.Invalid = true;
                trace.Stop();
                sample.TraceCode = trace.Error;
                sample.TraceStage = trace.Stage;
                if (trace.Error != 0)
                {
                    sample.TraceFailureDetail = trace.FailureDetail;
                    // A trace error overrides an admitted sample and refreshes the detail of
                    // trace-related rejections. Other rejections keep their own reason.
                    if (sample.Issue == FrameCaptureIssue.TraceUnavailable ||
                        sample.Issue == FrameCaptureIssue.TraceStopFailed)
                        sample.Reject(sample.Issue, sample.TraceFailureDetail);
                    else if (sample.Valid)
                        sample.Reject(FrameCaptureIssue.TraceStopFailed,
                            sample.TraceFailureDetail);
                }
                // The property names are freed here only when the trace drained. Otherwise the
                // cleanup handed to the trace owns them.
                if (trace.Drained) evidence.ReleasePropertyNames();
                CompleteCaptureCpu(sample, trace.CpuMs, captureThreadCpuStart, CaptureThreadCpuMs());
            }
        }

        /// <summary>
        /// Reads the calling thread's times through the current-thread pseudo handle -2. Kernel
        /// plus user time in 100 ns units divided by 10,000 gives ms, so 25,000,000 units is 2500
        /// ms. A failed read gives NaN.
        /// </summary>
        static double CaptureThreadCpuMs()
        {
            long creation, exited, kernelTime100ns, userTime100ns;
            return Native.GetThreadTimes(new IntPtr(-2), out creation, out exited,
                out kernelTime100ns, out userTime100ns) ? (kernelTime100ns + userTime100ns) / 10000.0
                : double.NaN;
        }

        /// <summary>
        /// This measures whichever thread calls it. Inside Receive, that is the thread running the
        /// event callback.
        /// </summary>
        static double ConsumerThreadCpuMs() { return CaptureThreadCpuMs(); }

        /// <summary>
        /// An emergency CPU rejection is applied only to samples that are admitted or still open,
        /// so an earlier specific rejection is kept. The stored figures are either all valid or all
        /// -1. For example, consumer 800 with caller readings 100 and 400 gives CallerCpuMs 300 and
        /// CpuMs 1100.
        /// </summary>
        internal static void CompleteCaptureCpu(FrameCoordinationSample sample,
            double consumerCpu, double callerBefore, double callerAfter)
        {
            if ((sample.Valid || sample.Issue == FrameCaptureIssue.None ||
                sample.Issue == FrameCaptureIssue.InsufficientEvidence) &&
                CpuEmergencyExceeded(consumerCpu, CpuSince(callerBefore, callerAfter)))
                sample.Reject(FrameCaptureIssue.CpuBudget,
                    "采集及收尾的累计 CPU 超过应急上限");
            if (double.IsNaN(consumerCpu) || double.IsInfinity(consumerCpu) ||
                consumerCpu < 0 || double.IsNaN(callerBefore) ||
                double.IsInfinity(callerBefore) || callerBefore < 0 ||
                double.IsNaN(callerAfter) || double.IsInfinity(callerAfter) ||
                callerAfter < callerBefore)
            {
                sample.ConsumerCpuMs = sample.CallerCpuMs = sample.CpuMs = -1;
                return;
            }
            sample.ConsumerCpuMs = consumerCpu;
            sample.CallerCpuMs = callerAfter - callerBefore;
            sample.CpuMs = sample.ConsumerCpuMs + sample.CallerCpuMs;
        }

        /// <summary>
        /// A thread already in the table may be re-read even at the limit. Only a new thread past
        /// 16384 entries rejects the sample with ThreadBudget.
        /// </summary>
        internal static void ReadInitialThreadIdentity(FrameCoordinationSample sample,
            int tid)
        {
            if (sample.Threads.Count >= EmergencyInitialThreads && !sample.Threads.ContainsKey(tid))
            { sample.Reject(FrameCaptureIssue.ThreadBudget, "初始线程身份表超过采集应急上限"); return; }
            IntPtr thread = Native.OpenThread(Native.THREAD_QUERY_LIMITED_INFORMATION,
                false, tid);
            if (thread == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                // ERROR_INVALID_PARAMETER is what OpenThread gives for a thread id that no longer
                // exists. Such threads are skipped without a failure record.
                if (error != Native.ErrorInvalidParameter) sample.RecordThreadIdentityFailure(tid, error, "打开线程");
                return;
            }
            try
            {
                // An owner that cannot be read is recorded as a failure. A thread owned by another
                // process is skipped silently, since its id may have been reused.
                int owner = Native.QueryThreadOwnerPid(thread);
                if (owner <= 0)
                { sample.RecordThreadIdentityFailure(tid, 0, "线程归属未知"); return; }
                if (owner != sample.Pid) return;
                long creationTicks, exitTime;
                long kernelTime100ns, userTime100ns;
                if (!Native.GetThreadTimes(thread, out creationTicks, out exitTime,
                    out kernelTime100ns, out userTime100ns))
                {
                    sample.RecordThreadIdentityFailure(tid, Marshal.GetLastWin32Error(),
                        "读取线程创建时间");
                    return;
                }
                // Exited threads are left out of the table without a failure record.
                if (exitTime != 0) return;
                if (creationTicks <= 0)
                { sample.RecordThreadIdentityFailure(tid, 0, "线程创建时间未知"); return; }
                // The creation time stored here is the identity that VerifyRelationIdentity later
                // compares against to catch a thread id that was reused.
                sample.Threads[tid] = creationTicks;
                sample.RecordThreadCpuBefore(tid, creationTicks, kernelTime100ns,
                    userTime100ns, Stopwatch.GetTimestamp());
            }
            finally { Native.CloseHandle(thread); }
        }

        /// <summary>
        /// The thread must still belong to the target and have the exact same creation time. The
        /// CPU snapshot is recorded even for a thread that has exited, but the method returns true
        /// only if the thread is still running.
        /// </summary>
        static bool VerifyRelationIdentity(FrameCoordinationSample sample,
            int tid, long expectedCreation)
        {
            IntPtr thread = Native.OpenThread(Native.THREAD_QUERY_LIMITED_INFORMATION,
                false, tid);
            if (thread == IntPtr.Zero) return false;
            try
            {
                if (Native.QueryThreadOwnerPid(thread) != sample.Pid) return false;
                long creation, exited;
                long kernelTime100ns, userTime100ns;
                // This timestamp is taken just before the times are read, so the CPU reading is
                // paired with the moment it was sampled.
                long identityTicks = Stopwatch.GetTimestamp();
                if (!Native.GetThreadTimes(thread, out creation, out exited,
                    out kernelTime100ns, out userTime100ns) || creation != expectedCreation ||
                    creation <= 0) return false;
                sample.RecordThreadCpuAfter(tid, creation, kernelTime100ns, userTime100ns,
                    identityTicks);
                return exited == 0;
            }
            finally { Native.CloseHandle(thread); }
        }

        /// <summary>
        /// These provider ids are compared against each event's ProviderId in Receive to choose
        /// between the kernel scheduler path and the two present paths.
        /// </summary>
        internal static readonly Guid Dxgi = new Guid("ca11c036-0102-4a2d-a6ad-f03cfed5d3c9");
        internal static readonly Guid D3d9 = new Guid("783aca0a-790e-4d7f-8451-aa850511c6b9");
        internal static readonly Guid KernelThread = new Guid("3d6fa8d1-fe05-11d0-9dda-00c04fd7ba7c");

        /// <summary>
        /// Written by Evidence.Receive during the window and read by Capture after the trace stops.
        /// Invalid is volatile because both sides set it and both check it.
        /// </summary>
        internal sealed class Evidence
        {
            /// <summary>
            /// Present starts this close to End, or stops this close to Begin, are treated as cut
            /// off by the window rather than as broken pairs.
            /// </summary>
            internal const int PresentEdgeToleranceMs = 250;
            internal FrameCoordinationSample Sample;
            private readonly byte[] flagBuffer = new byte[4];
            private readonly byte[] streamBuffer = new byte[8];
            /// <summary>
            /// pending maps a thread to the id of its open present start. A negative id marks a
            /// start that was rejected by its flags, so the matching stop can be consumed quietly.
            /// </summary>
            private readonly Dictionary<int, ulong> pendingStreams = new Dictionary<int, ulong>();
            private readonly Dictionary<ulong, PresentStreamEvidence> dxgiPresentStreams =
                new Dictionary<ulong, PresentStreamEvidence>();
            private readonly Dictionary<ulong, PresentStreamEvidence> d3d9PresentStreams =
                new Dictionary<ulong, PresentStreamEvidence>();
            private readonly HashSet<int> presentStarted = new HashSet<int>();
            private readonly HashSet<int> edgeStops = new HashSet<int>();
            private readonly Dictionary<int, long> pendingAt = new Dictionary<int, long>();
            private bool streamUnknown;
            /// <summary>
            /// This counts thread keys across all source counters, to enforce
            /// EmergencyPresentCounterKeys.
            /// </summary>
            private int presentCounterKeys;
            private readonly Dictionary<int, int> pending = new Dictionary<int, int>();
            internal long Begin, End, Half;
            internal int Count, RelevantCount, SchedulerSwitches;
            internal bool PresenterOnly;
            internal bool FixedThreadSet;
            internal bool WorkloadObservation;
            internal volatile bool Invalid;
            internal FrameCaptureIssue Fault;
            internal string FaultDetail;
            internal IntPtr FlagsName, DxgiStreamName, D3d9StreamName;
            internal ThreadRelationCollector Relation;
            internal double CallerCpuBeforeEvents = double.NaN;
            /// <summary>
            /// Index 0 holds the first half of the window and index 1 the second, matching the
            /// phase worked out in Receive.
            /// </summary>
            internal readonly Dictionary<int, int>[] Presents =
                { new Dictionary<int, int>(), new Dictionary<int, int>() };
            /// <summary>
            /// Each key is (readied thread &lt;&lt; 32) | releasing thread, with a count per half
            /// of the window.
            /// </summary>
            internal readonly Dictionary<long, int>[] Edges =
                { new Dictionary<long, int>(), new Dictionary<long, int>() };
            /// <summary>
            /// This is per-processor scheduler state: the tracked thread last switched in, and the
            /// last event time, which is used to spot events arriving out of order.
            /// </summary>
            readonly Dictionary<int, SchedulerCpuState> cpuStates =
                new Dictionary<int, SchedulerCpuState>();

            private sealed class SchedulerCpuState
            {
                internal int Running;
                internal long Last;
            }

            private sealed class PresentStreamEvidence
            {
                internal int Successes;
                internal readonly Dictionary<int, int>[] Counts =
                    { new Dictionary<int, int>(), new Dictionary<int, int>() };
            }

            /// <summary>
            /// Interlocked.Exchange clears each pointer before it is freed. So when both the trace
            /// cleanup and the finally block call this, each string is freed only once.
            /// </summary>
            internal void ReleasePropertyNames()
            {
                IntPtr flags = Interlocked.Exchange(ref FlagsName, IntPtr.Zero);
                IntPtr dxgi = Interlocked.Exchange(ref DxgiStreamName, IntPtr.Zero);
                IntPtr d3d9 = Interlocked.Exchange(ref D3d9StreamName, IntPtr.Zero);
                if (flags != IntPtr.Zero) Marshal.FreeHGlobal(flags);
                if (dxgi != IntPtr.Zero) Marshal.FreeHGlobal(dxgi);
                if (d3d9 != IntPtr.Zero) Marshal.FreeHGlobal(d3d9);
            }

            /// <summary>
            /// This is 250 ms in Stopwatch ticks. For example, at a frequency of 10,000,000 it is
            /// 2,500,000 ticks.
            /// </summary>
            static long PresentEdgeTicks
            { get { return Stopwatch.Frequency * PresentEdgeToleranceMs / 1000; } }

            int PresentStreamCount
            { get { return dxgiPresentStreams.Count + d3d9PresentStreams.Count; } }

            /// <summary>
            /// Starts still open at the end of the window are sorted into two groups. Those within
            /// 250 ms of End count as edge starts (layout mode only). The rest count as unclosed,
            /// and in layout mode they make the stream set unknown.
            /// </summary>
            internal void CompletePresentStreams()
            {
                int unclosed = 0, edge = 0;
                foreach (var item in pending)
                    if (item.Value > 0)
                    {
                        long pendingTime;
                        if (Sample.LayoutObservation && pendingAt.TryGetValue(item.Key, out pendingTime) &&
                            End >= pendingTime && End - pendingTime <= PresentEdgeTicks) edge++;
                        else unclosed++;
                    }
                Sample.UnclosedPresentStarts = unclosed;
                Sample.EdgePresentStarts = edge;
                if (Sample.LayoutObservation && unclosed > 0) streamUnknown = true;
                Sample.PresentStreamCount = PresentStreamCount;
                Sample.PresentStreamsKnown = !streamUnknown && PresentStreamCount > 0;
            }

            /// <summary>
            /// Reads the 8-byte swap-chain property named for the provider. A released name, a
            /// failed read, or a zero value is counted as a failure and marks the streams unknown.
            /// Zero is still returned for the caller to test.
            /// </summary>
            ulong ReadPresentStream(ref Native.EventRecord record, bool dxgi)
            {
                var descriptor = new Property
                {
                    Name = (ulong)(dxgi ? DxgiStreamName : D3d9StreamName).ToInt64(),
                    Index = uint.MaxValue
                };
                if (descriptor.Name == 0) { Sample.PresentSourceReadFailures++; streamUnknown = true; return 0; }
                uint status = TdhGetProperty(ref record, 0, IntPtr.Zero, 1,
                    ref descriptor, (uint)streamBuffer.Length, streamBuffer);
                if (status != 0) { Sample.PresentSourceReadFailures++;
                    RecordPropertyFailure(status, record.EventHeader.EventDescriptor.Version);
                    streamUnknown = true; return 0; }
                ulong stream = BitConverter.ToUInt64(streamBuffer, 0);
                if (stream == 0) { Sample.PresentSourceReadFailures++;
                    Sample.ZeroPresentSources++; streamUnknown = true; }
                else Sample.PresentSourceReadSuccesses++;
                return stream;
            }

            void RecordPropertyFailure(uint status, int version)
            {
                // Only the first failure is kept. The code relies on FirstPropertyFailureVersion
                // being negative until a failure has been recorded.
                if (Sample.FirstPropertyFailureVersion >= 0) return;
                Sample.FirstPropertyFailureCode = status;
                Sample.FirstPropertyFailureVersion = version;
            }

            /// <summary>
            /// Builds text only. The selection reason mirrors the Dominant thresholds used in
            /// Capture, which are 16 presents and a 70% share in each half.
            /// </summary>
            internal void CompletePresentDiagnostics(int first, int second,
                FrameCaptureIssue issue)
            {
                Sample.PresentFirstHalf = DescribeCounts(Presents[0]);
                Sample.PresentSecondHalf = DescribeCounts(Presents[1]);
                var sources = new List<string>();
                DescribeSources(sources, dxgiPresentStreams, "DXGI");
                DescribeSources(sources, d3d9PresentStreams, "D3D9");
                Sample.PresentSources = sources.Count == 0 ? "无可核验来源" :
                    string.Join(" | ", sources.ToArray());
                if (issue != FrameCaptureIssue.None)
                    Sample.PresentSelectionReason = "采集未通过核验：" + issue;
                else if (first == 0 || second == 0)
                    Sample.PresentSelectionReason = SelectionFailure(Presents[0], "前半") +
                        "；" + SelectionFailure(Presents[1], "后半");
                else if (first != second)
                    Sample.PresentSelectionReason = "两半主导线程不同：" + first + "/" + second;
                else Sample.PresentSelectionReason = "两半主导线程一致：" + first +
                    "；每半至少16次且占比至少70%";
            }

            static void DescribeSources(List<string> details,
                Dictionary<ulong, PresentStreamEvidence> streams, string provider)
            {
                foreach (var source in streams)
                    details.Add(provider + ":0x" + source.Key.ToString("X",
                        CultureInfo.InvariantCulture) + " 成功=" + source.Value.Successes +
                        " 前半{" + DescribeCounts(source.Value.Counts[0]) +
                        "} 后半{" + DescribeCounts(source.Value.Counts[1]) + "}");
            }

            /// <summary>
            /// Sorts by count, highest first, with ties broken by the lower thread id, and lists at
            /// most 8 threads. For example, {5:30, 9:10} gives a total of 40, with thread 5 at
            /// 75.0% and thread 9 at 25.0%.
            /// </summary>
            static string DescribeCounts(Dictionary<int, int> counts)
            {
                var sorted = new List<KeyValuePair<int, int>>(counts);
                sorted.Sort(delegate(KeyValuePair<int, int> left, KeyValuePair<int, int> right)
                {
                    int result = right.Value.CompareTo(left.Value);
                    return result != 0 ? result : left.Key.CompareTo(right.Key);
                });
                int total = 0;
                foreach (var item in sorted) total += item.Value;
                var details = new List<string>();
                for (int i = 0; i < sorted.Count && i < 8; i++)
                    details.Add("TID=" + sorted[i].Key + " 次数=" + sorted[i].Value +
                        " 份额=" + (total == 0 ? "0.0" : (100.0 * sorted[i].Value / total)
                        .ToString("F1", CultureInfo.InvariantCulture)) + "%");
                return "总数=" + total + " 线程数=" + sorted.Count + " [" +
                    string.Join(" | ", details.ToArray()) + "]" +
                    (sorted.Count > 8 ? "；其余线程=" + (sorted.Count - 8) : "");
            }

            static string SelectionFailure(Dictionary<int, int> counts, string half)
            {
                int total = 0, best = 0;
                foreach (var item in counts)
                {
                    total += item.Value;
                    best = Math.Max(best, item.Value);
                }
                if (total == 0) return half + "没有成功提交";
                if (best < 16) return half + "单线程最多" + best + "次，少于16次";
                if (best < total * 0.7) return half + "最大份额" +
                    (100.0 * best / total).ToString("F1", CultureInfo.InvariantCulture) + "%，少于70%";
                return half + "主导门槛已满足";
            }

            /// <summary>
            /// The count stops at int.MaxValue instead of overflowing. The method always returns
            /// true, so callers that test it never drop an event here.
            /// </summary>
            bool AdmitRelevantEvent()
            {
                if (RelevantCount < int.MaxValue) RelevantCount++;
                return true;
            }

            /// <summary>
            /// Setting Invalid makes Receive ignore later events and lets the polling loop in
            /// Capture end early.
            /// </summary>
            void FailBudget(FrameCaptureIssue issue, string detail)
            {
                Fault = issue;
                FaultDetail = detail;
                Invalid = true;
            }

            bool RelationWithinBudget()
            {
                if (Relation == null || !Relation.ResourceLimitReached) return true;
                FailBudget(FrameCaptureIssue.EventBudget, Relation.ResourceLimitDetail);
                return false;
            }

            /// <summary>
            /// Runs for each delivered event. Events outside the Begin to End window are counted
            /// toward the budgets but otherwise ignored. The kernel path updates per-processor
            /// state and the ready-thread edges. The present paths pair start and stop events per
            /// thread and count successful presents per half.
            /// </summary>
            internal void Receive(ref Native.EventRecord r)
            {
                try
                {
                    if (Invalid) return;
                    if (Count < int.MaxValue) Count++;
                    // The system budget counts every delivered event, including those outside the
                    // window and those from other providers.
                    if (Count > EmergencySystemEvents)
                    { FailBudget(FrameCaptureIssue.SystemEventBudget, "事件送达超过完整采集应急上限"); return; }
                    // The CPU check runs on every 4096th event and adds the consumer's own CPU to
                    // the preparation CPU measured before the trace started.
                    if ((Count & (CpuCheckInterval - 1)) == 0 &&
                        CpuEmergencyExceeded(ConsumerThreadCpuMs(), CallerCpuBeforeEvents))
                    { FailBudget(FrameCaptureIssue.CpuBudget, "事件消费与窗前准备的累计 CPU 超过应急上限"); return; }
                    if (Invalid)
                        return;
                    long time = r.EventHeader.TimeStamp;
                    if (Invalid)
                        return;
                    if (time < Begin || time > End)
                        return;
                    // Timestamps before Half fall in phase 0, and those from Half to End in phase
                    // 1.
                    int phase = time < Half ? 0 : 1;
                    int tid = (int)r.EventHeader.ThreadId;
                    var provider = r.EventHeader.ProviderId;
                    if (provider == KernelThread)
                    {
                        // Scheduler events are ignored for presenter-only and identity-only
                        // captures, so no edges are recorded in those modes.
                        if (PresenterOnly || Sample.PresentIdentityOnly) return;
                        int processor = ProcessorIndex(ref r);
                        if (processor < 0 || processor > 65535)
                        { if (Relation != null) Relation.Invalidate("处理器编号超过采样器支持范围"); Fault = FrameCaptureIssue.DecodeFailed; Invalid = true; return; }
                        SchedulerCpuState state;
                        if (!cpuStates.TryGetValue(processor, out state))
                        { state = new SchedulerCpuState(); cpuStates.Add(processor, state); }
                        int opcode = r.EventHeader.EventDescriptor.Opcode;
                        // An event older than the last one on the same processor clears the
                        // tracked running thread and invalidates the relation analysis. This is so
                        // that no edge is credited to a thread of uncertain state.
                        if (time < state.Last)
                        { state.Running = 0; if (Relation != null) Relation.Invalidate("同一CPU事件时间倒序，状态重建弃用"); return; }
                        state.Last = time;
                        switch (opcode)
                        {
                            case 36:
                                SchedulerSwitches++;
                                // With fewer than 24 bytes of data, the running state is cleared
                                // instead of guessed.
                                if (r.UserDataLength < 24) { state.Running = 0; if (Relation != null) Relation.Invalidate("CSwitch数据不足，状态重建弃用"); break; }
                                int incoming = Marshal.ReadInt32(r.UserData);
                                if (Relation != null)
                                    Relation.Switch(time, processor, incoming,
                                        Marshal.ReadInt32(r.UserData, 4),
                                        Marshal.ReadByte(r.UserData, 14));
                                if (!RelationWithinBudget()) return;
                                bool tracked = Sample.Threads.ContainsKey(incoming);
                                // Only threads from the snapshot are remembered as running, so
                                // edges can only name tracked threads as the releasing side.
                                state.Running = tracked ? incoming : 0;
                                break;
                            case 50:
                                if (r.UserDataLength < 8) { if (Relation != null) Relation.Invalidate("ReadyThread数据不足，状态重建弃用"); break; }
                                int incomingTid = Marshal.ReadInt32(r.UserData);
                                byte flags = Marshal.ReadByte(r.UserData, 6);
                                if (Relation != null)
                                    Relation.Ready(time, incomingTid, flags, processor);
                                if (!RelationWithinBudget()) return;
                                // Ready events with flag bit 1 set are passed to the relation
                                // collector but do not create a dependency edge.
                                if ((flags & 1) != 0) break;
                                int releasingTid = state.Running;
                                // An edge is kept only when a tracked thread other than the
                                // readied one was running on that processor. The readied thread
                                // must also be in the snapshot.
                                if ((FixedThreadSet && releasingTid == 0) || releasingTid == incomingTid ||
                                    !Sample.Threads.ContainsKey(incomingTid) ||
                                    (!FixedThreadSet && !Sample.Threads.ContainsKey(releasingTid)) ||
                                    !AdmitRelevantEvent()) break;
                                long key = (long)incomingTid << 32 | (uint)releasingTid;
                                Dictionary<long, int> edges = Edges[phase];
                                int previous;
                                // The edge limit applies to new keys only, counted across both
                                // halves, so existing edges keep counting after the table is full.
                                if (!edges.TryGetValue(key, out previous) && Edges[0].Count +
                                    Edges[1].Count >= EmergencyDependencyEdges)
                                { FailBudget(FrameCaptureIssue.EdgeBudget, "线程关联超过完整采集应急上限"); return; }
                                edges[key] = previous == int.MaxValue ? previous :
                                    previous + 1;
                                break;
                        }
                        return;
                    }
                    bool dxgi = provider == Dxgi;
                    bool d3d9 = provider == D3d9;
                    // Present events from other processes are dropped. The event ids accepted
                    // depend on the provider: 42 and 43 for DXGI, and 1 and 2 for D3D9.
                    if ((!dxgi && !d3d9) || (long)r.EventHeader.ProcessId != Sample.Pid)
                        return;
                    int id = r.EventHeader.EventDescriptor.Id;
                    if (id != (dxgi ? 42 : 1) && id != (dxgi ? 43 : 2))
                        return;
                    // Outside presenter-only mode, presents from threads that are not in the
                    // snapshot are counted but ignored, and in layout mode they make the stream
                    // set unknown.
                    if (!PresenterOnly && !Sample.Threads.ContainsKey(tid))
                    {
                        if (Sample.LayoutObservation) { Sample.UntrackedPresentEvents++; streamUnknown = true; }
                        return;
                    }
                    // Only version 0 is decoded. In layout mode, the first other version seen is
                    // recorded.
                    if (r.EventHeader.EventDescriptor.Version != 0)
                    {
                        if (Sample.LayoutObservation)
                        {
                            Sample.UnsupportedPresentEvents++;
                            if (Sample.FirstUnsupportedPresentVersion < 0)
                                Sample.FirstUnsupportedPresentVersion = r.EventHeader.EventDescriptor.Version;
                            streamUnknown = true;
                        }
                        return;
                    }
                    if (!AdmitRelevantEvent()) return;
                    int existing;
                    if (id == (!dxgi ? 1 : 42))
                    {
                        // A DXGI start with flag bit 1 set, or whose flags cannot be read, closes
                        // any open start on the thread. When the flags were read, the start is
                        // marked negative so that its stop is skipped.
                        if (dxgi)
                        {
                            var prop = new Property
                            { Name = (ulong)FlagsName.ToInt64(), Index = uint.MaxValue };
                            uint status = TdhGetProperty(ref r, 0, IntPtr.Zero, 1,
                                ref prop, (uint)flagBuffer.Length, flagBuffer);
                            if (status != 0 || (BitConverter.ToUInt32(flagBuffer, 0) & 1) != 0)
                            {
                                if (Sample.LayoutObservation && status != 0)
                                { Sample.PresentFlagsReadFailures++; RecordPropertyFailure(status, r.EventHeader.EventDescriptor.Version); streamUnknown = true; }
                                pending.Remove(tid); pendingStreams.Remove(tid);
                                if (status == 0) pending[tid] = -id;
                                return;
                            }
                        }
                        // A second start before a stop replaces the first one. In layout mode,
                        // that is counted and makes the streams unknown.
                        if (Sample.LayoutObservation && pending.TryGetValue(tid, out existing) && existing > 0)
                        { Sample.ReplacedPresentStarts++; streamUnknown = true; }
                        pending[tid] = id;
                        if (Sample.LayoutObservation)
                        { pendingStreams[tid] = ReadPresentStream(ref r, dxgi);
                            pendingAt[tid] = time; presentStarted.Add(tid); }
                    }
                    else if (id == (dxgi ? 43 : 2) && pending.TryGetValue(tid, out existing) &&
                        existing == (!dxgi ? 1 : 42))
                    {
                        pending.Remove(tid);
                        // A stop is counted as a successful present only when its first 4 bytes
                        // read as 0. Either way, the open start is closed.
                        if (r.UserDataLength >= 4 && Marshal.ReadInt32(r.UserData) == 0)
                        {
                            int success;
                            Presents[phase].TryGetValue(tid, out success);
                            Presents[phase][tid] = success + 1;
                            if (Sample.LayoutObservation)
                            {
                                ulong stream;
                                if (!pendingStreams.TryGetValue(tid, out stream) || stream == 0)
                                    streamUnknown = true;
                                else
                                {
                                    var provided = dxgi ? dxgiPresentStreams : d3d9PresentStreams;
                                    PresentStreamEvidence source;
                                    if (!provided.TryGetValue(stream, out source))
                                    {
                                        // A new source is refused once 4096 are known, and this
                                        // ends the capture with EventBudget.
                                        if (PresentStreamCount >= EmergencyPresentSources)
                                        { Sample.PresentSourceCapacityEvents++; FailBudget(FrameCaptureIssue.EventBudget, "成功呈现来源超过采集应急上限"); return; }
                                        source = new PresentStreamEvidence();
                                        provided.Add(stream, source);
                                    }
                                    int streamCount;
                                    if (!source.Counts[phase].TryGetValue(tid, out streamCount))
                                    {
                                        if (presentCounterKeys >= EmergencyPresentCounterKeys)
                                        { FailBudget(FrameCaptureIssue.EdgeBudget, "呈现来源计数键超过采集应急上限"); return; }
                                        presentCounterKeys++;
                                    }
                                    source.Counts[phase][tid] = streamCount + 1;
                                    source.Successes++;
                                }
                                Sample.PresentStreamCount = PresentStreamCount;
                                Sample.PresentStreamsKnown = !streamUnknown && PresentStreamCount > 0;
                                // An identity-only capture gives up as soon as a second successful
                                // source shows up, because its result needs exactly one.
                                if (Sample.PresentIdentityOnly && PresentStreamCount > 1)
                                { Fault = FrameCaptureIssue.InsufficientEvidence; FaultDetail = "仅呈现身份采集确认多个成功来源，本轮样本弃用"; Invalid = true; return; }
                            }
                            if (Relation != null)
                                Relation.SuccessfulPresent(tid, time);
                            if (!RelationWithinBudget()) return;
                        }
                        pendingStreams.Remove(tid);
                    }
                    else if (id == (dxgi ? 43 : 2))
                    {
                        if (pending.TryGetValue(tid, out existing) &&
                            existing == -(dxgi ? 42 : 1))
                        { pending.Remove(tid); pendingStreams.Remove(tid); }
                        else if (Sample.LayoutObservation)
                        {
                            // A stop with no start seen for that thread, arriving within 250 ms of
                            // Begin, is taken as cut off by the window, and it is counted once per
                            // thread. Any other unmatched stop makes the streams unknown.
                            if (!presentStarted.Contains(tid) && time >= Begin && time - Begin <= PresentEdgeTicks && edgeStops.Add(tid))
                                Sample.EdgePresentStops++;
                            else { Sample.UnmatchedPresentStops++; streamUnknown = true; }
                        }
                    }
                }
                catch (OutOfMemoryException)
                {
                    // Any exception is turned into a fault and Invalid is set, so it never
                    // propagates into the trace consumer, and later events are ignored.
                    Fault = FrameCaptureIssue.CaptureFailed;
                    FaultDetail = "采集事件存储分配失败";
                    Invalid = true;
                }
                catch
                {
                    Fault = FrameCaptureIssue.DecodeFailed;
                    Invalid = true;
                }
            }
        }

        /// <summary>
        /// This is the descriptor passed by reference to TdhGetProperty. Name holds the address of
        /// an unmanaged property-name string, and Index is set to uint.MaxValue by every caller
        /// here.
        /// </summary>
        struct Property
        {
            internal ulong Name;
            internal uint Index;
            internal uint Reserved;
        }
    }
}
