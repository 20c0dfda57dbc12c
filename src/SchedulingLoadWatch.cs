using System;
using System.Globalization;

namespace PaviseApp {
    // Notices a game's CPU load rising clearly above the lowest level this
    // session saw.
    //
    // One rule: a sample window reads above the lowest one by half a core and
    // by half as much again, and keeps reading that way four times running.
    // Samples closer together than the minimum gap or further apart than the
    // maximum gap are discarded, as is a counter that went backwards.
    internal sealed class SchedulingLoadWatch {
        internal const double RiseFactor = 1.5;
        internal const double RiseFloorCores = 0.5;
        internal const int SustainedSamples = 4;
        internal const int MinimumGapSeconds = 5;
        /// <summary>
        /// Five seconds in 100 ns ticks; keep this in step with MinimumGapSeconds.
        /// </summary>
        private const long MinimumGapTicks = 50000000L;
        // The ceiling matters as much as the floor: a slow interval that
        // survived a stall or a suspended session would read spuriously low.
        internal const int MaximumGapSeconds = 60;
        /// <summary>
        /// Sixty seconds in 100 ns ticks; keep this in step with MaximumGapSeconds.
        /// </summary>
        private const long MaximumGapTicks = 600000000L;

        private long lastCpu = -1;
        private long lastTicks;
        private double lowest = -1.0;
        private double latest = -1.0;
        private int streak;

        internal double LowestCores { get { return lowest; } }
        internal double LatestCores { get { return latest; } }
        internal int Streak { get { return streak; } }

        // True while the load has stayed clearly above its quiet level for the
        // sustained number of samples.
        internal bool Observe(bool known, long processCpu, long now) {
            // An unknown reading breaks the pairing and the streak but keeps the lowest level.
            if (!known || processCpu < 0) { lastCpu = -1; streak = 0; return false; }
            long priorCpu = lastCpu; long priorTicks = lastTicks;
            lastCpu = processCpu; lastTicks = now;
            // The first reading after a reset only primes the counter.
            if (priorCpu < 0) return false;
            long interval = now - priorTicks;
            // A rejected pair still leaves this sample as the new prior, so the next gap is
            // measured from it.
            if (interval < MinimumGapTicks || interval > MaximumGapTicks || processCpu < priorCpu) {
                streak = 0; return false;
            }
            // Example: 150,000,000 CPU ticks over a 50,000,000-tick gap is 3.0 cores. processCpu
            // must use the same tick unit.
            double cores = (double)(processCpu - priorCpu) / interval;
            latest = cores;
            if (lowest < 0.0) { lowest = cores; return false; }

            // Example: lowest 0.4 needs max(0.6, 0.9) = 0.9 cores; lowest 2.0 needs max(3.0, 2.5)
            // = 3.0.
            bool above = cores >= Math.Max(lowest * RiseFactor, lowest + RiseFloorCores);
            if (above) streak++;
            else {
                streak = 0;
                // The baseline only falls, and only on non-rising samples, so a rise never raises
                // it.
                if (cores < lowest) lowest = cores;
            }
            return streak >= SustainedSamples;
        }

        internal string Describe() {
            if (lowest < 0.0) return "负载观察：等待读数";
            return "负载观察：最低" + lowest.ToString("F2", CultureInfo.InvariantCulture)
                + "核 当前" + latest.ToString("F2", CultureInfo.InvariantCulture)
                + "核 连续升高" + streak + "/" + SustainedSamples;
        }
    }
}
