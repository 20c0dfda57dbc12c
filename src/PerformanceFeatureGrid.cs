/*
 * Lays out the panel's child controls in one or two columns and keeps them in place as sizes,
 * content and scrolling change. Reflow asks Plan for each control's target bounds, checks them
 * against the current layout with Matches, then applies them and records the frame and divider
 * geometry that OnPaintBackground draws. Feature cards that sit side by side are packed into rows,
 * adjacent groups are paired, and headings and other controls take the full width. Nested cards
 * call back into Reflow and UpdateGroups, which recount the summary shown on each section heading.
 * No layout happens until Complete sets the ready flag, and the arranging flag stops Reflow from
 * running inside itself.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Security.Principal;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Drawing.Drawing2D;
using System.Media;

namespace PaviseApp {
sealed class PerformanceFeatureGrid : DBPanel {
  /// <summary>
  /// Adaptive two-column composition. Dependent composites receive their
  /// resolved width before measuring.
  /// </summary>
  private sealed class Placement { internal Control Control; internal Rectangle Bounds;
      /// <summary>
      /// Bounds are in unscrolled content coordinates, which start at the top of the content rather
      /// than the visible viewport, so Matches removes the scroll offset before comparing them with
      /// live control bounds.
      /// </summary>
      internal Placement(Control control, int x, int y, int width, int height) { Control = control; Bounds = new Rectangle(x, y, width, height); } }
  /// <summary>
  /// ready stays false until Complete is called; arranging is true while Reflow runs and blocks
  /// reentrant calls from size and presentation callbacks.
  /// </summary>
  private bool ready, arranging, autoSizeContent, singleColumn;
  private Size arrangedViewport;
  /// <summary>
  /// Raised at the end of Reflow, only when ContentHeight differs from its value before that pass.
  /// </summary>
  internal Action ContentSizeChanged;
  /// <summary>
  /// Forces one column whatever the width; changing it triggers a reflow.
  /// </summary>
  internal bool SingleColumn { get { return singleColumn; } set { if (singleColumn != value) { singleColumn = value; Reflow(); } } }
  internal bool CompactConsole { get { return true; } }
  internal Rectangle ConsoleBounds { get; private set; }
  internal int Columns { get; private set; }
  internal int ContentHeight { get; private set; }
  /// <summary>
  /// Adds the AutoScrollMargin height unless the board sizes to its content, in which case the
  /// owner scrolls it.
  /// </summary>
  internal int EffectiveScrollHeight { get { return ScrollHeightFor(ContentHeight); } }
  /// <summary>
  /// Stored in content coordinates and shifted by AutoScrollPosition when painted.
  /// </summary>
  private readonly List<Rectangle> consoleDividers = new List<Rectangle>();
  /// <summary>
  /// Lets each card's callbacks be combined at most once, whether the card is found directly in
  /// OnControlAdded or nested inside a composite in UpdateGroups.
  /// </summary>
  private readonly HashSet<PerformanceFeatureCard> observedNested = new HashSet<PerformanceFeatureCard>();
  internal bool AutoSizeContent {
    get { return autoSizeContent; }
    set {
      if (autoSizeContent != value) {
        autoSizeContent = value;
        // A dependent board is part of its owner's document flow. Suppressing
        // this container's own scrolling keeps WinForms from also shifting the
        // child layout that the owner explicitly positions in viewport space.
        AutoScroll = !value;
        Reflow();
      }
    }
  }
  internal PerformanceFeatureGrid() {
    BorderStyle = BorderStyle.None; Padding = Padding.Empty; AutoScroll = true;
    BackColor = Theme.Bg; Native.Dark(this);
  }
  /// <summary>
  /// A board that sizes to its content paints a plain card background. Otherwise it paints the
  /// workspace canvas and the console frame with two accent corner brackets. At scale 1, corner is
  /// 12 and length is 24, so the top-left bracket runs from (Left, Top+24) up to (Left, Top+12),
  /// diagonally to (Left+12, Top), and then to (Left+24, Top).
  /// </summary>
  protected override void OnPaintBackground(PaintEventArgs e) {
    var g = e.Graphics;
    if (autoSizeContent) DsPaint.CardBackground(g, this, Theme.Card);
    else WorkspaceCanvasSurface.Paint(g, this, e.ClipRectangle);
    if (!autoSizeContent && !ConsoleBounds.IsEmpty) {
      var console = ConsoleBounds;
      console.Offset(AutoScrollPosition);
      g.SmoothingMode = SmoothingMode.AntiAlias;
      DsPaint.TechFrame(g, console, Theme.S(12), Backdrop.CardFill(this, Theme.Card), Theme.Stroke);
      int corner = Theme.S(12), length = Theme.S(24);
      using (var pen = new Pen(Col.Alpha(Theme.Accent, 205), Math.Max(1, Theme.S(1)))) {
        g.DrawLines(pen, new[] { new Point(console.Left, console.Top + length), new Point(console.Left, console.Top + corner),
          new Point(console.Left + corner, console.Top), new Point(console.Left + length, console.Top) });
        g.DrawLines(pen, new[] { new Point(console.Right - length, console.Bottom), new Point(console.Right - corner, console.Bottom),
          new Point(console.Right, console.Bottom - corner), new Point(console.Right, console.Bottom - length) });
      }
    }
    // Flush dividers separate the console's regions.
    using (var divider = new SolidBrush(Col.Lerp(Theme.Card, Theme.Stroke, 0.62f)))
      foreach (var line in consoleDividers) { var screen = line; screen.Offset(AutoScrollPosition); g.FillRectangle(divider, screen); }
  }
  /// <summary>
  /// Feature cards report presentation changes through delegates, and other controls through
  /// SizeChanged. Before Complete, every Reflow triggered here returns at once.
  /// </summary>
  protected override void OnControlAdded(ControlEventArgs e) {
    base.OnControlAdded(e);
    var featureCard = e.Control as PerformanceFeatureCard;
    if (featureCard != null) {
      if (observedNested.Add(featureCard)) {
        featureCard.PresentationChanged = Delegate.Combine(featureCard.PresentationChanged, new Action(Reflow)) as Action;
        featureCard.PresentationStateChanged = Delegate.Combine(featureCard.PresentationStateChanged, new Action(UpdateGroups)) as Action;
      }
    } else {
      e.Control.SizeChanged += delegate { Reflow(); };
    }
    if (ready) Reflow();
  }
  protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Reflow(); }
  /// <summary>
  /// Must be called once all children are added; until then Reflow does nothing.
  /// </summary>
  internal void Complete() { ready = true; Reflow(); }
  /// <summary>
  /// Example: at scale 1, any width below 760 gives one column and 760 or more gives two.
  /// </summary>
  internal static int ColumnCount(int width) {
    if (width < Theme.S(760)) return 1;
    return 2;
  }

  private int ComputeColumns(int width) { return singleColumn ? 1 : ColumnCount(width); }

  /// <summary>
  /// Measures without resizing any child, because prepareCompositeWidths is false. It removes
  /// padding from both sides but makes no allowance for a vertical scrollbar.
  /// </summary>
  internal int MeasureContentHeight(int width) {
    int pad = autoSizeContent ? 0 : Theme.S(8), innerWidth = Math.Max(1, width - pad * 2);
    bool widthsReady;
    int height;
    Plan(innerWidth, false, out height, out widthsReady, ComputeColumns(innerWidth));
    return height;
  }

  /// <summary>
  /// Reflows first so bounds are current, then walks up from this grid to the first grid that
  /// scrolls itself and contains the target. Boards that size to their content are skipped because
  /// their owner does the scrolling.
  /// </summary>
  internal void Reveal(Control target) {
    if (target == null || !Contains(target)) return;
    Reflow();
    for (Control owner = this; owner != null; owner = owner.Parent) {
      var grid = owner as PerformanceFeatureGrid;
      if (grid != null && !grid.AutoSizeContent && grid.AutoScroll && grid.Contains(target)) {
        if (!ReferenceEquals(grid, this)) grid.Reflow();
        grid.ScrollControlIntoView(target);
        return;
      }
    }
  }

  /// <summary>
  /// Runs only when at least one section heading is present. Controls before the first heading
  /// count toward no group. Example: heading A, a card with a checked toggle, then a composite
  /// holding two cards of which one has warning status, then heading B. A gets 3 features, 1
  /// selected and 1 attention, and B gets 0.
  /// </summary>
  private void UpdateGroups() {
    bool grouped = false;
    foreach (Control child in Controls) if (child is PerformanceSectionHeading) { grouped = true; break; }
    if (!grouped) return;
    foreach (Control child in Controls) foreach (var feature in Features(child))
      if (!ReferenceEquals(feature.Parent, this) && observedNested.Add(feature)) {
        feature.PresentationChanged = Delegate.Combine(feature.PresentationChanged, new Action(Reflow)) as Action;
        feature.PresentationStateChanged = Delegate.Combine(feature.PresentationStateChanged, new Action(UpdateGroups)) as Action;
      }
    PerformanceSectionHeading heading = null;
    int featureCount = 0, selectedCount = 0, attentionCount = 0;
    bool changed = false;
    foreach (Control control in Controls) {
      var section = control as PerformanceSectionHeading;
      if (section != null) {
        changed |= UpdateGroup(heading, featureCount, selectedCount, attentionCount);
        heading = section; featureCount = selectedCount = attentionCount = 0; continue;
      }
      if (heading == null) continue;
      foreach (var feature in Features(control)) {
        featureCount++;
        var toggle = feature.Hosted as Toggle;
        if (toggle != null && toggle.Checked) selectedCount++;
        if (feature.HasStatus && feature.StatusColor == Theme.Warning) attentionCount++;
      }
    }
    changed |= UpdateGroup(heading, featureCount, selectedCount, attentionCount);
    // Reflow calls UpdateGroups itself before planning, so during arranging the new heading
    // heights are picked up by the plan that follows.
    if (changed && !arranging) Reflow();
  }
  /// <summary>
  /// Writes the counts and the accessible text. It returns true only when a count changed and the
  /// heading's measured height at its current width no longer matches its height, which means the
  /// layout must run again.
  /// </summary>
  private static bool UpdateGroup(PerformanceSectionHeading heading, int count, int selected, int attention) {
    if (heading == null) return false;
    bool change = heading.FeatureCount != count || heading.SelectedCount != selected || heading.AttentionCount != attention;
    heading.FeatureCount = count; heading.SelectedCount = selected; heading.AttentionCount = attention;
    string accessible = (heading.ScopeText.Length == 0 ? "" : heading.ScopeText + ". ") +
      count + PerformancePolicy.Text(" 项；已选偏好 ", " items; selected preferences ") + selected;
    if (heading.AccessibleName != heading.Text) heading.AccessibleName = heading.Text;
    if (heading.AccessibleDescription != accessible) heading.AccessibleDescription = accessible;
    if (change) { heading.Invalidate(); return heading.MeasureHeight(heading.Width) != heading.Height; }
    return false;
  }
  /// <summary>
  /// Rows start at y = pad. Adjacent groups that are not full width share a row with a gap of
  /// S(12), and runs of cards whose minimum width fits a column share a row with a 1px gap. Every
  /// slot in a row gets the row's tallest height, and the last slot takes the rounding remainder.
  /// Example: width 801 with two groups gives w = (801-12)/2 = 394, and the second slot gets
  /// 801-406 = 395.
  /// </summary>
  private List<Placement> Plan(int width, bool prepareCompositeWidths, out int height, out bool widthsReady, int measuredColumns = 0) {
    int pad = autoSizeContent ? 0 : Theme.S(8), gap = 1; int y = pad, columns = measuredColumns > 0 ? measuredColumns : Columns;
    int columnWidth = (width - (columns - 1) * gap) / columns;
    var controls = new List<Control>(); foreach (Control child in Controls) controls.Add(child);
    var plan = new List<Placement>(); widthsReady = true;
    for (int i = 0; i < controls.Count;) {
      var control = controls[i];
      var group = control as PerformanceFeatureGroup;
      if (group != null) {
        int span = 1;
        if (!group.FullWidth && columns > 1 && i + 1 < controls.Count) {
          var next = controls[i + 1] as PerformanceFeatureGroup;
          if (next != null && !next.FullWidth) span = 2;
        }
        int groupGap = Theme.S(12), w = Math.Max(1, (width - (span - 1) * groupGap) / span), h = 0;
        for (int s = 0; s < span; s++) {
          int wi = s == span - 1 ? width - s * (w + groupGap) : w;
          var neighbor = (PerformanceFeatureGroup)controls[i + s];
          h = Math.Max(h, neighbor.PresentationHeight(wi));
        }
        for (int s = 0; s < span; s++) {
          int wi = s == span - 1 ? width - s * (w + groupGap) : w;
          var sibling = controls[i + s];
          plan.Add(new Placement(sibling, pad + s * (w + groupGap), y, wi, h));
        }
        y += h + groupGap; i += span; continue;
      }
      var card = control as PerformanceFeatureCard;
      if (card != null) {
        int span = 1;
        // Packing begins only if the first card fits a column. It stops at the first neighbour
        // that is not a card or is too wide. With width 801 and two columns, columnWidth is
        // (801-1)/2 = 400.
        if (card.MinimumPresentationWidth <= columnWidth)
          while (span < columns && i + span < controls.Count) {
            var next = controls[i + span] as PerformanceFeatureCard;
            if (next == null || next.MinimumPresentationWidth > columnWidth) break;
            span++;
          }
        if (span > 1) {
          int w = (width - (span - 1) * gap) / span; int rowh = 0;
          for (int s = 0; s < span; s++) { int wi = s == span - 1 ? width - s * (w + gap) : w; rowh = Math.Max(rowh, ((PerformanceFeatureCard)controls[i + s]).PresentationHeight(wi)); }
          for (int s = 0; s < span; s++) { int wi = s == span - 1 ? width - s * (w + gap) : w; plan.Add(new Placement(controls[i + s], pad + s * (w + gap), y, wi, rowh)); }
          y += rowh + gap; i += span;
        } else {
          int h = card.PresentationHeight(width);
          plan.Add(new Placement(card, pad, y, width, h)); y += h + gap; i++;
        }
        continue;
      }
      var heading = control as PerformanceSectionHeading;
      // Other controls are measured by their current Height, so a control at the wrong width makes
      // the plan provisional. When preparing, it is resized first so its height can follow the new
      // width.
      if (heading == null && control.Width != width) {
        widthsReady = false;
        if (prepareCompositeWidths) control.Width = width;
      }
      // A privacy-options panel measures its own height for the given width.
      var privacy = control as PrivacyOptionsPanel;
      int itemHeight = heading != null ? heading.MeasureHeight(width) : privacy != null ? privacy.PerformanceHeightFor(width) : control.Height;
      plan.Add(new Placement(control, pad, y, width, itemHeight)); y += itemHeight + (heading == null ? gap : Theme.S(4)); i++;
    }
    // Removes the spacing added after the last item and keeps at least the top and bottom padding.
    int trailingGap = plan.Count == 0 ? 0 : plan[plan.Count - 1].Control is PerformanceFeatureGroup ? Theme.S(12) : gap;
    height = Math.Max(pad * 2, y - trailingGap + pad); return plan;
  }
  /// <summary>
  /// The frame spans the padded width less one pixel so its right and bottom strokes stay inside
  /// the client area. A vertical divider goes before any item not at the left edge, and a
  /// horizontal divider goes under an item when the next one starts lower. Groups get neither.
  /// </summary>
  private void UpdateConsoleGeometry(List<Placement> plan, int width, int height) {
    int pad = autoSizeContent ? 0 : Theme.S(8);
    ConsoleBounds = autoSizeContent ? Rectangle.Empty : new Rectangle(0, 0, width + pad * 2 - 1, Math.Max(1, height - 1));
    consoleDividers.Clear();
    for (int i = 0; i < plan.Count; i++) {
      if (plan[i].Control is PerformanceFeatureGroup) continue;
      var b = plan[i].Bounds;
      if (b.Left > pad) consoleDividers.Add(new Rectangle(b.Left - 1, b.Top, 1, b.Height));
      if (i + 1 < plan.Count && plan[i + 1].Bounds.Top > b.Top) consoleDividers.Add(new Rectangle(pad, b.Bottom, width, 1));
    }
  }
  /// <summary>
  /// True when the live layout already equals the plan: the same content height and viewport, every
  /// control at its planned bounds once the scroll offset is removed, and scroll metrics that agree
  /// with the content height and keep the offset within range.
  /// </summary>
  private bool Matches(List<Placement> plan, int height) {
    if (ContentHeight != height || arrangedViewport != ClientSize) return false;
    var scroll = AutoScrollPosition;
    foreach (var item in plan) {
      var bounds = item.Control.Bounds;
      bounds.Offset(-scroll.X, -scroll.Y);
      if (bounds != item.Bounds) return false;
    }
    if (autoSizeContent) return Height == height && AutoScrollMinSize.IsEmpty;
    int scrollHeight = ScrollHeightFor(height);
    return AutoScrollMinSize == new Size(0, height) && !HorizontalScroll.Visible &&
      scroll.X == 0 && DisplayRectangle.Width == ClientSize.Width &&
      DisplayRectangle.Height == Math.Max(scrollHeight, ClientSize.Height) &&
      -scroll.Y <= Math.Max(0, scrollHeight - ClientSize.Height);
  }
  private int ScrollHeightFor(int contentHeight) { return contentHeight + (autoSizeContent ? 0 : Math.Max(0, AutoScrollMargin.Height)); }
  /// <summary>
  /// Plans first without touching any child. If the content overflows, it plans again at a width
  /// narrowed by the scrollbar. When the result already matches, only the card presentations are
  /// refreshed. Otherwise it resets scrolling, plans again while resizing composites, applies the
  /// bounds, then restores the previous offset clamped to the new range.
  /// </summary>
  internal void Reflow() {
    if (!ready || arranging || IsDisposed || Disposing) return;
    arranging = true;
    int previous = ContentHeight;
    try {
      int pad = autoSizeContent ? 0 : Theme.S(8), innerWidth = Math.Max(1, Width - pad * 2);
      int usableWidth = innerWidth;
      Columns = ComputeColumns(usableWidth);
      UpdateGroups();
      int height; bool widthsReady;
      var plan = Plan(usableWidth, false, out height, out widthsReady);
      // Adding the scrollbar changes wrapping, which can reveal the vertical
      // scrollbar. Solve that small fixed point once, then use the final
      // composition predictably.
      if (!autoSizeContent && ScrollHeightFor(height) > Height) { usableWidth = Math.Max(1, innerWidth - SystemInformation.VerticalScrollBarWidth);
        Columns = ComputeColumns(usableWidth); plan = Plan(usableWidth, false, out height, out widthsReady);
      }
      if (widthsReady && Matches(plan, height)) {
        foreach (var placed in plan) { var card = placed.Control as PerformanceFeatureCard;
          if (card != null) card.ArrangePresentation(); }
        return;
      }
      // AutoScrollPosition reads as negative offsets, so they are negated here.
      var scroll = new Point(Math.Max(0, -AutoScrollPosition.X), Math.Max(0, -AutoScrollPosition.Y));
      SuspendLayout(); try {
      AutoScrollPosition = Point.Empty; // measure the viewport-relative composition
      plan = Plan(usableWidth, true, out height, out widthsReady);
      // Resizing composites can change heights, so overflow is checked again, but only if the
      // width was not already narrowed.
      if (!autoSizeContent && ScrollHeightFor(height) > Height && usableWidth == innerWidth) {
        usableWidth = Math.Max(1, innerWidth - SystemInformation.VerticalScrollBarWidth);
        Columns = ComputeColumns(usableWidth); plan = Plan(usableWidth, true, out height, out widthsReady);
      }
      // Tab order follows the visual plan order.
      int n = 0; foreach (var placed in plan) { var control = placed.Control; control.TabIndex = n++; // final tab order
        control.Visible = true;
        if (control.Bounds != placed.Bounds) control.Bounds = placed.Bounds;
        var card = control as PerformanceFeatureCard;
        if (card != null) card.ArrangePresentation();
      }
      ContentHeight = height;
      UpdateConsoleGeometry(plan, usableWidth, height);
      if (autoSizeContent) {
        AutoScrollMinSize = Size.Empty;
        // A board that sizes to its content grows to fit it so the owner's scrolling takes over.
        Height = height;
      } else if (AutoScrollMinSize != new Size(0, height)) {
        AutoScrollMinSize = new Size(0, height);
      }
      } finally {
        ResumeLayout(true);
        if (!autoSizeContent) { AdjustFormScrollbars(true);
          // Example: a saved offset of 500 with an effective scroll height of 900 and a client
          // height of 600 is restored as min(500, 300) = 300.
          AutoScrollPosition = new Point(0, Math.Min(scroll.Y, Math.Max(0, EffectiveScrollHeight - ClientSize.Height)));
        }
      }
      arrangedViewport = ClientSize;
      // A composition cached by resize can look identical after Columns or
      // width changes even though WinForms has not repainted the new layout.
      Invalidate();
    } finally { arranging = false; }
    // Raised after arranging is cleared so the handler can reflow this grid again.
    if (previous != ContentHeight && ContentSizeChanged != null) ContentSizeChanged();
  }
  /// <summary>
  /// Depth-first. A card yields itself without searching its own children, so cards nested inside a
  /// card are not counted.
  /// </summary>
  private static IEnumerable<PerformanceFeatureCard> Features(Control owner) {
    var card = owner as PerformanceFeatureCard;
    if (card != null) { yield return card; yield break; }
    foreach (Control child in owner.Controls)
      foreach (var nested in Features(child))
        yield return nested;
  }
}
}
