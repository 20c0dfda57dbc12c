/*
 * Provides pure decision helpers for power plans that work through an IManagedPowerPlans
 * abstraction, and holds the hardware facts and preset choices used with them.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace PaviseApp {
    internal static class ManagedPowerPlanPolicy {
        internal static bool HasManagedName(string name, string signature) {
            // Matches either of two fixed prefixes followed by a space and the signature.
            return name == "由软件调度 " + signature || name == "Scheduled by Pavise " + signature;
        }
        internal static Guid ChooseBase(Guid? current, Guid previous, Guid balanced, IManagedPowerPlans plans) {
            // Tries the current plan, then the previous one, then balanced, skipping any that is
            // missing, empty or owned by this program; returns Guid.Empty when none qualifies.
            if (current.HasValue && current.Value != Guid.Empty && plans.Exists(current.Value) && !plans.IsOwned(current.Value)) return current.Value;
            if (previous != Guid.Empty && plans.Exists(previous) && !plans.IsOwned(previous)) return previous;
            return plans.Exists(balanced) && !plans.IsOwned(balanced) ? balanced : Guid.Empty;
        }
        internal static bool WriteVerified(IManagedPowerPlans plans, Guid scheme, Guid sub, Guid setting, bool ac, uint value) {
            uint? observed = plans.Read(scheme, sub, setting, ac);
            if (!observed.HasValue) return false;
            if (observed.Value == value) return true;
            // An unreadable setting fails without writing, a value that already matches needs no
            // write, and otherwise the write must be confirmed by reading it back.
            return plans.Write(scheme, sub, setting, ac, value) && plans.Read(scheme, sub, setting, ac) == value;
        }
        internal static bool ParkingDisabled(uint? ac, uint? dc, uint? ac1, uint? dc1, bool onAc, bool secondaryRequired, out bool disabled) {
            disabled = false;
            var primary = onAc ? ac : dc; var secondary = onAc ? ac1 : dc1;
            // Returns false when a required reading is missing or above 100, so callers can tell
            // "unknown" apart from "not disabled".
            if (!primary.HasValue || primary.Value > 100 || (secondaryRequired && (!secondary.HasValue || secondary.Value > 100))) return false;
            // For example, with onAc true, ac 100, ac1 50 and the secondary required, the result
            // is true with disabled false.
            disabled = primary.Value == 100 && (!secondaryRequired || secondary == 100);
            return true;
        }
    }

    internal sealed class ManagedPowerHardwareFacts {
        internal string CpuName = ""; internal string Vendor = ""; internal int Family, Model;
        internal int ProcessorGroupCount = 1, PackageCount = 1, EfficiencyClassCount = 1;
        internal bool Hybrid, AsymmetricCache, Arm, Mobile, Workstation, VirtualMachine;
        internal string Identity {
            // Joins every fact with colons; null names become empty, and the booleans are written
            // as True or False.
            get { return (Vendor ?? "") + ":" + Family + ":" + Model + ":" + (CpuName ?? "") + ":groups=" + ProcessorGroupCount + ":packages=" + PackageCount + ":classes=" + EfficiencyClassCount + ":hybrid=" + Hybrid + ":asym=" + AsymmetricCache + ":arm=" + Arm + ":mobile=" + Mobile + ":workstation=" + Workstation + ":vm=" + VirtualMachine; }
        }
    }

    /// <summary>
    /// An immutable holder for a chosen preset, its parking and OEM preferences, whether the choice
    /// was explicit, and the reason for it.
    /// </summary>
    internal sealed class ManagedPowerPresetSelection {
        internal readonly ManagedPowerPreset Preset;
        internal readonly bool PreserveParking, PreferOem, IsExplicit;
        internal readonly string Reason;
        internal ManagedPowerPresetSelection(ManagedPowerPreset preset, bool preserveParking, bool preferOem, bool isExplicit, string reason) {
            Preset = preset; PreserveParking = preserveParking; PreferOem = preferOem; IsExplicit = isExplicit; Reason = reason;
        }
    }
}
