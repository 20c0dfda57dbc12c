/*
 * Provides the pieces of the performance settings page: a small circular "i" button, one tooltip
 * shared per UI thread that shows detail text, the static rules that classify setting keys and
 * resolve their values, and a heading label for each section. Controls that use the tooltip call
 * AddOwner and ReleaseOwner so it is disposed when the last owner goes; Schedule or Show then make
 * one control the current target, and Cancel acts only for that target. Resolve applies retired,
 * derived and environment rules before it falls back to the caller's raw lookup. In the heading,
 * Arrange computes the layout that MeasureHeight and OnPaint both use.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PaviseApp {
/// <summary>
/// Round info button. It paints its own glyph and exposes a localized default action that clicks
/// the button.
/// </summary>
internal sealed class PerformanceInfoButton : PillButton {
    internal PerformanceInfoButton() : base("i") { AccessibleRole = AccessibleRole.PushButton; }
    /// <summary>
    /// Swaps in an accessible object so screen readers get "Show details" as the default action,
    /// and invoking that action clicks the button.
    /// </summary>
    protected override AccessibleObject CreateAccessibilityInstance() { return new InformationAccessibility(this); }
    sealed class InformationAccessibility : FxControl.FxAccessibleObject {
        readonly PerformanceInfoButton button;
        internal InformationAccessibility(PerformanceInfoButton owner) : base(owner) { button = owner; }
        public override string DefaultAction { get { return PerformancePolicy.Text("查看详情", "Show details"); } }
        public override void DoDefaultAction() { button.PerformClick(); }
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics; FillBg(g); g.SmoothingMode = SmoothingMode.AntiAlias;
        // The circle is at most S(15) and shrinks to fit with 2 px free on each side. For example,
        // with S(15)=15, Width 18 and Height 30, the size is min(15, min(14, 26)) = 14.
        int size = Math.Min(Theme.S(15), Math.Min(Width - 4, Height - 4));
        var r = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);
        // Focus shows full accent. Otherwise the color blends from Faint toward Accent by the
        // hover value.
        var c = Focused ? Theme.Accent : Col.Lerp(Theme.Faint, Theme.Accent, hover.Value);
        // Keeps the pen at least 1 px wide when the DPI scale is below 1.
        using (var pen = new Pen(c, Math.Max(1f, Dpi.Scale))) g.DrawEllipse(pen, r);
        TextRenderer.DrawText(g, "i", Theme.UI(8f, true), r, c,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // Draws the dotted focus rectangle only when a focus cue is wanted, inset 2 px from the
        // edges.
        if (WantsFocusCue) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -2, -2), Theme.Accent, Theme.Card);
    }
}
/// <summary>
/// Each field is ThreadStatic, so each UI thread has its own tooltip, timer and target. Code on
/// another thread sees a separate, empty state.
/// </summary>
internal static class PerformanceInformationTip {
    [ThreadStatic] static ToolTip tip;
    [ThreadStatic] static Timer delay;
    [ThreadStatic] static Control target;
    [ThreadStatic] static string text;
    /// <summary>
    /// Reference count of the controls using the tooltip. The timer and tooltip are disposed only
    /// when it falls to zero.
    /// </summary>
    [ThreadStatic] static int owners;
    internal static void AddOwner() { owners += 1; }
    internal static void ReleaseOwner() {
        // An extra release is clamped back to zero rather than going negative. The timer and
        // tooltip are then disposed and will be created again on next use.
        if (--owners <= 0) {
            owners = 0;
            if (delay != null) { delay.Stop(); delay.Dispose(); delay = null; }
            if (tip != null) { tip.Dispose(); tip = null; }
            target = null; text = null;
        }
    }
    /// <summary>
    /// Delayed show. Any earlier target is cancelled first, so only one control owns the tip at a
    /// time.
    /// </summary>
    internal static void Schedule(Control owner, string details) {
        if (owner == null || owner.IsDisposed) return;
        if (target != null) Cancel(target);
        target = owner; text = details ?? "";
        // The timer is created once, at 350 ms. Its handler reads the static target and text when
        // it fires, so the latest Schedule wins.
        if (delay == null) { delay = new Timer { Interval = 350 }; delay.Tick += delegate {
            // Stopping at once makes the timer one-shot.
            delay.Stop();
            // Shows the tip only if the control is still usable and the mouse is still inside it,
            // so a pointer that left during the delay shows nothing.
            if (target != null && !target.IsDisposed && target.Visible && target.IsHandleCreated
                && target.ClientRectangle.Contains(target.PointToClient(Cursor.Position))) {
                // Places the tip below the control, left-aligned, 4 scaled px down, and keeps it
                // up to 24 seconds.
                EnsureTip(); tip.Show(text, target, new Point(0, target.Height + Theme.S(4)), 24000); } }; }
        delay.Start();
    }
    /// <summary>
    /// Changes the text only for the current target. The Popup and Draw handlers read the static
    /// text, so the new text is used the next time they run.
    /// </summary>
    internal static void Refresh(Control owner, string details) { if (ReferenceEquals(target, owner)) text = details ?? ""; }
    /// <summary>
    /// Immediate show with no delay and no hover check. It still needs a visible control with a
    /// created handle.
    /// </summary>
    internal static void Show(Control owner, string details) {
        if (owner == null || owner.IsDisposed || !owner.Visible || !owner.IsHandleCreated) return;
        if (target != null) Cancel(target);
        target = owner; text = details ?? ""; EnsureTip(); tip.Show(text, target, new Point(0, target.Height + Theme.S(4)), 24000);
    }
    internal static void Cancel(Control owner) {
        // Ignores a control that is not the current target, so a stale control cannot hide another
        // control's tip.
        if (!ReferenceEquals(target, owner)) return;
        if (delay != null) delay.Stop();
        // Hides only while the target still has a live handle.
        if (tip != null && target != null && !target.IsDisposed && target.IsHandleCreated) tip.Hide(target);
        // Clears the text to an empty string. ReleaseOwner sets it to null instead.
        target = null; text = "";
    }
    static void EnsureTip() {
        if (tip != null) return;
        // Owner-drawn, so the Popup handler chooses the size and the Draw handler paints the frame
        // and text.
        tip = new ToolTip { OwnerDraw = true, ShowAlways = true };
        tip.Popup += delegate(object sender, PopupEventArgs e) {
            // The width limit is the screen's working width minus 32, kept between 200 and 460
            // (scaled). At scale 1 on a 1920 px working area this is min(460, 1888) = 460, and
            // text is measured to wrap at 432.
            int max = Math.Min(Theme.S(460), Math.Max(Theme.S(200), Screen.FromControl(e.AssociatedControl).WorkingArea.Width - Theme.S(32)));
            Size s = TextRenderer.MeasureText(text, Theme.UI(9f), new Size(Math.Max(1, max - Theme.S(28)), int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            // The 28 added to the width and 24 added to the height match the 14 and 12 px insets
            // used when drawing. The width never goes below 200.
            e.ToolTipSize = new Size(Math.Min(max, Math.Max(Theme.S(200), s.Width + Theme.S(28))), s.Height + Theme.S(24)); };
        tip.Draw += delegate(object sender, DrawToolTipEventArgs e) {
            e.Graphics.Clear(Theme.Card);
            // One px narrower and shorter so the frame's stroke stays inside the bounds.
            var r = new Rectangle(0, 0, Math.Max(1, e.Bounds.Width - 1), Math.Max(1, e.Bounds.Height - 1));
            DsPaint.TechFrame(e.Graphics, r, Theme.S(6), Theme.Card, Theme.StrokeHi);
            TextRenderer.DrawText(e.Graphics, text, Theme.UI(9f), Rectangle.Inflate(e.Bounds, -Theme.S(14), -Theme.S(12)),
                Theme.Fg, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding); };
    }
}
internal static class PerformancePolicy {
    internal const string VersionKey = "AutomaticPolicyV1";
    internal const string GameLowLatencyKey = "GameLowLatencyOn";
    /// <summary>
    /// True only when the raw global value of NvLowLat is exactly "on".
    /// </summary>
    internal static bool GameLowLatency { get { return PolicyResolver.RawGlobalValue("NvLowLat") == "on"; } }
    internal static bool IsLowLatency(string key) { return key == "NvLowLat"; }
    internal static bool IsRetired(string key) {
        switch (key) {
            case "AmdAntiLag": case "GmGpuPowerMax": case "GmWsTrimV1": case "GmLaptopPerfV1":
            case "GmIdlePolicyV1": case "GmPauseServices": case "AutoLaptopPerformanceV1":
            case "AutoBackgroundCoreLayoutV1": case "MatchVisualEffectsV1": case "GmBoostMemoryV1": case "GmDwmBoost": return true; }
        // Also treats legacy thread boost keys and retired scene rules as retired.
        return ThreadBoostSelection.IsLegacy(key) || IsRetiredSceneRule(key);
    }
    internal static bool IsRetiredSceneRule(string key) { return key != null && (key == "GmAggressive" || key == "GmAdaptiveEscalateV1"); }
    internal static bool IsEnvironment(string key) {
        return key == "AutoTimerTick" || key == "AutoGlobalTimer" || key == "GmCacheWarmV2" || key == "GmStandbyCleanerV2"; }
    internal static bool IsIndependentManual(string key) {
        switch (key) {
            case "EnvCpuMitigationsV1": case "EnvNtfsLastAccessV1": case "EnvQuantumProfileV1":
            case "EnvStorageIdleV1": case "EnvStorageRuntimeV1": case "EnvStorageD3ColdV1":
            case "EnvAudioIdleV1": case "EnvPrivacyNtfsMemoryV1": case "EnvVbsDisabledV1":
            case "AutoTimerTick": case "AutoGlobalTimer": case "GmMmcss": case "Hags": case "AmdSam": return true; }
        return false;
    }

    /// <summary>
    /// A stored value takes priority. Without one, the two timer keys report whether their tweak
    /// currently owns the state, and any other key reports false.
    /// </summary>
    internal static bool EnvironmentPreference(string key) {
        bool stored;
        if (Settings.TryLoadStoredBool(key, out stored)) return stored;
        if (key == "AutoTimerTick") return TimerTickTweak.OwnsState;
        return key == "AutoGlobalTimer" ? GlobalTimerResTweak.OwnsState : false;
    }
    internal static bool IsIntent(string key) { return key == "PerformancePreset" || key == "GmAutoCoresV2"
        || key == "GameFamilyBackground" || key == "GameNvRebarV1" || key == "GameDisableFullscreenOptimizationsV1" || key == "GameAceGovernanceV1"; }
    internal static bool IsGamePriorityOption(string key) { return key == "GmBoostCpuV1" || key == "GmBoostIoV1" || key == "GmBoostGpuV1"; }
    /// <summary>
    /// Every valid preset value uses frame coordination.
    /// </summary>
    internal static bool UsesFrameCoordination(PerformancePreset mode) { return PresetValue.IsValid((int)mode); }
    internal static bool SceneUsesWideBackgroundScope(PerformancePreset mode) { return PresetValue.IsCompetitive(mode); }
    internal static bool SceneUsesAdaptiveEscalation(PerformancePreset mode) { return mode == PerformancePreset.Standard; }
    /// <summary>
    /// default(PerformancePreset) is the enum's zero value. Only it and Competitive tune the
    /// processor.
    /// </summary>
    internal static bool SceneTunesProcessor(PerformancePreset mode) { return mode == default(PerformancePreset) || mode == PerformancePreset.Competitive; }
    /// <summary>
    /// Any nonzero language selection picks the English text.
    /// </summary>
    internal static string Text(string zh, string en) { return Lang.Cur != 0 ? en : zh; }
    /// <summary>
    /// Rules are checked in order, and the first match decides the value. Only keys that match none
    /// of them reach the raw delegate. A null key gives null.
    /// </summary>
    internal static string Resolve(string key, Func<string, string> raw) {
        if (key == null) { return null; }
        // Retired keys never read stored values. They resolve to "off" for the low-latency key or
        // the thread boost strategy key, and to "0" for all others.
        if (IsRetired(key)) return IsLowLatency(key) || key == "GmThreadBoostStrategyV1" ? "off" : "0";
        // The CPU, IO and GPU priority options share the single GmBoost value.
        if (IsGamePriorityOption(key)) return Resolve("GmBoost", raw);
        if (key == "GmAwake") return "1";
        // These three keys follow GmSuppress, but only while the global GmSuppress is "1".
        // Otherwise they resolve to "0".
        if (key == "GmPauseDl" || key == "GmGpuDemote" || key == "GmPauseMaintenanceV1") {
            bool scene = PolicyResolver.GlobalValue("GmSuppress") == "1";
            return scene ? Resolve("GmSuppress", raw) : "0";
        }
        if (key == "PowerPlanOn") return PowerPlan.NoSwitchSelected ? "0" : "1";
        if (IsEnvironment(key)) return EnvironmentPreference(key) ? "1" : "0";
        return raw(key);
    }
    /// <summary>
    /// Ignores the key and returns the same explanation for every setting.
    /// </summary>
    internal static string Reason(string key) {
        return Text("按您的手动选择和适用条件执行，恢复规则保持不变",
            "Follows your manual choice and eligibility conditions; restoration rules are unchanged");
    }
}
/// <summary>
/// Heading card for a group of settings. It shows a title, an optional scope pill and an item
/// count.
/// </summary>
sealed class PerformanceSectionHeading : Label {
    internal PerformanceLifetime Lifetime { get; set; }
    internal PerformanceSectionKind? SectionKind { get; set; }
    internal Rectangle TitleBounds { get; private set; }
    internal Rectangle ScopeBounds { get; private set; }
    /// <summary>
    /// The three counts are set by the caller. They are read only when the heading is laid out and
    /// painted.
    /// </summary>
    internal int FeatureCount;
    internal int SelectedCount;
    internal int AttentionCount;
    /// <summary>
    /// Written by Arrange and read by OnPaint.
    /// </summary>
    Rectangle countBounds;
    /// <summary>
    /// Section headings (SectionKind set) have no scope text, which makes Arrange pick the layout
    /// without a pill.
    /// </summary>
    internal string ScopeText { get { return SectionKind.HasValue ? "" : LifetimeScope(Lifetime); } }
    /// <summary>
    /// For example, FeatureCount 1 and AttentionCount 2 give "1 item · 2 need attention". The
    /// attention part is left out when the count is zero.
    /// </summary>
    string CountText { get {
        return FeatureCount + PerformancePolicy.Text(" 项", FeatureCount == 1 ? " item" : " items")
            + (AttentionCount > 0 ? " · " + AttentionCount + PerformancePolicy.Text(" 项需处理", " need attention") : "");
    } }
    internal static string SectionTitle(PerformanceSectionKind section) {
        // Only the enum's zero value maps to the restart-required title; every other kind is
        // "General features".
        return section == default(PerformanceSectionKind) ? PerformancePolicy.Text("需重启电脑", "PC restart required")
            : PerformancePolicy.Text("普通功能", "General features");
    }
    internal static string LifetimeTitle(PerformanceLifetime lifetime) { switch (lifetime) {
        case PerformanceLifetime.Preparation: return PerformancePolicy.Text("游戏前准备", "Before the match");
        case PerformanceLifetime.Entry: return PerformancePolicy.Text("入局执行", "On match entry");
        case PerformanceLifetime.Session: return PerformancePolicy.Text("游戏自动调整", "Automatic game tuning");
        case PerformanceLifetime.Protection: return PerformancePolicy.Text("保护期间保持", "While protection is on");
        default: return PerformancePolicy.Text("长期设置", "Persistent settings");
    } }
    internal static string LifetimeScope(PerformanceLifetime lifetime) { switch (lifetime) {
        case PerformanceLifetime.Preparation: return PerformancePolicy.Text("入局后停止", "Stops on match entry");
        case PerformanceLifetime.Entry: return PerformancePolicy.Text("入局时最多尝试一次", "At most once on match entry");
        case PerformanceLifetime.Session: return PerformancePolicy.Text("退局时恢复", "Restored after the match");
        case PerformanceLifetime.Protection: return PerformancePolicy.Text("关闭保护或退出时恢复", "Restored when protection stops or Pavise exits");
        default: return PerformancePolicy.Text("退局保留配置", "Configuration kept after the match");
    } }
    internal PerformanceSectionHeading() {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
    }
    /// <summary>
    /// Sets TitleBounds, ScopeBounds and countBounds for the given width and returns the height
    /// needed.
    /// </summary>
    int Arrange(int width) {
        // The inset is S(18) but no more than a quarter of the width. Width 400 gives inset 18 and
        // usable 364, while width 40 gives inset 9 and usable 22.
        int inset = Math.Min(Theme.S(18), Math.Max(0, (width - 1) / 4)), usable = Math.Max(1, width - inset * 2);
        int gap = Theme.S(8), outer = Theme.S(8), min = Theme.S(22); int secondRow; bool oneRow;
        if (ScopeText.Length == 0) {
            int countWidth = Math.Min(usable, TextRenderer.MeasureText(CountText, Theme.UI(8.5f), Size.Empty, TextFormatFlags.NoPadding).Width + Theme.S(4));
            // Stays on one row only if the title keeps at least S(180) beside the count. Otherwise
            // the count moves below the title.
            oneRow = usable >= countWidth + gap + Theme.S(180);
            int titleWidth = Math.Max(1, oneRow ? usable - countWidth - gap : usable);
            int titleHeight = Math.Max(min, TextRenderer.MeasureText(Text, Theme.UI(10f, true), new Size(titleWidth, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Height);
            TitleBounds = new Rectangle(inset, outer, titleWidth, titleHeight); ScopeBounds = Rectangle.Empty;
            // On one row the count is right-aligned at the top; otherwise it starts at the inset,
            // 4 px under the title.
            countBounds = new Rectangle(oneRow ? inset + usable - countWidth : inset, oneRow ? outer : TitleBounds.Bottom + Theme.S(4), countWidth, min);
            return Math.Max(TitleBounds.Bottom, countBounds.Bottom) + Theme.S(8);
        }
        int scopeWidth = TextRenderer.MeasureText(ScopeText, Theme.UI(8f), Size.Empty, TextFormatFlags.NoPadding).Width + Theme.S(20);
        int scopedCountWidth = TextRenderer.MeasureText(CountText, Theme.UI(8.5f), Size.Empty, TextFormatFlags.NoPadding).Width + Theme.S(4);
        // With a scope pill, one row must fit the pill, the count, two gaps and at least S(180) of
        // title.
        oneRow = usable >= scopeWidth + scopedCountWidth + gap * 2 + Theme.S(180);
        int scopedTitleWidth = Math.Max(1, oneRow ? usable - scopeWidth - scopedCountWidth - gap * 2 : usable);
        int scopedTitleHeight = Math.Max(min, TextRenderer.MeasureText(Text, Theme.UI(10f, true), new Size(scopedTitleWidth, int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Height);
        TitleBounds = new Rectangle(inset, outer, scopedTitleWidth, scopedTitleHeight);
        secondRow = oneRow ? outer : TitleBounds.Bottom + Theme.S(6);
        // On one row the pill sits at the right edge and the count sits between title and pill. On
        // two rows the pill starts the second row and the count takes the rest of it, never below
        // zero width.
        int scopeLeft = inset + (oneRow ? usable - scopeWidth : 0);
        ScopeBounds = new Rectangle(scopeLeft, secondRow, Math.Min(usable, scopeWidth), min);
        countBounds = new Rectangle(oneRow ? inset + scopedTitleWidth + gap : ScopeBounds.Right + gap, secondRow,
            Math.Max(0, oneRow ? scopedCountWidth : inset + usable - ScopeBounds.Right - gap), min);
        // The count row is not part of this height. It shares a top and the same height as the
        // pill, so both rows end at the same bottom.
        return Math.Max(TitleBounds.Bottom, ScopeBounds.Bottom) + Theme.S(8);
    }
    /// <summary>
    /// Clamps the width to 1 so a zero or negative width still gives a valid layout.
    /// </summary>
    internal int MeasureHeight(int width) { return Arrange(Math.Max(1, width)); }
    protected override void OnPaint(PaintEventArgs e) {
        // Arranges again with the current Width, so the painted bounds always match the control's
        // size.
        Graphics g = e.Graphics; DsPaint.CardBackground(g, this, Theme.Card); Arrange(Width);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int rail = Theme.S(3);
        // The accent rail is drawn only if the inset leaves room for three rail widths left of the
        // title. At S(3)=3 the title must start at x ≥ 9.
        if (TitleBounds.Left >= rail * 3) {
            using (var brush = new SolidBrush(Theme.Accent))
                g.FillRectangle(brush, TitleBounds.Left - rail * 3, TitleBounds.Top + Theme.S(4), rail, Math.Max(rail, TitleBounds.Height - Theme.S(8)));
        }
        TextRenderer.DrawText(g, Text, Theme.UI(10f, true), TitleBounds, Theme.Accent,
            TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        Color text = Theme.Dim;
        if (!ScopeBounds.IsEmpty) {
            using (GraphicsPath path = Theme.Rounded(ScopeBounds, Theme.S(5)))
            using (var brush = new SolidBrush(Col.Lerp(Theme.Bg, text, Theme.LightMode ? 0.08f : 0.12f))) g.FillPath(brush, path);
            TextRenderer.DrawText(g, ScopeText, Theme.UI(8f), ScopeBounds, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }
        // The count turns to the warning color as soon as any item needs attention.
        TextRenderer.DrawText(g, CountText, Theme.UI(8.5f), countBounds,
            AttentionCount > 0 ? Theme.Warning : Theme.Faint,
            TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
    }
}
}
