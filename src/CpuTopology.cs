using System;
using System.Collections.Generic;

namespace PaviseApp
{
    /// <summary>
    /// Group-zero processor layout, read once per process. The topology records
    /// (GetLogicalProcessorInformationEx) are the primary source and the CPU-set records
    /// (GetSystemCpuSetInformation) the cross-check. Without readable topology the mask falls back
    /// to the processor count, one core per logical processor, and AllMaskReconciled is set so
    /// callers do not trust it for core placement.
    /// </summary>
    internal static class CpuTopology
    {
        sealed class Layout
        {
            internal ulong All, Perf;
            internal ulong[] Cores = new ulong[0];
            internal bool MultiGroup, Agree, Reconciled, Hybrid;
        }

        static readonly Lazy<Layout> layout = new Lazy<Layout>(Read);

        internal static ulong AllMask { get { return layout.Value.All; } }
        internal static ulong PerfMask { get { return layout.Value.Perf; } }
        internal static bool Hybrid { get { return layout.Value.Hybrid; } }
        internal static bool MultiGroup { get { return layout.Value.MultiGroup; } }
        internal static bool TopologySourcesAgree { get { return layout.Value.Agree; } }
        internal static bool AllMaskReconciled { get { return layout.Value.Reconciled; } }
        internal static int PhysicalCoreCount { get { return layout.Value.Cores.Length; } }
        /// <summary>
        /// A copy, so callers may not change the shared layout.
        /// </summary>
        internal static ulong[] PhysicalCoreMasks() { return (ulong[])layout.Value.Cores.Clone(); }

        static CpuTopologyEvidence Evidence(Func<byte[]> source, Func<byte[], CpuTopologyEvidence> parse)
        {
            // A missing API (Mono, old Windows) reads as no buffer, which the parser reports as
            // unavailable.
            byte[] raw;
            try { raw = source(); } catch (Exception) { raw = null; }
            return parse(raw);
        }

        static Layout Read()
        {
            CpuTopologyEvidence topology = Evidence(Native.LogicalProcessorInformation, CpuTopologyEvidence.FromTopology);
            CpuTopologyEvidence sets = Evidence(() => Native.SystemCpuSetInformation(IntPtr.Zero), CpuTopologyEvidence.FromCpuSets);
            Layout result = new Layout { MultiGroup = topology.MultiGroup || sets.MultiGroup };
            CpuTopologyEvidence chosen = topology.Valid ? topology : sets.Valid ? sets : null;
            if (chosen != null)
            {
                result.All = chosen.LogicalMask;
                result.Cores = (ulong[])chosen.CoreMasks.Clone();
                Array.Sort(result.Cores);
            }
            else
            {
                int count = Math.Min(64, Math.Max(1, Environment.ProcessorCount));
                result.All = count == 64 ? ulong.MaxValue : (1UL << count) - 1;
                var cores = new List<ulong>();
                for (int i = 0; i < count; i++) cores.Add(1UL << i);
                result.Cores = cores.ToArray();
            }
            result.Reconciled = !topology.Valid;
            result.Agree = topology.Valid && sets.Valid && topology.LogicalMask == sets.LogicalMask && SameCores(topology.CoreMasks, sets.CoreMasks);
            Classify(result, chosen);
            return result;
        }

        static bool SameCores(ulong[] a, ulong[] b)
        {
            if (a.Length != b.Length) return false;
            var left = new HashSet<ulong>(a);
            foreach (ulong core in b) if (!left.Remove(core)) return false;
            return left.Count == 0;
        }

        /// <summary>
        /// Hybrid parts report more than one efficiency class; the highest class is the
        /// performance set. Where the classes are not known for every processor, the CPUID core
        /// type (0x40 performance, 0x20 efficient) is used, and only when it is known for all.
        /// </summary>
        static void Classify(Layout result, CpuTopologyEvidence evidence)
        {
            result.Perf = result.All;
            int[] classes = evidence == null ? null : evidence.Classes;
            bool known = classes != null;
            int low = int.MaxValue, high = int.MinValue;
            for (int i = 0; known && i < 64; i++)
            {
                if ((result.All & (1UL << i)) == 0) continue;
                if (classes[i] < 0) known = false;
                else { low = Math.Min(low, classes[i]); high = Math.Max(high, classes[i]); }
            }
            if (known && low != int.MaxValue)
            {
                if (low == high) return;
                ulong perf = 0;
                for (int i = 0; i < 64; i++) if ((result.All & (1UL << i)) != 0 && classes[i] == high) perf |= 1UL << i;
                result.Perf = perf; result.Hybrid = true;
                return;
            }
            int[] types;
            try { types = CpuCoreTypeProbe.Read(result.All); } catch (Exception) { return; }
            ulong performance = 0, efficient = 0;
            for (int i = 0; i < 64; i++)
            {
                if ((result.All & (1UL << i)) == 0) continue;
                if (types == null || i >= types.Length) return;
                if (types[i] == 0x40) performance |= 1UL << i;
                else if (types[i] == 0x20) efficient |= 1UL << i;
                else return;
            }
            if (performance != 0 && efficient != 0) { result.Perf = performance; result.Hybrid = true; }
        }
    }
}
