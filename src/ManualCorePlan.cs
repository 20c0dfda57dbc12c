/*
 * Describes a hand-picked set of logical processors for a game, with optional isolation and hard
 * affinity, stored as pipe-separated text under a profile override key. Encode writes the text,
 * Parse rebuilds a plan from it, and Raw fetches it from a profile. The text embeds a topology
 * stamp, so Validate rejects a plan made for different processors. RuntimePlan wraps the plan as
 * an AutoCorePlan whose Blocked field holds Validate's result.
 */
using System;
using System.Globalization;

namespace PaviseApp {
    internal sealed class ManualCorePlan {
        internal const string Key = "GmManualCorePlanV2";
        internal const int MinLogical = 1;
        internal readonly ulong GameMask; internal readonly bool Isolation;
        internal readonly bool HardAffinity;
        internal readonly string Topology;
        internal ManualCorePlan(ulong gameMask, bool isolation, string topology,
                bool hardAffinity = false) {
            GameMask = gameMask; Isolation = isolation; Topology = topology;
            HardAffinity = hardAffinity;
        }
        /// <summary>
        /// Produces "1|topology|mask|isolation", or with hard affinity "2|...|1"; topology "F,3,C",
        /// mask 0xC and isolation on give "1|F,3,C|C|1".
        /// </summary>
        internal string Encode() {
            return (HardAffinity ? "2|" : "1|") + Topology + "|" +
                GameMask.ToString("X", CultureInfo.InvariantCulture) + "|" +
                (Isolation ? "1" : "0") +
                (HardAffinity ? "|1" : "");
        }
        /// <summary>
        /// Joins the all mask and each core mask as uppercase hex, so all 0xF with cores 0x3 and
        /// 0xC becomes "F,3,C".
        /// </summary>
        internal static string Stamp(ulong all, ulong[] physical) {
            string value = all.ToString("X", CultureInfo.InvariantCulture);
            if (physical != null) foreach (ulong m in physical)
                value += "," + m.ToString("X", CultureInfo.InvariantCulture);
            return value;
        }
        internal static string CurrentStamp() {
            return Stamp(CpuTopology.AllMask, CpuTopology.PhysicalCoreMasks());
        }
        internal static ManualCorePlan Parse(string text) {
            // Empty or oversized text and any malformed field yield null rather than an exception.
            if (string.IsNullOrEmpty(text) || text.Length > 1200) return null;
            string[] parts = text.Split(new char[] { '|' });
            // Five fields pass only in the hard-affinity form with a leading "2" and trailing "1";
            // otherwise exactly four fields led by "1" are required.
            bool hardAffinity = parts.Length == 5 && parts[0] == "2" && parts[4] == "1";
            if (parts.Length != 4 && !hardAffinity ||
                (parts[0] != "1" && !hardAffinity) || (parts[3] != "0" && parts[3] != "1"))
                return null;
            ulong mask;
            if (!Hex(parts[2], out mask) || mask == 0) return null;
            string[] ids = parts[1].Split(new char[] { ',' });
            // The stamp must hold the all mask plus one to 64 core masks, each nonzero hex.
            if (ids.Length < 2 || ids.Length > 65) return null;
            foreach (string id in ids) { ulong value; if (!Hex(id, out value) || value == 0) return null; }
            // Uppercasing lets the stored stamp compare equal to Stamp's uppercase output.
            return new ManualCorePlan(mask, parts[3] == "1", parts[1].ToUpperInvariant(),
                hardAffinity);
        }
        static bool Hex(string text, out ulong value) {
            value = 0;
            return text.Length > 0 && text.Length <= 16 && ulong.TryParse(text,
                NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
        }
        internal static string Raw(GameProfile profile) {
            string value; return profile != null && profile.Overrides.TryGetValue(Key, out value) ? value : null;
        }
        /// <summary>
        /// Returns a text resource key for the first failed rule, or null when the plan may apply.
        /// The stamp must match, and the core masks must be nonzero, disjoint, inside all and
        /// together equal to all.
        /// </summary>
        internal string Validate(ulong all, ulong[] physical, ulong allocated,
                bool supported, bool topologyTrusted) {
            if (!topologyTrusted || Topology != Stamp(all, physical))
                return "schedule.manual.topology";
            ulong union = 0;
            if (physical == null || physical.Length == 0) return "schedule.manual.topology";
            foreach (ulong m in physical) {
                if (m == 0 || (m & ~all) != 0 || (union & m) != 0)
                    return "schedule.manual.topology";
                union |= m;
            }
            if (union != all) return "schedule.manual.topology";
            if ((GameMask & ~all) != 0 || AutoCores.CountBits(GameMask) < MinLogical)
                return "schedule.manual.minimum";
            ulong resolved = AutoCores.WholeCores(GameMask, physical);
            // With isolation the whole-core mask is what gets reserved, so that mask is tested
            // against allocated cores.
            ulong use = Isolation ? resolved : GameMask;
            if ((use & allocated) != 0) return "schedule.manual.allocated";
            if (!Isolation) return null;
            if (!supported) return "schedule.auto.unsupported";
            if (allocated != 0) return "schedule.manual.allocated";
            if (AutoCores.ValidateRange(resolved, GameMask, all, physical, allocated, true) != null)
                return "schedule.manual.spare";
            return null;
        }
        internal string ValidateCurrent(ulong allocated) {
            // Topology is trusted only in a 64-bit process on one processor group, with agreeing
            // sources and an unreconciled all mask.
            return Validate(CpuTopology.AllMask, CpuTopology.PhysicalCoreMasks(),
                allocated, AutoCores.Supported,
                IntPtr.Size == 8 && !CpuTopology.MultiGroup &&
                CpuTopology.TopologySourcesAgree && !CpuTopology.AllMaskReconciled);
        }
        /// <summary>
        /// True only when the plan covers every processor without isolation; a zero all mask never
        /// counts.
        /// </summary>
        internal bool IsUnrestricted(ulong all) {
            return all != 0 && GameMask == all && !Isolation;
        }
        internal AutoCorePlan RuntimePlan() {
            // Allocated cores are read once so Allocated and the Blocked check share one snapshot.
            ulong allocated = AutoCores.LiveAllocated();
            ulong[] physical = CpuTopology.PhysicalCoreMasks();
            ulong cores = AutoCores.WholeCores(GameMask, physical);
            return new AutoCorePlan { Exclusive = Isolation ? cores : GameMask,
                Cores = AutoCores.PhysicalCount(cores, physical),
                Logical = AutoCores.CountBits(GameMask), Allocated = allocated,
                Kind = "manual", Blocked = ValidateCurrent(allocated) };
        }
    }
}
