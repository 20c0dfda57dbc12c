/*
 * Registers user-interface and log texts for background governance, game detection, standby-memory
 * cleanup, anti-cheat descriptions, session logging and status reporting into a dictionary
 * supplied by the caller. Each dotted key maps to a string array with the Chinese text first, then
 * English, and for some keys a third Japanese text. The method only calls Dictionary.Add, so it
 * keeps no state of its own and changes nothing but the dictionary passed in. Add throws
 * ArgumentException for a key that is already present, so running it twice on one dictionary stops
 * at the first key with earlier entries already inserted.
 */
using System;
using System.Collections.Generic;

namespace PaviseApp
{
    internal static partial class Lang
    {
        /// <summary>
        /// Inserts entries in source order and builds a new array for each key. A null dictionary
        /// fails at the first Add with a NullReferenceException. Every array here has either two
        /// elements (Chinese, English) or three (Chinese, English, Japanese), so a reader of this
        /// dictionary can't assume a Japanese slot exists. Keys must stay unique across the whole
        /// method: entries that share a number but differ in prefix, such as the "t." and "log."
        /// forms, are separate keys and don't collide.
        /// </summary>
        private static void AddGuardMessages(Dictionary<string, string[]> messages)
        {
            // The governance keys all share one prefix. The three levels each have a short label
            // key and a matching status key, so adding a level means adding both forms in all
            // three languages.
            messages.Add("background.governance.title", new[] { "后台治理", "Background governance", "バックグラウンド制御" });
            messages.Add("background.governance.mode", new[] { "后台治理档位", "Background governance level", "バックグラウンド制御の段階" });
            messages.Add("background.governance.off", new[] { "关闭", "Off", "無効" });
            messages.Add("background.governance.normal", new[] { "正常", "Normal", "通常" });
            messages.Add("background.governance.aggressive", new[] { "激进", "Aggressive", "積極的" });
            // Status texts come in the same off, normal, aggressive order as the labels above, one
            // per level.
            messages.Add("background.governance.status.off", new[] { "后台治理已关闭", "Background governance is off", "バックグラウンド制御は無効です" });
            messages.Add("background.governance.status.normal", new[] { "正常治理", "Normal governance", "通常の制御" });
            messages.Add("background.governance.status.aggressive", new[] { "激进治理（含提优限制与收核）", "Aggressive governance (boost limits and core confinement)", "積極的な制御（一時的な優先度上昇も抑制）" });
            messages.Add("background.governance.summary", new[] { "治理普通后台、诊断服务、搜索索引与小组件", "Governs background apps, diagnostics, indexing and Widgets", "診断・検索インデックス・ウィジェットも制御し、積極的ではさらに制限" });
            // Each of the three texts contains exactly one "\n", which splits it into a first
            // paragraph on what is governed and a second on switch-out, protection and restore
            // behavior. Splitting any of them on "\n" yields two lines. The Japanese text is not a
            // line-by-line match of the other two, so an edit in one language has to be carried
            // into the others by meaning.
            messages.Add("background.governance.detail", new[] {
                "治理普通后台：调到最低的 CPU、I/O 和内存优先级并启用效率模式；诊断服务、索引、小组件等微软后台和 ACE（按游戏开关）同样纳入。激进还限制普通后台动态提优，并把后台收到少数核心上（大小核用能效核，双 CCD 用另一组），后台响应可能变慢。对局期间还暂停传递优化的后台下载，并阻止新的自动维护开始。\n智能切出释放，竞技保持；游戏、必要依赖及手工白名单受保护，关闭或退局恢复。",
                "Governs background apps at the lowest CPU, I/O and memory priority with efficiency mode; Microsoft background tasks such as diagnostics, indexing and Widgets, and ACE (per-game switch), are included. Aggressive also blocks background priority boosts and confines background apps to a few cores (efficiency cores on hybrid CPUs, the other CCD on dual-CCD CPUs), which may slow them. During matches it also pauses Delivery Optimization background downloads and keeps new automatic maintenance from starting.\nSmart releases limits on switch-out; Competitive keeps them. Games, required dependencies and manual whitelist entries stay protected. Off or game exit restores changes.",
                "通常は一般のバックグラウンドに加え、診断・検索インデックス・ウィジェットのCPU使用量と実行コアを制御します。積極的では割り当てをさらに下げ、一般のバックグラウンドの動的優先度上昇も抑えるため、応答が遅くなる場合があります。\nスマートは切り替え時に解除し、競技は制御を継続。ゲーム・必要な依存先・手動の許可ルールを保護し、無効化・終了時に復元します。"
            });
            messages.Add("auto.framecoord", new[] { "渲染关键线程提优", "Render thread boost", "描画重要スレッドの優先度" });
            messages.Add("auto.threadboost", new[] { "游戏线程提优", "Game thread boost", "ゲームスレッド優先度" });
            // Both placeholders, {0} (a count of eligible services) and {1} (the policy value),
            // appear in every language. A translation that drops one would silently leave that
            // argument out of the formatted text.
            messages.Add("background.scope", new[] {
                "后台范围：可纳入的独立服务 {0} 个；普通后台禁用动态优先级提升策略：{1}",
                "Background scope: {0} eligible dedicated services; policy disables ordinary background dynamic priority boosts: {1}",
                "対象の独立サービス：{0} 件、通常のバックグラウンドで動的優先度ブーストを無効にする方針：{1}"
            });
            // Only a title exists under this prefix here; the text marks the CPU cap records as
            // retired rather than active.
            messages.Add("cpucap.title", new[] { "已下架的 CPU 限额记录", "Retired CPU cap records", "廃止されたCPU制限の記録" });
            messages.Add("auto.nvshader", new[] { "NVIDIA 着色器缓存无上限", "NVIDIA unlimited shader cache", "NVIDIA シェーダーキャッシュ無制限" });
            messages.Add("auto.fso", new[] { "禁用全屏优化", "Disable fullscreen optimizations", "全画面最適化を無効化" });
            // Paired with the label key before it: the "configured" text tells the user that the
            // fullscreen setting applies at the next launch, not to a running game.
            messages.Add("auto.fso.configured", new[] { "已配置 · 下次启动生效", "Set for next launch", "設定済み・次回起動時に適用" });
            // The English-at-entry keys have only Chinese and English texts. The outcome keys
            // after this one each describe a final result for one session, and most say no retry
            // happens in that session.
            messages.Add("gm.englishinput", new[] { "进入游戏切英文一次", "Switch to English once at game entry" });
            messages.Add("englishinput.changed", new[] { "已确认切为英文，本局不再干预", "English layout confirmed; no further intervention this session" });
            messages.Add("englishinput.already", new[] { "已经是英文，本局不再干预", "Already using English; no further intervention this session" });
            messages.Add("englishinput.unconfirmed", new[] { "请求已尝试但未确认切换，本局不重试", "Request attempted but the switch was not confirmed; no retry this session" });
            messages.Add("englishinput.denied", new[] { "游戏拒绝或权限不足，本局不重试", "Request denied or blocked by permissions; no retry this session" });
            messages.Add("englishinput.unavailable", new[] { "输入语言接口不可用，保留当前输入法", "Input-language interface unavailable; current input method preserved" });
            // The longest outcome text, shown when no separate English layout exists. It points
            // the user to Windows language settings and says the current input method is kept.
            messages.Add("englishinput.nolayout", new[] { "未找到可用的独立英文键盘布局；保留当前输入法，可在 Windows 语言设置添加", "No separate English keyboard layout is available. Current input method preserved; add one in Windows language settings" });
            messages.Add("englishinput.targetchanged", new[] { "前台游戏已变化，取消本次切换", "Foreground game changed; switch canceled" });
            messages.Add("englishinput.expired", new[] { "入场等待已超时，保留当前输入法", "Entry window expired; current input method preserved" });
            messages.Add("englishinput.canceled", new[] { "设置或会话变化，取消本次切换", "Settings or session changed; switch canceled" });
            // Covers the case where a session can't be recorded reliably enough to avoid switching
            // twice; the switch is skipped rather than risked.
            messages.Add("englishinput.historyfull", new[] { "无法可靠去重本局，跳过切换", "Cannot safely deduplicate this session; switch skipped" });
            // The source keys tell where the active mode came from. The game variants take the
            // profile's name through {0}; the short form keeps the same single placeholder.
            messages.Add("mode.source.global", new[] { "全局默认", "Global default" });
            messages.Add("mode.source.game", new[] { "来自 {0} 的独立配置", "Per-game profile from {0}" });
            messages.Add("mode.source.game.short", new[] { "游戏配置 · {0}", "Game profile · {0}" });
            messages.Add("mode.global.title", new[] { "全局默认模式", "Global default mode" });
            messages.Add("mode.global.sub", new[] { "所有游戏统一使用", "Used by all games" });
            messages.Add("mode.policy.active", new[] { "当前实际行为 {0}", "Current effective behavior {0}" });
            // The 70% figure and the widen-then-relax behavior exist here only as displayed text.
            // This method holds no threshold value, so the text has to be kept in step by hand
            // with whatever enforces it.
            messages.Add("mode.pick.standard", new[] { "后台治理生效时：CPU 持续达到70%时扩围，恢复后降档；切出释放并保护前台。", "With governance active: sustained 70% CPU widens scope, recovery relaxes it; switch-out releases governance and foreground apps stay protected." });
            // Counterpart to the standard description: same "governance active" condition, but
            // switch-out and eligible foreground apps do not release limits. Protection of games,
            // whitelists and dependencies is stated in both.
            messages.Add("mode.pick.competitive", new[] { "后台治理生效时：采用更广范围，切出或合格软件前台不解限；游戏、白名单及依赖仍保护。", "With governance active: wider scope; switch-out or eligible foreground apps do not release limits. Games, whitelists and dependencies stay protected." });
            messages.Add("gm.dwmboost", new[] { "DWM 合成调度", "DWM composition scheduling" });
            messages.Add("gm.cachewarm", new[] { "缓存预热", "Cache warm-up" });
            // States the timing conditions, 90 seconds armed and 30 seconds idle, plus AC power,
            // memory and SSD requirements. The 90-second value is repeated in the waiting status
            // below, so both texts have to agree.
            messages.Add("gm.cachewarm.sub", new[] { "游戏待命 90 秒、桌面空闲 30 秒后低优先级预读资源，需交流供电、充足内存和固态盘。入局或关闭即停止，已读缓存交由系统管理。", "Pre-reads assets at low priority after a game is armed for 90 seconds and the desktop is idle for 30 seconds. Requires AC power, ample memory and an SSD. Stops on match entry or when turned off; Windows manages cached data." });
            // Warm-up status texts: idle, waiting, running and done, plus stopped and skipped for
            // exits outside that order.
            messages.Add("cachewarm.idle", new[] { "等待游戏待命", "Waiting for a game to be armed" });
            messages.Add("cachewarm.waiting", new[] { "等待预读检查（90 秒）", "Waiting for the pre-read check (90 seconds)" });
            messages.Add("cachewarm.running", new[] { "正在预读资源", "Reading assets" });
            messages.Add("cachewarm.done", new[] { "本次预读结束", "Pre-read finished" });
            messages.Add("cachewarm.stopped", new[] { "预热已停止", "Warm-up stopped" });
            messages.Add("cachewarm.skipped", new[] { "条件不足或资源不可读，已跳过", "Skipped: requirements unmet or assets unreadable" });
            // Preset key suffixes differ from their labels: "standard" displays as Smart and
            // "competitive" as Esports, so a search by visible label won't find the key.
            messages.Add("preset.standard", new[] { "智能", "Smart" });
            messages.Add("preset.extreme", new[] { "极限", "Extreme" });
            messages.Add("preset.competitive", new[] { "电竞", "Esports" });
            messages.Add("preset.handheld", new[] { "掌机", "Handheld" });
            // The three languages agree that turning protection off does not lift the in-game
            // lock; only leaving the game does.
            messages.Add("mode.locked.ingame", new[] {
                "对局进行中，禁止切换模式；退出游戏后可切换。关闭守护不会提前解锁。",
                "Mode switching is locked during a game. Exit the game to switch; disabling protection does not unlock it.",
                "対局中はモードを変更できません。ゲーム終了後に変更できます。保護を停止しても解除されません。"
            });
            // The detection reasons explain why a process counted as a game. Each is a separate
            // key so a single reason can be shown per decision.
            messages.Add("detect.learned", new[] { "命中已确认的渲染进程", "Matched a confirmed renderer process" });
            messages.Add("detect.fullscreen", new[] { "前台全屏画面", "Foreground fullscreen frame" });
            messages.Add("detect.window", new[] { "所选 EXE 自带前台窗口", "Selected EXE has its own foreground window" });
            // {0} is a percentage and the text adds the "%" itself, so the value passed in should
            // be a bare number; with 85 the English reads "GPU 3D engine dominant at 85%".
            messages.Add("detect.gpu", new[] { "GPU 3D 引擎主导 {0}%", "GPU 3D engine dominant at {0}%" });
            // {0} is a frame rate; the unit "frames/s" is already in the text.
            messages.Add("detect.present", new[] { "画面提交 {0} 帧/秒", "Presenting {0} frames/s" });
            messages.Add("detect.gpu.pending", new[] { "窗口化候选，等待 GPU 证据确认", "Windowed candidate, awaiting GPU evidence" });
            // Forced takeover skips evidence checks: by this text, process presence alone counts
            // as a match.
            messages.Add("detect.forced", new[] { "强制接管，进程存在即判定为对局", "Forced takeover: process presence counts as a match" });
            messages.Add("tame.toggle", new[] { "反作弊分组压制", "Anti-cheat group suppression" });
            messages.Add("gm.pausewu", new[] { "对局期间暂停 Windows 更新", "Pause Windows Update during matches" });
            messages.Add("gm.pausemaint", new[] { "对局期间限制自动维护触发", "Restrict automatic maintenance triggers during matches" });
            messages.Add("gm.pausesvc", new[] { "暂停非必要系统服务", "Pause nonessential system services" });
// The standby cleanup group starts here. This entry reports a failed save of the on/off switch and
// says cleanup either did not start or was stopped for this run.
messages.Add("standbycleaner.switch.savefailed", new[] {
    "开关设置未能保存，本次未启动或已停止清理，请检查配置写入权限。",
    "Could not save the switch. Cleanup was not started or has been stopped for this run. Check settings write access."
});

messages.Add("gm.standbycleaner", new[] {
    "待机内存清理",
    "Standby memory cleanup"
});

// Sets out precedence: a per-game On overrides a global Off. The menu path in the text has to
// match the real settings labels for the hint to be usable.
messages.Add("gm.standbycleaner.cfgsub", new[] {
    "仅覆盖此游戏的开关，开启优先于全局关闭；参数在「优化策略 → 会话附加」设置。清理可能短暂卡顿，两次至少间隔约一分钟。",
    "Overrides this game only; On takes priority over global Off. Set parameters in Optimization policy → Session extras. Cleanup may briefly stutter; purges are at least about a minute apart."
});

// Asymmetric rule stated to the user: enabling needs administrator rights, disabling an existing
// opt-in does not, and saving parameters never enables cleanup.
messages.Add("gm.standbycleaner.needadmin", new[] {
    "开启待机内存清理需要管理员权限；已开启时仍可关闭。参数可以先保存，不会自动开启。",
    "Administrator rights are required to enable standby cleanup. An existing opt-in can still be turned off. Saving parameters does not enable it."
});

// The dialog body uses "\r\n\r\n" as paragraph breaks, giving a question plus two explanatory
// paragraphs in each language. Keeping CR LF pairs intact preserves the blank lines between them.
messages.Add("standbycleaner.warn", new[] {
    "开启待机内存清理？\r\n\r\n仅在对局中、两项阈值同时满足时清理，两次至少间隔约一分钟。清理无法中断，可能短暂卡顿并引发后续读盘。\r\n\r\n可在「设置参数」调整，模式切换不影响开关。",
    "Enable standby memory cleanup?\r\n\r\nRuns during matches when both thresholds pass, at least about a minute apart. Cleanup cannot be interrupted and may cause a brief hitch and later disk reads.\r\n\r\nAdjust it in Parameters. Mode changes do not affect the switch."
});

// After invalid parameters, the text asks the user to save valid values and then toggle cleanup,
// including turning a switch that already shows On off and on again.
messages.Add("standbycleaner.config.invalid", new[] {
    "待机清理参数损坏，已停止清理。请先在“设置参数”核对并保存，再手动开启；已显示开启的项目需先关闭再开。",
    "Parameters are invalid; cleanup has stopped. Review and save Parameters, then enable cleanup manually. If a switch already shows On, turn it off and on again."
});

messages.Add("standbycleaner.options", new[] {
    "设置参数",
    "Parameters"
});

messages.Add("standbycleaner.options.title", new[] {
    "待机内存清理参数",
    "Standby cleanup parameters"
});

// Ends with a colon that introduces the two threshold fields that follow. The "\r\n" splits the
// shared-parameters note from the condition that both thresholds must pass.
messages.Add("standbycleaner.options.hint", new[] {
    "参数由所有游戏共用，保存后不会自动开启或立即清理。\r\n对局中开启时检查，以下两项阈值须同时满足：",
    "Shared by all games. Saving does not enable or run cleanup.\r\nChecks while enabled during matches; both thresholds must pass:"
});

// Shown when stored parameters can't be used: defaults are displayed instead, and the user is
// asked to save and re-toggle, the same recovery path as the invalid-config message.
messages.Add("standbycleaner.options.repair", new[] {
    "原参数损坏，暂显示默认值。请核对保存，再手动关闭并重新开启清理。",
    "Stored parameters are invalid; defaults are shown. Review and save, then turn cleanup off and on."
});

// The first threshold is a lower bound (">=") on the cache list size in MB. Cleanup needs this and
// the free-memory bound to hold at once.
messages.Add("standbycleaner.options.list", new[] {
    "缓存列表 ≥（MB）",
    "Cache list >= (MB)"
});

// Defines the list size as standby cache plus the system working set, so the number the user
// enters is compared against a larger total than standby alone.
messages.Add("standbycleaner.options.list.sub", new[] {
    "列表 = 待机缓存 + 系统工作集（SystemCache），不是仅待机缓存。",
    "List = standby cache + system working set (SystemCache), not standby alone."
});

// The second threshold is an upper bound ("<"): free memory must be below it. Paired with the list
// bound, the hint asks for a large cache and little free memory together.
messages.Add("standbycleaner.options.free", new[] {
    "空闲内存 <（MB）",
    "Free memory < (MB)"
});

// Free memory here counts free and zeroed pages only, which is why the text warns it differs from
// Task Manager's Available figure.
messages.Add("standbycleaner.options.free.sub", new[] {
    "空闲 = 空闲页 + 零页，不含待机缓存；不是任务管理器中的“可用”。",
    "Free = free + zeroed pages, excluding standby; this is not Task Manager's Available value."
});

messages.Add("standbycleaner.options.poll", new[] {
    "检查间隔（毫秒）",
    "Check interval (ms)"
});

// States that a shorter interval only checks more often and leaves system timer resolution alone.
messages.Add("standbycleaner.options.poll.sub", new[] {
    "间隔越短，检查越频繁；不会调整系统计时器精度。",
    "A shorter interval checks more often; it does not change system timer resolution."
});

// Worked limits from the text: 1,048,576 MB times 1,048,576 bytes is 2^40 bytes. Eight checks at
// the 250 ms minimum take 2 seconds, so the one-minute floor decides the wait. At the 300,000 ms
// maximum, eight checks take 40 minutes, which then decides it. The ranges must match the
// validation message further on.
messages.Add("standbycleaner.options.units", new[] {
    "1 MB = 1,048,576 字节。阈值 0–1,048,576 MB，间隔 250–300,000 毫秒。清理后至少等待约一分钟，且不少于 8 个检查间隔。",
    "1 MB = 1,048,576 bytes. Thresholds: 0–1,048,576 MB. Interval: 250–300,000 ms. After cleanup, waits at least about a minute and eight check intervals."
});

// Preset buttons only fill the fields; the text says nothing applies until Save.
messages.Add("standbycleaner.options.preset", new[] {
    "快速设置：点击填入下方数值，保存后生效",
    "Quick setup: click to fill the fields below; takes effect after saving"
});

// Preset key suffixes light, standard and heavy display as Conservative, Standard and Aggressive.
messages.Add("standbycleaner.options.preset.light", new[] {
    "保守",
    "Conservative"
});

messages.Add("standbycleaner.options.preset.standard", new[] {
    "标准",
    "Standard"
});

messages.Add("standbycleaner.options.preset.heavy", new[] {
    "激进",
    "Aggressive"
});

messages.Add("standbycleaner.options.save", new[] {
    "保存参数",
    "Save"
});

// Repeats the same ranges as the units text, 0 to 1,048,576 MB and 250 to 300,000 ms, in both
// languages. Changing a range means editing both entries.
messages.Add("standbycleaner.options.invalid", new[] {
    "请输入有效整数：两项阈值为 0–1,048,576 MB，检查间隔为 250–300,000 毫秒。",
    "Enter whole numbers: both thresholds must be 0–1,048,576 MB and the interval must be 250–300,000 ms."
});

// Tells the user a failed save left the earlier parameters in effect.
messages.Add("standbycleaner.options.savefailed", new[] {
    "参数未能保存，本次修改未生效。请检查配置写入权限，或稍后重试。",
    "Parameters could not be saved; this change did not take effect. Check configuration write permissions or try again later."
});
            

            // Labels for the performance options: background GPU demotion, the boost group with
            // CPU, disk I/O and GPU parts, and busy-thread boosting.
            messages.Add("gm.gpudemote", new[] { "后台 GPU 优先级降级", "Background GPU priority demotion" });
            messages.Add("gm.boost", new[] { "性能优先级", "Performance priority" });
            messages.Add("gm.boost.cpu", new[] { "CPU 高优先级", "High CPU priority" });
            messages.Add("gm.boost.io", new[] { "磁盘 I/O 高优先级", "High disk I/O priority" });
            messages.Add("gm.boost.gpu", new[] { "GPU 高优先级", "High GPU priority" });
            messages.Add("gm.lane", new[] { "高负载线程提优", "Busy CPU thread boost" });
            // The sub-text says the busy-thread boost is on by default, picks a thread by CPU time
            // and can slow the game on a wrong pick, so it suggests comparing the same scene.
            messages.Add("gm.lane.sub", new[] { "默认开启，可逐游戏关闭。按 CPU 耗时选择繁忙线程提优，并维持游戏高优先级；误选可能拖慢游戏，建议同场景对照。", "On by default; can be disabled per game. Boosts a busy thread selected by CPU time and keeps the game at High priority. A wrong choice may slow the game; compare the same scene." });
            messages.Add("ac.roster", new[] { "进程访问受限历史", "Process access restriction history" });
            messages.Add("ac.roster.empty", new[] { "名单为空", "The list is empty" });
            // The confirmation text says permissions are checked again each match and that the
            // history does not block thread scheduling attempts, so clearing it only drops
            // records.
            messages.Add("ac.roster.confirm", new[] { "清空已记录的进程访问受限历史？每局会按实际权限重新核验；此记录不阻止线程调度的独立尝试。", "Clear the recorded process access restriction history? Actual permissions are checked each match; this history does not block independent thread scheduling attempts." });
            // The six-physical-core floor and the Handheld exclusion appear only as text here. The
            // Japanese version gives a longer reason than the other two.
            messages.Add("gm.lane.unsupported", new[] { "掌机档或物理核不足 6 个时不可用，避免提优线程抢占依赖任务、拖慢游戏。", "Unavailable in Handheld or with fewer than 6 physical cores, to avoid boosted threads delaying tasks they depend on.", "携帯機モードと物理コア 6 未満の環境では提供しません。実行可能スレッドが利用可能コアを上回ると、昇格したスレッドが自らの待ち相手を横取りし、かえってフレームレートが下がります。" });
            messages.Add("gm.pausedl", new[] { "暂停后台下载与传递优化", "Pause background downloads and Delivery Optimization" });
            // Two protection-only labels exist under different keys with different texts; the one
            // spelled "protectiononly" further on omits the fights-back clause. They are separate
            // entries and changing one leaves the other as it is.
            messages.Add("ac.protectonly", new[] { "仅保护 · 会反制第三方工具 不压制", "Protection only · fights back against third-party tools, never suppressed" });
            messages.Add("ac.recordonly", new[] { "只记录 · 不压制、不绑核", "Record only · no suppression or core pinning" });
            // Anti-cheat entries come in pairs: a ".n" key for the display name and a ".d" key for
            // the description. A pair need not sit side by side in source order, since dictionary
            // lookup doesn't depend on insertion position.
            messages.Add("ac.ace.n", new[] { "ACE 反作弊专家 腾讯", "ACE Anti-Cheat Expert, Tencent" });
            messages.Add("ac.ace.d", new[] { "英雄联盟国服、无畏契约国服、三角洲行动、CF 等", "League of Legends CN, VALORANT CN, Delta Force, CF, etc." });
            messages.Add("ac.tp.n", new[] { "TenProtect TP 腾讯", "TenProtect TP, Tencent" });
            messages.Add("ac.tp.d", new[] { "ACE 前身，穿越火线等老游戏仍在使用", "Predecessor of ACE, still used by older games like CrossFire" });
            messages.Add("ac.vanguard.n", new[] { "Vanguard Riot", "Vanguard Riot" });
            // Several descriptions note a kernel driver or component and say that part cannot be
            // suppressed, which tells the user why a listed item stays untouched.
            messages.Add("ac.vanguard.d", new[] { "无畏契约、英雄联盟，vgk 为内核驱动，无法压制", "VALORANT and League of Legends; vgk is a kernel driver and cannot be suppressed" });
            messages.Add("ac.eac.n", new[] { "EasyAntiCheat Epic", "EasyAntiCheat Epic" });
            messages.Add("ac.eac.d", new[] { "Apex、堡垒之夜、永劫无间、幻兽帕鲁等", "Apex, Fortnite, Naraka: Bladepoint, Palworld, etc." });
            messages.Add("ac.battleye.n", new[] { "BattlEye", "BattlEye" });
            messages.Add("ac.battleye.d", new[] { "PUBG、彩虹六号、DayZ、逃离塔科夫，BEDaisy 为驱动", "PUBG, Rainbow Six, DayZ, Escape from Tarkov; BEDaisy is the driver" });
            messages.Add("ac.eaac.n", new[] { "EA Javelin EA 反作弊", "EA Javelin EA anti-cheat" });
            messages.Add("ac.eaac.d", new[] { "战地 2042、战地 6、FC 等 EA 游戏，另有内核驱动", "Battlefield 2042, Battlefield 6, FC and other EA games; also has a kernel driver" });
            messages.Add("ac.gameguard.n", new[] { "nProtect GameGuard", "nProtect GameGuard" });
            messages.Add("ac.gameguard.d", new[] { "DNF 等部分韩系网游", "DNF and some other Korean online games" });
            messages.Add("ac.faceit.n", new[] { "FACEIT 反作弊", "FACEIT anti-cheat" });
            messages.Add("ac.faceit.d", new[] { "CS2 第三方竞技平台", "CS2 third-party competitive platform" });
            messages.Add("ac.neac.n", new[] { "NEAC 反作弊 网易", "NEAC anti-cheat, NetEase" });
            messages.Add("ac.neac.d", new[] { "部分网易游戏，另有内核组件", "Some NetEase games; also has kernel components" });
            messages.Add("ac.protectiononly", new[] { "仅保护 · 不压制、不绑核", "Protection only · no suppression or core pinning" });
            messages.Add("ac.punkbuster.n", new[] { "PunkBuster Even Balance", "PunkBuster Even Balance" });
            // From here, most descriptions end in "protection only", matching entries that have no
            // suppression switch.
            messages.Add("ac.punkbuster.d", new[] { "战地 4 等游戏的 PnkBstr 服务；仅保护，不提供压制开关", "PnkBstr services used by Battlefield 4 and other games; protection only, no suppression switch" });
            messages.Add("ac.ngs.n", new[] { "Nexon Game Security", "Nexon Game Security" });
            messages.Add("ac.ngs.d", new[] { "BlackCipher / BlackXchg 与同目录辅助组件，含 .aes 进程；仅保护", "BlackCipher / BlackXchg and helpers in their directories, including .aes processes; protection only" });
            messages.Add("ac.wellbia.n", new[] { "Wellbia XIGNCODE3 / UNCHEATER", "Wellbia XIGNCODE3 / UNCHEATER" });
            messages.Add("ac.pwarena.n", new[] { "完美世界竞技平台 PAC", "Perfect World Arena PAC" });
            messages.Add("ac.pwarena.d", new[] { "PAC 反作弊内嵌在平台客户端里 CS2 对局中平台进程不压制 仅保护", "PAC lives inside the platform client; the platform process is left alone during CS2 matches, protection only" });
            messages.Add("ac.5e.n", new[] { "5E 对战平台", "5E Arena" });
            messages.Add("ac.5e.d", new[] { "5E 反作弊内嵌在 5EClient 里 对局中不压制 仅保护", "The 5E anti-cheat lives inside 5EClient; not suppressed during matches, protection only" });
            messages.Add("ac.b5.n", new[] { "B5 对战平台 BBI", "B5 Arena BBI" });
            messages.Add("ac.b5.d", new[] { "B5AntiCheat 与 B5GameService 是用户态进程 另有内核驱动 仅保护", "B5AntiCheat and B5GameService are user-mode processes with a kernel driver alongside; protection only" });
            messages.Add("ac.wellbia.d", new[] { "按专用目录与名称前缀识别，覆盖 ucldr_ 变体；仅保护", "Recognized by dedicated directories and name prefixes, including ucldr_ variants; protection only" });
            // The numbered boost keys are mostly fragments meant to sit next to names, ids and
            // numbers. Their leading and trailing spaces are part of the text; trimming them runs
            // words together in the joined output.
            messages.Add("log.gamemodeboost.3", new[] { "游戏提优 ", "Game boost " });
            messages.Add("log.gamemodeboost.4", new[] { " 句柄未开放 本体提优跳过 后台压制不受影响", " handle not available; boosting the game itself is skipped, background suppression unaffected" });
            // The Chinese and English split the same sentence at different places, so this
            // fragment and the next only read correctly when both are placed around the process
            // name in this order.
            messages.Add("log.gamemodeboost.5", new[] { "游戏提优 无法读取 ", "Game boost: " });
            messages.Add("log.gamemodeboost.6", new[] { " 的创建时间 已按安全边界跳过", " creation time unreadable, skipped as a safety boundary" });
            // The fragment ends with "pid " so a process id can follow, and the next key closes
            // the sentence.
            messages.Add("log.gamemodeboost.7", new[] { "游戏提优 renderer 身份已变化 跳过 pid ", "Game boost: renderer identity changed, skipping pid " });
            messages.Add("log.gamemodeboost.8", new[] { " 的全部写入", " (all writes)" });
            messages.Add("log.gamemodeboost.9", new[] { "游戏提优 无法读取原 CPU Sets 已按安全边界跳过 ", "Game boost: cannot read original CPU Sets, skipped as a safety boundary " });
            messages.Add("log.gamemodeboost.10", new[] { "游戏提优 崩溃恢复快照无法持久化 已取消修改 ", "Game boost: crash-recovery snapshot could not be persisted, change cancelled " });
            // Short suffix fragments for core counts and pinning that follow a number or list in
            // the text they join.
            messages.Add("t.gamemodeboost.16", new[] { " 个核", " cores" });
            messages.Add("t.gamemodeboost.17", new[] { " 不限核", " no core limit" });
            messages.Add("t.gamemodeboost.18", new[] { " 硬绑 ", " hard-pinned " });
            messages.Add("log.gamemodeboost.19", new[] { "游戏核心策略 ", "Game core policy " });
            messages.Add("log.gamemodeboost.23", new[] { "游戏核心策略未完整生效 ", "Game core policy not fully in effect " });
            // Among the few fragment keys with a Japanese text; the Japanese keeps the leading
            // space of the others.
            messages.Add("log.gamemodeboost.24", new[] { " 下一轮重试", " will retry next round", " 次回に再試行します" });
            messages.Add("log.gamemodeboost.27", new[] { "游戏优先级已生效 ", "Game priorities in effect ", "ゲーム優先度適用済み " });
            messages.Add("log.gamemodeboost.28", new[] { "高优先级", "high priority" });
            messages.Add("log.gamemodeboost.29", new[] { "普通优先级 智能保帧降档", "normal priority, smart frame guard downshift" });
            messages.Add("log.gamemodeboost.30", new[] { " 高读写优先级", " high I/O priority" });
            messages.Add("log.gamemodeboost.31", new[] { " 显卡高优先级", " high GPU priority" });
            messages.Add("t.gamemodeboost.32", new[] { " 已退出省电模式", " power-saving mode exited" });
            // A key=value text that is the same in both languages, so this part of the output
            // reads the same whichever language is active.
            messages.Add("t.gamemodeboost.38", new[] { " EcoQoS=cleared timerExemption=unconfirmed", " EcoQoS=cleared timerExemption=unconfirmed" });
            messages.Add("t.gamemodeboost.33", new[] { " 省电模式未清除", " power-saving mode not cleared" });
            messages.Add("t.gamemodeboost.39", new[] { " 省电状态保持游戏原样", " power throttling left as the game set it" });
            messages.Add("log.gamemodeboost.34", new[] { " 句柄缺少 PROCESS_SET_INFORMATION", " handle lacks PROCESS_SET_INFORMATION" });
            // Ends in "0x" so a hexadecimal access value can follow; the next fragment gives the
            // required value for comparison.
            messages.Add("log.gamemodeboost.35", new[] { " 授予 0x", ", granted 0x" });
            messages.Add("log.gamemodeboost.36", new[] { " 所需 0x200；相关进程写入停止，原因未确定；线程与显卡调度分别核验，后台压制不受影响", " required 0x200; affected process writes stopped, cause unconfirmed; thread and GPU scheduling are checked independently, background suppression unaffected" });
            messages.Add("t.gamemodeboost.37", new[] { " 读取失败", " read failed" });
            messages.Add("log.gamemodeboost.38", new[] { "提优还原 ", "Boost restore " });
            // Key=value status texts like this, and the session-end texts below, are identical
            // across languages so the values line up the same in any language.
            messages.Add("log.gamemodeboost.39", new[] { " restore=pending snapshot=retained retry=scheduled", " restore=pending snapshot=retained retry=scheduled" });
            messages.Add("log.gamemodeboost.46", new[] { "免压制名单已清空 ", "Suppression-exempt list cleared: " });
            messages.Add("log.gamemodeboost.47", new[] { " 项 下次对局重新探测这些进程", " entries; these processes will be re-probed next match" });
            messages.Add("log.gamemodeboost.52", new[] { "SESSION event=end reason=", "SESSION event=end reason=" });
            messages.Add("log.gamemodeboost.53", new[] { " restoredProcessCount=", " restoredProcessCount=" });
            // States that the restored-process count covers the whole session, including
            // mid-session and grace-period restores.
            messages.Add("log.gamemodeboost.54", new[] { " countScope=session includes=mid-session,grace-period", " countScope=session includes=mid-session,grace-period" });
            // Names of game-mode environment items, followed by their short status-bar forms
            // further on.
            messages.Add("t.gamemodeenv.1", new[] { "后台下载暂停", "Background download pause" });
            messages.Add("t.gamemodeenv.3", new[] { "Windows 更新暂停", "Windows Update pause" });
            messages.Add("t.gamemodeenv.4", new[] { "无输入降级关闭", "No-input throttling off" });
            messages.Add("t.gamemodeenv.5", new[] { "息屏防护", "Keep-display-awake" });
            messages.Add("t.gamemodeenv.7", new[] { "MMCSS 多媒体调度", "MMCSS multimedia scheduling" });
            messages.Add("t.gamemodeenv.8", new[] { "AMD 流体运动帧", "AMD Fluid Motion Frames" });
            messages.Add("log.gamemodeenv.9", new[] { "环境项 ", "Environment item " });
            // Chinese and English split the count sentence differently: English builds "failed N
            // consecutive writes", Chinese puts "连续" before the number and the failure after it.
            messages.Add("log.gamemodeenv.10", new[] { " 连续 ", " failed " });
            messages.Add("log.gamemodeenv.11", new[] { " 次写入失败 已自动关闭对应开关并停用 重新打开该开关即恢复尝试", " consecutive writes; the corresponding switch was automatically turned off and disabled, turn it back on to resume attempts" });
            // Short labels for leftover states that a later restore retry can still be pending on.
            messages.Add("t.gamemodeenv.29", new[] { "会话未关", "Session not closed" });
            messages.Add("t.gamemodeenv.30", new[] { " 项", " items" });
            messages.Add("t.gamemodeenv.31", new[] { "下载暂停", "Download pause" });
            messages.Add("t.gamemodeenv.32", new[] { "更新暂停", "Update pause" });
            messages.Add("t.gamemodeenv.33", new[] { "降级豁免", "Throttling exemption" });
            messages.Add("t.gamemodeenv.34", new[] { "防熄屏", "Keep display awake" });
            messages.Add("t.gamemodeenv.35", new[] { "电源计划", "Power plan" });
            messages.Add("t.gamemodeenv.36", new[] { "计时器精度", "Timer resolution" });
            messages.Add("t.gamemodeenv.37", new[] { "状态位残留", "State flag residue" });
            // Pairs with a list of pending items and the retry text after it; the "all restored"
            // key and the total-retries fragment report the end of that retry cycle.
            messages.Add("log.gamemodeenv.38", new[] { "游戏模式残留待恢复 ", "Game mode leftovers pending restore " });
            messages.Add("log.gamemodeenv.39", new[] { " retry=scheduled", " retry=scheduled" });
            messages.Add("log.gamemodeenv.40", new[] { "游戏模式残留已全部恢复", "All game mode leftovers restored" });
            messages.Add("log.gamemodeenv.41", new[] { " 累计重试 ", " total retries " });
            // The released-process count and scope texts that follow are key=value fragments
            // identical in every language.
            messages.Add("t.gamemodeenv.41", new[] { "后台压制已关闭", "Background suppression turned off" });
            messages.Add("log.gamemodeenv.42", new[] { " releasedProcessCount=", " releasedProcessCount=" });
            messages.Add("log.gamemodeenv.43", new[] { " scope=background", " scope=background" });
            messages.Add("log.gamemodesession.1", new[] { "本局结束 ", "Match ended " });
            messages.Add("log.gamemodesettings.7", new[] { " backgroundCores=", " backgroundCores=" });
            // Sweep fragments build one summary line: a prefix, the suppression mode, the
            // first-pass count and counts for retry, protected and exempt processes.
            messages.Add("log.gamemodesweep.1", new[] { "后台压制 ", "Background suppression " });
            messages.Add("t.gamemodesweep.2", new[] { " 强力压制", " aggressive suppression" });
            messages.Add("t.gamemodesweep.3", new[] { " 省电压制", " power-saving suppression" });
            messages.Add("t.gamemodesweep.5", new[] { " 只放行白名单", " whitelist only" });
            messages.Add("log.gamemodesweep.6", new[] { " backgroundGpuPolicy=demote", " backgroundGpuPolicy=demote" });
            messages.Add("log.gamemodesweep.7", new[] { " 首轮 ", " first pass " });
            messages.Add("log.gamemodesweep.8", new[] { " 个", " processes" });
            messages.Add("log.gamemodesweep.9", new[] { " 个待重试", " pending retry" });
            messages.Add("log.gamemodesweep.10", new[] { " 个受保护未压制", " protected, not suppressed" });
            messages.Add("t.gamemodesweep.11", new[] { " 个在免压名单内", " on the suppression-exempt list" });
            messages.Add("log.gamemodesweep.12", new[] { " 已恢复 ", " restored " });
            // Hybrid CPU fragments: P-core count, E-core count, then the cores given in
            // P-core-only mode, each separated by a leading space.
            messages.Add("log.gamemode.1", new[] { "处理器 混合架构 大核 ", "CPU hybrid architecture: P-cores " });
            messages.Add("log.gamemode.2", new[] { " 小核 ", " / E-cores " });
            messages.Add("log.gamemode.3", new[] { " 选只用大核时给 ", " — P-core-only mode gives " });
            messages.Add("log.gamemode.4", new[] { "处理器 带 3D 缓存 默认全核 选单 CCD 时给大缓存那块 ", "CPU has 3D V-Cache; default is all cores, single-CCD mode gives the large-cache CCD " });
            messages.Add("log.gamemode.5", new[] { "处理器 多 CCD 默认全核 选单 CCD 时给 ", "CPU has multiple CCDs; default is all cores, single-CCD mode gives " });
            // Both topology mismatch messages have Japanese text. {0} and {1} here are the
            // reported and narrowed logical processor counts, and both placeholders must survive
            // in every translation.
            messages.Add("log.gamemode.countsplit", new[] { "CPU 拓扑 系统报出的逻辑核数 {0} 与枚举到的对不上 已收窄到 {1} 个 自动核心独占可能选错核心 请把这条日志反馈给作者", "CPU topology: the system reports {0} logical processors, which does not match what was enumerated; the usable set was narrowed to {1}. Automatic exclusive cores may pick the wrong cores. Please report this log line.", "CPU トポロジー: システムが報告する論理プロセッサ数 {0} が列挙結果と一致しません。使用可能な範囲を {1} に絞り込みました。自動コア専有が誤ったコアを選ぶ可能性があります。このログ行を作者へご報告ください。" });
            // One placeholder carries both core counts together in parentheses in English; the
            // Chinese places it bare after the wording.
            messages.Add("log.gamemode.sourcesplit", new[] { "CPU 拓扑 两套枚举报出的物理核数不一致 {0} 掩码取自前者 独占核计划取自后者 自动核心独占可能选错核心 请把这条日志反馈给作者", "CPU topology: the two enumerations report different physical core counts ({0}). Masks come from the first and the exclusive-core plan from the second, so automatic exclusive cores may pick the wrong cores. Please report this log line.", "CPU トポロジー: 2 つの列挙が報告する物理コア数が一致しません（{0}）。マスクは前者、専有コアの計画は後者に由来するため、自動コア専有が誤ったコアを選ぶ可能性があります。このログ行を作者へご報告ください。" });
            messages.Add("log.gamemode.6", new[] { "处理器 单一架构 游戏不限核", "CPU uniform architecture, no core restriction for the game" });
            messages.Add("log.gamemode.8", new[] { "处理器 分区与大小核判定矛盾 已弃用该分区", "CPU partition conflicts with the P/E-core detection; partition discarded" });
            messages.Add("log.gamemode.9", new[] { "CPU 拓扑 绑核目标未通过校验 已退回不限核", "CPU topology: core-affinity target failed validation, reverted to unrestricted cores" });
            // Whitelist load errors name the structural check that failed: version header,
            // integrity trailer, rule format, duplicates or emptiness.
            messages.Add("t.gamemode.10", new[] { "无法创建默认白名单", "Cannot create default whitelist" });
            messages.Add("t.gamemode.11", new[] { "白名单版本头位置无效", "Whitelist version header in invalid position" });
            messages.Add("t.gamemode.12", new[] { "白名单完整性尾标位置无效", "Whitelist integrity trailer in invalid position" });
            messages.Add("t.gamemode.13", new[] { "白名单完整性尾标后仍有规则", "Rules found after whitelist integrity trailer" });
            messages.Add("t.gamemode.14", new[] { "白名单 V2 规则格式无效", "Invalid whitelist V2 rule format" });
            messages.Add("t.gamemode.15", new[] { "白名单缺少 V2 版本头", "Whitelist missing V2 version header" });
            messages.Add("t.gamemode.16", new[] { "旧版白名单规则无效", "Invalid legacy whitelist rule" });
            messages.Add("t.gamemode.17", new[] { "白名单含重复规则", "Whitelist contains duplicate rules" });
            messages.Add("t.gamemode.18", new[] { "白名单完整性校验失败", "Whitelist integrity check failed" });
            messages.Add("t.gamemode.19", new[] { "白名单 V3 缺少完整性尾标", "Whitelist V3 missing integrity trailer" });
            messages.Add("t.gamemode.20", new[] { "白名单缺少完整性尾标", "Whitelist missing integrity trailer" });
            messages.Add("t.gamemode.21", new[] { "白名单为空且没有 V2 版本头", "Whitelist is empty and has no V2 version header" });
            // Migration failure is reported as non-fatal: rules loaded this time and the
            // conversion is tried again later.
            messages.Add("log.gamemode.24", new[] { "白名单旧格式迁移失败 本次规则已安全载入 下次将重试", "Whitelist legacy-format migration failed; rules loaded safely this time, will retry next time" });
            // On load failure the text says only the preset whitelist applies this run and user
            // entries are ignored until it loads.
            messages.Add("log.gamemode.25", new[] { "白名单加载失败 本次运行改用预置白名单 用户自定义项本次不生效 ", "Whitelist failed to load; using the preset whitelist for this run, custom user entries are not in effect this time " });
            // These four texts start with "#", which sets them apart as header lines; the Chinese
            // and English first lines both state that listed processes stay out of background
            // control.
            messages.Add("t.gamemode.26", new[] { "# Pavise 智能守护白名单 这些进程始终不进入后台控制", "# Pavise smart guardian whitelist; these processes are never placed under background control" });
            messages.Add("t.gamemode.27", new[] { "# V3 规则支持进程名 精确路径和应用家族 并带完整性尾标防止截断", "# V3 rules support process names, exact paths and app families, with an integrity trailer to guard against truncation" });
            messages.Add("t.gamemode.28", new[] { "# Windows 核心 其它会话和 Pavise 自身受安全保护 其余例外只来自本白名单", "# Windows core components, other sessions, and Pavise itself are safety-protected; all other exceptions come only from this whitelist" });
            messages.Add("t.gamemode.29", new[] { "# Steam Epic EA 育碧 战网 GOG R星 Riot WeGame Xbox HoYoPlay 等", "# Steam, Epic, EA, Ubisoft, Battle.net, GOG, Rockstar, Riot, WeGame, Xbox, HoYoPlay, etc." });
            messages.Add("t.gamemode.31", new[] { "白名单预置", "Whitelist preset" });
            // Builds "This match uses the per-game profile for NAME — overriding N items; ...".
            // The Chinese puts the name before "的独立配置", so the argument order stays the same while
            // the wording around it differs.
            messages.Add("log.gamemode.34", new[] { "本局使用 ", "This match uses the per-game profile for " });
            messages.Add("log.gamemode.35", new[] { " 的独立配置 覆盖 ", " — overriding " });
            messages.Add("log.gamemode.36", new[] { " 项 对局中的修改下局生效", " items; mid-match changes take effect next match" });
            messages.Add("t.gamemode.42", new[] { "紧急恢复", "Emergency restore" });
            messages.Add("t.gamemode.43", new[] { "手动关闭游戏模式", "Game mode closed manually" });
            // Session lifecycle texts: grace-period reconfirmation, activation, target change and
            // entry into exit grace, most ending in "target=" or "graceSeconds=" for a value that
            // follows.
            messages.Add("log.gamemode.44", new[] { "宽限期内重新确认游戏会话；保持会话并重新应用后台策略", "Game session reconfirmed during the grace period; session retained and background policy reapplied" });
            messages.Add("log.gamemode.45", new[] { "游戏会话激活 target=", "Game session activated target=" });
            messages.Add("log.gamemode.46", new[] { "游戏会话检测目标更新 target=", "Game session detection target updated target=" });
            messages.Add("log.gamemode.47", new[] { "游戏会话未确认；进入退出宽限 graceSeconds=", "Game session unconfirmed; exit grace started graceSeconds=" });
            messages.Add("log.gamemode.48", new[] { " backgroundRestore=requested", " backgroundRestore=requested" });
            messages.Add("t.gamemode.49", new[] { "游戏退出宽限", "Game exit grace period" });
            messages.Add("t.gamemode.50", new[] { "游戏已退出", "Game exited" });
            messages.Add("t.gamemode.51", new[] { "残留恢复重试", "Leftover restore retry" });
            messages.Add("log.gamemode.52", new[] { "游戏模式异常 ", "Game mode exception " });
            messages.Add("t.gamemode.53", new[] { "Pavise 退出", "Pavise exit" });
            // Pending-detection texts come in pairs: one when a candidate is waiting for match
            // criteria, one when the candidate disappears.
            messages.Add("log.gamemode.54", new[] { "游戏识别待命 target=", "Game detection pending target=" });
            messages.Add("log.gamemode.55", new[] { "；等待满足对局接管条件", "; waiting for match activation criteria" });
            messages.Add("log.gamemode.56", new[] { "游戏识别待命解除 target=", "Game detection no longer pending target=" });
            messages.Add("log.gamemode.57", new[] { "；未再检测到候选进程", "; candidate process no longer detected" });
            messages.Add("log.gamemode.62", new[] { " 触发进程 ", "; triggered by " });
            messages.Add("log.gamemodeboost.57", new[] { "游戏提优 目标进程已退出 记录已清理 ", "Game boost: target process has exited, records cleaned " });
            messages.Add("log.gamemodeboost.58", new[] { "游戏提优残留 句柄始终无法打开 已达重试上限 丢弃记录 进程级状态随进程退出自然消失 ", "Game boost leftovers: the handle never opened and the retry limit was reached, so records were dropped. Per-process state disappears with the process anyway " });
            messages.Add("log.gamemodeboost.59", new[] { "本机不接受计时器分辨率豁免位 已停止再尝试 提优其余部分照常 该位只影响窗口被遮挡时游戏能否维持高精度计时 ", "This machine does not accept the timer-resolution exemption bit, so it will no longer be attempted; the rest of the boost is unaffected. The bit only governs whether a game keeps high-resolution timing while its window is occluded " });
            // Both first-apply texts end with "detectionLatency=", and the "ms" key that follows
            // supplies the unit.
            messages.Add("log.gamemodeboost.60", new[] { "游戏提优首次生效 detectionLatency=", "Game priority first applied detectionLatency=" });
            messages.Add("log.gamemodeboost.61", new[] { "ms", "ms" });
            messages.Add("log.gamemodeboost.62", new[] { "游戏状态首次核验 detectionLatency=", "Game state first verified detectionLatency=" });
            messages.Add("log.gamemodeboost.63", new[] { "游戏优先级未启用 ", "Game priorities not enabled " });
            messages.Add("log.gamemodeboost.64", new[] { " 本局未开启 CPU、读写或显卡提优", " no CPU, I/O or GPU boost is enabled for this session" });
            // Reason texts for background writes that failed: denial, read-back mismatch,
            // placement guard refusal, and two fallback categories.
            messages.Add("t.backgroundpressurecontroller.1", new[] { "原因未知", "Unknown reason" });
            messages.Add("t.backgroundpressurecontroller.2", new[] { "写入被拒绝，通常为安全软件的自我保护机制所致", "The write was denied, typically by security software protecting itself" });
            messages.Add("t.backgroundpressurecontroller.3", new[] { "写入后回读不一致，该值已被其他程序改回", "The read-back after writing does not match; another program reverted the value" });
            messages.Add("t.backgroundpressurecontroller.4", new[] { "写入被拒", "Write denied" });
            messages.Add("t.backgroundpressurecontroller.10", new[] { "线程分配保护拒绝，目标自行设置了线程亲和性或 CPU 集，未改写其核心范围", "Thread placement guard refused: the target sets its own thread affinity or CPU sets, so its core range was left unchanged" });
            messages.Add("t.backgroundpressurecontroller.11", new[] { "未归类原因", "Unclassified reason" });
            // One-word action labels for background handling: power saving, throttling, isolation
            // and release.
            messages.Add("t.backgroundpressurecontroller.5", new[] { "省电", "Power saving" });
            messages.Add("t.backgroundpressurecontroller.6", new[] { "限流", "Throttling" });
            messages.Add("t.backgroundpressurecontroller.7", new[] { "隔离", "Isolation" });
            messages.Add("t.backgroundpressurecontroller.9", new[] { "放行", "Release" });
            // Same texts as an environment key above but a separate entry; editing one leaves the
            // other unchanged.
            messages.Add("auto.mmcss", new[] { "MMCSS 多媒体调度", "MMCSS multimedia scheduling" });
            messages.Add("log.protectedgameroster.1", new[] { "进程权限记录 ", "Process permission history " });
            // States that recorded access limits don't decide this match: actual permissions and
            // action budgets do, and thread and GPU scheduling are tried on their own.
            messages.Add("log.protectedgameroster.2", new[] { " 已记录进程访问受限历史；本次按实际权限及动作预算处理，下局重新核验；线程与显卡调度独立尝试，不据此判断阻拦来源", " process access restriction recorded; current work uses actual permissions and action budgets, rechecked next match; thread and GPU scheduling are attempted independently without attributing the restriction to a specific source" });
            messages.Add("log.protectedgameroster.3", new[] { "进程权限记录 已清除历史 ", "Process permission history cleared for " });
            messages.Add("log.protectedgameroster.4", new[] { "进程权限记录 已清空历史 条目 ", "Process permission history cleared, entries " });
            messages.Add("log.suppressioncoreapply.1", new[] { "进程 ", "Process " });
            // The self-protecting case is recognised from all writes rejected with no state
            // change; the next fragment says such a process is skipped in later matches.
            messages.Add("log.suppressioncoreapply.2", new[] { " 拒绝全部策略写入且状态未被改动 自保护驱动 按句柄受保护处理", " rejected all policy writes with no state changed — self-protecting driver, treated as handle-protected" });
            messages.Add("log.suppressioncoreapply.3", new[] { " 已记入免压制名单 后续对局直接跳过", " added to the suppression-exempt list, skipped directly in future matches" });
            // A recovery-log write failure blocks new process changes, so nothing is changed that
            // could not be restored.
            messages.Add("log.suppressioncorerecovery.1", new[] { "压制恢复日志写入失败 已阻止新的进程状态修改", "Suppression recovery log write failed, new process state changes blocked" });
            messages.Add("log.suppressioncorerecovery.2", new[] { "压制恢复日志读取失败", "Suppression recovery log read failed" });
            // Unparseable records are kept as they are; the line number follows, then the closing
            // fragment.
            messages.Add("log.suppressioncorerecovery.3", new[] { "压制恢复日志存在无法解析的记录 已原样保留 第 ", "Suppression recovery log contains an unparseable record, kept as-is, at line " });
            messages.Add("log.suppressioncorerecovery.4", new[] { " 行", " of the log" });
            messages.Add("log.suppressioncorerecovery.5", new[] { "压制崩溃恢复失败 pid ", "Suppression crash recovery failed, pid " });
            messages.Add("t.suppressioncorerecovery.6", new[] { "压制恢复日志", "Suppression recovery log" });
            messages.Add("log.selfyield.1", new[] { "Pavise 后台调度策略已应用", "Pavise background scheduling policy applied" });
            messages.Add("log.selfyield.2", new[] { "Pavise 调度恢复操作已执行", "Pavise scheduling restoration executed" });
            messages.Add("log.suppressioncore.1", new[] { "还原 ", "Restore " });
            // Key=value status for a restore that stays pending, with the snapshot kept and a
            // retry scheduled.
            messages.Add("log.suppressioncore.2", new[] { " restore=pending status=protected snapshot=retained retry=scheduled", " restore=pending status=protected snapshot=retained retry=scheduled" });
            // The restart variant: periodic retry stops but the recovery record is kept so a retry
            // happens after restart.
            messages.Add("log.suppressioncore.3", new[] { " restore=pending periodicRetry=stopped recoveryRecord=retained restartRetry=scheduled", " restore=pending periodicRetry=stopped recoveryRecord=retained restartRetry=scheduled" });
            messages.Add("log.suppressioncore.4", new[] { "延迟恢复完成 ", "Deferred restoration completed " });
            messages.Add("log.suppressioncore.5", new[] { "；历史恢复受限次数=", "; previous restoration-limited attempts=" });
            messages.Add("log.suppressioncore.6", new[] { "后台策略 ", "Background policy " });
            messages.Add("log.suppressioncore.7", new[] { " 检测到新建 GPU 上下文 纳入 GPU 调度让位", " new GPU context detected, added to GPU scheduling yield" });
            messages.Add("log.suppressioncore.8", new[] { "后台策略核验已生效 ", "Background policy verified in effect " });
            messages.Add("log.suppressioncore.9", new[] { " 此前写入未完全生效 ", " earlier write had not fully taken effect " });
            messages.Add("log.suppressioncore.10", new[] { "后台策略重试已生效 ", "Background policy retry now in effect " });
            messages.Add("log.suppressioncore.11", new[] { " 按退避重试", " retrying with backoff" });
            messages.Add("log.displayawake.1", new[] { "息屏防护 游戏期间不熄屏 不睡眠", "Keep-display-awake: no display off or sleep during the game" });
            messages.Add("log.displayawake.2", new[] { "息屏防护已解除", "Keep-display-awake released" });
            // Explains why an old refresh-rate value is discarded: the earlier change ended at
            // reboot, so writing it back now would apply a stale rate.
            messages.Add("log.displayguard.7", new[] { "旧版刷新率守护残留已作废 当年为动态改动重启即失效 不再写回旧值 若当前刷新率不对请在系统显示设置调整一次", "Old refresh-rate-guardian residue discarded; the original change was dynamic and expired on reboot, the old value will not be written back. If the current refresh rate looks wrong, adjust it once in Windows display settings" });
            // The service texts take the service list as {0}; every variant keeps that one
            // placeholder except the boot-cleared and ledger texts, which take none.
            messages.Add("log.pausesvc.stop", new[] { "已请求暂停非必要服务：{0}", "Requested pause of nonessential services: {0}" });
            messages.Add("log.pausesvc.restore", new[] { "本次暂停的服务已恢复运行：{0}", "Services paused by Pavise are running again: {0}" });
            messages.Add("log.pausesvc.pending", new[] { "非必要服务恢复尚未完成，保留记录等待重试：{0}", "Nonessential service recovery is incomplete; records kept for retry: {0}" });
            messages.Add("log.pausesvc.unowned", new[] { "服务操作归属或结果未确认，保留记录且不自动启动：{0}", "Service operation ownership or outcome is unconfirmed; record retained without an automatic start: {0}" });
            messages.Add("log.pausesvc.changed", new[] { "服务状态或配置已被外部改变，不再恢复：{0}", "The service state or configuration changed externally; it will not be restarted: {0}" });
            messages.Add("log.pausesvc.ledger", new[] { "非必要服务恢复记录无法可靠读写，已停止新的暂停操作。", "Nonessential service recovery records cannot be read or written reliably; further pause attempts are blocked." });
            // States the boot rule: records from a previous boot are cleared and no service is
            // started.
            messages.Add("log.pausesvc.boot", new[] { "系统已重新启动，已清除上次开机的服务暂停记录，未启动任何服务。", "Windows has restarted. Service pause records from the previous boot were cleared; no services were started." });
            messages.Add("log.pausesvc.running", new[] { "停止请求未观察到生效，服务持续运行，无需恢复，未启动任何服务；正在结清暂停记录：{0}", "The stop request was never observed to take effect and the service kept running; nothing to restore and no service was started. Settling the pause record: {0}" });
            // Records whose boot session can't be checked are kept without starting services, the
            // cautious branch next to the boot-cleared case.
            messages.Add("log.pausesvc.unknownboot", new[] { "旧版服务暂停记录无法确认所属开机，已保留记录，未启动服务：{0}", "The boot session of legacy service pause records cannot be verified; records were retained without starting services: {0}" });
            messages.Add("log.gamemode.favored", new[] { "调度评级最高的核 ", "Highest scheduling class cores " });
            messages.Add("log.gamemode.favored.detail", new[] { " 各核 能效档/调度评级 ", " per core efficiency/scheduling class " });
            // Starts with a full-width semicolon in Chinese and Japanese so it can follow earlier
            // text directly.
            messages.Add("log.svcpause.6", new[] { "；恢复记录会保留，请核实服务状态", "; recovery records are retained; check the service state", "。復元記録を保持しているため、サービスの状態を確認してください。" });
            messages.Add("auto.log.module", new[] { "自动执行", "AUTOMATIC" });
            messages.Add("auto.log.session", new[] { "本次对局", "Game session" });
            messages.Add("auto.log.empty", new[] { "暂无执行状态", "No execution state recorded" });
            messages.Add("auto.log.started", new[] { "已开始接管", "Session management started" });
            messages.Add("auto.log.applied", new[] { "已应用", "Applied" });
            messages.Add("auto.log.configured", new[] { "驱动配置已写入", "Driver settings written" });
            // The prestage status has a Japanese text; the other automatic-execution statuses have
            // two languages.
            messages.Add("auto.log.prestage", new[] { "启动器待命 · 为下次游戏预配置", "Launcher standby: pre-configuring the next game", "ランチャー待機中：次回のゲームを事前設定" });
            messages.Add("auto.log.restored", new[] { "已还原", "Restored" });
            messages.Add("auto.log.restoring", new[] { "还原中", "Restoring" });
            messages.Add("auto.log.failed", new[] { "应用失败", "Could not apply" });
            messages.Add("auto.log.restore-failed", new[] { "还原失败", "Could not restore" });
            messages.Add("auto.log.pending-reboot", new[] { "设置已写入，重启后生效", "Settings written; restart required" });
            messages.Add("auto.log.restore-pending-reboot", new[] { "还原设置已写入，重启后生效", "Restore settings written; restart required" });
            messages.Add("auto.log.ready", new[] { "环境已就绪", "Environment ready" });
            messages.Add("auto.log.timer-requested", new[] { "已申请计时器精度", "Timer resolution requested" });
            // The 0.5 ms figure appears in three timer statuses, reached, limited and unverified,
            // so all three change together if the target changes.
            messages.Add("auto.log.timer-locked", new[] { "对局计时器已达到 0.5 ms", "Match timer reached 0.5 ms" });
            messages.Add("auto.log.timer-limited", new[] { "已请求 0.5 ms · 系统当前未达到", "0.5 ms requested; system has not reached it" });
            messages.Add("auto.log.timer-unverified", new[] { "已请求 0.5 ms · 当前精度待验证", "0.5 ms requested; current resolution unverified" });
            messages.Add("auto.log.unsupported", new[] { "当前系统不支持，已跳过", "Unsupported on this system; skipped" });
            messages.Add("auto.log.unchanged", new[] { "当前策略未启用此项", "Not enabled by the current policy" });
            // The last status asks the user to check the log when a phase stops.
            messages.Add("auto.log.stopped", new[] { "本阶段执行已停止，请查看日志", "Execution stopped for this phase; check the log" });
        }
    }
}
