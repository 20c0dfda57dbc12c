/*
 * Works out and reports exclusive-core placement for a game. AutoCoreGovernor tracks whether
 * exclusive cores are requested and tells the caller when to release them. The static helpers
 * check a proposed isolation mask against the physical-core layout, where each core is given as a
 * bit mask of its logical processors. A status snapshot is swapped in whole through Publish and
 * turned into a diagnostic line.
 */
using System;
using System.Diagnostics;

namespace PaviseApp {
internal sealed class AutoCoreGovernor
{
    private readonly int capacity, logical;
    internal bool Exclusive { get; private set; }
    internal string Blocked { get; private set; }

    internal AutoCoreGovernor(int exclusiveCores, int exclusiveLogical) {
        capacity = exclusiveCores; logical = exclusiveLogical;
    }
    internal void EngageManual() {
        // Blocked is never cleared once set, so after any Block call manual engagement is refused
        // for the life of this instance.
        if (Blocked == null && capacity > 0 && logical >= 1) Exclusive = true;
    }
    internal AutoCoreStep Pause() {
        // A blocked governor returns None here because Block already reported the release when it
        // cleared Exclusive.
        if (Blocked != null || !Exclusive) return AutoCoreStep.None;
        Exclusive = false;
        return AutoCoreStep.Release;
    }
    internal AutoCoreStep Block(string reason) {
        // The first reason is kept; later calls do not overwrite it.
        if (Blocked == null) Blocked = reason;
        if (!Exclusive) return AutoCoreStep.None;
        Exclusive = false;
        return AutoCoreStep.Release;
    }
}

internal sealed class AutoCorePlan {
    public ulong Exclusive;
    public int Cores, Logical;
    public string Kind = "", Blocked;
    public ulong Allocated;
    public bool Available { get { return Blocked == null && Exclusive != 0UL; } }
}

internal static class AutoCores
{
    internal const int MinSpareCores = 2, MinGameLogical = 2;
    internal const int WindowMs = 5000, MaxWindowMs = 60000;
    internal static readonly string[] RetiredSettings = new string[] {
        "GmManualCorePlanV1", "GmCoreMask", "GmStrictCores",
        "GmCoreDomainAlt", "GmHeavySqueezeV2", "GmHeavyCoreMaskV1",
        "GmHardAffinityV1", "GmAffinityGuardV1" };
    private static volatile AutoCoreStatus status = new AutoCoreStatus();
    internal static long NowTicks {
        get { long q = Stopwatch.GetTimestamp(), f = Stopwatch.Frequency;
            // Splitting the timestamp into whole seconds and remainder keeps q * 10^7 from
            // overflowing for large counters. For example, f = 3,000,000 and q = 4,500,000 give
            // 10,000,000 + 5,000,000 = 15,000,000 ticks, which is 1.5 s.
            return (q / f) * 10000000L + (q % f) * 10000000L / f; }
    }
    internal static AutoCoreStatus Status { get { return status; } }
    internal static bool Supported {
        // Requires a 64-bit process, OS build 19041 or later and a single processor group, since
        // masks here are one 64-bit word.
        get { return IntPtr.Size == 8 && Native.OsBuild() >= 19041 &&
                !CpuTopology.MultiGroup; }
    }
    /// <summary>
    /// A null argument is replaced by an empty status, so Status never returns null.
    /// </summary>
    internal static void Publish(AutoCoreStatus next) { if (next == null) next = new AutoCoreStatus(); status = next; }
    internal static ulong WholeCores(ulong mask, ulong[] cores) {
        ulong r = 0UL; if (cores == null) return r;
        // Widens the mask to full cores. With cores {0x3, 0xC} and mask 0x4, the result is 0xC.
        foreach (ulong c in cores) if ((c & mask) != 0UL) r |= c; return r;
    }
    internal static int CountBits(ulong mask) {
        // Each pass clears the lowest set bit, so the loop runs once per set bit.
        int n = 0; while (mask != 0UL) { mask &= mask - 1UL; n++; }
        return n;
    }
    internal static int PhysicalCount(ulong mask, ulong[] cores) {
        int n = 0;
        // Counts only cores lying entirely inside the mask.
        if (cores != null) foreach (ulong c in cores) if (c != 0UL && (mask & c) == c) n++;
        return n;
    }
    internal static ulong LiveAllocated() {
        // Any failure reads as nothing allocated.
        try { IsolationCpuState s = new CoreIsolationNative().ReadSystem(IntPtr.Zero); return s == null ? 0UL : s.Allocated; }
        catch { return 0UL; }
    }
    internal static string DiagnosticLine() {
        AutoCoreStatus s = Status; AutoCorePlan p = s.Plan;
        string kind = p == null ? "no manual plan"
            : p.Available ? p.Kind + " 0x" + p.Exclusive.ToString("X") + " (" + p.Cores + " cores)" : "unavailable " + p.Blocked;
        if (p != null && p.Allocated != 0UL) kind += " · allocated 0x" + p.Allocated.ToString("X");
        // The checks run in priority order, so pending recovery hides every later state.
        string state = s.Pending ? "recovery pending" : s.ObservationOnly ? "disabled" : !s.Watching ? "no match"
            : s.Engaged ? "exclusive" : s.Exclusive ? "exclusive requested" : s.Blocked != null ? "shared (" + s.Blocked + ")" : "shared";
        if (s.Unrestricted && !s.Pending) return kind + " · 全选不额外限制，保留系统原范围 · 未接管范围，未核验为全机范围";
        return kind + " · " + state + " · game 0x" + s.GameMask.ToString("X") + " · hard target 0x" + s.ExpectedMask.ToString("X") +
            " · observed " + (s.AffinityRead ? "0x" + s.ObservedMask.ToString("X") : "unreadable") +
            " · verified " + s.AffinityVerified + " · job protected " + s.JobAffinity +
            (string.IsNullOrEmpty(s.JobFallbackReason) ? "" : " · job unavailable " + s.JobFallbackReason) +
            " · background " + s.BackgroundMoved +
            (string.IsNullOrEmpty(s.BackgroundAffinityDetail) ? "" : " · " + s.BackgroundAffinityDetail) +
            " · work wall " + s.WorkMs.ToString("F1") + "ms" +
            (string.IsNullOrEmpty(s.PlacementEvidence) ? "" : " · placement {" + s.PlacementEvidence + "}");
    }
    internal static string AffinityProtectionText(AutoCoreStatus status) {
        if (status != null && status.Unrestricted) return PerformancePolicy.Text("全选不额外限制，保留系统原范围",
            "All selected; keep the system's existing range");
        return PerformancePolicy.Text("核心绑定已生效", "Core affinity active");
    }
    internal static string ValidateRange(ulong isolation, ulong game, ulong all, ulong[] cores, ulong allocated,
        bool manual = false) {
        // Returns null when the range is valid, otherwise a short category code.
        if (all == 0UL || cores == null || cores.Length == 0) return "topology";
        ulong cover = 0UL;
        foreach (ulong c in cores) {
            if (c == 0UL || (c & ~all) != 0UL || (cover & c) != 0UL) return "topology";
            cover |= c;
        }
        if (cover != all) return "topology";
        // Automatic plans need at least MinGameLogical game processors, while manual plans need
        // only one.
        if (game == 0UL || (game & ~all) != 0UL || CountBits(game) < (manual ? 1 : MinGameLogical)) return "game";
        if (isolation == 0UL || (isolation & ~all) != 0UL ||
            (!manual && (isolation & 1UL) != 0UL) || WholeCores(isolation, cores) != isolation) return "whole";
        int spare = 0;
        // A spare core is one outside the isolation with at least one processor not yet allocated.
        // With cores {0x3, 0xC, 0x30}, isolation 0x30 and allocated 0xC, only 0x3 counts, so the
        // result is "spare".
        foreach (ulong c in cores) if ((c & isolation) == 0UL && (c & ~allocated) != 0UL) spare++;
        return spare >= MinSpareCores ? null : "spare";
    }

    internal static bool WindowUsable(ThreadTimes before, ThreadTimes after) {
        if (before == null || after == null || before.Creation != after.Creation) return false;
        long elapsed = after.Ticks - before.Ticks;
        // Accepts 4 s to 60 s in 100 ns ticks. The samples must share one Creation value.
        return elapsed >= 40000000L && elapsed <= MaxWindowMs * 10000L;
    }
}

internal sealed class AutoCoreStatus
{
    public AutoCorePlan Plan;
    public string Game, ProfileId, Blocked, BackgroundAffinityDetail, PlacementEvidence, JobFallbackReason;
    public bool Watching, Exclusive, Engaged, Pending, ObservationOnly;
    public bool Unrestricted, Manual, ManualIsolation, AffinityRead, AffinityVerified, JobAffinity;
    public int BackgroundMoved;
    public double WorkMs, WorkMaxMs;
    public ulong GameMask, ExpectedMask, ObservedMask;
}
}
