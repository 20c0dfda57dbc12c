using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PaviseApp;

/// <summary>
/// Owns exactly one dropdown ContextMenuStrip for a control. A same-control
/// mouse gesture closes rather than reopening, and moving, resizing, hiding,
/// disabling or busying the owner closes the menu.
/// </summary>
internal sealed class DropdownHost : IDisposable
{
    private readonly Control owner;
    private readonly IBusyInteractive busyAware;
    private readonly FxControl busySource;
    private readonly List<Control> watched = new List<Control>();
    private ContextMenuStrip menu;
    private ContextMenuStrip retired;
    /// <summary>
    /// Set when a mouse gesture on the owner closed the menu, so the following click closes instead
    /// of reopening.
    /// </summary>
    private bool closeOnClick;
    private bool disposed;

    // Logical units, scaled through Theme.S.
    public int GapLogical = 4;
    public int EdgeMarginLogical = 6;
    public bool AlignRight;

    public DropdownHost(Control owner)
    {
        if (owner == null) throw new ArgumentNullException("owner");
        this.owner = owner;
        busyAware = owner as IBusyInteractive;
        busySource = owner as FxControl;
        // Busy changes are heard only from an FxControl owner; other busy-aware owners are checked
        // through OwnerCanInteract at Show.
        if (busySource != null) busySource.BusyChanged += OwnerBusyChanged;
        owner.ParentChanged += ContextChanged;
        owner.LocationChanged += ContextChanged;
        owner.SizeChanged += ContextChanged;
        owner.HandleDestroyed += ContextChanged;
        owner.VisibleChanged += OwnerVisibleChanged;
        owner.EnabledChanged += OwnerEnabledChanged;
        owner.Disposed += OwnerDisposed;
    }

    public event EventHandler Closed;

    public Control Owner { get { return owner; } }

    /// <summary>Current native menu, or null when not created/disposed.</summary>
    public ContextMenuStrip Menu { get { return (menu != null && !menu.IsDisposed) ? menu : null; } }
    public bool IsCreated { get { return Menu != null; } }
    public bool IsVisible { get { return IsCreated && menu.Visible; } }
    public Rectangle LastPlacement { get; private set; }
    public bool OwnerCanInteract
    {
        get { return !disposed && !owner.IsDisposed && owner.Enabled && (busyAware == null || busyAware.CanInteract); }
    }

    /// <summary>Record a primary MouseDown while a native menu is open.</summary>
    public void NoteMouseDown() { closeOnClick = closeOnClick || IsVisible; }
    /// <summary>Forget the pending click on every non-close MouseUp path.</summary>
    public void NoteMouseUp() { closeOnClick = false; }
    /// <summary>Consume one recorded close gesture; return true when closed.</summary>
    public bool ConsumeCloseClick()
    {
        // This consumes a gesture when one is pending or a menu is still showing, and either way
        // leaves nothing open.
        if (!closeOnClick && !IsVisible) return false;
        closeOnClick = false;
        Close();
        return true;
    }

    /// <summary>Screen rectangle for a menu of the given size.</summary>
    public Rectangle Placement(Size size)
    {
        // Placement uses the work area of the screen holding the owner, so the menu avoids the
        // taskbar.
        Rectangle work = Screen.FromControl(owner).WorkingArea;
        Rectangle anchor = owner.RectangleToScreen(owner.ClientRectangle);
        return DsPopup.Place(anchor, size, work, Theme.S(GapLogical),
                             Theme.S(EdgeMarginLogical), AlignRight);
    }

    /// <summary>Record an already-built menu without showing it.</summary>
    public void Attach(ContextMenuStrip next)
    {
        // Attaching the current menu again is a no-op; any other menu replaces the current one,
        // which Close closes first, and the menu kept from the last close is disposed.
        if (next != null && ReferenceEquals(next, menu)) return;
        Close();
        if (retired != null) retired.Dispose();
        retired = null;
        if (next != null)
        {
            // The host owns every menu passed in, so a menu arriving after disposal is disposed
            // here rather than leaked.
            if (disposed || owner.IsDisposed) { next.Dispose(); return; }
            closeOnClick = false;
            menu = next;
            next.Closing += MenuClosing;
            next.Closed += MenuClosed;
            WatchContext();
        }
    }

    /// <summary>Show or close through the busy/disposal gate.</summary>
    public void Show(ContextMenuStrip next)
    {
        if (next == null) { Close(); return; }
        bool reusing = ReferenceEquals(next, menu);
        // A refused new menu is disposed here; a refused current menu is already closed by
        // Close.
        if (!OwnerCanInteract)
        {
            Close();
            if (!reusing) next.Dispose();
            return;
        }
        if (!reusing) Attach(next);
        // Attach may have dropped the menu (owner disposed), so stop before showing a disposed
        // strip.
        if (!ReferenceEquals(next, menu)) return;
        closeOnClick = false;
        // Measure/place in screen space, then convert to owner coordinates.
        Rectangle placement = LastPlacement = Placement(next.Size);
        // The strip is shrunk to the clamped placement so an oversized menu fits the work area.
        if (next.Size != placement.Size) next.Size = placement.Size;
        // Show takes owner-client coordinates, so the screen placement is converted. A failing
        // Show still closes and disposes the menu before rethrowing.
        try { next.Show(owner, owner.PointToClient(placement.Location)); }
        catch { Close(); throw; }
        if (!owner.IsDisposed) owner.Invalidate(); // chevron state
    }

    /// <summary>Close exactly one current menu and detach its event hooks.</summary>
    public void Close()
    {
        var owned = menu;
        // The field is cleared and the handlers are removed before closing, so MenuClosed cannot
        // re-enter Close for this menu.
        menu = null;
        UnwatchContext();
        if (owned != null)
        {
            owned.Closing -= MenuClosing;
            owned.Closed -= MenuClosed;
            try
            {
                if (!owned.IsDisposed && owned.Visible) owned.Close();
            }
            finally
            {
                // The closed strip is kept until the next menu replaces it or the owner is disposed:
                // after a pick, the toolkit's message loop still holds it for the click that follows.
                retired = owned;
            }
            // Closed fires only when a menu was actually held.
            var handler = Closed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
        if (!owner.IsDisposed) owner.Invalidate();
    }

    /// <summary>
    /// The shared pre-dispatch policy for a dropdown owner. Escape closes and
    /// is consumed only while a menu exists. Tab closes before its normal
    /// focus traversal continues. Open gestures run <paramref name="open"/>
    /// and are consumed.
    /// </summary>
    public bool HandleCommandKey(Keys keys, bool menuButton, Action open)
    {
        // Escape is left unconsumed without a menu so it reaches the form.
        if (keys == Keys.Escape) { if (!IsCreated) return false; Close(); return true; }
        if (DsKeys.IsTab(keys)) { Close(); return false; }
        if (DsKeys.IsDropdownOpen(keys, menuButton)) { if (open != null) open(); return true; }
        return false;
    }

    private void MenuClosing(object sender, ToolStripDropDownClosingEventArgs args)
    {
        // A click that closed the menu while the cursor was over the owner is recorded, so the
        // owner's MouseUp closes rather than reopening.
        if (args.CloseReason == ToolStripDropDownCloseReason.AppClicked && !owner.IsDisposed
            && owner.IsHandleCreated && owner.ClientRectangle.Contains(owner.PointToClient(Cursor.Position)))
            closeOnClick = true;
    }
    private void MenuClosed(object sender, ToolStripDropDownClosedEventArgs args)
    {
        // Only the current menu's Closed tears down; events from replaced menus are ignored.
        if (ReferenceEquals(sender, menu)) Close();
    }

    private void WatchContext()
    {
        UnwatchContext();
        // The placement is computed once in screen space, so moving, resizing, hiding, reparenting
        // or scrolling any ancestor closes the menu.
        for (Control p = owner.Parent; p != null; p = p.Parent)
        {
            watched.Add(p);
            p.LocationChanged += ContextChanged;
            p.SizeChanged += ContextChanged;
            p.VisibleChanged += ContextChanged;
            p.ParentChanged += ContextChanged;
            ScrollableControl s = p as ScrollableControl;
            if (s != null) s.Scroll += ContextScrolled;
        }
    }
    private void UnwatchContext()
    {
        foreach (Control p in watched)
        {
            p.LocationChanged -= ContextChanged;
            p.SizeChanged -= ContextChanged;
            p.VisibleChanged -= ContextChanged;
            p.ParentChanged -= ContextChanged;
            ScrollableControl s = p as ScrollableControl;
            if (s != null) s.Scroll -= ContextScrolled;
        }
        watched.Clear();
    }
    private void ContextChanged(object sender, EventArgs args) { Close(); }
    private void ContextScrolled(object sender, ScrollEventArgs args) { Close(); }
    private void OwnerVisibleChanged(object sender, EventArgs args) { if (!owner.Visible) Close(); }
    private void OwnerEnabledChanged(object sender, EventArgs args) { if (!owner.Enabled) Close(); }
    private void OwnerBusyChanged(object sender, EventArgs args)
    {
        if (busyAware != null && busyAware.Busy) Close();
    }
    private void OwnerDisposed(object sender, EventArgs args) { Dispose(); }

    public void Dispose()
    {
        // Dispose can run twice, from the caller and from owner.Disposed; only the first call
        // acts.
        if (disposed) return;
        disposed = true;
        // The menu is closed and released while the owner hooks are still attached, then they
        // are removed.
        Attach(null);
        if (busySource != null) busySource.BusyChanged -= OwnerBusyChanged;
        owner.ParentChanged -= ContextChanged;
        owner.LocationChanged -= ContextChanged;
        owner.SizeChanged -= ContextChanged;
        owner.HandleDestroyed -= ContextChanged;
        owner.VisibleChanged -= OwnerVisibleChanged;
        owner.EnabledChanged -= OwnerEnabledChanged;
        owner.Disposed -= OwnerDisposed;
    }
}
