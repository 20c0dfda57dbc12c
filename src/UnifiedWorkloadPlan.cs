/*
 * Builds a thread placement plan from a classified workload set. It first checks the process's
 * allowed mask against a list of disjoint physical-core masks. If the CPU ledger is complete
 * enough and at least three allowed physical cores exist, it reserves one physical core for the
 * main thread, and a second core for the secondary thread when six or more exist. Each reservation
 * is kept only if Capacity shows that the non-reserved ledger demand still fits within 90% of the
 * remaining logical CPUs. Cores and logical CPUs are ranked by performance-mask membership, then
 * favored-mask membership, then observed running time. All unreserved allowed CPUs form the worker
 * mask, and every outcome is returned as a plan whose reason Describe prints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PaviseApp {
    // Pure capacity-admissible candidate. It is not a CPU Set partition and
    // claims no system-wide exclusivity.
    internal sealed class UnifiedWorkloadPlan {
        /// <summary>
        /// Observed threads need at least this CPU share to be listed in SelectedWorkers.
        /// </summary>
        private const double TrustedCpuShare = 0.1;
        private const double LedgerCoverageMinimum = 0.9;
        /// <summary>
        /// Tolerance, in milliseconds, for ledger timing comparisons.
        /// </summary>
        private const double TIMING_EPSILON_MS = 1e-06;
        /// <summary>
        /// Each pool may be loaded to at most 90% of its logical CPUs, which leaves 10% headroom.
        /// </summary>
        private const double CapacityUtilizationMaximum = 0.9;

        internal readonly bool Valid;
        internal readonly string Reason;
        internal readonly HardThreadChoice Primary, Secondary;
        internal readonly ulong WorkerMask;
        internal readonly ulong ReservedPhysicalMask;
        internal readonly HardThreadIdentity[] PriorityRoles;
        internal readonly HardThreadIdentity[] ObservedRoles;
        internal readonly HardThreadChoice[] SelectedWorkers;
        /// <summary>
        /// When no core is reserved, SelectedWorkers stays empty even though WorkerMask holds the
        /// whole allowed range. Primary and secondary threads are excluded by Key, and each
        /// selected worker gets the full worker mask.
        /// </summary>
        private UnifiedWorkloadPlan(bool valid, string reason, UnifiedWorkloadSet set,
            HardThreadChoice primary, HardThreadChoice secondary,
            ulong workers, ulong reserved) {
            Valid = valid; Reason = reason; Primary = primary; Secondary = secondary;
            WorkerMask = workers; ReservedPhysicalMask = reserved;
            PriorityRoles = set == null ? new HardThreadIdentity[0] :
                set.Critical.Select(node => node.Thread).ToArray();
            ObservedRoles = set == null ? new HardThreadIdentity[0] : set.Roles;
            SelectedWorkers = set == null || reserved == 0 ? new HardThreadChoice[0] :
                set.Observed.Where(node => node.CpuShare >= TrustedCpuShare &&
                    (primary == null || node.Thread.Key != primary.Thread.Key) &&
                    (secondary == null || node.Thread.Key != secondary.Thread.Key))
                .Select(node => new HardThreadChoice(node.Thread, workers)).ToArray();
        }

        internal static UnifiedWorkloadPlan Create(UnifiedWorkloadSet set, ulong allowed,
            ulong[] physicalCores, ulong performanceMask, ulong favoredMask) {
            // Invalid plans carry zero masks. The fallback plans further down are still Valid, but
            // reserve nothing.
            if (set == null || !set.Valid) return new UnifiedWorkloadPlan(false,
                set == null ? "尚无工作组" : set.Reason, set, null, null, 0, 0);
            if (allowed == 0 || physicalCores == null || physicalCores.Length == 0)
                return new UnifiedWorkloadPlan(false, "进程范围或物理拓扑未知",
                    set, null, null, 0, 0);
            ulong knownMask = 0; var allowedPhysical = new List<ulong>();
            // Core masks must be non-zero and pairwise disjoint. For example, 0x3 and 0x6 share
            // bit 1 and are rejected. Only cores that touch the allowed range become reservation
            // candidates.
            foreach (var core in physicalCores) {
                if (core == 0 || (knownMask & core) != 0)
                    return new UnifiedWorkloadPlan(false, "物理核心范围为空或重叠",
                        set, null, null, 0, 0);
                knownMask |= core;
                if ((core & allowed) != 0) allowedPhysical.Add(core);
            }
            // Every allowed logical CPU must belong to some listed physical core.
            if ((allowed & ~knownMask) != 0)
                return new UnifiedWorkloadPlan(false, "授权范围包含未知物理核心",
                    set, null, null, 0, 0);
            // These fallbacks keep the whole allowed range as the worker pool. The reason names
            // the first failing condition, in the same order as the test.
            if (set.Main == null || allowedPhysical.Count < 3 ||
                set.LedgerCoverage < LedgerCoverageMinimum ||
                !set.LedgerCapacityComplete)
                return new UnifiedWorkloadPlan(true,
                    set.Main == null ? "工作组已分类，无可信主候选；保持宽池及已确认依赖组提优" :
                    allowedPhysical.Count < 3 ? "可用物理核不足三个；未预留主副核，保持并行容量" :
                    set.LedgerCoverage < LedgerCoverageMinimum ? "全量CPU账本覆盖不足90%；保留宽池，未缩小工作池范围" :
                    "容量账本存在身份负载缺口" +
                    (set.CapacityGap.Length == 0 ? "" : "（" + set.CapacityGap + "）") +
                    "；保留宽池，未缩小工作池范围",
                    set, null, null, allowed, 0);

            // The primary core is chosen once. If its capacity check fails, no other core is tried
            // and nothing is reserved.
            ulong primaryCore = ChooseCore(allowedPhysical, set.Main.Metrics,
                performanceMask, favoredMask);
            string primaryProof;
            if (!Capacity(set, allowedPhysical, allowed, knownMask, primaryCore,
                    performanceMask, set.Main, null, out primaryProof))
                return new UnifiedWorkloadPlan(true,
                    "主核预留未通过容量核验：" + primaryProof + "；保留宽池", set, null, null,
                    allowed, 0);
            // Masking with allowed keeps the chosen sibling inside the process range. The result
            // is never empty, because allowedPhysical only holds cores that intersect allowed.
            var primary = new HardThreadChoice(set.Main.Thread,
                ChooseLogical(primaryCore & allowed, set.Main.Metrics, favoredMask));
            ulong reserved = primaryCore;
            HardThreadChoice secondary = null;
            // The secondary core is picked from cores other than the primary's, and capacity is
            // re-checked with both reserved. If that check fails, the primary reservation and its
            // proof still stand.
            if (set.Secondary != null && allowedPhysical.Count >= 6) {
                var remaining = allowedPhysical.Where(core => (core & reserved) == 0).ToList();
                ulong secondaryCore = ChooseCore(remaining, set.Secondary.Metrics,
                    performanceMask, favoredMask);
                string secondaryProof;
                if (Capacity(set, allowedPhysical, allowed, knownMask, reserved | secondaryCore,
                        performanceMask, set.Main, set.Secondary, out secondaryProof)) {
                    secondary = new HardThreadChoice(set.Secondary.Thread,
                        ChooseLogical(secondaryCore & allowed, set.Secondary.Metrics,
                            favoredMask));
                    reserved |= secondaryCore; primaryProof = secondaryProof;
                }
            }
            // Reserved holds whole physical cores, so the worker pool also excludes the reserved
            // cores' other logical CPUs.
            ulong workers = allowed & ~reserved;
            return new UnifiedWorkloadPlan(true, "稳定放置主候选" +
                (secondary == null ? "；未预留独立副核" : "及不同物理副核") +
                "；" + primaryProof + "；并行候选使用剩余宽池；仅已覆盖游戏线程避让，不声明系统级独占",
                set, primary, secondary, workers, reserved);
        }

        /// <summary>
        /// Fails unless at least two unreserved physical cores remain and the whole ledger is
        /// consistent. It then compares demand against capacity, split into P and E pools when
        /// performanceMask is non-zero. On return, reason holds either the failure cause or the
        /// demand/capacity figures.
        /// </summary>
        private static bool Capacity(UnifiedWorkloadSet set, List<ulong> cores,
            ulong allowed, ulong knownMask, ulong reserved, ulong performanceMask,
            UnifiedWorkloadNode primary, UnifiedWorkloadNode secondary, out string reason) {
            int remaining = cores.Count(core => (core & reserved) == 0);
            reason = "剩余可用物理核不足两个";
            if (remaining < 2) return false;
            reason = "全量CPU运行分布或窗口总账不可核验";
            if (!set.LedgerCapacityComplete || set.WindowMs <= 0 ||
                double.IsNaN(set.WindowMs) || double.IsInfinity(set.WindowMs))
                return false;
            double needed = 0, eDemand = 0, foundTotal = 0;
            foreach (var metric in set.Ledger) {
                Dictionary<int, double> cpus;
                // A single conflicting or unparsable ledger entry makes the whole check fail.
                if (metric.StateConflicts != 0 || !TryCpuRunning(metric, out cpus)) return false;
                // A thread with zero running time must have state data covering the full window,
                // or else proof that its CPU time did not grow.
                if (metric.RunningMs == 0 && metric.KnownMs < set.WindowMs - TIMING_EPSILON_MS &&
                    !metric.CpuZeroGrowthVerified) {
                    reason = "零运行线程的状态窗口不完整，且没有同身份CPU零增量证明";
                    return false;
                }
                foundTotal += metric.RunningMs;
                // A reserved thread is matched by both Tid and Creation. Its time is left out of
                // pool demand because it runs on its own reserved core.
                bool reservedThread = metric.Tid == primary.Thread.Tid && metric.Creation == primary.Thread.Creation ||
                    secondary != null && metric.Tid == secondary.Thread.Tid &&
                    metric.Creation == secondary.Thread.Creation;
                foreach (var entry in cpus) {
                    if (entry.Value == 0) continue;
                    // Time seen on a CPU outside the known topology makes the ledger unverifiable.
                    if (entry.Key < 0 || entry.Key >= 64 || (knownMask & (1UL << entry.Key)) == 0)
                        return false;
                    if (!reservedThread) {
                        // With no performance mask, all demand counts toward the single
                        // homogeneous pool.
                        if (performanceMask == 0 || (performanceMask & (1UL << entry.Key)) != 0)
                            needed += entry.Value; else eDemand += entry.Value;
                    }
                }
            }
            // The summed running time must equal TotalRunningCores times WindowMs, so that no
            // thread's load is missing from the ledger.
            if (Math.Abs(foundTotal - set.TotalRunningCores * set.WindowMs) >
                TIMING_EPSILON_MS) return false;
            ulong remainingMask = allowed & ~reserved;
            int pLogical = LogicalCount(performanceMask == 0 ? remainingMask :
                remainingMask & performanceMask);
            int eLogical = performanceMask == 0 ? 0 : LogicalCount(remainingMask & ~performanceMask);
            // Converts milliseconds into logical-CPU equivalents. For example, 1800 ms of demand
            // in a 1000 ms window is 1.8, which passes with two P CPUs because 1.8 <= 2 * 0.9.
            double neededPerLogical = needed / set.WindowMs;
            double eNeeded = eDemand / set.WindowMs;
            reason = "同类逻辑CPU时间需求/可用=" +
                neededPerLogical.ToString("F2", CultureInfo.InvariantCulture) + "/" + pLogical +
                (performanceMask == 0 ? "（同构）" :
                    "（P）" + "，" + eNeeded.ToString("F2", CultureInfo.InvariantCulture) +
                    "/" + eLogical + "（E）") +
                "；各池保留10%时间余量，未折算跨核型吞吐；容量按已观测运行时间判断";
            // In the homogeneous case both eNeeded and eLogical are 0, so the E test reduces to 0
            // <= 0 and passes.
            return neededPerLogical <= pLogical * CapacityUtilizationMaximum &&
                eNeeded <= eLogical * CapacityUtilizationMaximum;
        }
        /// <summary>
        /// Counts set bits by clearing the lowest one on each pass. For example, 0b1011 takes three
        /// passes.
        /// </summary>
        private static int LogicalCount(ulong mask) { int count = 0;
            while (mask != 0) { mask &= mask - 1; count++; } return count; }

        /// <summary>
        /// Prefers the structured per-CPU map and parses the text distribution only when that map
        /// is null and RunningMs is positive. With neither source, the result is empty and passes
        /// only if RunningMs is 0.
        /// </summary>
        private static bool TryCpuRunning(ThreadRelationMetrics metric,
            out Dictionary<int, double> result) {
            result = new Dictionary<int, double>();
            if (metric.CpuRunningMs != null) {
                foreach (var entry in metric.CpuRunningMs) {
                    if (double.IsNaN(entry.Value) || double.IsInfinity(entry.Value) ||
                        entry.Value < 0 || result.ContainsKey(entry.Key)) return false;
                    result.Add(entry.Key, entry.Value);
                }
            } else if (metric.RunningMs > 0) {
                foreach (var raw in (metric.CpuDistribution ?? "").Split(',')) {
                    int colon = raw.IndexOf(':'); int cpu; double ms;
                    // Each text entry must read like CPU3:12.5ms. The colon is at index 4, the CPU
                    // number is "3", and the ms text is the substring from colon+1 with length
                    // Length-colon-3, which is "12.5". NumberStyles.None rejects signs and spaces
                    // in the CPU number.
                    if (colon < 4 || !raw.StartsWith("CPU", StringComparison.Ordinal) ||
                        !raw.EndsWith("ms", StringComparison.Ordinal) ||
                        !int.TryParse(raw.Substring(3, colon - 3),
                            NumberStyles.None, CultureInfo.InvariantCulture, out cpu) ||
                        !double.TryParse(raw.Substring(colon + 1, raw.Length - colon - 3),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out ms) ||
                        double.IsNaN(ms) || double.IsInfinity(ms) || ms < 0 || result.ContainsKey(cpu))
                        return false;
                    result.Add(cpu, ms);
                }
            }
            // The per-CPU values must add up to RunningMs. Text input gets a looser tolerance of
            // 0.001 ms per entry, with a minimum of one entry.
            return Math.Abs(result.Values.Sum() - metric.RunningMs) <=
                (metric.CpuRunningMs == null ? 0.001 * Math.Max(1, result.Count) :
                    TIMING_EPSILON_MS);
        }
        /// <summary>
        /// Prefers a core with any performance CPU, then any favored CPU, then the most observed
        /// running time. The lowest mask value breaks ties. First() needs a non-empty list, which
        /// Create always provides.
        /// </summary>
        private static ulong ChooseCore(List<ulong> cores, ThreadRelationMetrics metrics,
            ulong performanceMask, ulong favoredMask) {
            return cores.OrderByDescending(core => performanceMask != 0 &&
                    (core & performanceMask) != 0)
                .ThenByDescending(core => favoredMask != 0 && (core & favoredMask) != 0)
                .ThenByDescending(core => RunningOn(core, metrics))
                .ThenBy(core => core).First();
        }

        /// <summary>
        /// Splits the mask into single-bit CPUs, then ranks them as favored first, then by observed
        /// time, then by lowest bit.
        /// </summary>
        private static ulong ChooseLogical(ulong mask, ThreadRelationMetrics metrics,
            ulong favored) {
            var cpus = new List<ulong>();
            for (int bit = 0; bit < 64; bit++)
                if ((mask & (1UL << bit)) != 0) cpus.Add(1UL << bit);
            return cpus.OrderByDescending(cpu => (cpu & favored) != 0).
                ThenByDescending(cpu => RunningOn(cpu, metrics))
                .ThenBy(cpu => cpu).First();
        }

        // Missing or malformed CPU evidence counts as zero.
        internal static double RunningOn(ulong mask, ThreadRelationMetrics metrics) {
            // Unlike TryCpuRunning, bad entries are skipped rather than failing the whole input.
            // Repeated CPUs are simply added together, and only CPUs inside the given mask count.
            double result = 0;
            foreach (var raw in (metrics.CpuDistribution ?? "").Split(',')) {
                int colon = raw.IndexOf(':'); int cpu; double ms;
                if (colon < 4 || !raw.StartsWith("CPU", StringComparison.Ordinal) ||
                    !raw.EndsWith("ms", StringComparison.Ordinal) ||
                    !int.TryParse(raw.Substring(3, colon - 3), NumberStyles.None,
                        CultureInfo.InvariantCulture, out cpu) || cpu < 0 || cpu >= 64 ||
                    (mask & (1UL << cpu)) == 0 ||
                    !double.TryParse(raw.Substring(colon + 1, raw.Length - colon - 3),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out ms) ||
                    double.IsNaN(ms) || double.IsInfinity(ms) || ms < 0) continue;
                result += ms;
            }
            return result;
        }

        /// <summary>
        /// Prints masks in hex, the selected-worker and priority-role counts, and the reason.
        /// </summary>
        internal string Describe() {
            return "主核=" + (Primary == null ? "未预留" : Primary.Thread.Key + "/0x" + Primary.Mask.ToString("X")) +
                " 副核=" + (Secondary == null ? "未预留" : Secondary.Thread.Key + "/0x" + Secondary.Mask.ToString("X")) +
                " 并行池=0x" + WorkerMask.ToString("X") +
                " 已确认池成员=" + SelectedWorkers.Length +
                " 提优角色=" + PriorityRoles.Length +
                "；" + Reason;
        }
    }
}
