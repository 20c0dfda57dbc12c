/*
 * Measures a repeating loop on a per-thread basis, recording CPU cycles and Stopwatch wall time
 * for each named phase, and emits one summary line through Logger.Log after at least 20 seconds
 * have passed. The loop calls Begin at the top of each iteration, calls Mark after each phase to
 * charge the time since the previous Begin or Mark to that name, and calls End to close the
 * iteration. Once the window passes 20 seconds, End appends counters, spans, GC deltas and the
 * phases sorted by cycles, then resets the window. Enter/Leave time one named span per thread, and
 * Count bumps named counters; both write dictionaries guarded by countSync. The compiler drops
 * calls to every internal method unless PAVISE_LOOP_PROFILE is defined.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace PaviseApp
{
    internal static class LoopProfile
    {
        /// <summary>
        /// Totals for one phase name within the current window: the number of marks, plus summed
        /// and largest wall ticks and thread cycles.
        /// </summary>
        private sealed class Phase
        {
            internal long Count;
            internal long WallTicks;
            internal long MaxWallTicks;
            internal ulong Cycles;
            internal ulong MaxCycles;
        }

        /// <summary>
        /// Read and written by Begin, Mark and End without any lock, unlike counts and spans.
        /// </summary>
        private static readonly Dictionary<string, Phase> phases =
            new Dictionary<string, Phase>(StringComparer.Ordinal);
        /// <summary>
        /// Holds names in first-mark order; End adds "(iteration)" to phases but not here, so it
        /// never appears among the listed phases.
        /// </summary>
        private static readonly List<string> order = new List<string>();
        private static readonly object countSync = new object();
        private static readonly Dictionary<string, long> counts =
            new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Each array holds [count, summed CPU ms, largest CPU ms, summed wall ms] for one span
        /// name.
        /// </summary>
        private static readonly Dictionary<string, double[]> spans =
            new Dictionary<string, double[]>(StringComparer.Ordinal);
        /// <summary>
        /// Timestamp of the last Begin or Mark; zero means no iteration is open, which turns Mark
        /// into a no-op.
        /// </summary>
        private static long markTicks;
        private static long iterationStart;
        /// <summary>
        /// Start of the current reporting window; the first Begin sets it, and each report moves it
        /// to that report's end time.
        /// </summary>
        private static long windowStart;
        private static long iterations;
        private static long maxIterationTicks;
        private static ulong markCycles;
        private static ulong iterationCycles;
        private static ulong maxIterationCycles;
        /// <summary>
        /// Cycles per millisecond as measured by Calibrate; it stays zero until the first Begin or
        /// Enter.
        /// </summary>
        private static double cyclesPerMs;
        /// <summary>
        /// GC collection counts as of the last report, so each report shows only the collections
        /// since the previous one.
        /// </summary>
        private static int gc0, gc1, gc2;

        /// <summary>
        /// Only one span can be open per thread, so a nested Enter overwrites the outer span's name
        /// and start.
        /// </summary>
        [ThreadStatic] private static string spanName;
        [ThreadStatic] private static ulong spanCycles;
        [ThreadStatic] private static long spanTicks;

        [DllImport("kernel32.dll")]
        private static extern bool QueryThreadCycleTime(IntPtr thread, out ulong cycles);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll")]
        private static extern int GetCurrentThreadId();

        [System.Diagnostics.Conditional("PAVISE_LOOP_PROFILE")]
        internal static void Tag(string name)
        {
            Logger.Log("线程 " + name + " 线程编号=" + GetCurrentThreadId());
        }

        /// <summary>
        /// Returns cycles charged to the calling thread, or 0 when the query reports failure.
        /// </summary>
        private static ulong Cycles()
        {
            ulong cycles;
            return QueryThreadCycleTime(GetCurrentThread(), out cycles) ? cycles : 0UL;
        }

        [System.Diagnostics.Conditional("PAVISE_LOOP_PROFILE")]
        internal static void Enter(string name)
        {
            // Calibrating here lazily ensures Leave has a rate for converting cycles to
            // milliseconds.
            if (cyclesPerMs <= 0) Calibrate();
            spanName = name;
            spanTicks = Stopwatch.GetTimestamp();
            spanCycles = Cycles();
        }

        [System.Diagnostics.Conditional("PAVISE_LOOP_PROFILE")]
        internal static void Leave()
        {
            string name = spanName;
            // A Leave with no Enter on this thread is ignored, and clearing spanName makes a
            // repeated Leave ignored as well.
            if (name == null) return;
            spanName = null;
            // For example, at 3,000,000 cycles per ms a span of 6,000,000 cycles records 2.0 ms of
            // CPU.
            double cpuMs = (Cycles() - spanCycles) / cyclesPerMs;
            double wallMs = (Stopwatch.GetTimestamp() - spanTicks) * 1000.0 / Stopwatch.Frequency;
            lock (countSync)
            {
                double[] stats;
                if (!spans.TryGetValue(name, out stats))
                {
                    stats = new double[4];
                    spans[name] = stats;
                }
                stats[0]++;
                stats[1] += cpuMs;
                stats[2] = Math.Max(stats[2], cpuMs);
                stats[3] += wallMs;
            }
        }

        [System.Diagnostics.Conditional("PAVISE_LOOP_PROFILE")]
        internal static void Count(string name)
        {
            lock (countSync)
            {
                long value;
                // For a new name, TryGetValue leaves value at 0, so the first call stores 1.
                counts.TryGetValue(name, out value);
                counts[name] = value + 1;
            }
        }

        [System.Diagnostics.Conditional("PAVISE_LOOP_PROFILE")]
        internal static void Begin()
        {
            if (cyclesPerMs <= 0) Calibrate();
            // The phase marker and the iteration start share one instant, so the first Mark
            // measures from Begin.
            markTicks = iterationStart = Stopwatch.GetTimestamp();
            markCycles = iterationCycles = Cycles();
            if (windowStart == 0) windowStart = iterationStart;
        }

        [System.Diagnostics.Conditional("PAVISE_LOOP_PROFILE")]
        internal static void Mark(string name)
        {
            if (markTicks == 0) return;

            long currentTicks = Stopwatch.GetTimestamp();
            ulong currentCycles = Cycles();
            Phase phase;
            if (!phases.TryGetValue(name, out phase))
            {
                phase = new Phase();
                phases[name] = phase;
                order.Add(name);
            }

            // Time since the previous Begin or Mark is charged to this name, so each phase is
            // named by the Mark that ends it.
            long wallTicks = currentTicks - markTicks;
            ulong phaseCycles = currentCycles - markCycles;
            phase.Count++;
            phase.WallTicks += wallTicks;
            phase.Cycles += phaseCycles;
            if (wallTicks > phase.MaxWallTicks) phase.MaxWallTicks = wallTicks;
            if (phaseCycles > phase.MaxCycles) phase.MaxCycles = phaseCycles;
            markTicks = currentTicks;
            markCycles = currentCycles;
        }

        [System.Diagnostics.Conditional("PAVISE_LOOP_PROFILE")]
        internal static void End()
        {
            // An End with no Begin, or a second End, does nothing because iterationStart is
            // cleared below.
            if (iterationStart == 0) return;

            long endTicks = Stopwatch.GetTimestamp();
            ulong endCycles = Cycles();
            iterations++;
            long wallTicks = endTicks - iterationStart;
            ulong iterCycles = endCycles - iterationCycles;
            if (wallTicks > maxIterationTicks) maxIterationTicks = wallTicks;
            if (iterCycles > maxIterationCycles) maxIterationCycles = iterCycles;

            Phase total;
            // "(iteration)" accumulates whole-iteration totals, and its Cycles supply the cpu=
            // figure.
            if (!phases.TryGetValue("(iteration)", out total))
            {
                total = new Phase();
                phases["(iteration)"] = total;
            }
            total.Count++;
            total.WallTicks += wallTicks;
            total.Cycles += iterCycles;

            iterationStart = 0;
            markTicks = 0;
            // 20 * Frequency ticks equals 20 seconds; at 10,000,000 ticks per second that is
            // 200,000,000 ticks.
            if (endTicks - windowStart < 20 * Stopwatch.Frequency) return;

            StringBuilder line = new StringBuilder("LOOP ");
            line.Append(((double)(endTicks - windowStart) / Stopwatch.Frequency).ToString("F1")).Append("s iterations=")
                .Append(iterations).Append(" cpu=").Append(Ms(total.Cycles))
                .Append("ms maxIterCpu=").Append(Ms(maxIterationCycles))
                .Append("ms maxIterWall=").Append(WallMs(maxIterationTicks)).Append("ms");

            // Reading and clearing under the lock places each update from another thread entirely
            // in this report or the next.
            lock (countSync)
            {
                foreach (KeyValuePair<string, long> counter in counts)
                    line.Append(' ').Append(counter.Key).Append('=').Append(counter.Value);
                counts.Clear();

                foreach (KeyValuePair<string, double[]> span in spans)
                    line.Append(" span:").Append(span.Key).Append(" n=").Append(span.Value[0])
                        .Append(" cpu=").Append(span.Value[1].ToString("F1"))
                        .Append("/max").Append(span.Value[2].ToString("F1"))
                        .Append(" wall=").Append(span.Value[3].ToString("F1"));
                spans.Clear();
            }

            int g0 = GC.CollectionCount(0), g1 = GC.CollectionCount(1), g2 = GC.CollectionCount(2);
            line.Append(" gc0=").Append(g0 - gc0).Append(" gc1=").Append(g1 - gc1)
                .Append(" gc2=").Append(g2 - gc2).Append(" heapMB=")
                .Append((GC.GetTotalMemory(false) / 1048576.0).ToString("F1"));
            gc0 = g0; gc1 = g1; gc2 = g2;

            line.Append(" |");
            List<string> ordered = new List<string>(order);
            // Comparing b to a sorts the phases in descending order of total cycles.
            ordered.Sort((a, b) => phases[b].Cycles.CompareTo(phases[a].Cycles));
            foreach (string name in ordered)
            {
                Phase phase = phases[name];
                if (phase.Cycles == 0 && phase.WallTicks == 0) continue;
                line.Append(' ').Append(name).Append(" cpu=").Append(Ms(phase.Cycles))
                    .Append("/max").Append(Ms(phase.MaxCycles))
                    .Append(" wall=").Append(WallMs(phase.WallTicks))
                    .Append("/max").Append(WallMs(phase.MaxWallTicks))
                    .Append(" n=").Append(phase.Count).Append(';');
            }

            Logger.Log(line.ToString());
            // Clearing phases also removes "(iteration)", so each window starts from zero along
            // with the iteration maxima.
            phases.Clear();
            order.Clear();
            iterations = 0;
            maxIterationTicks = 0;
            maxIterationCycles = 0;
            windowStart = endTicks;
        }

        /// <summary>
        /// Busy-waits for 50 ms on the calling thread, then divides the cycles consumed by the
        /// elapsed ms; for example, 150,000,000 cycles over 50 ms gives 3,000,000 per ms.
        /// </summary>
        private static void Calibrate()
        {
            ulong c0 = Cycles();
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 50) ;
            // Math.Max keeps the divisor at least 1 ms.
            cyclesPerMs = (Cycles() - c0) / Math.Max(1.0, sw.Elapsed.TotalMilliseconds);
        }

        private static string Ms(ulong cycles)
        {
            // Prints "?" while no calibration rate exists.
            return cyclesPerMs > 0 ? (cycles / cyclesPerMs).ToString("F1") : "?";
        }

        private static string WallMs(long ticks)
        {
            // For example, 25,000 ticks at a frequency of 10,000,000 gives 2.5 ms.
            return (ticks * 1000.0 / Stopwatch.Frequency).ToString("F1");
        }
    }
}
