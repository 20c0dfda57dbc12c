using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp;

internal static class DsPaint
{
    /// <summary>
    /// Paint the editor scene behind a card/button, then cover its full
    /// rectangle with the component's own surface tier. Ordinary surfaces
    /// keep the opaque fill.
    /// </summary>
    internal static void CardBackground(Graphics g, Control control, Color fill)
    {
        // Backdrop cards get the scene and then a card coat over the full rectangle, and return
        // early so the plain opaque fill never hides the scene.
        if (Backdrop.AppliesTo(control))
        {
            Backdrop.Paint(g, control, control.ClientRectangle);
            using var coat = new SolidBrush(Backdrop.CardFill(control, fill));
            g.FillRectangle(coat, control.ClientRectangle);
            return;
        }
        using var brush = new SolidBrush(fill);
        g.FillRectangle(brush, control.ClientRectangle);
    }

    /// <summary>
    /// Normalise a reused rectangle before any gradient consumes it so a
    /// zero dimension never reaches the gradient brush.
    /// </summary>
    public static Rectangle GradientRect(Rectangle r)
    {
        // LinearGradientBrush throws on a zero-width or zero-height rectangle, so a 0x20 rectangle
        // becomes 1x20 here.
        if (r.Width < 1) r.Width = 1;
        if (r.Height < 1) r.Height = 1;
        return r;
    }

    /// <summary>
    /// Fill a control with its true inherited surface. Only the workspace
    /// canvas has its own surface painter; backdrop cards paint the scene;
    /// everything else gets an opaque fill.
    /// </summary>
    public static void FillBackground(Graphics g, Control control, Color fill)
    {
        // The workspace canvas is checked first and wins even when Backdrop would also apply to
        // it.
        if (Equals(control.Tag, "workspace-canvas"))
        {
            WorkspaceCanvasSurface.Paint(g, control, control.ClientRectangle);
            return;
        }
        if (Backdrop.AppliesTo(control))
        {
            Backdrop.PaintOnCard(g, control, control.ClientRectangle);
            return;
        }
        using var brush = new SolidBrush(fill);
        g.FillRectangle(brush, control.ClientRectangle);
    }

    /// <summary>Fill then stroke the techplate silhouette path.</summary>
    public static void TechFrame(Graphics g, Rectangle r, int cut, Color fill, Color stroke)
    {
        using var path = Theme.TechPath(r, cut);
        using (var b = new SolidBrush(fill)) g.FillPath(b, path);
        // An empty stroke colour means fill only, with no outline.
        if (!stroke.IsEmpty)
            using (var p = new Pen(stroke)) g.DrawPath(p, path);
    }

    /// <summary>
    /// A button's face (surface path + edges + state veils). The caller owns
    /// the path/smoothing and paints the label and focus ring afterwards.
    /// </summary>
    public static void ButtonFace(Graphics g, GraphicsPath path, Rectangle r, int cut, Size size,
                                  BtnKind kind, DsState state, Color effBg)
    {
        // h scales every hover tint below; at h = 1 the primary stops move 12% toward white.
        float h = state.HoverIfEnabled;
        int w = size.Width;
        switch (kind)
        {
            case BtnKind.Primary:
                using (var b = new LinearGradientBrush(GradientRect(r),
                    Col.Lerp(Theme.Accent,  Color.White, h * 0.12f),
                    Col.Lerp(Theme.Accent2, Color.White, h * 0.12f),
                    LinearGradientMode.Horizontal)) g.FillPath(b, path);
                // The top highlight runs at y = S(1) and stops S(1) short of the cut width, so it
                // stays clear of the right-hand cut.
                using (var top = new Pen(Col.Alpha(Color.White, 72)))
                    g.DrawLine(top, Theme.S(2), Theme.S(1), w - cut - Theme.S(1), Theme.S(1));
                break;
            case BtnKind.Danger:
                Color dt = Theme.LightMode ? Col.Lerp(Color.White, Theme.Danger, 0.05f + h * 0.05f)
                                           : Col.Lerp(DsPalette.DangerTopDark,    Theme.Danger, 0.10f + h * 0.13f);
                Color db = Theme.LightMode ? Col.Lerp(Color.White, Theme.Danger, 0.11f + h * 0.07f)
                                           : Col.Lerp(DsPalette.DangerBottomDark, Theme.Danger, 0.04f + h * 0.10f);
                using (var b = new LinearGradientBrush(GradientRect(r), dt, db, LinearGradientMode.Vertical)) g.FillPath(b, path);
                // Stroke alpha at full hover is 220 in light mode (150 + 70) and 205 in dark mode
                // (125 + 80).
                using (var stroke = new Pen(Col.Alpha(Theme.Danger, (int)(Theme.LightMode ? 150f + 70f * h : 125f + 80f * h))))
                    g.DrawPath(stroke, path);
                if (!Theme.LightMode) using (var top = new Pen(Col.Alpha(Color.White, (int)(24f + 24f * h))))
                    g.DrawLine(top, Theme.S(2), Theme.S(1), w - cut - Theme.S(1), Theme.S(1));
                // A vertical danger gutter at x = S(1), kept S(10) clear of the top and bottom
                // edges.
                using (var gutter = new Pen(Theme.Danger, DsSpace.Line(2)))
                    g.DrawLine(gutter, Theme.S(1), Theme.S(10), Theme.S(1), size.Height - Theme.S(10));
                break;
            default:
                Color ct = Col.Lerp(Theme.CardHover, Color.White, 0.015f + h * 0.035f);
                // The bottom stop darkens 6% toward black at rest and 4% at full hover.
                Color cb = Col.Lerp(Theme.Card, Color.Black, 0.06f - h * 0.02f);
                using (var b = new LinearGradientBrush(GradientRect(r), ct, cb, LinearGradientMode.Vertical)) g.FillPath(b, path);
                using (var edge = new Pen(Col.Lerp(Theme.Stroke, Theme.StrokeHi, h))) g.DrawPath(edge, path);
                using (var top = new Pen(Col.Alpha(Color.White, (int)(18f + 24f * h))))
                    g.DrawLine(top, Theme.S(2), Theme.S(1), w - cut - Theme.S(1), Theme.S(1));
                break;
        }
        // Near-zero press values skip the fill; a full press gives black at alpha PressDarken
        // (45).
        if (state.Press > 0.01f)
            using (var b = new SolidBrush(Col.Alpha(Color.Black,
                (int)(DsAlpha.PressDarken * state.Press)))) g.FillPath(b, path);
        // The disabled veil is painted last so it covers the fill, edges and press darkening.
        if (!state.Enabled) Veil(g, path, Col.Alpha(effBg, DsAlpha.VeilButton));
    }

    /// <summary>Label ink for a button at this frame.</summary>
    public static Color ButtonInk(BtnKind kind, DsState state)
    {
        float h = state.HoverIfEnabled;
        // Disabled returns before the kind switch, so every kind gets Faint ink.
        if (!state.Enabled) return Theme.Faint;
        switch (kind)
        {
            case BtnKind.Primary:
                return Theme.OnAccent;
            case BtnKind.Danger:
                // In light mode danger ink stays pure Danger whatever the hover.
                return Col.Lerp(Theme.Danger, Color.White, Theme.LightMode ? 0f : h * 0.45f);
            default:
                return Theme.LightMode ? Theme.Fg : Col.Lerp(Theme.Fg, Color.White, h * 0.2f);
        }
    }

    /// <summary>Opaque wash over already-painted content (the shell's disabled veil).</summary>
    public static void Veil(Graphics g, GraphicsPath path, Color color)
    {
        using var b = new SolidBrush(color);
        g.FillPath(b, path);
    }
    /// <summary>Opaque wash over a clipped rectangular surface.</summary>
    public static void Veil(Graphics g, Rectangle rect, Color color)
    {
        // Empty rectangles draw nothing; the path overload above has no such check.
        if (rect.Width <= 0 || rect.Height <= 0) return;
        using var b = new SolidBrush(color);
        g.FillRectangle(b, rect);
    }

    /// <summary>Width one badge chip needs for its text plus padding.</summary>
    public static int BadgeWidth(Graphics g, string text, Font font) =>
        TextRenderer.MeasureText(g, text, font).Width + Theme.S(12);

    /// <summary>
    /// A chip's antialiased face and centred label.
    /// </summary>
    public static void Badge(Graphics g, Rectangle pill, string text, Font font, bool strong)
    {
        // An empty pill draws neither face nor text.
        if (pill.Width <= 0 || pill.Height <= 0) return;
        Color fill   = strong ? Theme.Accent : Theme.Inset;
        Color border = strong ? Col.Alpha(Theme.Accent, 235) : Theme.Stroke;
        Color ink    = strong ? Theme.OnAccent : Theme.Faint;
        // Smoothing is set on the caller's Graphics and left that way after return.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        TechFrame(g, pill, Theme.S(4), fill, border);
        TextRenderer.DrawText(g, text, font, pill, ink,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    /// <summary>Up/down chevron starting at (x, cy), arms <paramref name="arm"/> px.</summary>
    public static void Chevron(Graphics g, float x, float cy, float arm, bool pointUp, Color color)
    {
        // The two outer points sit at peakY and the middle at baseY; with pointUp the middle is
        // higher on screen, giving a caret. arm 6 spans x to x + 12 and cy ± 3.
        float peakY = pointUp ? cy + arm / 2f : cy - arm / 2f;
        float baseY = pointUp ? cy - arm / 2f : cy + arm / 2f;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The stroke never goes thinner than 1.4 px, even at small scale.
        using var p = new Pen(color, Math.Max(1.4f, (float)Theme.S(1)))
        {
            StartCap = LineCap.Round, EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
        g.DrawLines(p, new[] { new PointF(x, peakY),
                               new PointF(x + arm, baseY), new PointF(x + arm * 2f, peakY) });
    }

    /// <summary>
    /// Raster ▴/▾ stroke centred on (x, y).
    /// </summary>
    public static void DropArrow(Graphics g, int x, int y, int delta, bool open, Color color)
    {
        // open (sign -1) lifts the middle point above the ends, giving ▴. delta / 2 is integer
        // division, so delta 5 offsets by 2.
        int sign = open ? -1 : 1;
        using var p = new Pen(color, DsSpace.Line(1));
        g.DrawLines(p, new[] { new Point(x - delta, y - sign * delta / 2),
                               new Point(x, y + sign * delta / 2),
                               new Point(x + delta, y - sign * delta / 2) });
    }

    /// <summary>
    /// Draw the busy phase (0→1) inset along bounds.Bottom - S(3). A dim
    /// through-track plus a brighter sweep block.
    /// </summary>
    public static void BusyRail(Graphics g, Rectangle bounds, float phase, Color accent)
    {
        int inset = Theme.S(8);   // rail ends clear of the bar's bevelled caps
        int y = bounds.Bottom - Theme.S(3);
        int x0 = bounds.Left + inset, x1 = bounds.Right - inset;
        // There is no rail when fewer than S(8) px remain between the insets, or when the bar is
        // too short for y to fall below the top.
        if (x1 - x0 < Theme.S(8) || y <= bounds.Top) return;
        float w   = DsSpace.Line(2);
        using (var dim = new Pen(Col.Alpha(accent, DsAlpha.BusyRail), w))
            g.DrawLine(dim, x0, y, x1, y);
        int span = x1 - x0;
        // The sweep block is a third of the track, but never less than S(16).
        int zone = Math.Max(Theme.S(16), span / 3);
        if (phase < 0f) phase = 0f; else if (phase > 1f) phase = 1f;
        // left is the block's left edge. With span 300 and zone 100, phase 0 puts it at x0 - 100
        // and phase 1 at x1, so the block is fully clipped at both ends and slides in from the
        // left and out at the right.
        int left = x0 - zone + (int)Math.Round(phase * (span + zone));
        int from = Math.Max(x0, left);
        int to   = Math.Min(x1, left + zone);
        if (to <= from) return;
        using var pen = new Pen(Col.Alpha(accent, DsAlpha.BusySweep), w);
        g.DrawLine(pen, from, y, to, y);
    }
}
