using System.Windows.Forms;

namespace PaviseApp;

/// <summary>
/// Shared activation yield policy for keyboard, synthesized accessibility,
/// and drag paths.
/// </summary>
internal static class DsInteraction
{
    /// <summary>Returns false if the control is gone, disabled or busy.</summary>
    public static bool CanActivate(Control control, bool busy) =>
        control != null && !control.IsDisposed && control.Enabled && !busy;

    /// <summary>Convenience overload for compact dynamic controls.</summary>
    public static bool CanActivate(Control control) =>
        CanActivate(control, control is IBusyInteractive busyAware && busyAware.Busy);
}
