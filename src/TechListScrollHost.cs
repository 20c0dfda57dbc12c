using System;
using System.Drawing;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// Hosts a TechListBox with its native scroll bar clipped away and draws a thin themed thumb in a
/// gutter at the right instead; the thumb can be dragged and the gutter clicked.
/// </summary>
internal sealed class TechListScrollHost : Control {
    private readonly TechListBox list;
    private readonly Panel clip = new Panel();
    private bool dragging;
    private int dragOffset;

    public TechListScrollHost(TechListBox list) {
        this.list = list;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        list.Dock = DockStyle.None;
        clip.Margin = Padding.Empty;
        clip.Controls.Add(list);
        Controls.Add(clip);
        list.Scrolled += delegate { Invalidate(); };
        list.BackColorChanged += delegate { Invalidate(); };
    }

    private int Gutter { get { return Theme.S(10); } }
    private int Count { get { return list.Items.Count; } }
    private bool Scrollable { get { return Count > list.VisibleRows; } }

    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        int w = Math.Max(1, Width - Gutter);
        clip.SetBounds(0, 0, w, Math.Max(1, Height));
        // The list is wider than its clip by the native scroll bar, which therefore never shows.
        list.SetBounds(0, 0, w + SystemInformation.VerticalScrollBarWidth, Math.Max(1, Height));
    }

    private Rectangle Thumb() {
        if (!Scrollable) return Rectangle.Empty;
        int track = Math.Max(1, Height - Theme.S(4));
        int visible = list.VisibleRows;
        int h = Math.Max(Theme.S(24), track * visible / Math.Max(1, Count));
        h = Math.Min(h, track);
        int range = Math.Max(1, Count - visible);
        int y = Theme.S(2) + (track - h) * Math.Min(range, list.TopIndex) / range;
        return new Rectangle(Width - Gutter + Theme.S(3), y, Theme.S(4), h);
    }

    private void ScrollTo(int thumbTop) {
        Rectangle t = Thumb();
        if (t.IsEmpty) return;
        int track = Math.Max(1, Height - Theme.S(4) - t.Height);
        int range = Math.Max(0, Count - list.VisibleRows);
        list.TopIndex = Math.Max(0, Math.Min(range, (int)Math.Round((thumbTop - Theme.S(2)) * (double)range / track)));
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        Rectangle t = Thumb();
        if (e.Button != MouseButtons.Left || t.IsEmpty || e.X < Width - Gutter) return;
        dragging = true;
        dragOffset = t.Contains(e.Location) ? e.Y - t.Top : t.Height / 2;
        Capture = true;
        ScrollTo(e.Y - dragOffset);
    }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (dragging) ScrollTo(e.Y - dragOffset); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Capture = false; }
    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        int range = Math.Max(0, Count - list.VisibleRows);
        list.TopIndex = Math.Max(0, Math.Min(range, list.TopIndex - Math.Sign(e.Delta) * Math.Max(1, SystemInformation.MouseWheelScrollLines)));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        using (var b = new SolidBrush(list.BackColor)) e.Graphics.FillRectangle(b, ClientRectangle);
        Rectangle t = Thumb();
        if (!t.IsEmpty) Theme.FillRound(e.Graphics, t, Theme.S(2), dragging ? Theme.Accent : Theme.StrokeHi);
    }
}
}
