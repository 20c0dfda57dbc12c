using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PaviseApp {
internal sealed partial class PanelForm {
  private const string AutoAddKey = "GmAutoAdd";
  /// <summary>EXE path → icon (null when unreadable); the bitmaps belong to the library page.</summary>
  private readonly Dictionary<string, Bitmap> libraryIcons = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// The game library: search, Add Game, the auto-add switch and its ignore list over the card
  /// gallery. A card opens Advanced tuning in a dialog and its menu; the gallery follows every
  /// library and running-state change of the guard.
  /// </summary>
  private Control BuildLibraryPage() {
    Panel page = new Panel { Height = host.ClientSize.Height, BackColor = Theme.Bg };
    TextBox search = new TextBox {
      BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Inset, ForeColor = Theme.Fg, Font = Theme.UI(10f),
      AccessibleName = PerformancePolicy.Text("搜索游戏", "Search games")
    };
    PillButton add = new PillButton(Lang.T("v15.library.add"), BtnKind.Primary);
    PillButton ignored = new PillButton(Lang.T("v15.library.autoadd.settings"));
    Toggle autoAdd = new Toggle { Compact = true, Checked = Settings.Load(AutoAddKey, false), AccessibleName = Lang.T("v15.library.autoadd") };
    Label autoAddText = new Label {
      Text = Lang.T("v15.library.autoadd"), ForeColor = Theme.Dim, BackColor = Theme.Bg, Font = Theme.UI(9f), TextAlign = ContentAlignment.MiddleRight
    };
    GameLibraryGallery gallery = new GameLibraryGallery { IconProvider = LibraryIcon, CoverProvider = GameCoverStore.Acquire };
    GameConfigurationDialog tuning = null;
    Action refresh = () => {
      List<GameLibraryItem> items = LibraryItems();
      gallery.SetItems(items);
      GameLibraryItem open = tuning == null ? null : items.Find(i => i.Profile.Id == tuning.ProfileId);
      if (open != null) tuning.RefreshGame(open, LibraryIcon(open.Profile.ExecutablePath));
    };
    Action changed = () => { if (page.IsHandleCreated) page.BeginInvoke(refresh); };
    gameMode.StateChanged += changed;
    page.Disposed += (s, e) => {
      gameMode.StateChanged -= changed;
      foreach (Bitmap icon in libraryIcons.Values) if (icon != null) icon.Dispose();
      libraryIcons.Clear();
    };
    search.TextChanged += (s, e) => gallery.FilterText = search.Text;
    gallery.ConfigurationPresenter = (item, anchor) => {
      using (tuning = new GameConfigurationDialog(item, BuildGameTuning(item.Profile.Id), LibraryIcon(item.Profile.ExecutablePath)))
        tuning.ShowDialog(this);
      tuning = null;
    };
    gallery.MoreRequested += (s, e) => ((GameCardMenuButton)e.Anchor).ShowMenu(GameCardMenu(e.Item.Profile, gallery));
    gallery.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete && gallery.SelectedItem != null) { e.Handled = true; RemoveLibraryGame(gallery.SelectedItem.Profile); } };
    add.Click += (s, e) => {
      using (OpenFileDialog pick = new OpenFileDialog { Title = Lang.T("scan.title"), Filter = "EXE|*.exe" }) {
        string error;
        if (pick.ShowDialog(this) == DialogResult.OK && gameMode.AddGame(pick.FileName, out error) == null) LibraryWarn(this, error);
      }
    };
    autoAdd.CheckedChanged += (s, e) => Settings.Save(AutoAddKey, autoAdd.Checked);
    ignored.Click += (s, e) => { using (AutoIgnoreDialog dialog = new AutoIgnoreDialog(gameMode)) dialog.ShowDialog(this); };
    page.Controls.AddRange(new Control[] { search, add, ignored, autoAdd, autoAddText, gallery });
    page.Layout += (s, e) => {
      int top = Theme.S(14), right = page.ClientSize.Width - Theme.S(20);
      search.SetBounds(Theme.S(20), top + Theme.S(5), Theme.S(260), Theme.S(24));
      add.SetBounds(right - Theme.S(120), top, Theme.S(120), Theme.S(34));
      ignored.SetBounds(add.Left - Theme.S(152), top, Theme.S(140), Theme.S(34));
      autoAdd.SetBounds(ignored.Left - Theme.S(56), top + Theme.S(5), Theme.S(44), Theme.S(24));
      autoAddText.SetBounds(autoAdd.Left - Theme.S(128), top, Theme.S(120), Theme.S(34));
      gallery.SetBounds(Theme.S(20), Theme.S(62), page.ClientSize.Width - Theme.S(40), page.ClientSize.Height - Theme.S(74));
    };
    refresh();
    return page;
  }

  /// <summary>Each library game, marked running when it is the match the guard serves.</summary>
  private List<GameLibraryItem> LibraryItems() {
    GameDetection current = gameMode.Current;
    string running = current == null || current.Profile == null ? null : current.Profile.Id;
    return gameMode.GetProfiles().ConvertAll(p => new GameLibraryItem(p, p.Id == running, false));
  }

  private Bitmap LibraryIcon(string exe) {
    if (string.IsNullOrEmpty(exe)) return null;
    Bitmap icon;
    if (!libraryIcons.TryGetValue(exe, out icon)) {
      try { using (Icon file = Icon.ExtractAssociatedIcon(exe)) icon = file == null ? null : file.ToBitmap(); }
      catch (Exception) { icon = null; }
      libraryIcons[exe] = icon;
    }
    return icon;
  }

  /// <summary>The card menu: rename, change and reset the cover, forced takeover, clear the game's own settings, remove.</summary>
  private ContextMenuStrip GameCardMenu(GameProfile p, GameLibraryGallery gallery) {
    ContextMenuStrip menu = new ContextMenuStrip {
      Renderer = new TechMenuRenderer(), BackColor = Theme.Card, ForeColor = Theme.Fg, Font = DsType.Font(DsText.Body),
      ShowImageMargin = false, ShowCheckMargin = false, DropShadowEnabled = false
    };
    menu.Items.Add(Lang.T("lib.rename"), null, (s, e) => RenameLibraryGame(p));
    menu.Items.Add(PerformancePolicy.Text("更换封面", "Change cover"), null, (s, e) => {
      using (OpenFileDialog pick = new OpenFileDialog { Filter = "PNG / JPG / BMP|*.png;*.jpg;*.jpeg;*.bmp" }) {
        string error;
        if (pick.ShowDialog(this) != DialogResult.OK) return;
        if (!GameCoverStore.TrySet(p, pick.FileName, out error)) LibraryWarn(this, error);
        gallery.Invalidate(true);
      }
    });
    menu.Items.Add(PerformancePolicy.Text("恢复默认封面", "Reset cover"), null, (s, e) => {
      string error;
      if (!GameCoverStore.TryReset(p, out error)) LibraryWarn(this, error);
      gallery.Invalidate(true);
    }).Enabled = GameCoverStore.HasCustom(p);
    menu.Items.Add(Lang.T(p.ForceTrigger ? "v15.library.force.on" : "v15.library.force"), null, (s, e) => {
      // Forced takeover keeps the match while the exact EXE runs, so it needs one and a confirmation.
      if (!p.ForceTrigger && string.IsNullOrEmpty(p.ExecutablePath)) { LibraryWarn(this, Lang.T("v15.library.force.noexe")); return; }
      if (!p.ForceTrigger && !LibraryAsk(this, Lang.F("v15.library.force.confirm", p.Name))) return;
      SaveLibraryGame(this, p.Id, g => g.ForceTrigger = !p.ForceTrigger);
    });
    menu.Items.Add(PerformancePolicy.Text("清除独立配置", "Clear game overrides") + " · " + Lang.F("lib.config.tag", p.Overrides.Count), null,
      (s, e) => SaveLibraryGame(this, p.Id, g => g.Overrides.Clear())).Enabled = p.Overrides.Count > 0;
    menu.Items.Add(PerformancePolicy.Text("移除游戏", "Remove game"), null, (s, e) => RemoveLibraryGame(p));
    return menu;
  }

  private void RenameLibraryGame(GameProfile p) {
    using (Form form = new Form {
      Text = Lang.T("lib.rename"), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
      MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, BackColor = Theme.Card, ForeColor = Theme.Fg,
      Font = Theme.UI(9f), ClientSize = new Size(Theme.S(380), Theme.S(138))
    }) {
      Label sub = new Label { Text = Lang.F("lib.rename.sub", p.Name), AutoEllipsis = true, Bounds = new Rectangle(Theme.S(16), Theme.S(12), Theme.S(348), Theme.S(36)) };
      TextBox name = new TextBox { Text = p.Name, BackColor = Theme.Inset, ForeColor = Theme.Fg, Bounds = new Rectangle(Theme.S(16), Theme.S(52), Theme.S(348), Theme.S(24)) };
      LibraryDialogButton ok = new LibraryDialogButton(Lang.T("lib.rename"), true) { DialogResult = DialogResult.OK };
      LibraryDialogButton cancel = new LibraryDialogButton(Lang.T("btn.cancel")) { DialogResult = DialogResult.Cancel };
      cancel.Location = new Point(Theme.S(364) - cancel.Width, Theme.S(90));
      ok.Location = new Point(cancel.Left - Theme.S(10) - ok.Width, Theme.S(90));
      form.Controls.AddRange(new Control[] { sub, name, ok, cancel });
      form.AcceptButton = ok;
      form.CancelButton = cancel;
      string text = form.ShowDialog(this) == DialogResult.OK ? name.Text.Trim() : "";
      if (text.Length != 0 && text != p.Name) SaveLibraryGame(this, p.Id, g => g.Name = text);
    }
  }

  private void RemoveLibraryGame(GameProfile p) {
    if (!LibraryAsk(this, PerformancePolicy.Text("从游戏库移除 " + p.Name + "？自动入库不会再添加它。", "Remove " + p.Name + " from the library? Auto add will not add it again."))) return;
    string error;
    if (!gameMode.RemoveGame(p.Id)) LibraryWarn(this, Lang.T("lib.family.save.failed"));
    else GameCoverStore.TryReset(p, out error);
  }

  private void SaveLibraryGame(IWin32Window owner, string id, Action<GameProfile> change) {
    if (!gameMode.UpdateGame(id, change)) LibraryWarn(owner, Lang.T("lib.family.save.failed"));
  }

  /// <summary>
  /// RenderAffinityDialog's save: the rule under GameCriticalThreadHardRuleV1 and, when the dialog
  /// passes one, the resource priority under GmBoost. Null when saved, else the Lang key of the error.
  /// </summary>
  internal static string SaveSchedulingRule(GameMode mode, string id, CriticalThreadRule rule, bool? resource) {
    return mode.UpdateGame(id, p => {
      p.Overrides[CriticalThreadRule.Key] = rule.Encode();
      if (resource.HasValue) p.Overrides["GmBoost"] = resource.Value ? "1" : "0";
    }) ? null : "lib.family.save.failed";
  }

  /// <summary>
  /// Advanced tuning of one game: render thread scheduling (its switch and "Adjust"), family
  /// background suppression, automatic WeGame cleanup on WeGame games, and the card of the
  /// extension module serving the game. Every change is saved at once.
  /// </summary>
  private Control BuildGameTuning(string id) {
    Panel content = new Panel { BackColor = Theme.Card };
    FamilySuppressionSwitch scheduling = new FamilySuppressionSwitch(true) { Text = Lang.T("lib.threads.title"), DetailsWidth = 64 };
    GameCardDetailsButton adjust = new GameCardDetailsButton { ShowAdjustLabel = true, OwnerRow = scheduling };
    FamilySuppressionSwitch family = new FamilySuppressionSwitch { Text = Lang.T("lib.family.suppress") };
    FamilySuppressionSwitch wegame = new FamilySuppressionSwitch { Text = PerformancePolicy.Text("WeGame 自动脱壳", "Automatic WeGame cleanup") };
    scheduling.Controls.Add(adjust);
    content.Controls.AddRange(new Control[] { scheduling, family, wegame });
    GameCardExtension card = null;
    bool weGameGame = false;
    Func<GameProfile> current = () => gameMode.GetProfiles().Find(p => p.Id == id);
    Action sync = () => {
      GameProfile p = current();
      if (p == null) return;
      scheduling.Checked = PolicyResolver.For(p).GameSchedulingOn;
      scheduling.Summary = ThreadLayoutDescriptions.StrategyName(PolicyResolver.StoredSchedulingRule(p));
      family.Checked = p.SuppressFamilyBackground;
      weGameGame = GameLibraryGallery.SourceOf(p) == "WeGame";
      wegame.Visible = weGameGame;
      wegame.Checked = WeGameGameExtension.AppliesToProfile(p);
      if (card != null) card.Dispose();
      card = GameExtension.Current == null ? null : GameExtension.Current.CreateCard(p);
      if (card != null) { card.SetSurface(Theme.Card); content.Controls.Add(card); }
      content.PerformLayout();
    };
    content.Layout += (s, e) => {
      int y = 0, width = content.ClientSize.Width, height = Theme.S(40);
      foreach (FamilySuppressionSwitch row in new[] { scheduling, family, wegame }) {
        if (row == wegame && !weGameGame) continue;
        row.SetBounds(0, y, width, height);
        y += height + Theme.S(8);
      }
      adjust.SetBounds(scheduling.Width - Theme.S(64), 0, Theme.S(64), height);
      if (card != null) { card.SetBounds(0, y, width, card.PreferredHeightForWidth(width)); y = card.Bottom; }
      content.Height = Math.Max(1, y);
    };
    Action<FamilySuppressionSwitch, string, string> overrideSwitch = (row, key, warning) => row.Click += (s, e) => {
      bool on = !row.Checked;
      if (!on || LibraryAsk(content.FindForm(), warning)) SaveLibraryGame(content.FindForm(), id, p => p.Overrides[key] = on ? "1" : "0");
      sync();
    };
    overrideSwitch(scheduling, "GmGameSchedulingV1", Lang.T("lib.threads.enable.warn"));
    overrideSwitch(family, "GameFamilyBackground", Lang.T("lib.family.warning.title") + "\r\n\r\n" + Lang.T("lib.family.warning.body"));
    adjust.Click += (s, e) => {
      GameProfile p = current();
      if (p == null) return;
      string conflict = PolicyResolver.GlobalValue("GmGameSchedulingV1") != "1" ? "gm.scheduling.masteroff"
          : !PolicyResolver.For(p).GameSchedulingOn ? "gm.scheduling.gameoff" : null;
      using (RenderAffinityDialog dialog = new RenderAffinityDialog(p, PolicyResolver.StoredSchedulingRule(p),
          (rule, resource) => SaveSchedulingRule(gameMode, id, rule, resource), conflict, null, GameMode.LastBottleneck(p)))
        dialog.ShowDialog(content.FindForm());
      sync();
    };
    wegame.Click += (s, e) => {
      GameProfile p = current();
      if (p != null && !WeGameGameExtension.SetProfileEnabled(p, !wegame.Checked)) LibraryWarn(content.FindForm(), Lang.T("lib.family.save.failed"));
      sync();
    };
    sync();
    return content;
  }

  private static bool LibraryAsk(IWin32Window owner, string text) {
    return MessageBox.Show(owner, text, App.DisplayName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
  }

  private static void LibraryWarn(IWin32Window owner, string text) {
    MessageBox.Show(owner, text, App.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
  }
}
}
