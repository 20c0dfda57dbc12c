/*
 * Supplies the surface-decoration parameters, which depend on the light or dark theme and on
 * whether the surface is navigation. Profile builds a new DsSurfaceProfile on each call and reads
 * Theme.LightMode at that moment, so a theme switch shows up in the next profile requested.
 * Navigation gets a tighter mesh step, stronger alphas in both modes, four bus levels and no code
 * text. Control surfaces get three bus levels and the code label.
 */
namespace PaviseApp {
/* The named realizations of the recurring atmosphere techniques. Navigation
   surfaces keep their own slightly-quieter set; everything a control shows
   resolves to the Profile(false) treatment. */
internal static class DsSurfaces {
    /// <summary>
    /// Alpha for the surface code text: 66 in light mode, 42 in dark.
    /// </summary>
    public static int CodeAlpha { get { return Theme.LightMode ? 66 : 42; } }

    public static DsSurfaceProfile Profile(bool navigation) {
        bool light = Theme.LightMode;
        // BusLevels and BusReach have matching lengths in both branches, four for navigation and
        // three otherwise. CodeMinHeight is 0 for navigation, whose Code string is empty.
        return new DsSurfaceProfile {
            Navigation = navigation,
            MeshAlpha = navigation ? (light ? 13 : 8) : (light ? 8 : 5),
            FaceAlpha = navigation ? (light ? 14 : 9) : (light ? 8 : 5),
            EdgeAlpha = navigation ? (light ? 44 : 30) : (light ? 25 : 17),
            MeshStep = navigation ? 17 : 22,
            BandThickness = navigation ? 15 : 20,
            SweepDivisor = navigation ? 2 : 5,
            BusInset = navigation ? 17 : 24,
            BusTop = navigation ? 96 : 24,
            BusBottom = navigation ? 34 : 34,
            TickStep = navigation ? 25 : 31,
            BusLevels = navigation ? new[] { 15, 35, 57, 79 } : new[] { 18, 48, 78 },
            BusReach = navigation ? new[] { 56, 82, 56, 82 } : new[] { 92, 146, 92 },
            CornerCut = navigation ? 28 : 42,
            CornerReach = navigation ? 66 : 104,
            Code = navigation ? "" : "PAVISE // CONTROL SURFACE",
            CodeRight = navigation ? 142 : 220,
            CodeWidth = navigation ? 116 : 192,
            CodeMinHeight = navigation ? 0 : 120
        };
    }
}
}
