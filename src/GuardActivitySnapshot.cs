/*
 * Builds an immutable record of what one session has suppressed and renders it as a short status
 * line. Create checks process receipts against a recent process scan and keeps only those whose
 * creation time still matches. It sorts the kept receipts and the stopped service names before
 * building the record. Summary then picks one of three messages from the flags.
 */
using System;
using System.Collections.Generic;

namespace PaviseApp {
    /// Immutable per-session action ledger used by the short status projection.
    /// Process entries come from one trusted baseline snapshot; services are
    /// known-stopped identifiers.
    internal sealed class GuardActivitySnapshot {
        internal readonly long Session;
        internal readonly KeyValuePair<int,long>[] Processes;
        internal readonly string[] Services;
	        internal readonly long CapturedTicks;
	        internal readonly bool Pending;
	        internal readonly long ForegroundVersion;
	        internal readonly bool SmartSwitchedOut;
	        internal readonly bool BackgroundReleasePending;
	        internal readonly bool ActivityPending;
        internal GuardActivitySnapshot(long session, KeyValuePair<int,long>[] processes, string[] services, bool pending=false,
	        long foregroundVersion=0,bool smartSwitchedOut=false,bool backgroundReleasePending=false,bool activityPending=false){
            // Null arrays become empty ones, so Summary can always read Length.
            Session=session; Processes=processes??new KeyValuePair<int,long>[0]; Services=services??new string[0];
	            // Any pending activity forces Pending true; CapturedTicks is taken in UTC at
	            // construction.
	            Pending=pending || activityPending; CapturedTicks=DateTime.UtcNow.Ticks;
	            ForegroundVersion=foregroundVersion;
	            SmartSwitchedOut=smartSwitchedOut;BackgroundReleasePending=backgroundReleasePending;ActivityPending=activityPending;
        }
        internal static GuardActivitySnapshot Create(long session, ProcessSnapshot scan,
	        IEnumerable<KeyValuePair<int,long>> receipts, IEnumerable<string> stoppedServices,
	        long foregroundVersion=0,bool smartSwitchedOut=false,bool backgroundReleasePending=false,bool activityPending=false) {
            // Names are deduplicated and sorted ignoring case; blank names are dropped.
            var services=new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(string s in stoppedServices) if(!string.IsNullOrWhiteSpace(s)) services.Add(s);
            string[] serviceArray=new string[services.Count]; services.CopyTo(serviceArray);
            // A missing scan, or one older than 15 seconds, gives no process entries and a Pending
            // record.
            if(scan==null || DateTime.UtcNow.Ticks-scan.TakenTicks>TimeSpan.FromSeconds(15).Ticks)
	                return new GuardActivitySnapshot(session,null,serviceArray,true,foregroundVersion,smartSwitchedOut,backgroundReleasePending,activityPending);
            var valid=new Dictionary<int,KeyValuePair<int,long>>();
            foreach(var receipt in receipts){
                ProcEntry live=scan.Find(receipt.Key);
                // A receipt counts only if its pid is in the scan with a positive, equal creation
                // value, so a reused pid is left out; a later receipt for the same pid replaces an
                // earlier one.
                if(live!=null && receipt.Value>0 && live.Creation==receipt.Value) valid[receipt.Key]=receipt;
            }
            var list=new List<KeyValuePair<int,long>>(valid.Values);
            // Ordered by pid so equal inputs give equal arrays.
            list.Sort(delegate(KeyValuePair<int,long> a,KeyValuePair<int,long> b){ return a.Key.CompareTo(b.Key); });
	            // With a fresh scan, Pending follows only activityPending.
	            return new GuardActivitySnapshot(session,list.ToArray(),serviceArray,activityPending,foregroundVersion,smartSwitchedOut,backgroundReleasePending,activityPending);
        }
        internal string Summary {
            get {
                // The switch-out message takes precedence over Pending and the counts.
                if(SmartSwitchedOut) return (BackgroundReleasePending
                    ? PerformancePolicy.Text("检测到切出游戏，正在释放后台压制…","Game switched out; background release pending")
                    : PerformancePolicy.Text("检测到切出游戏，已释放后台压制","Game switched out; background suppression released"))
                        +PerformancePolicy.Text(" · 已暂停 "," · paused ")+Services.Length+PerformancePolicy.Text(" 项服务"," services");
                // Pending without ActivityPending comes only from a missing or stale scan, so
                // results are still being read.
                if(Pending) return !ActivityPending
                    ? PerformancePolicy.Text("正在读取本局执行结果…","Reading this session's actions…")
                    : PerformancePolicy.Text("后台压制状态待核验…","Background suppression verification pending…");
                return PerformancePolicy.Text("已压制 ","Suppressed ")+Processes.Length+PerformancePolicy.Text(" 个进程 · 已暂停 "," processes · paused ")
                    +Services.Length+PerformancePolicy.Text(" 项服务"," services");
            }
        }
    }
}
