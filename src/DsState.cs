namespace PaviseApp {
/* The visual state of a control. Busy marks an operation in flight, so the
   control is not interactive; Focused sits on top rather than replacing the rest. */
internal struct DsState {
    public bool Enabled;
    public bool Busy;
    public bool Focused;
    public float Hover;
    public float Press;

    /// <summary>
    /// Busy makes a control non-interactive even while Enabled.
    /// </summary>
    public bool Interactive { get { return Enabled && !Busy; } }
    /// <summary>
    /// A disabled control reports zero hover, so it never shows a hover highlight.
    /// </summary>
    public float HoverIfEnabled { get { return Enabled ? Hover : 0f; } }
}
}
