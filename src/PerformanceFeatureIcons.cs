using System.Drawing;
using System.Drawing.Drawing2D;

namespace PaviseApp {
/// <summary>
/// Icons of the performance feature cards. Keys of GameTuningIcons and Glyphs draw those icons;
/// any other key (or none) draws the generic feature mark, a techplate with a centre bar.
/// </summary>
internal static class PerformanceFeatureIcons {
    internal static void Draw(Graphics g, Rectangle bounds, string key, Color color) {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        switch (key ?? "") {
            case "core": case "ace": case "family": case "rebar": case "fullscreen": case "threads":
                GameTuningIcons.Draw(g, bounds, key, color); return;
            case "game": case "tiles": case "gamepad": case "lol": case "shield": case "acshield": case "white":
            case "log": case "chart": case "pulse": case "settings": case "gear": case "gpu": case "chip":
            case "info": case "search": case "power": case "sun": case "moon": case "heart": case "globe":
                Glyphs.Draw(g, key, bounds, color); return;
        }
        SmoothingMode previous = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = Rectangle.Inflate(bounds, -bounds.Width / 8, -bounds.Height / 8);
        using (GraphicsPath path = Theme.TechPath(r, r.Width / 4))
        using (var pen = new Pen(color, DsSpace.Line(2))) {
            g.DrawPath(pen, path);
            g.DrawLine(pen, r.Left + r.Width / 4, r.Top + r.Height / 2, r.Right - r.Width / 4, r.Top + r.Height / 2);
        }
        g.SmoothingMode = previous;
    }
}
}
