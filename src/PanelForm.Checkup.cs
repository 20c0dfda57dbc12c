using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace PaviseApp {
internal sealed partial class PanelForm {
  private static readonly Dictionary<string, string> RepairTitles = new Dictionary<string, string> {
    { "net", "t.systemaudit.148" }, { "quantum", "t.systemaudit.144" }, { "linkmetric", "t.linkmetric.name" }, { "fth", "t.systemaudit.151" }
  };

  /// <summary>
  /// System Checkup: the GPU interrupt check (inspect behind its progress dialog, adjust, verify
  /// after a reboot, restore), the slow drivers of the last capture, and the repair items of
  /// RepairCatalog with one-click fix and revert.
  /// </summary>
  private Control BuildCheckupPage() {
    var page = new Panel { BackColor = Theme.Bg };
    int x = Theme.S(20), w = Theme.S(WorkspaceLayout.DefaultWidth - 40), y = Theme.S(12);
    var sub = new Label { Text = Lang.T("audit.sub"), ForeColor = Theme.Dim, BackColor = Color.Transparent, Font = Theme.UI(9.5f), AutoEllipsis = true };
    sub.SetBounds(x, y, w, Theme.S(24));
    page.Controls.Add(sub);
    y = sub.Bottom + Theme.S(8);
    Func<string, int, SettingCard> card = (title, height) => {
      var c = new SettingCard { Title = title };
      c.SetBounds(x, y, w, Theme.S(height));
      page.Controls.Add(c);
      y = c.Bottom + Theme.S(10);
      return c;
    };
    Func<SettingCard, PillButton, PillButton> host = (c, b) => { b.Width = Theme.S(170); c.Host(b); return b; };

    // GPU interrupt check.
    GpuIrqResult last = null;
    SettingCard irq = card(Lang.T("irqcheck.gpu.title"), 112), saved = card(Lang.T("audit.irq.saved"), 72), slow = null;
    PillButton check = host(irq, new PillButton("", BtnKind.Primary)), restore = host(saved, new PillButton(Lang.T("irqcheck.restore.btn"), BtnKind.Secondary));
    saved.Desc = Lang.T("irqcheck.restore.hint");
    Action showIrq = () => {
      GpuIrqState st = GpuIrqCheck.LoadState();
      bool pending = st.Phase == GpuIrqPhase.Pending, awaiting = pending && GpuIrqCheck.AwaitingReboot(st);
      irq.SetStatus(Lang.T(IrqStateKey(st.Phase, awaiting)), st.Phase == GpuIrqPhase.RolledBack ? Theme.Warning : Theme.Accent);
      irq.Desc = last != null ? IrqOutcomeText(last) : IrqHint(st, awaiting);
      check.Text = pending ? Lang.T("irqcheck.btn.verify") : last != null && last.Outcome == GpuIrqOutcome.NeedsPlacement
          ? Lang.T("audit.irq.apply") : Lang.F(last == null ? "audit.start" : "audit.rerun", GpuIrqCheck.CheckSeconds);
      check.Enabled = !awaiting;
      bool owned = GpuIrqCheck.HasResidue;
      saved.SetStatus(owned ? Lang.T("audit.irq.owned") : "", Theme.Accent);
      restore.Enabled = owned;
      List<string> lines = new List<string>();
      long ticks;
      foreach (SlowDriver d in GpuIrqCheck.LoadSlow(out ticks))
        lines.Add((d.Device.Length > 0 ? d.Device : d.Driver) + " · " + Lang.F("irqcheck.slow.row", d.MaxUs.ToString("F0", CultureInfo.InvariantCulture), d.P99Us.ToString("F0", CultureInfo.InvariantCulture)));
      slow.Desc = (ticks == 0 ? Lang.T("irqcheck.hint.none") : lines.Count == 0 ? Lang.T("irqcheck.out.noslow") : Lang.T("irqcheck.out.slow") + "\n" + string.Join("\n", lines.ToArray()))
          + "\n" + Lang.T("irqcheck.slow.hint");
      // The slow-driver card is the last one and grows with its rows.
      slow.Height = Theme.S(60) + (lines.Count + 2) * DsType.LineHeight(DsText.Description);
      page.Height = slow.Bottom + Theme.S(10);
    };
    check.Click += (s, e) => {
      if (gameMode.Current != null) { irq.Desc = Lang.T("irqcheck.ingame"); return; }
      // Inspect only reads; a placement or a pending write goes through Run, which writes and verifies.
      bool run = GpuIrqCheck.LoadState().Phase == GpuIrqPhase.Pending || (last != null && last.Outcome == GpuIrqOutcome.NeedsPlacement);
      GpuIrqResult result = IrqProgressDialog.Show(this, (cancelled, progress) => run
          ? GpuIrqCheck.Run(cancelled, progress) : GpuIrqCheck.Inspect(GpuIrqCheck.CheckSeconds * 1000, cancelled, progress));
      last = run ? GpuIrqCheck.AfterFix(last, result) : result;
      showIrq();
      irq.Desc = IrqOutcomeText(result);
    };
    restore.Click += (s, e) => {
      if (MessageBox.Show(this, Lang.T("irqcheck.restore.confirm"), Lang.T("irqcheck.restore.btn"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
      bool ok = GpuIrqCheck.RestoreAll();
      last = null;
      showIrq();
      saved.Desc = Lang.T(ok ? "irqcheck.restore.done" : "irqcheck.restore.failed");
    };

    // Repair items.
    var fixAll = new PillButton("", BtnKind.Primary);
    SettingCard all = card(Lang.T("audit.fix"), 56);
    host(all, fixAll);
    var refreshers = new List<Action>();
    Action refreshAll = () => { foreach (Action r in refreshers) r(); };
    var needs = new Dictionary<RepairTweak, bool>();
    Func<bool> fthConfirmed = () => MessageBox.Show(this, Lang.T("audit.fth.confirm"), Lang.T(RepairTitles["fth"]), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
    foreach (RepairTweak tweak in RepairCatalog.All) {
      RepairTweak t = tweak;
      string titleKey;
      SettingCard c = card(Lang.T(RepairTitles.TryGetValue(t.Key, out titleKey) ? titleKey : t.Key), t.Key == "quantum" ? 112 : 84);
      PillButton button = host(c, new PillButton("", BtnKind.Secondary));
      RogLinkButton link = t.Key == "quantum" ? QuantumLink(c, button) : null;
      // The quantum row shows the audit's finding: its value as status (a warning in its colour) and its note.
      refreshers.Add(() => OffUi(c, () => new object[] { t.RepairedByPavise(), t.NeedsRepair(), link != null ? (object)QuantumAudit.Inspect() : t.Describe() }, state => {
        bool owned = (bool)state[0];
        QuantumAudit.Finding finding = state[2] as QuantumAudit.Finding;
        needs[t] = !owned && (bool)state[1];
        c.Desc = finding != null ? finding.Note : (string)state[2];
        if (finding == null) c.SetStatus(owned ? Lang.T("audit.irq.owned") : "", Theme.Accent);
        else c.SetStatus(finding.Value, finding.Warn ? Theme.Warning : Theme.Accent);
        if (link != null) link.Visible = finding.OfferSetting;
        button.Text = Lang.T(owned ? "audit.fix.revert" : "audit.fix");
        button.Enabled = owned || needs[t];
        int count = 0;
        foreach (bool n in needs.Values) if (n) count++;
        fixAll.Text = count > 0 ? Lang.F("audit.fixall", count) : Lang.T("audit.fixall.none");
        fixAll.Enabled = count > 0;
      }));
      button.Click += (s, e) => {
        bool revert = t.RepairedByPavise();
        if (!revert && t.Key == "fth" && !fthConfirmed()) return;
        button.Busy = true;
        OffUi(c, () => revert ? t.Restore() : t.Repair(), ok => {
          button.Busy = false;
          if (ok) Logger.Log(Lang.T(revert ? "log.panelformauditpage.1" : "log.panelformauditpage.2"));
          refreshAll();
        });
      };
    }
    fixAll.Click += (s, e) => {
      var due = new List<RepairTweak>();
      foreach (KeyValuePair<RepairTweak, bool> n in needs)
        if (n.Value && (n.Key.Key != "fth" || fthConfirmed())) due.Add(n.Key);
      fixAll.Busy = true;
      OffUi(fixAll, () => { int done = 0; foreach (RepairTweak t in due) if (t.NeedsRepair() && t.Repair()) done++; return done; }, done => {
        fixAll.Busy = false;
        Logger.Log(done > 0 ? Lang.T("log.panelformauditpage.3") + done + Lang.T("log.panelformauditpage.4") : Lang.T("log.panelformauditpage.5"));
        refreshAll();
      });
    };
    refreshAll();
    slow = card(Lang.T("irqcheck.slow.title"), 120);
    showIrq();
    return page;
  }

  /// <summary>
  /// The quantum row hosts its button over a link to the drawer's Foreground-quantum card, shown
  /// while the audit offers the setting.
  /// </summary>
  private RogLinkButton QuantumLink(SettingCard row, PillButton button) {
    var link = new RogLinkButton(PerformanceActionCatalog.Find(PerformanceActionCatalog.Quantum).Title, "", "pulse") { Name = "QuantumAuditLink", External = false, Visible = false };
    link.SetBounds(0, button.Height + Theme.S(6), Theme.S(220), Theme.S(44));
    button.Location = new Point(link.Width - button.Width, 0);
    var pair = new Panel { BackColor = Theme.Card, Size = new Size(link.Width, link.Bottom) };
    row.Host(pair);
    pair.Controls.AddRange(new Control[] { button, link });
    link.Click += (s, e) => OpenDrawerAt(PerformanceActionCatalog.Quantum);
    return link;
  }

  /// <summary>Runs work on the thread pool and hands its result to done on the UI thread while owner lives.</summary>
  private void OffUi<T>(Control owner, Func<T> work, Action<T> done) {
    ThreadPool.QueueUserWorkItem(_ => {
      T result = work();
      if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)(() => { if (!owner.IsDisposed) done(result); }));
    });
  }

  private static string IrqStateKey(GpuIrqPhase phase, bool awaiting) {
    switch (phase) {
      case GpuIrqPhase.Pending: return awaiting ? "irqcheck.state.pending" : "irqcheck.state.verify";
      case GpuIrqPhase.Applied: return "irqcheck.state.applied";
      case GpuIrqPhase.Clear: return "irqcheck.state.clear";
      case GpuIrqPhase.NoRegion: return "irqcheck.state.noregion";
      case GpuIrqPhase.RolledBack: return "irqcheck.state.rolledback";
      case GpuIrqPhase.Skipped: return "audit.irq.skipped";
      default: return "irqcheck.state.none";
    }
  }

  private static string IrqHint(GpuIrqState st, bool awaiting) {
    switch (st.Phase) {
      case GpuIrqPhase.Pending: return Lang.T(awaiting ? "irqcheck.hint.pending" : "irqcheck.hint.verify");
      case GpuIrqPhase.Applied: return Lang.F("irqcheck.hint.applied", GpuIrqCheck.MaskText(st.Target));
      case GpuIrqPhase.Clear: return Lang.T("irqcheck.hint.clear");
      case GpuIrqPhase.NoRegion: return Lang.T("irqcheck.hint.noregion");
      case GpuIrqPhase.RolledBack: return Lang.F("irqcheck.hint.rolledback", Lang.T(st.Reason));
      case GpuIrqPhase.Skipped: return Lang.F("irqcheck.hint.skipped", Lang.T(st.Reason));
      default: return Lang.T("irqcheck.hint.none");
    }
  }

  /// <summary>The page's text for one Inspect or Run outcome, with the GPU's figures when it was found.</summary>
  internal static string IrqOutcomeText(GpuIrqResult r) {
    GpuIrqSample g = r.Gpu;
    string seen = g == null ? "?" : GpuIrqCheck.MaskText(g.Seen), text;
    switch (r.Outcome) {
      case GpuIrqOutcome.Cancelled: text = Lang.T("irqcheck.out.cancelled"); break;
      case GpuIrqOutcome.AwaitingReboot: text = Lang.T("irqcheck.out.awaiting"); break;
      case GpuIrqOutcome.NoEvidence: text = Lang.F("irqcheck.out.noevidence", g == null ? 0 : g.Events, GpuIrqCheck.MinEvents); break;
      case GpuIrqOutcome.NoRegion: text = Lang.T("irqcheck.out.noregion"); break;
      case GpuIrqOutcome.NoTarget: text = Lang.F("irqcheck.out.skipped", Lang.T("irqcheck.reason.notarget")); break;
      case GpuIrqOutcome.Skipped: text = Lang.F("irqcheck.out.skipped", r.Detail); break;
      case GpuIrqOutcome.Clear: text = Lang.F("irqcheck.out.clear", seen, GpuIrqCheck.MaskText(r.Region)); break;
      case GpuIrqOutcome.Scheduled: text = Lang.F("irqcheck.out.scheduled", seen, GpuIrqCheck.MaskText(r.Region), GpuIrqCheck.MaskText(r.Target)); break;
      case GpuIrqOutcome.Verified: text = Lang.F("irqcheck.out.verified", GpuIrqCheck.MaskText(GpuIrqCheck.LoadState().Target)); break;
      case GpuIrqOutcome.RolledBack: text = Lang.F("irqcheck.out.rolledback", r.Detail); break;
      case GpuIrqOutcome.Restored: text = Lang.T("irqcheck.out.restored"); break;
      case GpuIrqOutcome.NeedsPlacement: text = Lang.T("audit.irq.overlap") + " · " + Lang.F("audit.irq.proposal", GpuIrqCheck.MaskText(r.Target)); break;
      case GpuIrqOutcome.NeedsVerification: text = Lang.T("irqcheck.hint.verify"); break;
      default: text = Lang.F("irqcheck.out.failed", r.Detail); break;
    }
    if (g == null) return text;
    return Lang.F("audit.irq.sample", g.Name, seen, g.Events, g.P99Us.ToString("F0", CultureInfo.InvariantCulture)) + "\n" + text;
  }

  /// <summary>
  /// The modal progress dialog of the GPU interrupt check: the capture runs on a worker thread,
  /// the dialog counts down CheckSeconds, and Cancel asks the capture to stop.
  /// </summary>
  private sealed class IrqProgressDialog : Form {
    private volatile bool cancelled;
    private GpuIrqResult result;

    internal static GpuIrqResult Show(IWin32Window owner, Func<Func<bool>, Action<float>, GpuIrqResult> work) {
      using (var dialog = new IrqProgressDialog(work)) {
        dialog.ShowDialog(owner);
        return dialog.result ?? new GpuIrqResult { Outcome = GpuIrqOutcome.Cancelled };
      }
    }

    private IrqProgressDialog(Func<Func<bool>, Action<float>, GpuIrqResult> work) {
      Text = Lang.T("irqcheck.dialog.title");
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterParent;
      MinimizeBox = MaximizeBox = ShowInTaskbar = false;
      BackColor = Theme.Card; ForeColor = Theme.Fg; Font = Theme.UI(9.5f);
      ClientSize = new Size(Theme.S(DsMetrics.Dialog.Width), Theme.S(150));
      int pad = Theme.S(DsMetrics.Dialog.PadX), width = ClientSize.Width - 2 * pad;
      var hint = new Label { Text = Lang.F("irqcheck.dialog.hint", GpuIrqCheck.CheckSeconds), ForeColor = Theme.Dim };
      hint.SetBounds(pad, Theme.S(16), width, Theme.S(44));
      var caption = new Label { Text = Lang.F("irqcheck.dialog.caption", GpuIrqCheck.CheckSeconds), Font = Theme.UI(11f, true) };
      caption.SetBounds(pad, Theme.S(64), width, Theme.S(26));
      var cancel = new PillButton(Lang.T("btn.cancel"), BtnKind.Secondary) { Width = Theme.S(DsMetrics.Dialog.CancelWidth) };
      cancel.Location = new Point(ClientSize.Width - pad - cancel.Width, ClientSize.Height - cancel.Height - Theme.S(14));
      cancel.Click += (s, e) => { cancelled = true; cancel.Enabled = false; caption.Text = Lang.T("irqcheck.dialog.stopping"); };
      Controls.AddRange(new Control[] { hint, caption, cancel });
      Action<float> progress = f => BeginInvoke((Action)(() => {
        if (!cancelled) caption.Text = f >= 1f ? Lang.T("irqcheck.dialog.analyzing")
            : Lang.F("irqcheck.dialog.caption", (int)Math.Ceiling(GpuIrqCheck.CheckSeconds * (1 - f)));
      }));
      Shown += (s, e) => new Thread(() => {
        GpuIrqResult r = work(() => cancelled, progress);
        BeginInvoke((Action)(() => { result = r; Close(); }));
      }) { IsBackground = true, Name = "Pavise GPU IRQ check" }.Start();
      FormClosing += (s, e) => { if (result == null) { e.Cancel = true; cancelled = true; caption.Text = Lang.T("irqcheck.dialog.stopping"); } };
    }
  }
}
}
