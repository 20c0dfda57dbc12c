/*
 * Supplies the cleanup UI's Chinese, English and Japanese strings, chosen by the current language,
 * and turns a ManualMemoryReport into an outcome line and a summary of the available-memory
 * change.
 */
using System;
using System.Globalization;

namespace PaviseApp {
    internal static class ManualMemoryText {
        internal static string Title {
            get { return T("极限内存清理", "Extreme memory cleanup", "強力メモリ解放"); }
        }
        internal static string Button {
            get { return T("极限清理", "Deep clean", "強力解放"); }
        }
        internal static string Hint {
            get { return T("全量回收", "Full cleanup", "全体を解放"); }
        }
        internal static string Permission {
            get { return T("需要管理员权限", "Administrator rights required", "管理者権限が必要です"); }
        }
        /// <summary>
        /// Labels for the mode used when a game is present and only the PaviseMemory step runs.
        /// </summary>
        internal static string GameButton {
            get { return T("轻量清理", "Light clean", "軽量解放"); }
        }
        internal static string GameHint {
            get { return T("游戏中 · 仅回收 Pavise 自身内存", "In game · Pavise memory only", "ゲーム中 · Pavise自身のメモリのみ"); }
        }

        /// <summary>
        /// Chinese and Japanese are chosen only for their exact language ids; any other language
        /// gets English.
        /// </summary>
        internal static string T(string chinese, string english, string japanese) {
            if (Lang.Cur == LangId.Zh) return chinese;
            if (Lang.Cur == LangId.Ja) return japanese;
            return english;
        }

        /// <summary>
        /// Each step maps to its progress label; StandbyLists and any unlisted step fall to the
        /// default purge label.
        /// </summary>
        internal static string Stage(ManualMemoryStep step) {
            switch (step) {
            case ManualMemoryStep.PaviseMemory:
                return GameHint;
            case ManualMemoryStep.CombinePages:
                return T("合并重复页", "Combining duplicate pages", "重複ページを統合");
            case ManualMemoryStep.WorkingSets:
                return T("回收全局工作集", "Trimming all working sets", "全体のワーキングセットを縮小");
            case ManualMemoryStep.FileCache:
                return T("整理系统文件缓存", "Trimming system file cache", "システムファイルキャッシュを解放");
            case ManualMemoryStep.RegistryCache:
                return T("整理注册表缓存", "Reconciling registry cache", "レジストリキャッシュを整理");
            case ManualMemoryStep.ModifiedPages:
                return T("请求修改页写回", "Requesting modified-page writeback", "変更済みページの書き戻しを要求");
            default:
                return T("清空全部待机缓存", "Purging all standby lists", "すべてのスタンバイリストを解放");
            }
        }

        /// <summary>
        /// Bytes divided by 2^30 to two decimals, so 3221225472 shows as "3.00 GB".
        /// </summary>
        internal static string Capacity(ulong bytes) {
            return (bytes / 1073741824.0).ToString(
                    "0.00", CultureInfo.InvariantCulture) + " GB";
        }
        /// <summary>
        /// Prefixes a sign to the magnitude, so -1610612736 becomes "-1.50 GB" and zero "+0.00 GB".
        /// </summary>
        internal static string Delta(long value) {
            string sign = value >= 0 ? "+" : "-";
            return sign + Capacity(value < 0 ? (ulong)(-value) : (ulong)value);
        }

        /// <summary>
        /// Busy and Cancelled take precedence; incomplete runs are split by whether any step
        /// succeeded.
        /// </summary>
        internal static string Outcome(ManualMemoryReport report) {
            if (report.Busy) return T("已有清理正在运行", "A cleanup is already running", "解放処理は実行中です");
            if (report.Cancelled) return T("清理已中止", "Cleanup stopped", "解放を中止しました");
            if (report.GameProtected && report.Completed)
                return T("轻量回收完成", "Light cleanup completed", "軽量解放完了");
            if (!report.Completed)
                return report.SucceededCount > 0
                    ? T("部分完成", "Partially completed", "一部完了")
                    : T("清理未完成", "Cleanup incomplete", "未完了");
            return T("清理完成", "Completed", "完了");
        }
        /// <summary>
        /// Game-protected runs skip the memory delta and show the light-clean hint; otherwise the
        /// delta leads and the outcome is appended only when not completed.
        /// </summary>
        internal static string Summary(ManualMemoryReport report) {
            if (report.GameProtected) return Outcome(report) + " · " + GameHint;
            long? availableDelta = report.AvailableChangeBytes;
            // Without two usable samples no delta can be shown, so the outcome stands with a
            // notice.
            if (availableDelta == null)
                return Outcome(report) + " · " + T("内存读数不可用",
                    "Memory readings unavailable", "メモリ値を取得できません");
            return T("可用 ", "Available ", "利用可能 ") + Delta(availableDelta.Value) +
                (report.Completed ? "" : " · " + Outcome(report));
        }
    }
}
