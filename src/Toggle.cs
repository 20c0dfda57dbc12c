/*
 * Draws an on/off switch whose state flips through OnClick, reached by mouse, activation keys or
 * the accessibility default action, all gated by CanInteract. Setting Checked starts colorBlend
 * toward 1 or 0, wakes the UI clock, notifies accessibility clients and raises CheckedChanged.
 * SetSilently instead jumps straight to the resting state without an event. StepAll advances the
 * blend on each tick, and OnPaint reads its value to pick one of four looks: OverviewGuard,
 * Compact, PerformanceConsole or the default track with knob and optional label.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace PaviseApp
{
// ==============================================================================
// Toggle. Owner-drawn on/off switch with an animated colour blend between the
// off and on track colours.
// ==============================================================================
internal class Toggle : FxControl
{
    /// <summary>
    /// The logical state. colorBlend only carries its visual progress between 0 and 1.
    /// </summary>
    private bool isOn;
    private Motion colorBlend;
    /// <summary>
    /// These flags pick the paint style. OverviewGuard wins over Compact, which wins over
    /// PerformanceConsole.
    /// </summary>
    internal bool PerformanceConsole;
    internal bool OverviewGuard;

    internal bool Compact
    {
        get { return compact; }
        set { if (compact != value) { compact = value; Invalidate(); } }
    }
    private bool compact;

    /// <summary>
    /// The field, animation target, repaint and accessibility notice are all updated before
    /// CheckedChanged fires, so handlers see a consistent control. Assigning the current value does
    /// nothing.
    /// </summary>
    public bool Checked
    {
        get { return isOn; }
        set
        {
            if (isOn == value) return;
            isOn = value;
            colorBlend.To(value ? 1f : 0f);
            UiClock.Wake(48);
            Invalidate();
            NotifyStateChange();
            var h = CheckedChanged;
            if (h != null) h(this, EventArgs.Empty);
        }
    }
    public event EventHandler CheckedChanged;

    public Toggle()
    {
        Size = new Size(Theme.S(46), Theme.S(30));
        ForeColor = Theme.Fg;
        Font = DsType.Font(DsText.Title);
        colorBlend.Speed = 0.32f;
        TabStop = true;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    /// <summary>
    /// Only the compact look has a fixed preferred size. Other looks defer to the base size.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        return Compact ? new Size(Theme.S(44), Theme.S(24)) : base.GetPreferredSize(proposedSize);
    }

    // Quiet sync for polled state: jumps to the resting state without raising
    // CheckedChanged.
    public void SetSilently(bool v)
    {
        float target = v ? 1f : 0f;
        // Returns early only when the state and both the blend's value and target already match. A
        // half-finished animation is therefore snapped to its end.
        if (isOn == v && colorBlend.Value == target && colorBlend.Target == target) return;
        isOn = v;
        colorBlend.Set(target);
        Invalidate();
        NotifyStateChange();
    }

    // Keyboard and accessibility default actions both end here, reusing the
    // same click path as the mouse. A disabled control ignores them.
    public void PerformClick()
    {
        if (CanInteract) OnClick(EventArgs.Empty);
    }

    private void NotifyStateChange()
    {
        if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
    }

    /// <summary>
    /// Both steps are evaluated before combining, so colorBlend still advances when the base
    /// already reports work. A short-circuit || would skip it.
    /// </summary>
    protected override bool StepAll()
    {
        var s = base.StepAll();
        var c = colorBlend.Step();
        return s || c;
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        // The base click handling runs first. The state flips only when interaction is allowed.
        if (CanInteract) Checked = !isOn;
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Claiming activation keys as input keys lets them reach OnKeyDown instead of being
        // consumed as dialog keys.
        if (DsKeys.IsActivation(keyData)) return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (DsKeys.IsPlainActivation(e) && CanInteract)
        {
            // Marking the key handled and suppressing its key press stops any further handling of
            // it.
            e.Handled = true;
            e.SuppressKeyPress = true;
            PerformClick();
        }
    }

    protected override AccessibleObject CreateAccessibilityInstance()
    {
        return new ToggleAccessibleObject(this);
    }

    private sealed class ToggleAccessibleObject : FxAccessibleObject
    {
        private readonly Toggle owner;

        public override AccessibleStates State
        {
            // The Checked flag is added only while the logical state is on, regardless of how far
            // the colour blend has run.
            get { AccessibleStates state = base.State; if (owner.isOn) state |= AccessibleStates.Checked; return state; }
        }

        public override string DefaultAction
        {
            get { return DsLabels.Pick("切换", "Toggle"); }
        }

        internal ToggleAccessibleObject(Toggle toggle) : base(toggle)
        {
            owner = toggle;
        }

        public override void DoDefaultAction()
        {
            owner.PerformClick();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // This style delegates all drawing to OverviewGuardSwitch and uses its frame bounds as the
        // busy-overlay outline. It adds the disabled veil and the inset focus cue itself.
        if (OverviewGuard)
        {
            FillBg(e.Graphics);
            OverviewGuardSwitch.Paint(e.Graphics, this, colorBlend.Value, hover.Value);
            using (var frame = Theme.TechPath(OverviewGuardSwitch.FrameBounds(this), Theme.S(6)))
                PaintBusy(e.Graphics, ClientRectangle, frame);
            if (!Enabled) DsPaint.Veil(e.Graphics, ClientRectangle, Col.Alpha(Theme.Card, 105));
            if (WantsFocusCue) DsFocus.Draw(e.Graphics,
                Rectangle.Inflate(ClientRectangle, -Theme.S(3), -Theme.S(3)), Theme.Fg, EffBg);
            return;
        }
        if (Compact) { PaintCompact(e.Graphics); return; }
        // This style draws no disabled veil here. The busy overlay covers the whole client area
        // with no outline path.
        if (PerformanceConsole)
        {
            PerformanceConsoleToggle.Paint(e.Graphics, this, colorBlend.Value, hover.Value);
            PaintBusy(e.Graphics, ClientRectangle, null);
            if (WantsFocusCue) DsFocus.Draw(e.Graphics,
                Rectangle.Inflate(ClientRectangle, -Theme.S(3), -Theme.S(3)), Theme.Fg, EffBg);
            return;
        }

        var g = e.Graphics;
        FillBg(g);
        if (Width < 2 || Height < 2) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;

    var trackH = Theme.S(22);
    var trackW = Theme.S(44);
    var pad = Theme.S(3);
    // The track never exceeds the control height. The knob below shrinks with it and may reach
    // zero on very short controls, which the knob > 0 check skips.
    if (trackH > Height) trackH = Height;
    // Without text the track stretches across the control width.
    var tw = string.IsNullOrEmpty(Text) ? Math.Max(Theme.S(20), Width - 1) : trackW;
    var knob = trackH - pad * 2;
    var track = new Rectangle(0, (Height - trackH) / 2, tw, trackH);

    var t = colorBlend.Value;
    using (var path = Theme.Rounded(track, trackH / 2))
    {
        using (var off = new SolidBrush(Theme.TrackOff))
            g.FillPath(off, path);
        // The accent gradient's alpha scales with the blend, so t = 0.5 gives alpha 127. Below
        // 0.01 only the off colour and a plain border are drawn.
        if (t > 0.01f)
        {
            using (var gb = new LinearGradientBrush(DsPaint.GradientRect(track),
                Col.Alpha(Theme.Accent, (int)(255 * t)), Col.Alpha(Theme.Accent2, (int)(255 * t)),
                LinearGradientMode.Horizontal))
                g.FillPath(gb, path);
        }
        else using (var borderPen = new Pen(Theme.Stroke))
            g.DrawPath(borderPen, path);
        if (hover.Value > 0.01f) using (var hb = new SolidBrush(Col.Alpha(Color.White, (int)(16 * hover.Value)))) g.FillPath(hb, path);
    }
    if (knob > 0)
    {
        // The knob position follows isOn, not the blend, so the knob jumps at once while the
        // colour fades.
        int kx = isOn ? track.Right - pad - knob : track.X + pad;
        int ky = track.Y + pad;
        using (var sh = new SolidBrush(Col.Alpha(Color.Black, 70))) g.FillEllipse(sh, kx, ky + Theme.S(1), knob, knob);
        using (var kb = new SolidBrush(isOn ? DsPalette.KnobOn : DsPalette.KnobOff)) g.FillEllipse(kb, kx, ky, knob, knob);
    }
    if (!string.IsNullOrEmpty(Text))
    {
        // The label starts S(12) past the track and is ellipsized if it does not fit.
        int lx = tw + Theme.S(12);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(lx, 0, Width - lx, Height),
            ForeColor,
            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
    }
    // The busy indicator covers only the leading track column, not the label.
    PaintBusy(g, new Rectangle(0, 0, tw, Height), null);
    if (!Enabled) DsPaint.Veil(g, ClientRectangle, Col.Alpha(Theme.Card, 105));
    // The focus ring is drawn just outside the track and clipped to the client area, so it stays
    // visible at the edges.
    if (WantsFocusCue) { var o = Theme.S(2); DsFocus.Draw(g, Rectangle.Intersect(Rectangle.Inflate(track, o, o), ClientRectangle), Theme.Fg, EffBg); }
    }

    /// <summary>
    /// Unlike the default look, the thumb slides with the blend. It moves by travel × t, so a
    /// travel of 20 at t = 0.5 puts it 10 pixels from its start. The fill reaches at most 92%
    /// accent when enabled and 45% when disabled.
    /// </summary>
    private void PaintCompact(Graphics g)
    {
        FillBg(g); if (Width < 2 || Height < 2) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var trackW = Math.Min(Theme.S(44), Width - 2);
        var trackH = Math.Min(Theme.S(22), Height - 2);
        var track = new Rectangle((Width - trackW) / 2, (Height - trackH) / 2, trackW, trackH);
        var t = colorBlend.Value;

        var fill = Col.Lerp(Theme.TrackOff, Theme.Accent, t * (Enabled ? .92f : .45f));
        fill = Col.Lerp(fill, Theme.CardHover, hover.Value * .10f);
        using (var path = Theme.TechPath(track, Theme.S(6)))
        {
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            using (var p = new Pen(Enabled ? Col.Lerp(Theme.StrokeHi, Theme.Accent, t) : Theme.Stroke)) g.DrawPath(p, path);

            int inset = Theme.S(3), diameter = trackH - inset * 2;
            if (diameter > 0)
            {
                int travel = Math.Max(0, trackW - inset * 2 - diameter);
                var thumb = new Rectangle(track.Left + inset + (int)Math.Round(travel * t), track.Top + inset, diameter, diameter);
                using (var thumbPath = Theme.TechPath(thumb, Theme.S(3)))
                using (var b = new SolidBrush(!Enabled ? Theme.Faint : isOn ? DsPalette.KnobOn : DsPalette.KnobOff)) g.FillPath(b, thumbPath);
            }
            PaintBusy(g, track, path);
        }
        if (!Enabled) DsPaint.Veil(g, ClientRectangle, Col.Alpha(Theme.Card, 80));
        if (WantsFocusCue) DsFocus.Draw(g, Rectangle.Intersect(Rectangle.Inflate(track, Theme.S(1), Theme.S(1)), ClientRectangle), Theme.Fg, EffBg);
    }
}
}
