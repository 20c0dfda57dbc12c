using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// The borderless main window: a 60 px header with the wordmark, name and version and the caption
/// buttons over the workspace scene, and a tray icon whose menu ends the program.
/// </summary>
internal sealed class PanelForm : Form {
  private readonly CaptionButton minimize = new CaptionButton(false);
  private readonly CaptionButton close = new CaptionButton(true);
  private readonly NotifyIcon tray = new NotifyIcon();
  private Point dragFrom;
  private bool dragging;

  internal PanelForm() {
    Text = App.DisplayName;
    Icon = SystemIcons.Application;
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.CenterScreen;
    SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    BackColor = Theme.Bg;
    ClientSize = new Size(Theme.S(WorkspaceLayout.DefaultWidth), Theme.S(WorkspaceLayout.DefaultHeight));
    minimize.Click += (s, e) => WindowState = FormWindowState.Minimized;
    close.Click += (s, e) => Close();
    Controls.Add(minimize);
    Controls.Add(close);

    tray.Icon = Icon;
    tray.Text = App.DisplayName;
    tray.ContextMenuStrip = new ContextMenuStrip();
    tray.ContextMenuStrip.Items.Add(Lang.T("tray.exit"), null, (s, e) => Close());
    tray.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
    tray.Visible = true;
  }

  /// <summary>
  /// Whether polling parts of a page should run: only while their window is shown and not
  /// minimized.
  /// </summary>
  internal static bool ShouldRunUi(bool visible, FormWindowState state) {
    return visible && state != FormWindowState.Minimized;
  }

  private int HeaderHeight { get { return Theme.S(new WorkspaceLayout(ClientSize, Dpi.Scale).HeaderHeight); } }

  protected override void OnLayout(LayoutEventArgs e) {
    base.OnLayout(e);
    int size = Theme.S(36), top = (HeaderHeight - size) / 2;
    close.SetBounds(ClientSize.Width - size - Theme.S(12), top, size, size);
    minimize.SetBounds(close.Left - size, top, size, size);
  }

  protected override void OnResize(EventArgs e) {
    base.OnResize(e);
    // Nothing animates while the window is minimized.
    UiClock.Suspended = !ShouldRunUi(Visible, WindowState);
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    WorkspaceCanvasSurface.Paint(g, this, e.ClipRectangle);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    int header = HeaderHeight;
    Rectangle mark = new Rectangle(Theme.S(20), (header - Theme.S(20)) / 2, Theme.S(120), Theme.S(20));
    using (GraphicsPath path = PaviseWordmark.Create(mark))
    using (SolidBrush ink = new SolidBrush(Theme.Fg)) g.FillPath(ink, path);
    TextRenderer.DrawText(g, App.DisplayName + "  v" + App.Version, Theme.UI(9f, false),
        new Rectangle(mark.Right + Theme.S(16), 0, Theme.S(260), header), Theme.Dim,
        TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPrefix);
    using (Pen line = new Pen(Theme.Stroke)) g.DrawLine(line, 0, header - 1, ClientSize.Width, header - 1);
  }

  protected override void OnMouseDown(MouseEventArgs e) {
    base.OnMouseDown(e);
    dragging = e.Button == MouseButtons.Left && e.Y < HeaderHeight;
    dragFrom = e.Location;
  }

  protected override void OnMouseMove(MouseEventArgs e) {
    base.OnMouseMove(e);
    if (dragging) Location = new Point(Left + e.X - dragFrom.X, Top + e.Y - dragFrom.Y);
  }

  protected override void OnMouseUp(MouseEventArgs e) {
    base.OnMouseUp(e);
    dragging = false;
  }

  protected override void OnFormClosing(FormClosingEventArgs e) {
    // An update hand-off in progress keeps the window, and so the program, open.
    if (SelfUpdateGate.IsBusy && e.CloseReason != CloseReason.WindowsShutDown) { e.Cancel = true; return; }
    base.OnFormClosing(e);
  }

  protected override void Dispose(bool disposing) {
    if (disposing) {
      tray.Visible = false;
      tray.Dispose();
    }
    base.Dispose(disposing);
  }
}
}
