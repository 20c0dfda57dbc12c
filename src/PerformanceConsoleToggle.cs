using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>The performance cards' console look of Toggle: an OFF | ON plate whose lit half follows the value.</summary>
internal static class PerformanceConsoleToggle {
    /// <summary>Paints the whole control, background included; <paramref name="on"/> and <paramref name="hover"/> run 0..1.</summary>
    internal static void Paint(Graphics g, Control control, float on, float hover) {
        FxControl fx = control as FxControl;
        DsPaint.FillBackground(g, control, fx != null && !fx.Bg.IsEmpty ? fx.Bg : Theme.Card);
        if (control.Width < 8 || control.Height < 8) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var frame = new Rectangle(0, 0, control.Width - 1, control.Height - 1);
        bool enabled = control.Enabled;
        using (GraphicsPath path = Theme.TechPath(frame, Theme.S(8))) {
            using (var b = new SolidBrush(Col.Lerp(Theme.Inset, Theme.CardHover, hover * .4f))) g.FillPath(b, path);
            int half = frame.Width / 2;
            // The lit half slides from the left (off) to the right (on).
            var lit = new Rectangle(frame.Left + (int)Math.Round(half * on), frame.Top, frame.Width - half, frame.Height);
            GraphicsState state = g.Save();
            g.SetClip(path, CombineMode.Intersect);
            Color litColor = on > .5f ? (enabled ? Theme.Accent : Col.Lerp(Theme.Inset, Theme.Accent, .35f)) : Theme.TrackOff;
            using (var b = new SolidBrush(Col.Lerp(Theme.TrackOff, litColor, Math.Abs(on - .5f) * 2f))) g.FillRectangle(b, lit);
            g.Restore(state);
            using (var p = new Pen(enabled ? Col.Lerp(Theme.StrokeHi, Theme.Accent, on) : Theme.Stroke)) g.DrawPath(p, path);
            Font font = DsType.Font(DsText.Tag, true);
            const TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            TextRenderer.DrawText(g, DsLabels.Pick("关", "OFF"), font, new Rectangle(frame.Left, frame.Top, half, frame.Height),
                on < .5f ? Theme.Fg : Theme.Faint, flags);
            TextRenderer.DrawText(g, DsLabels.Pick("开", "ON"), font, new Rectangle(frame.Left + half, frame.Top, frame.Width - half, frame.Height),
                on >= .5f ? (enabled ? Theme.OnAccent : Theme.Dim) : Theme.Faint, flags);
        }
        if (!enabled) DsPaint.Veil(g, control.ClientRectangle, Col.Alpha(Theme.Card, DsAlpha.VeilToggle));
    }
}
}
