using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PaviseApp {
internal sealed partial class PanelForm {
  /// <summary>
  /// The whitelist: the search field filters the rules and its text is what "Add" adds (an EXE
  /// path or a process name); "Add EXE" picks a program file, "Add service" opens the service
  /// picker, and "Remove selected" drops the chosen rule. Every change goes through GameMode,
  /// which saves Pavise.whitelist.txt.
  /// </summary>
  private Control BuildWhitelistPage() {
    var page = new DBPanel { BackColor = Theme.Bg, Height = host.ClientSize.Height };
    var surface = new WhitelistSearchSurface { Fill = Theme.Card, Border = Theme.Stroke, Radius = Theme.S(10) };
    var search = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Fg, Font = Theme.UI(10f), AccessibleName = Lang.T("white.search") };
    surface.Controls.Add(search);
    var add = new PillButton(Lang.T("btn.add"), BtnKind.Primary);
    var exe = new PillButton(Lang.T("btn.add") + " EXE");
    var service = new PillButton(Lang.T("white.service.add"));
    var remove = new PillButton(Lang.T("btn.remove"), BtnKind.Danger);
    var list = new TechListBox();
    Theme.StyleList(list, false);
    list.ItemHeight = Theme.S(44);
    var scroll = new TechListScrollHost(list);
    var status = new Label { ForeColor = Theme.Dim, BackColor = Theme.Bg, Font = Theme.UI(9f), UseMnemonic = false };
    page.Controls.AddRange(new Control[] { surface, add, exe, service, remove, scroll, status });

    Action fill = () => {
      list.BeginUpdate();
      list.Items.Clear();
      string needle = search.Text.Trim();
      foreach (WhitelistRule rule in gameMode.GetWhitelistRules())
        if (rule.Value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) list.Items.Add(rule);
      list.EndUpdate();
      list.RaiseScrolled();
    };
    Action<List<WhitelistRule>, int> save = (rules, refused) => {
      if (!gameMode.AddWhitelistRules(rules)) status.Text = Lang.T("white.save.failed");
      else if (refused > 0) status.Text = Lang.T("white.duplicate");
      else { status.Text = ""; search.Text = ""; }
      fill();
    };
    // A rule is refused when it is invalid or already listed.
    Func<WhitelistRuleKind, string, List<WhitelistRule>> create = (kind, value) => {
      WhitelistRule rule;
      var rules = new List<WhitelistRule>();
      if (WhitelistRule.TryCreate(kind, value, out rule) && !gameMode.GetWhitelistRules().Exists(r => r.Key == rule.Key)) rules.Add(rule);
      return rules;
    };
    search.TextChanged += (s, e) => fill();
    add.Click += (s, e) => {
      List<WhitelistRule> rules = create(WhitelistRuleKind.Path, search.Text);
      if (rules.Count == 0) rules = create(WhitelistRuleKind.Name, search.Text);
      save(rules, 1 - rules.Count);
    };
    exe.Click += (s, e) => {
      using (var dialog = new OpenFileDialog { Filter = Lang.T("white.browse.filter") }) {
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        List<WhitelistRule> rules = create(WhitelistRuleKind.Path, dialog.FileName);
        save(rules, 1 - rules.Count);
      }
    };
    service.Click += (s, e) => {
      var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (WhitelistRule rule in gameMode.GetWhitelistRules()) if (rule.Kind == WhitelistRuleKind.Service) listed.Add(rule.Value);
      using (var picker = new ServicePickerDialog(listed)) {
        if (picker.ShowDialog(FindForm()) != DialogResult.OK) return;
        var rules = new List<WhitelistRule>();
        foreach (string name in picker.Selected) rules.AddRange(create(WhitelistRuleKind.Service, name));
        int refused = picker.Selected.Count - rules.Count;
        bool saved = gameMode.AddWhitelistRules(rules);
        status.Text = saved && refused == 0 ? "" : Lang.F("white.service.add.failed", saved ? rules.Count : 0, saved ? refused : picker.Selected.Count,
            saved ? Lang.T("white.duplicate") : Lang.T("white.save.failed"));
        fill();
      }
    };
    remove.Click += (s, e) => {
      var rule = list.SelectedItem as WhitelistRule;
      if (rule == null) return;
      // A removed platform preset also ends that platform's protection outside the whitelist.
      bool saved = gameMode.RemoveWhitelistRule(rule.Key) && (rule.Kind != WhitelistRuleKind.Preset
          || Settings.SaveStrDurable(PlatformRuntimePolicy.RemovedKey, Settings.LoadStr(PlatformRuntimePolicy.RemovedKey, "") + "," + rule.Value));
      status.Text = saved ? "" : Lang.T("white.save.failed");
      fill();
    };
    list.DrawItem += (s, e) => {
      if (e.Index < 0 || e.Index >= list.Items.Count) return;
      var rule = (WhitelistRule)list.Items[e.Index];
      bool hot = (e.State & DrawItemState.Selected) != 0 || e.Index == Theme.HoverIndex(list);
      using (var brush = new SolidBrush(hot ? Theme.CardHover : list.BackColor)) e.Graphics.FillRectangle(brush, e.Bounds);
      const TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
      string kind = rule.Kind == WhitelistRuleKind.Preset ? Lang.T("white.platform.badge") : Lang.T("white.kind." + rule.Kind.ToString().ToLowerInvariant());
      int x = e.Bounds.X + Theme.S(12), kindWidth = Theme.S(140);
      TextRenderer.DrawText(e.Graphics, kind, Theme.UI(8.5f), new Rectangle(x, e.Bounds.Y, kindWidth, e.Bounds.Height), Theme.Accent, flags);
      TextRenderer.DrawText(e.Graphics, rule.Value, list.Font, new Rectangle(x + kindWidth, e.Bounds.Y, Math.Max(1, e.Bounds.Right - x - kindWidth - Theme.S(8)), e.Bounds.Height), Theme.Fg, flags);
    };
    page.Layout += (s, e) => {
      int pad = Theme.S(16), h = Theme.S(38), w = page.ClientSize.Width, button = Theme.S(120), gap = Theme.S(8);
      remove.SetBounds(w - pad - button, pad, button, h);
      service.SetBounds(remove.Left - gap - button, pad, button, h);
      exe.SetBounds(service.Left - gap - button, pad, button, h);
      add.SetBounds(exe.Left - gap - button, pad, button, h);
      surface.SetBounds(pad, pad, Math.Max(1, add.Left - gap - pad), h);
      search.SetBounds(Theme.S(40), (h - search.Height) / 2, Math.Max(1, surface.Width - Theme.S(52)), search.Height);
      status.SetBounds(pad, surface.Bottom + Theme.S(6), w - 2 * pad, Theme.S(22));
      scroll.SetBounds(pad, status.Bottom + Theme.S(4), w - 2 * pad, Math.Max(1, page.ClientSize.Height - status.Bottom - Theme.S(4) - pad));
    };
    fill();
    return page;
  }
}
}
