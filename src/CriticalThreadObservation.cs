/*
 * Feeds successive per-thread CPU time snapshots of one process into a CoreThreadTracker and
 * exposes the resulting hotspots, with the first two as candidates. Each Observe validates the
 * sample, copies it and compares it with the retained previous snapshot. A new process birth
 * starts a fresh basis, and an invalid sample, a backward clock or a backward counter resets all
 * state. After MarkPaused, the next advancing sample replaces the basis without feeding the
 * tracker. Detail explains the last outcome.
 */
using System.Collections.Generic;
using System.Linq;

namespace PaviseApp
{
    internal sealed class CriticalThreadObservation
    {
        internal const int MaximumThreads = 16384;
        internal const int MaximumHotspots = 8;
        internal const long MaximumSampleAge = 15000000L;
        internal const long MaximumPause = 600000000L;
        private CoreThreadTracker tracker = new CoreThreadTracker();
        private ThreadTimes previous;
        private CriticalThreadHotspot[] candidates = new CriticalThreadHotspot[0];
        private CriticalThreadHotspot[] hotspots = new CriticalThreadHotspot[0];
        private bool pauseSeen;
        internal bool Rebased { get; private set; }
        internal string Detail { get; private set; }

        /// <summary>
        /// Both getters return copies, so callers cannot change the retained arrays.
        /// </summary>
        internal CriticalThreadHotspot[] Candidates {
            get { return (CriticalThreadHotspot[])candidates.Clone(); }
        }

        internal CriticalThreadHotspot[] Hotspots {
            get { return (CriticalThreadHotspot[])hotspots.Clone(); }
        }

        internal static bool Valid(ThreadTimes sample, long processBirth, long now)
        {
            // Rejects a sample that has the wrong shape or another process birth, is empty or over
            // the thread cap, has a negative process total, or is stamped after now or older than
            // MaximumSampleAge.
            if (!CoreThreadTracker.ValidShape(sample) || sample.Creation != processBirth ||
                processBirth <= 0 || sample.Ids.Length == 0 ||
                sample.Ids.Length > MaximumThreads || sample.ProcessCpu < 0 ||
                sample.Ticks <= 0 || now < sample.Ticks ||
                now - sample.Ticks > MaximumSampleAge) {
                return false;
            }
            var seen = new HashSet<long>();
            for (int i = 0; i < sample.Ids.Length; i++)
            {
                // Each thread id must be positive, fit in an int and be unique, with a positive
                // creation value and non-negative CPU.
                if (sample.Ids[i] <= 0 || sample.Ids[i] > int.MaxValue ||
                    sample.Created[i] <= 0 || sample.Cpu[i] < 0 ||
                    !seen.Add(sample.Ids[i])) {
                    return false;
                }
            }
            return true;
        }

        internal void MarkPaused() { pauseSeen = true; }

        internal bool Observe(ThreadTimes sample, long processBirth, long now)
        {
            // Cleared on every call, so it marks only the call that rebased.
            Rebased = false;
            if (!Valid(sample, processBirth, now)) {
                Reset();
                Detail = "unknown or over-budget thread snapshot";
                return false;
            }
            // Own the data so a changed caller snapshot cannot alter the
            // retained previous basis.
            var owned = new ThreadTimes {
                Creation = sample.Creation, Ticks = sample.Ticks,
                ProcessCpu = sample.ProcessCpu,
                Ids = (long[])sample.Ids.Clone(),
                Created = (long[])sample.Created.Clone(),
                Cpu = (long[])sample.Cpu.Clone()
            };
            // The first sample, or one from a different process birth, only becomes the basis,
            // since a window needs two samples.
            if (previous == null || previous.Creation != owned.Creation) {
                Reset(); previous = owned;
                Detail = "first original thread snapshot";
                return true;
            }
            if (owned.Ticks < previous.Ticks || owned.ProcessCpu < previous.ProcessCpu) {
                Reset();
                Detail = "thread snapshot clock or process counter moved backwards";
                return false;
            }
            // An equal timestamp means the same snapshot arrived again; the basis and the hotspots
            // are kept unchanged.
            if (owned.Ticks == previous.Ticks) {
                Detail = "shared snapshot has not advanced";
                return true;
            }
            if (pauseSeen) {
                pauseSeen = false;
                // A gap longer than MaximumPause since the basis restarts everything, including
                // the tracker history, from this sample.
                if (owned.Ticks - previous.Ticks > MaximumPause) {
                    Reset(); previous = owned;
                    Detail = "paused too long; observations restarted";
                    return true;
                }
                // Discard the window across the pause but keep the
                // longer-range hotspot basis.
                previous = owned;
                Rebased = true;
                Detail = "window across a pause discarded; hotspot history kept";
                return true;
            }
            // Only a window between two advancing samples with no pause between them reaches the
            // tracker, capped at MaximumHotspots with 0.3 passed as given.
            hotspots = tracker.Observe(previous, owned,
                MaximumHotspots, 0.3)
                .Select(x => new CriticalThreadHotspot(x)).ToArray();
            // Candidates are the first two hotspots, in the order the tracker returned them.
            candidates = hotspots.Take(2).ToArray(); previous = owned;
            Detail = candidates.Length == 0 ? "waiting for sustained CPU hotspot windows" : "CPU hotspot candidates; roles unverified";
            return true;
        }

        internal void Reset()
        {
            tracker = new CoreThreadTracker(); previous = null;
            candidates = new CriticalThreadHotspot[0];
            hotspots = new CriticalThreadHotspot[0];
            pauseSeen = false; Rebased = false; Detail = "";
        }
    }
}
