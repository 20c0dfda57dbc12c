using System;
using System.Management;
using System.Runtime.InteropServices;

namespace PaviseApp {
    /// <summary>
    /// The Windows side of the manual memory cleanup: ntdll NtSetSystemInformation memory-list,
    /// file-cache, page-combining and registry-reconciliation commands, and a WMI memory snapshot.
    /// </summary>
    internal sealed class ManualMemoryNative : IManualMemoryNative {
        const int SystemFileCacheInformationEx = 81, SystemMemoryListInformation = 80,
            SystemCombinePhysicalMemoryInformation = 130, SystemRegistryReconciliationInformation = 155;
        const int MemoryEmptyWorkingSets = 2, MemoryFlushModifiedList = 3, MemoryPurgeStandbyList = 4;

        public int Execute(ManualMemoryStep step) {
            // Without ntdll/kernel32 (not Windows) every step is STATUS_NOT_IMPLEMENTED: unsupported.
            try { return Run(step); }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return unchecked((int)0xC0000002); }
        }

        static int Run(ManualMemoryStep step) {
            switch (step) {
                case ManualMemoryStep.CombinePages:
                    Native.EnablePrivilege("SeProfileSingleProcessPrivilege");
                    // MEMORY_COMBINE_INFORMATION_EX: handle, pages combined, flags (zeroed).
                    return WithBuffer(IntPtr.Size * 3, delegate(IntPtr b, int n) { return Native.NtSetSystemInformation(SystemCombinePhysicalMemoryInformation, b, n); });
                case ManualMemoryStep.WorkingSets: return MemoryList(MemoryEmptyWorkingSets);
                case ManualMemoryStep.FileCache:
                    Native.EnablePrivilege("SeIncreaseQuotaPrivilege");
                    // SYSTEM_FILECACHE_INFORMATION with MinimumWorkingSet and MaximumWorkingSet of
                    // (SIZE_T)-1 trims the system file cache.
                    int p = IntPtr.Size, min = p == 8 ? 24 : 12;
                    return WithBuffer(p == 8 ? 64 : 36, delegate(IntPtr b, int n) {
                        Marshal.WriteIntPtr(b, min, new IntPtr(-1)); Marshal.WriteIntPtr(b, min + p, new IntPtr(-1));
                        return Native.NtSetSystemInformation(SystemFileCacheInformationEx, b, n); });
                case ManualMemoryStep.RegistryCache: return Native.NtSetSystemInformation(SystemRegistryReconciliationInformation, IntPtr.Zero, 0);
                case ManualMemoryStep.ModifiedPages: return MemoryList(MemoryFlushModifiedList);
                case ManualMemoryStep.StandbyLists: return MemoryList(MemoryPurgeStandbyList);
                case ManualMemoryStep.PaviseMemory:
                    // Only this process: collect, then hand its working set back.
                    GC.Collect(); GC.WaitForPendingFinalizers();
                    return Native.SetProcessWorkingSetSize(Native.GetCurrentProcess(), new IntPtr(-1), new IntPtr(-1))
                        ? 0 : unchecked((int)0x80070000) | Marshal.GetLastWin32Error();
                default: return unchecked((int)0xC0000002);
            }
        }

        static int MemoryList(int command) {
            Native.EnablePrivilege("SeProfileSingleProcessPrivilege");
            return WithBuffer(4, delegate(IntPtr b, int n) { Marshal.WriteInt32(b, command); return Native.NtSetSystemInformation(SystemMemoryListInformation, b, n); });
        }

        static int WithBuffer(int size, Func<IntPtr, int, int> call) {
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try {
                for (int i = 0; i < size; i++) Marshal.WriteByte(buffer, i, 0);
                return call(buffer, size);
            } finally { Marshal.FreeHGlobal(buffer); }
        }

        public bool TryQuery(out ManualMemorySnapshot snapshot) {
            snapshot = null;
            ulong total = 0;
            using (ManagementObjectSearcher os = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem"))
                foreach (ManagementObject o in os.Get()) using (o) total = Convert.ToUInt64(o["TotalVisibleMemorySize"]) * 1024UL;
            using (ManagementObjectSearcher mem = new ManagementObjectSearcher("SELECT AvailableBytes, CommittedBytes, CommitLimit, StandbyCacheCoreBytes, StandbyCacheNormalPriorityBytes, StandbyCacheReserveBytes FROM Win32_PerfRawData_PerfOS_Memory"))
                foreach (ManagementObject o in mem.Get()) using (o) {
                    snapshot = new ManualMemorySnapshot {
                        TotalBytes = total,
                        AvailableBytes = Convert.ToUInt64(o["AvailableBytes"]),
                        CommittedBytes = Convert.ToUInt64(o["CommittedBytes"]),
                        CommitLimitBytes = Convert.ToUInt64(o["CommitLimit"]),
                        StandbyBytes = Convert.ToUInt64(o["StandbyCacheCoreBytes"]) + Convert.ToUInt64(o["StandbyCacheNormalPriorityBytes"]) + Convert.ToUInt64(o["StandbyCacheReserveBytes"])
                    };
                }
            return snapshot != null && snapshot.IsValid;
        }
    }
}
