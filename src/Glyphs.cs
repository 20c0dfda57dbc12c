/*
 * Draws small single-colour icons picked by name, mapping coordinates from a 24-unit design grid
 * into the target rectangle. Draw switches anti-aliasing on, builds one pen and one brush in the
 * requested colour, and dispatches on the name to a block of lines, arcs, polygons or paths; any
 * name not listed draws nothing. The P helper does every grid-to-pixel conversion, DrawShield is
 * shared by two icons, Crescent builds the moon outline, and Knob draws the slider handles. The
 * caller's smoothing mode is restored before Draw returns.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace PaviseApp
{
    // Stroke-outline icon set drawn on a 24-unit grid scaled to the target
    // rectangle, in a single colour.
    internal static class Glyphs
    {
        public static void Draw(Graphics g, string name, Rectangle b, Color c)
        {
            // One grid unit in pixels, taken from the width only, so the icon assumes a square
            // box; for a 48-pixel-wide rectangle u is 2 and grid point (12,12) lands at (X+24,
            // Y+24).
            float u = b.Width / 24f;
            // Saved so the caller's Graphics state can be put back after drawing.
            var prev = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Stroke is 1.9 grid units, but never thinner than 1.4 pixels; at 16 pixels wide u is
            // about 0.667, 1.9u is about 1.27, so 1.4 is used instead.
            using (Pen p = new Pen(c, Math.Max(1.4f, 1.9f * u)))
            using (SolidBrush sb = new SolidBrush(c))
            {
                // Round caps and joins keep short strokes and sharp corners soft at small sizes.
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                p.LineJoin = LineJoin.Round;
                float ox = b.X, oy = b.Y;
                PointF[] q;
                switch (name)
                {
                    case "game":
                        q = new PointF[] { P(ox, oy, u, 13, 2), P(ox, oy, u, 6, 13.5f), P(ox, oy, u, 11, 13.5f),
                            P(ox, oy, u, 10, 22), P(ox, oy, u, 17, 10.5f), P(ox, oy, u, 12, 10.5f) };
                        g.FillPolygon(sb, q);
                        break;
                    case "tiles":
                        // Four tiles in a 2x2 layout: i % 2 picks the column and i / 2 the row.
                        // Each step is 7.4 + 2.2 = 9.6 units, so the tiles span 3.5 to 20.5 and
                        // sit centred in the 24-unit grid.
                        float ts = 7.4f * u, gap = 2.2f * u;
                        for (int i = 0; i < 4; i++)
                        {
                            float px = ox + 3.5f * u + (i % 2) * (ts + gap);
                            float py = oy + 3.5f * u + (i / 2) * (ts + gap);
                            // The tile rectangle is rounded to whole pixels and the corner radius
                            // truncated to an int, because Theme.Rounded takes integer values
                            // here.
                            using (GraphicsPath tp = Theme.Rounded(Rectangle.Round(new RectangleF(px, py, ts, ts)), (int)(2f * u)))
                                g.DrawPath(p, tp);
                        }
                        break;
                    case "gamepad":
                        RectangleF gpRect = new RectangleF(ox + 2.8f * u, oy + 7.2f * u, 18.4f * u, 9.6f * u);
                        using (GraphicsPath gp = Theme.Rounded(Rectangle.Round(gpRect), (int)(4.4f * u)))
                        g.DrawPath(p, gp);
                        // The cross uses a slightly thinner pen than the outline, with the same
                        // 1.2-pixel floor pattern.
                        using (Pen w = new Pen(c, Math.Max(1.2f, 1.6f * u)))
                        { w.StartCap = LineCap.Round; w.EndCap = LineCap.Round;
                            g.DrawLine(w, P(ox, oy, u, 6.4f, 12), P(ox, oy, u, 10.2f, 12));
                            g.DrawLine(w, P(ox, oy, u, 8.3f, 10.1f), P(ox, oy, u, 8.3f, 13.9f)); }
                        g.FillEllipse(sb, ox + 14.4f * u, oy + 9.6f * u, 2.5f * u, 2.5f * u);
                        g.FillEllipse(sb, ox + 16.9f * u, oy + 12f * u, 2.5f * u, 2.5f * u);
                        break;
                    case "lol":
                        using (Pen lp = new Pen(c, Math.Max(1.2f, 1.45f * u)))
                        g.DrawArc(lp, ox + 3.5f * u, oy + 3.5f * u, 17f * u, 17f * u, -68f, 272f);
                        PointF[] bolt = new PointF[] {
                            P(ox, oy, u, 10.5f, 2.5f), P(ox, oy, u, 14.5f, 2.5f), P(ox, oy, u, 13.4f, 16.8f),
                            P(ox, oy, u, 19.4f, 16.8f), P(ox, oy, u, 17.5f, 21.2f), P(ox, oy, u, 8.8f, 21.2f) };
                        g.FillPolygon(sb, bolt);
                        break;
                    case "shield":
                        // Plain outline only; the next case reuses the same outline and adds two
                        // bars inside it.
                        DrawShield(g, p, ox, oy, u);
                        break;
                    case "acshield":
                        DrawShield(g, p, ox, oy, u);
                        using (Pen pp = new Pen(c, Math.Max(1.2f, 1.6f * u)))
                        {
                            pp.StartCap = LineCap.Round; pp.EndCap = LineCap.Round;
                            // Two vertical bars at x 10.2 and 13.8, placed symmetrically about the
                            // centre line x = 12.
                            g.DrawLine(pp, P(ox, oy, u, 10.2f, 8.2f), P(ox, oy, u, 10.2f, 13.2f));
                            g.DrawLine(pp, P(ox, oy, u, 13.8f, 8.2f), P(ox, oy, u, 13.8f, 13.2f));
                        }
                        break;
                    case "white":
                        RectangleF whiteRect = new RectangleF(ox + 3.5f * u, oy + 3.5f * u, 17f * u, 17f * u);
                        using (GraphicsPath path = Theme.Rounded(Rectangle.Round(whiteRect), (int)(4f * u)))
                        g.DrawPath(p, path);
                        g.DrawLines(p, new PointF[] { P(ox, oy, u, 8.5f, 12), P(ox, oy, u, 11, 15), P(ox, oy, u, 16, 8.5f) });
                        break;
                    case "log":
                        // Uses the float-coordinate overload, so each grid point is converted
                        // twice, once for X and once for Y; the result is identical either way.
                        g.DrawLine(p, P(ox, oy, u, 5, 7).X, P(ox, oy, u, 5, 7).Y, P(ox, oy, u, 19, 7).X, P(ox, oy, u, 19, 7).Y);
                        g.DrawLine(p, P(ox, oy, u, 5, 12).X, P(ox, oy, u, 5, 12).Y, P(ox, oy, u, 19, 12).X, P(ox, oy, u, 19, 12).Y);
                        g.DrawLine(p, P(ox, oy, u, 5, 17).X, P(ox, oy, u, 5, 17).Y, P(ox, oy, u, 14, 17).X, P(ox, oy, u, 14, 17).Y);
                        break;
                    case "chart":
                        g.DrawLine(p, P(ox, oy, u, 4, 19), P(ox, oy, u, 4, 5));
                        g.DrawLine(p, P(ox, oy, u, 4, 19), P(ox, oy, u, 20, 19));
                        g.DrawLines(p, new PointF[] { P(ox, oy, u, 6, 15), P(ox, oy, u, 10, 11), P(ox, oy, u, 13, 13), P(ox, oy, u, 19, 6) });
                        break;
                    case "pulse":
                        g.DrawLines(p, new PointF[] { P(ox, oy, u, 3, 14), P(ox, oy, u, 7, 14), P(ox, oy, u, 9, 6),
                            P(ox, oy, u, 12, 19), P(ox, oy, u, 15, 14), P(ox, oy, u, 21, 14) });
                        break;
                    case "settings":
                        g.DrawLine(p, P(ox, oy, u, 4, 8).X, P(ox, oy, u, 4, 8).Y, P(ox, oy, u, 20, 8).X, P(ox, oy, u, 20, 8).Y);
                        g.DrawLine(p, P(ox, oy, u, 4, 16).X, P(ox, oy, u, 4, 16).Y, P(ox, oy, u, 20, 16).X, P(ox, oy, u, 20, 16).Y);
                        // The knobs are drawn after the lines, so each knob's filled disc covers
                        // the part of the line beneath it.
                        Knob(g, sb, c, P(ox, oy, u, 9, 8), 2.6f * u);
                        Knob(g, sb, c, P(ox, oy, u, 15, 16), 2.6f * u);
                        break;
                    case "gear":
                        g.DrawEllipse(p, ox + 5.5f * u, oy + 5.5f * u, 13f * u, 13f * u);
                        g.DrawEllipse(p, ox + 9.5f * u, oy + 9.5f * u, 5f * u, 5f * u);
                        // Eight ticks at 45-degree steps run from radius 8 to radius 10 units.
                        // This puts them just outside the outer ring, whose radius is 6.5 units.
                        for (int i = 0; i < 8; i++)
                        {
                            double a = i * Math.PI / 4.0;
                            float cx1 = ox + (12 + (float)Math.Cos(a) * 8) * u, cy1 = oy + (12 + (float)Math.Sin(a) * 8) * u;
                            float cx2 = ox + (12 + (float)Math.Cos(a) * 10) * u, cy2 = oy + (12 + (float)Math.Sin(a) * 10) * u;
                            g.DrawLine(p, cx1, cy1, cx2, cy2);
                        }
                        break;
                    case "gpu":
                        RectangleF gpuRect = new RectangleF(ox + 2.5f * u, oy + 6.5f * u, 19f * u, 11f * u);
                        using (GraphicsPath gf = Theme.Rounded(Rectangle.Round(gpuRect), (int)(2.5f * u)))
                        g.DrawPath(p, gf);
                        using (Pen fan = new Pen(c, Math.Max(1.2f, 1.5f * u)))
                        g.DrawEllipse(fan, ox + 5.2f * u, oy + 8.7f * u, 6.6f * u, 6.6f * u);
                        using (Pen vp = new Pen(c, Math.Max(1f, 1.3f * u)))
                        for (int i = 0; i < 3; i++)
                        {
                            float ys = oy + (9.6f + i * 2.4f) * u;
                            g.DrawLine(vp, ox + 14.6f * u, ys, ox + 18.6f * u, ys);
                        }
                        break;
                    case "chip":
                        RectangleF chipRect = new RectangleF(ox + 6.5f * u, oy + 6.5f * u, 11f * u, 11f * u);
                        using (GraphicsPath cf = Theme.Rounded(Rectangle.Round(chipRect), (int)(2f * u)))
                        g.DrawPath(p, cf);
                        // The centre square spans 10.6 to 13.4 on both axes, centred on grid point
                        // 12.
                        g.FillRectangle(sb, ox + 10.6f * u, oy + 10.6f * u, 2.8f * u, 2.8f * u);
                        using (Pen legs = new Pen(c, Math.Max(1f, 1.4f * u)))
                        for (int i = 0; i < 3; i++)
                        {
                            // Leg offsets are 9.4, 12.0 and 14.6, symmetric about 12. Each offset
                            // draws one leg on every side, running 3.1 units outward from the body
                            // edge at 6.5 or 17.5.
                            float o = (9.4f + i * 2.6f) * u;
                            g.DrawLine(legs, ox + o, oy + 6.5f * u, ox + o, oy + 3.4f * u);
                            g.DrawLine(legs, ox + o, oy + 17.5f * u, ox + o, oy + 20.6f * u);
                            g.DrawLine(legs, ox + 6.5f * u, oy + o, ox + 3.4f * u, oy + o);
                            g.DrawLine(legs, ox + 17.5f * u, oy + o, ox + 20.6f * u, oy + o);
                        }
                        break;
                    case "info":
                        g.DrawEllipse(p, ox + 3.5f * u, oy + 3.5f * u, 17f * u, 17f * u);
                        g.DrawLine(p, P(ox, oy, u, 12, 11.2f), P(ox, oy, u, 12, 16.8f));
                        g.FillEllipse(sb, ox + 10.6f * u, oy + 6.2f * u, 2.8f * u, 2.8f * u);
                        break;
                    case "search":
                        g.DrawEllipse(p, ox + 4.5f * u, oy + 4.5f * u, 11.5f * u, 11.5f * u);
                        g.DrawLine(p, P(ox, oy, u, 14.8f, 14.8f), P(ox, oy, u, 20.2f, 20.2f));
                        break;
                    case "power":
                        g.DrawLine(p, P(ox, oy, u, 9.2f, 2.8f), P(ox, oy, u, 9.2f, 6.8f));
                        g.DrawLine(p, P(ox, oy, u, 14.8f, 2.8f), P(ox, oy, u, 14.8f, 6.8f));
                        PointF[] plug = new PointF[] { P(ox, oy, u, 6.4f, 6.8f), P(ox, oy, u, 17.6f, 6.8f),
                            P(ox, oy, u, 17.6f, 11.6f), P(ox, oy, u, 15.2f, 14.6f), P(ox, oy, u, 8.8f, 14.6f), P(ox, oy, u, 6.4f, 11.6f) };
                        g.DrawPolygon(p, plug);
                        g.DrawLine(p, P(ox, oy, u, 12, 14.6f), P(ox, oy, u, 12, 17.8f));
                        // The curve starts where the stem ends at (12,17.8) and bends right to end
                        // at (18.2,21).
                        g.DrawBezier(p, P(ox, oy, u, 12, 17.8f), P(ox, oy, u, 12, 21.2f), P(ox, oy, u, 14.6f, 21.4f), P(ox, oy, u, 18.2f, 21f));
                        break;
                    case "sun":
                        using (Pen sp = new Pen(c, Math.Max(1.1f, 1.55f * u)))
                        {
                            sp.StartCap = LineCap.Round; sp.EndCap = LineCap.Round;
                            g.DrawEllipse(sp, ox + 7.6f * u, oy + 7.6f * u, 8.8f * u, 8.8f * u);
                            // Rays run from radius 7.6 to 10.4 units, leaving a gap beyond the
                            // disc, whose radius is 4.4.
                            for (int i = 0; i < 8; i++)
                            {
                                double a = i * Math.PI / 4.0;
                                float cs = (float)Math.Cos(a), sn = (float)Math.Sin(a);
                                g.DrawLine(sp, ox + (12 + cs * 7.6f) * u, oy + (12 + sn * 7.6f) * u,
                                    ox + (12 + cs * 10.4f) * u, oy + (12 + sn * 10.4f) * u);
                            }
                        }
                        break;
                    case "moon":
                        using (Pen mp = new Pen(c, Math.Max(1.1f, 1.55f * u)))
                        using (GraphicsPath crescent = Crescent(ox + 12f * u, oy + 12f * u, 8.6f * u, 7.4f * u, -38f))
                        {
                            mp.LineJoin = LineJoin.Round;
                            g.DrawPath(mp, crescent);
                        }
                        break;
                    case "heart":
                        using (GraphicsPath hp = new GraphicsPath())
                        {
                            // Four curves joined end to end: each lobe runs from the bottom tip
                            // (12,20.5) to the top notch (12,7). CloseFigure then seals the shape
                            // so FillPath fills a single region.
                            hp.AddBezier(P(ox, oy, u, 12, 20.5f), P(ox, oy, u, 3.5f, 14.5f), P(ox, oy, u, 2.5f, 6.5f), P(ox, oy, u, 7.5f, 4.5f));
                            hp.AddBezier(P(ox, oy, u, 7.5f, 4.5f), P(ox, oy, u, 10.2f, 3.6f), P(ox, oy, u, 11.6f, 5.6f), P(ox, oy, u, 12, 7));
                            hp.AddBezier(P(ox, oy, u, 12, 7), P(ox, oy, u, 12.4f, 5.6f), P(ox, oy, u, 13.8f, 3.6f), P(ox, oy, u, 16.5f, 4.5f));
                            hp.AddBezier(P(ox, oy, u, 16.5f, 4.5f), P(ox, oy, u, 21.5f, 6.5f), P(ox, oy, u, 20.5f, 14.5f), P(ox, oy, u, 12, 20.5f));
                            hp.CloseFigure();
                            g.FillPath(sb, hp);
                        }
                        break;
                    case "globe":
                        g.DrawEllipse(p, ox + 3.5f * u, oy + 3.5f * u, 17f * u, 17f * u);
                        using (Pen gp = new Pen(c, Math.Max(1.1f, 1.55f * u)))
                        {
                            gp.StartCap = LineCap.Round; gp.EndCap = LineCap.Round;
                            // A narrow ellipse the full height of the outer circle and a
                            // horizontal line through the centre draw the interior lines with a
                            // thinner pen.
                            g.DrawEllipse(gp, ox + 8.4f * u, oy + 3.5f * u, 7.2f * u, 17f * u);
                            g.DrawLine(gp, P(ox, oy, u, 3.5f, 12), P(ox, oy, u, 20.5f, 12));
                        }
                        break;
                }
            }
            // Restores the smoothing mode saved before drawing, on every path out of the switch.
            g.SmoothingMode = prev;
        }

        /// <summary>
        /// Closed six-point outline from a top point at (12,2.5) down to a bottom point at
        /// (12,21.5), stroked with the caller's pen so both shield icons match the rest of the set.
        /// </summary>
        private static void DrawShield(Graphics g, Pen pen, float x, float y, float u)
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddLines(new PointF[] { P(x, y, u, 12, 2.5f), P(x, y, u, 20, 5.5f), P(x, y, u, 20, 12),
                    P(x, y, u, 12, 21.5f), P(x, y, u, 4, 12), P(x, y, u, 4, 5.5f) });
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Builds a crescent as the part of a radius-r circle at (cx,cy) lying outside an equal
        /// circle whose centre is d away in direction tilt (degrees). The caller owns and disposes
        /// the returned path.
        /// </summary>
        private static GraphicsPath Crescent(float cx, float cy, float r, float d, float tilt)
        {
            // d is clamped to between 0.2r and 1.94r, so the two circles always cross and d / 2r
            // stays below 1. At 2r they would only touch and the cut angle would collapse to zero.
            if (d > r * 1.94f) d = r * 1.94f;
            if (d < r * 0.2f) d = r * 0.2f;
            // Half-angle, seen from each centre, between the line of centres and an intersection
            // point. For r = 8.6 and d = 7.4, d / 2r is about 0.43, so cut is about 64.5 degrees.
            float cut = (float)(Math.Acos(d / (2.0 * r)) * 180.0 / Math.PI);
            double th = tilt * Math.PI / 180.0;
            float ocx = cx + d * (float)Math.Cos(th), ocy = cy + d * (float)Math.Sin(th);
            GraphicsPath gp = new GraphicsPath();
            // Outer edge: the first circle's arc from tilt + cut, sweeping all but 2·cut, skips
            // the part that lies inside the offset circle.
            gp.AddArc(cx - r, cy - r, r * 2f, r * 2f, tilt + cut, 360f - 2f * cut);
            // Inner edge: the offset circle's arc from 180 + tilt + cut, sweeping backwards by
            // 2·cut, passes through the side facing the first centre. It runs between the same two
            // intersection points, so the figure closes.
            gp.AddArc(ocx - r, ocy - r, r * 2f, r * 2f, 180f + tilt + cut, -2f * cut);
            gp.CloseFigure();
            // Most of the crescent lies opposite the offset, so its bounding box is shifted back
            // to put the box centre on (cx, cy).
            RectangleF bb = gp.GetBounds();
            using (Matrix m = new Matrix())
            {
                m.Translate(cx - (bb.Left + bb.Right) / 2f, cy - (bb.Top + bb.Bottom) / 2f);
                gp.Transform(m);
                return gp;
            }
        }

        /// <summary>
        /// Converts a grid coordinate (px, py) into a pixel point by scaling with u and offsetting
        /// by the rectangle origin.
        /// </summary>
        private static PointF P(float ox, float oy, float u, float px, float py)
        {
            return new PointF(ox + px * u, oy + py * u);
        }

        /// <summary>
        /// A disc filled with Theme.Nav covers the line underneath it, then a ring in the icon
        /// colour is drawn on top. The ring is 0.7 of the radius wide, but never under 1.4 pixels.
        /// </summary>
        private static void Knob(Graphics g, SolidBrush fill, Color c, PointF center, float r)
        {
            using (SolidBrush hole = new SolidBrush(Theme.Nav))
            g.FillEllipse(hole, center.X - r, center.Y - r, r * 2, r * 2);
            using (Pen kp = new Pen(c, Math.Max(1.4f, r * 0.7f)))
            g.DrawEllipse(kp, center.X - r, center.Y - r, r * 2, r * 2);
        }
    }
}
