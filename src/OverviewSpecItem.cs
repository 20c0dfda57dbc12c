/*
 * Draws an info card with an accent bar, an icon, a caption, a bold value and an optional detail
 * line. Geometry is the single layout routine: MeasureHeight calls it only for the height, while
 * Arrange stores its rectangles in the bounds fields that OnPaint draws into. SetContent and the
 * Compact setter re-run layout only when something that affects it changes. Compact mode shrinks
 * the fonts, icon, indents and minimum height.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp
{
    internal sealed class OverviewSpecItem : Control
    {
        internal string Caption = "", Value = "", Detail = "", IconKey = "";
        internal Rectangle IconBounds, CaptionBounds, ValueBounds, DetailBounds;
        private bool compact;

        /// <summary>
        /// Geometry and OnPaint both read these sizes, so the measured height matches what is
        /// drawn.
        /// </summary>
        internal float ValuePointSize { get { return Compact ? 10.0f : 10.5f; } }
        internal float DetailPointSize { get { return Compact ? 8.0f : 8.5f; } }
        internal bool Compact { get { return compact; } set { if (compact != value) { compact = value; Arrange(); Invalidate(); } } }

        internal OverviewSpecItem()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg; TabStop = false; AccessibleRole = AccessibleRole.StaticText;
        }

        internal void SetContent(string caption, string value, string detail, string iconKey)
        {
            // Nulls become empty strings so the comparisons and Detail.Length below always work on
            // strings.
            caption = caption ?? ""; value = value ?? ""; detail = detail ?? ""; iconKey = iconKey ?? "";
            if (Caption != caption || Value != value || Detail != detail || IconKey != iconKey)
            {
                // An icon change does not move any text, so it only needs a repaint.
                bool layout = Caption != caption || Value != value || Detail != detail;
                Caption = caption; Value = value; Detail = detail; IconKey = iconKey;
                AccessibleName = Caption;
                AccessibleDescription = Value + (Detail.Length == 0 ? "" : "\r\n" + Detail);
                // Invalidate sits outside the if, so every change repaints, while only text
                // changes re-run layout.
                if (layout) Arrange(); Invalidate();
            }
        }

        internal int MeasureHeight(int width)
        {
            Rectangle icon, caption, value, detail;
            // The rectangles are discarded; only the returned height is used.
            return Geometry(width, out icon, out caption, out value, out detail);
        }

        private int Geometry(int width, out Rectangle icon, out Rectangle caption, out Rectangle value, out Rectangle detail)
        {
            width = Math.Max(1, width);
            int pad = Theme.S(6), height = Theme.S(Compact ? 20 : 26);
            int iconLeft = Theme.S(Compact ? 12 : 18), textLeft = Theme.S(Compact ? 44 : 58);
            // If Theme.S returns its argument, a non-compact card 300 wide gets text 300 − 58 − 4
            // = 238 wide.
            int textWidth = Math.Max(1, width - textLeft - Theme.S(4));
            int captionHeight = OverviewHudDrawing.TextHeight(Caption, Theme.UI(Compact ? 8f : 8.5f, false), textWidth);
            int valueHeight = OverviewHudDrawing.TextHeight(Value, Theme.UI(ValuePointSize, true), textWidth);
            int detailHeight = Detail.Length == 0 ? 0 : OverviewHudDrawing.TextHeight(Detail, Theme.UI(DetailPointSize, false), textWidth);
            // The icon is a square with side 26, or 20 when compact, placed 2 units below the top
            // padding.
            icon = new Rectangle(iconLeft, pad + Theme.S(2), height, height);
            caption = new Rectangle(textLeft, pad, textWidth, captionHeight);
            value = new Rectangle(textLeft, caption.Bottom + Theme.S(Compact ? 3 : 4), textWidth, valueHeight);
            // With no detail, the detail rectangle has zero height and no gap, and the content
            // bottom falls back to the value.
            detail = new Rectangle(textLeft, value.Bottom + (detailHeight == 0 ? 0 : Theme.S(4)), textWidth, detailHeight);
            int contentBottom = detailHeight == 0 ? value.Bottom : detail.Bottom;
            // Example at scale 1, non-compact: caption 15 high ends at 21, value 19 high spans
            // 25–44, so 44 + 8 = 52 gives way to the 72 minimum.
            return Math.Max(Theme.S(Compact ? 64 : 72), contentBottom + Theme.S(8));
        }

        private void Arrange() { Geometry(Width, out IconBounds, out CaptionBounds, out ValueBounds, out DetailBounds); }
        /// <summary>
        /// Rectangles are recomputed on resize; ResizeRedraw in the constructor triggers the
        /// repaint.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Arrange(); }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            WorkspaceCanvasSurface.Paint(e.Graphics, this, e.ClipRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The Graphics state is saved so the antialiasing setting is undone in finally, even
            // if drawing throws.
            base.OnPaint(e); Graphics g = e.Graphics; GraphicsState state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen accent = new Pen(Theme.Accent, Math.Max(1f, Theme.S(2))))
                    g.DrawLine(accent, Theme.S(2), Theme.S(8), Theme.S(2), Theme.S(Compact ? 27 : 31));
                OverviewHudDrawing.Icon(g, IconBounds, IconKey, Theme.Dim);
                OverviewHudDrawing.Text(g, Caption, Theme.UI(Compact ? 8f : 8.5f, false), CaptionBounds, Theme.Dim);
                OverviewHudDrawing.Text(g, Value, Theme.UI(ValuePointSize, true), ValueBounds, Theme.Fg);
                OverviewHudDrawing.Text(g, Detail, Theme.UI(DetailPointSize, false), DetailBounds, Theme.Dim);
            }
            finally { g.Restore(state); }
        }
    }
}
