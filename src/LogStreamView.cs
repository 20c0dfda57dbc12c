using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PaviseApp {
    /// <summary>
    /// The Logs page: an action log (the current or latest session, ActionLogProjection) and a
    /// diagnostic log (Pavise.log through one of its filters, LogEventProjection), newest first
    /// and limited to a preview. Double-click copies a row; Export saves the full session actions
    /// or the whole raw log; Clear empties Pavise.log; the toggle switches LogWritesEnabled.
    /// </summary>
    internal sealed class LogStreamView : DBPanel {
        private const int PreviewRows = 300;
        private static readonly HashSet<string> Modules = new HashSet<string>(StringComparer.Ordinal) {
            "SYSTEM", "AUTO", "SESSION", "THREAD", "FRAME", "POWER", "SUPPRESSION", "STARTUP", "RUNTIME"
        };
        private readonly TechTabs tabs = new TechTabs(), filters = new TechTabs();
        private readonly Label hint = new Label(), status = new Label(), writesLabel = new Label();
        private readonly TechListBox list = new TechListBox();
        private readonly TechListScrollHost host;
        private readonly PillButton export = new PillButton(Lang.T("log.export.file"));
        private readonly PillButton clear = new PillButton(Lang.T("rep.clear.log"), BtnKind.Danger);
        private readonly Toggle writes = new Toggle();
        private List<LogEventEntry> rows = new List<LogEventEntry>();
        private string raw = "";

        /// <summary>
        /// Token of the running session, set by the game-session engine; null or "" selects the
        /// latest started one.
        /// </summary>
        internal string ActiveSession { get; set; }

        internal LogStreamView() {
            BackColor = Theme.Bg;
            tabs.SetTabs(new[] { Lang.T("log.category.actions"), Lang.T("log.category.diagnostics") }, null);
            tabs.IndexChanged += delegate { status.Text = ""; Reload(); };
            // Diagnostic filters in LogEventProjection's order: all, warnings and errors, errors,
            // AUTO lines, the selected session.
            filters.SetTabs(new[] { Lang.T("white.auto.state"), Lang.T("dlg.tag.danger"), LogText.Chinese("FAIL ").Trim(),
                Lang.T("auto.log.module"), Lang.T("log.latest.session") }, null);
            filters.IndexChanged += delegate { Reload(); };
            foreach (Label label in new[] { hint, status, writesLabel }) {
                label.AutoSize = false; label.BackColor = Color.Transparent; label.ForeColor = Theme.Dim;
                label.Font = Theme.UI(9f); label.TextAlign = ContentAlignment.MiddleLeft; label.UseMnemonic = false;
            }
            writesLabel.ForeColor = Theme.Fg;
            writesLabel.Text = Lang.T("set.logwrites");
            Theme.StyleList(list, false);
            list.ItemHeight = Theme.S(28);
            list.DrawItem += DrawRow;
            list.DoubleClick += delegate { CopySelected(); };
            host = new TechListScrollHost(list);
            writes.Checked = Settings.Load("LogWritesEnabled", true);
            writes.CheckedChanged += delegate { SetWrites(writes.Checked); };
            export.Click += delegate { Export(); };
            clear.Click += delegate { Clear(); };
            Controls.AddRange(new Control[] { tabs, filters, hint, host, writes, writesLabel, export, clear, status });
        }

        /// <summary>The log is read again each time the page is shown.</summary>
        protected override void OnParentChanged(EventArgs e) {
            base.OnParentChanged(e);
            if (Parent != null) Reload();
        }

        /// <summary>
        /// Splits the raw log into chronological entries. The stamp gives Timestamp, Date and
        /// Time, the level word gives Severity, the leading module keyword gives Module (SYSTEM
        /// when there is none), and Message is the display text. Empty lines are skipped. The
        /// entries come tagged with their sessions (LogEventProjection.AssignSessions), which both
        /// projections and the action export rely on.
        /// </summary>
        internal static List<LogEventEntry> ParseEvents(string raw) {
            var entries = new List<LogEventEntry>();
            foreach (string line in (raw ?? "").Split('\n')) {
                string text = line.TrimEnd('\r');
                if (text.Trim().Length == 0) continue;
                var entry = new LogEventEntry { Raw = text };
                string body = text.Trim();
                DateTime stamp;
                if (body.Length >= 19 && DateTime.TryParseExact(body.Substring(0, 19), "yyyy-MM-dd HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out stamp)) {
                    entry.Timestamp = stamp;
                    entry.Date = body.Substring(0, 10);
                    entry.Time = body.Substring(11, 8);
                    body = body.Substring(19).Trim();
                }
                string canonical = LogText.Canonical(body);
                if (canonical.StartsWith("PASS ", StringComparison.Ordinal)) entry.Severity = LogEventSeverity.Success;
                else if (canonical.StartsWith("WARN ", StringComparison.Ordinal)) entry.Severity = LogEventSeverity.Warning;
                else if (canonical.StartsWith("FAIL ", StringComparison.Ordinal)) entry.Severity = LogEventSeverity.Error;
                if (canonical.StartsWith("INFO ", StringComparison.Ordinal) || entry.Severity != LogEventSeverity.Info)
                    canonical = canonical.Substring(5).TrimStart();
                int end = canonical.IndexOfAny(new[] { ' ', '[' });
                string module = (end < 0 ? canonical : canonical.Substring(0, end)).ToUpperInvariant();
                entry.Module = Modules.Contains(module) ? module : "SYSTEM";
                entry.Message = LogText.DisplayBody(text);
                entries.Add(entry);
            }
            LogEventProjection.AssignSessions(entries);
            return entries;
        }

        /// <summary>
        /// Reads Pavise.log again and rebuilds the preview of the chosen category.
        /// </summary>
        internal void Reload() {
            raw = ReadLog();
            List<LogEventEntry> entries = ParseEvents(raw);
            bool actions = tabs.Index == 0;
            rows = actions ? ActionLogProjection.Project(entries, 4, ActiveSession)
                : LogEventProjection.Project(entries, filters.Index, ActiveSession);
            if (rows.Count > PreviewRows) rows.RemoveRange(PreviewRows, rows.Count - PreviewRows);
            LogEventEntry named = actions ? rows.Find(row => row.SessionName.Length > 0) : null;
            string session = named == null ? "" : named.SessionName;
            hint.Text = Lang.T(actions ? "log.actions.hint" : "log.diagnostics.hint")
                + (session.Length > 0 ? "  ·  " + Lang.T("log.latest.session") + " " + session : "");
            list.BeginUpdate();
            list.Items.Clear();
            foreach (LogEventEntry row in rows) list.Items.Add(row);
            list.EndUpdate();
            list.RaiseScrolled();
            PerformLayout();
            Invalidate(true);
        }

        private static string ReadLog() {
            try {
                using (var stream = new FileStream(Logger.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
            } catch (FileNotFoundException) { return ""; }
            catch (DirectoryNotFoundException) { return ""; }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        private void DrawRow(object sender, DrawItemEventArgs e) {
            if (e.Index < 0 || e.Index >= list.Items.Count) return;
            var row = (LogEventEntry)list.Items[e.Index];
            bool hot = (e.State & DrawItemState.Selected) != 0 || e.Index == Theme.HoverIndex(list);
            using (var brush = new SolidBrush(hot ? Theme.CardHover : list.BackColor)) e.Graphics.FillRectangle(brush, e.Bounds);
            Color tone = row.Severity == LogEventSeverity.Error ? Theme.Danger
                : row.Severity == LogEventSeverity.Warning ? Theme.Warning
                : row.Severity == LogEventSeverity.Success ? Theme.Green : Theme.Fg;
            const TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
            int x = e.Bounds.X + Theme.S(10), timeWidth = Theme.S(70), moduleWidth = Theme.S(96);
            TextRenderer.DrawText(e.Graphics, row.Time, list.Font, new Rectangle(x, e.Bounds.Y, timeWidth, e.Bounds.Height), Theme.Dim, flags);
            x += timeWidth;
            TextRenderer.DrawText(e.Graphics, LogText.Module(row.Module), list.Font, new Rectangle(x, e.Bounds.Y, moduleWidth, e.Bounds.Height), tone, flags);
            x += moduleWidth;
            string message = row.RepeatCount > 1 ? row.Message + "  ×" + row.RepeatCount.ToString(CultureInfo.InvariantCulture) : row.Message;
            TextRenderer.DrawText(e.Graphics, message, list.Font, new Rectangle(x, e.Bounds.Y, Math.Max(0, e.Bounds.Right - x - Theme.S(8)), e.Bounds.Height), Theme.Fg, flags);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (list.Items.Count > 0) return;
            string empty = tabs.Index == 0 ? Lang.T("log.latest.empty") : Lang.T("rep.log.none");
            TextRenderer.DrawText(e.Graphics, empty, Theme.UI(10f), host.Bounds, Theme.Dim,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            int pad = Theme.S(16), w = Math.Max(1, ClientSize.Width - 2 * pad), bar = Theme.S(36);
            tabs.SetBounds(pad, pad, w, Theme.S(40));
            filters.Visible = tabs.Index == 1;
            filters.SetBounds(pad, tabs.Bottom, w, filters.Visible ? Theme.S(36) : 0);
            hint.SetBounds(pad, filters.Bottom + Theme.S(4), w, Theme.S(22));
            int bottom = ClientSize.Height - pad - bar;
            status.SetBounds(pad, bottom - Theme.S(24), w, Theme.S(22));
            host.SetBounds(pad, hint.Bottom + Theme.S(6), w, Math.Max(1, status.Top - hint.Bottom - Theme.S(10)));
            host.Visible = list.Items.Count > 0;
            writes.Location = new Point(pad, bottom + (bar - writes.Height) / 2);
            writesLabel.SetBounds(writes.Right + Theme.S(8), bottom, Theme.S(200), bar);
            clear.SetBounds(ClientSize.Width - pad - Theme.S(120), bottom, Theme.S(120), bar);
            export.SetBounds(clear.Left - Theme.S(8) - Theme.S(120), bottom, Theme.S(120), bar);
        }

        private void CopySelected() {
            var row = list.SelectedItem as LogEventEntry;
            if (row == null) return;
            try { Clipboard.SetText(row.Raw.Length > 0 ? row.Raw : row.Message); } catch (Exception) { }
        }

        private void SetWrites(bool on) {
            // The off notice is written while writing is still on; the on notice once it is back.
            if (!on) Logger.Info(Lang.T("log.logwrites.off"));
            Settings.Save("LogWritesEnabled", on);
            if (on) Logger.Info(Lang.T("log.logwrites.on"));
            Reload();
        }

        private void Export() {
            bool actions = tabs.Index == 0;
            using (var dialog = new SaveFileDialog()) {
                dialog.Filter = Lang.T("log.export.filter");
                dialog.Title = Lang.T(actions ? "log.export.actions.title" : "log.export.diagnostics.title");
                dialog.FileName = actions ? "Pavise.actions.log" : "Pavise.log";
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                try {
                    string text = ReadLog();
                    File.WriteAllText(dialog.FileName, actions ? ActionLogProjection.Export(text, ActiveSession) : text, new UTF8Encoding(false));
                    status.Text = Lang.T(actions ? "log.export.actions.saved" : "log.export.diagnostics.saved") + " " + dialog.FileName;
                } catch (Exception ex) {
                    status.Text = Lang.T("log.export.failed") + " " + ex.Message;
                }
            }
        }

        private void Clear() {
            if (MessageBox.Show(FindForm(), Lang.T("rep.clear.ask"), App.DisplayName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try {
                if (File.Exists(Logger.FilePath))
                    using (new FileStream(Logger.FilePath, FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { }
                status.Text = "";
            } catch (Exception ex) {
                status.Text = ex.Message;
            }
            Reload();
        }
    }
}
