using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace PaviseApp {
    /// <summary>
    /// Present PCI devices (WMI Win32_PnPEntity) with their driver version and interrupt
    /// management settings from the device's registry key.
    /// </summary>
    internal static class IrqDeviceInventory {
        internal const string EnumRoot = @"SYSTEM\CurrentControlSet\Enum\";
        internal const string MsiPath = @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties";
        internal const string AffinityPath = @"\Device Parameters\Interrupt Management\Affinity Policy";

        internal static List<IrqDevice> Enumerate() {
            List<IrqDevice> devices = new List<IrqDevice>();
            using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT DeviceID, Name, ClassGuid, Service FROM Win32_PnPEntity"))
            using (ManagementObjectCollection all = s.Get())
                foreach (ManagementObject o in all) using (o) {
                    string id = o["DeviceID"] as string;
                    if (string.IsNullOrEmpty(id) || !id.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)) continue;
                    IrqDevice d = new IrqDevice {
                        InstanceId = id, Name = o["Name"] as string ?? "", ClassGuid = o["ClassGuid"] as string ?? "",
                        Bus = "PCI", Service = o["Service"] as string ?? ""
                    };
                    ReadRegistry(d);
                    devices.Add(d);
                }
            return devices;
        }

        static void ReadRegistry(IrqDevice d) {
            try {
                using (RegistryKey device = Registry.LocalMachine.OpenSubKey(EnumRoot + d.InstanceId)) {
                    if (device == null) return;
                    string driver = device.GetValue("Driver", null) as string;
                    if (!string.IsNullOrEmpty(driver))
                        using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\" + driver))
                            d.DriverVersion = cls == null ? "" : cls.GetValue("DriverVersion", "") as string ?? "";
                    bool known = true;
                    int msi, limit, policy;
                    known &= Dword(device, MsiPath, "MSISupported", out msi);
                    known &= Dword(device, MsiPath, "MessageNumberLimit", out limit);
                    known &= Dword(device, AffinityPath, "DevicePolicy", out policy);
                    d.ConfigurationKnown = known;
                    // More than one message allowed: each vector may be bound on its own.
                    d.MultiMessageRisk = msi == 1 && limit > 1;
                    // Anything but IrqPolicyMachineDefault (0), or an override mask, is a pin.
                    d.IsPinned = policy > 0 || HasValue(device, AffinityPath, "AssignmentSetOverride");
                }
            } catch { d.ConfigurationKnown = false; }
        }

        // False when the value exists with another type; an absent value reads as -1.
        static bool Dword(RegistryKey device, string path, string name, out int value) {
            value = -1;
            using (RegistryKey key = device.OpenSubKey(path.TrimStart('\\'))) {
                object v = key == null ? null : key.GetValue(name, null);
                if (v == null) return true;
                if (key.GetValueKind(name) != RegistryValueKind.DWord) return false;
                value = (int)v;
                return true;
            }
        }

        static bool HasValue(RegistryKey device, string path, string name) {
            using (RegistryKey key = device.OpenSubKey(path.TrimStart('\\'))) return key != null && key.GetValue(name, null) != null;
        }
    }
}
