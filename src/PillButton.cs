/*
 * Base button with a cut-corner face, used by the card buttons. Activation keys reach OnKeyDown,
 * which clicks through PerformClick. PerformClick fires only while CanInteract holds. OnPaint
 * draws the background, face, busy overlay, centered text and an optional focus cue, styling each
 * by Kind and the current state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp
{
    class PillButton : FxControl
    {
        /// <summary>
        /// Selects the face style and ink. Primary also makes the label bold.
        /// </summary>
        public BtnKind Kind;

        public PillButton(string text)
        {
            Text = text;
            Height = Theme.S(34);
            Font = DsType.Font(DsText.Body);
            ForeColor = Theme.Fg;
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
        }

        public PillButton(string text, BtnKind kind) : this(text) { Kind = kind; }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        public void PerformClick()
        {
            if (CanInteract) OnClick(EventArgs.Empty);
        }
        /// <summary>
        /// Claiming activation keys as input keys keeps them from being used for dialog navigation,
        /// so they arrive in OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if (DsKeys.IsActivation(keyData)) return true;
            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (DsKeys.IsPlainActivation(e) && CanInteract)
            {
                // Suppressing the key press stops a following KeyPress from acting on the same
                // key.
                e.SuppressKeyPress = true;
                PerformClick();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            FillBg(g);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            DsState st = State;
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            // Example: a height of 34 at scale 1 gives max(6, 8) = 8, so the corner cut grows with
            // taller buttons.
            int cut = Math.Max(Theme.S(6), Height / 4);
            using (GraphicsPath path = Theme.TechPath(rect, cut))
            {
                DsPaint.ButtonFace(g, path, rect, cut, Size, Kind, st, EffBg);
                PaintBusy(g, rect, path);
            }
            // Text is centered on one line and ends with an ellipsis when it is too wide.
            TextRenderer.DrawText(g, Text,
                Kind == BtnKind.Primary ? DsType.Font(DsText.Body, true) : Font,
                ClientRectangle, DsPaint.ButtonInk(Kind, st),
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            if (WantsFocusCue)
                DsFocus.Draw(g, DsFocus.Inset(ClientRectangle, 5),
                    Kind == BtnKind.Primary ? Theme.OnAccent : Theme.Fg, EffBg);
        }
    }
}
