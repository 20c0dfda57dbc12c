using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// Link tile (DsMetrics.Link): a glyph socket, a small code line over the title (Text), and an
/// arrow mark, "↗" for an External link or "→" for a page inside the app. Attention makes the
/// frame glow in the accent; Dot shows a notice dot; Tint replaces the accent.
/// </summary>
internal class RogLinkButton : FxControl {
    private readonly string code;
    private string glyph;
    private bool external = true, attention, dot;
    private Color tint = Color.Empty;

    public RogLinkButton(string title, string code, string glyph) {
        Text = title ?? "";
        this.code = code ?? "";
        this.glyph = glyph ?? "";
        Size = new Size(Theme.S(220), Theme.S(48));
        TabStop = true;
        ClickOnActivationKeys = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.Link;
        AccessibleName = Text;
    }

    public bool External { get { return external; } set { external = value; Invalidate(); } }
    public bool Attention { get { return attention; } set { attention = value; Invalidate(); } }
    public bool Dot { get { return dot; } set { dot = value; Invalidate(); } }
    public Color Tint { get { return tint; } set { tint = value; Invalidate(); } }

    private Color Ink { get { return tint.IsEmpty ? Theme.Accent : tint; } }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnClick(EventArgs e) { if (CanInteract) base.OnClick(e); }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        FillBg(g);
        if (Width < Theme.S(40) || Height < Theme.S(20)) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        DsState st = State;
        float h = st.HoverIfEnabled;
        Color ink = Enabled ? Ink : Theme.Faint;
        var frame = new Rectangle(0, Theme.S(DsMetrics.Link.FrameTop), Width - 1, Math.Max(1, Height - Theme.S(DsMetrics.Link.FrameBottomInset)));
        using (GraphicsPath path = Theme.TechPath(frame, Theme.S(DsMetrics.Link.Cut))) {
            Color fill = Col.Lerp(Theme.Inset, Theme.CardHover, h);
            if (attention && Enabled) fill = Col.Lerp(fill, ink, .10f + h * .06f);
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            if (st.Press > 0.01f) using (var b = new SolidBrush(Col.Alpha(Color.Black, (int)(DsAlpha.PressDarken * st.Press)))) g.FillPath(b, path);
            using (var p = new Pen(attention && Enabled ? Col.Alpha(ink, 170 + (int)(60 * h)) : Col.Lerp(Theme.Stroke, ink, h * .7f))) g.DrawPath(p, path);
            // The accent blade along the top edge grows with hover.
            int reach = Theme.S(DsMetrics.Link.BladeReach) + (int)(h * Theme.S(DsMetrics.Link.BladeTail));
            using (var blade = new Pen(ink, DsSpace.Line(2)))
                g.DrawLine(blade, frame.Left + Theme.S(DsMetrics.Link.BladeShift), frame.Top + 1, Math.Min(frame.Right - Theme.S(DsMetrics.Link.Cut), frame.Left + reach), frame.Top + 1);
            PaintBusy(g, frame, path);
        }
        // Glyph socket.
        int socket = Theme.S(DsMetrics.Link.Socket);
        var sr = new Rectangle(Theme.S(DsMetrics.Link.SocketX), frame.Top + (frame.Height - socket) / 2, socket, socket);
        DsPaint.TechFrame(g, sr, Theme.S(DsMetrics.Link.SocketCut), Col.Alpha(ink, Enabled ? 36 + (int)(30 * h) : 20), Col.Alpha(ink, 140));
        int gs = Theme.S(DsMetrics.Link.Glyph);
        if (glyph.Length > 0)
            Glyphs.Draw(g, glyph, new Rectangle(sr.Left + (socket - gs) / 2, sr.Top + (socket - gs) / 2, gs, gs), ink);
        // Code and title.
        int tx = Theme.S(DsMetrics.Link.TextX);
        int tw = Math.Max(1, Width - tx - Theme.S(DsMetrics.Link.RightPad));
        Color fg = Enabled ? Theme.Fg : Theme.Faint;
        const TextFormatFlags line = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter;
        if (code.Length > 0) {
            TextRenderer.DrawText(g, code, DsType.MonoFor(DsMono.Code, code), new Rectangle(tx, frame.Top + Theme.S(DsMetrics.Link.CodeY), tw, Theme.S(DsMetrics.Link.CodeH)), Theme.Faint, line);
            TextRenderer.DrawText(g, Text, DsType.Font(DsText.Body, true), new Rectangle(tx, frame.Top + Theme.S(DsMetrics.Link.TitleY), tw, Theme.S(DsMetrics.Link.TitleH)), fg, line);
        } else {
            TextRenderer.DrawText(g, Text, DsType.Font(DsText.Body, true), new Rectangle(tx, frame.Top, tw, frame.Height), fg, line);
        }
        // Direction mark: ↗ external, → forward.
        int side = Theme.S(DsMetrics.Link.MarkSide);
        int mx = Width - Theme.S(external ? DsMetrics.Link.ExternalX : DsMetrics.Link.ForwardX) + (int)(h * Theme.S(DsMetrics.Link.Notch));
        int my = frame.Top + frame.Height / 2;
        using (var pen = new Pen(ink, DsSpace.Line(1)) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
            if (external) {
                g.DrawLine(pen, mx, my + side / 2, mx + side, my - side / 2);
                g.DrawLines(pen, new[] { new Point(mx + side / 3, my - side / 2), new Point(mx + side, my - side / 2), new Point(mx + side, my + side / 6) });
            } else {
                g.DrawLine(pen, mx, my, mx + side, my);
                g.DrawLines(pen, new[] { new Point(mx + side / 2, my - side / 2), new Point(mx + side, my), new Point(mx + side / 2, my + side / 2) });
            }
        }
        if (dot) {
            int d = Theme.S(DsMetrics.Link.DotSize);
            var dr = new Rectangle(Width - Theme.S(DsMetrics.Link.DotRight), frame.Top + Theme.S(DsMetrics.Link.DotTop) - d / 2, d, d);
            using (var ring = new SolidBrush(EffBg)) g.FillEllipse(ring, Rectangle.Inflate(dr, Theme.S(DsMetrics.Link.DotRing) / 2, Theme.S(DsMetrics.Link.DotRing) / 2));
            using (var b = new SolidBrush(Enabled ? DsPalette.Alert : Theme.Faint)) g.FillEllipse(b, dr);
        }
        if (!Enabled) DsPaint.Veil(g, ClientRectangle, Col.Alpha(EffBg, DsAlpha.VeilTier));
        if (WantsFocusCue) DsFocus.Draw(g, DsFocus.Inset(frame, DsMetrics.Link.FocusInset), Theme.Fg, EffBg);
    }
}
}
