using System;
using System.Drawing;

namespace PaviseApp;

/// <summary>
/// Pure anchored-popup geometry for oversized menus. Callers feed screen
/// coordinates from their own anchor and work area; offscreen tests feed
/// synthetic rectangles. The result never exceeds the work area and always
/// keeps left, top, and bottom inside it.
/// </summary>
internal static class DsPopup
{
    public static Rectangle Place(Rectangle anchor, Size size, Rectangle work,
                                  int gap, int edgeMargin, bool alignRight)
    {
        if (size.Width < 1) size.Width = 1;
        if (size.Height < 1) size.Height = 1;
        // The margin is capped so that two margins still leave at least a pixel: a 10 px work area
        // with margin 6 gets margin 4.
        edgeMargin = Math.Max(0, Math.Min(edgeMargin, Math.Max(0, (work.Width - 1) / 2)));
        size.Width = Math.Min(size.Width, Math.Max(1, work.Width - edgeMargin * 2));
        size.Height = Math.Min(size.Height, Math.Max(1, work.Height));
        int x = alignRight ? anchor.Right - size.Width : anchor.Left;
        x = Math.Max(work.Left + edgeMargin,
                     Math.Min(x, work.Right - size.Width - edgeMargin));
        int y = anchor.Bottom + gap;
        // The menu flips above the anchor only when it would pass the work-area bottom below it.
        if (y + size.Height > work.Bottom)
            y = anchor.Top - size.Height - gap;  // flip upward
        // This final clamp keeps the top and bottom inside the work area even when the flipped
        // position overflows the top.
        y = Math.Max(work.Top, Math.Min(y, work.Bottom - size.Height));
        return new Rectangle(x, y, size.Width, size.Height);
    }

    /// <summary>Natural size clamped to a margin inside the work area, never empty.</summary>
    public static Size Fit(Size size, Rectangle work, int margin, int minWidth)
    {
        // The margin is subtracted once in total, not once per side; minWidth is not used here.
        int mx = Math.Max(1, work.Width - Math.Max(0, margin));
        int my = Math.Max(1, work.Height - Math.Max(0, margin));
        int width = Math.Max(1, Math.Min(size.Width, mx));
        return new Size(width, Math.Max(1, Math.Min(size.Height, my)));
    }
}
