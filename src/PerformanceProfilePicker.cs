/*
 * A button-style picker shows the current profile's title and opens a themed popup list of
 * profiles, each with a title and a description. The caller supplies the profile values in display
 * order, plus callbacks for each entry's title and description and the list's accessible name.
 * Open builds a fresh ContextMenuStrip hosting a ProfileList and hands it to the DropdownHost. The
 * list reports a pick, a cancel or a Tab back through events, and every handler first checks that
 * its strip is still the host's current menu. Only a pick made in the list raises
 * SelectionChanged, while SetSilently updates the value without it. QuantumProfiles supplies the
 * titles, descriptions and stored setting for the quantum variant.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
    // 下拉式性能档位选择器：按钮显示当前档位，点击弹出带说明的列表。
    internal class PerformanceProfilePicker : FxControl {
        /// <summary>
        /// Holds a profile value taken from order, not a position in it; the constructor and
        /// SetSilently only ever store values found in order.
        /// </summary>
        int selected;
        protected ToolStripDropDown popup;
        /// <summary>
        /// The list from the most recent Open, kept so SetSilently can move its check mark while
        /// the popup is showing.
        /// </summary>
        protected ProfileList list;
        /// <summary>
        /// True only while this picker's popup is the host's current menu; the host's Closed
        /// handler clears it.
        /// </summary>
        bool open;
        protected readonly DropdownHost dropdown;
        /// <summary>
        /// A private copy of the caller's array, so later changes to that array cannot alter the
        /// list.
        /// </summary>
        readonly int[] order;
        readonly Func<int, string> title;
        readonly Func<int, string> description;
        readonly Func<string> listName;
        /// <summary>
        /// A position in order, not a profile value; the list draws a divider line above the row at
        /// that position, and -1 draws none.
        /// </summary>
        readonly int separatorBefore;

        internal int SelectedIndex { get { return selected; } }

        internal event EventHandler SelectionChanged;

        /// <summary>
        /// Values missing from order are ignored. This path never raises SelectionChanged, so code
        /// can set the picker from stored settings without it looking like a user choice.
        /// </summary>
        internal void SetSilently(int index) {
            if (IsDisposed || Array.IndexOf(order, index) < 0) {
                return;
            }
            selected = index;
            AccessibleDescription = description(index);
            if (list != null && !list.IsDisposed) {
                list.SetSelected(index);
            }
            if (IsHandleCreated) {
                AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            }
            Invalidate();
        }

        /// <summary>
        /// Each callback is checked here because painting and the list call them without null
        /// checks. The first entry in order becomes the initial selection.
        /// </summary>
        internal PerformanceProfilePicker(int[] order, Func<int, string> title, Func<int, string> description, Func<string> listName, int separatorBefore = -1) {
            if (order == null || order.Length == 0) {
                throw new ArgumentException("选项顺序不能为空。", "order");
            }
            if (title == null) {
                throw new ArgumentNullException("title");
            }
            if (description == null) {
                throw new ArgumentNullException("description");
            }
            if (listName == null) {
                throw new ArgumentNullException("listName");
            }
            this.order = (int[])order.Clone();
            this.title = title;
            this.description = description;
            this.listName = listName;
            this.separatorBefore = separatorBefore;
            selected = order[0];
            Size = new Size(Theme.S(230), Theme.S(38));
            TabStop = true;
            AccessibleRole = AccessibleRole.ComboBox;
            // AlignRight is passed on to the host, which places and shows the popup.
            dropdown = new DropdownHost(this) { AlignRight = true };
            // Redraws the arrow and border when the popup closes by any route, not only through
            // Close.
            dropdown.Closed += delegate {
                open = false;
                if (!IsDisposed) {
                    Invalidate();
                }
            };
        }

        /// <summary>
        /// The fill blends toward the hover colour by the base hover value and is fully hovered
        /// while open. The border turns to the accent colour while the picker is enabled and either
        /// open or focused.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            FillBg(e.Graphics);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Theme.S(7))) {
                using (SolidBrush fill = new SolidBrush(Col.Lerp(Theme.Inset, Theme.CardHover, open ? 1f : hover.Value))) {
                    e.Graphics.FillPath(fill, path);
                }
                using (Pen border = new Pen(Enabled && (open || Focused) ? Theme.Accent : Col.Lerp(Theme.Stroke, Theme.StrokeHi, hover.Value))) {
                    e.Graphics.DrawPath(border, path);
                }
                PaintBusy(e.Graphics, ClientRectangle, path);
            }
            // Below S(200) of width the title may wrap to two lines; wider pickers keep it on one
            // line and cut it off with an ellipsis.
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter
                | (Width < Theme.S(200) ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine);
            TextRenderer.DrawText(e.Graphics, title(selected), Theme.UI(9.5f, false), new Rectangle(Theme.S(11), 0, Width - Theme.S(40), Height), Enabled ? Theme.Fg : Theme.Dim, flags);
            int cx = Width - Theme.S(21);
            int cy = Height / 2;
            using (Pen arrow = new Pen(Enabled ? Theme.Accent : Theme.Dim, Theme.S(2))) {
                int half = Theme.S(4);
                // dir flips the chevron. With half = 4 and dir = 1, the points sit at cy-2, cy+2
                // and cy-2, a V pointing down; while open, dir = -1 mirrors it upward.
                int dir = open ? -1 : 1;
                e.Graphics.DrawLines(arrow, new Point[] {
                    new Point(cx - half, cy - dir * half / 2),
                    new Point(cx, cy + dir * half / 2),
                    new Point(cx + half, cy - dir * half / 2)
                });
            }
        }

        protected override void OnGotFocus(EventArgs e) {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e) {
            base.OnLostFocus(e);
            Invalidate();
        }

        /// <summary>
        /// The press is reported to the host before focusing, so the host can tell a click that
        /// lands while the popup closes from a fresh click.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left && CanInteract) {
                dropdown.NoteMouseDown();
                Focus();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left) {
                dropdown.NoteMouseUp();
            }
        }

        /// <summary>
        /// CanInteract is checked again after base.OnClick, because Click handlers run inside it
        /// and may disable the picker.
        /// </summary>
        protected override void OnClick(EventArgs e) {
            if (!CanInteract) {
                return;
            }
            base.OnClick(e);
            if (!CanInteract) {
                return;
            }
            // A click the host counts as closing the popup, or any click while open, closes it, so
            // clicking the button toggles the popup rather than reopening it.
            if (dropdown.ConsumeCloseClick() || open) {
                Close();
                return;
            }
            Open();
        }

        /// <summary>
        /// The host decides which keys open or close the popup and calls the toggle below; keys it
        /// does not handle go to the normal processing.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (dropdown.HandleCommandKey(keyData, false, () => {
                if (open) {
                    Close();
                    return;
                }
                Open();
            })) {
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Each call builds a new strip and list. Handlers of an older list compare dropdown.Menu
        /// with their own strip and do nothing once it has been replaced.
        /// </summary>
        protected void Open() {
            if (!CanInteract || !Visible || open) {
                return;
            }
            ContextMenuStrip next = new ContextMenuStrip {
                Padding = Padding.Empty, Margin = Padding.Empty, BackColor = Theme.Card, AutoSize = false,
                AutoClose = true, ShowImageMargin = false, ShowCheckMargin = false, DropShadowEnabled = false
            };
            popup = next;
            ProfileList items = new ProfileList(selected, order, title, description, listName(), separatorBefore);
            // The list can act only while this strip is still the host's menu, so a list that is
            // closing stops taking input.
            items.CanInteract = () => CanInteract && ReferenceEquals(dropdown.Menu, next);
            list = items;

            Rectangle work = Screen.FromControl(this).WorkingArea;
            Rectangle self = RectangleToScreen(ClientRectangle);
            // Free screen space below and above the button, each less a margin of S(6), floored at
            // zero.
            int below = Math.Max(0, work.Bottom - self.Bottom - Theme.S(6));
            int above = Math.Max(0, self.Top - work.Top - Theme.S(6));
            Size fit = DsPopup.Fit(new Size(Theme.S(460), items.Height + 2), work, Theme.S(12), 1);
            // The list may not exceed its natural height or the larger of the two gaps. For
            // example, a 284-pixel list (32 + 4×56 + 28) with gaps of 200 below and 100 above is
            // capped at 198 and scrolls.
            int maxHeight = Math.Max(1, Math.Min(items.Height, Math.Max(above, below) - 2));
            // Both sides lose 2 pixels, one per border edge, and the strip is set 2 pixels larger
            // than the list below to match.
            items.Size = new Size(Math.Max(1, fit.Width - 2), Math.Max(1, Math.Min(fit.Height - 2, maxHeight)));
            items.EnsureActiveVisible();
            next.Items.Add(new ToolStripControlHost(items) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = items.Size });
            next.Size = new Size(items.Width + 2, items.Height + 2);

            // Closes first and only then applies the value, so SelectionChanged handlers see the
            // popup already closed and focus back on the picker.
            items.Picked += index => {
                if (!CanInteract || !ReferenceEquals(dropdown.Menu, next)) {
                    return;
                }
                Close();
                if (CanInteract) {
                    Focus();
                    SetSilently(index);
                    if (SelectionChanged != null) {
                        SelectionChanged(this, EventArgs.Empty);
                    }
                }
            };
            items.Cancelled += () => {
                if (!CanInteract || !ReferenceEquals(dropdown.Menu, next)) {
                    return;
                }
                Close();
                if (CanInteract) {
                    Focus();
                }
            };
            // Tab leaves the popup and moves focus on from the picker itself, forward or back, as
            // if the popup had not been open.
            items.Tabbed += forward => {
                if (!CanInteract || !ReferenceEquals(dropdown.Menu, next)) {
                    return;
                }
                Close();
                if (CanInteract) {
                    Focus();
                    if (Parent != null) {
                        Parent.SelectNextControl(this, forward, true, true, true);
                    }
                }
            };

            // Show may not leave this strip as the current menu, so open is read back from the
            // host instead of being set to true.
            dropdown.Show(next);
            open = ReferenceEquals(dropdown.Menu, next);
            if (open && CanInteract) {
                items.Focus();
            }
            Invalidate();
        }

        protected void Close() {
            dropdown.Close();
            open = false;
        }

        /// <summary>
        /// The host is disposed only on explicit disposal, not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                dropdown.Dispose();
            }
            base.Dispose(disposing);
        }

        // 弹出列表：标题行、可滚动的档位行、底部按键提示。
        protected sealed class ProfileList : Control {
            /// <summary>
            /// A list with a title row, a clipped and scrollable area of fixed-height rows, and a
            /// key-hint footer, drawn entirely in OnPaint.
            /// </summary>
            readonly int[] order;
            readonly Func<int, string> title;
            readonly Func<int, string> description;
            readonly int separatorBefore;
            /// <summary>
            /// Keyboard position within order. It starts at the selected value's position and moves
            /// only by keys, so SetSelected does not change it.
            /// </summary>
            int active;
            int selected;
            /// <summary>
            /// Scroll distance in pixels from the top of the first row, kept between 0 and
            /// MaxOffset.
            /// </summary>
            int offset;
            /// <summary>
            /// dragOffset and dragY record the scroll offset and pointer Y when a scrollbar drag
            /// starts; dragY is -1 when no drag is active.
            /// </summary>
            int dragOffset;
            internal Func<bool> CanInteract;
            int hoverRow = -1;
            int pressedRow = -1;
            int dragY = -1;
            /// <summary>
            /// Chooses which row is highlighted: the keyboard's active row when true, the row under
            /// the mouse when false.
            /// </summary>
            bool keyboard = true;
            readonly int row = Theme.S(56);
            readonly int header = Theme.S(32);
            readonly int footer = Theme.S(28);

            internal event Action<int> Picked;
            internal event Action Cancelled;
            internal event Action<bool> Tabbed;

            /// <summary>
            /// When no CanInteract callback is set, the list is interactive whenever it is enabled
            /// and not disposed.
            /// </summary>
            bool Interactive {
                get { return !IsDisposed && Enabled && (CanInteract == null || CanInteract()); }
            }

            int ViewHeight {
                get { return Math.Max(1, Height - header - footer); }
            }

            /// <summary>
            /// For 9 rows of 56 and a 224-pixel view, MaxOffset is 504 - 224 = 280.
            /// </summary>
            int MaxOffset {
                get { return Math.Max(0, row * order.Length - ViewHeight); }
            }

            /// <summary>
            /// The thumb is the view's share of the content, at least S(20): 224×224/504 gives 99
            /// for the example above.
            /// </summary>
            int ThumbHeight {
                get { return Math.Min(ViewHeight, Math.Max(Theme.S(20), ViewHeight * ViewHeight / (row * order.Length))); }
            }

            internal ProfileList(int selected, int[] order, Func<int, string> title, Func<int, string> description, string accessibleName, int separatorBefore) {
                this.selected = selected;
                this.order = order;
                this.title = title;
                this.description = description;
                this.separatorBefore = separatorBefore;
                active = Array.IndexOf(order, selected);
                // The natural height shows at most four rows; Open can shrink it further.
                Size = new Size(Theme.S(458), header + row * Math.Min(4, order.Length) + footer);
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
                TabStop = true;
                AccessibleRole = AccessibleRole.List;
                AccessibleName = accessibleName;
            }

            internal void SetSelected(int index) {
                selected = index;
                Invalidate();
            }

            /// <summary>
            /// Scrolls just enough to show the whole active row. With active = 5 and offset = 0 in
            /// a 224-pixel view, the row's bottom at 336 exceeds 224, so offset becomes 112.
            /// </summary>
            internal void EnsureActiveVisible() {
                if (active * row < offset) {
                    offset = active * row;
                }
                if ((active + 1) * row > offset + ViewHeight) {
                    offset = (active + 1) * row - ViewHeight;
                }
                offset = Math.Max(0, Math.Min(MaxOffset, offset));
            }

            /// <summary>
            /// Returns a position in order, or -1 for the header, the footer, the right-hand
            /// scrollbar strip of S(8), or empty space below the last row.
            /// </summary>
            int Hit(Point point) {
                if (point.X < 0 || point.X >= Width - Theme.S(8) || point.Y < header || point.Y >= Height - footer) {
                    return -1;
                }
                int index = (point.Y - header + offset) / row;
                return index >= order.Length ? -1 : index;
            }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(Theme.Card);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                TextRenderer.DrawText(g, PerformancePolicy.Text("按使用场景选择", "Choose for your workload"), Theme.UI(9f, true),
                    new Rectangle(Theme.S(12), 0, Width - Theme.S(24), header), Theme.Dim, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                GraphicsState state = g.Save();
                // Rows are clipped to the area between header and footer, so partly scrolled rows
                // do not draw over either.
                g.SetClip(new Rectangle(0, header, Width, ViewHeight));
                for (int i = 0; i < order.Length; i++) {
                    int item = order[i];
                    int y = header + i * row - offset;
                    bool isSelected = item == selected;
                    // Only one row is hot at a time: the keyboard row or the mouse row, depending
                    // on which was used last.
                    bool isHot = keyboard ? i == active : i == hoverRow;
                    Rectangle box = new Rectangle(Theme.S(5), y + Theme.S(2), Width - Theme.S(16), row - Theme.S(4));
                    if (isSelected || isHot) {
                        // A selected row gets a light accent tint that is stronger when it is also
                        // hot; a row that is only hot gets the hover fill.
                        Theme.FillRound(g, box, Theme.S(6), isSelected ? Col.Lerp(Theme.Card, Theme.Accent, isHot ? 0.16f : 0.09f) : Theme.CardHover);
                    }
                    if (isHot) {
                        using (Pen pen = new Pen(Theme.StrokeHi)) {
                            using (GraphicsPath path = Theme.Rounded(box, Theme.S(6))) {
                                g.DrawPath(pen, path);
                            }
                        }
                    }
                    // The divider sits on the top edge of the row at position separatorBefore.
                    if (i == separatorBefore) {
                        using (Pen pen = new Pen(Theme.Stroke)) {
                            g.DrawLine(pen, Theme.S(12), y, Width - Theme.S(12), y);
                        }
                    }
                    TextRenderer.DrawText(g, title(item), Theme.UI(10f, true), new Rectangle(Theme.S(14), y + Theme.S(6), Width - Theme.S(55), Theme.S(21)),
                        isSelected ? Theme.Accent : Theme.Fg, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(g, description(item), Theme.UI(9f, false), new Rectangle(Theme.S(14), y + Theme.S(30), Width - Theme.S(35), Theme.S(20)),
                        Theme.Dim, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                    if (isSelected) {
                        TextRenderer.DrawText(g, "✓", Theme.UI(11f, true), new Rectangle(Width - Theme.S(37), y + Theme.S(6), Theme.S(22), Theme.S(21)), Theme.Accent);
                    }
                }
                if (MaxOffset > 0) {
                    int thumb = ThumbHeight;
                    // The thumb's top moves over ViewHeight - thumb pixels: at offset 280 with a
                    // 99-pixel thumb it sits at 32 + 125 = 157, ending at the view's bottom.
                    Theme.FillRound(g, new Rectangle(Width - Theme.S(6), header + offset * (ViewHeight - thumb) / MaxOffset, Theme.S(3), thumb), Theme.S(2), Theme.StrokeHi);
                }
                // The clip is restored so the footer hint, drawn below the view, is not cut off.
                g.Restore(state);
                TextRenderer.DrawText(g, PerformancePolicy.Text("↑ ↓ 浏览   Enter 选择   Esc 取消", "↑ ↓ Browse   Enter Select   Esc Cancel"), Theme.UI(8.5f, false),
                    new Rectangle(Theme.S(12), Height - footer, Width - Theme.S(24), footer), Theme.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }

            protected override void OnMouseMove(MouseEventArgs e) {
                if (!Interactive) {
                    return;
                }
                base.OnMouseMove(e);
                if (dragY >= 0) {
                    // Pointer movement is scaled from track pixels to content pixels: with a
                    // 125-pixel track and MaxOffset 280, dragging 25 pixels scrolls 56, one row.
                    offset = Math.Max(0, Math.Min(MaxOffset, dragOffset + (e.Y - dragY) * MaxOffset / Math.Max(1, ViewHeight - ThumbHeight)));
                    Invalidate();
                    return;
                }
                int index = Hit(e.Location);
                // Any change of the hovered row hands highlighting back to the mouse.
                if (index != hoverRow) {
                    hoverRow = index;
                    keyboard = false;
                    Invalidate();
                }
            }

            protected override void OnMouseLeave(EventArgs e) {
                base.OnMouseLeave(e);
                hoverRow = -1;
                Invalidate();
            }

            protected override void OnMouseDown(MouseEventArgs e) {
                if (!Interactive) {
                    return;
                }
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left) {
                    return;
                }
                // Presses in the rightmost S(10) of the row area go to the scrollbar. This strip
                // is wider than the S(8) that Hit excludes, so a press here never picks a row.
                if (MaxOffset > 0 && e.X >= Width - Theme.S(10) && e.Y >= header && e.Y < Height - footer) {
                    int thumbTop = header + offset * (ViewHeight - ThumbHeight) / MaxOffset;
                    if (e.Y < thumbTop || e.Y > thumbTop + ThumbHeight) {
                        // A press off the thumb first jumps so the thumb centres on the pointer; a
                        // drag then continues from that position.
                        offset = Math.Max(0, Math.Min(MaxOffset, (e.Y - header - ThumbHeight / 2) * MaxOffset / Math.Max(1, ViewHeight - ThumbHeight)));
                    }
                    dragY = e.Y;
                    dragOffset = offset;
                    pressedRow = -1;
                    keyboard = false;
                    hoverRow = -1;
                    Capture = true;
                    Invalidate();
                    return;
                }
                // The pressed row is remembered with the mouse captured, and the pick is made only
                // on release.
                pressedRow = Hit(e.Location);
                Capture = true;
            }

            protected override void OnMouseUp(MouseEventArgs e) {
                base.OnMouseUp(e);
                if (e.Button != MouseButtons.Left) {
                    return;
                }
                int index = Hit(e.Location);
                int pressed = pressedRow;
                pressedRow = -1;
                dragY = -1;
                Capture = false;
                // Picks only when the release lands on the same row as the press, so pressing one
                // row and releasing on another picks nothing.
                if (Interactive && index >= 0 && index == pressed && Picked != null) {
                    Picked(order[index]);
                }
            }

            /// <summary>
            /// Losing capture, for example when the popup closes mid-press, cancels the pending
            /// press and any thumb drag.
            /// </summary>
            protected override void OnMouseCaptureChanged(EventArgs e) {
                base.OnMouseCaptureChanged(e);
                if (!Capture) {
                    pressedRow = -1;
                    dragY = -1;
                }
            }

            protected override void OnMouseWheel(MouseEventArgs e) {
                if (!Interactive) {
                    return;
                }
                base.OnMouseWheel(e);
                // Each wheel notch scrolls two rows whatever the size of the delta; the hover row
                // is then recomputed, since different content now lies under the pointer.
                offset = Math.Max(0, Math.Min(MaxOffset, offset - Math.Sign(e.Delta) * row * 2));
                keyboard = false;
                hoverRow = Hit(e.Location);
                Invalidate();
                // Marking the event handled, where the args allow it, keeps the wheel from also
                // reaching other windows.
                HandledMouseEventArgs handled = e as HandledMouseEventArgs;
                if (handled != null) {
                    handled.Handled = true;
                }
            }

            protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
                if (!Interactive) {
                    return base.ProcessCmdKey(ref msg, keyData);
                }
                int next = active;
                switch (keyData) {
                    case Keys.Down:
                        next++;
                        break;
                    case Keys.Up:
                        next--;
                        break;
                    case Keys.Home:
                        next = 0;
                        break;
                    case Keys.End:
                        next = order.Length - 1;
                        break;
                    case Keys.PageDown:
                        // Pages by whole visible rows: a 224-pixel view with 56-pixel rows moves
                        // 4, and never less than 1.
                        next += Math.Max(1, ViewHeight / row);
                        break;
                    case Keys.PageUp:
                        next -= Math.Max(1, ViewHeight / row);
                        break;
                    // Enter and Space pick the keyboard row, even when the mouse is highlighting a
                    // different one.
                    case Keys.Enter:
                    case Keys.Space:
                        if (Picked != null) {
                            Picked(order[active]);
                        }
                        return true;
                    case Keys.Escape:
                    case Keys.F4:
                    // Escape, F4 and Alt+Up cancel without changing the selection.
                    case Keys.Alt | Keys.Up:
                        if (Cancelled != null) {
                            Cancelled();
                        }
                        return true;
                    case Keys.Tab:
                    case Keys.Shift | Keys.Tab:
                        if (Tabbed != null) {
                            // The argument is true for Tab and false for Shift+Tab.
                            Tabbed(keyData == Keys.Tab);
                        }
                        return true;
                    default:
                        return base.ProcessCmdKey(ref msg, keyData);
                }
                // Moves are clamped to the list ends instead of wrapping, and switch highlighting
                // back to the keyboard row.
                active = Math.Max(0, Math.Min(order.Length - 1, next));
                keyboard = true;
                EnsureActiveVisible();
                Invalidate();
                return true;
            }
        }
    }

    internal sealed class QuantumProfilePicker : PerformanceProfilePicker {
        /// <summary>
        /// Puts the restore entry and the two recommended profiles first, with the divider before
        /// the fourth row; the other profiles follow in ascending position in Values.
        /// </summary>
        internal QuantumProfilePicker()
            : base(new int[] { 0, 1, 8, 2, 3, 4, 5, 6, 7 }, QuantumProfiles.Title, QuantumProfiles.Description,
                () => PerformancePolicy.Text("选择前台时间片", "Choose foreground time slice"), 3) {
        }
    }

    // 前台时间片档位：索引 0 为恢复原配置，其余对应 Win32PrioritySeparation 数值。
    internal static class QuantumProfiles {
        /// <summary>
        /// Stores the chosen Values entry itself rather than its position, and Selected maps it
        /// back to a position.
        /// </summary>
        internal const string SettingKey = "EnvQuantumSelectedProfileV1";

        internal static int Selected {
            get {
                // While this flag is off, the restore entry at position 0 counts as selected.
                if (!Settings.LoadCached("EnvQuantumProfileV1", false)) {
                    return 0;
                }
                int value;
                // A stored number that is not a valid integer, or matches no entry after position
                // 0, falls back to position 1. The default text "38" is Values[1], so a missing
                // setting also yields 1.
                if (int.TryParse(Settings.LoadStr(SettingKey, "38"), out value)) {
                    for (int i = 1; i < Values.Length; i++) {
                        if (Values[i] == value) {
                            return i;
                        }
                    }
                }
                return 1;
            }
        }

        /// <summary>
        /// Never returns the -1 placeholder: when Selected is 0, the position-1 value is used.
        /// </summary>
        internal static int Target {
            get { return Values[Math.Max(1, Selected)]; }
        }

        /// <summary>
        /// Positions 0, 1 and 8 have fixed names; every other position builds its name from the
        /// fields that QuantumDecoder.Decode returns for its value.
        /// </summary>
        internal static string Title(int index) {
            switch (index) {
                case 0:
                    return PerformancePolicy.Text("恢复原配置", "Restore original configuration");
                case 1:
                    return PerformancePolicy.Text("游戏推荐 · 短可变 3:1", "Gaming pick · Short variable 3:1");
                case 8:
                    return PerformancePolicy.Text("后台计算推荐 · 长固定 1:1", "Background pick · Long fixed 1:1");
                default:
                    QuantumShape shape = QuantumDecoder.Decode(Values[index]);
                    return PerformancePolicy.Text(shape.ShortInterval ? "短" : "长", shape.ShortInterval ? "Short " : "Long ")
                        + PerformancePolicy.Text(shape.VariableLength ? "可变" : "固定", shape.VariableLength ? "variable" : "fixed")
                        + " · " + shape.Ratio + ":1";
            }
        }

        /// <summary>
        /// Positions 0, 1 and 8 use fixed text. The others combine a sentence about turn length
        /// with one of three share sentences, checked in this order: fixed length, ratio of 1, or
        /// any other ratio.
        /// </summary>
        internal static string Description(int index) {
            switch (index) {
                case 0:
                    return PerformancePolicy.Text("撤销这里的修改，回到修改前的设置。", "Undo these changes and return to your previous settings.");
                case 1:
                    return PerformancePolicy.Text("适合玩游戏、日常操作；优先照顾当前窗口。", "For games and everyday use; favors the active window.");
                case 8:
                    return PerformancePolicy.Text("适合后台渲染、批量计算；前后台每轮时间相同。", "For background rendering or batch jobs; equal turns.");
                default:
                    QuantumShape shape = QuantumDecoder.Decode(Values[index]);
                    string turns = PerformancePolicy.Text(shape.ShortInterval ? "更频繁轮流运行；" : "每轮连续运行更久；", shape.ShortInterval ? "Shorter turns; " : "Longer turns; ");
                    string share;
                    if (!shape.VariableLength) {
                        share = PerformancePolicy.Text("时间固定，前台游戏与后台浏览器一样长。", "fixed, equal turns for the foreground game and background browser.");
                    } else if (shape.Ratio == 1) {
                        share = PerformancePolicy.Text("前台游戏与后台浏览器每轮一样长。", "foreground game and background browser get equal turns.");
                    } else {
                        share = PerformancePolicy.Text("前台游戏每轮时间为后台浏览器的 " + shape.Ratio + " 倍。", "foreground game gets " + shape.Ratio + "x the background browser's turn.");
                    }
                    return turns + share;
            }
        }

        /// <summary>
        /// Position 0 holds -1 for the restore entry. Selected searches from position 1, and Title
        /// and Description handle position 0 before decoding, so -1 is never matched or decoded.
        /// </summary>
        internal static readonly int[] Values = new int[] { -1, 38, 37, 36, 40, 22, 21, 20, 24 };
    }
}
