using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;

namespace PaviseApp
{
    /// <summary>
    /// The match power-plan choice ("PowerPlanChoice": "off", "managed" or an existing plan's
    /// GUID) and the power-plan backend of the laboratory controller.
    /// </summary>
    internal static class PowerPlan
    {
        internal const string ChoiceKey = "PowerPlanChoice";

        /// <summary>
        /// Handhelds leave power to the system and the vendor software, whatever is saved.
        /// </summary>
        internal static bool HandheldBypass { get { return GamingHandheldDetection.Detected; } }

        internal static string EffectivePlanId
        {
            get
            {
                if (HandheldBypass) return "off";
                string choice = Settings.LoadStr(ChoiceKey, "managed");
                Guid plan;
                if (choice == "off" || choice == "managed") return choice;
                return Guid.TryParse(choice, out plan) && plan != Guid.Empty ? plan.ToString("D") : "managed";
            }
        }

        internal static bool NoSwitchSelected { get { return EffectivePlanId == "off"; } }

        /// <summary>"previous,applied" of the plan a match switched to, until it is restored (a recovery record).</summary>
        internal const string ReceiptKey = "PrevPowerPlan";
        internal static IManagedPowerPlans Plans = new NativeManagedPowerPlans();
        internal static Func<Guid> ReadActive = Native.ActivePowerScheme;
        internal static Func<Guid, bool> SetActive = Native.SetActivePowerScheme;

        internal const string CreationKey = "ManagedPresetCreationV1";
        static readonly Guid Balanced = new Guid("381b4222-f694-41f0-9685-ff5bb260df2e");
        internal static Func<ManagedPowerHardwareFacts> ReadFacts = ManagedPowerPreset.ReadFacts;

        /// <summary>
        /// Match start: activates the chosen existing plan or the managed plan, with the previous
        /// one saved first. Null when nothing is to be switched ("off", a handheld, no managed
        /// preset fits the machine, or the plan is already active); false when the managed plan
        /// could not be made, or the plan could not be activated and verified.
        /// </summary>
        internal static bool? ActivateMatchPlan()
        {
            Guid plan, previous;
            string id = EffectivePlanId;
            Guid? managed = id == "managed" ? ManagedPlan() : null;
            if (managed == Guid.Empty) return false;
            if (managed.HasValue) plan = managed.Value;
            else if (!Guid.TryParse(id, out plan)) return null;
            if (!RestoreMatchPlan() || (previous = ReadActive()) == Guid.Empty) return false;
            if (previous == plan) return null;
            if (!Plans.Exists(plan) || !Settings.SaveStrDurable(ReceiptKey, previous.ToString("D") + "," + plan.ToString("D"))) return false;
            if (SetActive(plan) && ReadActive() == plan)
            {
                Logger.Info("POWER event=activation-verified plan=" + plan.ToString("D"));
                return true;
            }
            RestoreMatchPlan();
            return false;
        }

        /// <summary>
        /// The program's own plan for the preset the hardware facts select: the plan recorded under
        /// CreationKey while it carries that preset's managed name, else a named copy of the base
        /// ChooseBase picks (the active or saved previous plan for the legacy preset, the balanced
        /// template for a desktop preset), after deleting an owned plan of another preset. Every
        /// preset value the plan has is written and read back. Null when no preset fits; Guid.Empty
        /// when the plan could not be made or a value did not verify.
        /// </summary>
        internal static Guid? ManagedPlan()
        {
            ManagedPowerPresetSelection s = ManagedPowerPreset.Select(ReadFacts());
            if (s.Preset == null) return null;
            Guid plan, previous;
            if (!Guid.TryParse(Settings.LoadStr(CreationKey, "").Split(',')[0], out plan) || !ManagedPowerPlanPolicy.HasManagedName(Plans.Name(plan), s.Preset.Id))
            {
                if (plan != Guid.Empty && Plans.IsOwned(plan) && Plans.Delete(plan)) Logger.Info(Lang.T("log.powerplan.15") + plan.ToString("D"));
                Guid.TryParse(Settings.LoadStr(ReceiptKey, "").Split(',')[0], out previous);
                Guid source = s.PreferOem ? ManagedPowerPlanPolicy.ChooseBase(ReadActive(), previous, Balanced, Plans) : ManagedPowerPlanPolicy.ChooseBase(null, Guid.Empty, Balanced, Plans);
                if (source == Guid.Empty || (plan = Plans.Create(source, Lang.T("t.powerplan.2") + s.Preset.Id)) == Guid.Empty
                    || !Settings.SaveStrDurable(CreationKey, plan.ToString("D") + "," + s.Preset.Id)) return Guid.Empty;
            }
            int written = 0, unsupported = 0, failed = 0;
            foreach (ManagedPowerPresetValue v in s.Preset.Values)
            {
                if (s.PreserveParking && (v.Setting == new Guid(ManagedPowerPreset.MinCores) || v.Setting == new Guid(ManagedPowerPreset.MinCores1))) continue;
                foreach (bool ac in new[] { true, false })
                {
                    uint? value = ac ? v.Ac : v.Dc;
                    if (!value.HasValue) continue;
                    if (!Plans.Read(plan, v.Sub, v.Setting, ac).HasValue) unsupported++;
                    else if (ManagedPowerPlanPolicy.WriteVerified(Plans, plan, v.Sub, v.Setting, ac, value.Value)) written++;
                    else failed++;
                }
            }
            Logger.Info(Lang.T("log.powerplanschemes.37") + plan.ToString("D") + Lang.T("log.powerplanschemes.40") + s.Reason + Lang.T("log.powerplanschemes.41") + written + Lang.T("log.powerplanschemes.44")
                + (s.PreserveParking ? Lang.T("log.powerplanschemes.42") : "") + (unsupported > 0 ? Lang.T("log.powerplanschemes.43") + unsupported + Lang.T("log.powerplanschemes.44") : ""));
            if (failed == 0) return plan;
            Logger.Warn(Lang.T("log.powerplanschemes.35") + failed + Lang.T("log.powerplanschemes.36"));
            return Guid.Empty;
        }

        /// <summary>
        /// Match end and start-up: puts back the saved previous plan while the plan a match
        /// applied is still active; a plan changed since, or a previous plan that no longer
        /// exists, is left alone. True when no receipt is left.
        /// </summary>
        internal static bool RestoreMatchPlan()
        {
            string[] receipt = Settings.LoadStr(ReceiptKey, "").Split(',');
            Guid previous, applied;
            if (receipt.Length == 2 && Guid.TryParse(receipt[0], out previous) && Guid.TryParse(receipt[1], out applied))
            {
                Guid active = ReadActive();
                if (active == Guid.Empty) return false;
                if (active == applied && Plans.Exists(previous) && !(SetActive(previous) && ReadActive() == previous)) return false;
            }
            return Settings.TryRemove(ReceiptKey, true);
        }

        /// <summary>
        /// The plans through the powrprof members of Native: a plan exists when its name reads,
        /// and is owned when it carries the managed plan's name.
        /// </summary>
        internal sealed class NativeManagedPowerPlans : IManagedPowerPlans
        {
            public bool Exists(Guid scheme) { return Name(scheme) != null; }

            public bool IsOwned(Guid scheme)
            {
                string name = Name(scheme);
                return name != null && (name.StartsWith("由软件调度 ", StringComparison.Ordinal) || name.StartsWith("Scheduled by Pavise ", StringComparison.Ordinal));
            }

            public uint? Read(Guid scheme, Guid sub, Guid setting, bool ac) { return Native.ReadPowerValue(scheme, sub, setting, ac); }
            public bool Write(Guid scheme, Guid sub, Guid setting, bool ac, uint value) { return Native.WritePowerValue(scheme, sub, setting, ac, value); }
            public string Name(Guid scheme) { bool gone; return Native.PowerSchemeName(scheme, out gone); }
            public bool Delete(Guid scheme) { return Native.DeletePowerScheme(scheme); }

            /// <summary>A copy that cannot be named is deleted again.</summary>
            public Guid Create(Guid source, string name)
            {
                Guid plan = Native.DuplicatePowerScheme(source);
                if (plan == Guid.Empty || Native.WritePowerSchemeName(plan, name)) return plan;
                Native.DeletePowerScheme(plan);
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Power plans through powrprof (AC values of the processor sub-group), the journal in
        /// Settings, and renderer samples from the "GPU Engine", "Processor Information" and
        /// "Energy Meter" performance counters. OwnerStatus 1 means the plan exists and carries
        /// the managed plan's name.
        /// </summary>
        internal sealed class NativeLaboratoryPower : ILaboratoryCurrentPowerPlatform
        {
            static readonly Guid Autonomous = new Guid("8baa4a8a-14c6-4451-8e8b-14bdbd197537");
            PerformanceCounter cpu, watts;
            readonly Dictionary<string, PerformanceCounter> engines = new Dictionary<string, PerformanceCounter>(StringComparer.OrdinalIgnoreCase);
            int sampledPid;

            public long Now { get { return DateTime.UtcNow.Ticks; } }
            public bool OnAc { get { return Native.ConfirmedAcPower(); } }
            public bool HasBattery { get { return Native.HasSystemBattery(); } }

            public string DeviceIdentity
            {
                get
                {
                    try
                    {
                        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                            return key == null ? null : key.GetValue("MachineGuid") as string;
                    }
                    catch (Exception) { return null; }
                }
            }

            public Guid ActivePlan() { return Native.ActivePowerScheme(); }

            public Guid ActiveManagedPlan()
            {
                Guid plan = ActivePlan();
                return plan != Guid.Empty && OwnerStatus(plan) == 1 ? plan : Guid.Empty;
            }

            public int PlanStatus(Guid plan)
            {
                bool gone; string name = Native.PowerSchemeName(plan, out gone);
                return name != null ? 1 : gone ? 0 : -1;
            }

            public int OwnerStatus(Guid plan)
            {
                bool gone; string name = Native.PowerSchemeName(plan, out gone);
                if (name == null) return gone ? 0 : -1;
                // The managed plan is named "<t.powerplan.2 in either language><signature>".
                foreach (string prefix in new[] { "由软件调度 ", "Scheduled by Pavise " })
                    if (name.Length > prefix.Length && name.StartsWith(prefix, StringComparison.Ordinal)) return 1;
                return -1;
            }

            public bool EppSupported(Guid plan)
            {
                // EPP only steers the processor under autonomous (hardware-controlled) performance.
                return Read(plan, LaboratoryPower.Epp).HasValue && Native.ReadPowerValue(plan, LaboratoryPower.Processor, Autonomous, true) == 1;
            }

            public uint? Read(Guid plan, Guid setting) { return Native.ReadPowerValue(plan, LaboratoryPower.Processor, setting, true); }
            public bool Write(Guid plan, Guid setting, uint value) { return Native.WritePowerValue(plan, LaboratoryPower.Processor, setting, true, value); }

            /// <summary>
            /// Values written to the active plan take effect when it is applied again; an inactive
            /// plan keeps them until it is activated.
            /// </summary>
            public bool Flush(Guid plan) { return ActivePlan() != plan || Native.SetActivePowerScheme(plan); }

            public bool Load(out string journal) { return Settings.TryLoadStr(LaboratoryPower.JournalKey, out journal); }
            public bool Save(string journal) { return Settings.SaveStrDurable(LaboratoryPower.JournalKey, journal ?? ""); }

            public void ResetSampling()
            {
                foreach (PerformanceCounter counter in engines.Values) counter.Dispose();
                engines.Clear();
                if (cpu != null) { cpu.Dispose(); cpu = null; }
                if (watts != null) { watts.Dispose(); watts = null; }
                sampledPid = 0;
            }

            public LaboratoryPowerSample Sample(int pid, long creation)
            {
                var sample = new LaboratoryPowerSample();
                IntPtr process = Native.OpenProcess(Native.QueryLimitedInformation, false, pid);
                if (process == IntPtr.Zero) return sample;
                try { sample.IdentityValid = Native.QueryProcessIdentityState(process, creation) == Native.IdentityMatch; }
                finally { Native.CloseHandle(process); }
                if (!sample.IdentityValid) return sample;
                if (sampledPid != pid) ResetSampling();
                sampledPid = pid;
                try
                {
                    if (cpu == null) cpu = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total", true);
                    sample.CpuPercent = Math.Min(100, cpu.NextValue());
                    if (watts == null) watts = new PerformanceCounter("Energy Meter", "Power", "_rapl_package0_pkg", true);
                    // The counter reports milliwatts.
                    sample.CpuWatts = watts.NextValue() / 1000.0;
                }
                catch (Exception) { sample.CpuPercent = sample.CpuWatts = double.NaN; }
                try { SampleGpu(pid, sample); }
                catch (Exception ex) { sample.GpuSamplingFailed = true; sample.GpuSamplingFailure = ex.GetType().Name; }
                return sample;
            }

            /// <summary>
            /// Sums the 3D engines of the renderer per adapter ("pid_P_luid_0xH_0xL_phys_N_..."). A
            /// renderer busy on more than one adapter is ambiguous.
            /// </summary>
            void SampleGpu(int pid, LaboratoryPowerSample sample)
            {
                string prefix = "pid_" + pid.ToString(CultureInfo.InvariantCulture) + "_";
                var totals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (string instance in new PerformanceCounterCategory("GPU Engine").GetInstanceNames())
                {
                    if (!instance.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !instance.EndsWith("_engtype_3D", StringComparison.OrdinalIgnoreCase)) continue;
                    int at = instance.IndexOf("_eng_", StringComparison.OrdinalIgnoreCase);
                    if (at < 0) continue;
                    PerformanceCounter counter;
                    if (!engines.TryGetValue(instance, out counter))
                        engines[instance] = counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", instance, true);
                    string adapter = instance.Substring(prefix.Length, at - prefix.Length);
                    double value; totals.TryGetValue(adapter, out value);
                    totals[adapter] = value + counter.NextValue();
                }
                string busiest = null; int busy = 0;
                foreach (KeyValuePair<string, double> item in totals)
                {
                    if (item.Value > 0) busy++;
                    if (busiest == null || item.Value > totals[busiest]) busiest = item.Key;
                }
                if (busiest == null) return;
                sample.Ambiguous = busy > 1;
                sample.GpuPercent = Math.Min(100, totals[busiest]);
                // "luid_0x00000000_0x0000C3F1_phys_0"
                string[] parts = busiest.Split('_');
                int high = 0; uint low = 0, physical = 0;
                sample.AdapterKnown = parts.Length == 5 && parts[0] == "luid" && parts[3] == "phys" &&
                    int.TryParse(Hex(parts[1]), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out high) &&
                    uint.TryParse(Hex(parts[2]), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out low) &&
                    uint.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out physical);
                if (!sample.AdapterKnown) return;
                sample.AdapterHigh = high; sample.AdapterLow = low; sample.AdapterPhysical = physical;
            }

            static string Hex(string value)
            {
                return value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value.Substring(2) : value;
            }
        }
    }
}
