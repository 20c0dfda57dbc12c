namespace PaviseApp
{
    /// <summary>
    /// The thread relations of one scheduler capture window of a game process: the presenter and
    /// its dominant partner with their wake links per half window, and the workload graph of every
    /// tracked thread. Built by ThreadRelationCollector; Valid is false with a Reason when the
    /// window cannot be trusted.
    /// </summary>
    internal sealed class ThreadRelationSnapshot
    {
        internal bool Valid { get; set; }
        internal string Reason { get; set; }
        internal uint LostEvents { get; set; }
        internal int Pid { get; set; }
        internal long Birth { get; set; }
        internal ThreadRelationMetrics Presenter { get; set; }
        internal ThreadRelationMetrics Worker { get; set; }
        /// <summary>Presenter readied the worker (forward) or the worker readied the presenter (reverse), per half.</summary>
        internal int ForwardFirst { get; set; }
        internal int ForwardSecond { get; set; }
        internal int ReverseFirst { get; set; }
        internal int ReverseSecond { get; set; }
        internal int PresentIntervals { get; set; }
        internal double DurationMs { get; set; }
        internal double FirstHalfDurationMs { get; set; }
        internal double SecondHalfDurationMs { get; set; }
        internal int OverflowedThreads { get; set; }
        internal int RecordedTransitions { get; set; }
        internal int AllocatedBlocks { get; set; }
        internal bool WorkloadValid { get; set; }
        internal string WorkloadReason { get; set; }
        internal ThreadRelationMetrics[] WorkloadThreads { get; set; }
        internal UnifiedWorkloadEdge[] WorkloadEdges { get; set; }
        internal ThreadRelationMetrics[] WorkloadLedger { get; set; }
        internal double WorkloadTotalRunningMs { get; set; }
        internal int WorkloadThreadCount { get; set; }
        internal bool WorkloadTruncated { get; set; }
        internal bool WorkloadLedgerComplete { get; set; }
        internal bool WorkloadLedgerCapacityComplete { get; set; }
        internal int WorkloadCapacityGapThreads { get; set; }
        internal double WorkloadCapacityGapRunningMs { get; set; }

        internal ThreadRelationSnapshot(int pid, long birth, long begin, long half, long end, long frequency, uint lostEvents)
        {
            Pid = pid; Birth = birth; LostEvents = lostEvents;
            double scale = frequency > 0 ? 1000.0 / frequency : 0;
            DurationMs = (end - begin) * scale;
            FirstHalfDurationMs = (half - begin) * scale;
            SecondHalfDurationMs = (end - half) * scale;
            Reason = ""; WorkloadReason = "";
            WorkloadThreads = new ThreadRelationMetrics[0];
            WorkloadEdges = new UnifiedWorkloadEdge[0];
            WorkloadLedger = new ThreadRelationMetrics[0];
        }

        internal static ThreadRelationSnapshot Unavailable(int pid, long birth, long begin, long end, long frequency, uint lostEvents, string reason)
        {
            var snapshot = new ThreadRelationSnapshot(pid, birth, begin, begin + (end - begin) / 2, end, frequency, lostEvents);
            snapshot.Reason = reason ?? "";
            snapshot.WorkloadReason = snapshot.Reason;
            return snapshot;
        }
    }
}
