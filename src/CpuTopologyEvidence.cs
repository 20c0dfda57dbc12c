/*
 * Parses two binary buffers of variable-length records into a summary of which logical processors
 * in group 0 exist, how they group into cores, and a per-processor class byte. FromTopology walks
 * relationship-tagged records and cross-checks core masks against the group table, while
 * FromCpuSets builds the same summary from per-processor records keyed by a core byte. Both stop
 * at the first malformed record and return an instance with Valid false and a Reason string. Any
 * processor outside group 0 rejects the result once the whole buffer is read.
 */
using System;
using System.Collections.Generic;

namespace PaviseApp {
    /// <summary>
    /// Only instances that reach a success path have Valid set, Reason "ok" and a non-null Classes;
    /// invalid ones keep the defaults.
    /// </summary>
    internal sealed class CpuTopologyEvidence {
        internal bool Valid;
        internal string Reason = "unavailable";
        internal bool MultiGroup;
        internal ulong LogicalMask;
        internal ulong[] CoreMasks = new ulong[0];
        /// <summary>
        /// Indexed by bit position 0 to 63; -1 marks a processor no record described.
        /// </summary>
        internal int[] Classes;

        static int[] UnknownClasses() {
            int[] values = new int[64];
            for (int i = 0; i < values.Length; i++) values[i] = -1;
            return values;
        }

        static CpuTopologyEvidence Invalid(string reason, bool multiGroup) {
            return new CpuTopologyEvidence{Reason = reason, MultiGroup = multiGroup};
        }

        internal static CpuTopologyEvidence FromTopology(byte[] bytes) {
            if (bytes == null || bytes.Length == 0) return Invalid("topology-unavailable", false);
            var cores = new List<ulong>();
            int[] classes = UnknownClasses();
            ulong allCores = 0, fullMask = 0;
            bool sawGroups = false, multiGroup = false;
            int offset = 0;
            while (offset < bytes.Length) {
                // Each record header needs 8 bytes, a 4-byte relationship and a 4-byte size, so a
                // shorter tail is rejected.
                if (bytes.Length - offset < 8) return Invalid("truncated-topology", multiGroup);
                int relationship = BitConverter.ToInt32(bytes, offset);
                uint recordSize = BitConverter.ToUInt32(bytes, offset + 4);
                // Requiring at least 8 bytes makes offset always advance, so the loop cannot spin
                // on a zero size.
                if (recordSize < 8 || recordSize > bytes.Length - offset) return Invalid("invalid-topology-record", multiGroup);
                int size = (int)recordSize;
                if (relationship == 0) {
                    if (size < 48 || BitConverter.ToUInt16(bytes, offset + 30) != 1) return Invalid("invalid-core-record", multiGroup);
                    ushort group = BitConverter.ToUInt16(bytes, offset + 40);
                    ulong mask = BitConverter.ToUInt64(bytes, offset + 32);
                    if (mask == 0) return Invalid("empty-core", multiGroup);
                    if (group != 0) multiGroup = true;
                    else {
                        // Cores must not share bits: masks 0b0011 then 0b0110 overlap on bit 1 and
                        // are rejected.
                        if ((mask & allCores) != 0) return Invalid("overlapping-cores", multiGroup);
                        allCores |= mask;
                        cores.Add(mask);
                        // Copies the byte at offset 9 into Classes for every bit set in this
                        // core's mask.
                        for (int i = 0; i < 64; i++) if ((mask & (1UL << i)) != 0) classes[i] = bytes[offset + 9];
                    }
                } else if (relationship == 4) {
                    // A second group record is rejected. Size 80 leaves room for exactly one
                    // 48-byte entry after the 32-byte header.
                    if (sawGroups || size < 80) return Invalid("invalid-processor-groups", multiGroup);
                    sawGroups = true;
                    int active = BitConverter.ToUInt16(bytes, offset + 10), maximum = BitConverter.ToUInt16(bytes, offset + 8);
                    // For size 80, (80 - 32) / 48 = 1, so only one active group fits.
                    if (active < 1 || active > maximum || active > (size - 32) / 48) return Invalid("invalid-group-count", multiGroup);
                    if (active > 1) multiGroup = true;
                    for (int i = 0; i < active; i++) {
                        int group = offset + 32 + i * 48;
                        ulong mask = BitConverter.ToUInt64(bytes, group + 40);
                        int bits = 0;
                        // Clears the lowest set bit each pass: mask 0b1011 takes three passes, so
                        // bits = 3.
                        for (ulong m = mask; m != 0; m &= m - 1) bits++;
                        if (bits == 0 || bits != bytes[group + 1] || bits > bytes[group] || bytes[group] > 64) return Invalid("invalid-active-mask", multiGroup);
                        // Only group 0's active mask is kept, and it is the set that the core
                        // masks must cover.
                        if (i == 0) fullMask = mask;
                    }
                }
                offset += size;
            }
            // This check comes after the loop, so this reason is returned only when every record
            // parsed.
            if (multiGroup) return Invalid("multiple-processor-groups", true);
            // The union of core masks must equal group 0's active mask exactly. Any gap or extra
            // bit fails.
            if (!sawGroups || fullMask == 0 || allCores != fullMask) return Invalid("incomplete-core-coverage", false);
            return new CpuTopologyEvidence{Valid = true, Reason = "ok", LogicalMask = allCores, CoreMasks = cores.ToArray(), Classes = classes};
        }

        internal static CpuTopologyEvidence FromCpuSets(byte[] bytes) {
            if (bytes == null || bytes.Length == 0) return Invalid("cpu-sets-unavailable", false);
            var coreRecords = new Dictionary<byte, ulong>();
            var ids = new HashSet<uint>();
            var logical = new HashSet<int>();
            int[] classes = UnknownClasses();
            ulong logicalMask = 0;
            bool multiGroup = false;
            int offset = 0;
            while (offset < bytes.Length) {
                if (bytes.Length - offset < 8) return Invalid("truncated-cpu-sets", multiGroup);
                uint recordSize = BitConverter.ToUInt32(bytes, offset);
                if (recordSize < 8 || recordSize > bytes.Length - offset) return Invalid("invalid-cpu-set-record", multiGroup);
                int size = (int)recordSize;
                if (BitConverter.ToInt32(bytes, offset + 4) == 0) {
                    // The bit index at offset 14 must be below 64 so it can shift a ulong.
                    if (size < 32 || bytes[offset + 14] >= 64) return Invalid("invalid-cpu-set", multiGroup);
                    ushort group = BitConverter.ToUInt16(bytes, offset + 12);
                    int bit = bytes[offset + 14];
                    // Both the 4-byte id and the group-and-bit position must be new. Group 1 bit 3
                    // maps to 67, so it cannot collide with group 0.
                    if (!ids.Add(BitConverter.ToUInt32(bytes, offset + 8)) || !logical.Add(group * 64 + bit)) return Invalid("duplicate-cpu-set", multiGroup);
                    if (group != 0) multiGroup = true;
                    else {
                        byte core = bytes[offset + 15];
                        ulong current;
                        // When the core is missing, current becomes 0, so the first processor
                        // starts a new mask.
                        coreRecords.TryGetValue(core, out current);
                        coreRecords[core] = current | (1UL << bit);
                        logicalMask |= 1UL << bit;
                        classes[bit] = bytes[offset + 18];
                    }
                }
                offset += size;
            }
            if (multiGroup) return Invalid("multiple-processor-groups", true);
            // Unlike FromTopology, there is no coverage check. Only a non-empty group-0 mask is
            // required.
            if (logicalMask == 0) return Invalid("empty-cpu-sets", false);
            return new CpuTopologyEvidence{Valid = true, Reason = "ok", LogicalMask = logicalMask,
                CoreMasks = new List<ulong>(coreRecords.Values).ToArray(), Classes = classes};
        }
    }
}
