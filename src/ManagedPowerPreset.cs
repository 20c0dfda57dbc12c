using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PaviseApp {
    /// <summary>A named set of AC/DC plan setting values matched to a CPU.</summary>
    internal sealed class ManagedPowerPreset {
        internal readonly string Id;
        internal readonly ManagedPowerPresetValue[] Values;
        internal ManagedPowerPreset(string id, ManagedPowerPresetValue[] values) {
            Id = id ?? ""; Values = values ?? new ManagedPowerPresetValue[0];
        }

        internal const string Processor = "54533251-82be-4824-96c1-47b60b740d00";
        internal const string MinState = "893dee8e-2bef-41e0-89c6-b55d0929964c", MaxState = "bc5038f7-23e0-4960-96da-33abaf5935ec";
        internal const string MinCores = "0cc5b647-c1df-4637-891a-dec35c318583", MinCores1 = "0cc5b647-c1df-4637-891a-dec35c318584";
        internal const string BoostMode = "be337238-0d82-4146-a960-4f3749d470c7", Epp = "36687f9e-e3a5-4dbf-b1dc-15eb381c6863", Epp1 = "36687f9e-e3a5-4dbf-b1dc-15eb381c6864";

        static ManagedPowerPresetValue V(string setting, uint? ac, uint? dc) {
            return new ManagedPowerPresetValue(Processor, setting, ac, dc, ac.HasValue ? ac.Value.ToString(CultureInfo.InvariantCulture) : null, dc.HasValue ? dc.Value.ToString(CultureInfo.InvariantCulture) : null, 4, 4);
        }

        // The legacy competitive baseline relaxes DC: battery keeps its own floor, parking, boost and EPP.
        static readonly ManagedPowerPresetValue[] Legacy = { V(MinState, 100, 5), V(MaxState, 100, 100), V(MinCores, 100, null), V(BoostMode, 2, null), V(Epp, 0, null) };
        static readonly ManagedPowerPresetValue[] Desktop = { V(MinState, 100, 100), V(MaxState, 100, 100), V(MinCores, 100, 100), V(BoostMode, 2, 2), V(Epp, 0, 0) };
        static readonly ManagedPowerPresetValue[] Hybrid = { V(MinState, 100, 100), V(MaxState, 100, 100), V(MinCores, 100, 100), V(MinCores1, 100, 100), V(BoostMode, 2, 2), V(Epp, 0, 0), V(Epp1, 0, 0) };

        /// <summary>
        /// Verified desktops get the preset of their CPU; laptops and machines whose type is
        /// unknown keep the legacy baseline on their own (OEM) plan; a platform or CPU that cannot
        /// be matched safely gets no preset, so the plan in use is kept.
        /// </summary>
        internal static ManagedPowerPresetSelection Select(ManagedPowerHardwareFacts f) {
            bool amd = f.Vendor == "AuthenticAMD", intel = f.Vendor == "GenuineIntel";
            if (f.Arm || f.VirtualMachine || f.ProcessorGroupCount > 1 || f.PackageCount > 1 || !(amd || intel))
                return new ManagedPowerPresetSelection(null, false, false, false, "unmatched");
            if (f.Mobile) return new ManagedPowerPresetSelection(new ManagedPowerPreset("legacy", Legacy), false, true, false, Lang.T("log.powerplanschemes.38"));
            // Asymmetric-cache and dual-CCD parts leave core parking to the AMD driver.
            if (amd && (f.AsymmetricCache || Regex.IsMatch(f.CpuName ?? "", @"Ryzen 9|Threadripper")))
                return f.AsymmetricCache ? new ManagedPowerPresetSelection(new ManagedPowerPreset("x3d", Desktop), true, false, true, Lang.T("t.powerplanprofile.3"))
                    : new ManagedPowerPresetSelection(new ManagedPowerPreset("dual-ccd", Desktop), true, false, true, Lang.T("t.powerplanprofile.4"));
            if (f.Hybrid && f.EfficiencyClassCount > 1)
                return intel ? new ManagedPowerPresetSelection(new ManagedPowerPreset("intel-hybrid", Hybrid), false, false, true, Lang.T("t.powerplanprofile.1"))
                    : new ManagedPowerPresetSelection(new ManagedPowerPreset("amd-dense", Hybrid), false, false, true, Lang.T("t.powerplanprofile.2"));
            return new ManagedPowerPresetSelection(null, false, false, false, "unmatched");
        }

        /// <summary>
        /// The CPU from the registry's CentralProcessor\0, the machine from BIOS and the power
        /// platform role (not the battery: a UPS makes no laptop). Only a desktop or workstation
        /// role counts as a desktop; an unread role is treated as a laptop.
        /// </summary>
        internal static ManagedPowerHardwareFacts ReadFacts() {
            var f = new ManagedPowerHardwareFacts { Hybrid = CpuTopology.Hybrid, ProcessorGroupCount = CpuTopology.MultiGroup ? 2 : 1 };
            f.EfficiencyClassCount = f.Hybrid ? 2 : 1;
            try {
                using (RegistryKey cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS")) {
                    if (cpu != null) {
                        f.CpuName = ((cpu.GetValue("ProcessorNameString") as string) ?? "").Trim();
                        f.Vendor = (cpu.GetValue("VendorIdentifier") as string) ?? "";
                        string id = (cpu.GetValue("Identifier") as string) ?? "";
                        Match m = Regex.Match(id, @"Family (\d+) Model (\d+)");
                        if (m.Success) { f.Family = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture); f.Model = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture); }
                        f.Arm = id.StartsWith("ARM", StringComparison.OrdinalIgnoreCase);
                    }
                    if (bios != null)
                        f.VirtualMachine = Regex.IsMatch((bios.GetValue("SystemManufacturer") as string) + " " + (bios.GetValue("SystemProductName") as string), "VMware|VirtualBox|Virtual Machine|QEMU|KVM|Xen|Parallels", RegexOptions.IgnoreCase);
                }
            } catch (Exception) { }
            f.AsymmetricCache = f.CpuName.IndexOf("X3D", StringComparison.OrdinalIgnoreCase) >= 0;
            int role = Native.PowerPlatformRole();
            f.Workstation = role == 3;
            f.Mobile = role != 1 && role != 3;
            return f;
        }
    }
}
