/*
 * Builds the app's shared text table by adding entries to a dictionary that the caller supplies.
 * Each entry maps a dotted message key to an array of translations: Chinese text first, English
 * second, and for some keys Japanese third, so each array has two or three elements. The method
 * only adds entries and returns nothing. Because Dictionary.Add throws ArgumentException on a key
 * already present, this method can run only once per dictionary, and its keys must not clash with
 * keys that other code adds to the same dictionary. Many texts contain composite-format
 * placeholders such as {0}, or are fragments that begin or end with a space so they can be joined
 * to other text.
 */
using System.Collections.Generic;

namespace PaviseApp {
    internal static partial class Lang {
        /// <summary>
        /// Adds entries one by one in source order. If a key already exists, Add throws partway
        /// through, and the entries added before it stay in the dictionary. A null dictionary fails
        /// on the first Add with a NullReferenceException. The method creates no dictionary of its
        /// own, so the caller owns and keeps the table.
        /// </summary>
        private static void AddCommonMessages(Dictionary<string, string[]> messages) {
            // A translation's position in the array identifies its language: index 0 is Chinese, 1
            // is English, 2 is Japanese. A new translation for an existing key goes into the next
            // index in that order. Reordering the elements would swap languages for that key.
            messages.Add("configpreset.label", new[] { "预设", "Preset", "プリセット" });
            // The English text uses a typographic right single quote rather than an ASCII
            // apostrophe. Editing it with a plain apostrophe changes the stored string.
            messages.Add("configpreset.default", new[] { "作者同款", "Author’s setup", "作者の設定" });
            messages.Add("configpreset.extreme", new[] { "极限配置", "Extreme setup", "極限設定" });
            messages.Add("configpreset.guide", new[] { "一键配置", "One-click setup", "ワンクリック設定" });
            // This array has only Chinese and English elements, so its length is 2, while
            // neighbouring keys such as configpreset.guide have length 3. Any read of index 2 on
            // this key's array would be out of range.
            messages.Add("configpreset.guide.intro", new[] { "选择一套性能配置，点击应用。游戏卡片的深度调优单独设置。", "Choose a performance setup to apply. Configure each game card's Advanced tuning separately." });
            messages.Add("configpreset.guide.author.body", new[] { "作者当前使用的游戏配置，兼顾日常使用与游戏体验。应用后需重启电脑。", "The author's current gaming setup, balancing everyday use and gaming. Restart the PC after applying.", "作者が現在使用している、普段使いとゲーム体験を両立する設定。適用後はPCを再起動してください。" });
            messages.Add("configpreset.guide.extreme.body", new[] { "采用更积极的性能设置，包含 GPU 频率与功耗上限配置。应用后需重启电脑。", "More aggressive performance settings, including maximum GPU clock and power-limit requests. Restart the PC after applying.", "GPUの最大クロックと電力上限の要求を含む、より積極的な性能設定。適用後はPCを再起動してください。" });
            messages.Add("configpreset.guide.recommended", new[] { "推荐", "Recommended", "おすすめ" });
            messages.Add("configpreset.guide.aggressive", new[] { "激进", "Aggressive", "積極的" });
            messages.Add("configpreset.guide.current", new[] { "当前配置", "Current setup", "現在の設定" });
            messages.Add("configpreset.guide.action", new[] { "点击应用", "Click to apply", "クリックして適用" });
            messages.Add("configpreset.guide.working", new[] { "正在应用配置，请稍候…", "Applying settings…", "設定を適用中…" });
            messages.Add("configpreset.guide.close", new[] { "关闭", "Close", "閉じる" });
            messages.Add("configpreset.custom", new[] { "自定义", "Custom", "カスタム" });
            // The English text ends with a space and the Chinese and Japanese texts end with a
            // full-width colon. Whatever is joined after them therefore reads "Current: Custom" in
            // English and runs on directly after the colon in the other two.
            messages.Add("configpreset.current", new[] { "当前：", "Current: ", "現在：" });
            messages.Add("configpreset.selected", new[] { "待应用：", "Selected: ", "適用候補：" });
            messages.Add("configpreset.choose", new[] { "选择配置预设", "Choose configuration preset", "構成プリセットを選択" });
            messages.Add("configpreset.apply", new[] { "应用", "Apply", "適用" });
            messages.Add("configpreset.applyfull", new[] { "应用所选配置预设", "Apply selected configuration preset", "選択したプリセットを適用" });
            messages.Add("configpreset.working", new[] { "应用中", "Applying", "適用中" });
            // Like configpreset.guide.intro, this key has no Japanese element, so its array length
            // is 2.
            messages.Add("configpreset.description", new[] { "批量设置支持的性能功能，保留智能／竞技场景和游戏卡片的深度调优设置。", "Configures supported performance features while preserving the Smart/Competitive scene and each game card's Advanced tuning." });
            messages.Add("configpreset.result", new[] { "预设应用结果", "Preset results", "プリセット適用結果" });
            messages.Add("configpreset.status.applied", new[] { "已设置", "Configured", "設定済み" });
            messages.Add("configpreset.status.unchanged", new[] { "保持", "Unchanged", "変更なし" });
            messages.Add("configpreset.status.skipped", new[] { "已跳过", "Skipped", "スキップ" });
            messages.Add("configpreset.status.failed", new[] { "未完成", "Incomplete", "未完了" });
            messages.Add("configpreset.busy", new[] { "当前有设置正在处理，请稍后重试。", "Settings are being processed. Try again shortly.", "設定処理中です。しばらくしてから再試行してください。" });
            messages.Add("configpreset.restart", new[] { "需重启后生效", "Restart required", "再起動後に反映" });
            messages.Add("workflow.more", new[] { "更多操作", "More actions", "その他の操作" });
            messages.Add("workflow.game.waiting", new[] { "等待游戏启动", "Waiting for a game", "ゲームの起動を待機中" });
            messages.Add("workflow.attention.action.logs", new[] { "查看日志", "View logs", "ログを見る" });
            // Keys with the nav. prefix hold short navigation labels. Some have three languages
            // (nav.corescheduling, nav.white) and the rest have two, so lengths are mixed even
            // within one prefix.
            messages.Add("nav.corescheduling", new[] { "核心调度", "Core Scheduling", "コアスケジューリング" });
            messages.Add("sec.intel", new[] { "Intel 驱动，全局会话设置", "Intel driver, global session settings" });
            messages.Add("nav.tame", new[] { "反作弊", "Anti-Cheat" });
            messages.Add("nav.white", new[] { "白名单", "Whitelist", "ホワイトリスト" });
            messages.Add("nav.log", new[] { "日志", "Logs" });
            messages.Add("nav.set", new[] { "设置", "Settings" });
            messages.Add("nav.about", new[] { "关于", "About" });
            messages.Add("nav.overview", new[] { "概览", "Overview" });
            messages.Add("nav.library", new[] { "游戏库", "Game Library" });
            messages.Add("col.ux.closed", new[] { "已关闭", "Closed" });
            messages.Add("col.proc.none", new[] { "未运行", "Not running" });
            messages.Add("ui.scroll.vertical", new[] { "垂直滚动条", "Vertical scroll bar" });
            messages.Add("fbd.game", new[] { "选择游戏所在的文件夹", "Select the game's folder", "ゲームのフォルダーを選択" });
            messages.Add("sec.appearance", new[] { "视觉定制", "Personalization", "ビジュアル設定" });
            messages.Add("btn.backdrop.set", new[] { "选择图片", "Choose image" });
            messages.Add("btn.backdrop.change", new[] { "更换图片", "Change image" });
            messages.Add("btn.backdrop.reset", new[] { "恢复默认", "Reset" });
            messages.Add("sec.theme", new[] { "模式主题色", "Mode accent colors" });
            messages.Add("lock.na", new[] { "本机不适用", "Not applicable here" });
            messages.Add("lock.external", new[] { "系统已开启", "Already on in the system" });
            messages.Add("title.noelev", new[] { "未提权，压制类功能无效", "Not elevated; suppression features are inactive" });
            messages.Add("title.admin", new[] { "管理员权限", "Administrator" });
            // {0} is a composite-format placeholder, and each translation keeps exactly one.
            // Formatting the English text with a single argument "X" gives "Guarding X". A
            // translation with no {0} would silently drop the argument.
            messages.Add("title.guard", new[] { "守护中 {0}", "Guarding {0}" });
            messages.Add("btn.remove", new[] { "移除选中", "Remove selected" });
            messages.Add("st.off", new[] { "已关闭", "Off" });
            messages.Add("st.mon", new[] { "监控中，未检测到列表内的游戏", "Monitoring; no game from the list detected" });
            // The English sentence places {0} mid-sentence and the Chinese one places it after a
            // verb. Placeholders keep their meaning by number, not position, so word order can
            // differ between languages as long as the same numbers appear.
            messages.Add("st.armed", new[] { "已就位 {0}，进入对局画面自动接管", "Armed for {0}; takes over automatically when the match screen appears" });
            // This text uses two placeholders, {0} for the name and {1} for the remaining seconds,
            // and both languages use them in the same sense. With arguments "Game" and 30 the
            // English reads "Game exited; 30s grace remaining; ...". Formatting with fewer than
            // two arguments throws FormatException.
            messages.Add("st.grace", new[] { "{0} 已退出，剩余 {1} 秒宽限，后台已先行还原，重新进入游戏可无缝续接", "{0} exited; {1}s grace remaining; background already restored, re-entering the game resumes seamlessly" });
            // {0} is the name and {1} a count. The English "processes" stays plural whatever the
            // count, so a count of 1 still reads "1 processes suppressed".
            messages.Add("st.active", new[] { "激活中 {0}，已压制 {1} 个进程", "Active on {0}; {1} processes suppressed" });
            // Both languages use the same separator, a middle dot padded with one space on each
            // side. Parts joined with it read "A · B".
            messages.Add("st.sep", new[] { " · ", " · " });
            // Two placeholders separated by a single space, identical in both languages apart from
            // the leading word, so the two arguments print side by side.
            messages.Add("st.boost", new[] { "已提优 {0} {1}", "Boosted {0} {1}" });
            messages.Add("st.hp", new[] { "高性能电源", "High-performance power" });
            messages.Add("st.pr", new[] { "电源就绪", "Power ready" });
            messages.Add("white.platform.badge", new[] { "平台保护", "Platform", "プラットフォーム" });
            // The Chinese and Japanese texts use a full-width colon and the English one an ASCII
            // colon with a space before {0}.
            messages.Add("white.platform.detected", new[] { "本机平台：{0}", "Detected platforms: {0}", "検出したプラットフォーム：{0}" });
            messages.Add("white.platform.restore", new[] { "恢复平台保护", "Restore platform protection", "プラットフォーム保護を復元" });
            // Only the Japanese text contains embedded \r\n\r\n, which splits it into two
            // paragraphs with a blank line between. The Chinese and English texts are single
            // paragraphs, so line layout differs by language for this key.
            messages.Add("white.platform.hint", new[] { "移除后可按后台规则压制该平台，重启和更新后保留选择。游戏、手动白名单及其他保护仍有效；点击「恢复平台保护」可还原。", "Removal allows the platform to be suppressed; the choice survives restarts and updates. Games, your whitelist and other protections remain. Use Restore platform protection to undo.", "保護項目を削除すると 通常のバックグラウンド規則が適用されます。再起動や更新後も選択を保持します。\r\n\r\nゲーム本体と手動の許可リストは別に保護されます。保護の復元で再び有効にできます。" });
            messages.Add("white.auto.badge", new[] { "自动规则", "Automatic" });
            messages.Add("white.auto.state", new[] { "查看全部", "View all" });
            messages.Add("white.auto.system", new[] { "Windows 系统进程", "Windows system processes", "Windows システムプロセス" });
            messages.Add("white.auto.system.list", new[] { "系统预置进程：{0}", "System presets: {0}", "システム既定プロセス：{0}" });
            messages.Add("white.auto.details.system.note", new[] { "系统预置项集中展示，可搜索具体进程名。手动白名单和平台保护单独显示。", "System presets are grouped here. Search by process name. Manual rules and platform protection are listed separately.", "システムの既定項目をまとめて表示し、プロセス名で検索できます。手動の許可規則とプラットフォーム保護は別に表示します。" });
            messages.Add("white.auto.accel", new[] { "网游加速器", "Game network accelerators" });
            // white.auto.accel.list and white.auto.hardware.list hold identical text under
            // different keys. Only keys must be unique in the dictionary, not values, so changing
            // one does not affect the other.
            messages.Add("white.auto.accel.list", new[] { "明确进程：{0}", "Explicit processes: {0}" });
            messages.Add("white.auto.hardware", new[] { "显卡驱动与硬件功耗散热控制", "Graphics drivers and hardware power/thermal control" });
            messages.Add("white.auto.hardware.list", new[] { "明确进程：{0}", "Explicit processes: {0}" });
            messages.Add("white.auto.anticheat", new[] { "反作弊与游戏保护组件", "Anti-cheat and game protection" });
            messages.Add("white.auto.anticheat.list", new[] { "已识别：{0}", "Recognized: {0}" });
            messages.Add("white.auto.peripheral", new[] { "输入、音频与外设驱动链", "Input, audio, and peripheral chains" });
            messages.Add("white.auto.peripheral.list", new[] { "进程名关键词：{0}", "Process-name keywords: {0}" });
            messages.Add("white.auto.streaming", new[] { "直播与推流工具", "Live streaming and broadcast tools", "ライブ配信・送出ツール" });
            messages.Add("white.auto.streaming.list", new[] { "直播工具：{0}", "Broadcast tools: {0}", "配信ツール：{0}" });
            messages.Add("white.auto.details.products", new[] { "直播工具目录", "Broadcast tool catalog", "配信ツール一覧" });
            messages.Add("white.auto.voice", new[] { "语音通话软件", "Voice chat apps" });
            messages.Add("white.auto.voice.list", new[] { "语音软件：{0}", "Voice apps: {0}" });
            messages.Add("white.auto.details.voiceproducts", new[] { "语音软件目录", "Voice app catalog" });
            // Neither this note nor several other white.auto.details notes has a Japanese element,
            // while the neighbouring streaming and peripheral notes do.
            messages.Add("white.auto.details.voice.note", new[] { "只认进程名与程序文件名一致的进程，后台治理不压制它们；想让它们被压制，可在对局时关闭这些软件。", "Only processes whose name matches the program file are recognized, and background control leaves them alone. Close these apps during matches if you want them governed." });
            messages.Add("white.auto.details.streaming.note", new[] { "保护已识别的直播工具、专用组件和身份核验通过的子孙进程；已确认的成员在父进程退出后仍受保护。独立启动组件须单独识别，游戏家族压制不影响此保护。", "Protects recognized broadcast tools, dedicated components and verified descendants, including confirmed members whose parent has exited. Independent components need their own match. Game-family suppression does not disable this protection.", "認識した配信アプリと一覧の専用コンポーネント、および識別を確認した子孫プロセスを保護します。確認済みで実行中のメンバーは親の終了後も保護します。独立起動したコンポーネントには個別の照合規則が必要です。ゲーム関連のバックグラウンド制御を有効にしても、この保護は維持されます。" });
            messages.Add("white.auto.details.body", new[] { "当前版本的识别目录，可选择文本并复制。", "Recognition catalog for this version. Select text to copy." });
            // The texts mention names listed without the .exe extension. The strings themselves
            // contain no placeholder, so the names are shown by separate code.
            messages.Add("white.auto.details.processes", new[] { "明确进程名（不含 .exe）", "Explicit process names (without .exe)" });
            messages.Add("white.auto.details.peripheral.note", new[] { "名称、文件描述、产品名或公司名命中输入、音频与外设关键词，或命中本机在场设备派生的厂商词时自动保护。", "Names, file descriptions, product names, or company names matching input/audio/peripheral keywords, or vendor tokens from present devices, are protected automatically.", "名前・ファイル説明・製品名・会社名の入出力や周辺機器キーワード、または接続デバイスのメーカー名で自動保護します。" });
            messages.Add("white.auto.details.tokens", new[] { "模糊识别关键词（进程名中包含即命中）", "Fuzzy-match tokens (a process-name substring is enough)" });
            messages.Add("white.auto.details.hardware.note", new[] { "显卡驱动容器及功耗、睿频、风扇工具自动保护；名称关键词采用子串匹配。", "GPU driver containers and power, boost, and fan tools are protected using process-name substring matching.", "GPUドライバーのコンテナーと電力・ブースト・ファン制御ツールを自動保護します。プロセス名に含まれるキーワードで照合します。" });
            messages.Add("white.auto.details.groups", new[] { "反作弊分组与进程名（不含 .exe）", "Anti-cheat groups and process names (without .exe)" });
            messages.Add("white.auto.details.anticheatdirs", new[] { "反作弊专用目录（完整目录段匹配，含目录内辅助进程）", "Anti-cheat directories (complete directory segments, including helper processes)" });
            messages.Add("white.auto.details.namekeywords", new[] { "进程名关键词", "Process-name keywords" });
            messages.Add("white.auto.details.descriptionwords", new[] { "文件描述、产品名与公司名关键词", "Keywords in file descriptions, product names, and company names" });
            messages.Add("white.auto.details.vendors", new[] { "本机在场设备派生的厂商关键词", "Vendor tokens derived from devices currently present" });
            messages.Add("white.badge.family", new[] { "连子进程", "With children" });
            messages.Add("white.badge.name.sub", new[] { "按进程名匹配入口，并保护已验证的子进程", "Matches anchors by process name and protects verified descendants", "プロセス名で起点を照合し、確認済みの子孫を保護" });
            // white.state.running takes one count argument; white.state.idle has none. Both
            // describe the same row state in different cases.
            messages.Add("white.state.running", new[] { "{0} 个运行中", "{0} running" });
            messages.Add("white.state.idle", new[] { "未运行", "Not running" });
            messages.Add("white.required.locked", new[] { "系统必需的内置项，不可删除", "Built-in entry required by the system, cannot be removed" });
            // Written in the Windows file-dialog filter form: alternating label and pattern
            // segments separated by "|", with ";" joining patterns inside one segment. Each
            // language has three label/pattern pairs, six segments in all. Translations may change
            // the labels, but the patterns and the even segment count must stay intact, since the
            // filter form pairs each label with the segment that follows it.
            messages.Add("white.browse.filter", new[] { "程序或快捷方式|*.exe;*.lnk|程序|*.exe|快捷方式|*.lnk", "Programs or shortcuts|*.exe;*.lnk|Programs|*.exe|Shortcuts|*.lnk" });
            messages.Add("white.pick.title", new[] { "选运行中的程序", "Pick a running program" });
            messages.Add("white.pick.sub", new[] { "列出当前会话的应用，包含最小化和托盘应用；不含系统进程和反作弊。", "Lists apps in this session, including minimized and tray apps; excludes system processes and anti-cheat." });
            messages.Add("white.pick.busy", new[] { "正在枚举运行中的程序", "Enumerating running programs" });
            messages.Add("white.pick.failed", new[] { "读取程序失败，请重新打开窗口重试。", "Could not read programs. Reopen this window to retry." });
            messages.Add("white.pick.none", new[] { "未找到可添加的应用，可通过“添加 EXE”手动选择。", "No apps available to add. Use Add EXE to select one manually." });
            messages.Add("white.pick.count", new[] { "找到 {0} 个可添加的程序", "Found {0} programs to add" });
            messages.Add("white.pick.add", new[] { "加入白名单", "Add to whitelist" });
            // A single {0} carries the number of selected items. The English "Add 3" and Chinese
            // text differ only in wording around the same placeholder.
            messages.Add("white.pick.add.n", new[] { "加入 {0} 个", "Add {0}" });
            messages.Add("white.pick.procs", new[] { "{0} 进程", "{0} processes" });
            messages.Add("white.kind.family", new[] { "应用家族", "App family" });
            messages.Add("white.kind.path", new[] { "EXE 路径家族", "EXE path family", "EXEパス家族" });
            messages.Add("white.kind.name", new[] { "进程名", "Process name" });
            messages.Add("white.search", new[] { "搜索白名单", "Search whitelist" });
            messages.Add("white.kind.service", new[] { "服务", "Service" });
            messages.Add("white.service.add", new[] { "添加服务", "Add service" });
            messages.Add("white.service.title", new[] { "选择服务", "Choose services" });
            messages.Add("white.service.scope", new[] { "不启动服务，仅豁免普通后台治理（含微软后台）。若服务共用宿主，整个宿主从普通后台治理中豁免。", "Does not start services. Only ordinary background control is exempted, including Microsoft background. Shared service hosts are exempted as a whole from ordinary background control." });
            messages.Add("white.service.search", new[] { "按服务名或显示名搜索", "Search service or display name" });
            messages.Add("white.service.busy", new[] { "正在读取已安装的服务", "Reading installed services" });
            messages.Add("white.service.failed", new[] { "读取服务失败，请重新打开窗口重试。", "Could not read services. Reopen this window to retry." });
            messages.Add("white.service.none", new[] { "没有可添加的服务，已加入的服务不会重复列出。", "No services available to add. Services already listed are excluded." });
            // Two placeholders in the order shown count then total. With 5 and 40 the English
            // reads "Showing 5 / 40 services".
            messages.Add("white.service.count", new[] { "显示 {0} / {1} 个服务", "Showing {0} / {1} services" });
            // Three placeholders: {0} is the added count, {1} the count not added, and {2} sits at
            // the very end after a space in English and directly after the full stop in Chinese.
            // With 2, 1 and "reason text" the English reads "Added 2 services; 1 were not added.
            // reason text".
            messages.Add("white.service.add.failed", new[] { "已添加 {0} 个服务，{1} 个未添加。{2}", "Added {0} services; {1} were not added. {2}" });
            messages.Add("white.service.rule.sub", new[] { "服务名精确匹配 · 仅普通后台治理", "Exact service-name match · Ordinary background only" });
            messages.Add("white.service.rule.hint", new[] { "仅豁免普通后台，含已并入的微软后台", "Ordinary background exemption only, including Microsoft background" });
            messages.Add("white.service.hosts", new[] { "{0} 个当前宿主", "{0} current hosts" });
            messages.Add("white.service.unmatched", new[] { "暂无已核验宿主", "No verified host" });
            messages.Add("white.service.pending", new[] { "宿主待核验", "Host awaiting verification" });
            // The white.service.state.* keys cover running, stopped, the four transitional states,
            // paused and an unknown fallback, each with two language elements.
            messages.Add("white.service.state.running", new[] { "运行中", "Running" });
            messages.Add("white.service.state.stopped", new[] { "未运行", "Not running" });
            messages.Add("white.service.state.starting", new[] { "正在启动", "Starting" });
            messages.Add("white.service.state.stopping", new[] { "正在停止", "Stopping" });
            messages.Add("white.service.state.resuming", new[] { "正在恢复", "Resuming" });
            messages.Add("white.service.state.pausing", new[] { "正在暂停", "Pausing" });
            messages.Add("white.service.state.paused", new[] { "已暂停", "Paused" });
            messages.Add("white.service.state.unknown", new[] { "状态未知", "Unknown" });
            messages.Add("white.matches", new[] { "当前匹配 {0} 个", "Currently matching {0}" });
            messages.Add("white.matches.pending", new[] { "正在核对当前匹配", "Checking current matches" });
            messages.Add("white.duplicate", new[] { "该规则已存在，或输入的不是有效的 EXE、进程名或服务名。", "This rule already exists, or the input is not a valid EXE, process name or service name." });
            messages.Add("white.save.failed", new[] { "白名单未能安全写入磁盘，本次修改未生效。请检查数据目录权限或磁盘状态。", "The whitelist could not be safely written to disk, so this change did not take effect. Check the data directory permissions or disk status." });
            messages.Add("white.required", new[] { "Windows 稳定运行所必需的内置保护，不可删除，仅匹配受信任的系统路径。", "Built-in protection required for Windows to run stably; cannot be removed, matches trusted system paths only." });
            messages.Add("white.required.badge", new[] { "内置保护", "Built-in protection" });
            messages.Add("white.reset.confirm", new[] { "恢复默认预设将删除全部自定义白名单规则，且无法撤销。", "Restoring the default preset will delete all custom whitelist rules and cannot be undone." });
            messages.Add("btn.roster.clear", new[] { "清空", "Clear" });
            messages.Add("sec.pergame", new[] { "逐游戏，对局开始时下发，结束后还原", "Per-game, applied at match start and restored afterwards" });
            messages.Add("sec.amd", new[] { "AMD 显卡，对局开始时全局生效，结束后还原", "AMD GPUs, applied globally at match start and restored afterwards" });
            messages.Add("sec.app", new[] { "常规", "General" });
            // dlg.ok, dlg.confirm, dlg.cancel and btn.cancel are separate keys even where their
            // texts match (both cancel keys read "Cancel"). Changing one leaves the other
            // unchanged.
            messages.Add("dlg.ok", new[] { "知道了", "Got it" });
            messages.Add("dlg.confirm", new[] { "确定", "OK" });
            messages.Add("dlg.cancel", new[] { "取消", "Cancel" });
            messages.Add("dlg.tag.info", new[] { "提示", "Info" });
            messages.Add("dlg.tag.warn", new[] { "注意", "Notice" });
            messages.Add("dlg.tag.danger", new[] { "警告", "Warning" });
            messages.Add("dlg.tag.done", new[] { "完成", "Done" });
            messages.Add("sec.maint", new[] { "维护", "Maintenance" });
            messages.Add("nav.graphics", new[] { "显卡", "Graphics" });
            messages.Add("nav.audit", new[] { "系统体检", "System Checkup" });
            messages.Add("nav.irq", new[] { "设备中断", "Device Interrupts" });
            messages.Add("btn.clean", new[] { "清理", "Clean" });
            messages.Add("btn.wipe", new[] { "重置软件", "Reset app" });
            messages.Add("btn.uninstall", new[] { "卸载 Pavise", "Uninstall Pavise" });
            messages.Add("btn.shader", new[] { "清理着色器缓存", "Clear shader caches" });
            messages.Add("btn.add", new[] { "添加", "Add" });
            messages.Add("btn.cancel", new[] { "取消", "Cancel" });
            messages.Add("msg.taskfail", new[] { "计划任务操作失败。若 Pavise 未以管理员身份运行，请提权后重试。", "Scheduled task operation failed. If Pavise is not running as administrator, elevate and try again." });
            messages.Add("tray.exit", new[] { "退出", "Exit" });
            messages.Add("tray.active", new[] { "Pavise 守护中 {0}", "Pavise guarding {0}" });
            messages.Add("tray.idle", new[] { "Pavise 待命，未检测到游戏", "Pavise standing by, no game detected" });
            messages.Add("tray.armed", new[] { "Pavise 已就位 {0}，进入对局自动接管", "Pavise ready {0}, will take over when a match starts" });
            messages.Add("tray.noelev", new[] { "Pavise 未提权，压制类功能无效", "Pavise not elevated, suppression features inactive" });
            // Keys under the t. prefix end in a number that is part of the key string only. The
            // dictionary looks up by the whole key, so insertion order does not matter; for
            // example, t.legacypurge.19 is added after t.versionmigrations.2.
            messages.Add("t.legacypurge.1", new[] { "Pavise 建的卓越性能计划", "Ultimate Performance plan created by Pavise" });
            messages.Add("t.legacypurge.2", new[] { "Pavise 托管电源方案", "Pavise managed power plan" });
            messages.Add("t.legacypurge.3", new[] { "核心停泊", "Core parking" });
            messages.Add("t.legacypurge.6", new[] { "无输入降级", "No-input throttling" });
            messages.Add("t.legacypurge.7", new[] { "电源滑块", "Power slider" });
            messages.Add("t.legacypurge.10", new[] { "网络优化", "Network optimization" });
            messages.Add("t.legacypurge.11", new[] { "时间片校正", "Time-slice correction" });
            messages.Add("t.legacypurge.14", new[] { "辅助功能拦截", "Accessibility interception" });
            messages.Add("t.legacypurge.16", new[] { "旧键鼠队列设置恢复", "Legacy keyboard/mouse queue recovery" });
            messages.Add("t.legacypurge.21", new[] { "MSI 修复", "MSI fix" });
            messages.Add("t.legacypurge.28", new[] { "未完成的进程状态记账", "Unfinished process state bookkeeping" });
            messages.Add("t.versionmigrations.2", new[] { "未知", "unknown" });
            messages.Add("t.legacypurge.19", new[] { "AMD 驱动调优", "AMD driver tuning" });
            // The Windows ETW function names StartTrace, EnableTraceEx2 and OpenTrace stay
            // untranslated in both languages. Each text ends with a space so an appended code
            // reads, for example, "StartTrace failed rc 5". The third text ends in "win32 " rather
            // than "rc ".
            messages.Add("t.etwprocesswatcher.1", new[] { "StartTrace 失败 rc ", "StartTrace failed rc " });
            messages.Add("t.etwprocesswatcher.2", new[] { "EnableTraceEx2 失败 rc ", "EnableTraceEx2 failed rc " });
            messages.Add("t.etwprocesswatcher.3", new[] { "OpenTrace 失败 win32 ", "OpenTrace failed win32 " });
            messages.Add("t.settings.1", new[] { "注册表配置键无法创建", "Could not create the registry settings key" });
            // Ends with a space in both languages so a following value is separated from the
            // label.
            messages.Add("t.taskhelper.4", new[] { "开机自启任务迁移 ", "Startup task migration " });
            messages.Add("t.taskhelper.5", new[] { "未知目标", "Unknown target" });
            // This text and t.taskhelper.7 are two halves of one sentence with a value between
            // them. The first ends in "the " and the second begins with a space. Joining the
            // first, "X" and the second gives "...old task missing the X silent-launch argument,
            // task rebuilt to add it".
            messages.Add("t.taskhelper.6", new[] { "开机自启任务参数刷新 旧任务缺少 ", "Startup task argument refresh: old task missing the " });
            messages.Add("t.taskhelper.7", new[] { " 静默启动参数 重建任务补齐", " silent-launch argument, task rebuilt to add it" });
            // Begins with a space in both languages, so it is meant to be appended after other
            // text rather than shown alone.
            messages.Add("t.taskhelper.12", new[] { " 笔记本用电池开机时可能不会自启", " on a laptop running on battery, autostart may not fire" });
            messages.Add("t.taskhelper.14", new[] { "无法确定当前用户身份 没有生成任务定义", "Could not determine the current user identity, task definition not generated" });
            messages.Add("t.taskhelper.15", new[] { "schtasks 超时未退出", "schtasks timed out without exiting" });
            // Padded with a space on both sides in both languages, so it sits between a preceding
            // message and a following reason without extra spacing.
            messages.Add("t.taskhelper.16", new[] { " 原因 ", " reason " });
            messages.Add("t.updatechecker.4", new[] { "没有连上更新服务 检查网络后重试", "Could not reach the update service; check the network and retry" });
            messages.Add("t.contactdialog.1", new[] { "Pavise 完全免费", "Pavise is completely free" });
            // The license identifier GPL-3.0 is kept verbatim in all three languages; only the
            // trailing words are translated.
            messages.Add("t.contactdialog.2", new[] { "GPL-3.0 开源", "GPL-3.0 open source", "GPL-3.0 オープンソース" });
            // These three fragments and the two after them are pieces of diagnostic sentences with
            // numbers inserted between them. Joining t.panelform.1, 7, t.panelform.2, 8 and
            // t.panelform.3 reads "Navigation item count 7 and PageId.Count 8 do not match". The
            // identifier PageId.Count is kept literal in both languages.
            messages.Add("t.panelform.1", new[] { "导航项数量 ", "Navigation item count " });
            messages.Add("t.panelform.2", new[] { " 与 PageId.Count ", " and PageId.Count " });
            messages.Add("t.panelform.3", new[] { " 不一致", " do not match" });
            // Both this text and t.panelform.5 end with a space so the offending item value can
            // follow directly, for example "Navigation visual order duplicates 3".
            messages.Add("t.panelform.4", new[] { "导航视觉排序含越界项 ", "Navigation visual order contains an out-of-range item " });
            messages.Add("t.panelform.5", new[] { "导航视觉排序重复了 ", "Navigation visual order duplicates " });
            // Like most keys in this table, this final entry has only Chinese and English
            // elements. Adding another entry after it follows the same rule: a key not yet present
            // in the dictionary, with translations in Chinese, English, Japanese order.
            messages.Add("t.panelformsettingspage.3", new[] { "手动清除全部配置", "Manually clear all configuration" });
        }
    }
}
