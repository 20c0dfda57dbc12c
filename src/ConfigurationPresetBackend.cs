/*
 * Reads, checks and writes the saved state behind configuration preset entries, mapping each entry
 * key to the settings it is stored under and to the tuning, privacy or game-mode call that changes
 * it. Reads turn stored settings into preset strings such as "0", "1", a choice token or a profile
 * number, and give null when a setting can't be loaded or holds unrecognised text. Inspect decides
 * whether an entry can apply on this machine, after first requiring elevation and a readable OS
 * build. Write routes asynchronous operations through Wait, checks the resulting state, and
 * withdraws an enable request that failed by asking for the off state. PendingVerification is
 * cleared at the start of each Write and set only on the game-mode path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PaviseApp
{
    internal sealed class ConfigurationPresetBackend : IConfigurationPresetBackend, IConfigurationPresetSnapshot, IConfigurationPresetWriteState
    {
        /// <summary>
        /// Used only by Write; when it is null, Write returns false before doing anything.
        /// </summary>
        private readonly GameMode gameMode;
        /// <summary>
        /// Keys of the performance bundle, in the order GroupValue reads them, ReadSavedExtra lists
        /// them and SetGroup writes them.
        /// </summary>
        private static readonly string[] bundle = new string[]
        {
            "EnvCpuMitigationsV1", "EnvNtfsLastAccessV1", "EnvAudioIdleV1", "EnvVbsDisabledV1"
        };
        internal ConfigurationPresetBackend(GameMode gameMode)
        {
            this.gameMode = gameMode;
        }
        /// <summary>
        /// True only after a Write whose game-mode save succeeded and asked for later verification.
        /// </summary>
        public bool PendingVerification { get; private set; }
        /// <summary>
        /// Succeeds only when the durable save reports success and an immediate read-back returns
        /// the same text, so a value that does not read back equal counts as a failure.
        /// </summary>
        public bool SaveIdentity(string value)
        {
            return Settings.SaveStrDurable("ConfigurationPresetIdentityV1", value) &&
                Settings.LoadStr("ConfigurationPresetIdentityV1", "") == value;
        }
        public string LoadIdentity()
        {
            return Settings.LoadStr("ConfigurationPresetIdentityV1", "");
        }
        /// <summary>
        /// A typed stored bool wins. Otherwise a missing string gives null, an empty one gives the
        /// fallback, "1"/"true" and "0"/"false" (any case) map to "1"/"0", and any other text such
        /// as "yes" gives null.
        /// </summary>
        private static string Boolean(string key, bool fallback)
        {
            bool stored;
            if (Settings.TryLoadStoredBool(key, out stored)) return stored ? "1" : "0";
            string raw;
            if (!Settings.TryLoadStr(key, out raw)) return null;
            if (string.IsNullOrEmpty(raw)) return fallback ? "1" : "0";
            if (raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase)) return "1";
            if (raw == "0" || raw.Equals("false", StringComparison.OrdinalIgnoreCase)) return "0";
            return null;
        }
        /// <summary>
        /// Gives "1" if any member reads "1" and "0" if all read "0"; a single unreadable member
        /// makes the whole result null. With no members it gives "0". Example: "0", "1", "0" gives
        /// "1".
        /// </summary>
        private static string GroupValue(IEnumerable<string> members)
        {
            bool any = false;
            foreach (string key in members)
            {
                string value = Boolean(key, false);
                if (value == null) return null;
                any |= value == "1";
            }
            return any ? "1" : "0";
        }
        public string Read(ConfigurationPresetEntry entry)
        {
            return ReadSavedValue(entry);
        }
        /// <summary>
        /// Special keys are tested before the catalog lookup. Privacy actions are checked before
        /// PolicyCatalog, so their values always come from the "PrivacySetting_" prefixed setting.
        /// </summary>
        private static string ReadSavedValue(ConfigurationPresetEntry entry)
        {
            string key = entry.Key;
            if (key == "BackgroundGovernanceMode")
            {
                string raw;
                if (!Settings.TryLoadStr(key, out raw)) return null;
                return BackgroundGovernancePolicy.Parse(raw).ToString(CultureInfo.InvariantCulture);
            }
            // Combines two stored flags into three states: conservative off gives "0" whatever the
            // expanded flag is; both on gives "1"; conservative on with expanded off gives
            // "legacy".
            if (key == "EnvCpuMitigationsV1")
            {
                string conservative = Boolean(key, false);
                string expanded = Boolean("EnvCpuMitigationsExpandedV1", false);
                if (conservative == null || expanded == null) return null;
                if (conservative == "0") return "0";
                return expanded == "1" ? "1" : "legacy";
            }
            // Both the enable flag and the selected-profile text must be loadable. Off gives "0";
            // on with empty text gives "38"; otherwise the text must parse and match a listed
            // profile.
            if (key == "EnvQuantumProfileV1")
            {
                string enabled = Boolean(key, false);
                string raw;
                if (enabled == null || !Settings.TryLoadStr("EnvQuantumSelectedProfileV1", out raw)) return null;
                if (enabled == "0") return "0";
                if (!string.IsNullOrEmpty(raw))
                {
                    int selected;
                    // An index of 0 (the first listed value) or -1 (not listed) both reject the
                    // stored text.
                    if (!int.TryParse(raw, out selected) || Array.IndexOf(QuantumProfiles.Values, selected) <= 0) return null;
                    return raw;
                }
                return "38";
            }
            if (key == "EnvPerformanceBundleV1") return GroupValue(bundle);
            if (key == "EnvStoragePowerGroupV1") return GroupValue(PerformanceTuning.StorageMembers());
            if (PrivacyControl.IsAction(key)) return Boolean("PrivacySetting_" + key, false);
            string strategy;
            if (key == "LabCpuIdleStrategyV1")
            {
                // Empty text becomes "default", which IsEnabled treats as off.
                if (!Settings.TryLoadStr(key, out strategy)) return null;
                return string.IsNullOrEmpty(strategy) ? "default" : strategy;
            }
            PolicyItem item = PolicyCatalog.ItemOf(key);
            // For choice policies an empty value falls back to the catalog default, and a stored
            // token must match one of the item's choices exactly, case included; anything else
            // reads as null.
            if (item != null && item.Kind == PolicyValueKind.Choice)
            {
                string choice;
                if (!Settings.TryLoadStr(key, out choice)) return null;
                if (string.IsNullOrEmpty(choice)) return item.Fallback;
                foreach (string token in item.Choices)
                    if (token == choice) return choice;
                return null;
            }
            // An empty stored value for the timer keys reads as whether the matching tweak
            // currently owns its state.
            if (key == "AutoTimerTick" || key == "AutoGlobalTimer")
                return Boolean(key, key == "AutoTimerTick" ? TimerTickTweak.OwnsState : GlobalTimerResTweak.OwnsState);
            // Remaining keys default to the catalog item's fallback when it is "1", or, with no
            // catalog item, to on only for "GameDvrOff".
            return Boolean(key, item != null ? item.Fallback == "1" : key == "GameDvrOff");
        }
        public string ExtraSnapshot()
        {
            return ReadSavedExtra();
        }
        /// <summary>
        /// Emits one "key=value" line per bundle member and then per storage member; a single
        /// unreadable member makes the whole result null rather than partial text.
        /// </summary>
        private static string ReadSavedExtra()
        {
            StringBuilder text = new StringBuilder();
            foreach (string key in bundle)
            {
                string value = Boolean(key, false);
                if (value == null) return null;
                text.Append(key).Append('=').Append(value).Append('\n');
            }
            foreach (string key in PerformanceTuning.StorageMembers())
            {
                string value = Boolean(key, false);
                if (value == null) return null;
                text.Append(key).Append('=').Append(value).Append('\n');
            }
            return text.ToString();
        }
        /// <summary>
        /// Builds one "key=value" line per catalog entry in catalog order, writing "?" for
        /// unreadable values, then appends the extra text or "?" when that is unreadable.
        /// </summary>
        internal static string SavedIdentityPhase()
        {
            StringBuilder text = new StringBuilder();
            foreach (ConfigurationPresetEntry entry in ConfigurationPresetCatalog.Entries)
            {
                string value = ReadSavedValue(entry);
                int quantum;
                // Re-renders the parsed quantum number, so text such as "038" is written as "38".
                if (entry.Key == "EnvQuantumProfileV1" && int.TryParse(value, out quantum)) value = quantum.ToString(CultureInfo.InvariantCulture);
                text.Append(entry.Key).Append('=').Append(value ?? "?").Append('\n');
            }
            return text.Append(ReadSavedExtra() ?? "?").ToString();
        }

        /// <summary>
        /// Maps a check to Yes, or to No carrying the localized reason.
        /// </summary>
        private static ConfigurationPresetAvailability Available(bool yes, string zh, string en)
        {
            return yes ? ConfigurationPresetAvailability.Yes() : ConfigurationPresetAvailability.No(PerformancePolicy.Text(zh, en));
        }
        /// <summary>
        /// True when the service's key exists under the local machine Services key; the opened key
        /// is disposed on return.
        /// </summary>
        private static bool ServiceExists(string name)
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                "SYSTEM\\CurrentControlSet\\Services\\" + name))
                return key != null;
        }
        /// <summary>
        /// True when any ready fixed drive is formatted NTFS. Errors from one drive are swallowed
        /// so the scan moves on to the next.
        /// </summary>
        private static bool NtfsAvailable()
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.IsReady && drive.DriveType == DriveType.Fixed && drive.DriveFormat == "NTFS") return true;
                }
                catch { }
            }
            return false;
        }
        private static bool RegistryAvailable(string path)
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
                return key != null;
        }
        /// <summary>
        /// Elevation and a positive OS build are required before any key-specific test; keys
        /// without a rule are available. Any exception becomes No with the exception type name
        /// appended.
        /// </summary>
        public ConfigurationPresetAvailability Inspect(ConfigurationPresetEntry entry)
        {
            try
            {
                if (!Native.IsElevated()) return ConfigurationPresetAvailability.No(PerformancePolicy.Text("需要管理员权限，未开启", "Administrator permission required; not enabled"));
                int build = Native.OsBuild();
                if (build <= 0) return ConfigurationPresetAvailability.No(PerformancePolicy.Text("系统版本无法核验", "OS version could not be verified"));
                string key = entry.Key;
                if (key == "NvMaxPerf") return NvSetting("pstate", "NVIDIA 电源策略接口不支持或无法读取", "NVIDIA power-policy setting unsupported or unreadable");
                if (key == "NvShaderCache") return NvSetting("shadercache", "NVIDIA 缓存接口不支持或无法读取", "NVIDIA shader-cache setting unsupported or unreadable");
                if (key == "NvLowLat") return NvSetting("prerender", "NVIDIA 低延迟接口不支持或无法读取", "NVIDIA low-latency setting unsupported or unreadable");
                // Builds below 19041 or from 20348 up pass; builds 19041 through 20347 are
                // rejected.
                if (key == "AutoGlobalTimer") return Available(build < 19041 || build >= 20348, "系统不支持全局计时器配置", "Global timer configuration is unsupported on this OS");
                // Blocked while a clock-repair receipt exists, even when the timer settings are
                // readable.
                if (key == "AutoTimerTick") return Available(!LaboratoryClockRepair.HasReceipt && TimerTickTweak.CanReadForPreset(), "计时配置不可读取或有待恢复的修复记录", "Timer settings unreadable or timer repair recovery pending");
                if (key == "GmMmcss") return Available(ServiceExists("MMCSS") && RegistryAvailable("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile\\Tasks\\Games"), "游戏多媒体调度配置不可用", "Game multimedia scheduling configuration unavailable");
                if (key == "GmPauseUpdate") return Available(ServiceExists("wuauserv"), "未找到 Windows 更新服务", "Windows Update service unavailable");
                if (key == "GmPauseDl") return Available(ServiceExists("DoSvc"), "未找到传递优化服务", "Delivery Optimization service unavailable");
                if (key == "AutoNtfsShortNamesV1") return Available(NtfsAvailable(), "未找到可核验的 NTFS 卷", "No verified NTFS volume available");
                if (key == "AutoGameMitigationsV1") return Available(build >= 16299, "系统不支持逐程序保护配置", "Per-image mitigation settings unsupported");
                if (key == "EnvCpuMitigationsV1") return Available(PerformanceTuning.CpuMitigationsExpansionSupported() && PerformanceActionBackend.EnvironmentTargets(entry.Key).Length > 0, "本机不支持 CPU 软件缓解配置", "CPU software-mitigation configuration unsupported");
                if (key == "EnvNtfsLastAccessV1" || key == "EnvAudioIdleV1") return Available(PerformanceActionBackend.EnvironmentTargets(entry.Key).Length > 0, "本机未找到支持的配置目标", "No supported configuration targets found");
                if (key == "EnvVbsDisabledV1")
                {
                    string reason;
                    return VbsTweak.CanConfigureForPreset(out reason) ? ConfigurationPresetAvailability.Yes() : ConfigurationPresetAvailability.No(reason);
                }
                if (key == "LabGpuClockMaxV1" || key == "LabGpuPowerMaxV1") return ConfigurationPresetAvailability.Yes();
                // Needs a non-empty active plan with status 1 and readable promote, scaling and
                // disable values; any one missing makes the entry unavailable.
                if (key == "LabCpuIdleStrategyV1")
                {
                    PowerPlan.NativeLaboratoryPower backend = new PowerPlan.NativeLaboratoryPower();
                    Guid plan = backend.ActivePlan();
                    return Available(plan != Guid.Empty && backend.PlanStatus(plan) == 1 &&
                        backend.Read(plan, LaboratoryPower.Promote).HasValue &&
                        backend.Read(plan, LaboratoryPower.Scaling).HasValue &&
                        backend.Read(plan, LaboratoryPower.Disable).HasValue,
                        "当前电源计划的 CPU 空闲参数不支持或无法读取",
                        "CPU idle parameters in the current power plan unsupported or unreadable");
                }
                if (key == "LabEppYieldV1")
                    return Available(LaboratoryEppEligibility.Current.Available,
                        "本机不适用 EPP 功耗让路", "EPP yielding is not applicable here");
                // Available only when the privacy plan is supported, not managed and has at least
                // one target. Otherwise the reason is the plan's note, then its unavailable
                // reason, then a generic text, or an eligibility message when no plan comes back.
                if (key == "EnvPrivacyNtfsMemoryV1" || key == "EnvPrivacyBackgroundGlobalV1")
                {
                    PrivacyPlan privacy = new PrivacyNativeBackend().Inspect(entry.Key, "");
                    return privacy != null && privacy.Supported && !privacy.Managed && privacy.Targets != null && privacy.Targets.Length > 0
                        ? ConfigurationPresetAvailability.Yes()
                        : ConfigurationPresetAvailability.No(PerformancePolicy.Text(
                            privacy != null ? (privacy.Note ?? privacy.UnavailableReason ?? "本机不适用") : "适用性无法核验",
                            privacy != null ? (privacy.Note ?? privacy.UnavailableReason ?? "Not applicable") : "Eligibility unavailable"));
                }
                if (key == "EnvPerformanceBundleV1") return ConfigurationPresetAvailability.Yes();
                // Available as soon as one storage member has a configuration target.
                if (key == "EnvStoragePowerGroupV1")
                {
                    foreach (string member in PerformanceTuning.StorageMembers())
                        if (PerformanceActionBackend.EnvironmentTargets(member).Length > 0) return ConfigurationPresetAvailability.Yes();
                    return ConfigurationPresetAvailability.No(PerformancePolicy.Text("未找到已登记 StorPort 的设备", "No registered StorPort devices found"));
                }
                return ConfigurationPresetAvailability.Yes();
            }
            catch (Exception ex)
            {
                return ConfigurationPresetAvailability.No(PerformancePolicy.Text("适用性检测失败：", "Eligibility check failed: ") + ex.GetType().Name);
            }
        }
        /// <summary>
        /// An empty problem text means the NVIDIA setting is usable; any other text is appended in
        /// parentheses to the reason.
        /// </summary>
        private static ConfigurationPresetAvailability NvSetting(string kind, string zh, string en)
        {
            string problem = NvApi.DwordSettingProblem(NvDrsTweaks.SettingIdOf(kind));
            return problem.Length == 0 ? ConfigurationPresetAvailability.Yes() : ConfigurationPresetAvailability.No(PerformancePolicy.Text(zh, en) + "(" + problem + ")");
        }
        /// <summary>
        /// States counted as failure. "working" is not among them; callers treat it separately when
        /// deciding whether to withdraw an enable.
        /// </summary>
        private static bool BadState(string state)
        {
            return state == "failed" || state == "restore-failed" || state == "stopped" || state == "unverified" || state == "unsupported";
        }
        /// <summary>
        /// Cancellation is checked once, before starting. Returns false if cancelled or if begin
        /// refuses the work; otherwise it blocks with no timeout until the callback runs. True
        /// means only that the operation finished, not that it succeeded, so callers inspect state
        /// afterwards.
        /// </summary>
        private static bool Wait(Func<Action, bool> begin, Func<bool> cancelled)
        {
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                if (cancelled != null && cancelled()) return false;
                if (!begin(delegate { done.Set(); })) return false;
                done.WaitOne();
                return true;
            }
        }
        /// <summary>
        /// Success needs the request accepted, a state outside BadState, and the cached setting
        /// equal to the request. With selectCpuScope the CPU-mitigation call is used, with
        /// expandedCpuScope choosing its scope.
        /// </summary>
        private static bool SetEnvironment(string key, bool on, Func<bool> cancelled, out string detail, bool selectCpuScope = false, bool expandedCpuScope = true)
        {
            bool accepted = Wait(delegate(Action done)
            {
                return selectCpuScope ? PerformanceTuning.SetCpuMitigations(on, done, expandedCpuScope) : PerformanceTuning.SetEnvironment(key, on, done);
            }, cancelled);
            string state = PerformanceTuning.State(key);
            detail = PerformanceTuning.Label(state);
            bool result = accepted && !BadState(state) && Settings.LoadCached(key, false) == on;
            // Only a failed enable whose state is not "working" is withdrawn. The off request
            // passes null for cancellation, so it runs even after the caller cancels, and its
            // outcome is appended to the detail.
            if (!result && on && state != "working")
            {
                bool restored = Wait(delegate(Action done) { return PerformanceTuning.SetEnvironment(key, false, done); }, null);
                detail += Settings.LoadCached(key, false) ? PerformancePolicy.Text("；启用请求撤回未完成", "; enable request withdrawal incomplete") : PerformancePolicy.Text("；已撤回启用请求", "; enable request withdrawn");
                if (!restored || BadState(PerformanceTuning.State(key))) detail += PerformancePolicy.Text("，恢复待处理", ", recovery remains pending");
            }
            return result;
        }
        /// <summary>
        /// Processes one member, the storage members, or the bundle, in order. A failure does not
        /// stop later members but clears ok; a cancellation between members ends the loop and
        /// replaces the detail.
        /// </summary>
        private static bool SetGroup(bool storage, bool on, Func<bool> cancelled, out string detail, string onlyMember = null)
        {
            bool ok = true;
            List<string> parts = new List<string>();
            string[] members = onlyMember != null ? new string[] { onlyMember } : (storage ? PerformanceTuning.StorageMembers().ToArray() : bundle);
            foreach (string key in members)
            {
                if (cancelled != null && cancelled()) { detail = PerformancePolicy.Text("后续设置已停止", "Further settings cancelled"); return false; }
                // Turning off always applies. VBS goes through its own branch, and other members
                // need at least one configuration target to be turned on.
                bool applicable = !on || key == "EnvVbsDisabledV1" || PerformanceActionBackend.EnvironmentTargets(key).Length > 0;
                string entryDetail;
                if (key == "EnvVbsDisabledV1")
                {
                    // Member choice does not bypass the same supported-process boundary used
                    // by the individual autostart action.
                    string skippedReason = "";
                    // When turning on is refused, requested stays false and the branch still saves
                    // and applies off.
                    bool requested = on && VbsTweak.CanConfigureForPreset(out skippedReason);
                    bool vbsResult = false;
                    // Keep the shutdown/cancellation decision and the native VBS call under one lock.
                    bool dispatched = Wait(delegate(Action done)
                    {
                        // The work runs on the environment queue. done is called in finally so
                        // Wait returns even if the save or apply throws.
                        return PerformanceTuning.QueueEnvironmentWork(delegate
                        {
                            try
                            {
                                lock (SystemConfigurationGate.Sync)
                                {
                                    if (cancelled == null || !cancelled())
                                    {
                                        // Nothing is saved or applied while environment work is
                                        // closing, and the apply runs only after a successful
                                        // durable save, so vbsResult stays false otherwise.
                                        if (!PerformanceTuning.EnvironmentWorkClosing &&
                                            Settings.SaveDurable(key, requested)) vbsResult =
                                                PerformanceTuning.ApplyEnvironmentVbs(requested);
                                    }
                                }
                            }
                            finally { done(); }
                        });
                    }, cancelled);
                    entryDetail = PerformanceTuning.Label(PerformanceTuning.State(key));
                    if (on && !requested) entryDetail = PerformancePolicy.Text("已跳过：", "Skipped: ") + skippedReason + "; " + entryDetail;
                    // Clears ok when the work was not queued or the apply returned false,
                    // including an apply of the off state.
                    ok &= dispatched && vbsResult != false;
                    // A dispatched enable that failed is withdrawn by saving and applying off
                    // under the same lock, without cancellation.
                    if (dispatched && !vbsResult && requested)
                    {
                        bool restored = false;
                        Wait(delegate(Action done)
                        {
                            return PerformanceTuning.QueueEnvironmentWork(delegate
                            {
                                try
                                {
                                    lock (SystemConfigurationGate.Sync)
                                    {
                                        if (Settings.SaveDurable(key, false)) restored = PerformanceTuning.ApplyEnvironmentVbs(false);
                                    }
                                }
                                finally { done(); }
                            });
                        }, null);
                        entryDetail += PerformancePolicy.Text("；已撤回启用请求", "; enable request withdrawn");
                        if (!restored) entryDetail += PerformancePolicy.Text("，恢复待处理", ", recovery remains pending");
                    }
                }
                else if (!applicable)
                {
                    // An inapplicable member is turned off, its result still counts toward ok, and
                    // its detail is replaced by the skipped message.
                    ok &= SetEnvironment(key, false, cancelled, out entryDetail, false, true);
                    entryDetail = PerformancePolicy.Text("不适用，已跳过", "Not applicable; skipped");
                }
                else ok &= SetEnvironment(key, on, cancelled, out entryDetail, false, true);
                // Members missing from the action catalog are labelled "VBS".
                parts.Add((PerformanceActionCatalog.Find(key) == null ? "VBS" : PerformanceActionCatalog.Find(key).Title) + ": " + entryDetail);
            }
            detail = string.Join("; ", parts.ToArray());
            return ok;
        }
        /// <summary>
        /// Routes by key to the CPU, group, environment, quantum or privacy paths; any other key
        /// goes to the game mode.
        /// </summary>
        public bool Write(ConfigurationPresetEntry entry, string value, Func<bool> cancelled, out string detail)
        {
            PendingVerification = false;
            detail = "";
            if (gameMode == null || (cancelled != null && cancelled())) return false;
            bool on = ConfigurationPresetEntry.IsEnabled(value);
            string key = entry.Key;
            if (key == "BackgroundGovernanceMode")
            {
                // Only "0" and "1" are accepted; other values return false with an empty detail.
                if (value != "0" && value != "1") return false;
                bool accepted = gameMode.TrySetBackgroundGovernanceMode(value == "1" ? BackgroundGovernancePolicy.Aggressive : BackgroundGovernancePolicy.Normal);
                detail = accepted ? PerformancePolicy.Text("后台治理档位已保存", "Background governance level saved") : PerformancePolicy.Text("后台治理档位未保存", "Background governance level was not saved");
                return accepted;
            }
            if (key == "EnvCpuMitigationsV1")
            {
                // For "legacy", an expanded configuration is first turned off in expanded scope,
                // then the conservative scope is turned on. IsEnabled treats "legacy" as on.
                if (value != "0" && value != "1" && value != "legacy") return false;
                if (value == "1" && !PerformanceTuning.CpuMitigationsExpansionSupported())
                { detail = PerformancePolicy.Text("本机不支持扩展 CPU 软件缓解配置", "Expanded CPU software-mitigation configuration unsupported"); return false; }
                if (value == "legacy" && PerformanceTuning.CpuMitigationsExpanded &&
                    !SetEnvironment(key, false, cancelled, out detail, true, true)) return false;
                return SetEnvironment(key, on, cancelled, out detail, true, value != "legacy");
            }
            if (key == "EnvPerformanceBundleV1" || key == "EnvStoragePowerGroupV1") return SetGroup(key == "EnvStoragePowerGroupV1", on, cancelled, out detail, null);
            // VBS on its own goes through SetGroup so it uses the same locked, cancellable path as
            // the bundle.
            if (key == "EnvVbsDisabledV1") return SetGroup(false, on, cancelled, out detail, key);
            if (key == "EnvNtfsLastAccessV1" || key == "EnvAudioIdleV1") return SetEnvironment(key, on, cancelled, out detail, false, true);
            if (key == "EnvQuantumProfileV1")
            {
                // Unlike SetEnvironment, success here does not compare the cached setting with the
                // request.
                bool accepted = Wait(delegate(Action done) { return PerformanceTuning.SetQuantumProfile(on ? 1 : 0, done); }, cancelled);
                string state = PerformanceTuning.State(key);
                detail = PerformanceTuning.Label(state);
                bool result = accepted && !BadState(state);
                if (!result && on && state != "working")
                {
                    bool restored = Wait(delegate(Action done) { return PerformanceTuning.SetQuantumProfile(0, done); }, null);
                    detail += Settings.LoadCached(key, false) ? PerformancePolicy.Text("；启用请求撤回未完成", "; enable request withdrawal incomplete") : PerformancePolicy.Text("；已撤回启用请求", "; enable request withdrawn");
                    if (!restored || BadState(PerformanceTuning.State(key))) detail += PerformancePolicy.Text("，恢复待处理", ", recovery remains pending");
                }
                return result;
            }
            if (PrivacyControl.IsAction(key))
            {
                bool accepted = Wait(delegate(Action done) { return PrivacyControl.Set(key, on, "", done); }, cancelled);
                PrivacyResult state = PrivacyControl.State(key);
                detail = state.Detail;
                // Success also needs the stored preference to match, no pending recovery when
                // turning off, and a state that is neither bad nor "managed".
                bool result = accepted && PrivacyControl.PreferenceEnabled(key) == on && (on || !state.HasRecovery) && !BadState(state.State) && state.State != "managed";
                // Withdrawal is skipped while the action is working or busy.
                if (!result && on && state.State != "working" && !state.Busy)
                {
                    bool restored = Wait(delegate(Action done) { return PrivacyControl.Set(key, false, "", done); }, null);
                    detail += PrivacyControl.PreferenceEnabled(key) ? PerformancePolicy.Text("；启用请求撤回未完成", "; enable request withdrawal incomplete") : PerformancePolicy.Text("；已撤回启用请求", "; enable request withdrawn");
                    if (!restored || PrivacyControl.State(key).HasRecovery) detail += PerformancePolicy.Text("，恢复待处理", ", recovery remains pending");
                }
                return result;
            }
            bool verify;
            // PendingVerification is set only when the game mode both saved the value and asked
            // for verification.
            bool saved = gameMode.ApplyConfigurationPresetPreference(key, value, out detail, out verify);
            PendingVerification = saved && verify;
            return saved;
        }
    }
}
