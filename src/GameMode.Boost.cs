using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PaviseApp {
    /// <summary>
    /// The per-match thread-boost, render-thread and NVIDIA parts of the game session, called by
    /// the guard loop in GameMode.cs.
    /// </summary>
    internal sealed partial class GameMode {
        partial void BeginMatchParts(GameDetection detection);
        partial void MaintainMatchParts();
        partial void EndMatchParts();

        private static readonly Dictionary<string, SchedulingBottleneckEvidence> lastBottleneck = new Dictionary<string, SchedulingBottleneckEvidence>(StringComparer.Ordinal);
        private readonly TimerModeController timerModes = new TimerModeController();
        private GameAffinityJobLease affinityJob;
        private volatile BoostParts boost;

        /// <summary>What the thread-boost parts hold for one renderer of a match.</summary>
        private sealed class BoostParts {
            internal GameDetection Detection;
            internal string Token, Name;
            internal CriticalThreadRule Rule;
            internal bool Classic, Placed, Job;
            internal CriticalThreadTargetLease Lease;
            internal CriticalThreadHardAffinitySession Hard;
            internal GameThreadControlSession Control;
            internal ThreadLayoutCaptureRequest Capture;
            internal SchedulingLoadWatch Load;
            internal ThreadPriorityReservation Reservation;
            internal HardThreadPlan Plan;
            internal ulong JobMask;
            internal readonly Dictionary<string, string> Failures = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>The render-thread reading of the game's last session, for RenderAffinityDialog; null when none was taken.</summary>
        internal static SchedulingBottleneckEvidence LastBottleneck(GameProfile profile) {
            SchedulingBottleneckEvidence evidence;
            lock (lastBottleneck) return profile != null && lastBottleneck.TryGetValue(profile.Id ?? "", out evidence) ? evidence : null;
        }

        partial void BeginMatchParts(GameDetection d) {
            Match m = match;
            if (m == null) return;
            BoostParts b = new BoostParts { Detection = d, Token = m.Token, Name = d.Profile.Name };
            boost = b;
            Step(b, "timer", () => { timerModes.BeginAutomaticCycle(BootSessionIdentity.Read()); timerModes.SyncEnvironmentPreferences(); });
            FrameCoordination.SyncAutomaticPhase(m.Serial, d.RendererPid, d.RendererCreation, m.Policy.Preset.ToString());
            b.Rule = m.Policy.GameSchedulingOn ? PolicyResolver.StoredSchedulingRule(d.Profile) : null;
            if (b.Rule != null && !b.Rule.IsOff && !b.Rule.UsesClassicThreadBoost) Step(b, Lang.T("lib.threads.title"), () => OpenScheduling(b));
            string own;
            b.Classic = (b.Rule == null || b.Rule.IsOff || b.Rule.UsesClassicThreadBoost) && ThreadBoostSelection.IsOn(d.Profile.Overrides.TryGetValue(ThreadBoostSelection.Key, out own) ? own : ThreadBoostSelection.RawGlobal);
            if (PerformancePolicy.SceneTunesProcessor(m.Policy.Preset)) Step(b, "cores", () => EnsureCores(b, m.Policy));
            Step(b, "nvidia", () => Logger.Info("AUTO [" + b.Token + "] NVIDIA | " + InspectNvProfile(d.Profile, d.RendererPath, null)));
            MaintainMatchParts();
        }

        partial void MaintainMatchParts() {
            BoostParts b = boost;
            Match m = match;
            if (b == null || m == null) return;
            GameDetection d = m.Detection;
            if (d.RendererPid != b.Detection.RendererPid || d.RendererCreation != b.Detection.RendererCreation) {
                // Another member of the game took over rendering: the parts move to it.
                EndMatchParts();
                BeginMatchParts(d);
                return;
            }
            Step(b, "timer", timerModes.SyncEnvironmentPreferences);
            if (b.Classic) Step(b, "FrameCoordination", () => FrameCoordination.Ensure(d.RendererPid, d.RendererCreation, b.Name, () => boost == b));
            if (b.Capture != null) Step(b, Lang.T("lib.threads.title"), () => TickScheduling(b, d));
            string reason;
            if (b.Job && !affinityJob.Verify(d.RendererPid, d.RendererCreation, b.JobMask, out reason)) Logger.Warn("AUTO [" + b.Token + "] cores | " + reason);
        }

        partial void EndMatchParts() {
            BoostParts b = boost;
            if (b == null) return;
            boost = null;
            int pid = b.Detection.RendererPid;
            long birth = b.Detection.RendererCreation;
            if (b.Capture != null) {
                b.Capture.Cancel();
                FrameCoordination.ConfigureLayoutObservation(null);
                FrameCoordination.ReleaseObserver();
            }
            if (b.Classic) Restored(b, "FrameCoordination", () => FrameCoordination.ReleaseBoost(pid, birth));
            if (b.Lease != null) b.Lease.Revoke();
            if (b.Hard != null) Restored(b, Lang.T("lib.threads.title"), () => {
                // Restore stops game thread control first; what stays unproven is left to the guardian.
                bool ok = b.Hard.Restore();
                b.Hard.Dispose();
                return ok & b.Hard.RefreshGuardianClosure();
            });
            if (b.Reservation != null) b.Reservation.Dispose();
            if (b.Lease != null) b.Lease.Dispose();
            string reason = null;
            if (b.Job) Restored(b, "cores", () => affinityJob.Release(pid, birth, out reason));
        }

        /// <summary>The capture request for the render-thread strategies and, when the game's processor range is valid, the hard-affinity session with its thread control.</summary>
        private void OpenScheduling(BoostParts b) {
            GameDetection d = b.Detection;
            CriticalThreadRule rule = b.Rule;
            CriticalThreadAllowedRange range = CriticalThreadAllowedRange.For(d.Profile);
            if (range.Error != null) throw new InvalidOperationException(range.Error);
            b.Lease = new CriticalThreadTargetLease(Guid.NewGuid(), d.RendererPid, d.RendererCreation, d.RendererPath, range.Mask,
                rule.WritesOtherThreadRanges, rule.Encode(), LegacyPurge.HardThreadRoot(dataDir));
            b.Hard = CriticalThreadHardAffinitySession.OpenNative(b.Lease);
            b.Hard.UseWorkerAdmissionBudget(new HardThreadWorkerAdmissionBudget());
            b.Control = b.Hard.OpenGameThreadControl(rule.IsTimeCriticalRender ? rule : null);
            b.Capture = new ThreadLayoutCaptureRequest(d.RendererPid, d.RendererCreation, d.Profile.Id, AutoCores.NowTicks,
                (stage, detail, usable) => Logger.Info("线程调度 " + stage + " | " + b.Name + " | " + (usable ? "" : "× ") + detail), rule.UsesWorkloadDiscovery);
            b.Load = new SchedulingLoadWatch();
            FrameCoordination.ConfigureLayoutObservation(b.Capture);
        }

        /// <summary>
        /// One tick of a render-thread strategy: identity and foreground for the capture budget,
        /// the observer, placement once the baseline is ready, then runtime upkeep and the load
        /// watch that may ask for one re-judgement.
        /// </summary>
        private void TickScheduling(BoostParts b, GameDetection d) {
            int pid = d.RendererPid;
            long birth = d.RendererCreation, now = AutoCores.NowTicks;
            ThreadTimes sample = SampleThreads(pid, birth);
            b.Capture.SetForeground(d.RendererForeground, now);
            b.Capture.ObserveIdentitySnapshot(CriticalThreadObservation.Valid(sample, birth, now), now);
            FrameCoordination.EnsureObserver(pid, birth, b.Name, () => boost == b);
            if (!b.Placed && b.Capture.ReadyForPlacement(now) && !FrameCoordination.Observing) Place(b, sample, now);
            if (b.Placed && b.Hard != null && b.Hard.ActiveReceipts.Length > 0) {
                if (b.Hard.RuntimeAdmissionRequired && sample != null && b.Plan != null) {
                    HardThreadCoverage coverage;
                    HardThreadIdentity[] admitted = CriticalThreadRuntimePolicy.Batch(sample, b.Plan, b.Hard.ActiveReceipts, out coverage);
                    b.Hard.AdmitNewThreads(admitted, coverage);
                }
                if (now >= b.Hard.RuntimeNextDueTicks) b.Hard.MaintainApplied(now);
            }
            if (b.Placed && b.Control != null) b.Control.Tick();
            long cpu;
            bool known = UnifiedThreadRuntimeSampling.ReadProcessCpu(pid, birth, out cpu);
            if (b.Load.Observe(known, cpu, now) && b.Capture.TryRejudge(now)) {
                Logger.Info("线程调度 " + b.Name + " | 负载已升高，重新判定 | " + b.Load.Describe());
                b.Placed = false;
            }
        }

        /// <summary>
        /// Admission and core plan from the baseline capture, then the hand-over: the reservation
        /// keeps frame coordination off the chosen threads, the hard session pins, thread control
        /// raises priority.
        /// </summary>
        private void Place(BoostParts b, ThreadTimes sample, long now) {
            UnifiedThreadCaptureEvidence baseline = b.Capture.ReadUnifiedBaseline();
            if (baseline == null) { b.Placed = b.Capture.ObservationExhausted; return; }
            int pid = b.Detection.RendererPid;
            long birth = b.Detection.RendererCreation;
            CriticalThreadRule rule = b.Rule;
            if (baseline.Presenter != null)
                lock (lastBottleneck) lastBottleneck[b.Detection.Profile.Id ?? ""] = SchedulingBottleneckEvidence.From(baseline.Relation, baseline.Presenter, DateTime.Now, b.Capture.PresentIdentityOnly);
            ulong allowed = b.Lease == null ? 0UL : b.Lease.AllowedMask;
            ulong[] physical = CpuTopology.PhysicalCoreMasks();
            HardThreadChoice[] pins = new HardThreadChoice[0], workers = new HardThreadChoice[0];
            HardThreadIdentity[] raise;
            string reason;
            if (rule.UsesWorkloadDiscovery) {
                UnifiedWorkloadPlan plan = UnifiedWorkloadPlan.Create(UnifiedWorkloadDiscovery.Select(baseline, sample, pid, birth, now), allowed, physical, CpuTopology.PerfMask, 0UL);
                reason = plan.Describe();
                raise = plan.Valid ? plan.PriorityRoles ?? new HardThreadIdentity[0] : new HardThreadIdentity[0];
                if (plan.Valid && rule.WritesOtherThreadRanges) {
                    pins = new[] { plan.Primary, plan.Secondary }.Where(c => c != null).ToArray();
                    workers = plan.SelectedWorkers;
                }
            } else if (rule.PinsRenderThread) {
                raise = UnifiedThreadAdmissionPolicy.Select(baseline, sample, null, pid, birth, now, false, out reason);
                string why = "";
                ulong core = raise.Length == 1 ? RenderIsolationPlan.Choose(allowed, physical, CpuTopology.PerfMask, 0UL, baseline.Relation == null ? null : baseline.Relation.Presenter, out why) : 0UL;
                if (core != 0UL) pins = new[] { new HardThreadChoice(raise[0], core) };
                else if (raise.Length == 1) { reason += "；" + why; raise = new HardThreadIdentity[0]; }
            } else {
                raise = UnifiedThreadAdmissionPolicy.SelectEnhanced(baseline, sample, null, pid, birth, now, out reason);
                if (raise.Length == 0) raise = UnifiedThreadAdmissionPolicy.SelectPresenterPriority(baseline, sample, pid, birth, now, out reason);
            }
            if (raise.Length == 0 && pins.Length == 0) {
                Logger.Info("线程调度 " + b.Name + " | " + ThreadLayoutDescriptions.StrategyName(rule) + " | " + reason);
                b.Placed = b.Capture.ObservationExhausted;
                return;
            }
            if (b.Reservation != null) b.Reservation.Dispose();
            b.Reservation = ThreadPriorityReservation.Create(pid, birth, raise.Concat(pins.Select(p => p.Thread)).GroupBy(t => t.Key).Select(g => g.First()).ToArray());
            FrameCoordination.ReleaseReservedPriority();
            bool ok = true;
            if (pins.Length > 0 && b.Hard != null) {
                HardThreadPlan plan = b.Plan = b.Hard.CreatePlan(pins, false, false, workers, false, workers.Length > 0);
                HardThreadCoverage coverage;
                ok = b.Hard.Apply(plan, CriticalThreadRuntimePolicy.Batch(sample, plan, b.Hard.ActiveReceipts, out coverage), coverage);
            }
            if (raise.Length > 0 && b.Control != null) {
                int limit = rule.IsTimeCriticalRender && raise.Length == 1 && pins.Length == 1 ? 15 : 2;
                ok &= b.Control.Admit(raise.Select(t => new GameThreadControlRole(t, true, null, t.Key == (baseline.Presenter == null ? "" : baseline.Presenter.Key) ? "presenter" : "worker", limit)).ToArray());
            }
            b.Capture.MarkApplied(now);
            b.Placed = true;
            string line = "AUTO [" + b.Token + "] " + ThreadLayoutDescriptions.StrategyName(rule) + " | " + PerformanceTuning.Label(ok ? "applied" : "failed") + " | " + reason +
                (b.Hard == null ? "" : " | " + b.Hard.Status + " " + b.Hard.Detail) + (b.Control == null ? "" : " | " + b.Control.Describe());
            if (ok) Logger.Info(line); else Logger.Warn(line);
        }

        /// <summary>The game's manual core plan through the affinity job, when its core rule is on and restricts the game.</summary>
        private void EnsureCores(BoostParts b, PolicySnapshot policy) {
            ManualCorePlan plan = policy.ManualCores;
            if (policy.ValueOf("GmAutoCoresV2") != "1" || plan == null || plan.IsUnrestricted(CpuTopology.AllMask)) return;
            CriticalThreadAllowedRange range = CriticalThreadAllowedRange.For(b.Detection.Profile);
            if (range.Error != null) throw new InvalidOperationException(range.Error);
            GameDetection d = b.Detection;
            if (affinityJob == null) affinityJob = new GameAffinityJobLease { ThreadRecoveryRoot = LegacyPurge.HardThreadRoot(dataDir) };
            affinityJob.OverrideThreadPlacement = plan.HardAffinity;
            ulong original = 0UL;
            IntPtr process = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, d.RendererPid);
            if (process == IntPtr.Zero) throw new InvalidOperationException("process-access");
            try { if (!Native.TryQueryAffinity(process, out original)) throw new InvalidOperationException("process-affinity"); }
            finally { Native.CloseHandle(process); }
            string reason;
            b.Job = true;
            b.JobMask = range.Mask;
            bool ok = affinityJob.Ensure(d.RendererPid, d.RendererCreation, Path.GetFileName(d.RendererPath ?? d.RendererName ?? ""), original, range.Mask, out reason);
            string line = "AUTO [" + b.Token + "] cores | " + PerformanceTuning.Label(ok ? "applied" : "failed") + (ok ? "" : " | " + reason);
            if (ok) Logger.Info(line); else Logger.Warn(line);
        }

        /// <summary>
        /// Every thread of the process with its creation and CPU time; null when the thread list
        /// cannot be read exactly.
        /// </summary>
        internal static ThreadTimes SampleThreads(int pid, long birth) {
            bool inexact;
            List<uint> tids;
            int scanned;
            long processCpu;
            if (!ProcessThreadList.TryRead(pid, out inexact, out tids, out scanned) || inexact || tids.Count == 0 ||
                !UnifiedThreadRuntimeSampling.ReadProcessCpu(pid, birth, out processCpu)) return null;
            List<long> ids = new List<long>(), created = new List<long>(), cpu = new List<long>();
            foreach (uint tid in tids) {
                IntPtr thread = Native.OpenThread(Native.THREAD_QUERY_LIMITED_INFORMATION, false, (int)tid);
                if (thread == IntPtr.Zero) continue;
                try {
                    long creation, exit, kernel, user;
                    // A thread that left between the list and the read is not part of the sample.
                    if (Native.QueryThreadOwnerPid(thread) != pid || !Native.GetThreadTimes(thread, out creation, out exit, out kernel, out user) || exit != 0L) continue;
                    ids.Add(tid); created.Add(creation); cpu.Add(kernel + user);
                } finally { Native.CloseHandle(thread); }
            }
            return new ThreadTimes { Creation = birth, ProcessCpu = processCpu, Ticks = AutoCores.NowTicks, Ids = ids.ToArray(), Created = created.ToArray(), Cpu = cpu.ToArray() };
        }

        /// <summary>
        /// Read-only view of the game's NVIDIA profile: which profile the exe belongs to and, for
        /// the preferred-power-state and threaded-OpenGL settings, the current value, where it comes
        /// from and what the profile policy would decide. Nothing is written.
        /// </summary>
        internal static string InspectNvProfile(GameProfile profile, string exe, IGameNvProfileReader reader) {
            string path = exe ?? (profile == null ? null : profile.PreferredExecutablePath);
            if (string.IsNullOrEmpty(path)) return PerformancePolicy.Text("没有可检查的程序", "No executable to inspect");
            bool owned = reader == null;
            try {
                if (owned) reader = new GameNvProfileBackend();
                reader.Reload();
                GameNvProfile app = reader.FindApplication(path) ?? reader.FindApplication(Path.GetFileName(path));
                List<string> parts = new List<string> { app == null ? PerformancePolicy.Text("无专用配置（沿用全局）", "No own profile (global applies)") : app.Name };
                foreach (uint id in new[] { GameNvPrelaunchPlan.PStateId, GameNvPrelaunchPlan.OpenGlId }) {
                    GameNvSetting value = app == null ? reader.Reference(id) : reader.Read(app.Name, id);
                    GameNvProfileDecision decision = GameNvProfilePolicy.Evaluate(id, 1, value);
                    parts.Add("0x" + id.ToString("X8") + "=" + (value == null || !value.Resolved ? "?" : value.Value.ToString()) + " " + decision.Source + " → " + decision.State);
                }
                return string.Join(" | ", parts.ToArray());
            } catch (Exception e) {
                return PerformancePolicy.Text("NVIDIA 配置不可读：", "NVIDIA profile unavailable: ") + e.GetType().Name + " " + e.Message;
            } finally {
                if (owned && reader != null) reader.Dispose();
            }
        }

        /// <summary>
        /// Start-up recovery of the hard-thread root: creates it with its root lock, settles the
        /// ledgers of games that have exited, sweeps released thread-control ledgers; true when no
        /// recovery debt is left.
        /// </summary>
        internal static bool RecoverThreadBoost(string dataDir) {
            string root = LegacyPurge.HardThreadRoot(dataDir);
            Directory.CreateDirectory(root);
            new HardThreadFileStore(root).Dispose();
            CriticalThreadGuardian.SettleGoneHistory(root);
            GameThreadControlStore.SweepReleased(root, () => { if (!Directory.Exists(root)) throw new IOException("hard-thread root is gone"); }, file => { File.Delete(file); return true; });
            return !LegacyPurge.HasHardThreadRecoveryDebt(dataDir);
        }

        /// <summary>Runs one part; a failure is logged once until it changes or the part succeeds.</summary>
        private static void Step(BoostParts b, string item, Action work) {
            string last;
            try { work(); b.Failures.Remove(item); }
            catch (Exception e) {
                string text = e.GetType().Name + " " + e.Message;
                if (b.Failures.TryGetValue(item, out last) && last == text) return;
                b.Failures[item] = text;
                Logger.Warn("AUTO [" + b.Token + "] " + item + " | " + PerformanceTuning.Label("failed") + " | " + text);
            }
        }

        private static void Restored(BoostParts b, string item, Func<bool> work) {
            bool ok = false;
            Step(b, item, () => ok = work());
            string text = "AUTO [" + b.Token + "] " + item + " | " + PerformanceTuning.Label(ok ? "restored" : "restore-failed");
            if (ok) Logger.Info(text); else Logger.Warn(text);
        }
    }
}
