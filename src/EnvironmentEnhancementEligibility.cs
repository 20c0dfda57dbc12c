/*
 * Decides from live memory figures whether enhancement is allowed. Sample asks Windows for
 * installed, total and available bytes, and Fits applies the thresholds to them. Allowed treats a
 * failed query or any exception as not allowed.
 */
using System;
using System.Runtime.InteropServices;

namespace PaviseApp {
    internal static class EnvironmentEnhancementEligibility {
        internal const ulong GiB = 1024UL * 1024UL * 1024UL;
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus value);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetPhysicallyInstalledSystemMemory(out ulong kib);

        internal static bool Allowed { get { try { MemorySnapshot s = Sample(); return s != null && Fits(s.Installed, s.Total, s.Available); } catch { return false; } } }
        internal static string Description { get { return PerformancePolicy.Text("需 32 GB 及以上内存，可用至少 8 GB 且不少于总内存的四分之一。", "Requires at least 32 GB RAM, with at least 8 GB and one quarter of usable memory available."); } }
        internal static bool Fits(ulong installed, ulong total, ulong available) {
            // Rejects figures that cannot be valid: a zero total, more available than total, or a
            // known installed size below total.
            if (total == 0UL || available > total || (installed != 0UL && installed < total)) { return false; }
            // An installed value of 0 means unknown, so total is checked against 31 GiB instead;
            // for example, a total of 31.5 GiB with 8 GiB available passes, since 8 >= 31.5 / 4.
            bool enoughInstalled = installed != 0UL ? installed >= 32UL * GiB : total >= 31UL * GiB;
            return enoughInstalled && available >= 8UL * GiB && available >= total / 4UL;
        }
        internal static MemorySnapshot Sample() {
            // GlobalMemoryStatusEx requires Length to be set to the structure size before the
            // call.
            MemoryStatus status = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
            if (!GlobalMemoryStatusEx(ref status)) { return null; }
            ulong installed = 0;
            try {
                ulong installedKiB;
                // The API reports KiB, and the bound keeps the conversion to bytes from
                // overflowing; a failed call or a missing export leaves installed at 0.
                if (GetPhysicallyInstalledSystemMemory(out installedKiB) && installedKiB <= ulong.MaxValue / 1024UL) { installed = installedKiB * 1024UL; }
            } catch (EntryPointNotFoundException) { }
            return new MemorySnapshot { Installed = installed, Total = status.Total, Available = status.Available };
        }
        internal sealed class MemorySnapshot { internal ulong Installed; internal ulong Total; internal ulong Available; }
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatus { internal uint Length; internal uint Load; internal ulong Total; internal ulong Available; internal ulong TotalPageFile; internal ulong AvailablePageFile; internal ulong TotalVirtual; internal ulong AvailableVirtual; internal ulong ExtendedVirtual; }
    }
}
