/*
 * A pill-shaped button that either expands and collapses a game's settings in place or opens them
 * in a dialog, plus event arguments that carry a library item. The button keeps expanded, modal
 * and attention flags, and painting reads all three, with Attention taking priority over the
 * expanded look. The accessibility object reads the same private fields, so screen readers report
 * the state and default action that match what is drawn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp
{
    internal sealed class GameLibraryConfigurationButton : PillButton
    {
        private bool expanded;
        private bool modalPresentation;

        /// <summary>
        /// Plain field with no setter: assigning it does not invalidate, so the new look appears
        /// only on the next paint.
        /// </summary>
        internal bool Attention;

        internal bool ModalPresentation
        {
            get { return modalPresentation; }
            set
            {
                // Skipping equal values avoids resetting the description and repainting for
                // nothing.
                if (modalPresentation == value)
                    return;
                modalPresentation = value;
                AccessibleDescription = value
                    ? PerformancePolicy.Text("在弹窗中打开此游戏的配置", "Open this game's settings in a dialog")
                    : PerformancePolicy.Text("展开或收起此游戏的配置", "Expand or collapse this game's settings");
                Invalidate();
            }
        }

        internal bool Expanded
        {
            get { return expanded; }
            set
            {
                if (expanded == value)
                    return;
                expanded = value;
                Invalidate();
            }
        }

        internal GameLibraryConfigurationButton()
            : base(PerformancePolicy.Text("深度调优", "Advanced tuning"))
        {
            // Matches the non-modal wording because modalPresentation starts false.
            AccessibleDescription = PerformancePolicy.Text("展开或收起此游戏的配置", "Expand or collapse this game's settings");
            Font = Theme.UI(8.2f, true);
            Cursor = Cursors.Hand;
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new ConfigurationAccessibility(this);
        }

        private sealed class ConfigurationAccessibility : FxControl.FxAccessibleObject
        {
            private readonly GameLibraryConfigurationButton owner;

            public override AccessibleStates State
            {
                get
                {
                    // In modal mode neither Expanded nor Collapsed is added, since the button
                    // opens a dialog instead of toggling.
                    return base.State | (owner.modalPresentation
                        ? AccessibleStates.None
                        : owner.expanded ? AccessibleStates.Expanded : AccessibleStates.Collapsed);
                }
            }

            public override string DefaultAction
            {
                get
                {
                    return owner.modalPresentation
                        ? PerformancePolicy.Text("打开深度调优", "Open advanced tuning")
                        : owner.expanded
                            ? PerformancePolicy.Text("收起", "Collapse")
                            : PerformancePolicy.Text("展开", "Expand");
                }
            }

            internal ConfigurationAccessibility(GameLibraryConfigurationButton button) : base(button)
            {
                owner = button;
            }

            /// <summary>
            /// Routes assistive-technology activation through PerformClick, so it raises the same
            /// Click as a mouse press.
            /// </summary>
            public override void DoDefaultAction() { owner.PerformClick(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Smaller sizes would make the inset rectangle below degenerate, so nothing is drawn.
            if (Width < 3 || Height < 3)
                return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel smaller than the control so the right and bottom edges of the outline stay
            // visible.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color accent = Attention ? Theme.Warning : Theme.Accent;
            Color textColor = Attention ? Theme.Warning : expanded ? Theme.Fg : Theme.Dim;
            // Blend weight toward the accent: 0.14 for attention, 0.13 when expanded, otherwise
            // 0.035 plus 0.08 times hover, e.g. hover 0.5 gives 0.075.
            Color baseFill = Col.Lerp(Theme.Inset, accent, Attention ? .14f : expanded ? .13f : .035f + hover.Value * .08f);
            using (GraphicsPath path = Theme.TechPath(r, Theme.S(6)))
            {
                using (LinearGradientBrush b = new LinearGradientBrush(r, baseFill, Theme.Card, LinearGradientMode.Horizontal))
                    g.FillPath(b, path);
                using (Pen p = new Pen(expanded || Attention ? Col.Alpha(accent, 125) : Theme.Stroke))
                    g.DrawPath(p, path);
            }
            // Thin accent bar on the left edge, fully opaque when expanded or flagged, alpha 135
            // otherwise.
            using (SolidBrush b = new SolidBrush(Col.Alpha(accent, expanded || Attention ? 255 : 135)))
                g.FillPolygon(b, new Point[] { new Point(0, Theme.S(8)), new Point(Theme.S(3), Theme.S(5)), new Point(Theme.S(3), Height - Theme.S(8)), new Point(0, Height - Theme.S(5)) });
            Glyphs.Draw(g, Attention ? "lol" : "settings", new Rectangle(Theme.S(13), (Height - Theme.S(15)) / 2, Theme.S(15), Theme.S(15)), Attention ? accent : expanded ? Theme.Accent : Theme.Dim);
            // Text starts after the icon and leaves room for the chevron, and Math.Max keeps the
            // width at least 1 on narrow buttons.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(Theme.S(38), 0, Math.Max(1, Width - Theme.S(74)), Height), textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // direction 1 puts the chevron's middle point below its ends, so it points down; -1
            // flips it to point up when expanded.
            int cx = Width - Theme.S(19), cy = Height / 2, direction = expanded ? -1 : 1;
            using (Pen p = new Pen(Attention ? accent : expanded ? Theme.Accent : Theme.Dim, Math.Max(1f, Theme.S(1))))
            {
                // In modal mode a right-pointing arrow replaces the up/down chevron, because there
                // is no expanded state to show.
                if (modalPresentation)
                    g.DrawLines(p, new Point[] { new Point(cx - Theme.S(2), cy - Theme.S(4)), new Point(cx + Theme.S(2), cy), new Point(cx - Theme.S(2), cy + Theme.S(4)) });
                else
                    g.DrawLines(p, new Point[] { new Point(cx - Theme.S(4), cy - direction * Theme.S(2)), new Point(cx, cy + direction * Theme.S(2)), new Point(cx + Theme.S(4), cy - direction * Theme.S(2)) });
                // Focus rectangle is inset by 4 scaled units and drawn only when the base class
                // asks for a focus cue.
                if (WantsFocusCue) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(r, -Theme.S(4), -Theme.S(4)), Theme.Accent, baseFill);
            }
        }
    }

    internal sealed class GameLibraryEventArgs : EventArgs
    {
        public readonly GameLibraryItem Item;
        public readonly Control Anchor;

        /// <summary>
        /// Anchor is optional and stays null when no control is given.
        /// </summary>
        public GameLibraryEventArgs(GameLibraryItem item, Control anchor = null)
        {
            Item = item;
            Anchor = anchor;
        }
    }
}
