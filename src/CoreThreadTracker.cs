using System;
using System.Collections.Generic;
using System.Linq;

namespace PaviseApp
{
    /// <summary>
    /// Counts, per thread identity, consecutive sample windows in which the thread used at least a
    /// minimum share of one processor. A window below the threshold, a bad delta or a missing
    /// thread restarts that thread's streak.
    /// </summary>
    internal sealed class CoreThreadTracker
    {
        const int KeptWindows = 6;
        readonly Dictionary<string, Streak> streaks = new Dictionary<string, Streak>(StringComparer.Ordinal);

        internal static bool ValidShape(ThreadTimes sample)
        {
            return sample != null && sample.Ids != null && sample.Created != null && sample.Cpu != null &&
                sample.Ids.Length == sample.Created.Length && sample.Ids.Length == sample.Cpu.Length;
        }

        /// <summary>
        /// Returns the threads at or above minimumShare in this window, highest mean first (lower
        /// tid on ties), at most maxHotspots. Share is the thread's CPU delta over the elapsed
        /// ticks, e.g. 500000 over 1000000 gives 0.5; above 1.1 the pair is inconsistent.
        /// </summary>
        internal IEnumerable<CoreThreadCandidate> Observe(ThreadTimes previous, ThreadTimes current, int maxHotspots, double minimumShare)
        {
            if (!ValidShape(previous) || !ValidShape(current) || current.Ticks <= previous.Ticks || maxHotspots <= 0)
            {
                streaks.Clear();
                return new CoreThreadCandidate[0];
            }
            double elapsed = current.Ticks - previous.Ticks;
            var before = new Dictionary<string, long>(StringComparer.Ordinal);
            for (int index = 0; index < previous.Ids.Length; index++)
                before[Key(previous.Ids[index], previous.Created[index])] = previous.Cpu[index];
            var hot = new List<Streak>();
            var kept = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < current.Ids.Length; index++)
            {
                long id = current.Ids[index];
                if (id <= 0 || id > int.MaxValue) continue;
                string key = Key(id, current.Created[index]);
                long cpu;
                if (!before.TryGetValue(key, out cpu)) continue;
                long delta = current.Cpu[index] - cpu;
                double share = delta / elapsed;
                if (delta < 0L || share > 1.1 || share < minimumShare) continue;
                Streak streak;
                if (!streaks.TryGetValue(key, out streak))
                {
                    streak = new Streak { Tid = (int)id, Creation = current.Created[index] };
                    streaks.Add(key, streak);
                }
                streak.Shares[streak.Next] = share;
                streak.Next = (streak.Next + 1) % KeptWindows;
                streak.Windows++;
                kept.Add(key);
                hot.Add(streak);
            }
            foreach (string key in streaks.Keys.Where(key => !kept.Contains(key)).ToArray()) streaks.Remove(key);
            return hot.Select(streak => new CoreThreadCandidate
                {
                    Tid = streak.Tid, Creation = streak.Creation, Windows = streak.Windows,
                    Mean = streak.Shares.Take(Math.Min(streak.Windows, KeptWindows)).Average()
                })
                .OrderByDescending(candidate => candidate.Mean).ThenBy(candidate => candidate.Tid)
                .Take(maxHotspots).ToArray();
        }

        static string Key(long tid, long creation)
        {
            return tid.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                creation.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        sealed class Streak
        {
            internal int Tid;
            internal long Creation;
            internal int Windows;
            internal int Next;
            internal readonly double[] Shares = new double[KeptWindows];
        }
    }
}
