using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// A row of labelled items (TierPicker, TechTabs) picked by a click, Left/Right/Home/End or the
/// accessibility default action (the next item); Pick gets only an index in range while the
/// control can take input.
/// </summary>
internal abstract class LabelStrip : FxControl {
    protected string[] labels = new string[0];
    protected int index;
    protected int hoverIndex = -1;

    protected LabelStrip() {
        TabStop = true;
        AccessibleRole = AccessibleRole.PageTabList;
    }

    protected abstract Rectangle ItemBounds(int i);
    protected abstract void Pick(int next);
    protected abstract string NextAction { get; }

    private void TryPick(int next) { if (CanInteract && next >= 0 && next < labels.Length) Pick(next); }

    private int HitTest(Point p) {
        for (int i = 0; i < labels.Length; i++) if (ItemBounds(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        int next = HitTest(e.Location);
        if (next != hoverIndex) { hoverIndex = next; Invalidate(); }
    }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hoverIndex = -1; Invalidate(); }
    protected override void OnMouseClick(MouseEventArgs e) {
        base.OnMouseClick(e);
        if (e.Button == MouseButtons.Left) { Focus(); TryPick(HitTest(e.Location)); }
    }
    protected override bool IsInputKey(Keys keyData) {
        if ((keyData & Keys.Modifiers) == 0 && DsKeys.IsHorizontalNavigation(keyData & Keys.KeyCode)) return true;
        return base.IsInputKey(keyData);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (e.Modifiers != Keys.None || !CanInteract) return;
        int next = DsKeys.NavigateHorizontal(e.KeyCode, index, labels.Length);
        if (next < 0) return;
        e.Handled = true;
        TryPick(next);
    }

    protected override AccessibleObject CreateAccessibilityInstance() { return new StripAccessibleObject(this); }

    private sealed class StripAccessibleObject : FxAccessibleObject {
        private readonly LabelStrip owner;
        internal StripAccessibleObject(LabelStrip strip) : base(strip) { owner = strip; }
        public override string Value { get { return owner.index < owner.labels.Length ? owner.labels[owner.index] : ""; } }
        public override string DefaultAction { get { return owner.NextAction; } }
        public override void DoDefaultAction() {
            if (owner.labels.Length > 0) owner.TryPick((owner.index + 1) % owner.labels.Length);
        }
    }
}

/// <summary>
/// Segmented selector (DsMetrics.Tier). Setting Index is silent; a click or Left/Right/Home/End
/// selects and calls IndexChanged. With WrapChoices the segments wrap into rows that fit the width.
/// </summary>
internal class TierPicker : LabelStrip {
    private bool strongSelection, plainSegments, wrapChoices;

    /// <summary>Called with the new index when the user picks a segment.</summary>
    public Action<int> IndexChanged;

    public TierPicker() {
        Size = new Size(Theme.S(300), Theme.S(32));
        Font = DsType.Font(DsText.Label, true);
    }

    public string[] Labels {
        get { return labels; }
        set {
            labels = value ?? new string[0];
            index = labels.Length == 0 ? 0 : Math.Max(0, Math.Min(index, labels.Length - 1));
            Invalidate();
        }
    }
    public int Index {
        get { return index; }
        set {
            int next = labels.Length == 0 ? Math.Max(0, value) : Math.Max(0, Math.Min(value, labels.Length - 1));
            if (index == next) return;
            index = next;
            Invalidate();
            if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
        }
    }
    /// <summary>The chosen segment is filled with the accent instead of tinted.</summary>
    public bool StrongSelection { get { return strongSelection; } set { strongSelection = value; Invalidate(); } }
    /// <summary>Flat rectangular segments without the techplate cuts.</summary>
    public bool PlainSegments { get { return plainSegments; } set { plainSegments = value; Invalidate(); } }
    public bool WrapChoices { get { return wrapChoices; } set { wrapChoices = value; Invalidate(); } }

    private int RowHeight { get { return Theme.S(30); } }

    private int Columns(int width) {
        int count = labels.Length;
        if (!wrapChoices || count == 0) return Math.Max(1, count);
        int longest = 0;
        foreach (string label in labels)
            longest = Math.Max(longest, TextRenderer.MeasureText(label ?? "", Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);
        int cell = longest + Theme.S(18) + Theme.S(DsMetrics.Tier.Gap);
        return Math.Max(1, Math.Min(count, (width + Theme.S(DsMetrics.Tier.Gap)) / Math.Max(1, cell)));
    }

    /// <summary>Height the segments need at <paramref name="width"/> when they wrap.</summary>
    public int WrappedHeightFor(int width) {
        int columns = Columns(width);
        int rows = Math.Max(1, (labels.Length + columns - 1) / columns);
        return rows * RowHeight + (rows - 1) * Theme.S(DsMetrics.Tier.Gap);
    }

    protected override Rectangle ItemBounds(int i) {
        int gap = Theme.S(DsMetrics.Tier.Gap);
        int columns = Columns(Width);
        int rows = Math.Max(1, (labels.Length + columns - 1) / columns);
        int row = i / columns, col = i % columns;
        int h = wrapChoices ? RowHeight : Height - 1;
        if (!wrapChoices) rows = 1;
        int w = Math.Max(1, (Width - 1 - (columns - 1) * gap) / columns);
        return new Rectangle(col * (w + gap), row * (h + gap), w, Math.Max(1, rows == 1 ? Height - 1 : h));
    }

    protected override string NextAction { get { return DsLabels.Pick("下一项", "Next"); } }

    protected override void Pick(int next) {
        bool changed = next != index;
        Index = next;
        if (changed && IndexChanged != null) IndexChanged(next);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        FillBg(g);
        if (Width < 4 || Height < 4 || labels.Length == 0) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int cut = plainSegments ? 0 : Theme.S(DsMetrics.Tier.Cut);
        for (int i = 0; i < labels.Length; i++) {
            Rectangle r = ItemBounds(i);
            bool selected = i == index;
            float h = Enabled && i == hoverIndex ? hover.Value : 0f;
            Color fill = selected
                ? (strongSelection ? Theme.Accent : Col.Lerp(Theme.Inset, Theme.Accent, Theme.LightMode ? .14f : .2f))
                : Col.Lerp(Theme.Inset, Theme.CardHover, h);
            Color stroke = selected ? Theme.Accent : Col.Lerp(Theme.Stroke, Theme.StrokeHi, h);
            using (GraphicsPath path = Theme.TechPath(r, cut)) {
                using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                using (var p = new Pen(stroke)) g.DrawPath(p, path);
            }
            Color ink = !Enabled ? Theme.Faint : selected ? (strongSelection ? Theme.OnAccent : Theme.Fg) : Theme.Dim;
            TextRenderer.DrawText(g, labels[i] ?? "", Font, r, ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (selected && WantsFocusCue)
                DsFocus.Draw(g, DsFocus.Inset(r, DsMetrics.Tier.FocusInset), strongSelection ? Theme.OnAccent : Theme.Fg, fill);
        }
        PaintBusy(g, ClientRectangle);
        if (!Enabled) DsPaint.Veil(g, ClientRectangle, Col.Alpha(EffBg, DsAlpha.VeilTier));
    }
}
}
