using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    public class LogsTests
    {
        // Two sessions: the first with an automatic action, a failure repeated three times and a
        // warning from the cross-session coordinator ("AUTO []"); the second only started.
        const string Raw =
            "2026-12-15 10:00:00 INFO SESSION [s1] start | Alpha\n" +
            "2026-12-15 10:00:01 INFO AUTO [s1] PowerPlanOn | applied\n" +
            "2026-12-15 10:00:02 FAIL Power plan: signature=abc result=failed attempt=1\n" +
            "2026-12-15 10:00:03 FAIL Power plan: signature=abc result=failed attempt=1\n" +
            "2026-12-15 10:00:04 FAIL Power plan: signature=abc result=failed attempt=1\n" +
            "2026-12-15 10:00:05 WARN AUTO [] Game mitigations | failed\n" +
            "2026-12-15 10:30:00 INFO SESSION [s1] end | Alpha\n" +
            "2026-12-15 10:30:01 PASS SESSION [s1] restored | Alpha\n" +
            "2026-12-15 11:00:00 INFO SESSION [s2] start | Beta\n" +
            "2026-12-15 11:00:01 INFO GameMode started profiles=2\n";

        [Fact]
        public void LoggerLinesAreParsedWithStampLevelAndModule()
        {
            Logger.Warn("AUTO [] Game mitigations | failed");
            LogEventEntry last = LogStreamView.ParseEvents(File.ReadAllText(Logger.FilePath)).Last();
            Assert.NotEqual(DateTime.MinValue, last.Timestamp);
            Assert.Equal(LogEventSeverity.Warning, last.Severity);
            Assert.Equal("AUTO", last.Module);
        }

        [Fact]
        public void SessionsAreTaggedFromSessionAndAutoLines()
        {
            List<LogEventEntry> entries = LogStreamView.ParseEvents(Raw);
            Assert.Equal("s1", entries[1].SessionToken);
            Assert.Equal("Alpha", entries[1].SessionName);
            Assert.Equal("s1", entries[2].SessionToken);
            Assert.Equal("", entries[5].SessionToken);
            Assert.Equal("restored", entries[7].Phase);
            Assert.Equal("Beta", entries[9].SessionName);
        }

        [Fact]
        public void DiagnosticFiltersMergeRepeatsNewestFirst()
        {
            List<LogEventEntry> entries = LogStreamView.ParseEvents(Raw);
            List<LogEventEntry> all = LogEventProjection.Project(entries, 0, null);
            Assert.True(all.First().Timestamp >= all.Last().Timestamp);
            LogEventEntry merged = Assert.Single(all, row => row.Severity == LogEventSeverity.Error);
            Assert.Equal(3, merged.RepeatCount);
            Assert.Equal("2026-12-15 10:00:02", merged.FirstTime);
            Assert.Equal("2026-12-15 10:00:04", merged.LastTime);

            Assert.Equal(new[] { LogEventSeverity.Warning, LogEventSeverity.Error },
                LogEventProjection.Project(entries, 1, null).Select(row => row.Severity).OrderBy(s => s).ToArray());
            Assert.All(LogEventProjection.Project(entries, 2, null), row => Assert.Equal(LogEventSeverity.Error, row.Severity));
            List<LogEventEntry> auto = LogEventProjection.Project(entries, 3, null);
            Assert.NotEmpty(auto);
            Assert.All(auto, row => Assert.Equal("AUTO", LogStreamView.ParseEvents(row.Raw)[0].Module));
            // The session filter shows the latest started session, or the active one when given.
            Assert.All(LogEventProjection.Project(entries, 4, null), row => Assert.Equal("s2", row.SessionToken));
            Assert.Contains(LogEventProjection.Project(entries, 4, "s1"), row => row.RepeatCount == 3);
        }

        [Fact]
        public void ActionViewShowsOneSessionAndExportWritesItOldestFirst()
        {
            List<LogEventEntry> rows = ActionLogProjection.Project(LogStreamView.ParseEvents(Raw), 4, "s1");
            Assert.All(rows, row => Assert.NotEqual("s2", row.SessionToken));
            Assert.Contains(rows, row => row.Message.StartsWith("Alpha · 对局开始"));
            Assert.Contains(rows, row => row.Message.StartsWith("电源计划本次未能应用"));
            Assert.Contains(rows, row => row.Message.StartsWith("Game mitigations"));

            string[] lines = ActionLogProjection.Export(Raw, "s1").TrimEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal("Pavise 会话动作记录", lines[0]);
            Assert.StartsWith("2026-12-15 10:00:00  [对局] Alpha · 对局开始", lines[2]);
            Assert.StartsWith("2026-12-15 10:30:01", lines[lines.Length - 1]);
            Assert.Equal("当前日志没有该会话的动作记录。", ActionLogProjection.Export("", null).TrimEnd());
        }

        [Fact]
        public void StoredSuppressionAndManualCoreLinesAreTranslated()
        {
            string raw = "2026-12-15 10:00:00 " + LogText.Record("INFO SESSION [s9] start | Gamma") + "\n" +
                "2026-12-15 10:00:01 " + LogText.Record("INFO " + Lang.T("log.gamemodesweep.1") + "chrome(pid=42) 低优先级") + "\n" +
                // The English text of Lang "schedule.manual.plan".
                "2026-12-15 10:00:02 " + LogText.Record("INFO Manual game CPUs: 0-3") + "\n";
            string[] rows = ActionLogProjection.Project(LogStreamView.ParseEvents(raw), 4, null).Select(row => row.Message).ToArray();
            Assert.Contains(rows, row => row.StartsWith("后台治理已生效：chrome (PID 42)"));
            Assert.Contains(rows, row => row.StartsWith("游戏核心配置："));
        }

        [Fact]
        public void LedgerAdmitsCompletesCancelsAndTrips()
        {
            string reason;
            Assert.True(ActionFailureStore.BeginAutomaticCycle("LogsTestA", "x", "1\napply"));
            Assert.True(ActionFailureStore.TryBeginApply("LogsTestA", "x", out reason));
            Assert.True(ActionFailureStore.IsRunning("LogsTestA", "x"));
            Assert.False(ActionFailureStore.TryBeginApply("LogsTestA", "x", out reason));
            Assert.True(ActionFailureStore.CompleteApply("LogsTestA", "x"));
            Assert.False(ActionFailureStore.IsBlocked("LogsTestA", "x"));

            Assert.True(ActionFailureStore.TryBeginApply("LogsTestA", "x", out reason));
            ActionFailureStore.CancelApply("LogsTestA", "x");
            Assert.False(ActionFailureStore.IsRunning("LogsTestA", "x"));
            Assert.False(ActionFailureStore.IsIsolated("LogsTestA", "x"));

            Assert.True(ActionFailureStore.BeginAutomaticCycle("LogsTestA", "x", "2\napply"));
            Assert.True(ActionFailureStore.TryBeginApply("LogsTestA", "x", out reason));
            ActionFailureStore.Trip("LogsTestA", "x", "driver refused");
            Assert.True(ActionFailureStore.IsBlocked("LogsTestA", "x"));
            Assert.Equal("driver refused", ActionFailureStore.FailureReason("LogsTestA", "x"));
            Assert.Contains(ActionFailureStore.Records(), record => record.Action == "LogsTestA" && record.Reason == "driver refused");
            // A new session may try again; its verified completion clears the failure.
            Assert.True(ActionFailureStore.BeginAutomaticCycle("LogsTestA", "x", "3\napply"));
            Assert.True(ActionFailureStore.TryBeginApply("LogsTestA", "x", out reason));
            Assert.True(ActionFailureStore.CompleteApply("LogsTestA", "x"));
            Assert.False(ActionFailureStore.IsIsolated("LogsTestA", "x"));
        }

        [Fact]
        public void LeftoverIntentOfACrashedRunBecomesAFailure()
        {
            // The intent a previous process stored before it ended without completing.
            string key = ActionFailureStore.RecordKey("LogsTestB", "y");
            string b64(string text) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
            Assert.True(Settings.SaveStrDurable(ActionFailureStore.AttemptPrefix + key.Substring(ActionFailureStore.Prefix.Length),
                "1|" + b64("LogsTestB") + "|" + b64("y") + "|" + b64("env") + "|" + DateTime.UtcNow.Ticks + "|" + b64("admitted")));
            Assert.True(ActionFailureStore.IsBlocked("LogsTestB", "y"));
            Assert.Equal("Previous execution was not confirmed; recovery required", ActionFailureStore.FailureReason("LogsTestB", "y"));
            string stored;
            Assert.True(Settings.TryLoadStr(key, out stored));
            Assert.StartsWith("1|" + b64("LogsTestB") + "|", stored);
        }
    }
}
