/*
 * Holds a set of experimental performance toggles tied to one renderer process, and runs a
 * background worker that applies them through the power, GPU and audio controllers and later puts
 * those controllers back. Callers hand selections to Queue. The single worker thread picks up the
 * latest one, and either applies it or, when it is empty, retries restoration on a backoff until
 * it succeeds or every dirty controller's budget is used up. Shared fields are guarded by `gate`,
 * and LaboratoryPower calls made by the session also take the caller-supplied `powerGate`. Each
 * session number from BeginAutomaticCycle makes older in-flight work give up its results.
 * WaitForRestore and Close block on the `restored` flag that the worker sets.
 */
using System;
using System.Threading;

namespace PaviseApp
{
    sealed class LaboratorySelection
    {
        internal bool Epp;
        /// <summary>
        /// Only "default", "threshold" and "disabled" reach this field through Read, because
        /// CanonicalIdle filters the stored value.
        /// </summary>
        internal string Idle = "default";
        internal bool Power, Clocks;
        internal bool Audio;
        /// <summary>
        /// The PID and creation value take part in Same and Identity, so a new renderer process
        /// makes a new selection even when the toggles are unchanged.
        /// </summary>
        internal int RendererPid;
        internal long RendererCreation;
        /// <summary>
        /// The renderer fields are ignored here, so a selection that carries only a PID still
        /// counts as empty and leads to restoration.
        /// </summary>
        internal bool Any { get { return Epp || Power || Clocks || Audio || Idle != "default"; } }
        internal bool Same(LaboratorySelection other) { return other != null && Epp == other.Epp && Power == other.Power && Clocks == other.Clocks && Audio == other.Audio && Idle == other.Idle && RendererPid == other.RendererPid && RendererCreation == other.RendererCreation; }
        /// <summary>
        /// Serves as the key in failedIntents. For example, Epp alone with PID 1234 and creation
        /// 5678 gives "True|False|False|False|default|1234|5678".
        /// </summary>
        internal string Identity { get { return Epp + "|" + Power + "|" + Clocks + "|" + Audio + "|" + Idle + "|" + RendererPid + "|" + RendererCreation; } }
        /// <summary>
        /// Any other value, including null, falls back to "default".
        /// </summary>
        internal static string CanonicalIdle(string value) { return value == "threshold" || value == "disabled" ? value : "default"; }
        internal static bool IsPreference(string key) { return key == "LabEppYieldV1" || key == "LabCpuIdleStrategyV1" || key == "LabGpuPowerMaxV1" || key == "LabGpuClockMaxV1" || key == "LabAudioLowBufferV1"; }
        /// <summary>
        /// When `match` is false, the stored settings and renderer ids are ignored and an empty
        /// selection is returned.
        /// </summary>
        internal static LaboratorySelection Read(bool match, int rendererPid, long rendererCreation) { return match ? new LaboratorySelection { Epp = Settings.Load("LabEppYieldV1", false), Power = Settings.Load("LabGpuPowerMaxV1", false), Clocks = Settings.Load("LabGpuClockMaxV1", false), Audio = Settings.Load("LabAudioLowBufferV1", false), Idle = CanonicalIdle(Settings.LoadStr("LabCpuIdleStrategyV1", "default")), RendererPid = rendererPid, RendererCreation = rendererCreation } : new LaboratorySelection(); }
    }
    /// <summary>
    /// Owns the worker thread and the bookkeeping that decides whether the controllers still hold
    /// laboratory changes.
    /// </summary>
    sealed class LaboratorySession
    {
        readonly object powerGate;
        readonly object gate = new object();
        /// <summary>
        /// Auto-reset, so each Set cuts short at most one wait of the worker. Queue,
        /// BeginAutomaticCycle and Close use it to wake the loop.
        /// </summary>
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        LaboratorySelection desired = new LaboratorySelection();
        Thread worker;
        /// <summary>
        /// Only grows, because BeginAutomaticCycle ignores values that are not larger. Work started
        /// under an older value drops its results.
        /// </summary>
        long session;
        bool closing, restored = true;
        /// <summary>
        /// Mark which controllers may still hold changes. Only a successful Restore clears them.
        /// </summary>
        bool powerDirty, gpuDirty, audioDirty;
        string failure = ""; readonly System.Collections.Generic.Dictionary<string,string> states = new System.Collections.Generic.Dictionary<string,string>(); readonly System.Collections.Generic.HashSet<string> failedIntents = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// A `recoveryNext` of long.MaxValue means the wait is exhausted. Zero means a retry may
        /// run at once.
        /// </summary>
        readonly LaboratoryFailureBudget recovery = new LaboratoryFailureBudget(); bool recoveryRunning; long recoveryNext;
        long Now { get { return DateTime.UtcNow.Ticks; } }
        /// <summary>
        /// Starts unrestored when recovery is requested or either controller reports residue, and
        /// then marks all three controllers dirty so the first restoration visits each one.
        /// </summary>
        internal LaboratorySession(object powerGate, bool recoveryRequired = false) { this.powerGate = powerGate; restored = !recoveryRequired; restored = restored && !LaboratoryPower.HasResidue && !LaboratoryGpu.HasResidue; powerDirty = gpuDirty = audioDirty = !restored; }
        internal bool IsRestored { get { lock(gate) return restored; } }
        /// <summary>
        /// The session fields change under `gate`, but the controllers are told about the new cycle
        /// after the lock is released. This also empties failedIntents, so selections that failed
        /// before may be tried again.
        /// </summary>
        internal void BeginAutomaticCycle(long value) { lock(gate) { if(value <= session) return; session = value; failedIntents.Clear(); recovery.BeginSession(value); recoveryNext = 0; } LaboratoryPower.BeginAutomaticCycle(value); LaboratoryGpu.BeginAutomaticCycle(value); wake.Set(); }
        internal string Failure { get { lock(gate) return failure; } }
        /// <summary>
        /// Gives the localized "Pending" text until PublishStates has recorded a value for the key.
        /// </summary>
        internal string State(string key) { string value; lock(gate) return states.TryGetValue(key, out value) ? value : PerformancePolicy.Text("等待执行", "Pending"); }

        /// <summary>
        /// Reads the controller states outside `gate` and only then copies them in under the lock,
        /// so no controller call runs while `gate` is held.
        /// </summary>
        void PublishStates()
        {
            var published = new System.Collections.Generic.Dictionary<string, string>();
            published["LabEppYieldV1"] = LaboratoryPower.State("LabEppYieldV1"); published["LabCpuIdleStrategyV1"] = LaboratoryPower.State("LabCpuIdleStrategyV1"); published["LabGpuPowerMaxV1"] = LaboratoryGpu.State("LabGpuPowerMaxV1"); published["LabGpuClockMaxV1"] = LaboratoryGpu.State("LabGpuClockMaxV1"); published["LabAudioLowBufferV1"] = LaboratoryAudio.State;
            lock (gate) foreach (var item in published) states[item.Key] = item.Value;
        }
        internal void Queue(LaboratorySelection selection)
        {
            lock (gate)
            {
                if (closing) return;
                selection = selection ?? new LaboratorySelection();
                // An empty request clears the failure text only when nothing is left to restore.
                if (!selection.Any && restored) failure = "";
                // A selection that already threw in this session is dropped silently.
                if (selection.Any && failedIntents.Contains(selection.Identity)) return;
                // A duplicate is skipped only if a worker exists or nothing is dirty. Otherwise
                // the code falls through so that a worker gets started.
                if (desired.Same(selection) && (worker != null || restored)) return;
                desired = selection;
                failure = "";
                if (desired.Any) restored = false;
                // The worker is created once and never set back to null, so later calls only
                // signal it.
                if (worker == null && (desired.Any || !restored)) { worker = new Thread(Loop) { IsBackground = true, Name = "Pavise.Laboratory", Priority = ThreadPriority.BelowNormal }; worker.Start(); }
                wake.Set();
            }
        }

        /// <summary>
        /// Marks power and GPU dirty before the call even if this request leaves them unchanged,
        /// while audio is marked dirty only when requested.
        /// </summary>
        void Apply(LaboratorySelection value, long expectedSession)
        {
            lock (gate) if (session != expectedSession || closing) return; else { powerDirty = gpuDirty = true; audioDirty |= value.Audio; recoveryNext = 0; }
            lock (powerGate)
            {
                // EPP is the device policy; CPU idle is the rendering thread's PID-bound OS policy.
                if (value.Epp || value.Idle != "default") LaboratoryPower.Update(value.Epp, value.Idle, value.RendererPid, value.RendererCreation, expectedSession);
                else LaboratoryPower.Restore(expectedSession);
            }
            // Runs outside `powerGate`, which covers only LaboratoryPower.
            LaboratoryGpu.Update(value.Power, value.Clocks, expectedSession);
            // Checks again because the session may have moved or closing may have started during
            // the controller calls.
            lock (gate) if (session != expectedSession || closing) return;
            // Start the audio grace only after all requested controllers have reached their success/failure state.
            LaboratoryAudio.Update(value.Audio);
        }

        /// <summary>
        /// Tries only the dirty controllers and returns true when each of them is clean afterwards.
        /// A session change midway discards the results and returns false.
        /// </summary>
        bool Restore(long expectedSession)
        {
            bool powerNeeded, gpuNeeded, audioNeeded;
            lock (gate) { if (session != expectedSession) return false; powerNeeded = powerDirty; gpuNeeded = gpuDirty; audioNeeded = audioDirty; }
            bool powerRestored = !powerNeeded, gpuRestored = !gpuNeeded, audioRestored = !audioNeeded;
            if (audioNeeded)
            {
                // The budget key follows the audio owner, for example "audio|7", so a new owner
                // starts a fresh budget of three attempts.
                long owner = LaboratoryAudio.OwnerSerial; string key = "audio|" + owner; bool attempt;
                lock (gate)
                {
                    attempt = session == expectedSession && recovery.CanAttempt(key, Now, 3);
                    if (!attempt && session == expectedSession) recovery.ReportRecovery(key, 3);
                }
                // An exception leaves audioRestored false and is counted as a failed attempt.
                if (attempt) { try { audioRestored = LaboratoryAudio.Restore(owner); } catch { } lock (gate) if (session == expectedSession) { if (audioRestored) recovery.Neutral(key); else { recovery.Failed(key, Now, 3, "audio"); recovery.ReportRecovery(key, 3); } } }
            }
            if (gpuNeeded) { try { gpuRestored = LaboratoryGpu.Restore(expectedSession); } catch { } }
            if (powerNeeded) { try { lock (powerGate) powerRestored = LaboratoryPower.Restore(expectedSession); } catch { } }
            // Clears the dirty flags only for the controllers that succeeded, so the next pass
            // retries only the ones that failed.
            lock (gate)
            {
                if (session != expectedSession) return false;
                if (powerRestored) powerDirty = false;
                if (gpuRestored) gpuDirty = false;
                if (audioRestored) audioDirty = false;
            }
            return powerRestored && gpuRestored && audioRestored;
        }

        /// <summary>
        /// Afterwards `recoveryNext` is 0 on success, the trace's reported time if it gave one, or
        /// else one second later.
        /// </summary>
        bool RestoreBounded()
        {
            long value;
            lock (gate) { value = session; recoveryRunning = true; }
            bool ok = false;
            using (var attempt = new RecoveryAttemptTrace())
            {
                try { ok = RestoreControllers(); }
                finally
                {
                    lock (gate) if (session == value)
                    {
                        recoveryRunning = false;
                        recoveryNext = ok ? 0 : attempt.Reported ? attempt.Next : Now + TimeSpan.FromSeconds(1).Ticks;
                    }
                }
            }
            if (!ok) ReportRecoveryWait();
            return ok;
        }

        void ReportRecoveryWait()
        {
            // Reports exhaustion when `recoveryNext` is long.MaxValue, a deferral to that time
            // when it lies ahead, and otherwise a one-second deferral.
            lock (gate) if (!recoveryRunning && recoveryNext == long.MaxValue) RecoveryAttemptTrace.Exhausted(null); else if (!recoveryRunning && recoveryNext > Now) RecoveryAttemptTrace.DeferredUntil(recoveryNext); else RecoveryAttemptTrace.DeferredFor(TimeSpan.FromSeconds(1));
        }

        bool RestoreControllers()
        {
            long value; lock (gate) value = session;
            return Restore(value);
        }

        /// <summary>
        /// True when every controller that is still dirty has used up its recovery budget. The loop
        /// then stops polling.
        /// </summary>
        bool RecoveryExhausted()
        {
            bool pow, gpu, audio; lock (gate) { pow = powerDirty; gpu = gpuDirty; audio = audioDirty; }
            long owner = LaboratoryAudio.OwnerSerial;
            bool audioBudget; lock (gate) audioBudget = !audio || recovery.Exhausted("audio|" + owner, 3);
            return (!pow || LaboratoryPower.RecoveryExhausted) && (!gpu || LaboratoryGpu.RecoveryExhausted) && audioBudget;
        }

        void Loop()
        {
            while (true)
            {
                LaboratorySelection target; bool closeNow, restored; long value;
                lock (gate) { target = desired; closeNow = closing; restored = this.restored; value = session; }
                try
                {
                    if (!closeNow && target.Any)
                    {
                        bool apply;
                        // The reference check skips a target that was replaced after the snapshot
                        // above was taken.
                        lock (gate) { apply = !closing && ReferenceEquals(desired, target) && session == value; if (apply) this.restored = false; }
                        if (apply) { Apply(target, value); PublishStates(); }
                    }
                    else if (!restored)
                    {
                        // PulseAll wakes any WaitForRestore caller blocked on `gate`.
                        var ok = RestoreBounded(); PublishStates(); lock (gate) { this.restored = ok; if (ok) failure = ""; Monitor.PulseAll(gate); }
                    }
                }
                catch (Exception ex)
                {
                    lock (gate) failure = PerformancePolicy.Text("实验执行异常：", "Lab execution failed: ") + ex.GetType().Name;
                    // If the failed selection is still the current one, its identity is blocked
                    // for this session and the desired selection becomes empty, so later passes
                    // restore. The warning is logged once for each identity.
                    lock (gate) if (ReferenceEquals(desired, target) && session == value) { if (failedIntents.Add(target.Identity)) Logger.Warn("实验室选择失败，会话=" + value + " 选择=" + target.Identity + " 原因=" + ex.GetType().Name + "；应用预算已耗尽"); desired = new LaboratorySelection(); }
                    // A failed selection must eventually converge to normal ownership.
                    try { var ok = RestoreBounded(); lock (gate) { this.restored = ok; Monitor.PulseAll(gate); } } catch { }
                }
                // Close sets an empty selection, so the last pass before exiting was a restoration
                // attempt.
                if (closeNow) return;
                lock (gate) { restored = this.restored; target = desired; }
                bool exhausted = RecoveryExhausted();
                // Waits one second while a selection is active, forever once restored or
                // exhausted, and otherwise five seconds between restoration retries.
                wake.WaitOne(target.Any ? 1000 : (restored || exhausted) ? Timeout.Infinite : 5000);
            }
        }

        /// <summary>
        /// Asks for an empty selection and then waits on `gate`. Monitor.Wait releases the lock so
        /// the worker can set `restored`. Returns false when timeoutMs runs out first.
        /// </summary>
        internal bool WaitForRestore(int timeoutMs)
        {
            Queue(new LaboratorySelection());
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            lock (gate) while (!restored) { int remaining = Math.Max(0, timeoutMs - (int)stopwatch.ElapsedMilliseconds); if (remaining == 0) { ReportRecoveryWait(); return false; } Monitor.Wait(gate, remaining); }
            return true;
        }

        internal bool Close(int timeoutMs)
        {
            Thread current;
            lock (gate) { closing = true; desired = new LaboratorySelection(); current = worker; wake.Set(); }
            // Returns false without waiting when called on the worker thread itself, since that
            // thread could not join itself.
            if (current != null && (ReferenceEquals(current, Thread.CurrentThread) || !current.Join(timeoutMs))) { RecoveryAttemptTrace.DeferredFor(TimeSpan.FromSeconds(1)); return false; }
            bool ok = IsRestored;
            if (!ok) ReportRecoveryWait();
            return ok;
        }

        /// <summary>
        /// Tries power and then GPU even if the first one fails or throws, and returns true only if
        /// both succeed. It leaves audio and the session state untouched and does not take
        /// `powerGate`.
        /// </summary>
        internal static bool Recover()
        { bool ok = true; try { if (!LaboratoryPower.Restore()) ok = false; } catch { ok = false; } try { if (!LaboratoryGpu.Restore()) ok = false; } catch { ok = false; } return ok; }
    }
}
