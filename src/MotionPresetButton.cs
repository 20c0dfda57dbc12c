using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// One mode animation in the appearance grid: a still of the motion in the edited mode's accent
/// and its name. Selected frames it in the accent, Applied marks the saved choice; a click, Enter
/// or Space calls Picked with MotionId.
/// </summary>
internal sealed class MotionPresetButton : FxControl {
    private static readonly CoreMotionScene scene = new CoreMotionScene();
    private PerformancePreset mode = PerformancePreset.Standard;

    internal readonly int MotionId;
    internal Action<int> Picked;
    internal bool Selected;
    internal bool Applied;

    internal MotionPresetButton(int motionId) {
        MotionId = motionId;
        Text = CoreMotionCatalog.Name(motionId);
        AccessibleName = Text;
        AccessibleDescription = CoreMotionCatalog.Description(motionId);
        AccessibleRole = AccessibleRole.RadioButton;
        TabStop = true;
        ClickOnActivationKeys = true;
        Cursor = Cursors.Hand;
        Size = new Size(Theme.S(120), Theme.S(86));
    }

    internal void SetMode(PerformancePreset value) {
        if (mode == value) return;
        mode = value;
        Invalidate();
    }

    protected override void OnClick(EventArgs e) {
        base.OnClick(e);
        if (CanInteract && Picked != null) Picked(MotionId);
    }

    protected override AccessibleObject CreateAccessibilityInstance() { return new PresetAccessibleObject(this); }

    private sealed class PresetAccessibleObject : FxAccessibleObject {
        private readonly MotionPresetButton owner;
        internal PresetAccessibleObject(MotionPresetButton button) : base(button) { owner = button; }
        public override AccessibleStates State { get { return base.State | (owner.Selected ? AccessibleStates.Checked : 0); } }
        public override string DefaultAction { get { return DsLabels.Pick("选用", "Select"); } }
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        FillBg(g);
        if (Width < Theme.S(24) || Height < Theme.S(24)) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color accent = Theme.AccentFor((int)mode);
        float h = State.HoverIfEnabled;
        var frame = new Rectangle(0, 0, Width - 1, Height - 1);
        using (GraphicsPath path = Theme.TechPath(frame, Theme.S(8))) {
            Color fill = Col.Lerp(Theme.Inset, Theme.CardHover, h);
            if (Selected) fill = Col.Lerp(fill, accent, .10f);
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            int label = Theme.S(24);
            var stage = new Rectangle(Theme.S(6), Theme.S(6), Width - Theme.S(12), Math.Max(1, Height - label - Theme.S(8)));
            GraphicsState state = g.Save();
            try {
                g.SetClip(stage);
                if (CoreMotionCatalog.IsNative(MotionId)) {
                    // The three native motifs are the core's own; the tile shows their ring mark.
                    int d = Math.Min(stage.Width, stage.Height) - Theme.S(8);
                    var ring = new Rectangle(stage.Left + (stage.Width - d) / 2, stage.Top + (stage.Height - d) / 2, d, d);
                    using (var pen = new Pen(accent, DsSpace.Line(2))) g.DrawEllipse(pen, ring);
                    using (var pen = new Pen(Col.Alpha(accent, 110), DsSpace.Line(1))) g.DrawEllipse(pen, Rectangle.Inflate(ring, -d / 5, -d / 5));
                } else scene.Draw(g, stage, MotionId, 1.2, accent, Theme.LightMode);
            } finally { g.Restore(state); }
            TextRenderer.DrawText(g, Text, DsType.Font(DsText.Label, Selected), new Rectangle(Theme.S(8), Height - label - Theme.S(2), Width - Theme.S(16), label),
                !Enabled ? Theme.Faint : Selected ? Theme.Fg : Theme.Dim,
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            using (var pen = new Pen(Selected ? accent : Col.Lerp(Theme.Stroke, Theme.StrokeHi, h), Selected ? DsSpace.Line(2) : 1f)) g.DrawPath(pen, path);
        }
        if (Applied) {
            int d = Theme.S(8);
            using (var b = new SolidBrush(accent)) g.FillEllipse(b, Width - Theme.S(14), Theme.S(8), d, d);
        }
        if (!Enabled) DsPaint.Veil(g, ClientRectangle, Col.Alpha(EffBg, DsAlpha.VeilTier));
        if (WantsFocusCue) DsFocus.Draw(g, DsFocus.Inset(frame, 4), Theme.Fg, EffBg);
    }
}
}
