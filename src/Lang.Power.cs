/*
 * Registers the power-related status, option, warning and log texts by adding each message key to
 * a dictionary that the caller supplies. Each value is an array of translations in a fixed slot
 * order: Chinese first, English second and, for some keys, Japanese third. The one method here
 * only makes Dictionary.Add calls, so its whole effect is the set of entries it leaves behind.
 * Several log values are fragments with leading or trailing spaces, so they can be joined with
 * runtime values into one line.
 */
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Management;
using Microsoft.Win32;

namespace PaviseApp
{
    static partial class Lang
    {
        /// <summary>
        /// Every entry goes in through Dictionary.Add, which throws ArgumentException when the key
        /// is already present. A key repeated here, or in any other code that fills the same
        /// dictionary, therefore stops the method at that call, and only the entries added before
        /// it remain. The dictionary argument must not be null. The method keeps no state of its
        /// own, and the order of the Add calls has no effect on later lookups by key.
        /// </summary>
        private static void AddPowerMessages(Dictionary<string, string[]> messages)
        {
            // Slot 0 holds the Chinese text, slot 1 English and slot 2 Japanese. This key is one
            // of the few with all three slots; most keys in this method stop at English. Any code
            // that reads slot 2 must check the array length first, or it gets an
            // IndexOutOfRangeException on a two-slot entry.
            messages.Add("gm.scheduling.title", new[] { "游戏调度", "Game scheduling", "ゲームスケジュール" });
            // The two slots are separate strings that nothing checks against each other. When one
            // is edited to describe the strategies differently, the other has to be edited to
            // match by hand.
            messages.Add("gm.scheduling.detail", new[] { "选择游戏优先（推荐）、渲染或多核调度方案。游戏优先：整个游戏进程设为高、磁盘与显卡同时提优，渲染线程提到最高、不固定核心，一项全包；其余方案除专核强化外也把游戏进程设为高，可另开清核和 GPU／磁盘资源优先级，渲染专核另把渲染线程固定在独立核心上，依赖协同不使用清核，专核强化须通过运行条件核验。保存后下局生效，关闭或退局时恢复本方修改。", "Choose Game priority (recommended), a rendering or a multicore strategy. Game priority: the whole game process at High with disk and GPU priority, and the render thread at highest without core pinning, all in one. The other strategies, except enhanced rendering, also run the game process at High and take optional clear core and GPU/disk priority; Dedicated rendering also keeps the render thread on a dedicated core; Dependency coordination has no clear core, and enhanced rendering requires verified operating conditions. Applies next session; owned changes are restored when disabled or the game ends." });
            // This text and the gameoff text below tell the user the same thing, that saving still
            // works. The difference is that this one is for the global switch and the other for
            // the per-game switch.
            messages.Add("gm.scheduling.masteroff", new[] { "全局渲染线程调度已关闭，仍可保存配置。请在深度调优中开启。", "Global render thread scheduling is off. You can save settings; enable it in Advanced tuning." });
            messages.Add("gm.scheduling.gameoff", new[] { "此游戏的渲染线程调度已关闭，仍可保存配置。请在深度调优中开启。", "Render thread scheduling is off for this game. You can save settings; enable it in Advanced tuning." });
            messages.Add("lib.threads.title", new[] { "渲染线程调度", "Render thread scheduling" });
            // The \n\n pair puts a blank line between the question and the warning body, and both
            // slots follow the same layout.
            messages.Add("lib.threads.enable.warn", new[] { "为本游戏开启渲染线程调度？\n\n效果因游戏和硬件而异，可能降低帧率或造成卡顿。请在相同游戏场景下对照开启前后的表现，变差时关闭。", "Enable render thread scheduling for this game?\n\nResults vary by game and hardware, and it may lower frame rate or cause stutter. Compare the same game scene with it on and off, and turn it off if performance gets worse." });
            messages.Add("lib.cores.range", new[] { "游戏核心范围", "Game core range" });

            // 资源优先级：设置页标题、摘要与禁用原因
            messages.Add("gm.scheduling.resources.title", new[] { "资源优先级", "Resource priority" });
            // The dependency on render thread scheduling stated here is also the whole of the
            // short masteroff reason below. Both need to change together if that rule changes.
            messages.Add("gm.scheduling.resources.detail", new[] { "提高游戏的 GPU 和磁盘 I/O 优先级。需开启渲染线程调度，下局生效，退局恢复。", "Raises game GPU and disk I/O priority. Requires render thread scheduling; applies next session and restores at game end." });
            messages.Add("gm.scheduling.resources.summary", new[] { "GPU／磁盘", "GPU / disk" });
            messages.Add("gm.scheduling.resources.masteroff", new[] { "需开启渲染线程调度", "Needs render thread scheduling" });

            // 对局电源计划
            messages.Add("plan.pick.title", new[] { "对局电源计划", "Match Power Plan" });
            // This is one option label of the match power plan picker; the auto, pgcontrolled and
            // off keys around it are the other labels.
            messages.Add("plan.pick.auto", new[] { "由软件调度", "Automatic" });
            messages.Add("plan.pick.pgcontrolled", new[] { "由 PG 控制", "PG controlled", "PG が制御" });
            messages.Add("plan.button.hint", new[] { "对局电源计划", "Match power plan" });
            messages.Add("power.name", new[] { "对局电源计划", "Match power plan" });
            // Both slots contain {0}. Every translation of a formatted text must keep the same
            // placeholder indexes, so that one argument fills each language the same way.
            messages.Add("plan.fly.cur", new[] { "当前计划 {0}。对局中保持所选计划，退局恢复本方修改，保留外部后续改动。", "Current plan: {0}. Keeps the selected plan during play; restores owned changes at game end while preserving later external edits." });
            messages.Add("plan.pick.off", new[] { "不切换", "Don't switch", "切り替えない" });
            // All three slots carry {0}, so adding or removing the placeholder in any one language
            // breaks that language's formatted output.
            messages.Add("plan.fly.off", new[] { "当前系统计划 {0}。保留当前电源设置，进出对局不切换。", "Current system plan {0}. Power settings are retained when entering or leaving matches.", "現在のシステムプラン {0}。対局の開始・終了時も電源設定を維持します。" });
            // Texts in the POWER event=... form are the same in every slot. The log line they
            // produce therefore reads the same whichever language slot is chosen.
            messages.Add("log.powerplan.off", new[] { "POWER event=selection-saved selection=off", "POWER event=selection-saved selection=off", "POWER event=selection-saved selection=off" });
            messages.Add("plan.pick.managed", new[] { "托管", "Managed" });
            messages.Add("plan.pick.local", new[] { "本机", "Local" });
            // The six st.power texts that start here each carry a Japanese slot, unlike most of
            // the keys around them.
            messages.Add("st.power.verified", new[] { "对局电源已验证", "Match power verified", "ゲーム用電源を確認済み" });
            messages.Add("st.power.pending", new[] { "对局电源待验证", "Match power pending verification", "ゲーム用電源を確認中" });
            messages.Add("st.power.stopped", new[] { "对局电源故障·已停用", "Match power failed; stopped", "ゲーム用電源でエラー・停止中" });
            messages.Add("st.power.restore.failed", new[] { "电源恢复未完成", "Power restoration incomplete", "電源の復元が未完了" });
            messages.Add("st.power.unchanged", new[] { "沿用系统电源", "Keeping system power plan", "システムの電源プランを維持" });
            messages.Add("st.power.waiting", new[] { "对局电源待命", "Match power standing by", "ゲーム用電源は待機中" });
            // The POWER log form is the same in both slots. Unlike the status texts above, it has
            // no Japanese slot.
            messages.Add("log.power.retry.stopped", new[] { "POWER event=apply-failed execution=stopped retry=manual", "POWER event=apply-failed execution=stopped retry=manual" });

            // This key has no numeric suffix, unlike the numbered log.laptopperf texts below.
            messages.Add("gm.laptopperf", new[] { "对局切换厂商性能档", "Switch to the vendor performance mode during play" });

            // 厂商性能档：切回失败 / 外部改动只清账 / 已切回 / 上次遗留
            messages.Add("log.laptopperf.4", new[] { "厂商性能档切回失败 记录保留待重试", "Vendor performance mode switch-back failed; the record is kept for retry" });
            // Unlike the failure text above, which keeps the record for a retry, this text reports
            // clearing the record without switching back.
            messages.Add("log.laptopperf.5", new[] { "厂商性能档已被外部改动 不切回 只清账", "Vendor performance mode was changed externally; not switched back, record cleared" });
            messages.Add("log.laptopperf.6", new[] { "厂商性能档已切回", "Vendor performance mode switched back" });
            // This text differs from the plain switched-back text above because it reports a mode
            // left over from a previous run.
            messages.Add("log.laptopperf.7", new[] { "检测到上次未切回的厂商性能档 已切回", "Detected a vendor performance mode left from last time; switched back" });

            // 新版本与非管理员提示
            messages.Add("bal.update", new[] { "发现新版本 {0}，请打开设置中的关于页面查看", "New version {0} available; see Settings > About" });
            // This is one of two balloon texts; the bal.update text above takes the version string
            // as {0}.
            messages.Add("bal.noelev", new[] { "当前非管理员运行，压制类功能不会生效", "Not running as administrator; suppression features will not take effect" });

            // 电源滑块：快照/最佳性能/恢复/外部改动
            messages.Add("log.poweroverlay.2", new[] { "电源滑块 快照无法持久化 本轮未切换", "Power slider: snapshot could not be persisted, not switched this round" });
            // Both slots end in a space because a status value is appended after them. Without the
            // space the text would run straight into that value.
            messages.Add("log.poweroverlay.3", new[] { "电源滑块 切最佳性能失败 状态 ", "Power slider: switch to Best Performance failed, status " });
            messages.Add("log.poweroverlay.4", new[] { "电源滑块 已切到最佳性能 退出电竞档还原", "Power slider switched to Best Performance, restores on leaving the Esports tier" });
            messages.Add("log.poweroverlay.6", new[] { "电源滑块已还原", "Power slider restored" });
            messages.Add("log.poweroverlay.7", new[] { "检测到上次未还原的电源滑块设置 已恢复", "Detected a power slider setting left unrestored from last time, now recovered" });
            // This uses a word key instead of a number, and it reports that an external change is
            // kept rather than restored.
            messages.Add("log.poweroverlay.external", new[] { "电源滑块已由其他软件或用户更改，保留当前选择", "Power slider changed externally; keeping the current selection" });

            // 核心停泊还原写回
            messages.Add("log.powerplancorepark.3", new[] { "核心停泊还原写回失败 快照保留待下次重试", "Core parking restore write-back failed, snapshot kept for next retry" });
            // This reports a successful restore, the opposite outcome of the failure text above,
            // which keeps its snapshot for a retry.
            messages.Add("log.powerplancorepark.4", new[] { "核心停泊已还原电源方案原值", "Core parking restored to power plan original values" });
            // The array is split over several lines only for length. It still holds two slots,
            // Chinese and English.
            messages.Add("log.powerplancorepark.8", new[] {
                "旧版核心停泊多次还原失败，原值记录已保留，等待后续重试。",
                "Legacy core-parking restoration failed repeatedly. Original values are retained for a later retry."
            });

            // The numbered t.powerplanschemes keys that start here are display names for single
            // power-plan settings. The number only tells the keys apart, and each key is looked up
            // on its own.
            messages.Add("t.powerplanschemes.1", new[] { "最小处理器状态", "Minimum processor state" });
            messages.Add("t.powerplanschemes.2", new[] { "最大处理器状态", "Maximum processor state" });
            messages.Add("t.powerplanschemes.3", new[] { "核心停放最小核心数", "Core parking minimum cores" });
            messages.Add("t.powerplanschemes.4", new[] { "核心停放最大核心数", "Core parking maximum cores" });
            messages.Add("t.powerplanschemes.5", new[] { "睿频模式", "Turbo boost mode" });
            messages.Add("t.powerplanschemes.6", new[] { "允许节流状态", "Allow throttle states" });
            messages.Add("t.powerplanschemes.7", new[] { "系统散热方式", "System cooling policy" });
            messages.Add("t.powerplanschemes.8", new[] { "PCIe 链接电源管理", "PCIe link power management" });
            messages.Add("t.powerplanschemes.9", new[] { "USB 选择性暂停", "USB selective suspend" });
            messages.Add("t.powerplanschemes.10", new[] { "关闭硬盘时间", "Hard disk off timeout" });
            messages.Add("t.powerplanschemes.11", new[] { "电源计划类型", "Power plan type" });
            messages.Add("t.powerplanschemes.12", new[] { "能源性能首选项", "Energy performance preference" });
            messages.Add("t.powerplanschemes.13", new[] { "睿频策略", "Turbo boost policy" });
            messages.Add("t.powerplanschemes.14", new[] { "升频策略", "Performance increase policy" });
            messages.Add("t.powerplanschemes.15", new[] { "降频策略", "Performance decrease policy" });
            messages.Add("t.powerplanschemes.16", new[] { "升频时间", "Performance increase time" });
            messages.Add("t.powerplanschemes.17", new[] { "降频时间", "Performance decrease time" });
            messages.Add("t.powerplanschemes.18", new[] { "升频阈值", "Performance increase threshold" });
            messages.Add("t.powerplanschemes.19", new[] { "降频阈值", "Performance decrease threshold" });
            messages.Add("t.powerplanschemes.20", new[] { "延迟敏感性能", "Latency sensitivity performance" });
            messages.Add("t.powerplanschemes.21", new[] { "延迟敏感解除停放", "Latency sensitivity unparking" });
            messages.Add("t.powerplanschemes.22", new[] { "处理器忙闲度", "Processor duty cycling" });
            messages.Add("t.powerplanschemes.23", new[] { "处理器最大频率", "Maximum processor frequency" });
            messages.Add("t.powerplanschemes.24", new[] { "无线适配器节能", "Wireless adapter power saving" });
            // The E-core entries repeat earlier setting names with an E核 or E-core prefix.
            // Renaming a base setting means renaming its E-core counterpart too, so the two lists
            // keep matching.
            messages.Add("t.powerplanschemes.25", new[] { "E核最小处理器状态", "E-core minimum processor state" });
            messages.Add("t.powerplanschemes.26", new[] { "E核最大处理器状态", "E-core maximum processor state" });
            messages.Add("t.powerplanschemes.27", new[] { "E核停放最小核心数", "E-core parking minimum cores" });
            messages.Add("t.powerplanschemes.28", new[] { "E核停放最大核心数", "E-core parking maximum cores" });
            messages.Add("t.powerplanschemes.29", new[] { "E核能源性能首选项", "E-core energy performance preference" });
            messages.Add("t.powerplanschemes.30", new[] { "异类线程调度策略", "Heterogeneous thread scheduling policy" });
            messages.Add("t.powerplanschemes.31", new[] { "异类短线程调度策略", "Heterogeneous short-thread scheduling policy" });
            // This text and the next are halves with a leading or trailing space. Read together
            // around a setting name, for example Minimum processor state, they give Power setting
            // Minimum processor state write failed.
            messages.Add("log.powerplanschemes.32", new[] { "电源项 ", "Power setting " });
            messages.Add("log.powerplanschemes.33", new[] { " 写入失败", " write failed" });
            messages.Add("t.powerplanschemes.35", new[] { "NVMe 主盘电源态延迟容忍", "Primary NVMe latency tolerance" });
            messages.Add("t.powerplanschemes.36", new[] { "NVMe 从盘电源态延迟容忍", "Secondary NVMe latency tolerance" });
            messages.Add("t.powerplanschemes.37", new[] { "AHCI 链路电源管理", "AHCI link power management" });
            // This entry and the next have three slots, laid out one string per line.
            messages.Add("log.powerplanschemes.extremeOrphan", new[] {
                "空闲策略收据认的方案已不在本机 收据作废",
                "The plan named by the idle-policy receipt no longer exists on this machine; the receipt is dropped.",
                "アイドルポリシーの記録が指すプランが本機に存在しません。記録を破棄しました。"
            });
            // The text says the other parameters are still configured while the recovery record is
            // kept. It is a single sentence per slot, with no placeholder.
            messages.Add("log.powerplanschemes.extremePending", new[] {
                "空闲策略原值尚未全部写回 保留恢复记录 其余参数照常配置 下次配置时重试",
                "Some idle-policy values have not been written back yet. The recovery record is retained; other parameters proceed, and the write-back is retried on the next configuration.",
                "アイドルポリシーの元の値の一部がまだ書き戻されていません。復元記録を保持し、他のパラメーターは設定を続け、次回の設定時に再試行します。"
            });
            messages.Add("t.powerplanschemes.43", new[] { "USB 3 链路电源管理", "USB 3 link power management" });
            messages.Add("t.powerplanschemes.44", new[] { "Intel 核显电源计划", "Intel graphics power plan" });
            messages.Add("t.powerplanschemes.45", new[] { "E核睿频策略", "E-core turbo boost policy" });
            messages.Add("t.powerplanschemes.46", new[] { "E核升频策略", "E-core performance increase policy" });
            messages.Add("t.powerplanschemes.47", new[] { "E核降频策略", "E-core performance decrease policy" });
            messages.Add("t.powerplanschemes.48", new[] { "E核升频时间", "E-core performance increase time" });
            messages.Add("t.powerplanschemes.49", new[] { "E核降频时间", "E-core performance decrease time" });
            messages.Add("t.powerplanschemes.50", new[] { "E核升频阈值", "E-core performance increase threshold" });
            messages.Add("t.powerplanschemes.51", new[] { "E核降频阈值", "E-core performance decrease threshold" });
            messages.Add("t.powerplanschemes.52", new[] { "E核延迟敏感性能", "E-core latency sensitivity performance" });
            messages.Add("t.powerplanschemes.53", new[] { "E核延迟敏感解除停放", "E-core latency sensitivity unparking" });
            messages.Add("t.powerplanschemes.54", new[] { "切换显卡全局策略", "Switchable graphics global policy" });
            // This prefix ends in a space and the next text starts with one. Read with a count of
            // 2 between them, they give Managed power plan has 2 settings that failed to write,
            // this round not marked as successful.
            messages.Add("log.powerplanschemes.35", new[] { "托管电源方案有 ", "Managed power plan has " });
            messages.Add("log.powerplanschemes.36", new[] { " 项未能写入 未把本轮标记为成功", " settings that failed to write, this round not marked as successful" });
            messages.Add("log.powerplanschemes.37", new[] { "托管电源方案 ", "Managed power plan " });
            // The three tier names below, Esports, Smart and Handheld, have no spaces around them.
            // Any fragment placed next to them supplies its own spacing.
            messages.Add("log.powerplanschemes.38", new[] { "电竞档", "Esports tier" });
            messages.Add("log.powerplanschemes.39", new[] { "智能档", "Smart tier" });
            messages.Add("log.powerplanschemes.46", new[] { "掌机档", "Handheld tier" });
            // The texts from here to the last log fragment of this group all have a leading space,
            // and most have a trailing one too. They are meant to sit between runtime values such
            // as a tier name, a profile name or a count.
            messages.Add("log.powerplanschemes.40", new[] { " 按 ", " per " });
            messages.Add("log.powerplanschemes.41", new[] { " 写入 ", " wrote " });
            messages.Add("log.powerplanschemes.42", new[] { " 核心停放保留给AMD驱动", " core parking left to the AMD driver" });
            messages.Add("log.powerplanschemes.43", new[] { " 本机不支持 ", " this machine does not support " });
            messages.Add("log.powerplanschemes.44", new[] { " 项 ", " settings " });
            // The t.powerplan texts are plan display names. Only the English slot of the next key
            // names the app; the Chinese slot does not.
            messages.Add("t.powerplan.1", new[] { "卓越性能", "Ultimate Performance" });
            messages.Add("t.powerplan.2", new[] { "由软件调度 ", "Scheduled by Pavise " });
            messages.Add("t.powerplan.3", new[] { "高性能", "High Performance" });
            messages.Add("t.powerplan.4", new[] { "平衡", "Balanced" });
            messages.Add("t.powerplan.5", new[] { "节能", "Power Saver" });
            messages.Add("t.powerplan.6", new[] { "自定义计划", "Custom plan" });
            // POWER texts that end in plan= or target= expect a value to follow right after, with
            // no space in between.
            messages.Add("log.powerplan.7", new[] { "POWER selection=managed plan=", "POWER selection=managed plan=" });
            messages.Add("log.powerplan.8", new[] { " event=selection-saved routing=processor-specific", " event=selection-saved routing=processor-specific" });
            messages.Add("log.powerplan.9", new[] { "POWER event=selection-saved selection=managed plan=", "POWER event=selection-saved selection=managed plan=" });
            // The same text is also stored under log.powerplan.23. The two keys are separate
            // entries, so editing one does not change the other.
            messages.Add("log.powerplan.10", new[] { "POWER selection=existing plan=", "POWER selection=existing plan=" });
            messages.Add("log.powerplan.11", new[] { " event=selection-saved parameterWrite=disabled", " event=selection-saved parameterWrite=disabled" });
            messages.Add("log.powerplan.15", new[] { "POWER event=managed-plan-deleted plan=", "POWER event=managed-plan-deleted plan=" });
            messages.Add("log.powerplan.16", new[] { "本机没有卓越性能电源计划 已创建一份 ", "This machine has no Ultimate Performance power plan, created one " });
            messages.Add("log.powerplan.17", new[] { " 各项保持系统模板原样 Pavise 不改写", " with settings kept as the system template, Pavise does not rewrite them" });
            messages.Add("log.powerplan.18", new[] { "本机既无卓越性能也无法创建 电源计划切换本轮无目标", "This machine has no Ultimate Performance plan and one could not be created, power plan switch has no target this round" });
            messages.Add("log.powerplan.19", new[] { "POWER event=owned-system-plan-deleted source=ultimate-performance", "POWER event=owned-system-plan-deleted source=ultimate-performance" });
            messages.Add("log.powerplan.23", new[] { "POWER selection=existing plan=", "POWER selection=existing plan=" });
            messages.Add("log.powerplan.24", new[] { " event=target-resolved parameterWrite=disabled", " event=target-resolved parameterWrite=disabled" });
            // This is the only POWER text in the group that gives snapshot persistence as the
            // reason activation was cancelled. The power slider has its own text for the same
            // case.
            messages.Add("log.powerplan.25", new[] { "POWER event=activation-cancelled reason=snapshot-persistence-failed", "POWER event=activation-cancelled reason=snapshot-persistence-failed" });
            messages.Add("log.powerplan.26", new[] { "POWER event=activation-verified plan=", "POWER event=activation-verified plan=" });
            messages.Add("log.powerplan.27", new[] { "POWER event=activation-failed", "POWER event=activation-failed" });
            messages.Add("log.powerplan.28", new[] { "POWER event=reactivation-verified target=", "POWER event=reactivation-verified target=" });
            messages.Add("log.powerplan.29", new[] { "POWER event=restore-complete", "POWER event=restore-complete" });
            // This and the restore-failed text below keep the same event token but carry different
            // reason or retry fields. Log lines from the two cases can only be told apart by those
            // fields.
            messages.Add("log.powerplan.30", new[] { "POWER event=restore-failed reason=original-plan-missing", "POWER event=restore-failed reason=original-plan-missing" });
            messages.Add("log.powerplan.31", new[] { "POWER event=restore-failed snapshot=retained retry=next-start", "POWER event=restore-failed snapshot=retained retry=next-start" });
            messages.Add("log.powerplan.32", new[] { "POWER event=orphan-plan-recovered target=system", "POWER event=orphan-plan-recovered target=system" });
            messages.Add("log.powerplan.36", new[] { "POWER event=restore-skipped reason=external-change activePlan=", "POWER event=restore-skipped reason=external-change activePlan=" });
            // The four profile labels at the end have two slots each, and they carry no spaces or
            // placeholders.
            messages.Add("t.powerplanprofile.1", new[] { "Intel大小核", "Intel hybrid cores" });
            messages.Add("t.powerplanprofile.2", new[] { "AMD密集核", "AMD dense cores" });
            messages.Add("t.powerplanprofile.3", new[] { "X3D大缓存", "X3D large cache" });
            messages.Add("t.powerplanprofile.4", new[] { "双CCD", "Dual CCD" });
        }
    }
}
