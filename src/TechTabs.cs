using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// Numbered tab strip (DsMetrics.Tabs). Each tab is TabWidth wide; a hot tab carries a dot; the
/// hint of the chosen tab is drawn after the tabs when there is room. Tabs that do not fit scroll,
/// and SnapToSelection scrolls the chosen one into view.
/// </summary>
internal class TechTabs : LabelStrip {
    private string[] hints = new string[0];
    private bool[] hot = new bool[0];
    private int offset;

    public event Action<int> IndexChanged;

    public TechTabs() {
        Size = new Size(Theme.S(500), Theme.S(40));
    }

    /// <summary>Sets the tab texts; <paramref name="tabHints"/> may be null or shorter.</summary>
    public void SetTabs(string[] tabLabels, string[] tabHints) {
        labels = tabLabels ?? new string[0];
        hints = tabHints ?? new string[0];
        if (hot.Length != labels.Length) Array.Resize(ref hot, labels.Length);
        index = labels.Length == 0 ? 0 : Math.Max(0, Math.Min(index, labels.Length - 1));
        SnapToSelection();
        Invalidate();
    }

    public void SetHot(bool[] flags) {
        hot = new bool[labels.Length];
        if (flags != null) Array.Copy(flags, hot, Math.Min(flags.Length, hot.Length));
        Invalidate();
    }

    /// <summary>
    /// The chosen tab. Like TabControl.SelectedIndex, a change raises IndexChanged whether it comes
    /// from the user or from code (PageViewPosition.Restore relies on the page following it).
    /// </summary>
    public int Index {
        get { return index; }
        set {
            int next = labels.Length == 0 ? 0 : Math.Max(0, Math.Min(value, labels.Length - 1));
            if (next == index) return;
            index = next;
            Invalidate();
            if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.Selection, -1);
            Action<int> handler = IndexChanged;
            if (handler != null) handler(next);
        }
    }

    private int TabWidth { get { return Theme.S(DsMetrics.Tabs.TabWidth); } }
    private int Gap { get { return Theme.S(DsMetrics.Tabs.Gap); } }

    protected override Rectangle ItemBounds(int i) {
        int top = Theme.S(DsMetrics.Tabs.Top);
        return new Rectangle(i * (TabWidth + Gap) - offset, top, TabWidth, Math.Max(1, Height - top - Theme.S(DsMetrics.Tabs.BottomPad)));
    }

    /// <summary>Scrolls so the chosen tab is fully visible.</summary>
    public void SnapToSelection() {
        int total = labels.Length * (TabWidth + Gap) - Gap;
        int left = index * (TabWidth + Gap);
        if (left < offset) offset = left;
        else if (left + TabWidth > offset + Width) offset = left + TabWidth - Width;
        offset = Math.Max(0, Math.Min(offset, Math.Max(0, total - Width)));
        Invalidate();
    }

    protected override void Pick(int next) {
        Index = next;
        SnapToSelection();
    }
    protected override string NextAction { get { return DsLabels.Pick("下一页", "Next tab"); } }

    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); SnapToSelection(); }
    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        int total = labels.Length * (TabWidth + Gap) - Gap;
        if (total <= Width) return;
        offset = Math.Max(0, Math.Min(total - Width, offset - Math.Sign(e.Delta) * (TabWidth + Gap)));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        FillBg(g);
        if (Width < 4 || Height < 4) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int cut = Theme.S(DsMetrics.Tabs.Cut);
        Font label = DsType.Font(DsText.Label, true);
        Font number = DsType.Mono(DsMono.TabNumber);
        int lastRight = 0;
        for (int i = 0; i < labels.Length; i++) {
            Rectangle r = ItemBounds(i);
            if (r.Right < 0 || r.Left > Width) continue;
            bool selected = i == index;
            float h = Enabled && i == hoverIndex ? hover.Value : 0f;
            Color fill = selected ? Col.Lerp(Theme.Card, Theme.Accent, Theme.LightMode ? .12f : .18f) : Col.Lerp(Theme.Inset, Theme.CardHover, h);
            using (GraphicsPath path = Theme.TechPath(r, cut)) {
                using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                using (var p = new Pen(selected ? Theme.Accent : Col.Lerp(Theme.Stroke, Theme.StrokeHi, h))) g.DrawPath(p, path);
            }
            string code = (i + 1).ToString("00");
            int x = r.Left + Theme.S(DsMetrics.Tabs.TextLeft);
            int nw = TextRenderer.MeasureText(code, number, Size.Empty, TextFormatFlags.NoPadding).Width;
            TextRenderer.DrawText(g, code, number, new Rectangle(x, r.Top, nw, r.Height), selected ? Theme.Accent : Theme.Faint,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            x += nw + Theme.S(DsMetrics.Tabs.NumberGap);
            TextRenderer.DrawText(g, labels[i] ?? "", label, new Rectangle(x, r.Top, Math.Max(1, r.Right - Theme.S(DsMetrics.Tabs.RightPad) - x), r.Height),
                !Enabled ? Theme.Faint : selected ? Theme.Fg : Theme.Dim,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (i < hot.Length && hot[i]) {
                int d = Theme.S(DsMetrics.Tabs.HotDot);
                using (var b = new SolidBrush(Theme.Accent))
                    g.FillEllipse(b, r.Left + Theme.S(DsMetrics.Tabs.HotDotX), r.Top + Theme.S(DsMetrics.Tabs.HotDotY), d, d);
            }
            if (selected && WantsFocusCue) DsFocus.Draw(g, DsFocus.Inset(r, DsMetrics.Tabs.FocusInset), Theme.Fg, fill);
            lastRight = Math.Max(lastRight, r.Right);
        }
        string hint = index < hints.Length ? hints[index] ?? "" : "";
        int hx = lastRight + Theme.S(DsMetrics.Tabs.HintGap);
        int hw = Width - hx - Theme.S(DsMetrics.Tabs.HintRightPad);
        if (hint.Length > 0 && hw >= Theme.S(DsMetrics.Tabs.HintMinWidth))
            TextRenderer.DrawText(g, hint, DsType.Font(DsText.Hint), new Rectangle(hx, 0, hw, Height), Theme.Faint,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        PaintBusy(g, ClientRectangle);
        if (!Enabled) DsPaint.Veil(g, ClientRectangle, Col.Alpha(EffBg, DsAlpha.VeilTier));
    }
}
}
