/*
 * Fills the shared message table with the text for the settings area, the release-notes dialog,
 * reset and uninstall, per-game tuning options, appearance, the about page and the contact and
 * donation panels. Each entry maps a dotted key to an array of translations of one message. In
 * every entry the first string is Chinese and the second English. Some entries add a third,
 * Japanese string. The method is private to the partial class Lang, so only Lang's own code can
 * call it, passing the dictionary it builds its lookups from.
 */
using System;
using System.Collections.Generic;

namespace PaviseApp {
    internal static partial class Lang {

        /// <summary>
        /// Dictionary.Add throws ArgumentException when a key is already present. A key repeated
        /// here, or already added by another part of Lang before this runs, stops the fill at that
        /// line. New keys must be unique across all parts. The arrays are not all the same length:
        /// most stop at English, and the ones with a Japanese third string sit among them with no
        /// other marker.
        /// </summary>
        private static void AddSettingsMessages(Dictionary<string, string[]> messages) {
            // The "set.gfx.*" and "set.intel.*" keys share the "set." prefix with the general
            // settings keys below. Keys are grouped only by naming, and nothing here enforces any
            // grouping.
            messages.Add("set.gfx.commononly", new[] { "厂商驱动接口不可用；通用页仍可管理 Windows 应用显卡偏好。", "Vendor driver APIs are unavailable. Windows app GPU preferences remain available on the Common tab." });
            messages.Add("set.intel.none", new[] { "未检测到可用的 Intel 图形控制库。请安装适用的 Intel 显卡驱动。", "No supported Intel Graphics Control Library was found. Install the appropriate Intel graphics driver." });
            messages.Add("set.apppref", new[] { "应用显卡偏好", "Application GPU preferences" });
            // The "notes.*" group carries three strings except "notes.close", which has only
            // Chinese and English. Adding a language means checking each entry, not just each
            // group.
            messages.Add("notes.title", new[] { "更新说明", "Release Notes", "更新履歴" });
            // {0} is a composite-format item for the installed version. Passing the text through
            // string.Format with no argument throws FormatException, and showing it unformatted
            // leaves the braces visible. With "2.0" the English entry reads "Currently installed
            // version 2.0".
            messages.Add("notes.sub", new[] { "当前安装版本 {0}", "Currently installed version {0}", "インストール済みのバージョン {0}" });
            messages.Add("notes.open", new[] { "更新说明", "Release notes", "更新履歴" });
            messages.Add("notes.online", new[] { "官网更新日志", "Online release notes", "公式の更新履歴" });
            messages.Add("notes.close", new[] { "关闭", "Close" });
            // The reset description and "wipe.confirm" list the same kept and cleared items in
            // both languages. Changing what reset keeps or clears means editing both entries, and
            // both translations of each, so they still agree.
            messages.Add("set.reset.desc", new[] { "清空设置、游戏库、白名单、忽略记录和日志后重新打开。保留程序、自启选择、系统环境开关与恢复记录。", "Clear preferences, library, whitelist, ignored games and logs, then reopen. Keep the app, startup choice, environment switches and recovery records." });
            messages.Add("set.uninstall.desc", new[] { "尝试还原 Pavise 的改动，清理自启与数据，退出后删除当前程序和托管启动副本。", "Attempt to restore Pavise changes, clear startup and data, then delete this executable and managed startup copies after exit." });
            // The \r\n pairs split the prompt into three paragraphs separated by blank lines: the
            // question, what is cleared, and what is kept. Any translation added later needs the
            // same breaks to keep that layout.
            messages.Add("wipe.confirm", new[] { "重置软件？\r\n\r\n游戏库、白名单、忽略记录、设置和日志将清空，完成后自动重新打开。\r\n\r\n保留程序、自启选择、系统环境开关和恢复记录。", "Reset the app?\r\n\r\nClear the library, whitelist, ignored games, preferences and logs, then reopen automatically.\r\n\r\nKeep the app, startup choice, environment switches and recovery records." });
            messages.Add("wipe.ingame", new[] { "对局进行中，请先退出游戏再重置软件。", "A match is in progress. Exit the game before resetting the app." });
            messages.Add("wipe.done", new[] { "软件数据已重置，将重新打开。", "App data has been reset. Reopening the app." });
            // {0} takes the reason the reset stopped. The rest of the text assumes the state the
            // "wipe.*fail" phase messages describe: recovery records kept and unfinished items
            // skipped.
            messages.Add("wipe.failed", new[] { "重置未全部完成：{0}\r\n\r\n未能清理的项目已跳过，恢复记录保留。后台已停止时会重新打开，可关闭占用程序后再试。", "Reset was incomplete: {0}\r\n\r\nUnavailable items were skipped; recovery records are retained. The app reopens once its background tasks have stopped. Close programs holding the files and retry." });
            // The "wipe.progress.stop" and "data.operation.*" strings describe a stop phase that
            // runs before cleanup, the same phase "wipe.stopfail" reports on.
            messages.Add("wipe.progress.stop", new[] { "正在停止后台并完成运行收尾", "Stopping background tasks and finishing pending work" });
            messages.Add("wipe.restartfail", new[] { "重置已处理，但重新打开失败，请手动启动 Pavise。", "Reset has finished, but reopening failed. Start Pavise manually." });
            messages.Add("data.operation.title", new[] { "正在处理", "Processing" });
            messages.Add("data.operation.note", new[] { "正在显示实际处理阶段，请稍候。", "The current processing phase is shown above. Please wait." });
            // The three phase messages, stop, data path and cleanup, each say how far the reset
            // got. Two of them state that cleanup never started, so the order of phases is part of
            // what the text promises.
            messages.Add("wipe.stopfail", new[] { "停止阶段：后台任务尚未确认退出，未开始清理，恢复记录已保留。", "Stop phase: background tasks have not confirmed exit. Cleanup was not started; recovery records are retained." });
            messages.Add("wipe.pathfail", new[] { "数据阶段：数据目录无效，未开始清理。", "Data phase: invalid data directory; cleanup was not started." });
            messages.Add("wipe.cleanupfail", new[] { "清理阶段发生异常，未完成重置；请保留剩余配置。", "Cleanup encountered an error. Reset is incomplete; keep remaining configuration." });
            // Like "wipe.confirm", this prompt uses \r\n\r\n between paragraphs. Its promise that
            // pending recovery records are kept matches "uninstall.partial" and
            // "uninstall.failed", so the three should change together.
            messages.Add("uninstall.confirm", new[] { "卸载 Pavise？\r\n\r\n尝试还原记录中的系统改动，清理自启、游戏库、设置和日志。退出后自动删除当前程序与托管启动副本。\r\n\r\n失败项目跳过，未完成的恢复记录保留。", "Uninstall Pavise?\r\n\r\nAttempt to restore recorded system changes and clear startup, library, preferences and logs. After exit, delete this executable and managed startup copies automatically.\r\n\r\nSkip failed items and retain pending recovery records." });
            messages.Add("uninstall.ingame", new[] { "对局进行中 请先退出游戏再卸载", "A match is in progress. Exit the game before uninstalling." });
            messages.Add("uninstall.done", new[] { "还原与数据清理已完成。", "Restoration and data cleanup are complete." });
            // {0} is a count of skipped items with no plural handling. The English reads "1
            // unfinished items were skipped" when the count is 1.
            messages.Add("uninstall.partial", new[] { "已完成可执行的卸载清理，跳过 {0} 个未完成项目。未完成的恢复记录已保留。", "Available uninstall work is complete; {0} unfinished items were skipped. Pending recovery records are retained." });
            messages.Add("uninstall.selfdelete", new[] { "关闭此提示后退出，本体与托管启动副本将自动删除。", "Close this message to exit. This executable and managed startup copies will be deleted automatically." });
            // {0} takes the reason deletion could not be scheduled. "uninstall.taskfail" uses the
            // same slot for the startup-task failure reason.
            messages.Add("uninstall.manualdelete", new[] { "未能安排本体删除，请退出后手动删除程序。原因：{0}", "Executable deletion could not be scheduled. Delete the app manually after exit. Reason: {0}" });
            // The text states that data and recovery records are kept and the app will exit, so it
            // fits only the case where shutdown was not confirmed before cleanup.
            messages.Add("uninstall.failed", new[] { "卸载未开始清理：{0}\r\n\r\n后台尚未确认停止，数据和恢复记录保留。程序将退出。", "Uninstall cleanup did not start: {0}\r\n\r\nBackground shutdown was not confirmed. Data and recovery records are retained. The app will exit." });
            messages.Add("uninstall.taskfail", new[] { "开机任务未能删除或确认：{0}", "Could not remove or verify the startup task: {0}" });
            // The "cfg.group.*" keys name five section headings, and "cfg.mode" labels the
            // run-mode choice inside the first of them.
            messages.Add("cfg.back", new[] { "返回游戏库", "Back to game library" });
            messages.Add("cfg.group.mode", new[] { "模式", "Mode" });
            messages.Add("cfg.group.bg", new[] { "后台压制", "Background suppression" });
            messages.Add("cfg.group.mempower", new[] { "内存与电源", "Memory & power" });
            messages.Add("cfg.group.env", new[] { "系统环境", "System environment" });
            messages.Add("cfg.group.gpu", new[] { "显卡", "GPU" });
            messages.Add("cfg.mode", new[] { "运行模式", "Run mode" });
            messages.Add("set.awake", new[] { "对局期间阻止息屏与睡眠", "Block display-off and sleep during matches" });
            messages.Add("set.memcompress", new[] { "内存压缩设置", "Memory compression settings" });
            messages.Add("set.light", new[] { "亮色模式", "Light mode" });
            messages.Add("set.light.n", new[] { "切换为浅色界面，立即生效，默认为暗色。", "Switches to the light UI. Takes effect immediately; dark is the default." });
            messages.Add("set.scale", new[] { "界面缩放", "Interface scale" });
            // The scale range gives nine fixed steps: (300 − 100) / 25 + 1 = 9, that is 100, 125,
            // 150 and so on up to 300 percent, plus the "Follow Windows" choice from
            // "set.scale.windows".
            messages.Add("set.scale.n", new[] { "默认跟随 Windows 显示缩放；也可选择 100%–300%，每档 25%。屏幕空间不足时会自动适配。", "Follows Windows display scaling by default; choose 100%–300% in 25% steps. The app fits the available screen space when needed." });
            messages.Add("set.scale.windows", new[] { "跟随 Windows", "Follow Windows" });
            messages.Add("set.scale.fail", new[] { "界面缩放保存失败，已保留原设置。", "Could not save interface scaling. The previous setting was retained." });
            // The "backdrop.dim.*" keys form an ordered scale: off, then 1, 2 and 3 for light,
            // medium and heavy.
            messages.Add("backdrop.title", new[] { "背景封面", "Backdrop image" });
            messages.Add("backdrop.dim", new[] { "封面浓度", "Backdrop strength" });
            messages.Add("backdrop.dim.off", new[] { "关闭", "Off" });
            messages.Add("backdrop.dim.1", new[] { "淡", "Light" });
            messages.Add("backdrop.dim.2", new[] { "中", "Medium" });
            messages.Add("backdrop.dim.3", new[] { "浓", "Heavy" });
            // {0} is the current strength text. If it were filled with the English
            // "backdrop.dim.2" entry, the line would read "Enabled · Current strength: Medium".
            messages.Add("backdrop.status.on", new[] { "已启用 · 当前浓度：{0}", "Enabled · Current strength: {0}" });
            messages.Add("backdrop.status.off", new[] { "未设置背景图片，界面使用默认纯色背景。", "No image selected; the default solid background is in use." });
            // The English preview placeholder is all capitals while the Chinese cannot be, so the
            // two entries look different by design of the text itself.
            messages.Add("backdrop.preview.empty", new[] { "暂无封面", "NO BACKDROP" });
            messages.Add("backdrop.pick", new[] { "选择背景封面", "Choose a backdrop image" });
            messages.Add("backdrop.filter", new[] { "图片文件", "Image files" });
            messages.Add("theme.hint", new[] { "为各模式设置强调色；「默认」恢复内置配色。", "Set an accent color per mode; Default restores the built-in palette." });
            // Keys ending in ".n" hold the explanatory note under the option with the same stem,
            // here "set.nvmax". Other suffixes such as ".none", ".old", ".nogpu" or ".na" hold the
            // reason an option is unavailable.
            messages.Add("set.nvmax", new[] { "NVIDIA 电源模式 最高性能优先", "NVIDIA power mode: prefer maximum performance" });
            messages.Add("set.nvmax.n", new[] { "保持 GPU 高性能状态；功耗、温度上升，散热不足可能降频。", "Keeps the GPU in its high-performance state. Raises power and heat; weak cooling may throttle." });
            messages.Add("set.nv.none", new[] { "未检测到 NVIDIA 驱动，本项停用", "No NVIDIA driver detected; this item is disabled" });
            messages.Add("site.entry", new[] { "访问官网", "Visit website", "公式サイト" });
            // {0} is a version number written after a literal "v", so the argument should not
            // include its own "v". With "3.1" the English reads "v3.1 · What's new".
            messages.Add("site.update.available", new[] { "v{0} · 查看更新", "v{0} · What's new", "v{0} · 更新内容" });
            messages.Add("site.download", new[] { "官网下载", "Website download", "公式サイトで入手" });
            // The "site.about.*" keys carry three strings each. "site.about.found" puts the found
            // version into {0} after the same literal "v" used above.
            messages.Add("site.about.originalSub", new[] { "项目身份、版本状态与官方网站", "Project identity, version status, and official website", "プロジェクト情報・バージョン・公式サイト" });
            messages.Add("site.about.source", new[] { "更新来源", "UPDATE SOURCE", "更新元" });
            messages.Add("site.about.wait", new[] { "尚未检查", "Not checked yet", "未確認" });
            messages.Add("site.about.latest", new[] { "已是最新版本", "Up to date", "最新バージョン" });
            messages.Add("site.about.found", new[] { "发现 v{0}", "v{0} available", "v{0} を利用可能" });
            messages.Add("donate.entry", new[] { "捐赠", "Donate", "寄付" });
            messages.Add("donate.loading", new[] { "二维码加载中…", "Loading QR code…", "QR コードを読み込み中…" });
            messages.Add("donate.title", new[] { "请作者喝一杯奶茶", "Buy the author a milk tea", "作者にミルクティーを一杯" });
            // The Japanese body is longer than the others: it adds that the app is free of charge
            // and works the same without a donation. The three are not line-for-line translations.
            messages.Add("donate.body", new[] { "Pavise 免费使用。愿意支持作者，可用微信扫码捐赠，金额随意。", "Pavise is free. To support the author, scan with WeChat and donate any amount.", "Pavise は無料で、料金は一切いただきません。気に入ったら WeChat でスキャンして作者にミルクティーを一杯。金額は自由で、寄付しなくても同じように使えます。" });
            messages.Add("donate.hint", new[] { "微信扫一扫", "Scan with WeChat", "WeChat でスキャン" });
            messages.Add("donate.failed", new[] { "二维码加载失败，请检查网络后重试。", "Could not load the QR code. Check your connection and try again.", "QR コードを読み込めませんでした。ネットワークを確認して再試行してください。" });
            messages.Add("set.nvll", new[] { "NVIDIA 低延迟", "NVIDIA low latency" });
            messages.Add("set.nvll.n", new[] { "限制预渲染队列。仅 DX9/DX11；DX12/Vulkan 自管，Reflex 优先。", "Limits the pre-render queue. DX9/DX11 only; DX12/Vulkan self-manage, and Reflex takes priority." });
            messages.Add("set.nvsmooth", new[] { "NVIDIA Smooth Motion 驱动插帧", "NVIDIA Smooth Motion driver frame generation" });
            messages.Add("set.nvsmooth.n", new[] { "AI 插帧近翻倍显示帧率，但增加延迟。适合 60+ FPS 单机，不建议竞技游戏。", "AI frame generation nearly doubles displayed FPS but adds latency. Best for 60+ FPS single-player; avoid competitive play." });
            // The "set.nvsmooth.*" keys give one reason each for an unavailable option: GPU
            // series, driver age and a driver without the setting. Only "set.nvsmooth.unavailable"
            // has a Japanese string.
            messages.Add("set.nvsmooth.nogpu", new[] { "需要 RTX 40 或 50 系显卡，本机显卡不支持驱动插帧", "Requires an RTX 40 or 50 series GPU; this machine's GPU does not support driver frame generation" });
            // Here the minimum driver version comes in through {0}. By contrast, "set.nvdlss.old"
            // below writes its version into both strings, so changing that threshold means editing
            // the text itself.
            messages.Add("set.nvsmooth.old", new[] { "驱动版本过低，需要 {0} 以上，升级后可用", "Driver too old; requires {0} or later, available after upgrading" });
            messages.Add("set.nvsmooth.unavailable", new[] { "当前驱动未提供 Smooth Motion 设置，本项不可用", "The current driver does not expose Smooth Motion; this item is unavailable.", "現在のドライバーは Smooth Motion 設定を提供していないため、利用できません。" });
            messages.Add("set.nvshader", new[] { "NVIDIA 着色器缓存无上限", "NVIDIA shader cache without size limit" });
            messages.Add("set.nvshader.n", new[] { "取消该游戏的着色器缓存上限，减少重复编译卡顿；会占用更多磁盘空间。", "Removes this game's shader-cache cap to reduce recompilation stutter, at the cost of more disk space." });
            messages.Add("set.nvdlss", new[] { "DLSS 换新算法", "DLSS model swap-in" });
            messages.Add("set.nvdlss.n", new[] { "以驱动最新版替换 DLSS 模型；花屏或无法启动时关闭。", "Overrides the DLSS model with the latest driver version; disable if rendering or launch breaks." });
            // The version 566.14 appears literally in both languages, and nothing here ties it to
            // any check.
            messages.Add("set.nvdlss.old", new[] { "驱动版本过低，需要 566.14 以上，升级后可用", "Driver too old; requires 566.14 or later, available after upgrading" });
            messages.Add("set.nvdlss.nogpu", new[] { "仅 RTX 显卡支持 DLSS，本机不可用。", "DLSS requires an RTX GPU and is unavailable here." });
            messages.Add("set.nvrebar", new[] { "ReBAR 强制开启", "Force ReBAR on" });
            messages.Add("set.nvrebar.n", new[] { "强制 ReBAR。可能增帧、掉帧或花屏；需 BIOS 开启，逐游戏测试。", "Forces ReBAR. It may help, hurt, or glitch; BIOS support is required. Test per game." });
            // {0} in both ReBAR detection strings is the window value. The on and off variants
            // differ only in the added BIOS requirement.
            messages.Add("set.nvrebar.det.on", new[] { "本机已开启，窗口 {0}", "Enabled on this machine, window {0}" });
            messages.Add("set.nvrebar.det.off", new[] { "本机未开启，窗口 {0}，需在 BIOS 中开启后才有效", "Not enabled on this machine, window {0}; must be enabled in the BIOS to take effect" });
            // Both array elements are the same English text, so the Chinese interface also shows
            // this option in English.
            messages.Add("set.amdsam", new[] { "AMD Smart Access Memory", "AMD Smart Access Memory" });
            messages.Add("set.nvvrr", new[] { "G-SYNC 补齐窗口模式", "G-SYNC in windowed mode" });
            messages.Add("set.nvvrr.n", new[] { "对局中启用窗口 G-SYNC 和游戏可变刷新率，退局恢复。部分屏幕可能闪烁。", "Enables windowed G-SYNC and game variable refresh during play; restores at game end. Some displays may flicker." });
            messages.Add("set.nvvrr.na", new[] { "本机 G-SYNC 未开启或已含窗口模式，这一项没有可补的内容", "G-SYNC is off or already covers windowed mode on this machine, so there is nothing to add" });
            messages.Add("set.intel.endurance", new[] { "对局关闭 Endurance Gaming", "Turn off Endurance Gaming during play" });
            messages.Add("set.intel.endurance.n", new[] { "对局中关闭 Intel 电池节能帧率上限，退局恢复；会缩短续航。", "Disables Intel's battery-saving frame cap during play and restores it at game end. Reduces battery life." });
            messages.Add("set.intel.endurance.desktop", new[] { "本机没有电池，Endurance Gaming 在此不起作用", "This machine has no battery, so Endurance Gaming has no effect here" });
            messages.Add("set.dvr", new[] { "关闭 Game DVR 与 Xbox 后台录制", "Disable Game DVR and Xbox background recording" });
            messages.Add("set.logwrites", new[] { "记录运行日志", "Write the run log", "実行ログを記録" });
            messages.Add("set.autostart", new[] { "开机自启", "Launch at startup" });
            // This entry has a Japanese string while "set.autostart", its label, does not.
            messages.Add("set.autostart.n", new[] { "管理员任务后台启动，不弹界面；原 EXE 改名不影响自启。", "Starts silently via an admin task; renaming the original EXE keeps autostart working.", "管理者タスクで画面を表示せず起動。元の EXE を改名しても自動起動できます。" });
            messages.Add("set.autohide", new[] { "检测到游戏后自动收起窗口", "Auto-hide window when a game is detected" });
            // The 10-second delay and the once-per-match rule are written into the text only. If
            // the behaviour changes, both translations must be edited by hand.
            messages.Add("set.autohide.n", new[] { "检测到游戏 10 秒后收回托盘；每局仅一次。", "Hides to tray 10 seconds after game detection, once per match." });
            messages.Add("set.tab.app.h", new[] { "管理方式、启动与语言", "Control mode, startup and language" });
            messages.Add("set.tab.maint.h", new[] { "清除配置与着色器缓存", "Reset configuration and shader cache" });
            messages.Add("set.tab.appearance.h", new[] { "主题色 封面 特效", "Theme color, backdrop, effects" });
            messages.Add("set.lowlatency", new[] { "游戏低延迟", "Game low latency" });
            // Only this entry in the "set.lowlatency" pair reports a save failure.
            // "set.scale.fail" and "set.exitgrace.fail" follow the same pattern of saying the
            // previous value was kept.
            messages.Add("set.lowlatency.savefail", new[] { "未能保存游戏低延迟设置，请重试。", "Could not save the game low latency preference. Please try again." });
            messages.Add("set.hint", new[] { "管理方式、外观与日常偏好。", "Control mode, appearance and everyday preferences." });
            messages.Add("set.amd.nosup", new[] { "本机 GPU 或驱动版本不支持该功能，本项停用", "This machine's GPU or driver version does not support this feature; this option is disabled" });
            messages.Add("contact.title", new[] { "反馈与交流", "Feedback & Community" });
            messages.Add("contact.sub", new[] { "反馈问题、提出建议或交流使用。", "Report issues, suggest features or discuss usage." });
            // The contact group labels groups one to three as full and leaves four and five open.
            // These labels are fixed text, so changing which groups are full means editing the
            // strings.
            messages.Add("contact.qq", new[] { "QQ 一群 已满", "QQ Group 1 full" });
            messages.Add("contact.qq2", new[] { "QQ 二群 已满", "QQ Group 2 full" });
            messages.Add("contact.qq3", new[] { "QQ 三群 已满", "QQ Group 3 full" });
            messages.Add("contact.qq4", new[] { "QQ 四群", "QQ Group 4" });
            messages.Add("contact.qq5", new[] { "QQ 五群", "QQ Group 5" });
            messages.Add("contact.douyin", new[] { "作者抖音号 功能需求和 BUG 反馈", "Author's Douyin, for feature requests and bug reports" });
            messages.Add("contact.open", new[] { "打开", "Open" });
            messages.Add("contact.update", new[] { "版本更新", "Updates" });
            messages.Add("contact.copy", new[] { "复制", "Copy" });
            messages.Add("contact.copied", new[] { "已复制", "Copied" });
            messages.Add("contact.copyfail", new[] { "复制失败", "Copy failed" });
            // The three strings state the same licence terms with different wording. The Japanese
            // says the terms rest on GPLv3.
            messages.Add("contact.free.n", new[] { "GPLv3 允许商用及再分发。官方版本在官网免费提供，捐赠自愿。", "GPLv3 permits commercial use and redistribution. Official downloads are free; donations are optional.", "GPLv3 に基づく商用利用・再配布が可能です。公式版は無料、寄付は任意です。" });
            messages.Add("contact.close", new[] { "关闭", "Close" });
            // Two format items: {0} and {1} fill the first two slots after the app name. A call
            // must pass both arguments, or string.Format throws FormatException.
            messages.Add("set.about", new[] { "Pavise {0} {1} 本地配置与用户白名单", "Pavise {0} {1} local settings and user whitelist" });
            messages.Add("set.hags", new[] { "GPU 硬件加速调度 HAGS", "GPU hardware-accelerated scheduling HAGS" });
            messages.Add("set.timertick", new[] { "计时器恒定节拍", "Constant timer tick" });
            messages.Add("set.gtimer", new[] { "全局计时器分辨率", "Global timer resolution" });
            messages.Add("set.shader.n", new[] { "驱动更新后花屏或卡顿时清理。之后各游戏首次启动会重新编译并更卡。", "Clear after driver-update corruption or stutter. Each game's next launch recompiles and may stutter more." });
            messages.Add("about.desc", new[] { "开源 Windows 游戏运行时资源编排器", "Open-source Windows game runtime orchestrator", "オープンソースの Windows ゲーム実行時リソース管理ツール" });
            messages.Add("about.author", new[] { "作者", "Author" });
            messages.Add("about.douyin", new[] { "抖音", "Douyin" });
            messages.Add("about.repo", new[] { "开源仓库地址", "Source repository", "ソースリポジトリ" });
            messages.Add("about.lic", new[] { "许可协议", "License" });
            // All three elements are the same text, including the trailing arrow, so the licence
            // value reads identically in every language.
            messages.Add("about.lic.value", new[] { "GPL-3.0-only ↗", "GPL-3.0-only ↗", "GPL-3.0-only ↗" });
            messages.Add("about.free", new[] { "永久免费", "Free forever", "永久無料" });
            messages.Add("about.refund.hint", new[] { "Pavise 永久免费。如您通过任何渠道付费购买本软件，请向卖家或交易平台申请退款。", "Pavise is free forever. If you paid for it through any channel, request a refund from the seller or purchase platform.", "Pavise は永久無料です。有料で購入された場合は、販売者または購入先のプラットフォームに返金を申請してください。" });
            messages.Add("about.contact.hint", new[] { "Bug、建议和使用问题可通过抖音私信反馈。", "Report bugs, suggestions, or usage issues via Douyin direct message." });
            messages.Add("set.amd.none", new[] { "未检测到 AMD 显卡驱动，本项停用", "No AMD GPU driver detected; this option is disabled" });
            messages.Add("set.amdafmf", new[] { "AMD 流体运动帧 驱动插帧", "AMD Fluid Motion Frames driver frame generation" });
            messages.Add("set.amdafmf.n", new[] { "驱动插帧提高显示帧率，但会增加延迟和画面瑕疵。建议基础帧率 60 以上的单机游戏使用；支持 DX11、DX12、Vulkan、OpenGL，退局恢复。", "Driver frame generation raises displayed FPS but adds latency and artifacts. Best for single-player games above 60 base FPS. Supports DX11, DX12, Vulkan and OpenGL; restores at game end." });
            messages.Add("set.amdalag", new[] { "AMD Anti-Lag 低延迟", "AMD Anti-Lag low latency" });
            messages.Add("set.rsr", new[] { "RSR 驱动级升格", "RSR driver-level upscaling" });
            messages.Add("set.rsr.n", new[] { "游戏内降低分辨率，由驱动放大回原生分辨率，以画质换帧率。1080p 屏幕模糊更明显；对局开启，退局恢复。", "Lower the in-game resolution for driver upscaling to native, trading image quality for FPS. Blur is more noticeable at 1080p. Enabled during play; restores at game end." });
            messages.Add("set.lang", new[] { "界面语言", "Language" });
            // "set.exitgrace.seconds" formats the chosen value. With 8 as {0} it gives "8 秒" and
            // "8 s", and the note under it describes 8 as the default.
            messages.Add("set.exitgrace", new[] { "退局确认等待时间", "Game exit confirmation delay" });
            messages.Add("set.exitgrace.seconds", new[] { "{0} 秒", "{0} s" });
            // The note spells out how 0 behaves and says background suppression is released before
            // the wait. That makes the text a statement of the exit order, and it must be updated
            // if that order changes.
            messages.Add("set.exitgrace.n", new[] { "默认 8 秒，修改立即生效。0 秒即刻退局，可能误判进程交接；后台压制先解除，不受等待时间影响。", "Default: 8 s; applies immediately. 0 s ends the session at once and may misread process handoffs. Background suppression is released before the wait." });
            messages.Add("set.exitgrace.fail", new[] { "退局等待时间保存失败，已保留原设置。", "Could not save the exit delay. The previous setting was retained." });
            messages.Add("set.lang.n", new[] { "选择语言后立即生效 界面与新产生的日志提示一并切换", "Select a language to apply it immediately; the UI and newly written log messages switch together." });
            // Both elements of each language-name entry are the same, so each language is always
            // listed in its own script whatever the current interface language is.
            messages.Add("lang.zh", new[] { "中文", "中文" });
            messages.Add("lang.en", new[] { "English", "English" });
        }
    }
}
