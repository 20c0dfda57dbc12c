/*
 * Holds the logic and UI pieces behind the critical-thread feature and the data reset/uninstall
 * flow. CriticalThreadStabilityPolicy counts reassertions and rediscoveries per profile, process
 * instance and rule, and blocks a scope once a limit is hit. CriticalThreadUiState is an immutable
 * snapshot whose text properties map state and coverage codes to localized strings. The dark menu
 * colors and renderer restyle WinForms tool strips, and DashboardTile paints a hover-animated
 * card. DataOperationCompletion turns reset and uninstall reports into warnings, restarts and
 * result messages, with DataOperationProgressCard showing progress meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// Each public member takes the gate lock and then calls Select, so every query or record also
/// picks the scope, updates current and may reset all scopes when a newer serial appears.
/// </summary>
internal sealed class CriticalThreadStabilityPolicy {
    /// <summary>
    /// The limit is reached on the count itself: the first and second reassertions leave the scope
    /// open, and the third blocks it.
    /// </summary>
    private const int MaximumReassertions = 3;
    /// <summary>
    /// Rediscoveries use their own counter with the same limit, so reaching three reassertions does
    /// not change this count.
    /// </summary>
    private const int MaximumRediscoveries = 3;
    /// <summary>
    /// Guards scopes, current and highestSerial; Select and Scope fields are only touched while it
    /// is held.
    /// </summary>
    private readonly object gate = new object();
    /// <summary>
    /// Keys join profile, "pid:birth" and rule signature, compared ordinally, so the same rule on a
    /// restarted process with a new birth value starts with fresh counts.
    /// </summary>
    private readonly Dictionary<string, Scope> scopes = new Dictionary<string, Scope>(StringComparer.Ordinal);
    /// <summary>
    /// The scope from the last successful Select, read by BlockReason; a rejected call leaves it
    /// unchanged.
    /// </summary>
    private Scope current;
    /// <summary>
    /// Highest serial accepted so far; calls with a lower serial are rejected, so state can only
    /// move forward.
    /// </summary>
    private long highestSerial;
    /// <summary>
    /// Returns null for blank profile or rule, non-positive pid, birth or serial, or a serial older
    /// than highestSerial; callers treat null as blocked. Must run under gate.
    /// </summary>
    private Scope Select(string profile, int pid, long birth, long serial, string rawRule) {
        if (string.IsNullOrWhiteSpace(profile) || pid <= 0 || birth <= 0 || serial <= 0 ||
            serial < highestSerial || string.IsNullOrWhiteSpace(rawRule)) return null;
        // A newer serial drops every scope, so counts and blocks from earlier serials never carry
        // over: after serial 5 then 6, a call with serial 5 returns null.
        if (serial > highestSerial) {
            highestSerial = serial;
            scopes.Clear();
        }
        // When the rule parses, its encoded form is used in the key; otherwise the raw text is, so
        // an unparseable rule still gets a scope of its own.
        CriticalThreadRule rule = CriticalThreadRule.ParseForRuntime(rawRule);
        string signature = rule == null ? rawRule : rule.Encode();
        // Invariant culture keeps digits stable; profile "p", pid 42, birth 1000 gives
        // "p\n42:1000\n" followed by the signature.
        string key = profile + "\n" + pid.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
            birth.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + signature;
        Scope scope;
        // Scopes are created on first sight, so a query through IsBlocked also registers the
        // scope.
        if (!scopes.TryGetValue(key, out scope)) scopes[key] = scope = new Scope();
        current = scope;
        return scope;
    }
    /// <summary>
    /// Returns true for rejected input as well as for a blocked scope, so a stale serial reads as
    /// blocked.
    /// </summary>
    internal bool IsBlocked(string profile, int pid, long birth, long serial, string rawRule) {
        lock (gate) {
            Scope scope = Select(profile, pid, birth, serial, rawRule);
            return scope == null || scope.Blocked;
        }
    }
    /// <summary>
    /// Returns whether the scope is now blocked; a scope already blocked, or rejected input,
    /// returns true without touching the counter.
    /// </summary>
    internal bool RecordReassertion(string profile, int pid, long birth, long serial,
        string rawRule) {
        lock (gate) {
            Scope scope = Select(profile, pid, birth, serial, rawRule);
            if (scope == null || scope.Blocked) return true;
            scope.Reassertions++;
            // Blocked is recomputed only here and in the rediscovery path, and only while not yet
            // blocked, so it never turns false again.
            scope.Blocked = scope.Reassertions >= MaximumReassertions;
            if (scope.Blocked) scope.Reason = "reassertion-limit";
            return scope.Blocked;
        }
    }
    /// <summary>
    /// Same flow as RecordReassertion but counting rediscoveries and tagging the block
    /// "candidate-lifecycle".
    /// </summary>
    internal bool RecordRediscovery(string profile, int pid, long birth, long serial,
        string rawRule) {
        lock (gate) {
            Scope scope = Select(profile, pid, birth, serial, rawRule);
            if (scope == null || scope.Blocked) return true;
            scope.Rediscoveries++;
            scope.Blocked = scope.Rediscoveries >= MaximumRediscoveries;
            if (scope.Blocked) scope.Reason = "candidate-lifecycle";
            return scope.Blocked;
        }
    }
    /// <summary>
    /// Forces a block; rejected input is ignored. A call without a reason keeps an existing reason,
    /// while an explicit reason replaces it.
    /// </summary>
    internal void Block(string profile, int pid, long birth, long serial, string rawRule,
        string reason = null) {
        lock (gate) {
            Scope scope = Select(profile, pid, birth, serial, rawRule);
            if (scope == null) return;
            // Example: after "reassertion-limit", Block with no reason leaves that reason, but
            // Block with a reason overwrites it.
            if (scope.Blocked && scope.Reason != null && reason == null) return;
            scope.Blocked = true;
            // A block without a reason is tagged "session-blocked".
            scope.Reason = reason ?? "session-blocked";
        }
    }
    /// <summary>
    /// Reports only the current scope, so the answer follows whichever scope the last accepted call
    /// selected; empty when none is selected or it is open.
    /// </summary>
    internal string BlockReason {
        get { lock (gate) return current != null && current.Blocked ? current.Reason : ""; }
    }

    /// <summary>
    /// Mutable counters; read and written only inside the policy's lock.
    /// </summary>
    private sealed class Scope {
        internal int Reassertions;
        internal int Rediscoveries;
        internal bool Blocked;
        internal string Reason;
    }
}

/// <summary>
/// Immutable snapshot handed to the UI: strings are never null and the candidate arrays are copied
/// on the way in and out.
/// </summary>
internal sealed class CriticalThreadUiState {
    internal readonly string ProfileId;
    internal readonly string State;
    internal readonly string Detail;
    internal readonly bool Enabled;
    internal readonly bool Applied;
    internal readonly bool Pending;
    internal readonly bool SessionActive;
    internal readonly bool RequestedWorkerAvoid;
    internal readonly CriticalThreadCoverageState Coverage;
    internal readonly int Candidates;
    internal readonly int Workers;
    internal readonly long SnapshotTicks;
    internal readonly Guid SessionToken;
    internal readonly long GameSerial;
    internal readonly long IntentEpoch;
    internal readonly long TargetBirth;
    internal readonly int TargetPid;
    internal readonly string RuleSignature;
    internal readonly ulong WorkerMask;
    internal readonly CriticalThreadBoostCoupling Coupling;
    internal readonly int CouplingTid;
    /// <summary>
    /// Kept private so callers only get copies; masks and labels are not checked to have the same
    /// length.
    /// </summary>
    private readonly ulong[] masks;
    private readonly string[] labels;

    internal string CouplingText {
        get { return CriticalThreadBoostCouplingPolicy.Text(Coupling, CouplingTid); }
    }

    /// <summary>
    /// Each read clones, so callers may change the result without affecting the snapshot.
    /// </summary>
    internal ulong[] CandidateMasks { get { return (ulong[])masks.Clone(); } }
    internal string[] CandidateLabels { get { return (string[])labels.Clone(); } }

    /// <summary>
    /// Unified and Classic couplings override only CandidatesOnly with a three-language text; their
    /// other coverage values fall through to the shared switch, and None gives an empty string.
    /// </summary>
    internal string CoverageText {
        get {
            if (Coupling == CriticalThreadBoostCoupling.Unified ||
                Coupling == CriticalThreadBoostCoupling.Classic) {
                if (Coverage == CriticalThreadCoverageState.CandidatesOnly) return ThreadLayoutDescriptions.Text("已接管字段已回读；其他线程维持原设置", "Managed fields read back; other threads keep their settings", "管理項目を確認しました。他のスレッドの設定は維持します");
            }
            switch (Coverage) {
                case CriticalThreadCoverageState.CandidatesOnly:
                    return PerformancePolicy.Text("候选已回读；其他线程未限制", "Candidates read back; other threads are unrestricted");
                case CriticalThreadCoverageState.WorkersPartial:
                    return PerformancePolicy.Text("正在逐步处理该游戏的其他线程", "Gradually applying avoidance to this game's other threads");
                case CriticalThreadCoverageState.WorkersSnapshotComplete:
                    return PerformancePolicy.Text("当前线程快照已回读；新线程持续核验", "Current thread snapshot read back; new threads remain under review");
                default:
                    return "";
            }
        }
    }
    /// <summary>
    /// Coupling-specific texts come first; a state they do not list falls through to the shared
    /// switch, where any unknown state, including empty, reads as "Off".
    /// </summary>
    internal string StateText {
        get {
            if (Coupling == CriticalThreadBoostCoupling.Classic) switch (State) {
                case "active": return PerformancePolicy.Text("线程提优已核验", "Thread boost verified");
                case "conflict": return PerformancePolicy.Text("本局已停止线程提优 · 规则保留", "Thread boost stopped this session; rule retained");
                case "observing": return PerformancePolicy.Text("正在识别渲染线程", "Identifying the render thread");
            }
            if (Coupling == CriticalThreadBoostCoupling.Unified) switch (State) {
                case "active": return ThreadLayoutDescriptions.Text("调度字段已核验", "Scheduling fields verified", "スケジューリング項目を確認済み");
                case "conflict": return ThreadLayoutDescriptions.Text("字段受阻或持续争用 · 规则保留", "Fields blocked or contested; rule retained", "項目が制限または競合中です。ルールを維持します");
                case "coverage-pending": return ThreadLayoutDescriptions.Text("调度字段等待读回", "Scheduling fields awaiting readback", "スケジューリング項目の読み戻し待ち");
                case "observing": return ThreadLayoutDescriptions.Text("正在核验固定角色证据", "Verifying fixed-role evidence", "固定した役割の根拠を確認中");
            }
            switch (State) {
                case "waiting-game": return PerformancePolicy.Text("等待游戏", "Waiting for game");
                case "observing": return PerformancePolicy.Text("正在观察热点候选", "Observing hotspot candidates");
                case "active": return PerformancePolicy.Text("硬亲和性已回读", "Hard affinity read back");
                case "coverage-pending": return PerformancePolicy.Text("候选已绑定 · 覆盖待核验", "Candidates bound; coverage pending");
                case "recovery-pending": return PerformancePolicy.Text("原设置恢复待核验", "Restoration pending verification");
                case "conflict": return PerformancePolicy.Text("设置冲突 · 已停止新增应用", "Conflicting settings; further writes stopped");
                case "unsupported": return PerformancePolicy.Text("当前条件不支持", "Unavailable under current conditions");
                default: return PerformancePolicy.Text("已关闭", "Off");
            }
        }
    }

    /// <summary>
    /// Every argument past the first three is optional, so a bare snapshot is an off, unapplied
    /// state with no candidates.
    /// </summary>
    internal CriticalThreadUiState(string profileId, string state, string detail,
        bool enabled = false, bool applied = false, bool pending = false,
        int workers = 0, long snapshotTicks = 0, ulong workerMask = 0,
        ulong[] candidateMasks = null, string[] candidateLabels = null,
        bool sessionActive = false, bool requestedWorkerAvoid = false,
        CriticalThreadCoverageState coverage = CriticalThreadCoverageState.None,
        Guid? sessionToken = null, long gameSerial = 0, long intentEpoch = 0, int targetPid = 0,
        long targetBirth = 0, string ruleSignature = "",
        CriticalThreadBoostCoupling coupling = CriticalThreadBoostCoupling.Unknown,
        int couplingTid = 0) {
        ProfileId = profileId ?? "";
        State = state ?? "";
        Detail = detail ?? "";
        Coupling = coupling;
        CouplingTid = couplingTid;
        Enabled = enabled;
        Applied = applied;
        Pending = pending;
        Workers = workers;
        SessionActive = sessionActive;
        RequestedWorkerAvoid = requestedWorkerAvoid;
        Coverage = coverage;
        // A missing token becomes Guid.Empty so the field is never nullable.
        SessionToken = sessionToken ?? Guid.Empty;
        GameSerial = gameSerial;
        IntentEpoch = intentEpoch;
        TargetPid = targetPid;
        TargetBirth = targetBirth;
        RuleSignature = ruleSignature ?? "";
        SnapshotTicks = snapshotTicks;
        WorkerMask = workerMask;
        masks = candidateMasks == null ? new ulong[0] : (ulong[])candidateMasks.Clone();
        labels = candidateLabels == null ? new string[0] : (string[])candidateLabels.Clone();
        // Derived from the mask array, so labels without masks are not counted.
        Candidates = masks.Length;
    }
}

/// <summary>
/// Every menu surface maps to a Theme color; gradient start and end share a color, so fills render
/// flat.
/// </summary>
internal sealed class DarkMenuColors : ProfessionalColorTable {
    public override Color ToolStripDropDownBackground { get { return Theme.Card; } }
    public override Color ImageMarginGradientBegin { get { return Theme.Card; } }
    public override Color ImageMarginGradientMiddle { get { return Theme.Card; } }
    public override Color ImageMarginGradientEnd { get { return Theme.Card; } }
    public override Color MenuBorder { get { return Theme.Stroke; } }
    public override Color MenuItemBorder { get { return Theme.Sel; } }
    public override Color MenuItemSelected { get { return Theme.CardHover; } }
    public override Color MenuItemSelectedGradientBegin { get { return Theme.CardHover; } }
    public override Color MenuItemSelectedGradientEnd { get { return Theme.CardHover; } }
    public override Color MenuItemPressedGradientBegin { get { return Theme.Nav; } }
    public override Color MenuItemPressedGradientEnd { get { return Theme.Nav; } }
    public override Color SeparatorDark { get { return Theme.Stroke; } }
    public override Color SeparatorLight { get { return Theme.Stroke; } }
    public override Color CheckBackground { get { return Theme.Sel; } }
    public override Color CheckSelectedBackground { get { return Theme.Sel; } }
    public override Color CheckPressedBackground { get { return Theme.Sel; } }
}

internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer {
    public DarkMenuRenderer()
        : base(new DarkMenuColors()) {
        // Square corners match the plain rectangle drawn in OnRenderToolStripBorder.
        RoundedEdges = false;
    }
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
        using (var b = new SolidBrush(Theme.Card)) e.Graphics.FillRectangle(b, e.AffectedBounds);
    }
    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) {
        using (var b = new SolidBrush(Theme.Card)) e.Graphics.FillRectangle(b, e.AffectedBounds);
    }
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
        // Width and height are reduced by one because DrawRectangle covers the right and bottom
        // edge pixels too.
        var r = new Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        using (var p = new Pen(Theme.Stroke)) e.Graphics.DrawRectangle(p, r);
    }
    /// <summary>
    /// Hover and open submenus share one rounded highlight inset 4 px sideways and 2 px vertically
    /// (scaled); an open submenu uses Sel instead of CardHover.
    /// </summary>
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        ToolStripItem item = e.Item;
        bool open = item is ToolStripMenuItem && ((ToolStripMenuItem)item).DropDown.Visible;
        if (item.Selected || open) {
            var rect = new Rectangle(Theme.S(4), Theme.S(2), item.Width - Theme.S(8), item.Height - Theme.S(4));
            Theme.FillRound(g, rect, Theme.S(7), open ? Theme.Sel : Theme.CardHover);
        }
        var mi = item as ToolStripMenuItem;
        // The check mark is drawn here at the item's right edge because OnRenderItemCheck draws
        // nothing.
        if (mi != null && mi.Checked) {
            int size = Theme.S(13);
            // Unscaled, a 200-wide item puts the 13-pixel check at x = 200 - 14 - 13 = 173, 14
            // pixels from the right.
            int left = item.Width - Theme.S(14) - size;
            DrawCheck(g, new Rectangle(left, (item.Height - size) / 2, size, size));
        }
    }
    /// <summary>
    /// Empty so the base renderer does not draw its own check in the image margin as well.
    /// </summary>
    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) { }
    /// <summary>
    /// Draws a two-segment tick through points placed as fractions of rect, so it scales with the
    /// box; the pen is at least 2 pixels wide.
    /// </summary>
    internal static void DrawCheck(Graphics g, Rectangle rect) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(Theme.Accent, Math.Max(2f, Theme.S(2)))) {
            pen.StartCap = pen.EndCap = LineCap.Round;
            pen.LineJoin = LineJoin.Round;
            var a = new PointF(rect.X + rect.Width * 0.12f, rect.Y + rect.Height * 0.52f);
            var b = new PointF(rect.X + rect.Width * 0.40f, rect.Y + rect.Height * 0.78f);
            var c = new PointF(rect.X + rect.Width * 0.86f, rect.Y + rect.Height * 0.24f);
            g.DrawLines(pen, new[] { a, b, c });
        }
    }
    /// <summary>
    /// Disabled items use the faint color; text shorter than the item is recentred, so a 16-high
    /// text in a 24-high item moves to top 4.
    /// </summary>
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
        e.TextColor = e.Item.Enabled ? Theme.Fg : Theme.Faint;
        Rectangle rect = e.TextRectangle;
        if (rect.Height > 0 && rect.Height < e.Item.Height) {
            int top = (e.Item.Height - rect.Height) / 2;
            if (top != rect.Y) e.TextRectangle = new Rectangle(rect.X, top, rect.Width, rect.Height);
        }
        base.OnRenderItemText(e);
    }
    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
        // A single line across the item's middle, inset 12 scaled pixels on each side and drawn at
        // alpha 150.
        int y = e.Item.Height / 2;
        using (var pen = new Pen(Col.Alpha(Theme.Stroke, 150)))
            e.Graphics.DrawLine(pen, Theme.S(12), y, e.Item.Width - Theme.S(12), y);
    }
    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
        // The submenu arrow brightens only while its item is selected.
        e.ArrowColor = e.Item.Selected ? Theme.Fg : Theme.Dim;
        base.OnRenderArrow(e);
    }
}

/// <summary>
/// Paints the whole card in OnPaint; hover.Value from the base class blends colors, border and
/// accent alphas so the tile brightens as it rises.
/// </summary>
internal sealed class DashboardTile : FxControl {
    /// <summary>
    /// Plain fields, so assigning them triggers no repaint by itself.
    /// </summary>
    public string Title = "", Detail = "", Glyph = "game";
    public int Channel = 1;
    public DashboardTile() { Cursor = Cursors.Default; TabStop = false; BackColor = Theme.Bg; }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        FillBg(g);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        Color top = Col.Lerp(Theme.Card, Theme.CardHover, hover.Value * 0.72f);
        // In light mode the top color is pulled slightly toward the accent, more so under hover.
        if (Theme.LightMode) top = Col.Lerp(top, Theme.Accent, 0.025f + hover.Value * 0.025f);
        Color bot = Theme.LightMode
            ? Col.Lerp(top, Theme.Inset, 0.34f)
            : Col.Lerp(top, Theme.Inset, 0.22f);
        // Both gradient ends go through Backdrop.CardFill before the horizontal gradient is built.
        Color g0 = Backdrop.CardFill(this, top), g1 = Backdrop.CardFill(this, bot);
        using (var path = Theme.TechPath(r, Theme.S(8)))
        using (var fill = new LinearGradientBrush(r, g0, g1, LinearGradientMode.Horizontal)) {
            g.FillPath(fill, path);
            using (var p = new Pen(Col.Lerp(Theme.Stroke, Theme.StrokeHi, hover.Value * 0.72f)))
                g.DrawPath(p, path);
        }
        // Icon box is 50 square at (16, 24); the halo extends 5 more on every side, giving a
        // 60-pixel circle.
        int pad = Theme.S(16), iconTop = Theme.S(24), size = Theme.S(50);
        using (var halo = new SolidBrush(Col.Alpha(Theme.Accent, (int)(10 + hover.Value * 14))))
            g.FillEllipse(halo, pad - Theme.S(5), iconTop - Theme.S(5), size + Theme.S(10), size + Theme.S(10));
        using (var iconPath = Theme.TechPath(new Rectangle(pad, iconTop, size, size), Theme.S(6)))
        using (var fill = new SolidBrush(Backdrop.CardFill(this, Col.Lerp(Theme.Inset, Theme.Sel, 0.22f + hover.Value * 0.22f)))) {
            g.FillPath(fill, iconPath);
            using (var border = new Pen(Col.Alpha(Theme.Accent, (int)(72 + hover.Value * 92))))
                g.DrawPath(border, iconPath);
        }
        Glyphs.Draw(g, Glyph, new Rectangle(pad + Theme.S(14), iconTop + Theme.S(14), Theme.S(22), Theme.S(22)), Theme.Accent);
        // Vertical divider at x = 82 separates the icon from the text column that starts at 98.
        int text = Theme.S(82);
        using (var pen = new Pen(Col.Alpha(Theme.StrokeHi, 92))) g.DrawLine(pen, text, Theme.S(20), text, Height - Theme.S(20));
        using (var corner = new Pen(Theme.Accent, Math.Max(1f, Theme.S(1))))
            g.DrawLine(corner, text, Theme.S(28), text, Theme.S(51));
        TextRenderer.DrawText(g, Title, Theme.UI(11f, true), new Rectangle(Theme.S(98), Theme.S(22), Width - Theme.S(145), Theme.S(28)), Theme.Fg,
            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, Detail, Theme.UI(8.4f), new Rectangle(Theme.S(98), Theme.S(56), Width - Theme.S(112), Theme.S(34)), Theme.Dim,
            TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        // "00" pads to two digits: channel 1 shows "01", while 123 still shows "123".
        TextRenderer.DrawText(g, Channel.ToString("00"), Theme.Mono(6.7f), new Rectangle(Width - Theme.S(39), Theme.S(20), Theme.S(24), Theme.S(18)), Theme.Faint,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // Bottom accent bar is a third of the width left after 120 pixels, but at least 34:
        // unscaled, width 420 gives 100.
        int by = Height - Theme.S(8), bw = Math.Max(Theme.S(34), (Width - Theme.S(120)) / 3);
        using (var pen = new Pen(Col.Alpha(Theme.Accent, (int)(120 + 80 * hover.Value))))
            g.DrawLine(pen, Theme.S(98), by, Theme.S(98) + bw, by);
    }
}

/// <summary>
/// Both methods run their finish callback in a finally block, so it runs even when a warning,
/// restart or result callback throws.
/// </summary>
internal static class DataOperationCompletion {
    internal static void CompleteReset(ResetDataReport report, bool runtimeStopped,
        Action<string> warn, Action requestRestart, Action finish) {
        try {
            // A warning is shown when the report is missing, incomplete or has any warnings.
            if (report == null || !report.Completed || report.Warnings > 0) {
                string reason = report == null ? Lang.T("wipe.cleanupfail")
                    : ShortReason(report.Failure);
                if (warn != null) warn(Lang.F("wipe.failed", reason));
            }
            // The restart request depends only on whether the runtime was stopped, not on whether
            // the reset succeeded.
            if (runtimeStopped && requestRestart != null) requestRestart();
        } finally {
            if (finish != null) finish();
        }
    }

    internal static void CompleteUninstall(UninstallReport report, bool finalizerStarted,
        string finalizerFailure, Action<bool, string> showResult, Action finish) {
        try {
            bool stopped = report != null && report.RuntimeStopped;
            // Anything short of a stopped runtime, cleared data, zero warnings and a started
            // finalizer is shown as a warning.
            bool warning = !stopped || !report.Cleared || report.Warnings > 0 || !finalizerStarted;
            // Unstopped gives the failure text; stopped and clean gives "done"; otherwise
            // "partial" with a count of at least one, so uncleared data with zero warnings still
            // reports 1.
            string message = !stopped
                ? Lang.F("uninstall.failed", ShortReason(report == null ? null : report.Failure))
                : report.Warnings <= 0 && report.Cleared
                    ? Lang.T("uninstall.done")
                    : Lang.F("uninstall.partial", Math.Max(1, report.Warnings));
            // The self-delete or manual-delete note is added only when the runtime stopped.
            if (stopped) message += "\r\n\r\n" + (finalizerStarted
                ? Lang.T("uninstall.selfdelete")
                : Lang.F("uninstall.manualdelete", ShortReason(finalizerFailure)));
            if (showResult != null) showResult(warning, message);
        } finally {
            if (finish != null) finish();
        }
    }

    /// <summary>
    /// Keeps only the first line, trimmed, and cuts it at 180 characters plus an ellipsis; "Access
    /// denied\r\nat ..." becomes "Access denied". Blank input falls back to the cleanup failure
    /// text.
    /// </summary>
    private static string ShortReason(string reason) {
        if (string.IsNullOrWhiteSpace(reason)) return Lang.T("wipe.cleanupfail");
        string text = reason.Replace('\r', '\n').Split('\n')[0].Trim();
        return text.Length <= 180 ? text : text.Substring(0, 180) + "…";
    }
}

/// <summary>
/// Fixed-size card with title and note text set once; only Status is exposed, for the caller to
/// update with the current phase.
/// </summary>
internal sealed class DataOperationProgressCard : DBPanel {
    internal readonly Label Status;

    internal DataOperationProgressCard() {
        BackColor = Theme.Card;
        BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        Size = new Size(Theme.S(560), Theme.S(178));
        var title = new Label {
            Name = "title", Text = Lang.T("data.operation.title"),
            ForeColor = Theme.Fg, BackColor = Color.Transparent,
            Font = Theme.UI(16f, true)
        };
        title.SetBounds(Theme.S(24), Theme.S(20), Theme.S(510), Theme.S(34));
        // AutoEllipsis cuts long phase text to fit the fixed 52-pixel-high label.
        Status = new Label {
            Name = "phase", ForeColor = Theme.Warning, BackColor = Color.Transparent,
            Font = Theme.UI(11f), AutoEllipsis = true
        };
        Status.SetBounds(Theme.S(24), Theme.S(64), Theme.S(510), Theme.S(52));
        var note = new Label {
            Name = "note", Text = Lang.T("data.operation.note"),
            ForeColor = Theme.Faint, BackColor = Color.Transparent,
            Font = Theme.UI(9f)
        };
        note.SetBounds(Theme.S(24), Theme.S(127), Theme.S(510), Theme.S(30));
        Controls.Add(title);
        Controls.Add(Status);
        Controls.Add(note);
    }
}
}
