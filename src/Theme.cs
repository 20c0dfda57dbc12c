using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// The shared look: colours of the light and dark palettes, the accent of the current mode,
/// interface scaling (through Dpi) and cached fonts. Every value is read at paint time, so a
/// switch of mode, accent or scale shows on the next repaint.
/// </summary>
internal static class Theme {
    sealed class Palette {
        internal Color Bg, Nav, Card, CardHover, Inset, Sel, Stroke, StrokeHi, Fg, Dim, Faint, TrackOff, Green, Warning, Danger;
    }

    static readonly Palette Dark = new Palette {
        Bg = Color.FromArgb(12, 14, 18), Nav = Color.FromArgb(16, 18, 23), Card = Color.FromArgb(22, 25, 31),
        CardHover = Color.FromArgb(31, 35, 43), Inset = Color.FromArgb(17, 19, 24), Sel = Color.FromArgb(38, 44, 56),
        Stroke = Color.FromArgb(44, 49, 60), StrokeHi = Color.FromArgb(72, 80, 96), Fg = Color.FromArgb(232, 236, 242),
        Dim = Color.FromArgb(150, 158, 172), Faint = Color.FromArgb(96, 103, 116), TrackOff = Color.FromArgb(48, 53, 64),
        Green = Color.FromArgb(46, 204, 113), Warning = Color.FromArgb(255, 176, 32), Danger = Color.FromArgb(255, 72, 88)
    };
    static readonly Palette Light = new Palette {
        Bg = Color.FromArgb(238, 241, 246), Nav = Color.FromArgb(230, 234, 240), Card = Color.FromArgb(255, 255, 255),
        CardHover = Color.FromArgb(244, 246, 250), Inset = Color.FromArgb(241, 243, 247), Sel = Color.FromArgb(222, 230, 244),
        Stroke = Color.FromArgb(208, 214, 224), StrokeHi = Color.FromArgb(170, 178, 192), Fg = Color.FromArgb(22, 26, 33),
        Dim = Color.FromArgb(88, 96, 110), Faint = Color.FromArgb(140, 147, 160), TrackOff = Color.FromArgb(200, 206, 216),
        Green = Color.FromArgb(22, 160, 80), Warning = Color.FromArgb(200, 120, 0), Danger = Color.FromArgb(215, 40, 60)
    };

    static bool light;
    static int mode;
    static readonly Dictionary<int, Color> accents = new Dictionary<int, Color>();
    static Palette P { get { return light ? Light : Dark; } }

    /// <summary>Settings keys: "UiLight" ("1"/"0") and "ModeAccent&lt;mode&gt;" (RRGGBB, empty = default).</summary>
    internal const string LightKey = "UiLight", AccentKeyPrefix = "ModeAccent";

    public static bool LightMode { get { return light; } }

    public static Color Bg { get { return P.Bg; } }
    public static Color Nav { get { return P.Nav; } }
    public static Color Card { get { return P.Card; } }
    public static Color CardHover { get { return P.CardHover; } }
    public static Color Inset { get { return P.Inset; } }
    public static Color Sel { get { return P.Sel; } }
    public static Color Stroke { get { return P.Stroke; } }
    public static Color StrokeHi { get { return P.StrokeHi; } }
    public static Color Fg { get { return P.Fg; } }
    public static Color Dim { get { return P.Dim; } }
    public static Color Faint { get { return P.Faint; } }
    public static Color TrackOff { get { return P.TrackOff; } }
    public static Color Green { get { return P.Green; } }
    public static Color Warning { get { return P.Warning; } }
    public static Color Danger { get { return P.Danger; } }

    public static Color Accent { get { return AccentFor(mode); } }
    /// <summary>Second gradient stop of the accent: a deeper shade of it.</summary>
    public static Color Accent2 { get { Color a = Accent; return Col.Lerp(a, light ? Color.Black : Color.FromArgb(40, 0, 90), .28f); } }
    /// <summary>Ink on an accent fill: dark on bright accents, white otherwise.</summary>
    public static Color OnAccent {
        get { Color a = Accent; return 0.299 * a.R + 0.587 * a.G + 0.114 * a.B > 170 ? Color.FromArgb(14, 16, 20) : Color.White; }
    }

    /// <summary>Built-in accent of a mode (0 smart, 1 esports, 4 handheld, 6 extreme).</summary>
    public static Color DefaultAccent(int presetValue) {
        switch (presetValue) {
            case 1: return Color.FromArgb(255, 46, 77);
            case 4: return Color.FromArgb(0, 200, 140);
            case 5: case 6: return Color.FromArgb(255, 122, 0);
            default: return Color.FromArgb(0, 168, 255);
        }
    }
    public static Color AccentFor(int presetValue) {
        Color c;
        return accents.TryGetValue(presetValue, out c) ? c : DefaultAccent(presetValue);
    }
    public static bool IsDefaultAccent(int presetValue) { return !accents.ContainsKey(presetValue); }

    /// <summary>Reads the stored light mode and mode accents.</summary>
    public static void Load() {
        light = Settings.LoadStr(LightKey, "0") == "1";
        accents.Clear();
        for (int i = 0; i < 7; i++) {
            Color c;
            if (Col.TryHex(Settings.LoadStr(AccentKeyPrefix + i, ""), out c)) accents[i] = c;
        }
    }
    /// <summary>Switches light/dark; false when the choice could not be stored.</summary>
    public static bool SetLightMode(bool on) {
        light = on;
        return Settings.SaveStr(LightKey, on ? "1" : "0");
    }
    /// <summary>Sets the accent of a mode; Color.Empty restores the built-in one.</summary>
    public static bool SetAccent(int presetValue, Color color) {
        if (color.IsEmpty) accents.Remove(presetValue); else accents[presetValue] = Color.FromArgb(color.R, color.G, color.B);
        return Settings.SaveStr(AccentKeyPrefix + presetValue, color.IsEmpty ? "" : Col.ToHex(color));
    }

    public static int S(int logical) { return Dpi.S(logical); }

    // ---------------------------------------------------------------- fonts
    static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
    static FontFamily uiFamily, monoFamily;

    static FontFamily Family(string[] names, FontFamily fallback) {
        foreach (string name in names) {
            try { return new FontFamily(name); } catch (ArgumentException) { }
        }
        return fallback;
    }

    /// <summary>
    /// Interface font at a logical point size, scaled by Dpi.Scale. One Font instance per size,
    /// weight and scale, so callers may compare fonts by reference.
    /// </summary>
    public static Font UI(float pt, bool bold = false) {
        if (uiFamily == null) uiFamily = Family(new[] { "Microsoft YaHei UI", "Segoe UI", "Noto Sans CJK SC" }, FontFamily.GenericSansSerif);
        return Cached("ui", uiFamily, pt, bold);
    }
    public static Font Mono(float pt) {
        if (monoFamily == null) monoFamily = Family(new[] { "Consolas", "Cascadia Mono", "DejaVu Sans Mono" }, FontFamily.GenericMonospace);
        return Cached("mono", monoFamily, pt, false);
    }
    /// <summary>The mono face for ASCII text; text with other characters uses the interface face, which has their glyphs.</summary>
    public static Font MonoFor(string text, float pt) {
        if (text != null) foreach (char c in text) if (c > 127) return UI(pt, false);
        return Mono(pt);
    }
    static Font Cached(string kind, FontFamily family, float pt, bool bold) {
        float scale = Dpi.Scale;
        string key = kind + "|" + pt.ToString("R") + "|" + bold + "|" + scale.ToString("R");
        Font font;
        lock (fonts) {
            if (!fonts.TryGetValue(key, out font)) {
                FontStyle style = bold && family.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular;
                // Pixel units keep every size on Dpi.Scale alone: 9 pt at scale 1 is 12 px.
                font = new Font(family, Math.Max(1f, pt * 96f / 72f * scale), style, GraphicsUnit.Pixel);
                fonts.Add(key, font);
            }
        }
        return font;
    }

    // ---------------------------------------------------------------- shapes
    /// <summary>Techplate: a rectangle whose top-right and bottom-left corners are cut by <paramref name="cut"/>.</summary>
    public static GraphicsPath TechPath(Rectangle r, int cut) {
        var path = new GraphicsPath();
        cut = Math.Max(0, Math.Min(cut, Math.Min(r.Width, r.Height) / 2));
        path.AddPolygon(new[] {
            new Point(r.Left, r.Top), new Point(r.Right - cut, r.Top), new Point(r.Right, r.Top + cut),
            new Point(r.Right, r.Bottom), new Point(r.Left + cut, r.Bottom), new Point(r.Left, r.Bottom - cut)
        });
        return path;
    }
    public static GraphicsPath Rounded(Rectangle r, int radius) {
        var path = new GraphicsPath();
        int d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
        if (d <= 1) { path.AddRectangle(r); return path; }
        path.AddArc(r.Left, r.Top, d, d, 180, 90);
        path.AddArc(r.Right - d, r.Top, d, d, 270, 90);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        path.AddArc(r.Left, r.Bottom - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }
    public static void FillRound(Graphics g, Rectangle r, int radius, Color color) {
        if (r.Width <= 0 || r.Height <= 0) return;
        using (GraphicsPath path = Rounded(r, radius))
        using (var brush = new SolidBrush(color)) g.FillPath(brush, path);
    }

    // ---------------------------------------------------------------- lists
    sealed class HoverSlot { internal int Index = -1; }
    static readonly ConditionalWeakTable<ListBox, HoverSlot> hovers = new ConditionalWeakTable<ListBox, HoverSlot>();

    /// <summary>
    /// Themes an owner-drawn list and tracks the row under the mouse for HoverIndex. With
    /// <paramref name="drawText"/> the list also paints plain text rows itself.
    /// </summary>
    public static void StyleList(ListBox list, bool drawText) {
        list.BorderStyle = BorderStyle.None;
        list.BackColor = Card; list.ForeColor = Fg; list.Font = UI(9.5f);
        list.DrawMode = DrawMode.OwnerDrawFixed;
        list.IntegralHeight = false;
        HoverSlot slot = hovers.GetOrCreateValue(list);
        list.MouseMove += (s, e) => SetHover(list, slot, list.IndexFromPoint(e.Location));
        list.MouseLeave += (s, e) => SetHover(list, slot, -1);
        if (drawText) list.DrawItem += (s, e) => {
            if (e.Index < 0 || e.Index >= list.Items.Count) return;
            bool selected = (e.State & DrawItemState.Selected) != 0 || e.Index == slot.Index;
            using (var b = new SolidBrush(selected ? CardHover : list.BackColor)) e.Graphics.FillRectangle(b, e.Bounds);
            TextRenderer.DrawText(e.Graphics, list.GetItemText(list.Items[e.Index]), list.Font,
                Rectangle.Inflate(e.Bounds, -S(10), 0), Fg,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        };
    }
    static void SetHover(ListBox list, HoverSlot slot, int index) {
        if (index >= list.Items.Count) index = -1;
        if (slot.Index == index) return;
        int old = slot.Index; slot.Index = index;
        if (old >= 0 && old < list.Items.Count) list.Invalidate(list.GetItemRectangle(old));
        if (index >= 0) list.Invalidate(list.GetItemRectangle(index));
    }
    /// <summary>The row under the mouse of a list styled by StyleList, or -1.</summary>
    public static int HoverIndex(ListBox list) {
        HoverSlot slot;
        return list != null && hovers.TryGetValue(list, out slot) ? slot.Index : -1;
    }
}
}
