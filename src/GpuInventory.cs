using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace PaviseApp
{
    /// <summary>
    /// The PCI display adapters (WMI Win32_VideoController), each with its dedicated memory from
    /// its display-class driver key. NVIDIA adapters are discrete; for the others, under 2 GiB of
    /// dedicated memory reads as integrated. An adapter whose driver key cannot be confirmed keeps
    /// IntegratedKnown false.
    /// </summary>
    internal static class GpuInventory
    {
        const long IntegratedLimit = 2L * 1024 * 1024 * 1024;

        internal static IEnumerable<GpuAdapter> Adapters()
        {
            var adapters = new List<GpuAdapter>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_VideoController"))
                using (ManagementObjectCollection rows = searcher.Get())
                    foreach (ManagementBaseObject row in rows)
                    {
                        string instance = row["PNPDeviceID"] as string;
                        if (instance == null || !instance.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)) continue;
                        GpuAdapter adapter = new GpuAdapter { Name = (row["Name"] as string ?? "").Trim(), HardwareId = instance, Vendor = VendorOf(instance) };
                        // A driver key that cannot be read leaves the kind unknown.
                        try { Describe(adapter); } catch (Exception e) when (e is System.Security.SecurityException || e is UnauthorizedAccessException || e is System.IO.IOException) { }
                        adapters.Add(adapter);
                    }
            }
            catch (Exception e) when (e is ManagementException || e is System.Runtime.InteropServices.COMException ||
                e is UnauthorizedAccessException || e is PlatformNotSupportedException || e is NotImplementedException) { }
            return adapters;
        }

        static GpuVendor VendorOf(string instance)
        {
            string id = instance.ToUpperInvariant();
            return id.Contains("VEN_10DE") ? GpuVendor.Nvidia : id.Contains("VEN_1002") ? GpuVendor.Amd :
                id.Contains("VEN_8086") ? GpuVendor.Intel : GpuVendor.Unknown;
        }

        static string ReadDriver(string instance)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instance))
                return key == null ? null : key.GetValue("Driver") as string;
        }

        static void Describe(GpuAdapter adapter)
        {
            GpuDriverBinding[] bindings;
            if (!GpuInventoryDiscovery.TryMapPresent(new[] { adapter.HardwareId }, ReadDriver, out bindings) || bindings.Length != 1) return;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\" +
                GpuInventoryDiscovery.DisplayClass + "\\" + bindings[0].SoftwareKey))
            {
                if (key == null || !GpuInventoryDiscovery.MatchesInstance(adapter.HardwareId, key.GetValue("MatchingDeviceId") as string)) return;
                object raw = key.GetValue("HardwareInformation.qwMemorySize") ?? key.GetValue("HardwareInformation.MemorySize");
                byte[] bytes = raw as byte[];
                long memory = raw is long ? (long)raw : raw is int ? (uint)(int)raw :
                    bytes != null && bytes.Length >= 8 ? BitConverter.ToInt64(bytes, 0) : bytes != null && bytes.Length >= 4 ? BitConverter.ToUInt32(bytes, 0) : -1;
                if (memory >= 0) adapter.VideoMemoryBytes = memory;
                if (adapter.Vendor == GpuVendor.Nvidia) { adapter.Integrated = false; adapter.IntegratedKnown = true; }
                else if (memory > 0) { adapter.Integrated = memory < IntegratedLimit; adapter.IntegratedKnown = true; }
            }
        }
    }
}
