using System.Drawing;
using System.Windows.Forms;

namespace PaviseApp;

/// <summary>
/// The one focus-cue rule for every overlay control. The global cue mode
/// arrives as a parameter so this stays neutral of shell state and is
/// testable with synthetic inputs.
/// </summary>
internal static class DsFocus
{
    /// <summary>True when a focused control should draw its focus ring.</summary>
    public static bool Wants(bool focused, bool showCues, bool interactive)
    {
        // All three must hold; a focused but disabled or busy control draws no ring.
        return focused && showCues && interactive;
    }

    /// <summary>The ring rectangle inset from the control by a logical distance; empty if too small.</summary>
    public static Rectangle Inset(Rectangle r, int logicalInset)
    {
        int d = Theme.S(logicalInset);
        // The ring is empty unless more than 2 px remain after insetting d on each side: 20 px
        // wide with d = 4 gives 12 px.
        if (r.Width <= d * 2 + 2 || r.Height <= d * 2 + 2) return Rectangle.Empty;
        return Rectangle.Inflate(r, -d, -d);
    }

    /// <summary>Draw a focus rectangle when the ring is large enough.</summary>
    public static void Draw(Graphics g, Rectangle r, Color ink, Color back)
    {
        // Rings 2 px or smaller are skipped, so an Empty from Inset draws nothing.
        if (r.Width <= 2 || r.Height <= 2) return;
        ControlPaint.DrawFocusRectangle(g, r, ink, back);
    }
}
