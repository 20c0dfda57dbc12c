/*
 * Registers the localized text for the game library, the Add Game scan window, the auto-add ignore
 * list, per-game options and related log lines. It does this by adding each message key, paired
 * with an array of translations, to a dictionary the caller passes in. Each array holds Chinese
 * first, English second, and a Japanese string third only where one is written. Dictionary.Add
 * throws an ArgumentException on a key already present, so every key must be unique here and
 * against anything else the caller puts in that dictionary. Calling this method twice on one
 * dictionary therefore throws. Some entries are whole sentences with {0}-style slots, and others
 * are fragments that read as one line only when joined in order.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

namespace PaviseApp
{
    internal static partial class Lang
    {
        // 库页面、手动添加、重命名、白名单提示。
        private static void AddLibraryMessages(System.Collections.Generic.Dictionary<string, string[]> messages)
        {
            // Every autoignore entry carries all three languages, so any of the three array slots
            // holds text for this dialog.
            messages.Add("autoignore.title",    new string[]{"自动入库忽略名单", "Automatic detection ignore list", "自動登録の除外リスト"});
            messages.Add("autoignore.close",    new string[]{"关闭", "Close", "閉じる"});
            // The description and autoignore.removed both tie restored detection to the
            // automatic-adding switch. If that condition changes, both strings need the same edit
            // in all three languages.
            messages.Add("autoignore.desc",     new string[]{"手动移除的游戏会留在这里。选择一条并移除，即可恢复自动识别；需开启自动入库。", "Manually removed games stay here. Remove an entry to allow automatic detection again. Automatic adding must be enabled.", "手動削除したゲームはここに記録されます。項目を除外から外すと再び自動検出できます。自動登録を有効にしてください。"});
            messages.Add("autoignore.empty",    new string[]{"没有忽略记录", "No ignored entries", "除外された項目はありません"});
            messages.Add("autoignore.emptyhint",new string[]{"当前没有游戏被排除在自动识别之外。", "No games are currently excluded from automatic detection.", "自動検出から除外されたゲームはありません。"});
            messages.Add("autoignore.select",   new string[]{"选择一款游戏，查看完整路径并恢复识别。", "Select a game to view its full path and allow detection again.", "ゲームを選択するとパスの確認と除外の解除ができます。"});
            messages.Add("autoignore.path",     new string[]{"程序路径", "Executable path", "実行ファイルのパス"});
            messages.Add("autoignore.resume",   new string[]{"移除并恢复识别", "Allow detection again", "除外を解除"});
            // autoignore.busy covers the pending save. autoignore.failed tells the user the entry
            // was kept, so its wording describes a failed save that leaves the ignore list as it
            // was.
            messages.Add("autoignore.busy",     new string[]{"正在保存…", "Saving…", "保存中…"});
            messages.Add("autoignore.failed",   new string[]{"未能保存，忽略记录已保留，请重试。", "Could not save. The ignored entry was retained. Please retry.", "保存できませんでした。除外記録は保持されています。再試行してください。"});
            messages.Add("autoignore.removed",  new string[]{"已恢复自动识别；开启自动入库后生效。", "Automatic detection allowed again. Enable automatic adding to use it.", "自動検出を再開できます。自動登録を有効にしてください。"});
            // {0} is the only slot, and in English it comes first: a count of 4 gives "4 ignored
            // entries", while the Chinese gives "已忽略 4 项".
            messages.Add("autoignore.count",    new string[]{"已忽略 {0} 项", "{0} ignored entries", "除外 {0} 件"});

            // From here on, many arrays have only two elements, so they carry no Japanese text.
            // Anything indexing these arrays by language has to cope with lengths of both two and
            // three. With 3 overrides, this tag reads "3 overrides".
            messages.Add("lib.config.tag",      new string[]{"独配 {0} 项", "{0} overrides"});
            messages.Add("lib.rename",          new string[]{"重命名", "Rename"});
            // {0} sits mid-sentence in both languages. The text states that renaming changes only
            // the display name, as log.gamemodelibrary.16 also does.
            messages.Add("lib.rename.sub",      new string[]{"设置 {0} 的显示名称，不影响进程识别。", "Set a display name for {0}; process detection is unchanged."});
            messages.Add("store.savefatal.title", new string[]{"配置不兼容或读写失败", "Incompatible configuration or read/write failure"});
            // The single {0} is set off by CRLF pairs. The inserted text therefore appears on its
            // own line, followed by a blank line and then the exit notice.
            messages.Add("store.savefatal.body",  new string[]{
                "配置不兼容或游戏库读写失败。系统改动已还原，旧配置、日志与注册表设置已清除：\r\n{0}\r\n\r\n程序将退出，请重新启动。",
                "Configuration is incompatible or the game library could not be read or written. System changes were restored; old configuration, logs and registry settings were cleared:\r\n{0}\r\n\r\nThe app will exit. Restart it to continue."});
            // This body has two slots, {0} and {1}, each on its own line and separated by blank
            // lines. If formatted with string.Format, both arguments are needed, because a slot
            // index without a matching argument raises a FormatException.
            messages.Add("store.savefatal.deletefail", new string[]{
                "配置不兼容或游戏库读写失败，重置未完成：\r\n{0}\r\n\r\n{1}\r\n\r\n程序将退出。请保留配置和恢复记录，关闭占用文件的程序，再启动重试还原。",
                "Configuration is incompatible or the game library could not be read or written. Reset is incomplete:\r\n{0}\r\n\r\n{1}\r\n\r\nThe app will exit. Keep configuration and recovery records, close apps holding the files, then restart to retry restoration."});

            // scan.title has no Japanese text, while scan.hint, scan.folder and scan.picked.tag
            // do. Within this block, array length varies from key to key.
            messages.Add("scan.title",          new string[]{"添加游戏","Add Game"});
            messages.Add("scan.hint",           new string[]{"自动列出已安装游戏和运行中的程序；有多个入口时请逐项选择。未找到时，可浏览或拖入 EXE、快捷方式和游戏文件夹。","Installed games and running apps appear here. Choose entries individually when needed, or browse/drop an EXE, shortcut or game folder.","インストール済みゲームと実行中のアプリを表示します。候補が複数あれば個別に選択してください。EXE、ショートカット、ゲームフォルダーの参照・ドロップも可能です。"});
            messages.Add("scan.browse",         new string[]{"浏览文件","Browse Files"});
            messages.Add("scan.folder",         new string[]{"浏览文件夹","Browse Folder","フォルダーを参照"});
            messages.Add("scan.picked.tag",     new string[]{"手动添加","Picked","手動追加"});
            messages.Add("scan.choice.tag",     new string[]{"请选择入口","Choose entry","起動先を選択"});
            // Every language ends this text with a colon, so it reads as a lead-in to the folder
            // names placed after it.
            messages.Add("scan.folder.none",    new string[]{"这些文件夹里没有找到可运行的游戏程序：","No runnable game program was found in these folders:","これらのフォルダーにゲームの実行ファイルが見つかりません："});
            messages.Add("scan.running.tag",    new string[]{"运行中","Running"});
            messages.Add("scan.stopped.tag",    new string[]{"已退出","Exited"});
            // The percent sign is part of the text, so the slot takes a bare number: 87 gives
            // "Rendering, GPU 87%".
            messages.Add("scan.renderer.tag",   new string[]{"正在渲染 GPU {0}%","Rendering, GPU {0}%"});
            messages.Add("scan.busy",           new string[]{"正在读取各平台的安装记录","Reading install records from each platform"});
            // {0} is the total found and {1} the part not yet added. With 5 and 2, the English
            // reads "Found 5, 2 of which are not yet added".
            messages.Add("scan.count",          new string[]{"找到 {0} 个，其中 {1} 个尚未加入","Found {0}, {1} of which are not yet added"});
            messages.Add("scan.stage.running",  new string[]{"正在枚举有窗口的运行中程序","Enumerating running programs with windows"});
            messages.Add("scan.stage.gpu",      new string[]{"正在采样 GPU 以确定渲染进程，需要数秒","Sampling the GPU to determine the rendering process; takes a few seconds"});
            // Three spaces separate the {0} text from the {1} count in both languages. With the
            // text "Enumerating running programs with windows" and 3, the English becomes that
            // text, three spaces, then "3 found".
            messages.Add("scan.stage.count",    new string[]{"{0}   已找到 {1} 个","{0}   {1} found"});
            // The three-second interval is written into the text itself in both languages, not
            // filled from a slot.
            messages.Add("scan.live",           new string[]{"每 3 秒自动刷新","Auto-refreshes every 3s."});
            messages.Add("scan.none",           new string[]{"未找到候选程序。启动游戏后会自动出现，也可浏览文件添加。","No candidates found. Start a game or browse for an EXE or shortcut."});
            messages.Add("scan.all",            new string[]{"全选","Select all"});
            messages.Add("scan.already",        new string[]{"已在库中","Already in library"});
            // scan.add.n and scan.added each take one count. The English "Added {0} games" keeps
            // the plural noun, so a count of 1 reads "Added 1 games".
            messages.Add("scan.add.n",          new string[]{"添加 {0} 个","Add {0}"});
            messages.Add("scan.added",          new string[]{"已加入 {0} 个游戏","Added {0} games"});

            // lib.family.compact and lib.family.suppress have the same Chinese text but are
            // separate keys. They differ in their English wording and in whether a Japanese string
            // exists.
            messages.Add("lib.family.compact",     new string[]{"压制家族后台","Family background","関連バックグラウンド"});
            // Each of the three string literals on separate lines is one array element, in the
            // usual Chinese, English, Japanese order.
            messages.Add("lib.cores.toggle.tip",   new string[]{"开启或关闭本游戏的手动核心配置；未配置时点击进入选核。关闭后恢复共享，不影响其他游戏。",
                                                                "Enable or disable this game's manual core configuration. Click to configure if none is saved. Disabling restores shared cores without affecting other games.",
                                                                "手動コア設定を切り替えます。未設定の場合はクリックして設定。オフで共有に戻り、他のゲームには影響しません。"});
            messages.Add("lib.cores.tip",          new string[]{"为此游戏选择核心与核心隔离；硬亲和性随隔离自动启用。","Choose this game's cores and isolation; hard affinity is automatic with isolation.","このゲームのコアとコア分離を設定します。ハードアフィニティは分離と連動して自動で有効になります。"});
            messages.Add("lib.family.suppress",    new string[]{"压制家族后台","Suppress family background"});
            // The body names the badge by the same wording as lib.renderer.observed. Changing that
            // label means updating this text too, in both languages.
            messages.Add("lib.family.gated.body",  new string[]{
                "尚未观测到此 EXE 的渲染活动。请先进入对局，出现「已观测渲染」后再设置家族后台压制。",
                "No rendering has been observed for this EXE. Enter a match first, then configure family suppression after the Render observed badge appears."});
            messages.Add("lib.family.tip",         new string[]{"仅对本游戏生效。开启后可压制符合后台规则的关联进程及 Steam 主程序、网页和覆盖层，可能影响平台功能。游戏、候选、白名单及独立录屏、硬件和输入音频保护保留；需用的 Steam 进程可加白。",
                                                                "For this game only. Allows eligible related processes, Steam and its web/overlay helpers to be suppressed, which may affect platform features. Games, candidates, whitelist, independent recording, hardware and input/audio stay protected. Whitelist Steam processes you need."});
            messages.Add("lib.renderer.observed",  new string[]{"已观测渲染","Render observed"});
            messages.Add("lib.renderer.pending",   new string[]{"暂未确认","Not confirmed"});
            // The observed and pending tips both speak of a per-EXE record. The observed tip
            // states that a changed entry or file needs a new observation, which matches
            // lib.render.observation.FileChanged and ProfileChanged.
            messages.Add("lib.renderer.observed.tip", new string[]{"此 EXE 已有 GPU 3D 活动记录，仍需核对是否为游戏本体。更换入口或文件变化后重新观测。",
                                                                  "GPU 3D activity was recorded for this EXE; check that it is the game itself. A changed entry or file requires a new observation."});
            messages.Add("lib.renderer.pending.tip", new string[]{"尚无此 EXE 的渲染记录。请保持家族后台压制关闭，进入对局后再核对。",
                                                                  "No render activity recorded for this EXE. Keep family suppression off and check again after entering a match."});
            messages.Add("lib.family.warning.title", new string[]{"不建议开启家族后台压制","Family suppression is not recommended"});
            messages.Add("lib.family.warning.target", new string[]{"当前游戏入口 · 完整路径可复制","Current game entry · full path can be copied"});
            messages.Add("lib.family.warning.noexe", new string[]{"尚未指定明确的 EXE","No specific EXE has been selected"});
            // Paragraphs are split by CRLF pairs, giving three paragraphs per language. The named
            // executables appear only as examples in the text.
            messages.Add("lib.family.warning.body", new string[]{
                "建议保持关闭。开启后可压制关联后台及 Steam 主程序、网页和覆盖层，可能导致加载、聊天或浮层异常；每次开启都会提醒。\r\n\r\n请选择游戏本体 EXE：英雄联盟选 League of Legends.exe，CS:GO 选游戏程序，勿选 Steam.exe 或大厅。渲染记录不能证明压制关联进程安全。\r\n\r\n游戏、候选、白名单、独立录屏及输入音频仍受保护。需用的 Steam 进程可加白；异常时关闭本项。",
                "Keep this off unless needed. It allows related background apps, Steam and its web/overlay helpers to be suppressed, which may disrupt loading, chat or overlays. A warning appears every time.\r\n\r\nSelect the game EXE: League of Legends.exe for League, or the CS:GO game program, not Steam.exe or a lobby. Render activity does not establish that suppressing related processes is safe.\r\n\r\nGames, candidates, whitelist, independent recording and input/audio stay protected. Whitelist Steam processes you need; turn this off if issues occur."});
            messages.Add("lib.family.warning.cancel", new string[]{"保持关闭（推荐）","Keep off (recommended)"});
            messages.Add("lib.family.warning.enable", new string[]{"仍要开启","Enable anyway"});
            messages.Add("lib.family.changed",     new string[]{"游戏入口刚刚发生变化。已保留当前设置，请核对新入口后重新操作。",
                                                                "The game entry just changed. Its current setting was kept. Review the new entry and try again."});
            messages.Add("lib.family.save.failed", new string[]{"未能保存此设置。条目可能已更新，请核对后重试。",
                                                                "This setting could not be saved. The entry may have changed; review it and try again."});
            // This line begins with "#", the same prefix as t.autoadd.1 and the whitelist header
            // lines t.gamemodelibrary.23 to 25.
            messages.Add("lib.family.whitelist.note", new string[]{"# 家族后台压制由游戏库逐项设置；默认保护，白名单独立生效",
                                                                 "# Family background suppression is set per game in the library; protected by default, with the whitelist applied independently."});
            messages.Add("lib.render.observation.failed", new string[]{"渲染观察记录保存失败","Render observation could not be saved"});
            messages.Add("lib.render.observation.saved",  new string[]{"已观察渲染活动","Render activity observed"});
            // The three slots are a name, a number shown after "pid", and a status string. For
            // example, "game.exe", 1234 and "Sampling started" give "Render observation
            // game.exe(pid 1234): Sampling started" in English. The Chinese text has no colon
            // before the status.
            messages.Add("lib.render.observation.trace",  new string[]{"渲染观测 {0}(pid {1}) {2}",
                                                                       "Render observation {0}(pid {1}): {2}",
                                                                       "描画観測 {0}(pid {1}): {2}"});
            // These keys differ only by their PascalCase suffix, and that suffix is part of the
            // key. Any lookup has to spell it exactly as written here, as with the autoadd.reason
            // keys below.
            messages.Add("lib.render.observation.Started",              new string[]{"开始采样", "Sampling started", "サンプリング開始"});
            messages.Add("lib.render.observation.Recorded",             new string[]{"已记录 GPU 3D 活动", "GPU 3D activity recorded", "GPU 3D 動作を記録済み"});
            messages.Add("lib.render.observation.ForegroundWaiting",    new string[]{"等待游戏回到前台", "Waiting for the game to return to the foreground", "ゲームが前面に戻るのを待機"});
            messages.Add("lib.render.observation.SamplingBusy",         new string[]{"等待其他 GPU 采样结束", "Waiting for another GPU sample to finish", "他の GPU サンプリングの完了を待機"});
            messages.Add("lib.render.observation.Canceled",             new string[]{"会话已变化，本次采样取消", "Session changed; sample canceled", "セッション変更によりサンプリングを中止"});
            messages.Add("lib.render.observation.IdentityUnavailable",  new string[]{"进程身份校验未通过", "Process identity validation failed", "プロセスの識別情報を確認できません"});
            messages.Add("lib.render.observation.FileUnavailable",      new string[]{"无法读取 EXE 文件信息", "EXE file information is unavailable", "EXE ファイル情報を取得できません"});
            messages.Add("lib.render.observation.GpuUnavailable",       new string[]{"GPU 采样未返回有效数据", "GPU sampling returned no usable data", "GPU の有効なサンプルを取得できません"});
            messages.Add("lib.render.observation.PidMissing",           new string[]{"GPU 数据中没有目标进程", "Target process is absent from GPU data", "GPU データに対象プロセスがありません"});
            messages.Add("lib.render.observation.ForegroundChanged",    new string[]{"采样结束时游戏不在前台，本次不记录", "Game was not foreground at sample end; observation discarded", "サンプル終了時にゲームが前面にないため記録しません"});
            messages.Add("lib.render.observation.InvalidEvidence",      new string[]{"GPU 观测数据无效", "GPU observation data is invalid", "GPU 観測データが無効です"});
            messages.Add("lib.render.observation.BelowThreshold",       new string[]{"GPU 3D 样本低于记录门槛", "GPU 3D sample is below the recording threshold", "GPU 3D サンプルが記録のしきい値未満です"});
            messages.Add("lib.render.observation.ProfileChanged",       new string[]{"游戏条目或入口已变化，本次不记录", "Game profile or entry changed; observation discarded", "ゲーム登録または実行ファイルの変更により記録しません"});
            messages.Add("lib.render.observation.ActiveChanged",        new string[]{"当前接管进程已变化，本次不记录", "Active game process changed; observation discarded", "現在のゲームプロセスの変更により記録しません"});
            messages.Add("lib.render.observation.FileChanged",          new string[]{"EXE 文件已变化或不可读，本次不记录", "EXE changed or became unreadable; observation discarded", "EXE の変更または読み取り不能により記録しません"});
            messages.Add("lib.render.observation.Closed",               new string[]{"观测存储已关闭，本次不记录", "Observation store is closed; observation discarded", "観測ストアが閉じているため記録しません"});
            messages.Add("lib.render.observation.SaveFailed",           new string[]{"观测记录写入失败", "Observation could not be saved", "観測の保存に失敗しました"});
            messages.Add("lib.render.observation.QueueFailed",          new string[]{"采样任务未能启动", "Sampling task could not start", "サンプリングを開始できませんでした"});
            messages.Add("lib.render.observation.Error",                new string[]{"采样发生异常", "Sampling encountered an exception", "サンプリング中に例外が発生しました"});
            // log.autoadd.1 and log.autoadd.2 are complete lines for switching auto add on and
            // off. Both carry only Chinese and English.
            messages.Add("log.autoadd.1",               new string[]{"自动入库已开启 根据前台窗口与 GPU 3D 活动识别游戏","Auto add enabled; foreground window and GPU 3D activity identify game candidates"});
            messages.Add("log.autoadd.2",               new string[]{"自动入库已关闭","Auto add disabled"});
            // log.autoadd.3 to 6 are fragments whose punctuation lines up when read in order. With
            // 62 and a process name X in between, the English reads "Auto add: foreground window
            // confirmed, GPU 3D activity (62%): game process X added to the library (", then more
            // text, then the closing part of fragment 6.
            messages.Add("log.autoadd.3",               new string[]{"自动入库：前台窗口已确认，GPU 3D 活动（","Auto add: foreground window confirmed, GPU 3D activity ("});
            messages.Add("log.autoadd.4",               new string[]{"%）的游戏进程 ","%): game process "});
            messages.Add("log.autoadd.5",               new string[]{"，已加入游戏库（"," added to the library ("});
            messages.Add("log.autoadd.6",               new string[]{"）；不需要的话在游戏库移除，之后不会再自动加入","); remove it in the library if unwanted and it will never be auto-added again"});
            // Each reason key ends with a PascalCase suffix that is part of the key, as with the
            // render observation keys.
            messages.Add("autoadd.reason.GpuUnavailable",       new string[]{"GPU 活动暂不可读，稍后重试","GPU activity temporarily unavailable; retrying later"});
            messages.Add("autoadd.reason.CaptureUnavailable",   new string[]{"活动识别暂不可用，稍后重试","Activity capture unavailable; retrying later"});
            messages.Add("autoadd.reason.ActivityWaiting",      new string[]{"等待游戏产生足够 3D 活动","Waiting for sufficient game 3D activity"});
            messages.Add("autoadd.reason.ConfirmingActivity",   new string[]{"已发现前台 3D 活动，等待再次确认","Foreground 3D activity found; awaiting confirmation"});
            // The text states that the current switch still applies for this run even though the
            // preference was not saved.
            messages.Add("autoadd.preference.unsaved",  new string[]{"自动入库设置未能保存，本次运行仍遵从当前开关","Auto-add preference could not be saved; this run still follows the current switch"});
            // The "#" prefix marks this as a header line, like the whitelist header texts. The
            // text says a manual re-add lifts the ignore rule.
            messages.Add("t.autoadd.1", new string[]{"# 从游戏库移除过的路径不再自动入库；重新手动添加会自动解除。","# Paths removed from the library are never auto-added again; adding them back manually lifts this."});
            messages.Add("lib.ace",             new string[]{"反作弊压制","Anti-cheat suppression"});
            // The doubled backslash in the C# literal yields one backslash, so the displayed path
            // reads "Program Files\AntiCheatExpert".
            messages.Add("lib.ace.tip",         new string[]{"默认开启：对局时把 Program Files\\AntiCheatExpert 下核实过的 ACE 按普通后台压低优先级；其他反作弊始终只保护。遇到掉线或 ACE 报错可关闭，关闭后只保护不压制。切换后几秒内生效，退局恢复。",
                                                             "On by default: during matches, verified ACE under Program Files\\AntiCheatExpert is governed as ordinary background; other anti-cheats are always protected only. Turn off if you see disconnects or ACE errors; it is then protected, not suppressed. Takes effect within seconds; restored on game exit."});
            messages.Add("lib.rebar",           new string[]{"ReBAR 强开","Force ReBAR"});
            // lib.fso, lib.fso.tip and lib.fso.failed each carry all three languages, unlike the
            // ReBAR entries around them.
            messages.Add("lib.fso",             new string[]{"禁用全屏优化","Disable fullscreen optimizations","全画面最適化を無効化"});
            messages.Add("lib.fso.tip",         new string[]{"默认关闭；仅在游戏有兼容问题时尝试，下次启动游戏生效。",
                                                             "Off by default. Try it for game compatibility issues; takes effect on the next game launch.",
                                                             "既定はオフ。ゲームの互換性に問題がある場合に試してください。次回のゲーム起動時に適用されます。"});
            messages.Add("lib.fso.failed",      new string[]{"全屏优化设置未能保存或应用，请重试。",
                                                             "The fullscreen optimization setting could not be saved or applied. Please try again.",
                                                             "全画面最適化の設定を保存または適用できませんでした。もう一度お試しください。"});
            // This prompt separates its question from the warning with "\n\n", not the CRLF pairs
            // used by the savefatal and family warning bodies.
            messages.Add("lib.rebar.warn",      new string[]{"为本游戏强开 ReBAR？\n\n可能掉帧、卡顿或出现画面异常，建议逐游戏测试，异常时关闭。运行中的游戏可能需重启后生效。",
                                                             "Force ReBAR for this game?\n\nMay cause lower FPS, stutter or visual glitches. Test per game and turn off if issues occur. Running games may need a restart."});
            // The BIOS, unknown and driver messages each end by stating that the setting remains
            // off. All three describe a ReBAR request that was refused, not applied.
            messages.Add("lib.rebar.bios",      new string[]{"未检测到 NVIDIA 大容量显存映射，本次未开启。\n\n请确认硬件支持，并在 BIOS 开启 Resizable BAR 和 Above 4G Decoding，重启后再试。",
                                                             "No NVIDIA large memory aperture detected; the setting remains off.\n\nCheck hardware support and enable Resizable BAR and Above 4G Decoding in BIOS, then restart and retry."});
            messages.Add("lib.rebar.unknown",   new string[]{"无法核验 NVIDIA ReBAR 状态，本次未开启。请检查驱动，并在 NVIDIA 控制面板「系统信息」确认 Resizable BAR 为「是」。",
                                                             "Cannot verify NVIDIA ReBAR; the setting remains off. Check the driver and confirm Resizable BAR is Yes in NVIDIA Control Panel > System Information."});
            messages.Add("lib.rebar.driver",    new string[]{"NVIDIA 驱动接口不可用，本次未开启。仅支持 NVIDIA，请检查驱动安装。",
                                                             "NVIDIA driver interface unavailable; the setting remains off. NVIDIA only; check the driver installation."});
            // The tip states that turning the option off or leaving the game restores Pavise's
            // driver changes. It also repeats the per-game testing advice from lib.rebar.warn.
            messages.Add("lib.rebar.tip",       new string[]{"为本游戏请求 NVIDIA ReBAR，需硬件、驱动支持及 BIOS 已开启。可能需重启游戏；关闭或退局恢复 Pavise 的驱动改动。实际效果请逐游戏测试。",
                                                             "Requests NVIDIA ReBAR for this game; requires compatible hardware and driver, with ReBAR enabled in BIOS. May need a game restart. Off or game exit restores Pavise driver changes. Test results per game."});

            messages.Add("ofd.game",            new string[]{"选择游戏 EXE 或 Windows 快捷方式","Select a game EXE or Windows shortcut"});
            // The text has the shape of a Windows Forms file dialog filter: label and pattern
            // pairs joined by "|", three filters in each language. Each translation must keep an
            // even number of segments, with the patterns left unchanged, for the label and pattern
            // pairing to hold.
            messages.Add("ofd.filter",          new string[]{"游戏程序或快捷方式 (*.exe;*.lnk;*.url)|*.exe;*.lnk;*.url|程序 (*.exe)|*.exe|快捷方式 (*.lnk;*.url)|*.lnk;*.url","Game program or shortcut (*.exe;*.lnk;*.url)|*.exe;*.lnk;*.url|Programs (*.exe)|*.exe|Shortcuts (*.lnk;*.url)|*.lnk;*.url"});
            messages.Add("t.gamemodelibrary.1", new string[]{"该游戏已在列表中","This game is already in the list"});
            // log.gamemodelibrary.2 to 4 read as one sentence in order. With "launcher.exe" and
            // "game.exe" between them, the English becomes "Confirmed launcher.exe renders through
            // game.exe — profile updated, future detection can match it directly", followed by the
            // trailing text.
            messages.Add("log.gamemodelibrary.2", new string[]{"已确认 ","Confirmed "});
            messages.Add("log.gamemodelibrary.3", new string[]{" 的实际渲染进程是 "," renders through "});
            messages.Add("log.gamemodelibrary.4", new string[]{" 档案已更新 之后可直接按它识别 "," — profile updated, future detection can match it directly "});
            // By wording, 5 and 7 form the enable sentence around a process name, and 6 and 8 form
            // the disable sentence. For example: "Force takeover enabled X — its process now
            // enters a match as soon as it starts…".
            messages.Add("log.gamemodelibrary.5", new string[]{"已开启强制接管 ","Force takeover enabled "});
            messages.Add("log.gamemodelibrary.6", new string[]{"已关闭强制接管 ","Force takeover disabled "});
            messages.Add("log.gamemodelibrary.7", new string[]{"，此后该程序的进程一经启动即进入对局，不再等待前台窗口与渲染证据"," — its process now enters a match as soon as it starts, without waiting for foreground window and rendering evidence"});
            messages.Add("log.gamemodelibrary.8", new string[]{" 恢复成按前台窗口和渲染证据自动判定"," — back to automatic detection by foreground window and rendering evidence"});
            // Fragments 9 to 11 join around a name and a count. "Per-game profile cleared for X —
            // all 4 overrides removed, back to following global settings".
            messages.Add("log.gamemodelibrary.9", new string[]{"独立配置 已清除 ","Per-game profile cleared for "});
            messages.Add("log.gamemodelibrary.10", new string[]{" 的全部 "," — all "});
            messages.Add("log.gamemodelibrary.11", new string[]{" 项覆盖 回到跟随全局"," overrides removed, back to following global settings"});
            // Fragments 14 to 16 join around the old and new names. "Game library renamed A to B
            // (display name only; detection unaffected)".
            messages.Add("log.gamemodelibrary.14", new string[]{"游戏库 已把 ","Game library renamed "});
            messages.Add("log.gamemodelibrary.15", new string[]{" 重命名为 "," to "});
            messages.Add("log.gamemodelibrary.16", new string[]{" 只改显示名 识别不受影响"," (display name only; detection unaffected)"});
            // Fragments 17 to 20 join around a rule and two counts. "Whitelist added X — currently
            // matches 3 processes; immediately restored 2 suppressed background processes".
            messages.Add("log.gamemodelibrary.17", new string[]{"白名单新增 ","Whitelist added "});
            messages.Add("log.gamemodelibrary.18", new string[]{" 当前匹配 "," — currently matches "});
            messages.Add("log.gamemodelibrary.19", new string[]{" 个 立即恢复 "," processes; immediately restored "});
            messages.Add("log.gamemodelibrary.20", new string[]{" 个后台压制", " suppressed background processes"});
            // log.gamemodelibrary.21 and 22 take a preset entry count between them. Fragment 22
            // ends in the same matching phrase as fragment 18, so a count follows it.
            messages.Add("log.gamemodelibrary.21", new string[]{"白名单已恢复为预设 ","Whitelist restored to preset "});
            messages.Add("log.gamemodelibrary.22", new string[]{" 项 当前匹配 "," entries, currently matching "});
            // t.gamemodelibrary.23 to 25 each begin with "#" and describe the whitelist rule
            // format. They include the statement that files with one process name per line can
            // still be read.
            messages.Add("t.gamemodelibrary.23", new string[]{"# Pavise 后台策略豁免规则 旧版一行一个进程名的文件仍可直接读取","# Pavise background policy exemption rules. Legacy one-process-name-per-line files can still be read directly"});
            // This array is written across separate lines and carries three elements, unlike its
            // neighbours 23 and 25.
            messages.Add("t.gamemodelibrary.24", new string[]{
                "# V4 N=进程名锚点 P/F=EXE 路径锚点；非公共宿主保护已验证子孙",
                "# V4: N=name anchor, P/F=EXE path anchor; non-shared hosts protect verified descendants",
                " # V4: N=名前起点、P/F=EXEパス起点。共有ホスト以外は確認済み子孫を保護"});
            messages.Add("t.gamemodelibrary.25", new string[]{"# Windows 核心另有安全边界 这里也保留必要项并允许用户追加明确例外","# Windows core components have their own safety boundary; essential entries are kept here too, and users may append explicit exceptions"});
            messages.Add("log.gamemodelibrary.26", new string[]{"保存游戏模式白名单失败","Failed to save game mode whitelist"});

            // The steamshortcut texts describe failures reading a shortcut, finding the rungameid
            // link, finding SteamPath in the registry, or matching an installed game.
            messages.Add("t.steamshortcut.1", new string[]{"无法读取快捷方式文件","Unable to read the shortcut file"});
            messages.Add("t.steamshortcut.2", new string[]{"不是 Steam 游戏快捷方式：未找到 steam://rungameid 链接","Not a Steam game shortcut: no steam://rungameid link was found"});
            messages.Add("t.steamshortcut.3", new string[]{"未找到 Steam 安装：注册表中无 SteamPath","Steam installation not found: no SteamPath in the registry"});
            // Fragments 4 and 5 join around an appid. With 12345, the English reads "Game not
            // found in Steam manifests, appid 12345, possibly a shortcut to a non-Steam game, or
            // the game is not installed".
            messages.Add("t.steamshortcut.4", new string[]{"Steam 清单中找不到该游戏 appid ","Game not found in Steam manifests, appid "});
            messages.Add("t.steamshortcut.5", new string[]{"，可能是非 Steam 游戏的快捷方式，或该游戏未安装",", possibly a shortcut to a non-Steam game, or the game is not installed"});
            // This text ends with a trailing space, so a directory path appended after it reads as
            // part of the same line.
            messages.Add("t.steamshortcut.6", new string[]{"在游戏目录里没有找到合适的主程序 ","No suitable main executable found in the game directory "});

            // The resolver texts cover, in turn, no selection, a bad path, a missing file, a
            // shortcut without a valid EXE, an unsupported extension, a bad shortcut target, and a
            // target that is not a local EXE.
            messages.Add("t.gameexecutableresolver.1", new string[]{"未选择文件","No file selected"});
            messages.Add("t.gameexecutableresolver.2", new string[]{"文件路径无效","Invalid file path"});
            messages.Add("t.gameexecutableresolver.3", new string[]{"文件不存在","File does not exist"});
            messages.Add("t.gameexecutableresolver.4", new string[]{"快捷方式没有指向有效的 EXE","The shortcut does not point to a valid EXE"});
            messages.Add("t.gameexecutableresolver.5", new string[]{"仅支持 EXE、LNK 和 Steam URL 快捷方式","Only EXE, LNK, and Steam URL shortcuts are supported"});
            messages.Add("t.gameexecutableresolver.6", new string[]{"快捷方式目标路径无效","Invalid shortcut target path"});
            messages.Add("t.gameexecutableresolver.7", new string[]{"目标必须是本机存在的有效 EXE 文件","The target must be a valid EXE file that exists on this machine"});
            // This folder message carries all three languages and refers the user to the Add Game
            // window by the English title used for scan.title.
            messages.Add("t.gameexecutableresolver.8", new string[]{
                "这个文件夹里找不到唯一的游戏程序，请在添加游戏窗口里选择具体的 EXE。",
                "No single game program could be identified in this folder; pick the exact EXE in the Add Game window.",
                "このフォルダーからゲームの実行ファイルを一意に特定できません。ゲームを追加ウィンドウで EXE を選んでください。"});

            // The text states that a load failure leaves the original file unmodified, marks the
            // run as a fatal save failure, and ends in a forced data clear and exit. This matches
            // the store.savefatal messages above.
            messages.Add("log.gameprofiles.1",  new string[]{
                "游戏档案读取失败 本次已标记为致命保存故障 原文件未改写 主程序将强制清空数据并退出",
                "Game profiles failed to load. This run is now marked with a fatal save failure; the original file was not modified, and the app will forcibly clear its data and exit"});
            messages.Add("log.gameprofiles.3",  new string[]{"游戏档案保存失败","Failed to save game profiles"});
            // The busy text states that the old file is kept and saving can be retried. This
            // separates it from log.gameprofiles.3, which reports a plain save failure.
            messages.Add("log.gameprofiles.busy", new string[]{"游戏档案暂时被占用，重试未成功；旧档保留，可稍后重试","Game profiles are temporarily busy; bounded retries exhausted. The old file is retained and saving can be retried later"});
            // The text states that after a read failure the existing file is protected from being
            // overwritten.
            messages.Add("log.gameprofiles.9",  new string[]{"游戏档案读取失败 已保护现有文件不被覆盖","Failed to read game profiles; the existing file is protected from being overwritten"});
        }
    }
}
