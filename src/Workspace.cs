/*
 * Defines a themed button that draws itself either as an action button or as a category tab, plus
 * a fixed catalog of performance actions that can be looked up by key. The button's fields pick
 * the drawing path. OnPaint sends category tabs to PaintCategory and draws every other button as a
 * framed pill whose fill and text colour depend on Quiet, Kind, Enabled and hover. A nested
 * accessibility object reports the current category tab as selected and lets assistive tools click
 * the button. The catalog keeps active and retired actions in two arrays, and Find searches the
 * active array first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PaviseApp {
  /// <summary>
  /// Every flag here is read on each paint, so changing one shows only after the control repaints.
  /// </summary>
  internal class PerformanceActionButton : PillButton {
    internal bool Quiet;
    internal bool CurrentCategory;
    /// <summary>
    /// When set, painting, background and arrow-key handling all switch to tab behaviour, and the
    /// other category fields take effect.
    /// </summary>
    internal bool IsCategoryTab;
    /// <summary>
    /// Narrows the side text padding from 18 scaled units to 6, leaving more room for the label in
    /// narrow tabs.
    /// </summary>
    internal bool CompactCategory;
    internal int CategoryNumber;
    internal float CategoryTextSize = 10f;

    internal PerformanceActionButton(string text) : base(text) {
    }
    /// <summary>
    /// Category tabs claim horizontal navigation keys pressed without Ctrl, Shift or Alt, so the
    /// key reaches the control's own key handling instead of being used for focus movement.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) {
      if (IsCategoryTab && (keyData & Keys.Modifiers) == 0
        && DsKeys.IsHorizontalNavigation(keyData & Keys.KeyCode)) return true;
      return base.IsInputKey(keyData);
    }
    protected override AccessibleObject CreateAccessibilityInstance() {
      return new ActionAccessibility(this);
    }
    /// <summary>
    /// Tabs share the canvas surface painter so they blend with the area behind them; other buttons
    /// fill with Bg when they have no parent and Card otherwise.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) {
      if (IsCategoryTab) WorkspaceCanvasSurface.Paint(e.Graphics, this, e.ClipRectangle);
      else DsPaint.FillBackground(e.Graphics, this, Parent == null ? Theme.Bg : Theme.Card);
    }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      if (IsCategoryTab) { PaintCategory(g); return; }
      // Quiet buttons start from Card and primary buttons from Accent; anything else starts from
      // Inset.
      Color fill = Quiet ? Theme.Card : Kind == BtnKind.Primary ? Theme.Accent : Theme.Inset;
      // The blend weight grows with hover: a Quiet button at hover 0.6 moves 0.3 of the way toward
      // CardHover, while a non-quiet button at full hover moves only 0.1 toward Accent.
      if (Enabled && hover.Value > 0.01f) fill = Col.Lerp(fill,
        Quiet ? Theme.CardHover : Theme.Accent, hover.Value * (Quiet ? 0.5f : 0.1f));
      // A disabled button is always Card, whatever its Quiet or Kind setting.
      if (!Enabled) fill = Theme.Card;
      // Width and height are clamped to at least 1, so a zero-sized control still produces a valid
      // frame rectangle.
      DsPaint.TechFrame(g, new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)),
        Theme.S(6), fill,
        Quiet ? Theme.Card : Kind == BtnKind.Primary ? Theme.Accent : Theme.Stroke);
      Color text = !Enabled ? Theme.Faint : Quiet ? Theme.Dim
        : Kind == BtnKind.Primary ? Theme.OnAccent : Theme.Fg;
      // Quiet buttons draw left-aligned text inset 6 scaled units on each side, while other
      // buttons centre the text over the whole client area.
      Rectangle textR = Quiet
        ? new Rectangle(Theme.S(6), 0, Width - Theme.S(12), Height) : ClientRectangle;
      TextRenderer.DrawText(g, Text, Theme.UI(9f, !Quiet), textR, text,
        (Quiet ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter)
        | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
        | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
      // The busy indicator and focus cue are drawn last so they sit on top of the text.
      PaintBusy(g, ClientRectangle);
      if (WantsFocusCue) ControlPaint.DrawFocusRectangle(g,
        Rectangle.Inflate(ClientRectangle, -Theme.S(3), -Theme.S(3)), text, fill);
    }
    private void PaintCategory(Graphics g) {
      // Nothing is drawn below 2 pixels in either direction, which keeps the bar and padding sizes
      // from going negative.
      if (Width < 2 || Height < 2) return;
      Rectangle rect = new Rectangle(0, 0, Width, Height);
      // The selected tab gets a fixed accent tint, slightly weaker in light mode (0.09 against
      // 0.12), and an unselected tab tints toward CardHover by up to 0.35 at full hover.
      Color fill = CurrentCategory
        ? Col.Lerp(Theme.Bg, Theme.Accent, Theme.LightMode ? .09f : .12f)
        : Col.Lerp(Theme.Bg, Theme.CardHover, hover.Value * .35f);
      // Backdrop.NavFill receives the computed colour and the control, and its result is what
      // actually fills the tab.
      using (SolidBrush br = new SolidBrush(Backdrop.NavFill(this, fill))) g.FillRectangle(br, rect);
      // The current tab gets a left accent bar and a bottom underline. With S(n) equal to n and a
      // tab 40 pixels high, the bar runs from y 11 to 29, and the underline starts 14 pixels in
      // and stops 14 pixels before the right edge.
      if (CurrentCategory) using (SolidBrush br = new SolidBrush(Theme.Accent)) {
        g.FillRectangle(br, 0, Theme.S(11), Theme.S(3), Math.Max(1, Height - Theme.S(22)));
        g.FillRectangle(br, Theme.S(14), Height - Theme.S(2), Math.Max(1, Width - Theme.S(28)), Theme.S(2));
      }
      // Padding applies on both sides, and the text width is clamped to 1, so a tab narrower than
      // twice the padding still gets a valid rectangle.
      int pad = Theme.S(CompactCategory ? 6 : 18);
      TextRenderer.DrawText(g, Text, Theme.UI(CategoryTextSize, CurrentCategory),
        new Rectangle(pad, 0, Math.Max(1, Width - pad * 2), Height),
        !Enabled ? Theme.Faint : CurrentCategory ? Theme.Fg : Theme.Dim,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
        | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
        | TextFormatFlags.NoPadding);
      PaintBusy(g, ClientRectangle);
      if (WantsFocusCue) ControlPaint.DrawFocusRectangle(g,
        Rectangle.Inflate(ClientRectangle, -Theme.S(4), -Theme.S(4)), Theme.Accent, fill);
    }

    /// <summary>
    /// Links the button to accessibility clients, adding selection state and a default action on
    /// top of FxAccessibleObject.
    /// </summary>
    private sealed class ActionAccessibility : FxAccessibleObject {
      readonly PerformanceActionButton button;
      /// <summary>
      /// The action label is chosen by PerformancePolicy.Text from a Chinese form and an English
      /// form.
      /// </summary>
      public override string DefaultAction { get { return PerformancePolicy.Text("激活", "Activate"); } }
      public override AccessibleStates State {
        get {
          // The base state is kept, and Selected is added only while the owner is the current
          // category.
          AccessibleStates states = base.State;
          if (button.CurrentCategory) states |= AccessibleStates.Selected;
          return states;
        }
      }
      internal ActionAccessibility(PerformanceActionButton owner) : base(owner) { button = owner; }
      /// <summary>
      /// Invoking the default action clicks the button just as a mouse click would.
      /// </summary>
      public override void DoDefaultAction() { button.PerformClick(); }
    }
  }

  /// <summary>
  /// Each entry holds a key, Chinese and English titles, Chinese and English descriptions, and a
  /// boolean flag.
  /// </summary>
  internal static class PerformanceActionCatalog {
    internal const string Mitigations = "AutoGameMitigationsV1";
    internal const string DefenderResources = "AutoDefenderResourcesV1";
    internal const string LegacyDefenderSession = "AutoDefenderSessionV1";
    /// <summary>
    /// Find compares keys with exact string equality, so each constant must match its entry's key
    /// character for character.
    /// </summary>
    internal const string ShortNames = "AutoNtfsShortNamesV1",
      BackgroundFps = "AutoBackgroundFpsV1", OpenGl = "AutoOpenGlThreadsV1",
      VisualEffects = "MatchVisualEffectsV1", CpuMitigations = "EnvCpuMitigationsV1",
      LastAccess = "EnvNtfsLastAccessV1", Quantum = "EnvQuantumProfileV1",
      StorageIdle = "EnvStorageIdleV1", StorageRuntime = "EnvStorageRuntimeV1",
      StorageCold = "EnvStorageD3ColdV1", AudioIdle = "EnvAudioIdleV1";

    /// <summary>
    /// The last constructor argument is false for the first three active entries and true for the
    /// remaining seven.
    /// </summary>
    internal static readonly PerformanceAction[] All = new[] {
      new PerformanceAction(Mitigations, "游戏保护开销减负 · CFG", "Game mitigation overhead · CFG",
        "自动为游戏库中的程序配置 CFG、EAF/EAF+、IAF、CallerCheck 关闭；32 位程序另含 SimExec。下次启动游戏生效，无需重启电脑。",
        "Preconfigures CFG, EAF/EAF+, IAF and CallerCheck off for library games; includes SimExec for 32-bit games. Effective at the next game launch; no PC restart.", false),
      new PerformanceAction(ShortNames, "游戏盘短文件名减负", "Game-volume short-name reduction",
        "对支持逐卷设置的 NTFS 游戏盘停止创建 8.3 短文件名；不删除已有短名称，不更改全机策略。无需重启。",
        "Stops new 8.3 names on NTFS game volumes with per-volume policy. Keeps existing names and global policy. No restart.", false),
      new PerformanceAction(OpenGl, "游戏 OpenGL 驱动多线程", "Game OpenGL driver threading",
        "为 NVIDIA 游戏配置 OpenGL 线程优化；下次启动程序生效，不改变纹理过滤、分辨率或特效。",
        "Preconfigures NVIDIA OpenGL threaded optimization for games. Effective on next launch; preserves texture filtering, resolution and effects.", false),
      new PerformanceAction(CpuMitigations, "关闭可配置 CPU 软件缓解", "Disable configurable CPU software mitigations",
        "降低 Intel/AMD 可配置的 CPU 漏洞防护，需 Win10 2004+，范围由处理器与系统决定。应用或恢复后重启电脑；关闭恢复原值。旧版已开启时，先关再开以使用扩展策略。",
        "Reduces configurable CPU vulnerability protections on Intel/AMD with Windows 10 2004+. Scope depends on the CPU and OS. Restart after applying or restoring; Off restores originals. If enabled in an older version, switch off and on for the expanded policy.", true),
      new PerformanceAction(LastAccess, "关闭 NTFS 最后访问时间更新", "Disable NTFS last-access updates",
        "减少文件访问时间元数据维护。应用或恢复后需要重启电脑；原本已关闭时无新增收益。",
        "Reduces last-access metadata maintenance. Applying or restoring requires a PC restart; no additional benefit if already disabled.", true),
      new PerformanceAction(Quantum, "前台时间片", "Foreground quantum",
        "游戏与日常选「短可变 3:1」，后台计算选「长固定 1:1」；比例指时间片分配。通常即时生效，需要重启时会提示。恢复原配置也会撤销旧版校正。",
        "Use short variable 3:1 for games and daily use, or long fixed 1:1 for background work. Ratios describe CPU time allocation. Usually applies immediately; a restart prompt appears when needed. Restore original also undoes legacy corrections.", true),
      new PerformanceAction(StorageIdle, "存储设备保持唤醒", "Keep storage devices awake",
        "仅配置已登记 StorPort 的磁盘设备，关闭空闲电源管理。驱动需重新读取，保守按重启电脑生效处理。",
        "Disables idle power management only for disks with registered StorPort configuration. Requires driver reload; conservatively treat as requiring PC restart.", true),
      new PerformanceAction(StorageRuntime, "关闭存储控制器运行时电源管理", "Disable storage controller runtime power management",
        "为已登记 StorPort 的存储控制器关闭运行时电源管理。驱动需重新读取，保守按重启电脑生效处理。",
        "Disables runtime power management for registered StorPort controllers. Requires driver reload; conservatively treat as requiring PC restart.", true),
      new PerformanceAction(StorageCold, "存储控制器禁用 D3Cold", "Disable storage-controller D3Cold",
        "为已登记 StorPort 的存储控制器禁止 D3Cold。取决于驱动与硬件，按重启电脑后生效处理。",
        "Disables D3Cold for registered StorPort controllers. Hardware and driver dependent; treat as effective after PC restart.", true),
      new PerformanceAction(AudioIdle, "交流供电下音频保持唤醒", "Keep AC-powered audio awake",
        "仅修改已有 PortCls 空闲配置的音频驱动。减少空闲后第一次出声的唤醒等待；默认已禁用时无新增收益。驱动需重载，按重启处理。",
        "Changes only existing PortCls audio idle settings. Reduces first-sound wake delay; no additional benefit if already disabled. Requires driver reload; treat as requiring restart.", true)
    };
    /// <summary>
    /// Retired entries stay findable by key but are kept out of All, and every one of them passes
    /// false as its last argument.
    /// </summary>
    internal static readonly PerformanceAction[] Retired = new[] {
      new PerformanceAction(VisualEffects, "旧版视觉效果精简", "Legacy reduced visual effects",
        "此功能已移除；仅恢复旧版留下的桌面视觉设置记录。",
        "Removed; only restores desktop visual-setting records left by older versions.", false),
      new PerformanceAction(BackgroundFps, "旧版后台 NVIDIA 渲染限帧", "Legacy NVIDIA background rendering cap",
        "后台限帧已移除，后台压制已覆盖它的作用；只恢复旧版本写入的后台程序限帧记录。",
        "The background rendering cap has been removed; background suppression covers it. Only records written by older versions are restored.", false),
      new PerformanceAction(DefenderResources, "旧版游戏资源扫描排除", "Legacy game resource scan exclusions",
        "自动添加游戏资源扫描排除已移除；只撤销旧版明确新增的排除，保留用户原有项与未完成的恢复记录。",
        "Automatic game resource scan exclusions have been removed. Only exclusions explicitly added by older versions are removed; pre-existing exclusions and unresolved recovery records are preserved.", false),
      new PerformanceAction(LegacyDefenderSession, "旧版对局 Defender 调整", "Legacy match Defender change",
        "3.1.0.0 至 3.1.0.4 曾在对局中尝试关闭 Defender 实时扫描与行为监控，现已移除；只恢复旧版留下的记录。",
        "3.1.0.0 to 3.1.0.4 attempted to pause Defender real-time scanning and behavior monitoring during matches. Removed; only records left by those versions are restored.", false)
    };
    /// <summary>
    /// Find does a linear search through All and then Retired, and returns the first match. A key
    /// found in both arrays yields the active entry, and an unknown key returns null, so callers
    /// must handle null.
    /// </summary>
    internal static PerformanceAction Find(string key) {
      foreach (PerformanceAction action in All) if (action.Key == key) return action;
      foreach (PerformanceAction action in Retired) if (action.Key == key) return action;
      return null;
    }
  }
}
