using System;
using System.Drawing;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// The privacy options of the performance grid: a column of option cards (one per
/// PrivacyActionCatalog entry, added by the page) stacked full width with a small gap. The grid asks
/// PerformanceHeightFor(width) and then gives the panel that size.
/// </summary>
internal sealed class PrivacyOptionsPanel : Panel {
    public PrivacyOptionsPanel() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
    }

    private int Gap { get { return Theme.S(8); } }

    private static int HeightOf(Control child, int width) {
        PerformanceFeatureCard card = child as PerformanceFeatureCard;
        return card != null ? card.PresentationHeight(width) : child.Height;
    }

    /// <summary>Height of the visible option cards stacked at <paramref name="width"/>.</summary>
    internal int PerformanceHeightFor(int width) {
        int height = 0, shown = 0;
        foreach (Control child in Controls) {
            if (!child.Visible) continue;
            height += HeightOf(child, width);
            shown++;
        }
        return shown == 0 ? 0 : height + (shown - 1) * Gap;
    }

    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        int y = 0;
        // Controls are stacked in the order they were added.
        foreach (Control child in Controls) {
            if (!child.Visible) continue;
            int h = HeightOf(child, Width);
            child.SetBounds(0, y, Width, h);
            y += h + Gap;
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e) { DsPaint.FillBackground(e.Graphics, this, Theme.Card); }
}
}
