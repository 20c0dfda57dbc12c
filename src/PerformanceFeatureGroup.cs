/*
 * Draws a rounded card with an accent bar and a wrapped bold title, and hosts a single-column
 * PerformanceFeatureGrid beneath the title. The grid reports its size changes through a callback.
 * The group then recomputes its own height from the measured title and content and repositions the
 * grid. Nothing is sized or laid out until Complete is called. The arranging flag stops re-entry
 * when changing Height or the grid's bounds raises further size events.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp
{
    internal sealed class PerformanceFeatureGroup : DBPanel
    {
        /// <summary>
        /// Stays false until Complete; before then, height updates and layout are skipped.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Re-entrancy guard, true while the grid completes or is positioned, so callbacks raised
        /// by those steps return at once.
        /// </summary>
        private bool arranging;

        internal bool FullWidth { get; private set; }
        internal PerformanceFeatureGrid Content { get; private set; }
        internal Rectangle TitleBounds { get; private set; }

        internal PerformanceFeatureGroup(string name, string title, bool fullWidth = false)
        {
            Name = name;
            Text = title;
            FullWidth = fullWidth;
            BackColor = Theme.Card;
            AutoScroll = false;
            TabStop = false;
            AccessibleRole = AccessibleRole.Grouping;
            AccessibleName = title;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            Content = new PerformanceFeatureGrid
            {
                Name = name + "Content",
                AutoSizeContent = true,
                SingleColumn = true,
                BackColor = Theme.Card,
                TabIndex = 0
            };
            // The grid calls back here whenever its measured content height changes, letting the
            // group resize itself.
            Content.ContentSizeChanged = ContentHeightChanged;
            Controls.Add(Content);
        }

        /// <summary>
        /// Leaves 12 px side padding plus 9 px for the accent bar. At scale 1 and width 300,
        /// textWidth is 300-24-9=267 and the rectangle starts at (21,10), at least 22 tall.
        /// </summary>
        private Rectangle HeaderBounds(int width)
        {
            int pad = Theme.S(12);
            int textWidth = Math.Max(1, width - pad * 2 - Theme.S(9));
            int height = TextRenderer.MeasureText(Text, Theme.UI(9.5f, true),
                new Size(textWidth, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
            return new Rectangle(pad + Theme.S(9), Theme.S(10), textWidth, Math.Max(Theme.S(22), height));
        }

        /// <summary>
        /// Mirrors ArrangeContent's layout: title bottom, an 8 px gap, content measured at width
        /// minus 24 (12 per side), then 12 px bottom padding.
        /// </summary>
        internal int PresentationHeight(int width)
        {
            Rectangle header = HeaderBounds(Math.Max(1, width));
            int contentWidth = Math.Max(1, width - Theme.S(24));
            return header.Bottom + Theme.S(8) + Content.MeasureContentHeight(contentWidth) + Theme.S(12);
        }

        /// <summary>
        /// The grid completes under the arranging guard, so its size callbacks are ignored; one
        /// ContentHeightChanged call then sizes and lays out everything.
        /// </summary>
        internal void Complete()
        {
            ready = true;
            arranging = true;
            try { Content.Complete(); }
            finally { arranging = false; }
            ContentHeightChanged();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            ArrangeContent();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            AccessibleName = Text;
            if (Content != null) ContentHeightChanged();
            Invalidate();
        }

        private void ContentHeightChanged()
        {
            if (!ready || arranging || IsDisposed || Disposing) return;
            int desired = PresentationHeight(Math.Max(1, Width));
            // Changing Height raises OnSizeChanged, which arranges once; the explicit
            // ArrangeContent below covers the case where the height is unchanged and no size event
            // fires.
            if (Height != desired) Height = desired;
            ArrangeContent();
            Invalidate();
        }

        private void ArrangeContent()
        {
            if (!ready || arranging || Content == null || IsDisposed || Disposing) return;
            arranging = true;
            try
            {
                // Cached here and recomputed in OnPaint, so the painted title and the content
                // offset use the same measurement.
                TitleBounds = HeaderBounds(Math.Max(1, Width));
                int width = Math.Max(1, Width - Theme.S(24));
                int height = Content.MeasureContentHeight(width);
                // Any size callback the grid raises from SetBounds or Reflow returns early because
                // arranging is still true.
                Content.SetBounds(Theme.S(12), TitleBounds.Bottom + Theme.S(8), width, height);
                Content.Reflow();
            }
            finally { arranging = false; }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (Backdrop.AppliesTo(this))
            {
                Backdrop.Paint(e.Graphics, this, e.ClipRectangle);
                return;
            }
            // The area outside the rounded path shows the parent's colour, or Theme.Bg with no
            // parent.
            using (SolidBrush brush = new SolidBrush(Parent == null ? Theme.Bg : Parent.BackColor))
                e.Graphics.FillRectangle(brush, ClientRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Width < 2 || Height < 2) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Shrunk by one pixel so the outline stroke stays inside the client area.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = Theme.TechPath(r, Theme.S(8)))
            {
                using (SolidBrush fill = new SolidBrush(Backdrop.CardFill(this, Theme.Card))) g.FillPath(fill, path);
                using (Pen pen = new Pen(Theme.Stroke)) g.DrawPath(pen, path);
            }
            TitleBounds = HeaderBounds(Width);
            // The bar sits 4 px inside the title's top and bottom, and stays at least 3 px tall
            // for short titles.
            using (SolidBrush accent = new SolidBrush(Theme.Accent))
                g.FillRectangle(accent, Theme.S(12), TitleBounds.Top + Theme.S(4),
                    Theme.S(3), Math.Max(Theme.S(3), TitleBounds.Height - Theme.S(8)));
            TextRenderer.DrawText(g, Text, Theme.UI(9.5f, true), TitleBounds, Theme.Fg,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter |
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }
}
