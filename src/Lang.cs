/*
 * Fills a lookup table of translated UI and log text for the system checkup, the GPU interrupt
 * check and its verification flow, interrupt capture, and the hardware and verdict reports.
 * AddCheckupMessages takes a dictionary from its caller and adds one entry per key. Each entry
 * maps a dotted key to a new string array: Chinese first, English second, and a few entries also
 * carry a third string in Japanese. Nothing is computed here, so the method's only effect is to
 * append entries, and it must meet a dictionary that holds none of these keys yet. Values with
 * {0}-style items are composite-format templates. Values that begin or end with spaces are
 * fragments meant to be joined to numbers or other fragments.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Runtime.CompilerServices;
using System.Management;
using System.Runtime.InteropServices;
using WinForms = System.Windows.Forms;

namespace PaviseApp
{
    internal static partial class Lang
    {
        /// <summary>
        /// Dictionary.Add throws ArgumentException when a key is already present. A second call on
        /// the same dictionary, or any earlier code that added one of these keys, therefore stops
        /// the fill at the first clash and keeps the entries added before it. This method neither
        /// creates nor clears the dictionary, so the caller owns it. A null argument fails on the
        /// first Add. With the default string comparer, keys are matched exactly and case matters,
        /// so a lookup must spell a key character for character.
        /// </summary>
        private static void AddCheckupMessages(Dictionary<string, string[]> messages)
        {
            // The irqcheck.hint.* entries below share suffixes with the irqcheck.state.* entries
            // (none, pending, verify, applied, clear, noregion, rolledback), which suggests a
            // short label and a longer hint for the same state. hint.skipped has no state.*
            // partner, so code that builds one key from the other would find nothing for that
            // suffix.
            messages.Add("irqcheck.btn.verify", new string[] { "开始验收", "Verify now" });
            messages.Add("irqcheck.hint.none", new string[] { "还没有检测过。", "Not checked yet." });
            messages.Add("irqcheck.hint.pending", new string[] { "已安排调整，重启电脑后生效；重启后在系统体检中完成验收。", "An adjustment is scheduled and takes effect after a restart; verify it in System Checkup afterwards." });
            messages.Add("irqcheck.hint.verify", new string[] { "已重启，点「开始验收」确认调整生效。", "Restarted. Click Verify now to confirm the adjustment took effect." });
            // The single item takes the CPU the interrupt was verified on. For example, 6 gives
            // "Verified: the GPU interrupt lands on CPU 6." Any text can be passed as the value,
            // including a list of CPUs, because the template wraps nothing around it.
            messages.Add("irqcheck.hint.applied", new string[] { "调整已验收，显卡中断落在 CPU {0}。", "Verified: the GPU interrupt lands on CPU {0}." });
            messages.Add("irqcheck.hint.clear", new string[] { "上次检测时显卡中断没有碰到游戏核心，无需调整。", "At the last check the GPU interrupt stayed off the game cores; nothing to change." });
            messages.Add("irqcheck.hint.noregion", new string[] { "未获取到生效的游戏核心范围，暂不判断是否需要避让显卡中断。", "No active game core range was obtained; GPU interrupt avoidance cannot be assessed yet." });
            // Both templates put free text after a colon. The irqcheck.reason.* phrases below are
            // written in lower case and, except for notarget, end without a period, so they read
            // as the tail of a sentence. For example, reason.reset here gives "The last adjustment
            // failed verification and was reverted: the display driver was reset after the
            // restart".
            messages.Add("irqcheck.hint.rolledback", new string[] { "上次调整没有通过验收，已恢复：{0}", "The last adjustment failed verification and was reverted: {0}" });
            messages.Add("irqcheck.hint.skipped", new string[] { "上次检测没有调整：{0}", "No adjustment at the last check: {0}" });
            messages.Add("irqcheck.gpu.title", new string[] { "显卡中断", "GPU interrupt" });
            messages.Add("irqcheck.state.none", new string[] { "未检测", "Not checked" });
            messages.Add("irqcheck.state.pending", new string[] { "已安排，重启后生效", "Scheduled, applies after restart" });
            messages.Add("irqcheck.state.verify", new string[] { "等待验收", "Awaiting verification" });
            messages.Add("irqcheck.state.applied", new string[] { "已调整并验收", "Adjusted and verified" });
            messages.Add("irqcheck.state.clear", new string[] { "未碰到游戏核心", "Clear of the game cores" });
            messages.Add("irqcheck.state.noregion", new string[] { "未获取游戏核心范围", "Game core range unavailable" });
            messages.Add("irqcheck.state.rolledback", new string[] { "验收未通过，已恢复", "Failed verification, reverted" });
            messages.Add("irqcheck.slow.title", new string[] { "驱动延迟", "Driver latency" });
            // Item {0} is the longest time and {1} the 99th percentile, both in microseconds. For
            // example, 850 and 120 give "max 850 μs · p99 120 μs". The μ sign and the middle dot
            // are not ASCII, so the source encoding has to keep them intact, just as it must for
            // the Chinese text.
            messages.Add("irqcheck.slow.row", new string[] { "最长 {0} μs · p99 {1} μs", "max {0} μs · p99 {1} μs" });
            messages.Add("irqcheck.slow.hint", new string[] { "慢驱动只做提示，不做修改；建议更新或更换驱动版本。", "Reported only, never changed; consider a different driver version." });
            messages.Add("irqcheck.restore.btn", new string[] { "恢复系统默认", "Restore system defaults" });
            messages.Add("irqcheck.restore.hint", new string[] { "撤销 Pavise 做过的全部中断调整，重启后生效。", "Undo every interrupt adjustment Pavise made; takes effect after a restart." });
            // The doubled \r\n in both languages leaves a blank line between the question and the
            // restart note when the text is shown in a message box or label.
            messages.Add("irqcheck.restore.confirm", new string[] { "撤销 Pavise 做过的全部中断调整？\r\n\r\n需要重启电脑才会生效。", "Undo every interrupt adjustment Pavise made?\r\n\r\nA restart is needed for it to take effect." });
            messages.Add("irqcheck.restore.done", new string[] { "已恢复，重启电脑后生效。", "Restored; takes effect after a restart." });
            messages.Add("irqcheck.restore.failed", new string[] { "恢复没有完全成功，详见日志；可以稍后再试一次。", "Restoring did not fully succeed; see the log and try again later." });
            // irqcheck.restorefailed and irqcheck.restore.failed differ only by a dot and hold
            // different wording. They are separate keys, so a lookup for one never returns the
            // other.
            messages.Add("irqcheck.restorefailed", new string[] { "恢复没有完全成功，可以在系统体检的显卡中断配置项中重试还原", "Restoring did not fully succeed; retry restoring the GPU interrupt configuration in System Checkup" });
            messages.Add("irqcheck.needadmin", new string[] { "需要以管理员身份运行 Pavise 才能检测。", "Pavise must run as administrator to check." });
            messages.Add("irqcheck.ingame", new string[] { "请先退出游戏再检测。", "Exit the game before checking." });
            messages.Add("irqcheck.lossy", new string[] { "测量期间丢了事件，结果不可信，请再试一次。", "Events were lost during the measurement, so the result is unreliable; please try again." });
            messages.Add("irqcheck.dialog.title", new string[] { "显卡中断检测", "GPU interrupt check" });
            // Item {0} in dialog.hint and dialog.caption is a number of seconds. For example, 30
            // gives "…ends by itself in about 30 seconds." and, partway through, 12 gives "12 s
            // left".
            messages.Add("irqcheck.dialog.hint", new string[] { "正在测量显卡中断。请不要操作电脑，保持屏幕点亮，约 {0} 秒后自动结束。", "Measuring GPU interrupts. Leave the PC alone and keep the screen on; this ends by itself in about {0} seconds." });
            messages.Add("irqcheck.dialog.caption", new string[] { "剩余 {0} 秒", "{0} s left" });
            messages.Add("irqcheck.dialog.analyzing", new string[] { "正在分析…", "Analyzing…" });
            messages.Add("irqcheck.dialog.stopping", new string[] { "正在停止…", "Stopping…" });
            messages.Add("irqcheck.out.failed", new string[] { "检测没有完成：{0}", "The check did not complete: {0}" });
            messages.Add("irqcheck.out.cancelled", new string[] { "已取消，没有做任何修改。", "Cancelled; nothing was changed." });
            messages.Add("irqcheck.out.awaiting", new string[] { "上次安排的调整还没生效，重启电脑后再来这里完成验收。", "The scheduled adjustment has not taken effect yet; restart the computer, then come back here to verify it." });
            // Item {0} is the number of GPU interrupts counted and {1} the minimum needed. For
            // example, 40 and 100 give "Only 40 GPU interrupts were measured; at least 100 are
            // needed." The template has no plural forms, so the numbers are placed as they are.
            messages.Add("irqcheck.out.noevidence", new string[] { "这次只测到 {0} 次显卡中断，至少需要 {1} 次才能判断。请保持屏幕点亮、不要锁屏，稍后再试一次。", "Only {0} GPU interrupts were measured; at least {1} are needed. Keep the screen on and unlocked, then try again." });
            messages.Add("irqcheck.out.noregion", new string[] { "未获取到生效的游戏核心范围，本次仅展示显卡中断数据，暂不判断是否需要避让。", "No active game core range was obtained. This check only shows GPU interrupt data; whether avoidance is needed remains undetermined." });
            messages.Add("irqcheck.out.restored", new string[] { "游戏已不再使用专用核心，之前的显卡中断调整已撤销，重启后生效。", "The game no longer uses dedicated cores, so the earlier GPU interrupt adjustment was undone; takes effect after a restart." });
            // In out.clear, {0} is where the interrupt lands and {1} the game cores. In
            // out.scheduled, {0} and {1} keep that order and {2} is the target CPU. For example,
            // 4, 4 and 2 give "GPU interrupt CPU 4 overlaps game cores CPU 4; scheduled to move to
            // CPU 2." Changing the order of the items means changing every caller's argument order
            // too.
            messages.Add("irqcheck.out.clear", new string[] { "显卡中断落在 CPU {0}，没有碰到游戏核心 CPU {1}，无需调整。", "The GPU interrupt lands on CPU {0}, clear of the game cores CPU {1}; nothing to change." });
            messages.Add("irqcheck.out.scheduled", new string[] { "显卡中断 CPU {0} 与游戏核心 CPU {1} 重叠，已安排移到 CPU {2}。重启后请运行系统体检验收，失败会自动恢复。", "GPU interrupt CPU {0} overlaps game cores CPU {1}; scheduled to move to CPU {2}. Restart, then verify in System Checkup. Failed verification reverts the change." });
            messages.Add("irqcheck.out.verified", new string[] { "验收通过：显卡中断已落在 CPU {0}，驱动没有异常。", "Verified: the GPU interrupt now lands on CPU {0} and the driver shows no problems." });
            // The reason goes inside the parentheses. With reason.slower it gives "Verification
            // failed (GPU DPC times got clearly longer); the original setting was restored…". The
            // Chinese text uses full-width parentheses, so the wrapping differs by language but
            // the item number does not.
            messages.Add("irqcheck.out.rolledback", new string[] { "验收没有通过（{0}），已恢复原设置，重启后生效。这块显卡在当前驱动版本上不再尝试。", "Verification failed ({0}); the original setting was restored and applies after a restart. This GPU will not be tried again on the current driver version." });
            messages.Add("irqcheck.out.skipped", new string[] { "不做调整：{0}", "No adjustment: {0}" });
            messages.Add("irqcheck.out.slow", new string[] { "发现慢驱动（只提示，不修改）：", "Slow drivers found (reported only, never changed):" });
            messages.Add("irqcheck.out.noslow", new string[] { "没有发现慢驱动。", "No slow drivers found." });
            // These reason phrases are the values that fill the {0} of the skipped, rolledback and
            // out.* templates above. notarget is the only one written as a whole sentence with its
            // own capital letter and final period. Placed after "No adjustment: " it keeps that
            // sentence form.
            messages.Add("irqcheck.reason.config", new string[] { "显卡的中断配置读不出来", "the GPU interrupt configuration cannot be read" });
            messages.Add("irqcheck.reason.multimessage", new string[] { "这块显卡使用多路中断，固定核心会损失并行", "this GPU uses multiple interrupt messages; pinning would cost parallelism" });
            messages.Add("irqcheck.reason.externalpin", new string[] { "显卡中断已被其他设置固定，Pavise 不接管", "the GPU interrupt is already pinned by another setting; Pavise leaves it alone" });
            messages.Add("irqcheck.reason.fused", new string[] { "此前在当前驱动版本上验收没有通过", "a previous attempt failed verification on this driver version" });
            messages.Add("irqcheck.reason.notarget", new string[] { "游戏核心之外没有可用的性能核，不做调整。", "No performance cores are available outside the game cores; nothing is changed." });
            messages.Add("irqcheck.reason.reset", new string[] { "重启后出现过显卡驱动重置", "the display driver was reset after the restart" });
            messages.Add("irqcheck.reason.ignored", new string[] { "驱动没有按设置的核心投递中断", "the driver did not deliver interrupts to the configured cores" });
            messages.Add("irqcheck.reason.slower", new string[] { "显卡 DPC 耗时明显变长", "GPU DPC times got clearly longer" });
            messages.Add("irqcheck.purge", new string[] { "显卡中断自动调整", "Automatic GPU interrupt adjustment" });
            // The log.irqcheck.* templates take the device in {0}. scheduled adds the old CPU in
            // {1} and the new CPU in {2}, joined by a → arrow that is not ASCII. For example, "the
            // GPU", 4 and 2 give "…scheduled for the GPU: CPU 4 → CPU 2, takes effect after a
            // restart".
            messages.Add("log.irqcheck.scheduled", new string[] { "显卡中断已安排调整 {0}：CPU {1} → CPU {2}，重启后生效", "GPU interrupt adjustment scheduled for {0}: CPU {1} → CPU {2}, takes effect after a restart" });
            messages.Add("log.irqcheck.verified", new string[] { "显卡中断验收通过 {0}：落在 CPU {1}", "GPU interrupt verified for {0}: lands on CPU {1}" });
            messages.Add("log.irqcheck.rolledback", new string[] { "显卡中断验收未通过，已恢复 {0}：{1}", "GPU interrupt failed verification and was reverted for {0}: {1}" });
            messages.Add("irq.exact.unsupported", new string[] { "精确选核不可用：仅支持单处理器组及有效掩码；未写入替代策略。", "Exact pinning requires one processor group and a valid mask; no substitute policy is written." });
            messages.Add("irq.write.journalfailed", new string[] { "亲和收据保存失败，已尝试回滚。", "Affinity receipt save failed; rollback attempted." });
            // The four counts follow the wording in order: succeeded, failed, rolled back,
            // rollback failures. For example, 3, 1, 1 and 0 give "Affinity: 3 succeeded, 1 failed,
            // 1 rolled back, 0 rollback failures". The Chinese order is the same, so one argument
            // list serves both languages.
            messages.Add("irq.write.detail", new string[] { "亲和成功 {0}，失败 {1}，已回滚 {2}，回滚失败 {3}", "Affinity: {0} succeeded, {1} failed, {2} rolled back, {3} rollback failures" });
messages.Add("audit.fix", new string[] { "一键修复", "One-click fix" });
messages.Add("audit.fixall", new string[] { "一键修复 {0} 项", "Fix {0} items" });
// This prompt breaks lines with a bare \n, while the restore and FTH prompts use \r\n pairs. Code
// that splits or measures these texts by line has to accept both forms.
messages.Add("audit.msi.confirm", new string[] { "重新启用显卡 MSI？\n\n曾因此黑屏或死机请取消；重启生效，可还原。", "Re-enable GPU MSI?\n\nCancel if it caused black screens or freezes. Reboot required; reversible." });
messages.Add("audit.fixall.none", new string[] { "无待修项", "Nothing to fix" });
messages.Add("audit.fix.revert", new string[] { "还原修复", "Revert fix" });
messages.Add("rep.log.none", new string[] { "日志为空", "Log is empty" });
// This entry has a third, Japanese string, as do t.systemaudit.62 to 64. All other entries have
// two. Reading index 2 is valid only on the longer arrays, and on a two-string array it throws
// IndexOutOfRangeException, so a lookup for a third language needs a length check or a fallback.
messages.Add("rep.clear.log", new string[] { "清除日志", "Clear log", "ログを消去" });
// Pavise.log appears as a literal file name in both languages. If the log file is renamed, this
// prompt has to be edited by hand to match.
messages.Add("rep.clear.ask", new string[] { "清空 Pavise.log？归档日志不受影响。", "Clear Pavise.log? Archived logs are unaffected." });
messages.Add("audit.fth.confirm", new string[] { "解除 FTH 垫片？\r\n\r\n可能减少开销，也可能恢复崩溃；文件保留，可还原。", "Remove the FTH shim?\r\n\r\nIt may reduce overhead or restore crashes. The file remains; reversible." });
messages.Add("audit.input.devices", new string[] { "输入设备", "Input devices" });
// Item {0} is the number of dropped events and {1} the number of dropped buffers. For example, 120
// and 3 give "The kernel session dropped 120 events and 3 buffers; this round of observation is
// void". The log.interruptattribution.lossy entry below takes the same two values in the same
// order.
messages.Add("t.interruptattribution.7", new string[] {
    "内核会话丢失 {0} 个事件 {1} 个缓冲 本轮观测作废",
    "The kernel session dropped {0} events and {1} buffers; this round of observation is void"
});
// This log text goes beyond the UI text: it also records why a lossy round is thrown away, because
// drops cluster on the busiest cores and drivers. Its Chinese half uses spaces in place of
// punctuation, which matches the other interrupt log entries.
messages.Add("log.interruptattribution.lossy", new string[] {
    "中断观测 内核会话丢失 {0} 个事件 {1} 个缓冲 本轮数据不予采信 丢失事件集中于负载最高的核心与驱动 会低估应被指认的设备",
    "Interrupt observation: the kernel session dropped {0} events and {1} buffers, so this round is discarded. Dropped events cluster on the busiest cores and drivers, which understates the device that should be flagged"
});
messages.Add("irq.probe.busy", new string[] {
    "中断观测正在被另一个会话使用。",
    "Interrupt capture is already in use by another session."
});
messages.Add("irq.state.needadmin", new string[] { "需要管理员权限启动 ETW 中断采样。", "Administrator rights required for ETW interrupt capture." });
messages.Add("irqmove.nosession", new string[] { "无法启动中断采样。", "Cannot start interrupt capture." });
// The nokernel and denied texts are whole sentences. The fail.start and fail.open entries below
// end in a trailing space so that a code can follow them directly.
messages.Add("irq.fail.nokernel", new string[] {
    "本机不支持独立内核会话 做不了中断归因。",
    "This system does not support a standalone kernel session, so interrupt attribution is unavailable."
});
messages.Add("irq.fail.denied", new string[] {
    "中断采样被系统拒绝。常见于安全软件拦截，或低于 Windows 10 1703 的系统。",
    "Interrupt capture was denied by the system. Common causes: security software, or Windows older than 10 1703."
});
// Both texts end with "code " or "代码 " and a trailing space, so that a numeric code appended as is
// reads cleanly. For example, appending 5 gives "Interrupt capture session could not be created,
// code 5". Trimming the value would join the code to the word.
messages.Add("irq.fail.start", new string[] { "中断采样会话创建失败 代码 ", "Interrupt capture session could not be created, code " });
messages.Add("irq.fail.open", new string[] { "中断采样实时会话打开失败 代码 ", "Interrupt capture real-time session could not be opened, code " });
messages.Add("audit.sub", new string[] { "检查系统状态与显卡中断；根据体检结果处理和验收。", "Check system status and GPU interrupts; apply and verify changes from the results." });
messages.Add("audit.mem.title", new string[] { "内存压缩", "Memory compression" });
messages.Add("audit.mem.on", new string[] { "开启", "On" });
messages.Add("audit.mem.healthy", new string[] { "已开启 · 正常", "Enabled · Healthy" });
messages.Add("audit.mem.todo", new string[] { "已关闭 · 建议开启", "Disabled · Enable recommended" });
messages.Add("audit.mem.unknown", new string[] { "无法确认内存压缩状态，本次不执行修复。", "Memory compression state could not be verified; repair is unavailable." });
messages.Add("audit.mem.owned", new string[] { "保留了 Pavise 改动前的还原记录。", "A restore record for Pavise's changes is retained." });
messages.Add("audit.mem.policy", new string[] { "建议开启内存压缩；点击开启或一键修复执行，仅处理压缩，不联动页合并。", "Enable memory compression here or with Fix all. Page combining is left unchanged." });
messages.Add("audit.mem.keep", new string[] { "内存压缩已开启，无需修复；保留当前页合并设置。", "Memory compression is enabled; no repair is needed. The current page-combining setting is retained." });
// Item {0} is the installed capacity in GB. For example, 32 gives "Installed memory: 32 GB." In
// audit.mem.states, {0} is the compression state and {1} the page-combining state, in that fixed
// order.
messages.Add("audit.mem.capacity", new string[] { "安装内存 {0} GB。", "Installed memory: {0} GB." });
messages.Add("audit.mem.states", new string[] { "内存压缩：{0}；页合并：{1}。", "Compression: {0}; page combining: {1}." });
messages.Add("audit.mem.enable", new string[] { "开启内存压缩", "Enable compression" });
messages.Add("audit.mem.enabled", new string[] { "内存压缩已开启并通过回读校验，页合并设置未改动。", "Memory compression is enabled and verified. Page combining was left unchanged." });
messages.Add("audit.mem.failed", new string[] { "处理未完成，请查看日志；已有还原记录会保留。", "The operation did not complete. Check the log; existing restore records are retained." });
messages.Add("audit.irq.overlap", new string[] { "与游戏核心重叠", "Overlaps game cores" });
// Item {0} is the proposed target CPU. For example, 2 gives "Can move to CPU 2; resampled before
// applying, then requires a restart and verification."
messages.Add("audit.irq.proposal", new string[] { "可调整到 CPU {0}；处理前重新采样确认，写入后需重启并验收。", "Can move to CPU {0}; resampled before applying, then requires a restart and verification." });
messages.Add("audit.irq.skipped", new string[] { "本次未调整", "Not adjusted" });
        messages.Add("audit.irq.insufficient", new string[] { "样本不足", "Insufficient samples" });
        // This line holds two statements. After audit.irq.check.hint, whose {0} is the capture
        // length in seconds, a second Add registers audit.irq.unavailable. Both run in order, and
        // a search that expects one Add per line will miss the second key.
        messages.Add("audit.irq.check.hint", new string[] { "本轮已持续采样 {0} 秒，显卡中断样本仍不足，暂不作判断。请保持屏幕点亮、不要锁屏，稍后重新体检。", "This {0}-second capture still collected too few GPU interrupt samples to judge. Keep the screen on and unlocked, then re-run the checkup." });        messages.Add("audit.irq.unavailable", new string[] { "未完成检测", "Check unavailable" });
        // The four items are a device label, the CPU, the DPC count and the 99th-percentile time
        // in microseconds. For example, "GPU", 3, 1200 and 45 give "GPU · CPU 3 · 1200 DPCs · P99
        // 45 μs".
        messages.Add("audit.irq.sample", new string[] { "{0} · CPU {1} · {2} 次 DPC · P99 {3} μs", "{0} · CPU {1} · {2} DPCs · P99 {3} μs" });
messages.Add("audit.irq.apply", new string[] { "调整中断", "Adjust routing" });
messages.Add("audit.irq.saved", new string[] { "显卡中断配置", "GPU interrupt configuration" });
messages.Add("audit.irq.owned", new string[] { "已保留还原记录", "Restore record available" });
messages.Add("audit.start", new string[] { "开始体检", "Start checkup" });
messages.Add("audit.idle.title", new string[] { "还没有体检结果", "No checkup results yet" });
// audit.idle.hint, audit.phase.sampling and audit.rerun each take a number of seconds in {0}. For
// example, 30 gives "Samples for 30 seconds…", "…· 30 s remaining" and "Re-run, 30 s". The three
// texts agree only if they are given the same value.
messages.Add("audit.idle.hint", new string[] { "持续采样 {0} 秒，随后汇总结论；仅读取，不修改设置，可随时取消", "Samples for {0} seconds, then summarizes the results; read-only and cancellable" });
messages.Add("audit.phase.sampling", new string[] { "正在测量显卡中断和整机负载 · 剩余 {0} 秒", "Measuring GPU interrupts and system load · {0} s remaining" });
messages.Add("audit.cancelled", new string[] { "体检已取消，未修改任何设置", "Checkup cancelled; no settings changed" });
messages.Add("audit.phase.capability", new string[] { "正在读取本机写入能力", "Reading this machine's write capabilities" });
        messages.Add("audit.phase.persistent", new string[] { "正在读取持久系统设置", "Reading persistent system settings" });
        messages.Add("audit.phase.verdict", new string[] { "正在汇总结论", "Summarizing conclusions" });
        messages.Add("audit.rerun", new string[] { "重新体检 {0} 秒", "Re-run, {0} s" });
        messages.Add("audit.failed", new string[] { "体检失败，接口不可用", "Checkup failed, interface unavailable" });
        // The four audit.sec.* headers name the report sections in order: capability, machine,
        // persistent, verdicts. Their English forms join two parts with an em dash, while the
        // Chinese forms use a comma.
        messages.Add("audit.sec.capability", new string[] { "写入能力，本机可用的功能范围", "Write capability — the feature range available on this machine" });
        messages.Add("audit.sec.machine", new string[] { "本机实测，这台机器的实际情况", "Measured on this machine — this machine's actual state" });
        messages.Add("audit.sec.persistent", new string[] { "持久系统设置，重启生效，卸载后保留", "Persistent system settings — take effect after reboot, survive uninstall" });
        messages.Add("audit.sec.verdicts", new string[] { "结论清单，每条均标注依据", "Verdict list — every entry cites its evidence" });
        // audit.evidence.format wraps one label, such as audit.evidence.bench, which gives
        // "Evidence: Bench-tested". The four labels match the four kinds listed in audit.footer,
        // so adding or renaming a kind means editing the footer as well.
        messages.Add("audit.evidence.format", new string[] { "依据：{0}", "Evidence: {0}" });
        messages.Add("audit.evidence.local", new string[] { "本机实测", "Measured locally" });
        messages.Add("audit.evidence.bench", new string[] { "台架实测", "Bench-tested" });
        messages.Add("audit.evidence.mechanism", new string[] { "机制明确", "Mechanism-based" });
        messages.Add("audit.evidence.unverified", new string[] { "未验证", "Unverified" });
        messages.Add("audit.footer", new string[] { "依据：本机实测、台架实测、机制明确、未验证。", "Evidence: measured here, bench-tested, mechanism clear, or unverified." });
        // rep.done takes four items: a label, a duration or result, a process count and a CPU
        // figure. rep.top and rep.pavise.cpu begin with " · " so they can be appended to it. The %
        // in rep.pavise.cpu is literal text and only {0} is replaced, so 1.2 gives " · Pavise
        // itself averaged 1.2% CPU".
        messages.Add("rep.done", new string[] { "{0} 本局 {1}，压制 {2} 个后台进程，合计占用 {3} CPU", "{0} this match {1}, suppressed {2} background processes, {3} CPU combined" });
        messages.Add("rep.top", new string[] { " · 最高 {0} {1}", " · top {0} {1}" });
        messages.Add("rep.brief", new string[] { "{0} · {1} · 压制 {2} 个后台", "{0} · {1} · {2} background processes" });
        messages.Add("rep.pavise.cpu", new string[] { " · Pavise 自身平均 CPU {0}%", " · Pavise itself averaged {0}% CPU" });
        // Item {0} is the current build, {1} the minimum and {2} the recommended build.
        // os.old.restorefail starts with \r\n\r\n so it can be appended to this body and shown as
        // a separate paragraph when some restores failed.
        messages.Add("os.old.body", new string[] {
            "当前系统版本 {0}，需 Windows 10 2004（{1}）或更高版本才能运行，推荐 Windows 11 24H2（{2}）。\r\n\r\n此前版本的系统改动已还原，程序将退出。",
            "Current system build: {0}. Requires Windows 10 2004 ({1}) or later; Windows 11 24H2 ({2}) is recommended.\r\n\r\nEarlier system changes were restored. The app will exit."
        });
        messages.Add("os.old.restorefail", new string[] {
            "\r\n\r\n部分改动还原失败，详见日志。",
            "\r\n\r\nSome changes could not be restored; see the log."
        });
        messages.Add("t.peripheralcatalog.9", new string[] {
            "蓝牙",
            "Bluetooth"
        });
        // The log.interruptattribution.* texts in this block use spaces in place of punctuation in
        // Chinese. The numbered suffixes are not contiguous and need not be, because lookups match
        // exact key strings only.
        messages.Add("log.interruptattribution.9", new string[] {
"中断观测 已有别的会话在用 本次让开",
"Interrupt observation: another session already owns the probe; standing down"
        });
        // The inputchainprobe labels are short connection-type names. Their English forms are
        // plain nouns with no units or placeholders, so they can be shown on their own or next to
        // a device name.
        messages.Add("t.inputchainprobe.1", new string[] {
"USB 或 2.4G 接收器",
"USB or 2.4G receiver"
        });
        messages.Add("t.inputchainprobe.2", new string[] {
"低功耗蓝牙",
"Bluetooth Low Energy"
        });
        messages.Add("t.inputchainprobe.3", new string[] {
"虚拟设备",
"Virtual device"
        });
        messages.Add("t.inputchainprobe.4", new string[] { "内置", "Built-in" });
        // log.interruptattribution.2 and .3 end with a trailing space so that an error detail can
        // be appended. The .1 text is a complete sentence.
        messages.Add("log.interruptattribution.1", new string[] {
            "中断来源 本机系统不支持独立内核会话 跳过归因",
            "Interrupt source: this system does not support standalone kernel sessions, attribution skipped"
        });
        messages.Add("log.interruptattribution.2", new string[] {
            "中断来源 会话创建失败 ",
            "Interrupt source: session creation failed "
        });
        messages.Add("log.interruptattribution.3", new string[] {
            "中断来源 打开实时会话失败 ",
            "Interrupt source: failed to open real-time session "
        });
        messages.Add("t.interruptattribution.4", new string[] {
            "未启动",
            "Not started"
        });
        messages.Add("t.interruptattribution.5", new string[] {
            "采集线程未按时退出，本次归因作废",
            "The capture thread did not exit in time; this attribution is discarded"
        });
        messages.Add("t.interruptattribution.6", new string[] {
            "窗口内未采集到中断事件",
            "No interrupt events were captured within the window"
        });
        // The three peripheral-vendor log fragments are built to be joined. .1, then a count, then
        // .2, then more text gives, for 42, "Peripheral terms: extracted 42 entries …". .3
        // likewise ends in a space for an appended error.
        messages.Add("log.peripheralvendorprobe.1", new string[] {
            "外设词条 提取到 ",
            "Peripheral terms: extracted "
        });
        messages.Add("log.peripheralvendorprobe.2", new string[] {
            " 条 ",
            " entries "
        });
        messages.Add("log.peripheralvendorprobe.3", new string[] {
            "外设词条 提取失败 ",
            "Peripheral terms: extraction failed "
        });
        // In the memory-frequency group, .2 (" rated ") has spaces on both sides so that it can
        // sit between the measured value and the rated value. .3 is the text shown when the
        // reading fails, and .4 and .5 are the two possible conclusions.
        messages.Add("t.systemaudithardware.1", new string[] {
            "内存频率",
            "Memory frequency"
        });
        messages.Add("t.systemaudithardware.2", new string[] {
            " 标称 ",
            " rated "
        });
        messages.Add("t.systemaudithardware.3", new string[] {
            "读取失败",
            "Read failed"
        });
        messages.Add("t.systemaudithardware.4", new string[] {
            "JEDEC 默认频率，未达标称值；可在 BIOS 开启 XMP/EXPO。板载内存不适用。",
            "Running at JEDEC default, below rated speed. Enable XMP/EXPO in BIOS; not for soldered memory."
        });
        messages.Add("t.systemaudithardware.5", new string[] {
            "已接近标称频率，或本机读数不足以判断，无需处理。",
            "Close to the rated frequency, or the local readings are insufficient to judge; no action required."
        });
        messages.Add("t.systemaudithardware.6", new string[] {
            "内存通道",
            "Memory channels"
        });
        // " memory module(s)" begins with a space so that it follows a count, which gives "1
        // memory module(s)". .8 and .9 are the conclusions for one module and for two or more.
        messages.Add("t.systemaudithardware.7", new string[] {
            " 条内存",
            " memory module(s)"
        });
        messages.Add("t.systemaudithardware.8", new string[] {
            "单条内存仅有单通道带宽，会影响 1% Low。可加装同规格内存组成双通道；板载内存不适用。",
            "One module provides single-channel bandwidth and can hurt 1% lows. Add a matching module for dual channel; not applicable to soldered memory."
        });
        messages.Add("t.systemaudithardware.9", new string[] {
            "两条及以上，通常已组成双通道，无需处理。",
            "Two or more modules, normally already running dual-channel; no action required."
        });
        messages.Add("t.systemaudithardware.10", new string[] {
            "多屏刷新率",
            "Multi-monitor refresh rates"
        });
        messages.Add("t.systemaudithardware.11", new string[] {
            "显示器刷新率不一致，旧版桌面合成器可能掉帧。更新至 24H2，或统一刷新率。",
            "Mismatched monitor refresh rates can make older desktop compositors drop frames. Update to 24H2 or match the rates."
        });
        messages.Add("t.systemaudithardware.12", new string[] {
            "刷新率不一致，但当前系统版本已包含混合刷新率改进，一般无影响。",
            "The refresh rates differ, but this Windows version already includes the mixed-refresh-rate improvements, so there is generally no impact."
        });
        messages.Add("t.systemaudithardware.13", new string[] {
            "各显示器一致，无需处理。",
            "All displays match; no action required."
        });
        messages.Add("t.systemaudithardware.14", new string[] {
            "CPU 降频事件",
            "CPU throttling events"
        });
        // "Last 7 days " ends with a space so that a record count can follow. .16 is the complete
        // text for the case with no records, so the empty case needs no count.
        messages.Add("t.systemaudithardware.15", new string[] {
            "近 7 天 ",
            "Last 7 days "
        });
        messages.Add("t.systemaudithardware.16", new string[] {
            "近 7 天无记录",
            "No records in the last 7 days"
        });
        messages.Add("t.systemaudithardware.17", new string[] {
            "系统日志存在 CPU 降频记录，通常由散热或供电不足引起。请清灰、改善风道或检查适配器后复查。",
            "CPU throttling appears in the system log, usually from cooling or power limits. Clean dust, improve airflow, or check the adapter, then rescan."
        });
        messages.Add("t.systemaudithardware.18", new string[] {
            "系统日志中无处理器降频记录，散热与供电当前不构成瓶颈。",
            "The system log contains no processor throttling records; cooling and power delivery are not a bottleneck at present."
        });
        messages.Add("t.systemaudithardware.19", new string[] {
            "灯效常驻软件",
            "Resident RGB lighting software"
        });
        messages.Add("t.systemaudithardware.21", new string[] {
            "Ryzen 分支预测优化",
            "Ryzen branch prediction optimization"
        });
        messages.Add("t.systemaudithardware.22", new string[] {
            "系统版本较旧",
            "Windows version is old"
        });
        messages.Add("t.systemaudithardware.23", new string[] {
            "24H2 已含",
            "Included in 24H2"
        });
        messages.Add("t.systemaudithardware.24", new string[] {
            "Ryzen 建议更新至 Windows 11 24H2；23H2 需 2024-08 后更新。",
            "Ryzen: use Windows 11 24H2, or 23H2 with post-August-2024 updates."
        });
        messages.Add("t.systemaudithardware.25", new string[] {
            "当前系统已包含 AMD 分支预测优化，无需处理。",
            "This Windows version already includes the AMD branch prediction optimizations; no action required."
        });
        messages.Add("t.systemaudithardware.28", new string[] {
            "显卡 MSI 中断",
            "GPU MSI interrupts"
        });
        // " device(s) disabled" begins with a space so that it follows a count, which gives "2
        // device(s) disabled". .30 ("Normal"), further down, is the matching label for the case
        // with none.
        messages.Add("t.systemaudithardware.29", new string[] {
            " 个设备被关闭",
            " device(s) disabled"
        });
        messages.Add("t.systemaudithardware.31", new string[] {
            "显卡 MSI 已关闭。若从未因此黑屏/死机，可修复并重启。",
            "GPU MSI is disabled. If it never caused black screens or freezes, repair and reboot."
        });
        messages.Add("t.systemaudithardware.32", new string[] {
            "消息信号中断未被干预，现代驱动默认即为 MSI，无需处理。",
            "Message-signaled interrupts have not been tampered with; modern drivers use MSI by default. No action required."
        });
        messages.Add("t.systemaudithardware.33", new string[] {
            "3D V-Cache 优化驱动",
            "3D V-Cache optimizer driver"
        });
        // The three install states .34, .35 and .36 line up with the three conclusions .37, .38
        // and .39 in the same order: installed with Game Mode on, installed with Game Mode off,
        // not installed.
        messages.Add("t.systemaudithardware.34", new string[] {
            "已安装，游戏模式开启",
            "Installed, Game Mode on"
        });
        messages.Add("t.systemaudithardware.35", new string[] {
            "已安装，游戏模式关闭",
            "Installed, Game Mode off"
        });
        messages.Add("t.systemaudithardware.36", new string[] {
            "未安装",
            "Not installed"
        });
        messages.Add("t.systemaudithardware.37", new string[] {
            "AMD 优化驱动已负责 CCD 分配，核心策略保持全核。",
            "The AMD optimizer handles CCD placement; keep the core strategy on all cores."
        });
        messages.Add("t.systemaudithardware.38", new string[] {
            "AMD 优化驱动存在，但游戏模式已关闭。先开启；CCD 仍错误再手选。",
            "AMD optimizer is installed, but Game Mode is off. Enable it first; choose a CCD only if still wrong."
        });
        messages.Add("t.systemaudithardware.39", new string[] {
            "缺少 AMD 3D V-Cache 优化驱动。建议安装；否则手选 CCD 并比较 1% Low。",
            "AMD 3D V-Cache optimizer is missing. Install it, or choose a CCD and compare 1% lows."
        });
        // These verdict fragments join in key order around two refresh rates. .3, 60, .4, 144, .5,
        // 144, then .6 gives "Current 60Hz, available 144Hz. The gap … change it to 144Hz. This is
        // a persistent setting…". "Hz" sits at the start of .4, .5 and .6, so a number placed
        // before each has no space.
        messages.Add("t.systemauditverdicts.1", new string[] {
            "主屏刷新率",
            "Primary display refresh rate"
        });
        messages.Add("t.systemauditverdicts.2", new string[] {
            "强烈建议处理",
            "Strongly recommend fixing"
        });
        messages.Add("t.systemauditverdicts.3", new string[] {
            "当前 ",
            "Current "
        });
        messages.Add("t.systemauditverdicts.4", new string[] {
            "Hz 可用 ",
            "Hz, available "
        });
        messages.Add("t.systemauditverdicts.5", new string[] {
            "Hz。刷新率差值会直接限制帧率上限。请在设置 → 显示 → 高级显示中改为 ",
            "Hz. The gap directly limits frame-rate ceiling. In Settings → Display → Advanced display, change it to "
        });
        messages.Add("t.systemauditverdicts.6", new string[] {
            "Hz。该项为持久设置，修改一次后长期生效，Pavise 不代为修改。",
            "Hz. This is a persistent setting: change it once and it stays. Pavise does not change it for you."
        });
        messages.Add("t.systemauditverdicts.7", new string[] {
            "筛选键",
            "Filter Keys"
        });
        // .8, then a delay in milliseconds, then .9 gives, for 500, "Filter Keys is inserting 500
        // ms of acceptance delay, far above the usual 1–5 ms peripheral path…". The same pattern
        // appears in t.systemaudit.109 and .110.
        messages.Add("t.systemauditverdicts.8", new string[] {
            "筛选键已在输入路径上插入 ",
            "Filter Keys is inserting "
        });
        messages.Add("t.systemauditverdicts.9", new string[] {
            " 毫秒接受延迟，远高于键鼠外设常见的 1–5 毫秒。请在系统环境页开启「辅助功能按键拦截」。",
            " ms of acceptance delay, far above the usual 1–5 ms peripheral path. Enable Accessibility key interception on System Environment."
        });
        messages.Add("t.systemauditverdicts.10", new string[] {
            "辅助功能热键",
            "Accessibility hotkeys"
        });
        messages.Add("t.systemauditverdicts.11", new string[] {
            "建议关闭",
            "Recommend disabling"
        });
        messages.Add("t.systemauditverdicts.12", new string[] {
            "触发热键仍会在全屏游戏中弹窗。请在系统环境页开启「辅助功能按键拦截」。",
            "Accessibility hotkeys can still raise dialogs over fullscreen games. Enable Accessibility key interception on System Environment."
        });
        messages.Add("t.systemauditverdicts.13", new string[] {
            "蓝牙键鼠",
            "Bluetooth keyboard/mouse"
        });
        messages.Add("t.systemauditverdicts.14", new string[] {
            "建议换连接方式",
            "Recommend switching connection type"
        });
        // The Bluetooth and 2.4G latencies are fixed text, and t.systemaudit.104 repeats the same
        // pair. The "about 7 ms" saving in t.systemaudit.105 is their difference, 10.4 − 3.6 = 6.8
        // ms rounded. Changing one figure means updating all three entries.
        messages.Add("t.systemauditverdicts.15", new string[] {
            "实测蓝牙 10.4ms，2.4G 3.6ms。改用 2.4G 或有线；无软件解法。",
            "Measured: Bluetooth 10.4 ms, 2.4G 3.6 ms. Use 2.4G or wired; no software fix."
        });
        messages.Add("t.systemauditverdicts.24", new string[] {
            "建议开启",
            "Recommend enabling"
        });
        // The 90.7% figure and the six runs are fixed text, not placeholders, so no value from the
        // current machine is inserted here.
        messages.Add("t.systemauditverdicts.25", new string[] {
            "合成台架六轮配对：1% Low 中位提升 90.7%，且未随时间恶化。",
            "Six paired synthetic runs: median 1% low improved 90.7%, with no time-based degradation."
        });
        messages.Add("t.systemauditverdicts.60", new string[] {
            "本次体检",
            "This audit"
        });
        messages.Add("t.systemauditverdicts.61", new string[] {
            "各项检查均未发现需要处理的问题；上方分区仍列出实测状态供参考。",
            "No check found anything that needs action; the sections above still list the measured state for reference."
        });
        messages.Add("t.systemauditverdicts.62", new string[] {
            "没有需要处理的项",
            "Nothing needs action"
        });
        messages.Add("t.systemauditverdicts.43", new string[] {
            "Game DVR 后台录制",
            "Game DVR background recording"
        });
        messages.Add("t.systemauditverdicts.44", new string[] {
            "后台录制持续占用资源；不用 Xbox Game Bar 录制时建议关闭。",
            "Background recording continuously uses resources; disable it if Xbox Game Bar recording is unused."
        });
        messages.Add("t.systemauditverdicts.45", new string[] {
            "内存余量",
            "Memory headroom"
        });
        // .46, then a free-memory amount, then .47 gives, for 1.5, "Only 1.5 GB free. Memory
        // pressure falls back to disk and stutters…". The leading space of .47 separates the
        // number from "GB".
        messages.Add("t.systemauditverdicts.46", new string[] {
            "只剩 ",
            "Only "
        });
        messages.Add("t.systemauditverdicts.47", new string[] {
            " GB 可用。内存不足会回退到磁盘并造成卡顿。请关闭高占用后台；长期不足需加内存。",
            " GB free. Memory pressure falls back to disk and stutters. Close heavy background apps; add RAM if persistent."
        });
        messages.Add("t.systemauditverdicts.53", new string[] {
            "页面文件",
            "Page file"
        });
        messages.Add("t.systemauditverdicts.54", new string[] {
            "建议恢复",
            "Recommend restoring"
        });
        messages.Add("t.systemauditverdicts.55", new string[] {
            "关闭页面文件不提帧，只会让内存不足时直接崩溃；部分游戏和反作弊还依赖它。",
            "Disabling the page file does not raise FPS; it turns memory pressure into crashes, and some games and anti-cheat require it."
        });
        messages.Add("t.systemauditverdicts.56", new string[] {
            "允许系统按需停泊",
            "System-managed parking allowed"
        });
        // The Chinese and English texts both state that the power policy only permits parking, not
        // that cores are parked or that performance drops. Any edit should keep that limited claim
        // in both languages.
        messages.Add("t.systemauditverdicts.57", new string[] {
            "当前供电策略允许按需停泊；这不代表核心此刻已停泊，也不能据此判定性能下降。AMD 平台保留驱动与系统的原有策略。",
            "The current power policy permits parking; it does not show which cores are parked or prove a performance loss. AMD platforms retain the original driver and system policy."
        });
        messages.Add("t.systemaudit.3", new string[] {
            "仅检测到核显，显卡高级调优不适用；后台压制、核心绑定和电源计划仍有效。",
            "Only integrated graphics was detected, so advanced GPU tuning is unavailable; background suppression, core binding, and power plans still work."
        });
        messages.Add("t.systemaudit.4", new string[] {
            "已检测到独立显卡。显卡页的驱动项是否可用，取决于下方两项接口检测结果。",
            "A discrete GPU is present. Whether the driver items on the Graphics page are usable depends on the two interface checks below."
        });
        // log.energymeter.1 ends in ": " so that a list of channels can follow. The three
        // t.energymeter.* entries are whole sentences for the three failure cases: no interface,
        // no recognizable rail, read failure.
        messages.Add("log.energymeter.1", new string[] { "处理器功耗通道 ", "Processor power channels: " });
        messages.Add("t.energymeter.1", new string[] { "本机没有能量计量接口 读不到处理器功耗",
            "This machine exposes no energy meter interface; processor power is unreadable" });
        messages.Add("t.energymeter.2", new string[] { "有能量计量接口但没有可识别的处理器功耗通道",
            "An energy meter interface exists but exposes no recognizable processor power rail" });
        messages.Add("t.energymeter.3", new string[] { "能量计量接口在场但读取失败",
            "The energy meter interface is present but could not be read" });
        messages.Add("t.systemaudit.5", new string[] {
            "NVIDIA 驱动接口",
            "NVIDIA driver interface"
        });
        messages.Add("t.systemaudit.6", new string[] {
            "可用",
            "Available"
        });
        messages.Add("t.systemaudit.7", new string[] {
            "不可用",
            "Unavailable"
        });
        // .8 and .9 are the explanations for the available and failed states of the NVIDIA
        // interface. .10 covers machines without an NVIDIA GPU, so three separate texts cover the
        // three cases.
        messages.Add("t.systemaudit.8", new string[] {
            "驱动级电源、低延迟和着色器缓存等设置可用；写入失败会停用对应开关。",
            "Driver power, low-latency, and shader-cache settings are available; failed writes disable the related switch."
        });
        messages.Add("t.systemaudit.9", new string[] {
            "NVIDIA 驱动接口初始化失败，可能是驱动过旧或精简版；NVIDIA 调优已停用。",
            "NVIDIA driver initialization failed, likely from an old or stripped driver; NVIDIA tuning is disabled."
        });
        messages.Add("t.systemaudit.10", new string[] {
            "本机没有 NVIDIA 显卡，显卡页 NVIDIA 区整体停用。",
            "No NVIDIA GPU is present; the NVIDIA section of the Graphics page is disabled."
        });
        messages.Add("t.systemaudit.16", new string[] {
            "CPU Sets 分区",
            "CPU Sets partitioning"
        });
        messages.Add("t.systemaudit.17", new string[] {
            "可将后台进程限定到独立核心，为游戏保留其余核心。",
            "Can confine background processes to separate cores, reserving the remaining cores for the game."
        });
        messages.Add("t.systemaudit.18", new string[] {
            "核心数量不足以划分分区，压制仅降低优先级。实测表明该步骤已占绝大部分收益。",
            "There are too few cores to partition, so suppression only lowers priorities. Measurements show that step alone accounts for most of the gain."
        });
        messages.Add("t.systemaudit.19", new string[] {
            "效率模式 EcoQoS",
            "Efficiency mode (EcoQoS)"
        });
        messages.Add("t.systemaudit.20", new string[] {
            "不支持",
            "Not supported"
        });
        messages.Add("t.systemaudit.21", new string[] {
            "支持",
            "Supported"
        });
        messages.Add("t.systemaudit.22", new string[] {
            "接口可用",
            "Interface available"
        });
        messages.Add("t.systemaudit.23", new string[] {
            "本机无法查询该状态，温和档将跳过该手段。",
            "This state cannot be queried on this machine, so the Gentle tier skips this technique."
        });
        messages.Add("t.systemaudit.24", new string[] {
            "温和档可使系统对后台进程降频，并将其迁移至能效核心。",
            "The Gentle tier lets the system down-clock background processes and move them to efficiency cores."
        });
        messages.Add("t.systemaudit.25", new string[] {
            "Windows 10 可用后台压制，但不如 Windows 11 彻底。",
            "Background suppression works on Windows 10, though less completely than on Windows 11."
        });
        messages.Add("t.systemaudit.26", new string[] {
            "操作系统",
            "Operating system"
        });
        messages.Add("t.systemaudit.27", new string[] {
            "系统版本决定可用的优化手段，同一开关在不同版本上的实际行为并不相同。",
            "The Windows version determines which techniques are available; the same switch behaves differently across versions."
        });
        messages.Add("t.systemaudit.1", new string[] {
            "未被修改",
            "Unmodified"
        });
        messages.Add("t.systemaudithardware.30", new string[] {
            "正常",
            "Normal"
        });
        messages.Add("t.systemauditverdicts.35", new string[] {
            "建议处理",
            "Recommend fixing"
        });
        // The four topology descriptions cover hybrid, X3D, symmetric multi-CCD and homogeneous
        // layouts. Each one says all cores are the default and names the manual choice that
        // applies to it.
        messages.Add("t.systemaudit.28", new string[] {
            "混合架构（P 核 + E 核）。默认全核，可手动切换为仅性能核。",
            "Hybrid architecture (P-cores plus E-cores). All cores by default; can be switched manually to performance cores only."
        });
        messages.Add("t.systemaudit.29", new string[] {
            "非对称缓存（X3D）。默认全核，可手动切换至大缓存 CCD。",
            "Asymmetric cache (X3D). All cores by default; can be switched manually to the large-cache CCD."
        });
        messages.Add("t.systemaudit.30", new string[] {
            "对称多 CCD。默认全核，可手动切换至单个完整 CCD。",
            "Symmetric multi-CCD. All cores by default; can be switched manually to one full CCD."
        });
        messages.Add("t.systemaudit.31", new string[] {
            "同构架构。默认全核，可手动切换至游戏核心分区。",
            "Homogeneous architecture. All cores by default; can be switched manually to a game core partition."
        });
        messages.Add("t.systemaudit.32", new string[] {
            "同构",
            "Homogeneous"
        });
        messages.Add("t.systemaudit.33", new string[] {
            "CPU 拓扑",
            "CPU topology"
        });
        // The topology fragments join around counts. 8, then .34, then 16, then .35 gives "8
        // physical cores, 16 threads". .36 ends in "0x" so that a hexadecimal mask can follow, for
        // example "… manual game partition 0xFF".
        messages.Add("t.systemaudit.34", new string[] {
            " 物理核 ",
            " physical cores, "
        });
        messages.Add("t.systemaudit.35", new string[] {
            " 线程",
            " threads"
        });
        messages.Add("t.systemaudit.36", new string[] {
            " 手动游戏分区 0x",
            " manual game partition 0x"
        });
        messages.Add("t.systemaudit.37", new string[] {
            " 本机不划分后台核心",
            " background cores not partitioned on this machine"
        });
        messages.Add("t.systemaudit.38", new string[] {
            "整机 CPU 占用",
            "Total CPU usage"
        });
        // .39, a number, then .40 or .41 for the unit, then .42 gives, for 30 seconds, "Checkup
        // window 30 s — average usage within this window". .40 and .41 both begin with a space so
        // that the unit stands apart from the number.
        messages.Add("t.systemaudit.39", new string[] {
            "体检窗口 ",
            "Checkup window "
        });
        messages.Add("t.systemaudit.40", new string[] {
            " 秒",
            " s"
        });
        messages.Add("t.systemaudit.41", new string[] {
            " 毫秒",
            " ms"
        });
        messages.Add("t.systemaudit.42", new string[] {
            " 内的平均占用",
            " — average usage within this window"
        });
        messages.Add("t.systemaudit.54", new string[] {
            " 已是最高",
            " is already the highest"
        });
        messages.Add("t.systemaudit.55", new string[] {
            " 可用 ",
            " available "
        });
        messages.Add("t.systemaudit.56", new string[] {
            "无法读取显示模式，远程桌面与部分虚拟显示器上会出现该情况，本次不对该项作出判断。",
            "The display mode could not be read; this occurs over Remote Desktop and on some virtual displays. This item is not evaluated this time."
        });
        messages.Add("t.systemaudit.57", new string[] {
            "当前分辨率下没有更高的刷新率可选",
            "No higher refresh rate is available at the current resolution"
        });
        // The refresh-rate fragments follow the same pattern as the verdict fragments above. .58,
        // 60, .59, 144, .60, 144, then .61 gives "Current refresh rate 60Hz; at the same
        // resolution this display supports 144Hz. The difference directly costs FPS…". .56 and .57
        // are whole sentences for the cases where the mode cannot be read or no higher rate
        // exists.
        messages.Add("t.systemaudit.58", new string[] {
            "当前刷新率 ",
            "Current refresh rate "
        });
        messages.Add("t.systemaudit.59", new string[] {
            "Hz，该显示器在相同分辨率下支持 ",
            "Hz; at the same resolution this display supports "
        });
        messages.Add("t.systemaudit.60", new string[] {
            "Hz。差值会直接损失帧率。请在设置 → 显示 → 高级显示中改为 ",
            "Hz. The difference directly costs FPS. In Settings → Display → Advanced display, change it to "
        });
        messages.Add("t.systemaudit.61", new string[] {
            "Hz。该项为持久设置，修改一次后长期生效。",
            "Hz. This is a persistent setting: change it once and it stays."
        });
        // This entry and the next two each carry a Japanese third string, so a third-language
        // lookup finds text here but not on most neighboring keys.
        messages.Add("t.systemaudit.62", new string[] {
            "NVIDIA 驱动降频标记",
            "NVIDIA performance-decrease flags",
            "NVIDIA 性能低下フラグ"
        });
        messages.Add("t.systemaudit.63", new string[] {
            "NVIDIA 驱动报告了这些标记，可能来自任一显卡。请结合游戏显卡负载、频率和供电判断，标记本身不能确认瓶颈或电池供电。",
            "NVIDIA reported these flags on a queried GPU. Check the game GPU load, clocks and power source; flags alone do not identify a bottleneck or battery operation.",
            "照会した NVIDIA GPU のドライバーが上記フラグを報告しました。これだけではゲームのボトルネックやバッテリー駆動を判断できません。ゲーム用 GPU の負荷、クロック、電源状態と合わせて確認してください。"
        });
        messages.Add("t.systemaudit.64", new string[] {
            "当前无降频标记。对局采样结果在退局时写入日志，比例不等于帧率损失。",
            "No performance-decrease flags now. Match samples are logged at game exit; percentages are not FPS loss.",
            "現在、性能低下フラグの報告はありません。対局中に検出したフラグは終了時にログへ集計されます。割合は FPS の損失率ではありません。"
        });
        messages.Add("t.systemaudit.65", new string[] {
            "节能模式",
            "Energy saver mode"
        });
        messages.Add("t.systemaudit.66", new string[] {
            "开着",
            "On"
        });
        messages.Add("t.systemaudit.67", new string[] {
            "关着",
            "Off"
        });
        messages.Add("t.systemaudit.68", new string[] {
            "系统节能模式会限制功耗并锁定电源模式，使 Pavise 电源优化失效。请先在系统设置中关闭。",
            "Windows Energy Saver limits power and locks power mode, blocking Pavise power tuning. Disable it in Settings first."
        });
        messages.Add("t.systemaudit.69", new string[] {
            "未拦截电源优化",
            "Not blocking power optimizations"
        });
        messages.Add("t.systemaudit.70", new string[] {
            "生效中",
            "Active"
        });
        messages.Add("t.systemaudit.71", new string[] {
            "长时间无键鼠输入时，前台程序不会被降级。",
            "The foreground app is not demoted after a long stretch without keyboard or mouse input."
        });
        messages.Add("t.systemaudit.72", new string[] {
            "长时间无键鼠输入会降低前台 QoS，影响手柄游戏和过场。可在优化策略页关闭。",
            "Long periods without keyboard/mouse input lower foreground QoS, affecting controller play and cutscenes. Disable it on Optimization Policy."
        });
        messages.Add("t.systemaudit.73", new string[] {
            "ReBAR 显存直通",
            "ReBAR VRAM direct access"
        });
        // " window " is padded on both sides so that it can sit between the ReBAR status and a
        // size value. .75 and .76 are the enabled and BIOS-disabled explanations, and .77 and .78
        // are their AMD counterparts.
        messages.Add("t.systemaudit.74", new string[] {
            " 窗口 ",
            " window "
        });
        messages.Add("t.systemaudit.75", new string[] {
            "显卡页的 ReBAR 强制开启可用。",
            "ReBAR force-enable on the Graphics page is available."
        });
        messages.Add("t.systemaudit.76", new string[] {
            "未在 BIOS 中启用时，ReBAR 强制开启无效，需先在 BIOS 中开启。",
            "While it is disabled in the BIOS, ReBAR force-enable has no effect; enable it in the BIOS first."
        });
        messages.Add("t.systemaudit.77", new string[] {
            "AMD 平台称为 SAM，驱动侧已自动受益，无需 Pavise 干预。",
            "On AMD platforms this is called SAM; the driver side already benefits automatically and needs no intervention from Pavise."
        });
        messages.Add("t.systemaudit.78", new string[] {
            "AMD 称为 SAM；需在 BIOS 开启 Above 4G Decoding 与 ReBAR。",
            "AMD calls it SAM; enable Above 4G Decoding and ReBAR in BIOS."
        });
        messages.Add("t.systemaudit.79", new string[] { "内存", "Memory" });
        // .79, a total, .80, then a used amount gives, for example, "Memory 32 GB, used 20…". .81
        // and .82 are the low-memory and plenty-of-memory conclusions.
        messages.Add("t.systemaudit.80", new string[] { " GB 已用 ", " GB, used " });
        messages.Add("t.systemaudit.81", new string[] { "可用内存偏低，游戏可能回退到磁盘并卡顿。请关闭后台，或启用待机内存清理。", "Available memory is low, so games may fall back to disk and stutter. Close background apps or enable standby-memory purge." });
        messages.Add("t.systemaudit.82", new string[] { "内存余量充足", "Plenty of memory headroom" });
        messages.Add("t.systemaudit.83", new string[] { "已被关闭", "Disabled" });
        messages.Add("t.systemaudit.84", new string[] {
            "页面文件已关闭，内存不足时游戏会直接崩溃。建议改回系统管理。",
            "The page file is disabled, so games may crash under memory pressure. Restore system-managed size."
        });
        messages.Add("t.systemaudit.85", new string[] { "由系统管理或大小正常，无需处理。", "System-managed or normally sized; no action required." });
        messages.Add("t.systemaudit.86", new string[] {
            "网络链路",
            "Network link"
        });
        messages.Add("t.systemaudit.87", new string[] {
            "有线",
            "Wired"
        });
        messages.Add("t.systemaudit.88", new string[] {
            "无线 Wi-Fi",
            "Wireless (Wi-Fi)"
        });
        messages.Add("t.systemaudit.89", new string[] {
            "有线加无线同时在线",
            "Wired and wireless both online"
        });
        messages.Add("t.systemaudit.90", new string[] { "Wi-Fi 延迟和突刺高于有线。条件允许时优先使用有线。", "Wi-Fi has more latency spikes than wired. Prefer wired where possible." });
        messages.Add("t.systemaudit.91", new string[] { "有线链路，延迟稳定性最佳。", "Wired link, best latency stability." });
        messages.Add("t.systemaudit.92", new string[] {
            "Wi-Fi 与有线同时连接，流量取决于系统路由。要确保走有线，可临时关闭 Wi-Fi。",
            "Wi-Fi and Ethernet are both connected; routing chooses the path. Turn off Wi-Fi to ensure Ethernet."
        });
        // This line holds two statements, so t.systemaudit.94 is added right after .93. Its array
        // opens on the same line and closes below.
        messages.Add("t.systemaudit.93", new string[] { "供电方式", "Power source" }); messages.Add("t.systemaudit.94", new string[]
 {
 "外接电源",
 "AC power"
        });
        messages.Add("t.systemaudit.95", new string[] { "电池供电", "On battery" });
        messages.Add("t.systemaudit.96", new string[] { "笔记本已接入外接电源，性能不受电池策略限制。", "The laptop is on AC power; performance is not limited by battery policy." });
        messages.Add("t.systemaudit.97", new string[] { "电池供电会限制 CPU/GPU 功耗，调度优化无法补回。请接电后对比。", "Battery power limits CPU/GPU power and cannot be recovered by scheduling tweaks. Compare while plugged in." });
        messages.Add("t.systemaudit.98", new string[] {
            "后台占用前三",
            "Top 3 background CPU consumers"
        });
        // .99, seconds, then .100 gives, for 60, "In the last 60 seconds. These apps used the most
        // CPU…". " plus " (.101) is padded on both sides so that it can join two names or amounts.
        messages.Add("t.systemaudit.99", new string[] {
            "最近 ",
            "In the last "
        });
        messages.Add("t.systemaudit.100", new string[] {
            " 秒内 CPU 占用最高的程序。压制可回收其资源；需保护请加入白名单。",
            " seconds. These apps used the most CPU; suppression can reclaim it. Whitelist anything that needs protection."
        });
        messages.Add("t.systemaudit.101", new string[] {
            " 加 ",
            " plus "
        });
        // "Mouse " and "Keyboard " end with a space so that a device name or connection type can
        // follow them directly.
        messages.Add("t.systemaudit.102", new string[] {
            "鼠标 ",
            "Mouse "
        });
        messages.Add("t.systemaudit.103", new string[] {
            "键盘 ",
            "Keyboard "
        });
        messages.Add("t.systemaudit.104", new string[] {
            "同一鼠标实测：蓝牙约 10.4ms，2.4G 约 3.6ms。改用 2.4G 或有线；无软件解法。",
            "Same-mouse test: Bluetooth ≈10.4 ms, 2.4G ≈3.6 ms. Use 2.4G or wired; no software fix."
        });
        messages.Add("t.systemaudit.105", new string[] { "同时检测到蓝牙和更快连接。若实际使用蓝牙，改用 2.4G 或有线可减少约 7ms。", "Bluetooth and a faster link were both found. If Bluetooth is active, 2.4G or wired saves about 7 ms." });
        messages.Add("t.systemaudit.106", new string[] {
            "USB 和 2.4G 外设延迟约 1–5ms，已接近下限；继续降低需换硬件。",
            "USB and 2.4G peripheral latency is about 1–5 ms, near the floor; lower requires different hardware."
        });
        messages.Add("t.systemaudit.107", new string[] {
            "筛选键正开着",
            "Filter Keys is on"
        });
        messages.Add("t.systemaudit.108", new string[] {
            "热键激活",
            "Hotkey armed"
        });
        messages.Add("t.systemaudit.109", new string[] {
            "筛选键按微软的定义即让键盘忽略短促或重复的击键。当前每次击键需等待 ",
            "Filter Keys, by Microsoft's definition, makes the keyboard ignore brief or repeated keystrokes. At present every keystroke waits "
        });
        messages.Add("t.systemaudit.110", new string[] {
            " 毫秒接受延迟，是键鼠项中唯一可挽回的两位数毫秒。请开启「辅助功能按键拦截」。",
            " ms of acceptance delay—the only keyboard/mouse item here with double-digit recovery. Enable Accessibility key interception."
        });
        messages.Add("t.systemaudit.111", new string[] {
            "辅助功能触发热键仍可能在全屏游戏中弹窗；可在 Windows 辅助功能设置中检查。",
            "Accessibility hotkeys may still open dialogs in fullscreen games; review them in Windows Accessibility settings."
        });
        messages.Add("t.systemaudit.112", new string[] { "筛选键、粘滞键与切换键均未开启，触发热键也未激活，不会拦截击键。", "Filter Keys, Sticky Keys, and Toggle Keys are all off and no trigger hotkeys are armed; keystrokes are not intercepted." });
        // The text ends with a space so that the written value can follow, for example
        // "ThreadDpcEnable was set to 0".
        messages.Add("t.systemaudit.120", new string[] {
            "ThreadDpcEnable 被写成 ",
            "ThreadDpcEnable was set to "
        });
        messages.Add("t.systemaudit.121", new string[] {
            "第三方键鼠改动",
            "Third-party keyboard/mouse modifications"
        });
        // Each \\ in the literal becomes a single backslash, so the text shows the path
        // HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel. The Dwm path in
        // t.systemaudit.135 is escaped the same way.
        messages.Add("t.systemaudit.124", new string[] {
            "ThreadDpcEnable 无可信对照数据；如需清除，删除 HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel 下的 ThreadDpcEnable。",
            "ThreadDpcEnable lacks credible controlled data. To remove it, delete ThreadDpcEnable under HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel."
        });
        messages.Add("t.systemaudit.125", new string[] {
            "HAGS 硬件加速 GPU 调度",
            "HAGS hardware-accelerated GPU scheduling"
        });
        messages.Add("t.systemaudit.126", new string[] {
            "HAGS 对平均帧影响通常在误差内，但驱动级帧生成等功能依赖它；修改需重启。",
            "HAGS usually has negligible average-FPS impact, but driver frame generation depends on it. Reboot after changes."
        });
        messages.Add("t.systemaudit.132", new string[] {
            "MPO 多平面叠加",
            "MPO multi-plane overlay"
        });
        messages.Add("t.systemaudit.133", new string[] {
            "已被禁用",
            "Disabled"
        });
        messages.Add("t.systemaudit.134", new string[] {
            "系统默认",
            "System default"
        });
        messages.Add("t.systemaudit.135", new string[] {
            "OverlayTestMode 已禁用 MPO，可能影响录屏、直播和远程抓屏。删除 HKLM\\SOFTWARE\\Microsoft\\Windows\\Dwm 下的 OverlayTestMode 并重启可恢复。",
            "OverlayTestMode disabled MPO and may affect capture, streaming, and remote apps. Delete OverlayTestMode under HKLM\\SOFTWARE\\Microsoft\\Windows\\Dwm and reboot."
        });
        messages.Add("t.systemaudit.136", new string[] {
            "保持系统默认，本项 Pavise 不再提供开关。",
            "At the system default; Pavise no longer provides a switch for this item."
        });
        messages.Add("t.systemaudit.137", new string[] {
            "Xbox Game Bar 正在后台录制并占用资源，建议在优化策略页关闭。",
            "Xbox Game Bar is recording in the background and using resources. Disable it on Optimization Policy."
        });
        messages.Add("t.systemaudit.138", new string[] {
            "已关闭，无需处理。",
            "Disabled; no action required."
        });
        messages.Add("t.systemaudit.139", new string[] { "当前电源计划", "Current power plan" });
        messages.Add("t.systemaudit.140", new string[] {
            "启用电源计划后，对局自动切至高性能/卓越性能，退场还原。",
            "With power-plan control enabled, matches switch to High/Ultimate Performance and restore afterwards."
        });
        messages.Add("t.systemaudit.144", new string[] {
            "前台时间片",
            "Foreground time slice"
        });
        // This line closes .145 and also adds .148, so two keys are registered on one line. .149
        // and .150 are the out-of-range and keep-as-is conclusions for that value.
        messages.Add("t.systemaudit.145", new string[] {
            "加权不足",
            "Boost below documented max"
        }); messages.Add("t.systemaudit.148", new string[] { "网络限流值", "Network throttling index" });
        messages.Add("t.systemaudit.149", new string[] {
            "NetworkThrottlingIndex 超出有效配置范围。",
            "NetworkThrottlingIndex is outside the valid settings."
        });
        messages.Add("t.systemaudit.150", new string[] {
            "保留现有网络节流配置，无需修复。",
            "Preserve the existing network throttling setting; no repair required."
        });
        messages.Add("t.systemaudit.151", new string[] {
            "容错堆垫片",
            "Fault tolerant heap shim"
        });
        messages.Add("t.systemaudit.152", new string[] {
            "已挂载",
            "Attached"
        });
        messages.Add("t.systemaudit.153", new string[] {
            "程序已挂载 FTH 垫片。修复会移除引用、保留文件；可还原。",
            "An FTH shim is attached. Repair removes its reference and keeps the file; reversible."
        });
        messages.Add("t.systemaudit.154", new string[] { "FTH 仅在程序于时间窗内多次因堆损坏或 ntdll 异常崩溃后触发。", "FTH triggers only after repeated heap-corruption or ntdll crashes within its time window." });
        // The irqaffinityengine log fragments join around a device label and counts. .10 and .11
        // wrap the number of devices written, .12 ends in "0x" ahead of a hexadecimal mask, and
        // .14 ends the sentence. .22 and .23 wrap the restored count, and .24 and .25 wrap the
        // count still pending, for example " still has 1 device(s) not yet restored, records kept
        // for next retry".
        messages.Add("log.irqaffinityengine.1", new string[] {
            "中断设置 ",
            "Interrupt setting "
        });
        messages.Add("log.irqaffinityengine.2", new string[] {
            " 未声明 MSI 支持 可能使用传统线中断",
            " does not declare MSI support, may be using legacy line-based interrupts"
        });
        messages.Add("log.irqaffinityengine.3", new string[] {
            " 的 MSI 被显式关闭 MSISupported=0",
            " has MSI explicitly disabled, MSISupported=0"
        });
        messages.Add("log.irqaffinityengine.4", new string[] {
            " 未找到可用设备 未作修改",
            " no usable devices found, no changes made"
        });
        messages.Add("log.irqaffinityengine.8", new string[] {
            " 设备名单无法持久化 已撤销本轮注册表修改",
            " device list cannot be persisted, this round's registry changes reverted"
        });
        messages.Add("log.irqaffinityengine.9", new string[] {
            "状态标志无法持久化 已还原注册表修改",
            "State flag cannot be persisted; registry change reverted"
        });
        messages.Add("log.irqaffinityengine.10", new string[] {
            " 已对 ",
            " wrote to "
        });
        messages.Add("log.irqaffinityengine.11", new string[] {
            " 个设备写入",
            " device(s) with "
        });
        messages.Add("log.irqaffinityengine.12", new string[] {
            "指定处理器策略 掩码 0x",
            "specified-processor policy, mask 0x"
        });
        messages.Add("log.irqaffinityengine.14", new string[] {
            " 需要重启该设备或重启电脑后生效",
            " takes effect after restarting the device or rebooting the PC"
        });
        messages.Add("log.irqaffinityengine.22", new string[] {
            " 已还原 ",
            " restored "
        });
        messages.Add("log.irqaffinityengine.23", new string[] {
            " 个设备 需要重启该设备或重启电脑后生效",
            " device(s), takes effect after restarting the device or rebooting the PC"
        });
        messages.Add("log.irqaffinityengine.24", new string[] {
            " 仍有 ",
            " still has "
        });
        messages.Add("log.irqaffinityengine.25", new string[] {
            " 个设备未能还原 已保留记录待下次重试",
            " device(s) not yet restored, records kept for next retry"
        });
        messages.Add("t.bypassio.1", new string[] { "DirectStorage 直通", "DirectStorage BypassIO" });
        messages.Add("t.bypassio.2", new string[] { "无阻断", "No blockers" });
        // Item {0} is the blocking filter or reason. .5 ends with a colon in both languages so
        // that the reason can follow. .2 and .4 are the unblocked status and its explanation.
        messages.Add("t.bypassio.3", new string[] { "被 {0} 阻断", "Blocked by {0}" });
        messages.Add("t.bypassio.4", new string[] { "该卷上游戏可用直通读取，资源流式加载走最快路径。", "Games on this volume can use bypass reads; streamed assets take the fastest path." });
        messages.Add("t.bypassio.5", new string[] { "过滤驱动阻止 BypassIO，DirectStorage 退回慢路径。原因：", "A filter driver blocks BypassIO, forcing DirectStorage onto the slow path. Reason:" });
        messages.Add("t.memchannel.1", new string[] { "内存通道", "Memory channels" });
        messages.Add("t.memchannel.2", new string[] { "单条 单通道", "single module, single channel" });
        messages.Add("t.memchannel.3", new string[] { "对称 双通道", "matched, dual channel" });
        // In t.memchannel.4, {0} is the dual-channel size and {1} the single-channel flex-zone
        // size, both in GB. For example, 16 and 8 give "asymmetric: 16 GB dual-channel + 8 GB
        // single-channel flex zone". .6 explains the single-module case and .7 the mixed case.
        messages.Add("t.memchannel.4", new string[] { "非对称 {0}GB 双通道 + {1}GB 单通道混合区", "asymmetric: {0} GB dual-channel + {1} GB single-channel flex zone" });
        messages.Add("t.memchannel.5", new string[] { "非对称混合", "asymmetric mix" });
        messages.Add("t.memchannel.6", new string[] { "单通道内存带宽减半，对核显和高帧场景影响明显。加装一条同容量内存能组成双通道。", "Single-channel memory halves bandwidth, which hurts iGPUs and high-FPS scenarios noticeably. Adding a matching module would enable dual channel." });
        messages.Add("t.memchannel.7", new string[] { "混合区数据仅有单通道带宽；这是硬件布局说明，不代表建议换内存。", "Flex-zone data has single-channel bandwidth. This describes the hardware layout, not a memory-upgrade recommendation." });
        // Both presentdevices log texts end with a trailing space so that an error detail can be
        // appended.
        messages.Add("log.presentdevices.1", new string[] { "设备父链读取失败 ", "Device parent chain read failed " });
        messages.Add("log.presentdevices.2", new string[] { "在场设备枚举失败 ", "Present device enumeration failed " });
        }
    }
}
