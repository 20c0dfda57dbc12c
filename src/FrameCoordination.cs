/*
 * Raises the scheduling priority of a target game's presentation thread and one related worker
 * thread, and keeps a durable journal so each boost can be undone after a crash or shutdown.
 * Ensure and EnsureObserver start one background worker at a time. Run samples threads through
 * FrameCoordinationSampler, Apply writes the journal and then the priorities, and a lease loop
 * checks every few seconds that the applied values still hold. A change of target, Close, or a
 * release call increments generation, which makes the running worker's alive check fail.
 * Per-process capture sessions count failures and are persisted, so a process that keeps failing,
 * or whose priorities the game already manages, is not sampled again. Apply and
 * ReleaseReservedPriorityCore take ThreadPriorityReservation.Gate before mutation, and Ensure
 * takes captureSessionGate while holding sync.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;
using System.Management;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Cryptography;

namespace PaviseApp {
    internal static class FrameCoordination {
        /// <summary>
        /// ActionKey names this action in ActionFailureStore, and JournalKey holds the encoded
        /// receipts of boosted threads. The present thread is raised to 15 and the worker thread to
        /// 1. Applied boosts are rechecked every LeaseCheckMs, and Run retries after ObserveGapMs
        /// when restoring earlier residue fails.
        /// </summary>
        internal const string ActionKey="FrameCoordination"; internal const string JournalKey="FrameCoordinationJournalV1"; internal const int PresentThreadPriority=15; internal const int LeaseCheckMs=5000; internal const int ObserveGapMs=30000;
        /// <summary>
        /// CaptureSessionKey persists per-process capture sessions. A session stops after
        /// MaxCaptureFailures counted failures, and at most MaxCaptureSessions are kept in memory
        /// or written out.
        /// </summary>
        internal const string CaptureSessionKey="FrameCoordinationCaptureSessionsV1"; internal const int MaxCaptureFailures=5; internal const int MaxCaptureSessions=64;
        /// <summary>
        /// sync guards the worker fields and criticalRoles. mutation serialises journal reads and
        /// priority writes. captureSessionGate guards both session tables and the store flags.
        /// </summary>
        static readonly object sync=new object(); static readonly object mutation=new object(); static readonly object captureSessionGate=new object();
        /// <summary>
        /// Sessions of the current automatic phase, keyed by process id; a row is reused only when
        /// its Birth matches the process creation value.
        /// </summary>
        static readonly Dictionary<int,FrameCaptureSession> captureSessions=new Dictionary<int,FrameCaptureSession>();
        /// <summary>
        /// Session tables stashed per phase name by SyncAutomaticPhase, so returning to a phase
        /// brings back its failure counts.
        /// </summary>
        static readonly Dictionary<string,Dictionary<int,FrameCaptureSession>> capturePhases=new Dictionary<string,Dictionary<int,FrameCaptureSession>>(StringComparer.Ordinal);
        /// <summary>
        /// generation is the epoch counter: each worker keeps the value NextEpochLocked gave it and
        /// stops once they differ. priorityReleaseVersion rises each time
        /// ReleaseReservedPriorityCore hands boosted threads back, which lets the lease loop tell a
        /// reservation release from outside interference.
        /// </summary>
        static Thread worker; static int generation; static int priorityReleaseVersion; static int pid; static long birth;
        /// <summary>
        /// state values are 0 idle, 1 capturing, 2 applied, 3 waiting and 4 stopped, as PhaseFor
        /// maps them. applyExecutionFailure is per thread, so ApplyIsolated reads the message left
        /// by the Apply call it just made on the same thread; null means Apply declined without an
        /// error.
        /// </summary>
        static bool closed; static volatile int state; [ThreadStatic] static string applyExecutionFailure;
        /// <summary>
        /// observing is true while the live worker is a layout observer rather than a boost worker.
        /// captureSessionsLoaded and captureSessionStoreFailed latch the one-time load; once the
        /// store has failed, LoadCaptureSessions keeps returning false.
        /// </summary>
        static bool observing; static string capturePhase; static bool captureSessionsLoaded; static bool captureSessionStoreFailed;
        internal enum ClassicPhase { Idle, Capturing, Applied, Waiting, Stopped, YieldedToGame }
        /// <summary>
        /// Role facts from one clean capture, tied to the epoch and process they were seen in and
        /// to the observation time, so readers can reject them once the worker or process changes.
        /// </summary>
        sealed class OriginalCriticalRoles {
            internal readonly int Epoch; internal readonly int Pid; internal readonly long Birth; internal readonly long Observed; internal readonly CriticalThreadRoleFact[] Facts;
            internal OriginalCriticalRoles(int epoch,int pid,long birth,long observed,CriticalThreadRoleFact[] facts){ Epoch=epoch; Pid=pid; Birth=birth; Observed=observed; Facts=facts; }
        }
        static OriginalCriticalRoles criticalRoles;
        /// <summary>
        /// Replaces the pending layout observation request. EnsureObserver and the observer worker
        /// compare against this reference and abandon their work once it has been swapped.
        /// </summary>
        internal static void ConfigureLayoutObservation(ThreadLayoutCaptureRequest request){ Volatile.Write(ref layoutObservation,request); }
        /// <summary>
        /// platform is the thread read and set backend. Apply also hands it to
        /// FrameMemoryProtection when it implements IFrameThreadMemory.
        /// </summary>
        static ThreadLayoutCaptureRequest layoutObservation; static IFrameThreads platform=new NativeFrameThreads();
        internal static int State { get { return state; } }
        /// <summary>
        /// Reports a phase only for the process the boost worker is tracking; an observer run, or
        /// any other process, yields Idle. State 0 falls through to the persisted session, so a
        /// stopped session whose priorities the game manages shows as YieldedToGame even with no
        /// worker running.
        /// </summary>
        internal static ClassicPhase PhaseFor(int target,long created){ lock(sync){ if(target<=0 || created<=0 || observing || pid!=target || birth!=created) return ClassicPhase.Idle; int captured=state; if(captured==1) return ClassicPhase.Capturing; if(captured==2) return ClassicPhase.Applied; if(captured==3) return ClassicPhase.Waiting; if(captured==4) return ClassicPhase.Stopped; } lock(captureSessionGate){ FrameCaptureSession session; if(LoadCaptureSessions() && captureSessions.TryGetValue(target,out session) && session.Birth==created && session.Stopped && session.NoChangeNeeded) return ClassicPhase.YieldedToGame; } return ClassicPhase.Idle; }
        internal static bool HasResidue { get {
            string text;
            // An unreadable journal counts as residue, because nothing then shows that no thread
            // is boosted. Leftover memory protection or trace state counts as residue too.
            return !Settings.TryLoadStr(JournalKey,out text) || text.Length>0 || FrameMemoryProtection.HasResidue || FrameCoordinationTrace.HasResidue;
        } }
        internal static bool Observing { get {
            // True only while a live worker started by EnsureObserver is running.
            lock(sync) return observing && worker!=null && worker.IsAlive;
        } }
        /// <summary>
        /// Starts a boost worker for the process given by target and created, unless it is not
        /// admitted or its priorities are reserved elsewhere. When a worker is already alive, it is
        /// only retired by incrementing generation, and only if it belongs to another process or is
        /// an observer of a process that is not game-managed. A later call then starts the new
        /// worker.
        /// </summary>
        internal static void Ensure(int target,long created,string name,Func<bool> admitted){
            if(target<=0 || created<=0 || admitted==null || !admitted() || ThreadPriorityReservation.HasProcess(target,created)) return;
            ActionFailureStore.BeginAutomaticCycle(ActionKey,name,FrameRecoveryBudget.Cycle(target,created),1);
            lock(sync){
                if(closed) return;
                if(worker!=null && worker.IsAlive){ if(pid!=target || birth!=created || (observing && !GameManagedLocked(target,created,name))) Interlocked.Increment(ref generation); return; }
                if(ActionFailureStore.IsBlocked(ActionKey,name)){ state=4; return; }
                FrameCaptureSession session=CaptureSession(target,created);
                // With no session, or a stopped one, a worker starts only when residue needs
                // restoring; that worker restores and then exits at the session check in Run.
                // Otherwise state records the reason: 3 when no session could be had, 0 when the
                // game manages priorities, and 4 when the session was stopped by failures.
                if((session==null || session.Stopped) && !HasResidue){ state=session==null?3:session.NoChangeNeeded?0:4; return; }
                // NextEpochLocked also carries the previous epoch's role facts forward when they
                // belong to this same process, so they stay readable across the restart.
                pid=target; birth=created; observing=false; int epoch=NextEpochLocked(target,created);
                worker=new Thread(delegate(){ Run(target,created,name,epoch,admitted,session); });
                // As a background thread, the worker does not keep the application alive at exit.
                worker.IsBackground=true; worker.Name="Pavise.FrameCoordination"; worker.Priority=ThreadPriority.BelowNormal; worker.Start();
            }
        }
        /// <summary>
        /// Called under sync from Ensure. It is true when the persisted session says the game
        /// already holds suitable priorities, and in that case a running observer for the process
        /// is left alone.
        /// </summary>
        static bool GameManagedLocked(int target,long created,string name){
            if(ActionFailureStore.IsBlocked(ActionKey,name)) return false;
            FrameCaptureSession session=CaptureSession(target,created);
            return session!=null && session.Stopped && session.NoChangeNeeded;
        }
        /// <summary>
        /// A worker stays alive only while not closed, while its epoch is still the current
        /// generation, and while the caller's admission check passes.
        /// </summary>
        static bool Current(int epoch,Func<bool> admitted){ return !closed && Volatile.Read(ref generation)==epoch && admitted(); }
        /// <summary>
        /// Sleeps in slices of at most 200 ms and checks alive before each one, so a retired worker
        /// wakes within about 200 ms. For ms=5000 that makes 25 checks plus a final one, and the
        /// result is false as soon as alive fails.
        /// </summary>
        static bool Wait(int ms,Func<bool> alive){ for(int elapsed=0; elapsed<ms; elapsed+=200){ if(!alive()) return false; System.Threading.Thread.Sleep(Math.Min(200,ms-elapsed)); } return alive(); }
        /// <summary>
        /// Builds the log line for a capture that did not lead to a boost. The prefix starts as
        /// WARN, and later tests override earlier ones: a valid game-managed sample gets INFO,
        /// cancellation, target change or thin evidence gets INFO, and a trace-stop, decode or
        /// capture failure gets FAIL.
        /// </summary>
        internal static string WaitingLine(string name,FrameCoordinationSample sample){
            string prefix="WARN ";
            if(sample!=null && sample.Valid && sample.NoChangeNeeded) prefix="INFO ";
            if(sample!=null && !sample.Valid && (sample.Issue==FrameCaptureIssue.Canceled || sample.Issue==FrameCaptureIssue.TargetChanged || sample.Issue==FrameCaptureIssue.InsufficientEvidence)) prefix="INFO ";
            if(sample!=null && !sample.Valid && (sample.Issue==FrameCaptureIssue.TraceStopFailed || sample.Issue==FrameCaptureIssue.DecodeFailed || sample.Issue==FrameCaptureIssue.CaptureFailed)) prefix="FAIL ";
            string reason=sample==null?PerformancePolicy.Text("采样暂不可用","Capture is unavailable"):(!sample.Valid?sample.Detail:(sample.NoChangeNeeded?PerformancePolicy.Text("目标线程优先级由游戏控制，无需重复调整","Target thread priorities are game-managed; no change needed"):PerformancePolicy.Text("目标线程读取或优先级写入受限，保持原调度","Thread access or priority writes are blocked; original scheduling retained")));
            // The bracketed diagnostics are added only when a sample exists, and traceStage is
            // left out when it is empty.
            string detail=sample==null?"":" [reason="+sample.Issue+" traceCode="+sample.TraceCode+(sample.TraceStage.Length==0?"":" traceStage="+sample.TraceStage)+" lostEvents="+sample.LostEvents+" eventCount="+sample.Events+" sampleCpuMs="+sample.CpuMs.ToString("F1",CultureInfo.InvariantCulture)+" systemEvents="+sample.SystemEvents+"]";
            return prefix+"FRAME "+PerformancePolicy.Text("线程协同待命：","Coordination waiting: ")+name+" | "+reason+detail;
        }
        /// <summary>
        /// Body of the boost worker. Each pass first restores earlier boosts and trace state, then
        /// captures, applies under the reservation gate, and records the outcome in the session. A
        /// successful apply enters a lease loop that runs until the boost stops holding or the
        /// worker is retired.
        /// </summary>
        static void Run(int target,long created,string name,int epoch,Func<bool> admitted,FrameCaptureSession session){
            Func<bool> alive=delegate(){ return Current(epoch,admitted); };
            System.Diagnostics.Stopwatch clock=System.Diagnostics.Stopwatch.StartNew();
            try{
            while(alive()){
                // The bitwise & runs Heal even when Restore fails. If either fails, the worker
                // waits ObserveGapMs and tries again instead of capturing over unrestored state.
                bool restored=Restore(); if(!(restored & FrameCoordinationTrace.Heal())){ state=3; if(Wait(ObserveGapMs,alive)) continue; break; }
                // A positive CaptureProcessState ends the run; CaptureSession uses the same test
                // to evict rows.
                if(session==null || session.Stopped || CaptureProcessState(target,created)>0) break;
                state=1; bool presenterOnly=session.PresenterOnly;
                FrameCoordinationSample sample=TakeCapture(target,created,alive,presenterOnly);
                // If the worker was retired during capture, nothing is applied. A failed sample is
                // still counted in the session, and a hard failure is logged, but valid, cancelled
                // or target-changed samples are dropped without counting.
                if(!alive()){ if(sample==null || sample.Valid || sample.Issue==FrameCaptureIssue.Canceled || sample.Issue==FrameCaptureIssue.TargetChanged) break; ObserveCapture(session,sample,false,clock.ElapsedMilliseconds); if(sample.Issue==FrameCaptureIssue.TraceStopFailed || sample.Issue==FrameCaptureIssue.DecodeFailed || sample.Issue==FrameCaptureIssue.CaptureFailed){ Logger.Log(WaitingLine(name,sample)); } break; }
                if(sample!=null && (sample.Issue==FrameCaptureIssue.Canceled || sample.Issue==FrameCaptureIssue.TargetChanged)) break;
                // A null sample, or a trace-stop, decode or capture failure, trips the action in
                // ActionFailureStore before the outcome is recorded in the session.
                if(sample==null || sample.Issue==FrameCaptureIssue.CaptureFailed || sample.Issue==FrameCaptureIssue.DecodeFailed || sample.Issue==FrameCaptureIssue.TraceStopFailed) ActionFailureStore.Trip(ActionKey,name,sample==null?"Thread capture returned no result":sample.Detail,null);
                if(sample!=null && sample.Valid) PublishCriticalRoles(sample,epoch);
                // releaseBefore is read under the same gate as the apply, so a reservation release
                // that happens afterwards shows up as a changed priorityReleaseVersion in the
                // lease loop.
                int releaseBefore; bool appliedNow; lock(ThreadPriorityReservation.Gate){ releaseBefore=Volatile.Read(ref priorityReleaseVersion); appliedNow=sample!=null && sample.Valid && ApplyIsolated(sample,alive,name); }
                long elapsedMs=clock.ElapsedMilliseconds; ObserveCapture(session,sample,appliedNow,elapsedMs);
                // When the target threads are reserved elsewhere, the worker exits without
                // counting a failure, because ObserveCapture skips such samples.
                if(!appliedNow && sample!=null && sample.PriorityReserved) break;
                if(!appliedNow && ActionFailureStore.IsBlocked(ActionKey,name)){ lock(captureSessionGate){ session.Stopped=true; SaveCaptureSessions(); } state=4; break; }
                // After a declined or failed apply, state becomes 0 for a game-managed sample and
                // 3 otherwise. A stopped session logs once and ends the run. A session that has
                // just switched to presenter-only capture retries at once without waiting.
                // Otherwise the worker waits the delay chosen by session.Retry.
                if(!appliedNow){ state=sample!=null && sample.NoChangeNeeded?0:3; if(session.Stopped){ string stoppedLine=WaitingLine(name,sample); if(!stoppedLine.StartsWith("FAIL ",StringComparison.Ordinal)) stoppedLine="INFO "+stoppedLine.Substring(stoppedLine.IndexOf("FRAME",StringComparison.Ordinal)); Logger.Log(stoppedLine+" | "+PerformancePolicy.Text("本阶段停止重复采样","本阶段停止继续采样")+" 采样失败次数="+session.Failures+"/"+MaxCaptureFailures); break; } if(!presenterOnly && session.PresenterOnly){ Logger.Info("线程协同 "+name+" | "+PerformancePolicy.Text("调度采样受限，改为仅识别画面提交线程","调度采样受限，改用仅画面提交者采样")); continue; } if(session.Retry.ShouldLog) Logger.Log(WaitingLine(name,sample)+" 重试间隔毫秒="+session.Retry.DelayMs+" 采样失败次数="+session.Failures+"/"+MaxCaptureFailures); if(Wait(session.Retry.DelayMs,alive)) continue; break; }
                if(session.Stopped) break;
                // sample cannot be null here, because appliedNow required a valid sample.
                state=2; Logger.Log("成功 线程协同 "+(Lang.Cur==1?"线程协同已生效： ":"线程协同已执行：")+name+" 进程编号="+target+" 画面提交="+sample.PresentTid+" 工作线程="+sample.WorkerTid+" 采样CPU毫秒="+sample.CpuMs.ToString("F1",CultureInfo.InvariantCulture));
                // Every LeaseCheckMs the journal values are compared with the threads. Suppose a
                // check fails after priorityReleaseVersion moved while every unreserved thread is
                // still boosted: ReleaseReservedPriority handed threads back, so the worker just
                // exits. Any other failure means the priorities changed by other means, and the
                // session is marked game-managed so this process is not boosted again.
                while(Wait(LeaseCheckMs,alive)){ bool health; int releaseAfter; bool reserved; lock(ThreadPriorityReservation.Gate){ health=LeaseHealthy(); releaseAfter=Volatile.Read(ref priorityReleaseVersion); reserved=releaseAfter!=releaseBefore && LeaseReturnedByReservation(); if(health) releaseBefore=releaseAfter; } if(!health){ if(reserved) break; YieldBoostToGame(session); Logger.Info("线程协同 "+name+" | "+PerformancePolicy.Text("线程状态已变化；恢复自有设置并停止本进程重复提优","线程状态已被修改，本方设置已恢复，并停止对该进程反复提优")); break; } }
                // Past a successful apply the loop body ends here; the loop only repeats through
                // the continue paths above.
                break;
            }
            }catch(Exception ex){ state=3; if(session!=null){ ObserveCapture(session,new FrameCoordinationSample{Pid=target,Birth=created}.Reject(FrameCaptureIssue.CaptureFailed,null),false,clock.ElapsedMilliseconds); if(alive()){ ActionFailureStore.Trip(ActionKey,name,"Thread capture execution failed: "+ex.Message,null); lock(captureSessionGate){ session.Stopped=true; SaveCaptureSessions(); } } } Logger.Error("线程协同 "+ex.Message);} finally {
                // However the run ends, boosts and trace state are restored. state is written only
                // if no newer worker has taken over: 4 for a session stopped by failures,
                // otherwise 0.
                Restore(); FrameCoordinationTrace.Heal(); if(Volatile.Read(ref generation)==epoch) state=(session!=null && session.Stopped && !session.NoChangeNeeded)?4:0;
            }
        }
        /// <summary>
        /// Writes the boost for one sample. The journal is saved and read back before any priority
        /// changes, so a crash after that point leaves a record Restore can undo, and any later
        /// failure restores what was set. It returns false with applyExecutionFailure null when it
        /// simply declines, for example because the threads are reserved or need no change.
        /// </summary>
        internal static bool Apply(FrameCoordinationSample sample,Func<bool> alive){
            if(sample!=null && sample.LayoutObservation) return false;
            lock(ThreadPriorityReservation.Gate) lock(mutation){
                applyExecutionFailure=null;
                if(sample!=null){ sample.NoChangeNeeded=false; sample.PriorityReserved=false; }
                if(sample==null || !sample.Valid || sample.Pid<=0 || sample.Birth<=0 || sample.PresentTid<=0 || !sample.Threads.ContainsKey(sample.PresentTid) || sample.Threads[sample.PresentTid]<=0 || !alive()) return false;
                bool staleOwner=false; int[] ids=new int[]{sample.PresentTid,sample.WorkerTid};
                // The apply goes ahead only if at least one of the two threads is not held by a
                // ThreadPriorityReservation for the same creation value. When all of them are
                // held, the sample is marked PriorityReserved.
                foreach(int tid in ids){ long observed; if(tid>0 && sample.Threads.TryGetValue(tid,out observed) && observed>0 && !ThreadPriorityReservation.Contains(sample.Pid,sample.Birth,tid,observed)) staleOwner=true; }
                if(!staleOwner){ sample.PriorityReserved=true; return false; }
                // Earlier boosts are undone first, so the journal holds only this sample's
                // receipts.
                if(!RestoreLocked()) return false;
                List<FrameThreadReceipt> receipts=new List<FrameThreadReceipt>(); int[] applied=new int[]{sample.PresentTid,sample.WorkerTid};
                foreach(int tid in applied){
                    // When the worker and present thread are the same thread, the second pass
                    // stops if the first already recorded it, so no thread is journaled twice.
                    if(tid==sample.WorkerTid && tid==sample.PresentTid && receipts.Count>0) break; if(tid<=0 || !sample.Threads.ContainsKey(tid)) continue;
                    long creation=sample.Threads[tid];
                    if(ThreadPriorityReservation.Contains(sample.Pid,sample.Birth,tid,creation)){ sample.PriorityReserved=true; continue; }
                    FrameThreadReceipt receipt=new FrameThreadReceipt{Pid=sample.Pid,ProcessBirth=sample.Birth,Tid=tid,ThreadBirth=creation,Applied=tid==sample.PresentTid?PresentThreadPriority:1};
                    int original,read=platform.Read(receipt,out original);
                    // A positive read result aborts quietly; a negative one is recorded as an
                    // execution failure.
                    if(read!=0){ if(read<0) applyExecutionFailure="Thread original state could not be read"; return false; }
                    // Only threads whose current priority is in -2..0 are boosted; a thread at 1
                    // or above, or below -2, is left as it is. This matches the range Parse
                    // accepts.
                    if(original<-2 || original>=1) continue;
                    receipt.Original=original; receipts.Add(receipt);
                }
                // With nothing to boost, the sample is reported as game-managed unless
                // reservations were the reason.
                if(receipts.Count==0){ sample.NoChangeNeeded=!sample.PriorityReserved; return false; }
                string encoded=Encode(receipts); if(!alive()) return false;
                string verification;
                // The process is registered with FrameRecoveryBudget under "priority" only after
                // the journal has been confirmed.
                if(!Settings.SaveStrDurable(JournalKey,encoded) || !Settings.TryLoadStr(JournalKey,out verification) || verification!=encoded){ applyExecutionFailure="Thread recovery record could not be saved or verified"; return false; } FrameRecoveryBudget.Own("priority",sample.Pid,sample.Birth,null);
                foreach(FrameThreadReceipt receipt in receipts){
                    if(!alive()){ RestoreLocked(); return false; }
                    // After a failed Set the thread is read back. An execution failure is recorded
                    // only when that read fails or the thread still holds the original or applied
                    // value; in every case all boosts are restored.
                    if(!platform.Set(receipt,receipt.Original,receipt.Applied)){ int current,read=platform.Read(receipt,out current); if(read<0 || (read==0 && (current==receipt.Original || current==receipt.Applied))){ applyExecutionFailure="Thread priority apply or readback failed"; } RestoreLocked(); return false; }
                }
                // Memory protection is applied after the priorities. If it fails and its own
                // restore also fails, that message replaces the one from FrameMemoryProtection.
                if(!FrameMemoryProtection.Apply(receipts,platform as IFrameThreadMemory,alive)){ applyExecutionFailure=FrameMemoryProtection.ExecutionFailure; if(!FrameMemoryProtection.Restore()) applyExecutionFailure="Thread memory protection could not be restored"; RestoreLocked(); return false; }
                if(!alive()){ RestoreLocked(); return false; }
                return true;
            }
        }
        /// <summary>
        /// Wraps Apply in an ActionFailureStore transaction for the named target. A clean decline
        /// is restored, then completed if it was game-managed or reserved and cancelled otherwise.
        /// An error message, or a successful apply whose completion cannot be saved, trips the
        /// action and restores.
        /// </summary>
        internal static bool ApplyIsolated(FrameCoordinationSample sample,Func<bool> alive,string target){
            if(sample!=null && sample.LayoutObservation) return false;
            if(sample==null || !sample.Valid || alive==null || !alive() || string.IsNullOrEmpty(target)) return false;
            // Leftover boosts must be restored before a new one is attempted.
            if(HasResidue && !Restore()) return false;
            string failure; if(!ActionFailureStore.TryBeginApply(ActionKey,target,out failure)) return false;
            bool applied=false; string message=null;
            try{ applied=Apply(sample,alive); message=applyExecutionFailure; }catch(Exception ex){ message=ex.Message; }
            if(applied && ActionFailureStore.CompleteApply(ActionKey,target)) return true;
            if(applied) message="Thread action completion could not be saved";
            if(message==null){
                bool restored=Restore();
                if(restored){ if(sample.NoChangeNeeded || sample.PriorityReserved) ActionFailureStore.CompleteApply(ActionKey,target); else ActionFailureStore.CancelApply(ActionKey,target); }
                else ActionFailureStore.Trip(ActionKey,target,"Thread restoration is incomplete; new applications stopped",null);
            } else { ActionFailureStore.Trip(ActionKey,target,message,null); Restore(); }
            return false;
        }
        /// <summary>
        /// Journal text is "v2" followed by one section per receipt: the receipt's own encoding
        /// with the applied priority appended after a bar, all joined by semicolons.
        /// </summary>
        static string Encode(List<FrameThreadReceipt> receipts){ List<string> items=new List<string>{"v2"}; foreach(FrameThreadReceipt receipt in receipts) items.Add(receipt.Encode()+"|"+receipt.Applied); return String.Join(";",items.ToArray()); }
        internal static bool Parse(string text,out List<FrameThreadReceipt> result){
            // An empty journal means nothing is boosted. A non-empty one needs a version tag and
            // one or two receipts, since Apply records at most the present and worker threads.
            result=new List<FrameThreadReceipt>(); if(text=="") return true; string[] sections=text.Split(';'); if(sections.Length<2 || sections.Length>3 || (sections[0]!="v1" && sections[0]!="v2")) return false;
            bool legacy=sections[0]=="v1";
            HashSet<int> tids=new HashSet<int>();
            for(int i=1;i<sections.Length;i++){ string[] parts=sections[i].Split('|');
                FrameThreadReceipt receipt=new FrameThreadReceipt();
                // Fields are read in the order pid, process birth, tid, thread birth, original
                // priority, then for v2 the applied priority, which must be 15 or 1. Every id and
                // birth must be positive, the original must be in -2..0, and each tid may appear
                // once. For example, "v2;100|5|7|9|-1|15" parses to one receipt that would return
                // thread 7 to -1.
                if(parts.Length!=(legacy?5:6) || !Int32.TryParse(parts[0],out receipt.Pid) || !Int64.TryParse(parts[1],out receipt.ProcessBirth) || !Int32.TryParse(parts[2],out receipt.Tid) || !Int64.TryParse(parts[3],out receipt.ThreadBirth) || !Int32.TryParse(parts[4],out receipt.Original) || (!legacy && (!Int32.TryParse(parts[5],out receipt.Applied) || (receipt.Applied!=PresentThreadPriority && receipt.Applied!=1))) || receipt.Pid<=0 || receipt.Tid<=0 || receipt.ProcessBirth<=0 || receipt.ThreadBirth<=0 || receipt.Original<-2 || receipt.Original>0 || !tids.Add(receipt.Tid)) return false;
                // All receipts must belong to one process instance.
                if(result.Count>0 && (receipt.Pid!=result[0].Pid || receipt.ProcessBirth!=result[0].ProcessBirth)) return false;
                result.Add(receipt);
            }
            return true;
        }
        /// <summary>
        /// The lease holds only while the journal is non-empty and parses, each recorded thread
        /// reads back exactly its applied value, and memory protection reports healthy; any
        /// non-zero Read result ends the lease.
        /// </summary>
        static bool LeaseHealthy(){ lock(mutation){ string text; if(!Settings.TryLoadStr(JournalKey,out text) || text.Length==0) return false; List<FrameThreadReceipt> receipts; if(!Parse(text,out receipts)) return false; foreach(FrameThreadReceipt receipt in receipts){ int actual; if(platform.Read(receipt,out actual)!=0 || actual!=receipt.Applied) return false; } return FrameMemoryProtection.Healthy(); } }
        internal static bool Restore(){ lock(mutation) return RestoreLocked(); }
        /// <summary>
        /// Switches session tables when FrameRecoveryBudget reports a new automatic phase. The
        /// current table is copied under the old phase name and the new phase's stashed rows are
        /// put back; the first phase seen is only recorded. The copies share session objects rather
        /// than cloning them, and marking the table loaded keeps the persisted store from being
        /// read over them.
        /// </summary>
        internal static void SyncAutomaticPhase(long gameSerial,int target,long created,string materialConfig){
            if(!FrameRecoveryBudget.Sync(gameSerial,target,created,materialConfig)) return;
            string phase=FrameRecoveryBudget.Cycle(target,created);
            lock(captureSessionGate){
                if(phase==capturePhase) return;
                if(capturePhase!=null){
                    capturePhases[capturePhase]=new Dictionary<int,FrameCaptureSession>(captureSessions);
                    captureSessions.Clear();
                    Dictionary<int,FrameCaptureSession> restored;
                    if(capturePhases.TryGetValue(phase,out restored)) foreach(KeyValuePair<int,FrameCaptureSession> row in restored) captureSessions[row.Key]=row.Value;
                    captureSessionsLoaded=true;
                }
                capturePhase=phase;
            }
        }
        /// <summary>
        /// Works like LeaseHealthy, but skips threads now covered by a reservation, so it shows
        /// whether a reservation taking threads over was the only change.
        /// </summary>
        static bool LeaseReturnedByReservation(){ lock(mutation){ string text; List<FrameThreadReceipt> receipts; if(!Settings.TryLoadStr(JournalKey,out text) || !Parse(text,out receipts)) return false; foreach(FrameThreadReceipt receipt in receipts){ if(ThreadPriorityReservation.Contains(receipt.Pid,receipt.ProcessBirth,receipt.Tid,receipt.ThreadBirth)) continue; int actual; if(platform.Read(receipt,out actual)!=0 || actual!=receipt.Applied) return false; } return FrameMemoryProtection.HealthyOutsideReservation(); } }
        /// <summary>
        /// With no residue there is nothing to release. Otherwise the release runs through
        /// FrameRecoveryBudget, together with a delegate that reports whether the journal is now
        /// empty.
        /// </summary>
        internal static bool ReleaseReservedPriority(){ if(!HasResidue) return true; return FrameRecoveryBudget.Run("priority",ReleaseReservedPriorityCore,delegate(){ string text; return Settings.TryLoadStr(JournalKey,out text) && text.Length==0; }); }
        /// <summary>
        /// Hands reserved threads back. Each receipt whose thread is now reserved is returned to
        /// its original value if it still holds the applied value, and the other receipts stay in
        /// the journal. priorityReleaseVersion is raised once, before the first such thread, so the
        /// lease loop can see the release.
        /// </summary>
        static bool ReleaseReservedPriorityCore(){
            lock(ThreadPriorityReservation.Gate) lock(mutation){
                string text; List<FrameThreadReceipt> receipts,remaining=new List<FrameThreadReceipt>();
                if(!Settings.TryLoadStr(JournalKey,out text) || !Parse(text,out receipts)) return false;
                bool changed=false;
                foreach(FrameThreadReceipt receipt in receipts){
                    if(!ThreadPriorityReservation.Contains(receipt.Pid,receipt.ProcessBirth,receipt.Tid,receipt.ThreadBirth)){ remaining.Add(receipt); continue; }
                    if(!changed) Interlocked.Increment(ref priorityReleaseVersion); changed=true;
                    int current,read=platform.Read(receipt,out current);
                    if(read<0 || (read==0 && current==receipt.Applied && !platform.Set(receipt,receipt.Applied,receipt.Original))) return false;
                }
                if(!FrameMemoryProtection.ReleaseReservedPriority()) return false;
                if(!changed) return true;
                string encoded=remaining.Count==0?"":Encode(remaining);
                string latest;
                // The journal is rewritten only if it still holds the text read at the start, and
                // the new value is read back to confirm it; an empty remaining list clears the
                // journal.
                return Settings.TryLoadStr(JournalKey,out latest) && latest==text
                &&Settings.SaveStrDurable(JournalKey,encoded) && Settings.TryLoadStr(JournalKey,out latest) && latest==encoded;
            }
        }
        /// <summary>
        /// Marks the session as stopped, game-managed and free of failures. With no residue left,
        /// Ensure then sets state 0 for this process, and PhaseFor reports YieldedToGame.
        /// </summary>
        static void YieldBoostToGame(FrameCaptureSession session){ lock(captureSessionGate){ session.Stopped=true; session.NoChangeNeeded=true; session.Failures=0; SaveCaptureSessions(); } }
        /// <summary>
        /// Called with mutation held. Memory protection is always restored first. An empty journal
        /// then skips the priority pass, while a non-empty or unreadable one goes through
        /// RestorePriorityCore inside FrameRecoveryBudget.
        /// </summary>
        static bool RestoreLocked(){
            FrameRecoveryBudget.ObserveExit(CaptureProcessState);
            bool memoryRestored=FrameMemoryProtection.Restore();
            string text;
            if(Settings.TryLoadStr(JournalKey,out text) && text.Length==0) return memoryRestored;
            return FrameRecoveryBudget.Run("priority",RestorePriorityCore,null) && memoryRestored;
        }
        /// <summary>
        /// A thread is reset only while it still holds the applied value, so a priority set since
        /// then by other means is left alone, and a positive Read result counts as nothing to
        /// restore. The journal is cleared only if it still matches the text read here.
        /// </summary>
        static bool RestorePriorityCore(){
            string text; List<FrameThreadReceipt> receipts;
            if(!Settings.TryLoadStr(JournalKey,out text) || !Parse(text,out receipts)) return false;
            if(text.Length==0) return true;
            bool ok=true;
            foreach(FrameThreadReceipt receipt in receipts){
                int current,read=platform.Read(receipt,out current);
                if(read<0) ok=false; else if(read==0 && current==receipt.Applied && !platform.Set(receipt,receipt.Applied,receipt.Original)) ok=false;
            }
            string after; return ok && Settings.TryLoadStr(JournalKey,out after) && after==text && Settings.SaveStr(JournalKey,"") && Settings.TryLoadStr(JournalKey,out after) && after.Length==0;
        }
        /// <summary>
        /// Keeps the boost when the tracked process is keepPid/keepBirth and every journal receipt
        /// belongs to it; an empty journal also passes this test. Otherwise the worker is retired
        /// and everything is restored.
        /// </summary>
        internal static bool ReleaseExcept(int keepPid,long keepBirth){
            lock(sync){
                List<FrameThreadReceipt> receipts=null; string recorded;
                bool reuse=keepPid>0 && pid==keepPid && birth==keepBirth && Settings.TryLoadStr(JournalKey,out recorded) && Parse(recorded,out receipts);
                if(reuse){ foreach(FrameThreadReceipt receipt in receipts) if(receipt.Pid!=keepPid || receipt.ProcessBirth!=keepBirth) reuse=false; if(reuse) return true; }
                Interlocked.Increment(ref generation); state=0;
            }
            return Restore() & FrameCoordinationTrace.Heal();
        }
        /// <summary>
        /// Shuts down for good: closed stops any new worker, generation retires the current one,
        /// and the trace identity is closed first. The remaining time goes to joining the worker;
        /// with timeout 3000 and 1200 ms already spent, the join waits 1800 ms. If the worker is
        /// still running, or Close runs on the worker itself, it returns false without restoring.
        /// Otherwise it returns true only if restore, heal and trace close all succeeded.
        /// </summary>
        internal static bool Close(int timeout){
            Stopwatch clock=Stopwatch.StartNew(); Thread current; bool trace;
            lock(sync){ closed=true; Interlocked.Increment(ref generation); current=worker; }
            trace=FrameCoordinationTrace.CloseIdentity(timeout);
            int left=Math.Max(0,timeout-(int)Math.Min(Int32.MaxValue,clock.ElapsedMilliseconds));
            if(current!=null && current.IsAlive && (current==Thread.CurrentThread || !current.Join(left))) return false;
            bool restored=Restore();
            bool ownership=restored & FrameCoordinationTrace.Heal();
            return ownership ? trace : false;
        }
        /// <summary>
        /// Both calls run whatever the other returns.
        /// </summary>
        internal static bool HealFromCrash(){ return FrameCoordinationTrace.Heal() & Restore(); }
        /// <summary>
        /// Starts a one-off layout observer for the process named in the pending request, but only
        /// when the request needs capture and TryBegin grants a stage. A running observer for
        /// another process is retired, while a running boost worker is left alone.
        /// </summary>
        internal static void EnsureObserver(int target,long created,string name,Func<bool> admitted){
            if(target<=0 || created<=0 || admitted==null || !admitted()) return;
            ThreadLayoutCaptureRequest request=Volatile.Read(ref layoutObservation);
            if(request==null || request.Pid!=target || request.Birth!=created) return;
            if(!request.NeedsCapture(AutoCores.NowTicks)) return;
            lock(sync){ if(closed) return;
                if(worker!=null && worker.IsAlive){ if(observing && (pid!=target || birth!=created)) Interlocked.Increment(ref generation); return; }
                int stage;
                if(object.ReferenceEquals(request,Volatile.Read(ref layoutObservation)) && request.TryBegin(AutoCores.NowTicks,out stage)){
                    ThreadStart entry=null;
                    pid=target; birth=created; observing=true; int epoch=NextEpochLocked(target,created);
                    // The stage opened by TryBegin is completed even when the thread cannot start,
                    // here with a CaptureFailed sample.
                    try{ if(entry==null) entry=delegate(){ Observe(target,created,name,epoch,admitted,request,stage); }; worker=new Thread(entry); worker.IsBackground=true; worker.Name="Pavise.FrameObserver"; worker.Priority=ThreadPriority.BelowNormal; worker.Start(); }
                    catch(Exception startException){ observing=false; worker=null; state=3; request.Complete(stage,new FrameCoordinationSample{Pid=target,Birth=created,LayoutObservation=true,PresentIdentityOnly=request.PresentIdentityOnly}.Reject(FrameCaptureIssue.CaptureFailed,"观察线程启动失败："+startException.GetType().Name+" "+startException.Message)); }
                }
            }
        }
        internal static void ReleaseObserver(){ lock(sync) if(observing && worker!=null && worker.IsAlive) Interlocked.Increment(ref generation); }
        /// <summary>
        /// With a live observer on the given process, only the boost is restored and the observer
        /// keeps running. Otherwise the worker is retired and trace state is healed as well.
        /// </summary>
        internal static bool ReleaseBoost(int observedPid,long observedBirth){
            bool live;
            lock(sync){ live=observing && worker!=null && worker.IsAlive && observedPid>0 && pid==observedPid && birth==observedBirth; if(!live){ Interlocked.Increment(ref generation); state=0; } }
            bool restored=Restore(); if(!live) restored&=FrameCoordinationTrace.Heal();
            return restored;
        }
        /// <summary>
        /// Body of the observer worker: it makes one capture for the request stage, then publishes
        /// clean presenter findings as role facts. The finally block clears worker and observing
        /// only while this thread is still the registered worker, so a newer worker stays recorded.
        /// </summary>
        static void Observe(int target,long created,string name,int epoch,Func<bool> admitted,ThreadLayoutCaptureRequest request,int stage){
            Func<bool> alive=delegate(){ return Current(epoch,admitted); };
            try{
                state=1; FrameCoordinationSample sample=TakeObserverCapture(target,created,alive,request,stage); state=0;
                if(!alive() || !object.ReferenceEquals(request,Volatile.Read(ref layoutObservation))) return;
                if(sample==null || sample.Issue==FrameCaptureIssue.Canceled || sample.Issue==FrameCaptureIssue.TargetChanged) return;
                if(sample.PresentValid){ PublishCriticalRoles(sample,epoch); Logger.Info("游戏调度 已观察到稳定呈现提交候选："+name+" 进程编号="+target+" 呈现线程="+sample.PresentTid+"；本次授权观察已结束，后续采集继续使用原请求剩余额度"); }
            }catch(Exception ex){ state=3; Logger.Error("游戏调度 本次观察未完成："+ex.GetType().Name+" "+ex.Message); }
            finally{ lock(sync){ if(Volatile.Read(ref generation)==epoch) state=0; if(ReferenceEquals(worker,Thread.CurrentThread)){ worker=null; observing=false; } } }
        }
        /// <summary>
        /// Returns the session for this process instance, creating one when needed. A row left by
        /// an earlier process with the same pid is replaced only when CaptureProcessState reports 0
        /// for the new one. When the table is full, rows with a positive state are evicted, and
        /// null is returned if that frees no room.
        /// </summary>
        static FrameCaptureSession CaptureSession(int target,long created){
            lock(captureSessionGate){
                if(!LoadCaptureSessions()) return null;
                FrameCaptureSession existing;
                if(captureSessions.TryGetValue(target,out existing) && existing.Birth==created) return existing;
                if(existing!=null){ if(CaptureProcessState(target,created)!=0) return null; captureSessions.Remove(target); }
                if(captureSessions.Count>=MaxCaptureSessions){
                    List<int> removable=new List<int>();
                    foreach(KeyValuePair<int,FrameCaptureSession> row in captureSessions) if(CaptureProcessState(row.Key,row.Value.Birth)>0) removable.Add(row.Key);
                    foreach(int key in removable) captureSessions.Remove(key);
                    if(captureSessions.Count>=MaxCaptureSessions) return null;
                }
                existing=new FrameCaptureSession(target,created); captureSessions[target]=existing; return existing;
            }
        }
        /// <summary>
        /// Loads the store once. Rows are pid|birth|presenterOnly|failures|stopped|noChange. A row
        /// at the failure limit, or one marked no-change, must also be stopped, and each pid may
        /// appear once. Any bad row clears the table and latches the store as failed.
        /// </summary>
        static bool LoadCaptureSessions(){
            if(captureSessionsLoaded) return !captureSessionStoreFailed; captureSessionsLoaded=true;
            string text; if(!Settings.TryLoadStr(CaptureSessionKey,out text)) return CaptureSessionLoadFailed();
            if(text.Length==0) return true;
            string[] sections=text.Split(';');
            bool legacy=sections[0]=="v1"; if(!legacy && sections[0]!="v2") return CaptureSessionLoadFailed();
            if(sections.Length>1+MaxCaptureSessions) return CaptureSessionLoadFailed();
            int failureLimit=legacy?3:MaxCaptureFailures;
            for(int i=1;i<sections.Length;i++){
                string[] parts=sections[i].Split('|'); int pid; long birth; int presenterOnly,failures,stopped,noChange;
                if(parts.Length!=6 || !Int32.TryParse(parts[0],out pid) || pid<=0 || !Int64.TryParse(parts[1],out birth) || birth<=0 || !Int32.TryParse(parts[2],out presenterOnly) || !(presenterOnly==0 || presenterOnly==1) || !Int32.TryParse(parts[3],out failures) || failures<0 || failures>failureLimit || !Int32.TryParse(parts[4],out stopped) || !(stopped==0 || stopped==1) || !Int32.TryParse(parts[5],out noChange) || !(noChange==0 || noChange==1) || ((failures==failureLimit && stopped==0) || (noChange!=0 && stopped==0)) || captureSessions.ContainsKey(pid)) return CaptureSessionLoadFailed();
                // v1 rows counted up to 3 failures, and a v1 row at 3 is lifted to
                // MaxCaptureFailures so it stays at the stop limit. For example,
                // "v1;1234|99|0|3|1|0" loads with Failures 5.
                captureSessions[pid]=new FrameCaptureSession(pid,birth){PresenterOnly=presenterOnly!=0,Failures=legacy && failures==3?MaxCaptureFailures:failures,Stopped=stopped!=0,NoChangeNeeded=noChange!=0};
            }
            return true;
        }
        /// <summary>
        /// After the table is cleared and the flag is set, CaptureSession returns null for every
        /// process.
        /// </summary>
        static bool CaptureSessionLoadFailed(){ captureSessions.Clear(); captureSessionStoreFailed=true; Logger.Warn("线程协同 "+PerformancePolicy.Text("采样状态无法读取，保留系统调度","采样状态不可读，保留系统调度")); return false; }
        /// <summary>
        /// Called with captureSessionGate held. Only sessions that differ from a fresh one are
        /// written, and with none the key is set to the empty string. If the write cannot be read
        /// back, every session is stopped and the store is latched as failed.
        /// </summary>
        static void SaveCaptureSessions(){
            List<string> items=new List<string>{"v2"};
            foreach(FrameCaptureSession session in captureSessions.Values){
                if(!session.PresenterOnly && session.Failures==0 && !session.Stopped) continue;
                items.Add(session.Pid.ToString(CultureInfo.InvariantCulture)+"|"+session.Birth.ToString(CultureInfo.InvariantCulture)+"|"+(session.PresenterOnly?"1":"0")+"|"+session.Failures.ToString(CultureInfo.InvariantCulture)+"|"+(session.Stopped?"1":"0")+"|"+(session.NoChangeNeeded?"1":"0"));
            }
            string value=items.Count==1?"":String.Join(";",items.ToArray());
            string current;
            if(Settings.SaveStr(CaptureSessionKey,value) && Settings.TryLoadStr(CaptureSessionKey,out current) && current==value) return;
            captureSessionStoreFailed=true;
            foreach(FrameCaptureSession session in captureSessions.Values) session.Stopped=true;
        }
        /// <summary>
        /// Issues that point to sampling load or lost trace data; any of them switches the session
        /// to presenter-only capture.
        /// </summary>
        static bool CapturePressure(FrameCaptureIssue issue){
            return issue==FrameCaptureIssue.SystemEventBudget || issue==FrameCaptureIssue.EventBudget || issue==FrameCaptureIssue.EdgeBudget || issue==FrameCaptureIssue.CpuBudget || issue==FrameCaptureIssue.EventsLost || issue==FrameCaptureIssue.TraceUnavailable;
        }
        /// <summary>
        /// Folds one capture outcome into the session and saves only when something changed. A
        /// valid sample that was applied or needs no change clears the failure count, and a
        /// no-change result stops the session as game-managed. Other outcomes feed the retry timer,
        /// and all but cancellation or target change count one failure, capped at
        /// MaxCaptureFailures; the fifth counted failure stops the session.
        /// </summary>
        static void ObserveCapture(FrameCaptureSession session,FrameCoordinationSample sample,bool applied,long elapsedMs){
            if(sample!=null && sample.LayoutObservation) return;
            // A sample declined because its threads are reserved counts neither as success nor as
            // failure.
            if(sample!=null && sample.PriorityReserved && !applied) return;
            lock(captureSessionGate){
                bool oldPresenter=session.PresenterOnly,oldStopped=session.Stopped,oldNoChange=session.NoChangeNeeded;
                int oldFailures=session.Failures;
                if(sample!=null && sample.Valid && (applied || sample.NoChangeNeeded)){ session.Failures=0; session.Retry.Reset(); if(sample.NoChangeNeeded) session.NoChangeNeeded=true; if(sample.NoChangeNeeded) session.Stopped=true; }
                else {
                session.Retry.Observe(sample,elapsedMs);
                FrameCaptureIssue issue=sample==null?FrameCaptureIssue.CaptureFailed:sample.Issue;
                if(issue==FrameCaptureIssue.Canceled || issue==FrameCaptureIssue.TargetChanged) return;
                if(session.Failures<MaxCaptureFailures) session.Failures++;
                if(!session.PresenterOnly && CapturePressure(issue)) session.PresenterOnly=true;
                if(session.Failures>=MaxCaptureFailures) session.Stopped=true; }
                if(oldPresenter!=session.PresenterOnly || oldStopped!=session.Stopped || oldNoChange!=session.NoChangeNeeded || oldFailures!=session.Failures) SaveCaptureSessions();
            }
        }
        /// <summary>
        /// True when this process instance's session stopped through failures rather than through
        /// game management, and the action itself is not blocked.
        /// </summary>
        internal static bool IdentificationExhausted(int target,long created,string name){
            if(target<=0 || created<=0 || String.IsNullOrEmpty(name)) return false;
            lock(captureSessionGate){ FrameCaptureSession session; if(!LoadCaptureSessions() || !captureSessions.TryGetValue(target,out session) || session.Birth!=created || !session.Stopped || session.NoChangeNeeded) return false; }
            return !ActionFailureStore.IsBlocked(ActionKey,name);
        }
        static int CaptureProcessState(int target,long created){ return NativeFrameThreads.ProcessState(target,created); }
        static FrameCoordinationSample TakeCapture(int target,long created,Func<bool> alive,bool presenterOnly){ return FrameCoordinationSampler.Capture(target,created,alive,presenterOnly); }
        static FrameCoordinationSample TakeCapture(int target,long created,Func<bool> alive,bool presenterOnly,bool layoutObservation,bool workloadObservation){ return FrameCoordinationSampler.Capture(target,created,alive,presenterOnly,layoutObservation,workloadObservation); }
        static FrameCoordinationSample TakeCapture(int target,long created,Func<bool> alive,bool presenterOnly,bool layoutObservation,bool workloadObservation,bool presentIdentityOnly){ return FrameCoordinationSampler.Capture(target,created,alive,presenterOnly,layoutObservation,workloadObservation,presentIdentityOnly); }
        static FrameCoordinationSample TakeObserverCapture(int target,long created,Func<bool> alive){ return TakeObserverCapture(target,created,alive,Volatile.Read(ref layoutObservation)); }
        /// <summary>
        /// Refuses to capture unless the request is still current, matches the process, and grants
        /// a stage; the refusal is TargetChanged for another process and Canceled otherwise.
        /// </summary>
        static FrameCoordinationSample TakeObserverCapture(int target,long created,Func<bool> alive,ThreadLayoutCaptureRequest request){ int stage; if(request==null || !object.ReferenceEquals(request,Volatile.Read(ref layoutObservation)) || request.Pid!=target || request.Birth!=created || !request.TryBegin(AutoCores.NowTicks,out stage)){ bool mismatch=request!=null && (request.Pid!=target || request.Birth!=created); return new FrameCoordinationSample{Pid=target,Birth=created,LayoutObservation=true}.Reject(mismatch ? FrameCaptureIssue.TargetChanged : FrameCaptureIssue.Canceled,mismatch ? "观察请求身份不匹配，未启动采集" : "尚未取得本次完整观察预算，未启动采集"); } return TakeObserverCapture(target,created,alive,request,stage); }
        /// <summary>
        /// The stage is completed in finally with whatever sample resulted, including the early
        /// rejections, and with null if the capture throws.
        /// </summary>
        static FrameCoordinationSample TakeObserverCapture(int target,long created,Func<bool> alive,ThreadLayoutCaptureRequest request,int stage){
            FrameCoordinationSample final=null;
            try{
                if(!alive() || !object.ReferenceEquals(request,Volatile.Read(ref layoutObservation))){ FrameCoordinationSample canceled=new FrameCoordinationSample{Pid=target,Birth=created,LayoutObservation=true,PresentIdentityOnly=request.PresentIdentityOnly}.Reject(FrameCaptureIssue.Canceled,"本次观察开始前资格已撤销，未启动采集"); final=canceled; return canceled; }
                // Observation starts only after leftover boosts and trace state are restored;
                // otherwise the stage gets a TraceStopFailed sample.
                if(!(Restore() & FrameCoordinationTrace.Heal())){ FrameCoordinationSample failed=new FrameCoordinationSample{Pid=target,Birth=created,LayoutObservation=true,PresentIdentityOnly=request.PresentIdentityOnly}.Reject(FrameCaptureIssue.TraceStopFailed,"既有线程或采集通道恢复尚未核验，未启动本次采集"); final=failed; return failed; }
                final=TakeCapture(target,created,alive,false,true,request.WorkloadObservation,request.PresentIdentityOnly);
                return final;
            } finally { request.Complete(stage,final); }
        }
        static void PublishCriticalRoles(FrameCoordinationSample original,int originalEpoch){ PublishCriticalRolesAt(original,originalEpoch,AutoCores.NowTicks); }
        /// <summary>
        /// Stores role facts only from a clean capture: valid, with no issue and no lost events,
        /// and still from the current epoch and tracked process. Nothing is published unless the
        /// present thread and its creation value are known. The worker is added as
        /// dependency-associated only when it is a different thread.
        /// </summary>
        static void PublishCriticalRolesAt(FrameCoordinationSample original,int originalEpoch,long observed){
            if(original==null || !original.Valid || original.Issue!=FrameCaptureIssue.None || original.LostEvents!=0) return;
            lock(sync){
                if(closed || originalEpoch!=generation || original.Pid!=pid || original.Birth!=birth) return;
                List<CriticalThreadRoleFact> facts=new List<CriticalThreadRoleFact>(); long creation;
                if(original.PresentTid>0 && original.Threads.TryGetValue(original.PresentTid,out creation) && creation>0){ facts.Add(new CriticalThreadRoleFact(original.PresentTid,creation,"presentation-associated")); if(original.WorkerTid>0 && original.WorkerTid!=original.PresentTid && original.Threads.TryGetValue(original.WorkerTid,out creation) && creation>0) facts.Add(new CriticalThreadRoleFact(original.WorkerTid,creation,"dependency-associated")); criticalRoles=new OriginalCriticalRoles(originalEpoch,pid,birth,observed,facts.ToArray()); }
            }
        }
        /// <summary>
        /// Called under sync. Increments generation and, when the role facts came from the epoch
        /// just before and the same process, re-stamps them with the new epoch while keeping their
        /// observation time.
        /// </summary>
        static int NextEpochLocked(int target,long created){ OriginalCriticalRoles old=criticalRoles; int next=Interlocked.Increment(ref generation); if(old!=null && old.Epoch==next-1 && old.Pid==target && old.Birth==created) criticalRoles=new OriginalCriticalRoles(next,target,created,old.Observed,old.Facts); return next; }
        /// <summary>
        /// True only when role facts for the current epoch and tracked process exist, were observed
        /// no later than now and within 650000000 of it in now's units, and include a
        /// presentation-associated thread.
        /// </summary>
        internal static bool HasCriticalPresenterCandidate(int target,long processBirth,long now){
            lock(sync){
                OriginalCriticalRoles roles=criticalRoles;
                if(closed || roles==null || roles.Epoch!=generation || roles.Pid!=target || roles.Birth!=processBirth || pid!=target || birth!=processBirth || now<roles.Observed || (now-roles.Observed)>650000000L) return false;
                foreach(CriticalThreadRoleFact fact in roles.Facts) if(fact.Tid>0 && fact.Creation>0 && fact.Role=="presentation-associated") return true;
                return false;
            }
        }
        /// <summary>
        /// Applies the same freshness rules. Each fact is kept only if the latest thread snapshot
        /// still lists its tid with the same creation value, which filters out reused thread ids.
        /// </summary>
        internal static CriticalThreadRoleFact[] ReadCriticalRoles(int target,long processBirth,ThreadTimes latest,long now){
            if(!CriticalThreadObservation.Valid(latest,processBirth,now)) return new CriticalThreadRoleFact[0];
            lock(sync){
                OriginalCriticalRoles roles=criticalRoles;
                if(closed || roles==null || roles.Epoch!=generation || roles.Pid!=target || roles.Birth!=processBirth || pid!=target || birth!=processBirth || now<roles.Observed || (now-roles.Observed)>650000000L) return new CriticalThreadRoleFact[0];
                Dictionary<long,long> live=new Dictionary<long,long>(); for(int i=0;i<latest.Ids.Length;i++) live.Add(latest.Ids[i],latest.Created[i]);
                List<CriticalThreadRoleFact> verified=new List<CriticalThreadRoleFact>(); foreach(CriticalThreadRoleFact fact in roles.Facts){ long created; if(live.TryGetValue(fact.Tid,out created) && created==fact.Creation) verified.Add(fact); }
                return verified.ToArray();
            }
        }

    }
}
