using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// The borderless main window: a 60 px header with the wordmark, name and version, the admin /
/// guarding caption and the caption buttons over the workspace scene, the navigation strip over the
/// pages, and a tray icon whose menu ends the program. Each page is built by its Build*Page method
/// (PanelForm.*.cs) the first time it is shown.
/// </summary>
internal sealed partial class PanelForm : Form {
  internal enum PageId { Overview, Library, Whitelist, Logs, Checkup, Settings, About, Count }

  private static readonly string[] NavKeys = {
    "nav.overview", "nav.library", "nav.white", "nav.log", "nav.audit", "nav.set", "nav.about"
  };

  private readonly GameMode gameMode;
  private readonly CaptionButton minimize = new CaptionButton(false);
  private readonly CaptionButton close = new CaptionButton(true);
  private readonly SettingsButton settings;
  private readonly TechTabs nav = new TechTabs();
  private readonly WorkspacePanel host = new WorkspacePanel();
  private readonly Control[] pages = new Control[(int)PageId.Count];
  private readonly NotifyIcon tray = new NotifyIcon();
  private readonly bool elevated = Native.IsElevated();
  private float builtScale;
  private Point dragFrom;
  private bool dragging;
  private bool trayOnly;

  internal PanelForm(GameMode gameMode, bool trayOnly = false) {
    if (NavKeys.Length != (int)PageId.Count)
      throw new InvalidOperationException(Lang.T("t.panelform.1") + NavKeys.Length + Lang.T("t.panelform.2") + (int)PageId.Count + Lang.T("t.panelform.3"));
    this.gameMode = gameMode;
    this.trayOnly = trayOnly;
    settings = new SettingsButton(Lang.T("nav.set"), Lang.T("nav.set"));
    Text = App.DisplayName;
    Icon = SystemIcons.Application;
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.CenterScreen;
    SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    BackColor = Theme.Bg;
    ClientSize = new Size(Theme.S(WorkspaceLayout.DefaultWidth), Theme.S(WorkspaceLayout.DefaultHeight));
    builtScale = Dpi.Scale;
    minimize.Click += (s, e) => WindowState = FormWindowState.Minimized;
    close.Click += (s, e) => Close();
    settings.Click += (s, e) => Navigate(PageId.Settings);
    host.AutoScroll = true;
    nav.IndexChanged += ShowPage;
    nav.SetTabs(Array.ConvertAll(NavKeys, Lang.T), null);
    Controls.AddRange(new Control[] { minimize, close, settings, nav, host });
    BuildHeaderParts();

    tray.Icon = Icon;
    tray.ContextMenuStrip = new ContextMenuStrip();
    tray.ContextMenuStrip.Items.Add(Lang.T("tray.exit"), null, (s, e) => Close());
    tray.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
    tray.Visible = true;
    gameMode.StateChanged += () => { if (IsHandleCreated) BeginInvoke((Action)(() => { UpdateGuardState(); HideForMatch(); })); };
    UpdateGuardState();
    ShowPage(0);
  }

  /// <summary>
  /// Whether polling parts of a page should run: only while their window is shown and not
  /// minimized.
  /// </summary>
  internal static bool ShouldRunUi(bool visible, FormWindowState state) {
    return visible && state != FormWindowState.Minimized;
  }

  internal void Navigate(PageId id) {
    nav.Index = (int)id;
  }

  private void ShowPage(int index) {
    // The About tab carries a mark while release notes are unseen; showing the page marks them seen.
    nav.SetHot(new bool[] { false, false, false, false, false, false, index != (int)PageId.About && ReleaseNotes.HasUnseen });
    if (pages[index] == null) {
      pages[index] = CreatePage((PageId)index);
      pages[index].Dock = DockStyle.Top;
    }
    host.SuspendLayout();
    host.Controls.Clear();
    host.Controls.Add(pages[index]);
    host.ResumeLayout(true);
    host.AutoScrollPosition = Point.Empty;
  }

  private Control CreatePage(PageId id) {
    switch (id) {
      case PageId.Overview: return BuildOverviewPage();
      case PageId.Library: return BuildLibraryPage();
      case PageId.Whitelist: return BuildWhitelistPage();
      case PageId.Logs: return BuildLogsPage();
      case PageId.Checkup: return BuildCheckupPage();
      case PageId.Settings: return BuildSettingsPage();
      default: return BuildAboutPage();
    }
  }

  /// <summary>
  /// Rebuilds every page after a language, theme or scale change, keeping the chosen tabs and the
  /// scroll place.
  /// </summary>
  internal void RebuildPages() {
    PageViewPosition position = PageViewPosition.Capture(this, builtScale);
    int current = nav.Index;
    host.Controls.Clear();
    for (int i = 0; i < pages.Length; i++) {
      if (pages[i] != null) pages[i].Dispose();
      pages[i] = null;
    }
    BackColor = Theme.Bg;
    if (Dpi.Scale != builtScale) {
      ClientSize = new Size(Theme.S(WorkspaceLayout.DefaultWidth), Theme.S(WorkspaceLayout.DefaultHeight));
      CenterToScreen();
    }
    nav.SetTabs(Array.ConvertAll(NavKeys, Lang.T), null);
    settings.AccessibleName = Lang.T("nav.set");
    tray.ContextMenuStrip.Items[0].Text = Lang.T("tray.exit");
    ShowPage(current);
    builtScale = Dpi.Scale;
    PerformLayout();
    position.Restore(this, builtScale);
    UpdateGuardState();
    Invalidate(true);
  }

  private string caption = "";
  private string hiddenFor = "";

  /// <summary>
  /// With AutoHideOnGame on, the window goes to the tray 10 s after a game is detected, once per
  /// match, if that match is still on.
  /// </summary>
  private void HideForMatch() {
    string token = gameMode.SessionToken;
    if (gameMode.Current == null || token == hiddenFor || !Settings.Load("AutoHideOnGame", true)) return;
    hiddenFor = token;
    Timer wait = new Timer { Interval = 10000 };
    wait.Tick += (s, e) => {
      wait.Dispose();
      if (gameMode.Current != null && gameMode.SessionToken == token && Visible) Hide();
    };
    wait.Start();
  }

  /// <summary>The header caption and the tray text follow the guard: admin, not elevated, guarding.</summary>
  private void UpdateGuardState() {
    GameDetection current = gameMode.Current;
    string game = current == null || current.Profile == null ? "" : current.Profile.Name;
    caption = current != null ? Lang.F("title.guard", game) : Lang.T(elevated ? "title.admin" : "title.noelev");
    string tip = !elevated ? Lang.T("tray.noelev")
        : current != null ? Lang.F("tray.active", game)
        : gameMode.IsRunning ? Lang.F("tray.armed", "") : Lang.T("tray.idle");
    // NotifyIcon text is limited to 63 characters.
    tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
    Invalidate(new Rectangle(0, 0, ClientSize.Width, HeaderHeight));
  }

  private int HeaderHeight { get { return Theme.S(new WorkspaceLayout(ClientSize, Dpi.Scale).HeaderHeight); } }

  protected override void OnLayout(LayoutEventArgs e) {
    base.OnLayout(e);
    int header = HeaderHeight, size = Theme.S(36), top = (header - size) / 2;
    close.SetBounds(ClientSize.Width - size - Theme.S(12), top, size, size);
    minimize.SetBounds(close.Left - size, top, size, size);
    settings.SetBounds(minimize.Left - Theme.S(40), (header - Theme.S(32)) / 2, Theme.S(32), Theme.S(32));
    LayoutHeaderParts(settings.Left - Theme.S(8));
    nav.SetBounds(Theme.S(20), header, ClientSize.Width - Theme.S(40), Theme.S(40));
    host.SetBounds(0, nav.Bottom, ClientSize.Width, ClientSize.Height - nav.Bottom);
  }

  protected override void OnResize(EventArgs e) {
    base.OnResize(e);
    // Nothing animates while the window is hidden or minimized.
    UiClock.Suspended = !ShouldRunUi(Visible, WindowState);
  }

  [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindow(string className, string windowName);

  /// <summary>
  /// A tray-only start keeps the window hidden the first time it would show; the tray icon opens
  /// it. Logs when the shell's notification area is not there yet.
  /// </summary>
  protected override void SetVisibleCore(bool value) {
    if (value && trayOnly) {
      trayOnly = false;
      value = false;
      if (!IsHandleCreated) CreateHandle();
      bool trayReady;
      try { trayReady = FindWindow("Shell_TrayWnd", null) != IntPtr.Zero; }
      catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { trayReady = false; }
      if (!trayReady) Logger.Info(Lang.T("log.program.autostart.traywaiting"));
    }
    base.SetVisibleCore(value);
  }

  protected override void OnVisibleChanged(EventArgs e) {
    base.OnVisibleChanged(e);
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
        new Rectangle(mark.Right + Theme.S(16), 0, Theme.S(150), header), Theme.Dim,
        TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPrefix);
    // The caption ends where the first header control on its right begins.
    int captionLeft = mark.Right + Theme.S(170), captionRight = settings.Left;
    foreach (Control part in Controls)
      if (part.Visible && part.Top < header && part.Left > captionLeft) captionRight = Math.Min(captionRight, part.Left);
    TextRenderer.DrawText(g, caption, Theme.UI(9f, true),
        new Rectangle(captionLeft, 0, Math.Max(0, captionRight - captionLeft - Theme.S(8)), header), elevated ? Theme.Accent : Theme.Warning,
        TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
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
