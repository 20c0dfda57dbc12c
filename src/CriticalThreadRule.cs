/*
 * Describes where a game's critical thread may run: a layout, a strategy or comparison arm, and
 * either automatic selection or one to four explicit single-processor masks checked against a
 * topology text. Instances are immutable and are built only through the constructors and
 * factories, which throw ArgumentException on any invalid combination. Encode writes a
 * pipe-separated text whose leading token names the form, and Parse rebuilds a rule from that
 * text. Parse accepts the text only when re-encoding the rebuilt rule gives the same string, so
 * each rule has exactly one stored spelling. Validate, ValidateUnified and ClearCoreCapacityError
 * return null when the rule fits a processor topology, or else a localized message.
 */
using System;
using System.Globalization;
using System.Linq;

namespace PaviseApp {
sealed partial class CriticalThreadRule {
    /// <summary>
    /// Profile override name that Raw looks up to find the stored encoded rule.
    /// </summary>
    internal const string Key = "GameCriticalThreadHardRuleV1";
    /// <summary>
    /// Marks automatic rules in Topology and in the "2|auto" and "4|auto" forms. StrategyToken also
    /// writes it for Orchestration and for any unlisted strategy, and TryStrategy reads it back as
    /// Orchestration.
    /// </summary>
    internal const string AutomaticTopology = "auto";
    internal const SchedulingStrategy RecommendedStrategy =
        SchedulingStrategy.GamePriority;
    /// <summary>
    /// Either "auto" for automatic rules or comma-separated hex core masks; manual and explicit
    /// rules are compared against ManualCorePlan.Stamp during validation.
    /// </summary>
    internal readonly string Topology;
    internal readonly bool WorkerAvoidance;
    /// <summary>
    /// Three identities come from these flags: automatic selection (Automatic only), a manual pin
    /// (both set by the manual constructors), and an explicit target list (neither set).
    /// </summary>
    internal readonly bool Automatic, ManualTarget;
    internal readonly CriticalThreadLayout Layout;
    /// <summary>
    /// Set only by the parameterless constructor behind UnifiedOff; an off rule has no targets and
    /// no worker avoidance.
    /// </summary>
    internal readonly bool IsOff;
    internal readonly SchedulingComparisonArm ComparisonArm;
    /// <summary>
    /// Set only by the strategy constructor; rules from UnifiedAuto, including Orchestration
    /// without clear core, keep the enum's default value here.
    /// </summary>
    internal readonly SchedulingStrategy Strategy;
    /// <summary>
    /// Each entry is a distinct mask with exactly one bit set, enforced by the explicit
    /// constructor; automatic and off rules hold an empty array.
    /// </summary>
    readonly ulong[] targets;
    internal bool IsUnified { get { return Layout == CriticalThreadLayout.Unified; } }
    internal bool IsComparison { get { return ComparisonArm != SchedulingComparisonArm.None; } }
    /// <summary>
    /// A strategy is treated as formal only for unified automatic selection that is not off, not a
    /// comparison, not a manual pin and not the retired strategy. Every Is... strategy flag below
    /// is false for manual pins and explicit rules.
    /// </summary>
    bool FormalStrategy {
        get { return IsUnified && !IsOff && !IsComparison && Automatic &&
            !ManualTarget && Strategy != SchedulingStrategy.RetiredGentle; }
    }
    /// <summary>
    /// ParseForRuntime turns such a rule into UnifiedOff, so the retired strategy never reaches
    /// runtime as active.
    /// </summary>
    internal bool IsRetiredStrategy {
        get { return IsUnified && !IsOff && !IsComparison && Automatic &&
            !ManualTarget && Strategy == SchedulingStrategy.RetiredGentle; }
    }
    /// <summary>
    /// The strategy flags below are mutually exclusive because each compares Strategy with one
    /// value behind the same FormalStrategy guard.
    /// </summary>
    internal bool IsOrchestration { get { return FormalStrategy &&
        Strategy == SchedulingStrategy.Orchestration; } }
    internal bool IsDependencyBoost { get { return FormalStrategy &&
        Strategy == SchedulingStrategy.DependencyBoost; } }
    internal bool IsTimeCriticalRender { get { return FormalStrategy &&
        Strategy == SchedulingStrategy.RenderCoreTimeCritical; } }
    internal bool IsGamePriority { get { return FormalStrategy &&
        Strategy == SchedulingStrategy.GamePriority; } }
    // Shared formal scheduling thread mirrors the parent game by default.
    internal bool RaisesGameProcess { get { return FormalStrategy &&
        !IsTimeCriticalRender; } }
    // Ordinary thread priority and hard process isolation are separate: Game
    // Priority shares ordinary cores behind the game but does not clear a core.
    internal bool UsesClassicThreadBoost { get { return IsGamePriority; } }
    /// <summary>
    /// True only for Orchestration and DependencyBoost.
    /// </summary>
    internal bool UsesWorkloadDiscovery { get {
        return IsOrchestration || IsDependencyBoost; } }
    internal bool IsRenderStrategy { get {
        return FormalStrategy && (Strategy == SchedulingStrategy.RenderBoost ||
            Strategy == SchedulingStrategy.RenderCore ||
            Strategy == SchedulingStrategy.RenderCoreTimeCritical); } }
    /// <summary>
    /// DependencyBoost and GamePriority never support clearing a core; the strategy constructor
    /// already drops WorkerAvoidance for DependencyBoost.
    /// </summary>
    internal bool SupportsClearCore { get {
        return FormalStrategy && !IsDependencyBoost && !IsGamePriority; } }
    internal bool PinsRenderThread { get { return FormalStrategy &&
        (Strategy == SchedulingStrategy.RenderCore ||
        Strategy == SchedulingStrategy.RenderCoreTimeCritical); } }
    /// <summary>
    /// Orchestration always writes other thread ranges; the other formal strategies do so only
    /// while clear core is both on and supported.
    /// </summary>
    internal bool WritesOtherThreadRanges { get {
        return IsOrchestration || (ClearCore && SupportsClearCore); } }
    /// <summary>
    /// Returns a copy so callers cannot change the private mask array.
    /// </summary>
    internal ulong[] Targets { get { return (ulong[])targets.Clone(); } }
    internal int CandidateCount { get { return targets.Length; } }

    internal CriticalThreadRule(string topology, params ulong[] processors)
        : this(topology, false, processors) { }
    internal CriticalThreadRule(string topology, bool workerAvoidance, params ulong[] processors)
        : this(topology, workerAvoidance, CriticalThreadLayout.Compatible, processors) { }
    /// <summary>
    /// Builds an explicit target rule. Topology must not be empty or "auto"; there must be one to
    /// four distinct masks, each with exactly one bit set (0x6 fails because 6 &amp; 5 is 4, while
    /// 0x4 passes because 4 &amp; 3 is 0); ElasticAuxiliary and Unified need exactly one mask;
    /// Unified also needs canonical topology text. Automatic and ManualTarget stay false unless a
    /// chaining constructor sets them.
    /// </summary>
    internal CriticalThreadRule(string topology, bool workerAvoidance, CriticalThreadLayout layout, params ulong[] processors) {
        RequireLayout(layout);
        // The ValidTopologyText call can throw FormatException instead of returning false when a
        // topology field is empty or not hex.
        if (string.IsNullOrEmpty(topology) || topology == AutomaticTopology ||
            processors == null || processors.Length < 1 || processors.Length > 4 ||
            processors.Any(x => x == 0 || (x & (x - 1)) != 0) ||
            processors.Distinct().Count() != processors.Length ||
            ((layout == CriticalThreadLayout.ElasticAuxiliary ||
              layout == CriticalThreadLayout.Unified) && processors.Length != 1) ||
            (layout == CriticalThreadLayout.Unified && !ValidTopologyText(topology)))
            throw new ArgumentException("Choose one to " + 4 + " distinct logical processors");
        Topology = topology; WorkerAvoidance = workerAvoidance; Layout = layout;
        // Stores a copy, so later changes to the caller's array do not alter the rule.
        targets = (ulong[])processors.Clone();
    }
    CriticalThreadRule(bool workerAvoidance) : this(workerAvoidance, CriticalThreadLayout.Compatible) { }
    /// <summary>
    /// Automatic-selection constructor: topology "auto" and no targets.
    /// </summary>
    CriticalThreadRule(bool workerAvoidance, CriticalThreadLayout layout) {
        RequireLayout(layout);
        // Unified scheduling does not imply that its primary core is clear.
        if (layout == CriticalThreadLayout.Unified && workerAvoidance)
            throw new ArgumentException("Unified scheduling does not imply whole-core worker avoidance");
        Topology = AutomaticTopology; WorkerAvoidance = workerAvoidance; Automatic = true;
        Layout = layout; targets = new ulong[0];
    }
    internal static CriticalThreadRule Auto(bool workerAvoidance) { return new CriticalThreadRule(workerAvoidance); }
    internal static CriticalThreadRule Auto(bool workerAvoidance, CriticalThreadLayout layout) {
        return new CriticalThreadRule(workerAvoidance, layout);
    }
    internal static CriticalThreadRule UnifiedAuto() { return new CriticalThreadRule(false, CriticalThreadLayout.Unified); }
    internal static CriticalThreadRule UnifiedDefault() {
        return UnifiedStrategy(RecommendedStrategy, false);
    }
    /// <summary>
    /// Chains with worker avoidance off so the Unified check above passes, then sets
    /// WorkerAvoidance itself. For example, UnifiedStrategy(DependencyBoost, true) ends with
    /// WorkerAvoidance false and encodes as "7|dependency".
    /// </summary>
    CriticalThreadRule(SchedulingStrategy strategy, bool clearCore) : this(false, CriticalThreadLayout.Unified) {
        if (!Enum.IsDefined(typeof(SchedulingStrategy), strategy))
            throw new ArgumentException("Unknown scheduling strategy");
        Strategy = strategy;
        WorkerAvoidance = clearCore && strategy != SchedulingStrategy.DependencyBoost &&
            strategy != SchedulingStrategy.RetiredGentle;
    }
    /// <summary>
    /// Orchestration without clear core returns the plain UnifiedAuto rule. Its Strategy keeps the
    /// default value, and it encodes as "7|" followed by StrategyToken of that value.
    /// </summary>
    internal static CriticalThreadRule UnifiedStrategy(SchedulingStrategy strategy,
        bool clearCore) {
        return strategy == SchedulingStrategy.Orchestration && !clearCore ?
            UnifiedAuto() : new CriticalThreadRule(strategy, clearCore);
    }
    /// <summary>
    /// Only the Original, PlusOne and PlusTwo arms are accepted; None or any other value throws.
    /// </summary>
    CriticalThreadRule(SchedulingComparisonArm arm) : this(false, CriticalThreadLayout.Unified) {
        if (arm != SchedulingComparisonArm.Original && arm != SchedulingComparisonArm.PlusOne &&
            arm != SchedulingComparisonArm.PlusTwo)
            throw new ArgumentException("Choose an explicit priority comparison arm");
        ComparisonArm = arm;
    }
    internal static CriticalThreadRule UnifiedComparison(SchedulingComparisonArm arm) {
        return new CriticalThreadRule(arm);
    }
    CriticalThreadRule() { Topology = AutomaticTopology; Layout = CriticalThreadLayout.Unified; IsOff = true; targets = new ulong[0]; }
    internal static CriticalThreadRule UnifiedOff() { return new CriticalThreadRule(); }
    /// <summary>
    /// Goes through the layout constructor with Unified, which passes worker avoidance as false, so
    /// the resulting pin has no clear core.
    /// </summary>
    internal static CriticalThreadRule UnifiedManual(string topology, ulong processor) {
        return new CriticalThreadRule(topology, processor, CriticalThreadLayout.Unified);
    }
    internal static CriticalThreadRule UnifiedManual(string topology, ulong processor,
        bool clearCore) {
        // The ClearCoreTag constructor is the only path that builds a unified manual pin with
        // WorkerAvoidance set.
        return clearCore ? new CriticalThreadRule(topology, processor, new ClearCoreTag())
            : UnifiedManual(topology, processor);
    }
    CriticalThreadRule(string topology, ulong processor, ClearCoreTag tag)
        : this(topology, true, CriticalThreadLayout.Unified, new[] { processor }) {
        // The topology must already be upper-case; the explicit constructor has also checked it
        // with ValidTopologyText because the layout is Unified.
        if (topology != topology.ToUpperInvariant())
            throw new ArgumentException("Noncanonical processor topology");
        Automatic = true; ManualTarget = true;
    }
    /// <summary>
    /// Game Priority is excluded, so a Game Priority rule with WorkerAvoidance still reports no
    /// clear core. For manual pins IsGamePriority is always false, so ClearCore follows
    /// WorkerAvoidance.
    /// </summary>
    internal bool ClearCore { get { return IsUnified && WorkerAvoidance &&
        !IsOff && !IsComparison && !IsGamePriority; } }

    /// <summary>
    /// Builds a manual pin with the Compatible layout through the layout constructor below.
    /// </summary>
    CriticalThreadRule(string topology, ulong processor, bool manualTarget)
        : this(topology, processor, CriticalThreadLayout.Compatible) { }
    /// <summary>
    /// Worker avoidance is forced on for every non-unified layout and off for Unified.
    /// ElasticAuxiliary pins and lower-case topology text are rejected after the chained checks.
    /// </summary>
    CriticalThreadRule(string topology, ulong processor, CriticalThreadLayout layout)
        : this(topology, layout != CriticalThreadLayout.Unified, layout,
            new[] { processor }) {
        if (layout == CriticalThreadLayout.ElasticAuxiliary)
            throw new ArgumentException(
                "Elastic auxiliary placement requires automatic primary selection");
        if (topology != topology.ToUpperInvariant())
            throw new ArgumentException("Noncanonical processor topology");
        Automatic = true; ManualTarget = true;
    }
    internal static CriticalThreadRule Manual(string topology, ulong processor) {
        return new CriticalThreadRule(topology, processor, true);
    }
    internal static CriticalThreadRule Manual(string topology, ulong processor,
        CriticalThreadLayout layout) {
        return new CriticalThreadRule(topology, processor, layout);
    }
    /// <summary>
    /// Rebuilds this rule under another layout. Off rules come back unchanged, and comparison rules
    /// are allowed only under Unified. Going to Unified passes ClearCore, which is false for any
    /// non-unified source, so worker avoidance is dropped. An explicit list keeps only its first
    /// target. Going to other layouts keeps WorkerAvoidance and the full target list but loses any
    /// Strategy.
    /// </summary>
    internal CriticalThreadRule WithLayout(CriticalThreadLayout layout) {
        if (IsOff) return this;
        if (IsComparison) {
            if (layout != CriticalThreadLayout.Unified)
                throw new ArgumentException("Priority comparison requires unified scheduling");
            return this;
        }
        if (layout == CriticalThreadLayout.Unified) return ManualTarget ?
            UnifiedManual(Topology, targets[0], ClearCore) :
            (Automatic ? UnifiedStrategy(Strategy, ClearCore) :
            new CriticalThreadRule(Topology, false, layout, targets[0]));
        // Manual(…, ElasticAuxiliary) throws, and an explicit list with more than one target
        // throws for ElasticAuxiliary, so these conversions can fail.
        return ManualTarget ? Manual(Topology, targets[0], layout) :
            (Automatic ? Auto(WorkerAvoidance, layout) :
            new CriticalThreadRule(Topology, WorkerAvoidance, layout, targets));
    }
    static void RequireLayout(CriticalThreadLayout layout) {
        if (!Enum.IsDefined(typeof(CriticalThreadLayout), layout))
            throw new ArgumentException("Unknown thread layout");
    }
    /// <summary>
    /// Counts right shifts until the mask reaches zero. For example, 0x10 becomes 0x8, 0x4, 0x2 and
    /// 0x1, giving index 4 and "CPU4". A zero or multi-bit mask gives "CPU —".
    /// </summary>
    internal static string ProcessorName(ulong processor) {
        if (processor == 0 || (processor & (processor - 1)) != 0) return "CPU —";
        int index = 0; while ((processor >>= 1) != 0) index++;
        return "CPU" + index.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Only unified automatic or off rules reach runtime; explicit "8|" rules and every non-unified
    /// form give null.
    /// </summary>
    internal static CriticalThreadRule ParseForRuntime(string text) {
        CriticalThreadRule parsed = Parse(text);
        if (parsed == null || !parsed.IsUnified ||
            (!parsed.Automatic && !parsed.IsOff)) return null;
        // Comparison arms and the retired strategy both run as off.
        if (parsed.IsComparison || parsed.IsRetiredStrategy) return UnifiedOff();
        // Game Priority uses thread priority directly. An ancient
        // Game Priority+Clear Core profile now means its shared
        // equivalent; no separate ordinary-core model can change.
        if (parsed.IsGamePriority && parsed.WorkerAvoidance)
            return UnifiedStrategy(SchedulingStrategy.GamePriority, false);
        // One formal explicit-primary identity.
        return parsed.ManualTarget ? UnifiedStrategy(SchedulingStrategy.RenderCore,
            parsed.ClearCore) : parsed;
    }
    /// <summary>Recognises an absent legacy Game Setup key for one-time
    /// continuity with an explicit guided pin. Invalid values remain invalid.</summary>
    internal static bool IsLegacyManual(string text) {
        // True only for text that parses as a unified manual pin, that is a "7|manual|…" form;
        // null, unparseable or other forms give false.
        CriticalThreadRule rule = Parse(text);
        return rule != null && rule.IsUnified && rule.ManualTarget;
    }
    /// <summary>
    /// The leading token selects the form: 7 for unified off, compare, strategy or manual; 8 for
    /// unified explicit; 4, 5 and 6 for other non-compatible layouts (automatic, manual, explicit);
    /// 2, 3 and 1 for Compatible. Masks are upper-case hex without a prefix. For example, a
    /// clear-core pin of 0x4 on topology "3,C" encodes as "7|manual|3,C|4|x".
    /// </summary>
    internal string Encode() {
        if (IsUnified) {
            if (IsOff) return "7|off";
            if (IsComparison) return "7|compare|" + (ComparisonArm ==
                SchedulingComparisonArm.Original ? "original" : ComparisonArm ==
                SchedulingComparisonArm.PlusOne ? "1" : "2");
            // Uses WorkerAvoidance rather than ClearCore, so "7|game|x" keeps its suffix even
            // though ClearCore is false for Game Priority.
            string clearSuffix = WorkerAvoidance ? "|x" : "";
            return ManualTarget ? "7|manual|" + Topology + "|" + targets[0].ToString("X", CultureInfo.InvariantCulture) + clearSuffix :
                (Automatic ? "7|" + StrategyToken(Strategy) + clearSuffix :
                "8|" + Topology + "|" + targets[0].ToString("X", CultureInfo.InvariantCulture) + clearSuffix);
        }
        if (Layout != CriticalThreadLayout.Compatible) {
            // The layout is written as its integer value; Parse accepts only 1, 2 and 3 here.
            string layoutToken = ((int)Layout).ToString(CultureInfo.InvariantCulture);
            string avoidanceToken = WorkerAvoidance ? "1" : "0";
            return ManualTarget ? "5|" + Topology + "|" + targets[0].ToString("X", CultureInfo.InvariantCulture) +
                "|" + layoutToken + "|" + avoidanceToken : (Automatic ?
                "4|auto|" + layoutToken + "|" + avoidanceToken : "6|" + Topology + "|" +
                string.Join(",", targets.Select(x => x.ToString("X", CultureInfo.InvariantCulture))) + "|" +
                layoutToken + "|" + avoidanceToken);
        }
        // Compatible manual pins always carry worker avoidance from their constructor, so their
        // form ends in "|1".
        return ManualTarget ? "3|" + Topology + "|" + targets[0].ToString("X", CultureInfo.InvariantCulture) + "|1" :
            (Automatic ? "2|auto|" + (WorkerAvoidance ? "1" : "0") : "1|" + Topology + "|" +
            string.Join(",", targets.Select(x => x.ToString("X", CultureInfo.InvariantCulture))) + "|" + (WorkerAvoidance ? "1" : "0"));
    }
    /// <summary>
    /// Decides whether an explicit rule (bound must not be automatic) satisfies this rule. Both
    /// rules must share a layout, and this rule must not be off, a comparison or DependencyBoost.
    /// </summary>
    internal bool Admits(CriticalThreadRule bound) {
        if (IsOff || IsComparison || IsDependencyBoost || bound == null || bound.IsOff || bound.Automatic ||
            bound.Layout != Layout) return false;
        // An explicit rule admits only an identical encoding.
        if (!Automatic) return bound.Encode() == Encode();
        // A unified automatic rule needs a single-target bound. The bound may carry worker
        // avoidance only when this rule is a clear-core manual pin, and a pin must also match the
        // topology and the target.
        if (IsUnified) return bound.WorkerAvoidance == (ManualTarget && WorkerAvoidance) &&
            bound.CandidateCount == 1 && (!ManualTarget || (bound.Topology == Topology &&
            bound.targets[0] == targets[0]));
        // Non-unified pins require the same topology, first target and worker avoidance. Only
        // IsolatedHotspots accepts more than one candidate.
        if (ManualTarget) return bound.Topology == Topology && (bound.CandidateCount == 1 ||
            Layout == CriticalThreadLayout.IsolatedHotspots) && bound.targets[0] == targets[0] &&
            bound.WorkerAvoidance == WorkerAvoidance;
        // Automatic non-unified rules need equal worker avoidance; CacheLocal and ElasticAuxiliary
        // also need a single candidate.
        return bound.WorkerAvoidance == WorkerAvoidance &&
            (Layout != CriticalThreadLayout.CacheLocal &&
            Layout != CriticalThreadLayout.ElasticAuxiliary || bound.CandidateCount == 1);
    }
    /// <summary>
    /// Returns null rather than throwing. Texts that are empty or longer than 1250 characters are
    /// rejected up front. ArgumentException from constructors, and FormatException or
    /// OverflowException from Hex, become null.
    /// </summary>
    internal static CriticalThreadRule Parse(string text) {
        if (string.IsNullOrEmpty(text) || text.Length > 1250) return null;
        try {
            string[] fields = text.Split('|');
            if (fields[0] == "7" || fields[0] == "8") {
                CriticalThreadRule unified;
                SchedulingStrategy strategy;
                if (fields.Length == 2 && fields[0] == "7" && fields[1] == "off")
                    unified = UnifiedOff();
                else if ((fields.Length == 2 || (fields.Length == 3 &&
                    fields[2] == "x")) && fields[0] == "7" &&
                    TryStrategy(fields[1], out strategy))
                    unified = UnifiedStrategy(strategy, fields.Length == 3);
                else if (fields.Length == 3 && fields[0] == "7" && fields[1] == "compare" &&
                    (fields[2] == "original" || fields[2] == "1" || fields[2] == "2"))
                    unified = UnifiedComparison(fields[2] == "original" ?
                        SchedulingComparisonArm.Original :
                        fields[2] == "1" ? SchedulingComparisonArm.PlusOne :
                        SchedulingComparisonArm.PlusTwo);
                // Explicit manual identities are formal unified only.
                else if ((fields.Length == 4 || (fields.Length == 5 && fields[4] == "x")) && fields[0] == "7" && fields[1] == "manual" &&
                    ValidTopologyText(fields[2]))
                    unified = UnifiedManual(fields[2], Hex(fields[3]), fields.Length == 5);
                else if ((fields.Length == 3 || (fields.Length == 4 && fields[3] == "x")) && fields[0] == "8" && ValidTopologyText(fields[1]))
                    unified = new CriticalThreadRule(fields[1], fields.Length == 4,
                        CriticalThreadLayout.Unified, Hex(fields[2]));
                else return null;
                // The round trip rejects non-canonical spellings. For example, "8|3,C|04" builds a
                // valid rule, but it re-encodes with "4", so the text is refused; "7|dependency|x"
                // is refused because the x is dropped.
                return unified.Encode() == text ? unified : null;
            }
            if ((fields.Length == 4 && fields[0] == "4") || (fields.Length == 5 &&
                (fields[0] == "5" || fields[0] == "6"))) {
                // The automatic form has no topology or target fields, so the layout sits at index
                // 2. For example, "4|auto|2|1" gives layout 2 with worker avoidance.
                int layoutIndex = fields[0] == "4" ? 2 : 3;
                string layoutToken = fields[layoutIndex];
                string avoidanceToken = fields[layoutIndex + 1];
                if ((layoutToken != "1" && layoutToken != "2" &&
                     layoutToken != "3") || (avoidanceToken != "0" &&
                     avoidanceToken != "1")) return null;
                // Converts the single digit checked above into the enum value.
                CriticalThreadLayout layout =
                    (CriticalThreadLayout)(layoutToken[0] - '0');
                CriticalThreadRule rule;
                if (fields[0] == "4") {
                    if (fields[1] != AutomaticTopology) return null;
                    rule = Auto(avoidanceToken == "1", layout);
                }
                else {
                    if (!ValidTopologyText(fields[1])) return null;
                    rule = fields[0] == "5" ?
                        Manual(fields[1], Hex(fields[2]), layout) :
                        new CriticalThreadRule(fields[1],
                            avoidanceToken == "1", layout,
                            fields[2].Split(',').Select(Hex).ToArray());
                }
                return rule.Encode() == text ? rule : null;
            }
            // Compatible automatic form: only "2|auto|0" and "2|auto|1" are accepted.
            if (fields.Length == 3 && fields[0] == "2")
                return fields[1] == AutomaticTopology &&
                    (fields[2] == "0" || fields[2] == "1") ?
                    new CriticalThreadRule(fields[2] == "1") : null;
            // Remaining Compatible forms: "1|" for explicit targets and "3|" for a manual pin. A
            // "3|" text ending in "|0" fails the round trip because pins always encode "|1".
            if (fields.Length != 4 || (fields[0] != "1" && fields[0] != "3") ||
                (fields[3] != "0" && fields[3] != "1")) return null;
            string[] processors = fields[1].Split(',');
            // The topology field needs 2 to 65 nonzero hex entries; this branch checks the case of
            // the topology only through the manual constructor.
            if (processors.Length < 2 || processors.Length > 65) return null;
            foreach (string field in processors) if (Hex(field) == 0) return null;
            CriticalThreadRule compatible = fields[0] == "3" ? Manual(fields[1], Hex(fields[2])) :
                new CriticalThreadRule(fields[1], fields[3] == "1",
                    fields[2].Split(',').Select(Hex).ToArray());
            return compatible.Encode() == text ? compatible : null;
        }
        catch (ArgumentException) { return null; }
        catch (FormatException) { return null; }
        catch (OverflowException) { return null; }
    }
    /// <summary>
    /// Inverse of TryStrategy for the listed strategies.
    /// </summary>
    static string StrategyToken(SchedulingStrategy strategy) {
        return strategy == SchedulingStrategy.RenderBoost ? "render" :
            strategy == SchedulingStrategy.RenderCore ? "core" :
            strategy == SchedulingStrategy.DependencyBoost ? "dependency" :
            strategy == SchedulingStrategy.RenderCoreTimeCritical ? "core-critical" :
            strategy == SchedulingStrategy.GamePriority ? "game" :
            strategy == SchedulingStrategy.RetiredGentle ? "gentle" : AutomaticTopology;
    }
    /// <summary>
    /// Unknown tokens still set strategy to Orchestration but return false, so callers must check
    /// the result before using it.
    /// </summary>
    static bool TryStrategy(string token, out SchedulingStrategy strategy) {
        strategy = token == "render" ? SchedulingStrategy.RenderBoost :
            token == "core" ? SchedulingStrategy.RenderCore :
            token == "dependency" ? SchedulingStrategy.DependencyBoost :
            token == "core-critical" ? SchedulingStrategy.RenderCoreTimeCritical :
            token == "game" ? SchedulingStrategy.GamePriority :
            token == "gentle" ? SchedulingStrategy.RetiredGentle :
            SchedulingStrategy.Orchestration;
        return token == AutomaticTopology || token == "render" || token == "core" ||
            token == "dependency" || token == "core-critical" || token == "game" ||
            token == "gentle";
    }
    /// <summary>
    /// At most 16 hex digits always fits a ulong. Non-hex text, signs and spaces throw
    /// FormatException, while leading zeros are accepted here and rejected later by the round trip.
    /// </summary>
    static ulong Hex(string text) {
        if (text.Length < 1 || text.Length > 16) throw new FormatException("Invalid processor mask");
        return ulong.Parse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Needs 2 to 65 fields, upper-case text and canonical nonzero hex in each field. For example,
    /// "03,C" fails because 3 formats back as "3".
    /// </summary>
    static bool ValidTopologyText(string topology) {
        string[] fields = topology.Split(',');
        return fields.Length >= 2 && fields.Length <= 65 &&
            topology == topology.ToUpperInvariant() &&
            fields.All(field => Hex(field) != 0 && Hex(field).ToString("X", CultureInfo.InvariantCulture) == field);
    }
    /// <summary>
    /// Reformats each field as upper-case hex without leading zeros; "03,c" becomes "3,C".
    /// </summary>
    static string CanonicalTopology(string topology) {
        return string.Join(",", topology.Split(',').Select(field => Hex(field).ToString("X", CultureInfo.InvariantCulture)).ToArray());
    }
    internal static string Raw(GameProfile profile) {
        // Null when there is no profile or no override under Key.
        string raw; return profile != null && profile.Overrides.TryGetValue(Key, out raw) ? raw : null;
    }
    /// <summary>
    /// Non-unified validation. Automatic rules need a trusted topology. Manual and explicit rules
    /// also need Topology to equal the current stamp. The physical masks must be nonzero, disjoint
    /// and together equal all, and the allowed range must be a nonzero subset of all.
    /// </summary>
    internal string Validate(ulong all, ulong[] physical, ulong allowed, ulong reserved, bool topologyTrusted) {
        if (IsUnified) return ValidateUnified(all, physical, allowed, reserved, topologyTrusted);
        if (Automatic && (!topologyTrusted || physical == null)) return PerformancePolicy.Text("处理器拓扑不可验证", "CPU topology could not be verified");
        if (!topologyTrusted || physical == null || ((!Automatic || ManualTarget) && Topology != ManualCorePlan.Stamp(all, physical)))
            return PerformancePolicy.Text("处理器拓扑已变化，请重新选择", "CPU topology changed; choose processors again");
        if (physical.Length < 3) return PerformancePolicy.Text("至少需要三个不同物理核心：一个重点核心和两个工作核心", "At least three distinct physical cores are required: one candidate core and two worker cores");
        // Overlap shows as a shared bit with seen. For example, cores 0x3 and 0x6 share 0x2.
        ulong seen = 0; foreach (ulong field in physical) { if (field == 0 || (field & ~all) != 0 || (seen & field) != 0)
            return PerformancePolicy.Text("处理器拓扑不可验证", "CPU topology could not be verified"); seen |= field; }
        if (seen != all || allowed == 0 || (allowed & ~all) != 0)
            return PerformancePolicy.Text("游戏允许的处理器范围不可验证", "The game's allowed processor range could not be verified");
        // Reserved is replaced by AutoCores.WholeCores before any core is compared with it.
        reserved = AutoCores.WholeCores(reserved, physical);
        if (Automatic && !ManualTarget) {
            // Automatic candidates need three different ordinary cores. The workers may use any allowed
            // logical processor as long as at least two complete unreserved cores remain.
            if (CriticalThreadAutoPolicy.Targets(1, physical, allowed, reserved, 0, 0, null, 0, 0) == null)
                return PerformancePolicy.Text("可用物理核心不足：至少选中三个不同物理核，每核可只选一个逻辑线程", "Not enough available physical cores: select at least three distinct physical cores; one logical processor per core is enough");
            return null;
        }
        // Every target must come from an allowed and unreserved core. Two same-core candidates are never
        // a dual candidate set because both would compete with one another and with any worker reservation.
        ulong chosen = 0;
        foreach (ulong target in targets) {
            if ((target & allowed) != target) return PerformancePolicy.Text("重点核心超出游戏允许范围", "A selected processor is outside the game's allowed range");
            // Single finds exactly one owner here, because the target is one bit inside allowed,
            // allowed lies within all, and all is the disjoint union of the cores.
            ulong owner = physical.Single(x => (x & target) != 0);
            if ((owner & (chosen | reserved)) != 0) return PerformancePolicy.Text("重点线程需要不同且未被占用的物理核心", "Candidates require separate, unreserved physical cores");
            chosen |= owner;
        }
        // For example, with cores 0x3, 0xC, 0x30 and 0xC0, allowed 0xFF, nothing reserved and
        // target 0x4, the owner is 0xC. The worker set 0xF3 touches three cores, so the rule
        // passes.
        ulong workers = allowed & ~(chosen | reserved);
        if (physical.Count(x => (x & workers) != 0) < 2)
            return PerformancePolicy.Text("至少为其他线程保留两个不同物理核心上的逻辑线程", "Reserve logical processors on at least two other physical cores for other threads");
        return null;
    }
    /// <summary>Whether a unified rule would consume every remaining game physical
    /// core after other scheduling reservations. A null result does not authorise
    /// an unverified topology; use the ordinary full-rule validation for that.</summary>
    internal string ClearCoreCapacityError(ulong all, ulong[] physical,
        ulong allowed, ulong reserved, bool topologyTrusted) {
        // Only formal strategies with clear core on are checked; for everything else null says
        // nothing about topology.
        if (!ClearCore || !FormalStrategy) return null;
        if (!topologyTrusted || physical == null || physical.Length == 0 || all == 0)
            return PerformancePolicy.Text(
                "处理器拓扑不可验证，暂不能打开清核",
                "CPU topology could not be verified; clear core is unavailable");
        ulong usable = allowed & ~AutoCores.WholeCores(reserved, physical);
        // Needs three cores with usable processors: the cleared one plus two others. An allowed
        // range spanning two cores fails.
        if (physical.Count(core => (core & usable) != 0) < 3)
            return PerformancePolicy.Text(
                "清核后其他线程至少需要两颗物理核，请扩大游戏核心范围或关闭清核",
                "Clearing a core leaves fewer than two physical cores for other threads; widen the game's CPU range or turn clear core off");
        return null;
    }
    string ValidateUnified(ulong all, ulong[] physical, ulong allowed, ulong reserved, bool topologyTrusted) {
        // Off rules and plain automatic selection pass without any topology check; only manual
        // pins and explicit unified rules go on.
        if (IsOff || (Automatic && !ManualTarget)) return null;
        if (!topologyTrusted || physical == null || physical.Length == 0 || all == 0 ||
            Topology != ManualCorePlan.Stamp(all, physical))
            return ThreadLayoutDescriptions.Text("处理器拓扑不可验证，请重新选择主核心", "CPU topology could not be verified; choose the primary CPU again", "CPU構成を確認できません。主CPUを選択し直してください");
        ulong seen = 0;
        foreach (ulong field in physical) {
            if (field == 0 || (field & ~all) != 0 || (seen & field) != 0)
                return ThreadLayoutDescriptions.Text("处理器拓扑不可验证", "CPU topology could not be verified", "CPU構成を確認できません");
            seen |= field;
        }
        if (seen != all || allowed == 0 || (allowed & ~all) != 0)
            return ThreadLayoutDescriptions.Text("游戏允许的处理器范围不可验证", "The game's allowed CPU range could not be verified", "ゲームの使用可能なCPU範囲を確認できません");
        // Unified explicit and manual rules always hold exactly one target, enforced by the
        // explicit constructor.
        ulong target = targets[0];
        if ((target & allowed) != target)
            return ThreadLayoutDescriptions.Text("主核心超出游戏允许范围", "The primary CPU is outside the game's allowed range", "主CPUがゲームの使用可能範囲外です");
        ulong owner = physical.Single(core => (core & target) != 0);
        if ((owner & AutoCores.WholeCores(reserved, physical)) != 0)
            return ThreadLayoutDescriptions.Text("主核心已被其他调度归属预留", "The primary core is reserved by another scheduling owner", "主コアは他のスケジュール所有者に予約されています");
        // This check uses WorkerAvoidance rather than ClearCore. The other allowed processors,
        // excluding the primary's core and reserved cores, must touch at least two physical cores.
        if (WorkerAvoidance) {
            ulong others = allowed & ~(owner | AutoCores.WholeCores(reserved, physical));
            if (physical.Count(core => (core & others) != 0) < 2)
                return ThreadLayoutDescriptions.Text("清核后其他线程至少需要两颗物理核，请扩大游戏核心范围或关闭清核", "Clearing the core leaves fewer than two physical cores for other threads; widen the game's CPU range or turn it off", "コアを空けると他のスレッド用の物理コアが2つ未満になります。CPU範囲を広げるかオフにしてください");
        }
        return null;
    }
}
}
