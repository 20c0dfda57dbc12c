/*
 * OverviewUsageItem is a self-painted tile that shows a caption, a large value, an optional
 * right-aligned detail, and a horizontal gauge with tick marks. Geometry holds all layout:
 * MeasureHeight calls it to report height, Arrange calls it to store the bounds that OnPaint draws
 * into, and the content setters re-run it only when text changes. PageViewPosition records tab
 * indexes and unscaled scroll offsets, keyed by child-index paths. It later restores them in two
 * passes: tabs first, then a layout pass, then scroll.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Media;
using System.Windows.Forms;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Cryptography;
using System.Net.NetworkInformation;

namespace PaviseApp {
  sealed class OverviewUsageItem : Control {
    private OverviewMemoryCleanupControl memoryAction;

    /// <summary>
    /// Null means the gauge has no fill and no marker; SetReading keeps any non-null value within 0
    /// to 100.
    /// </summary>
    internal double? Percent;
    internal Rectangle CaptionBounds, ValueBounds, DetailBounds, GaugeBounds;
    private bool compact;
    internal string Caption = "", Value = "--", Detail = "";
    /// <summary>
    /// Geometry writes this through its out parameter during Arrange, so OnPaint uses the size
    /// after any shrinking.
    /// </summary>
    private float valuePointSize = 15;

    internal float ValuePointSize { get { return valuePointSize; } }
    internal bool Compact {
      get { return compact; }
      set {
        if (compact == value) return;
        compact = value;
        Arrange();
        Invalidate();
      }
    }

    internal void AttachMemoryAction(OverviewMemoryCleanupControl action) {
      memoryAction = action;
      Controls.Add(action);
      // The cleanup control can change its own height, so layout is re-run whenever it reports a
      // geometry change.
      action.GeometryChanged += delegate { Arrange(); };
      Arrange();
    }
    internal OverviewUsageItem() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
               ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = Theme.Bg; TabStop = false; AccessibleRole = AccessibleRole.StaticText;
    }
    /// <summary>
    /// NaN and infinity count as missing, and other values are clamped, so 130 becomes 100 and -5
    /// becomes 0.
    /// </summary>
    internal void SetReading(string caption, string value, string detail, double? percent) {
      caption = caption ?? ""; detail = detail ?? "";
      if (percent.HasValue &&
          (double.IsNaN(percent.Value) || double.IsInfinity(percent.Value))) percent = null;
      if (percent.HasValue) percent = Math.Max(0, Math.Min(100, percent.Value));
      // A displayed-but-missing gauge must never imply zero pressure or ordinary availability.
      value = percent.HasValue ? (value ?? "--") : "--";
      SetContent(caption, value, detail, percent);
    }
    internal void SetStatus(string caption, string status) {
      // A status never has a gauge, so any previous percent is cleared.
      SetContent(caption ?? "", status ?? "--", "", null);
    }
    private void SetContent(string caption, string value, string detail, double? percent) {
      if (Caption == caption && Value == value && Detail == detail && Percent == percent) return;
      // Percent is left out because the bounds do not depend on it; a percent-only change just
      // repaints.
      bool layoutChanged = Caption != caption || Value != value || Detail != detail;
      Caption = caption; Value = value; Detail = detail; Percent = percent;
      AccessibleName = Caption;
      AccessibleDescription = Value + (Detail.Length == 0 ? "" : "\r\n" + Detail);
      if (layoutChanged) Arrange();
      Invalidate();
    }
    /// <summary>
    /// Runs the same Geometry as Arrange and discards the rectangles, so a parent can size the tile
    /// before setting its bounds.
    /// </summary>
    internal int MeasureHeight(int width) {
      Rectangle a, b, c, g; float pt;
      return Geometry(width, out a, out b, out c, out g, out pt);
    }
    private int Geometry(int width, out Rectangle caption, out Rectangle value, out Rectangle detail,
                         out Rectangle gauge, out float pointSize) {
      width = Math.Max(1, width);
      int inset = Theme.S(2), innerW = Math.Max(1, width - inset * 2);
      Font cFont = Theme.UI(Compact ? 8.5f : 9f, false), dFont = Theme.UI(Compact ? 9f : 9.5f, false);
      int y = Theme.S(4);
      // The detail column is capped at a third of the inner width, so with innerW 300 it is at
      // most 100 pixels.
      int detailW = Detail.Length == 0 ? 0 : Math.Min(innerW / 3, TextRenderer.MeasureText(Detail, dFont, Size.Empty,
        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + Theme.S(4));
      int valueW = Math.Max(1, innerW - (detailW == 0 ? 0 : detailW + Theme.S(8)));
      pointSize = Compact ? 14 : 15;
      // Shrinks the value font in 0.5-point steps from 15 (or 14 when compact) until it fits, but
      // never below 13.5. A value that is still too wide wraps instead.
      while (pointSize > 13.5f && TextRenderer.MeasureText(Value, Theme.UI(pointSize, true), Size.Empty,
        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width > valueW) pointSize -= 0.5f;
      Font vFont = Theme.UI(pointSize, true);
      int capH = OverviewHudDrawing.TextHeight(Caption, cFont, innerW);
      // Measure the value as a single cell. Letting TextRenderer determine a narrower wrapped width
      // changes glyph positions and can clip the text despite the caller-provided rectangle.
      int valueH = OverviewHudDrawing.TextHeight(Value, vFont, valueW);
      int detailH = Detail.Length == 0 ? 0 : OverviewHudDrawing.TextHeight(Detail, dFont, Math.Max(1, detailW));
      // The height of a single line lets the detail bottom-align with the value's first line. Its
      // top is value.Top + oneLineH - detailH - S(3), clamped so it never starts above the value.
      int oneLineH = OverviewHudDrawing.TextHeight("0", vFont, valueW);
      caption = new Rectangle(inset, y, innerW, capH);
      value = new Rectangle(inset, caption.Bottom + Theme.S(Compact ? 4 : 6), valueW, valueH);
      // When there is no detail the rectangle has zero width, and OnPaint skips drawing it.
      detail = new Rectangle(width - inset - detailW, value.Top + Math.Max(0, oneLineH - detailH - Theme.S(3)), detailW, detailH);
      gauge = new Rectangle(inset, Math.Max(value.Bottom, detail.Bottom) + Theme.S(Compact ? 10 : 13), innerW, Math.Max(1, Theme.S(3)));
      // Keep every HUD identically sized. The memory cleanup command has always belonged to this
      // RAM item, but it is positioned in the space that the other measurements already imply rather
      // than being excluded from the layout and allowed to collide with its tick labels.
      return Math.Max(Theme.S(Compact ? 88 : 96), gauge.Bottom + Theme.S(21) + (memoryAction != null ? memoryAction.MeasureHeight(innerW) + Theme.S(4) : 0));
    }
    private void Arrange() {
      Geometry(Width, out CaptionBounds, out ValueBounds, out DetailBounds, out GaugeBounds, out valuePointSize);
      // The S(21) offset must match the one reserved in Geometry, or the command would overlap the
      // ticks or fall outside the measured height.
      if (memoryAction != null) memoryAction.SetBounds(Theme.S(2), GaugeBounds.Bottom + Theme.S(21),
        Math.Max(1, Width - Theme.S(4)), memoryAction.MeasureHeight(Math.Max(1, Width - Theme.S(4))));
    }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Arrange(); }
    protected override void OnPaintBackground(PaintEventArgs e) {
      WorkspaceCanvasSurface.Paint(e.Graphics, this, e.ClipRectangle);
    }
    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      Graphics g = e.Graphics;
      OverviewHudDrawing.Text(g, Caption, Theme.UI(Compact ? 8.5f : 9f, false), CaptionBounds, Theme.Dim);
      OverviewHudDrawing.Text(g, Value, Theme.UI(valuePointSize, true), ValueBounds, Theme.Fg);
      if (DetailBounds.Width > 0 && DetailBounds.Height > 0) TextRenderer.DrawText(g, Detail, Theme.UI(Compact ? 9f : 9.5f, false), DetailBounds, Theme.Dim,
        TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
      GraphicsState state = g.Save();
      try {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The track is drawn even when Percent is null, so a missing reading still shows an empty
        // gauge.
        using (GraphicsPath track = Theme.Rounded(GaugeBounds, GaugeBounds.Height / 2))
          using (SolidBrush trackBrush = new SolidBrush(Col.Lerp(Theme.Bg, Theme.TrackOff, Theme.LightMode ? 0.85f : 0.65f)))
            g.FillPath(trackBrush, track);
        if (Percent.HasValue && Percent.Value > 0 && GaugeBounds.Width > 0) {
          // Mapping across Width - 1 puts 100% on the last pixel; with a width of 201, 50% lands
          // at Left + 100.
          float x = GaugeBounds.Left + (GaugeBounds.Width - 1) * (float)(Percent.Value / 100.0);
          // The end is clamped to the round cap's centre, so tiny percentages never draw a line
          // backwards.
          using (Pen p = new Pen(Theme.Accent, GaugeBounds.Height) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(p, GaugeBounds.Left + GaugeBounds.Height / 2f, GaugeBounds.Top + GaugeBounds.Height / 2f,
                       Math.Max(GaugeBounds.Left + GaugeBounds.Height / 2f, x), GaugeBounds.Top + GaugeBounds.Height / 2f);
          float markW = Math.Max(2, Theme.S(5));
          using (SolidBrush mb = new SolidBrush(Theme.LightMode ? Theme.Accent : Theme.Fg))
            g.FillEllipse(mb, x - markW / 2f, GaugeBounds.Top + GaugeBounds.Height / 2f - markW / 2f, markW, markW);
        }
        using (Pen tick = new Pen(Col.Alpha(Theme.Faint, Theme.LightMode ? 110 : 75), Math.Max(1, Theme.S(1)))) {
          // Eleven ticks at 10% steps; those at 0, 50 and 100 are taller.
          for (int i = 0; i <= 10; i++) {
            float x = GaugeBounds.Left + (GaugeBounds.Width - 1) * i / 10f;
            float y = GaugeBounds.Bottom + Theme.S(8);
            g.DrawLine(tick, x, y, x, y + Theme.S(i % 5 == 0 ? 5 : 3));
          }
        }
      } finally { g.Restore(state); }
    }
  }
  sealed class PageViewPosition {
    /// <summary>
    /// Keys are paths of child indexes such as "/0/2", with the root as "". A restore only matches
    /// if the control tree keeps the same order.
    /// </summary>
    readonly Dictionary<string, PointF> scrolls = new Dictionary<string, PointF>();
    readonly Dictionary<string, int> tabs = new Dictionary<string, int>();
    internal static PageViewPosition Capture(Control root, float scale) {
      PageViewPosition value = new PageViewPosition();
      // AutoScrollPosition is negative, so it is negated and divided by scale to store a
      // scale-free offset. For example, -240 at scale 1.5 is stored as 160 and restored as 320 at
      // scale 2.
      scale = Math.Max(0.1f, scale);
      Visit(root, "", delegate(Control control, string path) {
        TechTabs tabs = control as TechTabs;
        if (tabs != null) value.tabs[path] = tabs.Index;
        ScrollableControl scroll = control as ScrollableControl;
        if (scroll != null && scroll.AutoScroll)
          value.scrolls[path] = new PointF(-scroll.AutoScrollPosition.X / scale, -scroll.AutoScrollPosition.Y / scale);
      });
      return value;
    }
    internal void Restore(Control root, float scale) {
      Visit(root, "", delegate(Control control, string path) {
        TechTabs tabs = control as TechTabs;
        // Tabs are restored and snapped first.
        int tab; if (tabs != null && this.tabs.TryGetValue(path, out tab)) { tabs.Index = tab; tabs.SnapToSelection(); }
      });
      // Layout must run before scrolling, so content sizes match the restored tabs; otherwise the
      // scroll range may clamp the saved offset.
      root.PerformLayout();
      Visit(root, "", delegate(Control control, string path) {
        ScrollableControl scroll = control as ScrollableControl; PointF position;
        if (scroll != null && scroll.AutoScroll && this.scrolls.TryGetValue(path, out position))
          scroll.AutoScrollPosition = new Point((int)Math.Round(position.X * scale), (int)Math.Round(position.Y * scale));
      });
    }
    /// <summary>
    /// A depth-first, pre-order walk that gives each child its parent's path plus "/" and its
    /// index.
    /// </summary>
    private static void Visit(Control control, string path, Action<Control, string> visit) {
      visit(control, path);
      for (int i = 0; i < control.Controls.Count; i++) Visit(control.Controls[i], path + "/" + i, visit);
    }
  }
}
