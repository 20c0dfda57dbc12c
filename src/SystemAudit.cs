using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PaviseApp
{
    /// <summary>
    /// System memory readings: load is the used fraction of physical memory (0..1), available is
    /// the available physical memory in GiB and fifo the free and zeroed page lists in GiB, the
    /// part usable without repurposing standby pages.
    /// </summary>
    internal static class SystemAudit
    {
        [StructLayout(LayoutKind.Sequential)]
        struct MemoryStatus
        {
            internal uint Length, Load;
            internal ulong Total, Available, TotalPage, AvailablePage, TotalVirtual, AvailableVirtual, AvailableExtended;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx(ref MemoryStatus value);
        const double GiB = 1024.0 * 1024.0 * 1024.0;
        static readonly object gate = new object();
        static PerformanceCounter freeZero;

        internal static bool TryMemory(out double load, out double available, out double fifo)
        {
            load = 0; available = 0; fifo = 0;
            try
            {
                MemoryStatus status = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
                if (!GlobalMemoryStatusEx(ref status) || status.Total == 0) return false;
                load = status.Load / 100.0;
                available = status.Available / GiB;
                lock (gate)
                {
                    if (freeZero == null) freeZero = new PerformanceCounter("Memory", "Free & Zero Page List Bytes", true);
                    fifo = freeZero.NextValue() / GiB;
                }
                return true;
            }
            catch { return false; }
        }
    }
}
