using System;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// Owner-drawn list whose scroll position is shown by a TechListScrollHost. Scrolled is raised
/// whenever the rows in view may have moved.
/// </summary>
internal class TechListBox : ListBox {
    public event EventHandler Scrolled;

    public TechListBox() {
        BorderStyle = BorderStyle.None;
        DrawMode = DrawMode.OwnerDrawFixed;
        IntegralHeight = false;
    }

    /// <summary>Whole rows that fit the client area (at least 1).</summary>
    internal int VisibleRows { get { return Math.Max(1, ClientSize.Height / Math.Max(1, ItemHeight)); } }

    internal void RaiseScrolled() {
        EventHandler handler = Scrolled;
        if (handler != null) handler(this, EventArgs.Empty);
    }

    protected override void WndProc(ref Message m) {
        base.WndProc(ref m);
        // WM_VSCROLL, WM_MOUSEWHEEL, WM_KEYDOWN
        if (m.Msg == 0x115 || m.Msg == 0x20A || m.Msg == 0x100) RaiseScrolled();
    }
    protected override void OnSelectedIndexChanged(EventArgs e) { base.OnSelectedIndexChanged(e); RaiseScrolled(); }
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); RaiseScrolled(); }
    protected override void OnResize(EventArgs e) { base.OnResize(e); RaiseScrolled(); }
}
}
