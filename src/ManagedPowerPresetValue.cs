/*
 * Holds one power setting preset as read-only values: subgroup and setting GUIDs, optional numeric
 * AC and DC values, their raw text forms and a registry type for each side.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

namespace PaviseApp {
    internal sealed class ManagedPowerPresetValue {
        internal readonly Guid Sub;
        internal readonly Guid Setting;
        internal readonly uint? Ac;
        internal readonly uint? Dc;
        internal readonly string AcRaw;
        internal readonly string DcRaw;
        internal readonly int AcRegistryType;
        internal readonly int DcRegistryType;
        internal ManagedPowerPresetValue(string sub, string setting,
                uint? ac, uint? dc, string acRaw, string dcRaw,
                int acRegistryType, int dcRegistryType) {
            // The Guid constructor throws on null or malformed text, so a bad identifier fails at
            // construction.
            Sub = new Guid(sub); Setting = new Guid(setting);
            Ac = ac; Dc = dc; AcRaw = acRaw; DcRaw = dcRaw;
            AcRegistryType = acRegistryType; DcRegistryType = dcRegistryType;
        }
    }
}
