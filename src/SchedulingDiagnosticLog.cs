using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PaviseApp {
    // A changing optimization-failure reason can make the user-visible status line
    // oscillate. Logging on each such transition turns one waiting episode into
    // thousands of records. The same state and reason is logged at most once per
    // caller-given interval, and a different state is logged immediately. This is a
    // diagnostic log condition only, never a policy, priority, affinity or result.
    internal sealed class SchedulingDiagnosticLog {
        // Timestamps, PIDs and thread IDs make apparently-stable terminal reasons
        // differ from one another, so suppression would never match without masking them.
        private static readonly Regex ChangingFacts = new Regex(
            "(至少等待)\\d+(秒)"
            + "|(线程=)\\d+(?::\\d+)?"
            + "|(下次间隔毫秒=)\\d+"
            + "|(连续身份确认=)\\d+"
            + "|(已核验线程属性（[^）]*）=)\\d+"
            + "|(本轮已确认退出工作成员=)\\d+"
            + "|((?:耗时|等待|间隔)(?:毫秒|秒)?=)\\d+(?:\\.\\d+)?"
            + "|((?:tid|birth|mask|captured|applied|expected|group|expectedGroup)=)(?:0x[0-9A-Fa-f]+|\\d+)",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Each match keeps its label and replaces the digits with "#". The first alternative also
        /// restores its trailing "秒", so "至少等待15秒" becomes "至少等待#秒". A null reason is treated as
        /// empty.
        /// </summary>
        internal static string StableReason(string reason) {
            return ChangingFacts.Replace(reason ?? "",
                delegate(Match match) {
                    for (int index = 1; index < match.Groups.Count; index++) {
                        if (match.Groups[index].Success)
                            return match.Groups[index].Value + "#" + (index == 1 ? "秒" : "");
                    }
                    return match.Value;
                });
        }

        private readonly object gate = new object();
        private readonly Dictionary<string, Entry> entries =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        private string scope;
        private string latestState;
        private long stableSince;
        private bool stableTransitionPending;

        // Repeats of the same state and reason inside the interval are counted, not
        // written. When the state has changed and then stayed active for thirty
        // seconds, it is written once more regardless of the interval, so a fresh
        // state is followed to its settled result. This affects logging only, never
        // an optimization or user judgment.
        internal bool Admit(string owner, string state, string reason, long now, long interval,
                out string summary) {
            lock (gate) {
                summary = "";
                // A streak belongs to one owner, so a new owner drains the old counts and starts
                // fresh.
                if (!string.Equals(scope, owner, StringComparison.Ordinal)) {
                    // A streak belongs to the optimization run that produced it. Report
                    // the previous run's suppressed counts and start over.
                    summary = DrainLocked();
                    entries.Clear();
                    scope = owner;
                    latestState = null;
                    stableTransitionPending = false;
                }
                // A transition is pending only when there was a previous state, so the first state
                // after a reset is not followed up.
                if (latestState != state) {
                    stableTransitionPending = latestState != null;
                    latestState = state;
                    stableSince = now;
                }
                // now and interval are compared against TimeSpan ticks, so they must be in 100 ns
                // ticks; thirty seconds is 300,000,000.
                bool followSettledState = stableTransitionPending
                    && state == "active"
                    && now - stableSince >= TimeSpan.FromSeconds(30).Ticks;
                string key = state + "|" + StableReason(reason);
                Entry entry;
                if (entries.TryGetValue(key, out entry)) {
                    entry.Seen = now;
                    // Seen is updated even for suppressed repeats, so eviction picks entries that
                    // have gone quiet rather than busy ones.
                    if ((now < entry.Next) && !followSettledState) { entry.Suppressed++; return false; }
                    if (entry.Suppressed != 0)
                        summary += "；此前同类状态合并=" + entry.Suppressed + "次（不代表写入或恢复成功）";
                    entry.Suppressed = 0;
                } else {
                    // Capped at 128 keys. The least recently seen entry is evicted and its
                    // suppressed count is reported rather than dropped.
                    if (entries.Count >= 128) {
                        var oldest = entries.OrderBy(pair => pair.Value.Seen).First().Key;
                        var evicted = entries[oldest];
                        if (evicted.Suppressed != 0) summary += "；旧诊断窗口合并=" + evicted.Suppressed + "次";
                        entries.Remove(oldest);
                    }
                    entries.Add(key, entry = new Entry { State = state, Seen = now });
                }
                if (followSettledState) summary += "；状态变化30秒后再次核验，记录当前结果";
                // The settled follow-up fires at most once per state change.
                stableTransitionPending = false;
                entry.Next = now + interval;
                return true;
            }
        }

        // Emit a count of waiting transitions that the terminal log did not persist.
        // This is diagnostic accounting only; it does not change an optimization plan.
        internal string Finish() {
            lock (gate) {
                var ending = DrainLocked();
                entries.Clear();
                scope = null;
                latestState = null;
                stableTransitionPending = false;
                return ending;
            }
        }

        /// <summary>
        /// Caller must hold gate. Counts are summed per state, and an empty string means nothing
        /// was suppressed.
        /// </summary>
        private string DrainLocked() {
            string[] parts = entries.Values.Where(entry => entry.Suppressed != 0)
                .GroupBy(entry => entry.State)
                .Select(group => group.Key + "=" + group.Sum(entry => entry.Suppressed)).ToArray();
            if (parts.Length == 0) return "";
            return "；前一诊断阶段重复状态合并次数：" + String.Join("，", parts) + "（仅统计日志，非成功次数）";
        }

        private sealed class Entry {
            internal string State;
            internal long Next;
            internal long Seen;
            internal long Suppressed;
        }
    }
}
