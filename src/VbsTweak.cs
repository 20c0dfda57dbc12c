using System;
using Microsoft.Win32;

namespace PaviseApp {
    /// <summary>
    /// Whether VBS / memory integrity may be configured locally. Group Policy or MDM enforcement
    /// would overwrite a local change, and a UEFI lock makes it ineffective.
    /// </summary>
    internal static class VbsTweak {
        const string DeviceGuard = @"SYSTEM\CurrentControlSet\Control\DeviceGuard";
        const string Hvci = DeviceGuard + @"\Scenarios\HypervisorEnforcedCodeIntegrity";
        const string Policy = @"SOFTWARE\Policies\Microsoft\Windows\DeviceGuard";
        const string Mdm = @"SOFTWARE\Microsoft\PolicyManager\current\device\DeviceGuard";

        static bool HasValue(RegistryKey root, string path, string name) {
            using (RegistryKey key = root.OpenSubKey(path)) return key != null && key.GetValue(name, null) != null;
        }

        static bool IsOne(RegistryKey root, string path, string name) {
            using (RegistryKey key = root.OpenSubKey(path)) {
                object v = key == null ? null : key.GetValue(name, null);
                return v is int && (int)v == 1;
            }
        }

        internal static bool CanConfigureForPreset(out string reason) {
            reason = "";
            try {
                if (!Native.IsElevated()) { reason = Lang.T("env.performance.needadmin"); return false; }
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                    if (HasValue(root, Policy, "EnableVirtualizationBasedSecurity") || HasValue(root, Policy, "HypervisorEnforcedCodeIntegrity")
                        || HasValue(root, Mdm, "EnableVirtualizationBasedSecurity") || HasValue(root, Mdm, "HypervisorEnforcedCodeIntegrity"))
                    { reason = Lang.T("vbs.blocked.policy"); return false; }
                    if (IsOne(root, DeviceGuard, "Locked") || IsOne(root, Hvci, "Locked"))
                    { reason = Lang.T("vbs.blocked.lock"); return false; }
                }
                return true;
            } catch (Exception ex) { reason = ex.GetType().Name; return false; }
        }
    }
}
