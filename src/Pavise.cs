/*
 * Turns periodic per-thread CPU time samples into short rolling CPU-share histories. It then
 * combines those histories with thread hand-off evidence to choose up to three helper threads that
 * may share two physical cores apart from the primary thread's core.
 * CriticalThreadAuxiliaryObservation keeps state between calls: samples go in through Observe,
 * Candidates summarises the histories, and LatestDemand reads the newest shares of threads already
 * placed. A caller fills CriticalThreadAuxiliaryInput with candidates, topology masks and relation
 * evidence. CriticalThreadAuxiliaryPolicy.Select then returns a CriticalThreadAuxiliaryPlan, which
 * is empty and carries a reason string whenever any check fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PaviseApp {
    /// <summary>
    /// Keeps, per thread identity, a ring of the last WindowLimit CPU shares. Each share is
    /// measured between two consecutive accepted samples of the same process.
    /// </summary>
    internal sealed class CriticalThreadAuxiliaryObservation {
        private const int WindowLimit = 6;
        /// <summary>
        /// Baseline for the next delta. It is a private copy, so callers may reuse their sample
        /// arrays.
        /// </summary>
        private ThreadTimes previous;
        private readonly System.Collections.Generic.Dictionary<string, Activity> activity =
            new System.Collections.Generic.Dictionary<string, Activity>(System.StringComparer.Ordinal);
        /// <summary>
        /// Tick value of the last sample that produced deltas. It stays 0 until a second compatible
        /// sample arrives, and LatestDemand reads it to tell whether any share exists yet.
        /// </summary>
        internal long LatestTicks { get; private set; }

        internal void Reset() {
            previous = null;
            activity.Clear();
            LatestTicks = 0L;
        }

        /// <summary>
        /// Samples whose validity check fails, or that list more than 512 threads, discard all
        /// history.
        /// </summary>
        internal void Observe(ThreadTimes sample, long birth, long now) {
            if (!CriticalThreadObservation.Valid(sample, birth, now) || sample.Ids.Length > 512) {
                Reset();
                return;
            }
            // A sample cannot be differenced against the baseline in any of these cases: there is
            // no baseline, the baseline belongs to another process birth, time did not advance,
            // process CPU went backwards, or more than 60 seconds of ticks passed. Such a sample
            // starts a fresh baseline instead.
            if (previous == null || previous.Creation != birth || sample.Ticks <= previous.Ticks ||
                sample.ProcessCpu < previous.ProcessCpu ||
                sample.Ticks - previous.Ticks > System.TimeSpan.FromSeconds(60.0).Ticks) {
                // An exact repeat of the baseline is ignored rather than treated as a restart, so
                // delivering the same sample twice keeps the history.
                if (previous != null && sample.Creation == previous.Creation && sample.Ticks == previous.Ticks &&
                    sample.ProcessCpu == previous.ProcessCpu && sample.Ids.SequenceEqual(previous.Ids) &&
                    sample.Created.SequenceEqual(previous.Created) && sample.Cpu.SequenceEqual(previous.Cpu)) {
                    return;
                }
                Reset();
                previous = Copy(sample);
                return;
            }

            // Threads are matched by tid plus creation time, so a reused thread id with a new
            // creation time counts as a different thread.
            System.Collections.Generic.Dictionary<string, int> previousIndex =
                new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
            for (int index = 0; index < previous.Ids.Length; index++) {
                HardThreadIdentity identity = new HardThreadIdentity((int)previous.Ids[index], previous.Created[index]);
                previousIndex.Add(identity.Key, index);
            }
            System.Collections.Generic.HashSet<string> present =
                new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            long deltaTicks = sample.Ticks - previous.Ticks;
            for (int index = 0; index < sample.Ids.Length; index++) {
                HardThreadIdentity identity = new HardThreadIdentity((int)sample.Ids[index], sample.Created[index]);
                int oldIndex;
                // A thread that is absent from the baseline has no earlier CPU value, so it gets
                // its first share only on the next sample.
                if (!previousIndex.TryGetValue(identity.Key, out oldIndex)) {
                    continue;
                }
                long cpuDelta = sample.Cpu[index] - previous.Cpu[oldIndex];
                // Share is the thread's CPU time over elapsed wall ticks. For example, 2,500,000
                // CPU ticks over a 10,000,000-tick gap gives 0.25.
                double share = cpuDelta / (double)deltaTicks;
                // Negative deltas and shares above 1.1 are dropped for this round, which also
                // means the thread is not marked present below.
                if (cpuDelta < 0L || share > 1.1) {
                    continue;
                }
                Activity item;
                if (!activity.TryGetValue(identity.Key, out item)) {
                    item = new Activity { Thread = identity };
                    activity.Add(identity.Key, item);
                }
                item.Shares[item.Next] = share;
                item.Latest = share;
                // Next wraps modulo WindowLimit and Count saturates at it. Because Next starts at
                // 0, slots 0..Count-1 are always the filled ones, even before the ring wraps.
                item.Next = (item.Next + 1) % WindowLimit;
                item.Count = System.Math.Min(WindowLimit, item.Count + 1);
                present.Add(identity.Key);
            }
            // A history is dropped as soon as its thread misses one round, whether it exited or
            // its share was rejected. The ring therefore only holds consecutive windows.
            foreach (string key in activity.Keys.Where(delegate (string name) { return !present.Contains(name); }).ToArray()) {
                activity.Remove(key);
            }
            previous = Copy(sample);
            LatestTicks = sample.Ticks;
        }

        /// <summary>
        /// Returns threads with at least three windows, ordered by mean share descending and then
        /// by tid. AllowedMask is left at zero here, and Select rejects a candidate whose
        /// AllowedMask is zero.
        /// </summary>
        internal CriticalThreadAuxiliaryCandidate[] Candidates() {
            return activity.Values.Where(delegate (Activity item) { return item.Count >= 3; })
                .Select(delegate (Activity item) {
                    return new CriticalThreadAuxiliaryCandidate {
                        Thread = item.Thread,
                        Windows = item.Count,
                        MeanShare = item.Shares.Take(item.Count).Average(),
                        PeakShare = item.Shares.Take(item.Count).Max()
                    };
                })
                .OrderByDescending(delegate (CriticalThreadAuxiliaryCandidate item) { return item.MeanShare; })
                .ThenBy(delegate (CriticalThreadAuxiliaryCandidate item) { return item.Thread.Tid; }).ToArray();
        }

        /// <summary>
        /// Sums the latest share of each member that has a history. It returns true only when at
        /// least one delta has been taken and every member was found. A null or empty members array
        /// counts as complete with zero demand.
        /// </summary>
        internal bool LatestDemand(HardThreadChoice[] members, out double demand, out int present) {
            demand = 0.0;
            present = 0;
            foreach (HardThreadChoice member in members ?? new HardThreadChoice[0]) {
                Activity item;
                if (member == null || !activity.TryGetValue(member.Thread.Key, out item)) {
                    continue;
                }
                demand += item.Latest;
                present++;
            }
            return LatestTicks > 0L && present == (members == null ? 0 : members.Length);
        }

        private sealed class Activity {
            internal HardThreadIdentity Thread;
            internal readonly double[] Shares = new double[WindowLimit];
            internal int Count;
            internal int Next;
            internal double Latest;
        }

        /// <summary>
        /// Clones the three arrays so the stored baseline cannot change when the caller later edits
        /// its sample.
        /// </summary>
        private static ThreadTimes Copy(ThreadTimes sample) {
            return new ThreadTimes {
                Creation = sample.Creation,
                Ticks = sample.Ticks,
                ProcessCpu = sample.ProcessCpu,
                Ids = (long[])sample.Ids.Clone(),
                Created = (long[])sample.Created.Clone(),
                Cpu = (long[])sample.Cpu.Clone()
            };
        }
    }

    /// <summary>
    /// Summary of one observed thread: window count, mean and peak share over the filled slots, and
    /// the affinity mask the caller reports for it.
    /// </summary>
    internal sealed class CriticalThreadAuxiliaryCandidate {
        internal HardThreadIdentity Thread;
        internal int Windows;
        internal double MeanShare;
        internal double PeakShare;
        internal ulong AllowedMask;
    }

    internal sealed class CriticalThreadAuxiliaryEvidence {
        internal ThreadRelationSnapshot Relation;
        internal long ObservedTicks;
    }

    internal sealed class CriticalThreadAuxiliaryInput {
        internal int Pid;
        internal long Birth;
        internal long Now;
        internal HardThreadIdentity Primary;
        internal ulong PrimaryMask;
        internal ulong Allowed;
        internal ulong Reserved;
        internal ulong Favored;
        internal ulong Performance;
        internal ulong Crowded;
        internal ulong[] Physical;
        internal ulong[] Domains;
        internal CriticalThreadAuxiliaryCandidate[] Candidates;
        internal CriticalThreadAuxiliaryEvidence[] Evidence;
        internal bool ConcurrencyKnown;
        internal int MaximumConcurrentRunnable;
    }

    /// <summary>
    /// Result of Select. The placements all use the same two-bit pool, and Admitted is true only
    /// when at least one worker was placed.
    /// </summary>
    internal sealed class CriticalThreadAuxiliaryPlan {
        internal readonly HardThreadChoice[] WorkerPlacements;
        internal readonly ulong[] PreferredMasks;
        internal readonly ulong AuxiliaryPhysicalMask;
        internal readonly ulong PoolMask;
        internal readonly double MeanDemand;
        internal readonly double PeakDemand;
        internal readonly string Detail;
        internal bool Admitted { get { return WorkerPlacements.Length != 0; } }
        internal CriticalThreadAuxiliaryPlan(HardThreadChoice[] placements, ulong[] preferred, ulong physical,
            double mean, double peak, string detail) {
            WorkerPlacements = placements;
            PreferredMasks = preferred;
            AuxiliaryPhysicalMask = physical;
            // PoolMask is the OR of all preferred single-bit masks. It is 0 when preferred is
            // empty, as in most Empty plans.
            PoolMask = preferred.Aggregate(0UL, delegate (ulong mask, ulong value) { return mask | value; });
            MeanDemand = mean;
            PeakDemand = peak;
            Detail = detail;
        }
    }

    /// <summary>
    /// Picks the helper core pair and admits candidates greedily under count and CPU-demand
    /// budgets. Each rejection is recorded in the returned detail text.
    /// </summary>
    internal static class CriticalThreadAuxiliaryPolicy {
        internal const int MaximumCandidates = 3;
        internal const int PreferredCoreCount = 2;
        internal const int MinimumWindows = 3;
        /// <summary>
        /// Largest allowed gap between Input.Now and an evidence item's ObservedTicks, in the same
        /// units as both.
        /// </summary>
        internal const long MaximumEvidenceAge = 650000000L;
        internal const double MinimumShare = 0.01;
        /// <summary>
        /// Pool budgets are sums of per-thread shares, where 1.0 is one fully busy logical
        /// processor. Mean is capped at 1.2 and conservative demand at 1.6.
        /// </summary>
        internal const double MaximumPoolMean = 1.2;
        internal const double MaximumPoolDemand = 1.6;

        internal static CriticalThreadAuxiliaryPlan Select(CriticalThreadAuxiliaryInput input) {
            // PrimaryMask must have exactly one bit set. For example, 0x10 & 0x0F is 0 and passes,
            // while 0x30 & 0x2F is 0x20 and fails.
            if (input == null || input.Pid <= 0 || input.Birth <= 0L || input.Now <= 0L || input.Primary == null ||
                input.PrimaryMask == 0UL || (input.PrimaryMask & (input.PrimaryMask - 1UL)) != 0UL) {
                return Empty("辅助池未准入：主线程身份或目标未核验");
            }
            ulong[] preferred, physical;
            ulong selectedMask;
            string topologyReason;
            if (!SelectCores(input, out physical, out preferred, out selectedMask, out topologyReason)) {
                return Empty("辅助池未准入：" + topologyReason);
            }
            // Topology failures return no preferred masks. After this point, the chosen cores are
            // still reported even when nothing is admitted.
            if (input.Candidates == null || input.Candidates.Length == 0 || input.Candidates.Length > 512 ||
                input.Evidence == null || input.Evidence.Length == 0 || input.Evidence.Length > 16) {
                return Empty("辅助池未准入：缺少有界候选或直接关系观察", preferred, selectedMask);
            }
            // A verified concurrency bound must lie in 1..2, matching the two pool cores. When the
            // bound is unknown, the cap is applied later through the member count.
            if (input.ConcurrencyKnown && (input.MaximumConcurrentRunnable < 1 || input.MaximumConcurrentRunnable > 2)) {
                return Empty("辅助池未准入：已核验同时就绪需求超过双核容量", preferred, selectedMask);
            }
            // Only the newest non-null evidence item gates the whole plan. Older usable items are
            // still searched per candidate below.
            CriticalThreadAuxiliaryEvidence latest = input.Evidence.Where(delegate (CriticalThreadAuxiliaryEvidence x) {
                return x != null;
            }).OrderByDescending(delegate (CriticalThreadAuxiliaryEvidence x) {
                return x.ObservedTicks;
            }).FirstOrDefault();
            if (latest == null) {
                return Empty("辅助池未准入：最新关系观察缺失", preferred, selectedMask);
            }
            string evidenceReason;
            if (!EvidenceUsable(input, latest, out evidenceReason)) {
                return Empty("辅助池未准入：最新观察" + evidenceReason, preferred, selectedMask);
            }

            List<string> details = new List<string>();
            int rejected = 0;
            List<Qualified> qualified = new List<Qualified>();
            // A tid that appears on more than one candidate rejects every candidate with that tid,
            // whatever their creation times.
            HashSet<int> duplicateTids = new HashSet<int>(input.Candidates.Where(delegate (CriticalThreadAuxiliaryCandidate x) {
                return x != null && x.Thread != null;
            }).GroupBy(delegate (CriticalThreadAuxiliaryCandidate x) { return x.Thread.Tid; })
            .Where(delegate (System.Linq.IGrouping<int, CriticalThreadAuxiliaryCandidate> x) { return x.Count() > 1; })
            .Select(delegate (System.Linq.IGrouping<int, CriticalThreadAuxiliaryCandidate> x) { return x.Key; }));
            foreach (CriticalThreadAuxiliaryCandidate candidate in input.Candidates) {
                string reason = CandidateFailure(input, candidate, duplicateTids);
                ThreadRelationSnapshot exact = null;
                if (reason == null) {
                    // Searches evidence newest first and takes the first usable item whose worker
                    // matches the candidate's tid and creation time.
                    foreach (CriticalThreadAuxiliaryEvidence item in input.Evidence.OrderByDescending(delegate (CriticalThreadAuxiliaryEvidence x) {
                        return x == null ? 0L : x.ObservedTicks;
                    })) {
                        string itemReason;
                        if (item == null || !EvidenceUsable(input, item, out itemReason)) {
                            continue;
                        }
                        ThreadRelationMetrics worker = item.Relation.Worker;
                        if (worker != null && worker.Tid == candidate.Thread.Tid && worker.Creation == candidate.Thread.Creation) {
                            exact = item.Relation;
                            break;
                        }
                    }
                    if (exact == null) {
                        reason = "没有当前主线程的有效直接交接证据";
                    }
                }
                if (reason != null) {
                    Reject(details, ref rejected, candidate, reason);
                    continue;
                }
                // Worker duty is running plus ready time over the relation window. For example,
                // 300 ms running plus 100 ms ready over 2000 ms gives 0.2.
                double workerDuty = (exact.Worker.RunningMs + exact.Worker.ReadyMs) / exact.DurationMs;
                // Demand takes the largest of peak share, mean share and duty, so the budget uses
                // the worst of the three views.
                double demand = Math.Max(candidate.PeakShare, Math.Max(candidate.MeanShare, workerDuty));
                qualified.Add(new Qualified {
                    Candidate = candidate,
                    Relation = exact,
                    Demand = demand,
                    Strength = (long)exact.ForwardFirst + exact.ForwardSecond + exact.ReverseFirst + exact.ReverseSecond
                });
            }

            List<HardThreadChoice> choices = new List<HardThreadChoice>();
            List<string> accepted = new List<string>();
            // SelectCores returned true, so preferred holds exactly two single-bit masks here.
            ulong poolMask = preferred[0] | preferred[1];
            double totalMean = 0.0, totalDemand = 0.0;
            // Candidates are admitted in order of stronger hand-off evidence, then higher mean
            // share, then lower tid. Each admission uses up budget for the ones after it.
            foreach (Qualified item in qualified.OrderByDescending(delegate (Qualified x) {
                return x.Strength;
            }).ThenByDescending(delegate (Qualified x) {
                return x.Candidate.MeanShare;
            }).ThenBy(delegate (Qualified x) { return x.Candidate.Thread.Tid; })) {
                CriticalThreadAuxiliaryCandidate candidate = item.Candidate;
                if (choices.Count >= MaximumCandidates) {
                    Reject(details, ref rejected, candidate, "候选数量达到三条上限");
                } else if (!input.ConcurrencyKnown && choices.Count >= PreferredCoreCount) {
                    Reject(details, ref rejected, candidate, "辅助组同时就绪上界未知，按成员数保守减额");
                } else if (totalMean + candidate.MeanShare > MaximumPoolMean ||
                    totalDemand + item.Demand > MaximumPoolDemand) {
                    Reject(details, ref rejected, candidate, "辅助域保守需求超出余量");
                } else if ((candidate.AllowedMask & poolMask) != poolMask) {
                    Reject(details, ref rejected, candidate, "原线程范围不包含完整双核辅助池");
                } else {
                    choices.Add(new HardThreadChoice(candidate.Thread, poolMask));
                    totalMean += candidate.MeanShare;
                    totalDemand += item.Demand;
                    accepted.Add("线程=" + candidate.Thread.Tid + "/" + candidate.Thread.Creation +
                        "；允许池=0x" + poolMask.ToString("X") + "；均值=" + Percent(candidate.MeanShare) +
                        "；保守需求=" + Percent(item.Demand) + "；证据=直接双向交接");
                }
            }
            string detail = "辅助池候选=" + choices.Count + "/" + MaximumCandidates +
                "；辅助物理核=0x" + physical[0].ToString("X") + ",0x" + physical[1].ToString("X") +
                "；" + topologyReason + "；总均值=" + Percent(totalMean) + "；总保守需求=" + Percent(totalDemand) +
                "；同时就绪上界=" + (input.ConcurrencyKnown ? input.MaximumConcurrentRunnable : choices.Count) +
                "；并发来源=" + (input.ConcurrencyKnown ? "已核验组上界" : "按成员数保守估计") +
                "；范围=共享双核允许范围，普通工作线程仍共享；成员可在池内迁移；准入=" +
                (accepted.Count == 0 ? "无" : string.Join(" | ", accepted.ToArray())) +
                "；拒绝=" + rejected + (details.Count == 0 ? "" : "；明细=" + string.Join(" | ", details.ToArray()));
            // The plan reports the two full physical core masks as its physical mask, while the
            // worker placements use one logical bit per core.
            return new CriticalThreadAuxiliaryPlan(choices.ToArray(), preferred, selectedMask, totalMean, totalDemand, detail);
        }

        /// <summary>
        /// Checks the topology masks and chooses two physical cores for the pool. On failure, the
        /// reason out value says which check failed.
        /// </summary>
        private static bool SelectCores(CriticalThreadAuxiliaryInput input, out ulong[] selectedPhysical,
            out ulong[] preferred, out ulong selectedMask, out string reason) {
            selectedPhysical = preferred = new ulong[0];
            selectedMask = 0UL;
            reason = "拓扑或游戏范围未核验";
            if (input.Physical == null || input.Physical.Length == 0 || input.Physical.Length > 64 ||
                input.Allowed == 0UL || (input.PrimaryMask & input.Allowed) != input.PrimaryMask) {
                return false;
            }
            ulong all = 0UL;
            // Physical core masks must be nonzero and must not overlap. Their union is used to
            // check that Allowed contains no unknown bits.
            foreach (ulong core in input.Physical) {
                if (core == 0UL || (all & core) != 0UL) {
                    return false;
                }
                all |= core;
            }
            if ((input.Allowed & ~all) != 0UL) {
                return false;
            }
            ulong primaryCore = input.Physical.FirstOrDefault(delegate (ulong x) { return (x & input.PrimaryMask) != 0UL; });
            if (primaryCore == 0UL) {
                return false;
            }
            ulong covered = 0UL, primaryDomain = 0UL;
            // Each cache domain must be nonzero, must not overlap other domains, must stay within
            // known cores and must not split a physical core. The domain that fully holds the
            // primary core becomes primaryDomain.
            foreach (ulong domain in input.Domains ?? new ulong[0]) {
                if (domain == 0UL || (domain & covered) != 0UL || (domain & ~all) != 0UL ||
                    input.Physical.Any(delegate (ulong x) { return (x & domain) != 0UL && (x & domain) != x; })) {
                    reason = "缓存域拓扑冲突";
                    return false;
                }
                covered |= domain;
                if ((primaryCore & domain) == primaryCore) {
                    primaryDomain = domain;
                }
            }
            // Eligible cores have at least one allowed bit and no reserved bits, and are not the
            // primary core.
            ulong[] remaining = input.Physical.Where(delegate (ulong x) {
                return (x & input.Allowed) != 0UL && (x & (input.Reserved | primaryCore)) == 0UL;
            }).ToArray();
            // At least four eligible cores are required, which leaves two of them for the pool and
            // two more outside it.
            if (remaining.Length < 4) {
                reason = "主核及辅助双核之外不足两个普通物理核";
                return false;
            }
            ulong[] performance = remaining.Where(delegate (ulong x) {
                // When Performance is 0, every eligible core counts. Otherwise a core counts only
                // if all its bits lie inside Performance.
                return input.Performance == 0UL || (x & input.Performance) == x;
            }).ToArray();
            if (performance.Length < PreferredCoreCount) {
                reason = "可用性能物理核不足两个";
                return false;
            }
            // Preference order: cores in the primary's cache domain first, then uncrowded cores,
            // then favored cores, then cores without bit 0, then higher mask values. The first two
            // cores in this order are taken.
            selectedPhysical = performance.OrderByDescending(delegate (ulong x) {
                return primaryDomain != 0UL && (x & primaryDomain) == x;
            }).ThenByDescending(delegate (ulong x) {
                return (x & input.Crowded) == 0UL;
            }).ThenByDescending(delegate (ulong x) {
                return (x & input.Favored) != 0UL;
            }).ThenByDescending(delegate (ulong x) {
                return (x & 1UL) == 0UL;
            }).ThenByDescending(delegate (ulong x) { return x; }).Take(PreferredCoreCount).ToArray();
            // Each chosen core is reduced to its allowed bits, narrowed to its favored bits if it
            // has any, and then to its lowest set bit. For example, x & (~x + 1) turns 0b1100 into
            // 0b0100.
            preferred = selectedPhysical.Select(delegate (ulong x) { return x & input.Allowed; })
                .Select(delegate (ulong x) { return (x & input.Favored) != 0UL ? (x & input.Favored) : x; })
                .Select(delegate (ulong x) { return x & (~x + 1UL); }).ToArray();
            selectedMask = selectedPhysical[0] | selectedPhysical[1];
            reason = primaryDomain != 0UL && selectedPhysical.All(delegate (ulong x) { return (x & primaryDomain) == x; })
                ? "辅助核与主核同L3"
                : primaryDomain == 0UL ? "缓存域未知，按独立物理核分散" : "同L3容量不足，辅助核跨域";
            return true;
        }

        /// <summary>
        /// Returns the first failed check as a reason string, or null when the candidate passes
        /// every check.
        /// </summary>
        private static string CandidateFailure(CriticalThreadAuxiliaryInput input, CriticalThreadAuxiliaryCandidate candidate,
            HashSet<int> duplicateTids) {
            if (candidate == null || candidate.Thread == null) {
                return "辅助线程身份缺失";
            }
            if (candidate.Thread.Tid == input.Primary.Tid) {
                return "不能将主线程或其复用线程号列为辅助";
            }
            if (duplicateTids.Contains(candidate.Thread.Tid)) {
                return "候选线程号或出生身份重复";
            }
            if (candidate.Windows < MinimumWindows) {
                return "稳定观察窗口不足三次";
            }
            // The small tolerance allows a peak equal to the mean after rounding. The 1.1 ceiling
            // matches the share cap used during observation.
            if (!Finite(candidate.MeanShare) || !Finite(candidate.PeakShare) ||
                candidate.MeanShare < MinimumShare || candidate.PeakShare + 0.000000001 < candidate.MeanShare ||
                candidate.PeakShare > 1.1) {
                return "CPU需求摘要未核验";
            }
            if (candidate.AllowedMask == 0UL || (candidate.AllowedMask & ~input.Allowed) != 0UL) {
                return "原线程允许范围未核验";
            }
            return null;
        }

        /// <summary>
        /// The reason is set before each check, so a failing return reports the step that failed,
        /// and a successful return leaves it null.
        /// </summary>
        private static bool EvidenceUsable(CriticalThreadAuxiliaryInput input, CriticalThreadAuxiliaryEvidence evidence,
            out string reason) {
            reason = "时间无效或已经过期";
            // Evidence must be timestamped, must not be later than Now, and must be no older than
            // MaximumEvidenceAge.
            if (evidence == null || evidence.ObservedTicks <= 0L || evidence.ObservedTicks > input.Now ||
                input.Now - evidence.ObservedTicks > MaximumEvidenceAge) {
                return false;
            }
            ThreadRelationSnapshot relation = evidence.Relation;
            reason = "未通过关系采样有效性核验";
            if (relation == null || !relation.Valid || relation.LostEvents != 0U) {
                return false;
            }
            reason = "进程或主线程身份不匹配";
            // The presenter must be exactly the primary thread, matched by tid and creation time.
            // The worker must be some other positively identified thread.
            if (relation.Pid != input.Pid || relation.Birth != input.Birth || relation.Presenter == null ||
                relation.Worker == null || relation.Presenter.Tid != input.Primary.Tid ||
                relation.Presenter.Creation != input.Primary.Creation || relation.Worker.Tid <= 0 ||
                relation.Worker.Creation <= 0L || relation.Worker.Tid == input.Primary.Tid) {
                return false;
            }
            reason = "缺少两半窗口的直接双向交接";
            // Each of the four hand-off counts, forward and reverse in both window halves, must be
            // at least MinimumWindows, that is 3.
            if (Math.Min(Math.Min(relation.ForwardFirst, relation.ForwardSecond),
                Math.Min(relation.ReverseFirst, relation.ReverseSecond)) < MinimumWindows) {
                return false;
            }
            reason = "呈现或固定时间窗口证据不足";
            if (relation.PresentIntervals < 16 || !Finite(relation.DurationMs) ||
                relation.DurationMs < 1000.0 || relation.DurationMs > 5000.0) {
                return false;
            }
            reason = "角色状态覆盖不足或存在冲突";
            if (!MetricsUsable(relation.Presenter, relation.DurationMs) || !MetricsUsable(relation.Worker, relation.DurationMs)) {
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Known state time must cover 90% to 100.1% of the window, running time must be positive,
        /// and running plus ready time must not exceed known time by more than 0.001 ms. For a 2000
        /// ms window, known time must lie between 1800 and 2002 ms.
        /// </summary>
        private static bool MetricsUsable(ThreadRelationMetrics metrics, double duration) {
            return metrics.StateConflicts == 0 && Finite(metrics.RunningMs) && Finite(metrics.ReadyMs) &&
                Finite(metrics.KnownMs) && metrics.RunningMs > 0.0 && metrics.ReadyMs >= 0.0 &&
                metrics.KnownMs >= duration * 0.9 && metrics.KnownMs <= duration * 1.001 &&
                metrics.RunningMs + metrics.ReadyMs <= metrics.KnownMs + 0.001;
        }

        /// <summary>
        /// Every rejection is counted, but only the first eight get a line in the detail text.
        /// </summary>
        private static void Reject(List<string> details, ref int count, CriticalThreadAuxiliaryCandidate candidate, string reason) {
            count++;
            if (details.Count < 8) {
                details.Add("线程=" + (candidate == null || candidate.Thread == null ? "未知" :
                    candidate.Thread.Tid + "/" + candidate.Thread.Creation) + "；原因=" + reason);
            }
        }

        /// <summary>
        /// Builds a plan with no placements, so Admitted is false. The preferred cores and physical
        /// mask are passed along only when they are known.
        /// </summary>
        private static CriticalThreadAuxiliaryPlan Empty(string reason, ulong[] preferred = null, ulong physical = 0UL) {
            return new CriticalThreadAuxiliaryPlan(new HardThreadChoice[0], preferred ?? new ulong[0], physical, 0.0, 0.0, reason);
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Formats a share as a percentage with two decimals in invariant culture, so 0.1234
        /// becomes "12.34%".
        /// </summary>
        private static string Percent(double value) { return (value * 100.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "%"; }

        /// <summary>
        /// Per-candidate result between qualification and greedy admission: the matched relation,
        /// the conservative demand and the hand-off strength used for ordering.
        /// </summary>
        private sealed class Qualified {
            internal CriticalThreadAuxiliaryCandidate Candidate;
            internal ThreadRelationSnapshot Relation;
            internal double Demand;
            internal long Strength;
        }
    }
}
