using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace PaviseApp {
internal sealed partial class PanelForm {
  /// <summary>
  /// About: name, version and contacts from App, the release notes of this version (marked new
  /// until the page has been shown once) and the software update dialog.
  /// </summary>
  private Control BuildAboutPage() {
    var surface = new SettingsWorkspaceSurface { Name = "AboutPage" };
    int pad = Theme.S(20), y = Theme.S(16);
    Func<string, float, bool, Color, Label> add = (text, size, bold, color) => {
      var label = new Label { Text = text, Font = Theme.UI(size, bold), ForeColor = color, BackColor = Color.Transparent, AutoSize = true, UseMnemonic = false, Location = new Point(pad, y) };
      surface.Controls.Add(label);
      y = label.Top + label.PreferredHeight + Theme.S(6);
      return label;
    };
    add(App.DisplayName + "  " + App.VersionTag, 15f, true, Theme.Fg);
    add(Lang.T("about.desc"), 9f, false, Theme.Dim);

    // Software update: the dialog checks at once; the main window stays locked while it works.
    y += Theme.S(8);
    var check = new PillButton(Lang.T("contact.update"), BtnKind.Primary) { Name = "AboutCheckUpdate" };
    check.SetBounds(pad, y, Theme.S(150), Theme.S(34));
    check.Click += delegate { UpdateDialog.ShowFor(this, null, InstallUpdate); };
    surface.Controls.Add(check);
    y = check.Bottom;

    // Release notes of the running version.
    y += Theme.S(18);
    ReleaseNote note = ReleaseNotes.Current;
    bool unseen = ReleaseNotes.HasUnseen;
    Label heading = add(Lang.T("notes.title") + (unseen ? "   NEW" : ""), 11f, true, unseen ? Theme.Accent : Theme.Fg);
    heading.Name = "AboutNotesHeading";
    add(Lang.F("notes.sub", App.VersionTag) + (note == null ? "" : "  ·  " + note.Date), 8.5f, false, Theme.Dim);
    if (note != null) {
      var text = new StringBuilder(note.Introduction.Length > 0 ? note.Introduction + "\r\n" : "");
      for (int i = 0; i < note.Count; i++) text.Append("•  ").Append(note.Item(i)).Append("\r\n");
      Label items = add(text.ToString().TrimEnd(), 9f, false, Theme.Fg);
      items.AutoSize = false;
      items.Size = TextRenderer.MeasureText(items.Text, items.Font, new Size(Theme.S(1060), int.MaxValue), TextFormatFlags.WordBreak);
      y = items.Bottom + Theme.S(8);
    }
    var online = new PillButton(Lang.T("notes.online"));
    online.SetBounds(pad, y, Theme.S(170), Theme.S(32));
    online.Click += delegate { Open(App.ChangelogUrl); };
    surface.Controls.Add(online);
    y = online.Bottom + Theme.S(22);
    // The page is built when it is first shown.
    if (unseen) ReleaseNotes.MarkSeen();

    // Contacts, source and licence.
    add(Lang.T("contact.title"), 11f, true, Theme.Fg);
    add(Lang.T("about.contact.hint"), 8.5f, false, Theme.Dim);
    string[][] rows = {
      new[] { Lang.T("about.author"), App.Author + "  <" + App.AuthorEmail + ">", "" },
      new[] { Lang.T("about.douyin"), App.Douyin, "" },
      new[] { Lang.T("contact.qq4"), App.QqGroup4, "" },
      new[] { Lang.T("contact.qq5"), App.QqGroup5, "" },
      new[] { Lang.T("site.entry"), App.WebsiteUrl, App.WebsiteUrl },
      new[] { Lang.T("about.repo"), App.RepoUrl, App.RepoUrl },
      new[] { Lang.T("about.lic"), Lang.T("about.lic.value"), "https://www.gnu.org/licenses/gpl-3.0.html" },
      new[] { Lang.T("about.free"), Lang.T("about.refund.hint"), "" }
    };
    foreach (string[] row in rows) {
      int top = y;
      surface.Controls.Add(new Label { Text = row[0], Font = Theme.UI(9f, true), ForeColor = Theme.Dim, BackColor = Color.Transparent, UseMnemonic = false, Bounds = new Rectangle(pad, top, Theme.S(150), Theme.S(30)), TextAlign = ContentAlignment.MiddleLeft });
      surface.Controls.Add(new Label { Text = row[1], Font = Theme.UI(9f), ForeColor = Theme.Fg, BackColor = Color.Transparent, UseMnemonic = false, Bounds = new Rectangle(pad + Theme.S(160), top, Theme.S(760), Theme.S(30)), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true });
      string value = row[1], url = row[2];
      var action = new PillButton(Lang.T(url.Length > 0 ? "contact.open" : "contact.copy"));
      action.SetBounds(pad + Theme.S(930), top, Theme.S(100), Theme.S(30));
      action.Click += delegate {
        if (url.Length > 0) { Open(url); return; }
        try { Clipboard.SetText(value); action.Text = Lang.T("contact.copied"); }
        catch (Exception) { action.Text = Lang.T("contact.copyfail"); }
      };
      surface.Controls.Add(action);
      y = top + Theme.S(36);
    }
    surface.Height = y + pad;
    return surface;
  }

  /// <summary>Opens an address in the browser; without one, the address goes to the clipboard.</summary>
  private static void Open(string url) {
    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
    catch (Exception) { try { Clipboard.SetText(url); } catch (Exception) { } }
  }

  /// <summary>
  /// The dialog's hand-over of a downloaded and verified update: the guard stops (restoring the
  /// session), the installer takes the executable over, and the program ends.
  /// </summary>
  private void InstallUpdate(UpdateDialog dialog, string executable, SelfUpdatePackage package) {
    if (!StopRuntime()) { dialog.ShowManual(Lang.T("wipe.stopfail")); return; }
    string failure;
    if (!SelfUpdateInstaller.HandOff(executable, package, out failure)) { dialog.ShowStoppedManual(failure); return; }
    dialog.CloseForHandoff();
    // The helper has the update now: the exit lock ends with the dialog.
    SelfUpdateGate.End();
    BeginInvoke((Action)Close);
  }
}
}
