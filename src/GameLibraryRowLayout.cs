/*
 * Computes the rectangles for each region of a Game Library row, and the row height a given width
 * needs. ForSize starts from PolicyLayout, which flows four policy switches left to right below
 * the header and wraps them onto new lanes, then adds fixed header regions anchored to the left
 * and right edges. Preferred switch widths are cached in static fields and remeasured only when
 * Lang.Cur or Dpi.Scale changes. HeightForWidth runs the same flow, so the reported height matches
 * where the last switch lands.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PaviseApp
{
    /// <summary>Computes Game Library row regions.</summary>
    internal struct GameLibraryRowLayout
    {
        public Rectangle Icon;
        public Rectangle Running;
        public Rectangle Name;
        public Rectangle Path;
        public Rectangle Metadata;
        public Rectangle Policy;
        public Rectangle Scheduling;
        public Rectangle Rebar;
        public Rectangle FullscreenOptimizations;
        public Rectangle More;

        /// <summary>
        /// -1 makes the first MeasurePolicies call measure, as long as Lang.Cur is not -1.
        /// </summary>
        static int measuredLanguage = -1;
        static float measuredScale;
        static int schedulingWidth;
        static int familyWidth;
        static int rebarWidth;
        static int fullscreenWidth;

        static void MeasurePolicies()
        {
            if (measuredLanguage == Lang.Cur && measuredScale == Dpi.Scale)
                return;
            measuredLanguage = Lang.Cur;
            measuredScale = Dpi.Scale;
            schedulingWidth = FamilySuppressionSwitch.PreferredWidth(Lang.T("nav.corescheduling"), true);
            familyWidth = FamilySuppressionSwitch.PreferredWidth(Lang.T("lib.family.compact"), false);
            rebarWidth = FamilySuppressionSwitch.PreferredWidth(Lang.T("lib.rebar"), false);
            fullscreenWidth = FamilySuppressionSwitch.PreferredWidth(Lang.T("lib.fso"), false);
        }

        /// <summary>
        /// Clamps the switch to the available width and advances x past it plus a 10-unit gap. It
        /// wraps only when x is past the lane start, so a switch already at the start is never
        /// pushed down again. Example at scale 1: available 300, x 200, width 150 gives 350 &gt;
        /// 314, so x resets to 14 and y grows by 40.
        /// </summary>
        static Rectangle PlacePolicy(int preferredWidth, int available, ref int x, ref int y)
        {
            int left = Theme.S(14);
            int width = Math.Min(preferredWidth, available);
            // Move to the next lane rather than crossing the row's right edge.
            if (x > left && x + width > left + available)
            {
                x = left;
                y += Theme.S(32) + Theme.S(8);
            }
            Rectangle rect = new Rectangle(x, y, width, Theme.S(32));
            x = rect.Right + Theme.S(10);
            return rect;
        }

        static GameLibraryRowLayout PolicyLayout(int width)
        {
            MeasurePolicies();
            GameLibraryRowLayout layout = new GameLibraryRowLayout();
            int left = Theme.S(14);
            int y = Theme.S(72);
            // At least 1, so very narrow rows still give positive switch widths.
            int available = Math.Max(1, width - left * 2);
            // left serves as the running x cursor, and the order of these calls sets the flow
            // order.
            layout.Scheduling = PlacePolicy(schedulingWidth, available, ref left, ref y);
            layout.Policy = PlacePolicy(familyWidth, available, ref left, ref y);
            layout.Rebar = PlacePolicy(rebarWidth, available, ref left, ref y);
            layout.FullscreenOptimizations = PlacePolicy(fullscreenWidth, available, ref left, ref y);
            return layout;
        }

        public static int HeightForWidth(int width)
        {
            Rectangle lastPolicy = PolicyLayout(width).FullscreenOptimizations;
            // y never decreases, so the last-placed switch is the lowest one.
            return lastPolicy.Bottom + Theme.S(8);
        }

        public static GameLibraryRowLayout ForSize(Size size)
        {
            GameLibraryRowLayout layout = PolicyLayout(size.Width);
            int left = Theme.S(14);
            int textLeft = Theme.S(70);
            int right = size.Width - left;
            int textWidth = Math.Max(1, right - textLeft);
            layout.Icon = new Rectangle(Theme.S(18), Theme.S(16), Theme.S(36), Theme.S(36));
            layout.More = new Rectangle(right - Theme.S(28), Theme.S(10), Theme.S(28), Theme.S(22));
            // Sits 80 left of More with width 72, leaving an 8-unit gap.
            layout.Running = new Rectangle(layout.More.Left - Theme.S(80), Theme.S(12), Theme.S(72), Theme.S(20));
            // Fills up to 10 units before Running, clamped to 1 when the row is too narrow.
            layout.Name = new Rectangle(textLeft, Theme.S(10), Math.Max(1, layout.Running.Left - textLeft - Theme.S(10)), Theme.S(22));
            layout.Path = new Rectangle(textLeft, Theme.S(32), textWidth, Theme.S(18));
            layout.Metadata = new Rectangle(textLeft, Theme.S(52), textWidth, Theme.S(16));
            return layout;
        }
    }
}
