/*
 * Shows a borderless, centred modal window that lists the executable paths returned by
 * GameMode.GetAutoAddIgnoredPaths and removes the selected one through RemoveAutoAddIgnoredPath.
 * RefreshEntries reloads the paths into the owner-drawn list and switches between the list and an
 * empty-state view. UpdateSelection then copies the selected path into a read-only text box, sets
 * whether the resume button is enabled and calls LayoutContent, which places every control by hand
 * in Theme.S-scaled units. ResumeSelected sets the shared changeBusy flag, runs the removal on the
 * thread pool and uses BeginInvoke to get back to the UI thread, where it refreshes the list,
 * shows the result and clears the flag. The nested controls paint flat card-coloured surfaces and
 * themed buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PaviseApp {
internal sealed class AutoIgnoreDialog : Form {
    /// <summary>
    /// Replaces WorkspacePanel's background, which would paint the workspace canvas surface, with a
    /// flat card colour so the scrolling body blends into the dialog.
    /// </summary>
    private sealed class AutoIgnoreContentPanel : WorkspacePanel {
        protected override void OnPaintBackground(PaintEventArgs e) {
            e.Graphics.Clear(Theme.Card);
        }
    }

    /// <summary>
    /// Fills a rounded path with the inset colour and outlines it. In the empty state it also draws
    /// an accent icon above the centred empty labels.
    /// </summary>
    private sealed class AutoIgnoreListSurface : RoundPanel {
        /// <summary>
        /// RefreshEntries sets this to whether the path list is empty, and OnPaint reads it.
        /// </summary>
        internal bool ShowEmpty;
        protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(Theme.Card); }
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Theme.TechPath(new Rectangle(0, 0, Width - 1, Height - 1), Theme.S(10)))
            using (SolidBrush fill = new SolidBrush(Theme.Inset))
            using (Pen stroke = new Pen(Theme.StrokeHi)) {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(stroke, path);
            }
            if (!ShowEmpty) return;
            // Puts the icon above the centre, clear of the empty label. If Theme.S returns its
            // argument and Height is 200, the icon spans y 53 to 82, while the label starts at
            // 200/2 - 6 = 94.
            int cx = Width / 2, iconTop = Height / 2 - Theme.S(47);
            using (Pen accent = new Pen(Theme.Accent, Math.Max(1, Theme.S(2)))) {
                // Outline of a page with a cut top-right corner. The last point repeats the first,
                // which closes the shape.
                e.Graphics.DrawLines(accent, new[] {
                    new Point(cx - Theme.S(15), iconTop),
                    new Point(cx + Theme.S(9), iconTop),
                    new Point(cx + Theme.S(16), iconTop + Theme.S(7)),
                    new Point(cx + Theme.S(16), iconTop + Theme.S(29)),
                    new Point(cx - Theme.S(15), iconTop + Theme.S(29)),
                    new Point(cx - Theme.S(15), iconTop)
                });
                // A check mark inside the page outline.
                e.Graphics.DrawLines(accent, new[] {
                    new Point(cx - Theme.S(8), iconTop + Theme.S(15)),
                    new Point(cx - Theme.S(2), iconTop + Theme.S(21)),
                    new Point(cx + Theme.S(8), iconTop + Theme.S(10))
                });
            }
        }
    }

    /// <summary>
    /// Themed push button. The primary variant is filled with the accent colour, and the secondary
    /// variant lightens on hover. Every state change calls Invalidate so the custom paint picks up
    /// hover, focus and enabled changes.
    /// </summary>
    private sealed class AutoIgnoreActionButton : Button {
        private readonly bool primary;
        /// <summary>
        /// Changes only the fill of a secondary button; a primary button ignores it.
        /// </summary>
        private bool hover;

        internal AutoIgnoreActionButton(string text, bool emphasized) {
            primary = emphasized;
            Text = text;
            Font = Theme.UI(9f, true);
            AccessibleName = text;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        protected override void OnEnter(EventArgs e) { base.OnEnter(e); Invalidate(); }
        protected override void OnLeave(EventArgs e) { base.OnLeave(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(Theme.Card); }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(Theme.Card);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle outer = new Rectangle(0, 0, Width - 1, Height - 1);
            // Disabled wins over every other state. A disabled primary button is therefore drawn
            // like a plain inset button with faint text and the ordinary StrokeHi border.
            Color back = !Enabled ? Theme.Inset :
                primary ? Theme.Accent : hover ? Theme.CardHover : Theme.Inset;
            Color foreground = !Enabled ? Theme.Faint :
                primary ? Theme.OnAccent : Theme.Fg;
            using (GraphicsPath path = Theme.TechPath(outer, Theme.S(8)))
            using (SolidBrush fill = new SolidBrush(back))
            using (Pen stroke = new Pen(Enabled && primary ? Theme.Accent : Theme.StrokeHi)) {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(stroke, path);
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, outer, foreground,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine);
            // The focus rectangle sits S(5) inside the edge and appears only when Windows says
            // keyboard cues should be shown.
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(e.Graphics,
                    Rectangle.Inflate(outer, -Theme.S(5), -Theme.S(5)), foreground, back);
        }
    }

    /// <summary>
    /// Title-bar close glyph drawn as two crossing lines, in the accent colour while focused.
    /// </summary>
    private sealed class AutoIgnoreCloseButton : Button {
        internal AutoIgnoreCloseButton() {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnEnter(EventArgs e) { base.OnEnter(e); Invalidate(); }
        protected override void OnLeave(EventArgs e) { base.OnLeave(e); Invalidate(); }
        protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(Theme.Card); }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(Theme.Card);
            // Both axes use Width, so the cross is square only when the bounds are square;
            // LayoutContent gives it S(32) by S(32). With 32 and an inset of 11, each line runs
            // from 11 to 21.
            int inset = Theme.S(11), far = Width - inset;
            using (Pen pen = new Pen(Focused ? Theme.Accent : Theme.Dim,
                Math.Max(1, Theme.S(1)))) {
                e.Graphics.DrawLine(pen, inset, inset, far, far);
                e.Graphics.DrawLine(pen, far, inset, inset, far);
            }
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(e.Graphics,
                    Rectangle.Inflate(ClientRectangle, -Theme.S(3), -Theme.S(3)), Theme.Accent, Theme.Card);
        }
    }

    /// <summary>
    /// Both where the listed paths come from and where removals are sent.
    /// </summary>
    private readonly GameMode mode;
    private readonly WorkspacePanel content = new AutoIgnoreContentPanel();
    private readonly TechListBox list = new TechListBox();
    private readonly AutoIgnoreListSurface listWrap = new AutoIgnoreListSurface();
    private readonly TextBox path = new TextBox();
    private readonly Label title, description, status, pathTitle, empty, emptyHint, selectionHint;
    private readonly AutoIgnoreCloseButton dismiss = new AutoIgnoreCloseButton();
    private readonly AutoIgnoreActionButton resume;
    private readonly AutoIgnoreActionButton close;
    /// <summary>
    /// 0 when idle, 1 while a removal is running. It is read and written with Interlocked because a
    /// thread-pool catch can clear it as well as the UI thread.
    /// </summary>
    private int changeBusy;

    protected override CreateParams CreateParams {
        get {
            CreateParams createParams = base.CreateParams;
            // Adds an extra window-class style bit before the handle is created.
            createParams.ClassStyle |= 0x00020000;
            return createParams;
        }
    }

    internal AutoIgnoreDialog(GameMode gameMode) {
        mode = gameMode;
        // Automatic scaling is turned off because every size below is already scaled through
        // Theme.S.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        BackColor = Theme.Card;
        ForeColor = Theme.Fg;
        Font = Theme.UI(9f, false);
        DoubleBuffered = true;
        KeyPreview = true;
        Opacity = 1;
        Text = Lang.T("autoignore.title");
        AccessibleName = Text;

        title = MakeLabel(Text, "autoIgnoreTitle", Theme.UI(15f, true), Theme.Fg);
        description = MakeLabel(Lang.T("autoignore.desc"), "autoIgnoreDescription",
            Theme.UI(9f, false), Theme.Dim);
        status = MakeLabel("", "autoIgnoreStatus", Theme.UI(8.8f, false), Theme.Dim);
        status.AutoEllipsis = true;
        pathTitle = MakeLabel(Lang.T("autoignore.path"), "autoIgnorePathTitle",
            Theme.UI(8.5f, true), Theme.Fg);
        empty = MakeLabel(Lang.T("autoignore.empty"), "autoIgnoreEmpty", Theme.UI(12f, true), Theme.Fg);
        empty.TextAlign = ContentAlignment.MiddleCenter;
        emptyHint = MakeLabel(Lang.T("autoignore.emptyhint"), "autoIgnoreEmptyHint",
            Theme.UI(9f, false), Theme.Dim);
        emptyHint.TextAlign = ContentAlignment.TopCenter;
        selectionHint = MakeLabel(Lang.T("autoignore.select"), "autoIgnoreSelectionHint",
            Theme.UI(8.8f, false), Theme.Dim);

        list.Name = "autoIgnoreList";
        list.AccessibleName = Text;
        Theme.StyleList(list, false);
        list.BackColor = Theme.Inset;
        // ListBox rejects item heights above 255, so the scaled row height is capped there.
        list.ItemHeight = Math.Min(255, Theme.S(62));
        list.Dock = DockStyle.Fill;
        list.TabIndex = 0;
        list.DrawItem += DrawEntry;
        // Every selection change updates the path box, the resume button's enabled state and the
        // layout.
        list.SelectedIndexChanged += delegate { UpdateSelection(); };
        listWrap.Name = "autoIgnoreListWrap";
        listWrap.Fill = Theme.Card;
        listWrap.Border = Theme.Stroke;
        listWrap.Padding = new Padding(Theme.S(10));
        // The list and the two empty-state labels share this surface, and RefreshEntries shows
        // either the list or the labels.
        listWrap.Controls.AddRange(new Control[] { list, empty, emptyHint });

        path.Name = "autoIgnorePath";
        path.AccessibleName = pathTitle.Text;
        path.ReadOnly = true;
        path.Multiline = true;
        path.WordWrap = true;
        path.ScrollBars = ScrollBars.Vertical;
        path.BackColor = Theme.Inset;
        path.ForeColor = Theme.Fg;
        path.Font = Theme.UI(8.8f, false);
        path.TabIndex = 1;
        path.BorderStyle = BorderStyle.FixedSingle;
        Native.Dark(path);
        // Ctrl+A is handled by hand to select the whole path. SuppressKeyPress stops the key from
        // also reaching the text box.
        path.KeyDown += delegate(object sender, KeyEventArgs e) {
            if (e.Control && e.KeyCode == Keys.A) { path.SelectAll(); e.SuppressKeyPress = true; }
        };

        resume = new AutoIgnoreActionButton(Lang.T("autoignore.resume"), true);
        close = new AutoIgnoreActionButton(Lang.T("autoignore.close"), false);
        resume.Name = "autoIgnoreResume";
        resume.TabIndex = 2;
        close.Name = "autoIgnoreClose";
        // Escape triggers close through CancelButton, and Enter triggers resume through
        // AcceptButton.
        close.DialogResult = DialogResult.Cancel;
        close.TabIndex = 3;
        resume.Click += delegate { ResumeSelected(); };
        close.Click += delegate { Close(); };
        dismiss.Name = "autoIgnoreDismiss";
        dismiss.AccessibleName = close.Text;
        dismiss.TabIndex = 4;
        dismiss.Click += delegate { Close(); };
        CancelButton = close;
        AcceptButton = resume;

        content.Name = "autoIgnoreContent";
        content.AutoScroll = true;
        content.BackColor = Theme.Card;
        Native.Dark(content);
        content.Controls.AddRange(new Control[] {
            title, description, listWrap, pathTitle, path, selectionHint, dismiss
        });
        Controls.AddRange(new Control[] { content, status, resume, close });
        // The window has no border, so pressing on the title or on empty content space starts a
        // window move instead.
        title.MouseDown += DragMove;
        content.MouseDown += DragMove;

        // The first size fits the screen under the cursor; OnLoad fits it again to the owner's
        // screen once an owner is known.
        Rectangle workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        ClientSize = FitSize(workingArea);
        LayoutContent();
        // A null argument means nothing to keep, so the first entry, if any, is selected.
        RefreshEntries(null);
    }

    /// <summary>
    /// With mnemonics off, an ampersand in the text shows as itself instead of becoming an
    /// access-key underline.
    /// </summary>
    private static Label MakeLabel(string text, string name, Font font, Color color) {
        return new Label {
            Text = text, Name = name, Font = font, ForeColor = color,
            BackColor = Color.Transparent, UseMnemonic = false
        };
    }

    /// <summary>
    /// Saves the scroll offset and resets it to zero so child bounds are set in unscrolled
    /// coordinates, then restores it at the end. The action row is placed from the bottom up and
    /// the content from the top down. At 720x550 with S returning its argument: width 672, buttons
    /// 330 wide at x 24 and 366, action row at y 486, status at y 454.
    /// </summary>
    private void LayoutContent() {
        // AutoScrollPosition reads back as negative offsets but is set with positive ones, hence
        // the negation.
        Point scroll = new Point(0, -content.AutoScrollPosition.Y);
        content.AutoScrollPosition = Point.Empty;
        int margin = Theme.S(24), width = ClientSize.Width - margin * 2;
        int actionTop = ClientSize.Height - Theme.S(64), actionHeight = Theme.S(40);
        int buttonWidth = (width - Theme.S(12)) / 2;
        close.SetBounds(margin, actionTop, buttonWidth, actionHeight);
        resume.SetBounds(close.Right + Theme.S(12), actionTop,
            width - buttonWidth - Theme.S(12), actionHeight);
        status.SetBounds(margin, actionTop - Theme.S(32), width, Theme.S(26));
        content.SetBounds(Theme.S(2), Theme.S(2), ClientSize.Width - Theme.S(4),
            Math.Max(1, status.Top - Theme.S(14)));
        // Reserves room for a vertical scroll bar, at least S(20), so content does not shift when
        // the bar appears.
        int visibleScrollBar = Math.Max(Theme.S(20), SystemInformation.VerticalScrollBarWidth + 2);
        int canvasWidth = width - visibleScrollBar;
        int titleHeight = Math.Max(Theme.S(36), TextRenderer.MeasureText(title.Text, title.Font,
            new Size(canvasWidth - Theme.S(42), int.MaxValue), TextFormatFlags.WordBreak).Height + Theme.S(4));
        title.SetBounds(margin, Theme.S(20), canvasWidth - Theme.S(42), titleHeight);
        dismiss.SetBounds(margin + canvasWidth - Theme.S(32), Theme.S(20), Theme.S(32), Theme.S(32));
        int descriptionHeight = TextRenderer.MeasureText(description.Text, description.Font,
            new Size(canvasWidth, int.MaxValue), TextFormatFlags.WordBreak).Height + Theme.S(6);
        description.SetBounds(margin, title.Bottom + Theme.S(8), canvasWidth, descriptionHeight);
        int listTop = description.Bottom + Theme.S(16);
        bool selected = list.SelectedItem != null;
        // The space kept below the list depends on what follows it: S(128) for the path box, S(48)
        // for the selection hint, S(20) for nothing. The list never gets shorter than S(146).
        int reservedLower = selected ? Theme.S(128) : list.Items.Count > 0 ? Theme.S(48) : Theme.S(20);
        int listHeight = Math.Max(Theme.S(146), content.Height - listTop - reservedLower);
        listWrap.SetBounds(margin, listTop, canvasWidth, listHeight);
        // These bounds are relative to listWrap, because the empty labels are its children.
        empty.SetBounds(Theme.S(20), listHeight / 2 - Theme.S(6), canvasWidth - Theme.S(40), Theme.S(28));
        emptyHint.SetBounds(Theme.S(24), empty.Bottom + Theme.S(5), canvasWidth - Theme.S(48), Theme.S(48));
        pathTitle.SetBounds(margin, listWrap.Bottom + Theme.S(12), canvasWidth, Theme.S(22));
        path.SetBounds(margin, pathTitle.Bottom + Theme.S(4), canvasWidth, Theme.S(66));
        selectionHint.SetBounds(margin, listWrap.Bottom + Theme.S(12), canvasWidth, Theme.S(28));
        pathTitle.Visible = path.Visible = selected;
        selectionHint.Visible = !selected && list.Items.Count > 0;
        // The scroll extent ends S(16) below the lowest visible element, so the content scrolls
        // when the window is too short for it.
        content.AutoScrollMinSize = new Size(0, (selected ? path.Bottom : selectionHint.Visible ?
            selectionHint.Bottom : listWrap.Bottom) + Theme.S(16));
        content.AutoScrollPosition = scroll;
    }

    protected override void OnClientSizeChanged(EventArgs e) {
        base.OnClientSizeChanged(e);
        // Size changes can happen while the constructor sets form properties, before the buttons
        // exist; the null check skips layout until then.
        if (close != null) LayoutContent();
    }

    protected override void OnLoad(EventArgs e) {
        if (Owner != null) ClientSize = FitSize(Screen.FromControl(Owner).WorkingArea);
        base.OnLoad(e);
    }

    /// <summary>
    /// Caps the size at S(720) by S(550), keeps a 32-pixel margin inside the working area and never
    /// goes below 1. An 800x600 area gives 720x550 when S returns its argument, and a 600-wide area
    /// gives 568.
    /// </summary>
    private static Size FitSize(Rectangle available) {
        return new Size(Math.Max(1, Math.Min(Theme.S(720), available.Width - 32)),
            Math.Max(1, Math.Min(Theme.S(550), available.Height - 32)));
    }

    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        // Focuses the list when it has entries, and the close button otherwise.
        if (list.Visible) list.Focus(); else close.Focus();
    }

    /// <summary>
    /// Releases mouse capture and sends a non-client left-button-down on the caption, so Windows
    /// runs its own window-move drag.
    /// </summary>
    private void DragMove(object sender, MouseEventArgs e) {
        if (e.Button == MouseButtons.Left) {
            Native.ReleaseCapture();
            Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTCAPTION, IntPtr.Zero);
        }
    }

    /// <summary>
    /// If Path.GetFileName throws on the string, the whole string is shown instead.
    /// </summary>
    private static string BaseName(string executable) {
        try { return Path.GetFileName(executable); }
        catch { return executable; }
    }

    /// <summary>
    /// Each row shows the file name in bold on top and the full path dimmed below, with the middle
    /// of long paths elided. The index check covers the -1 that can arrive when the list is empty.
    /// </summary>
    private void DrawEntry(object sender, DrawItemEventArgs e) {
        if (e.Index < 0 || e.Index >= list.Items.Count) return;
        string item = (string)list.Items[e.Index];
        bool selected = (e.State & DrawItemState.Selected) != 0;
        // Selected rows blend the inset colour 13% toward the accent in light mode and 16% in dark
        // mode.
        using (SolidBrush fill = new SolidBrush(selected
                ? Col.Lerp(Theme.Inset, Theme.Accent, Theme.LightMode ? 0.13f : 0.16f)
                : Theme.Inset))
            e.Graphics.FillRectangle(fill, e.Bounds);
        // An accent bar 3 units wide on the left edge, inset 7 units from the top and bottom of
        // the row.
        if (selected) using (SolidBrush marker = new SolidBrush(Theme.Accent))
            e.Graphics.FillRectangle(marker, e.Bounds.Left, e.Bounds.Top + Theme.S(7),
                Theme.S(3), e.Bounds.Height - Theme.S(14));
        int inset = Theme.S(14);
        TextRenderer.DrawText(e.Graphics, BaseName(item), Theme.UI(9.2f, true),
            new Rectangle(e.Bounds.Left + inset, e.Bounds.Top + Theme.S(7),
                e.Bounds.Width - inset * 2, Theme.S(23)),
            Theme.Fg, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, item, Theme.UI(8.5f, false),
            new Rectangle(e.Bounds.Left + inset, e.Bounds.Top + Theme.S(32),
                e.Bounds.Width - inset * 2, Theme.S(22)),
            Theme.Dim, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.PathEllipsis);
        using (Pen separator = new Pen(Theme.Stroke))
            e.Graphics.DrawLine(separator, e.Bounds.Left + inset, e.Bounds.Bottom - 1,
                e.Bounds.Right - inset, e.Bounds.Bottom - 1);
        if (selected) e.DrawFocusRectangle();
    }

    /// <summary>
    /// Rebuilds the list from the mode's current paths and reselects keep if it still exists,
    /// comparing without regard to case. BeginUpdate and EndUpdate stop repainting during the
    /// rebuild, and the finally block runs EndUpdate even if adding an item throws.
    /// </summary>
    private void RefreshEntries(string keep) {
        List<string> paths = mode.GetAutoAddIgnoredPaths();
        list.BeginUpdate();
        try {
            list.Items.Clear();
            foreach (string executable in paths) list.Items.Add(executable);
            if (keep != null) {
                for (int i = 0; i < list.Items.Count; i++) {
                    if (string.Equals((string)list.Items[i], keep, StringComparison.OrdinalIgnoreCase)) {
                        list.SelectedIndex = i;
                        break;
                    }
                }
            }
            // When keep is null or has been removed, the selection falls back to the first entry.
            if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
        } finally { list.EndUpdate(); }
        empty.Visible = emptyHint.Visible = paths.Count == 0;
        list.Visible = paths.Count > 0;
        listWrap.ShowEmpty = paths.Count == 0;
        // Replaces any earlier result message with the count. ResumeSelected sets its own message
        // after this call.
        status.Text = Lang.F("autoignore.count", paths.Count);
        status.ForeColor = Theme.Dim;
        UpdateSelection();
    }

    private void UpdateSelection() {
        // With no selection the path box is emptied.
        string selected = list.SelectedItem as string ?? "";
        // The text is only replaced when it changes, which avoids resetting the caret and scroll
        // position on every call.
        if (path.Text != selected) {
            path.Text = selected;
            path.Select(0, 0);
            path.ScrollToCaret();
        }
        // CompareExchange with the same value on both sides is an atomic read. Resume stays
        // disabled while a removal is running or nothing is selected.
        resume.Enabled = Interlocked.CompareExchange(ref changeBusy, 0, 0) == 0 &&
            list.SelectedItem != null;
        LayoutContent();
    }

    private void QueueWork(Action action) {
        // A refused work item becomes an exception, which ResumeSelected catches to restore its
        // state.
        if (!ThreadPool.QueueUserWorkItem(delegate { action(); }))
            throw new InvalidOperationException("Work queue rejected");
    }

    private void PostResult(Action action) {
        // Runs the action later on the UI thread that owns the form's handle.
        BeginInvoke(new MethodInvoker(delegate { action(); }));
    }

    private void ResumeSelected() {
        string selected = list.SelectedItem as string;
        // Setting changeBusy from 0 to 1 claims the operation; a second click while busy returns
        // here without doing anything.
        if (selected == null || IsDisposed || Disposing ||
            Interlocked.CompareExchange(ref changeBusy, 1, 0) != 0) return;
        resume.Enabled = false;
        status.Text = Lang.T("autoignore.busy");
        status.ForeColor = Theme.Fg;
        try {
            QueueWork(delegate {
                bool saved = false;
                // An exception from the removal counts as not saved.
                try { saved = mode.RemoveAutoAddIgnoredPath(selected); }
                catch { }
                try {
                    PostResult(delegate {
                        try {
                            // The form may have closed while the worker was running.
                            if (IsDisposed || Disposing) return;
                            RefreshEntries(selected);
                            // Reports success if the removal returned true or if the path is gone
                            // anyway. For example, a false result with the path missing from the
                            // reloaded list still shows the removed message.
                            bool remains = mode.GetAutoAddIgnoredPaths().Exists(
                                delegate(string p) {
                                    return string.Equals(p, selected, StringComparison.OrdinalIgnoreCase);
                                });
                            status.Text = Lang.T(saved || !remains ? "autoignore.removed" :
                                "autoignore.failed");
                            status.ForeColor = saved || !remains ? Theme.Accent : Theme.Warning;
                        } finally {
                            // The flag is cleared in finally so a refresh failure cannot leave the
                            // dialog stuck as busy; UpdateSelection then enables resume again.
                            Interlocked.Exchange(ref changeBusy, 0);
                            if (!IsDisposed && !Disposing) UpdateSelection();
                        }
                    });
                } catch { Interlocked.Exchange(ref changeBusy, 0); }
            });
        } catch {
            // Reached when queueing fails. The flag and button are reset and the failure is shown.
            Interlocked.Exchange(ref changeBusy, 0);
            UpdateSelection();
            status.Text = Lang.T("autoignore.failed");
            status.ForeColor = Theme.Warning;
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // A one-pixel outer border, followed by an accent stroke along the top-left edge and
        // diagonal strokes across the top-right and bottom-left corners.
        using (Pen border = new Pen(Theme.StrokeHi)) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        using (Pen accent = new Pen(Theme.Accent, Math.Max(1, Theme.S(2)))) {
            e.Graphics.DrawLine(accent, Theme.S(1), Theme.S(1), Theme.S(130), Theme.S(1));
            e.Graphics.DrawLine(accent, Width - Theme.S(16), Theme.S(1), Width - Theme.S(1), Theme.S(16));
            e.Graphics.DrawLine(accent, Theme.S(1), Height - Theme.S(16), Theme.S(16), Height - Theme.S(1));
        }
        // A divider drawn S(7) above the status line, separating the content from the action row.
        int y = status.Top - Theme.S(7);
        using (Pen rule = new Pen(Theme.StrokeHi))
            e.Graphics.DrawLine(rule, Theme.S(24), y, Width - Theme.S(24), y);
    }

    protected override void OnPaintBackground(PaintEventArgs e) {
        e.Graphics.Clear(Theme.Card);
    }
}
}
