/*
 * Shows a dropdown's choices in a borderless, owner-drawn list that reads from and reports back to
 * its TechSelect owner. Each row paints the highlighted row with a hover fill and marks the
 * owner's committed choice with accent text and an optional badge. Click and Enter hand the
 * highlighted index to owner.SelectIndex, while Escape and Tab call owner.CloseDropDown and move
 * focus. Arrow and page keys move the highlight within range, typed characters run a timed prefix
 * search, and the wheel scrolls by the system lines-per-notch setting, carrying partial deltas
 * between events.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PaviseApp
{
    internal sealed class SelectScrollList : ListBox
    {
        /// <summary>
        /// Supplies the font, accessible name, committed index and badge text, and receives the
        /// commit, close and focus calls.
        /// </summary>
        private readonly TechSelect owner;
        private string prefix = "";
        /// <summary>
        /// Environment.TickCount of the last typed character, used to decide whether the next one
        /// extends prefix or starts a new search.
        /// </summary>
        private int prefixTick;
        /// <summary>
        /// Wheel delta not yet worth a full 120-unit notch; two events of 60 add up to one notch of
        /// scrolling.
        /// </summary>
        private int wheelRemainder;

        internal SelectScrollList(TechSelect owner, string[] choices, int width, int height)
        {
            this.owner = owner;
            BorderStyle = BorderStyle.None;
            // Keeps the exact height passed in rather than trimming it to whole rows.
            IntegralHeight = false;
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = Theme.S(34);
            BackColor = Theme.Card;
            ForeColor = Theme.Fg;
            Font = owner.Font;
            Size = new Size(width, height);
            Margin = Padding.Empty;
            ScrollAlwaysVisible = true;
            HorizontalScrollbar = false;
            AccessibleName = owner.AccessibleName;
            AccessibleRole = AccessibleRole.List;
            Items.AddRange(choices);
            // The highlight starts on the owner's current choice; -1 leaves nothing highlighted.
            SelectedIndex = owner.SelectedIndex;
            Click += delegate
            {
                if (SelectedIndex >= 0) owner.SelectIndex(SelectedIndex);
            };
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Skips draw requests with no valid row, such as index -1 on an empty list.
            if (e.Index < 0 || e.Index >= Items.Count) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush b = new SolidBrush(selected ? Theme.CardHover : Theme.Card)) e.Graphics.FillRectangle(b, e.Bounds);
            Rectangle text = Rectangle.Inflate(e.Bounds, -Theme.S(10), 0);
            // The owner's committed choice, which can differ from the highlighted row while the
            // user browses.
            bool current = e.Index == owner.SelectedIndex;
            string badge = current ? owner.CurrentBadge : "";
            // Reserves the badge's measured width plus padding at the right; rows without a badge
            // give the text the full width.
            int badgeWidth = string.IsNullOrEmpty(badge) ? 0 : TextRenderer.MeasureText(badge, Font).Width + Theme.S(16);
            // Kept at least 1 so a badge wider than the row cannot leave a zero or negative text
            // width.
            text.Width = Math.Max(1, text.Width - badgeWidth);
            TextRenderer.DrawText(e.Graphics, Items[e.Index].ToString(), Font, text, current ? Theme.Accent : Theme.Fg, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (badgeWidth > 0) TextRenderer.DrawText(e.Graphics, badge, Font, new Rectangle(text.Right, e.Bounds.Top, badgeWidth, e.Bounds.Height), Theme.Accent, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
            if (selected && Focused) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(e.Bounds, -2, -2), Theme.Dim, Theme.CardHover);
        }

        /// <summary>
        /// Claims the navigation keys as input so they reach this control's key handling instead of
        /// being used by the form to move focus.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up: case Keys.Down: case Keys.Home: case Keys.End: case Keys.PageUp: case Keys.PageDown: return true;
                default: return base.IsInputKey(keyData);
            }
        }

        /// <summary>
        /// Shared by ProcessCmdKey and OnKeyDown, and returns true when the key was consumed. Tab
        /// moves focus on from the owner, backwards when Shift is held, wrapping at the ends.
        /// </summary>
        private bool Navigate(Keys keys)
        {
            Keys code = keys & Keys.KeyCode;
            if (code == Keys.Enter) { if (SelectedIndex >= 0) owner.SelectIndex(SelectedIndex); return true; }
            if (code == Keys.Escape) { owner.CloseDropDown(); owner.Focus(); return true; }
            if (code == Keys.Tab)
            {
                owner.CloseDropDown();
                Form form = owner.FindForm();
                if (form != null) form.SelectNextControl(owner, (keys & Keys.Shift) == 0, true, true, true);
                return true;
            }
            // With nothing highlighted, moves are counted from row 0.
            int index = Math.Max(0, SelectedIndex);
            // One page is the visible rows minus one, kept at least 1: a 300-pixel client with
            // 30-pixel rows shows 10 rows and pages by 9.
            int page = Math.Max(1, ClientSize.Height / ItemHeight - 1);
            switch (code)
            {
                case Keys.Up: index--; break;
                case Keys.Down: index++; break;
                case Keys.Home: index = 0; break;
                case Keys.End: index = Items.Count - 1; break;
                case Keys.PageUp: index -= page; break;
                case Keys.PageDown: index += page; break;
                default: return false;
            }
            // Clamps into range, e.g. PageDown from row 95 with 9 per page on 100 rows stops at
            // 99; on an empty list the key is still reported as handled.
            if (Items.Count > 0) SelectedIndex = Math.Max(0, Math.Min(Items.Count - 1, index));
            return true;
        }

        protected override bool ProcessCmdKey(ref Message message, Keys keyData)
        {
            return Navigate(keyData) || base.ProcessCmdKey(ref message, keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // SuppressKeyPress stops a KeyPress from following a key that Navigate already
            // consumed.
            if (Navigate(e.KeyData)) { e.Handled = e.SuppressKeyPress = true; return; }
            base.OnKeyDown(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar))
            {
                int tick = Environment.TickCount;
                // The unsigned difference stays correct when TickCount wraps; typing "b" 400 ms
                // after "a" searches "ab", but 1.5 s later searches just "b".
                prefix = unchecked((uint)(tick - prefixTick)) <= 1000 ? prefix + e.KeyChar : e.KeyChar.ToString();
                prefixTick = tick;
                int found = FindString(prefix);
                // On a miss, restarts with the single character and searches after the current
                // row, so pressing the same letter again steps to the next match.
                if (found < 0) { prefix = e.KeyChar.ToString(); found = FindString(prefix, SelectedIndex); }
                if (found >= 0) SelectedIndex = found;
                // Printable keys are consumed even without a match, so the base list box runs no
                // search of its own.
                e.Handled = true;
            }
            else base.OnKeyPress(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            int rowsPerPage = Math.Max(1, ClientSize.Height / ItemHeight);
            int configured = SystemInformation.MouseWheelScrollLines;
            // A negative system value means scroll a whole page per notch; zero turns wheel
            // scrolling off.
            int rows = configured < 0 ? rowsPerPage : Math.Max(0, configured);
            wheelRemainder += e.Delta;
            // Division truncates toward zero and the remainder keeps its sign: a delta of 180
            // gives one notch and leaves 60.
            int detents = wheelRemainder / 120;
            wheelRemainder %= 120;
            int movement = Math.Abs(detents) * rows;
            // A negative delta moves down. TopIndex stays between 0 and Count minus the visible
            // rows; with 3 lines per notch, one notch down from top row 5 gives 8.
            if (movement > 0) TopIndex = Math.Max(0, Math.Min(Math.Max(0, Items.Count - rowsPerPage), TopIndex + (detents < 0 ? movement : -movement)));
            HandledMouseEventArgs handled = e as HandledMouseEventArgs;
            // Marks the event handled where the args allow it, so it is not passed on further.
            if (handled != null) handled.Handled = true;
        }
    }
}
