/*
 * Draws one game's card in the library gallery and hosts its menu button, an optional
 * configuration button and expandable configuration content. The card shows fetched cover art or a
 * drawn fallback, plus a footer with the game's name, icon, platform and running state. The host
 * sizes the card through HeightForWidth, which records the summary height that layout, painting
 * and accessibility geometry then build on. Clicks, focus and keys are raised as events for the
 * host to handle, not acted on here. For some profiles, a timer and thread-pool worker check for
 * removable add-ons and return the result through BeginInvoke, guarded by a job number and profile
 * key, which puts the configuration button into an attention state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace PaviseApp
{
    /// <summary>
    /// Selectable, double-buffered owner-drawn control whose child controls are positioned by hand
    /// in OnLayout and LayoutConfigurationContent, not by docking.
    /// </summary>
    internal sealed class GameLibraryTile : Control
    {
        /// <summary>
        /// Shared by every tile: QueueAddonNoticeInspection asks it before starting a worker, and
        /// RecordAddonNoticeFailure counts failures against the same recovery session and profile
        /// key, so repeated failures are bounded across tiles and rebinds.
        /// </summary>
        static readonly ProcessActionFailureBudget addonNoticeFailures = new ProcessActionFailureBudget();

        private readonly ToolTip tips;
        private readonly GameCardMenuButton moreButton;
        private readonly GameLibraryConfigurationButton configurationButton;
        /// <summary>
        /// Owned by the tile once set: non-null means expanded, and it is disposed when replaced,
        /// cleared or when the tile is disposed.
        /// </summary>
        private Control configurationContent;
        private bool selected;
        private bool hovered;
        private bool configurationAvailable;
        private bool configurationModal;
        /// <summary>
        /// Reentrancy guard set while LayoutConfigurationContent resizes the content, so the
        /// resulting SizeChanged does not bounce back to the host as ConfigurationHeightChanged and
        /// nested layout calls return at once.
        /// </summary>
        private bool measuringConfiguration;
        /// <summary>
        /// Overwritten by every HeightForWidth call; the cover rectangle, footer icon and
        /// configuration strip are all placed relative to it.
        /// </summary>
        private int summaryHeight = Theme.S(170);
        private Timer addonNoticeTimer;
        private string addonNoticeKey = "";
        /// <summary>
        /// Earliest time an unforced inspection may start; MinValue means the next unforced request
        /// runs immediately.
        /// </summary>
        private DateTime nextAddonNoticeUtc = DateTime.MinValue;
        /// <summary>
        /// Per-tile counter that hands out job numbers; addonNoticeJob holds the running job's
        /// number, with 0 meaning none is running or the running one has been abandoned.
        /// </summary>
        private int addonNoticeSerial;
        private int addonNoticeJob;
        /// <summary>
        /// Set when a forced request arrives while a job is running, so that job's result is
        /// discarded and a fresh check follows.
        /// </summary>
        private bool addonNoticePending;
        private bool addonNoticeAvailable;

        public GameLibraryItem Item { get; private set; }
        /// <summary>
        /// Called with the executable path on every paint; exceptions are swallowed, and a null
        /// result falls back to the gamepad glyph.
        /// </summary>
        public Func<string, Bitmap> IconProvider;
        /// <summary>
        /// The returned lease is disposed at the end of each OnPaint, so its image is used only
        /// inside that paint.
        /// </summary>
        public Func<GameProfile, GameCoverStore.Lease> CoverProvider;
        public event EventHandler SelectionRequested;
        public event EventHandler MoreRequested;
        public event EventHandler ConfigurationRequested;
        public event EventHandler ConfigurationHeightChanged;

        /// <summary>
        /// The timer is created before RefreshModel so RefreshAddonNotice can set its Enabled
        /// state; no handle exists yet, so it stays off until OnHandleCreated runs.
        /// </summary>
        internal GameLibraryTile(GameLibraryItem item, ToolTip toolTip)
        {
            Item = item;
            tips = toolTip;
            BackColor = Theme.Card;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable |
                     ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true; Cursor = Cursors.Hand; Margin = Padding.Empty;
            AccessibleRole = AccessibleRole.ListItem;
            moreButton = new GameCardMenuButton { Name = "gameMore", TabStop = true, Bg = Theme.Inset };
            // Raised on mouse-down, before Click opens the menu, so the host selects this card
            // first.
            moreButton.MouseDown += (sender, e) =>
            {
                if (SelectionRequested != null) SelectionRequested(this, EventArgs.Empty);
            };
            moreButton.Enter += (sender, e) =>
            {
                if (SelectionRequested != null) SelectionRequested(this, EventArgs.Empty);
            };
            moreButton.KeyDown += (sender, e) =>
            {
                // Delegate navigation keys from the inner buttons to the tile.
                if (!DsKeys.IsActivation(e.KeyCode)) OnKeyDown(e);
            };
            moreButton.Click += (sender, e) =>
            {
                if (MoreRequested != null) MoreRequested(this, EventArgs.Empty);
            };
            // Hidden until ConfigurationAvailable is set; the tab order runs menu button, then
            // this button (1), then configuration content (2).
            configurationButton = new GameLibraryConfigurationButton { Name = "gameConfiguration", TabIndex = 1, Visible = false };
            configurationButton.Click += (sender, e) =>
            {
                if (ConfigurationRequested != null) ConfigurationRequested(this, EventArgs.Empty);
                // A forced request skips the 30-second throttle, or marks a running job's result
                // stale so it is redone.
                QueueAddonNoticeInspection(true);
            };
            configurationButton.Enter += (sender, e) =>
            {
                if (SelectionRequested != null) SelectionRequested(this, EventArgs.Empty);
            };
            configurationButton.KeyDown += (sender, e) =>
            {
                // Same delegation as the menu button: only activation keys stay with the button.
                if (!DsKeys.IsActivation(e.KeyCode)) OnKeyDown(e);
            };
            Controls.Add(moreButton);
            Controls.Add(configurationButton);
            InitializeAddonNotice();
            RefreshModel();
        }

        /// <summary>
        /// Only repaints; it does not raise SelectionRequested, so the host can set it without a
        /// feedback loop.
        /// </summary>
        public bool Selected
        {
            get { return selected; }
            set
            {
                if (selected == value) return;
                selected = value;
                Invalidate();
            }
        }

        private string StateText
        {
            // Empty when not running; DrawFooter and RefreshModel both treat the empty string as
            // "no state".
            get { return Item == null || !Item.Running ? "" : Lang.T("v15.library.running"); }
        }

        /// <summary>
        /// Rebinding goes through RefreshModel, whose RefreshAddonNotice drops any job started for
        /// the previous profile.
        /// </summary>
        public void SetItem(GameLibraryItem item)
        {
            Item = item;
            RefreshModel();
        }

        /// <summary>
        /// Rebuilds accessible names, button text, tooltips and the attention flag from Item and
        /// addonNoticeAvailable. Without an item or profile it only refreshes the add-on state and
        /// leaves the earlier texts in place. It also runs after every accepted worker result.
        /// </summary>
        public void RefreshModel()
        {
            RefreshAddonNotice();
            if (Item != null && Item.Profile != null)
            {
                AccessibleName = Item.Profile.Name;
                string state = StateText;
                // Produces "platform · running" or just "platform", then a line with the
                // executable path, falling back to Root and then to an empty string.
                AccessibleDescription = GameLibraryGallery.PlatformName(Item.Profile) +
                    (state.Length == 0 ? "" : " · " + state) + "\r\n" +
                    (Item.Profile.ExecutablePath ?? Item.Profile.Root ?? "");
                moreButton.AccessibleName = Item.Profile.Name + " · " + Lang.T("workflow.more");
                moreButton.Bg = Theme.Inset;
                moreButton.Invalidate();
                configurationButton.AccessibleName = Item.Profile.Name + " · " +
                    PaviseApp.PerformancePolicy.Text("深度调优", "Advanced tuning");
                configurationButton.Text = addonNoticeAvailable
                    ? PaviseApp.PerformancePolicy.Text("有附加层可清理", "Add-ons available to remove")
                    : PaviseApp.PerformancePolicy.Text("深度调优", "Advanced tuning");
                configurationButton.Attention = addonNoticeAvailable;
                string notice = addonNoticeAvailable
                    ? PaviseApp.PerformancePolicy.Text("发现可删除的英雄联盟附加层。点击进入专属优化；删除前请完全退出英雄联盟和 WeGame。",
                        "League add-ons were found. Open the dedicated settings here; fully exit League of Legends and WeGame before removal.")
                    : "";
                if (addonNoticeAvailable)
                {
                    AccessibleDescription = AccessibleDescription + "\r\n" + notice;
                    configurationButton.AccessibleName = configurationButton.AccessibleName + " · " + configurationButton.Text;
                }
                // An empty notice clears the configuration button's tooltip once add-ons are no
                // longer reported.
                tips.SetToolTip(configurationButton, notice);
                configurationButton.Expanded = ConfigurationExpanded;
                configurationButton.Bg = Theme.Card;
                configurationButton.Invalidate();
                tips.SetToolTip(this, Item.Profile.Name + "\r\n" +
                    (Item.Profile.ExecutablePath ?? Item.Profile.Root ?? ""));
                tips.SetToolTip(moreButton, Lang.T("workflow.more"));
                Invalidate();
            }
        }

        /// <summary>
        /// PerformClick goes through the Click handler, so keyboard and accessibility callers raise
        /// MoreRequested exactly as a mouse click does.
        /// </summary>
        internal void OpenMore() { moreButton.PerformClick(); }
        internal Control MoreButton { get { return moreButton; } }
        internal Control ConfigurationButton { get { return configurationButton; } }
        internal Control ConfigurationContent { get { return configurationContent; } }
        /// <summary>
        /// Expansion is derived only from whether content is present, so there is no separate flag
        /// to keep in sync.
        /// </summary>
        internal bool ConfigurationExpanded { get { return configurationContent != null; } }
        /// <summary>
        /// Forwarded to the button and read by TileAccessibility, where modal mode changes the
        /// default action and drops the expanded or collapsed state.
        /// </summary>
        internal bool ConfigurationModal
        {
            get { return configurationModal; }
            set
            {
                if (configurationModal == value) return;
                configurationModal = value;
                configurationButton.ModalPresentation = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Turning availability off disposes any open content through SetConfigurationContent(null)
        /// before the button is hidden.
        /// </summary>
        internal bool ConfigurationAvailable
        {
            get { return configurationAvailable; }
            set
            {
                if (configurationAvailable == value) return;
                configurationAvailable = value;
                if (!value) SetConfigurationContent(null);
                configurationButton.Visible = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Inset one pixel from the border and ending S(61) above the summary height, which leaves
        /// room for the footer. For example, if Theme.S(n) returns n, a summary height of 170 gives
        /// a cover 109 high, and the footer divider is drawn at y 110.
        /// </summary>
        internal Rectangle CoverBounds
        {
            get { return new Rectangle(1, 1, Math.Max(1, Width - 2), Math.Max(1, summaryHeight - Theme.S(61))); }
        }

        // Keep the classic-cover icon mapping in one place for reviewable maths.
        internal Rectangle OriginalIconBounds
        {
            // Placed S(29) above the summary bottom and 18 square; with summaryHeight 170 at
            // identity scale it covers y 141 to 159, and DrawFooter aligns the running chip and
            // platform text to it.
            get { return new Rectangle(Theme.S(11), summaryHeight - Theme.S(29), Theme.S(18), Theme.S(18)); }
        }

        /// <summary>
        /// Takes ownership of the new content and disposes the old one. Passing the current content
        /// is a no-op, so it is never disposed by mistake. The field is cleared and both handlers
        /// are unhooked before the old control is disposed, so ConfigurationContentDisposed neither
        /// runs for it nor notifies the host. This method does not raise
        /// ConfigurationHeightChanged.
        /// </summary>
        internal void SetConfigurationContent(Control content)
        {
            if (ReferenceEquals(content, configurationContent)) return;
            if (configurationContent != null)
            {
                Control old = configurationContent;
                configurationContent = null;
                old.SizeChanged -= ConfigurationContentSizeChanged;
                old.Disposed -= ConfigurationContentDisposed;
                Controls.Remove(old);
                old.Dispose();
            }
            configurationContent = content;
            if (content != null)
            {
                // The tile grows to the content's height, so inner
                // auto-scrolling would only add a redundant scrollbar.
                var scrollable = content as ScrollableControl;
                if (scrollable != null) { scrollable.AutoScroll = false; scrollable.AutoScrollMinSize = Size.Empty; }
                // Docking is cleared because LayoutConfigurationContent sets the bounds explicitly
                // below the configuration strip.
                content.Dock = DockStyle.None;
                content.Margin = Padding.Empty;
                content.TabIndex = 2;
                content.SizeChanged += ConfigurationContentSizeChanged;
                content.Disposed += ConfigurationContentDisposed;
                Controls.Add(content);
            }
            configurationButton.Expanded = content != null;
            // Positions the new content at once; the tile's own height still comes from the host's
            // next HeightForWidth call.
            PerformLayout();
            Invalidate();
        }

        /// <summary>
        /// Handles content disposed from outside: it unhooks, collapses the button and asks the
        /// host to measure again. The reference check ignores the control SetConfigurationContent
        /// is itself replacing, since the field no longer points to it.
        /// </summary>
        private void ConfigurationContentDisposed(object sender, EventArgs e)
        {
            if (!ReferenceEquals(sender, configurationContent)) return;
            configurationContent.SizeChanged -= ConfigurationContentSizeChanged;
            configurationContent.Disposed -= ConfigurationContentDisposed;
            configurationContent = null;
            configurationButton.Expanded = false;
            if (ConfigurationHeightChanged != null) ConfigurationHeightChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Forwards content growth to the host, except for size changes this tile causes while
        /// measuring or that arrive after disposal.
        /// </summary>
        private void ConfigurationContentSizeChanged(object sender, EventArgs e)
        {
            if (measuringConfiguration || IsDisposed) return;
            if (ConfigurationHeightChanged != null) ConfigurationHeightChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Records baseHeight as the summary height, adds a S(32) strip when configuration is
        /// available, and with content present lays it out and adds its height plus S(22). At
        /// identity scale, base 170 with content 200 high gives 170+32+200+22 = 424; the content
        /// starts at 212 and ends at 412, leaving 12 below.
        /// </summary>
        internal int HeightForWidth(int width, int baseHeight)
        {
            summaryHeight = baseHeight;
            int total = baseHeight + (configurationAvailable ? Theme.S(32) : 0);
            if (configurationContent == null) return total;
            LayoutConfigurationContent(width);
            return total + Math.Max(1, configurationContent.Height) + Theme.S(22);
        }

        private void LayoutConfigurationContent(int width)
        {
            if (configurationContent == null || measuringConfiguration) return;
            measuringConfiguration = true;
            try
            {
                // Leaves S(12) on each side, matching the left offset used in SetBounds.
                int contentWidth = Math.Max(1, width - Theme.S(24));
                int top = summaryHeight + Theme.S(32) + Theme.S(10);
                // The width is applied first, with the current height, so an auto-sized control
                // measures against the width it will actually have.
                configurationContent.SetBounds(Theme.S(12), top, contentWidth, Math.Max(1, configurationContent.Height));
                // Only auto-sized content is re-measured at the new width; other content keeps the
                // height it set itself.
                if (configurationContent.AutoSize)
                {
                    Size preferred = configurationContent.GetPreferredSize(new Size(contentWidth, 0));
                    if (preferred.Height > 0) configurationContent.Height = preferred.Height;
                }
            }
            finally { measuringConfiguration = false; }
        }

        protected override AccessibleObject CreateAccessibilityInstance() { return new TileAccessibility(this); }

        /// <summary>
        /// The null checks let layout run safely before the constructor has created the buttons.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            if (moreButton != null)
            {
                // Pins the menu button near the top-right corner, S(35) in from the right edge.
                moreButton.SetBounds(Math.Max(0, Width - Theme.S(35)), Theme.S(9), Theme.S(26), Theme.S(23));
            }
            if (configurationButton != null)
                configurationButton.SetBounds(1, summaryHeight, Math.Max(1, Width - 2), Theme.S(32));
            LayoutConfigurationContent(Width);
        }
        /// <summary>
        /// Without this, arrow-style navigation keys would be consumed by dialog navigation and
        /// never reach OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if (GameLibraryGallery.IsNavigationKey(keyData & Keys.KeyCode)) return true;
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// When focus is inside the configuration content, its controls keep arrows and Delete.
        /// Otherwise, unmodified navigation keys and Delete go to OnKeyDown and are consumed only
        /// if a handler marks them handled. Shift+Left, for example, has a modifier and passes
        /// straight through.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            if (configurationContent != null && configurationContent.ContainsFocus)
                return base.ProcessCmdKey(ref msg, keyData);
            if ((keyData & Keys.Modifiers) == 0 &&
                (GameLibraryGallery.IsNavigationKey(key) || key == Keys.Delete))
            {
                KeyEventArgs e = new KeyEventArgs(keyData);
                OnKeyDown(e);
                if (e.Handled) return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A right click also focuses and selects the card, so any context action the host
            // shows applies to this card.
            if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right)
            {
                Focus();
                if (SelectionRequested != null) SelectionRequested(this, EventArgs.Empty);
            }
            base.OnMouseDown(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed and the job cleared first, so a worker callback that arrives
            // later returns without touching state.
            if (disposing)
                DisposeAddonNotice();
            // Content is unhooked before disposal so its Disposed event does not call back into a
            // tile that is being torn down.
            if (disposing && configurationContent != null)
            {
                Control content = configurationContent;
                configurationContent = null;
                content.SizeChanged -= ConfigurationContentSizeChanged;
                content.Disposed -= ConfigurationContentDisposed;
                Controls.Remove(content);
                content.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            if (SelectionRequested != null) SelectionRequested(this, EventArgs.Empty);
            Invalidate();
        }

        protected override void OnLeave(EventArgs e) { base.OnLeave(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovered = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered = false; Invalidate(); }

        /// <summary>
        /// Fills with the parent's colour so the corners outside the tile's clipped outline blend
        /// into the gallery.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (Parent != null)
            {
                using (var b = new SolidBrush(Parent.BackColor)) e.Graphics.FillRectangle(b, ClientRectangle);
            }
            else base.OnPaintBackground(e);
        }

        /// <summary>
        /// Paints in a fixed order: gradient, cover, footer and selection corner inside the clipped
        /// outline; then, once the clip is restored, the border stroke, top glow and focus
        /// rectangle. Provider exceptions are swallowed so the card falls back to its drawn cover,
        /// and the cover lease is released in finally even if drawing throws.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (Item == null || Item.Profile == null || Width < 4 || Height < 4) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            Rectangle cover = CoverBounds;
            Bitmap icon = null;
            try { if (IconProvider != null) icon = IconProvider(Item.Profile.ExecutablePath); }
            catch { }
            Bitmap fetchedCover = null;
            GameCoverStore.Lease coverLease = null;
            // A lease with no image also leads to the default cover.
            try { if (CoverProvider != null) { coverLease = CoverProvider(Item.Profile); fetchedCover = coverLease == null ? null : coverLease.Image; } }
            catch { }
            try
            {
                using (GraphicsPath path = Theme.TechPath(bounds, Theme.S(8)))
                {
                    GraphicsState saved = g.Save();
                    g.SetClip(path);
                    using (var b = new LinearGradientBrush(bounds, Theme.Card, Theme.Inset, LinearGradientMode.ForwardDiagonal))
                        g.FillRectangle(b, bounds);
                    if (fetchedCover != null)
                        DrawCover(g, fetchedCover, cover);
                    else
                        DrawDefaultCover(g, cover, icon);
                    DrawFooter(g, cover.Bottom, icon);
                    // A selected card gets an accent triangle S(34) wide in the top-left corner
                    // with a check mark drawn over it.
                    if (selected)
                    {
                        int inset = Theme.S(34);
                        using (var b = new SolidBrush(Theme.Accent))
                            g.FillPolygon(b, new[] { new Point(0, 0), new Point(inset, 0), new Point(0, inset) });
                        using (var pen = new Pen(Theme.OnAccent, Math.Max(1.6f, Theme.S(2))))
                        {
                            pen.StartCap = pen.EndCap = LineCap.Round;
                            g.DrawLines(pen, new[] {
                                new Point(Theme.S(7), Theme.S(13)),
                                new Point(Theme.S(11), Theme.S(17)),
                                new Point(Theme.S(19), Theme.S(8)) });
                        }
                    }
                    g.Restore(saved);
                    // The border is accent when selected, brighter on hover, and otherwise 35% of
                    // the way from the normal to the bright stroke colour.
                    using (var pen = new Pen(selected ? Theme.Accent : (hovered ? Theme.StrokeHi : Col.Lerp(Theme.Stroke, Theme.StrokeHi, .35f)),
                        selected ? Math.Max(1f, Theme.S(1)) : 1f))
                        g.DrawPath(pen, path);
                }
                if (selected || hovered)
                {
                    using (var glow = new Pen(Col.Alpha(Theme.Accent, selected ? 230 : 100), Math.Max(1f, Theme.S(1))))
                        g.DrawLine(glow, Theme.S(9), 0, Math.Max(Theme.S(10), Width - Theme.S(10)), 0);
                }
                // The focus rectangle appears only when the system shows keyboard cues.
                if (Focused && ShowFocusCues)
                    ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(bounds, -Theme.S(4), -Theme.S(4)), Theme.Accent, Theme.Card);
            }
            finally { if (coverLease != null) coverLease.Dispose(); }
        }

        /// <summary>
        /// Scales the image to fill the target and crops the overflow evenly from both sides. A
        /// 400x400 image in a 200x100 target gives scale max(0.5, 0.25) = 0.5, so the source is the
        /// 400x200 band starting at y 100. A vertical gradient then darkens the image towards its
        /// bottom edge.
        /// </summary>
        private static void DrawCover(Graphics g, Bitmap cover, Rectangle target)
        {
            if (cover.Width < 1 || cover.Height < 1) return;
            float scale = Math.Max(target.Width / (float)cover.Width, target.Height / (float)cover.Height);
            float sw = target.Width / scale, sh = target.Height / scale;
            RectangleF source = new RectangleF((cover.Width - sw) / 2, (cover.Height - sh) / 2, sw, sh);
            InterpolationMode previous = g.InterpolationMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            using (var attributes = new ImageAttributes())
            {
                // Flip-tile wrapping avoids seams when sampling at the image edge.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(cover, target, source.X, source.Y, source.Width, source.Height,
                    GraphicsUnit.Pixel, attributes);
            }
            // The previous interpolation mode is restored so later drawing on the shared Graphics
            // is unaffected.
            g.InterpolationMode = previous;
            using (var shade = new LinearGradientBrush(target, Color.Transparent, Color.FromArgb(95, 0, 0, 0), LinearGradientMode.Vertical))
                g.FillRectangle(shade, target);
        }

        /// <summary>
        /// Fallback cover drawn when no artwork is available.
        /// </summary>
        private void DrawDefaultCover(Graphics g, Rectangle cover, Bitmap icon)
        {
            bool light = Theme.LightMode;
            Color a = light ? Theme.Card : Color.FromArgb(23, 28, 35);
            Color b = light ? Theme.Inset : Color.FromArgb(11, 14, 18);
            using (var brush = new LinearGradientBrush(cover, a, b, LinearGradientMode.ForwardDiagonal))
                g.FillRectangle(brush, cover);
            GraphicsState saved = g.Save();
            // Intersecting with the existing clip keeps the diagonal shapes, some of which start
            // left of the cover, inside both the cover and the card outline.
            g.SetClip(cover, CombineMode.Intersect);
            int w = cover.Width, h = cover.Height;
            int left = cover.Left, top = cover.Top;
            using (var dark = new SolidBrush(light ? Col.Alpha(Theme.Stroke, 30) : Color.FromArgb(55, 0, 0, 0)))
            {
                g.FillPolygon(dark, new[] {
                    new Point(left + w / 5, top), new Point(left + w / 2, top),
                    new Point(left + w, top + h), new Point(left + w * 7 / 10, top + h) });
                g.FillPolygon(dark, new[] {
                    new Point(left - w / 5, top), new Point(left + w / 7, top),
                    new Point(left + w * 3 / 5, top + h), new Point(left + w / 4, top + h) });
            }
            // Grid spacing is kept to at least 4 pixels so small scales do not flood the cover
            // with lines.
            int spacing = Math.Max(4, Theme.S(9));
            using (var grid = new Pen(light ? Col.Alpha(Theme.StrokeHi, 40) : Color.FromArgb(11, 150, 164, 182)))
            {
                for (int x = left; x < cover.Right; x += spacing) g.DrawLine(grid, x, top, x, cover.Bottom);
                for (int y = top; y < cover.Bottom; y += spacing) g.DrawLine(grid, left, y, cover.Right, y);
            }
            using (var grooves = new Pen(light ? Col.Alpha(Theme.StrokeHi, 70) : Color.FromArgb(155, 3, 5, 8)))
            {
                g.DrawLine(grooves, left + w / 5, top, left + w * 7 / 10, top + h);
                g.DrawLine(grooves, left + w / 2, top, left + w, top + h);
                g.DrawLine(grooves, left - w / 5, top, left + w / 4, top + h);
            }
            using (var glow = new Pen(Col.Alpha(Theme.Accent, 12), Theme.S(7)))
            using (var line1 = new Pen(Col.Alpha(Theme.Accent, 150), Math.Max(1f, Theme.S(1))))
            {
                Point a1 = new Point(left, top + h / 3), a2 = new Point(left + w / 3, top + h);
                Point b1 = new Point(left + w * 3 / 5, top), b2 = new Point(left + w, top + h * 4 / 5);
                g.DrawLine(glow, a1, a2); g.DrawLine(glow, b1, b2);
                g.DrawLine(line1, a1, a2); g.DrawLine(line1, b1, b2);
            }
            // The icon box is at most S(66) and shrinks to leave S(34) horizontal and S(26)
            // vertical margin, with a floor of 1. For a 198x109 cover at identity scale: min(66,
            // min(164, 83)) = 66.
            int box = Math.Min(Theme.S(66), Math.Min(w - Theme.S(34), h - Theme.S(26)));
            box = Math.Max(1, box);
            // Centred in the cover and nudged S(2) down; the halo ellipse extends S(20) sideways
            // and S(15) vertically beyond it.
            Rectangle iconBounds = new Rectangle(left + (w - box) / 2, top + (h - box) / 2 + Theme.S(2), box, box);
            Rectangle halo = Rectangle.Inflate(iconBounds, Theme.S(20), Theme.S(15));
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(halo);
                using (var glow = new PathGradientBrush(path))
                {
                    // The halo is brighter on a selected card, and the transparent surround makes
                    // it fade out at the ellipse edge.
                    glow.CenterColor = Col.Alpha(Theme.Accent, selected ? 60 : 35);
                    glow.SurroundColors = new[] { Color.Transparent };
                    g.FillEllipse(glow, halo);
                }
            }
            // Without an icon, a bordered rounded plate holding a gamepad glyph stands in for it.
            if (icon == null)
            {
                Rectangle back = Rectangle.Inflate(iconBounds, Theme.S(4), Theme.S(4));
                using (GraphicsPath rounded = Theme.TechPath(back, Theme.S(9)))
                {
                    using (var fill = new LinearGradientBrush(back,
                        light ? Theme.Card : Color.FromArgb(30, 35, 43),
                        light ? Theme.Inset : Color.FromArgb(9, 12, 16),
                        LinearGradientMode.ForwardDiagonal))
                        g.FillPath(fill, rounded);
                    using (var border = new Pen(light ? Theme.StrokeHi : Color.FromArgb(100, 111, 127)))
                        g.DrawPath(border, rounded);
                }
                Glyphs.Draw(g, "gamepad", Rectangle.Inflate(iconBounds, -Theme.S(10), -Theme.S(10)), light ? Theme.Dim : Color.FromArgb(187, 195, 208));
            }
            else DrawIcon(g, icon, iconBounds);
            // Restoring the saved state removes the cover clip before the footer is drawn.
            g.Restore(saved);
        }

        /// <summary>
        /// Draws a divider at the cover bottom, the name line, the small icon, the running chip on
        /// the right and the platform text between icon and chip. The chip is still laid out when
        /// the game is not running, with zero width, so the platform text then extends to S(9) from
        /// the right edge.
        /// </summary>
        private void DrawFooter(Graphics g, int top, Bitmap icon)
        {
            using (var pen = new Pen(Col.Alpha(Theme.StrokeHi, 130)))
                g.DrawLine(pen, 1, top, Width - 2, top);
            TextRenderer.DrawText(g, Item.Profile.Name, Theme.UI(9.7f, true),
                new Rectangle(Theme.S(11), top + Theme.S(5), Math.Max(1, Width - Theme.S(22)), Theme.S(22)),
                Theme.Fg, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            Rectangle iconBounds = OriginalIconBounds;
            if (icon == null) Glyphs.Draw(g, "gamepad", iconBounds, Theme.Dim);
            else DrawIcon(g, icon, iconBounds);
            // The chip takes a third of the width, clamped to between S(45) and S(71). At width
            // 200 and identity scale it is 66 wide, with its left edge at 200 - 9 - 66 = 125.
            int chipWidth = Item.Running
                ? Math.Min(Theme.S(71), Math.Max(Theme.S(45), Width / 3))
                : 0;
            Rectangle chip = new Rectangle(Math.Max(0, Width - Theme.S(9) - chipWidth),
                iconBounds.Top - Theme.S(1), chipWidth, iconBounds.Height + Theme.S(2));
            if (Item.Running)
            {
                int dot = Math.Max(3, Theme.S(5));
                using (var marker = new SolidBrush(Theme.Green))
                    g.FillEllipse(marker, chip.Left, chip.Top + (chip.Height - dot) / 2, dot, dot);
                TextRenderer.DrawText(g, StateText, Theme.UI(7.4f, false),
                    new Rectangle(chip.Left + Theme.S(9), chip.Top, Math.Max(1, chip.Width - Theme.S(9)), chip.Height),
                    Theme.Green, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            int textLeft = iconBounds.Right + Theme.S(7);
            TextRenderer.DrawText(g, GameLibraryGallery.PlatformName(Item.Profile), Theme.UI(7.4f, false),
                new Rectangle(textLeft, iconBounds.Top - Theme.S(1), Math.Max(1, chip.Left - Theme.S(7) - textLeft), chip.Height),
                Theme.Dim, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Fits the icon inside the target while keeping its aspect ratio, then centres it. A 32x16
        /// icon in an 18x18 box scales by 0.5625 to 18x9, placed 4 pixels down. If the draw throws
        /// ArgumentException, the icon is skipped instead of ending the paint.
        /// </summary>
        private static void DrawIcon(Graphics g, Bitmap icon, Rectangle target)
        {
            if (icon == null || icon.Width < 1 || icon.Height < 1) return;
            float scale = Math.Min(target.Width / (float)icon.Width, target.Height / (float)icon.Height);
            int w = Math.Max(1, (int)(icon.Width * scale)), h = Math.Max(1, (int)(icon.Height * scale));
            Rectangle r = new Rectangle(target.Left + (target.Width - w) / 2, target.Top + (target.Height - h) / 2, w, h);
            InterpolationMode previous = g.InterpolationMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            try { g.DrawImage(icon, r); } catch (ArgumentException) { }
            g.InterpolationMode = previous;
        }

        /// <summary>
        /// Create the add-on notice polling timer; it stays disabled until the
        /// tile is visible and has a handle.
        /// </summary>
        private void InitializeAddonNotice()
        {
            // Each tick makes an unforced request, which QueueAddonNoticeInspection still
            // throttles and filters.
            addonNoticeTimer = new Timer { Interval = 30000 };
            addonNoticeTimer.Tick += (sender, e) => { QueueAddonNoticeInspection(false); };
        }

        /// <summary>
        /// The entire base profile is the game identity: id, display name,
        /// executable and root. Changing any component must not let a
        /// slow worker result from the previous profile repaint this card.
        /// </summary>
        private static string AddonNoticeKey(GameProfile profile)
        {
            if (profile == null || (!LolGameExtension.MentionsLol(profile.Name) &&
                !LolGameExtension.MentionsLol(profile.Root) &&
                !LolGameExtension.MentionsLol(profile.ExecutablePath))) return "";
            return profile.Id + "\n" + profile.Name + "\n" + profile.ExecutablePath + "\n" + profile.Root;
        }

        /// <summary>
        /// Keys are compared without regard to case. A changed key resets the cached result, the
        /// throttle and any running job. The timer runs only while the card is visible, has a
        /// handle and has a key, and each call also makes an unforced request.
        /// </summary>
        private void RefreshAddonNotice()
        {
            string key = AddonNoticeKey(Item == null ? null : Item.Profile);
            if (!string.Equals(key, addonNoticeKey, StringComparison.OrdinalIgnoreCase))
            {
                addonNoticeKey = key;
                addonNoticeAvailable = false;
                // A completed worker may already have queued a RefreshModel callback.
                // Withdraw it so an old base profile cannot repaint the new one.
                addonNoticeJob = 0;
                addonNoticePending = false;
                nextAddonNoticeUtc = DateTime.MinValue;
            }
            if (addonNoticeTimer != null)
            {
                addonNoticeTimer.Enabled = Visible && IsHandleCreated && key.Length > 0;
                QueueAddonNoticeInspection(false);
            }
        }

        /// <summary>
        /// Check whether removable add-ons exist under the profile's resolved
        /// root, without deleting anything.
        /// </summary>
        internal static bool InspectAddonNotice(GameProfile profile)
        {
            bool ignored;
            return InspectAddonNoticeResult(profile, out ignored);
        }

        /// <summary>
        /// Like InspectAddonNotice, but also reports whether the inspection failed.
        /// </summary>
        private static bool InspectAddonNoticeResult(GameProfile profile, out bool failed)
        {
            // Returns false when there is no key, the root cannot be resolved or the inspection
            // reports an error; failed is set only in the error case.
            failed = false;
            if (AddonNoticeKey(profile).Length == 0) return false;
            string root;
            if (!LolGameExtension.TryResolveProfileRoot(profile, out root)) return false;
            LolAddonCleaner.Inspection inspection = LolAddonCleaner.InspectAvailability(root);
            failed = !string.IsNullOrEmpty(inspection.Error);
            if (failed) return false;
            return inspection.CanDelete;
        }

        /// <summary>
        /// Runs on the UI thread and starts at most one worker per tile. It returns early when the
        /// tile is disposed, hidden, has no handle or has no key. A request during a running job
        /// only records whether it was forced, and unforced requests also wait for the throttle and
        /// the shared failure budget.
        /// </summary>
        private void QueueAddonNoticeInspection(bool force)
        {
            if (IsDisposed || Disposing || !IsHandleCreated || !Visible || addonNoticeKey.Length == 0) return;
            // The pending flag makes the callback discard this job's result and clear the
            // throttle, so the RefreshModel it calls starts a new inspection at once.
            if (addonNoticeJob != 0) { addonNoticePending |= force; return; }
            if (!force && DateTime.UtcNow < nextAddonNoticeUtc) return;
            long session = PerformanceTuning.RecoveryCycleSerial;
            if (!addonNoticeFailures.Allowed(0, session, addonNoticeKey, "notice")) return;
            int job = ++addonNoticeSerial;
            addonNoticeJob = job;
            string key = addonNoticeKey;
            // The worker gets a clone, so it reads a fixed snapshot even if the item's profile
            // changes meanwhile.
            GameProfile profile = Item.Profile.Clone();
            try
            {
                bool queued = System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    bool available = false, failed = false;
                    try
                    {
                        available = InspectAddonNoticeResult(profile, out failed);
                    }
                    catch { failed = true; }
                    // Bound repeated failures even when the card is disposed
                    // or re-bound during selection before this callback runs.
                    if (failed) RecordAddonNoticeFailure(session, key);
                    try
                    {
                        // BeginInvoke needs a live handle; once the window is gone, the
                        // InvalidOperationException below drops the result.
                        BeginInvoke(new MethodInvoker(() =>
                        {
                            // Rebinding, handle destruction and disposal reset addonNoticeJob, so
                            // any outdated callback stops here.
                            if (IsDisposed || Disposing || addonNoticeJob != job) return;
                            addonNoticeJob = 0;
                            bool pending = addonNoticePending;
                            addonNoticePending = false;
                            // The result is accepted only if the key still matches the current
                            // profile and no forced request arrived meanwhile. Otherwise the
                            // throttle is cleared so the RefreshModel call below inspects again
                            // immediately.
                            if (string.Equals(key, AddonNoticeKey(Item == null ? null : Item.Profile), StringComparison.OrdinalIgnoreCase) && !pending)
                            {
                                addonNoticeAvailable = available;
                                // The next unforced check waits 30 seconds, matching the timer
                                // interval.
                                nextAddonNoticeUtc = DateTime.UtcNow.AddSeconds(30);
                            }
                            else nextAddonNoticeUtc = DateTime.MinValue;
                            RefreshModel();
                        }));
                    }
                    catch (InvalidOperationException) { /* Window is closing. */ }
                });
                // A work item that could not be queued frees the job slot and counts against the
                // failure budget, like a failed inspection.
                if (!queued)
                {
                    addonNoticeJob = 0;
                    RecordAddonNoticeFailure(session, key);
                }
            }
            catch
            {
                addonNoticeJob = 0;
                RecordAddonNoticeFailure(session, key);
            }
        }

        /// <summary>
        /// The log line includes the running failure count returned by the shared budget.
        /// </summary>
        private static void RecordAddonNoticeFailure(long session, string key)
        {
            int failures = addonNoticeFailures.Failed(0, session, key, "notice");
            Logger.Warn("LOL 附加内容提示观测失败=" + failures + "/3");
        }

        /// <summary>
        /// Once a handle exists, the timer can be enabled and the first inspection can run.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            RefreshAddonNotice();
        }

        /// <summary>
        /// Clearing the job drops any callback still in flight; the throttle is reset so a
        /// recreated handle checks again straight away.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            addonNoticeJob = 0;
            nextAddonNoticeUtc = DateTime.MinValue;
            if (addonNoticeTimer != null) addonNoticeTimer.Stop();
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Becoming visible clears the throttle for an immediate check; becoming hidden disables
        /// the timer through RefreshAddonNotice.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) nextAddonNoticeUtc = DateTime.MinValue;
            RefreshAddonNotice();
        }

        private void DisposeAddonNotice()
        {
            addonNoticeJob = 0;
            if (addonNoticeTimer == null) return;
            addonNoticeTimer.Dispose();
            addonNoticeTimer = null;
        }

        /// <summary>
        /// Reports the tile as focusable and selected, and as expanded or collapsed only while
        /// configuration is available and not shown modally. Its children are the menu button, then
        /// the configuration button when available, then the content when present.
        /// </summary>
        private sealed class TileAccessibility : ControlAccessibleObject
        {
            private readonly GameLibraryTile owner;
            private readonly AccessibleObject more;
            internal TileAccessibility(GameLibraryTile tile) : base(tile) { owner = tile; more = new MoreAccessibility(tile, this); }
            public override AccessibleStates State
            {
                get
                {
                    return base.State | AccessibleStates.Focusable | (owner.Selected ? AccessibleStates.Selected : 0) |
                        (owner.ConfigurationAvailable && !owner.ConfigurationModal
                            ? (owner.ConfigurationExpanded ? AccessibleStates.Expanded : AccessibleStates.Collapsed) : 0);
                }
            }
            public override string DefaultAction
            {
                get
                {
                    // In modal mode the default action opens advanced tuning through the button's
                    // Click, so ConfigurationRequested fires and a forced inspection is queued.
                    return owner.ConfigurationModal && owner.ConfigurationAvailable
                        ? PaviseApp.PerformancePolicy.Text("打开深度调优", "Open advanced tuning")
                        : PaviseApp.PerformancePolicy.Text("选择", "Select");
                }
            }
            public override void DoDefaultAction()
            {
                owner.Focus();
                if (owner.ConfigurationModal && owner.ConfigurationAvailable) owner.configurationButton.PerformClick();
                else if (owner.SelectionRequested != null) owner.SelectionRequested(owner, EventArgs.Empty);
            }
            /// <summary>
            /// The count follows the same order as GetChild: index 0 is the menu, 1 the
            /// configuration button and 2 the content.
            /// </summary>
            public override int GetChildCount() { return 1 + (owner.configurationAvailable ? 1 : 0) + (owner.configurationContent == null ? 0 : 1); }
            public override AccessibleObject GetChild(int index)
            {
                switch (index)
                {
                    case 0: return more;
                    case 1: if (owner.configurationAvailable) return owner.configurationButton.AccessibilityObject; break;
                }
                if (index == 2 && owner.configurationContent != null) return owner.configurationContent.AccessibilityObject;
                return null;
            }
        }

        /// <summary>
        /// Exposes the menu button to accessibility clients as a push button that is a child of the
        /// tile. Its name and screen bounds are read live from the button, and its default action
        /// calls OpenMore.
        /// </summary>
        private sealed class MoreAccessibility : AccessibleObject
        {
            private readonly GameLibraryTile owner;
            private readonly AccessibleObject parent;
            public override AccessibleObject Parent { get { return parent; } }
            public override string Name { get { return owner.moreButton.AccessibleName; } set { } }
            public override AccessibleRole Role { get { return AccessibleRole.PushButton; } }
            public override string KeyboardShortcut { get { return "Shift+F10"; } }
            public override string DefaultAction { get { return PaviseApp.PerformancePolicy.Text("打开菜单", "Open menu"); } }
            /// <summary>
            /// Screen coordinates are recomputed on every call, so the reported bounds follow the
            /// card as it moves or scrolls.
            /// </summary>
            public override Rectangle Bounds { get { return owner.moreButton.RectangleToScreen(owner.moreButton.ClientRectangle); } }
            public override AccessibleStates State
            {
                get
                {
                    return AccessibleStates.Focusable | (owner.moreButton.Focused ? AccessibleStates.Focused : 0) |
                        (owner.moreButton.CanInteract ? 0 : AccessibleStates.Unavailable);
                }
            }
            internal MoreAccessibility(GameLibraryTile tile, AccessibleObject tileAccessibility) { owner = tile; parent = tileAccessibility; }
            public override void DoDefaultAction() { owner.OpenMore(); }
        }
    }
}
