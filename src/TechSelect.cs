/*
 * Shows a string list as an owner-drawn combo box whose choices open in a context menu kept by a
 * DropdownHost. SetItems copies the list and clamps the selection. SetSilently and SelectIndex
 * change the selection, and only SelectIndex closes the menu and raises SelectionChanged, and only
 * when the index really changes. Every selection change goes through UpdateSelection, which
 * refreshes Text, the badge tags of an existing menu, accessibility clients and the painting. The
 * menu is built lazily on first open. Mouse, click and command keys are routed through the host,
 * and OnClick opens the menu only when the host's ConsumeCloseClick returns false.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PaviseApp
{
// ==============================================================================
// Owner-drawn "techy" controls
// ==============================================================================
#region Controls

// Owner-drawn drop-down selector backed by a context menu.
internal class TechSelect : FxControl
{
#region System plumbing
    /// <summary>
    /// Assigned once in the constructor and disposed with the control. It holds the attached menu
    /// and answers whether it is created or visible.
    /// </summary>
    private readonly DropdownHost dropdown;
#endregion

#region Presentation
    /// <summary>
    /// Switches OnPaint to PaintRounded. The setter repaints only when the value actually changes.
    /// </summary>
    internal bool RoundedStyle
    {
        get { return roundedStyle; }
        set { if (roundedStyle == value) return; roundedStyle = value; Invalidate(); }
    }
    private bool roundedStyle;
#endregion

    /// <summary>
    /// Never null. After SetItems no entry is null either, because null values are stored as "".
    /// </summary>
    private string[] items = new string[0];
    /// <summary>
    /// -1 means nothing is selected. Any other value is a valid index into items, because SetItems
    /// clamps it and both setters reject out-of-range indexes.
    /// </summary>
    private int selectedIndex = -1;
    private string badgeText = "";
    /// <summary>
    /// Raised only from SelectIndex, with the new index, and only when it differs from the previous
    /// one.
    /// </summary>
    public event Action<int> SelectionChanged;

    public int SelectedIndex { get { return selectedIndex; } }
    public int Count { get { return items.Length; } }
    public string SelectedText { get { return selectedIndex >= 0 && selectedIndex < items.Length ? items[selectedIndex] : ""; } }
    public bool DropDownCreated { get { return dropdown.IsCreated; } }
    public bool DropDownVisible { get { return dropdown.IsVisible; } }
    public ContextMenuStrip DropDown { get { return dropdown.Menu; } }
    public Rectangle LastPlacement { get { return dropdown.LastPlacement; } }
    /// <summary>
    /// A null value is stored as "". Assigning also runs UpdateSelection, so the new badge reaches
    /// an already built menu.
    /// </summary>
    public virtual string CurrentBadge { get { return badgeText; } set { badgeText = value ?? ""; UpdateSelection(); } }
    /// <summary>
    /// When a subclass returns true, Escape is swallowed and closes the drop-down even if no menu
    /// is open.
    /// </summary>
    protected virtual bool ConsumeEscapeWithoutMenu { get { return false; } }
    /// <summary>
    /// When a subclass returns a value below the item count, BuildMenu switches to the
    /// scrolling-list layout.
    /// </summary>
    protected virtual int MaximumVisibleItems { get { return int.MaxValue; } }
    /// <summary>
    /// Keeps the text clear of the drop arrow on the right. Width and height never drop below 1, so
    /// very small controls still get a valid rectangle.
    /// </summary>
    public Rectangle TextBounds { get { return new Rectangle(Theme.S(12), 0, Math.Max(1, Width - Theme.S(46)), Math.Max(1, Height)); } }

    public TechSelect()
    {
        Size = new Size(Theme.S(220), Theme.S(32));
        Font = DsType.Font(DsText.Body);
        ForeColor = Theme.Fg;
        TabStop = true;
        AccessibleRole = AccessibleRole.ComboBox;
        SetStyle(ControlStyles.Selectable, true);
        dropdown = new DropdownHost(this);
    }

    /// <summary>
    /// Compares entries one by one, treating null as "". An identical list keeps the menu and
    /// selection and does nothing. A changed list keeps the old index where it fits. With the
    /// initial -1 and a non-empty list, Max(0, Min(-1, n-1)) selects item 0. Index 5 with a new
    /// length of 3 becomes 2, and an empty list gives -1. No SelectionChanged is raised for this
    /// clamping.
    /// </summary>
    public void SetItems(string[] values)
    {
        if (IsDisposed) return;
        var next = values ?? new string[0];
        bool same = next.Length == items.Length;
        for (int i = 0; same && i < next.Length; i++) same = (next[i] ?? "") == items[i];
        if (!same)
        {
            dropdown.Close();
            items = new string[next.Length];
            for (int i = 0; i < items.Length; i++) items[i] = next[i] ?? "";
            selectedIndex = items.Length == 0 ? -1 : Math.Max(0, Math.Min(selectedIndex, items.Length - 1));
            UpdateSelection();
        }
    }

    /// <summary>
    /// Used to sync from outside. It ignores out-of-range and unchanged indexes, works even when
    /// the control cannot interact, and neither closes the menu nor raises SelectionChanged.
    /// </summary>
    public void SetSilently(int index)
    {
        if (IsDisposed || index < 0 || index >= items.Length) return;
        if (selectedIndex == index) return;
        selectedIndex = index;
        UpdateSelection();
    }

    /// <summary>
    /// Requires CanInteract. It closes the menu and refreshes even when the index is unchanged. The
    /// event fires after UpdateSelection, so handlers already see the new Text.
    /// </summary>
    public void SelectIndex(int index)
    {
        if (IsDisposed || !CanInteract || index < 0 || index >= items.Length) return;
        bool changed = selectedIndex != index;
        selectedIndex = index;
        dropdown.Close();
        UpdateSelection();
        if (changed) { var h = SelectionChanged; if (h != null) h(index); }
    }

    /// <summary>
    /// Only the selected row gets a badge, and only while CurrentBadge is non-empty. All other rows
    /// get null.
    /// </summary>
    protected virtual MenuBadge BadgeFor(int index)
    {
        string value = CurrentBadge;
        return index == selectedIndex && value.Length > 0 ? new MenuBadge(value, true) : null;
    }

    /// <summary>
    /// Retags menu items by position. In the scrolling layout the menu holds a single host item, so
    /// only index 0 is retagged there. Accessibility clients are notified only once a window handle
    /// exists.
    /// </summary>
    private void UpdateSelection()
    {
        Text = SelectedText;
        var menu = dropdown.Menu;
        if (menu != null)
            for (int i = 0; i < menu.Items.Count; i++)
                menu.Items[i].Tag = BadgeFor(i);
        if (IsHandleCreated)
            AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
        Invalidate();
    }

    /// <summary>
    /// Width is the widest item text plus its badge plus padding, never below the control width or
    /// S(170), fitted to the screen's working area. The layout is either one scrolling list or one
    /// fixed-height item per entry. Either way the menu Region is clipped to the same TechPath
    /// outline.
    /// </summary>
    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Renderer = new TechMenuRenderer();
        menu.BackColor = Theme.Card; menu.ForeColor = Theme.Fg; menu.Font = DsType.Font(DsText.Body);
        menu.ShowImageMargin = false; menu.ShowCheckMargin = false;
        menu.AutoSize = false; menu.AutoClose = true;
        menu.Padding = new Padding(Theme.S(6));
        menu.DropShadowEnabled = false;
        int maxW = Math.Max(Width, Theme.S(170));
        for (int i = 0; i < items.Length; i++)
        {
            var badge = BadgeFor(i);
            string badgeText = badge == null ? "" : badge.Text;
            // Rows without a badge add no width. Badged rows add the badge text measured in the
            // mono badge font plus S(34).
            int badgeW = (badgeText.Length > 0
                ? TextRenderer.MeasureText(badgeText, DsType.MonoFor(DsMono.Badge, badgeText)).Width + Theme.S(34)
                : 0);
            maxW = Math.Max(maxW, TextRenderer.MeasureText(
                items[i], menu.Font, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
                + badgeW + Theme.S(30));
        }
        var workingArea = Screen.FromControl(this).WorkingArea;
        maxW = DsPopup.Fit(new Size(maxW, 1), workingArea, Theme.S(20), Theme.S(170)).Width;
        if (items.Length > MaximumVisibleItems)
        {
            // Long lists go into a single scrolling list hosted inside the menu,
            // so the menu itself does not scroll.
            maxW = DsPopup.Fit(new Size(maxW + SystemInformation.VerticalScrollBarWidth, 1), workingArea, Theme.S(20), Theme.S(170)).Width;
            // One S(34) row per visible item, capped by the working-area height minus S(20) and
            // the menu padding. For example, MaximumVisibleItems 8 gives 8 × S(34) if the screen
            // is tall enough.
            int viewportH = Math.Min(Theme.S(34) * Math.Max(1, MaximumVisibleItems),
                Math.Max(1, workingArea.Height - Theme.S(20) - menu.Padding.Vertical));
            var list = new SelectScrollList(this, items,
                Math.Max(1, maxW - menu.Padding.Horizontal), viewportH);
            var host = new ToolStripControlHost(list) { AutoSize = false, Margin = Padding.Empty, Padding = Padding.Empty, Size = list.Size };
            menu.Items.Add(host);
            menu.Size = new Size(maxW, viewportH + menu.Padding.Vertical);
            // The menu is reused across openings, so the list is resynced with the current
            // selection and focused each time the menu opens.
            menu.Opened += (_, __) => { if (!list.IsDisposed) { list.SelectedIndex = selectedIndex; list.Focus(); } };
            menu.PerformLayout();
            using (var path = Theme.TechPath(new Rectangle(0, 0, menu.Width, menu.Height), Theme.S(8)))
                menu.Region = new Region(path);
            return menu;
        }
        int itemH = Theme.S(34);
        int height = menu.Padding.Vertical;
        for (int i = 0; i < items.Length; i++)
        {
            // The for-loop variable is shared across iterations, so each click handler needs its
            // own copy of the index.
            int idx = i;
            var item = new ToolStripMenuItem(items[i]);
            item.AutoSize = false; item.Margin = Padding.Empty;
            item.Size = new Size(Math.Max(1, maxW - menu.Padding.Horizontal), itemH); item.ForeColor = Theme.Fg;
            item.Tag = BadgeFor(i);
            // Routing through SelectIndex closes the menu and raises SelectionChanged like any
            // other selection.
            item.Click += (_, __) => SelectIndex(idx);
            menu.Items.Add(item);
            height += item.Height;
        }
        // Height is the padding plus one itemH per visible row, capped by the working area minus
        // S(20). For example, 3 items with no limit give padding + 3 × S(34).
        int visible = Math.Min(items.Length, Math.Max(1, MaximumVisibleItems));
        int visibleH = Math.Min(height, menu.Padding.Vertical + visible * itemH);
        visibleH = Math.Min(visibleH, Math.Max(1, workingArea.Height - Theme.S(20)));
        menu.Size = new Size(maxW, Math.Max(1, visibleH));
        menu.PerformLayout();
        using (var path = Theme.TechPath(new Rectangle(0, 0, menu.Width, menu.Height), Theme.S(8)))
            menu.Region = new Region(path);
        return menu;
    }

    /// <summary>
    /// Builds only when the host holds no menu. Later calls return the held menu unchanged,
    /// including its item widths.
    /// </summary>
    protected ContextMenuStrip EnsureMenu()
    {
        var existing = dropdown.Menu;
        if (existing != null) return existing;
        dropdown.Attach(BuildMenu());
        return dropdown.Menu;
    }

    /// <summary>
    /// Acts as a toggle: a second call while the menu is visible closes it. It does nothing when
    /// disposed, non-interactive, hidden or empty.
    /// </summary>
    protected void OpenDropDown()
    {
        if (IsDisposed || !CanInteract || !Visible || items.Length == 0) return;
        if (dropdown.IsVisible)
        {
            dropdown.Close();
            return;
        }
        ContextMenuStrip menu = EnsureMenu();
        if (menu == null) return;
        dropdown.Show(menu);
        // Highlight the row of the current selection once the menu is shown.
        if (dropdown.Menu == menu && selectedIndex >= 0 && selectedIndex < menu.Items.Count)
            menu.Items[selectedIndex].Select();
        Invalidate();
    }

    public void CloseDropDown()
    {
        dropdown.Close();
    }

    /// <summary>
    /// Tells the host about the press before taking focus, for the left button only and only when
    /// interaction is allowed.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && CanInteract)
        {
            dropdown.NoteMouseDown();
            Focus();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left) dropdown.NoteMouseUp();
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (!dropdown.ConsumeCloseClick()) OpenDropDown();
    }

    /// <summary>
    /// Escape is checked first so subclasses can claim it. Other keys go to the host, which is
    /// given OpenDropDown as the action to run.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys keys)
    {
        if (keys == Keys.Escape && ConsumeEscapeWithoutMenu)
        {
            dropdown.Close();
            return true;
        }
        if (dropdown.HandleCommandKey(keys, false, OpenDropDown)) return true;
        return base.ProcessCmdKey(ref message, keys);
    }

    protected override AccessibleObject CreateAccessibilityInstance()
    {
        return new SelectAccessibleObject(this);
    }

    // Exposes the selected text as Value, an open action, and the
    // expanded/collapsed state of the drop-down.
    private sealed class SelectAccessibleObject : FxAccessibleObject
    {
        private readonly TechSelect owner;

        public override string Value
        {
            get { return owner.SelectedText; }
        }

        public override string DefaultAction
        {
            get { return DsLabels.Pick("展开选项", "Open choices"); }
        }

        public override AccessibleStates State
        {
            get { return base.State | (owner.DropDownVisible ? AccessibleStates.Expanded : AccessibleStates.Collapsed); }
        }

        internal SelectAccessibleObject(TechSelect select) : base(select)
        {
            owner = select;
        }

        /// <summary>
        /// Goes through OpenDropDown, so invoking it while the menu is open closes the menu.
        /// </summary>
        public override void DoDefaultAction()
        {
            owner.OpenDropDown();
        }
    }

    /// <summary>
    /// The background is filled before the size check, so even controls too small to draw are
    /// cleared. The border and arrow use the accent colour while the control is enabled and either
    /// focused or open. The gradient top lightens slightly with hover.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        FillBg(g);
        if (Width < 2 || Height < 2) return;
        if (RoundedStyle) { PaintRounded(g); return; }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        bool active = Enabled && (Focused || DropDownVisible);
        float hover = State.HoverIfEnabled;
        using (var path = Theme.TechPath(r, Theme.S(7)))
        {
            using (var b = new LinearGradientBrush(DsPaint.GradientRect(r),
                Col.Lerp(Theme.CardHover, Color.White, hover * .025f), Theme.Card, LinearGradientMode.Vertical))
                g.FillPath(b, path);
            using (var p = new Pen(active ? Col.Alpha(Theme.Accent, 180) : Col.Lerp(Theme.Stroke, Theme.StrokeHi, hover)))
                g.DrawPath(p, path);
            PaintBusy(g, r, path);
        }
        TextRenderer.DrawText(g, SelectedText, DsType.Font(DsText.Body), TextBounds,
            Enabled ? Theme.Fg : Theme.Faint,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        DsPaint.DropArrow(g, Width - Theme.S(19), Height / 2, Theme.S(4), DropDownVisible,
            !Enabled ? Theme.Faint : active ? Theme.Accent : Theme.Dim);
    }

    /// <summary>
    /// The fill blends from Inset toward CardHover by the hover amount, and fully while open. The
    /// chevron is three points: with dir = 1 the outer points sit at ay - aw/2 and the middle at ay
    /// + aw/2, a downward V. While open, dir = -1 flips it upward.
    /// </summary>
    private void PaintRounded(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var p = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Theme.S(7)))
        {
            using (var bg = new SolidBrush(Col.Lerp(Theme.Inset, Theme.CardHover, DropDownVisible ? 1f : State.HoverIfEnabled)))
                g.FillPath(bg, p);
            using (var bd = new Pen(Enabled && (DropDownVisible || Focused) ? Theme.Accent : Col.Lerp(Theme.Stroke, Theme.StrokeHi, State.HoverIfEnabled)))
                g.DrawPath(bd, p);
            PaintBusy(g, ClientRectangle, p);
        }
        TextRenderer.DrawText(g, SelectedText, Theme.UI(9.5f, false),
            new Rectangle(Theme.S(11), 0, Math.Max(1, Width - Theme.S(40)), Height),
            Enabled ? Theme.Fg : Theme.Dim,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        int ax = Width - Theme.S(21), ay = Height / 2, aw = Theme.S(4);
        int dir = DropDownVisible ? -1 : 1;
        using (var ap = new Pen(Enabled ? Theme.Accent : Theme.Dim, Theme.S(2)))
            g.DrawLines(ap, new[] { new Point(ax - aw, ay - dir * aw / 2), new Point(ax, ay + dir * aw / 2), new Point(ax + aw, ay - dir * aw / 2) });
    }

    /// <summary>
    /// The host is disposed only on an explicit dispose, not from a finalizer.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) dropdown.Dispose();
        base.Dispose(disposing);
    }
}
#endregion
}
