/*
 * Shows a borderless, owner-drawn dialog that offers two configuration presets as large clickable
 * cards, with a status strip near a Close button. Clicking a card goes through Choose, which marks
 * the dialog busy and raises ApplyRequested. Nothing in the dialog clears the busy state after the
 * handler returns, so SetBusy(false) or ShowIssue must be called to end it. Layout is done by
 * hand: Refit picks a client size from the screen's working area, Arrange places every control and
 * records desiredHeight, and Refit then shrinks the form to that height. GuideCard measures its
 * own content through Compose, so Arrange and painting use the same geometry.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp
{
    internal sealed class ConfigurationPresetGuideDialog : Form
    {
        /// <summary>
        /// Measure, TextWidth and LineHeight use these flags. NoPrefix keeps '&amp;' literal, and
        /// NoPadding matches the flags used when the text is drawn, so measured heights fit the
        /// painted text.
        /// </summary>
        private const TextFormatFlags Wrap = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        private const TextFormatFlags Line = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

        /// <summary>
        /// The cards are exposed as plain Buttons, while the card-specific members stay private.
        /// </summary>
        internal readonly Button AuthorButton;
        internal readonly Button ExtremeButton;
        private readonly GuideCard author;
        private readonly GuideCard extreme;
        private readonly DBPanel body;
        private readonly Label title;
        private readonly Label intro;
        private readonly TextBox status;
        private readonly LibraryDialogButton close;
        /// <summary>
        /// Holds the preset most recently chosen. It stays set after the busy state ends, so
        /// ShowIssue can return focus to the card that was used.
        /// </summary>
        private ConfigurationPresetKind? pending;
        /// <summary>
        /// Holds the error text shown in the status box, or null when there is none. A new busy
        /// period clears it.
        /// </summary>
        private string issue;
        /// <summary>
        /// Stops Arrange from running again while it is already running, for example through
        /// OnClientSizeChanged.
        /// </summary>
        private bool arranging;
        /// <summary>
        /// Set once the form has closed. Choose and its catch check it, so no preset is applied and
        /// no error is shown afterwards.
        /// </summary>
        private bool ended;
        /// <summary>
        /// The client height Arrange computes for the whole content without scrolling. Refit clamps
        /// it to the screen.
        /// </summary>
        private int desiredHeight;
        internal bool Busy { get; private set; }

        /// <summary>
        /// Raised synchronously from Choose. An exception thrown by a handler is caught there and
        /// shown as the issue text.
        /// </summary>
        internal event Action<ConfigurationPresetKind> ApplyRequested;

        /// <summary>
        /// The constructor builds every control, then sizes the form against the screen under the
        /// cursor. OnLoad refits it later against the owner's screen once that is known.
        /// </summary>
        internal ConfigurationPresetGuideDialog(ConfigurationPresetKind? current)
        {
            Name = "ConfigurationPresetGuide"; Text = Lang.T("configpreset.guide");
            AccessibleName = Text; AccessibleDescription = Lang.T("configpreset.guide.intro");
            FormBorderStyle = FormBorderStyle.None; AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            MinimizeBox = false; MaximizeBox = false; BackColor = Theme.Bg; ForeColor = Theme.Fg;
            Font = Theme.UI(9f); DoubleBuffered = true;
            // UserPaint and the double-buffer styles are needed because OnPaint draws the outline,
            // divider and accent lines itself.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            title = MakeLabel(Text, "PresetGuideTitle", Theme.UI(14f, true), Theme.Fg);
            intro = MakeLabel(Lang.T("configpreset.guide.intro"), "PresetGuideIntro", Theme.UI(9f), Theme.Dim);
            // Only the Default card is created with recommended set to true. Each card gets a
            // "current" badge when it matches the preset passed in.
            author = new GuideCard(ConfigurationPresetKind.Default, Lang.T("configpreset.default"), Lang.T("configpreset.guide.author.body"), true, current == ConfigurationPresetKind.Default) { Name = "PresetGuideAuthor", TabIndex = 0 };
            extreme = new GuideCard(ConfigurationPresetKind.Extreme, Lang.T("configpreset.extreme"), Lang.T("configpreset.guide.extreme.body"), false, current == ConfigurationPresetKind.Extreme) { Name = "PresetGuideExtreme", TabIndex = 1 };
            AuthorButton = author; ExtremeButton = extreme;
            body = new DBPanel { Name = "PresetGuideBody", AutoScroll = true, BackColor = Theme.Bg, TabIndex = 0 };
            body.Controls.AddRange(new Control[] { author, extreme });
            // A read-only multiline TextBox is used so that long error text can scroll, and so it
            // can be reached with the keyboard when UpdateStatus turns TabStop on.
            status = new TextBox { Name = "PresetGuideStatus", ReadOnly = true, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.None, BorderStyle = BorderStyle.None, BackColor = Theme.Bg, ForeColor = Theme.Dim, Font = Theme.UI(9f), TabStop = false, TabIndex = 1, MaxLength = int.MaxValue, AccessibleName = Lang.T("configpreset.result") };
            close = new LibraryDialogButton(Lang.T("configpreset.guide.close")) { Name = "PresetGuideClose", DialogResult = DialogResult.Cancel, TabIndex = 2 };
            author.Click += delegate { Choose(ConfigurationPresetKind.Default); };
            extreme.Click += delegate { Choose(ConfigurationPresetKind.Extreme); };
            close.Click += delegate { Close(); };
            // The form has no title bar, so presses on the title, intro, body and form background
            // all start a window drag.
            title.MouseDown += DragMove; intro.MouseDown += DragMove; body.MouseDown += DragMove; MouseDown += DragMove;
            Controls.AddRange(new Control[] { title, intro, body, status, close });
            // Makes Escape trigger the Close button.
            CancelButton = close;
            Native.Dark(body); Native.Dark(status);
            Refit(Screen.FromPoint(Cursor.Position).WorkingArea, false);
        }

        /// <summary>
        /// Entering the busy state clears any earlier issue and disables both cards. Only the card
        /// matching pending gets the Pending look: with pending = Extreme and busy = true,
        /// extreme.Pending is true and author.Pending is false. SetBusy(false) clears both.
        /// </summary>
        internal void SetBusy(bool busy)
        {
            if (IsDisposed) return;
            Busy = busy; if (busy) issue = null;
            author.Enabled = !busy; extreme.Enabled = !busy;
            author.Pending = busy && pending == ConfigurationPresetKind.Default;
            extreme.Pending = busy && pending == ConfigurationPresetKind.Extreme;
            UpdateStatus();
        }

        /// <summary>
        /// Ends the busy state and shows the text as a warning. It also refits the form,
        /// repositioning it only while it is visible.
        /// </summary>
        internal void ShowIssue(string text)
        {
            if (IsDisposed) return;
            SetBusy(false);
            // Line endings are first folded to '\n' and the text is trimmed. Empty input then
            // falls back to the result label. The text is converted to "\r\n" at the end because a
            // multiline TextBox breaks lines on CRLF: "a\rb" becomes "a\nb" and then "a\r\nb".
            string normalized = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            issue = (normalized.Length == 0 ? Lang.T("configpreset.result") : normalized).Replace("\n", "\r\n");
            UpdateStatus(); Refit(Screen.FromControl(this).WorkingArea, Visible);
            GuideCard focus = pending == ConfigurationPresetKind.Extreme ? extreme : author;
            Control focused = ActiveControl;
            // The card that had focus was disabled while busy. Focus moves back to the chosen card
            // only when this form is active and focus sits nowhere usable.
            if (Form.ActiveForm == this && (focused == null || focused == body || !focused.CanFocus)) focus.Focus();
        }

        /// <summary>
        /// Ignores the click when the dialog has closed, is already busy, is disposed, or has no
        /// subscriber. The handler is copied to a local before the null check.
        /// </summary>
        private void Choose(ConfigurationPresetKind kind)
        {
            if (ended || Busy || IsDisposed) return;
            Action<ConfigurationPresetKind> handler = ApplyRequested;
            if (handler == null) return;
            // pending is set before SetBusy so that the Pending flag reaches the card that was
            // clicked.
            pending = kind; SetBusy(true);
            try { handler(kind); }
            catch (Exception exception) { if (!ended) ShowIssue(exception.Message); }
        }

        private void UpdateStatus()
        {
            // While busy the status shows the working text. Otherwise it shows the issue, or
            // nothing.
            string text = Busy ? Lang.T("configpreset.guide.working") : (issue ?? "");
            // Text is reassigned only when it changes, and the caret is then reset so the box
            // shows the start of the text with nothing selected.
            if (status.Text != text)
            {
                status.Text = text;
                status.SelectionStart = 0; status.SelectionLength = 0;
            }
            // Warning colour and a tab stop apply only to an issue shown while not busy.
            status.ForeColor = issue != null && !Busy ? Theme.Warning : Theme.Dim;
            status.TabStop = issue != null && !Busy;
            // Arrange runs again because the height of the status box depends on its text.
            status.AccessibleDescription = text; Arrange();
        }

        private static Label MakeLabel(string text, string name, Font font, Color color)
        {
            return new Label { Name = name, Text = text, Font = font, ForeColor = color, BackColor = Color.Transparent, AutoSize = false, UseMnemonic = false };
        }

        /// <summary>
        /// Width is capped at S(660) and leaves S(24) to spare in the area. Maximum height is the
        /// smaller of area height minus S(24) and 90% of the area: at scale 1 with an area 1000
        /// high, that is min(976, 900) = 900.
        /// </summary>
        private void Refit(Rectangle area, bool reposition)
        {
            int width = Math.Max(1, Math.Min(Theme.S(660), area.Width - Theme.S(24)));
            int maximumHeight = Math.Max(1, Math.Min(area.Height - Theme.S(24), (int)Math.Floor(area.Height * 0.9)));
            int previousHeight = Height;
            // Growing to the maximum height first lets Arrange measure with the most room. This
            // step is skipped when repositioning at an unchanged width.
            if (ClientSize.Width != width || !reposition) ClientSize = new Size(width, maximumHeight);
            Arrange();
            // Shrinks the form to the content's desired height, never above the maximum or below
            // 1.
            ClientSize = new Size(width, Math.Min(maximumHeight, Math.Max(1, desiredHeight)));
            if (!reposition) return;
            // Keeps the vertical centre where it was. If the height grows from 400 to 500 with Top
            // at 300, the new top is 250. The following line then clamps the window inside the
            // area.
            int top = Top - (Height - previousHeight) / 2;
            Location = new Point(Math.Max(area.Left, Math.Min(Left, area.Right - Width)), Math.Max(area.Top, Math.Min(top, area.Bottom - Height)));
        }

        protected override void OnLoad(EventArgs e)
        {
            // Sizes against the owner's screen when an owner is set, otherwise against the screen
            // under the cursor.
            Refit(Owner == null ? Screen.FromPoint(Cursor.Position).WorkingArea : Screen.FromControl(Owner).WorkingArea, false);
            // Starting focus on Close means that pressing Enter does not apply a preset.
            base.OnLoad(e); ActiveControl = close;
        }

        protected override void OnClientSizeChanged(EventArgs e) { base.OnClientSizeChanged(e); Arrange(); }

        private void Arrange()
        {
            // close is still null when the size changes during construction, before the controls
            // exist.
            if (arranging || close == null) return;
            arranging = true;
            try
            {
                Size b = ClientSize; int width = b.Width, height = b.Height;
                // Padding is a twentieth of the width, kept between S(6) and S(20). At scale 1
                // with width 660, 660 / 20 = 33, which is clamped to 20.
                int padding = Math.Min(Theme.S(20), Math.Max(Theme.S(6), width / 20));
                int textWidth = Math.Max(1, width - 2 * padding); int y = Theme.S(16);
                title.SetBounds(padding, y, textWidth, Measure(title.Text, title.Font, textWidth)); y = title.Bottom + Theme.S(3);
                intro.SetBounds(padding, y, textWidth, Measure(intro.Text, intro.Font, textWidth)); int bodyTop = intro.Bottom + Theme.S(14);
                // Button height is at most S(34) and at most a sixth of the client height.
                int buttonHeight = Math.Max(1, Math.Min(Theme.S(34), height / 6));
                int closeWidth = Math.Min(textWidth, Math.Max(Theme.S(92), TextWidth(close.Text, close.Font) + Theme.S(36)));
                int footerTop = Math.Max(0, height - padding - buttonHeight);
                close.SetBounds(width - padding - closeWidth, footerTop, closeWidth, buttonHeight);
                // singleMinimum is the height of one status line. The inline row beside Close
                // keeps a gap of statusGap.
                int statusGap = Theme.S(12), singleMinimum = StatusHeight("Ag", textWidth, false);
                int inlineWidth = textWidth - closeWidth - statusGap;
                int bodyBottom, statusBottom;
                // When the complete sentence fits beside Close, use a single
                // non-scrolling row. Otherwise reserve a wrapped strip and let
                // the body shrink.
                if (issue == null && inlineWidth >= Theme.S(80) && StatusHeight(status.Text, inlineWidth, false) <= singleMinimum)
                {
                    SetStatusScroll(false);
                    status.SetBounds(padding, footerTop + Math.Max(0, (buttonHeight - singleMinimum) / 2), inlineWidth, singleMinimum);
                    // statusBottom is the footer space that desiredHeight adds below the body.
                    bodyBottom = footerTop; statusBottom = buttonHeight + padding;
                }
                else
                {
                    int contentMeasured = StatusHeight(status.Text, textWidth, false);
                    // A wrapped status strip may take at most S(120) or a third of the space
                    // between the body top and the footer, whichever is smaller, but never less
                    // than one line.
                    int acceptedMaximum = Math.Max(singleMinimum, Math.Min(Theme.S(120), (footerTop - bodyTop) / 3));
                    bool contentScrolls = contentMeasured > acceptedMaximum;
                    SetStatusScroll(contentScrolls);
                    // Re-measures at the narrower width left once the vertical scrollbar is shown.
                    if (contentScrolls) contentMeasured = StatusHeight(status.Text, textWidth, true);
                    int statusHeight = Math.Max(singleMinimum, Math.Min(contentMeasured, acceptedMaximum));
                    status.SetBounds(padding, Math.Max(0, footerTop - Theme.S(10) - statusHeight), textWidth, statusHeight);
                    bodyBottom = status.Top;
                    // The footer space is based on the S(120) cap alone rather than the
                    // third-of-space limit, so desiredHeight asks for room to show the whole
                    // status when it fits.
                    statusBottom = Math.Max(singleMinimum, Math.Min(contentMeasured, Theme.S(120))) + Theme.S(10) + buttonHeight + padding;
                }
                int viewportTop = bodyTop, viewportBottom = bodyBottom;
                body.SetBounds(padding, viewportTop, textWidth, Math.Max(1, viewportBottom - Theme.S(14) - viewportTop));
                // AutoScrollPosition reads back negative offsets but is set with positive ones,
                // hence the negation. Scrolling is reset to zero so the cards can be placed at (0,
                // 0), and the saved position is restored afterwards.
                Point savedScroll = new Point(0, -body.AutoScrollPosition.Y);
                body.AutoScrollPosition = Point.Empty;
                int verticalLayout = LayoutCards(textWidth, false);
                int cardWidth = textWidth;
                // Once the first measurement shows that the cards need scrolling,
                // lay them out at the scrollbar-adjusted width.
                if (verticalLayout > body.Height) cardWidth = Math.Max(1, textWidth - SystemInformation.VerticalScrollBarWidth - Theme.S(4));
                int finalLayout = LayoutCards(cardWidth, true);
                body.AutoScrollMinSize = new Size(0, finalLayout);
                body.AutoScrollPosition = savedScroll;
                // desiredHeight uses the full-width card measurement, not finalLayout.
                desiredHeight = viewportTop + verticalLayout + Theme.S(14) + statusBottom;
                Invalidate();
            }
            finally { arranging = false; }
        }

        /// <summary>
        /// Side-by-side columns are used when each column is at least S(230) wide. At scale 1 with
        /// width 620, each column is (620 - 12) / 2 = 304, so the cards sit side by side. At width
        /// 400 each would be 194, so they stack. When apply is false, the method only measures.
        /// </summary>
        private int LayoutCards(int width, bool apply)
        {
            int cardGap = Theme.S(12);
            int sideWidth = (width - cardGap) / 2;
            if (sideWidth >= Theme.S(230))
            {
                // Both side-by-side cards share the taller preferred height. The right card takes
                // whatever width remains, so it also gets any odd pixel.
                int height = Math.Max(author.PreferredHeightFor(sideWidth), extreme.PreferredHeightFor(width - sideWidth - cardGap));
                if (apply) { author.SetBounds(0, 0, sideWidth, height); extreme.SetBounds(sideWidth + cardGap, 0, width - sideWidth - cardGap, height); }
                return height;
            }
            int authorHeight = author.PreferredHeightFor(width), extremeHeight = extreme.PreferredHeightFor(width);
            if (apply) { author.SetBounds(0, 0, width, authorHeight); extreme.SetBounds(0, authorHeight + cardGap, width, extremeHeight); }
            return authorHeight + cardGap + extremeHeight;
        }
        private void SetStatusScroll(bool scroll)
        { ScrollBars requested = scroll ? ScrollBars.Vertical : ScrollBars.None; if (status.ScrollBars != requested) status.ScrollBars = requested; }
        private int StatusHeight(string text, int width, bool scroll)
        { int measured = Math.Max(1, width - Theme.S(6) - (scroll ? SystemInformation.VerticalScrollBarWidth : 0));
            // Empty text is measured as "Ag", so an empty status still gets one line of height.
            // TextBoxControl makes the measurement wrap the way a TextBox does, and S(4) is added
            // on top.
            return TextRenderer.MeasureText(text.Length == 0 ? "Ag" : text, status.Font, new Size(measured, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + Theme.S(4); }

        private static int Measure(string text, Font font, int width)
        { return TextRenderer.MeasureText(text, font, new Size(Math.Max(1, width), int.MaxValue), Wrap).Height + Theme.S(2); }
        private static int TextWidth(string text, Font font) { return TextRenderer.MeasureText(text, font, Size.Empty, Line).Width; }
        private static int LineHeight(Font font) { return TextRenderer.MeasureText("Ag", font, Size.Empty, Line).Height; }
        private void DragMove(object sender, MouseEventArgs e)
        { if (e.Button != MouseButtons.Left) return; Native.ReleaseCapture(); Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTCAPTION, IntPtr.Zero); }
        protected override void OnFormClosed(FormClosedEventArgs e) { ended = true; base.OnFormClosed(e); }
        protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(Theme.Bg); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); Graphics graphics = e.Graphics; graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Draws a one-pixel frame just inside the form's edge.
            using (Pen outline = new Pen(Theme.StrokeHi)) graphics.DrawRectangle(outline, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
            // The divider sits S(7) above the body, halfway into the S(14) gap that Arrange leaves
            // under the intro.
            using (Pen divider = new Pen(Theme.Stroke)) { int y = body.Top - Theme.S(7); graphics.DrawLine(divider, body.Left, y, body.Right - 1, y); }
            // The accent pen is at least 1 pixel wide. It draws a short line along the top edge
            // and a diagonal across the bottom-left corner.
            using (Pen accent = new Pen(Theme.Accent, Math.Max(1, Theme.S(2)))) { graphics.DrawLine(accent, 1, 1, Math.Min(Width - 1, Theme.S(130)), 1); graphics.DrawLine(accent, 1, Math.Max(1, Height - Theme.S(15)), Math.Min(Width - 1, Theme.S(15)), Height - 1); }
        }
        /// <summary>
        /// A Button whose content is painted entirely by the card itself. Compose provides one
        /// layout that is used both for measuring, through PreferredHeightFor, and for painting.
        /// </summary>
        private sealed class GuideCard : Button
        {
            private readonly ConfigurationPresetKind kind; private readonly string heading, detail; private readonly string[] badges; private readonly bool current; private bool hover, pending;
            internal GuideCard(ConfigurationPresetKind kind, string heading, string detail, bool recommended, bool current)
            {
                this.kind = kind; this.heading = heading; this.detail = detail; this.current = current;
                string recommendedBadge = Lang.T(recommended ? "configpreset.guide.recommended" : "configpreset.guide.aggressive");
                // The first badge is always "recommended" or "aggressive". A second "current"
                // badge is added only for the active preset.
                badges = current ? new[] { recommendedBadge, Lang.T("configpreset.guide.current") } : new[] { recommendedBadge };
                Text = heading; UseMnemonic = false; FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
                TabStop = true; Cursor = Cursors.Hand; AccessibleName = heading;
                AccessibleDescription = (badges.Length == 0 ? "" : string.Join(" · ", badges) + "\n") + detail + "\n" + Lang.T("configpreset.guide.action");
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            /// <summary>
            /// Repaints only when the value actually changes.
            /// </summary>
            internal bool Pending { get { return pending; } set { if (pending == value) return; pending = value; Invalidate(); } }
            private Color Tone { get { return kind == ConfigurationPresetKind.Extreme ? Theme.Warning : Theme.Accent; } }
            internal int PreferredHeightFor(int width) { return Compose(width, 0).Height; }
            /// <summary>
            /// When height is 0 the method only measures. When it is given a taller height, the
            /// action row moves to the bottom, so two equal-height side-by-side cards line up their
            /// action rows.
            /// </summary>
            private Plan Compose(int width, int height)
            {
                int padding = Theme.S(16), x = padding, textWidth = Math.Max(1, width - 2 * padding), y = padding;
                Plan result = new Plan { Badges = new Rectangle[badges.Length] };
                if (badges.Length > 0)
                {
                    Font badgeFont = Theme.UI(8.5f, true); int badgeHeight = LineHeight(badgeFont) + Theme.S(6);
                    int badgeX = x, badgeY = y;
                    for (int index = 0; index < badges.Length; index++)
                    {
                        int cellWidth = Math.Min(textWidth, TextWidth(badges[index], badgeFont) + Theme.S(16));
                        // A badge starts a new row only when it is not the first on its row and
                        // would overflow the text width. A single too-wide badge is narrowed to
                        // textWidth instead.
                        if (badgeX > x && badgeX + cellWidth > x + textWidth) { badgeX = x; badgeY += badgeHeight + Theme.S(6); }
                        result.Badges[index] = new Rectangle(badgeX, badgeY, cellWidth, badgeHeight); badgeX += cellWidth + Theme.S(6);
                    }
                    y = badgeY + badgeHeight + Theme.S(10);
                }
                int headingHeight = Measure(heading, Theme.UI(12.5f, true), textWidth);
                result.Heading = new Rectangle(x, y, textWidth, headingHeight); y += headingHeight + Theme.S(4);
                int detailHeight = Measure(detail, Theme.UI(9f), textWidth); result.Detail = new Rectangle(x, y, textWidth, detailHeight); y += detailHeight + Theme.S(14);
                Font actionFont = Theme.UI(9f, true); int arrowWidth = TextWidth("→", actionFont), actionWidth = Math.Max(1, textWidth - arrowWidth - Theme.S(8));
                // The action row is sized for the taller of the action and working texts, so
                // switching to the working text does not change the card's layout.
                int actionHeight = Math.Max(Measure(Lang.T("configpreset.guide.action"), actionFont, actionWidth), Measure(Lang.T("configpreset.guide.working"), actionFont, actionWidth));
                result.Height = y + actionHeight + padding; int actionY = height > result.Height ? height - padding - actionHeight : y;
                result.Action = new Rectangle(x, actionY, actionWidth, actionHeight); result.Arrow = new Rectangle(x + textWidth - arrowWidth, actionY, arrowWidth, LineHeight(actionFont));
                return result;
            }
            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
            /// <summary>
            /// Any hover state is dropped when the card is enabled or disabled.
            /// </summary>
            protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); hover = false; Invalidate(); }
            protected override void OnEnter(EventArgs e) { base.OnEnter(e); Invalidate(); }
            protected override void OnLeave(EventArgs e) { base.OnLeave(e); Invalidate(); }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics graphics = e.Graphics; graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The parent's colour fills the whole rectangle first, so the parts outside the
                // cut-corner path match the body.
                using (SolidBrush parent = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Bg)) graphics.FillRectangle(parent, ClientRectangle);
                bool enabled = Enabled, highlighted = enabled && (hover || Focused), current = this.current;
                Color tone = Tone; Rectangle bounds = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
                // The tone colour is used while pending or when hovered or focused. Otherwise the
                // active preset gets the brighter stroke and other cards get the plain one.
                Color outlineColor = pending || highlighted ? tone : current ? Theme.StrokeHi : Theme.Stroke;
                using (GraphicsPath path = Theme.TechPath(bounds, Theme.S(10)))
                {
                    using (SolidBrush fill = new SolidBrush(highlighted ? Theme.CardHover : Theme.Card)) graphics.FillPath(fill, path);
                    using (Pen outline = new Pen(outlineColor, pending || highlighted ? Math.Max(2, Theme.S(2)) : 1)) graphics.DrawPath(outline, path);
                }
                // The short mark along the top edge keeps its tone while pending, even though the
                // card is disabled then.
                using (SolidBrush mark = new SolidBrush(enabled || pending ? tone : Theme.Faint)) graphics.FillRectangle(mark, 1, 1, Math.Max(1, Math.Min(Width - 2, Theme.S(56))), Math.Max(2, Theme.S(3)));
                Plan layout = Compose(Width, Height);
                Font badgeFont = Theme.UI(8.5f, true);
                for (int index = 0; index < badges.Length; index++)
                {
                    // The first badge is filled with the tone. The "current" badge is drawn as a
                    // green outline, and both turn faint when the card is disabled.
                    Rectangle cell = layout.Badges[index]; bool recommended = index == 0;
                    Color badge = !enabled ? Theme.Faint : recommended ? tone : Theme.Green;
                    using (GraphicsPath path = Theme.TechPath(new Rectangle(cell.X, cell.Y, cell.Width - 1, cell.Height - 1), Theme.S(4)))
                    {
                        if (recommended) using (SolidBrush fill = new SolidBrush(badge)) graphics.FillPath(fill, path);
                        else using (Pen outline = new Pen(badge)) graphics.DrawPath(outline, path);
                    }
                    TextRenderer.DrawText(graphics, badges[index], badgeFont, cell, recommended && enabled ? Theme.OnAccent : badge, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                TextRenderer.DrawText(graphics, heading, Theme.UI(12.5f, true), layout.Heading, enabled ? Theme.Fg : Theme.Dim, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(graphics, detail, Theme.UI(9f), layout.Detail, enabled ? Theme.Dim : Theme.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                Font actionFont = Theme.UI(9f, true); Color actionColor = pending || enabled ? tone : Theme.Faint;
                TextRenderer.DrawText(graphics, pending ? Lang.T("configpreset.guide.working") : Lang.T("configpreset.guide.action"), actionFont, layout.Action, actionColor, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                // The arrow is hidden while the working text is shown.
                if (!pending) TextRenderer.DrawText(graphics, "→", actionFont, layout.Arrow, actionColor, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // The focus rectangle is drawn S(5) inside the outline, and only when Windows is
                // showing focus cues.
                if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(bounds, -Theme.S(5), -Theme.S(5)), Theme.Fg, highlighted ? Theme.CardHover : Theme.Card);
            }
            /// <summary>
            /// Holds the rectangles that Compose computes for one card size, plus the card's total
            /// height.
            /// </summary>
            private sealed class Plan
            {
                internal Rectangle[] Badges; internal Rectangle Heading, Detail, Action, Arrow; internal int Height;
            }
        }
    }
}
