using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace PaviseApp {
internal sealed partial class PanelForm {
  private Control BuildOverviewPage() {
    return new OverviewPage(gameMode, new ManualMemoryNative(), elevated);
  }

  /// <summary>
  /// The overview: the guard switch with its activity line and the security-software warning, the
  /// CPU, GPU and memory gauges (the memory one with the manual cleanup) and the hardware lines.
  /// Usage is sampled on a worker every 2 s while the window is in front and no match runs, else
  /// every 10 s, and not at all while the window is hidden or another page is shown.
  /// </summary>
  internal sealed class OverviewPage : WorkspacePanel {
    internal readonly OverviewUsageItem Cpu = new OverviewUsageItem(), Gpu = new OverviewUsageItem(), Memory = new OverviewUsageItem();
    internal readonly OverviewMemoryCleanupControl Cleanup;
    internal readonly OverviewSpecItem Guard = new OverviewSpecItem();
    internal readonly Toggle Switch = new Toggle { OverviewGuard = true };
    internal readonly SecurityCompatibilityWarningIcon Security = new SecurityCompatibilityWarningIcon();
    /// <summary>CPU, cores, GPU, memory, display.</summary>
    internal readonly OverviewSpecItem[] Specs = { new OverviewSpecItem(), new OverviewSpecItem(), new OverviewSpecItem(), new OverviewSpecItem(), new OverviewSpecItem() };
    private readonly GameMode gameMode;
    private readonly IManualMemoryNative native;
    private readonly OverviewTelemetryReader reader = new OverviewTelemetryReader();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2000 };
    private readonly ToolTip tips = new ToolTip();
    private readonly Action stateChanged;
    private SecurityProductSnapshot security;
    private int sampling;

    internal OverviewPage(GameMode gameMode, IManualMemoryNative native, bool elevated) {
      this.gameMode = gameMode;
      this.native = native;
      Cleanup = new OverviewMemoryCleanupControl(elevated);
      Cleanup.CleanRequested += delegate { Clean(); };
      Memory.AttachMemoryAction(Cleanup);
      Switch.AccessibleName = Lang.T("v14.master");
      Switch.CheckedChanged += delegate { if (!gameMode.SetSwitch(Switch.Checked)) Switch.SetSilently(gameMode.IsRunning); };
      Security.Click += delegate { ShowSecurityDetails(); };
      Controls.AddRange(new Control[] { Guard, Switch, Security, Cpu, Gpu, Memory });
      Controls.AddRange(Specs);
      ShowUsage(new OverviewResourceSnapshot());
      ShowHardware(new OverviewHardwareInfo());
      UpdateGuard();
      UpdateSecurity();
      stateChanged = delegate { Post(UpdateGuard); };
      gameMode.StateChanged += stateChanged;
      timer.Tick += delegate { Tick(); };
      timer.Start();
    }

    protected override void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      string display = Screen.FromControl(this).DeviceName;
      ThreadPool.QueueUserWorkItem(delegate {
        OverviewHardwareInfo info = null;
        try { info = reader.ReadHardware(display); } catch (ObjectDisposedException) { }
        if (info != null) Post(() => ShowHardware(info));
      });
      Tick();
    }

    private void Tick() {
      Form form = FindForm();
      timer.Interval = form != null && Form.ActiveForm == form && !gameMode.InMatch ? 2000 : 10000;
      if (form == null || !ShouldRunUi(form.Visible, form.WindowState)) return;
      UpdateGuard();
      UpdateSecurity();
      if (Interlocked.Exchange(ref sampling, 1) != 0) return;
      ThreadPool.QueueUserWorkItem(delegate {
        OverviewResourceSnapshot snapshot = null;
        try { snapshot = reader.Sample(); } catch (ObjectDisposedException) { }
        Post(delegate { sampling = 0; if (snapshot != null) ShowUsage(snapshot); });
      });
    }

    private void Post(Action action) {
      try { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); }
      catch (InvalidOperationException) { }
    }

    private static string Percent(double? value) {
      return value.HasValue ? value.Value.ToString("0", CultureInfo.InvariantCulture) + "%" : null;
    }

    private void ShowUsage(OverviewResourceSnapshot s) {
      Cpu.SetReading(PerformancePolicy.Text("CPU 占用", "CPU usage"), Percent(s.CpuPercent), "", s.CpuPercent);
      string gpu = PerformancePolicy.Text("GPU 占用", "GPU usage");
      if (!s.GpuPercent.HasValue && s.GpuUsageStatus != null) Gpu.SetStatus(gpu, s.GpuUsageStatus);
      else Gpu.SetReading(gpu, Percent(s.GpuPercent), "", s.GpuPercent);
      tips.SetToolTip(Gpu, s.GpuUsageDescription);
      double? used = s.TotalMemoryBytes == 0 ? (double?)null : 100.0 * s.UsedMemoryBytes / s.TotalMemoryBytes;
      Memory.SetReading(PerformancePolicy.Text("内存占用", "Memory usage"), Percent(used),
          used.HasValue ? ManualMemoryText.Capacity(s.UsedMemoryBytes) + " / " + ManualMemoryText.Capacity(s.TotalMemoryBytes) : "", used);
      PerformLayout();
    }

    private void ShowHardware(OverviewHardwareInfo info) {
      string unknown = PerformancePolicy.Text("未知", "Unknown");
      Specs[0].SetContent(Lang.T("v16.spec.cpu"), info.CpuName ?? unknown, "", "cpu");
      Specs[1].SetContent(Lang.T("core.band.all"), info.PhysicalCores > 0 && info.LogicalProcessors > 0
          ? Lang.F(info.LogicalProcessors > info.PhysicalCores ? "core.band.meta.smt" : "core.band.meta.solo", info.PhysicalCores, info.LogicalProcessors)
          : unknown, "", "core");
      Specs[2].SetContent(Lang.T("v16.spec.gpu"), info.GpuName ?? unknown,
          info.GpuMemoryBytes > 0 ? ManualMemoryText.Capacity(info.GpuMemoryBytes) : "", "gpu");
      string speed = info.MemorySpeedMts > 0 ? info.MemorySpeedMts + " MT/s" : "";
      Specs[3].SetContent(Lang.T("v16.spec.mem"), info.InstalledMemoryBytes > 0 ? ManualMemoryText.Capacity(info.InstalledMemoryBytes) : unknown,
          info.MemoryType == null ? speed : info.MemoryType + (speed.Length == 0 ? "" : " · " + speed), "memory");
      Specs[4].SetContent(PerformancePolicy.Text("显示器", "Display"),
          info.DisplayWidth > 0 && info.DisplayHeight > 0 ? info.DisplayWidth + " × " + info.DisplayHeight : unknown,
          info.DisplayRefreshRate > 0 ? info.DisplayRefreshRate + " Hz" : "", "display");
      PerformLayout();
    }

    /// <summary>The switch follows the guard; in a match the line names the game and what the guard did.</summary>
    private void UpdateGuard() {
      GameDetection current = gameMode.Current;
      GuardActivitySnapshot activity = gameMode.Activity;
      Switch.SetSilently(gameMode.IsRunning);
      Guard.SetContent(Lang.T("v14.master"),
          !gameMode.IsRunning ? Lang.T("st.off") : current == null ? Lang.T("st.mon")
              : Lang.F("title.guard", current.Profile == null ? "" : current.Profile.Name),
          current != null && activity != null ? activity.Summary : "", "shield");
      Cleanup.SetGamePolicy(current != null);
      PerformLayout();
    }

    private void UpdateSecurity() {
      SecurityProductSnapshot snapshot = SecurityProductCatalog.StartupSnapshot;
      Security.Visible = SecurityCompatibilityPresentation.NeedsWarning(snapshot)
          && !Settings.Load(SecurityCompatibilityPresentation.HiddenSettingKey, false);
      if (snapshot == security) return;
      security = snapshot;
      Security.SetDescription(SecurityCompatibilityPresentation.Title(snapshot), SecurityCompatibilityPresentation.Summary(snapshot));
    }

    /// <summary>The guidance dialog: "Don't show again" on the left (kept across starts), "Got it" on the right.</summary>
    private void ShowSecurityDetails() {
      SecurityProductSnapshot snapshot = SecurityProductCatalog.StartupSnapshot;
      int w = Theme.S(480), h = Theme.S(320), pad = Theme.S(16);
      using (Form dialog = new Form { Text = SecurityCompatibilityPresentation.Title(snapshot), FormBorderStyle = FormBorderStyle.FixedDialog,
          MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
          BackColor = Theme.Bg, ForeColor = Theme.Fg, ClientSize = new Size(w, h) }) {
        PillButton hide = new PillButton(SecurityCompatibilityPresentation.T("不再显示", "Don't show again", "今後表示しない"), BtnKind.Ghost);
        PillButton ok = new PillButton(Lang.T("dlg.ok"), BtnKind.Primary);
        hide.Click += delegate { dialog.DialogResult = DialogResult.Ignore; };
        ok.Click += delegate { dialog.DialogResult = DialogResult.OK; };
        hide.SetBounds(pad, h - pad - Theme.S(34), Theme.S(160), Theme.S(34));
        ok.SetBounds(w - pad - Theme.S(120), h - pad - Theme.S(34), Theme.S(120), Theme.S(34));
        Label text = new Label { Text = SecurityCompatibilityPresentation.Details(snapshot), Font = Theme.UI(9.5f, false), UseMnemonic = false };
        text.SetBounds(pad, pad, w - pad * 2, hide.Top - pad * 2);
        dialog.Controls.AddRange(new Control[] { text, hide, ok });
        if (dialog.ShowDialog(FindForm()) == DialogResult.Ignore) Settings.SaveDurable(SecurityCompatibilityPresentation.HiddenSettingKey, true);
      }
      UpdateSecurity();
    }

    /// <summary>The cleanup runs on a worker; with a game in a match it trims only Pavise.</summary>
    private void Clean() {
      ThreadPool.QueueUserWorkItem(delegate {
        ManualMemoryReport report = null;
        string error = null;
        try {
          report = new ManualMemoryCleaner(native, null, () => gameMode.InMatch)
              .Run(() => !IsDisposed, (number, step) => Post(() => Cleanup.ShowProgress(number, step)));
        } catch (Exception ex) { error = ex.Message; }
        Post(delegate { if (report != null) Cleanup.ShowReport(report); else Cleanup.ShowError(error); });
      });
    }

    protected override void OnLayout(LayoutEventArgs e) {
      base.OnLayout(e);
      int pad = Theme.S(24), gap = Theme.S(16), w = Math.Max(1, Width - pad * 2), y = Theme.S(16);
      Switch.SetBounds(pad + w - Theme.S(72), y, Theme.S(72), Theme.S(40));
      Security.SetBounds(Switch.Left - gap - Theme.S(32), y + Theme.S(4), Theme.S(32), Theme.S(32));
      int guardWidth = Math.Max(1, Security.Left - gap - pad);
      Guard.SetBounds(pad, y, guardWidth, Guard.MeasureHeight(guardWidth));
      y = Math.Max(Guard.Bottom, Switch.Bottom) + gap;
      OverviewUsageItem[] usage = { Cpu, Gpu, Memory };
      int column = Math.Max(1, (w - gap * 2) / 3), height = 0;
      foreach (OverviewUsageItem item in usage) height = Math.Max(height, item.MeasureHeight(column));
      for (int i = 0; i < usage.Length; i++) usage[i].SetBounds(pad + i * (column + gap), y, column, height);
      y += height + gap;
      int half = Math.Max(1, (w - gap) / 2);
      for (int i = 0; i < Specs.Length; i += 2) {
        int row = Specs[i].MeasureHeight(half);
        if (i + 1 < Specs.Length) {
          row = Math.Max(row, Specs[i + 1].MeasureHeight(half));
          Specs[i + 1].SetBounds(pad + half + gap, y, half, row);
        }
        Specs[i].SetBounds(pad, y, half, row);
        y += row + Theme.S(8);
      }
      int full = Math.Max(y + pad, Parent == null ? 0 : Parent.ClientSize.Height);
      if (Height != full) Height = full;
    }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        gameMode.StateChanged -= stateChanged;
        timer.Dispose();
        tips.Dispose();
        reader.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
}
