/*
 * Works out how a thread-boost setting relates to the thread pinned in a game's critical-thread
 * lane, and turns that result into a status message. Classify first checks the mode and whether
 * boost is enabled. Frame mode then relies on a flag that FrameAssociated can compute. Candidate
 * mode compares the lane's thread with candidate identities by TID and creation time. Text maps
 * the result to its message, using the TID that Classify returns through sameTid. Nothing is
 * shared between calls; each method reads only its arguments.
 */
namespace PaviseApp
{
    internal static class CriticalThreadBoostCouplingPolicy
    {
        /// <summary>
        /// The mode is checked before boostEnabled, so "off" yields BoostOff even when boost is
        /// disabled, and any mode other than "off", "candidate" or "frame" yields Unknown.
        /// </summary>
        internal static CriticalThreadBoostCoupling Classify(bool boostEnabled, string mode,
            bool laneEligible, int pid, long birth, CriticalThreadLaneThread lane,
            HardThreadIdentity[] candidates, bool candidateFrameAssociated, out int sameTid)
        {
            // sameTid stays 0 on every outcome except SameThread.
            sameTid = 0;
            if (mode == "off") return CriticalThreadBoostCoupling.BoostOff;
            if (mode != "candidate" && mode != "frame") return CriticalThreadBoostCoupling.Unknown;
            if (!boostEnabled) return CriticalThreadBoostCoupling.BoostDisabled;

            // A null or empty candidate array counts as no selection, so only the configured mode
            // is reported (FrameSelected or CandidateSelected).
            bool selected = candidates != null && candidates.Length > 0;
            // Frame mode ignores laneEligible, pid, birth and lane; only candidateFrameAssociated
            // decides between FrameAssociated and FrameOther.
            if (mode == "frame")
            {
                if (!selected) return CriticalThreadBoostCoupling.FrameSelected;
                return candidateFrameAssociated
                    ? CriticalThreadBoostCoupling.FrameAssociated
                    : CriticalThreadBoostCoupling.FrameOther;
            }

            if (!laneEligible) return CriticalThreadBoostCoupling.CandidateUnsupported;
            if (!selected) return CriticalThreadBoostCoupling.CandidateSelected;
            // The lane must belong to this exact process instance. For example, pid 100 with a
            // different process birth time gives BoostInactive, which guards against a reused pid.
            if (lane == null || pid <= 0 || birth <= 0 || lane.Pid != pid || lane.ProcessBirth != birth)
                return CriticalThreadBoostCoupling.BoostInactive;
            // The process matches, but the lane has no usable thread identity, so no thread
            // comparison is attempted.
            if (lane.Tid <= 0 || lane.ThreadBirth <= 0) return CriticalThreadBoostCoupling.Unknown;
            foreach (HardThreadIdentity c in candidates)
            {
                // TID and creation time must both match, so a recycled TID with a different
                // creation time falls through to OtherThread. The first match wins.
                if (c != null && c.Tid == lane.Tid && c.Creation == lane.ThreadBirth)
                {
                    sameTid = c.Tid;
                    return CriticalThreadBoostCoupling.SameThread;
                }
            }
            return CriticalThreadBoostCoupling.OtherThread;
        }

        /// <summary>
        /// Returns true as soon as any choice's thread has the same TID and creation time as any
        /// role fact. Null choices, null threads and null facts are skipped, and a null array gives
        /// false.
        /// </summary>
        internal static bool FrameAssociated(HardThreadChoice[] choices, CriticalThreadRoleFact[] roles)
        {
            if (choices == null || roles == null) return false;
            foreach (HardThreadChoice choice in choices)
            {
                if (choice == null || choice.Thread == null) continue;
                foreach (CriticalThreadRoleFact fact in roles)
                {
                    if (fact != null && fact.Tid == choice.Thread.Tid && fact.Creation == choice.Thread.Creation)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unified and Classic are never returned by Classify but still get text here. Unknown,
        /// like any value without a case, returns an empty string. The tid argument is used only
        /// for SameThread.
        /// </summary>
        internal static string Text(CriticalThreadBoostCoupling value, int tid)
        {
            switch (value)
            {
                case CriticalThreadBoostCoupling.Unified:
                    return ThreadLayoutDescriptions.Text(
                        "优先级与放置由统一游戏调度管理",
                        "Priority and placement share the game scheduler",
                        "優先度と配置は統合ゲームスケジューラーが管理します");
                case CriticalThreadBoostCoupling.Classic:
                    return PerformancePolicy.Text(
                        "游戏优先：沿用 3.3.0.8 的线程提优，不固定核心",
                        "Game priority: 3.3.0.8 thread boost, no core pinning");
                case CriticalThreadBoostCoupling.BoostOff:
                    return PerformancePolicy.Text("线程提优：关闭", "Thread boost: off");
                case CriticalThreadBoostCoupling.BoostDisabled:
                    return PerformancePolicy.Text(
                        "游戏资源优先级已关闭，线程提优不运行",
                        "Game resource priority is off, so thread boost does not run");
                case CriticalThreadBoostCoupling.CandidateUnsupported:
                    return PerformancePolicy.Text(
                        "高负载线程提优在掌机档不运行", "Busy-thread boost does not run in Handheld");
                case CriticalThreadBoostCoupling.CandidateSelected:
                    return PerformancePolicy.Text("线程提优：高负载线程", "Thread boost: busy threads");
                case CriticalThreadBoostCoupling.FrameSelected:
                    return PerformancePolicy.Text("线程提优：渲染关键线程", "Thread boost: render threads");
                case CriticalThreadBoostCoupling.BoostInactive:
                    return PerformancePolicy.Text(
                        "高负载线程提优当前未作用于本游戏", "Busy-thread boost is not applied to this game now");
                case CriticalThreadBoostCoupling.SameThread:
                    // The invariant culture keeps the TID digits free of culture-specific
                    // formatting in both languages.
                    string id = tid.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return PerformancePolicy.Text(
                        "TID " + id + " 同时被高负载线程提优到最高优先级；两者叠加的效果未经测试",
                        "TID " + id + " is also at highest priority from busy-thread boost; the combined effect is untested");
                case CriticalThreadBoostCoupling.OtherThread:
                    return PerformancePolicy.Text(
                        "高负载线程提优作用于另一条线程", "Busy-thread boost is on a different thread");
                case CriticalThreadBoostCoupling.FrameAssociated:
                    return PerformancePolicy.Text(
                        "渲染关键线程提优已开启，关联候选可能同时被提优；叠加效果未经测试",
                        "Render-thread boost is on; associated candidates may also be boosted; the combined effect is untested");
                case CriticalThreadBoostCoupling.FrameOther:
                    return PerformancePolicy.Text(
                        "渲染关键线程提优已开启，作用于它自己识别的线程",
                        "Render-thread boost is on for the threads it identifies");
                default:
                    return "";
            }
        }
    }
}
