/*
 * Picks one logical CPU bit for isolated rendering. It checks the allowed mask against disjoint
 * physical core masks, ranks the allowed cores, then ranks that core's allowed CPUs. A second
 * check tests whether other cores stay free.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace PaviseApp {
    internal static class RenderIsolationPlan {
        internal static ulong Choose(ulong allowed, ulong[] physicalCores, ulong performanceMask, ulong favoredMask, ThreadRelationMetrics presenter, out string reason) {
            reason = null;
            if (allowed == 0UL || physicalCores == null || physicalCores.Length == 0) {
                reason = "进程范围或物理拓扑未知"; return 0UL;
            }
            ulong universe = 0UL;
            List<ulong> owned = new List<ulong>();
            foreach (ulong core in physicalCores) {
                // A zero or overlapping core mask rejects the whole topology, so each CPU bit maps
                // to at most one core.
                if (core == 0UL || (universe & core) != 0UL) {
                    reason = "物理核心范围为空或重叠"; return 0UL;
                }
                universe |= core;
                if ((core & allowed) != 0UL) owned.Add(core);
            }
            // Allowed bits outside every listed core also fail, with 0 returned and reason set.
            if ((allowed & ~universe) != 0UL) { reason = "授权范围包含未知物理核心"; return 0UL; }
            if (owned.Count == 0) { reason = "授权范围内没有可用物理核"; return 0UL; }
            // Cores rank by performance, then favored, then not holding CPU 0 (false sorts first),
            // then presenter activity, then lowest mask.
            ulong chosenCore = owned
                .OrderByDescending(core => performanceMask != 0UL && (core & performanceMask) != 0UL)
                .ThenByDescending(core => favoredMask != 0UL && (core & favoredMask) != 0UL)
                .ThenBy(core => (core & 1UL) != 0UL)
                .ThenByDescending(core => RunningOn(core, presenter))
                .ThenBy(core => core)
                .First();
            ulong preferredCpus = chosenCore & allowed;
            List<ulong> cpus = new List<ulong>();
            // Splits the core into single bits; core 0b1100 with allowed 0b0100 yields just
            // 0b0100.
            for (int bit = 0; bit < 64; bit++) {
                if ((preferredCpus & (1UL << bit)) != 0) cpus.Add(1UL << bit);
            }
            return cpus.OrderByDescending(cpu => favoredMask != 0UL && (cpu & favoredMask) != 0UL)
                .ThenByDescending(cpu => RunningOn(cpu, presenter))
                .ThenBy(cpu => cpu)
                .First();
        }

        internal static bool LeavesRoomForOthers(ulong allowed, ulong[] physicalCores, ulong reservedCores) {
            if (allowed == 0UL || physicalCores == null) return false;
            // Needs at least two allowed cores disjoint from reservedCores.
            return physicalCores.Count(core => (core & reservedCores) == 0UL && (core & allowed) != 0UL) >= 2;
        }

        private static double RunningOn(ulong mask, ThreadRelationMetrics presenter) {
            // A null presenter scores 0, leaving ties to mask order.
            return presenter == null ? 0.0 : UnifiedWorkloadPlan.RunningOn(mask, presenter);
        }
    }
}
