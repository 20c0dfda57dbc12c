/*
 * Reconstructs game sessions from a chronological log and projects its entries into grouped
 * display rows. AssignSessions must run first: it tags every entry with a session token, a display
 * name and a phase. It reads explicit "SESSION [..]" boundaries, "AUTO [..]" action lines and
 * plain-text game-mode messages, and it invents "legacy:" tokens where only that text exists.
 * Project then reads those tags to filter the list and merge entries into boundary, summary and
 * repeated-event rows. It orders the rows newest first. Both passes parse each line through Body,
 * SessionBoundary and Auto, so those three parsers govern which lines they recognise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PaviseApp
{
    internal static class LogEventProjection
    {
        /// <summary>
        /// Matches a telemetry counter such as "retryMs=3.5" when it is not part of a longer
        /// identifier and is followed by whitespace, ']' or the end of the text. Project replaces
        /// the number with '*', so "eventCount=12 retryMs=3" and "eventCount=40 retryMs=7" produce
        /// the same event key and merge into one row.
        /// </summary>
        private static readonly Regex CaptureTelemetry = new Regex(
            @"(?<![A-Za-z0-9_])(eventCount|sampleCpuMs|systemEvents|retryMs)=[0-9]+(?:\.[0-9]+)?(?=$|[\s\]])",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Parsed form of a "SESSION [token] state | name" line; Name is empty when the line has no
        /// '|'.
        /// </summary>
        private sealed class Boundary
        {
            internal string Token;
            internal string State;
            internal string Name;
        }

        /// <summary>
        /// One projected row under construction, together with the chronological index of its
        /// latest member, which is the sort key.
        /// </summary>
        private sealed class Bucket
        {
            internal LogEventEntry Row;
            internal int LastIndex;
            /// <summary>
            /// Distinct action names folded into a summary row; the count of this set is the number
            /// shown in the summary text.
            /// </summary>
            internal readonly HashSet<string> Actions =
                new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Makes one forward pass that fills SessionToken, SessionName and Phase on every non-null
        /// entry, then makes a second pass that refreshes the names. It may rewrite tokens on
        /// earlier entries (Remap, AttachPendingChange), so the list must be complete and in time
        /// order.
        /// </summary>
        internal static void AssignSessions(IList<LogEventEntry> chronological)
        {
            if (chronological == null) return;
            // Token to display name, and token to last known phase; unknown tokens read as ""
            // through Name and Phase.
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            var phases = new Dictionary<string, string>(StringComparer.Ordinal);
            // Per stamp-and-name counters that keep synthetic legacy tokens distinct.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            // current is the open session that receives untagged lines. pendingSource is a
            // detection-target name still waiting for its session start. restorable is a closed
            // session whose later restoration text should still be attributed to it.
            string current = "", pending = "", pendingSource = "", restorable = "";
            // Index of the pending detection-target line, or -1 when none is pending.
            int pendingIndex = -1;
            // Set when a match ends while a detection change is still pending; the next ordinary
            // line then decides whether to open a legacy session from that pending change.
            bool closeContinuation = false;

            for (int index = 0; index < chronological.Count; index++) {
                var evt = chronological[index];
                if (evt == null) continue;
                // Clears earlier tags first, so a repeated run never keeps assignments from a
                // previous call.
                evt.SessionToken = evt.SessionName = evt.Phase = "";
                string body = Body(evt.Raw);
                var boundary = SessionBoundary(body);
                if (boundary != null) {
                    // A start with no name, or with the same name, while a still-active legacy
                    // session is open and no detection change is pending, means that the earlier
                    // legacy-tagged lines belong to this explicit session, so they are retagged to
                    // the real token.
                    if (boundary.State == "start") {
                        string previous = current;
                        if (previous.StartsWith("legacy:", StringComparison.Ordinal) &&
                            pendingIndex < 0 && Phase(phases, previous) == "active" &&
                            (boundary.Name.Length == 0 ||
                             Name(names, previous) == boundary.Name)) {
                            Remap(chronological, index, previous, boundary.Token);
                        }
                        current = boundary.Token;
                        restorable = "";
                        // Name precedence: the boundary's own name, then the pending detection
                        // target, then the name of the session being replaced.
                        if (!string.IsNullOrEmpty(boundary.Name)) {
                            names[current] = boundary.Name;
                        } else if (!string.IsNullOrEmpty(pendingSource)) {
                            names[current] = pendingSource;
                        } else if (names.ContainsKey(previous)) {
                            names[current] = names[previous];
                        }
                        phases[current] = "active";
                        // Marks the pending detection-target line, if any, as the start of this
                        // session.
                        AttachPendingChange(
                            chronological, pendingIndex, current, Name(names, current));
                        pendingSource = "";
                        pendingIndex = -1;
                        closeContinuation = false;
                    } else {
                        if (!string.IsNullOrEmpty(boundary.Name))
                            names[boundary.Token] = boundary.Name;
                        // After "end" the session is stored as "restore", so the untagged lines
                        // that follow show as restoration work; the line itself still keeps the
                        // phase "end".
                        phases[boundary.Token] =
                            boundary.State == "end" ? "restore" : boundary.State;
                    }
                    evt.SessionToken = boundary.Token;
                    evt.SessionName = Name(names, boundary.Token);
                    evt.Phase = boundary.State;
                    // Restored or failed closes the session if it is current. A failure keeps the
                    // token restorable so that later text mentioning restoration still joins it.
                    if (boundary.State == "restored" || boundary.State == "restore-failed") {
                        if (current == boundary.Token) current = "";
                        restorable = boundary.State == "restore-failed"
                            ? boundary.Token : "";
                    } else if (boundary.State == "end" && current.Length == 0) {
                        // An end that arrives with no open session reopens that token, so that its
                        // restoration lines are attributed to it.
                        current = boundary.Token;
                    }
                    continue;
                }

                string targetName, action, state;
                // Chinese and English forms of the same message are both accepted, in each text
                // match below.
                bool detectedTarget = StripPrefix(body, new[] {
                    "游戏模式 检测目标变更 ", "Game mode detection target changed "
                }, out targetName);
                if (detectedTarget) {
                    pendingSource = targetName;
                    pendingIndex = index;
                    closeContinuation = false;
                }
                // A plain-text activation with no token: a synthetic "legacy:" session is opened,
                // named after the detected target. The line falls through and is tagged below as a
                // "start".
                if (StripPrefix(body, new[] { "游戏模式激活 检测到 ",
                                              "Game mode activated, detected " }, out targetName)) {
                    current = SyntheticToken(evt, targetName, counts);
                    names[current] = targetName;
                    phases[current] = "active";
                    restorable = "";
                }
                // An AUTO line is always tagged with its own token, whatever the current session
                // is.
                if (Auto(body, out string token, out action, out state)) {
                    // A session start by an AUTO line follows the same retagging and
                    // pending-change rules as a SESSION start. Here a name that is already known
                    // is kept, and the fallback name is the name of the interrupted session.
                    if (IsSessionAction(action) && IsStarted(state)) {
                        var interrupted = current;
                        if (interrupted.StartsWith("legacy:", StringComparison.Ordinal) &&
                            pendingIndex < 0 && Phase(phases, interrupted) == "active") {
                            Remap(chronological, index, interrupted, token);
                        }
                        current = token;
                        // The name is set only when the token has no name yet; otherwise the
                        // pending detection target, else the interrupted session's name.
                        if (!names.ContainsKey(current))
                            names[current] = pendingSource.Length > 0
                                ? pendingSource : Name(names, interrupted);
                        phases[current] = "active";
                        restorable = "";
                        AttachPendingChange(
                            chronological, pendingIndex, current, Name(names, current));
                        pendingSource = "";
                        pendingIndex = -1;
                        closeContinuation = false;
                    } else if (token.Length > 0 && current.Length == 0 &&
                               !phases.ContainsKey(token)) {
                        // Keep a fragment-only restoration session attributable.
                        current = token;
                        // The "fragment" phase is what lets SelectSession prefer this token when
                        // no real start exists.
                        phases[current] = "fragment";
                    }
                    evt.SessionToken = token;
                    evt.SessionName = Name(names, token);
                    evt.Phase = Phase(phases, token);
                    if (IsSessionAction(action)) {
                        // Restoration results close the session and set restorable in the same way
                        // as SESSION boundaries; the continue keeps the "start" override below
                        // from applying.
                        if (IsRestored(state) || IsRestoreFailed(state)) {
                            evt.Phase = IsRestored(state) ? "restored" : "restore-failed";
                            phases[token] = evt.Phase;
                            if (current == token) current = "";
                            restorable = IsRestoreFailed(state) ? token : "";
                            continue;
                        }
                    }
                    if (IsSessionAction(action) && IsStarted(state))
                        evt.Phase = "start";
                    continue;
                }

                // A match ended while a target change was pending. If no explicit start comes
                // before the next game-mode text, the pending change becomes a legacy session,
                // dated from the detection line itself.
                if (closeContinuation && !detectedTarget && !ReliableStartAhead(chronological, index)) {
                    current = SyntheticToken(
                        chronological[pendingIndex], pendingSource, counts);
                    names[current] = pendingSource;
                    phases[current] = "active";
                    AttachPendingChange(
                        chronological, pendingIndex, current, pendingSource);
                    pendingSource = "";
                    pendingIndex = -1;
                    closeContinuation = false;
                }
                // Untagged lines join the current session. With none open, a line that mentions
                // restoration joins the restorable session instead.
                string assigned = current;
                if (assigned.Length == 0 && restorable.Length > 0 &&
                    RestorationText(body)) assigned = restorable;
                evt.SessionToken = assigned;
                evt.SessionName = Name(names, assigned);
                evt.Phase = Phase(phases, assigned);
                if (StripPrefix(body, new[] { "游戏模式激活 检测到 ",
                                               "Game mode activated, detected " }, out _))
                    evt.Phase = "start";
                // A match end switches the session to "restore" for the lines that follow. If a
                // detection change is still pending, it arms closeContinuation.
                if (body.StartsWith("本局结束 ", StringComparison.Ordinal) ||
                    body.StartsWith("Match ended ", StringComparison.Ordinal)) {
                    if (assigned.Length > 0) phases[assigned] = "restore";
                    evt.Phase = "end";
                    if (pendingIndex >= 0) closeContinuation = true;
                } else if (body.StartsWith("游戏模式解除 ", StringComparison.Ordinal) ||
                           body.StartsWith("Game mode ended ", StringComparison.Ordinal)) {
                    evt.Phase = "restore";
                    // Only synthetic sessions close on "Game mode ended"; explicit sessions wait
                    // for their own SESSION or AUTO result.
                    if (assigned.StartsWith("legacy:", StringComparison.Ordinal)) {
                        current = "";
                        restorable = assigned;
                    }
                }
            }
            // Names can be learned after entries were tagged, and Remap can change tokens, so
            // every tagged entry takes its final name here.
            for (int index = 0; index < chronological.Count; index++) {
                if (chronological[index] != null && chronological[index].SessionToken.Length > 0)
                    chronological[index].SessionName = Name(names, chronological[index].SessionToken);
            }
        }

        /// <summary>
        /// Filter values: 1 keeps warnings and errors, 2 errors only, 3 AUTO lines only, 4 one
        /// session. Any other value keeps everything. An empty activeSession means the most
        /// recently started session. Returns new row objects; the input entries are only read.
        /// </summary>
        internal static List<LogEventEntry> Project(
            IList<LogEventEntry> chronological, int filter, string activeSession)
        {
            var projected = new List<LogEventEntry>();
            if (chronological == null || chronological.Count == 0) return projected;
            string selected = SelectSession(chronological, activeSession);
            // Filter 4 returns nothing when no session can be chosen.
            if (filter == 4 && selected.Length == 0) return projected;
            // The frame of the selected session runs from its first tagged entry up to, but not
            // including, the next entry where a different session starts. Untagged warnings and
            // errors inside the frame are shown with it.
            int start = -1, end = chronological.Count;
            if (selected.Length > 0) {
                for (int index = 0; index < chronological.Count; index++) {
                    var evt = chronological[index];
                    if (evt != null && evt.SessionToken == selected) { start = index; break; }
                }
                for (int index = start + 1; index < chronological.Count; index++) {
                    var evt = chronological[index];
                    if (evt != null && evt.SessionToken.Length > 0 &&
                        evt.SessionToken != selected && evt.Phase == "start") {
                        end = index; break;
                    }
                }
            }
            // Also empty when the requested token never occurs in the log.
            if (filter == 4 && start < 0) return projected;

            // Grouping state is updated for every entry before filtering, so group counters and
            // toggles reflect the whole log and not just the rows that are visible.
            var buckets = new List<Bucket>();
            var eventRows = new Dictionary<string, Bucket>(StringComparer.Ordinal);
            // Last event key for each session-and-module source; a row merges only with an
            // identical line directly after it from the same source.
            var eventState = new Dictionary<string, string>(StringComparer.Ordinal);
            var summaries = new Dictionary<string, Bucket>(StringComparer.Ordinal);
            var boundaries = new Dictionary<string, Bucket>(StringComparer.Ordinal);
            var boundaryState = new Dictionary<string, string>(StringComparer.Ordinal);
            // Per session: the boundary row counter, and the last result of each action.
            var boundaryGroup = new Dictionary<string, int>(StringComparer.Ordinal);
            var actionBySource = new Dictionary<string, string>(StringComparer.Ordinal);
            // Per session summary group number; occurrences numbers repeated stable keys.
            var sourceGroup = new Dictionary<string, int>(StringComparer.Ordinal);
            var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int index = 0; index < chronological.Count; index++) {
                var evt = chronological[index];
                if (evt == null) continue;
                bool relevant = evt.Severity == LogEventSeverity.Warning ||
                    evt.Severity == LogEventSeverity.Error;
                string body = Body(evt.Raw);
                bool action = Auto(body, out _, out string actionName, out string actionResult);
                // The unit-separator character joins key parts, so that parts containing spaces
                // cannot collide.
                string sourceKey = evt.SessionToken + "\u001F" + evt.Module;
                // Severity, phase and body with the telemetry values masked; for example, two
                // "eventCount=N" lines that differ only in N from one source merge.
                string eventKey =
                    ((int)evt.Severity).ToString(CultureInfo.InvariantCulture) + "\u001F" +
                    evt.Phase + "\u001F" + CaptureTelemetry.Replace(body, "$1=*");
                bool changed = !eventState.TryGetValue(sourceKey, out string previousEvent) ||
                    previousEvent != eventKey;
                eventState[sourceKey] = eventKey;
                sourceGroup.TryGetValue(evt.SessionToken, out int group);
                bool toggled = false;
                if (action) {
                    string actionKey = evt.SessionToken + "\u001F" + actionName;
                    // An action toggles when its result differs from the last result seen for that
                    // name in the same session, for example applied and then restored.
                    toggled = actionBySource.TryGetValue(actionKey, out string previous) &&
                        previous != actionResult;
                    actionBySource[actionKey] = actionResult;
                }
                // A boundary row needs a session and a boundary-like line (SESSION, AUTO session
                // action, game-mode start or match end) whose phase is start, end, restored or
                // restore-failed.
                bool boundary = evt.SessionToken.Length > 0 &&
                    (SessionBoundary(body) != null ||
                     (action && IsSessionAction(actionName)) ||
                     (evt.Phase == "start" &&
                      (body.StartsWith("游戏模式", StringComparison.Ordinal) ||
                       body.StartsWith("Game mode ", StringComparison.Ordinal))) ||
                     (evt.Phase == "end" &&
                      (body.StartsWith("本局结束 ", StringComparison.Ordinal) ||
                       body.StartsWith("Match ended ", StringComparison.Ordinal)))) &&
                    (evt.Phase == "start" || evt.Phase == "end" ||
                     evt.Phase == "restored" || evt.Phase == "restore-failed");
                // The boundary counter rises only when a session's boundary phase changes. So
                // start, start, end, restored gives counters 0, 0, 1, 2: the two starts merge into
                // one row and each later phase gets its own row.
                boundaryGroup.TryGetValue(evt.SessionToken, out int count);
                if (boundary) {
                    if (boundaryState.TryGetValue(evt.SessionToken, out string prev) && prev != evt.Phase) {
                        count++;
                        boundaryGroup[evt.SessionToken] = count;
                    }
                    boundaryState[evt.SessionToken] = evt.Phase;
                }

                if (filter == 1 && !relevant) continue;
                if (filter == 2 && evt.Severity != LogEventSeverity.Error) continue;
                if (filter == 3 && !action) continue;
                // Under filter 4, entries of other sessions are dropped; untagged warnings and
                // errors inside the frame stay.
                if (filter == 4 && selected.Length > 0) {
                    string eventToken = evt.SessionToken;
                    bool inFrame = relevant && eventToken.Length == 0 &&
                                   index >= start && index < end;
                    if (eventToken != selected && !inFrame) continue;
                }

                if (boundary) {
                    // Each bucket keeps its first copy in Details, because Append seeds Details
                    // from the row only when it is empty.
                    string boundaryKey = evt.SessionToken + "\u001F" + evt.Phase + "\u001F" + count;
                    if (!boundaries.TryGetValue(boundaryKey, out var bucket)) {
                        bucket = Create(evt, index, "boundary:", occurrences);
                        bucket.Row.Details.Add(Copy(evt));
                        boundaries[boundaryKey] = bucket;
                        buckets.Add(bucket);
                    } else Append(bucket, evt, index);

                    // Boundary rows are relabelled; severity only escalates across merged lines.
                    bucket.Row.Module = Text("对局", "SESSION", "セッション");
                    bucket.Row.Message = BoundaryMessage(evt.SessionName, evt.Phase);
                    bucket.Row.Severity = BoundarySeverity(
                        bucket.Row.Severity, evt.Severity, evt.Phase);
                } else if ((!action && evt.Severity == LogEventSeverity.Success &&
                            evt.SessionToken.Length > 0 &&
                            (evt.Phase == "active" || evt.Phase == "restore") &&
                            !string.Equals(evt.Module, "FRAME", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(evt.Module, "SESSION", StringComparison.OrdinalIgnoreCase)) ||
                           (evt.Severity == LogEventSeverity.Success && action &&
                            evt.SessionToken.Length > 0 && !IsSessionAction(actionName) &&
                            (IsApplied(actionResult) || IsRestored(actionResult)))) {
                    // Without an action, the label comes from the phase or the restoration
                    // wording; with an action, it comes from its result.
                    string label = !action ? (evt.Phase == "restore" || RestorationText(body)
                        ? "restored" : "applied") : (IsApplied(actionResult)
                        ? "applied" : "restored");
                    string groupKey = evt.SessionToken + "\u001F" + evt.Phase + "\u001F" + label + "\u001F" + group;
                    // A toggled action already counted in the current summary starts a new group,
                    // so a re-application after a restore forms a new row rather than merging into
                    // the old one.
                    if (toggled && summaries.TryGetValue(groupKey, out var previousRow) && previousRow.Actions.Contains(actionName)) {
                        group++;
                        sourceGroup[evt.SessionToken] = group;
                        groupKey = evt.SessionToken + "\u001F" + evt.Phase + "\u001F" + label + "\u001F" + group;
                    }

                    if (!summaries.TryGetValue(groupKey, out var summary)) {
                        summary = Create(evt, index, "summary:", occurrences);
                        summary.Row.IsSummary = true;
                        summary.Row.Module = Text("对局摘要", "SESSION", "セッション");
                        summary.Row.Details.Add(Copy(evt));
                        summaries[groupKey] = summary;
                        buckets.Add(summary);
                    } else Append(summary, evt, index);

                    // Actions counts distinct names, so repeats of the same action do not raise
                    // the number shown.
                    if (action) summary.Actions.Add(actionName);
                    summary.Row.Message = SummaryMessage(
                        summary.Row.SessionName, summary.Row.Phase, label, summary.Actions.Count);
                } else {
                    string key = sourceKey + "\u001F" + eventKey;
                    // An unchanged repeat merges and shows the latest message. Otherwise a new row
                    // replaces the mapping, so a line recurring after a different one starts a
                    // fresh row.
                    if (!changed && eventRows.TryGetValue(key, out var reported)) {
                        Append(reported, evt, index);
                        reported.Row.Message = evt.Message;
                    } else {
                        reported = eventRows[key] = Create(evt, index, "event:", occurrences);
                        buckets.Add(reported);
                    }
                }
            }
            // Each index joins exactly one bucket, so LastIndex values are distinct and the
            // newest-first order has no ties.
            buckets.Sort((a, b) => b.LastIndex.CompareTo(a.LastIndex));
            for (int index = 0; index < buckets.Count; index++) projected.Add(buckets[index].Row);
            return projected;
        }

        /// <summary>
        /// Builds a single-member row. StableKey joins prefix, token and raw text with a running
        /// count, so two separate rows from the same raw line in the same session get "…0" and
        /// "…1".
        /// </summary>
        private static Bucket Create(
            LogEventEntry source, int index, string prefix,
            Dictionary<string, int> occurrences)
        {
            var row = Copy(source);
            row.FirstTime = row.LastTime = Stamp(source);
            row.RepeatCount = 1;
            string key = prefix + source.SessionToken + "\u001F" + source.Raw;
            occurrences.TryGetValue(key, out int occurrence);
            occurrences[key] = occurrence + 1;
            row.StableKey = key + "\u001F" +
                occurrence.ToString(CultureInfo.InvariantCulture);
            return new Bucket { Row = row, LastIndex = index };
        }

        /// <summary>
        /// Folds one more entry into a row; timestamps and date fields move to the newest member,
        /// while FirstTime stays unchanged.
        /// </summary>
        private static void Append(
            Bucket bucket, LogEventEntry source, int index)
        {
            var row = bucket.Row;
            // Event rows are created without details, so the first Append records the original
            // entry before the new one.
            if (row.Details.Count == 0) row.Details.Add(Copy(row));
            row.Details.Add(Copy(source));
            // Raw accumulates the raw lines of all members, separated by CRLF.
            row.Raw = row.Raw + "\r\n" + source.Raw;
            row.Date = source.Date;
            row.Time = source.Time;
            row.Timestamp = source.Timestamp;
            row.LastTime = Stamp(source);
            row.RepeatCount++;
            bucket.LastIndex = index;
        }

        /// <summary>
        /// Copies the listed scalar fields into a new entry; Details is not among them.
        /// </summary>
        private static LogEventEntry Copy(LogEventEntry e)
        {
            return new LogEventEntry {
                Raw = e.Raw, Date = e.Date, Time = e.Time,
                Module = e.Module, Message = e.Message, Severity = e.Severity,
                Timestamp = e.Timestamp, SessionToken = e.SessionToken,
                SessionName = e.SessionName, Phase = e.Phase,
                StableKey = e.StableKey, FirstTime = e.FirstTime,
                LastTime = e.LastTime, RepeatCount = e.RepeatCount,
                IsSummary = e.IsSummary
            };
        }

        /// <summary>
        /// A non-empty active token wins. Otherwise it returns the last token seen with a "start"
        /// phase, or with the first "fragment" entry of its token, whichever comes later. Failing
        /// both, it returns the last tagged token, or "" when nothing is tagged.
        /// </summary>
        internal static string SelectSession(
            IList<LogEventEntry> events, string active)
        {
            if (!string.IsNullOrEmpty(active)) return active;
            string latest = "", latestStarted = "";
            var seenFragments = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < events.Count; index++) {
                var evt = events[index];
                if (evt == null || evt.SessionToken.Length == 0) continue;
                latest = evt.SessionToken;
                if (evt.Phase == "start")
                    latestStarted = evt.SessionToken;
                else if (evt.Phase == "fragment" &&
                         seenFragments.Add(evt.SessionToken)) {
                    latestStarted = evt.SessionToken;
                }
            }
            return latestStarted.Length > 0 ? latestStarted : latest;
        }

        /// <summary>
        /// With no counted actions, only generic record text is shown. Otherwise, for example, name
        /// X with 3 applied actions gives "X · " plus the applied verb, " 3" and the unit word.
        /// Restored actions are worded by phase: exit restoration during "restore", individual
        /// otherwise.
        /// </summary>
        private static string SummaryMessage(
            string name, string phase, string state, int actions)
        {
            string verb = state == "applied" ? Text("已应用", "Applied", "適用済み")
                : (phase == "restore"
                    ? Text("退局还原记录", "Exit restoration records", "終了時の復元記録")
                    : Text("局部还原记录", "Individual restoration records", "個別の復元記録"));
            if (actions == 0) return (string.IsNullOrEmpty(name) ? "" : name + " · ") +
                (state == "restored" ? Text("还原记录", "Restoration records", "復元記録")
                                      : Text("执行记录", "Execution records", "実行記録"));
            return (string.IsNullOrEmpty(name) ? "" : name + " · ") +
                verb + " " + actions.ToString(CultureInfo.InvariantCulture)
                + Text(" 项", " actions", " 項目");
        }

        /// <summary>
        /// Any phase not listed, in practice "restore-failed", gets the incomplete-restoration
        /// text.
        /// </summary>
        private static string BoundaryMessage(string name, string phase)
        {
            string text;
            switch (phase) {
                case "restored":
                    text = Text("恢复检查通过", "Restoration checks passed", "復元チェック完了"); break;
                case "end":
                    text = Text("退局，开始还原", "Game ended; restoring", "ゲーム終了、復元を開始"); break;
                case "start":
                    text = Text("开始接管", "Management started", "管理を開始"); break;
                default:
                    text = Text("还原未完成", "Restoration incomplete", "復元未完了"); break;
            }
            return (string.IsNullOrEmpty(name) ? "" : name + " · ") + text;
        }

        /// <summary>
        /// Precedence Error &gt; Warning &gt; Success &gt; Info. A restore-failed phase forces at
        /// least Warning, and restored forces at least Success.
        /// </summary>
        private static LogEventSeverity BoundarySeverity(
            LogEventSeverity existing, LogEventSeverity incoming, string phase)
        {
            if (existing == LogEventSeverity.Error || incoming == LogEventSeverity.Error)
                return LogEventSeverity.Error;
            if (phase == "restore-failed" ||
                existing == LogEventSeverity.Warning || incoming == LogEventSeverity.Warning)
                return LogEventSeverity.Warning;
            if (phase == "restored" ||
                existing == LogEventSeverity.Success || incoming == LogEventSeverity.Success)
                return LogEventSeverity.Success;
            return LogEventSeverity.Info;
        }

        /// <summary>
        /// Uses the parsed timestamp when set, else the raw date and time text joined by a space.
        /// </summary>
        private static string Stamp(LogEventEntry e)
        {
            return e.Timestamp == DateTime.MinValue
                ? e.Date + " " + e.Time
                : e.Timestamp.ToString(
                    "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Strips a leading 19-character "yyyy-MM-dd HH:mm:ss" stamp, canonicalises the rest, then
        /// drops one level word such as "WARN ". Every prefix test elsewhere runs on this result.
        /// </summary>
        private static string Body(string raw)
        {
            string text = (raw ?? "").Trim();
            if (text.Length >= 19 && DateTime.TryParseExact(
                    text.Substring(0, 19), "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _))
                text = text.Substring(19).Trim();
            text = LogText.Canonical(text);
            foreach (string prefix in new[]{"WARN ","FAIL ","INFO ","PASS "})
                if (text.StartsWith(prefix, StringComparison.Ordinal))
                    return text.Substring(prefix.Length).Trim();
            return text;
        }

        /// <summary>
        /// "SESSION [" is 9 characters, so the token starts at 9. A ']' at index 9 means an empty
        /// token and is rejected. For example "SESSION [a1] end | X" gives token "a1", state "end",
        /// name "X".
        /// </summary>
        private static Boundary SessionBoundary(string body)
        {
            if (!body.StartsWith("SESSION [", StringComparison.Ordinal)) return null;
            int token = body.IndexOf(']', 9);
            if (token <= 9) return null;
            int delimiter = body.IndexOf('|', token + 1);
            string state = (delimiter < 0 ? body.Substring(token + 1)
                : body.Substring(token + 1, delimiter - token - 1)).Trim();
            // Only these four states count; other SESSION lines are treated as ordinary text.
            if (state != "start" && state != "end" && state != "restored" && state != "restore-failed") return null;
            return new Boundary {
                Token = body.Substring(9, token - 9), State = state,
                Name = delimiter < 0 ? "" : body.Substring(delimiter + 1).Trim()
            };
        }

        /// <summary>
        /// "AUTO [" is 6 characters. For "AUTO [t] session | started" the token is "t", the action
        /// "session" and the state "started". A line with no '|', or with '|' right after ']',
        /// still returns true, with the action and state empty.
        /// </summary>
        private static bool Auto(
            string body, out string token, out string action, out string state)
        {
            token = action = state = "";
            if (!body.StartsWith("AUTO [", StringComparison.Ordinal)) return false;
            int end = body.IndexOf(']', 6);
            int delimiter = end >= 0 ? body.IndexOf('|', end + 1) : -1;
            if (end < 6) return false;
            token = body.Substring(6, end - 6);
            if (delimiter <= end + 1) return true;
            action = body.Substring(end + 1, delimiter - end - 1).Trim();
            state = body.Substring(delimiter + 1).Trim();
            return true;
        }

        /// <summary>
        /// Each predicate accepts fixed forms in several languages plus the current Lang
        /// translation, so logs written in another UI language still parse.
        /// </summary>
        private static bool IsSessionAction(string action)
        {
            return action == "session" || action == "本次对局" ||
                   action == "Game session" || action == Lang.T("auto.log.session");
        }

        private static bool IsStarted(string state)
        {
            return state == "started" || state == "已开始接管" ||
                   state == "Session management started" || state == Lang.T("auto.log.started");
        }

        private static bool IsApplied(string state)
        {
            return state == "applied" || state == "已应用" || state == "Applied" || state == Lang.T("auto.log.applied");
        }

        private static bool IsRestored(string state)
        {
            return state == "restored" || state == "已还原" || state == "Restored" ||
                   state == Lang.T("auto.log.restored");
        }

        private static bool IsRestoreFailed(string state)
        {
            return state == "restore-failed" || state == "还原失败" ||
                   state == "Could not restore" || state == Lang.T("auto.log.restore-failed");
        }

        /// <summary>
        /// The first matching prefix wins; the rest is trimmed, and on no match remaining is "".
        /// </summary>
        private static bool StripPrefix(
            string body, string[] prefixes, out string remaining)
        {
            for (int index = 0; index < prefixes.Length; index++) {
                if (body.StartsWith(prefixes[index], StringComparison.Ordinal)) {
                    remaining = body.Substring(prefixes[index].Length).Trim();
                    return true;
                }
            }
            remaining = "";
            return false;
        }

        /// <summary>
        /// For a stamp S and name X, the first call gives "legacy:S␟X␟0" and the next identical
        /// call gives "…␟1".
        /// </summary>
        private static string SyntheticToken(
            LogEventEntry e, string name, Dictionary<string, int> counts)
        {
            string key = Stamp(e) + "\u001F" + name;
            counts.TryGetValue(key, out int index);
            counts[key] = index + 1;
            return "legacy:" + key + "\u001F" + index.ToString(
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Retags only entries before index end; the entry at end and all later entries stay
        /// untouched.
        /// </summary>
        private static void Remap(
            IList<LogEventEntry> events, int end, string old, string replacement)
        {
            for (int index = end - 1; index >= 0; index--) {
                if (events[index] != null && events[index].SessionToken == old)
                    events[index].SessionToken = replacement;
            }
        }

        /// <summary>
        /// Does nothing when no change is pending (index -1) or when the slot is null.
        /// </summary>
        private static void AttachPendingChange(
            IList<LogEventEntry> events, int index,
            string token, string name)
        {
            if (index < 0 || index >= events.Count || events[index] == null) return;
            events[index].SessionToken = token;
            events[index].SessionName = name;
            events[index].Phase = "start";
        }

        /// <summary>
        /// Scans from the given index, inclusive, for an explicit start. Any game-mode text reached
        /// first returns false, as does reaching the end.
        /// </summary>
        private static bool ReliableStartAhead(
            IList<LogEventEntry> events, int from)
        {
            for (int index = from; index < events.Count; index++) {
                if (events[index] == null) continue;
                string body = Body(events[index].Raw);
                Boundary boundary = SessionBoundary(body);
                if (boundary != null && boundary.State == "start") return true;
                if (Auto(body, out _, out string action, out string state) &&
                    IsSessionAction(action) && IsStarted(state)) return true;
                // Detection telemetry may interrupt a close continuation.
                if (body.StartsWith("游戏模式激活 检测到 ", StringComparison.Ordinal) ||
                    body.StartsWith("Game mode activated, detected ",
                                    StringComparison.Ordinal) ||
                    body.StartsWith("游戏模式 检测目标变更 ", StringComparison.Ordinal) ||
                    body.StartsWith("Game mode detection target changed ",
                                    StringComparison.Ordinal) ||
                    body.StartsWith("游戏模式解除 ", StringComparison.Ordinal) ||
                    body.StartsWith("Game mode ended ", StringComparison.Ordinal))
                    return false;
            }
            return false;
        }

        private static string Name(Dictionary<string, string> names, string token)
        {
            return names.TryGetValue(token, out string name) ? name : "";
        }

        private static string Phase(Dictionary<string, string> phases, string token)
        {
            return phases.TryGetValue(token, out string phase) ? phase : "";
        }

        /// <summary>
        /// The Chinese words are matched exactly, and "restore" is matched case-insensitively.
        /// </summary>
        private static bool RestorationText(string body)
        {
            return body.IndexOf("还原", StringComparison.Ordinal) >= 0 ||
                   body.IndexOf("恢复", StringComparison.Ordinal) >= 0 ||
                   body.IndexOf("restore", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the first argument.
        /// </summary>
        private static string Text(string chinese, string english, string japanese)
        { return chinese; }
    }
}
