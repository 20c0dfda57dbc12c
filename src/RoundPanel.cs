using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// A panel drawn as a rounded frame: Fill inside, an optional Border stroke and accent edge; the
/// corners outside show BackColor, or the backdrop when UseBackdrop applies.
/// </summary>
internal class RoundPanel : Panel {
    private Color fill = Theme.Card;
    private Color border = Color.Empty;
    private int radius = Theme.S(12);
    private bool useBackdrop;
    private bool accentEdge;

    public RoundPanel() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Bg;
    }

    public Color Fill { get { return fill; } set { if (fill == value) return; fill = value; Invalidate(); } }
    /// <summary>Empty draws no outline.</summary>
    public Color Border { get { return border; } set { if (border == value) return; border = value; Invalidate(); } }
    public int Radius { get { return radius; } set { if (radius == value) return; radius = value; Invalidate(); } }
    public bool UseBackdrop { get { return useBackdrop; } set { if (useBackdrop == value) return; useBackdrop = value; Invalidate(); } }
    /// <summary>An accent bar along the left edge.</summary>
    public bool AccentEdge { get { return accentEdge; } set { if (accentEdge == value) return; accentEdge = value; Invalidate(); } }

    protected override void OnPaintBackground(PaintEventArgs e) {
        if (Backdrop.AppliesTo(this)) Backdrop.Paint(e.Graphics, this, e.ClipRectangle);
        else using (var brush = new SolidBrush(BackColor.A == 255 ? BackColor : Theme.Bg)) e.Graphics.FillRectangle(brush, e.ClipRectangle);
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (Width < 2 || Height < 2) return;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), radius)) {
            using (var brush = new SolidBrush(Backdrop.CardFill(this, fill))) g.FillPath(brush, path);
            if (accentEdge) {
                GraphicsState state = g.Save();
                g.SetClip(path, CombineMode.Intersect);
                using (var bar = new SolidBrush(Theme.Accent)) g.FillRectangle(bar, 0, radius / 2, Theme.S(3), Math.Max(1, Height - radius));
                g.Restore(state);
            }
            if (!border.IsEmpty) using (var pen = new Pen(border)) g.DrawPath(pen, path);
        }
    }
}
}
