/*
 * Draws a custom-painted pill button whose layout rectangles are recomputed on construction and on
 * every resize, then reused by OnPaint. Painting layers a gradient shell, clipped diagonal light
 * stripes and the busy overlay, then the icon glyph, caption, double chevron, an idle underline
 * and the focus cue. Hover and press amounts from State drive the colour blends and small offsets.
 * MenuBadge is a separate immutable pair of badge text and a strong flag.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace PaviseApp {
    internal sealed class MemoryCleanupButton : PillButton {
        internal Rectangle FrameBounds, IconBounds, CaptionBounds;
        internal MemoryCleanupButton() : base(ManualMemoryText.Button) {
            Cursor = Cursors.Hand;
            Arrange();
        }
        private void Arrange() {
            // Each rectangle is clamped to at least 1 so a tiny or zero-sized control never yields
            // a negative width or height.
            FrameBounds = new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
            // The icon is square, the smaller of a fixed cap and the height minus a margin, and is
            // centred vertically.
            int icon = Math.Min(Theme.S(22), Math.Max(1, Height - Theme.S(10)));
            IconBounds = new Rectangle(Theme.S(7), (Height - icon) / 2, icon, icon);
            CaptionBounds = new Rectangle(Theme.S(40), 0, Math.Max(1, Width - Theme.S(77)), Height);
        }
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Arrange(); }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics G = e.Graphics;
            FillBg(G);
            // FillBg runs before this check so even a control too small to draw still gets its
            // background.
            if (Width < 3 || Height < 3) return;
            G.SmoothingMode = SmoothingMode.AntiAlias;
            G.PixelOffsetMode = PixelOffsetMode.HighQuality;
            DsState st = State;
            float hover = st.HoverIfEnabled, press = st.Press;
            Color accent = Enabled ? Theme.Accent : Theme.Dim;
            // Blends grow with hover and press; fully hovered and pressed, fillA is
            // 0.12+0.13+0.08=0.33 and fillB 0.30+0.18+0.08=0.56, while disabled uses fixed 0.03
            // and 0.06.
            Color fillA = Col.Lerp(Theme.Inset, accent, Enabled ? (0.12f + hover * 0.13f + press * 0.08f) : 0.03f);
            Color fillB = Col.Lerp(Theme.Inset, accent, Enabled ? (0.30f + hover * 0.18f + press * 0.08f) : 0.06f);
            using (GraphicsPath shell = Theme.TechPath(FrameBounds, Theme.S(8))) {
                using (var brush = new LinearGradientBrush(FrameBounds, fillA, fillB, LinearGradientMode.Horizontal)) G.FillPath(brush, shell);
                using (var pen = new Pen(Col.Lerp(Theme.Stroke, accent, Enabled ? (0.72f + hover * 0.25f) : 0.18f), Math.Max(1f, Theme.S(1)))) G.DrawPath(pen, shell);
                // The clip to the shell is undone in finally, so the icon and caption drawn
                // afterwards are not clipped even if painting throws.
                GraphicsState state = G.Save();
                try {
                    G.SetClip(shell);
                    using (var light = new Pen(Col.Alpha(accent, (int)(18 + hover * 24)), Theme.S(5))) {
                        for (int i = 0; i < 3; i++) {
                            // Three stripes start 52, 39 and 26 scaled units from the right edge,
                            // each slanting 16 units left over the full height.
                            int x = Width - Theme.S(52 - i * 13);
                            G.DrawLine(light, x, 0, x - Theme.S(16), Height);
                        }
                    }
                    PaintBusy(G, FrameBounds, shell);
                } finally { G.Restore(state); }
            }
            using (GraphicsPath mark = Theme.TechPath(IconBounds, Theme.S(4)))
            using (var brush = new SolidBrush(accent)) G.FillPath(brush, mark);
            Glyphs.Draw(G, "game", Rectangle.Inflate(IconBounds, -Theme.S(3), -Theme.S(3)), Enabled ? Theme.OnAccent : Theme.Inset);
            Rectangle captionBounds = CaptionBounds;
            // Pressing shifts the caption down and right by up to one scaled unit, truncated to
            // whole pixels.
            captionBounds.Offset((int)(press * Theme.S(1)), (int)(press * Theme.S(1)));
            TextRenderer.DrawText(G, Text, Theme.UI(9.0f, true), captionBounds, Enabled ? Theme.Fg : Theme.Dim,
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int cy = Height / 2, cx = Width - Theme.S(13) + (int)(hover * Theme.S(2));
            using (var chevron = new Pen(Col.Alpha(accent, Enabled ? 230 : 95), Math.Max(1.2f, Theme.S(1)))) {
                for (int i = 0; i < 2; i++) {
                    int x = cx - i * Theme.S(7);
                    G.DrawLines(chevron, new[] { new Point(x - Theme.S(4), cy - Theme.S(4)), new Point(x, cy), new Point(x - Theme.S(4), cy + Theme.S(4)) });
                }
            }
            // The idle underline shows only when not busy, spanning 30% of the width minus 30
            // units at rest and 80% when fully hovered.
            if (!Busy) using (var idle = new Pen(Col.Alpha(accent, 180), Math.Max(1f, Theme.S(1)))) G.DrawLine(idle, Theme.S(10), Height - Theme.S(3), Theme.S(10) + (int)((Width - Theme.S(30)) * (0.30f + hover * 0.50f)), Height - Theme.S(3));
            if (WantsFocusCue) DsFocus.Draw(G, DsFocus.Inset(FrameBounds, 3), Theme.Fg, fillA);
        }
    }

    /// <summary>
    /// Both fields are readonly and set only in the constructor, so a badge never changes after
    /// creation.
    /// </summary>
    internal sealed class MenuBadge {
        public readonly string Text;
        public readonly bool Strong;
        public MenuBadge(string text, bool strong) { Text = text; Strong = strong; }
    }
}
