/*
 * Registers the localized text for run-log messages and the log page: AddLogsMessages puts each
 * key, all under the "log." prefix, into a dictionary that the caller supplies, mapping it to an
 * array of translations. In each array the Chinese text comes first and the English text second.
 * Some entries, mostly the log page labels, also carry a Japanese third element, while most
 * diagnostic lines stop at two. Many values are fragments with leading or trailing spaces, built
 * to be joined with counts, names or return codes into one log line. A few values carry
 * composite-format placeholders instead.
 */
using System.Collections.Generic;

namespace PaviseApp
{
    internal static partial class Lang
    {
        /// <summary>
        /// Adds every entry with Dictionary.Add, so the dictionary must not already hold any of
        /// these keys. A repeated key throws ArgumentException, and every entry after it is never
        /// registered. The method keeps no state of its own; the caller owns the dictionary and
        /// decides when it is filled.
        /// </summary>
        private static void AddLogsMessages(Dictionary<string, string[]> messages)
        {
            // Has only two translations, and both use the three placeholders {0}, {1} and {2},
            // with {2} shown in parentheses as the code. If this is formatted with string.Format,
            // fewer than three arguments throws FormatException.
            messages.Add("log.englishinput.result", new[] { "进入游戏英文切换：{0} · {1}（代码 {2}）", "Game-entry English switch: {0} · {1} (code {2})" });
            // From here to log.export.failed, each entry has three translations: Japanese as the
            // third element after Chinese and English.
            messages.Add("log.latest.session", new[] { "最近一局", "Latest game", "直近の対局" });
            messages.Add("log.category.actions", new[] { "动作日志", "Action log", "動作ログ" });
            messages.Add("log.category.diagnostics", new[] { "诊断日志", "Diagnostic log", "診断ログ" });
            messages.Add("log.actions.hint", new[] { "动作预览 · 双击复制记录 · 导出完整会话", "Action preview · double-click to copy the entry · export the full session", "動作のプレビュー · ダブルクリックで記録をコピー · 対局全体を出力" });
            messages.Add("log.diagnostics.hint", new[] { "诊断预览 · 双击复制原文 · 导出完整原始日志", "Diagnostic preview · double-click to copy · export the full raw log", "診断のプレビュー · ダブルクリックで原文コピー · 元のログ全体を出力" });
            // The \r\n splits the empty-state text into a heading line and a hint line in every
            // language, so the display must allow two lines.
            messages.Add("log.latest.empty", new[] { "暂无对局日志\r\n进入游戏后自动显示最近一局", "No game logs yet\r\nThe latest game appears automatically when you play", "対局の記録はまだありません\r\nゲームを開始すると直近の対局を自動表示します" });
            messages.Add("log.export.file", new[] { "导出文件", "Export file", "ファイル出力" });
            messages.Add("log.export.detail", new[] { "选择位置保存当前完整运行日志", "Choose where to save the complete current runtime log", "現在の実行ログ全体の保存先を選択" });
            messages.Add("log.export.title", new[] { "导出运行日志", "Export runtime log", "実行ログを出力" });
            messages.Add("log.export.actions.title", new[] { "导出当前或最近会话的动作日志", "Export actions for the current or latest session", "現在または直近の対局の動作ログを出力" });
            messages.Add("log.export.diagnostics.title", new[] { "导出完整诊断日志", "Export the complete diagnostic log", "診断ログ全体を出力" });
            messages.Add("log.export.actions.detail", new[] { "从原始日志导出当前或最近会话的完整动作记录，不受页面预览条数限制", "Export all recorded actions for the current or latest session from the source log, beyond the preview limit", "元のログから現在または直近の対局の動作記録を出力します。プレビューの件数制限は適用されません" });
            messages.Add("log.export.diagnostics.detail", new[] { "导出当前完整原始日志，包含其他会话和诊断细节", "Export the complete source log, including other sessions and diagnostic details", "他の対局や診断情報も含め、現在の元ログ全体を出力します" });
            // The saved and failed messages end in a colon (full-width in Chinese and Japanese),
            // so the path or error text is meant to follow directly after them.
            messages.Add("log.export.actions.saved", new[] { "当前或最近会话的完整动作记录已导出：", "All recorded actions for the current or latest session were exported:", "現在または直近の対局の動作記録をすべて出力しました：" });
            messages.Add("log.export.diagnostics.saved", new[] { "完整原始诊断日志已导出：", "The complete raw diagnostic log was exported:", "元の診断ログ全体を出力しました：" });
            // Each translation alternates description and pattern separated by |, the layout a
            // file dialog filter expects. Only the descriptions are translated; the *.log and
            // *.txt patterns must stay identical and keep their order.
            messages.Add("log.export.filter", new[] { "日志文件 (*.log)|*.log|文本文件 (*.txt)|*.txt", "Log files (*.log)|*.log|Text files (*.txt)|*.txt", "ログファイル (*.log)|*.log|テキストファイル (*.txt)|*.txt" });
            messages.Add("log.export.saved", new[] { "日志已导出到：", "Log exported to:", "ログの保存先：" });
            messages.Add("log.export.failed", new[] { "日志导出失败：", "Could not export the log:", "ログを出力できませんでした：" });

            // Ends with a space after "episode" so a number can be appended. The 70% and 10-second
            // figures are fixed text, not placeholders.
            messages.Add("log.adaptive.1", new[] { "自适应压制 CPU 达到70%并持续10秒 已临时扩大后台范围 当前周期第 ", "Adaptive suppression: CPU at or above 70% for 10 seconds; temporarily widened background control. Current-cycle episode " });
            messages.Add("log.adaptive.2", new[] { "智能后台治理：负载恢复并稳定，已恢复常规范围", "Smart background control: load recovered and stayed calm; restored the normal scope" });
            messages.Add("log.adaptive.3", new[] { "智能后台治理：已结束临时扩大范围，升档状态与采样已复位", "Smart background control: temporary wider scope ended; escalation state and sampling reset" });

            messages.Add("log.backdrop.1", new[] { "背景封面 复制图片失败", "Backdrop: copying the image failed" });
            messages.Add("log.backdrop.2", new[] { "背景封面 删除图片失败", "Backdrop: deleting the image failed" });
            messages.Add("log.backdrop.3", new[] { "背景封面 读取图片失败", "Backdrop: reading the image failed" });
            messages.Add("log.backdrop.4", new[] { "背景封面 裁切失败", "Backdrop: fitting the image failed" });

            // The trailing space in both languages, plus the colon in English, leaves room for
            // detail appended by the caller. The confirmed variant below follows the same pattern.
            messages.Add("log.renderer.unconfirmed", new[] { "渲染候选 暂未获得足够证据 仅保护当前候选并低频复查 不改写游戏库 ", "Renderer candidate: evidence not yet sufficient; protecting only this candidate and rechecking at low frequency, without changing the library: " });
            messages.Add("log.renderer.confirmed", new[] { "渲染交接 GPU 证据确认 ", "Renderer handoff confirmed by GPU evidence: " });

            messages.Add("log.maint.1", new[] { "自动维护暂停 写入失败", "Automatic maintenance pause: write failed" });
            messages.Add("log.maint.2", new[] { "自动维护触发配置已写入；已有任务未终止，退局恢复", "Maintenance trigger configuration written; existing tasks are not stopped; restores on match exit" });
            messages.Add("log.maint.3", new[] { "自动维护已写回", "Automatic maintenance written back" });
            messages.Add("log.maint.4", new[] { "自动维护写回失败 记录保留待重试", "Automatic maintenance write-back failed; the record is kept for retry" });

            messages.Add("log.logwrites.off", new[] { "运行日志记录已关闭 后续动作不再写入 重新开启即恢复", "Run log writing turned off; later actions are not recorded. Turn it back on to resume." });
            messages.Add("log.logwrites.on", new[] { "运行日志记录已开启", "Run log writing turned on" });

            messages.Add("log.program.1", new[] { "开机自启任务指向其他程序副本，不经其重新启动，以当前程序继续运行", "The autostart task points to a different copy of the program; not relaunching through it and continuing with the current program" });
            // Used as a pair around a count: this text ends in a space and log.program.3 begins
            // with one, giving for example "...restored " + 3 + " processes".
            messages.Add("log.program.2", new[] { "检测到上次未还原的分级后台控制 已恢复 ", "Detected tiered background control left unrestored from last run; restored " });
            messages.Add("log.program.3", new[] { " 个进程", " processes" });
            // log.program.6 and log.program.7 read as "...found new version " + new version + "
            // current " + running version. Both spaces are part of the values.
            messages.Add("log.program.6", new[] { "启动检查更新 发现新版本 ", "Startup update check found new version " });
            messages.Add("log.program.7", new[] { " 当前 ", " current " });
            messages.Add("log.program.8", new[] { "启动检查更新 已是最新版本 ", "Startup update check: already the latest version " });
            messages.Add("log.program.9", new[] { "启动检查更新失败 ", "Startup update check failed " });
            messages.Add("log.program.10", new[] { "系统通知区域不可用 托盘图标无处显示 已改为直接打开主面板 否则本次启动将没有任何入口", "The system notification area is unavailable and the tray icon has nowhere to appear, so the main panel was opened directly; otherwise this session would have had no entry point at all" });
            // Unlike its numbered neighbours, this key has a Japanese text and ends in a full
            // stop, so it stands as a complete sentence with nothing appended.
            messages.Add("log.program.autostart.traywaiting", new[] { "登录自启已进入后台，通知区域暂未就绪，保持界面隐藏。", "Autostart is running in the background; the notification area is not ready, so the panel stays hidden.", "自動起動はバックグラウンドで動作中。通知領域の準備を待ち、画面は表示しません。" });
            messages.Add("log.program.11", new[] { "系统版本低于运行门槛 已还原历史改动并退出 当前内部版本 ", "The OS version is below the required baseline; historical changes were restored and startup was aborted. Current build " });

            // The four crashguard values alternate text and counts: .1 + restored count + .2, then
            // .3 + pending count + .4. Each joint relies on the spaces kept inside the values.
            messages.Add("log.crashguard.1", new[] { "检测到上次异常退出 按 PID 创建时间 映像名恢复 ", "Detected abnormal exit last time; recovering by PID, creation time and image name: " });
            messages.Add("log.crashguard.2", new[] { " 个进程的已记录状态", " processes' recorded state restored" });
            messages.Add("log.crashguard.3", new[] { "仍有 ", "Still " });
            messages.Add("log.crashguard.4", new[] { " 个提优进程暂时无法恢复 身份快照已保留待下次重试", " boosted processes cannot be recovered yet; identity snapshots kept for the next retry" });

            // Each legacypurge value opens with a space, so it is appended after a preceding piece
            // rather than starting a line.
            messages.Add("log.legacypurge.31", new[] { " 项未能还原 ", " items could not be restored " });
            messages.Add("log.legacypurge.37", new[] { " 先还原 Pavise 改过的全部系统项", " restoring all system items Pavise changed first" });
            messages.Add("log.legacypurge.38", new[] { " 已中止 ", " aborted " });
            messages.Add("log.legacypurge.39", new[] { " 没有删除任何文件", " no files deleted" });
            messages.Add("log.legacypurge.45", new[] { "进程状态记账仍有未能核实的项，恢复记录保留；相关进程退出或重启电脑后可重试。", "Some process state bookkeeping entries could not be verified. Recovery records are retained; retry after the affected processes exit or the PC restarts." });
            messages.Add("log.versionmigrations.41", new[] { "开启", "enabled" });

            // The only placeholder, {0}, receives what is installed. The English text starts in
            // lower case, so it reads as part of a longer sentence.
            messages.Add("log.kernelac.installed", new[] { "内核反作弊（本机已安装 {0}）", "kernel anti-cheat (installed on this machine: {0})" });

            messages.Add("log.atomicfile.1", new[] { "写入失败", "Write failed" });

            // Ends in a space so a reason can follow. log.procnotify.3 does the same, while .2 is
            // complete on its own.
            messages.Add("log.procnotify.1", new[] { "进程事件订阅失败 退回轮询 ", "Process event subscription failed, falling back to polling " });
            messages.Add("log.procnotify.2", new[] { "进程发现快速通道已启用 游戏相关进程免除送达与合并等待", "Process discovery fast path enabled; game-related processes skip delivery and merge waits" });
            messages.Add("log.procnotify.3", new[] { "进程发现快速通道不可用 沿用常规路径 ", "Process discovery fast path unavailable, staying on the regular path " });

            // The psrunner values begin with a space, so each follows some prefix. psrunner.2 ends
            // in "exit " for the exit code to follow.
            messages.Add("log.psrunner.1", new[] { " PowerShell 执行超时 ", " PowerShell execution timed out " });
            messages.Add("log.psrunner.2", new[] { " PowerShell 执行失败 exit ", " PowerShell execution failed, exit " });
            messages.Add("log.psrunner.3", new[] { " 无法执行 PowerShell ", " could not run PowerShell " });

            messages.Add("log.settings.2", new[] { "设置写入失败 ", "Settings write failed " });

            messages.Add("log.taskhelper.1", new[] { "开机自启任务读取失败 本次不修改", "Startup task read failed, not modified this time" });
            messages.Add("log.taskhelper.2", new[] { "开机自启任务迁移已跳过 当前程序位于临时或易失目录 ", "Startup task migration skipped, the program is in a temporary or volatile directory " });
            messages.Add("log.taskhelper.3", new[] { " 文件可能被清理导致自启失效 请把程序移到固定目录后再启动", " files there may be cleaned up and break autostart, move the program to a permanent directory and launch again" });
            // Messages ending in "rc=" expect the schtasks return code appended with no space
            // between them.
            messages.Add("log.taskhelper.8", new[] { "开机自启任务迁移失败 需要在设置页重新开一次自启 schtasks rc=", "Startup task migration failed; re-enable autostart on the settings page. schtasks rc=" });
            messages.Add("log.taskhelper.9", new[] { "开机自启任务参数刷新失败 需要在设置页重新开一次自启 schtasks rc=", "Startup task argument refresh failed; re-enable autostart on the settings page. schtasks rc=" });
            messages.Add("log.taskhelper.10", new[] { "开机自启任务缺少电池或运行时限保护设置 重建任务补齐", "Startup task missing battery or execution-time-limit protections, task rebuilt to add them" });
            // Both .11 and .13 report the same failed repair. .11 says retries have stopped, and
            // .13 says the repair will be retried at the next launch.
            messages.Add("log.taskhelper.11", new[] { "开机自启任务的电池与运行时限设置补不上 已停止重试 自启本身照常有效 schtasks rc=", "Could not add the battery and execution-time-limit settings to the startup task; retries stopped. Autostart itself still works. schtasks rc=" });
            messages.Add("log.taskhelper.13", new[] { "开机自启任务的电池与运行时限设置补齐失败 下次启动再试 schtasks rc=", "Failed to add the battery and execution-time-limit settings to the startup task; will retry at next launch. schtasks rc=" });

            // log.updatechecker.5 and .6 frame a route count, for example "Update check " + 2 + "
            // routes all failed". .7 and .8 frame a route and its remote value in the same way.
            messages.Add("log.updatechecker.5", new[] { "检查更新 ", "Update check " });
            messages.Add("log.updatechecker.6", new[] { " 条线路全部失败" , " routes all failed" });
            messages.Add("log.updatechecker.7", new[] { "检查更新 线路 ", "Update check route " });
            messages.Add("log.updatechecker.8", new[] { " 远端 ", " remote " });

            // .6 and .7 frame two values, the window value and then the scale value. .11 takes a
            // single value after its trailing space.
            messages.Add("log.panelform.6", new[] { "界面随窗口缩放 窗口 ", "UI scaled to window " });
            messages.Add("log.panelform.7", new[] { " 缩放 ", " scale " });
            messages.Add("log.panelform.11", new[] { "界面 DPI 变化 ", "UI DPI changed to " });
            // The appended theme name comes from log.panelform.9 or .10, which are bare words
            // without surrounding spaces.
            messages.Add("log.panelform.8", new[] { "界面主题切换 ", "UI theme switched to " });
            messages.Add("log.panelform.9", new[] { "亮色", "Light" });
            messages.Add("log.panelform.10", new[] { "暗色", "Dark" });
            // Ends with "row " so the row index can follow.
            messages.Add("log.techlistbox.1", new[] { "列表行绘制异常 已用底色顶替 行 ", "List row draw error, filled with background color instead, row " });

            messages.Add("log.panelformauditpage.1", new[] { "体检修复项已还原 重新体检核对", "Checkup fix item restored, run checkup again to verify" });
            messages.Add("log.panelformauditpage.2", new[] { "体检修复项已执行 重新体检核对", "Checkup fix item applied, run checkup again to verify" });
            // .3 and .4 wrap the number of applied fixes, for example "...applied " + 2 + "
            // item(s)...". .5 is a complete message that carries no count.
            messages.Add("log.panelformauditpage.3", new[] { "体检一键修复 已执行 ", "Checkup one-click fix: applied " });
            messages.Add("log.panelformauditpage.4", new[] { " 项 重新体检核对", " item(s), run checkup again to verify" });
            messages.Add("log.panelformauditpage.5", new[] { "体检一键修复 无待修项", "Checkup one-click fix: nothing to fix" });

            messages.Add("log.panelformlogpage.1", new[] { "运行日志已手动清除", "Run log manually cleared" });

            // A freed amount follows .1, and a count of skipped files comes before .2. Both values
            // are added by the caller, and the spaces inside the values separate them.
            messages.Add("log.panelformsettingspage.1", new[] { "着色器缓存清理 释放 ", "Shader cache cleanup: freed " });
            messages.Add("log.panelformsettingspage.2", new[] { " 个文件被占用已跳过", " file(s) in use skipped" });
        }
    }
}
