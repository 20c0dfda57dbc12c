using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PaviseApp {
internal sealed class SessionForegroundTracker{
    internal const int SwitchOutConfirmScans = 2;

    private int misses;
    internal SessionForegroundState State { get; private set; }
    internal long SwitchedOutSinceTicks { get; private set; }
    internal int SwitchOuts { get; private set; }

    /// <summary>
    /// Returns true only when State changes. A scan with foregroundKnown false is ignored and keeps
    /// the miss count, so a switch-out needs SwitchOutConfirmScans known non-game scans with no
    /// game scan between them.
    /// </summary>
    internal bool Observe(bool gameForeground, bool foregroundKnown, long nowTicks){
        if(!foregroundKnown) return false;
        if(gameForeground){
            // Any game scan clears pending misses, so a single stray non-game scan never adds up
            // with a later one.
            misses = 0;
            if(State == SessionForegroundState.Game) return false;
            State = SessionForegroundState.Game;
            SwitchedOutSinceTicks = 0;
            return true;
        }
        // Once switched out, further non-game scans change nothing, so the switch time and the
        // count are not moved again.
        if(State == SessionForegroundState.SwitchedOut) return false;
        misses++;
        // With SwitchOutConfirmScans = 2, the first non-game scan only counts a miss and the
        // second one enters SwitchedOut.
        if(misses < SwitchOutConfirmScans) return false;
        State = SessionForegroundState.SwitchedOut;
        SwitchedOutSinceTicks = nowTicks;
        // Counts each entry into SwitchedOut. Reset leaves this total as it is.
        SwitchOuts++;
        return true;
    }

    /// <summary>
    /// A since-value of zero means no switch time is set. nowTicks below the switch time gives
    /// false. Example: switched out at 1000 with a debounce of 500 gives true from 1500 on.
    /// </summary>
    internal bool DebounceElapsed(long nowTicks, long debounceTicks){
        return State == SessionForegroundState.SwitchedOut
            && SwitchedOutSinceTicks > 0
            && nowTicks >= SwitchedOutSinceTicks
            && nowTicks - SwitchedOutSinceTicks >= debounceTicks;
    }

    /// <summary>
    /// Returns to Unknown. The next known scan decides the state again, and SwitchOuts is kept.
    /// </summary>
    internal void Reset(){
        misses = 0;
        State = SessionForegroundState.Unknown;
        SwitchedOutSinceTicks = 0;
    }
}

internal sealed class SettingsAppearanceEditorPanel : DBPanel{
    internal Rectangle BackgroundIconBounds, AccentIconBounds;
    internal SettingsAppearanceEditorPanel(){ Tag = "backdrop-card"; }
    protected override void OnPaintBackground(PaintEventArgs e){ DsPaint.CardBackground(e.Graphics, this, Theme.Card); }
    protected override void OnPaint(PaintEventArgs e){
        base.OnPaint(e);
        SettingsWorkspaceIcons.Draw(e.Graphics, BackgroundIconBounds, "appearance", Theme.Accent);
        SettingsWorkspaceIcons.Draw(e.Graphics, AccentIconBounds, "general", Theme.Accent);
    }
}

internal sealed class SettingsButton : PillButton{
    private readonly ToolTip tips = new ToolTip();
    /// <summary>
    /// The button has no text, so AccessibleName and the tooltip are what describe it.
    /// </summary>
    public SettingsButton(string name, string description) : base(""){
        AccessibleName = name;
        AccessibleDescription = description;
        tips.SetToolTip(this, description);
    }
    protected override void OnPaint(PaintEventArgs e){
        base.OnPaint(e);
        int glyph = Theme.S(16);
        // Centres the glyph. With a width of 32 and a glyph of 16, x is 8.
        Glyphs.Draw(e.Graphics,"gear", new Rectangle((Width-glyph)/2,(Height-glyph)/2,glyph,glyph),
            Enabled ? Col.Lerp(Theme.Dim, Theme.Fg, hover.Value) : Theme.Faint);
    }
    protected override void Dispose(bool disposing){
        // The ToolTip is owned by this button and is released with it.
        if(disposing){ tips.Dispose(); }
        base.Dispose(disposing);
    }
}

internal sealed class SettingsWorkspaceCategoryPanel : DBPanel{
    internal int DivisionX, DivisionBottom;
    internal SettingsWorkspaceCategoryPanel(){ Tag = "backdrop-card"; }
    protected override void OnPaintBackground(PaintEventArgs e){ DsPaint.CardBackground(e.Graphics, this, Theme.Card); }
    protected override void OnPaint(PaintEventArgs e){
        base.OnPaint(e);
        // The divider is drawn only after both DivisionX and DivisionBottom are set to positive
        // values.
        if(DivisionX <= 0 || DivisionBottom <= 0) return;
        // 0.62 of the way from the card colour toward the stroke colour gives a softer line than
        // Stroke alone.
        using(Pen division = new Pen(Col.Lerp(Theme.Card, Theme.Stroke, 0.62f))) e.Graphics.DrawLine(division, DivisionX, Theme.S(8), DivisionX, DivisionBottom);
    }
}

internal static class SettingsWorkspaceIcons{
    internal static void Draw(Graphics graphics, Rectangle bounds, string key, Color ink){
        // Empty bounds draw nothing, so unset icon rectangles on a panel are skipped.
        if(bounds.Width <= 0 || bounds.Height <= 0) return;
        // Transform and smoothing are changed below. The finally block restores them so the
        // caller's Graphics is unchanged even if drawing throws.
        System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
        try{
            graphics.TranslateTransform(bounds.Left, bounds.Top);
            // Icon paths use a 32x32 grid. For 16x16 bounds the scale is 0.5, so the 1.8 pen is
            // drawn about 0.9 px wide.
            graphics.ScaleTransform(bounds.Width / 32f, bounds.Height / 32f);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using(Pen pen = new Pen(ink, 1.8f)){
                pen.EndCap = pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                switch(key){
                    case "startup":
                        graphics.DrawArc(pen, 5, 5, 22, 22, -56, 292);
                        graphics.DrawLine(pen, 16, 2, 16, 15);
                        break;
                    case "hide":
                        graphics.DrawLines(pen, new[]{ new PointF(5,20), new PointF(5,28), new PointF(27,28), new PointF(27,20) });
                        graphics.DrawLine(pen, 16, 3, 16, 21);
                        graphics.DrawLines(pen, new[]{ new PointF(10,15), new PointF(16,21), new PointF(22,15) });
                        break;
                    case "clock":
                        graphics.DrawEllipse(pen, 3, 3, 26, 26);
                        graphics.DrawLine(pen, 16, 8, 16, 16);
                        graphics.DrawLine(pen, 16, 16, 22, 20);
                        break;
                    case "language":
                        graphics.DrawEllipse(pen, 3, 3, 26, 26);
                        graphics.DrawEllipse(pen, 10, 3, 12, 26);
                        graphics.DrawLine(pen, 3, 16, 29, 16);
                        graphics.DrawArc(pen, 4, 7, 24, 8, 0, 180);
                        graphics.DrawArc(pen, 4, 17, 24, 8, 180, 180);
                        break;
                    case "memory":
                        graphics.DrawRectangle(pen, 6, 8, 20, 16);
                        for(int x = 9; x <= 23; x += 5){ graphics.DrawLine(pen, x, 4, x, 8); graphics.DrawLine(pen, x, 24, x, 28); }
                        graphics.DrawLine(pen, 3, 12, 6, 12); graphics.DrawLine(pen, 3, 20, 6, 20);
                        graphics.DrawLine(pen, 26, 12, 29, 12); graphics.DrawLine(pen, 26, 20, 29, 20);
                        break;
                    case "maintenance":
                    case "repair":
                        graphics.DrawLines(pen, new[]{ new PointF(23,3), new PointF(18,8), new PointF(23,13), new PointF(29,7) });
                        graphics.DrawArc(pen, 16, 2, 14, 14, 28, 257);
                        graphics.DrawLine(pen, 18, 14, 5, 27);
                        graphics.DrawLine(pen, 21, 17, 8, 30);
                        graphics.DrawLine(pen, 5, 27, 8, 30);
                        break;
                    case "appearance":
                        graphics.DrawRectangle(pen, 3, 4, 26, 24);
                        graphics.DrawLine(pen, 3, 10, 29, 10);
                        graphics.DrawLine(pen, 7, 7, 9, 7);
                        break;
                    case "monitoring":
                        graphics.DrawLines(pen, new[]{ new PointF(4,3), new PointF(4,28), new PointF(29,28) });
                        graphics.DrawLine(pen, 10, 22, 10, 13);
                        graphics.DrawLine(pen, 17, 22, 17, 6);
                        graphics.DrawLine(pen, 24, 22, 24, 16);
                        break;
                    case "handheld":
                        graphics.DrawRectangle(pen, 3, 8, 26, 17);
                        graphics.DrawRectangle(pen, 10, 11, 12, 11);
                        graphics.DrawLine(pen, 6, 13, 6, 19); graphics.DrawLine(pen, 4, 16, 8, 16);
                        graphics.DrawEllipse(pen, 25, 13, 1, 1); graphics.DrawEllipse(pen, 25, 19, 1, 1);
                        break;
                    case "reset":
                        graphics.DrawArc(pen, 4, 4, 24, 24, 32, 294);
                        graphics.DrawLines(pen, new[]{ new PointF(28,4), new PointF(28,12), new PointF(20,12) });
                        break;
                    case "uninstall":
                        graphics.DrawRectangle(pen, 7, 9, 18, 20);
                        graphics.DrawLine(pen, 4, 9, 28, 9);
                        graphics.DrawLine(pen, 12, 4, 20, 4);
                        graphics.DrawLine(pen, 13, 14, 13, 24);
                        graphics.DrawLine(pen, 19, 14, 19, 24);
                        break;
                    case "shader":
                        graphics.DrawLines(pen, new[]{ new PointF(16,2), new PointF(29,10), new PointF(29,23), new PointF(16,31), new PointF(3,23), new PointF(3,10), new PointF(16,2) });
                        graphics.DrawLine(pen, 3, 10, 16, 18); graphics.DrawLine(pen, 29, 10, 16, 18); graphics.DrawLine(pen, 16, 18, 16, 31);
                        break;
                    case "logs":
                        graphics.DrawLines(pen, new[]{ new PointF(6,2), new PointF(22,2), new PointF(28,8), new PointF(28,30), new PointF(6,30), new PointF(6,2) });
                        graphics.DrawLine(pen, 11, 12, 23, 12); graphics.DrawLine(pen, 11, 18, 23, 18); graphics.DrawLine(pen, 11, 24, 20, 24);
                        break;
                    default:
                        // Unknown keys get the gear glyph. Its rectangle is in grid units, and the
                        // transform maps it to the bounds.
                        Glyphs.Draw(graphics, "gear", new Rectangle(1, 1, 30, 30), ink);
                        break;
                }
            }
        } finally {
            graphics.Restore(state);
        }
    }
}
}
