/*
 * Draws small line icons named by key into a rectangle, using a 24-by-24 design grid scaled to the
 * bounds. The key "core" is handed to Glyphs.Draw; every other key is drawn here with one rounded,
 * antialiased pen, and an unknown key draws nothing.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PaviseApp {
	internal static class GameTuningIcons {
		internal static void Draw(Graphics g, Rectangle bounds, string key, Color color) {
			if (key == "core") { Glyphs.Draw(g, "chip", bounds, color); return; }
			// Saving here and restoring in finally returns the caller's transform and smoothing
			// mode even if drawing throws.
			var state = g.Save();
			try {
				g.TranslateTransform(bounds.X, bounds.Y);
				// For 48-by-48 bounds at (10,10) the factor is 2, so grid point (12,2) lands at
				// (34,14).
				g.ScaleTransform(bounds.Width / 24f, bounds.Height / 24f);
				g.SmoothingMode = SmoothingMode.AntiAlias;
				// The width is in grid units and scales too: 1.55 becomes 3.1 pixels at 48-by-48.
				using (var pen = new Pen(color, 1.55f)) {
					pen.EndCap = pen.StartCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
					switch (key) {
						case "ace":
							g.DrawLines(pen, new[] { new PointF(12,2), new PointF(20,5), new PointF(20,11), new PointF(12,22), new PointF(4,11), new PointF(4,5) });
							// DrawLines leaves the outline open, so the first line here closes it
							// from (4,5) back to the top point (12,2).
							g.DrawLine(pen,4,5,12,2); g.DrawLine(pen,12,7,12,15); g.DrawLines(pen,new[] { new PointF(9,12), new PointF(12,15), new PointF(15,12) });
							break;
						case "family":
							g.DrawRectangle(pen,9,2,6,5);
							g.DrawLines(pen,new[] { new PointF(12,7), new PointF(12,11), new PointF(4,11), new PointF(4,15) });
							g.DrawLines(pen,new[] { new PointF(12,11), new PointF(20,11), new PointF(20,15) });
							g.DrawRectangle(pen,1,15,6,5); g.DrawRectangle(pen,17,15,6,5); g.DrawLine(pen,10,18,14,18);
							break;
						case "rebar":
							g.DrawRectangle(pen,2,3,20,10); g.DrawRectangle(pen,5,6,4,4); g.DrawRectangle(pen,15,6,4,4);
							g.DrawLine(pen,4,19,20,19);
							g.DrawLines(pen,new[] { new PointF(7,16), new PointF(4,19), new PointF(7,22) });
							g.DrawLines(pen,new[] { new PointF(17,16), new PointF(20,19), new PointF(17,22) });
							break;
						case "fullscreen":
							g.DrawRectangle(pen,2,3,20,18); g.DrawLine(pen,2,7,22,7);
							g.DrawLines(pen,new[] { new PointF(6,15), new PointF(6,11), new PointF(10,11) });
							g.DrawLines(pen,new[] { new PointF(14,17), new PointF(18,17), new PointF(18,13) });
							g.DrawLine(pen,10,17,14,11);
							break;
						case "threads":
							g.DrawEllipse(pen,1,3,3,3); g.DrawEllipse(pen,1f,10.5f,3f,3f); g.DrawEllipse(pen,1,18,3,3);
							g.DrawLines(pen,new[] { new PointF(5,4.5f), new PointF(8,4.5f), new PointF(11,10) });
							g.DrawLine(pen,5,12,11,12);
							g.DrawLines(pen,new[] { new PointF(5,19.5f), new PointF(8,19.5f), new PointF(11,14) });
							g.DrawRectangle(pen,12,7,9,10); g.DrawRectangle(pen,15,10,3,4);
							g.DrawLine(pen,15,4,15,7); g.DrawLine(pen,18,4,18,7); g.DrawLine(pen,15,17,15,20); g.DrawLine(pen,18,17,18,20);
							break;
					}
				}
			} finally { g.Restore(state); }
		}
	}
}
