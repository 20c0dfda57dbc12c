/*
 * Turns one first-collection thread-relation snapshot and the admitted presenter identity into an
 * immutable reading of the render thread. From runs a fixed chain of checks, and each failure
 * yields an instance that carries only a Chinese reason in Unknown. Only a reading that passes
 * every check reaches the metrics constructor, which sets Known and derives the shares, migration
 * rate and processor count. Describe and Hint format those same figures, and Hint's closing
 * sentence depends on the SchedulingStrategy it accompanies. NotCollected marks a session stopped
 * after presenter identity, as distinct from an unusable reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PaviseApp {
    // One first-collection reading of the render thread, immutable once built.
    // It says what the thread showed, never that the priority, a core, or the
    // loading curve resolved anything.
    internal sealed class SchedulingBottleneckEvidence {
        // This many core changes a second are the threshold for calling a thread
        // migrating rather than pinned.
        internal const double FewMigrationsPerSecond = 2.0;

        // A processor counts as a place the thread ran only when at least this share of
        // its running time is there, so one stray sample cannot call the thread pinned.
        internal const double ProcessorShareFloor = 0.05;

        /// <summary>
        /// Only the metrics constructor sets Known; otherwise every numeric field stays zero and
        /// Unknown holds the reason.
        /// </summary>
        internal readonly bool Known;
        /// <summary>
        /// Result of UnifiedThreadPressurePolicy.Accept on the same relation and role; its reason
        /// string is discarded.
        /// </summary>
        internal readonly bool Queued;
        internal readonly bool NotCollected;
        internal readonly string Unknown;
        internal readonly double WindowMs;
        internal readonly double ReadyShare;   // fraction of the window waiting for a core
        /// <summary>
        /// Zero when the role had no ready intervals, because From validates ReadyP95Ms only when
        /// intervals exist.
        /// </summary>
        internal readonly double ReadyP95Ms;
        internal readonly double RunningShare; // fraction of the window actually running
        /// <summary>
        /// Example: 30 migrations over a 15000 ms window gives 30 * 1000 / 15000 = 2.0 per second,
        /// which is not below FewMigrationsPerSecond.
        /// </summary>
        internal readonly double MigrationsPerSecond;
        /// <summary>
        /// Example: 200 ms running puts the floor at 10 ms, so processors with 150, 45 and 5 ms
        /// count as 2.
        /// </summary>
        internal readonly int Processors;      // processors the thread touched noticeably
        internal readonly DateTime ObservedLocal;

        private SchedulingBottleneckEvidence(string unknown, DateTime observedLocal, bool notCollected = false) {
            Unknown = unknown;
            ObservedLocal = observedLocal;
            NotCollected = notCollected;
        }

        /// <summary>
        /// From has already checked that DurationMs is finite and positive, so the divisions below
        /// are well defined. The checks also keep ReadyShare + RunningShare at no more than about
        /// 1.
        /// </summary>
        private SchedulingBottleneckEvidence(ThreadRelationSnapshot relation, ThreadRelationMetrics role,
            DateTime observedLocal) {
            Known = true;
            ObservedLocal = observedLocal;
            WindowMs = relation.DurationMs;
            string ignored;
            Queued = UnifiedThreadPressurePolicy.Accept(relation, role, out ignored);
            ReadyShare = role.ReadyMs / relation.DurationMs;
            ReadyP95Ms = role.ReadyIntervals > 0 ? role.ReadyP95Ms : 0.0;
            RunningShare = role.RunningMs / relation.DurationMs;
            MigrationsPerSecond = role.ProcessorMigrations * 1000.0 / relation.DurationMs;
            // With RunningMs at zero the floor would also be zero, and every listed processor
            // would count. Skipping that case leaves Processors at 0.
            if (role.CpuRunningMs != null && role.RunningMs > 0.0) {
                foreach (KeyValuePair<int, double> ran in role.CpuRunningMs) {
                    if (ran.Value >= role.RunningMs * ProcessorShareFloor) Processors++;
                }
            }
        }

        // With presentIdentityOnly set, the session was stopped after presenter
        // identity and before the long first collection; there is no queueing,
        // running or migration reading to cite.
        internal static SchedulingBottleneckEvidence From(ThreadRelationSnapshot relation,
            HardThreadIdentity presenter, DateTime observedLocal, bool presentIdentityOnly = false) {
            // Checked before the null checks so that a stopped session reads as not collected even
            // when relation is null.
            if (presentIdentityOnly)
                return new SchedulingBottleneckEvidence("本次仅识别呈现角色，调度关系、CPU排队与换核分布未采集",
                    observedLocal, true);
            if (relation == null || presenter == null)
                return new SchedulingBottleneckEvidence("首次采集没有可用的线程关系读数", observedLocal, false);
            if (!relation.Valid || relation.LostEvents != 0u)
                return new SchedulingBottleneckEvidence("线程关系采样无效或有事件丢失", observedLocal, false);
            ThreadRelationMetrics role = relation.Presenter;
            // Both thread id and creation must match, so a reused thread id that belongs to
            // another thread is rejected.
            if (role == null || role.Tid != presenter.Tid || role.Creation != presenter.Creation)
                return new SchedulingBottleneckEvidence("采样中的呈现线程与准入身份不一致", observedLocal, false);
            if (role.StateConflicts != 0)
                return new SchedulingBottleneckEvidence("渲染线程的调度状态存在歧义", observedLocal, false);
            // The 0.000001 ms slack absorbs rounding in the sums. KnownMs may not exceed the
            // window, and P95 is checked only when ready intervals exist.
            if (!Finite(relation.DurationMs) || relation.DurationMs <= 0.0 || !Finite(role.KnownMs) ||
                !Finite(role.ReadyMs) || !Finite(role.RunningMs) || role.ReadyMs < 0.0 || role.RunningMs < 0.0 ||
                role.ProcessorMigrations < 0 || role.ReadyMs + role.RunningMs > role.KnownMs + 0.000001 ||
                role.KnownMs > relation.DurationMs + 0.000001 ||
                (role.ReadyIntervals > 0 && (!Finite(role.ReadyP95Ms) || role.ReadyP95Ms < 0.0)))
                return new SchedulingBottleneckEvidence("渲染线程读数不是可核验的有限值", observedLocal, false);
            // Example on a 15000 ms window: 13400 ms known gives 0.893 and is rejected, while
            // 13500 ms gives exactly 0.90 and passes.
            if (role.KnownMs / relation.DurationMs < 0.90)
                return new SchedulingBottleneckEvidence("渲染线程的状态覆盖不足窗口的九成", observedLocal, false);
            return new SchedulingBottleneckEvidence(relation, role, observedLocal);
        }

        private static bool Finite(double value) {
            return !Double.IsNaN(value) && !Double.IsInfinity(value);
        }

        /// <summary>
        /// Example: 0.1234 formats as "12.3%", with a dot decimal separator regardless of the
        /// user's culture.
        /// </summary>
        private static string Percent(double value) {
            return (100.0 * value).ToString("F1", CultureInfo.InvariantCulture) + "%";
        }

        private static string Number(double value, string format) {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        // A fact only. No priority, affinity or curve claim follows from these figures.
        internal string Describe() {
            // Tested before Known because not-collected instances also have Known false. This
            // order keeps them from getting the "unavailable" prefix.
            if (NotCollected)
                return "放置前观察：" + Unknown;
            if (!Known) return "放置前观察不可用：" + Unknown;
            // The P95 shows three decimals here but two in Hint, and the window is shown in
            // seconds.
            return "放置前观察："
                 + "渲染线程排队占窗口 " + Percent(ReadyShare)
                 + "，P95 " + Number(ReadyP95Ms, "F3") + " 毫秒，"
                 + (Queued ? "已达到" : "未达到") + "持续排队门槛；"
                 + "占用单核 " + Percent(RunningShare)
                 + "；换核 " + Number(MigrationsPerSecond, "F1") + " 次/秒，"
                 + "主要落在 " + Processors + " 个逻辑处理器；"
                 + "窗口 " + Number(WindowMs / 1000.0, "F1") + " 秒；"
                 + "仅为首次采集的读数，不代表整局，也不是收益结论";
        }

        // The closing remark depends on the strategy the hint accompanies.
        internal string Hint(SchedulingStrategy strategy) {
            // Only hours and minutes of the local observation time appear in the hint.
            var observedText = ObservedLocal.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (NotCollected)
                return PerformancePolicy.Text(
                    "最近一次对局（" + observedText + "）仅识别呈现角色；调度关系、CPU 排队和换核分布未采集，不能据此判断有无 CPU 瓶颈。",
                    "The most recent session (" + observedText + ") identified the presenting thread only. Scheduling relationships, CPU queueing and processor migration were not collected; CPU bottlenecks cannot be assessed from this sample.");
            if (!Known)
                return PerformancePolicy.Text(
                    "最近一次对局（" + observedText + "）的首次采样没有可用的渲染线程读数。",
                    "The first sample of the most recent session (" + observedText + ") has no usable render thread readings.");
            string intentZh, intentEn;
            if (strategy == SchedulingStrategy.GamePriority) {
                intentZh = (Queued
                    ? "渲染线程排队达到持续门槛，这类等待出现过；"
                    : "渲染线程排队没有达到持续门槛；")
                  + "游戏其他线程是否等待 CPU 不在这次读数里。";
                intentEn = (Queued
                    ? "Render-thread queueing reached the sustained threshold, so this kind of wait did occur."
                    : "Render-thread queueing stayed below the sustained threshold.")
                  + " Whether other game threads waited for CPU is not part of this reading.";
            } else if (strategy == SchedulingStrategy.RenderBoost
                || strategy == SchedulingStrategy.RenderCoreTimeCritical) {
                intentZh = Queued
                    ? "排队达到持续门槛，这类等待出现过。"
                    : "排队没有达到持续门槛，提高优先级可能看不出差别。";
                intentEn = Queued
                    ? "Queueing reached the sustained threshold, so this kind of wait did occur."
                    : "Queueing stayed below the sustained threshold, so higher priority may make no visible difference.";
            } else if (strategy == SchedulingStrategy.RenderCore) {
                // Strict comparison, so exactly 2.0 migrations a second counts as not few.
                bool few = MigrationsPerSecond < FewMigrationsPerSecond;
                intentZh = few
                    ? "换核本来就很少，固定核心能减少的迁移有限。"
                    : "换核次数供对照，是否影响帧时间需实测。";
                intentEn = few
                    ? "Migration was already rare, so a fixed core has little left to remove."
                    : "Use the migration rate for comparison; its effect on frame time needs testing.";
            } else {
                intentZh = "这种方案另按全线程工作图判断，以上只是渲染线程的读数。";
                intentEn = "This strategy is judged from the full thread graph; the figures above cover the render thread only.";
            }
            string summaryZh = "最近一次对局首次采样（" + observedText + "）："
                + "渲染线程排队 " + Percent(ReadyShare) + "，P95 " + Number(ReadyP95Ms, "F2") + " 毫秒；"
                + "占用单核 " + Percent(RunningShare) + "；"
                + "换核 " + Number(MigrationsPerSecond, "F1") + " 次/秒。"
                + intentZh + "仅供对照，不代表整局。";
            // Both language variants are handed to PerformancePolicy.Text, and each repeats the
            // same figures.
            return PerformancePolicy.Text(summaryZh,
                "First sample of the most recent session (" + observedText + "): render thread queued "
                + Percent(ReadyShare) + ", P95 " + Number(ReadyP95Ms, "F2") + " ms; used "
                + Percent(RunningShare) + " of one core; " + Number(MigrationsPerSecond, "F1")
                + " migrations/s. " + intentEn + " For comparison only; not the whole session.");
        }
    }
}
