using System;
using System.Drawing;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>Text and icons of the overview HUD lines: wrapped text measured and drawn with the same flags.</summary>
internal static class OverviewHudDrawing {
    const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;

    /// <summary>Height of the text wrapped to <paramref name="width"/>; 0 for empty text.</summary>
    internal static int TextHeight(string text, Font font, int width) {
        if (string.IsNullOrEmpty(text)) return 0;
        return TextRenderer.MeasureText(text, font, new Size(Math.Max(1, width), int.MaxValue), Flags).Height;
    }

    internal static void Text(Graphics g, string text, Font font, Rectangle bounds, Color color) {
        if (string.IsNullOrEmpty(text) || bounds.Width <= 0 || bounds.Height <= 0) return;
        TextRenderer.DrawText(g, text, font, bounds, color, Flags);
    }

    /// <summary>Hardware icons ("cpu", "gpu", "memory", "display", ...) from the shared glyph sets.</summary>
    internal static void Icon(Graphics g, Rectangle bounds, string key, Color color) {
        if (string.IsNullOrEmpty(key) || bounds.Width <= 0 || bounds.Height <= 0) return;
        switch (key) {
            case "cpu": case "core": Glyphs.Draw(g, "chip", bounds, color); break;
            case "memory": case "ram": SettingsWorkspaceIcons.Draw(g, bounds, "memory", color); break;
            case "display": case "monitor": SettingsWorkspaceIcons.Draw(g, bounds, "monitoring", color); break;
            default: Glyphs.Draw(g, key, bounds, color); break;
        }
    }
}
}
