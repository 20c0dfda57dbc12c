/*
 * Turns parsed log entries into a user-facing action timeline. Project normalizes session tokens
 * and names, picks one session's range, filters by a numeric mode, and hands each entry to
 * Translate. Translate dispatches on the canonical message body to helpers that emit zero or more
 * new entries through Add. Each emitted entry keeps its source in Details and gets a StableKey
 * built from token, raw text, position and a duplicate count. Export runs Project in session mode
 * and writes the result back in chronological order as plain text, while Value, Clean and Mask
 * pull key=value fragments out of bodies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PaviseApp
{
    internal static class ActionLogProjection
    {
        /// <summary>
        /// Matches session boundary lines of the form "SESSION [token] state" with an optional "|
        /// name" tail. The state must be one of the five listed words and the token cannot be
        /// empty. Normalize uses it to set Phase and name, and Translate uses it to emit the
        /// session message.
        /// </summary>
        static readonly Regex Boundary = new Regex("^SESSION \\[(?<token>[^\\]]+)\\]\\s*(?<state>start|end|restoring|restored|restore-failed)(?:\\s*\\|\\s*(?<name>.*))?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches AUTO lines, "AUTO [token] action | state". Unlike the other patterns the token
        /// may be empty, so an "AUTO []" line yields an empty token. The action stops at the first
        /// '|' and the state at the next.
        /// </summary>
        static readonly Regex Auto = new Regex("^AUTO \\[(?<token>[^\\]]*)\\]\\s*(?<action>[^|]+)\\|\\s*(?<state>[^|]+)", RegexOptions.CultureInvariant);
        /// <summary>
        /// THREAD and FOCUS lines only contribute a token here; the rest of the line is not parsed
        /// by this pattern.
        /// </summary>
        static readonly Regex ExplicitToken = new Regex("^(?:THREAD|FOCUS) \\[(?<token>[^\\]]+)\\]", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches one entry in a semicolon-separated target list, "name(pid=N,birth=N)". The lazy
        /// name and the lookahead make each match end exactly at a ';' or at the end, so
        /// "a.exe(pid=1,birth=2);b.exe(pid=3,birth=4)" gives two matches named "a.exe" and "b.exe".
        /// </summary>
        static readonly Regex Target = new Regex("(?:^|;)(?<name>.*?)\\(pid=(?<pid>\\d+),birth=\\d+\\)(?=;|$)", RegexOptions.CultureInvariant);
        /// <summary>
        /// Removes the listed diagnostic keys with their values when the key starts the text or
        /// follows whitespace. A value stops at whitespace, ';' or the full-width '；', and key
        /// matching ignores case.
        /// </summary>
        static readonly Regex Technical = new Regex("(?<!\\S)(?:birth|creation|epoch|generation|win32|code|traceCode|lostEvents|sampleCpuMs|eventCount|systemEvents|activationMs|workerMask|granted|countScope|includes)=[^\\s;；]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns its first argument; every message in this file is passed through it with the
        /// other two wordings alongside.
        /// </summary>
        static string Text(string zh, string en, string ja)
        {
            return zh;
        }

        /// <summary>
        /// Returns the projected entries newest first. Filter 1 keeps warnings and errors, 2 keeps
        /// errors only, 3 keeps AUTO lines only and 4 keeps the selected session; any other value
        /// keeps everything. Each source entry may yield none, one or several output entries, and
        /// null or empty input gives an empty list.
        /// </summary>
        internal static List<LogEventEntry> Project(IList<LogEventEntry> chronological, int filter, string activeSession)
        {
            List<LogEventEntry> output = new List<LogEventEntry>();
            if (chronological == null || chronological.Count == 0) return output;

            // Normalization has to come first, because SelectSession and the session filter
            // compare against the tokens and names it takes from the bodies.
            List<LogEventEntry> normalized = Normalize(chronological);
            string target = LogEventProjection.SelectSession(normalized, activeSession);
            // The loop finds the selected session's window. selectedStart is the first entry
            // carrying the target token, and selectedEnd is the first later entry that starts a
            // different tagged session, or the list end. For A, untagged, A, B with phase start,
            // A, the window covers the first three entries and ends at the B start.
            int selectedStart = -1;
            int selectedEnd = normalized.Count;
            for (int i = 0; i < normalized.Count; i++)
            {
                LogEventEntry source = normalized[i];
                if (source.SessionToken == target && target.Length > 0 && selectedStart < 0)
                    selectedStart = i;
                else if (selectedStart >= 0 && source.SessionToken.Length > 0 && source.SessionToken != target && source.Phase == "start")
                {
                    selectedEnd = i;
                    break;
                }
            }
            // In session mode, having no target, or no entry that carries it, means nothing can be
            // shown.
            if (filter == 4 && (target.Length == 0 || selectedStart < 0)) return output;

            // Counts how often each key basis has been seen, so that identical raw lines get
            // distinct StableKeys.
            Dictionary<string, int> seen = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int index = 0; index < normalized.Count; index++)
            {
                LogEventEntry source = normalized[index];
                bool issue = source.Severity == LogEventSeverity.Warning || source.Severity == LogEventSeverity.Error;
                // The canonical body, with timestamp and level prefix removed, drives both the
                // AUTO filter and the translation.
                string body = Body(source.Raw);
                if (filter == 1 && !issue) continue;
                if (filter == 2 && source.Severity != LogEventSeverity.Error) continue;
                if (filter == 3 && !body.StartsWith("AUTO [", StringComparison.Ordinal)) continue;
                // Session mode keeps entries tagged with the target, plus untagged warnings and
                // errors that fall inside the session window. Untagged info lines and lines of
                // other sessions are dropped.
                if (filter == 4 && source.SessionToken != target && !(issue && source.SessionToken.Length == 0 && index >= selectedStart && index < selectedEnd)) continue;

                // before marks where this source's translated entries begin, so the loop below
                // keys only those entries.
                int before = output.Count;
                Translate(source, body, output);
                for (int entry = before; entry < output.Count; entry++)
                {
                    // The basis combines token, raw line and the entry's position among this
                    // source's outputs, separated by the U+001F unit separator. If the same raw
                    // line appears twice, both produce the same basis and the counter appends 0
                    // and then 1, keeping keys unique and repeatable across runs over the same
                    // log.
                    string basis = "action:" + source.SessionToken + "\x001f" + source.Raw + "\x001f" + (entry - before).ToString(CultureInfo.InvariantCulture);
                    int occurrence = 0;
                    // For a basis not yet seen, TryGetValue leaves occurrence at 0.
                    seen.TryGetValue(basis, out occurrence);
                    seen[basis] = occurrence + 1;
                    output[entry].StableKey = basis + "\x001f" + occurrence.ToString(CultureInfo.InvariantCulture);
                }
            }
            // Translation runs in chronological order so the duplicate counters follow log order;
            // the list is reversed only at the end to put the newest entries first.
            output.Reverse();
            return output;
        }

        /// <summary>
        /// Builds a text report for the active session, treating a null raw string as empty.
        /// </summary>
        internal static string Export(string raw, string activeSession)
        {
            List<LogEventEntry> entries = LogStreamView.ParseEvents(raw ?? "");
            List<LogEventEntry> actions = Project(entries, 4, activeSession);
            // When the session has no actions, returns a one-line notice instead of the header and
            // list.
            if (actions.Count == 0) return Text("当前日志没有该会话的动作记录。", "The current log has no action records for this session.", "現在のログにこのセッションの操作記録はありません。") + Environment.NewLine;
            StringBuilder output = new StringBuilder();
            output.AppendLine(Text("Pavise 会话动作记录", "Pavise session action log", "Pavise セッション操作ログ"));
            output.AppendLine(Text("仅列出现有日志确认的动作；恢复状态以各项记录为准。", "Actions reflect recorded evidence; restoration status is reported per action.", "既存ログで確認できる操作です。復元状態は各項目の記録をご確認ください。"));
            // actions is newest first, so walking backwards writes the report oldest first.
            for (int index = actions.Count - 1; index >= 0; index--)
            {
                LogEventEntry action = actions[index];
                // Entries without a parsed timestamp fall back to their Date and Time fields; this
                // is the same layout Add uses for Raw.
                string time = action.Timestamp == DateTime.MinValue ? action.Date + " " + action.Time : action.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                output.Append(time).Append("  [").Append(action.Module).Append("] ").AppendLine(action.Message);
            }
            return output.ToString();
        }

        /// <summary>
        /// Returns copies, never the input objects, with SessionToken, SessionName and Phase filled
        /// from each body. Null inputs are skipped.
        /// </summary>
        static List<LogEventEntry> Normalize(IList<LogEventEntry> input)
        {
            List<LogEventEntry> output = new List<LogEventEntry>();
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int index = 0; index < input.Count; index++)
            {
                LogEventEntry source = input[index];
                if (source == null) continue;
                LogEventEntry entry = Copy(source);
                string body = Body(entry.Raw);
                Match boundary = Boundary.Match(body);
                Match automatic = Auto.Match(body);
                Match explicitToken = ExplicitToken.Match(body);
                // Token precedence is boundary, then AUTO, then THREAD/FOCUS. Null means the body
                // carries no token, and the entry keeps its existing token.
                string token = boundary.Success ? boundary.Groups["token"].Value : automatic.Success ? automatic.Groups["token"].Value : explicitToken.Success ? explicitToken.Groups["token"].Value : null;
                // A changed token clears any name the entry carried. This includes an empty AUTO
                // token, which also removes the session tag.
                if (token != null && token != entry.SessionToken) { entry.SessionToken = token; entry.SessionName = ""; }
                if (boundary.Success)
                {
                    entry.Phase = boundary.Groups["state"].Value;
                    if (boundary.Groups["name"].Success) entry.SessionName = boundary.Groups["name"].Value;
                }
                // A later name for the same token overwrites an earlier one, so the last name seen
                // wins.
                if (entry.SessionToken.Length > 0 && entry.SessionName.Length > 0) names[entry.SessionToken] = entry.SessionName;
                output.Add(entry);
            }
            // In the second pass every tagged entry gets its session's final name, including
            // entries logged before that name appeared.
            foreach (LogEventEntry entry in output)
            {
                string name;
                if (entry.SessionToken.Length > 0 && names.TryGetValue(entry.SessionToken, out name)) entry.SessionName = name;
            }
            return output;
        }

        /// <summary>
        /// Branches are tried in order and the first match returns, so an earlier prefix wins over
        /// a later one. Info lines that match no branch produce nothing, and unmatched warnings and
        /// errors fall through to Issue.
        /// </summary>
        static void Translate(LogEventEntry source, string body, List<LogEventEntry> output)
        {
            // Path-read failures that are not errors are dropped entirely and produce no output.
            if (source.Severity != LogEventSeverity.Error && body.StartsWith("Process path read failed pid=", StringComparison.Ordinal)) return;
            Match boundary = Boundary.Match(body);
            if (boundary.Success)
            {
                // Lines in the "SESSION event=end" form have no bracketed token, so they never
                // match this pattern and reach their own branch below.
                Add(output, source, "session", SessionMessage(source, boundary.Groups["state"].Value), StateSeverity(source, boundary.Groups["state"].Value));
                return;
            }
            Match automatic = Auto.Match(body);
            if (automatic.Success) { Automatic(output, source, body, automatic); return; }
            // Batch suppression records that carry a target list go to Suppression; its
            // "SUPPRESSION" prefix differs in case from the "Suppression " branch, which compares
            // ordinally.
            if (body.StartsWith("SUPPRESSION success", StringComparison.Ordinal)) { Suppression(output, source, body); return; }
            if (body.StartsWith("THREAD ", StringComparison.Ordinal)) { ThreadAction(output, source, body); return; }
            if (body.StartsWith("线程布局实验 ", StringComparison.Ordinal))
            {
                // Layout lines are capped at 320 characters, followed by an ellipsis.
                string layout = body.Length <= 320 ? body : body.Substring(0, 320) + "…";
                Add(output, source, "affinity", layout, source.Severity);
                return;
            }
            if (body.StartsWith("GAME placement verified ", StringComparison.Ordinal))
            {
                // Mask returns "" for a missing, unparsable or zero mask, which sends the record
                // to the fallback message.
                string mask = Mask(Value(body, "mask"));
                string pid = Value(body, "pid");
                // The name is everything after " name=", so it may contain spaces.
                string name = Tail(body, " name=");
                if (mask.Length > 0 && pid.Length > 0) Add(output, source, "affinity", Text("游戏进程落核已核验：", "Game process CPU placement verified: ", "ゲームプロセスの CPU 配置を確認：") + Process(name, pid) + " · CPU " + mask, LogEventSeverity.Success);
                else Add(output, source, "affinity", Text("游戏落核记录缺少可读范围，请查看诊断日志。", "The placement record lacks a readable CPU range; see diagnostics.", "配置記録に CPU 範囲がありません。診断ログをご確認ください。"), LogEventSeverity.Info);
                return;
            }
            if (body.StartsWith("SESSION event=end", StringComparison.Ordinal))
            {
                // restored is empty when the key is absent, which selects the message without a
                // count.
                string restored = Value(body, "restoredProcessCount");
                Add(output, source, "recovery", restored.Length == 0 ? Text("会话结束记录；恢复状态见后续确认。", "Session end recorded; restoration requires subsequent confirmation.", "セッション終了を記録。復元状態は後続の確認記録を参照してください。") : Text("已归还后台设置的进程：", "Processes with background settings returned: ", "バックグラウンド設定を復元したプロセス：") + restored + Text(" 个；不代表所有功能已完成恢复。", "; this does not confirm restoration of every feature.", " 件。全機能の復元完了を意味しません。"), LogEventSeverity.Info);
                return;
            }
            if (Starts(body, "手动游戏核心：", "Manual game CPUs:", "手動ゲームCPU："))
            {
                // Clean removes key=value noise, so only the readable text remains after the
                // label.
                Add(output, source, "affinity", Text("游戏核心配置：", "Configured game CPUs: ", "ゲーム CPU 設定：") + Clean(body) + Text("（配置记录，尚非落核确认）", " (configuration only; placement is not confirmed)", "（設定記録であり、適用確認ではありません）"), LogEventSeverity.Info);
                return;
            }
            if (Starts(body, "核心独占已生效 ", "Exclusive cores in effect:", "コア専有が有効："))
            {
                Add(output, source, "affinity", Text("游戏进程核心范围与系统隔离已核验：", "Game process CPU range and system isolation verified: ", "ゲームの CPU 範囲とシステム隔離を確認：") + Clean(body), LogEventSeverity.Success);
                return;
            }
            if (Starts(body, "核心独占已还原", "Exclusive cores released;", "コア専有を解除"))
            {
                Add(output, source, "recovery", Text("游戏进程亲和性与核心隔离已恢复。", "Game process affinity and core isolation restored.", "ゲームプロセスのアフィニティとコア隔離を復元しました。"), LogEventSeverity.Success);
                return;
            }
            if (Starts(body, "核心独占还原未完全确认", "Exclusive core release not fully confirmed", "コア専有の解除を確認できません"))
            {
                Add(output, source, "recovery", Text("核心隔离恢复尚未确认，仍需继续恢复。", "Core isolation restoration is not confirmed; recovery is still required.", "コア隔離の復元は未確認です。復元処理が必要です。"), LogEventSeverity.Warning);
                return;
            }
            // Body is canonical, so a stored "后台压制 " line arrives here as "Suppression ".
            if (Starts(body, "后台压制 ", "Background suppression ") || (body.StartsWith("Suppression ", StringComparison.Ordinal) && !body.StartsWith("Suppression background journal", StringComparison.Ordinal)))
            {
                // Extracts "name(pid=N) level" or "name(pid N) level". The lazy name starts at the
                // body's first character, so AfterFirstSpace drops the leading word: "Suppression
                // worker.exe(pid=12) low" shows "worker.exe (PID 12)".
                Match termination = Regex.Match(body, "(?<name>[^\\r\\n]+?)\\(pid[= ](?<pid>\\d+)\\)\\s*(?<level>.*)$");
                if (termination.Success) { Add(output, source, "background", Text("后台治理已生效：", "Background control applied: ", "バックグラウンド制御を適用：") + Process(AfterFirstSpace(termination.Groups["name"].Value), termination.Groups["pid"].Value) + " · " + Clean(termination.Groups["level"].Value), source.Severity); return; }
                // Without a per-process match, the entry reports a first-pass count when "首轮",
                // "first" or "first pass" is followed by a number.
                Match first = Regex.Match(body, "(?:首轮|first(?: pass)?)\\s*(?<count>\\d+)", RegexOptions.IgnoreCase);
                Add(output, source, "background", Text("后台治理首轮记录", "Initial background-control record", "初回バックグラウンド制御記録") + (first.Success ? " · " + first.Groups["count"].Value + Text(" 个进程", " processes", " プロセス") : "") + Text("；名单见逐项记录，旧日志未记录的名单无法补全。", "; see process records; lists absent from older logs cannot be recovered.", "。一覧は各プロセスの記録を参照。旧ログにない一覧は補完できません。"), LogEventSeverity.Info);
                return;
            }
            if (Starts(body, "游戏优先级已生效 ", "Game priorities in effect ", "ゲーム優先度適用済み ")) { Add(output, source, "boost", Text("游戏提优已生效：", "Game priorities applied: ", "ゲーム優先度を適用：") + Clean(body), LogEventSeverity.Success); return; }
            // A FRAME line with a no-change marker or an observation-only marker yields an info
            // entry. Any other FRAME line is shown only if it is a warning or an error.
            if (body.StartsWith("FRAME ", StringComparison.Ordinal)) { if (body.IndexOf("no change needed", StringComparison.OrdinalIgnoreCase) >= 0 || body.Contains("无需重复调整")) Add(output, source, "feature", Text("线程协同：游戏已自行管理优先级，本阶段不再重复调整。", "Thread coordination: the game manages its priorities; no repeated adjustment this phase.", "スレッド連携：ゲーム側が優先度を管理しているため、この段階で再調整しません。"), LogEventSeverity.Info); else if (body.Contains("仅观测") || body.Contains("observation only")) Add(output, source, "feature", Text("已识别画面提交线程；此记录仅为观测，尚非绑核确认。", "Presentation thread identified; this is observation, not CPU-binding confirmation.", "画面提出スレッドを識別。観測記録であり、CPU 固定の確認ではありません。"), LogEventSeverity.Info); else if (source.Severity == LogEventSeverity.Warning || source.Severity == LogEventSeverity.Error) Issue(output, source, body); return; }
            if (body.StartsWith("POWER event=activation-verified", StringComparison.Ordinal)) { Add(output, source, "feature", Text("对局电源计划已切换并核验。", "The game power plan was activated and verified.", "ゲーム用電源プランの切替と確認が完了しました。"), LogEventSeverity.Success); return; }
            // Fallback for bodies that matched no branch; info lines are dropped here.
            if (source.Severity == LogEventSeverity.Warning || source.Severity == LogEventSeverity.Error) Issue(output, source, body);
        }

        /// <summary>
        /// Handles AUTO lines. Session actions in any of four spellings become session messages,
        /// and timer-locked records need readback evidence. Every other line combines the feature's
        /// display name with a state phrase.
        /// </summary>
        static void Automatic(List<LogEventEntry> output, LogEventEntry source, string body, Match parsed)
        {
            string action = parsed.Groups["action"].Value.Trim();
            string state = parsed.Groups["state"].Value.Trim();
            string normalizedState = NormalizeState(state);
            string feature = FeatureName(action);
            if (action == "session" || action == "本次对局" || action == "Current session" || action == "今回の対局") { Add(output, source, "session", SessionMessage(source, normalizedState), StateSeverity(source, normalizedState)); return; }
            if (normalizedState == "timer-locked")
            {
                ulong actual;
                // Verification needs verified=True and active=True, compared without regard to
                // case, and a nonzero actual100ns. Otherwise a warning is emitted even though the
                // state says locked.
                bool verified = string.Equals(Value(body, "verified"), "True", StringComparison.OrdinalIgnoreCase) && string.Equals(Value(body, "active"), "True", StringComparison.OrdinalIgnoreCase) && ulong.TryParse(Value(body, "actual100ns"), out actual) && actual != 0;
                // actual100ns is divided by 10000 to get milliseconds, with at most four decimals:
                // 5000 becomes "0.5 ms" and 15625 becomes "1.5625 ms".
                if (verified) { ulong.TryParse(Value(body, "actual100ns"), out actual); Add(output, source, "feature", Text("计时器已读回确认：", "Timer resolution verified: ", "タイマー分解能を確認：") + (actual / 10000.0).ToString("0.####", CultureInfo.InvariantCulture) + " ms", LogEventSeverity.Success); return; }
                Add(output, source, "feature", Text("计时器目标尚未读回确认。", "The requested timer resolution is not verified.", "要求したタイマー分解能は未確認です。"), LogEventSeverity.Warning);
                return;
            }
            string stateText;
            switch (normalizedState)
            {
                case "applied": stateText = Text("已生效", "Applied", "適用済み"); break;
                case "restored": stateText = Text("已恢复", "Restored", "復元済み"); break;
                // "ready" counts as verified only for AutoTimerTick; for any other action it is
                // reported as not yet confirmed.
                case "ready": stateText = action == "AutoTimerTick" ? Text("启动配置已核验", "Boot configuration verified", "起動設定を確認済み") : Text("已就绪；未确认生效", "Ready; application not confirmed", "準備完了。適用は未確認"); break;
                case "restoring": stateText = Text("恢复中；尚未完成确认", "Restoring; completion is not confirmed", "復元中。完了は未確認"); break;
                case "restore-failed": stateText = Text("恢复未完成，请查看诊断日志", "Restoration incomplete; see diagnostics", "復元未完了。診断ログをご確認ください"); break;
                case "restore-pending-reboot": stateText = Text("恢复设置已写回，重启后生效；尚未完成最终确认", "Restoration settings written back; a reboot is required before final confirmation", "復元設定を書き戻しました。再起動後に反映されるため、最終確認は未完了です"); break;
                case "failed": stateText = Text("执行未成功，请查看诊断日志", "Application failed; see diagnostics", "適用に失敗。診断ログをご確認ください"); break;
                case "stopped": stateText = Text("已停止尝试；未新增生效确认", "Attempts stopped; no new application is confirmed", "試行を停止。新たな適用は未確認"); break;
                case "pending": case "unverified": case "timer-unverified": stateText = Text("尚未确认生效", "Application is not confirmed", "適用は未確認"); break;
                // An unknown state shows the original, not the normalized, text after Clean.
                default: stateText = Text("状态记录：", "Recorded state: ", "記録された状態：") + Clean(state); break;
            }
            // GmBoost actions always go to "boost". Otherwise the restore states go to "recovery"
            // and everything else goes to "feature".
            Add(output, source, action.StartsWith("GmBoost", StringComparison.Ordinal) ? "boost" : normalizedState == "restored" || normalizedState == "restoring" || normalizedState == "restore-failed" ? "recovery" : "feature", feature + " · " + stateText, StateSeverity(source, normalizedState));
        }

        /// <summary>
        /// Emits one entry per target process, but only when count= parses as a positive number
        /// equal to the number of parsed targets. Any mismatch yields a single notice instead of a
        /// partial list.
        /// </summary>
        static void Suppression(List<LogEventEntry> output, LogEventEntry source, string body)
        {
            // The operation is read from action=, and the targets from everything after "
            // targets=".
            string operation = Value(body, "action"); string tail = Tail(body, " targets="); string state;
            switch (operation) { case "background-applied": state = Text("后台治理已生效", "Background control applied", "バックグラウンド制御を適用"); break; case "background-level-changed": state = Text("后台治理档位已调整", "Background control level changed", "バックグラウンド制御レベルを変更"); break; case "background-affinity-verified": state = Text("后台核心范围已核验", "Background CPU range verified", "バックグラウンドの CPU 範囲を確認"); break; case "reconcile-verified": state = Text("后台治理状态已核验", "Background control verified", "バックグラウンド制御を確認"); break; case "restored": case "reconcile-recovered": state = Text("后台设置已恢复", "Background settings restored", "バックグラウンド設定を復元"); break; default: state = Text("后台操作记录", "Background action recorded", "バックグラウンド操作記録"); break; }
            MatchCollection targets = Target.Matches(tail); int expected; if (!int.TryParse(Value(body, "count"), out expected) || expected <= 0 || targets.Count != expected) { Add(output, source, "background", Text("后台批次名单无法完整读取，请查看诊断日志。", "The background batch process list could not be read completely; see diagnostics.", "バックグラウンド処理の一覧を完全に読み取れません。診断ログをご確認ください。"), LogEventSeverity.Info); return; }
            int added = 0;
            foreach (Match target in targets)
            {
                // Restore operations are filed under recovery. The six known operations get
                // Success, and unknown ones get Info.
                Add(output, source, operation == "restored" || operation == "reconcile-recovered" ? "recovery" : "background", Process(target.Groups["name"].Value, target.Groups["pid"].Value) + " · " + state, operation == "background-applied" || operation == "background-level-changed" || operation == "background-affinity-verified" || operation == "reconcile-verified" || operation == "restored" || operation == "reconcile-recovered" ? LogEventSeverity.Success : LogEventSeverity.Info);
                added++;
            }
            if (added == 0) Add(output, source, "background", state + Text("；记录未包含完整进程名单，请查看诊断日志。", "; the complete process list is not in this record; see diagnostics.", "。完全なプロセス一覧がありません。診断ログをご確認ください。"), LogEventSeverity.Info);
        }

        /// <summary>
        /// Handles THREAD lines in this order: the exclusive-verified summary, hard binding of a
        /// single thread, then result= status codes.
        /// </summary>
        static void ThreadAction(List<LogEventEntry> output, LogEventEntry source, string body)
        {
            string physical, workers, workerMask;
            ulong p, w;
            int count;
            if (body.StartsWith("THREAD exclusive verified:", StringComparison.Ordinal))
            {
                physical = Mask(Value(body, "physical")); workers = Value(body, "workers"); workerMask = Mask(Value(body, "workerMask"));
                // The summary is accepted only if both masks are nonzero hex, they share no CPU
                // bit, and workers is a non-negative integer. For example, physical=0x3 with
                // workerMask=0xC passes (CPUs 0–1 against 2–3), while workerMask=0x6 overlaps bit
                // 1 and fails.
                if (!TryMask(Value(body, "physical"), out p) || !TryMask(Value(body, "workerMask"), out w) || (p & w) != 0 || !int.TryParse(workers, out count) || count < 0) { Add(output, source, "affinity", Text("清核尚未确认：核验记录不完整，请查看诊断日志。", "Core clearing is unconfirmed: incomplete verification record; see diagnostics.", "コア分離は未確認：確認記録が不完全です。診断ログをご確認ください。"), LogEventSeverity.Info); return; }
                // Two entries result: the cleared CPUs with the worker count, and the worker CPU
                // range.
                Add(output, source, "affinity", Text("清核完成（本轮）：CPU ", "Core clearing verified (this pass): CPU ", "コア分離を確認（今回）：CPU ") + physical + Text("；", "; ", "。") + workers + Text(" 个游戏工作线程避让、普通外部进程隔离已核验", " game workers and eligible external processes excluded", " 個のゲームワーカーの回避と対象外部プロセスの隔離を確認"), LogEventSeverity.Success);
                Add(output, source, "affinity", Text("游戏工作线程范围：CPU ", "Game worker CPU range: ", "ゲームワーカーの CPU 範囲：") + workerMask, LogEventSeverity.Success);
                return;
            }
            // The CPU text runs lazily up to the first workers-avoid, candidates-only or hard=
            // marker. A line lacking all three markers doesn't match.
            Match hard = Regex.Match(body, "\\bhard TID (?<tid>\\d+) -> (?<cpu>.*?)(?:\\s+workers-avoid|\\s+candidates-only|\\s+hard=)");
            if (hard.Success)
            {
                // When the target reads like "cores 4-5", only the number range is kept and shown
                // as "CPU 4-5". Otherwise the raw target text is shown.
                string target = hard.Groups["cpu"].Value.Trim(); Match single = Regex.Match(target, "(?:核|cores?|CPUs?|processors?)\\s*(?<range>\\d[\\d,\\- ]*)", RegexOptions.IgnoreCase);
                Add(output, source, "affinity", Text("关键线程已绑定：TID ", "Critical thread bound: TID ", "重要スレッドを固定：TID ") + hard.Groups["tid"].Value + " → " + (single.Success ? "CPU " + single.Groups["range"].Value.Trim() : target) + (body.Contains("candidates-only") ? Text("；未执行清核，其他游戏线程不避让", "; no core clearing; other game threads are not excluded", "。コア分離は未実行。他のゲームスレッドは回避しません") : ""), LogEventSeverity.Success);
                return;
            }
            string result = Value(body, "result");
            string message = "";
            switch (result)
            {
                case "active": message = Text("线程亲和性已生效；核心明细见对应核验记录。", "Thread affinity is active; see its CPU verification record.", "スレッドアフィニティが有効です。CPU の確認記録を参照してください。"); break;
                case "recovery-pending": message = Text("线程恢复尚在收尾，未确认全部资源已关闭。", "Thread recovery is finishing; resource closure is not fully confirmed.", "スレッド復元の終了処理中です。全リソースの終了は未確認です。"); break;
                case "withdrawn": message = Text("线程绑定/清核已撤回，恢复状态等待后续确认。", "Thread binding/core clearing withdrawn; restoration awaits confirmation.", "スレッド固定／コア分離を撤回。復元状態は後続の確認待ちです。"); break;
                case "revoked": message = Text("已停止本次线程绑定授权，进入撤回处理。", "Thread-binding authorization ended; withdrawal is required.", "スレッド固定の権限が終了し、撤回処理に移行します。"); break;
                case "conflict": case "unsupported": case "failed": message = Text("清核/线程绑定未确认或已停止，请查看诊断日志。", "Core clearing/thread binding is unconfirmed or stopped; see diagnostics.", "コア分離／スレッド固定は未確認、または停止しました。診断ログをご確認ください。"); break;
                case "coverage-pending": message = Text("清核尚未确认，正在核验游戏线程覆盖。", "Core clearing is unconfirmed; checking game thread coverage.", "コア分離は未確認。ゲームスレッドの範囲を確認中です。"); break;
                case "observing": case "waiting-game": message = Text("正在等待或识别关键线程，尚未确认绑定。", "Waiting for or identifying critical threads; binding is not confirmed.", "重要スレッドを待機・識別中。固定は未確認です。"); break;
            }
            // Restoration-related results go under recovery and the rest under affinity. Severity
            // comes from StateSeverity, so conflict, unsupported and failed become warnings.
            if (message.Length > 0) { Add(output, source, result == "recovery-pending" || result == "withdrawn" || result == "revoked" ? "recovery" : "affinity", message, StateSeverity(source, result)); return; }
            // For a missing or unknown result, only warnings and errors are surfaced.
            if (source.Severity == LogEventSeverity.Warning || source.Severity == LogEventSeverity.Error) Issue(output, source, body);
        }

        /// <summary>
        /// Adds the session name as a prefix when it is known. The "restored" wording depends on
        /// whether the record carries a token.
        /// </summary>
        static string SessionMessage(LogEventEntry source, string state)
        {
            string prefix = source.SessionName.Length > 0 ? source.SessionName + " · " : "";
            switch (state) { case "start": case "started": return prefix + Text("对局开始，开始按配置接管。", "Game session started; configured management begins.", "ゲーム開始。設定に従って管理を開始します。"); case "end": return prefix + Text("对局结束，正在恢复设置。", "Game ended; restoring settings.", "ゲーム終了。設定を復元中です。"); case "restoring": return prefix + Text("本局设置恢复中。", "Restoring this session's settings.", "今回の設定を復元中です。"); case "restored": return prefix + (source.SessionToken.Length == 0 ? Text("恢复检查通过（该记录未标识具体对局）。", "Restoration checks passed (this record has no game-session identifier).", "復元チェック完了（この記録に対局識別子はありません）。") : Text("本次对局的恢复检查通过。", "Restoration checks passed for this game session.", "今回の対局の復元チェックが完了しました。")); case "restore-failed": return prefix + Text("本次对局的恢复未完成，请查看诊断日志。", "Restoration is incomplete for this session; see diagnostics.", "今回の復元は未完了です。診断ログをご確認ください。"); default: return prefix + Text("会话状态：", "Session state: ", "セッション状態：") + Clean(state); }
        }

        /// <summary>
        /// Source severity dominates: Error stays Error, and Warning stays at least Warning.
        /// Otherwise failing states give Warning, applied, restored and active give Success, and
        /// anything else gives Info.
        /// </summary>
        static LogEventSeverity StateSeverity(LogEventEntry source, string state)
        {
            if (source.Severity == LogEventSeverity.Error) return LogEventSeverity.Error;
            if (source.Severity == LogEventSeverity.Warning || state == "failed" || state == "restore-failed" || state == "unsupported" || state == "conflict") return LogEventSeverity.Warning;
            return state == "applied" || state == "restored" || state == "active" ? LogEventSeverity.Success : LogEventSeverity.Info;
        }

        /// <summary>
        /// Maps localized state words to the canonical English ones. Anything else is lower-cased
        /// invariantly, so "Applied" and "applied" land on the same case.
        /// </summary>
        static string NormalizeState(string state)
        {
            switch (state)
            {
                case "已应用":
                case "已生效":
                case "適用済み":
                    return "applied";
                case "已还原":
                case "已恢复":
                case "復元済み":
                    return "restored";
                case "恢复中":
                case "復元中":
                    return "restoring";
                case "还原失败":
                case "恢复失败":
                case "復元失敗":
                    return "restore-failed";
                default:
                    return state.ToLowerInvariant();
            }
        }

        /// <summary>
        /// Resolves a display name in order: fixed keys first, then the policy catalog's language
        /// key, then the performance action title. When nothing matches, the key itself is
        /// returned.
        /// </summary>
        static string FeatureName(string key)
        {
            switch (key)
            {
                case "PowerPlanOn": return Text("电源计划", "Power plan", "電源プラン");
                case "AutoGlobalTimer": return Text("全局计时器", "Global timer", "グローバルタイマー");
                case "AutoTimerTick": return Text("计时器节拍策略", "Timer tick policy", "タイマーティック方針");
                case "GmBoostCpuV1": return Text("游戏 CPU 优先级", "Game CPU priority", "ゲーム CPU 優先度");
                case "GmBoostGpuV1": return Text("游戏 GPU 优先级", "Game GPU priority", "ゲーム GPU 優先度");
                case "GmBoostIoV1": return Text("游戏磁盘 I/O 优先级", "Game disk I/O priority", "ゲームディスク I/O 優先度");
                case "GameEcoQoS": return Text("游戏高性能 QoS", "Game high-performance QoS", "ゲーム高性能 QoS");
                case "FrameCoordination": case "GmRenderLane": return Text("线程协同", "Thread coordination", "スレッド連携");
                case "mmcss": case "GmMmcss": return Lang.T("t.gamemodeenv.7");
                case "pqos": return Lang.T("t.gamemodeenv.4");
                case "awake": return Lang.T("t.gamemodeenv.5");
                case "wu": return Lang.T("t.gamemodeenv.3");
                case "gamedvr": case "GameDvrOff": return Lang.T("set.dvr");
            }
            PolicyItem item = PolicyCatalog.ItemOf(key);
            if (item != null) return Lang.T(item.LangKey);
            PerformanceAction action = PerformanceActionCatalog.Find(key);
            return action == null ? key : action.Title;
        }

        /// <summary>
        /// Two known failure shapes get dedicated wording. Any other warning or error is shown as
        /// cleaned body text.
        /// </summary>
        static void Issue(List<LogEventEntry> output, LogEventEntry source, string body)
        {
            if (body.StartsWith("Retired environment recovery", StringComparison.Ordinal) && body.Contains("Unreadable performance receipt names")) { Add(output, source, "recovery", Text("旧配置恢复记录读取失败，旧设置恢复尚未确认，详见诊断日志。", "Older configuration recovery records could not be read; restoration remains unconfirmed. See diagnostics.", "旧設定の復元記録を読み取れません。旧設定の復元は未確認です。診断ログをご確認ください。"), source.Severity); return; }
            if (body.StartsWith("Power plan: signature=", StringComparison.Ordinal) && Value(body, "result") == "failed")
            { Add(output, source, "issue", PowerPlanFailure(body), source.Severity); return; }
            Add(output, source, "issue", Text("需要留意：", "Needs attention: ", "要確認：") + Clean(body), source.Severity);
        }

        /// <summary>
        /// Builds parallel Chinese and English sentences from four facts in the body: the attempt
        /// number, the code=1260 marker, whether automatic apply stopped, and whether recovery is
        /// pending.
        /// </summary>
        static string PowerPlanFailure(string body)
        {
            string attempt = Value(body, "attempt");
            bool stopped = body.Contains("automatic apply stopped");
            bool pending = Value(body, "recovery") == "pending";
            bool installerInUse = body.Contains("code=1260");
            string zh = "电源计划本次未能应用" + (attempt.Length == 0 ? "" : "（第 " + attempt + " 次尝试）") + (installerInUse ? "：有电源设置被系统策略锁定" : "") + (stopped ? "；已停止对这个游戏自动应用" : "；稍后会再试") + (pending ? "，原电源计划的恢复尚待确认" : "，系统原有电源计划保持不变") + "。详见诊断日志。";
            // For attempt=2, with no code, not stopped and not pending, this reads "(attempt 2)",
            // then "; it will be retried", then ", and the original power plan is unchanged".
            string en = "The power plan could not be applied" + (attempt.Length == 0 ? "" : " (attempt " + attempt + ")") + (installerInUse ? ": a power setting is locked by system policy" : "") + (stopped ? "; automatic apply is stopped for this game" : "; it will be retried") + (pending ? ", and restoring the original plan is still unconfirmed" : ", and the original power plan is unchanged") + ". See diagnostics.";
            return PerformancePolicy.Text(zh, en);
        }

        /// <summary>
        /// Unknown kinds, including "feature", fall to the default label.
        /// </summary>
        static string Module(string kind)
        {
            switch (kind) { case "session": return Text("对局", "SESSION", "対局"); case "background": return Text("后台治理", "BACKGROUND", "バックグラウンド"); case "boost": return Text("游戏提优", "GAME PRIORITY", "ゲーム優先度"); case "affinity": return Text("线程与核心", "CPU PLACEMENT", "スレッドと CPU"); case "recovery": return Text("恢复", "RESTORATION", "復元"); case "issue": return Text("异常与提示", "ATTENTION", "注意事項"); default: return Text("功能状态", "FEATURE", "機能状態"); }
        }

        /// <summary>
        /// The source can only raise the severity: an Error or Warning source overrides whatever
        /// severity the caller passed. Raw is rebuilt in the same layout Export writes, and the
        /// source is appended to Details.
        /// </summary>
        static void Add(List<LogEventEntry> output, LogEventEntry source, string kind, string message, LogEventSeverity severity)
        {
            LogEventEntry entry = Copy(source);
            entry.Module = Module(kind);
            entry.Message = message;
            entry.Severity = source.Severity == LogEventSeverity.Error ? LogEventSeverity.Error : source.Severity == LogEventSeverity.Warning ? LogEventSeverity.Warning : severity;
            entry.Raw = (entry.Timestamp == DateTime.MinValue ? entry.Date + " " + entry.Time : entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + "  [" + entry.Module + "] " + message;
            entry.Details.Add(source);
            output.Add(entry);
        }

        /// <summary>
        /// Copies the display fields and turns a null Raw, token or name into "", which later code
        /// relies on when reading Length. Details is not copied across.
        /// </summary>
        static LogEventEntry Copy(LogEventEntry source)
        {
            return new LogEventEntry
            {
                Raw = source.Raw ?? "", Date = source.Date, Time = source.Time, Timestamp = source.Timestamp,
                Module = source.Module, Message = source.Message, Severity = source.Severity,
                SessionToken = source.SessionToken ?? "", SessionName = source.SessionName ?? "",
                Phase = source.Phase, FirstTime = source.FirstTime, LastTime = source.LastTime
            };
        }

        /// <summary>
        /// Trims the text and strips a leading 19-character timestamp if it parses in the fixed
        /// format. It then canonicalizes and removes at most one level prefix, so "INFO Suppression
        /// x" becomes "Suppression x"; the prefix check runs after canonicalization.
        /// </summary>
        static string Body(string raw)
        {
            string value = (raw ?? "").Trim(); DateTime ignored;
            if (value.Length >= 19 && DateTime.TryParseExact(value.Substring(0, 19), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out ignored)) value = value.Substring(19).Trim();
            value = LogText.Canonical(value);
            string[] prefixes = new string[] { "INFO ", "PASS ", "WARN ", "FAIL " };
            foreach (string prefix in prefixes) if (value.StartsWith(prefix, StringComparison.Ordinal)) return value.Substring(prefix.Length).Trim();
            return value;
        }

        /// <summary>
        /// Returns the value after key=, ending at whitespace or ';'. The key must start the body
        /// or follow a character that is not a letter, digit or underscore, so for "xcount=5
        /// count=7" a lookup of "count" returns "7". A missing key gives "".
        /// </summary>
        static string Value(string body, string key)
        {
            string marker = key + "="; int index = 0;
            while ((index = body.IndexOf(marker, index, StringComparison.Ordinal)) >= 0)
            {
                if (index == 0 || (!char.IsLetterOrDigit(body[index - 1]) && body[index - 1] != '_'))
                {
                    int start = index + marker.Length; int end = start;
                    while (end < body.Length && !char.IsWhiteSpace(body[end]) && body[end] != ';') end++;
                    return body.Substring(start, end - start);
                }
                index += marker.Length;
            }
            return "";
        }

        /// <summary>
        /// Tail returns the text after the first marker, or "" if the marker is absent.
        /// </summary>
        static string Tail(string body, string marker) { int index = body.IndexOf(marker, StringComparison.Ordinal); return index < 0 ? "" : body.Substring(index + marker.Length); }
        static bool Starts(string value, params string[] prefixes) { foreach (string prefix in prefixes) if (value.StartsWith(prefix, StringComparison.Ordinal)) return true; return false; }
        static string Process(string name, string pid) { return (name ?? "").Trim() + " (PID " + pid + ")"; }
        /// <summary>
        /// Returns the text after the first space, or the whole text when there is no space.
        /// </summary>
        static string AfterFirstSpace(string text) { int index = text.IndexOf(' '); return index < 0 ? text : text.Substring(index + 1); }
        /// <summary>
        /// Removes key=value fragments in stages: quoted values first, then values starting with a
        /// drive letter or UNC path, which run up to the next key= or separator. Next, mask and
        /// affinity hex is rewritten as CPU ranges, then the listed technical keys are removed,
        /// then any remaining ASCII key=value after whitespace, then bare hex numbers. Finally
        /// whitespace is collapsed. The mask rewrite must precede the last three steps, or the
        /// masks would be deleted instead of shown.
        /// </summary>
        static string Clean(string value)
        {
            string output = Regex.Replace(value ?? "", "(?<![\\p{L}\\p{N}_])(?:[A-Za-z][A-Za-z0-9_-]*|目标|路径)=(?:\"[^\"]*\"|'[^']*')", "");
            output = Regex.Replace(output, "(?<![\\p{L}\\p{N}_])(?:[A-Za-z][A-Za-z0-9_-]*|目标|路径)=(?:\\d+:\\d+:)?(?:[A-Za-z]:[\\\\/]|\\\\\\\\)[^;；\\r\\n]*?(?=\\s+[\\p{L}_][\\p{L}\\p{N}_-]*=|[;；\\r\\n]|$)", "");
            // A zero or unreadable mask is replaced with a fixed Chinese phrase instead of a
            // range.
            output = Regex.Replace(output, "(?<![\\p{L}\\p{N}_])(?:mask|affinity|掩码|亲和性)=0x[0-9A-Fa-f]+\\b", new MatchEvaluator(delegate(Match match) { string replacement = Mask(match.Value.Substring(match.Value.IndexOf('=') + 1)); return replacement.Length == 0 ? "CPU 范围尚未核验" : "CPU " + replacement; }), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            output = Technical.Replace(output, "");
            output = Regex.Replace(output, "(?<!\\S)[A-Za-z][A-Za-z0-9_-]*=[^\\s;；]+", "");
            output = Regex.Replace(output, "\\b0x[0-9A-Fa-f]+\\b", "");
            return Regex.Replace(output, "\\s+", " ").Trim();
        }
        /// <summary>
        /// Lists set bits as runs joined by an en dash, so 0x2F gives "0–3, 5". The bit &lt; 63
        /// guard stops the inner scan at the top bit. Returns "" when TryMask fails.
        /// </summary>
        static string Mask(string value) { ulong mask; if (!TryMask(value, out mask)) return ""; List<string> parts = new List<string>(); for (int bit = 0; bit < 64; bit++) if ((mask & (1UL << bit)) != 0) { int start = bit; while (bit < 63 && (mask & (1UL << (bit + 1))) != 0) bit++; parts.Add(start == bit ? start.ToString(CultureInfo.InvariantCulture) : start.ToString(CultureInfo.InvariantCulture) + "–" + bit.ToString(CultureInfo.InvariantCulture)); } return string.Join(", ", parts.ToArray()); }
        /// <summary>
        /// Accepts hex with or without a 0x prefix. Zero or unparsable input gives false, so a zero
        /// mask is treated the same as a missing one.
        /// </summary>
        static bool TryMask(string value, out ulong mask)
        {
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) value = value.Substring(2);
            return ulong.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out mask) && mask != 0;
        }
    }
}
