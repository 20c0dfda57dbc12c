using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace PaviseApp {
    /// <summary>
    /// Shared state of the performance and environment actions: the recovery cycle serial, the
    /// per-key execution states with their labels, the bounded restore budget, the action
    /// selection, and the environment worker that applies and restores the registry-backed
    /// environment actions (CPU mitigations, NTFS last access, foreground quantum, storage and
    /// audio power, VBS) through PerformanceActionBackend receipts.
    /// </summary>
    internal static class PerformanceTuning {
        private const string VbsKey = "EnvVbsDisabledV1";
        private const string HypervisorSnapshotKey = "PrevHypervisorLaunchTypeV1";
        private static readonly string[] VbsTargets = {
            PerformanceActionBackend.RegistryTarget(@"SYSTEM\CurrentControlSet\Control\DeviceGuard", "EnableVirtualizationBasedSecurity"),
            PerformanceActionBackend.RegistryTarget(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled")
        };
        private static readonly object stateGate = new object();
        private static readonly Dictionary<string, string> states = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> budgets = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly object workGate = new object();
        private static readonly Queue<Action> work = new Queue<Action>();
        private static Thread worker;
        private static volatile bool closing;
        private static long recoveryCycle = 1;

        /// <summary>
        /// Serial of the current recovery cycle. Retry budgets and automatic phases are counted per
        /// cycle; the game-session engine opens a new cycle with AdvanceRecoveryCycle.
        /// </summary>
        internal static long RecoveryCycleSerial { get { return Interlocked.Read(ref recoveryCycle); } }

        internal static long AdvanceRecoveryCycle() {
            long next = Interlocked.Increment(ref recoveryCycle);
            lock (stateGate) budgets.Clear();
            return next;
        }

        /// <summary>
        /// Last execution state of a key ("working", "pending-reboot", "failed", ...), "" when none.
        /// </summary>
        internal static string State(string key) {
            string value;
            lock (stateGate) return key != null && states.TryGetValue(key, out value) ? value : "";
        }

        internal static void SetState(string key, string state) {
            if (key == null) return;
            lock (stateGate) states[key] = state ?? "";
        }

        /// <summary>
        /// Text of a state from the auto.log.* or env.performance.* tables; "live-" states read as
        /// their plain form, and an unknown state is shown as it is.
        /// </summary>
        internal static string Label(string state) {
            string plain = (state ?? "").StartsWith("live-", StringComparison.Ordinal) ? state.Substring(5) : state ?? "";
            foreach (string prefix in new[] { "auto.log.", "env.performance." }) {
                string text = Lang.T(prefix + plain);
                if (text != prefix + plain) return text;
            }
            return plain;
        }

        /// <summary>
        /// Runs work while the receipt's identity has failed fewer than budget times in this
        /// recovery cycle. A false result or an exception counts one failure; the exception is
        /// rethrown. Returns false without running work once the budget is spent, and reports
        /// that exhaustion to the enclosing RecoveryAttemptTrace until a new cycle begins.
        /// </summary>
        internal static bool RestoreWithBudget(PerformanceActionStore.Receipt receipt, int budget, Func<bool> work) {
            if (receipt == null || work == null) return false;
            long cycle = RecoveryCycleSerial;
            string key = cycle + "\n" + receipt.Id + "\n" + (receipt.Target ?? "").ToUpperInvariant()
                + "\n" + receipt.Original + "\n" + receipt.Expected;
            int failures;
            lock (stateGate) budgets.TryGetValue(key, out failures);
            if (failures >= budget) {
                RecoveryAttemptTrace.Exhausted(delegate { return RecoveryCycleSerial != cycle; });
                return false;
            }
            bool done = false;
            try { done = work(); }
            finally {
                lock (stateGate) {
                    if (done) budgets.Remove(key);
                    else { budgets.TryGetValue(key, out failures); budgets[key] = ++failures; }
                }
                if (!done) Logger.Warn("性能恢复：动作=" + receipt.Id + "；尝试=" + failures.ToString(CultureInfo.InvariantCulture)
                    + "/" + budget.ToString(CultureInfo.InvariantCulture));
            }
            return done;
        }

        /// <summary>
        /// An isolated target with no receipt left has nothing to undo, so its pending apply is
        /// released.
        /// </summary>
        internal static void SettleIntentWithoutReceipt(string id, string target) {
            ActionFailureStore.CancelApply(id, target);
        }

        /// <summary>
        /// Every stored receipt. An unreadable or malformed ledger throws; it is never read as
        /// empty.
        /// </summary>
        internal static bool ReadRecoveryReceipts(out List<PerformanceActionStore.Receipt> receipts) {
            receipts = PerformanceActionStore.All();
            return true;
        }

        internal static bool RestorePerformanceReceipt(PerformanceActionStore.Receipt receipt) {
            return PerformanceActionBackend.Restore(receipt);
        }

        /// <summary>
        /// A current (not retired) action whose preference is on.
        /// </summary>
        internal static bool ActionSelected(string id) {
            foreach (PerformanceAction action in PerformanceActionCatalog.All)
                if (action.Key == id) return LegacyActionSelected(id);
            return false;
        }

        /// <summary>
        /// The stored preference of the action, whether or not it is still offered.
        /// </summary>
        internal static bool LegacyActionSelected(string id) {
            return !string.IsNullOrEmpty(id) && Settings.LoadCached(id, false);
        }

        /// <summary>
        /// The selection of every automatic (non-environment) action, e.g. "AutoGameMitigationsV1=1;...".
        /// </summary>
        internal static string ActionSelectionSignature() {
            var parts = new List<string>();
            foreach (PerformanceAction action in PerformanceActionCatalog.All)
                if (!action.Environment) parts.Add(action.Key + "=" + (LegacyActionSelected(action.Key) ? "1" : "0"));
            return string.Join(";", parts.ToArray());
        }

        internal static List<string> StorageMembers() {
            return new List<string> { PerformanceActionCatalog.StorageIdle, PerformanceActionCatalog.StorageRuntime, PerformanceActionCatalog.StorageCold };
        }

        internal static bool CpuMitigationsExpanded { get { return Settings.LoadCached(CpuMitigationPolicy.ExpandedPreferenceKey, false); } }

        /// <summary>
        /// Windows 10 2004 or later on an Intel or AMD processor.
        /// </summary>
        internal static bool CpuMitigationsExpansionSupported() {
            try {
                using (RegistryKey cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    return CpuMitigationPolicy.Supports(Native.OsBuild(), cpu == null ? null : cpu.GetValue("VendorIdentifier") as string);
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// Identity of the running boot, or null when it cannot be read.
        /// </summary>
        internal static string Boot() {
            return BootSessionIdentity.Read();
        }

        internal static bool EnvironmentWorkClosing { get { return closing; } }

        /// <summary>
        /// Runs work on the single environment worker, in order. Refused (false) once closing.
        /// </summary>
        internal static bool QueueEnvironmentWork(Action item) {
            if (item == null) return false;
            lock (workGate) {
                if (closing) return false;
                work.Enqueue(item);
                if (worker == null) {
                    worker = new Thread(RunWork) { IsBackground = true, Name = "Pavise environment work" };
                    worker.Start();
                }
                Monitor.PulseAll(workGate);
            }
            return true;
        }

        /// <summary>
        /// Refuses new environment work, lets the queued work finish and waits up to timeoutMs for
        /// it. For the program's exit path.
        /// </summary>
        internal static bool CloseEnvironmentWork(int timeoutMs) {
            Thread running;
            lock (workGate) { closing = true; Monitor.PulseAll(workGate); running = worker; }
            return running == null || running.Join(timeoutMs);
        }

        private static void RunWork() {
            for (;;) {
                Action item;
                lock (workGate) {
                    while (work.Count == 0) {
                        if (closing) { worker = null; return; }
                        Monitor.Wait(workGate);
                    }
                    item = work.Dequeue();
                }
                try { item(); }
                catch (Exception error) { Logger.Warn("系统环境配置队列 | " + error.GetType().Name + " " + error.Message); }
            }
        }

        /// <summary>
        /// Saves the preference, then applies (on) or restores (off) the action's environment
        /// targets on the worker; done runs when that finished. False when the preference could
        /// not be saved or the worker refused the work.
        /// </summary>
        internal static bool SetEnvironment(string key, bool on, Action done) {
            if (string.IsNullOrEmpty(key) || done == null || closing) return false;
            if (!Settings.SaveDurable(key, on)) { Logger.Warn("系统环境偏好保存 | " + key); return false; }
            SetState(key, "working");
            bool queued = QueueEnvironmentWork(delegate {
                string state = on ? "failed" : "restore-failed";
                try {
                    lock (SystemConfigurationGate.Sync) {
                        string reason;
                        // VBS keeps the same policy/UEFI-lock boundary as its own switch.
                        if (key != VbsKey) state = on ? ApplyEnvironment(key) : RestoreEnvironment(key);
                        else if (on && !VbsTweak.CanConfigureForPreset(out reason)) { state = "unsupported"; Logger.Warn("AUTO [] " + Title(key) + " | unsupported | " + reason); }
                        else { ApplyVbs(on); state = State(key); }
                    }
                } catch (Exception error) {
                    Logger.Warn("AUTO [] " + Title(key) + " | " + state + " | " + PsRunner.NormalizeError(error.Message));
                } finally {
                    SetState(key, state);
                    Publish(key, state);
                    try { done(); } catch (Exception error) { Logger.Warn("系统环境完成 | " + error.Message); }
                }
            });
            if (!queued) SetState(key, "stopped");
            return queued;
        }

        /// <summary>
        /// The CPU mitigation action with the expanded (per-value) or the conservative policy.
        /// </summary>
        internal static bool SetCpuMitigations(bool on, Action done, bool expanded) {
            if (!Settings.SaveDurable(CpuMitigationPolicy.ExpandedPreferenceKey, expanded)) return false;
            return SetEnvironment(PerformanceActionCatalog.CpuMitigations, on, done);
        }

        /// <summary>
        /// Index 0 restores the original foreground quantum; any other index selects
        /// QuantumProfiles.Values[index] and applies it.
        /// </summary>
        internal static bool SetQuantumProfile(int index, Action done) {
            if (index < 0 || index >= QuantumProfiles.Values.Length) return false;
            if (index > 0 && !Settings.SaveStrDurable(QuantumProfiles.SettingKey, QuantumProfiles.Values[index].ToString(CultureInfo.InvariantCulture))) return false;
            return SetEnvironment(PerformanceActionCatalog.Quantum, index > 0, done);
        }

        /// <summary>
        /// Disables (true) or restores (false) VBS, memory integrity and the hypervisor launch;
        /// the caller has saved the preference. Sets the EnvVbsDisabledV1 state.
        /// </summary>
        internal static bool ApplyEnvironmentVbs(bool disable) {
            bool ok;
            try { ok = ApplyVbs(disable); }
            catch (Exception error) {
                Logger.Warn(Lang.T(disable ? "log.vbstweak.7" : "log.vbstweak.13") + error.GetType().Name);
                SetState(VbsKey, disable ? "failed" : "restore-failed");
                ok = false;
            }
            Publish(VbsKey, State(VbsKey));
            return ok;
        }

        private static string Title(string key) {
            PerformanceAction action = PerformanceActionCatalog.Find(key);
            return action == null ? key : action.Title;
        }

        private static void Publish(string key, string state) {
            string text = "AUTO [] " + Title(key) + " | " + Label(state);
            if (state == "failed" || state == "restore-failed" || state == "stopped") Logger.Warn(text);
            else Logger.Info(text);
        }

        /// <summary>
        /// Every target is admitted through ActionFailureStore and written through a receipt. The
        /// first failing target trips its isolation record and stops the pass; earlier targets stay
        /// applied until the preference is turned off.
        /// </summary>
        private static string ApplyEnvironment(string key) {
            // Complete reads the live-update result of this thread's own write only.
            if (key == PerformanceActionCatalog.Quantum) QuantumLiveUpdate.Begin();
            string[] targets = PerformanceActionBackend.EnvironmentTargets(key);
            if (targets.Length == 0) return "unsupported";
            foreach (string target in targets) {
                ActionFailureStore.BeginAutomaticCycle(key, target, RecoveryCycleSerial + "\napply");
                string reason;
                if (!ActionFailureStore.TryBeginApply(key, target, out reason)) {
                    Logger.Warn("AUTO [] " + Title(key) + " | stopped | " + reason);
                    return "stopped";
                }
                bool applied;
                try {
                    string wanted = PerformanceActionBackend.WantedRegistry(key, target, PerformanceActionBackend.Read(key, target));
                    applied = PerformanceActionBackend.Apply(key, target, wanted);
                } catch (Exception error) {
                    ActionFailureStore.Trip(key, target, PsRunner.NormalizeError(error.Message));
                    return "failed";
                }
                if (!applied) { ActionFailureStore.Trip(key, target, PerformanceActionBackend.ApplyFailureHint(key, target)); return "failed"; }
                if (!ActionFailureStore.CompleteApply(key, target)) return "failed";
            }
            return key == PerformanceActionCatalog.Quantum ? QuantumLiveUpdate.Complete(true, "pending-reboot") : "pending-reboot";
        }

        /// <summary>
        /// Restores the action's receipts newest first, each within the cycle's budget of three.
        /// </summary>
        private static string RestoreEnvironment(string key) {
            // "Restore original" also unwinds the legacy time-slice records, not only receipts.
            if (key == PerformanceActionCatalog.Quantum) {
                if (!QuantumRecovery.RestoreAll()) return "restore-failed";
                ActionFailureStore.CancelApply(key, QuantumRecovery.Target);
                return QuantumRecovery.LastWrote ? QuantumLiveUpdate.Complete(false, "restore-pending-reboot") : "off";
            }
            int restored;
            if (!RestoreReceipts(key, out restored)) return "restore-failed";
            if (restored == 0) return "off";
            return "restore-pending-reboot";
        }

        private static bool RestoreReceipts(string key, out int restored) {
            restored = 0;
            bool ok = true;
            List<PerformanceActionStore.Receipt> receipts = PerformanceActionStore.All();
            receipts.Reverse();
            foreach (PerformanceActionStore.Receipt receipt in receipts) {
                if (receipt.Id != key) continue;
                PerformanceActionStore.Receipt current = receipt;
                if (RestoreWithBudget(current, 3, delegate { return PerformanceActionBackend.Restore(current); })) {
                    ActionFailureStore.CancelApply(key, current.Target);
                    restored++;
                } else ok = false;
            }
            return ok;
        }

        /// <summary>
        /// Disable: record the hypervisor launch type, write both registry values to 0 through
        /// receipts, then turn the hypervisor launch off. Any failure rolls back what this pass
        /// changed. Restore: undo the receipts and put the recorded launch type back.
        /// </summary>
        private static bool ApplyVbs(bool disable) {
            if (!disable) return RestoreVbs();
            string original;
            if (!ReadHypervisorLaunch(out original)) { Logger.Warn(Lang.T("log.vbstweak.1")); SetState(VbsKey, "failed"); return false; }
            string snapshot = Settings.LoadStr(HypervisorSnapshotKey, "");
            bool fresh = snapshot.Length == 0;
            if (fresh && !Settings.SaveStrDurable(HypervisorSnapshotKey, original)) { Logger.Warn(Lang.T("log.vbstweak.5")); SetState(VbsKey, "failed"); return false; }
            foreach (string target in VbsTargets) {
                if (!PerformanceActionBackend.Apply(VbsKey, target, "d:0")) {
                    int ignored;
                    RestoreReceipts(VbsKey, out ignored);
                    if (fresh) Settings.TryRemove(HypervisorSnapshotKey, true);
                    Logger.Warn(Lang.T("log.vbstweak.2"));
                    SetState(VbsKey, "failed");
                    return false;
                }
            }
            if (!string.Equals(original, "Off", StringComparison.OrdinalIgnoreCase)) {
                int code = Bcdedit("/set {current} hypervisorlaunchtype off");
                if (code != 0) {
                    int ignored;
                    RestoreReceipts(VbsKey, out ignored);
                    if (fresh) Settings.TryRemove(HypervisorSnapshotKey, true);
                    Logger.Warn(Lang.T("log.vbstweak.3") + code.ToString(CultureInfo.InvariantCulture) + Lang.T("log.vbstweak.4"));
                    SetState(VbsKey, "failed");
                    return false;
                }
            }
            Logger.Info(Lang.T("log.vbstweak.6"));
            SetState(VbsKey, "pending-reboot");
            return true;
        }

        private static bool RestoreVbs() {
            int restored;
            if (!RestoreReceipts(VbsKey, out restored)) { Logger.Warn(Lang.T("log.vbstweak.13")); SetState(VbsKey, "restore-failed"); return false; }
            string snapshot = Settings.LoadStr(HypervisorSnapshotKey, "");
            if (snapshot.Length > 0) {
                string current;
                if (!ReadHypervisorLaunch(out current)) { Logger.Warn(Lang.T("log.vbstweak.13")); SetState(VbsKey, "restore-failed"); return false; }
                if (!string.Equals(current, snapshot, StringComparison.OrdinalIgnoreCase)) {
                    int code = Bcdedit(snapshot == "absent" ? "/deletevalue {current} hypervisorlaunchtype" : "/set {current} hypervisorlaunchtype " + snapshot);
                    if (code != 0) {
                        Logger.Warn(Lang.T("log.vbstweak.11") + code.ToString(CultureInfo.InvariantCulture) + Lang.T("log.vbstweak.12"));
                        SetState(VbsKey, "restore-failed");
                        return false;
                    }
                }
                if (!Settings.TryRemove(HypervisorSnapshotKey, true)) Logger.Warn(Lang.T("log.vbstweak.8"));
                Logger.Info(Lang.T("log.vbstweak.9") + snapshot);
            } else if (restored > 0) Logger.Info(Lang.T("log.vbstweak.10"));
            SetState(VbsKey, restored > 0 || snapshot.Length > 0 ? "restore-pending-reboot" : "off");
            return true;
        }

        /// <summary>
        /// The hypervisorlaunchtype of the current boot entry ("Auto", "Off", ...), or "absent".
        /// </summary>
        private static bool ReadHypervisorLaunch(out string value) {
            value = null;
            string output;
            if (Bcdedit("/enum {current}", out output) != 0) return false;
            Match match = Regex.Match(output, @"^\s*hypervisorlaunchtype\s+(\S+)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            value = match.Success ? match.Groups[1].Value : "absent";
            return true;
        }

        private static int Bcdedit(string arguments) {
            string ignored;
            return Bcdedit(arguments, out ignored);
        }

        /// <summary>
        /// Runs %SystemRoot%\System32\bcdedit.exe with a 15 s limit; -1 when it cannot start or
        /// was terminated.
        /// </summary>
        private static int Bcdedit(string arguments, out string output) {
            output = "";
            var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "bcdedit.exe"), arguments) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
            };
            try {
                using (Process process = Process.Start(info)) {
                    var read = process.StandardOutput.ReadToEndAsync();
                    if (!process.WaitForExit(15000)) {
                        try { process.Kill(); } catch (Exception) { }
                        Logger.Warn(Lang.T("log.vbstweak.14") + arguments);
                        return -1;
                    }
                    output = read.Result;
                    return process.ExitCode;
                }
            } catch (Exception error) when (error is System.ComponentModel.Win32Exception || error is InvalidOperationException || error is IOException) {
                return -1;
            }
        }
    }
}
