using System;
using System.Collections.Generic;

namespace PaviseApp
{
    /// <summary>
    /// CPU-set isolation on Windows: the boot identity and the system CPU-set records. Masks cover
    /// group 0; any other group, or an unreadable record, fails the read.
    /// </summary>
    internal sealed class CoreIsolationNative
    {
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
    }
}
