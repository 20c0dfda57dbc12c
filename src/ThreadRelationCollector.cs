using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PaviseApp
{
    /// <summary>
    /// Records the kernel scheduler events (CSwitch, ReadyThread) of one capture window for the
    /// tracked threads of a game, then rebuilds each thread's Running/Ready/Waiting intervals in
    /// timestamp order. Events may arrive out of order across processors, so they are only stored
    /// while the window runs; Build sorts and replays them. Times are Stopwatch ticks.
    /// </summary>
    internal sealed class ThreadRelationCollector
    {
        internal const int MaximumTransitions = 262144;
        internal const int MaximumBlocks = 1024;
        const int BlockSize = 256;
        const int MaximumPerThread = 65536;
        const byte KindSwitch = 0, KindReady = 1;

        struct Record
        {
            internal long Time;
            internal int Seq, Processor, Tid, OldTid;
            internal byte Kind, OldState;
        }

        readonly Dictionary<int, long> threads;
        readonly long begin, half, end, frequency;
        readonly List<Record[]> blocks = new List<Record[]>();
        readonly Dictionary<int, int> perThread = new Dictionary<int, int>();
        readonly HashSet<int> overflowed = new HashSet<int>();
        readonly Dictionary<int, int> presents = new Dictionary<int, int>();
        int count;
        string invalid;

        internal bool ResourceLimitReached { get; private set; }
        internal string ResourceLimitDetail { get; private set; }

        internal ThreadRelationCollector(Dictionary<int, long> threads, long begin, long half, long end, long frequency)
        {
            this.threads = new Dictionary<int, long>(threads ?? new Dictionary<int, long>());
            this.begin = begin; this.half = half; this.end = end; this.frequency = frequency;
            ResourceLimitDetail = "";
        }

        internal void Invalidate(string reason)
        {
            if (invalid == null) invalid = string.IsNullOrEmpty(reason) ? "关系采集已弃用" : reason;
        }

        /// <summary>CSwitch: newTid starts running on processor; oldTid leaves it in oldThreadState.</summary>
        internal void Switch(long time, int processor, int newTid, int oldTid, byte oldThreadState)
        {
            if (!threads.ContainsKey(newTid) && !threads.ContainsKey(oldTid)) return;
            Add(new Record { Time = time, Processor = processor, Tid = newTid, OldTid = oldTid, Kind = KindSwitch, OldState = oldThreadState });
        }

        internal void Ready(long time, int tid, byte flags, int processor)
        {
            if (!threads.ContainsKey(tid)) return;
            Add(new Record { Time = time, Processor = processor, Tid = tid, OldTid = -1, Kind = KindReady });
        }

        internal void SuccessfulPresent(int tid, long time)
        {
            if (time < begin || time > end) return;
            int n; presents.TryGetValue(tid, out n); presents[tid] = n == int.MaxValue ? n : n + 1;
        }

        void Add(Record record)
        {
            if (ResourceLimitReached) return;
            if (Over(record.Tid) | Over(record.OldTid)) return;
            if (count >= MaximumTransitions || (count % BlockSize == 0 && blocks.Count >= MaximumBlocks))
            {
                ResourceLimitReached = true;
                ResourceLimitDetail = "线程状态转换超过关系采集预算（" + MaximumTransitions + "）";
                return;
            }
            if (count % BlockSize == 0) blocks.Add(new Record[BlockSize]);
            record.Seq = count;
            blocks[blocks.Count - 1][count % BlockSize] = record;
            count++;
        }

        bool Over(int tid)
        {
            if (!threads.ContainsKey(tid)) return false;
            if (overflowed.Contains(tid)) return true;
            int n; perThread.TryGetValue(tid, out n);
            if (n >= MaximumPerThread) { overflowed.Add(tid); return true; }
            perThread[tid] = n + 1;
            return false;
        }

        enum State { Unknown, Running, Ready, Waiting }

        sealed class Track
        {
            internal State State;
            internal bool Seen, CountedReady;
            internal long Since;
            internal int Processor = -1, LastProcessor = -1;
            internal readonly double[] Running = new double[2], Ready = new double[2], Known = new double[2];
            internal readonly int[] ReadyStarts = new int[2];
            internal readonly List<double> Bursts = new List<double>(), Readies = new List<double>();
            internal readonly Dictionary<int, double> Cpu = new Dictionary<int, double>();
            internal int Conflicts, EarlyWakes, Migrations;
        }

        double Ms(long ticks) { return ticks * 1000.0 / frequency; }

        /// <summary>Adds [from,to) of one state, clipped to the window and split at the half.</summary>
        double Account(Track t, State state, long from, long to, int processor)
        {
            from = Math.Max(from, begin); to = Math.Min(to, end);
            if (to <= from || state == State.Unknown) return 0;
            double total = 0;
            for (int h = 0; h < 2; h++)
            {
                long a = Math.Max(from, h == 0 ? begin : half), b = Math.Min(to, h == 0 ? half : end);
                if (b <= a) continue;
                double ms = Ms(b - a); total += ms;
                t.Known[h] += ms;
                if (state == State.Running) t.Running[h] += ms;
                if (state == State.Ready) t.Ready[h] += ms;
            }
            if (state == State.Running && processor >= 0)
            {
                double cpu; t.Cpu.TryGetValue(processor, out cpu); t.Cpu[processor] = cpu + total;
            }
            return total;
        }

        /// <summary>Closes the open interval at time and enters the next state.</summary>
        void Enter(Track t, State next, long time, int processor, bool countedReady)
        {
            double ms = Account(t, t.State, t.Since, time, t.Processor);
            if (t.State == State.Running && ms > 0) t.Bursts.Add(ms);
            if (t.State == State.Ready && t.CountedReady) t.Readies.Add(ms);
            t.State = next; t.Since = time; t.Seen = true;
            t.Processor = next == State.Running ? processor : -1;
            t.CountedReady = next == State.Ready && countedReady;
            if (t.CountedReady && time >= begin && time <= end) t.ReadyStarts[time < half ? 0 : 1]++;
        }

        static double P95(List<double> values)
        {
            if (values.Count == 0) return 0;
            var sorted = values.OrderBy(v => v).ToArray();
            return sorted[Math.Min(sorted.Length - 1, (int)Math.Ceiling(sorted.Length * 0.95) - 1)];
        }

        ThreadRelationMetrics Metrics(int tid, Track t, bool zeroGrowth)
        {
            long creation = threads[tid];
            if (t == null) t = new Track();
            bool full = zeroGrowth && !t.Seen;
            double firstMs = Ms(half - begin), secondMs = Ms(end - half);
            double knownFirst = full ? firstMs : t.Known[0], knownSecond = full ? secondMs : t.Known[1];
            var cpus = t.Cpu.OrderBy(p => p.Key).Select(p => new KeyValuePair<int, double>(p.Key, p.Value)).ToArray();
            string text = string.Join(",", cpus.Select(p => "CPU" + p.Key.ToString(CultureInfo.InvariantCulture) + ":" +
                p.Value.ToString("F1", CultureInfo.InvariantCulture) + "ms"));
            return new ThreadRelationMetrics(tid, creation, t.Running[0] + t.Running[1], t.Ready[0] + t.Ready[1],
                knownFirst + knownSecond, t.Bursts.Count, P95(t.Bursts), t.Bursts.Count == 0 ? 0 : t.Bursts.Max(),
                t.Readies.Count, P95(t.Readies), t.Readies.Count == 0 ? 0 : t.Readies.Max(),
                t.Conflicts + (overflowed.Contains(tid) ? 1 : 0), text, t.Ready[0], t.Ready[1], knownFirst, knownSecond,
                t.ReadyStarts[0], t.ReadyStarts[1], t.EarlyWakes, t.Running[0], t.Running[1], t.Migrations, cpus, zeroGrowth);
        }

        static int Count(Dictionary<long, int>[] edges, int phase, int readied, int readier)
        {
            int n;
            return edges != null && edges.Length == 2 && edges[phase] != null &&
                edges[phase].TryGetValue((long)readied << 32 | (uint)readier, out n) ? n : 0;
        }

        /// <summary>The thread that readied the presenter in at least 12 wakes and 75% of them, in both halves.</summary>
        static int Partner(Dictionary<long, int>[] edges, int presenter)
        {
            int chosen = -1;
            for (int phase = 0; phase < 2; phase++)
            {
                int total = 0, best = 0, bestCount = 0;
                if (edges != null && edges.Length == 2 && edges[phase] != null)
                    foreach (var item in edges[phase])
                        if ((int)(item.Key >> 32) == presenter)
                        {
                            total += item.Value;
                            if (item.Value > bestCount) { bestCount = item.Value; best = (int)item.Key; }
                        }
                int pick = bestCount < 12 || bestCount < total * 0.75 ? 0 : best;
                if (chosen < 0) chosen = pick; else if (chosen != pick) chosen = 0;
            }
            return Math.Max(0, chosen);
        }

        internal ThreadRelationSnapshot Build(FrameCoordinationSample sample, int presenter, Dictionary<long, int>[] edges,
            FrameCaptureIssue issue, Func<int, long, bool> verifyIdentity, bool workloadObservation, Func<bool> mayContinue)
        {
            var snapshot = new ThreadRelationSnapshot(sample.Pid, sample.Birth, begin, half, end, frequency, sample.LostEvents);
            snapshot.RecordedTransitions = count;
            snapshot.AllocatedBlocks = blocks.Count;
            snapshot.OverflowedThreads = overflowed.Count;
            snapshot.WorkloadThreadCount = threads.Count;
            string reason = invalid ?? (ResourceLimitReached ? ResourceLimitDetail :
                issue != FrameCaptureIssue.None && issue != FrameCaptureIssue.InsufficientEvidence ? "采集问题=" + issue :
                frequency <= 0 || end <= half || half <= begin ? "关系窗口无效" : null);
            if (reason == null && (mayContinue != null && !mayContinue())) reason = "关系摘要处理已中止";
            if (reason != null) return Fail(snapshot, reason);

            var records = new List<Record>(count);
            foreach (Record[] block in blocks) records.AddRange(block.Take(Math.Min(BlockSize, count - records.Count)));
            records.Sort((a, b) => a.Time != b.Time ? a.Time.CompareTo(b.Time) : a.Seq.CompareTo(b.Seq));
            var tracks = new Dictionary<int, Track>();
            Func<int, Track> track = tid =>
            {
                Track t; if (!threads.ContainsKey(tid)) return null;
                if (!tracks.TryGetValue(tid, out t)) { t = new Track(); t.Since = begin; tracks.Add(tid, t); }
                return t;
            };
            var cpuRunning = new Dictionary<int, int>();
            for (int i = 0; i < records.Count; i++)
            {
                if ((i & 4095) == 4095 && mayContinue != null && !mayContinue()) return Fail(snapshot, "关系摘要处理已中止");
                Record r = records[i];
                if (r.Kind == KindReady)
                {
                    Track t = track(r.Tid);
                    if (t.State == State.Running) t.EarlyWakes++;
                    else if (t.State != State.Ready)
                    {
                        // A thread readied without an earlier event in the window was waiting since it began.
                        if (!t.Seen) t.State = State.Waiting;
                        Enter(t, State.Ready, r.Time, -1, true);
                    }
                    continue;
                }
                int previous;
                bool seen = cpuRunning.TryGetValue(r.Processor, out previous);
                Track old = track(r.OldTid);
                if (seen && previous != r.OldTid)
                {
                    // The processor's last incoming thread is not the one leaving: an event is missing.
                    Track lost = track(previous);
                    if (lost != null && lost.State == State.Running && lost.Processor == r.Processor)
                    { lost.Conflicts++; Enter(lost, State.Unknown, r.Time, -1, false); }
                    if (old != null) old.Conflicts++;
                }
                if (old != null)
                {
                    // The first switch seen on a processor proves its outgoing thread ran there since the window began.
                    if (!seen && !old.Seen) { old.State = State.Running; old.Processor = r.Processor; }
                    else if (old.State != State.Running || old.Processor != r.Processor)
                    { if (old.State != State.Unknown && !(seen && previous != r.OldTid)) old.Conflicts++; old.State = State.Unknown; }
                    // Ready (1), Standby (3) and DeferredReady (7) leave the thread preempted, anything else waiting.
                    bool preempted = r.OldState == 1 || r.OldState == 3 || r.OldState == 7;
                    Enter(old, preempted ? State.Ready : State.Waiting, r.Time, -1, preempted);
                    old.LastProcessor = r.Processor;
                }
                Track incoming = track(r.Tid);
                if (incoming != null)
                {
                    if (incoming.State == State.Running) { incoming.Conflicts++; incoming.State = State.Unknown; }
                    // Switched in without an earlier event: it was already queued when the window began.
                    if (!incoming.Seen) incoming.State = State.Ready;
                    if (incoming.LastProcessor >= 0 && incoming.LastProcessor != r.Processor) incoming.Migrations++;
                    Enter(incoming, State.Running, r.Time, r.Processor, false);
                    incoming.LastProcessor = r.Processor;
                }
                cpuRunning[r.Processor] = r.Tid;
            }
            foreach (Track t in tracks.Values) Enter(t, State.Unknown, end, -1, false);

            Track p = null, w = null;
            int worker = presenter > 0 && threads.ContainsKey(presenter) ? Partner(edges, presenter) : 0;
            if (worker > 0 && !threads.ContainsKey(worker)) worker = 0;
            if (presenter > 0 && threads.ContainsKey(presenter))
            {
                if (verifyIdentity != null && !verifyIdentity(presenter, threads[presenter]))
                    return Fail(snapshot, "呈现线程身份已变化");
                tracks.TryGetValue(presenter, out p);
                snapshot.Presenter = Metrics(presenter, p, false);
                int n; presents.TryGetValue(presenter, out n);
                snapshot.PresentIntervals = Math.Max(0, n - 1);
            }
            // A partner that exited or was replaced is no partner.
            if (worker > 0 && verifyIdentity != null && !verifyIdentity(worker, threads[worker])) worker = 0;
            if (worker > 0)
            {
                tracks.TryGetValue(worker, out w);
                snapshot.Worker = Metrics(worker, w, false);
                snapshot.ForwardFirst = Count(edges, 0, worker, presenter);
                snapshot.ForwardSecond = Count(edges, 1, worker, presenter);
                snapshot.ReverseFirst = Count(edges, 0, presenter, worker);
                snapshot.ReverseSecond = Count(edges, 1, presenter, worker);
            }
            snapshot.Valid = true;
            if (!workloadObservation) { snapshot.WorkloadReason = "本轮未请求全线程工作图"; return snapshot; }

            var ledger = new List<ThreadRelationMetrics>();
            double total = 0, gapMs = 0;
            int gapThreads = 0;
            foreach (int tid in threads.Keys.OrderBy(id => id))
            {
                if (mayContinue != null && !mayContinue()) return Fail(snapshot, "关系摘要处理已中止");
                Track t; tracks.TryGetValue(tid, out t);
                double running = t == null ? 0 : t.Running[0] + t.Running[1];
                total += running;
                if (tid <= 0 || threads[tid] <= 0 || verifyIdentity == null || !verifyIdentity(tid, threads[tid]))
                { gapThreads++; gapMs += running; continue; }
                ledger.Add(Metrics(tid, t, (t == null || !t.Seen) && sample.CpuZeroGrowthVerified(tid, threads[tid], begin, end)));
            }
            var inEdge = new HashSet<int>();
            var pairs = new Dictionary<long, int[]>();
            for (int phase = 0; phase < 2 && edges != null && edges.Length == 2; phase++)
                if (edges[phase] != null)
                    foreach (var item in edges[phase])
                    {
                        int[] pair;
                        if (!pairs.TryGetValue(item.Key, out pair)) pairs.Add(item.Key, pair = new int[2]);
                        pair[phase] = item.Value;
                        inEdge.Add((int)(item.Key >> 32)); inEdge.Add((int)item.Key);
                    }
            var candidates = ledger.Where(m => m.RunningMs > 0 || inEdge.Contains(m.Tid))
                .OrderByDescending(m => m.RunningMs).ThenBy(m => m.Tid).ToList();
            var chosen = candidates.Take(UnifiedWorkloadDiscovery.MaximumCandidates).ToArray();
            var ids = new HashSet<int>(chosen.Select(m => m.Tid));
            // Source is the readying thread and Target the readied one.
            var workloadEdges = pairs.Where(e => ids.Contains((int)(e.Key >> 32)) && ids.Contains((int)e.Key) && (int)(e.Key >> 32) != (int)e.Key)
                .Select(e => new UnifiedWorkloadEdge((int)e.Key, (int)(e.Key >> 32), e.Value[0], e.Value[1]))
                .OrderByDescending(e => Math.Min(e.First, e.Second)).ThenBy(e => e.Source).ThenBy(e => e.Target).ToList();
            snapshot.WorkloadThreads = chosen;
            snapshot.WorkloadEdges = workloadEdges.Take(UnifiedWorkloadDiscovery.MaximumEdges).ToArray();
            snapshot.WorkloadTruncated = candidates.Count > chosen.Length || workloadEdges.Count > snapshot.WorkloadEdges.Length;
            snapshot.WorkloadLedger = ledger.ToArray();
            snapshot.WorkloadTotalRunningMs = total;
            snapshot.WorkloadCapacityGapThreads = gapThreads;
            snapshot.WorkloadCapacityGapRunningMs = gapMs;
            snapshot.WorkloadLedgerComplete = gapThreads == 0 && overflowed.Count == 0;
            snapshot.WorkloadLedgerCapacityComplete = gapMs == 0 && overflowed.Count == 0;
            snapshot.WorkloadValid = ledger.Count <= 16384;
            snapshot.WorkloadReason = snapshot.WorkloadValid ? "" : "全量CPU账本超过身份预算";
            return snapshot;
        }

        static ThreadRelationSnapshot Fail(ThreadRelationSnapshot snapshot, string reason)
        {
            snapshot.Valid = false; snapshot.Reason = reason;
            snapshot.WorkloadValid = false; snapshot.WorkloadReason = reason;
            snapshot.Presenter = null; snapshot.Worker = null;
            return snapshot;
        }
    }
}
