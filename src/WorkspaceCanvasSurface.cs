/*
 * Paints the shared workspace background: angled steel panels, faint guide lines and short accent
 * strokes drawn in a fixed 1600 by 1000 design space and stretched to the form's client area. Each
 * control paints only its clip but first shifts by its own offset within the form, so neighbouring
 * controls show one continuous picture. Controls that Backdrop claims are handed to it instead.
 * WorkspaceLayout holds fixed default workspace dimensions.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
internal static class WorkspaceCanvasSurface
{
  internal static void Paint(Graphics graphics, Control control, Rectangle clip) {
    // Uses the theme accent for the strokes.
    Paint(graphics, control, clip, Theme.Accent);
  }

  internal static void Paint(Graphics graphics, Control control, Rectangle clip,
                             Color accent) {
    if (Backdrop.AppliesTo(control)) {
      Backdrop.Paint(graphics, control, clip);
      return;
    }

    // The ground fills the clip even when the client area is empty and the scene is skipped.
    using (var ground = new SolidBrush(Theme.Bg)) graphics.FillRectangle(ground, clip);

    Form form = control.FindForm();
    // Without a form, the control's own size is the canvas.
    Size client = form == null ? control.ClientSize : form.ClientSize;
    if (client.Width < 1 || client.Height < 1) return;

    Point origin = Point.Empty;
    // Sums Left and Top from the control up to, not including, the form: a panel at (20,60)
    // holding a child at (10,5) gives origin (30,65).
    for (Control current = control; current != null && !(current is Form);
         current = current.Parent)
      origin.Offset(current.Left, current.Top);

    GraphicsState state = graphics.Save();
    try {
      graphics.TranslateTransform(-origin.X, -origin.Y);
      // Stretches unevenly: a 1220 by 760 client gives scales 0.7625 and 0.76, so design point
      // (445,78) lands near (339,59) in form coordinates.
      graphics.ScaleTransform(client.Width / 1600f, client.Height / 1000f);
      graphics.SmoothingMode = SmoothingMode.AntiAlias;
      DrawScene(graphics, accent);
    } finally {
      // Puts back the caller's transform and smoothing mode.
      graphics.Restore(state);
    }
  }

  private static void DrawScene(Graphics graphics, Color accent) {
    Color steel = Theme.LightMode
        ? Color.FromArgb(211, 218, 229)
        : Color.FromArgb(18, 20, 25);

    DrawPanel(graphics, steel, new PointF[] {
        new PointF(0, 78), new PointF(445, 78), new PointF(233, 290), new PointF(0, 290)
    });
    DrawPanel(graphics, steel, new PointF[] {
        new PointF(0, 304), new PointF(167, 304), new PointF(474, 611),
        new PointF(374, 611), new PointF(130, 367), new PointF(0, 367)
    });
    DrawPanel(graphics, steel, new PointF[] {
        new PointF(0, 654), new PointF(177, 654), new PointF(434, 911),
        new PointF(345, 1000), new PointF(0, 655)
    });
    DrawPanel(graphics, steel, new PointF[] {
        new PointF(1020, 78), new PointF(1207, 78), new PointF(1507, 378),
        new PointF(1414, 378)
    });
    DrawPanel(graphics, steel, new PointF[] {
        new PointF(1600, 220), new PointF(1500, 220), new PointF(1600, 320)
    });
    DrawPanel(graphics, steel, new PointF[] {
        new PointF(1600, 499), new PointF(1385, 499), new PointF(1062, 822),
        new PointF(1176, 822), new PointF(1436, 562), new PointF(1600, 562)
    });
    DrawPanel(graphics, steel, new PointF[] {
        new PointF(1600, 650), new PointF(1482, 650), new PointF(1250, 882),
        new PointF(1350, 982), new PointF(1600, 732)
    });

    // Guides are far fainter than the circuit strokes: alpha 44 or 35 against 150 or 185.
    using (Pen guide = new Pen(Col.Alpha(accent, Theme.LightMode ? 44 : 35), 0.8f)) {
      graphics.DrawLines(guide, new PointF[] {
          new PointF(0, 256), new PointF(73, 210), new PointF(111, 210),
          new PointF(240, 81)
      });
      graphics.DrawLines(guide, new PointF[] {
          new PointF(0, 402), new PointF(88, 402), new PointF(245, 559),
          new PointF(361, 559)
      });
      graphics.DrawLines(guide, new PointF[] {
          new PointF(1600, 305), new PointF(1398, 305), new PointF(1173, 80)
      });
      graphics.DrawLines(guide, new PointF[] {
          new PointF(1600, 500), new PointF(1384, 500), new PointF(1194, 690)
      });
      graphics.DrawLines(guide, new PointF[] {
          new PointF(1600, 740), new PointF(1485, 740), new PointF(1358, 867)
      });
    }
    using (Pen circuit = new Pen(Col.Alpha(accent, Theme.LightMode ? 150 : 185), 1.2f)) {
      graphics.DrawLine(circuit, 258, 257, 310, 205);
      graphics.DrawLine(circuit, 1284, 162, 1327, 205);
      graphics.DrawLine(circuit, 1353, 531, 1384, 500);
      graphics.DrawLine(circuit, 207, 680, 259, 732);
    }
  }

  private static void DrawPanel(Graphics graphics, Color steel, PointF[] points) {
    using (GraphicsPath path = new GraphicsPath()) {
      path.AddPolygon(points);

      // The gradient rectangle is in design coordinates and the same for every panel, so the
      // shading runs across panels instead of restarting in each.
      using (LinearGradientBrush fill = new LinearGradientBrush(
                 new Rectangle(0, 80, 1600, 920),
                 Col.Alpha(steel, Theme.LightMode ? 75 : 155),
                 Col.Alpha(Theme.Bg, 8),
                 48f)) graphics.FillPath(fill, path);

      using (Pen edge = new Pen(Col.Alpha(Theme.StrokeHi, Theme.LightMode ? 36 : 25),
                                0.7f)) graphics.DrawPath(edge, path);
    }
  }
}

internal sealed class WorkspaceLayout {
  internal const int DefaultWidth = 1220;
  internal const int DefaultHeight = 760;
  internal readonly int Width;
  internal readonly int Height;
  internal readonly int RailWidth;
  internal readonly int HeaderHeight;

  internal WorkspaceLayout(Size client, float scale) {
    // Every instance carries the default 1220 by 760 size, a RailWidth of 0 and a HeaderHeight of
    // 60.
    Width = DefaultWidth;
    Height = DefaultHeight;
    RailWidth = 0;
    HeaderHeight = 60;
  }
}

} // namespace PaviseApp
