/*
 * Maps each logical processor in a group-zero mask to its hybrid core type by running CPUID while
 * pinned to that processor, and computes CPU mitigation override and mask values. Read goes
 * through ReadInternal, which checks the process and system scope and then runs ReadWorker on a
 * helper thread. ReadWorker pins that thread to one processor at a time, queries it through
 * CpuIdReader or an injected query, and restores the thread's affinity in a finally block.
 * CpuMitigationPolicy is independent: it decodes "d:" strings, adjusts bits and encodes the result
 * again.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace PaviseApp
{
    // Reads the hybrid core type (CPUID leaf 1AH) of every logical processor in the given group-zero mask. The work runs on a dedicated
    // helper thread that pins itself to one logical processor at a time and restores its original affinity afterwards. Only Intel CPUs
    // on 64-bit Windows with a single processor group are inspected; any failure yields an all-unknown (-1) mapping.
    internal static class CpuCoreTypeProbe
    {
        /// <summary>
        /// Each declaration here maps a kernel32 export; the struct parameters depend on the
        /// sequential layouts declared at the end of the class.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=false)]
        private static extern void GetNativeSystemInfo(out SystemInfo system);
        [DllImport("kernel32.dll", SetLastError=false)]
        private static extern ushort GetActiveProcessorGroupCount();
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool GetThreadGroupAffinity(IntPtr thread, out GroupAffinity affinity);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool SetThreadGroupAffinity(IntPtr thread, ref GroupAffinity affinity, out GroupAffinity previous);
        [DllImport("kernel32.dll", SetLastError=false)]
        private static extern void GetCurrentProcessorNumberEx(out ProcessorNumber processor);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, uint allocationType, uint protection);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool VirtualProtect(IntPtr address, UIntPtr size, uint protection, out uint oldProtection);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool FlushInstructionCache(IntPtr process, IntPtr address, UIntPtr size);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool VirtualFree(IntPtr address, UIntPtr size, uint freeType);

        /// <summary>
        /// Same result as the two-argument overload, with the reason string discarded.
        /// </summary>
        internal static int[] Read(ulong allMask)
        {
            string ignored;
            return Read(allMask, out ignored);
        }

        /// <summary>
        /// Passing a null query makes ReadWorker build a native CpuIdReader.
        /// </summary>
        internal static int[] Read(ulong allMask, out string reason)
        {
            return ReadInternal(allMask, null, out reason);
        }

        // The optional query replaces the native CPUID reader. Any failure keeps the whole mapping Unknown.
        private static int[] ReadInternal(ulong allMask, Func<uint, uint, uint[]> query, out string reason)
        {
            // The result starts all -1, so every early return below yields the unknown mapping.
            int[] result = Unknown();
            string outcome = "cpuid-unavailable";
            // An empty mask or a non-64-bit process stops here before any native call is made.
            if (IntPtr.Size != 8 || allMask == 0)
            {
                reason = "cpuid-unsupported-scope";
                return result;
            }
            // Any exception from the native checks or from creating and starting the thread lands
            // in the outer catch with reason "cpuid-worker-failed".
            try
            {
                SystemInfo system;
                GetNativeSystemInfo(out system);
                // Only the architecture value 9 proceeds; any other value returns the unknown
                // mapping.
                if (system.Architecture != 9)
                {
                    reason = "cpuid-architecture-unsupported";
                    return result;
                }
                // Only a single processor group passes, so bit positions in the mask can be
                // treated as group-zero processor numbers.
                if (GetActiveProcessorGroupCount() != 1)
                {
                    reason = "cpuid-multiple-groups";
                    return result;
                }
                // The affinity changes happen on a helper thread so the caller's own thread affinity is never touched.
                ThreadStart start = () =>
                {
                    // The lambda writes the captured result and outcome locals, which are read
                    // only after Join returns.
                    try { result = ReadWorker(allMask, query, out outcome); }
                    catch (Exception) { result = Unknown(); outcome = "cpuid-probe-failed"; }
                };
                // A background thread does not keep the process alive if it is still running at
                // shutdown.
                Thread worker = new Thread(start);
                worker.IsBackground = true;
                worker.Name = "Pavise CPU type inspection";
                worker.Start();
                // Join is retried after an interrupt, so the captured result and outcome are never
                // read while the worker can still write them.
                while (true)
                {
                    try { worker.Join(); break; }
                    catch (ThreadInterruptedException) { }
                }
            }
            catch (Exception)
            {
                result = Unknown();
                outcome = "cpuid-worker-failed";
            }
            // The reason is the worker's outcome, or one of the failure codes set in the catch
            // blocks.
            reason = outcome;
            return result;
        }

        /// <summary>
        /// Returns the 64-entry array, with each probed index set to its core type, and reason
        /// "cpuid-1a" only when every set bit was probed and the affinity was restored. Otherwise
        /// it returns an all -1 array.
        /// </summary>
        private static int[] ReadWorker(ulong allMask, Func<uint, uint, uint[]> query, out string reason)
        {
            reason = "cpuid-unavailable";
            int[] result = Unknown();
            // The value -2 is the pseudo-handle for the current thread.
            IntPtr current = new IntPtr(-2);
            GroupAffinity original;
            // The thread must already be in group 0 and allowed to run on every processor in
            // allMask, because each bit is later set as a single-processor affinity.
            if (!GetThreadGroupAffinity(current, out original) || original.Group != 0 || (allMask & ~(ulong)original.Mask) != 0)
            {
                reason = "cpuid-affinity-scope-unavailable";
                return result;
            }
            bool changed = false;
            bool allAttempted = false;
            bool restored = true;
            Stopwatch elapsed = Stopwatch.StartNew();
            // With an injected query no native reader is created; using on a null reference is
            // allowed and disposes nothing.
            CpuIdReader reader = query == null ? new CpuIdReader() : null;
            using (reader)
            {
                if (query == null) query = reader.Read;
                // This first leaf-0 call runs on whatever processor the thread happens to be on
                // and checks the vendor and the highest supported leaf before any pinning.
                uint[] identity = query(0, 0);
                if (!IntelVendor(identity))
                {
                    reason = "cpuid-vendor-unsupported";
                    return result;
                }
                if (identity[0] < 0x1A)
                {
                    reason = "cpuid-leaf-unavailable";
                    return result;
                }
                try
                {
                    // Bit i of allMask stands for logical processor i, so for example a mask of
                    // 0x5 probes processors 0 and 2 and leaves the other 62 entries at -1.
                    for (int logical = 0; logical < 64; logical++)
                    {
                        if ((allMask & (1UL << logical)) == 0) continue;
                        // The 2000 ms budget is checked before each processor. Exceeding it
                        // discards all results gathered so far.
                        if (elapsed.ElapsedMilliseconds > 2000)
                        {
                            reason = "cpuid-budget-exceeded";
                            return Unknown();
                        }
                        GroupAffinity wanted = new GroupAffinity { Mask = new UIntPtr(1UL << logical), Group = 0 };
                        GroupAffinity previous;
                        if (!SetThreadGroupAffinity(current, ref wanted, out previous))
                        {
                            reason = "cpuid-affinity-failed";
                            return Unknown();
                        }
                        // Set after the first successful pin so the finally block knows the
                        // affinity must be restored.
                        changed = true;
                        ProcessorNumber beforeQuery;
                        GetCurrentProcessorNumberEx(out beforeQuery);
                        // Leaf 0 is queried again on each pinned processor so that vendor and leaf
                        // support are confirmed per processor before leaf 0x1A is read.
                        identity = query(0, 0);
                        uint[] typed = identity[0] >= 0x1A && IntelVendor(identity) ? query(0x1A, 0) : null;
                        ProcessorNumber afterQuery;
                        GetCurrentProcessorNumberEx(out afterQuery);
                        // Reading the processor number before and after the queries confirms that
                        // the thread actually ran on the pinned processor for both queries.
                        if (beforeQuery.Group != 0 || afterQuery.Group != 0 || beforeQuery.Number != logical || afterQuery.Number != logical)
                        {
                            reason = "cpuid-processor-mismatch";
                            return Unknown();
                        }
                        // The core type is the top byte of the first returned word. For example,
                        // 0x40000001 >> 24 gives 0x40.
                        int type = typed == null ? -1 : unchecked((int)(typed[0] >> 24));
                        // Only the values 0x20 and 0x40 are accepted; any other value, or a
                        // skipped leaf 0x1A, fails the whole mapping.
                        if (type != 0x20 && type != 0x40)
                        {
                            reason = "cpuid-core-type-unavailable";
                            return Unknown();
                        }
                        result[logical] = type;
                    }
                    allAttempted = true;
                }
                finally
                {
                    // This also runs on the early returns inside the loop. A failed restore then
                    // replaces whatever reason had been set there.
                    if (changed)
                    {
                        GroupAffinity ignored;
                        restored = SetThreadGroupAffinity(current, ref original, out ignored);
                        GroupAffinity observed;
                        // The restore is trusted only after the affinity is read back and its
                        // group and mask match the saved original.
                        restored = restored && GetThreadGroupAffinity(current, out observed) && observed.Group == original.Group && observed.Mask.Equals(original.Mask);
                        if (!restored) reason = "cpuid-affinity-restore-failed";
                    }
                }
            }
            if (!allAttempted || !restored) return Unknown();
            reason = "cpuid-1a";
            return result;
        }

        /// <summary>
        /// Compares three of the four returned words, at indexes 1, 3 and 2, with fixed constants.
        /// The caller must pass an array of at least four words.
        /// </summary>
        private static bool IntelVendor(uint[] registers)
        {
            return registers[1] == 0x756E6547 && registers[3] == 0x49656E69 && registers[2] == 0x6C65746E;
        }

        private static int[] Unknown()
        {
            // There are 64 entries, one for each bit of a 64-bit group-zero mask, and -1 marks an
            // unknown type.
            int[] result = new int[64];
            for (int i = 0; i < result.Length; i++) result[i] = -1;
            return result;
        }

        // Executes CPUID through a small x64 stub: the leaf arrives in ECX, the subleaf in EDX and the 16-byte output pointer in R8;
        // RBX is saved and restored by the stub. Any allocation/protection/cache failure makes construction throw.
        private sealed class CpuIdReader : IDisposable
        {
            private IntPtr code;
            private IntPtr output;
            private ReadRegisters invoke;
            internal CpuIdReader()
            {
                // The code memory is filled while writable, then re-protected and its instruction
                // cache flushed before any call is made through it.
                byte[] instructions = { 0x53, 0x8B, 0xC1, 0x8B, 0xCA, 0x0F, 0xA2, 0x41, 0x89, 0x00, 0x41, 0x89, 0x58, 0x04, 0x41, 0x89, 0x48, 0x08, 0x41, 0x89, 0x50, 0x0C, 0x5B, 0xC3 };
                try
                {
                    code = VirtualAlloc(IntPtr.Zero, new UIntPtr((uint)instructions.Length), 0x3000, 0x04);
                    if (code == IntPtr.Zero) throw new InvalidOperationException("CPUID memory unavailable");
                    Marshal.Copy(instructions, 0, code, instructions.Length);
                    uint previous;
                    if (!VirtualProtect(code, new UIntPtr((uint)instructions.Length), 0x20, out previous) || !FlushInstructionCache(new IntPtr(-1), code, new UIntPtr((uint)instructions.Length))) throw new InvalidOperationException("CPUID code unavailable");
                    output = Marshal.AllocHGlobal(16);
                    invoke = (ReadRegisters)Marshal.GetDelegateForFunctionPointer(code, typeof(ReadRegisters));
                }
                catch
                {
                    // Dispose skips fields that are still zero, so it can clean up after a partly
                    // finished constructor before the exception is rethrown.
                    Dispose();
                    throw;
                }
            }
            /// <summary>
            /// The 16-byte output buffer is reused on every call, so the four words are copied into
            /// a new array before the next call overwrites them, and calls must not overlap.
            /// </summary>
            internal uint[] Read(uint leaf, uint subleaf)
            {
                invoke(leaf, subleaf, output);
                uint[] registers = new uint[4];
                // The four 32-bit words are read from offsets 0, 4, 8 and 12.
                for (int i = 0; i < registers.Length; i++) registers[i] = unchecked((uint)Marshal.ReadInt32(output, i * 4));
                return registers;
            }
            public void Dispose()
            {
                // Each field is zeroed after it is released, so a second Dispose call frees
                // nothing again.
                invoke = null;
                if (output != IntPtr.Zero) { Marshal.FreeHGlobal(output); output = IntPtr.Zero; }
                if (code != IntPtr.Zero) { VirtualFree(code, UIntPtr.Zero, 0x8000); code = IntPtr.Zero; }
            }
            [UnmanagedFunctionPointer(CallingConvention.Winapi)]
            private delegate void ReadRegisters(uint leaf, uint subleaf, IntPtr output);
        }

        /// <summary>
        /// Field order and sizes must stay as they are, since kernel32 reads and writes this struct
        /// directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct GroupAffinity
        {
            internal UIntPtr Mask;
            internal ushort Group;
            internal ushort Reserved0;
            internal ushort Reserved1;
            internal ushort Reserved2;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessorNumber
        {
            /// <summary>
            /// Number is compared against the logical index in ReadWorker, which only fits values
            /// up to 255.
            /// </summary>
            internal ushort Group;
            internal byte Number;
            internal byte Reserved;
        }

        /// <summary>
        /// Only Architecture is read. The later fields exist so the native call writes into a
        /// struct of the full size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SystemInfo
        {
            internal ushort Architecture;
            internal ushort Reserved;
            internal uint PageSize;
            internal IntPtr MinimumAddress;
            internal IntPtr MaximumAddress;
            internal UIntPtr ActiveProcessorMask;
            internal uint ProcessorCount;
            internal uint ProcessorType;
            internal uint AllocationGranularity;
            internal ushort ProcessorLevel;
            internal ushort ProcessorRevision;
        }
    }

    // Computes the wanted CPU mitigation override and mask DWORDs. Values are encoded as "d:<signed int>"; "absent" stands for a missing value.
    internal static class CpuMitigationPolicy
    {
        /// <summary>
        /// Key name used elsewhere to store the preference; it is not referenced in this class.
        /// </summary>
        internal const string ExpandedPreferenceKey = "EnvCpuMitigationsExpandedV1";

        /// <summary>
        /// Clears bits 3 and 6 and sets bits 0 and 1. For example, "d:72" (0x48) becomes 0, then 3,
        /// giving "d:3", and "absent" gives "d:3".
        /// </summary>
        internal static string WantedOverride(string original)
        {
            return Encode(Decode(original) & 0xFFFFFFB7U | 3U);
        }
        /// <summary>
        /// Sets bits 0 and 1 and keeps all others. For example, "d:-4" (0xFFFFFFFC) becomes
        /// 0xFFFFFFFF, giving "d:-1".
        /// </summary>
        internal static string WantedMask(string original)
        {
            return Encode(Decode(original) | 3U);
        }

        /// <summary>
        /// Requires build 19041 or later and one of the two vendor strings, compared without regard
        /// to case.
        /// </summary>
        internal static bool Supports(int build, string vendor)
        {
            return build >= 19041 &&
                (string.Equals(vendor, "GenuineIntel", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(vendor, "AuthenticAMD", StringComparison.OrdinalIgnoreCase));
        }

        private static uint Decode(string value)
        {
            // "absent" is treated as zero before the null check, so null throws FormatException
            // while "absent" does not.
            if (value == "absent") return 0;
            if (value == null || !value.StartsWith("d:", StringComparison.Ordinal)) throw new FormatException("Expected a DWORD setting");
            // The text after "d:" must parse as a signed 32-bit integer, or int.Parse throws.
            // Negative values are reinterpreted as the matching unsigned bits.
            return unchecked((uint)int.Parse(value.Substring(2), CultureInfo.InvariantCulture));
        }
        private static string Encode(uint value)
        {
            // The value is written back as a signed integer, so any value with bit 31 set is
            // encoded as negative.
            return "d:" + unchecked((int)value).ToString(CultureInfo.InvariantCulture);
        }
    }
}
