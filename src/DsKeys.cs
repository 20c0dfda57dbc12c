using System.Windows.Forms;

namespace PaviseApp;

/// <summary>
/// Shared dispatch predicates for the dynamic overlay controls. Button, toggle,
/// and segmented control delegate their activation-key policy here;
/// KeyDown/KeyUp/Click remain the action owners.
/// </summary>
internal static class DsKeys
{
    /// <summary>
    /// Whether <paramref name="keyCode"/> is a dynamic-overlay activation key.
    /// </summary>
    public static bool IsActivation(Keys keyCode)
    {
        return keyCode == Keys.Enter || keyCode == Keys.Space;
    }

    /// <summary>
    /// True when the key part of <paramref name="keyData"/> is Enter or Space.
    /// </summary>
    public static bool IsActivationInput(Keys keyData)
    {
        // Masking with KeyCode drops modifiers, so Shift+Enter still counts here.
        return IsActivation(keyData & Keys.KeyCode);
    }

    /// <summary>
    /// Plain (unmodified, not yet handled) activation gate.
    /// </summary>
    public static bool IsPlainActivation(KeyEventArgs e)
    {
        // Already-handled events and any held modifier block activation.
        return e != null && !e.Handled
            && e.Modifiers == Keys.None
            && IsActivation(e.KeyCode);
    }

    /// <summary>
    /// True for keys that move the focused segment: Left/Right and
    /// Home/End. Callers gate on Enabled and no modifiers.
    /// </summary>
    public static bool IsHorizontalNavigation(Keys keyCode)
    {
        return keyCode == Keys.Left || keyCode == Keys.Right
            || keyCode == Keys.Home || keyCode == Keys.End;
    }

    /// <summary>
    /// The index a navigation key selects among <paramref name="count"/> items
    /// standing at <paramref name="current"/> (which may be out of range when
    /// focus sits on a disabled item). Left/Right/Home/End clamp at BOTH ends:
    /// they return the same index, which the caller treats as a no-op rather
    /// than a wrap, so a sixteen-item scale reaches either end only by walking
    /// there. -1 when the key is not a navigation key or there is nothing to
    /// select.
    /// </summary>
    public static int NavigateHorizontal(Keys keyCode, int current, int count)
    {
        if (count <= 0) return -1;
        // An out-of-range current is clamped first: current 9 of 5 is treated as 4, and Right then
        // returns 4, a no-op.
        if (current < 0) current = 0;
        if (current >= count) current = count - 1;
        switch (keyCode)
        {
            // There is no wrap at either end; Left at 0 returns 0.
            case Keys.Left:  return current > 0 ? current - 1 : current;
            case Keys.Right: return current < count - 1 ? current + 1 : current;
            case Keys.Home:  return 0;
            case Keys.End:   return count - 1;
            default:         return -1;
        }
    }

    /// <summary>
    /// Whether the key combination means focus traversal (Tab or Shift+Tab).
    /// </summary>
    public static bool IsTab(Keys keys)
    {
        // Only bare Tab or Shift+Tab count; Ctrl+Tab and Alt+Tab do not.
        return keys == Keys.Tab || keys == (Keys.Tab | Keys.Shift);
    }

    /// <summary>
    /// Whether a dropdown owner's pre-dispatch gesture opens its menu.
    /// </summary>
    public static bool IsDropdownOpen(Keys keys, bool menuButton)
    {
        // F4 and Alt+Down open every dropdown; menu buttons open only on Apps or Shift+F10, never
        // on plain keys.
        if (keys == Keys.F4 || keys == (Keys.Alt | Keys.Down)) return true;
        if (menuButton) return keys == Keys.Apps || keys == (Keys.Shift | Keys.F10);
        // These need an exact match, so any modifier with Space, Enter or an arrow does not open
        // the menu.
        return keys == Keys.Space || keys == Keys.Enter || keys == Keys.Down || keys == Keys.Up;
    }
}
