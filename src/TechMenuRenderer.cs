using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// Renderer of the TechSelect drop-down (DsMetrics.Menu): a techplate frame with an accent line,
/// rows with a selection bar, and the MenuBadge held in each item's Tag at the right.
/// </summary>
internal sealed class TechMenuRenderer : ToolStripRenderer {
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
        using (var b = new SolidBrush(Theme.Card)) e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        using (GraphicsPath path = Theme.TechPath(r, Theme.S(DsMetrics.Menu.Cut)))
        using (var p = new Pen(Theme.StrokeHi)) g.DrawPath(p, path);
        using (var accent = new Pen(Theme.Accent, DsSpace.Line(2)))
            g.DrawLine(accent, Theme.S(DsMetrics.Menu.AccentLineStart), 1, Theme.S(DsMetrics.Menu.AccentLineEnd), 1);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
        ToolStripItem item = e.Item;
        if (!item.Selected || !item.Enabled) return;
        Graphics g = e.Graphics;
        var r = new Rectangle(0, 0, item.Width, item.Height);
        using (var b = new SolidBrush(Theme.CardHover)) g.FillRectangle(b, r);
        using (var bar = new SolidBrush(Theme.Accent))
            g.FillRectangle(bar, 0, Theme.S(6), Theme.S(DsMetrics.Menu.SelectionBar), Math.Max(1, item.Height - Theme.S(12)));
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
        ToolStripItem item = e.Item;
        MenuBadge badge = item.Tag as MenuBadge;
        Graphics g = e.Graphics;
        int right = item.Width - Theme.S(DsMetrics.Menu.TextRightPad);
        if (badge != null && badge.Text.Length > 0) {
            Font font = DsType.MonoFor(DsMono.Badge, badge.Text);
            int w = DsPaint.BadgeWidth(g, badge.Text, font);
            int h = Theme.S(DsMetrics.Badge.Height);
            var pill = new Rectangle(right - w, (item.Height - h) / 2, w, h);
            DsPaint.Badge(g, pill, badge.Text, font, badge.Strong);
            right = pill.Left - Theme.S(DsMetrics.Menu.BadgeGap);
        }
        int left = Theme.S(DsMetrics.Menu.TextLeft);
        TextRenderer.DrawText(g, item.Text, e.TextFont ?? item.Font, new Rectangle(left, 0, Math.Max(1, right - left), item.Height),
            !item.Enabled ? Theme.Faint : item.Selected ? Theme.Fg : Col.Lerp(Theme.Fg, Theme.Dim, .25f),
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
        int y = e.Item.Height / 2, inset = Theme.S(DsMetrics.Menu.SeparatorInset);
        using (var pen = new Pen(Theme.Stroke)) e.Graphics.DrawLine(pen, inset, y, e.Item.Width - inset, y);
    }
}
}
