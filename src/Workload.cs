/*
 * Turns a captured per-thread relation snapshot into a ranked set of scheduling candidates for one
 * process, after checking that the snapshot is complete, fresh and matches the live thread list.
 * Select runs the checks and returns Empty with a reason on the first failure. It then keeps only
 * threads whose id and creation time are still live, reconciles the full CPU ledger against the
 * current thread list, and grows a group of related threads around the single presenter thread
 * along stable edges. Finally it classifies each candidate and picks a main and an optional
 * secondary node, which UnifiedWorkloadSet expands into critical, pool and role lists.
 */
namespace PaviseApp {
 using System;
 using System.Collections.Generic;
 using System.Globalization;
 using System.Linq;
    internal static class UnifiedWorkloadDiscovery {
        /// <summary>
        /// Caps on workload threads and edges; a snapshot above either cap is rejected, not
        /// trimmed.
        /// </summary>
        internal const int MaximumCandidates=32;
        internal const int MaximumEdges=128;
        /// <summary>
        /// Checks run in order and the first failure wins, so the reason names the earliest
        /// problem. The evidence must be at most 65 s old by now, and the current snapshot must
        /// match pid and birth.
        /// </summary>
        internal static UnifiedWorkloadSet Select(UnifiedThreadCaptureEvidence evidence,ThreadTimes current,int pid,long birth,long now){
            var relation=evidence==null?null:evidence.Relation;
            string veto=evidence==null||relation==null?"尚未取得全线程工作图":
                evidence.Pid!=pid||evidence.Birth!=birth||relation.Pid!=pid||relation.Birth!=birth?"工作图进程身份不匹配":
                now<evidence.Observed||now-evidence.Observed>TimeSpan.FromSeconds(65).Ticks?"工作图已超过准入新鲜度":
                !SnapshotKnown(current,birth,now)?"当前全线程身份快照不可核验":
                !relation.WorkloadValid||relation.LostEvents!=0?"工作图不完整："+relation.WorkloadReason:
                relation.WorkloadThreads.Length>MaximumCandidates||relation.WorkloadEdges.Length>MaximumEdges||relation.WorkloadLedger.Length>16384?"工作图超过候选、身份或关系预算":
                !Finite(relation.DurationMs)||relation.DurationMs<=0||relation.FirstHalfDurationMs<=0||relation.SecondHalfDurationMs<=0||!Finite(relation.WorkloadTotalRunningMs)||relation.WorkloadTotalRunningMs<0?"工作图窗口或CPU总账不可核验":
                null;
            // A veto returns an invalid set with no nodes, so callers must check Valid before
            // reading Main.
            if(veto!=null)return Empty(veto);
            var live=new Dictionary<int,long>();
            // The int cast and Add cannot fail here: SnapshotKnown already limited ids to
            // 1..int.MaxValue and rejected duplicates.
            for(int index=0;index<current.Ids.Length;index++)live.Add((int)current.Ids[index],current.Created[index]);
            var known=new HashSet<string>(StringComparer.Ordinal);
            var candidates=new List<ThreadRelationMetrics>();
            // A thread counts as the same thread only if both tid and creation time match, so a
            // reused tid with a new creation time is dropped as exited.
            foreach(var metrics in relation.WorkloadThreads){
                if(!MetricKnown(metrics,relation.DurationMs))return Empty("工作图包含无效线程指标");
                var identity=new HardThreadIdentity(metrics.Tid,metrics.Creation);
                // One duplicated identity invalidates the whole graph instead of dropping the
                // repeat.
                if(!known.Add(identity.Key))return Empty("工作图包含重复线程身份");
                long birthNow;if(live.TryGetValue(identity.Tid,out birthNow)&&birthNow==identity.Creation)candidates.Add(metrics);
            }
            if(candidates.Count==0)return Empty("工作图候选均已退出或无法确认");
            // The 0.000001 ms tolerance absorbs floating rounding when the per-thread times are
            // summed against the window total.
            if(candidates.Sum(value=>value.RunningMs)>relation.WorkloadTotalRunningMs+0.000001)return Empty("详细候选CPU时间超过全线程总账");
            var ledger=new List<ThreadRelationMetrics>(relation.WorkloadLedger.Length);
            var seenLedger=new HashSet<int>();
            var ledgerBirths=new Dictionary<int,long>();
            bool capacityComplete=relation.WorkloadLedgerCapacityComplete;
            int capacityExitedThreads=0,capacityNewStarted=0;
            double capacityMissingMs=0;
            // Ledger entries are keyed by tid alone, so two entries for one tid are rejected even
            // if their creation times differ. A ledger entry that is no longer live only breaks
            // capacity completeness if it may have run during the window.
            foreach(var metrics in relation.WorkloadLedger){
                if(!MetricKnown(metrics,relation.DurationMs)||!seenLedger.Add(metrics.Tid))return Empty("全量CPU账本指标或线程身份重复");
                ledgerBirths.Add(metrics.Tid,metrics.Creation);
                long liveBirth;
                if(live.TryGetValue(metrics.Tid,out liveBirth)&&liveBirth==metrics.Creation)ledger.Add(metrics);
                else if(!metrics.KnownZeroRunning(relation.DurationMs,relation.FirstHalfDurationMs,relation.SecondHalfDurationMs)){
                    capacityComplete=false;capacityExitedThreads++;capacityMissingMs+=metrics.RunningMs;
                }
            }
            bool capacityHasNew=false;
            // The reverse check: a live thread missing from the ledger, or present under another
            // creation time, is new. It only counts against capacity if it has already used CPU,
            // but it always clears ledgerComplete.
            for(int index=0;index<current.Ids.Length;index++){
                long relationBirth;
                if(!ledgerBirths.TryGetValue((int)current.Ids[index],out relationBirth)||relationBirth!=current.Created[index]){
                    capacityHasNew=true;if(current.Cpu[index]>0)capacityComplete=false;if(current.Cpu[index]>0)capacityNewStarted++;
                }
            }
            // The gap text is built only when capacity is incomplete; otherwise it is empty and
            // Describe omits it.
            string capacityGap=capacityComplete?"":"采集时身份未核验="+relation.WorkloadCapacityGapThreads+"线程/"+relation.WorkloadCapacityGapRunningMs.ToString("F1",CultureInfo.InvariantCulture)+
                "ms 采集后退出="+capacityExitedThreads+"线程/"+capacityMissingMs.ToString("F1",CultureInfo.InvariantCulture)+
                "ms 采集后新建且已运行="+capacityNewStarted+"线程"+(relation.OverflowedThreads>0?" 单线程记录溢出="+relation.OverflowedThreads+"线程":"");
            double ledgerTotal=ledger.Sum(value=>value.RunningMs);
            if(ledgerTotal>relation.WorkloadTotalRunningMs+0.000001)return Empty("全量CPU账本超过窗口总账");
            var ids=new HashSet<int>(candidates.Select(value=>value.Tid));
            // Only stable, non-self edges whose two endpoints are both surviving candidates are
            // used for grouping below.
            var uniqueEdges=relation.WorkloadEdges.Where(edge=>edge!=null&&edge.Stable&&edge.Source!=edge.Target&&ids.Contains(edge.Source)&&ids.Contains(edge.Target)).ToArray();
            // The presenter is used only when the evidence reports exactly one known stream and
            // that thread survived; 0 means no presenter.
            int presenter=evidence.Valid&&evidence.StreamsKnown&&evidence.Streams==1&&evidence.Presenter!=null&&ids.Contains(evidence.Presenter.Tid)?evidence.Presenter.Tid:0;
            var primaryConnected=new HashSet<int>();
            if(presenter!=0)primaryConnected.Add(presenter);
            // Each pass adds both endpoints of any edge that touches the previous pass's set,
            // ignoring direction. Two passes reach threads up to two hops away: for P-A and A-B,
            // pass one adds A and pass two adds B.
            for(int pass=0;pass<2&&presenter!=0;pass++){
                var snapshot=new HashSet<int>(primaryConnected);
                foreach(var edge in uniqueEdges)if(snapshot.Contains(edge.Source)||snapshot.Contains(edge.Target)){primaryConnected.Add(edge.Source);primaryConnected.Add(edge.Target);}
            }
            var observed=new List<UnifiedWorkloadNode>();
            foreach(var value in candidates){
                // Share is a fraction of one core over the window: 600 ms running in a 1000 ms
                // window gives 0.6.
                double share=value.RunningMs/relation.DurationMs;
                bool stable=Stable(relation,value),hot=stable&&Hot(relation,value),contributor=value.Tid==presenter;
                bool singleEdge=primaryConnected.Contains(value.Tid)||(presenter==0?uniqueEdges.Any(edge=>edge.Source==value.Tid||edge.Target==value.Tid):false);
                // The count includes the thread itself when it is stable and hot, so parallel
                // needs at least three hot non-presenter threads within 0.1 share. Shares 0.60,
                // 0.62 and 0.55 each count 3.
                int peers=candidates.Count(peer=>peer.Tid!=presenter&&Stable(relation,peer)&&Hot(relation,peer)&&Math.Abs(peer.RunningMs/relation.DurationMs-share)<=0.1);
                bool parallel=!contributor&&hot&&peers>=3;
                // Kinds are chosen by precedence: presenter, then parallel, then hot, then stable
                // with an edge, else Observe. A hot thread with an edge is still SerialHot.
                UnifiedWorkloadKind kind=contributor?UnifiedWorkloadKind.PresenterContributor:parallel?UnifiedWorkloadKind.ParallelWorker:hot?UnifiedWorkloadKind.SerialHot:stable&&singleEdge?UnifiedWorkloadKind.DependentHot:UnifiedWorkloadKind.Observe;
                // Priority needs stability plus an edge link, and then either hotness, any ready
                // time, or being the source of an edge.
                bool priority=stable&&singleEdge&&(hot||value.ReadyMs>0||uniqueEdges.Any(edge=>edge.Source==value.Tid));
                string reason=!stable?"两半状态覆盖或身份稳定性不足，仅保留观察":parallel?"多条相近持续负载，作为并行工作组候选保留宽运行池，不逐条独占":contributor?"单一来源呈现身份；它只是候选之一，不固定为主核":hot&&singleEdge?"两半持续运行并存在稳定关系线索，可作为非呈现串行候选":hot?"持续高运行量，帧依赖尚未确认；不凭CPU排名接管主副核":singleEdge?"稳定唤醒依赖候选，低CPU占用不作为忽略理由":"未知或阶段性工作，保留原优先级";
                observed.Add(new UnifiedWorkloadNode(value,kind,share,priority,reason));
            }
            // Main candidates must be stable, hot, linked to the presenter group (or to any edge
            // when there is no presenter), and not parallel workers. The bonus favours
            // non-presenter threads: presenter 0.70 scores 0.72, so a linked thread at 0.66 scores
            // 0.74 and ranks first. Ties go to the lower tid.
            var primary=observed.Where(node=>Stable(relation,node.Metrics)&&Hot(relation,node.Metrics)&&
                (node.Thread.Tid==presenter||primaryConnected.Contains(node.Thread.Tid)||(presenter==0&&uniqueEdges.Any(edge=>edge.Source==node.Thread.Tid||edge.Target==node.Thread.Tid)))&&node.Kind!=UnifiedWorkloadKind.ParallelWorker)
                .OrderByDescending(node=>node.CpuShare+(node.Thread.Tid==presenter?0.02:0.08)).ThenBy(node=>node.Thread.Tid).ToArray();
            UnifiedWorkloadNode main=primary.FirstOrDefault();
            // The secondary is the next ranked node whose share plus the main's reaches 1.05: a
            // main at 0.90 pairs with 0.20 (1.10) but not with 0.10 (1.00).
            UnifiedWorkloadNode secondary=main==null?null:primary.Skip(1).FirstOrDefault(node=>main.CpuShare+node.CpuShare>=1.05);
            // Coverage is capped at 1 and is 0 when the window total is 0, which avoids dividing
            // by zero.
            double coveredRunning=observed.Sum(node=>node.Metrics.RunningMs),coverage=relation.WorkloadTotalRunningMs>0?Math.Min(1,coveredRunning/relation.WorkloadTotalRunningMs):0;
            // The window is complete only if nothing was truncated, every workload thread
            // survived, and the thread and ledger counts match.
            bool windowComplete=!relation.WorkloadTruncated&&candidates.Count==relation.WorkloadThreads.Length&&relation.WorkloadThreads.Length==relation.WorkloadLedger.Length;
            bool ledgerComplete=relation.WorkloadLedgerComplete&&ledger.Count==relation.WorkloadLedger.Length&&!capacityHasNew;
            string suffix=main==null?"没有同时满足持续运行与角色关系的主候选；工作组仍完整列出，不强行挑CPU第一名":"持续运行与稳定关系共同选出主候选；副候选="+(secondary==null?"无":secondary.Thread.Key)+"；并行工作组保留宽核心池";
            return new UnifiedWorkloadSet(true,suffix,main,secondary,observed.ToArray(),coverage,relation.WorkloadTotalRunningMs/relation.DurationMs,
                windowComplete,relation.WorkloadThreadCount,ledger.ToArray(),relation.WorkloadTotalRunningMs>0?Math.Min(1,ledgerTotal/relation.WorkloadTotalRunningMs):0,
                relation.DurationMs,ledgerComplete,capacityComplete,capacityGap);
        }
        /// <summary>
        /// The invalid result carries no nodes or ledger, and its capacity flag falls back to the
        /// false ledgerComplete.
        /// </summary>
        private static UnifiedWorkloadSet Empty(string reason){return new UnifiedWorkloadSet(false,reason,null,null,null,0,0,false,0);}
        /// <summary>
        /// Hot requires at least 30% running in each half separately, so a burst confined to one
        /// half does not qualify.
        /// </summary>
        private static bool Hot(ThreadRelationSnapshot relation,ThreadRelationMetrics value){return value.RunningFirstMs>=relation.FirstHalfDurationMs*0.30&&value.RunningSecondMs>=relation.SecondHalfDurationMs*0.30;}
        /// <summary>
        /// Stable needs no state conflicts and known state for at least 90% of each half, never
        /// more than the half. For a 500 ms half, KnownFirstMs must lie between 450 and 500.
        /// </summary>
        internal static bool Stable(ThreadRelationSnapshot relation,ThreadRelationMetrics value){
            return value.StateConflicts==0&&Finite(value.KnownMs)&&Finite(value.RunningFirstMs)&&Finite(value.RunningSecondMs)&&Finite(value.KnownFirstMs)&&Finite(value.KnownSecondMs)
                &&value.KnownFirstMs>=relation.FirstHalfDurationMs*0.90&&value.KnownSecondMs>=relation.SecondHalfDurationMs*0.90
                &&value.KnownFirstMs<=relation.FirstHalfDurationMs+0.000001&&value.KnownSecondMs<=relation.SecondHalfDurationMs+0.000001
                &&value.RunningFirstMs>=0&&value.RunningSecondMs>=0;
        }
        private static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
        /// <summary>
        /// Running plus ready time cannot exceed known time, and neither running nor known time may
        /// exceed the window. Zero tid or creation is treated as unknown.
        /// </summary>
        private static bool MetricKnown(ThreadRelationMetrics value,double duration){
            return value!=null&&value.Tid>0&&value.Creation>0&&Finite(value.RunningMs)&&Finite(value.ReadyMs)&&Finite(value.KnownMs)
                &&value.RunningMs>=0&&value.ReadyMs>=0&&value.KnownMs>=0&&value.StateConflicts>=0&&value.ProcessorMigrations>=0
                &&value.RunningMs+value.ReadyMs<=value.KnownMs+0.000001&&value.RunningMs<=duration+0.000001&&value.KnownMs<=duration+0.000001;
        }
        /// <summary>
        /// The current snapshot must belong to the same process birth, be at most 1.5 s old and not
        /// in the future, and carry three equal-length arrays of 1 to 16384 entries.
        /// </summary>
        private static bool SnapshotKnown(ThreadTimes current,long birth,long now){
            if(current==null||birth<=0||current.Creation!=birth||current.Ticks<=0||now<current.Ticks||
                now-current.Ticks>TimeSpan.FromMilliseconds(1500).Ticks||current.ProcessCpu<0||current.Ids==null||current.Created==null||current.Cpu==null||
                current.Ids.Length==0||current.Ids.Length>16384||current.Ids.Length!=current.Created.Length||current.Ids.Length!=current.Cpu.Length)return false;
            var seen=new HashSet<long>();
            // A thread created before the process birth, a negative CPU value, or a repeated id
            // makes the whole snapshot unverifiable.
            for(int index=0;index<current.Ids.Length;index++)if(current.Ids[index]<=0||current.Ids[index]>int.MaxValue||current.Created[index]<birth||current.Cpu[index]<0||!seen.Add(current.Ids[index]))return false;
            return true;
        }
    }
    /// <summary>
    /// A relation between two thread ids, carrying two counts.
    /// </summary>
    internal sealed class UnifiedWorkloadEdge {
        internal readonly int Source,Target,First,Second;
        internal UnifiedWorkloadEdge(int source,int target,int first,int second){Source=source;Target=target;First=first;Second=second;}
        /// <summary>
        /// Both counts must be at least 3; a one-sided edge is ignored during grouping.
        /// </summary>
        internal bool Stable{get{return First>=3&&Second>=3;}}
    }
    /// <summary>
    /// One classified candidate thread: its metrics, identity, kind, share of one core, priority
    /// flag and the reason text chosen in Select.
    /// </summary>
    internal sealed class UnifiedWorkloadNode {
        internal readonly HardThreadIdentity Thread;
        internal readonly UnifiedWorkloadKind Kind;
        internal readonly ThreadRelationMetrics Metrics;
        internal readonly double CpuShare;
        internal readonly bool Priority;
        /// <summary>
        /// PriorityLimit is set to 1 for every node built here.
        /// </summary>
        internal readonly int PriorityLimit;
        internal readonly string Reason;
        internal UnifiedWorkloadNode(ThreadRelationMetrics metrics,UnifiedWorkloadKind kind,double share,bool priority,string reason){
            Metrics=metrics;Thread=new HardThreadIdentity(metrics.Tid,metrics.Creation);Kind=kind;CpuShare=share;Priority=priority;PriorityLimit=1;Reason=reason;
        }
        internal string Describe(){return "线程="+Thread.Key+" 分类="+Kind+" 单核占用="+(100*CpuShare).ToString("F1",CultureInfo.InvariantCulture)+"% 迁移="+Metrics.ProcessorMigrations+" Ready毫秒="+Metrics.ReadyMs.ToString("F3",CultureInfo.InvariantCulture)+" 依据="+Reason;}
    }
    /// <summary>
    /// Result of Select. The derived lists are computed once in the constructor from the observed
    /// nodes.
    /// </summary>
    internal sealed class UnifiedWorkloadSet {
        internal readonly bool Valid;
        internal readonly string Reason;
        internal readonly UnifiedWorkloadNode Main,Secondary;
        internal readonly UnifiedWorkloadNode[] Critical,Pool,Observed;
        internal readonly HardThreadIdentity[] Roles;
        internal readonly double CandidateCoverage,TotalRunningCores;
        internal readonly ThreadRelationMetrics[] Ledger;
        internal readonly double LedgerCoverage,WindowMs;
        internal readonly bool LedgerComplete;
        internal readonly bool LedgerCapacityComplete;
        internal readonly string CapacityGap;
        internal readonly bool Complete;
        internal readonly int TrackedThreads;
        internal UnifiedWorkloadSet(bool valid,string reason,UnifiedWorkloadNode main,UnifiedWorkloadNode secondary,UnifiedWorkloadNode[] observed,double coverage,double totalCores,bool complete,int tracked,ThreadRelationMetrics[] ledger=null,double ledgerCoverage=0,double windowMs=0,bool ledgerComplete=false,bool? ledgerCapacityComplete=null,string capacityGap=null){
            CapacityGap=capacityGap??"";Valid=valid;Reason=reason??"";Main=main;Secondary=secondary;Observed=observed??new UnifiedWorkloadNode[0];
            // Critical holds every priority node, including the main and secondary when they are
            // priority.
            Critical=Observed.Where(node=>node.Priority).ToArray();
            // Pool excludes the main and secondary by reference and keeps nodes at or above 10% of
            // one core, so parallel workers land here.
            Pool=Observed.Where(node=>node!=main&&node!=secondary&&node.CpuShare>=0.10).ToArray();
            Roles=Observed.Select(node=>node.Thread).ToArray();CandidateCoverage=coverage;
            TotalRunningCores=totalCores;Complete=complete;TrackedThreads=tracked;
            // The ledger array is cloned so later changes to the caller's array do not alter this
            // set.
            Ledger=ledger==null?new ThreadRelationMetrics[0]:(ThreadRelationMetrics[])ledger.Clone();
            // A null capacity flag means the caller did not supply one, so it takes the
            // ledgerComplete value.
            LedgerCoverage=ledgerCoverage;WindowMs=windowMs;LedgerComplete=ledgerComplete;LedgerCapacityComplete=ledgerCapacityComplete??ledgerComplete;
        }
        /// <summary>
        /// The summary repeats counts, coverages, the capacity gap when present, and the main and
        /// secondary keys. Coverage is printed as a percentage and TotalRunningCores with two
        /// decimals.
        /// </summary>
        internal string Describe(){return "全线程工作图；固定身份="+TrackedThreads+" 深入候选="+Observed.Length+" CPU贡献覆盖="+(CandidateCoverage*100).ToString("F1",CultureInfo.InvariantCulture)+
            "% 已观测CPU时间账本覆盖="+(LedgerCoverage*100).ToString("F1",CultureInfo.InvariantCulture)+"% 账本身份完整="+LedgerComplete+
            " 容量账本无身份负载缺口="+LedgerCapacityComplete+(CapacityGap.Length==0?"":"（"+CapacityGap+"）")+
            " 累计运行核数="+TotalRunningCores.ToString("F2",CultureInfo.InvariantCulture)+
            " 主候选="+(Main==null?"无":Main.Thread.Key)+" 副候选="+(Secondary==null?"无":Secondary.Thread.Key)+
            " 关键组="+Critical.Length+" 并行池="+Pool.Length+"；"+Reason+
            "；分类为调度候选，不等于已证明引擎主线程或收益；账本覆盖仅指已记录运行时间，不证明全窗实际负载或吞吐";}
    }}
