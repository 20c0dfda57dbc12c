using System;
using System.Collections.Generic;

namespace PaviseApp
{
    /// <summary>
    /// CPU-set isolation on Windows: the system CPU-set records, the system allowed CPU sets and
    /// the default CPU sets of one process. Masks cover group 0; any other group, or an
    /// unreadable record, fails the read.
    /// </summary>
    internal sealed class CoreIsolationNative : ICoreIsolationPlatform
    {
        const uint ProcessAccess = Native.QueryLimitedInformation | 0x2000 | Native.Synchronize;

        public string BootIdentity()
        {
            Guid boot = Native.BootIdentifier();
            return boot == Guid.Empty ? null : boot.ToString("D");
        }

        /// <summary>
        /// Admitted holds the processors allocated to the given process (none for IntPtr.Zero).
        /// </summary>
        public IsolationCpuState ReadSystem(IntPtr process)
        {
            Dictionary<uint, int> ids;
            return Read(process, out ids);
        }

        static IsolationCpuState Read(IntPtr process, out Dictionary<uint, int> ids)
        {
            ids = new Dictionary<uint, int>();
            byte[] raw = Native.SystemCpuSetInformation(process);
            if (raw == null || raw.Length == 0) return null;
            var state = new IsolationCpuState();
            var cores = new SortedDictionary<byte, ulong>();
            int offset = 0;
            while (offset < raw.Length)
            {
                if (raw.Length - offset < 8) return null;
                int size = BitConverter.ToInt32(raw, offset);
                if (size < 8 || size > raw.Length - offset) return null;
                if (BitConverter.ToInt32(raw, offset + 4) == 0)
                {
                    if (size < 32 || BitConverter.ToUInt16(raw, offset + 12) != 0 || raw[offset + 14] >= 64) return null;
                    int bit = raw[offset + 14]; byte flags = raw[offset + 19];
                    ulong mask = 1UL << bit;
                    if ((state.All & mask) != 0) return null;
                    ids[BitConverter.ToUInt32(raw, offset + 8)] = bit;
                    state.All |= mask;
                    // Flags: 2 allocated to some process, 4 allocated to the target process.
                    if ((flags & 2) != 0) state.Allocated |= mask;
                    if ((flags & 4) != 0) state.Admitted |= mask;
                    ulong core; cores.TryGetValue(raw[offset + 15], out core);
                    cores[raw[offset + 15]] = core | mask;
                }
                offset += size;
            }
            if (state.All == 0) return null;
            state.Physical = new List<ulong>(cores.Values).ToArray();
            return state;
        }

        static uint[] Ids(ulong mask)
        {
            Dictionary<uint, int> ids;
            if (Read(IntPtr.Zero, out ids) == null) return null;
            var result = new List<uint>();
            foreach (KeyValuePair<uint, int> id in ids) if ((mask & (1UL << id.Value)) != 0) { result.Add(id.Key); mask &= ~(1UL << id.Value); }
            // A bit with no CPU set cannot be expressed.
            return mask == 0 ? result.ToArray() : null;
        }

        /// <summary>
        /// A zero mask clears the restriction.
        /// </summary>
        public bool SetSystemAllowed(ulong mask)
        {
            uint[] ids = Ids(mask);
            return ids != null && Native.SetSystemAllowedCpuSets(ids);
        }

        public IntPtr Open(int pid, long creation)
        {
            IntPtr handle = Native.OpenProcess(ProcessAccess, false, pid);
            if (handle == IntPtr.Zero) return IntPtr.Zero;
            if (Native.QueryProcessIdentityState(handle, creation) == Native.IdentityMatch) return handle;
            Native.CloseHandle(handle);
            return IntPtr.Zero;
        }

        public bool Exited(IntPtr handle) { return Native.WaitForSingleObject(handle, 0) == Native.WAIT_OBJECT_0; }

        public bool Gone(int pid, long creation)
        {
            IntPtr handle = Native.OpenProcess(Native.QueryLimitedInformation, false, pid);
            if (handle == IntPtr.Zero) return Native.LastOpenProcessFailureWasNoSuchProcess();
            try { return Native.QueryProcessIdentityState(handle, creation) == Native.IdentityGone; }
            finally { Native.CloseHandle(handle); }
        }

        /// <summary>
        /// No default CPU sets reads as mask 0, meaning unrestricted.
        /// </summary>
        public bool ReadAllowed(IntPtr handle, out ulong mask)
        {
            mask = 0;
            uint[] sets = Native.QueryCpuSets(handle);
            Dictionary<uint, int> ids;
            if (sets == null || Read(IntPtr.Zero, out ids) == null) return false;
            foreach (uint id in sets)
            {
                int bit;
                if (!ids.TryGetValue(id, out bit)) return false;
                mask |= 1UL << bit;
            }
            return true;
        }

        public bool SetAllowed(IntPtr handle, ulong mask)
        {
            uint[] ids = Ids(mask);
            return ids != null && Native.RestoreCpuSetsVerified(handle, ids);
        }

        public void Close(IntPtr handle) { if (handle != IntPtr.Zero) Native.CloseHandle(handle); }
    }
}
