using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// Themed dialog button (a real Button, so DialogResult, AcceptButton and CancelButton work): a
/// techplate face, accent-filled when primary; "×" draws a close cross.
/// </summary>
internal sealed class LibraryDialogButton : Button {
    private readonly bool primary;
    private bool hover;

    internal LibraryDialogButton(string text, bool primary = false) {
        this.primary = primary;
        Text = text ?? "";
        Font = Theme.UI(9f, true);
        AccessibleName = Text;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        Size = new Size(Theme.S(108), Theme.S(DsMetrics.Dialog.ButtonHeight));
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    private bool IsCross { get { return Text == "×"; } }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
    protected override void OnEnter(EventArgs e) { base.OnEnter(e); Invalidate(); }
    protected override void OnLeave(EventArgs e) { base.OnLeave(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(SurfaceColor); }

    private Color SurfaceColor { get { return Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Card; } }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(SurfaceColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle outer = new Rectangle(0, 0, Width - 1, Height - 1);
        if (IsCross) {
            if (hover && Enabled) Theme.FillRound(g, outer, Theme.S(6), Theme.CardHover);
            int d = Math.Max(2, Math.Min(Width, Height) / 2 - Theme.S(8));
            int cx = Width / 2, cy = Height / 2;
            using (var pen = new Pen(!Enabled ? Theme.Faint : Focused || hover ? Theme.Fg : Theme.Dim, DsSpace.Line(1))) {
                g.DrawLine(pen, cx - d, cy - d, cx + d, cy + d);
                g.DrawLine(pen, cx + d, cy - d, cx - d, cy + d);
            }
        } else {
            Color back = !Enabled ? Theme.Inset : primary ? (hover ? Col.Lerp(Theme.Accent, Color.White, .1f) : Theme.Accent) : hover ? Theme.CardHover : Theme.Inset;
            Color ink = !Enabled ? Theme.Faint : primary ? Theme.OnAccent : Theme.Fg;
            using (GraphicsPath path = Theme.TechPath(outer, Theme.S(8)))
            using (var fill = new SolidBrush(back))
            using (var stroke = new Pen(Enabled && primary ? Theme.Accent : Theme.StrokeHi)) {
                g.FillPath(fill, path);
                g.DrawPath(stroke, path);
            }
            TextRenderer.DrawText(g, Text, Font, outer, ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(outer, -Theme.S(4), -Theme.S(4)), primary ? Theme.OnAccent : Theme.Fg, SurfaceColor);
    }
}
}
