using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace PaviseApp {
internal sealed partial class PanelForm {
  /// <summary>The Settings tab shown, kept across page rebuilds.</summary>
  private int settingsTab;

  /// <summary>
  /// Settings: a frame with the General, Maintenance and Appearance tabs over one category panel
  /// of tiles each. Language, scale, light mode and accents rebuild the pages; the mode animation
  /// panel saves each pick at once.
  /// </summary>
  private Control BuildSettingsPage() {
    var surface = new SettingsWorkspaceSurface { Name = "SettingsPage" };
    var title = new Label { Text = Lang.T("nav.set"), Font = Theme.UI(15f, true), ForeColor = Theme.Fg, BackColor = Color.Transparent, AutoSize = true };
    var hint = new Label { Text = Lang.T("set.hint"), Font = Theme.UI(9f), ForeColor = Theme.Dim, BackColor = Color.Transparent, AutoSize = true };
    surface.Controls.Add(title);
    surface.Controls.Add(hint);

    // General: language, launch at startup, auto-hide, exit grace and the AI tuning prompt.
    var language = new TierPicker { Labels = new[] { "简体中文", "English" }, Index = Lang.Cur == 1 ? 1 : 0 };
    language.IndexChanged = i => { if (i != Lang.Cur) { Lang.Set(i); BeginInvoke((Action)RebuildPages); } };
    // Launch at startup: the task is read off the UI thread; a failed change puts the switch back.
    var autostart = new Toggle { Name = "SettingsAutostart", Size = new Size(Theme.S(46), Theme.S(24)), Enabled = false };
    OffUi(autostart, () => { string command, failure; return TaskHelper.Query(out command, out failure) == true; }, on => { autostart.SetSilently(on); autostart.Enabled = true; });
    autostart.CheckedChanged += delegate {
      bool on = autostart.Checked;
      autostart.Enabled = false;
      OffUi(autostart, () => { string failure; return (on ? TaskHelper.Enable(Application.ExecutablePath, out failure) : TaskHelper.Remove(out failure)) ? null : failure ?? ""; }, failure => {
        autostart.Enabled = true;
        if (failure == null) return;
        autostart.SetSilently(!on);
        MessageBox.Show(this, Lang.T("msg.taskfail") + "\r\n\r\n" + failure, Lang.T("set.autostart"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
      });
    };
    var autoHide = new Toggle { Name = "SettingsAutoHide", Size = new Size(Theme.S(46), Theme.S(24)) };
    autoHide.SetSilently(Settings.Load("AutoHideOnGame", true));
    autoHide.CheckedChanged += delegate { Settings.Save("AutoHideOnGame", autoHide.Checked); };
    var exitGrace = new TechSelect { Name = "SettingsExitGrace" };
    exitGrace.SetItems(Array.ConvertAll(GameMode.ExitGraceChoices, seconds => Lang.F("set.exitgrace.seconds", seconds)));
    exitGrace.SetSilently(Array.IndexOf(GameMode.ExitGraceChoices, gameMode.ExitGraceSeconds));
    exitGrace.SelectionChanged += i => {
      if (Settings.SaveStr(GameMode.ExitGraceKey, GameMode.ExitGraceChoices[i].ToString(CultureInfo.InvariantCulture))) return;
      exitGrace.SetSilently(Array.IndexOf(GameMode.ExitGraceChoices, gameMode.ExitGraceSeconds));
      MessageBox.Show(this, Lang.T("set.exitgrace.fail"), App.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    };
    var prompt = new PillButton(PerformancePolicy.Text("生成提示词", "Build prompt"));
    prompt.Click += delegate {
      using (var dialog = new AiTuningPromptDialog(AiTuningFeatureCatalog.Describe(gameMode), Screen.FromControl(this).DeviceName)) dialog.ShowDialog(this);
    };

    // Maintenance: reset and uninstall, both refused during a match.
    var reset = new PillButton(Lang.T("btn.wipe"), BtnKind.Danger);
    reset.Click += delegate { ResetAppData(); };
    var uninstall = new PillButton(Lang.T("btn.uninstall"), BtnKind.Danger);
    uninstall.Click += delegate { Uninstall(); };

    // Appearance: light mode, scale, backdrop and accents, mode animation.
    var light = new Toggle { Size = new Size(Theme.S(46), Theme.S(24)) };
    light.SetSilently(Theme.LightMode);
    light.CheckedChanged += delegate { Theme.SetLightMode(light.Checked); BeginInvoke((Action)RebuildPages); };
    var scale = new TechSelect();
    var scales = new List<string> { Lang.T("set.scale.windows") };
    for (int p = 100; p <= 300; p += 25) scales.Add(p + "%");
    scale.SetItems(scales.ToArray());
    scale.SetSilently(Dpi.Percent == 0 ? 0 : (Dpi.Percent - 75) / 25);
    scale.SelectionChanged += i => {
      if (!Dpi.SetPercent(i == 0 ? 0 : 75 + i * 25)) MessageBox.Show(this, Lang.T("set.scale.fail"), App.DisplayName);
      Rectangle work = Screen.FromControl(this).WorkingArea;
      Dpi.Fit(Math.Min(work.Width / (float)WorkspaceLayout.DefaultWidth, work.Height / (float)WorkspaceLayout.DefaultHeight));
      BeginInvoke((Action)RebuildPages);
    };
    var motion = new MotionAppearancePanel(new PolicySnapshot(null).Preset);
    // The preview plays only while the page is shown, and not during a match.
    surface.ParentChanged += delegate { motion.SetActivity(surface.Parent != null, true, gameMode.InMatch); };

    var categories = new[] {
      Category(Tile("language", Lang.T("set.lang"), Lang.T("set.lang.n"), language),
          Tile("startup", Lang.T("set.autostart"), Lang.T("set.autostart.n"), autostart),
          Tile("hide", Lang.T("set.autohide"), Lang.T("set.autohide.n"), autoHide),
          Tile("clock", Lang.T("set.exitgrace"), Lang.T("set.exitgrace.n"), exitGrace),
          Tile("general", PerformancePolicy.Text("AI 调优提示词", "AI tuning prompt"),
              PerformancePolicy.Text("只读汇总硬件、全部功能与当前设置，补充目标后复制给任意 AI；不联网、不应用。",
                  "A read-only summary of the hardware, every feature and the current settings; add goals and copy it to any AI. Offline; nothing is applied."), prompt)),
      Category(Tile("reset", Lang.T("btn.wipe"), Lang.T("set.reset.desc"), reset),
          Tile("uninstall", Lang.T("btn.uninstall"), Lang.T("set.uninstall.desc"), uninstall)),
      Category(Tile("appearance", Lang.T("set.light"), Lang.T("set.light.n"), light),
          Tile("monitoring", Lang.T("set.scale"), Lang.T("set.scale.n"), scale),
          BackdropEditor(), motion)
    };
    string[] tabKeys = { "sec.app", "sec.maint", "sec.appearance" }, hintKeys = { "set.tab.app.h", "set.tab.maint.h", "set.tab.appearance.h" };
    var tabs = new SettingsWorkspaceTab[3];
    Action<int> select = null;
    for (int i = 0; i < 3; i++) {
      int index = i;
      tabs[i] = new SettingsWorkspaceTab(Lang.T(tabKeys[i])) { CategoryNumber = i + 1, AccessibleDescription = Lang.T(hintKeys[i]) };
      tabs[i].Click += delegate { select(index); };
      tabs[i].NavigationRequested = key => select(DsKeys.NavigateHorizontal(key, settingsTab, 3));
      surface.Controls.Add(tabs[i]);
      surface.Controls.Add(categories[i]);
    }
    select = index => {
      settingsTab = index;
      for (int i = 0; i < 3; i++) { tabs[i].Selected = i == index; tabs[i].Invalidate(); categories[i].Visible = i == index; }
      tabs[index].Focus();
      surface.PerformLayout();
    };
    surface.Layout += delegate {
      int pad = Theme.S(20), width = surface.Width - pad * 2;
      if (width <= 0) return;
      title.Location = new Point(pad, Theme.S(16));
      hint.Location = new Point(pad, title.Bottom + Theme.S(4));
      int tabWidth = Math.Min(Theme.S(180), width / 3);
      for (int i = 0; i < 3; i++) tabs[i].SetBounds(pad + i * tabWidth, hint.Bottom + Theme.S(12), tabWidth, Theme.S(40));
      surface.HeaderLine = tabs[0].Bottom + Theme.S(1);
      Control panel = categories[settingsTab];
      panel.SetBounds(pad, surface.HeaderLine + Theme.S(14), width, ArrangeCategory(panel, width));
      surface.Height = panel.Bottom + pad;
    };
    select(settingsTab);
    return surface;
  }

  private static SettingsWorkspaceTile Tile(string icon, string title, string summary, Control host) {
    var tile = new SettingsWorkspaceTile { IconKey = icon, Title = title, Summary = summary, BottomSeparator = true };
    tile.Host(host);
    return tile;
  }

  private static SettingsWorkspaceCategoryPanel Category(params Control[] rows) {
    var panel = new SettingsWorkspaceCategoryPanel { Visible = false };
    panel.Controls.AddRange(rows);
    return panel;
  }

  /// <summary>Stacks a category's rows to the panel width; returns the panel height.</summary>
  private static int ArrangeCategory(Control panel, int width) {
    int y = Theme.S(6), inner = width - Theme.S(16);
    foreach (Control row in panel.Controls) {
      var tile = row as SettingsWorkspaceTile;
      var motion = row as MotionAppearancePanel;
      int height = tile != null ? tile.MeasureHeight(inner) : motion != null ? motion.MeasureHeight(inner) : BackdropEditorHeight;
      row.SetBounds(Theme.S(8), y, inner, height);
      if (tile != null) tile.ArrangeContent();
      y += height + Theme.S(6);
    }
    return y + Theme.S(2);
  }

  private static int BackdropEditorHeight { get { return Theme.S(168); } }

  /// <summary>
  /// The backdrop image with its strength, and the accent of each mode (a swatch row; the first
  /// swatch is the built-in colour).
  /// </summary>
  private Control BackdropEditor() {
    var panel = new SettingsAppearanceEditorPanel { Name = "SettingsBackdrop" };
    int edge = Theme.S(16), icon = Theme.S(22);
    panel.BackgroundIconBounds = new Rectangle(edge, Theme.S(16), icon, icon);
    panel.AccentIconBounds = new Rectangle(edge, Theme.S(112), icon, icon);
    string[] levels = { Lang.T("backdrop.dim.off"), Lang.T("backdrop.dim.1"), Lang.T("backdrop.dim.2"), Lang.T("backdrop.dim.3") };
    var heading = new Label { Text = Lang.T("backdrop.title"), Font = Theme.UI(10.5f, true), ForeColor = Theme.Fg, BackColor = Color.Transparent, AutoSize = true, Location = new Point(edge + icon + Theme.S(10), Theme.S(17)) };
    var status = new Label {
      Text = Backdrop.HasImage ? Lang.F("backdrop.status.on", levels[Backdrop.Strength]) : Lang.T("backdrop.status.off"),
      Font = Theme.UI(8.5f), ForeColor = Theme.Dim, BackColor = Color.Transparent, AutoSize = true, Location = new Point(heading.Left, Theme.S(42))
    };
    var pick = new PillButton(Lang.T(Backdrop.HasImage ? "btn.backdrop.change" : "btn.backdrop.set"));
    pick.SetBounds(heading.Left, Theme.S(68), Theme.S(120), Theme.S(32));
    pick.Click += delegate {
      using (var dialog = new OpenFileDialog { Title = Lang.T("backdrop.pick"), Filter = Lang.T("backdrop.filter") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif" }) {
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // A first image starts at medium strength so it shows at once.
        if (Backdrop.SetImage(dialog.FileName) && Backdrop.Strength == 0) Backdrop.SetStrength(2);
      }
      BeginInvoke((Action)RebuildPages);
    };
    var clear = new PillButton(Lang.T("btn.backdrop.reset")) { Enabled = Backdrop.HasImage };
    clear.SetBounds(pick.Right + Theme.S(10), pick.Top, Theme.S(100), Theme.S(32));
    clear.Click += delegate { Backdrop.Clear(); BeginInvoke((Action)RebuildPages); };
    var strength = new TierPicker { Labels = levels, Index = Backdrop.Strength, Enabled = Backdrop.HasImage };
    strength.SetBounds(clear.Right + Theme.S(20), pick.Top, Theme.S(240), Theme.S(32));
    strength.IndexChanged = i => { Backdrop.SetStrength(i); BeginInvoke((Action)RebuildPages); };
    var accents = new Label { Text = Lang.T("sec.theme"), Font = Theme.UI(10.5f, true), ForeColor = Theme.Fg, BackColor = Color.Transparent, AutoSize = true, Location = new Point(heading.Left, Theme.S(113)) };
    panel.Controls.AddRange(new Control[] { heading, status, pick, clear, strength, accents });
    Color[] choices = { Color.Empty, Color.FromArgb(0, 168, 255), Color.FromArgb(255, 46, 77), Color.FromArgb(0, 200, 140), Color.FromArgb(255, 122, 0), Color.FromArgb(168, 85, 247), Color.FromArgb(255, 196, 0) };
    int x = accents.Left + accents.PreferredWidth + Theme.S(20);
    foreach (PerformancePreset mode in new[] { PerformancePreset.Standard, PerformancePreset.Competitive }) {
      var name = new Label { Text = ModeButton.ModeName(mode), Font = Theme.UI(8.5f), ForeColor = Theme.Dim, BackColor = Color.Transparent, AutoSize = true, Location = new Point(x, Theme.S(116)) };
      panel.Controls.Add(name);
      x += Theme.S(64);
      foreach (Color choice in choices) {
        Color shown = choice.IsEmpty ? Theme.DefaultAccent((int)mode) : choice;
        var swatch = new ColorSwatch(shown) {
          IsDefault = choice.IsEmpty,
          Selected = choice.IsEmpty ? Theme.IsDefaultAccent((int)mode) : !Theme.IsDefaultAccent((int)mode) && Theme.AccentFor((int)mode).ToArgb() == shown.ToArgb(),
          Bounds = new Rectangle(x, Theme.S(112), Theme.S(22), Theme.S(22))
        };
        PerformancePreset owner = mode;
        swatch.Picked = () => { Theme.SetAccent((int)owner, choice); BeginInvoke((Action)RebuildPages); };
        panel.Controls.Add(swatch);
        x += Theme.S(28);
      }
      x += Theme.S(20);
    }
    return panel;
  }

  /// <summary>
  /// Reset: refused in a match; after the confirmation, stops the guard and clears the user data
  /// on a worker, then reopens the program.
  /// </summary>
  private void ResetAppData() {
    if (gameMode.InMatch) { MessageBox.Show(this, Lang.T("wipe.ingame"), App.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
    if (MessageBox.Show(this, Lang.T("wipe.confirm"), App.DisplayName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
    DataOperationProgressCard card = ShowProgressCard(Lang.T("wipe.progress.stop"));
    bool stopped = false;
    ThreadPool.QueueUserWorkItem(delegate {
      ResetDataReport report = AppDataReset.Execute(Paths.Data, () => stopped = StopRuntime(), text => PostSettings(() => card.Status.Text = text));
      PostSettings(() => DataOperationCompletion.CompleteReset(report, stopped,
          text => MessageBox.Show(this, text, App.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning),
          () => { Program.ReopenAfterExit = true; MessageBox.Show(this, Lang.T("wipe.done"), App.DisplayName); Close(); },
          () => card.Dispose()));
    });
  }

  /// <summary>
  /// Uninstall: refused in a match; stops the guard (which restores the session), restores the
  /// recorded system changes, deletes the startup task, clears the data, hands the executable to
  /// the --finish-uninstall copy and exits. Each unfinished restore or task removal is one skipped
  /// item.
  /// </summary>
  private void Uninstall() {
    if (gameMode.InMatch) { MessageBox.Show(this, Lang.T("uninstall.ingame"), App.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
    if (MessageBox.Show(this, Lang.T("uninstall.confirm"), App.DisplayName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
    DataOperationProgressCard card = ShowProgressCard(Lang.T("wipe.progress.stop"));
    ThreadPool.QueueUserWorkItem(delegate {
      var report = new UninstallReport { RuntimeStopped = StopRuntime() };
      string taskFailure = null;
      if (report.RuntimeStopped) {
        Action<string> progress = text => PostSettings(() => card.Status.Text = text);
        int skipped = RestoreRecorded(progress);
        report.StartupRemoved = TaskHelper.Remove(out taskFailure);
        ResetDataReport data = AppDataReset.ClearStoppedData(Paths.Data, progress);
        report.Cleared = data.Completed; report.Files = data.Files; report.Failure = data.Failure;
        report.Warnings = data.Warnings + skipped + (report.StartupRemoved ? 0 : 1);
      } else report.Failure = Lang.T("wipe.stopfail");
      string failure = null;
      bool started = report.RuntimeStopped && UninstallFinalizer.Launch(Application.ExecutablePath, out failure);
      PostSettings(() => DataOperationCompletion.CompleteUninstall(report, started, failure,
          (warning, text) => MessageBox.Show(this, report.RuntimeStopped && !report.StartupRemoved ? text + "\r\n\r\n" + Lang.F("uninstall.taskfail", taskFailure) : text,
              App.DisplayName, MessageBoxButtons.OK, warning ? MessageBoxIcon.Warning : MessageBoxIcon.Information),
          () => { card.Dispose(); Close(); }));
    });
  }

  /// <summary>
  /// The uninstall's restores of the recorded system changes, each tried, logged and shown as
  /// progress; a failed one keeps its records. Returns how many did not finish.
  /// </summary>
  internal static int RestoreRecorded(Action<string> progress) {
    int failed = 0;
    void Restore(string name, Func<bool> step) {
      progress(PerformancePolicy.Text("正在还原记录的系统改动：", "Restoring recorded system changes: ") + name);
      bool done;
      try { done = step(); } catch (Exception e) { done = false; name += " | " + e.GetType().Name; }
      if (done) Logger.Info("卸载还原 | " + name + " | 完成");
      else { Logger.Warn("卸载还原 | " + name + " | 未完成"); failed++; }
    }
    string failure;
    Restore("privacy", () => PrivacyControl.RestoreAll(out failure));
    Restore("quantum", QuantumRecovery.RestoreAll);
    Restore("performance", () => {
      bool all = true;
      List<PerformanceActionStore.Receipt> receipts = PerformanceActionStore.All();
      receipts.Reverse();
      foreach (PerformanceActionStore.Receipt receipt in receipts)
        if (!PrivacyControl.IsAction(receipt.Id) && receipt.Id != PerformanceActionCatalog.Quantum) all &= PerformanceTuning.RestorePerformanceReceipt(receipt);
      return all;
    });
    Restore("hags", HagsPreference.Restore);
    Restore("amdsam", AmdSamPreference.Restore);
    Restore("windowed", () => !DirectXGlobalPreference.Windowed.HasResidue || DirectXGlobalPreference.Windowed.Restore());
    Restore("vrr", () => !DirectXGlobalPreference.Vrr.HasResidue || DirectXGlobalPreference.Vrr.Restore());
    Restore("laboratory", () => !LaboratoryPower.HasResidue && !LaboratoryGpu.HasResidue || LaboratorySession.Recover());
    foreach (RepairTweak tweak in RepairCatalog.All) Restore("checkup " + tweak.Key, () => !tweak.RepairedByPavise() || tweak.Restore());
    Restore("checkup irq", () => !GpuIrqCheck.HasResidue || GpuIrqCheck.RestoreAll());
    Restore("apppref", AppGpuPreferenceManager.Shared.RestoreAll);
    return failed;
  }

  /// <summary>Stops the guard; true once it no longer runs.</summary>
  private bool StopRuntime() {
    gameMode.Stop(Lang.T("wipe.progress.stop"));
    return !gameMode.IsRunning;
  }

  private DataOperationProgressCard ShowProgressCard(string status) {
    var card = new DataOperationProgressCard();
    card.Status.Text = status;
    card.Location = new Point((ClientSize.Width - card.Width) / 2, (ClientSize.Height - card.Height) / 2);
    Controls.Add(card);
    card.BringToFront();
    return card;
  }

  private void PostSettings(Action action) {
    if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
  }
}
}
