/*
 * Watches one observed game renderer reported through NotifySession and, once that renderer is
 * verified and a WeGame root is found, terminates the interface processes under that root at most
 * once per renderer instance. Start launches a background worker that runs Run, RunCycle and
 * Observe about once a second or whenever the wake event is set. Observe snapshots state under
 * gate, does the slow discovery and identity checks without the lock, then rechecks and claims an
 * attempt before Detach terminates candidates one by one. The generation and workerEpoch counters
 * let work started before a reset or restart drop its results. Attempt receipts remember each
 * handled renderer for the life of the service, and Changed fires outside the lock after state
 * changes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;

namespace PaviseApp
{
    // WeGame remains the manager of its persistent services. Pavise only closes its
    // interface after the verified League renderer exists; the renderer itself is
    // deliberately left untouched and bounded to one attempt per process instance.

    internal sealed class WeGameShellService : IDisposable
    {
        /// <summary>
        /// Cap on attemptReceipts; once reached, ClaimAttemptLocked refuses new attempts and marks
        /// the session attempted instead of evicting older receipts.
        /// </summary>
        private const int MaximumAttemptReceipts = 128;
        /// <summary>
        /// Captured once in the constructor and -1 when unreadable; CaptureShellCandidates returns
        /// an empty, incomplete list for a negative session, so nothing is terminated then.
        /// </summary>
        private readonly int ownerSession;
        /// <summary>
        /// Guards every mutable field below; Detach also holds it across each candidate's recheck
        /// and termination so a reset cannot interleave with a kill.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Set by NotifySession, CancelProfile, Stop and a matching CancelProfile so the worker's
        /// one-second wait ends early.
        /// </summary>
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        /// <summary>
        /// Keyed by AttemptKey; Stop and session resets keep entries, only Dispose clears them.
        /// </summary>
        private readonly Dictionary<string, AttemptReceipt> attemptReceipts =
            new Dictionary<string, AttemptReceipt>(StringComparer.Ordinal);
        private Thread worker;
        private bool running;
        private bool disposed;
        /// <summary>
        /// Bumped by Start and Stop; each worker compares its captured epoch, so a thread that
        /// outlives Stop's join exits instead of running beside a newer one.
        /// </summary>
        private int workerEpoch;
        /// <summary>
        /// Bumped on every session reset or change; work that read an older value discards its
        /// outcome.
        /// </summary>
        private int generation;
        private GameProfile profile;
        private int rendererPid;
        private long rendererCreation;
        /// <summary>
        /// Pinned from the first verified identity; later identity checks require the same path.
        /// </summary>
        private string rendererPath;
        private string weGameRoot;
        /// <summary>
        /// The first Observe of a session always runs FindRoot; later runs retry only while
        /// weGameRoot is empty and nextDiscoveryAt has passed.
        /// </summary>
        private bool discoveryAttempted;
        private long nextDiscoveryAt;
        /// <summary>
        /// attempted marks a verdict for this session, cleaning is true while Detach runs, detached
        /// is true only after a full, clean pass.
        /// </summary>
        private bool attempted;
        private bool cleaning;
        private bool detached;
        /// <summary>
        /// The same object stored in attemptReceipts, so FinishReceiptLocked writes the outcome
        /// where a later NotifySession can restore it.
        /// </summary>
        private AttemptReceipt activeReceipt;
        private string status = "";
        private string error = "";

        internal event Action Changed;

        internal WeGameShellService()
        {
            try
            {
                // The session id is read once here and reused for every identity capture, scan and
                // termination.
                using (Process current = Process.GetCurrentProcess())
                    ownerSession = current.SessionId;
            }
            catch { ownerSession = -1; }
        }

        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool TerminateProcess(IntPtr handle, uint code);

        /// <summary>
        /// Does nothing when disposed or already running; otherwise increments workerEpoch and
        /// hands that value to a new background thread.
        /// </summary>
        internal void Start()
        {
            lock(gate)
            {
                if(disposed || running) return;
                running = true;
                int epoch = ++workerEpoch;
                // The epoch is copied into a local so the thread keeps the value from this Start,
                // not any later increment.
                worker = new Thread(delegate(){ Run(epoch); });
                worker.IsBackground = true;
                worker.Name = "Pavise WeGame shell";
                worker.Start();
            }
        }

        /// <summary>
        /// Invalidates the worker and the session under the lock, then joins for up to 2500 ms
        /// outside it because the worker takes gate in its loop; the join is skipped when Stop runs
        /// on the worker itself, for example from a Changed handler.
        /// </summary>
        internal void Stop()
        {
            Thread toJoin;
            lock(gate)
            {
                running = false;
                workerEpoch++;
                generation++;
                // Resetting here cancels an unfinished receipt, so a renderer interrupted by Stop
                // is recorded as cancelled and not retried after a later Start.
                ResetSessionLocked();
                toJoin = worker;
                wake.Set();
            }
            if(toJoin != null && !ReferenceEquals(toJoin, Thread.CurrentThread))
                toJoin.Join(2500);
            RaiseChanged();
        }

        /// <summary>
        /// Sets disposed first so concurrent Start and NotifySession calls become no-ops, then
        /// reuses Stop for the shutdown.
        /// </summary>
        public void Dispose()
        {
            lock(gate)
            {
                if(disposed) return;
                disposed = true;
            }
            Stop();
            // Keep in-memory receipts only for the current execution. Stop keeps
            // them so a stopped timer or short observer does not clean up again.
            lock(gate)
                attemptReceipts.Clear();
        }

        /// <summary>
        /// An inactive or invalid report resets only when a session is tracked; a report that
        /// differs in profile, pid or creation time replaces the session; an identical report only
        /// wakes the worker.
        /// </summary>
        internal void NotifySession(GameProfile value, int pid, long creation, bool active)
        {
            lock(gate)
            {
                if(disposed) return;
                if(!active || value == null || string.IsNullOrEmpty(value.Id) || pid <= 0 || creation <= 0)
                {
                    if(profile == null) return;
                    generation++;
                    ResetSessionLocked();
                }
                else if(profile == null || !SameProfile(profile, value) || rendererPid != pid || rendererCreation != creation)
                {
                    generation++;
                    ResetSessionLocked();
                    profile = value.Clone();
                    rendererPid = pid;
                    rendererCreation = creation;
                    status = Text("已检测到已观测的渲染进程，准备退出 WeGame 界面",
                        "Observed renderer detected; preparing to close the WeGame interface");
                    AttemptReceipt receipt;
                    // A receipt for the same key means this renderer instance was already handled
                    // in this process, so RestoreReceiptLocked marks the session attempted and
                    // Observe will skip it.
                    if(attemptReceipts.TryGetValue(AttemptKey(profile, pid, creation), out receipt))
                        RestoreReceiptLocked(receipt);
                }
                wake.Set();
            }
            RaiseChanged();
        }

        /// <summary>
        /// Ignores profiles other than the tracked one; the generation bump makes a running Detach
        /// abort before its next termination.
        /// </summary>
        internal void CancelProfile(GameProfile value)
        {
            lock(gate)
            {
                if(profile == null || !SameProfile(profile, value)) return;
                generation++;
                ResetSessionLocked();
                wake.Set();
            }
            RaiseChanged();
        }

        /// <summary>
        /// When no matching session is tracked, the snapshot carries the waiting status and the
        /// current generation but no renderer fields.
        /// </summary>
        internal WeGameShellSnapshot GetSnapshot(GameProfile value)
        {
            lock(gate)
            {
                if(value == null || profile == null || !SameProfile(profile, value))
                    return new WeGameShellSnapshot {
                        ProfileId = value == null ? "" : value.Id,
                        Generation = generation,
                        Status = Text("等待已观测的游戏渲染进程启动", "Waiting for an observed game renderer to start"),
                        Error = ""
                    };
                return new WeGameShellSnapshot {
                    ProfileId = profile.Id,
                    RendererPid = rendererPid,
                    RendererCreation = rendererCreation,
                    Generation = generation,
                    Busy = cleaning,
                    Detached = detached,
                    Status = status,
                    Error = error
                };
            }
        }

        /// <summary>
        /// Rechecks the stop conditions under the lock on each pass, then sleeps up to 1000 ms or
        /// until the wake event is set.
        /// </summary>
        private void Run(int epoch)
        {
            while(true)
            {
                lock(gate)
                    if(!running || disposed || workerEpoch != epoch) break;
                RunCycle(epoch);
                wake.WaitOne(1000);
            }
        }

        /// <summary>
        /// Records the generation before Observe so an exception from a session that has since been
        /// reset cannot overwrite the new session's status.
        /// </summary>
        private void RunCycle(int executionEpoch)
        {
            int observedGeneration;
            lock(gate)
            {
                if(!running || disposed || workerEpoch != executionEpoch)
                    return;
                observedGeneration = generation;
            }
            try
            {
                Observe(executionEpoch);
            }
            catch(Exception e)
            {
                lock(gate)
                {
                    if(!running || disposed || generation != observedGeneration || workerEpoch != executionEpoch)
                        return;
                    // Claims the attempt if none was held so the failure is stored in a receipt
                    // and this renderer is not retried after it is reported again.
                    if(profile != null && activeReceipt == null) ClaimAttemptLocked(profile, rendererPid, rendererCreation);
                    attempted = true;
                    cleaning = false;
                    error = e.Message;
                    status = Text("WeGame 精简失败，本次会话已停止", "WeGame cleanup failed; stopped for this session");
                    // A no-op when no receipt exists, as when the receipt limit was reached.
                    FinishReceiptLocked();
                }
                RaiseChanged();
            }
        }

        /// <summary>
        /// Works in three phases: copy state under the lock, run root discovery and renderer
        /// verification unlocked, then recheck and decide under the lock; attempted, cleaning and
        /// detached each stop it, so a session claims at most once.
        /// </summary>
        private void Observe(int executionEpoch)
        {
            GameProfile currentProfile;
            int pid;
            long creation;
            int observedGeneration;
            string cachedPath;
            bool runDiscovery;
            lock(gate)
            {
                if(!running || disposed || workerEpoch != executionEpoch || profile == null || attempted || detached || cleaning)
                    return;
                // A profile the extension no longer applies to is dropped entirely instead of
                // being left pending.
                if(!WeGameGameExtension.AppliesToProfile(profile))
                {
                    generation++;
                    ResetSessionLocked();
                    return;
                }
                currentProfile = profile.Clone();
                pid = rendererPid;
                creation = rendererCreation;
                observedGeneration = generation;
                cachedPath = rendererPath;
                // Example: the first call always runs; if no root is found, the next try waits
                // 300000000 ticks, which is 30 seconds at the 10000000 ticks per second produced
                // by MonotonicTicks.
                runDiscovery = !discoveryAttempted || (string.IsNullOrEmpty(weGameRoot) && NowTicks() >= nextDiscoveryAt);
                discoveryAttempted = true;
                if(runDiscovery) nextDiscoveryAt = NowTicks() + 300000000L;
            }
            // FindRoot and TryRendererIdentity touch the file system and process list, so they run
            // without holding gate.
            string root = runDiscovery ? FindRoot(currentProfile) : null;

            GameProcessSnapshot rendererIdentity;
            bool rendererVerified = TryRendererIdentity(currentProfile, pid, creation, cachedPath,
                out rendererIdentity);
            bool cleanupStarted = false;
            lock(gate)
            {
                // If the session changed during the unlocked phase, the discovered root and the
                // identity verdict are both thrown away.
                if(!CurrentLocked(observedGeneration, currentProfile, pid, creation)
                    || workerEpoch != executionEpoch || attempted || cleaning || detached)
                    return;
                if(runDiscovery) weGameRoot = root;
                if(rendererVerified && rendererPath == null)
                    rendererPath = rendererIdentity.Path;
                // An unverified renderer is claimed and finished at once, so this instance is
                // skipped for good; a verified renderer with no root claims nothing and keeps
                // retrying discovery on the 30-second schedule.
                if(!rendererVerified)
                {
                    if(!ClaimAttemptLocked(currentProfile, pid, creation)) return;
                    attempted = true;
                    error = Text("无法验证当前渲染进程身份，已跳过本次脱壳",
                        "The current renderer identity could not be verified; skipped this session");
                    status = Text("WeGame 精简已跳过", "WeGame cleanup skipped");
                    FinishReceiptLocked();
                }
                else if(string.IsNullOrEmpty(weGameRoot))
                    status = Text("未找到可验证的 WeGame 安装目录", "A verified WeGame installation was not found");
                else
                {
                    // Returns false either because a receipt for this key was restored or because
                    // the receipt limit was hit; both leave the session attempted.
                    if(!ClaimAttemptLocked(currentProfile, pid, creation)) return;
                    attempted = true;
                    cleaning = true;
                    cleanupStarted = true;
                    status = Text("已观测的渲染进程已启动，正在退出 WeGame 界面", "Observed renderer started; closing the WeGame interface");
                }
            }
            // Raised outside the lock so handlers can call GetSnapshot without deadlocking.
            RaiseChanged();
            // Detach receives the observed generation, so it stops as soon as the session is reset.
            if(cleanupStarted) Detach(observedGeneration, currentProfile, pid, creation);
        }

        /// <summary>
        /// Takes one candidate list, then for each candidate, under the lock, rechecks the session
        /// and renderer, rescans to confirm the candidate still exists with the same pid, creation
        /// time and path, rechecks again and terminates; any failure ends the loop instead of
        /// skipping ahead.
        /// </summary>
        private void Detach(int observedGeneration, GameProfile currentProfile, int pid, long creation)
        {
            string root;
            lock(gate)
            {
                if(!CurrentLocked(observedGeneration, currentProfile, pid, creation)) return;
                root = weGameRoot;
            }
            bool scanComplete;
            // scanComplete is false when the root is invalid or enumeration failed; the list is
            // then empty and the pass ends as stopped, not detached.
            List<GameProcessSnapshot> initialCandidates = CaptureCandidates(root, out scanComplete);
            int terminated = 0;
            int skipped = 0;
            bool aborted = false;
            foreach(GameProcessSnapshot candidate in initialCandidates)
            {
                lock(gate)
                {
                    if(!CurrentLocked(observedGeneration, currentProfile, pid, creation) || !cleaning
                        || !TryRendererIdentity(currentProfile, pid, creation, rendererPath, out GameProcessSnapshot currentRendererIdentity))
                    { aborted = true; break; }
                    // A full process rescan for each candidate keeps a process that exited, or
                    // whose pid was reused, since the first scan from being terminated.
                    List<GameProcessSnapshot> current = CaptureCandidates(root, out bool reconfirmComplete);
                    // A vanished or unconfirmed candidate counts as skipped and stops the pass, so
                    // the session ends stopped rather than detached.
                    if(!reconfirmComplete || !ContainsIdentity(current, candidate)) { skipped++; break; }
                    if(!CurrentLocked(observedGeneration, currentProfile, pid, creation) || !cleaning
                        || !TryRendererIdentity(currentProfile, pid, creation, rendererPath, out currentRendererIdentity))
                    { aborted = true; break; }
                    // TerminateCandidate repeats the path, session and creation checks through an
                    // open handle before killing.
                    if(TerminateCandidate(candidate, root)) terminated++; else { skipped++; break; }
                }
            }

            lock(gate)
            {
                // Only when the generation is unchanged, such as the extension no longer applying
                // or the renderer fields differing, does this cancel the attempt here; a bumped
                // generation means ResetSessionLocked already cancelled it.
                if(!CurrentLocked(observedGeneration, currentProfile, pid, creation))
                {
                    if(generation == observedGeneration) CancelAttemptLocked();
                    return;
                }
                cleaning = false;
                // Any abort, incomplete scan or skip ends the session with an error; attempted
                // stays true, so the worker does not retry this renderer.
                if(aborted || !scanComplete || skipped > 0)
                {
                    error = Text("未完整执行，本次会话已停止，不会连续重试", "Cleanup did not finish; stopped for this session without repeated retries");
                    status = Text("WeGame 精简已停止", "WeGame cleanup stopped");
                }
                else { detached = true; error = ""; status = terminated > 0 ?
                    Text("WeGame 界面已退出，登录与运行组件保留", "WeGame interface closed; login and runtime components retained") : Text("没有可退出的 WeGame 界面进程", "No eligible WeGame interface process is running"); }
                // Copies the final status, error and detached flag into the receipt for later
                // restores.
                FinishReceiptLocked();
            }
            RaiseChanged();
        }

        /// <summary>
        /// Accepts the renderer only if its live identity in the owner session matches the pid and
        /// creation time, its name matches its file name, it is neither vetoed nor anti-cheat, its
        /// path equals the profile's ExecutablePath and belongs to the profile, and it matches
        /// expectedPath when one is given.
        /// </summary>
        private bool TryRendererIdentity(GameProfile currentProfile, int pid, long creation,
            string expectedPath, out GameProcessSnapshot identity)
        {
            identity = null;
            GameProcessSnapshot current;
            if(!GameSessionDetector.TryCaptureProcessIdentity(pid, ownerSession, out current))
                return false;
            if(current == null || current.Pid != pid || current.Creation != creation
                || !NameMatchesPath(current) || GameSessionDetector.ElectionVetoed(current.Name, current.Path)
                || AntiCheatCatalog.IsAntiCheatProcess(current.Name, current.Path)
                || !SamePath(current.Path, currentProfile.ExecutablePath)
                || !BelongsToProfile(currentProfile, current.Path)
                || (!string.IsNullOrEmpty(expectedPath) && !SamePath(expectedPath, current.Path)))
                return false;
            identity = current;
            return true;
        }

        /// <summary>
        /// An exact match to the configured or learned executable wins; otherwise the path must lie
        /// under the fallback directory that GameInstallScope.RestrictFallback derives, and an
        /// empty fallback rejects it.
        /// </summary>
        internal static bool BelongsToProfile(GameProfile value, string path)
        {
            if(value == null || string.IsNullOrEmpty(path)) return false;
            if(SamePath(value.ExecutablePath, path) || SamePath(value.LearnedExecutablePath, path))
                return true;
            string fallback = GameInstallScope.RestrictFallback(value.PreferredExecutablePath, value.Root);
            return !string.IsNullOrEmpty(fallback) && LolRuntimeProcesses.IsUnder(path, fallback);
        }

        /// <summary>
        /// Caller must hold gate; true only while the service runs and the tracked session is
        /// exactly the one the caller started with.
        /// </summary>
        private bool CurrentLocked(int observedGeneration, GameProfile value, int pid, long creation)
        {
            return running && !disposed && generation == observedGeneration && profile != null
                && SameProfile(profile, value) && WeGameGameExtension.AppliesToProfile(profile)
                && rendererPid == pid && rendererCreation == creation;
        }

        /// <summary>
        /// Marks an unfinished receipt cancelled before clearing the session; attemptReceipts is
        /// left intact so the same renderer key can be restored later.
        /// </summary>
        private void ResetSessionLocked()
        {
            if(activeReceipt != null && !activeReceipt.Finished) CancelAttemptLocked();
            profile = null;
            rendererPid = 0;
            rendererCreation = 0;
            rendererPath = null;
            weGameRoot = null;
            discoveryAttempted = false;
            nextDiscoveryAt = 0;
            attempted = false;
            cleaning = false;
            detached = false;
            activeReceipt = null;
            status = "";
            error = "";
        }

        /// <summary>
        /// Three outcomes: an existing receipt is restored and false returned; a full table sets an
        /// attempted error state with no receipt and returns false; otherwise a new receipt becomes
        /// active and true is returned.
        /// </summary>
        private bool ClaimAttemptLocked(GameProfile value, int pid, long creation)
        {
            string key = AttemptKey(value, pid, creation);
            AttemptReceipt existing;
            if(attemptReceipts.TryGetValue(key, out existing))
            {
                RestoreReceiptLocked(existing);
                return false;
            }
            if(attemptReceipts.Count >= MaximumAttemptReceipts)
            {
                attempted = true;
                cleaning = false;
                status = Text("WeGame 自动精简暂不可用", "WeGame automatic cleanup is currently unavailable");
                error = Text("本次运行的会话记录已达到上限，已跳过自动操作",
                    "The session-record limit for this run was reached; automatic cleanup was skipped");
                return false;
            }
            activeReceipt = new AttemptReceipt();
            attemptReceipts.Add(key, activeReceipt);
            return true;
        }

        /// <summary>
        /// Example: Id "lol", pid 1234, creation 5678 and path C:\Game\x.exe give
        /// "3:lol|1234|5678|C:\GAME\X.EXE"; the length prefix keeps ids that contain separators
        /// from colliding, and an unresolvable path becomes "&lt;invalid&gt;".
        /// </summary>
        private static string AttemptKey(GameProfile value, int pid, long creation)
        {
            string path = string.IsNullOrEmpty(value.ExecutablePath) ? value.Root : value.ExecutablePath;
            try
            {
                path = Path.GetFullPath(path ?? "")
                    .TrimEnd(new []{'\\','/'}).ToUpperInvariant();
            }
            catch { path = "<invalid>"; }
            return (value.Id ?? "").Length.ToString(CultureInfo.InvariantCulture)
                + ":" + value.Id + "|" + pid.ToString(CultureInfo.InvariantCulture)
                + "|" + creation.ToString(CultureInfo.InvariantCulture) + "|" + path;
        }

        /// <summary>
        /// Restoring leaves the session attempted and idle; a receipt with no stored status shows a
        /// generic already-handled message.
        /// </summary>
        private void RestoreReceiptLocked(AttemptReceipt receipt)
        {
            activeReceipt = receipt;
            attempted = true;
            cleaning = false;
            detached = receipt.Detached;
            status = receipt.Status ?? Text("本次渲染进程已处理", "This renderer instance has already been handled");
            error = receipt.Error ?? "";
        }

        private void FinishReceiptLocked()
        {
            if(activeReceipt == null) return;
            activeReceipt.Finished = true;
            activeReceipt.Detached = detached;
            activeReceipt.Status = status;
            activeReceipt.Error = error;
        }

        /// <summary>
        /// Marks the session attempted so a cancelled renderer is not retried in this session, and
        /// stores the cancellation in the receipt.
        /// </summary>
        private void CancelAttemptLocked()
        {
            attempted = true;
            cleaning = false;
            detached = false;
            status = Text("本次渲染进程的 WeGame 精简已取消", "WeGame cleanup was cancelled for this renderer instance");
            error = "";
            FinishReceiptLocked();
        }

        /// <summary>
        /// Ids compare ordinally; paths compare by full path ignoring case, and two empty paths
        /// count as equal.
        /// </summary>
        private static bool SameProfile(GameProfile a, GameProfile b)
        {
            return a != null && b != null && string.Equals(a.Id, b.Id, StringComparison.Ordinal)
                && SameOptionalPath(a.Root, b.Root)
                && SameOptionalPath(a.ExecutablePath, b.ExecutablePath)
                && SameOptionalPath(a.LearnedExecutablePath, b.LearnedExecutablePath);
        }

        private static bool SameOptionalPath(string a, string b)
        {
            return (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b)) || SamePath(a, b);
        }

        /// <summary>
        /// An empty or unresolvable path never equals anything, not even another empty path.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            try { return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
                    string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Converts Stopwatch timestamps to 100-nanosecond ticks, 10000000 per second, so discovery
        /// backoff ignores wall-clock changes; a 10 MHz Frequency gives a factor of exactly 1.0.
        /// </summary>
        private static long MonotonicTicks()
        {
            return (long)(Stopwatch.GetTimestamp() * (10000000.0 / Stopwatch.Frequency));
        }

        private long NowTicks()
        {
            return MonotonicTicks();
        }

        private string FindRoot(GameProfile value)
        {
            return LolInstallDiscovery.FindWeGameRoot(null, value.Root, false);
        }

        private List<GameProcessSnapshot> CaptureCandidates(string root, out bool complete)
        {
            return CaptureShellCandidates(root, ownerSession, out complete);
        }

        private bool TerminateCandidate(GameProcessSnapshot candidate, string root)
        {
            return TerminateVerified(candidate, root, ownerSession);
        }

        private static string Text(string zh, string en) { return PerformancePolicy.Text(zh, en); }
        /// <summary>
        /// Handler exceptions are swallowed so they cannot end the worker loop or escape Stop.
        /// </summary>
        private void RaiseChanged() { Action handler = Changed; if(handler != null) try { handler(); } catch { } }

        /// <summary>
        /// True only for a path under root whose file name is one of the four shell or helper
        /// executables.
        /// </summary>
        internal static bool IsShellCandidate(string path, string root)
        {
            if(string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root)
                || !LolRuntimeProcesses.IsUnder(path, root)) return false;
            string name = Path.GetFileName(path);
            return string.Equals(name, "wegame.exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "wegameclient.exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "browser.exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "crashpad_handler.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first pass indexes entries by pid and returns an empty list on any null entry,
        /// nonpositive pid or creation time, or duplicate pid. The second pass walks each
        /// candidate's ancestry, and helpers are kept only when a non-helper shell process is among
        /// their ancestors.
        /// </summary>
        internal static List<GameProcessSnapshot> SelectShellCandidates(IList<GameProcessSnapshot> entries,
            string root)
        {
            List<GameProcessSnapshot> selected = new List<GameProcessSnapshot>();
            Dictionary<int,GameProcessSnapshot> byPid = new Dictionary<int,GameProcessSnapshot>();
            if(entries == null) return selected;
            foreach(GameProcessSnapshot item in entries)
            {
                // selected is still empty here, so one malformed entry rejects the whole snapshot.
                if(item == null || item.Pid <= 0 || item.Creation <= 0 || byPid.ContainsKey(item.Pid)) return selected;
                byPid.Add(item.Pid, item);
            }
            foreach(GameProcessSnapshot candidate in entries)
            {
                if(!IsShellCandidate(candidate.Path, root) || !NameMatchesPath(candidate)) continue;
                bool helper = IsHelper(candidate.Path);
                bool shellParent = false;
                bool rejected = false;
                GameProcessSnapshot observed = candidate;
                HashSet<int> ancestry = new HashSet<int>();
                while(observed != null)
                {
                    // A repeated pid, a name that disagrees with its path, or a protected runtime
                    // or anti-cheat process anywhere in the chain rejects the candidate.
                    if(!ancestry.Add(observed.Pid) || !NameMatchesPath(observed) || IsProtectedRole(observed))
                    {
                        rejected = true;
                        break;
                    }
                    if(observed.Pid != candidate.Pid && IsShellCandidate(observed.Path, root) && !IsHelper(observed.Path))
                        shellParent = true;
                    GameProcessSnapshot parent;
                    // A parent missing from the snapshot ends the walk without rejecting the
                    // candidate.
                    if(observed.ParentPid <= 0 || !byPid.TryGetValue(observed.ParentPid, out parent))
                        break;
                    // A parent created no earlier than its child means that pid was reused, so the
                    // link is not trusted and the candidate is rejected.
                    if(parent.Creation >= observed.Creation)
                    {
                        rejected = true;
                        break;
                    }
                    observed = parent;
                }
                if(!rejected && (!helper || shellParent))
                    selected.Add(candidate);
            }
            // Newest first, so Detach reaches later-created processes before older ones.
            selected.Sort(delegate(GameProcessSnapshot a, GameProcessSnapshot b){ return b.Creation.CompareTo(a.Creation); });
            return selected;
        }

        /// <summary>
        /// Compares the reported name with the path's file name without extension, ignoring case; a
        /// missing name or path fails.
        /// </summary>
        private static bool NameMatchesPath(GameProcessSnapshot item)
        {
            return !string.IsNullOrEmpty(item.Name) && !string.IsNullOrEmpty(item.Path)
                && string.Equals(item.Name, Path.GetFileNameWithoutExtension(item.Path), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsHelper(string path)
        {
            string name = Path.GetFileName(path);
            return string.Equals(name, "browser.exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "crashpad_handler.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The named runtime components and any anti-cheat process block termination of every shell
        /// process that descends from them.
        /// </summary>
        private static bool IsProtectedRole(GameProcessSnapshot item)
        {
            string name = item.Name;
            return string.Equals(name, "wegame_env", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "pallas", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "rail", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "tcls_core", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "teniodl", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "wegameupdate", StringComparison.OrdinalIgnoreCase)
                || AntiCheatCatalog.IsAntiCheatProcess(name, item.Path);
        }

        /// <summary>
        /// complete stays false for a negative session, an invalid or unsafe root, or a failed
        /// enumeration; it is set true only after every process in the session was either captured
        /// or safely ignored.
        /// </summary>
        private static List<GameProcessSnapshot> CaptureShellCandidates(string root, int session,
            out bool complete)
        {
            complete = false;
            List<GameProcessSnapshot> entries = new List<GameProcessSnapshot>();
            if(session < 0 || !LolInstallDiscovery.IsValidWeGameRoot(root)
                || !GameInstallScope.IsSafePath(root, File.GetAttributes)) return entries;
            Process[] processes;
            try { processes = Process.GetProcesses(); }
            catch { return entries; }
            try
            {
                foreach(Process process in processes)
                {
                    try
                    {
                        // Processes in other sessions are never captured or selected.
                        if(process.SessionId != session) continue;
                        GameProcessSnapshot item;
                        if(GameSessionDetector.TryCaptureProcessIdentity(process.Id, session, out item))
                            entries.Add(item);
                        else
                        {
                            // A process that names a WeGame/runtime component or a
                            // known helper may return an unusable native sample on
                            // a narrow restricted session. Failing closed there
                            // prevents partial profile-scoped shutdown.
                            string protectedName = process.ProcessName;
                            if(WeGameRuntimeProtection.IsRuntimeName(protectedName)
                                || AntiCheatCatalog.IsKnownProcess(protectedName)
                                || string.Equals(protectedName, "browser", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(protectedName, "crashpad_handler", StringComparison.OrdinalIgnoreCase))
                                return new List<GameProcessSnapshot>();
                        }
                    }
                    catch(InvalidOperationException) { }
                    catch { return new List<GameProcessSnapshot>(); }
                }
                complete = true;
                return SelectShellCandidates(entries, root);
            }
            finally { foreach(Process process in processes) process.Dispose(); }
        }

        /// <summary>
        /// A match needs the same pid, creation time and path, so a reused pid never counts as the
        /// same process.
        /// </summary>
        private static bool ContainsIdentity(IList<GameProcessSnapshot> list, GameProcessSnapshot expected)
        {
            foreach(GameProcessSnapshot item in list)
                if(item.Pid == expected.Pid && item.Creation == expected.Creation
                    && SamePath(item.Path, expected.Path)) return true;
            return false;
        }

        /// <summary>
        /// Reverifies the candidate through one handle (same session, image path and creation time)
        /// before TerminateProcess, then waits up to 750 ms; it returns true only if the process
        /// actually exited, and always closes the handle.
        /// </summary>
        private static bool TerminateVerified(GameProcessSnapshot expected, string root, int session)
        {
            if(!IsShellCandidate(expected.Path, root)
                || !GameInstallScope.IsSafePath(expected.Path, File.GetAttributes)) return false;
            IntPtr handle = Native.OpenProcess(0x00101001, false, expected.Pid);
            if(handle == IntPtr.Zero) return false;
            try
            {
                int liveSession;
                long creation, sampleTime; ulong cpu;
                return Native.TryGetLiveProcessSessionId(handle, expected.Pid, out liveSession)
                    && liveSession == session
                    && SamePath(Native.ImagePath(handle), expected.Path)
                    && Native.QueryProcessSample(handle, out creation, out sampleTime, out cpu)
                    && creation == expected.Creation && TerminateProcess(handle, 0)
                    && Native.WaitForSingleObject(handle, 750) == Native.WAIT_OBJECT_0;
            }
            finally { Native.CloseHandle(handle); }
        }

        /// <summary>
        /// Finished stays false while an attempt is in progress; ResetSessionLocked uses that to
        /// decide whether to record a cancellation.
        /// </summary>
        private sealed class AttemptReceipt {
            internal bool Finished, Detached;
            internal string Status, Error;
        }
    }
}
