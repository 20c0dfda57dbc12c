/*
 * Lays out one button per category label as an accessible tab strip for the performance drawer.
 * Select makes one button primary, marks it current and the only tab stop, and raises
 * SelectionChanged when asked to and the index changes; clicks and the arrow, Home and End keys
 * all go through it. On resize the bar fits full labels at a minimum width, or switches to short
 * labels with a shrinking font and stretches them to fill the width.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Linq; using System.Windows.Forms;
namespace PaviseApp {
    /// <summary>Native category tablist for the performance drawer.</summary>
    internal sealed class PerformanceCategoryBar : Control {
        private readonly List<PerformanceActionButton> buttons = new List<PerformanceActionButton>();
        /// <summary>
        /// Cloned, so later changes to the caller's array cannot alter the labels restored after a
        /// compact layout.
        /// </summary>
        private readonly string[] fullLabels;
        private int selected;
        private readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// Raised with the new index only when the selection changes and the caller asked for
        /// notification.
        /// </summary>
        internal Action<int> SelectionChanged;
        internal Rectangle[] TabBounds { get { return buttons.Select(button => button.Bounds).ToArray(); } }
        internal PerformanceCategoryBar(string[] labels) {
            fullLabels = (string[])labels.Clone();
            BackColor = Theme.Bg;
            AccessibleRole = AccessibleRole.PageTabList;
            for (int i = 0; i < labels.Length; i++) {
                int index = i;
                var button = new PerformanceActionButton(labels[i]) { AccessibleRole = AccessibleRole.PageTab, TabIndex = i,
                    IsCategoryTab = true, CategoryNumber = i + 1 };
                button.AccessibleName = labels[i];
                button.Click += (s, e) => Select(index, true);
                // Arrow keys clamp at the ends instead of wrapping; Right on the last tab
                // re-selects it and raises nothing. Handled keys are suppressed, and focus follows
                // the selection.
                button.KeyDown += (s, e) => { if (e.Handled || e.Modifiers != Keys.None || !button.CanInteract) return; int next = selected;
                    if (e.KeyCode == Keys.Right) next = Math.Min(buttons.Count - 1, selected + 1);
                    else if (e.KeyCode == Keys.Left) next = Math.Max(0, selected - 1);
                    else if (e.KeyCode == Keys.Home) next = 0;
                    else if (e.KeyCode == Keys.End) next = buttons.Count - 1;
                    else return;
                    e.Handled = e.SuppressKeyPress = true; Select(next, true); buttons[next].Focus(); };
                buttons.Add(button); tips.SetToolTip(button, labels[i]); Controls.Add(button);
            }
            // selected is already 0, so this only applies the initial styles and raises no event.
            Select(0, false);
        }
        internal void Select(int index, bool notify) {
            // Out-of-range indices are ignored, leaving the current selection in place.
            if (index < 0 || index >= buttons.Count) return;
            bool changed = selected != index;
            selected = index;
            for (int i = 0; i < buttons.Count; i++) {
                buttons[i].Kind = i == index ? BtnKind.Primary : BtnKind.Ghost;
                buttons[i].CurrentCategory = i == index;
                buttons[i].AccessibleDescription = PerformancePolicy.Text(i == index ? "当前分类" : "切换分类",
                    i == index ? "Current category" : "Switch category");
                // Only the selected tab is a tab stop, so Tab enters the strip once and the arrow
                // keys move within it.
                buttons[i].TabStop = i == index; buttons[i].Invalidate();
            }
            if (changed && notify && SelectionChanged != null) SelectionChanged(index);
        }
        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e); if (buttons.Count == 0 || Width <= 0) return;
            // Full layout gives each tab the larger of 124 scaled pixels or its bold label width
            // plus 44, with 6-pixel gaps; the compact form is used only when that sum exceeds the
            // width.
            int gap = Theme.S(6), total = gap * Math.Max(0, buttons.Count - 1), minimum = Theme.S(124);
            var widths = new int[buttons.Count];
            for (int i = 0; i < buttons.Count; i++) {
                widths[i] = Math.Max(minimum, TextRenderer.MeasureText(fullLabels[i], Theme.UI(10F, true), Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + Theme.S(44));
                total += widths[i];
            }
            bool compact = total > Width; float size = 10F;
            string[] shortLabels = Lang.Cur == Lang.ZH
                ? new[] { "游戏/后台", "图形", "系统", "实验" }
                : new[] { "Game/BG", "GPU", "Sys", "Lab" };
            if (compact) {
                // Shrinks the short-label font in half-point steps from 10 down to 8 until the
                // tabs fit; at 8 it stops even if they still overflow.
                while (true) {
                    total = gap * Math.Max(0, buttons.Count - 1);
                    for (int i = 0; i < buttons.Count; i++) {
                        widths[i] = TextRenderer.MeasureText(shortLabels[i], Theme.UI(size, true), Size.Empty,
                            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + Theme.S(12);
                        total += widths[i];
                    }
                    if (total <= Width || size <= 8F) break;
                    size -= 0.5F;
                }
            }
            // Leftover compact width is split evenly, and the last tab takes whatever remains so
            // the strip ends flush. For example, 400 pixels wide with a total of 362 and four tabs
            // gives 9 extra each, and the last tab also absorbs the remaining 2.
            int x = 0, extra = compact ? Math.Max(0, Width - total) / Math.Max(1, buttons.Count) : 0;
            for (int i = 0; i < buttons.Count; i++) {
                buttons[i].CompactCategory = compact;
                buttons[i].Text = compact ? shortLabels[i] : fullLabels[i];
                buttons[i].CategoryTextSize = size;
                int buttonWidth = widths[i] + extra;
                if (compact && i == buttons.Count - 1) buttonWidth = Math.Max(1, Width - x);
                buttons[i].SetBounds(x, 0, buttonWidth, Height); x += buttonWidth + gap;
            }
        }
        protected override void OnPaintBackground(PaintEventArgs e) {
            // Paints the shared canvas behind the tabs, then a translucent one-pixel divider along
            // the bottom edge.
            WorkspaceCanvasSurface.Paint(e.Graphics, this, e.ClipRectangle);
            using (Pen line = new Pen(Col.Alpha(Theme.Stroke, 135))) e.Graphics.DrawLine(line, 0, Height - 1, Width, Height - 1);
        }
        /// <summary>
        /// The tooltip component is not a child control, so it has to be disposed here.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) tips.Dispose(); base.Dispose(disposing); }
    }
}
