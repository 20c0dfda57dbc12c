using System;

namespace PaviseApp {

/* The 4/8 spacing rhythm. Every gap between controls on a screen resolves to one
   of these steps rather than an arbitrary logical-pixel figure. */
internal static class DsSpace {
    public const int Hair = 1;
    public const int XS = 2;
    public const int S = 4;
    public const int M = 8;
    public const int L = 12;
    public const int XL = 16;
    public const int XXL = 24;

    public static int Px(int logical) { return Theme.S(logical); }
    /// <summary>
    /// The scaled thickness is clamped so a stroke never draws thinner than 1 px.
    /// </summary>
    public static float Line(int logical) { return Math.Max(1f, Theme.S(logical)); }
}
}
