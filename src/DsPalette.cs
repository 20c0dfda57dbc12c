using System.Drawing;

namespace PaviseApp;

/// <summary>
/// Signal colour roles, dark/light aware through Theme.
/// </summary>
internal static class DsPalette
{
    /// <summary>Evidence needing attention: stale store, blocked batch, review gate, completion notice.</summary>
    public static Color Alert =>
        Color.FromArgb(0xFF, 0xB0, 0x20);

    /// <summary>Knob emphasis on the accent track.</summary>
    public static Color KnobOn  => Color.White;
    /// <summary>Knob emphasis on the neutral track.</summary>
    public static Color KnobOff => Color.FromArgb(0xB2, 0xB7, 0xC0);

    /// <summary>Danger gradient, top stop, dark mode only.</summary>
    public static Color DangerTopDark    => Color.FromArgb(0x26, 0x13, 0x18);
    /// <summary>Danger gradient, bottom stop, dark mode only.</summary>
    public static Color DangerBottomDark => Color.FromArgb(0x15, 0x0F, 0x12);

    /// <summary>Text ink for a tone.</summary>
    public static Color Ink(DsTone tone)
    {
        // Unlisted tones fall back to the foreground ink. Alert, the knob colours and the dark
        // danger stops above are fixed values that do not follow Theme.
        switch (tone)
        {
            case DsTone.Accent:  return Theme.Accent;
            case DsTone.Success: return Theme.Green;
            case DsTone.Warning: return Theme.Warning;
            case DsTone.Danger:  return Theme.Danger;
            default:             return Theme.Fg;
        }
    }
}
