/*
 * Right-edge button on a game card row that draws either a single chevron or an "Adjust" label
 * followed by a chevron. ShowAdjustLabel switches the text and font between the two forms. OnPaint
 * draws everything itself: a background taken from the owning row's surface and nudged toward the
 * accent on hover, a left divider, the optional label, the chevron and a focus rectangle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp
{
    sealed class GameCardDetailsButton : PillButton
    {
        bool showAdjustLabel;

        internal FamilySuppressionSwitch OwnerRow;

        internal bool ShowAdjustLabel
        {
            get { return showAdjustLabel; }
            set
            {
                showAdjustLabel = value;
                // The label form uses an 8-point font and the chevron-only form 13 points. Text is
                // still "›" in the chevron form, but OnPaint draws the chevron as lines.
                Text = value ? PerformancePolicy.Text("调整", "Adjust") : "›";
                Font = Theme.UI(value ? 8f : 13f, true);
                Invalidate();
            }
        }

        internal GameCardDetailsButton() : base("›")
        {
            Font = Theme.UI(13f, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // OwnerRow wins over Parent. Without either, a faint accent-tinted inset color is
            // used.
            FamilySuppressionSwitch owner = OwnerRow ??
                Parent as FamilySuppressionSwitch;
            Color surface = owner!=null ? owner.RowSurfaceColor
                : Col.Lerp(Theme.Inset,Theme.Accent,0.015f);
            // Example: at a hover value of 1, the background is blended 12% toward the accent.
            using (var background = new SolidBrush(Col.Lerp(surface,Theme.Accent,hover.Value*0.12f)))
                e.Graphics.FillRectangle(background,ClientRectangle);
            using (var divider = new Pen(Theme.Stroke))
                e.Graphics.DrawLine(divider,0,Theme.S(5),0,Height-Theme.S(5));
            if(showAdjustLabel)
                TextRenderer.DrawText(e.Graphics,Text,Font,
                    new Rectangle(Theme.S(8),0,Math.Max(1,Width-Theme.S(22)),Height),
                    Enabled?Theme.Fg:Theme.Dim,TextFormatFlags.HorizontalCenter|
                    TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|
                    TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
            // With the label, the chevron sits S(10) from the right edge, clear of the label box
            // that ends S(14) before it. Otherwise it is centered.
            int x=showAdjustLabel?Width-Theme.S(10):Width/2,y=Height/2;
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            using (var chevron=new Pen(hover.Value>0.1f?Theme.Accent:Theme.Dim,Math.Max(1f,Theme.S(1))))
                e.Graphics.DrawLines(chevron,new[]{new Point(x-Theme.S(2),y-Theme.S(4)),
                    new Point(x+Theme.S(2),y),new Point(x-Theme.S(2),y+Theme.S(4))});
            if(Focused&&ShowFocusCues)
                ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(ClientRectangle,-3,-3),
                    Theme.Accent,surface);
        }
    }
}
