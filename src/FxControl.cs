using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// Base of the drawn controls: double-buffered painting, hover and press motions stepped by
/// UiClock, the busy state with its sweeping rail, the surface colour and the focus-cue rule.
/// </summary>
internal class FxControl : Control, IBusyInteractive {
    protected Motion hover;
    protected Motion press;
    private float busyPhase;
    private bool busy;
    private bool listening;
    private Color bg = Color.Empty;

    public event EventHandler BusyChanged;

    public FxControl() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        hover.Speed = 0.24f;
        press.Speed = 0.4f;
    }

    /// <summary>An operation is in flight: the control shows the busy rail and takes no input.</summary>
    public bool Busy {
        get { return busy; }
        set {
            if (busy == value) return;
            busy = value;
            busyPhase = 0f;
            if (value) { press.Set(0f); UiClock.Wake(2); }
            Invalidate();
            if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            EventHandler handler = BusyChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }

    public bool CanInteract { get { return DsInteraction.CanActivate(this, busy); } }

    /// <summary>The surface behind the control; empty means the parent's.</summary>
    public Color Bg {
        get { return bg; }
        set { if (bg == value) return; bg = value; Invalidate(); }
    }

    protected Color EffBg {
        get {
            if (!bg.IsEmpty) return bg;
            Control parent = Parent;
            RoundPanel panel = parent as RoundPanel;
            if (panel != null) return panel.Fill;
            return parent != null && parent.BackColor.A == 255 ? parent.BackColor : Theme.Card;
        }
    }

    internal DsState State {
        get {
            return new DsState { Enabled = Enabled, Busy = busy, Focused = Focused, Hover = hover.Value, Press = press.Value };
        }
    }

    protected bool WantsFocusCue { get { return DsFocus.Wants(Focused, ShowFocusCues, CanInteract); } }

    protected void FillBg(Graphics g) { DsPaint.FillBackground(g, this, EffBg); }

    /// <summary>The busy rail along the bottom of <paramref name="bounds"/>, clipped to <paramref name="clip"/>; nothing while idle.</summary>
    protected void PaintBusy(Graphics g, Rectangle bounds, GraphicsPath clip = null) {
        if (!busy) return;
        GraphicsState saved = g.Save();
        try {
            if (clip != null) g.SetClip(clip, CombineMode.Intersect);
            DsPaint.BusyRail(g, bounds, busyPhase, Theme.Accent);
        } finally { g.Restore(saved); }
    }

    /// <summary>Steps every motion of the control once; true while any still moves.</summary>
    protected virtual bool StepAll() {
        bool h = hover.Step();
        bool p = press.Step();
        if (busy) {
            busyPhase += 0.02f;
            if (busyPhase > 1f) busyPhase -= 1f;
        }
        return h || p || busy;
    }

    private void OnFrame(object sender, EventArgs e) {
        if (IsDisposed || !Visible) return;
        if (StepAll()) Invalidate();
        // The busy sweep runs for as long as the operation does.
        if (busy) UiClock.Wake(2);
    }

    private void Animate() { UiClock.Wake(48); Invalidate(); }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        if (!listening) { UiClock.Frame += OnFrame; listening = true; }
        if (busy) UiClock.Wake(2);
    }
    protected override void OnHandleDestroyed(EventArgs e) {
        if (listening) { UiClock.Frame -= OnFrame; listening = false; }
        base.OnHandleDestroyed(e);
    }
    protected override void OnVisibleChanged(EventArgs e) {
        base.OnVisibleChanged(e);
        if (!Visible) { hover.Set(0f); press.Set(0f); }
        else if (busy) UiClock.Wake(2);
    }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover.To(1f); Animate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover.To(0f); press.To(0f); Animate(); }
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left && CanInteract) { press.To(1f); Animate(); }
    }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); press.To(0f); Animate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }

    /// <summary>Enter and Space (claimed as input keys) click the control when it can take input.</summary>
    protected bool ClickOnActivationKeys;
    protected override bool IsInputKey(Keys keyData) { return ClickOnActivationKeys && DsKeys.IsActivation(keyData) || base.IsInputKey(keyData); }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (ClickOnActivationKeys && DsKeys.IsPlainActivation(e) && CanInteract) { e.SuppressKeyPress = true; OnClick(EventArgs.Empty); }
    }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override AccessibleObject CreateAccessibilityInstance() { return new FxAccessibleObject(this); }

    /// <summary>The accessibility default action: a click, when the control can take one.</summary>
    internal void AccessibleActivate() { if (CanInteract) OnClick(EventArgs.Empty); }

    protected override void Dispose(bool disposing) {
        if (disposing && listening) { UiClock.Frame -= OnFrame; listening = false; }
        base.Dispose(disposing);
    }

    /// <summary>Reports a busy or disabled control as unavailable; the default action clicks.</summary>
    internal class FxAccessibleObject : Control.ControlAccessibleObject {
        public FxAccessibleObject(Control owner) : base(owner) { }

        public override AccessibleStates State {
            get {
                AccessibleStates states = base.State;
                IBusyInteractive aware = Owner as IBusyInteractive;
                if (aware != null && aware.Busy) states |= AccessibleStates.Busy;
                if (!DsInteraction.CanActivate(Owner)) states |= AccessibleStates.Unavailable;
                return states;
            }
        }

        public override string DefaultAction { get { return DsLabels.Pick("按下", "Press"); } }

        public override void DoDefaultAction() {
            FxControl fx = Owner as FxControl;
            if (fx != null) fx.AccessibleActivate(); else base.DoDefaultAction();
        }
    }
}
}
