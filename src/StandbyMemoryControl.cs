using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PaviseApp {
    /// <summary>Shared guards of the memory-list operations: one manual cleanup at a time, one list operation at a time.</summary>
    internal static class StandbyMemoryControl {
        // A field, not a property: it is flipped with Interlocked.CompareExchange.
        internal static int ManualCleanupActive;
        internal static readonly object OperationGate = new object();
    }

    /// <summary>
    /// The match's standby memory cleanup (GmStandbyCleanerV2, thresholds StandbyCleanerOptions):
    /// each check interval it reads the cache list (standby + system cache) and free memory (free +
    /// zeroed pages) and purges the standby list when the list is at least ListMegabytes and free
    /// is below FreeMegabytes; after a purge it waits at least a minute and eight intervals. A manual
    /// cleanup, or another list operation holding the gate, skips the check.
    /// </summary>
    internal sealed class StandbyCleaner {
        /// <summary>Cache list and free memory in bytes; null when unreadable.</summary>
        internal Func<long[]> ReadLists = NativeLists;
        internal Func<int> Purge = delegate { return new ManualMemoryNative().Execute(ManualMemoryStep.StandbyLists); };
        readonly StandbyCleanerOptions options;
        long due;

        internal StandbyCleaner(StandbyCleanerOptions options) { this.options = options; }

        /// <summary>One check at nowMs: null when no purge was due, else whether the purge succeeded.</summary>
        internal bool? Check(long nowMs) {
            if (nowMs < due) return null;
            due = nowMs + options.PollingMilliseconds;
            if (Volatile.Read(ref StandbyMemoryControl.ManualCleanupActive) != 0 || !Monitor.TryEnter(StandbyMemoryControl.OperationGate)) return null;
            try {
                long[] lists = ReadLists();
                if (lists == null || lists[0] < options.ListMegabytes * 1048576L || lists[1] >= options.FreeMegabytes * 1048576L) return null;
                due = nowMs + Math.Max(60000L, 8L * options.PollingMilliseconds);
                return Purge() >= 0;
            } finally { Monitor.Exit(StandbyMemoryControl.OperationGate); }
        }

        [DllImport("ntdll.dll")] static extern int NtQuerySystemInformation(int infoClass, byte[] info, int length, out int returned);

        /// <summary>
        /// SYSTEM_MEMORY_LIST_INFORMATION (80: zero, free, ..., standby pages by priority 5–12) and
        /// SYSTEM_FILECACHE_INFORMATION (21: CurrentSize in bytes), in pointer-sized fields.
        /// </summary>
        static long[] NativeLists() {
            int p = IntPtr.Size, returned;
            byte[] lists = new byte[22 * p], cache = new byte[p == 8 ? 64 : 36];
            try {
                if (NtQuerySystemInformation(80, lists, lists.Length, out returned) != 0 || NtQuerySystemInformation(21, cache, cache.Length, out returned) != 0) return null;
            } catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return null; }
            Func<byte[], int, long> field = (b, i) => p == 8 ? BitConverter.ToInt64(b, i * 8) : BitConverter.ToUInt32(b, i * 4);
            long standby = 0;
            for (int i = 5; i < 13; i++) standby += field(lists, i);
            return new[] { standby * 4096 + field(cache, 0), (field(lists, 0) + field(lists, 1)) * 4096 };
        }
    }
}
