using System.Drawing;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>Surfaces of the core-scheduling workspace.</summary>
internal static class CoreWorkspaceSurface {
    /// <summary>The workspace slice behind the control, then a card frame with an accent corner.</summary>
    internal static void PaintCoreFrame(Graphics g, Rectangle bounds, Control control) {
        WorkspaceCanvasSurface.Paint(g, control, bounds);
        if (bounds.Width < 4 || bounds.Height < 4) return;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var frame = new Rectangle(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
        DsPaint.TechFrame(g, frame, Theme.S(12), Backdrop.CardFill(control, Theme.Card), Theme.Stroke);
        using (var accent = new Pen(Theme.Accent, DsSpace.Line(2)))
            g.DrawLine(accent, frame.Left + Theme.S(12), frame.Top + 1, frame.Left + Theme.S(58), frame.Top + 1);
    }
}
}
