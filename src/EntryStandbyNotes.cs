/*
 * Tracks how long one named entry stays armed across polls, returning at most three timed notes
 * and three stall notes per arming. A null name clears the tracking, and a different name restarts
 * it.
 */
using System;

namespace PaviseApp {
    internal sealed class EntryStandbyNotes {
        // 同一次停靠最多记录的轮次。
        internal const int MaximumNotes = 3;
        // 同一次停靠最多触发的停顿补报次数。
        internal const int MaximumStallNotes = 3;
        // 两次轮询间隔达到此值即视为停顿。
        internal const long StallMs = 30000L;

        /// <summary>
        /// Elapsed thresholds for the first, second and third note; with polls every 20000 ms, the
        /// first Note comes at 60000 ms and the next at 300000 ms.
        /// </summary>
        static readonly long[] DueMs = { 60000L, 300000L, 900000L };

        internal enum Decision { None, Note, Stall }

        string name;
        long sinceMs;
        long lastTickMs;
        int notes;
        int stallNotes;

        // 收到一次待命轮询的返回值为 null 时清空状态，下一次重新计时。
        internal Decision Tick(string armed, long nowMs, out long waitedMs, out long stalledMs) {
            waitedMs = 0;
            stalledMs = 0;
            if (armed == null) { name = null; return Decision.None; }
            // Names match case-insensitively, and a new name gets no report on its first tick.
            if (!string.Equals(armed, name, StringComparison.OrdinalIgnoreCase)) {
                name = armed;
                sinceMs = nowMs;
                lastTickMs = nowMs;
                notes = 0;
                stallNotes = 0;
                return Decision.None;
            }
            long gap = nowMs - lastTickMs;
            lastTickMs = nowMs;
            waitedMs = nowMs - sinceMs;
            // A stall takes precedence over a note on the same tick, and its gap is measured from
            // the previous poll rather than from arming.
            if (gap >= StallMs && stallNotes < MaximumStallNotes) {
                stallNotes++;
                stalledMs = gap;
                return Decision.Stall;
            }
            if (notes < MaximumNotes && waitedMs >= DueMs[Math.Min(notes, DueMs.Length - 1)]) {
                notes++;
                return Decision.Note;
            }
            return Decision.None;
        }

    }
}
