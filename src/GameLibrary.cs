/*
 * Shows game profiles as a scrollable grid of tiles, with filtering, single selection, keyboard
 * navigation and an optional configuration area per tile. SetItems keeps items and cards in
 * parallel, so items[i] and cards[i] describe the same entry. ApplyFilter rebuilds visibleIndices
 * from those lists, and layout, key navigation and selection all read it. Configuration either
 * goes to an external presenter or expands one tile at a time with content from a factory. Flags
 * such as arranging, updatingItems and applyingFilter block re-entrant layout and selection events
 * while a batch change runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PaviseApp
{
    /// <summary>
    /// Pairs a profile with two status flags; ToString gives the profile name, or an empty string
    /// when there is no profile.
    /// </summary>
    internal sealed class GameLibraryItem
    {
        public GameProfile Profile;
        public bool Running;
        public bool RendererObserved;

        public GameLibraryItem(GameProfile profile, bool running, bool observed)
        {
            Profile = profile; Running = running; RendererObserved = observed;
        }

        public override string ToString()
        {
            return Profile == null ? "" : Profile.Name;
        }
    }

    internal sealed class GameLibraryGallery : Panel
    {
        private readonly List<GameLibraryItem> items = new List<GameLibraryItem>();
        private readonly List<GameLibraryTile> cards = new List<GameLibraryTile>();
        /// <summary>
        /// Indices into items and cards of the entries that pass the current filter, in item order;
        /// an entry's position in this list decides its grid cell.
        /// </summary>
        private readonly List<int> visibleIndices = new List<int>();
        private readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// Set while OnLayout runs, so nested layout requests from height changes or collapses
        /// return early.
        /// </summary>
        private bool arranging;
        /// <summary>
        /// Set during SetItems so tile selection requests and SelectIndex events are suppressed;
        /// SetItems raises SelectedIndexChanged itself once at the end.
        /// </summary>
        private bool updatingItems;
        private bool applyingFilter;
        /// <summary>
        /// Stops RefreshConfiguration from re-entering when the refresher callback changes a tile's
        /// height.
        /// </summary>
        private bool refreshingConfiguration;
        /// <summary>
        /// -1 means nothing is selected.
        /// </summary>
        private int selectedIndex = -1;
        private int columns = 1;
        private int preferredCardHeight = 170;
        private int cardGap = 12;
        private string filterText = "";
        private Predicate<GameLibraryItem> filter;
        private Func<GameLibraryItem, Control> configurationFactory;
        private Action<GameLibraryItem, Control> configurationPresenter;
        /// <summary>
        /// The single tile currently showing factory-made configuration content, or null.
        /// </summary>
        private GameLibraryTile expandedCard;
        public Func<string, Bitmap> IconProvider;
        public Func<GameProfile, GameCoverStore.Lease> CoverProvider;
        public Action<Control, GameLibraryItem> ConfigurationRefresher { get; set; }
        public event EventHandler SelectedIndexChanged;
        public event EventHandler<GameLibraryEventArgs> MoreRequested;

        public GameLibraryGallery()
        {
            DoubleBuffered = true;
            AutoScroll = true;
            TabStop = true;
            SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Bg;
            Padding = new Padding(Theme.S(2));
            AccessibleRole = AccessibleRole.List;
            AccessibleName = Lang.T("nav.library");
            Native.Dark(this);
            tips.InitialDelay = 650;
            tips.ReshowDelay = 120;
            tips.AutoPopDelay = 14000;
            tips.ShowAlways = true;
        }

        public IList<GameLibraryItem> Items { get { return items.AsReadOnly(); } }
        public GameLibraryItem SelectedItem { get { return selectedIndex >= 0 && selectedIndex < items.Count ? items[selectedIndex] : null; } }
        public int SelectedIndex { get { return selectedIndex; } set { SelectIndex(value, false); } }
        public int VisibleItemCount { get { return visibleIndices.Count; } }
        public int ColumnCount { get { return columns; } }
        public GameLibraryItem ExpandedItem { get { return expandedCard == null ? null : expandedCard.Item; } }
        /// <summary>
        /// Setting a presenter collapses any expanded tile and makes tiles modal, so
        /// ToggleConfiguration hands the item to the presenter instead of expanding the tile.
        /// </summary>
        public Action<GameLibraryItem, Control> ConfigurationPresenter
        {
            get { return configurationPresenter; }
            set
            {
                if (configurationPresenter == value) return;
                CollapseConfiguration();
                configurationPresenter = value;
                foreach (GameLibraryTile card in cards)
                    UpdateConfigurationAction(card);
                PerformLayout();
            }
        }
        /// <summary>
        /// When both a presenter and a factory are set, the presenter wins in ToggleConfiguration.
        /// </summary>
        public Func<GameLibraryItem, Control> ConfigurationFactory
        {
            get { return configurationFactory; }
            set
            {
                if (configurationFactory == value) return;
                CollapseConfiguration();
                configurationFactory = value;
                foreach (GameLibraryTile card in cards)
                    UpdateConfigurationAction(card);
                PerformLayout();
            }
        }
        /// <summary>
        /// Clamped to 128–170, so 200 becomes 170 and 100 becomes 128; layout scales the value with
        /// Theme.S.
        /// </summary>
        public int PreferredCardHeight { get { return preferredCardHeight; } set { int v = Math.Max(128, Math.Min(170, value)); if (preferredCardHeight != v) { preferredCardHeight = v; PerformLayout(); } } }
        /// <summary>
        /// Clamped to 6–12 before layout scales it.
        /// </summary>
        public int CardGap { get { return cardGap; } set { int v = Math.Max(6, Math.Min(12, value)); if (cardGap != v) { cardGap = v; PerformLayout(); } } }
        /// <summary>
        /// Trimmed, with null treated as empty; the comparison is ordinal, so a change of case
        /// alone still re-filters, and this path resets the scroll to the top.
        /// </summary>
        public string FilterText { get { return filterText; } set { string v = (value ?? "").Trim(); if (!string.Equals(v, filterText, StringComparison.Ordinal)) { filterText = v; ApplyFilter(false); } } }
        public Predicate<GameLibraryItem> Filter
        {
            get { return filter; }
            // Always re-filters, even when the same predicate is assigned again.
            set { filter = value; ApplyFilter(false); }
        }
        /// <summary>
        /// A presenter makes tiles modal; either callback makes the configuration action available.
        /// </summary>
        private void UpdateConfigurationAction(GameLibraryTile card)
        {
            card.ConfigurationModal = configurationPresenter != null;
            card.ConfigurationAvailable = configurationPresenter != null || configurationFactory != null;
        }

        /// <summary>
        /// When the fresh list has the same length and each entry matches its old one by
        /// SameIdentity, the existing tiles are reused with the new items. Otherwise every tile is
        /// disposed and rebuilt, and the expanded tile is dropped. Selection follows the previously
        /// selected profile by Id, ignoring case, or by reference when it had no Id. If that entry
        /// is gone, the selection becomes -1.
        /// </summary>
        public void SetItems(List<GameLibraryItem> fresh)
        {
            if (fresh == null) fresh = new List<GameLibraryItem>();
            GameLibraryItem previousItem = SelectedItem;
            int previousIndex = selectedIndex;
            string previousId = previousItem == null || previousItem.Profile == null ? null : previousItem.Profile.Id;
            // AutoScrollPosition.Y is negative while the view is scrolled, so negating it gives
            // the offset to restore afterwards.
            int previousScroll = -AutoScrollPosition.Y;
            bool sameStructure = fresh.Count == items.Count;
            for (int i = 0; sameStructure && i < fresh.Count; i++) sameStructure = SameIdentity(fresh[i], items[i]);
            SuspendLayout();
            updatingItems = true;
            try
            {
                if (!sameStructure)
                {
                    // Dropped without collapsing because its tile is disposed right after.
                    expandedCard = null;
                    foreach (GameLibraryTile card in cards) card.Dispose();
                    cards.Clear(); items.Clear();
                    foreach (GameLibraryItem item in fresh)
                    {
                        items.Add(item);
                        GameLibraryTile tile = CreateCard(item, cards.Count);
                        cards.Add(tile); Controls.Add(tile);
                    }
                }
                else
                    for (int i = 0; i < fresh.Count; i++) { items[i] = fresh[i]; cards[i].SetItem(fresh[i]); }
                int newIndex = -1;
                if (previousItem != null)
                    for (int i = 0; i < items.Count; i++)
                        if ((!string.IsNullOrEmpty(previousId) && items[i] != null && items[i].Profile != null && string.Equals(items[i].Profile.Id, previousId, StringComparison.OrdinalIgnoreCase))
                            || (previousId == null && object.ReferenceEquals(previousItem, items[i]))) { newIndex = i; break; }
                // Assigned directly rather than through SelectIndex, which would reject an index
                // missing from the stale visibleIndices; ApplyFilter then clears it if that entry
                // is hidden.
                selectedIndex = newIndex;
                ApplyFilter(true);
                RefreshRows();
            }
            finally { updatingItems = false; ResumeLayout(true); }
            // Applied after ResumeLayout has run the final layout with the new content height.
            AutoScrollPosition = new Point(0, previousScroll);
            // Raised once, when the index or the identity of the selection changed; an item
            // replaced in place with the same Id at the same index raises nothing.
            if (previousIndex != selectedIndex || !SameIdentity(previousItem, SelectedItem))
            { if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty); }
        }

        /// <summary>
        /// The same reference counts as identical; otherwise both need profiles with a non-empty Id
        /// that is equal ignoring case. Distinct items without Ids never match, so such lists
        /// rebuild their tiles unless the very same objects are passed again.
        /// </summary>
        private static bool SameIdentity(GameLibraryItem a, GameLibraryItem b)
        {
            if (object.ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Profile == null || b.Profile == null) return false;
            return !string.IsNullOrEmpty(a.Profile.Id)
                && string.Equals(a.Profile.Id, b.Profile.Id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The handlers look up the tile's index with cards.IndexOf when the event fires instead of
        /// capturing the index at creation.
        /// </summary>
        private GameLibraryTile CreateCard(GameLibraryItem item, int index)
        {
            GameLibraryTile card = new GameLibraryTile(item, tips) { TabIndex = index };
            card.IconProvider = IconProvider;
            card.CoverProvider = CoverProvider;
            UpdateConfigurationAction(card);
            // Selection requests raised while filtering or replacing items are ignored.
            card.SelectionRequested += delegate { if (!applyingFilter && !updatingItems) SelectIndex(cards.IndexOf(card), false); };
            card.MoreRequested += delegate { SelectIndex(cards.IndexOf(card), false); if (MoreRequested != null) MoreRequested(this, new GameLibraryEventArgs(card.Item, card.MoreButton)); };
            card.KeyDown += delegate(object sender, KeyEventArgs e) { HandleCardKey(card, e); };
            card.ConfigurationRequested += delegate { ToggleConfiguration(card); };
            // A height change triggers layout only outside layout, item updates and configuration
            // refresh, since each of those paths ends with its own layout.
            card.ConfigurationHeightChanged += delegate { if (!arranging && !updatingItems && !refreshingConfiguration) PerformLayout(); };
            return card;
        }

        /// <summary>
        /// Pushes the current providers, configuration mode and selection to every tile, asks each
        /// to refresh from its model, then refreshes the expanded configuration.
        /// </summary>
        public void RefreshRows()
        {
            for (int i = 0; i < cards.Count; i++)
            {
                cards[i].IconProvider = IconProvider; cards[i].CoverProvider = CoverProvider;
                UpdateConfigurationAction(cards[i]);
                cards[i].Selected = i == selectedIndex;
                cards[i].RefreshModel();
            }
            RefreshConfiguration();
            Invalidate();
        }

        /// <summary>
        /// Does nothing unless a live tile has expanded content; the refresher runs once, then
        /// layout is redone because the content size may have changed.
        /// </summary>
        public void RefreshConfiguration()
        {
            if (refreshingConfiguration || expandedCard == null || expandedCard.IsDisposed || expandedCard.ConfigurationContent == null) return;
            refreshingConfiguration = true;
            try
            {
                if (ConfigurationRefresher != null)
                    ConfigurationRefresher(expandedCard.ConfigurationContent, expandedCard.Item);
            }
            finally { refreshingConfiguration = false; }
            PerformLayout();
        }

        /// <summary>
        /// Acts only on a visible tile, which it selects first. With a presenter, the item and the
        /// tile's button go to it and nothing expands. With a factory, the expanded tile collapses
        /// when clicked again. Any other tile collapses the current one and expands with new
        /// content, unless the factory returns null.
        /// </summary>
        private void ToggleConfiguration(GameLibraryTile card)
        {
            if ((configurationPresenter == null && configurationFactory == null) || card == null || card.IsDisposed) return;
            int index = cards.IndexOf(card);
            if (index < 0 || !visibleIndices.Contains(index)) return;
            SelectIndex(index, false);
            if (configurationPresenter != null)
            {
                configurationPresenter(card.Item, card.ConfigurationButton);
                return;
            }
            // Taken before collapsing another tile, which can move this one.
            int oldTop = card.Top;
            if (object.ReferenceEquals(expandedCard, card)) { CollapseConfiguration(); return; }
            CollapseConfiguration();
            Control content = configurationFactory(card.Item);
            if (content == null) return;
            expandedCard = card;
            card.SetConfigurationContent(content);
            RefreshConfiguration();
            PerformLayout();
            // card.Top is relative to the scrolled view, so subtracting the negative
            // AutoScrollPosition.Y gives the tile's position in the content. Scrolling to that
            // minus oldTop puts the tile back at its old screen offset. Example: Top 40 at scroll
            // 300 gives desired 340; with oldTop 100 the scroll becomes 240.
            int desired = card.Top - AutoScrollPosition.Y;
            AutoScrollPosition = new Point(0, Math.Max(0, desired - oldTop));
        }

        /// <summary>
        /// Clears the reference first, then removes the content from the old tile if that tile
        /// still exists; layout is left to the caller during layout, item updates or filtering.
        /// </summary>
        private void CollapseConfiguration()
        {
            if (expandedCard != null)
            {
                GameLibraryTile old = expandedCard; expandedCard = null;
                if (!old.IsDisposed) old.SetConfigurationContent(null);
                if (!arranging && !updatingItems && !applyingFilter) PerformLayout();
            }
        }

        /// <summary>
        /// Returns whether a tile was expanded, and puts focus back on its configuration button
        /// when it can take focus.
        /// </summary>
        internal bool CollapseExpandedConfiguration()
        {
            if (expandedCard == null) return false;
            GameLibraryTile old = expandedCard;
            CollapseConfiguration();

            if (!old.IsDisposed && old.ConfigurationButton.CanFocus)
                old.ConfigurationButton.Focus();
            return true;
        }

        /// <summary>
        /// Items without a profile never match. The predicate is checked first, then the text is
        /// searched, ignoring case, in the name, executable path and root; empty text matches every
        /// item that passes.
        /// </summary>
        private bool Matches(GameLibraryItem item)
        {
            if (item == null || item.Profile == null || (filter != null && !filter(item))) return false;
            if (filterText.Length == 0) return true;
            GameProfile p = item.Profile;
            return Contains(p.Name, filterText) || Contains(p.ExecutablePath, filterText) || Contains(p.Root, filterText);
        }
        private static bool Contains(string source, string value) { return !string.IsNullOrEmpty(source) && source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// Hides tiles that do not match, collapses an expanded tile that becomes hidden and clears
        /// a selection that becomes hidden. Without preserveScroll the view returns to the top.
        /// </summary>
        private void ApplyFilter(bool preserveScroll)
        {
            int scroll = preserveScroll ? -AutoScrollPosition.Y : 0;
            bool hiddenSelection = false;
            // applyingFilter blocks tile selection requests while visibility changes.
            SuspendLayout(); applyingFilter = true;
            try
            {
                visibleIndices.Clear();
                for (int i = 0; i < items.Count; i++)
                {
                    bool visible = Matches(items[i]);
                    cards[i].Visible = visible;
                    if (visible) visibleIndices.Add(i);
                    else
                    {
                        if (selectedIndex == i) hiddenSelection = true;
                        if (object.ReferenceEquals(expandedCard, cards[i])) CollapseConfiguration();
                    }
                }
                // Clears through SelectIndex so SelectedIndexChanged is raised, except during
                // SetItems.
                if (hiddenSelection) SelectIndex(-1, false);
            }
            finally { applyingFilter = false; ResumeLayout(true); }
            AutoScrollPosition = new Point(0, scroll);
            Invalidate();
        }

        /// <summary>
        /// Any index out of range or not visible becomes -1. With focus set, the chosen tile is
        /// scrolled into view and focused.
        /// </summary>
        private void SelectIndex(int value, bool focus)
        {
            if (value < -1 || value >= items.Count || (value >= 0 && !visibleIndices.Contains(value))) value = -1;
            bool changed = value != selectedIndex;
            selectedIndex = value;
            for (int i = 0; i < cards.Count; i++) cards[i].Selected = i == value;
            if (focus && value >= 0)
            {
                ScrollControlIntoView(cards[value]);
                cards[value].Focus();
            }
            if (changed && !updatingItems && SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Arrows move through visible positions, not item indices. Left and Right step by one, Up
        /// and Down by a row, PageUp and PageDown by the number of rows that fit in the client
        /// height. The result is clamped to the visible list, so Right on the last tile stays put.
        /// With no visible selection, movement starts at the first tile, except End.
        /// </summary>
        private void HandleCardKey(GameLibraryTile card, KeyEventArgs e)
        {
            int index = card == null ? selectedIndex : cards.IndexOf(card);
            int visiblePosition = visibleIndices.IndexOf(index);
            int target = visiblePosition;
            if (e.KeyCode == Keys.F2 && e.Modifiers == Keys.None)
            {
                if (index >= 0) ((PillButton)cards[index].ConfigurationButton).PerformClick();
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            if ((e.KeyCode == Keys.Apps && e.Modifiers == Keys.None)
                || (e.KeyCode == Keys.F10 && e.Modifiers == Keys.Shift))
            {
                if (index >= 0) cards[index].OpenMore();
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // Example at scale 1: client height 700 with card height 170 and gap 12 gives 700 /
            // 182 = 3 rows per page.
            int rowsPerPage = Math.Max(1, ClientSize.Height / Math.Max(1, Theme.S(preferredCardHeight + cardGap)));
            switch (e.KeyCode)
            {
                case Keys.Left: target--; break;
                case Keys.Right: target++; break;
                case Keys.Up: target -= columns; break;
                case Keys.Down: target += columns; break;
                case Keys.Home: target = 0; break;
                case Keys.End: target = visibleIndices.Count - 1; break;
                case Keys.PageUp: target -= columns * rowsPerPage; break;
                case Keys.PageDown: target += columns * rowsPerPage; break;
                case Keys.Enter: case Keys.Space:
                    // With nothing selected, Enter or Space picks the first visible tile and
                    // focuses it.
                    if (index < 0 && visibleIndices.Count > 0) index = visibleIndices[0];
                    SelectIndex(index, true); e.Handled = e.SuppressKeyPress = true; return;
                default: if (card != null) base.OnKeyDown(e); return;
            }
            e.Handled = e.SuppressKeyPress = true;
            if (visibleIndices.Count == 0) return;
            // Example: the selection is hidden or empty and Down is pressed, so target becomes 0,
            // the first visible tile.
            if (visiblePosition < 0 && e.KeyCode != Keys.End) target = 0;
            target = Math.Max(0, Math.Min(visibleIndices.Count - 1, target));
            SelectIndex(visibleIndices[target], true);
        }

        /// <summary>
        /// Arrow and paging keys are claimed as input keys so they reach OnKeyDown instead of
        /// moving focus between controls.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            if (IsNavigationKey(key)) return true;
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// Keys the grid handles as movement; Enter, Space and F2 are handled separately and are
        /// not in this list.
        /// </summary>
        internal static bool IsNavigationKey(Keys key)
        {
            switch (key)
            {
                case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down:
                case Keys.Home: case Keys.End: case Keys.PageUp: case Keys.PageDown:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Keys pressed on the panel itself start from the current selection.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            HandleCardKey(null, e);
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Fits as many columns as allow a minimum width of 238 scaled units, from 1 to 4, and
        /// cards share the remaining width equally. Each row is as tall as its tallest card, and
        /// the total sets AutoScrollMinSize so the scroll range matches. Cards are placed offset by
        /// AutoScrollPosition.Y, which is why scrolling re-runs layout.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            if (arranging) return; arranging = true;
            try
            {
                // A vertical scroll bar can reduce the width; a few passes settle the layout.
                int gap = Theme.S(cardGap), minWidth = Theme.S(238), minHeight = Theme.S(preferredCardHeight);
                for (int pass = 0; pass < 3; pass++)
                {
                    base.OnLayout(levent);
                    int width = Math.Max(1, ClientSize.Width - Padding.Horizontal);
                    // Example at scale 1 with gap 12: width 1000 gives 1012 / 250 = 4 columns,
                    // each (1000 - 36) / 4 = 241 wide; width 500 gives 2 columns of 244.
                    columns = Math.Max(1, Math.Min(4, (width + gap) / Math.Max(1, minWidth + gap)));
                    int cardWidth = Math.Max(1, (width - gap * (columns - 1)) / columns);
                    // Ceiling division: 5 visible cards in 2 columns give 3 rows.
                    int rows = (visibleIndices.Count + columns - 1) / columns;
                    int[] rowHeights = new int[rows];
                    int[] heights = new int[visibleIndices.Count];
                    for (int v = 0; v < visibleIndices.Count; v++)
                    {
                        int h = heights[v] = cards[visibleIndices[v]].HeightForWidth(cardWidth, minHeight);
                        int row = v / columns;
                        if (h > rowHeights[row]) rowHeights[row] = h;
                    }
                    int total = rows == 0 ? 0 : Padding.Vertical + (rows - 1) * gap;
                    foreach (int h in rowHeights) total += h;
                    if (AutoScrollMinSize.Height != total) AutoScrollMinSize = new Size(0, total);
                    int top = Padding.Top + AutoScrollPosition.Y;
                    int y = top;
                    for (int v = 0; v < visibleIndices.Count; v++)
                    {
                        int x = Padding.Left + (v % columns) * (cardWidth + gap);
                        // At the first card of each new row, move down by the previous row's
                        // height plus the gap.
                        if (v > 0 && v % columns == 0) y += rowHeights[v / columns - 1] + gap;
                        cards[visibleIndices[v]].SetBounds(x, y, cardWidth, heights[v]);
                    }
                    base.OnLayout(levent);
                    // Stops once a pass ends with the same width it measured and no horizontal
                    // scroll bar.
                    if (width == ClientSize.Width - Padding.Horizontal && !HorizontalScroll.Visible) break;
                }
            }
            finally { arranging = false; }
        }

        /// <summary>
        /// Card positions depend on the scroll offset, so each scroll re-runs layout.
        /// </summary>
        protected override void OnScroll(ScrollEventArgs se)
        {
            base.OnScroll(se);
            PerformLayout();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (Backdrop.AppliesTo(this))
                Backdrop.PaintOnCard(e.Graphics, this, e.ClipRectangle);
            else
                using (SolidBrush b = new SolidBrush(Theme.Bg)) e.Graphics.FillRectangle(b, e.ClipRectangle);
        }

        /// <summary>
        /// When no tile is visible, draws a centred icon and a message; the message depends on
        /// whether a text or predicate filter is set.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (visibleIndices.Count > 0) return;
            string message = filterText.Length > 0 || filter != null
                ? PerformancePolicy.Text("没有匹配的游戏", "No matching games")
                : PerformancePolicy.Text("添加游戏，开始守护", "Add a game to get started");
            Rectangle icon = new Rectangle(Math.Max(0, (ClientSize.Width - Theme.S(38)) / 2), Math.Max(Theme.S(24), ClientSize.Height / 2 - Theme.S(50)), Theme.S(38), Theme.S(38));
            Glyphs.Draw(e.Graphics, "gamepad", icon, Theme.Faint);
            TextRenderer.DrawText(e.Graphics, message, Theme.UI(10f, false), new Rectangle(Theme.S(12), icon.Bottom + Theme.S(15), Math.Max(1, ClientSize.Width - Theme.S(24)), Theme.S(28)), Theme.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// Drops the expanded reference and disposes the tooltip that all tiles share.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) { expandedCard = null; tips.Dispose(); }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Joins the executable path and root, tests case-insensitive substrings in a fixed order
        /// and returns the label of the first match, or Local when none match. A path holding two
        /// markers gets the earlier label.
        /// </summary>
        internal static string SourceOf(GameProfile profile)
        {
            if (profile == null) return "";
            string marker = (profile.ExecutablePath ?? "") + " " + (profile.Root ?? "");
            if (Contains(marker, "wegame")) return "WeGame";
            if (Contains(marker, "steamapps") || Contains(marker, "steam://")) return "Steam";
            if (Contains(marker, "epic games") || Contains(marker, "epicgames")) return "Epic";
            if (Contains(marker, "gog games") || Contains(marker, "gog galaxy")) return "GOG";
            if (Contains(marker, "xboxgames") || Contains(marker, "windowsapps")) return "Xbox";
            return "Local";
        }

        /// <summary>
        /// Replaces Local with a localised label; other labels pass through unchanged.
        /// </summary>
        internal static string PlatformName(GameProfile profile)
        {
            string s = SourceOf(profile);
            return s == "Local" ? PerformancePolicy.Text("本地游戏", "Local game") : s;
        }
    }
}
