/*
 * Builds and draws a settings card for one performance feature: an icon, a title with an
 * information button, a one-line summary, optional status and lock lines, and one hosted control.
 * LayoutPresentation works out every rectangle, either in a roomy layout or a compact row, and
 * caches the result in a Presentation snapshot keyed by width, DPI scale, host, texts and fonts.
 * ApplyPresentation copies those bounds onto the Bounds properties and child controls, and OnPaint
 * draws text into them. ArrangePresentation sets the arranging flag so that host resizes caused by
 * layout are not mistaken for the host's own size changes. OnInvalidated and SyncAccessibility
 * track the shown texts, rebuild the details text used by the tooltip and screen readers, and
 * raise PresentationChanged or PresentationStateChanged for the owner.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
// A self-contained performance capability card.
class PerformanceFeatureCard : SettingCard {
    /// <summary>
    /// True only while ArrangePresentation runs. It blocks re-entrant layout, and it makes the
    /// host's SizeChanged handler ignore bounds that the layout itself assigned.
    /// </summary>
    private bool arranging;
    /// <summary>
    /// Last texts seen by OnInvalidated or a layout pass. Comparing against them separates a
    /// content change, which needs a new layout, from a colour-only change.
    /// </summary>
    private string observedTitle;
    private string observedSummary;
    private string observedStatus;
    private string observedLock;
    private Color observedStatusColor;
    /// <summary>
    /// Last computed layout. Setting it to null forces the next LayoutPresentation call to measure
    /// again instead of reusing bounds.
    /// </summary>
    private Presentation cachedPresentation;
    private readonly PerformanceInfoButton information;
    /// <summary>
    /// Host size recorded when the host is added or resizes on its own. Layout reads these values
    /// instead of the host's current size, which layout itself overwrites.
    /// </summary>
    private int intrinsicHostWidth;
    private int intrinsicHostHeight;
    /// <summary>
    /// Set when a host control is added. The next ApplyPresentation resets the card cursor to
    /// Default once and then clears the flag.
    /// </summary>
    private bool resetHostCursor;
    /// <summary>
    /// Makes Dispose call ReleaseOwner at most once, matching the single AddOwner call in the
    /// constructor.
    /// </summary>
    private bool informationOwnerReleased;
    /// <summary>
    /// Cache for PickerWidth, keyed by picker instance, label font, DPI scale and a copy of the
    /// labels. Any difference in these forces the labels to be measured again.
    /// </summary>
    private TierPicker measuredPicker;
    private bool fullWidthPicker;
    private bool compactRow;
    private string[] measuredPickerLabels;
    private Font measuredPickerFont;
    private float measuredPickerScale;
    private int measuredPickerWidth;
    /// <summary>
    /// Raised when something that can change the card height changes: content, the full-width or
    /// compact mode, or the host size. PresentationStateChanged covers visual-only changes, such as
    /// the status colour or a toggle flipping.
    /// </summary>
    internal Action PresentationChanged;
    internal Action PresentationStateChanged;
    internal PerformanceRestartScope RestartScope;

    /// <summary>
    /// When set, it forces ExceptionalStatus to true, so any non-empty status that differs from the
    /// lock text is shown.
    /// </summary>
    private bool statusRequiresAttention;
    private string fallbackDetail;
    private string fallbackSummary;
    /// <summary>
    /// The severity fields memoise ExceptionalStatus. The key is the status text, the status colour
    /// and the theme's warning and danger colours, and severity holds the stored answer.
    /// </summary>
    private string severityStatus;
    private Color severityInk;
    private Color severityWarning;
    private Color severityDanger;
    private bool severity;

    /// <summary>
    /// Changing the value drops the cached layout, lays out again at once and notifies the owner.
    /// It only has an effect for a TierPicker host in the roomy layout.
    /// </summary>
    internal bool FullWidthPicker {
        get { return fullWidthPicker; }
        set {
            if (fullWidthPicker == value) return;
            fullWidthPicker = value; cachedPresentation = null; ArrangePresentation();
            if (PresentationChanged != null) PresentationChanged();
        }
    }

    /// <summary>
    /// Switches between the roomy and compact layouts. It also invalidates the card, because
    /// OnPaint's fonts depend on this flag as well as the layout.
    /// </summary>
    internal bool CompactRow {
        get { return compactRow; }
        set {
            if (compactRow == value) return;
            compactRow = value; cachedPresentation = null; ArrangePresentation();
            if (PresentationChanged != null) PresentationChanged();
            Invalidate();
        }
    }

    /// <summary>
    /// LayoutPresentation and OnPaint both branch on this value.
    /// </summary>
    private bool UsesCompactRow { get { return compactRow; } }

    /// <summary>
    /// Client-area rectangles set by ApplyPresentation. OnPaint draws into them, and a zero-height
    /// or empty rectangle means the part is not drawn.
    /// </summary>
    internal Rectangle IconBounds { get; private set; }
    internal Rectangle TitleBounds { get; private set; }
    internal Rectangle StatusBounds { get; private set; }
    internal Rectangle DetailBounds { get; private set; }
    internal Rectangle LockBounds { get; private set; }
    internal Rectangle InfoBounds { get; private set; }

    internal bool StatusRequiresAttention {
        get { return statusRequiresAttention; }
        set {
            if (statusRequiresAttention != value) {
                // Clearing severityStatus breaks the memo key, so the next ExceptionalStatus call
                // computes again with the new flag.
                statusRequiresAttention = value; severityStatus = null; Invalidate();
            }
        }
    }

    internal PillButton InformationButton { get { return information; } }
    /// <summary>
    /// The lock line appears whenever LockText has content, regardless of the status rules.
    /// </summary>
    internal bool ShowsLock { get { return !string.IsNullOrEmpty(LockText); } }

    /// <summary>
    /// A status is shown only when it has text, differs exactly from the lock text (so the same
    /// message is not printed twice), and counts as exceptional. Routine statuses stay hidden from
    /// the card but still appear in the details text.
    /// </summary>
    internal bool ShowsStatus {
        get {
            return !string.IsNullOrEmpty(StatusText) &&
                !string.Equals(StatusText, LockText, StringComparison.Ordinal) &&
                ExceptionalStatus();
        }
    }

    private string ShownTitle {
        get { return string.IsNullOrEmpty(DisplayTitle) ? Title : DisplayTitle; }
    }

    /// <summary>
    /// Prefers the explicit Summary and otherwise falls back to the first line of Desc. The first
    /// line is cached and only recomputed when Desc no longer equals the value that produced it.
    /// </summary>
    protected virtual string ShownSummary {
        get {
            if (!string.IsNullOrEmpty(Summary)) { return Summary; }
            if (fallbackDetail != Desc) { fallbackDetail = Desc; fallbackSummary = FirstLine(Desc); }
            return fallbackSummary ?? "";
        }
    }

    private string ShownStatus { get { return ShowsStatus ? StatusText : ""; } }

    /// <summary>
    /// An explicit RestartText wins. Otherwise a label is derived from RestartScope.
    /// </summary>
    internal virtual string EffectText {
        get {
            if (!string.IsNullOrEmpty(RestartText)) { return RestartText; }
            return RestartLabel(RestartScope);
        }
    }

    /// <summary>
    /// Syncs first so that callers get details that match the current title, description, status,
    /// lock, effect and host description.
    /// </summary>
    internal string DetailsText { get { SyncAccessibility(); return detailsText; } }

    /// <summary>
    /// The compact row, a non-picker host, or Lang.Cur equal to 0 all give S(320). Otherwise the
    /// value is the picker width plus S(98), which equals the wide layout's 24 padding, 34 icon, 16
    /// gap and 24 right padding, floored at S(320).
    /// </summary>
    internal int MinimumPresentationWidth {
        get {
            if (CompactRow) { return Theme.S(320); }
            TierPicker picker = Hosted as TierPicker;
            if (picker == null || Lang.Cur == 0) { return Theme.S(320); }
            return Math.Max(Theme.S(320), PickerWidth(picker) + Theme.S(98));
        }
    }

    /// <summary>
    /// Passes a Chinese and an English label for each scope to PerformancePolicy.Text. Any scope
    /// other than the two restart values gets the "No restart" pair.
    /// </summary>
    internal static string RestartLabel(PerformanceRestartScope scope) {
        switch (scope) {
            case PerformanceRestartScope.ProcessRestart:
                return PerformancePolicy.Text("重启游戏", "Restart game");
            case PerformanceRestartScope.SystemRestart:
                return PerformancePolicy.Text("重启电脑", "Restart PC");
            default:
                return PerformancePolicy.Text("无需重启", "No restart");
        }
    }

    internal string IconKey = "";
    internal string Summary = "";
    internal string DisplayTitle = "";
    internal PerformanceLifetime Lifetime = PerformanceLifetime.Persistent;
    internal string RestartText = "";
    private string detailsText = "";

    internal PerformanceFeatureCard() {
        // Registers this card with the shared tooltip; Dispose later releases it.
        PerformanceInformationTip.AddOwner();
        UseBackdrop = true;
        TabStop = false;
        // A fixed hand cursor on every page area traded ambiguity for
        // discoverability. Interactive controls should expose their own cursor.
        Cursor = Cursors.Default;
        // A Grouping role makes the card one accessible container that carries the full
        // description, as explained above SyncAccessibility.
        AccessibleRole = AccessibleRole.Grouping;
        // TabIndex 1 puts the information button after the hosted control, which ApplyPresentation
        // forces to TabIndex 0.
        information = new PerformanceInfoButton { Name = "performanceInfo", TabIndex = 1, TabStop = true };
        information.Click += delegate { ShowInformation(); };
        // Hovering schedules the tip and keyboard focus shows it at once. Both refresh the details
        // text first, and leaving or losing focus cancels the tip for this button.
        information.MouseEnter += delegate { SyncAccessibility(); PerformanceInformationTip.Schedule(information, detailsText); };
        information.MouseLeave += delegate { PerformanceInformationTip.Cancel(information); };
        information.GotFocus += delegate { SyncAccessibility(); PerformanceInformationTip.Show(information, detailsText); };
        information.LostFocus += delegate { PerformanceInformationTip.Cancel(information); };
        // This Controls.Add also reaches OnControlAdded, which returns early for
        // PerformanceInfoButton so the button is never taken as the hosted control.
        Controls.Add(information);
    }
    /// <summary>
    /// Cuts at whichever of '\n' or '\r' comes first. "A\r\nB" gives lf 2 and cr 1; cr is earlier,
    /// so the cut is at 1 and the result is "A". Text with no line break is returned whole, and
    /// null or empty text gives "".
    /// </summary>
    private static string FirstLine(string text) {
        if (string.IsNullOrEmpty(text)) { return ""; }
        int lf = text.IndexOf('\n');
        int cr = text.IndexOf('\r');
        if (lf < 0 || (cr >= 0 && cr < lf)) { lf = cr; }
        return lf >= 0 ? text.Substring(0, lf) : text;
    }

    /// <summary>
    /// Chinese and English fragments that mark unsupported, unavailable, failed, blocked or
    /// externally controlled states. ComputeExceptionalStatus matches them as substrings, ordinally
    /// and case-insensitively.
    /// </summary>
    private static readonly string[] exceptionalWords = { "不支持", "不适用", "不可用", "无法",
        "未核验", "未验证", "故障", "失败", "受限", "恢复未", "外部", "其他程序", "系统或",
        "unsupported", "unavailable", "not supported", "not applicable", "unverified",
        "failed", "failure", "fault", "stopped", "blocked", "external", "outside",
        "incomplete", "unable" };

    /// <summary>
    /// Returns the stored answer while the status text, status colour and both theme colours are
    /// unchanged. A theme switch that changes Warning or Danger therefore forces a new evaluation.
    /// </summary>
    private bool ExceptionalStatus() {
        if (severityStatus == StatusText &&
            severityInk == StatusColor &&
            severityWarning == Theme.Warning &&
            severityDanger == Theme.Danger) {
            return severity;
        }

        severityStatus = StatusText;
        severityInk = StatusColor;
        severityWarning = Theme.Warning;
        severityDanger = Theme.Danger;
        severity = ComputeExceptionalStatus();
        return severity;
    }

    /// <summary>
    /// The checks run in a fixed order: the attention flag wins, empty text is routine, and the two
    /// reboot texts stay hidden even if they are coloured as warnings. After that, a warning or
    /// danger colour, any exceptional fragment, or one of three specific localised texts marks the
    /// status as exceptional.
    /// </summary>
    private bool ComputeExceptionalStatus() {
        if (StatusRequiresAttention) { return true; }
        string text = StatusText; if (string.IsNullOrEmpty(text)) { return false; }
        if (text == Lang.T("env.performance.reboot") || text == Lang.T("env.performance.restore.reboot")) {
            return false; // same-session System effects: displayed in the scope badge.
        }
        if (StatusColor == Theme.Warning || StatusColor == Theme.Danger) { return true; }
        foreach (string word in exceptionalWords) {
            if (text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
        }
        return text == Lang.T("lock.na") || text == Lang.T("env.graphics.unknown") ||
            text == Lang.T("lock.external");
    }
    /// <summary>
    /// Runs on every invalidation and compares the shown texts with the observed ones. A content
    /// change drops the cached layout and raises PresentationChanged. A change in status colour
    /// alone raises only PresentationStateChanged. No layout happens here; it happens on the next
    /// resize or paint.
    /// </summary>
    protected override void OnInvalidated(InvalidateEventArgs e) {
        base.OnInvalidated(e);
        string title = ShownTitle;
        string summary = ShownSummary;
        string status = ShownStatus;
        bool contentChanged = observedTitle != title || observedSummary != summary ||
            observedStatus != status || observedLock != LockText;
        bool statusColorChanged = observedStatusColor != StatusColor;
        observedTitle = title;
        observedSummary = summary;
        observedStatus = status;
        observedLock = LockText;
        observedStatusColor = StatusColor;
        // Keeps the accessible names and tooltip text current even when only Desc or the host
        // description changed, since those are not part of the observed texts.
        SyncAccessibility();
        if (contentChanged) {
            cachedPresentation = null;
            if (PresentationChanged != null) { PresentationChanged(); }
        } else if (statusColorChanged && PresentationStateChanged != null) {
            PresentationStateChanged();
        }
    }

    /// <summary>
    /// Snapshot of the inputs behind detailsText. SyncAccessibility rebuilds the text only when one
    /// of these differs.
    /// </summary>
    private string accessibleTitle;
    private string accessibleDisplayTitle;
    private string accessibleSummary;
    private string accessibleEffect;
    private string accessibleStatus;
    private string accessibleLock;
    private string accessibleDetail;
    private string accessibleHost;

    // A disabled Toggle/button is not reliably announced by its hosted control.
    // Keep one unique accessible target on the parent and give the adjacent
    // information button the same complete text whether it is keyboard or
    // screen-reader operated. The visible status remains a redundant signal.
    private void SyncAccessibility() {
        // Returns without work until the constructor has created the information button.
        if (information == null) { return; }
        // A host with no accessible description counts as "", so it never adds a section.
        string host = Hosted == null ? "" : (Hosted.AccessibleDescription ?? "");
        if (accessibleTitle != Title || accessibleDisplayTitle != ShownTitle || accessibleSummary != ShownSummary ||
            accessibleEffect != EffectText || accessibleStatus != StatusText || accessibleLock != LockText ||
            accessibleDetail != Desc || accessibleHost != host) {
            accessibleTitle = Title;
            accessibleDisplayTitle = ShownTitle;
            accessibleSummary = ShownSummary;
            accessibleEffect = EffectText;
            accessibleStatus = StatusText;
            accessibleLock = LockText;
            accessibleDetail = Desc;
            accessibleHost = host;
            // The layout is title, blank line, description, then the status after another blank
            // line if present. The lock follows on its own line unless it equals the status, and
            // the effect comes last. For example, title "X", description "D", no status or lock
            // and effect "No restart" gives "X\r\n\r\nD\r\nNo restart".
            detailsText = Title + "\r\n\r\n" + Desc +
                (StatusText.Length == 0 ? "" : "\r\n\r\n" + StatusText) +
                (LockText.Length == 0 || string.Equals(LockText, StatusText, StringComparison.Ordinal) ? "" : "\r\n" + LockText) +
                "\r\n" + EffectText;
            // The host's own description is appended only when it adds text that is not already in
            // Desc.
            if (host.Length > 0 && host != Desc && !Desc.Contains(host)) { detailsText += "\r\n\r\n" + host; }
            AccessibleName = ShownTitle;
            AccessibleDescription = detailsText;
            // The suffix gives the information button a name that differs from the card's own
            // AccessibleName.
            information.AccessibleName = ShownTitle + PerformancePolicy.Text(" · 功能详情", " · Feature details");
            information.AccessibleDescription = detailsText;
            // Pushes the new text to a tip that may already be open for this button.
            PerformanceInformationTip.Refresh(information, detailsText);
        }
    }

    private void ShowInformation() {
        PerformanceInformationTip.Show(information, DetailsText);
    }
    /// <summary>
    /// Empty text measures 0, so absent lines take no vertical space. Otherwise it returns the
    /// word-wrapped height at the given width, at least minimum, with the width clamped to at least
    /// 1.
    /// </summary>
    private static int Measure(string text, Font font, int width, int minimum) {
        if (string.IsNullOrEmpty(text)) { return 0; }
        return Math.Max(minimum, TextRenderer.MeasureText(text, font,
            new Size(Math.Max(1, width), int.MaxValue),
            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height);
    }

    /// <summary>
    /// Measures without moving anything. It still refreshes the cached layout, the observed texts
    /// and the accessibility text, so a later ApplyPresentation at the same width reuses the cache.
    /// </summary>
    internal int PresentationHeight(int width) {
        return LayoutPresentation(width, false);
    }

    /// <summary>
    /// Sizes a picker so that every segment fits its widest label. For example, three labels whose
    /// widest is 80 give 3*(80+S(18)) + 2*S(4), raised to S(310) if smaller.
    /// </summary>
    private int PickerWidth(TierPicker picker) {
        Font font = DsType.Font(DsText.Label, true);
        string[] labels = picker.Labels;
        int count = labels == null ? 0 : labels.Length;
        // The labels are compared item by item, because the picker may return the same array with
        // new contents or a new array with the same contents.
        bool cacheHit = measuredPicker == picker && measuredPickerFont == font &&
            measuredPickerScale == Dpi.Scale && measuredPickerLabels != null &&
            measuredPickerLabels.Length == count;
        if (cacheHit) {
            for (int index = 0; index < count; index++) {
                if (measuredPickerLabels[index] != labels[index]) { cacheHit = false; break; }
            }
        }
        if (cacheHit) {
            return measuredPickerWidth;
        }
        int longest = 0;
        for (int i = 0; i < count; i++) {
            longest = Math.Max(longest, TextRenderer.MeasureText(labels[i] ?? "", font,
                Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.NoPadding).Width);
        }
        measuredPicker = picker;
        measuredPickerFont = font;
        measuredPickerScale = Dpi.Scale;
        // Stores a copy so that later edits inside the picker's array still count as changes.
        measuredPickerLabels = labels == null ? new string[0] : (string[])labels.Clone();
        measuredPickerWidth = Math.Max(Theme.S(310), count * (longest + Theme.S(18)) +
            Math.Max(0, count - 1) * Theme.S(4));
        return measuredPickerWidth;
    }

    /// <summary>
    /// The roomy layout first fixes the horizontal metrics and chooses between a side-by-side and a
    /// stacked host. Then it checks the cache, stacks rectangles from y = 0, and finally shifts
    /// everything down by dy to centre it vertically.
    /// </summary>
    private int LayoutPresentation(int width, bool apply) {
        if (UsesCompactRow) {
            return LayoutCompactPresentation(width, apply);
        }

        // Cards narrower than S(440) use S(16) padding instead of S(24).
        int padding = Theme.S(width < Theme.S(440) ? 16 : 24);
        int iconSize = Theme.S(34);
        int iconGap = Theme.S(16);
        int contentStart = padding + iconSize + iconGap;
        int right = Math.Max(contentStart + 1, width - padding);
        int available = Math.Max(1, right - contentStart);
        // Toggles, profile pickers, TechSelect and pill buttons no wider than S(140) try to sit
        // right of the text. Every other host goes below it.
        bool toggle = Hosted is Toggle;
        bool sideHost = toggle || Hosted is PerformanceProfilePicker || Hosted is TechSelect ||
            (Hosted is PillButton && Hosted.Width <= Theme.S(140));
        // Pickers are provider-neutral DS controls. Width belongs to this card:
        // size them to their candidates instead of mutating their internals.
        int hostWidth = Hosted == null ? 0 : (toggle ? Theme.S(94) :
            Hosted is TierPicker ? Math.Min(PickerWidth((TierPicker)Hosted), available) :
            Hosted is PerformanceProfilePicker ? Math.Min(Theme.S(230), available) :
            Math.Min(intrinsicHostWidth > 0 ? intrinsicHostWidth : Hosted.Width, available));
        // A full-width picker spans the card between both paddings and starts at the left padding
        // instead of the text column.
        bool fullPicker = FullWidthPicker && Hosted is TierPicker;
        if (fullPicker) { hostWidth = Math.Max(1, width - 2 * padding); }
        int hostHeight = Hosted == null ? 0 : (toggle ? Theme.S(40) :
            Math.Max(intrinsicHostHeight > 0 ? intrinsicHostHeight : Hosted.Height, Theme.S(30)));
        // If the text beside a side host would get less than S(96), the host moves below. For
        // example, available S(200) with a host of S(94) leaves S(90), so the host is stacked.
        if (sideHost && available - hostWidth - Theme.S(16) < Theme.S(96)) {
            sideHost = false; // a 320px phone/settings column gets a stacked control
        }
        // textRight is the width of the text column measured from contentStart, not an x
        // coordinate.
        int textRight = Math.Max(1, available - (sideHost ? hostWidth + Theme.S(20) : 0));
        int infoSize = Theme.S(28);
        int titleWidth = Math.Max(1, textRight - infoSize - Theme.S(5));
        string title = ShownTitle;
        string detail = ShownSummary;
        string status = ShownStatus;
        Font titleFont = Theme.UI(11f, true);
        Font detailFont = Theme.UI(9f, false);
        Font lockFont = Theme.UI(8.5f, false);
        Presentation value = cachedPresentation;
        // A cache hit needs every layout input to match. Fonts are compared by reference, so a new
        // font object from Theme.UI misses even if it looks the same.
        if (value != null && !value.CompactRow && value.Width == width && value.Scale == Dpi.Scale && value.Host == Hosted &&
            value.FullWidthPicker == FullWidthPicker && value.HostWidth == hostWidth &&
            value.HostHeight == hostHeight && value.Title == title && value.Detail == detail &&
            value.Status == status && value.Lock == LockText &&
            ReferenceEquals(value.TitleFont, titleFont) && ReferenceEquals(value.DetailFont, detailFont) &&
            ReferenceEquals(value.LockFont, lockFont)) {
            if (apply) { ApplyPresentation(value); }
            return value.Height;
        }

        bool narrow = width < Theme.S(440);
        int titleHeight = Measure(title, titleFont, titleWidth, Theme.S(24));
        // Narrow cards wrap the summary to its measured height. Wide cards reserve one S(20) line,
        // which matches OnPaint's single-line ellipsis drawing.
        int detailHeight = detail.Length == 0 ? 0 : (narrow ? Measure(detail, detailFont, textRight, Theme.S(18)) : Theme.S(20));
        // The title row is at least as tall as the information button, so the summary starts below
        // both.
        int titleVisualHeight = Math.Max(titleHeight, infoSize);
        int textTop = titleVisualHeight;
        Rectangle titleRect = new Rectangle(contentStart, 0, titleWidth, titleHeight);
        var titleTextSize = TextRenderer.MeasureText(title, titleFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        // The title rectangle shrinks to the measured single-line text width, so the information
        // button can sit right after the title text.
        titleRect.Width = Math.Max(1, Math.Min(titleWidth, titleTextSize.Width));
        int titleTextHeight = TextRenderer.MeasureText(FirstLine(title), titleFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
        if (titleTextHeight <= 0) { titleTextHeight = titleFont.Height; }
        // The button is centred on the first title line. Its y can be negative here, and the later
        // dy shift brings it back into view.
        Rectangle infoRect = new Rectangle(contentStart + Math.Min(titleWidth, titleTextSize.Width) + Theme.S(5), (titleTextHeight - infoSize) / 2, infoSize, infoSize);
        Rectangle detailRect = new Rectangle(contentStart, textTop + (detailHeight == 0 ? 0 : Theme.S(3)), textRight, detailHeight);
        textTop = detailRect.Bottom;
        Rectangle hostRect = Rectangle.Empty;
        if (Hosted != null && !sideHost) {
            hostRect = new Rectangle(fullPicker ? padding : contentStart, textTop + Theme.S(10), hostWidth, hostHeight);
            textTop = hostRect.Bottom;
        }

        Rectangle statusRect = Rectangle.Empty;
        Rectangle lockRect = Rectangle.Empty;
        // A side host narrows the status and lock lines to the text column. Otherwise they use the
        // full available width.
        int availableRight = sideHost ? textRight : available;
        bool inlineStatus = false;
        if (Hosted != null && !sideHost) {
            // A stacked host can carry the status to its right when at least S(110) remains and
            // the wrapped status fits within the host height. Otherwise the status goes on its own
            // line below.
            int inlineWidth = available - hostWidth - Theme.S(12);
            if (status.Length > 0 && inlineWidth >= Theme.S(110)) {
                int inlineHeight = Measure(status, lockFont, inlineWidth, Theme.S(18));
                if (inlineHeight <= hostHeight) {
                    statusRect = new Rectangle(hostRect.Right + Theme.S(12), hostRect.Top + (hostHeight - inlineHeight) / 2, inlineWidth, inlineHeight);
                    inlineStatus = true;
                }
            }
        }
        if (status.Length > 0 && !inlineStatus) {
            statusRect = new Rectangle(contentStart, textTop + Theme.S(6), availableRight,
                Measure(status, lockFont, availableRight, Theme.S(18)));
            textTop = statusRect.Bottom;
        }
        if (LockText.Length > 0) {
            lockRect = new Rectangle(contentStart, textTop + Theme.S(5), availableRight,
                Measure(LockText, lockFont, availableRight, Theme.S(18)));
            textTop = lockRect.Bottom;
        }

        // The card is at least S(124) tall with a bottom margin of S(32), and dy splits the slack.
        // For example, a slack of 64 gives dy 32, and dy never drops below S(16).
        int height = Math.Max(Theme.S(124), textTop + Theme.S(32));
        int dy = Math.Max(Theme.S(16), (height - textTop) / 2);
        titleRect.Offset(0, dy);
        infoRect.Offset(0, dy);
        detailRect.Offset(0, dy);
        if (!statusRect.IsEmpty) { statusRect.Offset(0, dy); }
        if (!lockRect.IsEmpty) { lockRect.Offset(0, dy); }
        if (Hosted != null) {
            // A side host is right-aligned and centred in the full card height rather than shifted
            // by dy.
            if (sideHost) { hostRect = new Rectangle(right - hostWidth, (height - hostHeight) / 2, hostWidth, hostHeight); }
            else { hostRect.Offset(0, dy); }
        }
        cachedPresentation = new Presentation {
            Width = width, Scale = Dpi.Scale, Host = Hosted, FullWidthPicker = FullWidthPicker,
            HostWidth = hostWidth, HostHeight = hostHeight, Title = title, Detail = detail,
            Status = status, Lock = LockText, TitleFont = titleFont, DetailFont = detailFont, LockFont = lockFont,
            IconBounds = new Rectangle(padding, fullPicker ? dy : (height - iconSize) / 2, iconSize, iconSize),
            TitleBounds = titleRect, StatusBounds = statusRect, LockBounds = lockRect,
            DetailBounds = detailRect, HostBounds = hostRect, InfoBounds = infoRect, Height = height
        };
        // Recording the texts just used means the invalidation that follows a layout sees no
        // content change and does not raise PresentationChanged again.
        observedTitle = title;
        observedSummary = detail;
        observedStatus = status;
        observedLock = LockText;
        observedStatusColor = StatusColor;
        SyncAccessibility();
        if (apply) { ApplyPresentation(cachedPresentation); }
        return cachedPresentation.Height;
    }

    /// <summary>
    /// The compact row uses a fixed S(12) padding, smaller fonts and icon, and a minimum height of
    /// S(72). It also uses different rules for placing the host beside or below the text.
    /// </summary>
    private int LayoutCompactPresentation(int width, bool apply) {
        int padding = Theme.S(12);
        int markSize = Theme.S(22);
        int infoSize = Theme.S(24);
        int available = Math.Max(1, width - padding * 2);
        Size measuredHost = CompactHostSize(available);
        int hostWidth = measuredHost.Width;
        int hostHeight = measuredHost.Height;
        int contentStart = padding + markSize + Theme.S(10);
        // A Toggle always sits right of the text. Other hosts do so only with S(220) of text room
        // left, and a TierPicker never does, because it wraps at full width below.
        bool sideHost = Hosted is Toggle ||
            (Hosted != null && !(Hosted is TierPicker) &&
             width - padding - contentStart - hostWidth - Theme.S(16) >= Theme.S(220));
        int right = Math.Max(contentStart + 1, width - padding - (sideHost ? hostWidth + Theme.S(16) : 0));
        int textWidth = Math.Max(1, right - contentStart);
        int titleWidth = Math.Max(1, textWidth - infoSize - Theme.S(4));
        string title = ShownTitle;
        string detail = ShownSummary;
        string status = ShownStatus;
        Font titleFont = Theme.UI(9f, true);
        Font detailFont = Theme.UI(8.5f, false);
        Font lockFont = Theme.UI(8f, false);
        Presentation cached = cachedPresentation;
        if (cached != null && cached.CompactRow && cached.Width == width && cached.Scale == Dpi.Scale && cached.Host == Hosted &&
            cached.FullWidthPicker == FullWidthPicker && cached.HostWidth == hostWidth &&
            cached.HostHeight == hostHeight && cached.Title == title && cached.Detail == detail &&
            cached.Status == status && cached.Lock == LockText &&
            ReferenceEquals(cached.TitleFont, titleFont) && ReferenceEquals(cached.DetailFont, detailFont) &&
            ReferenceEquals(cached.LockFont, lockFont)) {
            if (apply) { ApplyPresentation(cached); }
            return cached.Height;
        }

        int titleHeight = Measure(title, titleFont, titleWidth, Theme.S(18));
        int titleTextWidth = TextRenderer.MeasureText(title, titleFont, Size.Empty,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        // Centres the title's first line on the information button's height.
        int titleY = padding + Math.Max(0, (infoSize - titleFont.Height) / 2);
        Rectangle titleRect = new Rectangle(contentStart, titleY, Math.Max(1, Math.Min(titleWidth, titleTextWidth)), titleHeight);
        Rectangle infoRect = new Rectangle(titleRect.Right + Theme.S(4), padding, infoSize, infoSize);
        int top = Math.Max(titleRect.Bottom, infoRect.Bottom);
        Rectangle detailRect = Rectangle.Empty;
        if (detail.Length > 0) {
            detailRect = new Rectangle(contentStart, top + Theme.S(2), right - contentStart,
                Measure(detail, detailFont, right - contentStart, Theme.S(16)));
            top = detailRect.Bottom;
        }
        Rectangle hostRect = Rectangle.Empty;
        if (Hosted != null && !sideHost) {
            // A stacked host starts at the left padding, under the icon, not at the text column.
            hostRect = new Rectangle(padding, top + Theme.S(8), hostWidth, hostHeight);
            top = hostRect.Bottom;
        }
        Rectangle statusRect = Rectangle.Empty;
        Rectangle lockRect = Rectangle.Empty;
        if (status.Length > 0) {
            statusRect = new Rectangle(contentStart, top + Theme.S(4), right - contentStart,
                Measure(status, lockFont, right - contentStart, Theme.S(16)));
            top = statusRect.Bottom;
        }
        if (LockText.Length > 0) {
            lockRect = new Rectangle(contentStart, top + Theme.S(4), right - contentStart,
                Measure(LockText, lockFont, right - contentStart, Theme.S(16)));
            top = lockRect.Bottom;
        }
        int height = Math.Max(Theme.S(72), top + padding);
        cachedPresentation = new Presentation {
            Width = width, Scale = Dpi.Scale, Host = Hosted, CompactRow = true,
            FullWidthPicker = FullWidthPicker, HostWidth = hostWidth, HostHeight = hostHeight, Title = title,
            Detail = detail, Status = status, Lock = LockText, TitleFont = titleFont,
            DetailFont = detailFont, LockFont = lockFont,
            IconBounds = new Rectangle(padding, padding + (infoSize - markSize) / 2, markSize, markSize),
            TitleBounds = titleRect, InfoBounds = infoRect, DetailBounds = detailRect,
            StatusBounds = statusRect, LockBounds = lockRect,
            HostBounds = sideHost
                ? new Rectangle(Math.Max(0, width - padding - hostWidth), (height - hostHeight) / 2, hostWidth, hostHeight)
                : hostRect,
            Height = height
        };
        observedTitle = title;
        observedSummary = detail;
        observedStatus = status;
        observedLock = LockText;
        observedStatusColor = StatusColor;
        SyncAccessibility();
        if (apply) { ApplyPresentation(cachedPresentation); }
        return height;
    }

    /// <summary>
    /// Finds the host size for the compact row, never wider than the available width and never
    /// lower than S(30), except for the two special cases at the top. A Toggle is S(44)×S(24), and
    /// a TierPicker takes the full width with its wrapped height.
    /// </summary>
    private Size CompactHostSize(int availableWidth) {
        Control host = Hosted;
        if (host == null) { return Size.Empty; }
        if (host is Toggle) { return new Size(Theme.S(44), Theme.S(24)); }
        TierPicker picker = host as TierPicker;
        if (picker != null) { return new Size(availableWidth, picker.WrappedHeightFor(availableWidth)); }
        if (host is StandbyCleanerActionHost) {
            foreach (Control child in host.Controls) {
                PillButton childAction = child as PillButton;
                if (childAction != null) {
                    // The extra S(58) is the S(14) gap plus the S(44) compact toggle, matching how
                    // PrepareComposite and ArrangeComposite place the action button and toggle.
                    return new Size(Math.Min(availableWidth, childAction.Width + Theme.S(58)),
                        Math.Max(childAction.Height, Theme.S(24)));
                }
            }
        }
        int width = intrinsicHostWidth > 0 ? intrinsicHostWidth : host.Width;
        int height = intrinsicHostHeight > 0 ? intrinsicHostHeight : host.Height;
        PillButton action = host as PillButton;
        if (action != null) {
            int labelWidth = TextRenderer.MeasureText(action.Text, action.Font, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
            // A pill button widens to its label plus S(24), so its text is not clipped.
            width = Math.Max(width, labelWidth + Theme.S(24));
        }
        return new Size(Math.Min(availableWidth, Math.Max(1, width)), Math.Max(height, Theme.S(30)));
    }

    /// <summary>
    /// Publishes a computed layout. Child bounds are assigned only when they differ, and because
    /// this runs under the arranging flag, the host's SizeChanged handler ignores the change.
    /// </summary>
    private void ApplyPresentation(Presentation value) {
        IconBounds = value.IconBounds; TitleBounds = value.TitleBounds; StatusBounds = value.StatusBounds;
        LockBounds = value.LockBounds; DetailBounds = value.DetailBounds; InfoBounds = value.InfoBounds;
        if (information.Bounds != value.InfoBounds) { information.Bounds = value.InfoBounds; }
        information.Bg = Theme.Card;
        if (Hosted != null) {
            Toggle toggle = Hosted as Toggle;
            if (toggle != null) { toggle.Compact = value.CompactRow; }
            // Keeps the hosted control ahead of the information button (TabIndex 1) in tab order.
            if (Hosted.TabIndex != 0) { Hosted.TabIndex = 0; }
            if (resetHostCursor) { Cursor = Cursors.Default; resetHostCursor = false; }
            TierPicker picker = Hosted as TierPicker;
            // Pickers wrap their choices only in the compact row, which is why CompactHostSize
            // asks for the wrapped height there.
            if (picker != null) { picker.PlainSegments = false; picker.WrapChoices = value.CompactRow; }
            FxControl fx = Hosted as FxControl;
            if (fx != null) { fx.Bg = Theme.Card; }
            if (Hosted.Bounds != value.HostBounds) { Hosted.Bounds = value.HostBounds; }
            // Runs after the host bounds are set, because the inner toggle is right-aligned
            // against the host's new width.
            ArrangeComposite(value.CompactRow);
        }
    }

    /// <summary>
    /// Runs once when a composite host is added. It gives the inner toggle the wide S(94)×S(40)
    /// size and sizes the host to the action, an S(14) gap and the toggle. A host that lacks either
    /// child is left unchanged.
    /// </summary>
    private static void PrepareComposite(Control host) {
        if (!(host is StandbyCleanerActionHost)) { return; }
        Toggle toggle = null;
        PillButton action = null;
        foreach (Control child in host.Controls) {
            if (child is Toggle) { toggle = (Toggle)child; }
            else if (child is PillButton) { action = (PillButton)child; }
        }
        if (toggle != null && action != null) {
            toggle.PerformanceConsole = true;
            toggle.Size = new Size(Theme.S(94), Theme.S(40));
            host.Size = new Size(action.Width + Theme.S(14) + toggle.Width, Math.Max(toggle.Height, action.Height));
            action.Location = new Point(0, (host.Height - action.Height) / 2);
        }
    }

    /// <summary>
    /// Places the composite host's children for the current mode. The action is left-aligned and
    /// the toggle right-aligned, both vertically centred and clamped to non-negative positions.
    /// </summary>
    private void ArrangeComposite(bool compact) {
        if (!(Hosted is StandbyCleanerActionHost)) { return; }
        Toggle toggle = null;
        PillButton action = null;
        foreach (Control child in Hosted.Controls) {
            if (child is Toggle) { toggle = (Toggle)child; }
            else if (child is PillButton) { action = (PillButton)child; }
        }
        if (toggle == null || action == null) { return; }
        toggle.Compact = compact;
        toggle.Size = new Size(Theme.S(compact ? 44 : 94), Theme.S(compact ? 24 : 40));
        toggle.Location = new Point(Math.Max(0, Hosted.Width - toggle.Width),
            Math.Max(0, (Hosted.Height - toggle.Height) / 2));
        action.Location = new Point(0, Math.Max(0, (Hosted.Height - action.Height) / 2));
    }

    protected override void OnSizeChanged(EventArgs e) {
        base.OnSizeChanged(e);
        // Every resize lays the card out again for the new width.
        ArrangePresentation();
    }

    protected override void OnControlAdded(ControlEventArgs e) {
        base.OnControlAdded(e);
        // Detail/status buttons are children of performance cards, not their
        // one feature host. They share the host's lifetime and must not be
        // measured or treated as that host.
        if (e.Control is PerformanceInfoButton) { return; }

        // Every other added control is treated as the card's hosted control, and its current size
        // is recorded as its intrinsic size.
        PrepareComposite(e.Control);
        resetHostCursor = true;
        intrinsicHostWidth = e.Control.Width;
        intrinsicHostHeight = e.Control.Height;
        // A resize that the host makes outside layout updates the intrinsic size, lays out again
        // and notifies the owner. Resizes during arranging come from ApplyPresentation and are
        // ignored.
        e.Control.SizeChanged += delegate {
            if (!arranging) {
                intrinsicHostWidth = e.Control.Width;
                intrinsicHostHeight = e.Control.Height;
                ArrangePresentation();
                if (PresentationChanged != null) { PresentationChanged(); }
            }
        };
        Toggle visualToggle = e.Control as Toggle;
        if (visualToggle == null) { return; }
        visualToggle.PerformanceConsole = true;
        // The captured value lets a Toggle's invalidations raise PresentationStateChanged only
        // when Checked actually flips.
        bool selected = visualToggle.Checked;
        visualToggle.Invalidated += delegate {
            if (selected != visualToggle.Checked) {
                selected = visualToggle.Checked;
                if (PresentationStateChanged != null) { PresentationStateChanged(); }
            }
        };
    }

    /// <summary>
    /// Lays out at the current Width and applies the result. The finally block clears the flag even
    /// if layout throws, so later calls are not blocked for good.
    /// </summary>
    internal void ArrangePresentation() {
        if (arranging || information == null) { return; }
        arranging = true;
        try {
            LayoutPresentation(Width, true);
        } finally {
            arranging = false;
        }
    }

    // The card itself is not clickable; only its hosted controls react.
    protected override void OnMouseDown(MouseEventArgs e) { }

    protected override void OnMouseUp(MouseEventArgs e) { }

    protected override void OnPaintBackground(PaintEventArgs e) {
        DsPaint.CardBackground(e.Graphics, this, Theme.Card);
    }

    protected override void OnPaint(PaintEventArgs e) {
        // Skips painting when the card is too small to draw anything.
        if (Width < 2 || Height < 2) { return; }
        // Makes sure the bounds match the current texts before drawing. When nothing has changed
        // this is a cache hit.
        ArrangePresentation();
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        bool compact = UsesCompactRow;
        DrawFeatureIcon(graphics);
        // The font sizes here must match those used by the layout methods, or the text would not
        // fit the measured rectangles.
        TextRenderer.DrawText(graphics, ShownTitle, Theme.UI(compact ? 9f : 11f, true),
            TitleBounds, Theme.Fg, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        if (DetailBounds.Height > 0) {
            // Wraps under the same condition that the layout used to measure the summary, and
            // otherwise draws one line with an ellipsis.
            TextRenderer.DrawText(graphics, ShownSummary, Theme.UI(compact ? 8.5f : 9f, false),
                DetailBounds, Theme.Dim,
                (compact || Width < Theme.S(440)
                    ? TextFormatFlags.WordBreak
                    : TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine) |
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
        if (!StatusBounds.IsEmpty) {
            // A shown status is always drawn in a warning tone: its own colour if that is Warning
            // or Danger, otherwise Theme.Warning.
            TextRenderer.DrawText(graphics, StatusText, Theme.UI(compact ? 8f : 8.5f, false),
                StatusBounds,
                StatusColor == Theme.Warning || StatusColor == Theme.Danger ? StatusColor : Theme.Warning,
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
        if (!LockBounds.IsEmpty) {
            // The lock line stands out in Warning only when IsLocked, and otherwise uses the dim
            // colour.
            TextRenderer.DrawText(graphics, LockText, Theme.UI(compact ? 8f : 8.5f, false), LockBounds,
                IsLocked ? Theme.Warning : Theme.Dim, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// Subclasses can override this to draw a different icon into IconBounds.
    /// </summary>
    protected virtual void DrawFeatureIcon(Graphics graphics) {
        PerformanceFeatureIcons.Draw(graphics, IconBounds, IconKey, Theme.Accent);
    }

    protected override void Dispose(bool disposing) {
        // Cancels any pending tip for this card's button and releases the shared owner
        // registration once.
        if (disposing && !informationOwnerReleased) {
            informationOwnerReleased = true;
            PerformanceInformationTip.Cancel(information);
            PerformanceInformationTip.ReleaseOwner();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Snapshot of one layout: the inputs it was computed from, used as the cache key, and the
    /// resulting bounds and height.
    /// </summary>
    private sealed class Presentation {
        internal int Width, HostWidth, HostHeight, Height;
        internal float Scale;
        internal Control Host;
        internal bool FullWidthPicker, CompactRow;
        internal string Title, Detail, Status, Lock;
        internal Font TitleFont, DetailFont, LockFont;
        internal Rectangle IconBounds, TitleBounds, DetailBounds, StatusBounds, LockBounds, HostBounds, InfoBounds;
    }
}
}
