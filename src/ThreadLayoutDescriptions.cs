/*
 * Turns scheduling strategies, critical-thread rules and layouts into user-facing names, hints and
 * a combined help text. Most strings go through PerformancePolicy.Text with a Chinese and an
 * English variant, while Name and the retired-layout hint use the local three-language Text. The
 * rule overloads first round-trip a rule through Encode and ParseForRuntime and then delegate to
 * the strategy overloads. Help builds its text by calling StrategyName and StrategyHint for each
 * strategy in a fixed order.
 */
namespace PaviseApp
{
    internal static class ThreadLayoutDescriptions
    {
        /// <summary>
        /// Selects by Lang.Cur: Zh returns zh, Ja returns ja, and any other language falls back to
        /// en.
        /// </summary>
        internal static string Text(string zh, string en, string ja)
        {
            if (Lang.Cur == Lang.C.Zh) return zh;
            return Lang.Cur == Lang.C.Ja ? ja : en;
        }

        /// <summary>
        /// Every value without its own case falls to the default branch, including Orchestration,
        /// which Help labels "Multicore coordination" this way.
        /// </summary>
        internal static string StrategyName(SchedulingStrategy strategy)
        {
            switch (strategy)
            {
                case SchedulingStrategy.GamePriority: return PerformancePolicy.Text("游戏优先", "Game priority");
                case SchedulingStrategy.RenderBoost: return PerformancePolicy.Text("渲染优先", "Render priority");
                case SchedulingStrategy.RenderCore: return PerformancePolicy.Text("渲染专核", "Dedicated rendering");
                case SchedulingStrategy.DependencyBoost: return PerformancePolicy.Text("依赖协同", "Dependency coordination");
                case SchedulingStrategy.RenderCoreTimeCritical: return PerformancePolicy.Text("专核强化", "Enhanced dedicated rendering");
                default: return PerformancePolicy.Text("多核协同", "Multicore coordination");
            }
        }

        /// <summary>
        /// Names what the rule would do at runtime rather than what it stores, by parsing its
        /// encoded form again. A null rule, a null parse result or an off rule all give "Off".
        /// Example: a RenderCore rule with ClearCore set reads "Dedicated rendering · clear core"
        /// in English.
        /// </summary>
        internal static string StrategyName(CriticalThreadRule rule)
        {
            var safe = rule == null ? null : CriticalThreadRule.ParseForRuntime(rule.Encode());
            if (safe == null || safe.IsOff) return PerformancePolicy.Text("关闭", "Off");
            return StrategyName(safe.Strategy) + (safe.ClearCore ? PerformancePolicy.Text(" · 清核", " · clear core") : "");
        }

        /// <summary>
        /// Checks the named strategies one by one; Orchestration and any unlisted value fall
        /// through to the final multicore text.
        /// </summary>
        internal static string StrategyHint(SchedulingStrategy strategy)
        {
            if (strategy == SchedulingStrategy.GamePriority)
                return PerformancePolicy.Text(
                    "游戏进程设为高优先级，磁盘与显卡同时提优；已识别的渲染线程设为最高，配合线程略提，不固定核心、不清核。CPU 满载时其他程序可能变慢。",
                    "The game process runs at High with raised disk and GPU priority; the identified render thread runs at the highest priority and its partner thread slightly higher, without pinning or clearing cores. Other apps may slow down when the CPU is saturated.");
            if (strategy == SchedulingStrategy.RenderCoreTimeCritical)
                return PerformancePolicy.Text(
                    "游戏进程保持原优先级，只把固定核心上的渲染线程提到最高。须通过运行条件核验；条件失效时撤回提优。",
                    "Keeps the game process priority and raises only the render thread on a fixed core to the highest level. Requires verified operating conditions; the boost is withdrawn if they fail.");
            if (strategy == SchedulingStrategy.DependencyBoost)
                return PerformancePolicy.Text(
                    "游戏进程设为高，同时照顾渲染与已识别的关联任务，减少依赖等待。保留原有核心分配，不使用清核。",
                    "Runs the game process at High and prioritizes rendering and identified dependencies to reduce waits. Keeps existing CPU placement; clear core is unavailable.");
            if (strategy == SchedulingStrategy.RenderBoost)
                return PerformancePolicy.Text(
                    "游戏进程设为高，已识别的渲染线程提到最高，减少 CPU 排队。不开清核时保留原有核心分配。",
                    "Runs the game process at High and the identified render thread at the highest priority to reduce CPU queueing. Keeps existing CPU placement with clear core off.");
            if (strategy == SchedulingStrategy.RenderCore)
                return PerformancePolicy.Text(
                    "游戏进程设为高，渲染线程提到最高并固定在独立核心上，减少换核开销。可配合清核减少竞争，固定核心不代表独占。",
                    "The game process runs at High and the render thread at the highest priority on a dedicated core to reduce migration. Optional clear core reduces contention; fixed placement is not exclusive.");
            return PerformancePolicy.Text(
                "游戏进程设为高，将已识别的关键任务分配到不同核心并提优，减少相互竞争，为其他任务保留并行空间。",
                "Runs the game process at High and places identified critical tasks on separate cores with raised priority to reduce contention and leave room for other work.");
        }

        /// <summary>
        /// Uses the same runtime re-parse as StrategyName and returns an empty string for a null,
        /// unparsable or off rule, so callers get no hint to show.
        /// </summary>
        internal static string StrategyHint(CriticalThreadRule rule)
        {
            var safe = rule == null ? null : CriticalThreadRule.ParseForRuntime(rule.Encode());
            return safe != null && !safe.IsOff ? StrategyHint(safe.Strategy) : "";
        }

        /// <summary>
        /// GamePriority and DependencyBoost are checked before the switch state, so their text
        /// ignores on and always reports clear core as unavailable.
        /// </summary>
        internal static string ClearCoreHint(SchedulingStrategy strategy, bool on)
        {
            if (strategy == SchedulingStrategy.GamePriority)
                return PerformancePolicy.Text("游戏优先不固定核心，不使用清核。", "Game priority does not pin cores, and clear core is unavailable.");
            if (strategy == SchedulingStrategy.DependencyBoost)
                return PerformancePolicy.Text("依赖协同保留游戏原有核心分配，不使用清核。", "Dependency coordination keeps the game's CPU placement; clear core is unavailable.");
            // With clear core off, RenderBoost keeps its own wording and every other strategy
            // shares the generic one. Example: RenderCore with on false says other tasks can still
            // use critical cores.
            if (!on)
                return strategy == SchedulingStrategy.RenderBoost
                    ? PerformancePolicy.Text("清核已关，保留原有核心分配。", "Clear core off; existing CPU placement is kept.")
                    : PerformancePolicy.Text("清核已关，其他游戏任务仍可使用关键核心。", "Clear core off; other game tasks can still use critical cores.");
            // Only reached with on true; RenderCoreTimeCritical adds the verification and
            // withdrawal conditions, and RenderBoost, RenderCore and Orchestration share the text
            // below.
            if (strategy == SchedulingStrategy.RenderCoreTimeCritical)
                return PerformancePolicy.Text(
                    "其他游戏任务避开渲染核心。须核验固定核心、完整清核覆盖及 Pavise 运行条件，失效时撤回提优。可能影响多线程游戏，系统任务仍可使用该核。",
                    "Moves other game tasks off the render core. Requires verified binding, full clear-core coverage and Pavise operating conditions; otherwise the boost is withdrawn. May slow heavily threaded games; system tasks can still use the core.");
            return PerformancePolicy.Text(
                "在原有范围内让其他游戏任务避开关键核心，无法调整的线程跳过。可能影响多线程游戏，系统任务仍可使用这些核心。",
                "Moves other game tasks off critical cores within their existing ranges, skipping threads that cannot be moved. May slow heavily threaded games; system tasks can still use these cores.");
        }

        /// <summary>
        /// Only Unified gets a working name; any other layout value is labelled as retired and
        /// recovery-only.
        /// </summary>
        internal static string Name(CriticalThreadLayout layout)
        {
            return layout == CriticalThreadLayout.Unified
                ? Text("游戏调度", "Game scheduling", "ゲームスケジュール")
                : Text("已退役布局（仅恢复）", "Retired layout (recovery only)", "廃止済み配置（復元のみ）");
        }

        /// <summary>
        /// The Unified hint has Chinese and English variants only, while the retired hint also
        /// carries Japanese through the local Text.
        /// </summary>
        internal static string Hint(CriticalThreadLayout layout)
        {
            return layout == CriticalThreadLayout.Unified
                ? PerformancePolicy.Text(
                    "选择游戏优先（推荐）、渲染优先、渲染专核、多核协同、依赖协同或专核强化；游戏优先一项全包，其余方案可单独设置清核和资源优先级。",
                    "Choose a scheduling strategy; Game priority is recommended and all-inclusive. The others take optional clear core and resource priority.")
                : Text(
                    "旧布局不再运行，仅恢复已有记录。",
                    "Legacy layouts no longer run; existing records are recovery-only.",
                    "旧配置は実行せず、既存記録の復元のみ行います。");
        }

        /// <summary>
        /// Entries are separated by blank lines, and the clear-core, resource-priority, timing and
        /// results notes follow the six strategies.
        /// </summary>
        internal static string Help()
        {
            // Separator follows the language of the chosen variant: a full-width colon for
            // Chinese, a colon and space for English.
            string sep = PerformancePolicy.Text("：", ": ");
            // Only GamePriority carries the recommended suffix; the Orchestration row gets its
            // name and hint from the default branches above.
            return
                StrategyName(SchedulingStrategy.GamePriority) + PerformancePolicy.Text("（推荐）", " (recommended)") + sep + StrategyHint(SchedulingStrategy.GamePriority) + "\n\n" +
                StrategyName(SchedulingStrategy.RenderBoost) + sep + StrategyHint(SchedulingStrategy.RenderBoost) + "\n\n" +
                StrategyName(SchedulingStrategy.RenderCore) + sep + StrategyHint(SchedulingStrategy.RenderCore) + "\n\n" +
                StrategyName(SchedulingStrategy.Orchestration) + sep + StrategyHint(SchedulingStrategy.Orchestration) + "\n\n" +
                StrategyName(SchedulingStrategy.DependencyBoost) + sep + StrategyHint(SchedulingStrategy.DependencyBoost) + "\n\n" +
                StrategyName(SchedulingStrategy.RenderCoreTimeCritical) + sep + StrategyHint(SchedulingStrategy.RenderCoreTimeCritical) + "\n\n" +
                PerformancePolicy.Text("清核：让其他游戏任务避开关键核心，依赖协同与游戏优先不可用。可能影响多线程游戏，系统任务仍可使用这些核心。", "Clear core: moves other game tasks off critical cores; unavailable with Dependency coordination and Game priority. May slow heavily threaded games; system tasks can still use these cores.") + "\n\n" +
                PerformancePolicy.Text("资源优先级：提高游戏的 GPU 与磁盘 I/O 优先级，需要开启渲染线程调度；游戏优先已包含，无需单独开启。", "Resource priority: raises game GPU and disk I/O priority. Requires render thread scheduling; Game priority already includes it.") + "\n\n" +
                PerformancePolicy.Text("保存后下局生效，由渲染线程调度开关控制。关闭、退局或退出时恢复本方修改，保留外部后续改动。", "Saved changes apply next session through the scheduling switch. Disabling it, game end or app exit restores owned changes while preserving later external edits.") + "\n\n" +
                PerformancePolicy.Text("效果因游戏而异，请在相同场景对照流畅度与响应。", "Results vary by game. Compare smoothness and response in the same scene.");
        }
    }
}
