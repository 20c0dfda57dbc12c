/*
 * ResetDataReport carries the counts and failure text of a reset. RetiredBackgroundCpuCap deletes
 * the settings receipts of a retired CPU cap, under both the current key and the legacy key.
 */
using System.Collections.Generic;

namespace PaviseApp {
// ----------------------------------------------------------------------------
internal sealed class ResetDataReport {
    internal bool Completed;
    internal int Files;
    internal int Warnings;
    internal string Failure;
}

// 旧 CPU 限制已退出运行链路。升级时只移除回执，不枚举也不还原旧进程优先级。
internal static class RetiredBackgroundCpuCap {
    internal const string ReceiptKey = "BackgroundCpuCapGroupsV2";
    internal const string LegacyReceiptKey = "BackgroundCpuCapJobsV1";

    internal static bool HasReceipts() {
        string value; return (Settings.TryLoadStr(ReceiptKey, out value) && !string.IsNullOrEmpty(value)) || (Settings.TryLoadStr(LegacyReceiptKey, out value) && !string.IsNullOrEmpty(value));
    }

    internal static bool Retire() {
        if (!HasReceipts()) return true;
        Settings.Remove(ReceiptKey); Settings.Remove(LegacyReceiptKey);
        // HasReceipts rechecks both keys after removal, so the method returns true only when
        // neither key still holds a non-empty value. A key that holds an empty string already
        // counts as gone.
        bool removed = !HasReceipts(); if (removed) Logger.Info("启动 事件=旧CPU限制回执 结果=已移除"); else Logger.Warn("启动 事件=旧CPU限制回执 结果=已保留");
        return removed;
    }
}
}
