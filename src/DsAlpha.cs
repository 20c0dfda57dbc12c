namespace PaviseApp;

/// <summary>
/// Dynamic-shell scrim and veil alphas, owned by the shell.
/// </summary>
internal static class DsAlpha
{
    /// <summary>Veil over a disabled button's face.</summary>
    public const int VeilButton = 158;

    /// <summary>Veil over a disabled toggle knob, keeping the knob behind the track.</summary>
    public const int VeilToggle = 105;

    /// <summary>Light mode: veil over a control whose surface is light.</summary>
    public const int VeilTierLight = 104;

    /// <summary>Dark mode: veil over a control whose surface is dark.</summary>
    public const int VeilTierDark = 138;

    /// <summary>The tier that applies to the current mode.</summary>
    public static int VeilTier => Theme.LightMode ? VeilTierLight : VeilTierDark;

    /// <summary>How far the face darkens toward black while pressed.</summary>
    public const int PressDarken = 45;

    /// <summary>Highlight over a neutral button's face at full hover strength.</summary>
    public const int HoverLight = 16;

    public const int KnobShadow = 70;

    /// <summary>Busy-phase rail track opacity.</summary>
    public const int BusyRail = 110;

    /// <summary>Busy sweep segment opacity.</summary>
    public const int BusySweep = 235;
}
