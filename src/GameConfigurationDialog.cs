/*
 * Shows a borderless tuning dialog that puts a caller-supplied content control in a scrolling
 * viewport, under a header with one game's name, platform and icon. The constructor builds the
 * controls, records the profile id, fills the header through RefreshGame and runs the first
 * layout. After that, ArrangeDialog runs again whenever the form or the hosted content changes
 * size, and once more when the form is shown. Layout uses hand-computed Theme.S offsets rather
 * than docking, and OnPaint draws the frame, icon and separators at offsets that line up with
 * them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PaviseApp
{
    // Focused, centered in-app surface for advanced per-game tuning.
    internal sealed class GameConfigurationDialog : Form
    {
        /// <summary>
        /// Scrolling host for the supplied content; its bounds, AutoScrollMinSize and scroll
        /// position are set only by ArrangeDialog.
        /// </summary>
        private readonly DBPanel viewport;
        private readonly Label title;
        private readonly Label gameName;
        private readonly Label platform;
        /// <summary>
        /// Both buttons carry DialogResult.Cancel and call Close, so the header "×" and the footer
        /// button end the dialog with the same result.
        /// </summary>
        private readonly LibraryDialogButton close;
        private readonly LibraryDialogButton dismiss;
        /// <summary>
        /// Game this dialog was opened for; RefreshGame ignores any item whose profile id differs
        /// from it.
        /// </summary>
        internal string ProfileId { get; private set; }
        internal Control ConfigurationContent { get; private set; }
        /// <summary>
        /// Stored by RefreshGame and drawn in OnPaint, with a gamepad glyph when it is null;
        /// nothing in this class disposes it.
        /// </summary>
        private Bitmap icon;
        /// <summary>
        /// Re-entrancy guard: ArrangeDialog changes ClientSize and child bounds, which raise
        /// SizeChanged events that would call ArrangeDialog again.
        /// </summary>
        private bool arranging;

        internal GameConfigurationDialog(GameLibraryItem item, Control content, Bitmap originalIcon)
        {
            Name = "LibraryConfigurationDialog";
            // Sizes are scaled explicitly through Theme.S in ArrangeDialog, so automatic form
            // scaling is turned off.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            DoubleBuffered = true;
            BackColor = Theme.Bg;
            ForeColor = Theme.Fg;
            Font = Theme.UI(9);
            Text = PerformancePolicy.Text("深度调优", "Advanced tuning");
            AccessibleName = Text;

            title = MakeLabel(Text, "LibraryConfigurationTitle", Theme.UI(15, true), Theme.Fg);
            gameName = MakeLabel("", "LibraryConfigurationGame", Theme.UI(11, true), Theme.Fg);
            gameName.AutoEllipsis = true;
            platform = MakeLabel("", "LibraryConfigurationPlatform", Theme.UI(8.5f), Theme.Dim);
            dismiss = new LibraryDialogButton("×", false) {
                Name = "LibraryConfigurationDismiss",
                TabIndex = 1,
                AccessibleName = PerformancePolicy.Text("关闭深度调优", "Close advanced tuning"),
                DialogResult = DialogResult.Cancel
            };
            dismiss.Click += (s, e) => Close();
            close = new LibraryDialogButton(PerformancePolicy.Text("关闭", "Close"), false) {
                Name = "LibraryConfigurationClose",
                TabIndex = 2,
                DialogResult = DialogResult.Cancel
            };
            close.Click += (s, e) => Close();
            // Escape presses the footer Close button through CancelButton.
            CancelButton = close;
            viewport = new DBPanel {
                Name = "LibraryConfigurationViewport",
                BackColor = Theme.Card,
                AutoScroll = true,
                TabIndex = 0
            };
            Native.Dark(viewport);
            ConfigurationContent = content;
            content.TabIndex = 0;
            // Docking is cleared because ArrangeDialog sets the content's position and size
            // itself, and a docked control would have those bounds overridden.
            content.Dock = DockStyle.None;
            viewport.Controls.Add(content);
            // Any change in the content's height re-runs the layout so the viewport and dialog
            // height follow it; the handler is removed again in Dispose.
            content.SizeChanged += ContentSizeChanged;
            Controls.AddRange(new Control[] { title, gameName, platform, dismiss, viewport, close });
            // Must come before RefreshGame, which returns early unless the item's profile id
            // equals ProfileId.
            ProfileId = item.Profile.Id;
            RefreshGame(item, originalIcon);
            // Starting size only; ArrangeDialog right below recomputes width and height from the
            // working area and content.
            ClientSize = new Size(Theme.S(672), Theme.S(420));
            ArrangeDialog();
        }

        private static Label MakeLabel(string text, string name, Font font, Color color)
        {
            return new Label {
                Name = name,
                Text = text,
                Font = font,
                ForeColor = color,
                BackColor = Theme.Bg,
                UseCompatibleTextRendering = false,
                UseMnemonic = false
            };
        }

        internal void RefreshGame(GameLibraryItem fresh, Bitmap originalIcon)
        {
            // Null or foreign items are ignored, so a refresh meant for another game cannot
            // relabel this dialog.
            if (fresh == null || fresh.Profile == null || fresh.Profile.Id != ProfileId) return;
            gameName.Text = fresh.Profile.Name;
            platform.Text = GameLibraryGallery.PlatformName(fresh.Profile);
            AccessibleDescription = gameName.Text + " · " + platform.Text;
            icon = originalIcon;
            Invalidate();
        }

        private void ContentSizeChanged(object sender, EventArgs e)
        {
            ArrangeDialog();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ArrangeDialog();
            // Centers over the owner, or over the working area when there is none, then clamps
            // into the working area. Example: area 0–1920, Width 700, owner at Left 1500 with
            // Width 400 gives 1500 + (400 − 700) / 2 = 1350, clamped to 1920 − 700 = 1220.
            Rectangle area = Screen.FromControl(Owner ?? (Control)this).WorkingArea;
            Rectangle owner = Owner == null ? area : Owner.Bounds;
            Location = new Point(
                Math.Max(area.Left, Math.Min(area.Right - Width, owner.Left + (owner.Width - Width) / 2)),
                Math.Max(area.Top, Math.Min(area.Bottom - Height, owner.Top + (owner.Height - Height) / 2)));
            close.Focus();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            ArrangeDialog();
        }

        private void ArrangeDialog()
        {
            // The null checks cover size events raised before the constructor has created the
            // controls.
            if (arranging || ConfigurationContent == null || viewport == null || close == null) return;
            arranging = true;
            try {
                Rectangle area = Screen.FromControl(Owner ?? (Control)this).WorkingArea;
                int marginX = Theme.S(24), marginY = Theme.S(24);
                // Width is 672 scaled, or less when the working area minus two 24 margins is
                // narrower; the viewport is 48 narrower still.
                int width = Math.Max(1, Math.Min(Theme.S(672), area.Width - marginX * 2));
                int contentWidth = Math.Max(1, width - Theme.S(48));
                // AutoScrollPosition reports negative offsets, so the offset is saved as a
                // positive value. Scrolling is then reset to zero so the content bounds set below
                // are in unscrolled coordinates.
                Point previousScroll = new Point(0, Math.Max(0, -viewport.AutoScrollPosition.Y));
                viewport.AutoScrollPosition = Point.Empty;
                // First pass: give the content its unscrolled width so its Height reflects that
                // width before it is measured.
                ConfigurationContent.SetBounds(0, 0, contentWidth - Theme.S(24), Math.Max(1, ConfigurationContent.Height));
                int content = ConfigurationContent.Height + Theme.S(20);
                int header = Theme.S(126), footer = Theme.S(74);
                int available = Math.Max(1, area.Height - marginY * 2);
                // Example with Theme.S leaving values unchanged: working-area height 800 gives
                // available 752. Content height 300 gives content 320 and height min(752, 126 +
                // 320 + 74) = 520. That leaves a viewport of 320, so no scrollbar is needed.
                int height = Math.Min(available, header + content + footer);
                int viewportHeight = Math.Max(1, height - header - footer);
                bool scroll = content > viewportHeight;
                // When content is taller than the viewport, the width is reduced by the scrollbar
                // so the content is not covered by it.
                int innerWidth = contentWidth - Theme.S(24) - (scroll ? SystemInformation.VerticalScrollBarWidth : 0);
                ConfigurationContent.SetBounds(
                    Theme.S(12), Theme.S(10),
                    Math.Max(1, innerWidth),
                    Math.Max(1, ConfigurationContent.Height));
                // Measured again because the second SetBounds may have changed the content's
                // height.
                content = ConfigurationContent.Height + Theme.S(20);
                height = Math.Min(available, header + content + footer);
                // Vertical center taken before ClientSize changes, so the resized dialog can grow
                // or shrink around it.
                int centerY = Top + Height / 2;
                ClientSize = new Size(width, height);
                title.SetBounds(marginX, Theme.S(20), Math.Max(1, width - marginX * 2 - Theme.S(50)), Theme.S(34));
                dismiss.SetBounds(width - marginX - Theme.S(40), Theme.S(16), Theme.S(40), Theme.S(36));
                gameName.SetBounds(marginX + Theme.S(52), Theme.S(65), Math.Max(1, width - marginX * 2 - Theme.S(52)), Theme.S(26));
                platform.SetBounds(gameName.Left, Theme.S(94), gameName.Width, Theme.S(20));
                viewport.SetBounds(marginX, header, contentWidth, Math.Max(1, height - header - footer));
                viewport.AutoScrollMinSize = new Size(0, content);
                // Restores the earlier scroll offset, clamped to the new maximum so shrinking
                // content does not leave a blank area.
                viewport.AutoScrollPosition = new Point(0, Math.Min(previousScroll.Y, Math.Max(0, content - viewport.ClientSize.Height)));
                close.SetBounds(width - marginX - Theme.S(112), height - Theme.S(56), Theme.S(112), Theme.S(36));
                // Only once visible; before showing, OnShown does the placement.
                if (Visible) Top = Math.Max(area.Top, Math.Min(area.Bottom - Height, centerY - Height / 2));
                Invalidate();
            } finally { arranging = false; }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Clears the whole surface to Theme.Bg instead of the default background painting.
            e.Graphics.Clear(Theme.Bg);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics gr = e.Graphics;
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // One pixel smaller than the form so the right and bottom edges of the border stroke
            // stay inside the client area.
            var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = Theme.TechPath(bounds, Theme.S(12)))
            using (var pen = new Pen(Theme.StrokeHi))
                gr.DrawPath(pen, path);
            using (var accent = new Pen(Theme.Accent, Math.Max(1, Theme.S(2)))) {
                gr.DrawLine(accent, Theme.S(13), 1, Theme.S(126), 1);
                gr.DrawLine(accent, Width - Theme.S(13), 1, Width - 1, Theme.S(13));
                gr.DrawLine(accent, Width - Theme.S(94), Height - 1, Width - Theme.S(13), Height - 1);
            }
            // Icon frame sits in the header left of gameName, which starts 52 past the 24 margin
            // at the same height band.
            var iconBounds = new Rectangle(Theme.S(24), Theme.S(66), Theme.S(38), Theme.S(38));
            DsPaint.TechFrame(gr, iconBounds, Theme.S(6), Theme.Inset, Theme.Stroke);
            if (icon == null) Glyphs.Draw(gr, "gamepad", Rectangle.Inflate(iconBounds, -Theme.S(7), -Theme.S(7)), Theme.Accent);
            else gr.DrawImage(icon, Rectangle.Inflate(iconBounds, -Theme.S(4), -Theme.S(4)));
            if (viewport != null) {
                using (var pen = new Pen(Theme.Stroke)) {
                    // Separators drawn just above the viewport and just above the footer button;
                    // both are recomputed from current control bounds on each paint.
                    gr.DrawLine(pen, viewport.Left, viewport.Top - Theme.S(9), viewport.Right, viewport.Top - Theme.S(9));
                    gr.DrawLine(pen, viewport.Left, close.Top - Theme.S(14), viewport.Right, close.Top - Theme.S(14));
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Unhooks the content's SizeChanged so the content does not keep this dialog reachable
            // or call into it after disposal.
            if (disposing && ConfigurationContent != null)
                ConfigurationContent.SizeChanged -= ContentSizeChanged;
            base.Dispose(disposing);
        }
    }
}
