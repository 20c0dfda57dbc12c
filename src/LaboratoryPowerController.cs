/*
 * Keeps trial CPU power tweaks on the active power plan and can always undo them: the CPU idle
 * mode and an EPP yield to 48 for a verified game renderer. Update is the periodic entry point and
 * runs under the shared gate lock. Before it writes any setting, it records the setting's original
 * and wanted values in a persisted journal. Every undo path goes through RestoreCore, which reads
 * that journal back, writes the originals and clears the entries. A LaboratoryFailureBudget limits
 * retries of applies, restores and GPU sampling. Any restore failure sets recoveryPending, and the
 * next Update then finishes a full restore before doing anything else.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PaviseApp.Interop;

namespace PaviseApp
{
    /// <summary>
    /// Callers must supply a lock object that also guards any other code touching the same
    /// platform, because every public member locks on it.
    /// </summary>
    internal sealed class LaboratoryPowerController
    {
        readonly ILaboratoryPowerPlatform platform;
        readonly object gate;

        /// <summary>
        /// Stays false until the first full journal restore succeeds, so entries left in the
        /// journal from an earlier run are undone before any new write.
        /// </summary>
        bool initialized;
        /// <summary>
        /// Plan that idle and EPP values are applied to. Guid.Empty means no plan has been chosen
        /// yet, or Restore has cleared it.
        /// </summary>
        Guid plan;
        /// <summary>
        /// Always one of "default", "threshold" or "disabled" after NormalizeIdle.
        /// </summary>
        string idle = "default";
        /// <summary>
        /// Set when the idle setting failed or was changed externally, so no more idle writes
        /// happen until the mode changes or a new session begins.
        /// </summary>
        bool idleBlocked;
        /// <summary>
        /// Blocks further EPP sampling and yield attempts until the renderer changes, the EPP state
        /// is reset or a new session begins.
        /// </summary>
        bool eppBlocked;
        // A failed restore disables the session until recovery completes.
        bool recoveryPending;

        // Only a journaled renderer identity is eligible for EPP yield.
        int pid;
        /// <summary>
        /// Creation time of the renderer. Together with pid it is the identity that every sample
        /// and every EPP backoff key is bound to.
        /// </summary>
        long creation;

        /// <summary>
        /// Session id last accepted by the failure budget.
        /// </summary>
        internal long Session { get; private set; }

        internal bool RecoveryExhausted
        {
            // True once the shared "restore" key has used its budget of 3 failures.
            get { lock (gate) return failures.Exhausted("restore", 3); }
        }

        /// <summary>
        /// The counters are cleared only if the failure budget accepts the session. Clearing
        /// includes the per-session attempt count and the renderer identity.
        /// </summary>
        internal void BeginAutomaticCycle(long session)
        {
            lock (gate)
            {
                if (!failures.BeginSession(session)) return;
                Session = session;
                idleBlocked = false;
                eppBlocked = false;
                ResetEpp();
            }
        }
        /// <summary>
        /// Number of EPP 48 writes tried for this session. Once it reaches 3, a release from phase
        /// 2 ends all trials for the session.
        /// </summary>
        int attempts;

        /// <summary>
        /// 0 observes load before any write, 1 checks the effect of EPP 48 after it is written, and
        /// 2 holds the yield while watching for the bottleneck to change.
        /// </summary>
        int phase;
        /// <summary>
        /// Number of valid samples in the current averaging window. The three totals below are
        /// summed over this window.
        /// </summary>
        int samples;
        /// <summary>
        /// Consecutive phase 2 samples that call for giving the yield back.
        /// </summary>
        int releaseSamples;
        /// <summary>
        /// Earliest time, in platform ticks, for the next sample.
        /// </summary>
        long nextSample;
        long windowStart;
        /// <summary>
        /// Time of the last fully valid sample. MissingEppSample uses it to stop a yield after a
        /// 10-second gap.
        /// </summary>
        long lastGood;
        double gpuTotal;
        double cpuTotal;
        double wattsTotal;
        /// <summary>
        /// Mean GPU percent and CPU watts from the phase 0 window that led to the EPP write. Phase
        /// 1 checks its own means against these.
        /// </summary>
        double baselineGpu;
        double baselineWatts;
        /// <summary>
        /// The adapter identity is captured from the first valid sample. If a later unambiguous
        /// sample reports a different adapter, the trial stops.
        /// </summary>
        bool adapterKnown;
        int adapterHigh;
        uint adapterLow;
        uint adapterPhysical;
        /// <summary>
        /// State texts stay as these keys, and EnglishState maps them to English.
        /// </summary>
        string idleState = "等待对局";
        string eppState = "等待对局";
        /// <summary>
        /// Keyed retry budgets: "restore", "apply|…" and "gpu-sample|…".
        /// </summary>
        readonly LaboratoryFailureBudget failures = new LaboratoryFailureBudget();

        // Settings that must be returned to their original values during a
        // recovery.
        internal HashSet<Guid> OwnedSettings(Guid scheme)
        {
            lock (gate)
            {
                Journal journal;
                // Returns null when the journal cannot be read or is not authorized. Returns an
                // empty set when nothing is journaled or the owner is another scheme.
                if (!Load(out journal)) return null;
                var result = new HashSet<Guid>();
                if (journal.Values.Count == 0 || journal.Owner != scheme) return result;
                if (!JournalAuthorized(journal)) return null;
                foreach (var value in journal.Values) result.Add(value.Setting);
                return result;
            }
        }

        internal string State(string key)
        {
            lock (gate)
            {
                // Only this exact key selects the idle state. Any other key returns the EPP state.
                string value = key == "LabCpuIdleStrategyV1" ? idleState : eppState;
                return PerformancePolicy.Text(value, EnglishState(value));
            }
        }

        static string EnglishState(string value)
        {
            // Any text missing from this table falls back to the generic waiting message.
            switch (value)
            {
                case "等待对局": return "Waiting for a game session";
                case "操作失败，等待恢复": return "Operation failed; recovery is pending";
                case "恢复未完成": return "Recovery is pending";
                case "原设置已恢复，本次会话停止试探": return "Original settings restored; trials stopped for this session";
                case "需要交流供电和 Pavise 托管方案": return "Requires AC power and the Pavise managed plan";
                case "需要交流供电和可读取的当前电源方案": return "Requires AC power and an accessible current power plan";
                case "不适用：需要 Pavise 托管方案": return "Not applicable: requires the Pavise managed plan";
                case "跟随原电源策略": return "Following the original power policy";
                case "检测到外部修改，本次会话已让出": return "External modification detected; yielded for this session";
                case "设置不支持或应用失败": return "Setting is unsupported or could not be applied";
                case "已禁止 CPU 空闲": return "CPU idle has been disabled";
                case "已提高深层空闲门槛": return "Deep-idle promotion threshold has been raised";
                case "电源方案已包含禁止 CPU 空闲": return "The power plan already disables CPU idle";
                case "电源方案已包含提高深层空闲门槛": return "The power plan already includes raised deep-idle thresholds";
                case "已关闭": return "Off";
                case "不适用：需要笔记本及自主性能控制支持": return "Not applicable: requires a laptop and autonomous performance control";
                case "等待可验证的游戏渲染进程": return "Waiting for a verified game renderer";
                case "渲染进程身份失效，已停止试探": return "Renderer identity is no longer valid; trial stopped";
                case "渲染显卡发生变化，已停止试探": return "Rendering adapter changed; trial stopped";
                case "有效采样中断，已撤销让路": return "Valid samples stopped; EPP yield was reverted";
                case "采样暂缺，等待复核": return "Samples are temporarily unavailable; awaiting verification";
                case "等待 CPU 功耗和游戏 GPU 有效采样": return "Waiting for valid CPU package power and game GPU samples";
                case "GPU 采样失败，等待退避": return "GPU sampling failed; waiting for the retry cooldown";
                case "GPU 采样失败次数已用完，本次会话暂停采样": return "GPU sampling failure budget exhausted; sampling paused for this session";
                case "本次会话试探次数已用完": return "No more trials in this session";
                case "瓶颈变化，已归还 CPU 性能偏好": return "Bottleneck changed; original CPU performance preference restored";
                case "正在观察游戏负载": return "Observing game load";
                case "正在验证 EPP 48": return "Verifying EPP 48";
                case "观察中：尚未满足 GPU 重载、CPU 余量条件": return "Observing: GPU load or CPU headroom conditions are not met";
                case "当前 EPP 已达到或超过让路值": return "Current EPP already meets or exceeds the yield value";
                case "EPP 应用失败": return "EPP could not be applied";
                case "功耗或 GPU 占用验证未通过，已撤销让路": return "Power or GPU utilization verification failed; EPP yield reverted";
                case "功耗与 GPU 占用检查通过，持续监测（未验证帧率收益）": return "Power and GPU utilization checks passed; monitoring continues (FPS benefit unverified)";
                default: return "Waiting for policy state";
            }
        }

        internal LaboratoryPowerController(ILaboratoryPowerPlatform value, object sync)
        {
            platform = value;
            gate = sync;
        }

        internal void Update(bool wantEpp, string wantedIdle, int rendererPid, long rendererCreation)
        {
            // Any exception from the update is caught here, under the same lock.
            lock (gate) try
            {
                UpdateCore(wantEpp, NormalizeIdle(wantedIdle), rendererPid, rendererCreation);
            }
            catch
            {
                idleState = eppState = "操作失败，等待恢复";
                // Exceptions may come after one plan changed and before another;
                // restore every journaled owner, not only the newly selected plan.
                RestoreCore(null);
                // Both features stay blocked after the failure, so the next update does not write
                // again at once.
                idleBlocked = eppBlocked = true;
            }
        }

        static string NormalizeIdle(string value)
        {
            // Unknown values and null fall back to "default", which means no idle writes.
            return value == "threshold" || value == "disabled" ? value : "default";
        }

        /// <summary>
        /// The order is: finish a pending recovery, run the initial restore, check AC power and the
        /// plan, then the idle mode, then the EPP gates and sampling. Each failed restore returns
        /// early with the "pending recovery" state.
        /// </summary>
        void UpdateCore(bool wantEpp, string wantedIdle, int rendererPid, long rendererCreation)
        {
            // A failure between two writes must cause a complete journal restore,
            // not merely an in-memory retry against the selected plan.
            if (recoveryPending)
            {
                if (!RestoreCore(null))
                {
                    idleState = eppState = "恢复未完成"; return;
                }
                recoveryPending = false;
                // Passing false keeps the attempt count and the renderer identity. Together with
                // the blocks below, this stops further trials for this session.
                ResetEpp(false);
                idleBlocked = eppBlocked = true;
                idleState = eppState = "原设置已恢复，本次会话停止试探";
            }

            if (!initialized)
            {
                // Clears any journal entries left by a previous run before new values are written.
                if (!RestoreCore(null))
                {
                    idleState = eppState = "恢复未完成"; return;
                }
                initialized = true;
            }

            Guid scheme = ActiveIdlePlan();
            // On battery, or when the current plan cannot be read, everything owned is undone and
            // nothing is applied.
            if (!platform.OnAc || scheme == Guid.Empty)
            {
                bool restored = Restore();
                idleState = restored ? "需要交流供电和可读取的当前电源方案" : "恢复未完成";
                eppState = restored ? "需要交流供电和 Pavise 托管方案" : "恢复未完成";
                return;
            }
            // When the active plan has changed, the old plan's values must be restored before the
            // new plan is adopted. If that restore fails, the old plan is kept and the update
            // stops.
            if (plan != Guid.Empty && plan != scheme && !Restore()) return;
            plan = scheme;

            if (idle != wantedIdle)
            {
                // A mode change undoes both EPP and idle entries first, so the journal never mixes
                // values from two modes.
                if (!RestoreBeforeIdleChange()) return;
                idle = wantedIdle;
                idleBlocked = false;
            }

            bool idleIncluded;
            if (idle == "default") idleState = "跟随原电源策略";
            else if (!idleBlocked)
            {
                // A false result means the journal is unreadable, belongs to another plan, or a
                // journaled idle value no longer reads as its wanted value. In any of these cases
                // the controller yields for the session.
                if (!OwnedValuesMatch(false, out idleIncluded))
                {
                    if (!RestoreBeforeIdleChange()) return;
                    idleBlocked = true;
                    idleState = "检测到外部修改，本次会话已让出";
                }
                else if (!idleIncluded)
                {
                    var desired = new Dictionary<Guid, uint>();
                    // "disabled" writes only the Disable flag. "threshold" clears Disable, sets
                    // Promote to 100 and sets Scaling to 0.
                    if (idle == "disabled") desired[LaboratoryPower.Disable] = 1;
                    else
                    {
                        desired[LaboratoryPower.Disable] = 0;
                        desired[LaboratoryPower.Promote] = 100;
                        desired[LaboratoryPower.Scaling] = 0;
                    }
                    // idleIncluded comes back true when the plan already held every wanted value,
                    // so no write was needed.
                    bool applied = Apply(desired, out idleIncluded);
                    if (!applied)
                    {
                        idleBlocked = true;
                        idleState = "设置不支持或应用失败";
                    }
                    else idleState = idleIncluded
                        ? (idle == "disabled" ? "电源方案已包含禁止 CPU 空闲" : "电源方案已包含提高深层空闲门槛")
                        : (idle == "disabled" ? "已禁止 CPU 空闲" : "已提高深层空闲门槛");
                }
            }

            if (!wantEpp)
            {
                // Turning EPP off restores only the EPP entries and leaves the idle values in
                // place.
                bool eppRestored = RestoreCore(true);
                ResetEpp();
                eppBlocked = false;
                eppState = eppRestored ? "已关闭" : "恢复未完成";
                return;
            }
            // The EPP yield is allowed only while the managed plan is the same plan the idle
            // values were applied to.
            if (platform.ActiveManagedPlan() != plan)
            {
                bool eppRestored = RestoreCore(true);
                ResetEpp();
                eppState = eppRestored ? "不适用：需要 Pavise 托管方案" : "恢复未完成";
                return;
            }
            if (!platform.HasBattery || !platform.EppSupported(plan))
            {
                bool eppRestored = RestoreCore(true);
                ResetEpp();
                eppState = eppRestored ? "不适用：需要笔记本及自主性能控制支持" : "恢复未完成";
                return;
            }
            if (rendererPid <= 0 || rendererCreation <= 0)
            {
                bool eppRestored = RestoreCore(true);
                ResetEpp();
                eppState = eppRestored ? "等待可验证的游戏渲染进程" : "恢复未完成";
                return;
            }
            // A different renderer identity discards the journaled EPP values and every counter,
            // including attempts. The new identity is adopted only after that restore succeeds.
            if (pid != rendererPid || creation != rendererCreation)
            {
                if (!RestoreCore(true))
                {
                    eppState = "恢复未完成"; return;
                }
                ResetEpp();
                eppBlocked = false;
                pid = rendererPid;
                creation = rendererCreation;
            }
            if (eppBlocked) return;

            bool eppIncluded;
            // Someone else changed an owned EPP value, so the controller gives it back and stops
            // for the session.
            if (!OwnedValuesMatch(true, out eppIncluded))
            {
                RestoreCore(true);
                eppBlocked = true;
                eppState = "检测到外部修改，本次会话已让出";
                return;
            }

            long now = platform.Now;
            if (now < nextSample) return;
            // Samples are taken at most every 5 seconds. For example, with now = 100 s the next
            // sample is due at 105 s or later.
            nextSample = now + 5 * TimeSpan.TicksPerSecond;

            // The GPU failure budget is keyed by renderer identity, so its 3-failure count belongs
            // to that pid and creation pair.
            string gpuBackoff = "gpu-sample|" + pid.ToString(CultureInfo.InvariantCulture) + "|" +
                creation.ToString(CultureInfo.InvariantCulture);
            if (!failures.CanAttempt(gpuBackoff, now, 3))
            {
                MissingEppSample(now, failures.Exhausted(gpuBackoff, 3)
                    ? "GPU 采样失败次数已用完，本次会话暂停采样"
                    : "GPU 采样失败，等待退避");
                return;
            }
            LaboratoryPowerSample value = platform.Sample(pid, creation);
            // A null sample, or one whose identity no longer matches, ends the trial and restores
            // EPP.
            if (value == null || !value.IdentityValid)
            {
                StopEpp("渲染进程身份失效，已停止试探");
                return;
            }
            if (value.GpuSamplingFailed)
            {
                // The failure reason keeps the platform's detail text when one is given.
                failures.Failed(gpuBackoff, platform.Now, 3,
                    "EPP GPU采样" + (string.IsNullOrEmpty(value.GpuSamplingFailure)
                        ? "" : "；" + value.GpuSamplingFailure));
                MissingEppSample(platform.Now, failures.Exhausted(gpuBackoff, 3)
                    ? "GPU 采样失败次数已用完，本次会话暂停采样"
                    : "GPU 采样失败，等待退避");
                return;
            }
            // An adapter change stops the trial only when both the old and the new identity are
            // known and the sample is unambiguous.
            if (value.AdapterKnown && !value.Ambiguous && adapterKnown)
            {
                if (value.AdapterHigh != adapterHigh || value.AdapterLow != adapterLow ||
                    value.AdapterPhysical != adapterPhysical)
                {
                    StopEpp("渲染显卡发生变化，已停止试探");
                    return;
                }
            }
            // Usable samples need a known, unambiguous adapter, CPU and GPU percent in 0..100, and
            // CPU watts above 0 and at most 1000. NaN and infinity are rejected.
            if (!value.AdapterKnown || value.Ambiguous || !Valid(value.CpuPercent, 100) ||
                !Valid(value.GpuPercent, 100) || !Valid(value.CpuWatts, 1000) || value.CpuWatts <= 0)
            {
                MissingEppSample(now, "等待 CPU 功耗和游戏 GPU 有效采样");
                return;
            }

            if (!adapterKnown)
            {
                adapterKnown = true;
                adapterHigh = value.AdapterHigh;
                adapterLow = value.AdapterLow;
                adapterPhysical = value.AdapterPhysical;
            }
            lastGood = now;
            if (phase == 2)
            {
                // For example, samples at 80% CPU and then 70% GPU count 1 and then 2, and the
                // yield is released. A sample at 60% CPU and 95% GPU in between would reset the
                // count to 0.
                if (value.CpuPercent >= 75 || value.GpuPercent < 85) releaseSamples++;
                else releaseSamples = 0;
                if (releaseSamples >= 2)
                {
                    // A restore failure here blocks EPP, but phase 2 stays in place.
                    if (!RestoreCore(true))
                    {
                        eppBlocked = true;
                        eppState = "恢复未完成";
                        return;
                    }
                    phase = 0;
                    ResetWindow();
                    // After the third attempt, a release ends trials. Otherwise the window starts
                    // over in phase 0.
                    if (attempts >= 3)
                    {
                        eppBlocked = true;
                        eppState = "本次会话试探次数已用完";
                        return;
                    }
                    eppState = "瓶颈变化，已归还 CPU 性能偏好";
                }
                return;
            }

            if (windowStart == 0) windowStart = now;
            gpuTotal += value.GpuPercent;
            cpuTotal += value.CpuPercent;
            wattsTotal += value.CpuWatts;
            samples++;
            // A window needs at least 4 samples, plus 20 s in phase 0 or 15 s in phase 1. At a 5 s
            // spacing, phase 0 finishes on its fifth sample at 20 s and phase 1 on its fourth
            // sample at 15 s.
            if (samples < 4 || now - windowStart < TimeSpan.TicksPerSecond * (phase == 0 ? 20 : 15))
            {
                eppState = phase == 0 ? "正在观察游戏负载" : "正在验证 EPP 48";
                return;
            }

            double meanGpu = gpuTotal / samples;
            double meanCpu = cpuTotal / samples;
            double meanWatts = wattsTotal / samples;
            if (phase == 0)
            {
                // A yield needs a GPU-bound load: mean GPU at least 90% and mean CPU at most 65%.
                // Otherwise the window starts over.
                if (meanGpu < 90 || meanCpu > 65)
                {
                    ResetWindow();
                    eppState = "观察中：尚未满足 GPU 重载、CPU 余量条件";
                    return;
                }
                var desired = new Dictionary<Guid, uint>();
                var epp = platform.Read(plan, LaboratoryPower.Epp);
                // If EPP is unreadable or already 48 or higher, there is nothing to yield, and EPP
                // is blocked for the session.
                if (!epp.HasValue || epp.Value >= 48)
                {
                    eppBlocked = true;
                    eppState = "当前 EPP 已达到或超过让路值";
                    return;
                }
                desired[LaboratoryPower.Epp] = 48;
                var supplement = platform.Read(plan, LaboratoryPower.Epp1);
                // The secondary EPP setting is raised only if it is readable and below 48.
                if (supplement.HasValue && supplement.Value < 48) desired[LaboratoryPower.Epp1] = 48;
                // The attempt is counted before the write, so failed writes also use up the 3
                // tries.
                attempts++;
                if (!Apply(desired))
                {
                    StopEpp("EPP 应用失败");
                    return;
                }
                phase = 1;
                // These baselines come from the window that qualified for the yield.
                baselineGpu = meanGpu;
                baselineWatts = meanWatts;
                ResetWindow();
                eppState = "正在验证 EPP 48";
                return;
            }

            // The check passes only if power dropped by at least 3 W, GPU fell by no more than 3
            // points and CPU stayed at or below 75%. For example, with a baseline of 30 W and 92%,
            // a window at 26 W and 90% passes, but one at 28 W fails.
            if (baselineWatts - meanWatts < 3 || baselineGpu - meanGpu > 3 || meanCpu > 75)
                StopEpp("功耗或 GPU 占用验证未通过，已撤销让路");
            else
            {
                phase = 2;
                releaseSamples = 0;
                ResetWindow();
                eppState = "功耗与 GPU 占用检查通过，持续监测（未验证帧率收益）";
            }
        }

        static bool Valid(double value, double max)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 && value <= max;
        }

        /// <summary>
        /// In phase 0, any gap only resets the window. Once a yield exists, gaps are tolerated for
        /// less than 10 s after lastGood, and then the yield is undone.
        /// </summary>
        void MissingEppSample(long now, string waiting)
        {
            if (phase > 0 && now - lastGood >= TimeSpan.TicksPerSecond * 10)
            {
                StopEpp("有效采样中断，已撤销让路");
                return;
            }
            if (phase == 0) ResetWindow();
            eppState = phase > 0 ? "采样暂缺，等待复核" : waiting;
        }

        bool RestoreBeforeIdleChange()
        {
            // EPP entries are restored first, then idle entries. Both must succeed before the EPP
            // state, including attempts and identity, is cleared.
            if (!RestoreCore(true) || !RestoreCore(false))
            {
                idleState = eppState = "恢复未完成";
                return false;
            }
            ResetEpp();
            eppBlocked = false;
            return true;
        }

        void StopEpp(string reason)
        {
            // ResetEpp(false) keeps the attempts and renderer identity, so the same renderer stays
            // blocked.
            bool restored = RestoreCore(true);
            ResetEpp(false);
            eppBlocked = true;
            eppState = restored ? reason : "恢复未完成";
        }

        void ResetWindow()
        {
            windowStart = 0;
            samples = 0;
            gpuTotal = cpuTotal = wattsTotal = 0;
        }

        void ResetEpp(bool forgetSession = true)
        {
            phase = 0;
            releaseSamples = 0;
            nextSample = 0;
            lastGood = 0;
            // Only a full reset forgets the attempts and the renderer, which allows new trials.
            if (forgetSession) { attempts = 0; pid = 0; creation = 0; }
            adapterKnown = false;
            ResetWindow();
            // Also clears any sampling state the platform keeps.
            platform.ResetSampling();
        }

        /// <summary>
        /// Undoes everything, including after an exception. On failure it marks recovery as
        /// pending, so the next Update retries a full restore before anything else.
        /// </summary>
        internal bool Restore()
        {
            lock (gate)
            {
                bool restored;
                try { restored = RestoreCore(null); }
                catch { restored = false; }
                ResetEpp();
                plan = Guid.Empty;
                idle = "default";
                // After a successful restore the startup restore is not needed again. After a
                // failure, recoveryPending takes over that role.
                initialized = restored;
                recoveryPending = !restored;
                idleBlocked = eppBlocked = false;
                idleState = eppState = restored ? "等待对局" : "恢复未完成";
                return restored;
            }
        }

        static bool IsEpp(Guid setting)
        {
            return setting == LaboratoryPower.Epp || setting == LaboratoryPower.Epp1;
        }

        static bool IsKnown(Guid setting)
        {
            return IsEpp(setting) || setting == LaboratoryPower.Promote ||
                setting == LaboratoryPower.Scaling || setting == LaboratoryPower.Disable;
        }

        /// <summary>
        /// Disable and Scaling are flags limited to 0 or 1. The other known settings allow 0..100.
        /// </summary>
        static uint Limit(Guid setting)
        {
            return setting == LaboratoryPower.Disable || setting == LaboratoryPower.Scaling ? 1u : 100u;
        }

        Guid ActiveIdlePlan()
        {
            // The current plan is used when the platform exposes it. Otherwise the managed plan is
            // used.
            var current = platform as ILaboratoryCurrentPowerPlatform;
            return current == null ? platform.ActiveManagedPlan() : current.ActivePlan();
        }

        /// <summary>
        /// Only non-empty GUIDs are accepted, stored in the 32-digit "N" form so that different
        /// spellings of the same device compare equal.
        /// </summary>
        static bool NormalizeDevice(string value, out string normalized)
        {
            normalized = null;
            Guid parsed;
            if (!Guid.TryParse(value, out parsed) || parsed == Guid.Empty) return false;
            normalized = parsed.ToString("N");
            return true;
        }

        /// <summary>
        /// Returns true with an empty journal when the stored text is empty. Returns false for
        /// unreadable storage and for any malformed, unknown, duplicate or out-of-range entry, so a
        /// partly valid journal is never acted on.
        /// </summary>
        bool Load(out Journal journal)
        {
            journal = new Journal();
            string text;
            if (!platform.Load(out text)) return false;
            if (text == null) return false;
            if (text.Length == 0) return true;
            var parts = text.Split('|');
            string valuesText;
            if (parts.Length == 3 && parts[0] == "1")
            {
                journal.Legacy = true;
                if (!Guid.TryParse(parts[1], out journal.Owner)) return false;
                valuesText = parts[2];
            }
            else if (parts.Length == 4 && parts[0] == "2")
            {
                var current = platform as ILaboratoryCurrentPowerPlatform;
                string currentDevice;
                // Version 2 journals are accepted only on the device they were written for.
                if (current == null || !NormalizeDevice(current.DeviceIdentity, out currentDevice) ||
                    !NormalizeDevice(parts[1], out journal.Device) || journal.Device != currentDevice ||
                    !Guid.TryParse(parts[2], out journal.Owner)) return false;
                valuesText = parts[3];
            }
            else return false;
            if (journal.Owner == Guid.Empty) return false;
            var seen = new HashSet<Guid>();
            foreach (var item in valuesText.Split(';'))
            {
                var valueParts = item.Split(':');
                Guid setting;
                uint original, wanted;
                // Each entry has 3 fields in a legacy journal and 4 otherwise. NumberStyles.None
                // rejects signs, spaces and separators.
                if (valueParts.Length != (journal.Legacy ? 3 : 4) ||
                    !Guid.TryParse(valueParts[0], out setting) || !IsKnown(setting) || !seen.Add(setting) ||
                    !uint.TryParse(valueParts[1], NumberStyles.None, CultureInfo.InvariantCulture, out original) ||
                    !uint.TryParse(valueParts[2], NumberStyles.None, CultureInfo.InvariantCulture, out wanted) ||
                    original > Limit(setting) || wanted > Limit(setting)) return false;
                bool managedOnly = journal.Legacy || valueParts[3] == "m";
                if (!journal.Legacy && valueParts[3] != "m" && valueParts[3] != "c") return false;
                // EPP entries must be managed-only. A "c" flag on an EPP setting makes the whole
                // journal invalid.
                if (IsEpp(setting) && !managedOnly) return false;
                journal.Values.Add(new Value { Setting = setting, Original = original,
                    Wanted = wanted, ManagedOnly = managedOnly });
            }
            return journal.Values.Count > 0;
        }

        // Format: "2|device|owner|setting:original:wanted:m|c;...".
        // Legacy journals keep the "1|owner|setting:original:wanted;..." format.
        bool Save(Journal journal, List<Value> values)
        {
            var current = platform as ILaboratoryCurrentPowerPlatform;
            string device = null;
            // The device identity is needed only when entries are written. An empty list saves ""
            // and clears the journal.
            if (!journal.Legacy && values.Count > 0)
            {
                if (current == null || !NormalizeDevice(current.DeviceIdentity, out device) ||
                    (journal.Device != null && journal.Device != device)) return false;
            }
            if (!journal.Legacy && device != null) journal.Device = device;
            var parts = new List<string>();
            foreach (var value in values)
                parts.Add(value.Text + (journal.Legacy ? "" : value.ManagedOnly ? ":m" : ":c"));
            string text = parts.Count == 0 ? "" : journal.Legacy
                ? "1|" + journal.Owner.ToString("N") + "|" + string.Join(";", parts.ToArray())
                : "2|" + device + "|" + journal.Owner.ToString("N") + "|" + string.Join(";", parts.ToArray());
            if (!platform.Save(text)) return false;
            string verified;
            // The save counts only if reading the text back gives exactly what was written.
            return platform.Load(out verified) && verified == text;
        }

        bool JournalAuthorized(Journal journal)
        {
            // Legacy journals are checked by owner status. Version 2 journals also need a matching
            // device. Both kinds need status 1.
            if (journal.Legacy) return platform.OwnerStatus(journal.Owner) == 1;
            var current = platform as ILaboratoryCurrentPowerPlatform;
            string device;
            return current != null && NormalizeDevice(current.DeviceIdentity, out device) &&
                (journal.Device == null || journal.Device == device) &&
                current.PlanStatus(journal.Owner) == 1;
        }

        /// <summary>
        /// any tells whether the journal holds entries of the requested kind. The result is false
        /// if the journal is unreadable, belongs to another plan, or a managed entry lost its owner
        /// or drifted from its wanted value.
        /// </summary>
        bool OwnedValuesMatch(bool epp, out bool any)
        {
            any = false;
            Journal journal;
            if (!Load(out journal) || (journal.Values.Count != 0 && journal.Owner != plan)) return false;
            foreach (var value in journal.Values)
                if (IsEpp(value.Setting) == epp)
                {
                    any = true;
                    if ((value.ManagedOnly && platform.OwnerStatus(journal.Owner) != 1) ||
                        platform.Read(journal.Owner, value.Setting) != value.Wanted) return false;
                }
            return true;
        }

        bool Apply(Dictionary<Guid, uint> requested)
        {
            bool included;
            return Apply(requested, out included);
        }

        bool Apply(Dictionary<Guid, uint> requested, out bool included)
        {
            var keys = new List<string>();
            bool hasEpp = false;
            foreach (var item in requested)
            {
                // Keys are sorted so that the same request always builds the same backoff key. EPP
                // requests also include the renderer identity.
                keys.Add(item.Key.ToString("N") + ":" + item.Value.ToString(CultureInfo.InvariantCulture));
                hasEpp |= IsEpp(item.Key);
            }
            keys.Sort(StringComparer.Ordinal);
            string backoff = "apply|" + plan.ToString("N") + (hasEpp
                ? "|" + pid + "|" + creation : "") + "|" + string.Join(";", keys.ToArray());
            included = false;
            // Each distinct request gets one attempt from the budget. The finally block records a
            // failure for false results and for exceptions.
            if (!failures.CanAttempt(backoff, platform.Now, 1)) return false;
            bool saved = false;
            try { saved = ApplyCore(requested, out included); return saved; }
            finally { if (!saved) failures.Failed(backoff, platform.Now, 1, "power"); }
        }

        /// <summary>
        /// New entries are saved to the journal before any write, so a failure at any later point
        /// leaves values that RestoreCore can undo.
        /// </summary>
        bool ApplyCore(Dictionary<Guid, uint> requested, out bool included)
        {
            included = true;
            Journal journal;
            // Values are never added to a journal owned by another plan.
            if (!Load(out journal) || (journal.Values.Count > 0 && journal.Owner != plan)) return false;
            if (journal.Values.Count == 0)
            {
                // A fresh journal is legacy only when the platform cannot report the current plan
                // and device.
                journal.Owner = plan; journal.Legacy = !(platform is ILaboratoryCurrentPowerPlatform);
            }
            if (!JournalAuthorized(journal)) return false;
            var values = journal.Values;
            var added = new List<Value>();
            foreach (var item in requested)
            {
                var current = platform.Read(plan, item.Key);
                if (!current.HasValue || current.Value > Limit(item.Key) || item.Value > Limit(item.Key)) return false;
                if (current.Value != item.Value) included = false;
                // An EPP value that already equals its target is left unjournaled, so restores
                // will not touch it. Idle values are journaled even when they already match.
                if (current.Value == item.Value && IsEpp(item.Key)) continue;
                // A setting that is already journaled is never recorded twice, because that would
                // overwrite its original.
                foreach (var value in values) if (value.Setting == item.Key) return false;
                var newValue = new Value {
                    Setting = item.Key, Original = current.Value, Wanted = item.Value,
                    ManagedOnly = journal.Legacy || IsEpp(item.Key) };
                added.Add(newValue); values.Add(newValue);
            }
            if (added.Count == 0) return true;
            if (!Save(journal, values)) return false;

            bool complete = true;
            foreach (var value in added)
            {
                // Before each write, the plan, AC power, authorization and the unchanged original
                // value are checked again. After the write, the value is read back. Any mismatch
                // stops the loop.
                if (ActiveIdlePlan() != plan || !platform.OnAc ||
                    !JournalAuthorized(journal) ||
                    (value.ManagedOnly && (platform.ActiveManagedPlan() != plan ||
                        platform.OwnerStatus(plan) != 1)) ||
                    platform.Read(plan, value.Setting) != value.Original ||
                    (value.Original != value.Wanted && !platform.Write(plan, value.Setting, value.Wanted)) ||
                    platform.Read(plan, value.Setting) != value.Wanted)
                {
                    complete = false; break;
                }
            }
            if (complete) complete &= platform.Flush(plan);
            // The rollback kind is taken from the first added setting.
            if (!complete) RestoreCore(IsEpp(added[0].Setting));
            return complete;
        }

        bool RestoreCore(bool? epp)
        {
            // Restores share one budget of 3 failures. When it is used up, recovery is reported
            // and left pending without touching the journal.
            if (!failures.CanAttempt("restore", platform.Now, 3))
            {
                recoveryPending = true;
                failures.ReportRecovery("restore", 3);
                return false;
            }
            bool restored = false;
            try
            {
                restored = RestoreJournal(epp);
                Journal journal;
                // The budget is marked neutral only after the journal is fully empty.
                if (restored && Load(out journal) && journal.Values.Count == 0)
                    failures.Neutral("restore");
                return restored;
            }
            finally
            {
                if (!restored)
                {
                    recoveryPending = true;
                    failures.Failed("restore", platform.Now, 3, "power");
                    failures.ReportRecovery("restore", 3);
                }
            }
        }

        bool RestoreJournal(bool? epp)
        {
            Journal journal;
            if (!Load(out journal)) return false;
            var values = journal.Values;
            var owner = journal.Owner;
            if (values.Count == 0) return true;
            var current = platform as ILaboratoryCurrentPowerPlatform;
            // Status 0 is treated as the owner being gone, so the journal is simply cleared. Any
            // status other than 0 or 1 makes the restore fail.
            int status = journal.Legacy ? platform.OwnerStatus(owner) :
                current.PlanStatus(owner);
            if (status == 0) return Save(journal, new List<Value>());
            if (status != 1) return false;
            var remaining = new List<Value>();
            bool changed = false, allRestored = true;
            bool sawOwned = false;
            foreach (var value in values)
            {
                // With epp set, only entries of that kind are restored, and the rest are carried
                // over unchanged.
                if (epp.HasValue && IsEpp(value.Setting) != epp.Value) { remaining.Add(value); continue; }
                sawOwned = true;
                if (value.ManagedOnly && platform.OwnerStatus(owner) != 1)
                {
                    remaining.Add(value); allRestored = false; continue;
                }
                if (!JournalAuthorized(journal)) { remaining.Add(value); allRestored = false; continue; }
                var actual = platform.Read(owner, value.Setting);
                if (!actual.HasValue) { remaining.Add(value); allRestored = false; continue; }
                // The original is written back only while the value still equals the wanted one.
                // Values that someone else changed are dropped from the journal without writing.
                if (actual.Value != value.Original && actual.Value == value.Wanted)
                {
                    changed = true;
                    if (!platform.Write(owner, value.Setting, value.Original) ||
                        platform.Read(owner, value.Setting) != value.Original)
                    { remaining.Add(value); allRestored = false; }
                }
            }
            // If nothing of the requested kind was journaled, the journal is left as it is.
            if (!sawOwned) return true;
            if ((changed || sawOwned) && !platform.Flush(owner)) return false;
            // Entries that could not be restored stay in the saved journal, so a later restore
            // retries them.
            return Save(journal, remaining) && allRestored;
        }

        /// <summary>
        /// One journaled setting. Original is restored only while the plan still holds Wanted.
        /// </summary>
        sealed class Value
        {
            internal Guid Setting;
            internal uint Original;
            internal uint Wanted;
            internal bool ManagedOnly;
            /// <summary>
            /// Gives "setting:original:wanted" with the setting in the "N" form. Save appends the
            /// ":m" or ":c" flag for version 2.
            /// </summary>
            internal string Text { get {
                return Setting.ToString("N") + ":" + Original.ToString(CultureInfo.InvariantCulture) +
                    ":" + Wanted.ToString(CultureInfo.InvariantCulture); } }
        }

        sealed class Journal
        {
            /// <summary>
            /// Plan that owns every entry. Device stays null for legacy journals and for version 2
            /// journals with no entries.
            /// </summary>
            internal Guid Owner;
            internal string Device;
            internal bool Legacy;
            internal List<Value> Values = new List<Value>();
        }
    }
}
