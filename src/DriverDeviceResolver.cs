using System;
using System.IO;

namespace PaviseApp {
    internal static class DriverDeviceResolver {
        // Kernel, framework and bus drivers run DPCs on behalf of many devices; a slow figure there
        // names no device that could be fixed.
        static readonly string[] Framework = {
            "ntoskrnl", "ntkrnlmp", "ntkrnlpa", "ntkrpamp", "hal", "wdf01000", "wdfldr", "ndis", "tcpip",
            "storport", "ataport", "pci", "acpi", "usbport", "usbxhci", "ucx01000", "usbhub3", "usbccgp",
            "hidclass", "ks", "portcls", "dxgkrnl", "dxgmms1", "dxgmms2", "fltmgr", "volmgr", "partmgr", "disk",
            "classpnp", "stornvme", "storahci", "intelppm", "amdppm", "cng", "netio", "msrpc"
        };

        internal static bool IsFramework(string driverFile) {
            if (string.IsNullOrEmpty(driverFile)) return false;
            string name;
            try { name = Path.GetFileNameWithoutExtension(driverFile.Trim()); } catch { return false; }
            foreach (string f in Framework)
                if (string.Equals(name, f, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
