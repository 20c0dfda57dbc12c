/*
 * Builds a slanted wordmark outline as a GraphicsPath from fixed polygons, scaled and centred to
 * fit a rectangle. It also holds a performance action record whose title and detail are chosen
 * from paired Zh and En strings by PerformancePolicy.Text.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

namespace PaviseApp
{
internal static class PaviseWordmark
{
    internal static GraphicsPath Create(Rectangle bounds)
    {
        GraphicsPath path = new GraphicsPath(FillMode.Alternate);
        // Each Add call gives an x offset, then x,y pairs in a design space 24 units high and
        // about 136 wide. Alternate fill leaves holes wherever polygons overlap.
        Add(path, 0F, 0F, 0F, 16F, 0F, 20F, 4F, 20F, 10F, 15F, 15F, 5F, 15F, 5F, 11F, 14F, 11F, 16F, 9F, 16F, 6F, 14F, 4F, 5F, 4F, 5F, 9F, 0F, 11F);
        Add(path, 0F, 0F, 14F, 5F, 12F, 5F, 24F, 0F, 24F);
        Add(path, 23F, 0F, 24F, 8F, 0F, 15F, 0F, 22F, 24F, 17F, 24F, 15F, 18F, 7F, 18F, 5F, 24F);
        Add(path, 23F, 11.5F, 5F, 8.3F, 14F, 14F, 14F);
        Add(path, 48F, 0F, 0F, 5F, 0F, 12F, 17F, 18F, 0F, 23F, 0F, 14.5F, 24F, 9.5F, 24F);
        Add(path, 74F, 0F, 0F, 11F, 0F, 11F, 4F, 7.5F, 4F, 7.5F, 10F, 3.5F, 12F, 3.5F, 4F, 0F, 4F);
        Add(path, 74F, 3.5F, 15F, 7.5F, 13F, 7.5F, 20F, 11F, 20F, 11F, 24F, 0F, 24F, 0F, 20F, 3.5F, 20F);
        Add(path, 88F, 20F, 0F, 4F, 0F, 0F, 4F, 0F, 11F, 4F, 15F, 15F, 15F, 15F, 20F, 0F, 20F, 0F, 24F, 16F, 24F, 20F, 20F, 20F, 13F, 16F, 9F, 5F, 9F, 5F, 4F, 20F, 4F);
        Add(path, 111F, 3F, 0F, 20F, 0F, 18F, 4F, 0F, 4F);
        Add(path, 111F, 2F, 10F, 17F, 10F, 15F, 14F, 0F, 14F);
        Add(path, 111F, 0F, 20F, 20F, 20F, 18F, 24F, 0F, 24F);
        // Fits 24 units of height into the smaller of Theme.S(21) and the bounds height, and 136
        // units into the width minus one. For example, a width of 273 gives 272/136 = 2. The 0.001
        // floor keeps the scale positive for empty bounds.
        float scale = Math.Max(0.001F, Math.Min(Math.Min(Theme.S(21), bounds.Height) / 24F, Math.Max(1, bounds.Width - 1) / 136F));
        // The -0.2 shear shifts points left as y grows, so the glyphs lean right. The 4.8 offset
        // (0.2 × 24) moves the bottom edge back to the left bound, and the y offset centres the
        // height.
        using (var transform = new System.Drawing.Drawing2D.Matrix(scale, 0F, -0.2F * scale, scale, bounds.Left + 4.8F * scale, bounds.Top + (bounds.Height - 24F * scale) / 2F))
        {
            path.Transform(transform);
            // The caller owns the returned path and must dispose it.
            return path;
        }
    }
    private static void Add(GraphicsPath path, float left, params float[] coordinates)
    {
        // Integer division drops an unpaired trailing coordinate.
        var points = new PointF[coordinates.Length / 2];
        for (int index = 0; index < points.Length; index++) points[index] = new PointF(left + coordinates[index * 2], coordinates[index * 2 + 1]);
        path.AddPolygon(points);
    }
}
internal sealed class PerformanceAction
{
    internal string Key;
    internal string Zh, En, DetailZh, DetailEn;
    internal bool Environment;
    /// <summary>
    /// Both texts are resolved again on every read.
    /// </summary>
    internal string Title { get { return PerformancePolicy.Text(Zh, En); } }
    internal string Detail { get { return PerformancePolicy.Text(DetailZh, DetailEn); } }
    internal PerformanceAction(string key, string zh, string en, string detailZh, string detailEn, bool environment) { Key = key; Zh = zh; En = en; DetailZh = detailZh; DetailEn = detailEn; Environment = environment; }
}
}
