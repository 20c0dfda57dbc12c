/*
 * Keeps a fixed array of repair tweaks, each pairing a string key with delegates that forward to
 * one tweak class's static check, repair, restore, describe and ownership members. Callers
 * enumerate All or look an entry up with Find, then invoke its delegates. No tweak code runs until
 * a delegate is called.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PaviseApp {
// ----------------------------------------------------------------------------
// 修复目录。新增/删除调优项只改这里一处。
internal static class RepairCatalog {
    public static IEnumerable<RepairTweak> All { get { return Items; } }

    public static RepairTweak Find(string key) {
        // The key comparison is ordinal and case-sensitive, so "Net" does not match "net". The
        // scan returns the first match in array order, or null when no key matches, including for
        // a null key.
        foreach (RepairTweak t in Items) if (string.Equals(t.Key, key, StringComparison.Ordinal)) return t;
        return null;
    }

    /// <summary>
    /// The array order is both the order that All yields and the order that Find searches.
    /// </summary>
    private static readonly RepairTweak[] Items = new RepairTweak[] {
        new RepairTweak("net", delegate(){return NetTweak.NeedsRepair();}, delegate(){return NetTweak.Repair();}, delegate(){return NetTweak.Restore();}, delegate(){return NetTweak.Describe();}, delegate(){return NetTweak.RepairedByPavise;}),
        new RepairTweak("quantum", delegate(){return QuantumTweak.NeedsRepair();}, delegate(){return QuantumTweak.Repair();}, delegate(){return QuantumTweak.Restore();}, delegate(){return QuantumTweak.Describe();}, delegate(){return QuantumTweak.RepairedByPavise;}),
        new RepairTweak("linkmetric", delegate(){return LinkMetricTweak.NeedsRepair();}, delegate(){return LinkMetricTweak.Repair();}, delegate(){return LinkMetricTweak.Restore();}, delegate(){return LinkMetricTweak.Describe();}, delegate(){return LinkMetricTweak.RepairedByPavise;}),
        new RepairTweak("fth", delegate(){return FthTweak.NeedsRepair();}, delegate(){return FthTweak.Repair();}, delegate(){return FthTweak.Restore();}, delegate(){return FthTweak.Describe();}, delegate(){return FthTweak.RepairedByPavise;})
    };
}

internal sealed class RepairTweak {
    public readonly string Key;
    public readonly Func<bool> NeedsRepair, Repair, Restore, RepairedByPavise;
    public readonly Func<string> Describe;
    public RepairTweak(string key, Func<bool> needsRepair, Func<bool> repair, Func<bool> restore, Func<string> describe, Func<bool> repairedByPavise) {
        Key = key; NeedsRepair = needsRepair; Repair = repair; Restore = restore; Describe = describe; RepairedByPavise = repairedByPavise;
    }
}
}
