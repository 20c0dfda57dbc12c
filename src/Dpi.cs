using System;
using System.Drawing;
using System.Globalization;

namespace PaviseApp {
/// <summary>
/// Interface scale. Follows the Windows display scaling unless the user picked 100%-300%
/// ("UiScalePercent", 0 = follow Windows). Theme.S and the cached fonts read Scale, so a new scale
/// takes effect when the window rebuilds its pages.
/// </summary>
internal static class Dpi {
    internal const string PercentKey = "UiScalePercent";
    static float scale = 1f;
    static float system;
    static int percent;

    public static float Scale { get { return scale; } }
    /// <summary>The chosen percentage; 0 follows Windows.</summary>
    public static int Percent { get { return percent; } }

    /// <summary>Windows display scaling of the primary screen (1 = 96 DPI).</summary>
    public static float SystemScale {
        get {
            if (system <= 0f) {
                // Without a display (no desktop session) there is nothing to scale for.
                try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) system = Math.Max(1f, g.DpiX / 96f); }
                catch (Exception) { system = 1f; }
            }
            return system;
        }
    }

    public static int S(int logical) { return (int)Math.Round(logical * scale); }

    /// <summary>Reads the stored percentage and sets Scale from it.</summary>
    public static void Load() {
        int value;
        Apply(Int32.TryParse(Settings.LoadStr(PercentKey, "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0);
    }
    /// <summary>Stores and applies a percentage (0 = follow Windows, else 100-300 in steps of 25).</summary>
    public static bool SetPercent(int value) {
        Apply(value);
        return Settings.SaveStr(PercentKey, percent.ToString(CultureInfo.InvariantCulture));
    }
    static void Apply(int value) {
        percent = value < 100 ? 0 : Math.Min(300, value / 25 * 25);
        scale = percent == 0 ? SystemScale : percent / 100f;
    }
    /// <summary>Scale actually used after fitting to a screen too small for the chosen one.</summary>
    public static void Fit(float maximum) {
        if (maximum > 0f && scale > maximum) scale = Math.Max(1f, maximum);
    }
}
}
