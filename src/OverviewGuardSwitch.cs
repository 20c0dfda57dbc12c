using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>The overview's guard switch look of Toggle: a techplate frame with a sliding block.</summary>
internal static class OverviewGuardSwitch {
    /// <summary>The frame: the control less a one-pixel margin, at most S(64) x S(30), centred.</summary>
    internal static Rectangle FrameBounds(Control control) {
        int w = Math.Max(1, Math.Min(Theme.S(64), control.Width - 2));
        int h = Math.Max(1, Math.Min(Theme.S(30), control.Height - 2));
        return new Rectangle((control.Width - w) / 2, (control.Height - h) / 2, w, h);
    }

    /// <summary><paramref name="on"/> and <paramref name="hover"/> run 0..1.</summary>
    internal static void Paint(Graphics g, Control control, float on, float hover) {
        Rectangle frame = FrameBounds(control);
        if (frame.Width < 8 || frame.Height < 8) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color fill = Col.Lerp(Col.Lerp(Theme.Inset, Theme.CardHover, hover * .5f), Col.Lerp(Theme.Inset, Theme.Accent, .22f), on);
        Color edge = Col.Lerp(Col.Lerp(Theme.Stroke, Theme.StrokeHi, hover), Theme.Accent, on);
        using (GraphicsPath path = Theme.TechPath(frame, Theme.S(6))) {
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            using (var p = new Pen(edge, DsSpace.Line(1))) g.DrawPath(p, path);
        }
        int inset = Theme.S(4);
        int block = Math.Max(1, frame.Height - inset * 2);
        int travel = Math.Max(0, frame.Width - inset * 2 - block);
        var knob = new Rectangle(frame.Left + inset + (int)Math.Round(travel * on), frame.Top + inset, block, block);
        using (GraphicsPath path = Theme.TechPath(knob, Theme.S(3)))
        using (var b = new SolidBrush(on > .5f ? Theme.Accent : DsPalette.KnobOff)) g.FillPath(b, path);
    }
}
}
