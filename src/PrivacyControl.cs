/*
 * Inspects, applies and restores privacy settings, with a single worker slot guarded by gate so
 * only one job runs at a time. Refresh, Set and TryRestoreRetired claim the slot through Queue and
 * run on the thread pool; RestoreAll claims it directly on the caller's thread. Each job holds
 * SystemConfigurationGate.Sync while it works and releases the slot through Finish, which also
 * wakes CloseWork. Each job stores its outcome per action in states, and State returns a copy of
 * it with the busy flag and the saved preference added. Apply makes its writes through
 * PerformanceActionStore.Change and tracks each target in ActionFailureStore. RestoreAction,
 * RestoreReceipt and the retired-item timer replay the stored receipts in reverse order, and
 * RebootState reads persisted Phase and Boot values to report restart reminders.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PaviseApp {
    internal static class PrivacyControl {
        /// <summary>
        /// Settings key prefix for preferences, and also for the derived restart keys, e.g.
        /// "PrivacySetting_EnvPrivacyNtfsMemoryV1Phase" and "...Boot".
        /// </summary>
        internal const string PreferencePrefix = "PrivacySetting_";
        /// <summary>
        /// Created on first use by EnsureBackend; Bind can replace it only while no job holds the
        /// slot.
        /// </summary>
        private static IPrivacyBackend backend;
        /// <summary>
        /// Guards working, closing, activeAction, states, backend and the retired-recovery
        /// counters; it is also the monitor that CloseWork waits on and Finish pulses.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// working is the single job slot; closing is set by CloseWork and makes Queue and
        /// TryRestoreRetired refuse new work.
        /// </summary>
        private static bool working, closing;
        /// <summary>
        /// UTC ticks before which TryRestoreRetired will not start another pass.
        /// </summary>
        private static long retiredRecoveryAt;
        /// <summary>
        /// Capped at 5; at 5 TryRestoreRetired stops trying until BeginRecoveryCycle resets it.
        /// </summary>
        private static int retiredRecoveryFailures;
        /// <summary>
        /// Set after a pass that ran to the end with every restore succeeding; after that
        /// TryRestoreRetired always declines and BeginRecoveryCycle leaves the counters alone.
        /// </summary>
        private static bool retiredRecoveryClean;
        /// <summary>
        /// Action of the running queued job, or null for RestoreAll; State reports "working" only
        /// for this action.
        /// </summary>
        private static string activeAction;
        /// <summary>
        /// Holds one entry per action, so a result for one selected target replaces the result for
        /// any other.
        /// </summary>
        private static readonly Dictionary<string, PrivacyResult> states = new Dictionary<string, PrivacyResult>();
        /// <summary>
        /// Null means work is admitted; MayApply treats a throwing hook as a refusal.
        /// </summary>
        internal static Func<bool> AdmissionAllowed;
        internal static bool Busy { get { lock (gate) return working; } }
        private static bool IsClosing { get { lock (gate) return closing; } }
        internal static bool IsAction(string action) { return PrivacyActionCatalog.Find(action) != null; }
        /// <summary>
        /// Stands in for a backend inspection of retired actions: no targets, with a note saying
        /// that only earlier saved settings are restored.
        /// </summary>
        private static PrivacyPlan RetiredPlan() {
            return new PrivacyPlan { Targets = new PrivacyTarget[0], UnavailableReason = "retired",
                Note = PerformancePolicy.Text("此功能已移除，仅恢复旧版本保存的原配置。", "This feature was removed. Only settings saved by an earlier version can be restored.") };
        }
        /// <summary>
        /// Drops the saved preference of every retired catalog action.
        /// </summary>
        internal static void ClearRetiredPreferences() {
            foreach (PrivacyAction action in PrivacyActionCatalog.Retired)
                Settings.Remove(PreferenceKey(action.Key));
        }
        /// <summary>
        /// A target of the form "ctx|&lt;GUID in N format&gt;|&lt;tag&gt;|&lt;inner&gt;" yields its
        /// inner part; any other target is returned unchanged, and null gives null. Split with
        /// limit 4 keeps the pipes of the inner part, so "ctx|&lt;guid&gt;|x|svc|DiagTrack" yields
        /// "svc|DiagTrack".
        /// </summary>
        internal static string CanonicalTarget(string target) {
            if (target == null) return null;
            if (!target.StartsWith("ctx|", StringComparison.Ordinal)) return target;
            string[] parts = target.Split(new char[] { '|' }, 4);
            Guid context;
            // Throws on a malformed or empty GUID, an empty tag or inner part, or a nested "ctx|"
            // inner part.
            if (parts.Length != 4 || !Guid.TryParseExact(parts[1], "N", out context) || context == Guid.Empty ||
                string.IsNullOrEmpty(parts[2]) || string.IsNullOrEmpty(parts[3]) ||
                parts[3].StartsWith("ctx|", StringComparison.Ordinal)) throw new FormatException("Invalid privacy target context");
            return parts[3];
        }
        private static IPrivacyBackend EnsureBackend() {
            lock (gate) return backend ?? (backend = new PrivacyNativeBackend()); }
        internal static void Bind(IPrivacyBackend value) {
            if (value == null) throw new ArgumentNullException("value");
            // Swapping is refused while a job runs, so one job never mixes two backends.
            lock (gate) { if (working) throw new InvalidOperationException("Privacy work is running"); backend = value; }
        }
        private static string PreferenceKey(string action) { return PreferencePrefix + action; }
        internal static bool PreferenceEnabled(string action) { return PreferenceEnabled(action, ""); }
        /// <summary>
        /// True only for a non-retired action whose stored value is exactly "1"; a missing key
        /// counts as off.
        /// </summary>
        internal static bool PreferenceEnabled(string action, string selectedTarget) {
            string value;
            return !PrivacyActionCatalog.IsRetired(action) && Settings.TryLoadStr(PreferenceKey(action), out value) && value == "1";
        }
        /// <summary>
        /// Saves durably and reads the value back, and reports false unless the read-back matches.
        /// Callers therefore treat a write they cannot confirm as failed.
        /// </summary>
        private static bool SavePreference(string action, bool enabled) {
            string value = enabled ? "1" : "0", read;
            return Settings.SaveStrDurable(PreferenceKey(action), value) &&
                Settings.TryLoadStr(PreferenceKey(action), out read) && read == value;
        }
        /// <summary>
        /// Copies field by field, so State's caller can change its result without touching the
        /// cached entry.
        /// </summary>
        private static PrivacyResult Copy(PrivacyResult r) {
            return new PrivacyResult { State = r.State, Detail = r.Detail, SelectedTarget = r.SelectedTarget,
                UnavailableReason = r.UnavailableReason, Configured = r.Configured, Busy = r.Busy,
                Limited = r.Limited, Supported = r.Supported, Managed = r.Managed,
                RestartRequired = r.RestartRequired, HasRecovery = r.HasRecovery };
        }
        internal static PrivacyResult State(string action) { return State(action, ""); }
        internal static PrivacyResult State(string action, string selectedTarget) {
            PrivacyResult r;
            lock (gate) {
                // The cached entry is used only when its SelectedTarget matches
                // case-insensitively, with null treated as ""; otherwise a fresh "unverified"
                // result is returned.
                if (!states.TryGetValue(action ?? "", out r) ||
                    !string.Equals(r.SelectedTarget ?? "", selectedTarget ?? "", StringComparison.OrdinalIgnoreCase))
                    r = new PrivacyResult {
                        State = "unverified", Detail = "", SelectedTarget = selectedTarget ?? ""
                    };
                r = Copy(r);
                // Busy shows that any job is running, but "working" is set only for that job's own
                // action.
                r.Busy = working;
                if (working && activeAction == action) r.State = "working";
            }
            // Configured always comes from the stored preference, not from the cached result.
            r.Configured = PreferenceEnabled(action, selectedTarget);
            return r;
        }
        private static bool HasRecovery(string action) {
            // True if any stored receipt belongs to this action; if the store cannot be listed it
            // answers true, so recovery is never hidden.
            try { foreach (PerformanceActionStore.Receipt receipt in PerformanceActionStore.All()) if (receipt.Id == action) return true; return false; }
            catch { return true; }
        }
        private static bool RequiresReboot(string action) { return action == "EnvPrivacyNtfsMemoryV1"; }
        private static string CurrentBoot() { return BootSessionIdentity.Read(); }
        /// <summary>
        /// Example: phase "apply" with "partial" becomes "pending-app-restart", and phase "restore"
        /// with "ready" becomes "restore-pending-app-restart"; any other pair, including a null
        /// phase, returns the state unchanged.
        /// </summary>
        internal static string BackgroundAppRestartState(string state, string phase) {
            if (phase == "apply" && (state == "configured" || state == "partial")) return "pending-app-restart";
            if (phase == "restore" && (state == "restored" || state == "ready")) return "restore-pending-app-restart";
            return state;
        }
        private static string RebootState(string action, string state) {
            if (action == "EnvPrivacyBackgroundGlobalV1") {
                string restartPhase;
                // The load result is ignored; a missing key leaves restartPhase null, and the
                // state passes through unchanged.
                Settings.TryLoadStr(PreferencePrefix + action + "Phase", out restartPhase);
                return BackgroundAppRestartState(state, restartPhase);
            }
            if (!RequiresReboot(action)) return state;
            // These states describe no configured change, so the restart bookkeeping is not
            // consulted.
            if (state == "stopped" || state == "managed" || state == "unsupported" || state == "unverified") return state;
            string phaseValue, boot;
            // A missing Phase or Boot key means restart tracking cannot be judged, so the state
            // becomes "unverified".
            if (!Settings.TryLoadStr(PreferencePrefix + action + "Phase", out phaseValue) ||
                !Settings.TryLoadStr(PreferencePrefix + action + "Boot", out boot))
                return "unverified";
            // Both empty means no restart-tracked write is pending.
            if (string.IsNullOrEmpty(phaseValue) && string.IsNullOrEmpty(boot)) return state;
            if (phaseValue != "apply" && phaseValue != "restore") return "unverified";
            // Compares the boot identity saved at write time with the current one to tell whether
            // a reboot has happened since.
            IrqRebootState phase = BootSessionIdentity.Compare(boot, CurrentBoot());
            if (phase == IrqRebootState.Unknown) return "unverified";
            // Example: phase "restore" with state "ready" gives "restore-pending-reboot" while the
            // same boot is still running, and "restored" after a reboot.
            if (phaseValue == "restore" && (state == "ready" || state == "restored"))
                return phase == IrqRebootState.AwaitingReboot ? "restore-pending-reboot" : "restored";
            // An apply that is still waiting for a reboot shows "pending-reboot"; after a reboot,
            // or for an unknown phase, the state is kept.
            if (phaseValue == "apply" && (state == "configured" || state == "partial"))
                return phase == IrqRebootState.AwaitingReboot ? "pending-reboot" : state;
            return state;
        }
        /// <summary>
        /// RestartRequired is true if any target needs a restart. The receipt store is read before
        /// gate is taken. A null plan gives an empty reason and false flags.
        /// </summary>
        private static void SetResult(string action, string selectedTarget, PrivacyPlan plan, string state, string detail) {
            bool restart = false;
            if (plan != null && plan.Targets != null)
                foreach (PrivacyTarget target in plan.Targets) restart |= target.RestartRequired;
            bool recovery = HasRecovery(action);
            lock (gate)
                states[action] = new PrivacyResult { State = state, Detail = detail ?? "", SelectedTarget = selectedTarget ?? "",
                    HasRecovery = recovery, UnavailableReason = plan == null ? "" : plan.UnavailableReason,
                    Limited = plan != null && plan.Limited, Supported = plan != null && plan.Supported,
                    Managed = plan != null && plan.Managed, RestartRequired = restart };
        }
        private static bool MayApply() {
            try { return AdmissionAllowed == null || AdmissionAllowed(); }
            catch (Exception ex) { Logger.Warn("隐私项准入 | " + ex.Message); return false; }
        }
        /// <summary>
        /// Claims the slot atomically and refuses when closing, busy or the action is unknown to
        /// the catalog. If queuing throws or returns false, Finish releases the slot at once;
        /// otherwise the work delegate must call Finish itself.
        /// </summary>
        private static bool Queue(string action, WaitCallback work) {
            lock (gate) {
                if (closing || working || !IsAction(action)) return false;
                working = true;
                activeAction = action;
            }
            bool queued = false;
            try { queued = ThreadPool.QueueUserWorkItem(work); }
            catch (Exception ex) { Logger.Warn("隐私项队列 | " + ex.Message); }
            finally { if (!queued) Finish(); }
            return queued;
        }
        /// <summary>
        /// PulseAll wakes CloseWork, which waits for working to clear.
        /// </summary>
        private static void Finish() { lock (gate) { working = false; activeAction = null; Monitor.PulseAll(gate); } }
        private static void Complete(Action callback) {
            // A callback exception is logged and swallowed, because this runs inside a worker's
            // finally block.
            if (callback != null) { try { callback(); } catch (Exception ex) { Logger.Warn("隐私项完成 | " + ex.Message); } }
        }

        internal static bool Refresh(string action, string selectedTarget) {
            return Refresh(action, selectedTarget, (Action<PrivacyPlan>)null);
        }
        /// <summary>
        /// Inspects only and never writes; returns false when the slot could not be claimed.
        /// completed receives the plan, or null if inspection threw, and runs after Finish, so it
        /// may queue further work.
        /// </summary>
        internal static bool Refresh(string action, string selectedTarget, Action<PrivacyPlan> completed) {
            return Queue(action, delegate(object unused) {
                PrivacyPlan plan = null;
                try {
                    lock (SystemConfigurationGate.Sync) {
                        if (PrivacyActionCatalog.IsRetired(action)) {
                            plan = RetiredPlan();
                            SetResult(action, selectedTarget, plan, "unsupported", plan.Note);
                        } else {
                            plan = EnsureBackend().Inspect(action, selectedTarget);
                            Validate(plan);
                            // The counted state from InspectState is then adjusted for pending
                            // reboot or app restart.
                            string state = RebootState(action, InspectState(action, plan));
                            SetResult(action, selectedTarget, plan, state, plan.Note);
                        }
                    }
                } catch (Exception ex) {
                    // plan may still be null here if Inspect itself threw.
                    SetResult(action, selectedTarget, plan, "unverified", ex.Message);
                } finally {
                    Finish();
                    if (completed != null) {
                        try { completed(plan); } catch (Exception ex) { Logger.Warn("隐私项检查完成 | " + ex.Message); }
                    }
                }
            });
        }
        /// <summary>
        /// A managed or unsupported plan skips target checks. Otherwise it needs at least one
        /// target, each with a key and a non-null Wanted, and keys unique ignoring case: keys "A"
        /// and "a" count as duplicates.
        /// </summary>
        private static void Validate(PrivacyPlan plan) {
            if (plan == null) throw new InvalidOperationException("Privacy inspection returned no evidence");
            if (!plan.Supported || plan.Managed) return;
            if (plan.Targets == null || plan.Targets.Length == 0) throw new InvalidOperationException("Privacy inspection returned no targets");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PrivacyTarget target in plan.Targets)
                if (target == null || string.IsNullOrEmpty(target.Key) || target.Wanted == null || !seen.Add(target.Key))
                    throw new InvalidOperationException("Invalid or duplicate privacy target");
        }
        /// <summary>
        /// An isolated target makes the result "stopped" whatever matched. Otherwise all targets
        /// satisfied gives "configured", or "partial" for a Limited plan; some satisfied gives
        /// "partial"; none gives "ready". Example: 2 of 3 matching gives "partial". A read failure
        /// propagates to Refresh's catch and ends as "unverified".
        /// </summary>
        private static string InspectState(string action, PrivacyPlan plan) {
            if (plan.Managed) return "managed";
            if (!plan.Supported) return "unsupported";
            bool all = true, any = false, isolated = false;
            foreach (PrivacyTarget target in plan.Targets) {
                isolated |= ActionFailureStore.IsIsolated(action, target.Key);
                bool match = Satisfied(action, target.Key, ReadTarget(action, target.Key), target.Wanted);
                all &= match;
                any |= match;
            }
            if (isolated) return "stopped";
            if (all) return plan.Limited ? "partial" : "configured";
            return any ? "partial" : "ready";
        }

        internal static bool Set(string action, bool enabled, string selectedTarget, Action completed) {
            // Enabling a retired action is refused before any work is queued, and admission is
            // checked before queuing.
            if (enabled && PrivacyActionCatalog.IsRetired(action)) return false;
            if (!MayApply()) return false;
            return Queue(action, delegate(object unused) {
                PrivacyPlan plan = null;
                try {
                    lock (SystemConfigurationGate.Sync) {
                        if (IsClosing) throw new OperationCanceledException("Privacy work cancelled before inspection");
                        // Admission is checked again after waiting for Sync, because a match or
                        // reset may have begun in the meantime.
                        if (!MayApply()) throw new OperationCanceledException("A match or reset began before privacy work");
                        // Disabling restores every receipt first; the preference is set to off
                        // only after all of them are restored, so a failed restore keeps it on.
                        if (!enabled) {
                            if (!RestoreAction(action, selectedTarget)) {
                                SetResult(action, selectedTarget, null, "restore-failed", "Original settings remain pending recovery");
                                return;
                            }
                            if (!SavePreference(action, false)) throw new InvalidOperationException("Could not persist restored preference");
                            // The reboot action gets a one-target plan with RestartRequired, so
                            // the restored result carries the restart flag; the background action
                            // gets an empty supported plan, and other actions get no plan.
                            PrivacyPlan restartPlan = RequiresReboot(action)
                                ? new PrivacyPlan { Supported = true, Targets = new[] { new PrivacyTarget { RestartRequired = true } } }
                                : action == "EnvPrivacyBackgroundGlobalV1" ? new PrivacyPlan { Supported = true, Targets = new PrivacyTarget[0] } : null;
                            SetResult(action, selectedTarget, restartPlan, RebootState(action, "restored"), "");
                        } else if (PrivacyActionCatalog.IsRetired(action)) {
                            plan = RetiredPlan();
                            SetResult(action, selectedTarget, plan, "unsupported", plan.Note);
                        } else {
                            plan = EnsureBackend().Inspect(action, selectedTarget);
                            Validate(plan);
                            // A managed or unsupported plan is recorded without any write.
                            if (plan.Managed || !plan.Supported)
                                SetResult(action, selectedTarget, plan, plan.Managed ? "managed" : "unsupported", plan.Note);
                            else Apply(action, selectedTarget, plan);
                        }
                    }
                } catch (OperationCanceledException ex) {
                    // Cancellation and other failures both end as "unverified"; only unexpected
                    // failures are logged.
                    SetResult(action, selectedTarget, plan, "unverified", ex.Message);
                } catch (Exception ex) {
                    SetResult(action, selectedTarget, plan, "unverified", ex.Message);
                    Logger.Warn("隐私项 | " + action + " | " + ex.Message);
                } finally { Finish(); Complete(completed); }
            });
        }
        /// <summary>
        /// Runs in stages: it checks eligibility, probes that every target can be read, restores
        /// leftover receipts, checks blocks and saves the preference. It then claims every target,
        /// writes each one, re-verifies the whole group and marks the claims complete. A failure at
        /// any stage restores this action's receipts.
        /// </summary>
        private static void Apply(string action, string selectedTarget, PrivacyPlan plan) {
            if (PrivacyActionCatalog.IsRetired(action)) {
                plan = RetiredPlan();
                SetResult(action, selectedTarget, plan, "unsupported", plan.Note);
                return;
            }
            // The passed plan itself is marked unsupported, so the cached result carries reason
            // "memory" and the eligibility note.
            if (action == "EnvPrivacyNtfsMemoryV1" && !EnvironmentEnhancementEligibility.Allowed) {
                plan.Supported = false;
                plan.UnavailableReason = "memory";
                plan.Note = EnvironmentEnhancementEligibility.Description;
                SetResult(action, selectedTarget, plan, "unsupported", plan.Note);
                return;
            }
            List<string> started = new List<string>();
            bool persisted = false;
            string completingTarget = null;
            try {
                foreach (PrivacyTarget target in plan.Targets) {
                    // Each target is read through RestoreWithBudget with 3 attempts and a receipt
                    // tagged "privacy-read:" plus the action; a false result stops the action
                    // before anything is written.
                    int sourceAttempts = 3;
                    if (!PerformanceTuning.RestoreWithBudget(
                        new PerformanceActionStore.Receipt {
                            Id = "privacy-read:" + action, Target = target.Key, Expected = target.Wanted },
                        sourceAttempts, delegate { ReadTarget(action, target.Key); return true; })) {
                        SetResult(action, selectedTarget, plan, "stopped", "Privacy source read budget exhausted");
                        return;
                    }
                }
                HashSet<string> current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool targetIsolated = false;
                // current holds the plan's target keys, case-insensitively, to find receipts for
                // targets the plan no longer contains.
                foreach (PrivacyTarget target in plan.Targets) current.Add(target.Key);
                foreach (PrivacyTarget target in plan.Targets) {
                    ActionFailureStore.BeginAutomaticCycle(action, target.Key,
                        PerformanceTuning.RecoveryCycleSerial + "\n" + target.Wanted);
                    targetIsolated |= ActionFailureStore.IsIsolated(action, target.Key);
                }
                List<PerformanceActionStore.Receipt> receipts = PerformanceActionStore.All();
                receipts.Reverse();
                // In reverse store order, this action's receipts for targets outside the plan are
                // restored, or all of them if any target is isolated. A failed restore sets
                // completingTarget to that receipt's target and throws, so the general catch trips
                // it.
                foreach (PerformanceActionStore.Receipt receipt in receipts)
                    if (receipt.Id == action && (targetIsolated || !current.Contains(receipt.Target)) && !RestoreReceipt(receipt)) {
                        completingTarget = receipt.Target;
                        throw new InvalidOperationException("Recovery incomplete before privacy apply");
                    }
                // Once the leftovers are restored, each target's cycle is begun again, and a
                // blocked target stops the whole action before the preference or any write.
                foreach (PrivacyTarget target in plan.Targets) {
                    ActionFailureStore.BeginAutomaticCycle(action, target.Key,
                        PerformanceTuning.RecoveryCycleSerial + "\n" + target.Wanted);
                    if (ActionFailureStore.IsBlocked(action, target.Key)) {
                        SetResult(action, selectedTarget, plan, "stopped", ActionFailureStore.FailureReason(action, target.Key));
                        return;
                    }
                }
                // The preference is saved before any native write; if saving fails, nothing has
                // been changed.
                if (!SavePreference(action, true)) throw new InvalidOperationException("Could not persist privacy preference; no native change attempted");
                // Every target's apply claim is taken before any target is written; started
                // records them so the finally block can cancel claims that were never completed.
                foreach (PrivacyTarget target in plan.Targets) {
                    if (IsClosing || !MayApply()) throw new OperationCanceledException("Privacy work cancelled");
                    string failure;
                    if (!ActionFailureStore.TryBeginApply(action, target.Key, out failure)) {
                        SetResult(action, selectedTarget, plan, "stopped", failure);
                        return;
                    }
                    started.Add(target.Key);
                }
                foreach (PrivacyTarget target in plan.Targets) {
                    // completingTarget names the target in progress, so a failure trips that
                    // target and not another.
                    completingTarget = target.Key;
                    if (IsClosing || !MayApply()) throw new OperationCanceledException("Privacy work cancelled");
                    string wanted = target.Wanted;
                    bool targetWriteAttempted = false;
                    if (!PerformanceActionStore.Change(action, target.Key, wanted,
                        delegate { try { return ReadTarget(action, target.Key); } catch (Exception ex) {
                            // Read and comparison errors before the write are rethrown unchanged;
                            // after a write attempt they are wrapped as InvalidOperationException,
                            // so they reach the general catch and not the cancellation or
                            // unsupported handlers.
                            if (targetWriteAttempted) throw new InvalidOperationException("Post-write privacy verification unavailable", ex);
                            throw; } },
                        delegate(string value) { targetWriteAttempted = true; return WriteTarget(action, target.Key, value); },
                        delegate(string value) {
                            try { return Satisfied(action, target.Key, value, wanted); }
                            catch (Exception ex) {
                                if (targetWriteAttempted) throw new InvalidOperationException("Post-write privacy verification unavailable", ex);
                                throw;
                            }
                        }))
                        throw new InvalidOperationException(PerformanceActionStore.LastChangeFailure ?? "Privacy change failed");
                }
                if (IsClosing || !MayApply()) throw new OperationCanceledException("Privacy work cancelled after writing");
                // After all writes, every target is read again and compared; a mismatch or read
                // error is wrapped as InvalidOperationException and trips that target.
                foreach (PrivacyTarget target in plan.Targets) {
                    completingTarget = target.Key;
                    try { if (!Satisfied(action, target.Key, ReadTarget(action, target.Key), target.Wanted)) throw new InvalidOperationException("Privacy group changed before completion"); }
                    catch (Exception ex) { throw new InvalidOperationException("Post-write privacy group verification unavailable", ex); }
                }
                if (IsClosing || !MayApply()) throw new OperationCanceledException("Privacy work cancelled during final verification");
                // Claims are completed only after group verification; persisted becomes true only
                // when every completion was stored, and it turns off the cleanup in finally.
                foreach (string target in started) {
                    completingTarget = target;
                    if (!ActionFailureStore.CompleteApply(action, target))
                        throw new InvalidOperationException("Privacy completion could not be persisted");
                }
                persisted = true;
                bool reboot = false;
                foreach (PrivacyTarget target in plan.Targets) reboot |= target.RestartRequired;
                // Any restart target gives "pending-reboot"; the reboot and background actions are
                // re-derived through RebootState from the phase that TrackRebootWrite recorded
                // during the writes.
                string state = reboot ? "pending-reboot" : plan.Limited ? "partial" : "configured";
                if (RequiresReboot(action) || action == "EnvPrivacyBackgroundGlobalV1")
                    state = RebootState(action, plan.Limited ? "partial" : "configured");
                SetResult(action, selectedTarget, plan, state, plan.Note);
            } catch (OperationCanceledException ex) {
                // Cancellation restores this action's receipts; the target in progress is tripped
                // only if that restore fails, and success reports "unverified".
                bool restored = RestoreAction(action, selectedTarget);
                if (!restored && completingTarget != null) ActionFailureStore.Trip(action, completingTarget,
                    "Recovery incomplete after cancelled privacy change");
                SetResult(action, selectedTarget, plan, restored ? "unverified" : "restore-failed", ex.Message);
            } catch (NotSupportedException ex) {
                // Same handling as cancellation, but a successful restore reports "unsupported".
                bool restored = RestoreAction(action, selectedTarget);
                if (!restored && completingTarget != null) ActionFailureStore.Trip(action, completingTarget,
                    "Recovery incomplete after unsupported privacy change");
                SetResult(action, selectedTarget, plan, restored ? "unsupported" : "restore-failed", ex.Message);
            } catch (Exception ex) {
                // For other failures the target in progress is tripped first, then the receipts
                // are restored. The result is "restore-failed", or "unverified" when no target was
                // reached yet, or "stopped".
                if (completingTarget != null) ActionFailureStore.Trip(action, completingTarget, ex.Message);
                bool restored = RestoreAction(action, selectedTarget);
                SetResult(action, selectedTarget, plan,
                    !restored ? "restore-failed" : completingTarget == null ? "unverified" : "stopped", ex.Message);
                Logger.Warn("隐私项 | " + action + " | " + ex.Message);
            } finally {
                // A started claim is cancelled only when no receipt for that target remains; if
                // listing fails, recordsPending stays true and the claim is kept.
                if (!persisted) foreach (string target in started) {
                    bool recordsPending = true;
                    try {
                        recordsPending = PerformanceActionStore.All().Exists(delegate(PerformanceActionStore.Receipt r) { return r.Id == action && r.Target == target; });
                    } catch { }
                    if (!recordsPending) ActionFailureStore.CancelApply(action, target);
                }
            }
        }
        internal static string ReadTarget(string action, string target) {
            // Throws instead of returning null, so an unreadable setting is never compared as if
            // it were a value.
            if (!IsAction(action) || string.IsNullOrEmpty(target)) throw new InvalidOperationException("Unknown privacy target");
            string value = EnsureBackend().Read(action, target);
            if (value == null) throw new InvalidOperationException("Privacy setting is unreadable");
            return value;
        }
        internal static bool WriteTarget(string action, string target, string value) { return WriteTarget(action, target, value, false); }
        /// <summary>
        /// Invalid input returns false. Restoring skips the retired and eligibility checks, so
        /// saved originals can still be written back. Restart tracking is persisted before the
        /// backend write, and if tracking throws, nothing is written.
        /// </summary>
        private static bool WriteTarget(string action, string target, string value, bool restoring) {
            if (!IsAction(action) || string.IsNullOrEmpty(target) || value == null) return false;
            if (!restoring && PrivacyActionCatalog.IsRetired(action)) return false;
            if (!restoring && action == "EnvPrivacyNtfsMemoryV1" && !EnvironmentEnhancementEligibility.Allowed)
                throw new NotSupportedException(EnvironmentEnhancementEligibility.Description);
            TrackRebootWrite(action, restoring);
            return EnsureBackend().Write(action, target, value);
        }
        /// <summary>
        /// For the background action only the phase is saved; for the reboot action the current
        /// boot identity and the phase are saved and each read back. Example: an apply saves Boot
        /// as the current boot identity and Phase as "apply", which RebootState later compares
        /// against the running boot.
        /// </summary>
        internal static void TrackRebootWrite(string action, bool restoring) {
            if (action == "EnvPrivacyBackgroundGlobalV1") {
                string phase = restoring ? "restore" : "apply", read;
                if (!Settings.SaveStrDurable(PreferencePrefix + action + "Phase", phase) ||
                    !Settings.TryLoadStr(PreferencePrefix + action + "Phase", out read) || read != phase)
                    throw new InvalidOperationException("App restart reminder could not be persisted");
                return;
            }
            if (!RequiresReboot(action)) return;
            string boot = CurrentBoot();
            if (!BootSessionIdentity.Valid(boot)) throw new InvalidOperationException("Boot identity unavailable; restart requirement cannot be tracked");
            string phaseValue = restoring ? "restore" : "apply", value;
            if (!Settings.SaveStrDurable(PreferencePrefix + action + "Boot", boot) ||
                !Settings.TryLoadStr(PreferencePrefix + action + "Boot", out value) || value != boot ||
                !Settings.SaveStrDurable(PreferencePrefix + action + "Phase", phaseValue) ||
                !Settings.TryLoadStr(PreferencePrefix + action + "Phase", out value) || value != phaseValue)
                throw new InvalidOperationException("Reboot tracking could not be persisted");
        }
        private static bool Satisfied(string action, string target, string current, string wanted) {
            // A recovery-aware backend may use its own equivalence rule; otherwise current and
            // wanted must be equal strings.
            IPrivacyRecoveryBackend aware = EnsureBackend() as IPrivacyRecoveryBackend;
            return aware == null ? current == wanted : aware.Satisfied(action, target, current, wanted);
        }
        internal static bool RestoreReceipt(PerformanceActionStore.Receipt receipt) {
            // Up to 3 attempts through the budget; on success the pending apply claim for that
            // target is cleared.
            bool restored = PerformanceTuning.RestoreWithBudget(receipt, 3, delegate {
                return RestoreReceiptCore(receipt); });
            if (restored) ActionFailureStore.CancelApply(receipt.Id, receipt.Target);
            return restored;
        }
        private static bool RestoreReceiptCore(PerformanceActionStore.Receipt receipt) {
            // Unknown action ids are not restored; the whole restore holds Sync.
            if (receipt == null || !IsAction(receipt.Id)) return false;
            lock (SystemConfigurationGate.Sync) {
                try {
                string current = CanonicalTarget(receipt.Target);
                // Before either of these service targets is restored, its "start|" parent receipt
                // is restored. Example: "ctx|<guid>|x|svc|DiagTrack" has the parent
                // "ctx|<guid>|x|start|DiagTrack"; without a context, the parent is
                // "start|DiagTrack".
                if ((receipt.Id == "EnvPrivacyServiceV1" && current == "svc|DiagTrack") ||
                    (receipt.Id == "EnvPrivacyCompatibilityV1" && current == "svc|PcaSvc")) {
                    string stored;
                    // A missing slot fails; an empty slot counts as already restored; a slot whose
                    // packed contents differ from this receipt fails.
                    if (!Settings.TryLoadStr(PerformanceActionStore.Slot(receipt.Id, receipt.Target), out stored)) return false;
                    if (string.IsNullOrEmpty(stored)) return true;
                    if (stored != PerformanceActionStore.Pack(receipt)) return false;
                    // Only recover this service's parent context. Other exact
                    // child jobs remain owned by their independent receipts.
                    string parent = receipt.Target.Substring(0, receipt.Target.Length - current.Length) + "start|" + current.Substring(4);
                    foreach (PerformanceActionStore.Receipt candidate in PerformanceActionStore.All())
                        if (candidate.Id == receipt.Id &&
                            string.Equals(candidate.Target, parent, StringComparison.OrdinalIgnoreCase) &&
                            !RestoreReceipt(candidate)) return false;
                }
                // A recovery-aware backend restores on its own; otherwise the generic restore
                // reads the target, writes with restoring set, and accepts only the exact Expected
                // value.
                IPrivacyRecoveryBackend aware = EnsureBackend() as IPrivacyRecoveryBackend;
                return aware != null ? aware.Restore(receipt) : PerformanceActionStore.Restore(receipt,
                    delegate { return ReadTarget(receipt.Id, receipt.Target); },
                    delegate(string value) { return WriteTarget(receipt.Id, receipt.Target, value, true); },
                    delegate(string value) { return value == receipt.Expected; });
                } catch (Exception ex) {
                    // Any exception becomes false, so the caller's budget counts it as a failed
                    // attempt.
                    Logger.Warn("隐私项恢复 | " + ex.Message);
                    return false;
                }
            }
        }
        private static bool RestoreAction(string action, string selectedTarget) {
            bool all = true;
            try {
                List<PerformanceActionStore.Receipt> receipts = PerformanceActionStore.All();
                receipts.Reverse();
                foreach (PerformanceActionStore.Receipt receipt in receipts)
                    if (receipt.Id == action) all &= RestoreReceipt(receipt);
                return all;
            } catch (Exception ex) { Logger.Warn("隐私项恢复 | " + ex.Message); return false; }
        }
        private static bool RecoveryAdmitted(Func<bool> mayContinue) {
            // Null or throwing checks count as not admitted.
            try { return mayContinue != null && mayContinue(); } catch { return false; }
        }
        internal static void BeginRecoveryCycle(long serial) {
            // Renews the failure budget and the wait for a new cycle, unless a clean pass has
            // already ended recovery.
            lock (gate) if (!retiredRecoveryClean) { retiredRecoveryFailures = 0; retiredRecoveryAt = 0; }
        }
        internal static bool TryRestoreRetired(Func<bool> mayContinue) {
            if (!RecoveryAdmitted(mayContinue)) return false;
            lock (gate) {
                // Declines when closing, busy, already clean, out of budget or too early; it books
                // the next try one minute ahead before queuing, so concurrent ticks cannot both
                // start.
                if (closing || working || retiredRecoveryClean || retiredRecoveryFailures >= 5 || DateTime.UtcNow.Ticks < retiredRecoveryAt) return false;
                retiredRecoveryAt = DateTime.UtcNow.AddMinutes(1).Ticks;
            }
            // Queue accepts only catalog actions, so the pass runs under EnvPrivacyServiceV1, and
            // State shows that action as working meanwhile.
            return Queue("EnvPrivacyServiceV1", delegate {
                bool ok = true;
                bool completed = false;
                try {
                    lock (SystemConfigurationGate.Sync) {
                        // Returning early leaves completed false, so the pass is not marked clean,
                        // but ok stays true and the next try waits 60 seconds.
                        if (IsClosing || !RecoveryAdmitted(mayContinue)) return;
                        List<PerformanceActionStore.Receipt> receipts = PerformanceActionStore.All();
                        receipts.Reverse();
                        foreach (PerformanceActionStore.Receipt receipt in receipts)
                            if (PrivacyActionCatalog.IsRetired(receipt.Id)) {
                                if (IsClosing || !RecoveryAdmitted(mayContinue)) return;
                                bool restored = RestoreReceipt(receipt);
                                ok &= restored;
                                SetResult(receipt.Id, "", RetiredPlan(), restored ? "restored" : "restore-failed",
                                    restored ? "" : PerformancePolicy.Text("旧配置恢复未完成，记录已保留。", "Legacy settings remain pending restoration; records are retained."));
                            }
                        completed = true;
                    }
                } catch (Exception ex) { ok = false; Logger.Warn("退役系统环境恢复 | " + ex.Message); }
                finally {
                    // On success the next try is in 60 seconds; after n failures it is in 30·2^n
                    // seconds, capped at 300: 1 failure gives 60, 2 give 120, 3 give 240, and 4 or
                    // 5 give 300.
                    lock (gate) { if (!ok) retiredRecoveryFailures = Math.Min(5, retiredRecoveryFailures + 1); if (ok && completed) retiredRecoveryClean = true; retiredRecoveryAt = DateTime.UtcNow.AddSeconds(ok ? 60 : Math.Min(300, 30 * (1 << retiredRecoveryFailures))).Ticks; }
                    Finish();
                }
            });
        }
        private static System.Threading.Timer retiredTimer;
        private static long retiredSerial;
        /// <summary>
        /// The host of the retired-item recovery: a pass now and a check every minute, admitted
        /// by AdmissionAllowed; each new recovery cycle renews the failure budget. TryRestoreRetired
        /// keeps the back-off and stops once a pass is clean.
        /// </summary>
        internal static void StartRetiredRecovery() {
            // The timer is created once; it fires at once, then every 60000 ms on a pool thread.
            lock (gate) if (retiredTimer == null) retiredTimer = new System.Threading.Timer(delegate {
                long serial = PerformanceTuning.RecoveryCycleSerial;
                // Exchange stores the current serial and returns the previous one; a change means
                // a new recovery cycle has begun, and the counters are renewed.
                if (Interlocked.Exchange(ref retiredSerial, serial) != serial) BeginRecoveryCycle(serial);
                TryRestoreRetired(MayApply);
            }, null, 0, 60000);
        }
        /// <summary>
        /// Runs on the caller's thread and claims the slot directly with no active action, so no
        /// action shows "working". It does not check closing, and it skips receipts whose ids are
        /// not catalog actions.
        /// </summary>
        internal static bool RestoreAll(out string failure) {
            failure = null;
            lock (gate) { if (working) { failure = "Privacy work is running"; return false; } working = true; activeAction = null; }
            try {
                lock (SystemConfigurationGate.Sync) {
                    bool all = true;
                    List<PerformanceActionStore.Receipt> receipts = PerformanceActionStore.All();
                    receipts.Reverse();
                    foreach (PerformanceActionStore.Receipt receipt in receipts)
                        if (IsAction(receipt.Id)) all &= RestoreReceipt(receipt);
                    if (!all) failure = "Privacy originals remain pending recovery";
                    return all;
                }
            } catch (Exception ex) { failure = ex.Message; return false; }
            finally { Finish(); }
        }
        /// <summary>
        /// Sets closing so that no new job starts, then waits for the running job's Finish up to
        /// the timeout. A negative timeout counts as 0. Returns false on timeout with closing still
        /// set.
        /// </summary>
        internal static bool CloseWork(int timeoutMilliseconds) {
            Stopwatch clock = Stopwatch.StartNew();
            int limit = Math.Max(0, timeoutMilliseconds);
            lock (gate) {
                closing = true;
                while (working) {
                    int remaining = (int)Math.Max(0, limit - clock.ElapsedMilliseconds);
                    if (remaining == 0) return false;
                    Monitor.Wait(gate, remaining);
                }
                return true;
            }
        }
    }
}
