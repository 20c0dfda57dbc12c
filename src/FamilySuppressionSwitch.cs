/*
 * Draws a themed on/off switch row with an icon, a title, an optional summary and an animated
 * knob, and keeps sibling overlays tinted to match the row. Checked and hover changes set targets
 * on two Motion values, and UiClock.Frame steps them while the handle exists, repainting only
 * while either still moves. Layout is computed from the right: an optional details strip, then the
 * switch box, with the title and summary filling the space to the left.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp
{
    internal sealed class FamilySuppressionSwitch : CheckBox
    {
        public Color Surface = Theme.Card;
        /// <summary>
        /// The Lerp factor grows with Checked and hover, e.g. checked and fully hovered gives 0.065
        /// + 1 * 0.05 = 0.115, unchecked and not hovered gives 0.015.
        /// </summary>
        internal Color RowSurfaceColor
        { get { return Col.Lerp(Theme.Inset, Theme.Accent, (Checked ? 0.065F : 0.015F) + hoverMotion.Value * 0.05F); } }
        public bool Gated;
        public string IconKey;
        /// <summary>
        /// Given in units passed to Theme.S; only used when the switch is built as a core policy
        /// row, and the default of 26 matches the extra width PreferredWidth already reserves.
        /// </summary>
        public int DetailsWidth = 26;
        /// <summary>
        /// Extra space after the title, added by NaturalSummaryLeft; negative values count as zero.
        /// </summary>
        public int TitleTrailing;
        /// <summary>
        /// When positive, overrides the computed summary start so several rows can align their
        /// summaries.
        /// </summary>
        public int SummaryLeft;
        public string Summary = "";
        public Color SummaryColor = Color.Empty;
        public FxControl Overlay;
        internal FxControl DetailsOverlay;
        private readonly bool corePolicy;
        /// <summary>
        /// Only changes the track outline colour; it does not block input.
        /// </summary>
        private bool Locked { get { return Gated && !Checked; } }
        private Motion switchMotion;
        private Motion hoverMotion;
        /// <summary>
        /// The Frame subscription is tied to the handle's lifetime so the static clock stops
        /// calling Animate once the handle is destroyed.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Snaps to the current state so a control created already checked does not animate in.
            switchMotion.Set(Checked ? 1F : 0F);
            UiClock.Frame += Animate;
        }
        protected override void OnHandleDestroyed(EventArgs e)
        { UiClock.Frame -= Animate; base.OnHandleDestroyed(e); }
        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            // Animates only when the change can be seen; otherwise the knob jumps straight to its
            // end value so no stale animation is left for later.
            if (IsHandleCreated && Visible && !UiClock.Suspended && !UiClock.Frozen)
            { switchMotion.To(Checked ? 1F : 0F); UiClock.Wake(48); }
            else switchMotion.Set(Checked ? 1F : 0F);
            Invalidate();
        }
        private void Animate(object sender, EventArgs e)
        {
            if (!Visible) return;
            // Both values are stepped every frame, even when the first reports movement, so
            // neither animation stalls.
            bool switching = switchMotion.Step();
            bool hovering = hoverMotion.Step();
            if (switching || hovering) Invalidate();
        }

        public FamilySuppressionSwitch() : this(false) { }
        public FamilySuppressionSwitch(bool isCorePolicy)
        {
            corePolicy = isCorePolicy;
            switchMotion.Speed = .28F;
            hoverMotion.Speed = .24F;
            // With AutoCheck off, clicking does not flip Checked by itself; whatever handles Click
            // must set it.
            AutoCheck = false; AutoSize = false; TabStop = true;
            Text = Lang.T(corePolicy ? "nav.corescheduling" : "lib.family.compact");
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.CheckButton;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        internal static int PreferredWidth(string text, bool isCorePolicy)
        {
            Size label = TextRenderer.MeasureText(text, Theme.UI(8F, true),
                Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            return label.Width + Theme.S(32) + Theme.S(8) + Theme.S(44) + (isCorePolicy ? Theme.S(26) : 0);
        }
        public override Size GetPreferredSize(Size proposedSize)
        { return new Size(PreferredWidth(Text, corePolicy) + (corePolicy ? Theme.S(DetailsWidth - 26) : 0), Theme.S(32)); }
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                // These keys are claimed as input so they reach the key events instead of moving
                // focus.
                case Keys.Up: case Keys.Down: case Keys.Home: case Keys.End: case Keys.PageUp: case Keys.PageDown: return true;
                default: return base.IsInputKey(keyData);
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Return is routed to OnClick, so keyboard activation goes through the same Click path
            // as the mouse.
            if (e.KeyCode == Keys.Return) { e.Handled = true; e.SuppressKeyPress = true; OnClick(EventArgs.Empty); }
            base.OnKeyDown(e);
        }
        protected override void OnEnter(EventArgs e) { base.OnEnter(e); Invalidate(); }
        protected override void OnLeave(EventArgs e) { base.OnLeave(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hoverMotion.To(1F); UiClock.Wake(48); Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hoverMotion.To(0F); UiClock.Wake(48); Invalidate(); }
        internal Rectangle SummaryBounds(int switchLeft)
        {
            if (String.IsNullOrEmpty(Summary)) return Rectangle.Empty;
            int left = SummaryLeft > 0 ? SummaryLeft : NaturalSummaryLeft();
            // The summary spans from its left edge to 10 units before the switch box.
            int width = switchLeft - Theme.S(10) - left;
            // Narrower than 48 units yields an empty rectangle, so OnPaint skips the summary
            // instead of drawing a sliver of ellipsis.
            return width < Theme.S(48) ? Rectangle.Empty : new Rectangle(left, 0, width, Height);
        }
        internal int NaturalSummaryLeft()
        {
            Size label = TextRenderer.MeasureText(Text, Theme.UI(8F, true),
                Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            return Theme.S(32) + label.Width + Theme.S(12) + Math.Max(0, TitleTrailing);
        }
        /// <summary>
        /// Uses the same right-to-left layout as OnPaint: the details strip, then the 44-unit
        /// switch area.
        /// </summary>
        internal Rectangle SummaryBounds() { return SummaryBounds(Width - (corePolicy ? Theme.S(DetailsWidth) : 0) - Theme.S(44)); }
        protected override void OnPaintBackground(PaintEventArgs e)
        { using (SolidBrush fill = new SolidBrush(Surface)) e.Graphics.FillRectangle(fill, ClientRectangle); }
        protected override void OnPaint(PaintEventArgs e)
        {
            if (Width < 2 || Height < 2) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float visualValue = switchMotion.Value;
            Rectangle rowBox = new Rectangle(0, 0, Width - 1, Height - 1);
            Color rowSurface = RowSurfaceColor;
            // Overlays are only updated when their colour differs, so repainting here does not
            // cause endless invalidation.
            if (Overlay != null && Overlay.Bg != rowSurface) { Overlay.Bg = rowSurface; Overlay.Invalidate(); }
            if (DetailsOverlay != null && DetailsOverlay.Bg != rowSurface) { DetailsOverlay.Bg = rowSurface; DetailsOverlay.Invalidate(); }
            using (GraphicsPath rowPath = Theme.TechPath(rowBox, Theme.S(6)))
            {
                using (SolidBrush rowFill = new SolidBrush(rowSurface))
                g.FillPath(rowFill, rowPath);
                using (Pen rowStroke = new Pen(Checked ? Col.Alpha(Theme.Accent, 118) : Col.Lerp(Theme.Stroke, Theme.StrokeHi, hoverMotion.Value)))
                g.DrawPath(rowStroke, rowPath);
            }
            int detailsWidth = corePolicy ? Theme.S(DetailsWidth) : 0;
            // The 32 by 16 box sits 44 units in from the right edge, or from the details strip,
            // and is centred vertically.
            Rectangle box = new Rectangle(Width - detailsWidth - Theme.S(44), (Height - Theme.S(16)) / 2, Theme.S(32), Theme.S(16));
            Rectangle iconRect = new Rectangle(Theme.S(10), (Height - Theme.S(14)) / 2, Theme.S(14), Theme.S(14));
            if (!String.IsNullOrEmpty(IconKey)) GameTuningIcons.Draw(g, iconRect, IconKey, Checked ? Theme.Accent : Theme.Dim);
            else Glyphs.Draw(g, corePolicy ? "chip" : "tiles", iconRect, Checked ? Theme.Accent : Theme.Dim);
            int textLeft = Theme.S(32);
            // Clamped to at least 1 so a very narrow row never passes a zero or negative width.
            int textWidth = Math.Max(1, box.Left - textLeft - Theme.S(8));
            bool readOnly = Locked;
            TextRenderer.DrawText(g, Text, Theme.UI(8F, true), new Rectangle(textLeft, 0, textWidth, Height),
                Enabled ? Theme.Fg : Theme.Faint,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            Rectangle summary = SummaryBounds(box.Left);
            if (!summary.IsEmpty)
                TextRenderer.DrawText(g, Summary, Theme.UI(8F, false), summary,
                    !Enabled ? Theme.Faint : (SummaryColor.IsEmpty ? Theme.Dim : SummaryColor),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            using (GraphicsPath trackPath = Theme.TechPath(box, Theme.S(4)))
            {
                // The track fill moves from TrackOff towards an accent-tinted surface as the
                // animated value goes from 0 to 1.
                using (SolidBrush track = new SolidBrush(Col.Lerp(Theme.TrackOff, Col.Lerp(Surface, Theme.Accent, .24F), visualValue)))
                    g.FillPath(track, trackPath);
                using (Pen trackStroke = new Pen(Checked ? Theme.Accent : (readOnly ? Theme.Stroke : Theme.StrokeHi)))
                    g.DrawPath(trackStroke, trackPath);
            }
            int knobSize = Theme.S(10), inset = Theme.S(3);
            // If Theme.S returns its argument unchanged, the knob travels 32 - 2 * 3 - 10 = 16, so
            // a visual value of 0.5 places it 8 past the left inset.
            Rectangle knob = new Rectangle(box.Left + inset + (int)((box.Width - inset * 2 - knobSize) * visualValue), box.Top + inset, knobSize, knobSize);
            using (GraphicsPath knobPath = Theme.TechPath(knob, Theme.S(3)))
                using (SolidBrush knobFill = new SolidBrush(Col.Lerp(Theme.Dim, Theme.Accent, visualValue)))
                    g.FillPath(knobFill, knobPath);
            // Drawn only when the control has focus and focus cues are shown, inset 4 units inside
            // the row outline.
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(rowBox, -Theme.S(4), -Theme.S(4)), Theme.Accent, rowSurface);
        }
    }
}
