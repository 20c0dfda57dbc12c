using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// Header parts: the performance-feature drawer trigger, the strategy flyout trigger and the
/// one-click preset strip. The drawer and the flyout are shown over the page area and close on a
/// mouse press anywhere else in the window.
/// </summary>
internal sealed partial class PanelForm {
  internal const string LaptopPerformanceKey = "AutoLaptopPerformanceV2";
  private ConfigurationPresetStrip presetStrip;
  private ConfigurationPresetRuntime presetRuntime;
  private RogLinkButton drawerTrigger, strategyTrigger;
  private StrategyFlyout flyout;
  private PerformanceDrawer drawer;
  private int presetGeneration, drawerCategory;
  private readonly Timer headerTimer = new Timer { Interval = 1000 };

  private void BuildHeaderParts() {
    presetRuntime = new ConfigurationPresetRuntime(new ConfigurationPresetBackend(gameMode),
        () => System.Threading.Volatile.Read(ref presetGeneration), work => !gameMode.InMatch && work());
    presetStrip = new ConfigurationPresetStrip();
    presetStrip.GuideRequested += OpenPresetGuide;
    drawerTrigger = new RogLinkButton("", "", "chart") { Name = "PerformanceDrawerTrigger", External = false };
    strategyTrigger = new RogLinkButton("", "", "settings") { Name = "StrategyFlyoutTrigger", External = false };
    flyout = new StrategyFlyout { Visible = false, Trigger = strategyTrigger };
    flyout.Dismiss = () => flyout.Visible = false;
    BindStrategyFlyout(flyout, gameMode, PresetInputsChanged);
    strategyTrigger.Click += (s, e) => {
      if (flyout.Visible) { flyout.Visible = false; return; }
      LoadStrategy(flyout, gameMode);
      flyout.FitViewport(new Size(ClientSize.Width - Theme.S(24), ClientSize.Height - HeaderHeight - Theme.S(16)));
      flyout.Location = new Point(Math.Max(Theme.S(12), strategyTrigger.Right - flyout.Width), HeaderHeight + Theme.S(4));
      flyout.Visible = true;
      flyout.BringToFront();
    };
    drawerTrigger.Click += (s, e) => ToggleDrawer();
    strategyTrigger.TextChanged += (s, e) => PerformLayout();
    drawerTrigger.TextChanged += (s, e) => PerformLayout();
    Controls.AddRange(new Control[] { presetStrip, strategyTrigger, drawerTrigger, flyout });
    headerTimer.Tick += (s, e) => { if (ShouldRunUi(Visible, WindowState)) UpdateHeaderParts(); };
    headerTimer.Start();
    UpdateHeaderParts();
    FormClosed += (s, e) => { headerTimer.Stop(); presetRuntime.Cancel(); presetRuntime.WaitForCompletion(3000); };
    Disposed += (s, e) => headerTimer.Dispose();
  }

  private void LayoutHeaderParts(int right) {
    // OnLayout runs already while the constructor sets the size, before the parts exist.
    if (presetStrip == null) return;
    int height = Theme.S(40), top = (HeaderHeight - height) / 2, gap = Theme.S(8);
    // A trigger is as wide as its title needs (English titles are longer), at least 128.
    Func<Control, int> width = c => Theme.S(DsMetrics.Link.TextX + DsMetrics.Link.RightPad) + Math.Max(Theme.S(49), TextRenderer.MeasureText(c.Text, DsType.Font(DsText.Body, true)).Width);
    presetStrip.SetBounds(right - presetStrip.PreferredStripWidth, top, presetStrip.PreferredStripWidth, height);
    strategyTrigger.SetBounds(presetStrip.Left - gap - width(strategyTrigger), top, width(strategyTrigger), height);
    drawerTrigger.SetBounds(strategyTrigger.Left - gap - width(drawerTrigger), top, width(drawerTrigger), height);
    if (drawer != null) drawer.Bounds = PageArea;
  }

  /// <summary>The area of the pages below the navigation strip (as OnLayout places them).</summary>
  private Rectangle PageArea {
    get { int top = HeaderHeight + Theme.S(40); return new Rectangle(0, top, ClientSize.Width, Math.Max(1, ClientSize.Height - top)); }
  }

  /// <summary>Texts follow the language; the strip follows the current preset, the apply work and the match.</summary>
  private void UpdateHeaderParts() {
    drawerTrigger.Text = drawerTrigger.AccessibleName = PerformancePolicy.Text("性能调优", "Tuning");
    strategyTrigger.Text = strategyTrigger.AccessibleName = flyout.AccessibleName = DsLabels.Pick("策略设置", "Strategy settings");
    presetStrip.SetState(presetRuntime.CurrentPreset, presetRuntime.Busy, !gameMode.InMatch,
        gameMode.InMatch ? PerformancePolicy.Text("对局中不应用一键配置", "Presets are not applied during a match") : "");
  }

  private void PresetInputsChanged() { System.Threading.Interlocked.Increment(ref presetGeneration); }

  /// <summary>Opens the drawer built afresh (texts follow the language and scale), or closes it.</summary>
  private void ToggleDrawer() {
    if (drawer != null) {
      drawerCategory = drawer.Category;
      Controls.Remove(drawer);
      drawer.Dispose();
      drawer = null;
      return;
    }
    drawer = new PerformanceDrawer(new ConfigurationPresetBackend(gameMode), gameMode.PerformanceActionState) { Trigger = drawerTrigger, Bounds = PageArea };
    drawer.Changed = PresetInputsChanged;
    drawer.Dismiss = () => BeginInvoke((Action)delegate { if (drawer != null) ToggleDrawer(); });
    // The category is shown once the drawer has a window: Mono lays out the scroll bar of a grid
    // made visible earlier only when it is shown again.
    Controls.Add(drawer);
    drawer.Bar.Select(drawerCategory, true);
    drawer.Grids[drawer.Category].Visible = true;
    drawer.BringToFront();
    flyout.BringToFront();
    drawer.RefreshAll();
  }

  /// <summary>Opens the drawer at the category of the card key and scrolls that card into view.</summary>
  private void OpenDrawerAt(string key) {
    if (drawer == null) ToggleDrawer();
    PerformanceFeatureCard card = drawer.Cards[key].Card;
    int category = Array.FindIndex(drawer.Grids, grid => grid.Contains(card));
    drawer.Bar.Select(category, true);
    drawer.Grids[category].Reveal(card);
  }

  private void OpenPresetGuide() {
    using (ConfigurationPresetGuideDialog dialog = new ConfigurationPresetGuideDialog(presetRuntime.CurrentPreset)) {
      dialog.ApplyRequested += kind => ApplyPreset(presetRuntime, dialog, kind, () => {
        PresetInputsChanged();
        UpdateHeaderParts();
        if (drawer != null) drawer.RefreshAll();
      });
      dialog.ShowDialog(this);
    }
    UpdateHeaderParts();
  }

  /// <summary>
  /// Applies the preset in the background; the dialog shows the result (or why it did not start)
  /// and done runs on the window's thread afterwards.
  /// </summary>
  internal static bool ApplyPreset(ConfigurationPresetRuntime runtime, ConfigurationPresetGuideDialog dialog, ConfigurationPresetKind kind, Action done) {
    dialog.SetBusy(true);
    bool started = runtime.TryApply(kind, null, result => PerformanceDrawer.Post(dialog, () => {
      dialog.ShowIssue(PresetReport(result));
      done();
    }));
    if (!started) dialog.ShowIssue(Lang.T("configpreset.busy"));
    return started;
  }

  internal static string PresetReport(ConfigurationPresetResult result) {
    string text = result.Summary;
    foreach (ConfigurationPresetItemResult item in result.Items)
      if (item.Status != ConfigurationPresetItemStatus.Applied && item.Status != ConfigurationPresetItemStatus.Unchanged)
        text += "\n" + (item.Status == ConfigurationPresetItemStatus.Pending ? PerformancePolicy.Text("待验证", "Awaiting verification")
            : Lang.T(item.Status == ConfigurationPresetItemStatus.Failed ? "configpreset.status.failed" : "configpreset.status.skipped"))
            + " · " + item.Title + (string.IsNullOrEmpty(item.Detail) ? "" : ": " + item.Detail);
    return text;
  }

  /// <summary>
  /// The flyout saves what the user picks: scene (locked during a match), background governance
  /// off / normal / aggressive, match power plan (managed, don't switch, or the saved plan) and
  /// the laptop vendor mode; changed runs after each saved change.
  /// </summary>
  internal static void BindStrategyFlyout(StrategyFlyout flyout, GameMode mode, Action changed) {
    flyout.Scene.IndexChanged = index => {
      if (!mode.InMatch && Settings.SaveStrDurable("PerformancePreset", index.ToString(CultureInfo.InvariantCulture))) changed();
      LoadStrategy(flyout, mode);
    };
    flyout.BackgroundGovernance.SelectionChanged += index => {
      if (Settings.SaveDurable("GmSuppress", index > 0) && (index == 0 || mode.TrySetBackgroundGovernanceMode(index - 1))) changed();
      LoadStrategy(flyout, mode);
    };
    flyout.Power.SelectionChanged += index => {
      if (index < 2 && Settings.SaveStrDurable(PowerPlan.ChoiceKey, index == 0 ? "managed" : "off")) changed();
      LoadStrategy(flyout, mode);
    };
    flyout.LaptopPerformance.CheckedChanged += (s, e) => {
      if (Settings.SaveDurable(LaptopPerformanceKey, flyout.LaptopPerformance.Checked)) changed();
      LoadStrategy(flyout, mode);
    };
  }

  /// <summary>Shows the saved choices in the flyout without raising its events.</summary>
  internal static void LoadStrategy(StrategyFlyout flyout, GameMode mode) {
    PolicySnapshot policy = PolicyResolver.Global();
    flyout.Scene.Labels = new[] { ModeButton.ModeName(PerformancePreset.Standard), ModeButton.ModeName(PerformancePreset.Competitive) };
    flyout.BackgroundGovernance.SetItems(new[] { Lang.T("background.governance.off"), Lang.T("background.governance.normal"), Lang.T("background.governance.aggressive") });
    flyout.Scene.Index = policy.Preset == PerformancePreset.Competitive ? 1 : 0;
    flyout.Scene.Enabled = !mode.InMatch;
    flyout.Scene.AccessibleDescription = mode.InMatch ? Lang.T("mode.locked.ingame") : Lang.T(policy.Preset == PerformancePreset.Competitive ? "mode.pick.competitive" : "mode.pick.standard");
    int level = BackgroundGovernancePolicy.Load();
    flyout.BackgroundGovernance.SetSilently(policy.SuppressBackground ? level + 1 : 0);
    flyout.BackgroundGovernance.AccessibleDescription = Lang.T(!policy.SuppressBackground ? "background.governance.status.off"
        : level == BackgroundGovernancePolicy.Aggressive ? "background.governance.status.aggressive" : "background.governance.status.normal")
        + "\n" + Lang.T("background.governance.detail");
    flyout.RefreshBackgroundGovernanceInformation();
    string plan = PowerPlan.EffectivePlanId;
    List<string> plans = new List<string> { Lang.T("plan.pick.auto"), Lang.T("plan.pick.off") };
    if (plan != "managed" && plan != "off") {
      string name = null;
      bool gone;
      try { name = Native.PowerSchemeName(new Guid(plan), out gone); } catch (Exception) { }
      plans.Add(name ?? plan);
    }
    flyout.Power.SetItems(plans.ToArray());
    flyout.Power.SetSilently(plan == "managed" ? 0 : plan == "off" ? 1 : 2);
    flyout.Power.Enabled = !PowerPlan.HandheldBypass;
    flyout.LaptopPerformance.SetSilently(Settings.Load(LaptopPerformanceKey, false));
    flyout.SetLaptopPerformance(mode.LaptopPerformanceSupported);
  }
}

/// <summary>
/// The performance-feature drawer: the category bar over one grid per category. Each card shows a
/// setting of the feature catalogue, reads and writes it through the configuration back end (or
/// the HAGS / SAM preferences and the quantum profile), and shows its status and lock texts.
/// Reads and writes run on the thread pool.
/// </summary>
internal sealed class PerformanceDrawer : DBPanel, IMessageFilter {
  private static readonly string[] LabStrategies = { "default", "threshold", "disabled" };
  private static readonly string[] BadStates = { "failed", "restore-failed", "stopped", "unverified", "unsupported" };
  private const string Lifetimes = "LPESR";
  private static readonly string[] CategoryLabels = { "游戏与后台|Game & background", "图形|Graphics", "系统|System", "实验室|Laboratory" };
  /// <summary>
  /// key, "category lifetime restart" (lifetime letter = PerformanceLifetime L/P/E/S/R, restart =
  /// PerformanceRestartScope 0/1/2), title, description: "@lang.key" or "zh|en"; empty = the text
  /// of the action, privacy or preset catalogue.
  /// </summary>
  private static readonly string[][] Features = {
    new[] { "GmCacheWarmV2", "0P0", "@gm.cachewarm", "@gm.cachewarm.sub" },
    new[] { "GmEnglishInputV1", "0E0", "@gm.englishinput", "入局时为游戏窗口切换一次英文输入布局，退局不自动切回。|Switches the game window to an English input layout once at match entry; not switched back afterwards." },
    new[] { "GmPauseUpdate", "0S0", "@gm.pausewu", "对局中暂停可控制的 Windows 更新活动，退局恢复。|Pauses controllable Windows Update activity during matches; resumed afterwards." },
    new[] { "GmStandbyCleanerV2", "0S0", "@gm.standbycleaner", "按待机列表大小、可用内存与轮询阈值清理待机内存；清理可能短暂卡顿。|Purges the standby list by list size, free memory and polling thresholds; a purge may briefly stutter." },
    new[] { "GmMmcss", "0R0", "@auto.mmcss", "SystemResponsiveness=10、Games 调度类 High、NoLazyMode=1；守护期间写入，关闭或退出恢复。|SystemResponsiveness 10, Games task High, NoLazyMode 1; written while protection is on, restored when it stops." },
    new[] { "GameDvrOff", "0R0", "@set.dvr", "守护期间关闭 Windows 后台游戏录制，即时回放与录制热键不可用。|Turns off Windows background game capture while protection is on; instant replay and capture hotkeys are unavailable." },
    new[] { "AutoGameMitigationsV1", "0L1", "", "" },
    new[] { "AutoNtfsShortNamesV1", "0L0", "", "" },
    new[] { "NvVrrWindowed", "1S0", "@set.nvvrr", "@set.nvvrr.n" },
    new[] { "GmIntelEnduranceV1", "1S0", "@set.intel.endurance", "@set.intel.endurance.n" },
    new[] { "NvMaxPerf", "1L1", "@set.nvmax", "@set.nvmax.n" },
    new[] { "NvLowLat", "1L1", "@set.lowlatency", "@set.nvll.n" },
    new[] { "NvShaderCache", "1L1", "@set.nvshader", "@set.nvshader.n" },
    new[] { "AutoOpenGlThreadsV1", "1L1", "", "" },
    new[] { "Hags", "1L2", "@set.hags", "开启或关闭硬件加速 GPU 调度，重启电脑后生效；原配置按记录恢复。|Turns hardware-accelerated GPU scheduling on or off after a PC restart; the original setting is restored from its record." },
    new[] { "WindowedOptimizations", "1L1", "窗口化游戏优化|Windowed game optimizations", "开启或关闭窗口/无边框游戏优化，重启游戏生效；原配置按记录恢复。|Turns windowed/borderless game optimizations on or off after a game restart; the original setting is restored from its record." },
    new[] { "VariableRefreshRate", "1L1", "Windows 可变刷新率补充|Windows variable refresh rate", "开启或关闭 DX11 全屏可变刷新率补充，重启游戏生效；原配置按记录恢复。|Turns the DX11 full-screen variable refresh rate supplement on or off after a game restart; the original setting is restored from its record." },
    new[] { "AmdSam", "1L2", "@set.amdsam", "开启或关闭 AMD Smart Access Memory，需 BIOS 开启 ReBAR/Above 4G，重启后生效。|Turns AMD Smart Access Memory on or off; needs ReBAR/Above 4G in the BIOS and a restart." },
    new[] { "EnvPerformanceBundleV1", "2L2", "系统性能增强|System performance bundle", "联动关闭 VBS/Hypervisor、CPU 软件缓解、NTFS 最后访问时间更新与交流音频省电；关闭恢复原值，需重启电脑。|Turns off VBS/hypervisor, CPU software mitigations, NTFS last-access updates and AC audio idle together; off restores the originals. PC restart required." },
    new[] { "EnvCpuMitigationsV1", "2L2", "", "" },
    new[] { "EnvStoragePowerGroupV1", "2L2", "存储设备电源管理|Storage power management", "联动 StorPort 磁盘空闲、控制器运行时省电与 D3Cold 三项，仅修改已登记配置；关闭恢复原值，需重启。|Disk idle, controller runtime power and D3Cold for registered StorPort devices together; off restores the originals. Restart required." },
    new[] { "AutoTimerTick", "2L2", "@set.timertick", "@env.timertick.manual" },
    new[] { "AutoGlobalTimer", "2L2", "@set.gtimer", "@env.gtimer.manual" },
    new[] { "EnvQuantumProfileV1", "2L0", "", "" },
    new[] { "EnvPrivacyNtfsMemoryV1", "2L2", "", "" },
    new[] { "EnvPrivacyBackgroundGlobalV1", "2L2", "", "" },
    new[] { "LabEppYieldV1", "3S0", "", "GPU 繁忙且 CPU 有余量时调低 EPP，把共享功耗让给显卡；验证失败即回退。|Lowers EPP to yield shared power to a busy GPU while the CPU has headroom; reverts when verification fails." },
    new[] { "LabGpuClockMaxV1", "3S0", "", "请求驱动支持的最高核心频率，仍受温度与功耗限制；退局恢复。|Requests the highest core clock the driver supports, still bound by heat and power; restored after the match." },
    new[] { "LabGpuPowerMaxV1", "3S0", "", "请求驱动允许的最大 GPU 功耗上限，不改电压；关闭或退局恢复。|Requests the highest GPU power limit the driver allows without touching voltage; restored when off or after the match." },
    new[] { "LabAudioLowBufferV1", "3S0", "", "为默认输出申请较短的共享音频周期并读回，跳过蓝牙；可能爆音。|Requests a shorter shared audio period for the default output and reads it back, skipping Bluetooth; may crackle." },
    new[] { "LabCpuIdleStrategyV1", "3S0", "", "跟随计划、提高空闲门槛或禁止 CPU 空闲，覆盖当前电源计划；退局恢复原值。|Follow the plan, raise the idle threshold or disable CPU idle on the current power plan; restored after the match." },
    new[] { LaboratoryClockRepair.Key, "3L2", "@env.lab.clockrepair", "" },
    new[] { LaboratoryAudioEffects.Key, "3L0", "@env.lab.audioeffects", "" }
  };

  internal sealed class Feature {
    internal string Key;
    internal ConfigurationPresetEntry Entry;
    internal PerformanceFeatureCard Card;
    internal FxControl Host;
  }

  private readonly IConfigurationPresetBackend backend;
  private readonly Func<string, string> actionState;
  internal readonly PerformanceCategoryBar Bar;
  internal readonly PerformanceFeatureGrid[] Grids = new PerformanceFeatureGrid[4];
  internal readonly Dictionary<string, Feature> Cards = new Dictionary<string, Feature>(StringComparer.Ordinal);
  /// <summary>Runs reads and writes (the thread pool).</summary>
  internal Func<System.Threading.WaitCallback, bool> Queue = work => System.Threading.ThreadPool.QueueUserWorkItem(work);
  internal Action Changed;
  internal Action Dismiss;
  internal Control Trigger;
  private bool filtering;

  internal int Category { get; private set; }

  /// <summary>actionState gives the state of an automatic per-game action (the session engine runs them).</summary>
  internal PerformanceDrawer(IConfigurationPresetBackend backend, Func<string, string> actionState) {
    this.backend = backend;
    this.actionState = actionState;
    Name = "PerformanceDrawer";
    BackColor = Theme.Bg;
    Bar = new PerformanceCategoryBar(Array.ConvertAll(CategoryLabels, Words)) { Name = "PerformanceCategories" };
    Bar.SelectionChanged = ShowCategory;
    for (int i = 0; i < Grids.Length; i++) Grids[i] = new PerformanceFeatureGrid { Name = "PerformanceGrid" + i, Visible = false };
    PrivacyOptionsPanel privacy = new PrivacyOptionsPanel { Name = "PrivacyOptions" };
    char[] lifetimes = new char[Grids.Length];
    foreach (string[] row in Features) {
      int category = row[1][0] - '0';
      PerformanceLifetime lifetime = (PerformanceLifetime)Lifetimes.IndexOf(row[1][1]);
      Feature feature = Create(row, lifetime);
      Cards[feature.Key] = feature;
      if (lifetimes[category] != row[1][1]) {
        lifetimes[category] = row[1][1];
        Grids[category].Controls.Add(new PerformanceSectionHeading { Text = PerformanceSectionHeading.LifetimeTitle(lifetime), Lifetime = lifetime });
      }
      if (!PrivacyControl.IsAction(feature.Key)) Grids[category].Controls.Add(feature.Card);
      else {
        privacy.Controls.Add(feature.Card);
        if (privacy.Parent == null) Grids[category].Controls.Add(privacy);
      }
    }
    // The application GPU preferences close the Graphics category; their card opens the dialog.
    PerformanceFeatureCard apps = new PerformanceFeatureCard {
      Name = "AppGpuPreferences", Title = Lang.T("set.apppref"), Lifetime = PerformanceLifetime.Persistent, RestartScope = PerformanceRestartScope.ProcessRestart, IconKey = "gpu",
      Desc = Words("为选定程序设置省电显卡偏好，下次启动该程序生效；原偏好按记录恢复。|Sets chosen programs to the power-saving GPU preference from their next launch; the original preference is restored from its record.")
    };
    PillButton open = new PillButton(Words("管理|Manage"), BtnKind.Secondary) { Name = "AppGpuPreferencesOpen", Width = Theme.S(120) };
    open.Click += (s, e) => { using (AppGpuPreferenceDialog dialog = new AppGpuPreferenceDialog(AppGpuPreferenceManager.Shared)) dialog.ShowDialog(FindForm()); };
    apps.Host(open);
    Grids[1].Controls.Add(apps);
    Controls.AddRange(Grids);
    Controls.Add(Bar);
    foreach (PerformanceFeatureGrid grid in Grids) grid.Complete();
  }

  internal static string Words(string text) {
    if (string.IsNullOrEmpty(text)) return "";
    if (text[0] == '@') return Lang.T(text.Substring(1));
    int bar = text.IndexOf('|');
    return PerformancePolicy.Text(text.Substring(0, bar), text.Substring(bar + 1));
  }

  private Feature Create(string[] row, PerformanceLifetime lifetime) {
    string key = row[0];
    PerformanceAction action = PerformanceActionCatalog.Find(key);
    PrivacyAction privacy = PrivacyActionCatalog.Find(key);
    ConfigurationPresetEntry entry = Array.Find(ConfigurationPresetCatalog.Entries, e => e.Key == key);
    string title = row[2].Length > 0 ? Words(row[2]) : action != null ? action.Title : privacy != null ? privacy.Title : entry.Title;
    Feature feature = new Feature { Key = key, Entry = entry ?? new ConfigurationPresetEntry(key, title, title, "0", "1", row[1][2] == '2') };
    feature.Card = new PerformanceFeatureCard {
      Name = key, Title = title, Lifetime = lifetime, RestartScope = (PerformanceRestartScope)(row[1][2] - '0'),
      Desc = row[3].Length > 0 ? Words(row[3]) : action != null ? action.Detail : privacy != null ? privacy.Detail : "",
      IconKey = new[] { "game", "gpu", "chip", "pulse" }[row[1][0] - '0']
    };
    if (key == PerformanceActionCatalog.Quantum) {
      QuantumProfilePicker picker = new QuantumProfilePicker { Name = key + "Picker" };
      picker.SetSilently(QuantumProfiles.Selected);
      picker.SelectionChanged += (s, e) => Apply(feature, picker.SelectedIndex.ToString(CultureInfo.InvariantCulture));
      feature.Host = picker;
    } else if (key == "LabCpuIdleStrategyV1") {
      TechSelect select = new TechSelect { Name = key + "Select", AccessibleName = title };
      select.SetItems(new[] { Words("跟随计划|Follow the plan"), Words("提高空闲门槛|Raise the idle threshold"), Words("禁止 CPU 空闲|Disable CPU idle") });
      select.SelectionChanged += index => Apply(feature, LabStrategies[index]);
      feature.Host = select;
    } else if (IsManual(key)) {
      // The laboratory's retired manual actions: one button that restores a recorded change, as Inspect allows.
      PillButton button = new PillButton(Words("恢复|Restore"), BtnKind.Secondary) { Name = key + "Action", AccessibleName = title, Width = Theme.S(120) };
      button.Click += (s, e) => Apply(feature, "0");
      feature.Host = button;
    } else {
      Toggle toggle = new Toggle { Name = key + "Toggle", PerformanceConsole = true, AccessibleName = title };
      toggle.CheckedChanged += (s, e) => Apply(feature, OnOffValue(key, toggle.Checked));
      feature.Host = toggle;
    }
    feature.Card.Host(feature.Host);
    return feature;
  }

  private static string OnOffValue(string key, bool on) {
    if (key == "NvLowLat") return on ? "on" : "off";
    if (!on) return "0";
    return key == PerformanceActionCatalog.CpuMitigations && !PerformanceTuning.CpuMitigationsExpansionSupported() ? "legacy" : "1";
  }

  private void ShowCategory(int index) {
    Category = index;
    for (int i = 0; i < Grids.Length; i++) Grids[i].Visible = i == index;
  }

  /// <summary>Reads every card's value, status and lock again.</summary>
  internal void RefreshAll() {
    foreach (Feature feature in Cards.Values) {
      Feature current = feature;
      if (!Queue(_ => Refresh(current, null, false))) Show(current, null, "", false, Lang.T("env.graphics.unknown"));
    }
  }

  /// <summary>Saves the card's new value through its back end, then shows what it reads back.</summary>
  internal void Apply(Feature feature, string value) {
    feature.Host.Busy = true;
    if (Changed != null) Changed();
    if (!Queue(_ => {
      string detail;
      bool ok;
      try { ok = Write(feature, value, out detail); }
      catch (Exception error) { ok = false; detail = error.Message; }
      Refresh(feature, string.IsNullOrEmpty(detail) && !ok ? Lang.T("env.performance.failed") : detail, !ok);
    })) Show(feature, null, Lang.T("env.performance.failed"), true, "");
  }

  private static bool IsManual(string key) { return key == LaboratoryClockRepair.Key || key == LaboratoryAudioEffects.Key; }

  private bool Write(Feature feature, string value, out string detail) {
    detail = "";
    if (IsManual(feature.Key)) {
      string error = "";
      bool clock = feature.Key == LaboratoryClockRepair.Key;
      bool ok = LaboratoryManualActions.Run(() => clock ? LaboratoryClockRepair.Restore(out error) : LaboratoryAudioEffects.Restore(out error));
      detail = error;
      return ok;
    }
    DirectXGlobalPreference directX = DirectX(feature.Key);
    if (directX != null) {
      bool ok = value == "1" ? directX.Enable() : directX.Disable();
      if (!ok) detail = Lang.T("env.graphics.failed");
      return ok;
    }
    if (feature.Key == "Hags" || feature.Key == "AmdSam") {
      bool ok = feature.Key == "Hags" ? HagsPreference.Set(value == "1") : AmdSamPreference.Set(value == "1");
      if (!ok) detail = Lang.T("env.graphics.failed");
      return ok;
    }
    if (feature.Key != PerformanceActionCatalog.Quantum) return backend.Write(feature.Entry, value, null, out detail);
    Func<int, bool> set = index => {
      using (System.Threading.ManualResetEvent done = new System.Threading.ManualResetEvent(false)) {
        if (!PerformanceTuning.SetQuantumProfile(index, () => done.Set())) return false;
        done.WaitOne();
        return true;
      }
    };
    if (!set(int.Parse(value, CultureInfo.InvariantCulture))) {
      detail = Lang.T("env.performance.savefail");
      return false;
    }
    string state = PerformanceTuning.State(feature.Key);
    detail = PerformanceTuning.Label(state);
    if (Array.IndexOf(BadStates, state) < 0) return true;
    // A failed enable is withdrawn, as the preset path does.
    if (value != "0" && state != "working") set(0);
    return false;
  }

  private static DirectXGlobalPreference DirectX(string key) {
    return key == "WindowedOptimizations" ? DirectXGlobalPreference.Windowed : key == "VariableRefreshRate" ? DirectXGlobalPreference.Vrr : null;
  }

  private string Read(Feature feature) {
    bool supported, on;
    DirectXGlobalPreference directX = DirectX(feature.Key);
    if (directX != null) return directX.Supported && directX.TryReadState(out on) ? (on ? "1" : "0") : null;
    if (feature.Key == "Hags") return HagsTweak.TryQueryState(out supported, out on) && supported ? (on ? "1" : "0") : null;
    if (feature.Key == "AmdSam") return AdlxTweaks.SamGet(out supported, out on) && supported ? (on ? "1" : "0") : null;
    return backend.Read(feature.Entry);
  }

  /// <summary>
  /// On a worker: the stored value, the action's own state as status (or the given detail), and
  /// as lock why an off feature cannot be turned on here.
  /// </summary>
  private void Refresh(Feature feature, string detail, bool failed) {
    string value = null, status = detail ?? "", lockText = "";
    if (IsManual(feature.Key)) {
      LaboratoryManualState state = feature.Key == LaboratoryClockRepair.Key ? LaboratoryClockRepair.Inspect() : LaboratoryAudioEffects.Inspect();
      Post(this, () => ShowManual(feature, state, status, failed));
      return;
    }
    try {
      value = Read(feature);
      if (detail == null) {
        PerformanceAction action = PerformanceActionCatalog.Find(feature.Key);
        string state = PrivacyControl.IsAction(feature.Key) ? PrivacyControl.State(feature.Key).State
            : action != null && !action.Environment ? actionState(feature.Key) ?? "" : PerformanceTuning.State(feature.Key);
        status = PrivacyControl.IsAction(feature.Key) ? PrivacyControl.State(feature.Key).Detail : state.Length == 0 ? "" : PerformanceTuning.Label(state);
        failed = Array.IndexOf(BadStates, state) >= 0;
      }
      if (value == null) lockText = Lang.T("env.graphics.unknown");
      else if (!ConfigurationPresetEntry.IsEnabled(value)) {
        ConfigurationPresetAvailability availability = backend.Inspect(feature.Entry);
        if (availability == null || !availability.Available) lockText = availability == null || string.IsNullOrEmpty(availability.Detail) ? Lang.T("lock.na") : availability.Detail;
      }
    } catch (Exception error) {
      lockText = Lang.T("env.graphics.unknown") + " (" + error.GetType().Name + ")";
    }
    Post(this, () => Show(feature, value, status, failed, lockText));
  }

  private void Show(Feature feature, string value, string status, bool failed, string lockText) {
    bool on = ConfigurationPresetEntry.IsEnabled(value);
    Toggle toggle = feature.Host as Toggle;
    if (toggle != null) toggle.SetSilently(on);
    TechSelect select = feature.Host as TechSelect;
    if (select != null) select.SetSilently(Math.Max(0, Array.IndexOf(LabStrategies, value)));
    QuantumProfilePicker picker = feature.Host as QuantumProfilePicker;
    if (picker != null) picker.SetSilently(QuantumProfiles.Selected);
    feature.Host.Busy = false;
    feature.Host.Enabled = lockText.Length == 0 || on;
    feature.Card.StatusRequiresAttention = failed;
    feature.Card.SetStatus(status, failed ? Theme.Warning : Theme.Dim);
    feature.Card.SetLock(lockText, lockText.Length > 0 && !on);
  }

  /// <summary>A manual action's card: the inspected summary and reason, and restore when offered.</summary>
  private void ShowManual(Feature feature, LaboratoryManualState state, string status, bool failed) {
    PillButton button = (PillButton)feature.Host;
    button.Busy = false;
    button.Enabled = state.CanRestore;
    feature.Card.Summary = state.Summary;
    feature.Card.Invalidate();
    feature.Card.StatusRequiresAttention = failed;
    feature.Card.SetStatus(status, failed ? Theme.Warning : Theme.Dim);
    feature.Card.SetLock(state.Reason, !button.Enabled);
  }

  /// <summary>Runs work on the control's thread; before the control has a window, at once.</summary>
  internal static void Post(Control control, Action work) {
    try {
      if (control.IsHandleCreated) control.BeginInvoke(work);
      else if (!control.IsDisposed) work();
    } catch (InvalidOperationException) { }
  }

  protected override void OnLayout(LayoutEventArgs e) {
    base.OnLayout(e);
    int margin = Theme.S(20);
    Bar.SetBounds(margin, Theme.S(8), Math.Max(1, Width - margin * 2), Theme.S(40));
    foreach (PerformanceFeatureGrid grid in Grids)
      grid.SetBounds(margin - Theme.S(8), Bar.Bottom + Theme.S(8), Math.Max(1, Width - (margin - Theme.S(8)) * 2), Math.Max(1, Height - Bar.Bottom - Theme.S(16)));
  }

  protected override void OnPaintBackground(PaintEventArgs e) { WorkspaceCanvasSurface.Paint(e.Graphics, this, e.ClipRectangle); }

  protected override void OnVisibleChanged(EventArgs e) {
    base.OnVisibleChanged(e);
    if (Visible && !filtering) { Application.AddMessageFilter(this); filtering = true; }
    else if (!Visible && filtering) { Application.RemoveMessageFilter(this); filtering = false; }
  }

  /// <summary>
  /// A mouse press on another control of this window (not the drawer or its trigger) dismisses
  /// the drawer; pop-ups, tips and dialogs belong to other windows and leave it open.
  /// </summary>
  public bool PreFilterMessage(ref Message message) {
    if (!Visible || (message.Msg != 0x201 && message.Msg != 0x204 && message.Msg != 0x207 && message.Msg != Native.WM_NCLBUTTONDOWN)) return false;
    Control hit = Control.FromHandle(message.HWnd);
    if (hit == null || hit.FindForm() != FindForm() || ReferenceEquals(hit, this) || Contains(hit)
        || ReferenceEquals(hit, Trigger) || Trigger != null && Trigger.Contains(hit)) return false;
    if (Dismiss != null) Dismiss();
    return false;
  }

  protected override void Dispose(bool disposing) {
    if (disposing && filtering) { Application.RemoveMessageFilter(this); filtering = false; }
    base.Dispose(disposing);
  }
}
}
