using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// A setting row drawn as a card (DsMetrics.Card): channel code and rail, title, description,
/// meta tag, a status line with a dot, a lock note, a value readout and one hosted control at the
/// right. A collapsible card folds to CollapsedHeight when its header is clicked.
/// </summary>
internal class SettingCard : RoundPanel {
    private string title = "", desc = "", meta = "", value = "", statusText = "", lockText = "";
    private Color statusColor = Color.Empty, valueColor = Color.Empty;
    private bool locked, collapsible, expanded = true;
    private int channel;
    private Control hosted;

    public SettingCard() {
        Radius = Theme.S(DsMetrics.Card.Radius);
        Fill = Theme.Card;
        Border = Theme.Stroke;
        BackColor = Theme.Bg;
    }

    public string Title { get { return title; } set { Set(ref title, value); } }
    public string Desc { get { return desc; } set { Set(ref desc, value); } }
    public string Meta { get { return meta; } set { Set(ref meta, value); } }
    public string Value { get { return value; } set { Set(ref this.value, value); } }
    public int Channel { get { return channel; } set { if (channel == value) return; channel = value; Invalidate(); } }

    public Control Hosted { get { return hosted; } }
    public string StatusText { get { return statusText; } }
    public Color StatusColor { get { return statusColor; } }
    public bool HasStatus { get { return statusText.Length > 0; } }
    public string LockText { get { return lockText; } }
    public bool IsLocked { get { return locked; } }

    public bool Collapsible { get { return collapsible; } set { if (collapsible == value) return; collapsible = value; Invalidate(); } }
    public int CollapsedHeight { get; set; }
    public int ExpandedHeight { get; set; }
    public bool Expanded {
        get { return expanded; }
        set {
            if (expanded == value) return;
            expanded = value;
            int h = value ? ExpandedHeight : CollapsedHeight;
            if (collapsible && h > 0) Height = h;
            Invalidate();
        }
    }

    private void Set(ref string field, string next) {
        next = next ?? "";
        if (field == next) return;
        field = next;
        Invalidate();
    }

    /// <summary>Places one control in the card; a previous one is removed (not disposed).</summary>
    public void Host(Control control) {
        if (hosted == control) return;
        if (hosted != null) Controls.Remove(hosted);
        hosted = control;
        if (control != null) {
            PlaceHost();
            Controls.Add(control);
        }
        Invalidate();
    }

    public void SetStatus(string text, Color color) {
        text = text ?? "";
        if (statusText == text && statusColor == color) return;
        statusText = text; statusColor = color;
        Invalidate();
    }

    public void SetLock(string text, bool isLocked) {
        text = text ?? "";
        if (lockText == text && locked == isLocked) return;
        lockText = text; locked = isLocked;
        Invalidate();
    }

    public void SetValue(string text, Color color) {
        valueColor = color;
        value = text ?? "";
        Invalidate();
    }

    private void PlaceHost() {
        if (hosted == null) return;
        int top = collapsible ? Theme.S(DsMetrics.Card.HostTop) : (Height - hosted.Height) / 2;
        hosted.Location = new Point(Math.Max(0, Width - Theme.S(DsMetrics.Card.HostRight) - hosted.Width), Math.Max(0, top));
    }

    protected override void OnSizeChanged(EventArgs e) {
        base.OnSizeChanged(e);
        PlaceHost();
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        int header = CollapsedHeight > 0 ? CollapsedHeight : Theme.S(48);
        if (collapsible && e.Button == MouseButtons.Left && e.Y < header) Expanded = !expanded;
    }

    /// <summary>Outside the rounded corners the parent's surface shows.</summary>
    protected override void OnPaintBackground(PaintEventArgs e) {
        Control parent = Parent;
        if (Backdrop.AppliesTo(this) || parent == null || parent.BackColor.A != 255) { base.OnPaintBackground(e); return; }
        using (var brush = new SolidBrush(parent.BackColor)) e.Graphics.FillRectangle(brush, e.ClipRectangle);
    }

    protected override void OnPaint(PaintEventArgs e) {
        // The surface follows the current theme, so a light/dark switch shows without a rebuild.
        Fill = Theme.Card;
        Border = Theme.Stroke;
        base.OnPaint(e);
        if (Width < Theme.S(60) || Height < Theme.S(24)) return;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int padLeft = Theme.S(DsMetrics.Card.PadLeft);
        int right = Width - Theme.S(DsMetrics.Card.HostRight) - (hosted != null ? hosted.Width + Theme.S(DsMetrics.Card.HostGap) : 0);
        if (collapsible) right -= Theme.S(DsMetrics.Card.ChevronWidth);

        // Channel code and the vertical rail beside the text.
        if (channel > 0)
            TextRenderer.DrawText(g, channel.ToString("00"), DsType.Mono(DsMono.Channel),
                new Rectangle(Theme.S(DsMetrics.Card.CodeX), Theme.S(DsMetrics.Card.CodeY), Theme.S(DsMetrics.Card.CodeW), Theme.S(DsMetrics.Card.CodeH)),
                Theme.Faint, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        using (var rail = new Pen(Col.Alpha(Theme.Accent, locked ? 60 : 140), DsSpace.Line(1)))
            g.DrawLine(rail, Theme.S(DsMetrics.Card.RailX), Theme.S(DsMetrics.Card.RailInset), Theme.S(DsMetrics.Card.RailX), Height - Theme.S(DsMetrics.Card.RailInset));

        // Value readout (right-aligned) narrows the title.
        if (value.Length > 0) {
            Font vf = DsType.Font(DsText.Title, true);
            int vw = TextRenderer.MeasureText(value, vf).Width + Theme.S(DsMetrics.Card.ValuePad);
            TextRenderer.DrawText(g, value, vf, new Rectangle(right - vw, Theme.S(DsMetrics.Card.TitleTop), vw, Theme.S(DsMetrics.Card.TitleHeight)),
                valueColor.IsEmpty ? Theme.Accent : valueColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            right -= vw;
        }

        int y = Theme.S(statusText.Length > 0 ? DsMetrics.Card.TitleTopWithStatus : DsMetrics.Card.TitleTop);
        int width = Math.Max(1, right - padLeft);
        TextRenderer.DrawText(g, title, DsType.Font(DsText.Title, true), new Rectangle(padLeft, y, width, Theme.S(DsMetrics.Card.TitleHeight)),
            Enabled ? Theme.Fg : Theme.Faint, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        y += Theme.S(DsMetrics.Card.TitleHeight);

        if (statusText.Length > 0) {
            int dot = Theme.S(DsMetrics.Card.StatusDot);
            using (var b = new SolidBrush(statusColor.IsEmpty ? Theme.Dim : statusColor))
                g.FillEllipse(b, padLeft, y + Theme.S(DsMetrics.Card.StatusDotTop), dot, dot);
            int sx = padLeft + dot + Theme.S(DsMetrics.Card.StatusGap);
            TextRenderer.DrawText(g, statusText, DsType.Font(DsText.Status), new Rectangle(sx, y, Math.Max(1, right - sx), Theme.S(DsMetrics.Card.StatusLine)),
                statusColor.IsEmpty ? Theme.Dim : statusColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            y += Theme.S(DsMetrics.Card.StatusLine);
        }

        bool showBody = !collapsible || expanded;
        int bottom = Height - Theme.S(DsMetrics.Card.DescBottom) - (meta.Length > 0 ? Theme.S(DsMetrics.Card.MetaHeight) : 0);
        if (showBody && desc.Length > 0 && bottom - y - Theme.S(DsMetrics.Card.DescTop) >= DsType.LineHeight(DsText.Description)) {
            y += Theme.S(DsMetrics.Card.DescTop);
            TextRenderer.DrawText(g, desc, DsType.Font(DsText.Description), new Rectangle(padLeft, y, width, Math.Max(1, bottom - y)),
                Theme.Dim, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
        if (lockText.Length > 0) {
            Font lf = DsType.Mono(DsMono.Badge);
            int lw = DsPaint.BadgeWidth(g, lockText, lf);
            int lx = Math.Max(padLeft, right - lw - Theme.S(DsMetrics.Card.BadgeRightMargin));
            DsPaint.Badge(g, new Rectangle(lx, Theme.S(DsMetrics.Card.TitleTop) + Theme.S(2), lw, Theme.S(DsMetrics.Badge.Height)), lockText, lf, locked);
        }
        if (showBody && meta.Length > 0)
            TextRenderer.DrawText(g, meta, DsType.MonoFor(DsMono.Meta, meta),
                new Rectangle(padLeft, Height - Theme.S(DsMetrics.Card.MetaBottom), width, Theme.S(DsMetrics.Card.MetaHeight)),
                Theme.Faint, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (collapsible)
            DsPaint.Chevron(g, Width - Theme.S(DsMetrics.Card.HostRight) - Theme.S(DsMetrics.Card.ChevronArm) * 2,
                Theme.S(DsMetrics.Card.ChevronTop), Theme.S(DsMetrics.Card.ChevronArm), expanded, Theme.Dim);
        if (!Enabled) DsPaint.Veil(g, ClientRectangle, Col.Alpha(Theme.Card, DsAlpha.VeilTier));
    }
}
}
