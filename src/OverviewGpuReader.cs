using System;
using Microsoft.Win32;

namespace PaviseApp {
/// <summary>The graphics adapter shown on the overview: its name and dedicated memory.</summary>
internal sealed class OverviewGpuInfo {
    internal string Name;
    internal ulong MemoryBytes;
}

/// <summary>
/// Reads the display adapters from the display class key of the registry and picks the one with the
/// most dedicated memory (a discrete GPU over an integrated one). Null when none is found.
/// </summary>
internal static class OverviewGpuReader {
    const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Class\" + GpuInventoryDiscovery.DisplayClass;

    internal static OverviewGpuInfo Read() {
        OverviewGpuInfo best = null;
        try {
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(ClassKey)) {
                if (root == null) return null;
                foreach (string name in root.GetSubKeyNames()) {
                    if (name.Length != 4 || !Char.IsDigit(name[0])) continue;
                    using (RegistryKey adapter = root.OpenSubKey(name)) {
                        string desc = adapter == null ? null : adapter.GetValue("DriverDesc") as string;
                        if (String.IsNullOrWhiteSpace(desc)) continue;
                        ulong memory = Memory(adapter.GetValue("HardwareInformation.qwMemorySize"));
                        if (memory == 0) memory = Memory(adapter.GetValue("HardwareInformation.MemorySize"));
                        if (best == null || memory > best.MemoryBytes) best = new OverviewGpuInfo { Name = desc.Trim(), MemoryBytes = memory };
                    }
                }
            }
        } catch (Exception e) when (e is System.Security.SecurityException || e is UnauthorizedAccessException || e is System.IO.IOException) {
            return best;
        }
        return best;
    }

    /// <summary>The size values are QWORD, DWORD or a little-endian binary of 4 or 8 bytes.</summary>
    static ulong Memory(object value) {
        if (value is long) return unchecked((ulong)(long)value);
        if (value is int) return unchecked((uint)(int)value);
        byte[] bytes = value as byte[];
        if (bytes != null && bytes.Length >= 8) return BitConverter.ToUInt64(bytes, 0);
        if (bytes != null && bytes.Length >= 4) return BitConverter.ToUInt32(bytes, 0);
        return 0;
    }
}
}
