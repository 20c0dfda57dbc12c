/*
 * Fills a caller-supplied string table with the text for tuning, graphics, timer, network,
 * anti-cheat and recovery features, each under a dotted key. A single method appends one entry per
 * key. Each value is a string array: the first slot holds Chinese, the second English, and some
 * entries have a third slot in Japanese. Nothing is read, looked up or removed here, so how a
 * language picks a slot is up to whoever reads the table. Many values are composite-format
 * templates with numbered placeholders. Others are fragments meant to be joined around runtime
 * values, so their spaces and punctuation are part of the text.
 */
using System.Collections.Generic;

namespace PaviseApp {
  internal static partial class Lang {
    /// <summary>
    /// Mutates the passed dictionary in place, and that dictionary is the only state it touches.
    /// The order of the Add calls has no effect on lookups, but it does matter on failure.
    /// Dictionary.Add throws ArgumentException when the key is already present, so a key repeated
    /// here, or already added to the same instance by other code, stops the method at that call
    /// with every earlier entry left in place. A null dictionary fails on the very first Add with
    /// NullReferenceException.
    /// </summary>
    private static void AddPerformanceMessages(Dictionary<string, string[]> messages) {
      // Most values are two-element arrays with no third slot, and this one is typical. Indexing
      // position 2 on an entry like this throws IndexOutOfRangeException. Any reader that wants
      // the Japanese slot must check Length and choose a fallback itself.
      messages.Add("tuning.intro.title", new string[] { "调优面板使用提示", "Welcome to Tuning" });
      // Paragraphs are separated by "\n\n" here, while several later entries use "\r\n\r\n". Both
      // translations keep the same three-paragraph shape, so a fixed-height text area sized for
      // one language meets the same structure in the other.
      messages.Add("tuning.intro.body", new string[] { "不熟悉这里的选项？可以点击右上角「一键配置」，也可以保持默认，不调整也没关系。\n\nPavise 的核心功能会在游戏调度中按配置自动运行，包括对局中的资源编排与后台治理，无需在这里逐项设置。\n\n这里只是苍蝇再小也是肉，按需选择即可。", "Not sure what these options do? Use One-click setup in the top-right corner, or leave the defaults as they are. There is no need to adjust them.\n\nPavise's core features run automatically during game scheduling according to your configuration, including resource orchestration and background governance during matches. You do not need to configure them one by one here.\n\nThese are just small extras; every little bit counts. Choose what suits you." });
      messages.Add("tuning.intro.accept", new string[] { "知道了", "Got it" });
      // {0} is a composite-format placeholder for the remaining seconds. string.Format with 5
      // gives "Got it (5s)" and "知道了（5 秒）". Showing the raw text without formatting leaves a
      // literal "{0}" on screen. This is the counting form of tuning.intro.accept, which has no
      // placeholder.
      messages.Add("tuning.intro.countdown", new string[] { "知道了（{0} 秒）", "Got it ({0}s)" });
      // The Chinese text here matches gfx.tab.common, but the English differs ("Common" against
      // "General"). Because they are separate keys, editing one never changes the other.
      messages.Add("gfx.common", new string[] { "通用", "Common" });
      messages.Add("gfx.common.sub", new string[] { "Windows 应用显卡偏好", "Windows app graphics preferences" });
      // The apppref prefix differs from the gfx keys around it. Only the exact key string matters
      // for lookup, so the prefix is just a naming group and not a hierarchy the dictionary knows
      // about.
      messages.Add("apppref.nextlaunch", new string[] { "下次启动应用生效", "Applies on the next app launch" });
      messages.Add("v15.about.identity", new string[] { "Windows 性能守护", "Windows performance guardian" });
      // Both slots hold the same uppercase text. The v20.about labels that follow use uppercase
      // English while the Chinese slot has no case, so the two languages can differ in visual
      // weight on the same panel.
      messages.Add("v20.about.system", new string[] { "PAVISE // SYSTEM IDENTITY", "PAVISE // SYSTEM IDENTITY" });
      messages.Add("v20.about.build", new string[] { "当前构建", "CURRENT BUILD" });
      messages.Add("v20.about.platform", new string[] { "目标平台", "TARGET PLATFORM" });
      messages.Add("v20.about.state", new string[] { "运行状态", "SYSTEM STATE" });
      // "已就绪" is repeated under v20.about.ready, v20.admin.ready and v15.library.ready, but only
      // this one has uppercase English. Each key keeps its own copy, so a wording change must be
      // made in every one that should change.
      messages.Add("v20.about.ready", new string[] { "已就绪", "READY" });
      messages.Add("v20.about.versionstatus", new string[] { "版本状态", "VERSION STATUS" });
      messages.Add("v20.about.online", new string[] { "在线", "ONLINE" });
      messages.Add("v20.about.privacy", new string[] { "隐私边界", "PRIVACY BOUNDARY" });
      // The leading "0" is literal text, not a placeholder. Passing this value through
      // string.Format leaves it unchanged because it contains no braces.
      messages.Add("v20.about.privacy.value", new string[] { "0 项设备数据上传", "0 DEVICE DATA UPLOADS" });
      // The numeric suffix is part of the key string. Changing a number or the order of these keys
      // breaks any code that asks for the old key, even though the dictionary does not care where
      // the keys sit in this method.
      messages.Add("log.memcompress.1", new string[] { "读取内存压缩状态失败 未改动", "Reading memory compression state failed; nothing changed" });
      messages.Add("log.memcompress.2", new string[] { "内存压缩快照写入失败 未改动", "Writing the memory compression snapshot failed; nothing changed" });
      messages.Add("log.memcompress.5", new string[] { "还原内存压缩未通过校验 记录保留", "Restoring memory compression failed verification; the record is kept" });
      messages.Add("log.memcompress.6", new string[] { "内存压缩设置已按记录还原", "Memory compression settings restored from the record" });
      messages.Add("v20.nav.report", new string[] { "体检", "Checkup" });
      messages.Add("v20.advanced.title", new string[] { "高级", "Advanced" });
      messages.Add("v20.admin.ready", new string[] { "已就绪", "Ready" });
      // This is the first entry with three slots; the third is Japanese. The v20.log group mixes
      // three-slot and two-slot arrays, as v20.log.system below shows, so even keys in one group
      // cannot be assumed to have the same length.
      messages.Add("v20.log.sub", new string[] { "仅显示最近一局的接管、运行与恢复记录", "Takeover, runtime and recovery records from the latest game only", "直近の対局の管理・実行・復元記録のみを表示" });
      // The "·" separator and its surrounding spaces are part of each translation. Nothing here
      // splits on it, so the text is shown as one line.
      messages.Add("v20.log.hint", new string[] { "单击展开 · 双击复制原文", "Click to expand · double-click to copy", "クリックで展開 · ダブルクリックで原文をコピー" });
      messages.Add("v20.log.refresh", new string[] { "立即刷新", "Refresh now", "今すぐ更新" });
      messages.Add("v20.log.system", new string[] { "系统", "SYSTEM" });
      messages.Add("v20.advanced.back", new string[] { "返回主界面", "Back to Main" });
      messages.Add("v20.advanced.nav.policy", new string[] { "优化策略", "Policies" });
      messages.Add("v20.advanced.nav.anticheat", new string[] { "反作弊", "Anti-cheat" });
      messages.Add("v20.advanced.nav.system", new string[] { "环境", "Environment" });
      messages.Add("v20.advanced.nav.irq", new string[] { "设备中断", "Interrupts" });
      messages.Add("v15.library.add", new string[] { "添加游戏", "Add Game" });
      // This is plain text with no placeholders. Its claim that every game follows the title-bar
      // mode is shown to the user as written, and nothing here enforces it.
      messages.Add("v15.library.drop", new string[] { "支持 EXE、LNK、Steam 快捷方式和拖入。所有游戏使用顶部模式。", "Supports EXE, LNK, Steam shortcuts and drag-and-drop. All games use the mode in the title bar." });
      messages.Add("v15.library.running", new string[] { "运行中", "Running" });
      messages.Add("v15.library.ready", new string[] { "已就绪", "Ready" });
      messages.Add("v15.library.force", new string[] { "强制接管", "Forced takeover" });
      messages.Add("v15.library.force.on", new string[] { "强制接管 已开", "Forced takeover on" });
      messages.Add("v15.library.forced.tag", new string[] { "强制", "Forced" });
      // {0} takes the program name being taken over. "\r\n\r\n" puts a blank line between the
      // question and the warning. For example, "game.exe" gives "Force takeover for game.exe?" and
      // then the caution paragraph.
      messages.Add("v15.library.force.confirm", new string[] { "强制接管 {0}？\r\n\r\n进程存在即保持游戏模式。仅用于手动启停的程序，勿选常驻进程。", "Force takeover for {0}?\r\n\r\nGame mode stays active while it runs. Use only for manually controlled programs, never resident ones." });
      // This is a plain message with no placeholder. It sits next to the confirm template but
      // cannot be formatted with a name.
      messages.Add("v15.library.force.noexe", new string[] { "缺少明确的 EXE，无法强制接管。请删除条目并重新选择 EXE。", "Forced takeover needs a specific EXE. Delete the entry and add the EXE again." });
      messages.Add("v15.library.autoadd", new string[] { "自动入库", "Auto add" });
      // This is a three-slot entry between two-slot neighbours. v15.library.autoadd just above has
      // no Japanese text, so the button and its settings heading can resolve to different
      // languages when the third slot is requested.
      messages.Add("v15.library.autoadd.settings", new string[] { "自动入库设置", "Auto-add settings", "自動登録の設定" });
      messages.Add("v15.library.autoadd.desc", new string[] { "自动识别并添加游戏。", "Detects and adds games automatically.", "ゲームを自動検出・登録。" });
      // This is the first half of a message split around a value; the second half is
      // log.appgpuabandon.2. The trailing space here and the leading space there are what separate
      // the inserted name, so trimming either runs the words together. For example, "Reset: app
      // GPU preference for " + "game.exe" + " cannot be claimed; ...".
      messages.Add("log.appgpuabandon.1", new string[] { "重置 应用显卡偏好 ", "Reset: app GPU preference for " });
      messages.Add("log.appgpuabandon.2", new string[] { " 的记录无法确认归属 按仅移除记录处理 保留当前系统值", " cannot be claimed; treated as forget-record-only, current system value kept" });
      messages.Add("v14.master", new string[] { "Pavise 智能守护", "Pavise Smart Guardian" });
      messages.Add("v14.boost.disabled", new string[] { "游戏提优已关闭", "Game boost is off" });
      messages.Add("v14.boost.wait", new string[] { "等待游戏画面输出", "Waiting for game frame output" });
      messages.Add("v14.boost.no.renderer", new string[] { "已识别启动器，等待游戏本体", "Launcher detected, waiting for the game itself" });
      // {0} takes the name of the game being boosted. For example, "game.exe" gives "Boosting
      // game.exe" and "正在提速 game.exe".
      messages.Add("v14.boost.applying", new string[] { "正在提速 {0}", "Boosting {0}" });
      // "\r\n" splits the status into two lines, with the name on the first line and the read-back
      // note on the second. A single-line label clips or wraps the second part depending on the
      // control.
      messages.Add("v14.boost.verified", new string[] { "已生效 {0}\r\n系统回读已确认", "Active {0}\r\nConfirmed by system read-back" });
      // Both translations use {0} once, for the game name. Formatting with no argument throws
      // FormatException rather than producing partial text.
      messages.Add("v14.boost.protected", new string[] { "{0} 的资源调整未确认，原因见诊断日志；线程调度单独核验。", "Resource changes for {0} are unconfirmed; see diagnostic logs. Thread scheduling is checked separately." });
      messages.Add("v14.bg.master", new string[] { "后台压制 总开关", "Background suppression master switch" });
      messages.Add("v14.preset.forced.on", new string[] { "预设强制开", "Forced on by preset" });
      messages.Add("v14.preset.forced.off", new string[] { "预设强制关", "Forced off by preset" });
      // The quoted group names inside the Chinese use corner brackets, while the English writes
      // the names without quotes. A translation change to one language does not carry over to the
      // other.
      messages.Add("v14.anticheat.groups.sub", new string[] { "分组开关控制专项压制，全部关闭即停止；后台豁免始终保留。「仅保护」与「只记录」不压制。", "Group switches control suppression; all off stops it. Background exemptions remain. Protection-only and record-only groups are not suppressed." });
      messages.Add("v14.anticheat", new string[] { "反作弊", "Anti-cheat" });
      // This text refers to copying a link, but the value holds no link and no placeholder.
      // Whatever link is meant has to be shown by other means.
      messages.Add("v211.link.failed", new string[] { "打不开浏览器，请手动复制链接访问。", "Could not open a browser; please copy the link and open it manually." });
      messages.Add("nvll.on", new string[] { "低延迟", "Low latency" });
      messages.Add("nvll.ultra", new string[] { "超低延迟 Ultra", "Ultra low latency" });
      messages.Add("frl.off", new string[] { "关", "Off" });
      messages.Add("dlss.latest", new string[] { "最新", "Latest" });
      messages.Add("v16.spec.cpu", new string[] { "处理器", "Processor" });
      messages.Add("v16.spec.gpu", new string[] { "显示适配器", "Display adapter" });
      messages.Add("v16.spec.mem", new string[] { "系统内存", "System memory" });
      messages.Add("v16.device.hags.on", new string[] { "已开启", "On" });
      // The t.amdsam states (unsupported, byus, external, reverted, off) are five separate keys.
      // Each is a full sentence with no placeholder, so switching between states is a matter of
      // choosing a key, not formatting one.
      messages.Add("t.amdsam.unsupported", new string[] { "本机显卡或平台不支持", "Not supported by this GPU or platform" });
      messages.Add("t.amdsam.byus", new string[] { "已由 Pavise 开启，重启后生效，关闭开关即关回", "Enabled by Pavise; effective after a restart, and switching off turns it back off" });
      messages.Add("t.amdsam.external", new string[] { "系统中已开启，无需处理", "Already enabled in the system; no action required" });
      messages.Add("t.amdsam.reverted", new string[] { "开关已开启，但驱动值被外部改回。关闭后重新开启可重新写入", "The switch is on but the driver value was reverted externally; turn it off and on again to rewrite" });
      messages.Add("t.amdsam.off", new string[] { "未开启", "Not enabled" });
      // The log.amdsam keys 1 to 6 are complete sentences. Unlike the split log fragments further
      // down, none needs another string joined to it.
      messages.Add("log.amdsam.1", new string[] { "AMD SAM 本机不支持 未改动", "AMD SAM: not supported on this machine; nothing changed" });
      messages.Add("log.amdsam.2", new string[] { "AMD SAM 本机已是开启状态 不改动", "AMD SAM is already on for this machine, left untouched" });
      messages.Add("log.amdsam.3", new string[] { "AMD SAM 写入失败", "AMD SAM: write failed" });
      messages.Add("log.amdsam.4", new string[] { "AMD SAM 已开启 重启后生效", "AMD SAM enabled, takes effect after a restart" });
      messages.Add("log.amdsam.5", new string[] { "AMD SAM 关回失败 记录保留待重试", "AMD SAM switch-off failed; the record is kept for retry" });
      messages.Add("log.amdsam.6", new string[] { "AMD SAM 已关回", "AMD SAM turned back off" });
      // Keys log.nvvrr.1 to .7 are plain sentences for the read, write, write-back and leftover
      // cases. None carries a placeholder, so the specific setting value is not part of the
      // message.
      messages.Add("log.nvvrr.1", new string[] { "G-SYNC 窗口模式 读取驱动值失败", "G-SYNC windowed: reading the driver value failed" });
      messages.Add("log.nvvrr.2", new string[] { "G-SYNC 窗口模式 写入失败", "G-SYNC windowed: write failed" });
      messages.Add("log.nvvrr.3", new string[] { "G-SYNC 已补成全屏加窗口 退局写回", "G-SYNC set to fullscreen and windowed; written back at match end" });
      messages.Add("log.nvvrr.4", new string[] { "G-SYNC 窗口模式写回失败 记录保留待重试", "G-SYNC windowed write-back failed; the record is kept for retry" });
      messages.Add("log.nvvrr.5", new string[] { "G-SYNC 模式已被外部改动 不写回 只清账", "G-SYNC mode was changed externally; not written back, record cleared" });
      messages.Add("log.nvvrr.6", new string[] { "G-SYNC 模式已写回", "G-SYNC mode written back" });
      messages.Add("log.nvvrr.7", new string[] { "检测到上次未写回的 G-SYNC 模式 已写回", "Detected a G-SYNC mode left from last time; written back" });
      // The log.intelend sequence mirrors log.nvvrr, with read failure, write failure, applied,
      // write-back failure, written back and leftover restored. The key numbers do not line up
      // between the two groups, so they cannot be swapped by suffix alone.
      messages.Add("log.intelend.1", new string[] { "Endurance Gaming 读取失败 未改动", "Endurance Gaming: read failed; nothing changed" });
      messages.Add("log.intelend.2", new string[] { "Endurance Gaming 写入失败", "Endurance Gaming: write failed" });
      messages.Add("log.intelend.3", new string[] { "Endurance Gaming 已关闭 退局写回", "Endurance Gaming turned off; written back at match end" });
      messages.Add("log.intelend.4", new string[] { "Endurance Gaming 写回失败 记录保留待重试", "Endurance Gaming write-back failed; the record is kept for retry" });
      messages.Add("log.intelend.5", new string[] { "Endurance Gaming 已写回", "Endurance Gaming written back" });
      messages.Add("log.intelend.6", new string[] { "检测到上次未写回的 Endurance Gaming 已写回", "Detected an Endurance Gaming setting left from last time; written back" });
      // The t.linkmetric name, good and bad keys are short labels. The longer linkmetric.*
      // explanations that follow are separate keys.
      messages.Add("t.linkmetric.name", new string[] { "有线与无线并存时的默认路由", "Default route with wired and wireless both up" });
      messages.Add("t.linkmetric.good", new string[] { "走有线", "Wired" });
      messages.Add("t.linkmetric.bad", new string[] { "走无线", "Wireless" });
      messages.Add("linkmetric.ok", new string[] { "默认路由已在有线口", "The default route is already on the wired adapter" });
      // The metric value 5 appears as literal text here, in linkmetric.repaired and in
      // log.linkmetric.2. These three strings must be edited together to keep saying the same
      // number.
      messages.Add("linkmetric.wireless", new string[] { "有线已连通且带网关，但默认路由走无线。修复将有线跃点设为 5，优先走有线。", "Wired is connected with a gateway, but the default route uses Wi-Fi. Repair sets the wired metric to 5 to prefer wired." });
      messages.Add("linkmetric.repaired", new string[] { "已由 Pavise 把有线口跃点设为 5，撤销即恢复自动跃点", "Pavise set the wired metric to 5; reverting restores the automatic metric" });
      messages.Add("linkmetric.nowired", new string[] { "没有带网关的有线口", "No wired adapter with a gateway" });
      // This is a complete sentence with no placeholder. It does not name how many wired adapters
      // were found.
      messages.Add("linkmetric.ambiguous", new string[] { "多张有线口都带网关，不猜出口，不修", "More than one wired adapter has a gateway; the exit is not guessed, so nothing is repaired" });
      messages.Add("log.linkmetric.1", new string[] { "有线跃点写入失败", "Wired metric write failed" });
      messages.Add("log.linkmetric.2", new string[] { "有线口跃点已设为 5 默认路由改走有线", "Wired metric set to 5; the default route now prefers wired" });
      messages.Add("log.linkmetric.3", new string[] { "有线跃点恢复失败 记录保留待重试", "Wired metric restore failed; the record is kept for retry" });
      messages.Add("log.linkmetric.4", new string[] { "有线口已恢复自动跃点", "Wired adapter back on the automatic metric" });
      // {0} takes the current value. For example, 20 gives "Current value 20 is within the normal
      // range; no correction needed". How the number is written (decimal or hex) is decided by the
      // argument passed in, not by this text.
      messages.Add("netthrottle.ok", new string[] { "当前值 {0} 在正常范围内，无需校正", "Current value {0} is within the normal range; no correction needed" });
      // The accepted range 1–70, the special 0xFFFFFFFF and the default 10 are written into the
      // text itself. For example, a current value of 0 formats as "Current value 0 is not valid
      // (1–70 or 0xFFFFFFFF); ...". The en dash is a literal character, not a placeholder.
      messages.Add("netthrottle.broken", new string[] { "当前值 {0} 不属于有效配置（1–70 或 0xFFFFFFFF），可修复到系统默认值 10；如网络异常可撤回", "Current value {0} is not valid (1–70 or 0xFFFFFFFF); it can be restored to the system default of 10. Revert if network issues occur" });
      // This value has no placeholder: the 0xFFFFFFFF it mentions is fixed text. Formatting it
      // with an argument leaves the output unchanged.
      messages.Add("netthrottle.disabled", new string[] { "当前值 0xFFFFFFFF 表示已关闭网络节流，属于有效配置，保留现状，无需修复", "Current value 0xFFFFFFFF disables network throttling; this is valid and will be preserved, with no repair needed" });
      messages.Add("netthrottle.invalid", new string[] { "配置值无效", "Invalid setting" });
      messages.Add("netthrottle.absent", new string[] { "当前未设置该值，即为系统默认，无需校正", "The value is not set, which is the system default; no correction needed" });
      // This holds exactly the same two strings as netthrottle.absent under a different key.
      // Rewording one does not update the other.
      messages.Add("quantum.absent", new string[] { "当前未设置该值，即为系统默认，无需校正", "The value is not set, which is the system default; no correction needed" });
      // The English in these four entries is lowercase, unlike the capitalised labels around them.
      // Each entry is a bare word with no placeholder.
      messages.Add("quantum.short", new string[] { "短时间片", "short slice" });
      messages.Add("quantum.long", new string[] { "长时间片", "long slice" });
      messages.Add("quantum.variable", new string[] { "可变", "variable" });
      messages.Add("quantum.fixed", new string[] { "定长", "fixed" });
      // The fth.off, clean, cleared and hit texts are whole sentences. Only fth.hit and
      // fth.hit.why take arguments.
      messages.Add("fth.off", new string[] { "本机容错堆功能已关闭，系统不会给任何程序挂堆垫片。", "The fault tolerant heap is disabled on this machine, so the system will not attach a heap shim to any program." });
      messages.Add("fth.clean", new string[] { "未发现被挂堆垫片的程序，无需处理。", "No program was found carrying a heap shim; no action required." });
      messages.Add("fth.cleared", new string[] { "已由 Pavise 解除，垫片文件保留在原处未删除，可随时还原。", "Already removed by Pavise. The shim file is left in place and untouched, so this can be reverted at any time." });
      messages.Add("fth.hit", new string[] { "系统已给 {0} 挂上容错堆垫片。", "The system has attached a fault-tolerant-heap shim to {0}." });
      // The placeholders appear in a different order in each language: Chinese is {0} {1} {2},
      // English is {0} {2} {1}. string.Format binds by number, not position, so one argument list
      // serves both. With name "a.exe", minutes 60 and crashes 4, this gives "a.exe crashed 4
      // times within 60 minutes" and "a.exe 在 60 分钟内崩溃 4 次". The argument order must stay name,
      // minutes, count.
      messages.Add("fth.hit.why", new string[] { "{0} 在 {1} 分钟内崩溃 {2} 次，已挂载 FTH 垫片。", "{0} crashed {2} times within {1} minutes, so an FTH shim was attached." });
      messages.Add("gs.moff", new string[] { "总开关关闭", "Master switch off" });
      messages.Add("gs.noff", new string[] { "未开启", "Not enabled" });
      messages.Add("gs.noproc", new string[] { "未检测到进程", "No process detected" });
      // {0} takes a count or list of suppressed items. gs.prot below is a separate template for
      // the protected count, so a status can show both lines with two different numbers.
      messages.Add("gs.thr", new string[] { "已压制 {0}", "Suppressed {0}" });
      messages.Add("gs.prot", new string[] { "另有 {0} 个受内核保护，无法压制", "{0} more are kernel-protected and cannot be suppressed" });
      // The "·" and ";" separators differ between languages here. The Chinese uses a middle dot
      // and the English a semicolon, and both are plain text.
      messages.Add("env.dvr.waiting", new string[] { "已开启 · 等待守护启动", "On; waiting for the guard" });
      messages.Add("env.dvr.active", new string[] { "系统游戏录制已关闭", "Game recording disabled" });
      messages.Add("env.dvr.restored", new string[] { "原录制设置已恢复", "Recording settings restored" });
      messages.Add("v20.log.paused", new string[] { "日志记录已关闭 下方为关闭前的记录", "Log writing is off; the entries below predate it", "ログの記録は停止中です。停止前の記録を表示しています" });
      messages.Add("gfx.tab.common", new string[] { "通用", "General" });
      messages.Add("v16.graphics.sub", new string[] { "通用应用偏好与 NVIDIA / AMD / Intel 驱动选项；各项标注临时或持续生效范围。", "Windows app preferences and NVIDIA / AMD / Intel driver options. Each item states whether it is temporary or persistent." });
      messages.Add("env.windowed", new string[] { "窗口化游戏优化", "Optimizations for windowed games" });
      messages.Add("env.vrr", new string[] { "Windows 可变刷新率优化", "Windows variable refresh rate optimization" });
      // This is a full sentence with no placeholder. It does not name which setting failed; the
      // detail is pointed to in the logs.
      messages.Add("env.graphics.failed", new string[] { "未能完成更改或还原。恢复记录会保留，请查看日志后重试。", "Could not complete the change or restoration. Recovery records are kept; check the logs and retry." });
      messages.Add("env.graphics.unknown", new string[] { "暂时无法读取系统状态", "System state unavailable" });
      messages.Add("env.graphics.owned", new string[] { "Pavise 已接管 · 关闭可还原", "Managed by Pavise · turn off to restore" });
      messages.Add("env.graphics.off", new string[] { "当前未开启", "Currently off" });
      // The env.graphics and hags keys carry no placeholders. Their states are told apart only by
      // which key is chosen.
      messages.Add("hags.reboot", new string[] { "已写入 HAGS 设置，重启电脑后生效。", "HAGS setting written; takes effect after restarting the PC." });
      messages.Add("vbs.blocked.policy", new string[] { "VBS 由组策略或 MDM 强制，策略刷新会覆盖本机改动；请先解除策略。", "VBS is enforced by Group Policy or MDM, which will overwrite local changes. Remove that policy first." });
      messages.Add("vbs.blocked.lock", new string[] { "UEFI 已锁定 VBS/内存完整性，Pavise 不执行修改。", "UEFI locks VBS/Memory Integrity, so Pavise will not change it." });
      messages.Add("vbs.restart.title", new string[] { "必须重启电脑", "Restart required", "再起動が必要です" });
      // This is three slots, and the Japanese is longer than the other two, with an extra
      // instruction before the restart button. Each language keeps its "\r\n\r\n" paragraph break,
      // so the dialog shows two paragraphs in every slot.
      messages.Add("vbs.restart.body", new string[] { "关闭 VBS 的设置已写入，重启后生效。\r\n\r\n重启会强制关闭应用，未保存内容将丢失。请先保存工作。", "VBS disable settings saved; restart to apply.\r\n\r\nRestart forcibly closes apps and discards unsaved work. Save your work first.", "VBS無効化の設定を保存しました。適用には再起動が必要です。\r\n\r\n他のアプリの作業を保存してから「今すぐ再起動」を押してください。アプリは強制終了され、未保存の内容は失われます。" });
      messages.Add("vbs.restart.now", new string[] { "立即重启", "Restart now", "今すぐ再起動" });
      // This is three slots like the other vbs.restart keys, except vbs.restart.now, which is also
      // three. The vbs.blocked keys just above have two slots only.
      messages.Add("vbs.restart.failed", new string[] { "未能确认重启请求成功，请重试，或通过 Windows 开始菜单重启电脑。", "The restart request could not be confirmed. Retry, or restart through the Windows Start menu.", "再起動要求を確認できませんでした。再試行するか、Windowsのスタートメニューから再起動してください。" });
      messages.Add("env.performance.needadmin", new string[] { "修改系统设置需要管理员权限。", "Administrator rights are required to change system settings." });
      // The env.timertick, gtimer and cachewarm manual texts are long single paragraphs with no
      // line breaks. Any wrapping comes from the control that shows them.
      messages.Add("env.timertick.manual", new string[] { "配置时钟与节拍启动参数，开关后需重启电脑；关闭恢复原配置，模式切换不影响。", "Configures clock and tick boot parameters. Restart after changes. Off restores the original settings; mode changes do not affect it." });
      // "0.5 ms" is fixed text here and in several env.gtimer.state values below. Changing the
      // figure means editing every key that repeats it.
      messages.Add("env.gtimer.manual", new string[] { "配置或还原后需重启电脑。对局请求 0.5 ms，退局释放；实际精度由系统决定，可能增加功耗。", "Restart after configuring or restoring. Requests 0.5 ms during matches and releases it afterwards. Windows determines the actual resolution; power use may rise." });
      messages.Add("env.cachewarm.manual", new string[] { "游戏待命且桌面空闲时低优先级预读，需交流供电、充足内存和固态盘；入局或关闭即停止。", "Pre-reads at low priority while a game is armed and the desktop is idle. Requires AC power, ample memory and an SSD. Stops on match entry or when turned off." });
      messages.Add("env.performance.savefail", new string[] { "设置未能保存，已保留原来的选择。", "Could not save the setting; your previous choice was preserved." });
      messages.Add("env.performance.off", new string[] { "已关闭", "Off" });
      messages.Add("env.performance.pending", new string[] { "已开启 · 等待应用", "On; awaiting application" });
      // This value has different information content per language: the Chinese says "configured,
      // awaiting restart" and the English only "Restart required". The key is the same.
      messages.Add("env.performance.reboot", new string[] { "已配置 · 待重启", "Restart required" });
      messages.Add("env.performance.restore.reboot", new string[] { "已恢复 · 待重启", "Restored; restart required" });
      messages.Add("env.performance.failed", new string[] { "执行受限 · 查看日志", "Could not apply or restore; see logs" });
      messages.Add("env.performance.requested", new string[] { "对局计时请求已执行", "Match timer request active" });
      messages.Add("env.performance.ready", new string[] { "配置已就绪", "Configuration ready" });
      messages.Add("env.lab.clockrepair", new string[] { "计时配置修复", "Clock configuration repair" });
      messages.Add("env.lab.audioeffects", new string[] { "系统音频效果旁路", "System audio effects bypass" });
      messages.Add("shader.busy", new string[] { "正在清理", "Cleaning" });
      // The question and the warning are split by "\r\n\r\n". There is no placeholder, so the list
      // of caches named is fixed text.
      messages.Add("shader.confirm", new string[] { "清空 NVIDIA、AMD、Intel、DirectX 着色器缓存？\r\n\r\n先退出游戏；首次启动会重新编译并更卡。", "Clear NVIDIA, AMD, Intel, and DirectX shader caches?\r\n\r\nExit games first; first launches will recompile and stutter more." });
      // {0} takes the freed amount as a string supplied by the caller. Any unit such as MB or GB
      // must be part of the argument, because the template adds none.
      messages.Add("shader.freed", new string[] { "已清理着色器缓存，释放 {0}", "Shader caches cleared, freed {0}" });
      messages.Add("shader.ingame", new string[] { "游戏正在运行，清理会立即造成卡顿；请退出游戏后重试。", "A game is running; cleaning would cause immediate stutter. Exit the game first." });
      // {0} takes the count of skipped items. For example, 3 gives "3 items could not be cleaned
      // and were skipped (...)"; the word "items" does not change for a count of 1.
      messages.Add("shader.skip", new string[] { "{0} 个项目未能清理，已跳过（可能被占用、权限不足或包含目录链接）。", "{0} items could not be cleaned and were skipped (in use, access denied or linked paths)." });
      messages.Add("shader.note", new string[] { "每个游戏下次启动都可能重新编译着色器，首次运行可能额外卡顿。", "Each game may recompile shaders on its next launch; the first run may stutter extra." });
      messages.Add("tm.autostart", new string[] { "开机自启", "Launch at startup" });
      messages.Add("log.fthtweak.1", new string[] { "容错堆排除名单写入失败 未摘任何垫片指针 系统保持原样", "Failed to write the fault-tolerant-heap exclusion list; no shim pointer was removed and the system is unchanged" });
      // The trailing space is followed by a value the caller joins on, in the same way as the
      // other split log messages.
      messages.Add("log.fthtweak.2", new string[] { "容错堆垫片指针摘除失败 ", "Failed to remove the fault-tolerant-heap shim pointer " });
      // {0} is the number of shims removed and {1} is what was added to the exclusion list. For
      // example, 2 and "a.exe" give "Removed 2 fault-tolerant-heap shim(s) and added a.exe to the
      // exclusion list; ...".
      messages.Add("log.fthtweak.3", new string[] { "容错堆垫片已解除 {0} 项 已加入排除名单 {1} 垫片文件保留未删除", "Removed {0} fault-tolerant-heap shim(s) and added {1} to the exclusion list; the shim files were kept, not deleted" });
      messages.Add("log.fthtweak.4", new string[] { "容错堆改动已全部还原 垫片指针与排除名单回到原值", "All fault-tolerant-heap changes were restored; the shim pointers and exclusion list are back to their original values" });
      messages.Add("log.fthtweak.5", new string[] { "容错堆改动还原不完整 请查看上方逐项结果", "The fault-tolerant-heap changes were not fully restored; see the per-item results above" });
      // This ends with "Current type: " and a trailing space, so the type name is appended after
      // it. The "—" in the English is a literal dash character.
      messages.Add("log.fthtweak.6", new string[] { "容错堆排除名单类型异常 已被改成 MULTI_SZ 以外的类型 不做改动免得丢掉原值 当前类型 ", "The fault-tolerant-heap exclusion list has an unexpected type — it was changed to something other than MULTI_SZ. Leaving it alone so the original value is not lost. Current type: " });
      // This fragment opens with a space and ends with a closing full-width or ASCII parenthesis.
      // The matching opening parenthesis and number must come from text joined before it; on its
      // own it reads as " samples)".
      messages.Add("t.gputhrottleprobe.5", new string[] { " 次）", " samples)", " 回）" });
      // The t.gputhrottleprobe keys from 6 to 10 are three-slot labels, one per reported flag. Key
      // 11 is different because it is a prefix.
      messages.Add("t.gputhrottleprobe.6", new string[] { "未报告降频标记", "No performance-decrease flag reported", "性能低下フラグの報告なし" });
      messages.Add("t.gputhrottleprobe.7", new string[] { "温度保护标记", "Thermal protection flag", "温度保護フラグ" });
      messages.Add("t.gputhrottleprobe.8", new string[] { "功耗或供电标记", "Power control or supply flag", "電力制御または供給フラグ" });
      messages.Add("t.gputhrottleprobe.9", new string[] { "AC/BATT 电源策略标记", "AC/BATT power policy flag", "AC/BATT 電源ポリシーフラグ" });
      messages.Add("t.gputhrottleprobe.10", new string[] { "软件触发标记", "API-triggered flag", "API 起因フラグ" });
      // This ends in "0x", so the flag bits are appended as hex digits after it. For example,
      // joining "1F" gives "Other driver flags 0x1F".
      messages.Add("t.gputhrottleprobe.11", new string[] { "其他驱动标记 0x", "Other driver flags 0x", "その他のドライバーフラグ 0x" });
      // The log.mmcss keys are added in the order 3, 1, 2, 4. The dictionary ignores insertion
      // order for lookup, so this ordering has no effect.
      messages.Add("log.mmcss.3", new string[] { "MMCSS 多媒体调度已还原", "MMCSS multimedia scheduling restored" });
      messages.Add("log.mmcss.1", new string[] { "MMCSS 多媒体调度应用失败，已尝试还原", "MMCSS scheduling apply failed; restoration attempted" });
      messages.Add("log.mmcss.2", new string[] { "MMCSS 多媒体调度已应用", "MMCSS multimedia scheduling applied" });
      messages.Add("log.mmcss.4", new string[] { "MMCSS 多媒体调度还原未完成 下次启动继续", "MMCSS multimedia scheduling restore incomplete; it will continue on the next launch" });
      // This is three slots, like log.dotweak.7 and log.updatepause.1. The other log.dotweak keys
      // in between have two.
      messages.Add("log.dotweak.1", new string[] { "DoSvc 暂停记录未能确认，已中止本轮服务暂停；未完成的恢复记录会保留", "The DoSvc pause record could not be verified. This pause attempt was aborted; pending recovery records are retained.", "DoSvc の一時停止記録を確認できなかったため、今回の停止処理を中断しました。未完了の復元記録は保持します。" });
      // The trailing space here and the leading space on log.dotweak.5 allow a value, then " DoSvc
      // stopped", to follow. For example: "Background downloads paused " + "..." + " DoSvc
      // stopped".
      messages.Add("log.dotweak.2", new string[] { "后台下载已暂停 ", "Background downloads paused " });
      messages.Add("log.dotweak.3", new string[] { "传递优化带宽 1 KB/s", "Delivery Optimization bandwidth 1 KB/s" });
      messages.Add("log.dotweak.4", new string[] { "带宽策略写入失败", "Bandwidth policy write failed" });
      messages.Add("log.dotweak.5", new string[] { " DoSvc 已停止", " DoSvc stopped" });
      messages.Add("log.dotweak.6", new string[] { "后台下载策略写入失败且 DoSvc 未停止 本轮未启用", "Background download policy write failed and DoSvc not stopped; not enabled this round" });
      messages.Add("log.dotweak.7", new string[] { "DoSvc 恢复尚未确认，恢复记录已保留，请核实服务状态", "DoSvc recovery is not yet confirmed. Recovery records are retained; check the service state.", "DoSvc の復元をまだ確認できません。復元記録を保持しているため、サービスの状態を確認してください。" });
      messages.Add("log.dotweak.8", new string[] { "后台下载已还原", "Background downloads restored" });
      messages.Add("log.dotweak.9", new string[] { "本机已加域 传递优化策略键归组策略管理 跳过写入 仅暂停 DoSvc 服务", "This machine is domain-joined; the Delivery Optimization policy key is managed by Group Policy. Write skipped, only the DoSvc service is paused" });
      messages.Add("log.gamedvr.1", new string[] { "Game DVR 后台录制与捕获已关闭", "Game DVR background recording and capture disabled" });
      messages.Add("log.gamedvr.2", new string[] { "Game DVR 已关闭 后台捕获项写入失败 下轮重试", "Game DVR disabled; background capture entry write failed, will retry next round" });
      messages.Add("log.gamedvr.3", new string[] { "Game DVR 写入或回读失败 本轮未关闭", "Game DVR write or read-back failed; not disabled this round" });
      messages.Add("log.gamedvr.4", new string[] { "Game DVR 设置已还原", "Game DVR settings restored" });
      // This is split around a numeric result code: log.adlxapi.1, then the code, then
      // log.adlxapi.2. For example, a code of 3 gives "ADLX initialization failed (ADLX_RESULT 3),
      // ..."; the parentheses are split across the two fragments.
      messages.Add("log.adlxapi.1", new string[] { "ADLX 初始化失败 (ADLX_RESULT ", "ADLX initialization failed (ADLX_RESULT " });
      messages.Add("log.adlxapi.2", new string[] { ")，AMD 调优不可用", "), AMD tuning unavailable" });
      messages.Add("log.adlxtweaks.11", new string[] { "AMD 流体运动帧：本机驱动或 GPU 不支持", "AMD Fluid Motion Frames: not supported by this machine's driver or GPU" });
      messages.Add("log.adlxtweaks.12", new string[] { "AMD 流体运动帧：快照无法持久化，本轮未启用", "AMD Fluid Motion Frames: snapshot cannot be persisted, not enabled this round" });
      messages.Add("log.adlxtweaks.13", new string[] { "AMD 流体运动帧：写入失败", "AMD Fluid Motion Frames: write failed" });
      messages.Add("log.adlxtweaks.14", new string[] { "AMD 流体运动帧：已开启（驱动级插帧，退出恢复）", "AMD Fluid Motion Frames: enabled (driver-level frame generation, restored on exit)" });
      messages.Add("log.adlxtweaks.15", new string[] { "AMD 流体运动帧：写入报成功但回读不符", "AMD Fluid Motion Frames: write reported success but read-back mismatched" });
      messages.Add("log.adlxtweaks.16", new string[] { "AMD 流体运动帧还原失败，快照保留，下次启动继续尝试", "AMD Fluid Motion Frames restore failed; snapshot kept, will retry on next launch" });
      messages.Add("log.adlxtweaks.17", new string[] { "AMD 流体运动帧已还原", "AMD Fluid Motion Frames restored" });
      messages.Add("log.adlxtweaks.18", new string[] { "RSR 驱动级升格：本机驱动或 GPU 不支持", "RSR driver-level upscaling: not supported by this machine's driver or GPU" });
      messages.Add("log.adlxtweaks.19", new string[] { "RSR 驱动级升格：快照无法持久化，本轮未启用", "RSR driver-level upscaling: snapshot cannot be persisted, not enabled this round" });
      messages.Add("log.adlxtweaks.20", new string[] { "RSR 驱动级升格：写入失败", "RSR driver-level upscaling: write failed" });
      messages.Add("log.adlxtweaks.21", new string[] { "RSR 驱动级升格：已开启（需游戏内选低一档分辨率才生效，退出还原）", "RSR driver-level upscaling: enabled (only takes effect when a one-step-lower resolution is selected in game, restored on exit)" });
      messages.Add("log.adlxtweaks.22", new string[] { "RSR 驱动级升格还原失败，快照保留，下次启动继续尝试", "RSR driver-level upscaling restore failed; snapshot kept, will retry on next launch" });
      messages.Add("log.adlxtweaks.23", new string[] { "RSR 驱动级升格已还原", "RSR driver-level upscaling restored" });
      // This is joined with a GPU count and log.adlxtweaks.32. For example, 2 gives "... shader
      // cache reset: 2 GPU(s) done". The trailing space in English has no counterpart in the
      // Chinese fragment.
      messages.Add("log.adlxtweaks.31", new string[] { "AMD 着色器缓存重置：", "AMD shader cache reset: " });
      messages.Add("log.adlxtweaks.32", new string[] { " 个 GPU 已执行", " GPU(s) done" });
      messages.Add("log.adlxtweaks.33", new string[] { "检测到上次未还原的 AMD 驱动设置，已恢复", "Detected AMD driver settings not restored last time; recovered" });
      messages.Add("log.adlxtweaks.34", new string[] { "AMD 运行时暂不可用但显卡仍在本机，快照保留，本次清除中止", "AMD runtime temporarily unavailable but the GPU is still in this machine; snapshot kept, cleanup aborted this time" });
      messages.Add("log.adlxtweaks.35", new string[] { "AMD 运行时不可用，快照对应的驱动设置已无从访问，丢弃残留快照", "AMD runtime unavailable and the snapshotted driver settings are no longer reachable; discarding the stale snapshot" });
      messages.Add("log.adlxtweaks.36", new string[] { "AMD 对局功能跳过 游戏由其他厂商独显渲染 写 AMD 核显无效果", "AMD in-session features skipped: the game renders on another vendor's discrete GPU, writing to the AMD iGPU has no effect" });
      // The array literal spans two physical lines but is still one two-slot entry. "\n\n"
      // separates the question from the explanation.
      messages.Add("rsr.warn", new string[] { "开启 RSR？\n\n需在游戏内降低分辨率，以画质换帧率。画面可能变软、细节闪烁，1080p 下更明显；画质优先时建议关闭。",
        "Enable RSR?\n\nLower the in-game resolution to trade image quality for FPS. Images may soften and details may shimmer, especially at 1080p. Keep it off if image quality comes first." });
      // " was " is a bare fragment surrounded by spaces, meant to sit between two values, for
      // example "A was B".
      messages.Add("log.gpupowermax.7", new string[] { " 原 ", " was " });
      messages.Add("log.hagstweak.1", new string[] { "GPU 硬件调度 HAGS 写入或回读失败 未标记为已开启", "GPU hardware scheduling HAGS write or read-back failed; not marked as enabled" });
      // The log.hagstweak keys are whole sentences with no placeholders or joining spaces. They
      // can be shown without any extra values.
      messages.Add("log.hagstweak.2", new string[] { "HAGS 状态标志无法持久化 已还原注册表修改", "HAGS state flag cannot be persisted; registry change reverted" });
      messages.Add("log.hagstweak.3", new string[] { "GPU 硬件调度 HAGS 已开启 重启后生效", "GPU hardware scheduling HAGS enabled, takes effect after reboot" });
      messages.Add("log.hagstweak.4", new string[] { "GPU 硬件调度 HAGS 已关闭 重启后生效", "GPU hardware scheduling HAGS disabled, takes effect after reboot" });
      messages.Add("log.hagstweak.5", new string[] { "本机 GPU 或驱动不支持硬件加速 GPU 调度 未写入", "This GPU or driver does not support hardware-accelerated GPU scheduling, nothing written" });
      messages.Add("log.hagstweak.6", new string[] { "GPU 硬件调度 HAGS 已还原为改动前的原值 重启后生效", "GPU hardware scheduling HAGS restored to its pre-change value, takes effect after reboot" });
      messages.Add("log.inputmythtweak.11", new string[] { "键鼠队列长度 已还原原值", "Keyboard/mouse queue length: original values restored" });
      messages.Add("log.inputmythtweak.12", new string[] { "键鼠队列长度 还原失败 快照保留待下次重试", "Keyboard/mouse queue length: restore failed, snapshot kept for next retry" });
      messages.Add("log.mpotweak.1", new string[] { "多平面叠加 MPO 设置已恢复 重启或重新登录后生效", "Multi-plane overlay MPO settings restored, takes effect after a reboot or re-login" });
      messages.Add("log.msimodetweak.1", new string[] { "MSI 修复 本机显卡的消息信号中断均未被关闭 无需改动", "MSI fix: message-signaled interrupts on this machine's GPUs are not disabled, no changes needed" });
      // This ends in a space, so the failing device detail follows. log.msimodetweak.4 and .5 are
      // a separate pair that wrap a device count.
      messages.Add("log.msimodetweak.2", new string[] { "MSI 修复 写入失败 ", "MSI fix: write failed " });
      messages.Add("log.msimodetweak.3", new string[] { "MSI 修复 清单无法持久化 已全部还原", "MSI fix: list cannot be persisted, all reverted" });
      // This is joined with a count and then log.msimodetweak.5. For example, 1 gives "MSI fix:
      // for 1 GPU device(s) wrote back MSISupported=1, ...".
      messages.Add("log.msimodetweak.4", new string[] { "MSI 修复 已为 ", "MSI fix: for " });
      messages.Add("log.msimodetweak.5", new string[] { " 个显卡设备写回 MSISupported=1 重启后生效", " GPU device(s) wrote back MSISupported=1, takes effect after reboot" });
      messages.Add("log.nettweak.1", new string[] { "网络限流校正 当前值正常 无需改动", "Network throttling fix: current value is normal, no changes needed" });
      messages.Add("log.nettweak.2", new string[] { "网络限流校正 写入或回读失败 未改动", "Network throttling fix: write or read-back failed, unchanged" });
      // This is followed by a value and then log.nettweak.4 (" takes effect after reboot"). The
      // value goes between the trailing space here and the leading space there.
      messages.Add("log.nettweak.3", new string[] { "网络限流校正 已改回系统默认 ", "Network throttling fix: changed back to the system default " });
      messages.Add("log.nettweak.4", new string[] { " 重启后生效", " takes effect after reboot" });
      messages.Add("log.nettweak.5", new string[] { "网络限流校正 已还原为改动前的值", "Network throttling fix: restored to the pre-change value" });
      messages.Add("log.notif.1", new string[] { "通知弹窗已还原", "Notification popups restored" });
      messages.Add("log.nvdrstweaks.1", new string[] { "Smooth Motion 插帧 需要 RTX 40 或 50 系显卡 该项跳过", "Smooth Motion frame generation requires an RTX 40 or 50 series GPU; item skipped" });
      // Keys .2, .3 and .4 form one sentence with two inserted values: first the required driver
      // version after .2, then the installed version after .3. Both fragments need their spaces to
      // keep the joined text readable.
      messages.Add("log.nvdrstweaks.2", new string[] { "Smooth Motion 插帧 需要 ", "Smooth Motion frame generation requires driver " });
      messages.Add("log.nvdrstweaks.3", new string[] { " 及以上驱动 本机 ", " or newer; this machine has " });
      messages.Add("log.nvdrstweaks.4", new string[] { " 该项跳过", " — item skipped" });
      messages.Add("log.nvdrstweaks.5", new string[] { "DLSS 覆写 本机显卡不是 RTX 卡 没有 DLSS 超分能力 该项跳过", "DLSS override: this machine's GPU is not an RTX card and has no DLSS upscaling capability; item skipped" });
      // The version number in this text is fixed. Like log.nvdrstweaks.2, it is followed by the
      // installed version appended after "this machine has ".
      messages.Add("log.nvdrstweaks.6", new string[] { "DLSS 覆写 需要 566.14 及以上驱动 本机 ", "DLSS override requires driver 566.14 or newer; this machine has " });
      messages.Add("t.nvdrstweaks.7", new string[] { "未知版本", "unknown version" });
      messages.Add("t.nvdrstweaks.23", new string[] { "DLSS 覆写为最新", "DLSS override to latest" });
      messages.Add("t.nvdrstweaks.24", new string[] { "DLSS 覆写为预设 J", "DLSS override to preset J" });
      messages.Add("t.nvdrstweaks.25", new string[] { "DLSS 覆写为预设 K", "DLSS override to preset K" });
      messages.Add("t.nvdrstweaks.26", new string[] { "DLSS 覆写", "DLSS override" });
      // This is followed by a count and then log.nvdrstweaks.35. For example, 4 gives "...
      // discarded 4 games' driver tuning snapshots".
      messages.Add("log.nvdrstweaks.34", new string[] { "NVIDIA 显卡已不在本机 DRS 配置随驱动库一同消失 已作废 ", "The NVIDIA GPU is no longer in this machine and its DRS profiles went with the driver store; discarded " });
      messages.Add("log.nvdrstweaks.35", new string[] { " 个游戏的驱动调优快照", " games' driver tuning snapshots" });
      // This is a complete sentence describing the fallback. It has no placeholder for the driver
      // version.
      messages.Add("log.nvdrstweaks.48", new string[] { "NVIDIA 驱动调优 本代驱动已移除超低延迟键 已降级为低延迟 预渲染1 更换驱动版本后自动重试", "NVIDIA driver tuning: this driver no longer has the Ultra Low Latency keys; downgraded to low latency with pre-render 1. A driver change retries automatically." });
      messages.Add("log.timerticktweak.1", new string[] { "计时器节拍 读取启动配置失败 未做改动", "Timer tick: failed to read the boot configuration, nothing changed" });
      messages.Add("log.timerticktweak.2", new string[] { "计时器节拍 快照无法持久化 未做改动", "Timer tick: snapshot could not be persisted, nothing changed" });
      // This ends in a space for a detail appended after "write failed". The other
      // log.timerticktweak keys are complete sentences.
      messages.Add("log.timerticktweak.3", new string[] { "计时器节拍 写入失败 ", "Timer tick: write failed " });
      messages.Add("log.timerticktweak.4", new string[] { "计时器节拍 三项已写入 重启后生效", "Timer tick: all three values written, takes effect after reboot" });
      messages.Add("log.timerticktweak.5", new string[] { "计时器节拍 已还原 重启后生效", "Timer tick: restored, takes effect after reboot" });
      messages.Add("log.timerticktweak.6", new string[] { "计时器节拍 部分项未能还原 快照保留可重试", "Timer tick: some values could not be restored; snapshot kept for retry" });
      messages.Add("log.gtimer.1", new string[] { "全局计时器 注册表写入失败 未做改动", "Global timer: registry write failed, nothing changed" });
      // The gtimer log keys 1 to 4 carry no numbers or placeholders. The timer precision is not
      // part of these messages.
      messages.Add("log.gtimer.2", new string[] { "全局计时器 已写入 重启后生效 对局中将代为请求高精度计时", "Global timer: written, takes effect after reboot; high-precision timing will be requested during matches" });
      messages.Add("log.gtimer.3", new string[] { "全局计时器 还原失败 快照保留可重试", "Global timer: restore failed; snapshot kept for retry" });
      messages.Add("log.gtimer.4", new string[] { "全局计时器 已还原 重启后生效", "Global timer: restored, takes effect after reboot" });
      messages.Add("log.presenceqos.1", new string[] { "无输入降级已关闭", "No-input throttling disabled" });
      messages.Add("log.presenceqos.2", new string[] { "无输入降级开关写入或回读失败 本轮未启用", "No-input throttling switch write or read-back failed, not enabled this round" });
      messages.Add("log.presenceqos.3", new string[] { "无输入降级开关已还原", "No-input throttling switch restored" });
      messages.Add("log.quantumtweak.7", new string[] { "时间片校正 已还原为改动前的值", "Time slice correction: restored to the pre-change value" });
      // The log.reversiblereg keys are sentence pieces joined with registry names and values. Most
      // start or end with a space that separates them from the inserted text.
      messages.Add("log.reversiblereg.1", new string[] { " 原值类型异常 ", " original value has unexpected type " });
      messages.Add("log.reversiblereg.2", new string[] { " 跳过此项调整", " skipping this adjustment" });
      // "Could not persist " and log.reversiblereg.4 wrap a value name. For example, "Could not
      // persist " + "X" + " original-value snapshot, write cancelled".
      messages.Add("log.reversiblereg.3", new string[] { "无法持久化 ", "Could not persist " });
      messages.Add("log.reversiblereg.4", new string[] { " 原值快照 已取消写入", " original-value snapshot, write cancelled" });
      messages.Add("log.reversiblereg.5", new string[] { "注册表快照损坏 放弃还原 ", "Registry snapshot corrupted, restore abandoned " });
      messages.Add("log.reversiblereg.6", new string[] { " 二进制快照格式不符", " binary snapshot format mismatch" });
      messages.Add("log.reversiblereg.7", new string[] { " 二进制快照解码失败", " binary snapshot decode failed" });
      // \" is one double-quote character closing the fragment. The value appended next therefore
      // comes right after an opening quote mark in both languages.
      messages.Add("log.reversiblereg.8", new string[] { " 记录值 \"", " recorded value \"" });
      messages.Add("log.reversiblereg.9", new string[] { " 当前值已被其它程序改过 尊重现值 跳过还原并清除快照", " current value was changed by another program, respecting it, skipping restore and clearing the snapshot" });
      messages.Add("log.reversiblereg.10", new string[] { " 后回读不一致 快照保留待下次重试", " read-back mismatch afterwards, snapshot kept for next retry" });
      // This opens with a space so it can follow a value or action name joined before it.
      messages.Add("log.reversiblereg.11", new string[] { " 失败 通常是权限不足 快照保留待下次重试", " failed, most likely insufficient permissions, snapshot kept for next retry" });
      messages.Add("log.updatepause.1", new string[] { "更新服务暂停记录未能确认，已中止本轮服务暂停；未完成的恢复记录会保留", "The update service pause record could not be verified. This pause attempt was aborted; pending recovery records are retained.", "更新サービスの一時停止記録を確認できなかったため、今回の停止処理を中断しました。未完了の復元記録は保持します。" });
      messages.Add("log.updatepause.2", new string[] { "已暂停 Windows 更新服务 ", "Paused Windows Update services " });
      messages.Add("log.updatepause.3", new string[] { "Windows 更新服务已恢复", "Windows Update services resumed" });
      // This is three slots and ends in a full-width or ASCII colon. A list of services is
      // appended right after it, with no space in the Chinese and Japanese and a space in the
      // English.
      messages.Add("log.updatepause.4", new string[] { "部分更新服务恢复尚未确认：", "Recovery is not yet confirmed for some update services: ", "一部の更新サービスの復元をまだ確認できません：" });
      messages.Add("log.vbstweak.1", new string[] { "无法读取 hypervisorlaunchtype 原状态 已取消修改", "Could not read the original hypervisorlaunchtype state, change cancelled" });
      messages.Add("log.vbstweak.2", new string[] { "关闭 VBS 和内存完整性写入或回读失败 已回滚", "Disabling VBS and Memory Integrity: write or read-back failed, rolled back" });
      // This is followed by the bcdedit return code and then log.vbstweak.4. For example, code 1
      // gives "Disabling hypervisor failed, bcdedit rc 1 registry changes rolled back".
      messages.Add("log.vbstweak.3", new string[] { "停用 hypervisor 失败 bcdedit rc ", "Disabling hypervisor failed, bcdedit rc " });
      messages.Add("log.vbstweak.4", new string[] { " 已回滚注册表改动", " registry changes rolled back" });
      messages.Add("log.vbstweak.5", new string[] { "无法持久化 VBS 修改状态 已回滚本轮设置", "Could not persist VBS change state, this round's settings rolled back" });
      messages.Add("log.vbstweak.6", new string[] { "VBS 和内存完整性已关 hypervisor 已停用 重启后生效 WSL2 Docker Hyper-V 将失效", "VBS and Memory Integrity disabled, hypervisor off, takes effect after reboot. WSL2, Docker, and Hyper-V will stop working" });
      messages.Add("log.vbstweak.7", new string[] { "关闭 VBS 和 hypervisor 失败 ", "Disabling VBS and hypervisor failed " });
      messages.Add("log.vbstweak.8", new string[] { "系统设置已还原 但状态标志写入失败 下次启动将再次校正", "System settings restored, but the state flag write failed, will correct again at next startup" });
      messages.Add("log.vbstweak.9", new string[] { "已还原 VBS 和内存完整性 + hypervisorlaunchtype ", "Restored VBS and Memory Integrity + hypervisorlaunchtype " });
      messages.Add("log.vbstweak.10", new string[] { "已还原 VBS 和内存完整性 hypervisor 未经 Pavise 修改 未触碰", "Restored VBS and Memory Integrity, hypervisor was not modified by Pavise, untouched" });
      // This is followed by a return code and then log.vbstweak.12, in the same form as the
      // apply-side pair above.
      messages.Add("log.vbstweak.11", new string[] { "还原 VBS 和 hypervisor 未完全成功 bcdedit rc ", "Restoring VBS and hypervisor did not fully succeed, bcdedit rc " });
      messages.Add("log.vbstweak.12", new string[] { " 快照已保留，可重试一次", " snapshot preserved; one retry is possible" });
      messages.Add("log.vbstweak.13", new string[] { "还原 VBS 和 hypervisor 失败 ", "Restoring VBS and hypervisor failed " });
      // "15 seconds" is fixed text and ends in a space for a detail appended after "terminated".
      messages.Add("log.vbstweak.14", new string[] { "bcdedit 超过 15 秒未返回 已终止 ", "bcdedit did not return within 15 seconds, terminated " });
      // The English ends with "for" and no trailing space, while the Chinese is complete as it
      // stands. Text appended after the English must supply its own leading space.
      messages.Add("log.fso.1", new string[] { "已禁用全屏优化", "Fullscreen optimizations disabled for" });
      messages.Add("log.fso.2", new string[] { "已恢复全屏优化", "Fullscreen optimizations restored for" });
      messages.Add("log.fso.3", new string[] { "全屏优化设置回读核验失败", "Fullscreen optimizations write verification failed for" });
      // These are short labels for the two GPU kinds and take no placeholder.
      messages.Add("t.gpuinventory.1", new string[] { "核显", "iGPU" });
      messages.Add("t.gpuinventory.2", new string[] { "独显", "dGPU" });
      messages.Add("log.gpuinventory.3", new string[] { "在场显卡枚举失败 ", "Present GPU enumeration failed " });
      // This is followed by a count and then log.gpuinventory.5, which starts with a space. For
      // example, 2 gives "GPU enumeration: skipped 2 card(s) no longer in this machine, ...".
      messages.Add("log.gpuinventory.4", new string[] { "显卡枚举 跳过 ", "GPU enumeration: skipped " });
      messages.Add("log.gpuinventory.5", new string[] { " 块已经不在机器上的卡 驱动类键留着历史记录 拔掉不会自己删", " card(s) no longer in this machine, the driver class keys keep historical entries and are not removed on unplug" });
      // This ends with "first affected adapter " and a space, so the adapter name goes last.
      messages.Add("log.gpuinventory.6", new string[] { "显卡枚举 DXCore 未报告核显独显属性 退回总线号与显存启发式判断 首个受影响适配器 ", "GPU enumeration: DXCore did not report integrated/discrete, falling back to bus-number and VRAM heuristics; first affected adapter " });
      messages.Add("log.dxcoregpuprobe.1", new string[] { "DXCore 显卡探测超时 放弃驱动报告 使用备用判定", "DXCore GPU probe timed out, dropping the driver report and using the fallback heuristic" });
      messages.Add("env.performance.unverified", new string[] { "配置已记录 · 重启状态待验证", "Configuration recorded; restart status unverified" });
      // This has three placeholders: {0} target, {1} current and {2} system finest, all in
      // milliseconds. For example, 0.5, 1.0 and 0.5 give "Target 0.5 ms · Current 1.0 ms · System
      // finest 0.5 ms". The number format comes from the arguments.
      messages.Add("env.gtimer.readback", new string[] { "目标 {0} ms · 当前 {1} ms · 系统最细 {2} ms", "Target {0} ms · Current {1} ms · System finest {2} ms" });
      messages.Add("env.gtimer.query-unverified", new string[] { "计时器请求已持有，暂时无法读取实际精度", "Timer request is held; actual resolution cannot currently be read" });
      // The env.gtimer.state keys each carry a state suffix (ready, locked, limited and so on) and
      // a full sentence. None has a placeholder, so a state is shown by picking its key.
      messages.Add("env.gtimer.state.ready", new string[] { "配置已生效，等待进入对局；目前未持有精度请求。", "Configuration is ready. Waiting for a match; no timer request is currently held." });
      messages.Add("env.gtimer.state.locked", new string[] { "已请求 0.5 ms，最近一次读回已达标；表示当前精度，不代表永久锁定。", "The 0.5 ms request is held and the latest reading meets the target. This is a current reading, not a permanent lock." });
      messages.Add("env.gtimer.state.limited", new string[] { "已请求 0.5 ms，但当前读回值未达标；“系统最细”表示系统支持的最小计时间隔。", "The 0.5 ms request is held, but the current reading misses the target. System finest is the smallest interval supported by Windows." });
      // The suffix "query-unverified" appears both here and in env.gtimer.query-unverified above.
      // They are different keys with different wording, so one cannot stand in for the other.
      messages.Add("env.gtimer.state.query-unverified", new string[] { "已发出请求，但无法验证实际精度；暂时不能确认达到 0.5 ms。", "A request is held, but the actual resolution cannot be verified. The 0.5 ms target is not confirmed." });
      messages.Add("env.gtimer.state.pending-reboot", new string[] { "配置已写入，等待重启电脑；尚未开始对局精度请求。", "Configuration was written. Restart Windows before match timer requests can begin." });
      messages.Add("env.gtimer.state.restore-pending-reboot", new string[] { "原配置已还原，等待重启电脑生效；不会再为对局申请 0.5 ms。", "The original configuration was restored and needs a Windows restart. No new match timer requests will be made." });
      messages.Add("env.gtimer.state.unverified", new string[] { "暂时无法确认配置是否已经过重启生效；此状态不代表已达到 0.5 ms。", "Cannot yet confirm whether the configuration took effect after a restart. This does not confirm 0.5 ms." });
      messages.Add("env.gtimer.state.failed", new string[] { "配置、精度申请或释放未完成，可能仍有请求或设置待恢复；请查看日志。", "Configuration, request or release did not complete. A request or setting may still need recovery; check the log." });
      messages.Add("env.gtimer.state.stopped", new string[] { "本阶段执行已停止，恢复记录已保留；请查看日志。", "Execution stopped for this phase. Recovery records are retained; check the log." });
      messages.Add("env.gtimer.state.restore-failed", new string[] { "原配置尚未完全还原，恢复记录已保留供重试；请查看日志。", "The original configuration was not fully restored. Recovery records are retained for retry; check the log." });
      messages.Add("env.gtimer.state.restored", new string[] { "Pavise 的配置已恢复，当前未持有请求；其他程序仍可能维持较高精度。", "Pavise's configuration is restored and no request is held. Other applications may still keep a finer resolution." });
      messages.Add("env.gtimer.state.unsupported", new string[] { "当前 Windows 版本不支持此全局计时配置，Pavise 不会据此申请 0.5 ms。", "This Windows version does not support this global timer configuration, so Pavise will not request 0.5 ms through it." });
      messages.Add("env.gtimer.state.requested", new string[] { "已执行对局精度请求，仍需实际读回才能确认是否达到 0.5 ms。", "A match timer request was made. An actual reading is still needed to confirm 0.5 ms." });
      messages.Add("env.gtimer.state.pending", new string[] { "已选择开启，正在等待配置确认；尚未确认 0.5 ms 生效。", "Enabled in settings and awaiting configuration confirmation. The 0.5 ms target is not yet confirmed." });
      messages.Add("env.gtimer.state.off", new string[] { "功能已关闭，Pavise 当前未持有请求；其他程序仍可能维持较高精度。", "The feature is off and Pavise holds no timer request. Other applications may still keep a finer resolution." });
      // This is the last entry added. Like the rest of the env.gtimer.state group, it has two
      // slots and no placeholder.
      messages.Add("env.gtimer.state.release-pending", new string[] { "关闭已提交，但当前精度请求尚未释放。", "Turning off was requested, but the timer request has not yet been released." });
    }
  }
}
