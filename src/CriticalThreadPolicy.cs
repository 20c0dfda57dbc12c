/*
 * Decides which processor bits a game's critical threads may use, and which threads and cores an
 * automatic isolation picks. CriticalThreadAllowedRange turns a game profile and the live CPU
 * topology into an allowed mask. When that fails it returns a zero mask and a bilingual error, and
 * it narrows to the manual game mask when the profile's auto-cores rule is on.
 * CriticalThreadAutoPolicy picks threads from sampled hotspots and role facts (a presenter, a
 * primary, saturated secondaries). It then maps a requested count onto physical cores through
 * Capacity, Targets and Destinations. Each placement path rejects layouts that would leave fewer
 * than two usable cores outside the chosen ones.
 */
using System;
using System.Linq;

namespace PaviseApp
{
    /// <summary>
    /// Holds the result of range evaluation: a non-null Error always comes with a zero Mask, and a
    /// null Error means Mask is usable.
    /// </summary>
    internal sealed class CriticalThreadAllowedRange
    {
        internal readonly ulong Mask;
        internal readonly string Error;
        private CriticalThreadAllowedRange(ulong mask, string error) { Mask = mask; Error = error; }
        internal static CriticalThreadAllowedRange For(GameProfile profile)
        {
            if (profile == null) return new CriticalThreadAllowedRange(0UL,PerformancePolicy.Text("游戏已移除","The game was removed"));
            ulong all=CpuTopology.AllMask;
            // Cores already handed out by auto-cores count as reserved, except those owned by the
            // active core isolation, so isolation can reuse its own cores.
            ulong reserved=AutoCores.LiveAllocated() & ~CoreIsolationClient.ActiveMask;
            // Evaluation is only trusted in a 64-bit process on a single processor group whose
            // topology sources agree and whose all-core mask needed no reconciling.
            bool trusted=IntPtr.Size==8 && !CpuTopology.MultiGroup && CpuTopology.TopologySourcesAgree && !CpuTopology.AllMaskReconciled;
            return FromProfile(profile,all,CpuTopology.PhysicalCoreMasks(),reserved,AutoCores.Supported,trusted);
        }
        /// <summary>
        /// Takes topology inputs as parameters so the decision can be made against any given mask
        /// set, not only the live one.
        /// </summary>
        internal static CriticalThreadAllowedRange FromProfile(GameProfile profile,ulong all,ulong[] physical,ulong reserved,bool supported,bool trusted)
        {
            if(profile==null)return new CriticalThreadAllowedRange(0UL,PerformancePolicy.Text("游戏已移除","The game was removed"));
            PolicySnapshot policy=PolicyResolver.For(profile);
            return Evaluate(policy.ValueOf("GmAutoCoresV2")=="1",policy.ManualCores,all,physical,reserved,supported,trusted);
        }
        /// <summary>
        /// Checks run in a fixed order: an untrusted topology wins over everything, then a disabled
        /// rule yields the full mask, then a missing or invalid manual plan yields an error.
        /// </summary>
        internal static CriticalThreadAllowedRange Evaluate(bool enabled,ManualCorePlan manual,ulong all,ulong[] physical,ulong reserved,bool supported,bool trusted)
        { if(!trusted)return new CriticalThreadAllowedRange(0UL,PerformancePolicy.Text("处理器拓扑或处理器组暂不支持","CPU topology or processor groups are unsupported"));
         if(!enabled)return new CriticalThreadAllowedRange(all,null);
         if(manual==null)return new CriticalThreadAllowedRange(0UL,PerformancePolicy.Text("已启用的游戏选核规则无效","The enabled game processor rule is invalid"));
         string violation=manual.Validate(all,physical,reserved,supported,trusted);
         // The validator's message is translated and appended, so the user sees why the original
         // game rule blocks this one.
         if(violation!=null)return new CriticalThreadAllowedRange(0UL,PerformancePolicy.Text("请先修正或关闭原游戏选核规则：","Correct or disable the original game processor rule first: ")+Lang.T(violation));
         return new CriticalThreadAllowedRange(manual.GameMask,null);}
    }
    internal static class CriticalThreadAutoPolicy
    {
        /// <summary>
        /// Tuning limits: at most 4 isolated cores, and a thread needs at least 3 sample windows
        /// and a 30% CPU share to be considered. Choosing without a role fact needs 6 windows, a
        /// secondary needs a 70% share, and 3 threads within 10 points of the leader count as a
        /// pool.
        /// </summary>
        internal const int MaximumIsolated = 4;
        internal const int MinimumWindows = 3;
        internal const int EvidenceFreeWindows = 6;
        internal const double MinimumShare = 0.30;
        internal const double SaturatedShare = 0.70;
        internal const double PoolBand = 0.10;
        internal const int PoolSize = 3;
        internal const string Presenter = "presentation-associated";
        /// <summary>
        /// Returns zero or one identity; an ambiguous presenter (zero or several facts) yields
        /// nothing rather than a guess.
        /// </summary>
        internal static HardThreadIdentity[] SelectPresenter(CriticalThreadHotspot[] hotspots,CriticalThreadRoleFact[] roles)
        { if(hotspots==null || roles==null)return new HardThreadIdentity[0];
          CriticalThreadRoleFact[] facts=roles.Where(x=>x!=null && x.Role==Presenter).ToArray();
          if(facts.Length!=1)return new HardThreadIdentity[0];
          // Tid and creation time must both match, so a reused thread id from a newer thread is
          // not mistaken for the presenter.
          CriticalThreadHotspot hot=hotspots.FirstOrDefault(x=>x!=null && x.Tid==facts[0].Tid && x.Creation==facts[0].Creation && x.Tid>0 && x.Creation>0 && x.Windows>=MinimumWindows && x.CpuShare>=MinimumShare);
          return hot!=null ? new[]{new HardThreadIdentity(hot.Tid,hot.Creation)} : new HardThreadIdentity[0]; }
        internal static HardThreadIdentity SelectPrimary(CriticalThreadHotspot[] hotspots,CriticalThreadRoleFact[] roles,out bool pooled)
        {
            return SelectPrimary(hotspots,roles,CriticalThreadLayout.Compatible,out pooled);
        }
        /// <summary>
        /// Sets pooled only when it declines to choose because load is spread; a null result with
        /// pooled false means there is no qualifying thread at all.
        /// </summary>
        internal static HardThreadIdentity SelectPrimary(CriticalThreadHotspot[] hotspots,CriticalThreadRoleFact[] roles,CriticalThreadLayout layout,out bool pooled)
        { pooled=false;
          CriticalThreadHotspot[] eligible=Eligible(hotspots,MinimumShare);
          if(eligible.Length==0)return null;
          CriticalThreadRoleFact[] presenters=(roles??new CriticalThreadRoleFact[0]).Where(x=>x!=null && x.Role==Presenter).ToArray();
          // A single presenter that is also eligible wins outright, even with fewer than six
          // windows or a lower share than others.
          if(presenters.Length==1){CriticalThreadHotspot hot=eligible.FirstOrDefault(x=>x.Tid==presenters[0].Tid && x.Creation==presenters[0].Creation);if(hot!=null)return Identity(hot);}
          // Without a presenter, only threads seen in six or more windows can lead; ties on share
          // go to the lower tid, so the choice is repeatable.
          CriticalThreadHotspot top=eligible.Where(x=>x.Windows>=EvidenceFreeWindows).OrderByDescending(x=>x.CpuShare).ThenBy(x=>x.Tid).FirstOrDefault();
          if(top==null)return null;
          // The band count includes the top thread itself and all eligible threads, even
          // short-lived ones; e.g. shares 0.50, 0.45 and 0.42 give three within 0.10, so a
          // Compatible layout reports a pool.
          if(layout==CriticalThreadLayout.Compatible && eligible.Count(x=>Math.Abs(x.CpuShare-top.CpuShare)<=PoolBand)>=PoolSize){pooled=true;return null;}
          return Identity(top); }
        /// <summary>
        /// A primary confirmed as the sole presenter needs one stable selection; any other primary
        /// needs two.
        /// </summary>
        internal static int RequiredStableSelections(HardThreadIdentity primary,CriticalThreadRoleFact[] roles)
        {
            if(primary==null || roles==null)return 2;
            CriticalThreadRoleFact[] exact=roles.Where(x=>x!=null && x.Role==Presenter).ToArray();
            return exact.Length==1 && exact[0].Tid==primary.Tid && exact[0].Creation==primary.Creation ? 1 : 2;
        }
        internal static HardThreadIdentity[] SelectSecondary(CriticalThreadHotspot[] hotspots,HardThreadIdentity primary,int count)
        { if(primary==null || count<1)return new HardThreadIdentity[0];
          // Threads with the same tid but a different creation time are not excluded here as the
          // primary.
          return Eligible(hotspots,SaturatedShare).Where(x=>x.Tid!=primary.Tid || x.Creation!=primary.Creation).OrderByDescending(x=>x.CpuShare).ThenBy(x=>x.Tid).Take(count).Select(Identity).ToArray(); }
        private static CriticalThreadHotspot[] Eligible(CriticalThreadHotspot[] hotspots,double share)
        { if(hotspots==null)return new CriticalThreadHotspot[0];
          // A tid that appears in more than one hotspot is dropped entirely, since the samples
          // cannot tell which thread is meant.
          return hotspots.Where(x=>x!=null && x.Tid>0 && x.Creation>0 && x.Windows>=MinimumWindows && x.CpuShare>=share).GroupBy(x=>x.Tid).Where(g=>g.Count()==1).Select(g=>g.First()).ToArray(); }
        private static HardThreadIdentity Identity(CriticalThreadHotspot hotspot){return new HardThreadIdentity(hotspot.Tid,hotspot.Creation);}
        /// <summary>
        /// Counts how many cores may be isolated from per-core masks that touch the allowed mask
        /// and avoid every reserved bit.
        /// </summary>
        internal static int Capacity(ulong[] physical,ulong allowed,ulong reserved,ulong performance)
        { if(physical==null || allowed==0UL)return 0;
          ulong[] pool=physical.Where(x=>x!=0UL && (x&allowed)!=0UL && (x&reserved)==0UL).ToArray();
          // Fewer than three usable cores means nothing can be isolated.
          if(pool.Length<MinimumWindows)return 0;
          int performanceCount=performance==0UL ? 0 : pool.Count(x=>(x&performance)==x);
          int capacity;
          // On a mixed pool, half the performance cores are offered (at least one). Otherwise it
          // is half the pool less one: 8 cores give 3, and 3 cores give max(1,0)=1.
          if(performanceCount>0 && performanceCount<pool.Length)
              capacity=performanceCount>=2 ? performanceCount/2 : 1;
          else
              capacity=Math.Max(1,pool.Length/2-1);
          // Two cores always stay outside isolation, and the final result is clamped to 0 through
          // MaximumIsolated.
          capacity=Math.Min(capacity,pool.Length-2);
          return Math.Max(0,Math.Min(MaximumIsolated,capacity)); }
        internal static ulong[] Targets(int count,ulong[] physical,ulong allowed,ulong reserved,ulong favored,ulong performance,ulong[] domains,ulong preferredDomain,ulong crowded)
        { if(count<1 || count>MaximumIsolated || physical==null || allowed==0UL)return null;
          ulong[] pool=physical.Where(x=>x!=0UL && (x&allowed)!=0UL && (x&reserved)==0UL).ToArray();
          // Requires two pool cores to remain after taking count, matching the limit in Capacity.
          if(pool.Length-count<2)return null;
          var candidatesByPriority=pool;
          // Each narrowing step only applies if it still leaves at least count cores: first
          // performance-only cores, then cores without bit 0, then cores outside the crowded mask.
          if(performance!=0UL && candidatesByPriority.Count(x=>(x&performance)==x)>=count)
              candidatesByPriority=candidatesByPriority.Where(x=>(x&performance)==x).ToArray();
          if(candidatesByPriority.Count(x=>(x&1UL)==0UL)>=count)
              candidatesByPriority=candidatesByPriority.Where(x=>(x&1UL)==0UL).ToArray();
          if(crowded!=0UL && candidatesByPriority.Count(x=>(x&crowded)==0UL)>=count)
              candidatesByPriority=candidatesByPriority.Where(x=>(x&crowded)==0UL).ToArray();
          // A zero domain means no domain restriction; otherwise the pool is cut to cores wholly
          // inside it, and Domain guarantees enough remain.
          ulong domain=Domain(candidatesByPriority,count,favored,domains,preferredDomain);
          if(domain!=0UL)candidatesByPriority=candidatesByPriority.Where(x=>(x&domain)==x).ToArray();
          // Favored cores come first, then higher core masks, so later cores are chosen before the
          // low ones.
          var candidates=candidatesByPriority.OrderByDescending(x=>(x&favored)!=0UL).ThenByDescending(x=>x).ToArray();
          if(candidates.Length<count)return null;
          // x & (~x+1) keeps the lowest set bit, so each core becomes its first allowed logical
          // processor, e.g. 0b1100 gives 0b0100.
          return candidates.Take(count).Select(x=>x&allowed).Select(x=>x&(~x+1UL)).ToArray(); }
        /// <summary>
        /// Returns null when the preference is not automatic or the request cannot be placed. A
        /// manual target in the Compatible layout assumes Targets holds at least one entry.
        /// </summary>
        internal static ulong[] Destinations(CriticalThreadRule preference,int count,ulong[] physical,ulong allowed,ulong reserved,ulong favored,ulong performance,ulong[] domains,ulong preferredDomain,ulong crowded)
        {
            if(preference==null || !preference.Automatic)return null;
            if(preference.Layout!=CriticalThreadLayout.Compatible)
                return LocalDestinations(preference,count,physical,allowed,reserved,favored,performance,domains,preferredDomain,crowded);
            if(!preference.ManualTarget)
                return Targets(count,physical,allowed,reserved,favored,performance,domains,preferredDomain,crowded);
            if(count<1 || count>MaximumIsolated || physical==null)return null;
            ulong target=preference.Targets[0];
            ulong whole=physical.FirstOrDefault(core=>(core&target)!=0UL);
            // The manual target must lie in the allowed mask and in a core with no reserved bit,
            // and at least two other allowed cores must stay free.
            if(whole==0UL || (target&allowed)!=target || (whole&reserved)!=0UL ||
               physical.Count(core=>(core&allowed)!=0UL && (core&(whole|reserved))==0UL)<2)
                return null;
            if(count==1)return new[]{target};
            // The target's whole core is added to reserved so the remaining picks cannot land on
            // the same core.
            var remaining=Targets(count-1,physical,allowed,reserved|whole,favored,performance,domains,preferredDomain,crowded);
            return remaining==null ? null : (new[]{target}).Concat(remaining).ToArray();
        }
        /// <summary>
        /// Places the primary first, then tries to put the rest in the single domain that contains
        /// the primary's core. It can return fewer than requested, or the primary alone, when
        /// domains are unusable or candidates run short.
        /// </summary>
        private static ulong[] LocalDestinations(CriticalThreadRule preference,int requested,ulong[] physical,ulong allowed,ulong reserved,ulong favored,ulong performance,ulong[] domains,ulong preferredDomain,ulong crowded)
        {
            if(requested<1 || requested>MaximumIsolated || physical==null || allowed==0UL)
                return null;
            int capacity=Capacity(physical,allowed,reserved,performance);
            if(capacity==0)return null;
            // The request is silently lowered to Capacity rather than rejected.
            int count=Math.Min(requested,capacity);
            ulong primary;
            if(preference.ManualTarget)
                primary=preference.Targets[0];
            else
            {
                var automatic=Targets(1,physical,allowed,reserved,favored,performance,domains,preferredDomain,crowded);
                if(automatic==null)return null;
                primary=automatic[0];
            }
            ulong whole=physical.FirstOrDefault(core=>(core&primary)!=0UL);
            if(whole==0UL || (primary&allowed)!=primary || (whole&reserved)!=0UL ||
               physical.Count(core=>(core&allowed)!=0UL && (core&(whole|reserved))==0UL)<2)
                return null;
            if(count==1)return new[]{primary};
            // The domain list must be disjoint and lie inside the known cores; any overlap or
            // stray bit drops back to the primary alone.
            ulong[] ordered=(domains ?? new ulong[0]).Where(domain=>domain!=0UL).Distinct().ToArray();
            ulong union=0UL,available=0UL;
            foreach(ulong core in physical)
                available|=core;
            foreach(ulong domain in ordered)
            {
                if((union&domain)!=0UL || (domain&~available)!=0UL)
                    return new[]{primary};
                union|=domain;
            }
            // Exactly one domain must wholly contain the primary's core, otherwise no local anchor
            // is chosen.
            ulong[] containing=ordered.Where(domain=>(whole&domain)==whole).ToArray();
            if(containing.Length!=1)return new[]{primary};
            ulong anchor=containing[0];
            ulong[] candidates=physical.Where(core=>core!=0UL && (core&allowed)!=0UL && (core&(whole|reserved))==0UL &&
                (core&anchor)==core && (performance==0UL || (core&performance)==core)).ToArray();
            // Ordering favors cores without bit 0, then cores outside the crowded mask, then
            // favored cores, then higher masks, and each core is cut to its lowest allowed bit.
            ulong[] local=candidates.OrderByDescending(core=>(core&1UL)==0UL)
                .ThenByDescending(core=>crowded==0UL || (core&crowded)==0UL)
                .ThenByDescending(core=>(core&favored)!=0UL).ThenByDescending(core=>core)
                .Take(count-1).Select(core=>core&allowed).Select(core=>core&(~core+1UL)).ToArray();
            return (new[]{primary}).Concat(local).ToArray();
        }
        /// <summary>
        /// Returns the preferred domain if it holds count pool cores. With fewer than two domains
        /// it returns zero, meaning no restriction.
        /// </summary>
        private static ulong Domain(ulong[] pool,int count,ulong favored,ulong[] domains,ulong preferred)
        { if(preferred!=0UL && pool.Count(x=>(x&preferred)==x)>=count)return preferred;
          if(domains==null || domains.Length<2)return 0UL;
          ulong selected=0UL;int selectedFavored=-1,selectedSize=-1;
          foreach(ulong domain in domains) { if(domain==0UL)continue; ulong[] inside=pool.Where(x=>(x&domain)==x).ToArray();
            if(inside.Length < count) continue;
            int favoredCount=inside.Count(x=>(x&favored)!=0UL);
            // The domain with the most favored cores wins, ties go to the larger one, and on a
            // full tie the earlier domain is kept; zero is returned if no domain holds count
            // cores.
            if(favoredCount>selectedFavored || (favoredCount==selectedFavored && inside.Length>selectedSize))
            { selected=domain;selectedFavored=favoredCount;selectedSize=inside.Length; }
          }
          return selected; }
    }
}
