/*
 * Registers the localized text for the core scheduling features: quick core selection, per-game
 * manual core ranges and isolation, automatic exclusive-core placement, topology display, the
 * thread probe report and render lane logging. Each key maps to a string array ordered Chinese,
 * English, then Japanese when present. Arrays hold either two or three strings, so code that reads
 * them by language index cannot assume a third element exists. Some values are whole sentences and
 * others are fragments with deliberate leading or trailing spaces, which are joined with runtime
 * values to build a line. Values containing {0}, {1} and so on take positional arguments that the
 * caller must supply in order.
 */
using System.Collections.Generic;
using System.Linq;

namespace PaviseApp
{
    static partial class Lang
    {
        /// <summary>
        /// Fills the caller's dictionary with the scheduling messages. Each entry uses
        /// Dictionary.Add, which throws ArgumentException on a key already present. That means this
        /// method can run only once per dictionary, and no key here may match one added to the same
        /// dictionary elsewhere.
        /// </summary>
        private static void AddSchedulingMessages(Dictionary<string, string[]> messages) {
            // The quick-select labels show that index 0 is Chinese, 1 is English and 2 is
            // Japanese; the same order applies to every array below.
            messages.Add("schedule.quick.all", new string[]{"全选", "All cores", "すべて選択"});
            messages.Add("schedule.quick.perf", new string[]{"只选大核", "P-cores only", "Pコアのみ"});
            messages.Add("schedule.quick.eff", new string[]{"只选小核", "E-cores only", "Eコアのみ"});
            // This entry and the next are opposites. One drops sibling threads so each physical
            // core keeps one logical CPU; the other adds the siblings of already selected cores
            // back.
            messages.Add("schedule.quick.nosmt", new string[]{"去除超线程", "One thread per core", "各コア1スレッド"});
            messages.Add("schedule.quick.smt", new string[]{"补全超线程", "Include sibling threads", "同一コアのスレッドを追加"});
            // This array and several below have only Chinese and English text. A lookup for the
            // Japanese slot on these keys finds no element at index 2.
            messages.Add("schedule.manual.required", new string[]{"当前由系统调度。请选择核心并保存，右上角开关控制启停。", "Using system scheduling. Select cores and save; the top switch enables this range."});
            messages.Add("schedule.manual.pickgame", new string[]{"请从游戏库打开某个游戏的「游戏核心范围」，按游戏保存手动配置。", "Open Game core range for a game in the library to save its manual configuration."});
            messages.Add("schedule.manual.mode", new string[]{"手动", "Manual", "手動"});
            messages.Add("schedule.manual.selected", new string[]{"已选", "Selected", "選択済み"});
            messages.Add("schedule.manual.select", new string[]{"选择游戏核心", "Select game cores", "ゲームコアを選択"});
            // Takes one argument, which is placed before the separator, so the English result
            // reads "<argument> · Game core range".
            messages.Add("schedule.manual.game", new string[]{"{0} · 游戏核心范围", "{0} · Game core range"});
            // States the isolation rule that is enforced elsewhere: at least two whole physical
            // cores must remain outside the selection. The "spare" message below is its error
            // text.
            messages.Add("schedule.manual.isolation", new string[]{"核心隔离 · 为系统保留至少两个物理核心", "Core isolation · Leave at least two physical cores for the system", "コア分離 · システム用に物理コアを2つ以上残す"});
            // The help text describes two input modes: clicking a number picks a single logical
            // CPU, and clicking a C label picks a whole core with its siblings. It also covers
            // keyboard navigation with the arrow keys and Space.
            messages.Add("schedule.manual.help", new string[]{"点击数字选线程，点击 C 编号选整核。隔离包含同核线程，须在范围外留下两颗完整物理核心。方向键移动，空格选择。", "Click a number for a thread or C for a whole core. Isolation includes sibling threads and must leave two whole cores outside. Arrow keys move; Space selects.", "数字で論理CPU、C番号で物理コア全体を選択。分離は同一コアのスレッドを含み、対象外に物理コアを2つ残す必要があります。CPU 0のコアも選択できます。矢印キーで移動、スペースで選択。"});
            messages.Add("schedule.manual.save", new string[]{"保存", "Save"});
            messages.Add("schedule.manual.reset", new string[]{"恢复已保存", "Reload saved"});
            // This message and the next two are alternative status lines for a draft that is
            // unsaved, saved, or saved while the game core range switch is off.
            messages.Add("schedule.manual.draft", new string[]{"修改未保存，离开会丢失；保存后下次启动游戏生效。", "Unsaved changes are lost when leaving. Save to apply on the next game launch."});
            messages.Add("schedule.manual.autosaved", new string[]{"配置已保存，下次启动游戏使用此范围。", "Configuration saved. This range applies on the next game launch."});
            messages.Add("schedule.manual.savedoff", new string[]{"配置已保存，游戏核心范围当前关闭，可在深度调优中开启。", "Configuration saved; game CPU range is off. Enable it in advanced tuning."});
            // The argument is inserted before the fixed warning, so it should be a complete
            // sentence with its own closing punctuation; the same applies to the "autofailed"
            // entry two lines down.
            messages.Add("schedule.manual.unsaved", new string[]{"选择未保存：{0} 离开会丢失修改。", "Unsaved selection: {0} Changes are lost when leaving."});
            // The argument follows a colon, so any reason text fits here, for example the
            // topology, minimum or spare messages below.
            messages.Add("schedule.manual.invalid", new string[]{"已保存的配置当前不可用：{0}", "The saved configuration is currently unavailable: {0}", "保存済みの設定は現在使用できません：{0}"});
            messages.Add("schedule.manual.autofailed", new string[]{"本次修改未保存：{0} 草案已保留。", "Changes were not saved: {0} Your draft is retained."});
            messages.Add("schedule.manual.topology", new string[]{"CPU 拓扑已变化或无法确认，请重新选择核心。", "CPU topology changed or could not be verified. Select the cores again.", "CPU構成が変化したか確認できません。コアを再選択してください。"});
            messages.Add("schedule.manual.minimum", new string[]{"至少选择一个有效的逻辑核心。", "Select at least one valid logical CPU.", "有効な論理CPUを1つ以上選択してください。"});
            // Covers two cases in one message: isolation needs existing reservations released
            // first, while affinity-only use just has to avoid the reserved cores.
            messages.Add("schedule.manual.allocated", new string[]{"系统已有其他核心保留。手动隔离需先释放已有保留；仅设置亲和性时请避开被占用的核心。", "Other cores are already reserved. Release existing reservations before manual isolation; for affinity only, avoid reserved cores.", "他のコア予約があります。手動分離の前に既存の予約を解除してください。アフィニティのみの場合は予約済みコアを避けてください。"});
            messages.Add("schedule.manual.spare", new string[]{"隔离后须为系统留下至少两个可用物理核心，请减少选择。", "Leave at least two available physical cores outside isolation. Select fewer cores.", "分離の対象外に物理コアを2つ以上残してください。"});
            messages.Add("schedule.manual.savefailed", new string[]{"配置保存失败，请重试。", "Could not save the configuration. Please retry.", "設定を保存できませんでした。再試行してください。"});
            messages.Add("schedule.manual.changed", new string[]{"该游戏配置已被外部修改或移除。请恢复已保存配置后重新编辑。", "This game's configuration changed externally or was removed. Reload the saved configuration before editing again."});
            messages.Add("schedule.manual.rule", new string[]{"手动配置在本局保持固定，不进行自动扩核或学习；退出游戏后恢复。", "Manual selection stays fixed for this session, with no automatic expansion or learning. Restored when the game exits.", "このセッション中は手動設定を固定し、自動拡張や学習は行いません。終了時に復元します。"});
            // This entry and the next two share one argument, the manual CPU list. The plain form
            // applies when the range is in use; "unused" applies when every CPU was selected;
            // "reference" applies when the range is off but still guides background placement.
            messages.Add("schedule.manual.plan", new string[]{"手动游戏核心：{0}", "Manual game CPUs: {0}", "手動ゲームCPU：{0}"});
            messages.Add("schedule.manual.plan.unused", new string[]{"手动游戏核心：{0}（已选全部核心，游戏核心范围本局未启用）", "Manual game CPUs: {0} (all CPUs selected; game core range is off this session)"});
            messages.Add("schedule.manual.plan.reference", new string[]{"手动游戏核心：{0}（游戏核心范围本局未启用，不限制游戏进程，仅供后台选核避让参考）", "Manual game CPUs: {0} (game core range is off this session; the game is not restricted and the range only guides background placement)"});
            messages.Add("schedule.page.sub", new string[]{"游戏核心与隔离按游戏手动配置，所有模式均可使用。", "Configure game cores and isolation per game, available in every mode.", "ゲームごとにコアと分離を手動設定できます。全モードで利用可能です。"});
            // Each "schedule.auto" sentence below names a reason automatic placement did not run
            // or was stopped, and all of them end in the same outcome of cores staying shared for
            // the session.
            messages.Add("schedule.auto.unsupported", new string[]{"当前处理器组或进程位数无法安全表示完整核心拓扑，本次不落核。", "The processor groups or process bitness cannot safely represent the complete topology; no placement applied."});
            messages.Add("schedule.auto.identity", new string[]{"无法确认当前游戏进程身份，本局保持共享。", "The current game process identity could not be verified; cores stay shared for this session.", "現在のゲームプロセスの識別情報を確認できません。このセッションは共有を維持します。"});
            messages.Add("schedule.auto.capture", new string[]{"无法保存落核前的状态，本局保持共享。", "The original placement state could not be saved; cores stay shared for this session.", "配置変更前の状態を保存できません。このセッションは共有を維持します。"});
            // PROCESS_SET_INFORMATION is a Windows process access right. It is kept as the same
            // identifier in both languages so it can be matched against the log.
            messages.Add("schedule.auto.processrights", new string[]{"缺少 PROCESS_SET_INFORMATION，已停止进程落核；线程权限另行核验，受限原因未确认。", "Missing PROCESS_SET_INFORMATION; process placement stopped. Thread rights are checked separately; the cause is unconfirmed."});
            messages.Add("schedule.auto.placementunavailable", new string[]{"游戏核心分配无法确认，本局停止落核尝试，保持共享。", "Game core placement could not be verified; placement attempts stop and cores stay shared for this session.", "ゲームのコア配置を確認できません。このセッションでは配置の試行を停止し共有を維持します。"});
            messages.Add("schedule.auto.failed", new string[]{"系统隔离没有生效，已撤回，本局保持共享。", "System isolation did not take effect and was rolled back; cores stay shared for this session.", "システムの隔離が有効にならなかったため元に戻しました。このセッションは共有のままにします。"});
            // Long form of the pending state; "schedule.auto.state.pending" further down is its
            // short label.
            messages.Add("schedule.auto.pending", new string[]{"上一次隔离的还原还没确认，本局不再独占；请查看运行日志。", "Restoring the previous isolation is not confirmed yet, so no cores are dedicated this session. See the run log.", "前回の隔離の復元が未確認のため、このセッションは専有しません。実行ログを確認してください。"});
            messages.Add("schedule.auto.placement", new string[]{"未能确认游戏亲和性，本局停止落核；具体阶段与错误码见运行日志。", "Game affinity could not be verified; placement stops for this session. See the run log for the stage and error code.", "ゲームのアフィニティを確認できません。実行ログで失敗した段階とエラーコードを確認してください。"});
            messages.Add("schedule.auto.threadmask", new string[]{"检测到线程已有独立亲和性，为避免覆盖其原分配，本局停止落核。", "A thread already has its own affinity. Placement stops this session to preserve that assignment.", "独自のアフィニティを持つスレッドがあります。元の割り当てを保護するため、このセッションの配置を停止します。"});
            messages.Add("schedule.auto.threadcpusets", new string[]{"检测到线程已有 CPU Sets 分配，为保留原设置，本局停止落核。", "A thread already has a CPU Sets assignment. Placement stops this session to preserve it.", "スレッドに既存の CPU Sets 割り当てがあります。元の設定を保護するため、このセッションの配置を停止します。"});
            // The text implies the thread check is repeated a limited number of times and gives up
            // when the thread set keeps changing, rather than retrying without end.
            messages.Add("schedule.auto.threadunstable", new string[]{"有限次数核验后线程仍在变化，无法确认完整线程范围，本局停止落核。", "The thread set remained unstable after bounded checks. Placement stops this session because coverage is unconfirmed.", "回数を制限した確認後もスレッド構成が変化しています。全体を確認できないため、このセッションの配置を停止します。"});
            messages.Add("schedule.auto.threadaccess", new string[]{"无法打开待核验线程，本局停止落核；原因未确认，不能仅据此判断为反作弊限制。", "A thread could not be opened for verification. Placement stops this session; this alone does not establish an anti-cheat restriction.", "確認対象のスレッドを開けないため、このセッションの配置を停止します。これだけではアンチチートによる制限と断定できません。"});
            messages.Add("schedule.auto.threadunconfirmed", new string[]{"线程身份、亲和性或 CPU Sets 未能完整核验，本局停止落核；具体步骤见绑定证据。", "Thread identity, affinity or CPU Sets could not be fully verified. Placement stops this session; see binding evidence for the stage.", "スレッドの識別情報、アフィニティまたは CPU Sets を完全に確認できません。配置を停止します。段階はアフィニティの証拠を確認してください。"});
            // Error 5 is the standard Windows access denied code. The message deliberately leaves
            // the cause open instead of blaming protective software.
            messages.Add("schedule.auto.accessdenied", new string[]{"系统返回访问被拒绝（错误 5），本局停止落核；尚不能确定是权限配置还是保护软件导致。", "The system returned Access Denied (error 5). Placement stops this session; permissions or protective software may be involved, but the cause is unconfirmed.", "システムがアクセス拒否（エラー 5）を返しました。配置を停止します。権限設定か保護ソフトかは未確認です。"});
            messages.Add("schedule.auto.placementbusy", new string[]{"线程放置协调锁正被占用，本次未进入写入阶段，本局停止落核。", "The thread-placement coordination lock was busy. This attempt did not enter the write stage; placement stops this session.", "スレッド配置の調整ロックが使用中です。今回は書き込みに進まず、このセッションの配置を停止します。"});
            // Unlike the other stop reasons, this one also says recovery records are kept, so the
            // placement is not treated as finished while ownership is unresolved.
            messages.Add("schedule.auto.placementrecovery", new string[]{"线程或 Job 的恢复与所有权尚未结清，本局停止新增落核并保留恢复记录。", "Thread or Job recovery and ownership remain unresolved. New placement stops this session and recovery records are retained.", "スレッドまたは Job の復元と所有権が未解決です。新たな配置を停止し、復元記録を保持します。"});
            messages.Add("schedule.auto.originalchanged", new string[]{"写入前发现游戏亲和性与记录原值不同，保留当前设置，本局停止落核。", "Game affinity changed from the recorded original before the write. Current settings are preserved and placement stops this session.", "書き込み前にアフィニティが記録した元の値と異なりました。現在の設定を保持して配置を停止します。"});
            messages.Add("schedule.auto.placementmismatch", new string[]{"亲和性或 Job 核验结果与目标不一致，本局停止落核；是否完成恢复以恢复记录为准。", "Affinity or Job verification did not match the target. Placement stops this session; consult recovery records for restoration status.", "アフィニティまたは Job の確認結果が目標と一致しません。配置を停止します。復元状態は復元記録を確認してください。"});
            messages.Add("schedule.auto.placementexception", new string[]{"放置流程发生异常，本局停止落核；异常类型见绑定证据和运行日志。", "An exception occurred during placement. Placement stops this session; see binding evidence and the run log for its type.", "配置処理で例外が発生したため、このセッションの配置を停止します。例外の種類はアフィニティの証拠と実行ログを確認してください。"});
            // This entry and the four after it cover single stages of the affinity write: range
            // check, write, read-back, and keeping the restore handle. Only the read failure
            // leaves placement state unconfirmed; the others say nothing was written.
            messages.Add("schedule.auto.affinityrange", new string[]{"候选核心超出游戏现有亲和性范围，未修改游戏设置。", "Candidate cores exceed the game's existing affinity; no placement was written.", "候補コアが既存のアフィニティ範囲外のため変更していません。"});
            messages.Add("schedule.auto.affinitywrite", new string[]{"系统拒绝写入游戏亲和性；具体错误码见运行日志。", "The system rejected the game affinity write; see the run log for the error code.", "ゲームのアフィニティ書き込みが拒否されました。実行ログでエラーコードを確認してください。"});
            messages.Add("schedule.auto.affinityread", new string[]{"无法读取游戏亲和性，尚不能确认落核状态；请查看运行日志。", "Game affinity could not be read; placement is unconfirmed. See the run log.", "アフィニティを読み取れず配置を確認できません。実行ログを確認してください。"});
            messages.Add("schedule.auto.restorehandle", new string[]{"无法保留游戏恢复句柄，未写入亲和性。", "The restore handle could not be retained; no affinity was written.", "復元用ハンドルを保持できなかったためアフィニティを変更していません。"});
            // An external affinity change stops hard binding, but isolation is still restored from
            // its own records and the outside change is left in place.
            messages.Add("schedule.auto.external", new string[]{"游戏核心相关性被改写，本局硬绑定已停用。隔离按原记录恢复，保留外部修改。", "Game affinity was changed externally. Hard binding is stopped for this session; isolation restores from its records while preserving external changes.", "ゲームのアフィニティが外部で変更されたため、このセッションの固定を停止しました。外部変更を保持して分離を復元します。"});
            // Short state label shown alongside the longer blocked reasons above.
            messages.Add("schedule.auto.state.blocked", new string[]{"本局保持共享", "Shared for this session", "このセッションは共有"});
            messages.Add("schedule.auto.allow", new string[]{"启用游戏核心范围", "Enable game core range", "コアスケジューリングを有効化"});
            messages.Add("schedule.auto.live.game", new string[]{"当前游戏", "Game", "ゲーム"});
            // The label holds two quantities separated by a slash, so the value shown beside it
            // must follow the same order.
            messages.Add("schedule.auto.live.active", new string[]{"活跃线程 / 可用核", "Busy threads / cores"});
            messages.Add("schedule.auto.live.load", new string[]{"线程负载", "Thread load", "スレッド負荷"});
            messages.Add("schedule.auto.live.windows", new string[]{"采样间隔", "Sample interval"});
            messages.Add("schedule.auto.live.releases", new string[]{"后台避让进程", "Background moved"});
            messages.Add("schedule.auto.state.pending", new string[]{"隔离还原未确认", "Isolation restore not confirmed", "隔離の復元が未確認"});
            // The argument names the reserved cores. "log.autocore.allocated" two groups below is
            // the log counterpart and takes the same kind of argument.
            messages.Add("schedule.auto.reserved.other", new string[]{"{0} 已被系统或其他工具保留，不参与独占。", "{0} is reserved by the system or another tool and is left out of the exclusive cores.", "{0} はシステムまたは他のツールが予約しているため、専有の対象外です。"});
            messages.Add("log.autocore.unavailable", new string[]{"自动核心独占 本局不用 {0}", "Auto exclusive cores not used this session: {0}", "自動コア専有はこのセッションで使用しません：{0}"});
            messages.Add("log.autocore.allocated", new string[]{"已被保留的核心 {0} 不参与独占", "Already reserved cores {0} are left out of the exclusive cores", "予約済みのコア {0} は専有の対象外"});
            // Logged only for the engaged state, after both the game affinity and the system
            // isolation have been read back; "released" and "releasepending" are the two possible
            // endings.
            messages.Add("log.autocore.engaged", new string[]{"核心独占已生效 {0} 游戏亲和性与系统隔离均已读回确认", "Exclusive cores in effect: {0}; game affinity and system isolation verified", "コア専有が有効：{0}。ゲームのアフィニティとシステムの隔離を確認済み"});
            messages.Add("log.autocore.released", new string[]{"核心独占已还原 系统隔离与游戏亲和性已恢复", "Exclusive cores released; system isolation and game affinity restored", "コア専有を解除。システムの隔離とゲームのアフィニティを復元"});
            messages.Add("log.autocore.releasepending", new string[]{"核心独占还原未完全确认 下次启动继续恢复", "Exclusive core release not fully confirmed; recovery continues at next launch", "コア専有の解除を完全には確認できません。次回起動時に復元を続行"});
            // Takes three arguments in order: target, count of threads with their own placement,
            // and count of unreadable threads. With a target, 4 and 1, the English reads "... has
            // 4 threads with their own placement and 1 unreadable threads ...".
            messages.Add("log.autocore.threadoverride", new string[]{"核心独占 {0} 有 {1} 个线程自设了核心分配、{2} 个线程无法读取；按所选核心范围绑定，这些线程改由该范围调度", "Exclusive cores: {0} has {1} threads with their own placement and {2} unreadable threads; binding to the selected range, which now governs them", "コア専有：{0} は独自配置のスレッドが {1} 個、読み取れないスレッドが {2} 個あります。選択した範囲に固定し、以後はその範囲で管理します"});
            // Takes four arguments: attempt number, attempt limit, stage, and delay in seconds.
            // With 2, 3, stage X and 5, the English reads "attempt 2/3 stopped before any write
            // (stage=X); retrying in 5 s".
            messages.Add("log.autocore.deferred", new string[]{"核心独占 暂缓落核：第 {0}/{1} 次尝试未进入写入（步骤={2}），{3} 秒后重试", "Exclusive cores deferred: attempt {0}/{1} stopped before any write (stage={2}); retrying in {3} s", "コア専有を保留：{0}/{1} 回目は書き込み前に中断（段階={2}）。{3} 秒後に再試行します"});
            messages.Add("log.autocore.blocked", new string[]{"核心独占 本局停用 {0}", "Exclusive cores stopped for this session: {0}", "コア専有をこのセッションで停止：{0}"});
            // "0x" is literal text in front of the placeholder, so the argument must already be
            // written as hexadecimal digits, or the result would show a decimal value behind a hex
            // prefix.
            messages.Add("log.autocore.external", new string[]{"其他程序改动了游戏亲和性 读回 0x{0} 已让出核心独占", "Another program changed the game's affinity (read back 0x{0}); exclusive cores withdrawn", "他のプログラムがゲームのアフィニティを変更（読み戻し 0x{0}）。コア専有を撤回"});
            messages.Add("log.placement.unreadable", new string[]{"暂时无法读取实际核心分配，当前状态未知。", "Actual core placement could not be read; its current state is unknown.", "実際のコア配置を読み取れないため、現在の状態は不明です。"});
            messages.Add("log.placement.unconfirmed", new string[]{"核心策略尚未完整确认。", "The core policy has not been fully verified.", "コアポリシーを完全には確認できていません。"});
            // Begins with a space in every language, so it reads correctly only when appended
            // after a preceding sentence such as "log.placement.unconfirmed".
            messages.Add("log.placement.stopped", new string[]{" 本局停止自动重试。", " Automatic retries stopped for this session.", " このセッションの自動再試行を停止しました。"});
            messages.Add("schedule.isolation", new string[]{"隔离范围", "Isolation range", "隔離範囲"});
            messages.Add("schedule.isolation.idle", new string[]{"隔离状态：当前未启用。", "Isolation: currently inactive.", "隔離：現在は未有効です。"});
            messages.Add("schedule.isolation.active", new string[]{"隔离状态：已生效，系统范围与游戏准入已读回确认。", "Isolation active; system range and game admission verified.", "隔離有効。システム範囲とゲームアクセスを確認済み。"});
            messages.Add("schedule.isolation.failed", new string[]{"隔离状态：未生效，已撤回隔离改动；请查看运行日志。", "Isolation inactive; isolation changes rolled back. See the runtime log.", "隔離は未有効。変更を復元しました。実行ログを確認してください。"});
            messages.Add("schedule.isolation.pending", new string[]{"隔离恢复尚未确认，请保留程序并查看日志；下次启动会继续恢复。", "Isolation restoration is unconfirmed. Keep the app and check the log; recovery retries at next launch.", "隔離の復元未確認。アプリを保持しログを確認。次回起動時に復元を再試行します。"});
            // "CCD" is left untranslated, so all three strings are identical; the cache variant
            // adds a tag after the same number argument.
            messages.Add("core.band.ccd", new string[]{"CCD {0}", "CCD {0}", "CCD {0}"});
            messages.Add("core.band.ccd.cache", new string[]{"CCD {0} · 3D 缓存", "CCD {0} · 3D Cache", "CCD {0} · 3D キャッシュ"});
            messages.Add("core.tag.cache", new string[]{"缓存", "Cache", "キャッシュ"});
            messages.Add("core.band.perf", new string[]{"性能核", "P-cores", "P コア"});
            messages.Add("core.band.eff", new string[]{"能效核", "E-cores", "E コア"});
            messages.Add("core.band.all", new string[]{"处理器核心", "CPU cores", "CPU コア"});
            // The SMT and solo forms take the same two arguments, physical cores then threads.
            // With 8 and 16 the SMT form reads "8 physical cores / 16 threads, with
            // Hyper-Threading".
            messages.Add("core.band.meta.smt", new string[]{"{0} 物理核 / {1} 线程 · 带超线程", "{0} physical cores / {1} threads, with Hyper-Threading", "物理コア {0} 個 / {1} スレッド · SMT あり"});
            messages.Add("core.band.meta.solo", new string[]{"{0} 物理核 / {1} 线程", "{0} physical cores / {1} threads", "物理コア {0} 個 / {1} スレッド"});
            messages.Add("core.tag.exclusive", new string[]{"独占", "Exclusive", "専有"});
            // Starts with a spaced dot separator in every language, so it is meant to follow other
            // text on the same line rather than stand alone.
            messages.Add("core.topo.split", new string[]{"  ·  本机拓扑读数自相矛盾 自动独占可能选错核心 详见运行日志", "  ·  this machine reports contradictory topology; automatic exclusive cores may pick the wrong cores, see the run log", "  ·  本機のトポロジー読み取りに矛盾があります。自動専有が誤ったコアを選ぶ可能性があります。詳細は実行ログをご覧ください"});
            // Takes three counts: physical cores, logical cores, and cores with SMT. With 8, 16
            // and 8 the English reads "8 physical cores, 16 logical cores, 8 with
            // Hyper-Threading".
            messages.Add("core.topo.line", new string[]{"{0} 物理核 · {1} 逻辑核 · 其中 {2} 个带超线程", "{0} physical cores, {1} logical cores, {2} with Hyper-Threading", "物理コア {0} 個 · 論理コア {1} 個 · うち {2} 個が SMT 対応"});
            messages.Add("core.topo.unknown", new string[]{"未知处理器", "Unknown processor", "不明なプロセッサ"});
            // The probe entries are numbered fragments without placeholders. Their leading and
            // trailing spaces separate them from the numbers joined between them, so trimming them
            // would run words and values together.
            messages.Add("t.threadlaneprobe.1", new string[]{"Render Lane 线程探针：只读，不写入任何调度参数", "Render Lane thread probe: read-only, writes no scheduling parameters"});
            messages.Add("t.threadlaneprobe.2", new string[]{"目标 ", "Target "});
            messages.Add("t.threadlaneprobe.3", new string[]{"错误 ", "Error "});
            messages.Add("t.threadlaneprobe.4", new string[]{"线程总数 ", "Total threads "});
            messages.Add("t.threadlaneprobe.5", new string[]{" 成功采样 ", " successfully sampled "});
            messages.Add("t.threadlaneprobe.6", new string[]{" 采样轮次 ", " sampling rounds "});
            messages.Add("t.threadlaneprobe.7", new string[]{" 实际时长 ", " actual duration "});
            messages.Add("t.threadlaneprobe.8", new string[]{"进程整体占用 ", "Overall process usage "});
            messages.Add("t.threadlaneprobe.9", new string[]{" 核", " cores"});
            messages.Add("t.threadlaneprobe.10", new string[]{"主导线程连续稳定轮次 ", "Dominant thread consecutive stable rounds "});
            messages.Add("t.threadlaneprobe.11", new string[]{" 共 ", " of "});
            messages.Add("t.threadlaneprobe.12", new string[]{"按 CPU 占用排序的线程 Top", "Top threads by CPU usage"});
            // Column header for the thread table. THREAD_SET_LIMITED_INFORMATION is a Windows
            // thread access right, kept verbatim in both languages.
            messages.Add("t.threadlaneprobe.13", new string[]{"TID 占进程CPU% 读句柄 写句柄 THREAD_SET_LIMITED_INFORMATION", "TID %ProcCPU read-handle write-handle THREAD_SET_LIMITED_INFORMATION"});
            messages.Add("t.threadlaneprobe.14", new string[]{" 读句柄被拒 错误 ", " read handle denied, error "});
            messages.Add("t.threadlaneprobe.15", new string[]{"% 可", "% OK"});
            messages.Add("t.threadlaneprobe.16", new string[]{"可", "OK"});
            messages.Add("t.threadlaneprobe.17", new string[]{"拒 错误 ", "denied, error "});
            messages.Add("t.threadlaneprobe.18", new string[]{"结论 ", "Conclusion "});
            // This entry and the next two are the three possible conclusions: every thread
            // writable, some writable, or writes refused.
            messages.Add("t.threadlaneprobe.19", new string[]{"线程调度句柄可获取，Render Lane 在该游戏上技术可行", "Thread scheduling handles are obtainable; Render Lane is technically feasible for this game"});
            messages.Add("t.threadlaneprobe.20", new string[]{"部分线程可写入，部分被拒绝，需逐线程降级处理", "Some threads are writable and some are denied; per-thread fallback handling is required"});
            messages.Add("t.threadlaneprobe.21", new string[]{"线程写句柄被拒绝，该游戏不做线程级提优", "Thread write handles were refused; thread-level boosting is not used for this game"});
            // Sentence-form render lane messages come first; the numbered fragments after them are
            // joined with thread ids, percentages and priorities to build longer log lines.
            messages.Add("log.renderlane.changed", new string[]{"候选线程已退出、已变化或身份无法确认，未写入，稍后重新采样", "Candidate thread exited, changed or could not be verified; nothing written, will resample"});
            messages.Add("log.renderlane.sample.idle", new string[]{"候选线程采样暂无可比较的 CPU 活动，稍后复查", "Candidate sampling: no comparable CPU activity yet; will retry"});
            messages.Add("log.renderlane.sample.threads", new string[]{"候选线程采样暂无可读取的线程，稍后复查", "Candidate sampling: no readable threads yet; will retry"});
            messages.Add("log.renderlane.sample.process", new string[]{"候选线程采样暂时无法读取进程，稍后复查", "Candidate sampling: process temporarily unreadable; will retry"});
            messages.Add("log.renderlane.sample.exited", new string[]{"候选线程采样目标进程已退出，停止本次跟踪", "Candidate sampling: target process exited; stopping this tracking session"});
            messages.Add("log.renderlane.sample.identity", new string[]{"候选线程采样目标进程身份已变化，停止本次跟踪", "Candidate sampling: target process identity changed; stopping this tracking session"});
            messages.Add("log.renderlane.3", new string[]{"渲染主权域 ", "Render sovereignty domain "});
            // Joined after fragment 3 and before a percentage value. Fragments 5 and 6 then
            // continue with the thread count, giving "... latest top-thread share <n>% across <m>
            // threads; ...".
            messages.Add("log.renderlane.4", new string[]{" 尚未确认连续稳定的候选线程；最近采样最高占比 ", " no consistently dominant candidate confirmed yet; latest top-thread share "});
            messages.Add("log.renderlane.5", new string[]{"% 共 ", "% across "});
            messages.Add("log.renderlane.6", new string[]{" 线程 暂不介入，稍后复查", " threads; no boost yet, checking again later"});
            messages.Add("log.renderlane.7", new string[]{"候选线程访问失败，本次跟踪停止；系统错误码", "Candidate thread access failed; stopping this tracking session; system error"});
            // Fragments 8 and 10 through 14 each report a point where the priority write was
            // skipped, undone or cleared from the ledger, as opposed to 15 through 18, which build
            // the success line.
            messages.Add("log.renderlane.8", new string[]{"渲染主权域 读不到线程原优先级 未做任何写入", "Render sovereignty domain: cannot read original thread priority, nothing was written"});
            messages.Add("log.renderlane.9", new string[]{" 的候选线程已有最高常规优先级，无需介入", " candidate thread already has the highest normal priority; no boost needed"});
            messages.Add("log.renderlane.10", new string[]{"渲染主权域 记账无法持久化 已放弃写入", "Render sovereignty domain: ledger cannot be persisted, write abandoned"});
            messages.Add("log.renderlane.11", new string[]{"渲染主权域 写入线程优先级失败 已清账", "Render sovereignty domain: failed to write thread priority, ledger cleared"});
            messages.Add("log.renderlane.12", new string[]{"渲染主权域 回读不符 ", "Render sovereignty domain: read-back mismatch "});
            messages.Add("log.renderlane.13", new string[]{" 已还原", " restored"});
            messages.Add("log.renderlane.14", new string[]{"渲染主权域 建立期间开关已关闭或已撤销 本次写入已回退", "Render sovereignty domain: switch turned off or revoked during setup, this write rolled back"});
            messages.Add("log.renderlane.15", new string[]{"渲染主权域已建立 ", "Render sovereignty domain established "});
            messages.Add("log.renderlane.16", new string[]{" 候选线程 ", " candidate thread "});
            messages.Add("log.renderlane.17", new string[]{" 占进程 CPU ", " takes process CPU "});
            messages.Add("log.renderlane.18", new string[]{" 线程 优先级 ", " threads, priority "});
            // Fragments 19 to 24 form the restore lines: normal revoke, a failed restore that
            // keeps the ledger for a retry, and restoring a thread recorded before a crash.
            messages.Add("log.renderlane.19", new string[]{"渲染主权域已撤销 线程 ", "Render sovereignty domain revoked, thread "});
            messages.Add("log.renderlane.20", new string[]{" 优先级还原为 ", " priority restored to "});
            messages.Add("log.renderlane.21", new string[]{"渲染主权域 线程 ", "Render sovereignty domain: thread "});
            messages.Add("log.renderlane.22", new string[]{" 还原失败 记账保留待下次重试", " restore failed, ledger kept for next retry"});
            messages.Add("log.renderlane.23", new string[]{"渲染主权域 崩溃前的线程 ", "Render sovereignty domain: pre-crash thread "});
            messages.Add("log.renderlane.24", new string[]{" 优先级已还原为 ", " priority has been restored to "});
            // Fragments 25 and 26 report a pinned thread that lost dominance. Fragments 27 and 28
            // report that repeated wrong pins ended attempts for the match.
            messages.Add("log.renderlane.25", new string[]{"渲染主权域 复核发现已钉线程 ", "Render sovereignty domain: re-check found pinned thread "});
            messages.Add("log.renderlane.26", new string[]{" 不再主导 已解钉重新识别 当前主导线程 ", " no longer dominant; unpinned and re-identifying. Current dominant thread "});
            messages.Add("log.renderlane.27", new string[]{"渲染主权域 ", "Render sovereignty domain: "});
            messages.Add("log.renderlane.28", new string[]{" 反复错钉 本局不再介入", " was mis-pinned repeatedly; no further attempts this match"});
            // The topology fragments have Japanese text, unlike the render lane fragments above.
            messages.Add("t.cputopology.1", new string[]{"无", "None", "なし"});
            // Surrounded by spaces so a count can sit before it and a list of cores after it.
            messages.Add("t.cputopology.2", new string[]{" 个 核 ", " cores: ", " コア: "});
        }
    }
}
