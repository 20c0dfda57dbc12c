/*
 * Lets the user pick services to add to a whitelist, and turns whitelisted service names into
 * checked host bindings. ServicePickerDialog lists services on a thread-pool thread once it is
 * shown. It hands the result back to the UI thread only while the scan's generation still matches.
 * It then filters and sorts the entries and lets the user check them, and on OK, Selected holds
 * the checked names. ServiceWhitelistObserver.Observe, under one lock, reads bindings through a
 * caller-supplied reader and backs off failing names with a per-session budget. It wraps the
 * outcome in a ServiceWhitelistObservation, whose pid-to-creation-time map lets Protects match a
 * process by both values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PaviseApp
{
    internal sealed class ServicePickerDialog : Form
    {
        /// <summary>
        /// One picker row: the scanned service plus the user's check mark. The same Entry objects
        /// sit in both all and shown, so a check survives re-filtering.
        /// </summary>
        internal sealed class Entry
        {
            internal readonly ServiceListEntry Service;
            /// <summary>
            /// Flipped by Toggle and counted over all, so a checked row hidden by the filter still
            /// counts.
            /// </summary>
            internal bool Checked;

            internal Entry(ServiceListEntry service)
            {
                Service = service;
            }

            public override string ToString()
            {
                // A null DisplayName becomes an empty middle part rather than failing the
                // concatenation.
                return Service.Name + " · " + (Service.DisplayName ?? "") + " · " + StateText(Service.State);
            }
        }

        /// <summary>
        /// Win32 edit-control message that sets the grey hint text shown while the box is empty.
        /// </summary>
        private const uint EM_SETCUEBANNER = 0x1501;

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr parameter, string text);

        /// <summary>
        /// Names already listed, compared ignoring case; PrepareEntries drops them from the scan
        /// result.
        /// </summary>
        private readonly HashSet<string> known;
        /// <summary>
        /// Every prepared entry, in sorted order.
        /// </summary>
        private readonly List<Entry> all = new List<Entry>();
        /// <summary>
        /// The filtered subset of all, kept index-for-index with list.Items; Toggle and DrawEntry
        /// index into it by list position.
        /// </summary>
        private readonly List<Entry> shown = new List<Entry>();
        private readonly TextBox search = new TextBox();
        private readonly ListBox list = new TechListBox();
        private readonly Label status = new Label();
        private readonly PillButton confirm;
        /// <summary>
        /// Guards closed and generation, which the worker thread reads through Canceled and
        /// QueueScanResult while the UI thread writes them.
        /// </summary>
        private readonly object scanGate = new object();
        private bool closed;
        private bool scanStarted;
        private bool scanFinished;
        private bool scanFailed;
        /// <summary>
        /// Bumped on scan start and on cancel; a scan carries the value it started with, and any
        /// mismatch marks its result as stale.
        /// </summary>
        private int generation;
        /// <summary>
        /// Filled by ConfirmSelection with the checked service names just before the dialog closes
        /// with OK.
        /// </summary>
        public readonly List<string> Selected = new List<string>();

        internal ServicePickerDialog(HashSet<string> alreadyListed)
        {
            // Copies into a new case-insensitive set, so later changes to the caller's set do not
            // affect filtering, and names differing only in case still match.
            known = alreadyListed == null ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : new HashSet<string>(alreadyListed, StringComparer.OrdinalIgnoreCase);
            Text = Lang.T("white.service.title");
            Name = "ServicePicker";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(Theme.S(700), Theme.S(584));
            BackColor = Theme.Bg; ForeColor = Theme.Fg; Font = Theme.UI(9.5f);

            var title = new Label { Text = Text, ForeColor = Theme.Fg, BackColor = Theme.Bg, Font = Theme.UI(14f, true) };
            title.SetBounds(Theme.S(22), Theme.S(18), Theme.S(600), Theme.S(30));
            title.MouseDown += DragMove;
            var close = new Label { Text = "✕", ForeColor = Theme.Dim, BackColor = Theme.Bg, TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
            close.SetBounds(Theme.S(662), Theme.S(12), Theme.S(26), Theme.S(26));
            close.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            var note = new Label { Text = Lang.T("white.service.scope"), ForeColor = Theme.Dim, BackColor = Theme.Bg, Font = Theme.UI(8.5f) };
            note.SetBounds(Theme.S(22), Theme.S(54), Theme.S(656), Theme.S(44));

            search.Name = "ServiceSearch";
            search.AccessibleName = Lang.T("white.service.search");
            search.SetBounds(Theme.S(22), Theme.S(108), Theme.S(656), Theme.S(30));
            search.BackColor = Theme.Card; search.ForeColor = Theme.Fg;
            search.BorderStyle = BorderStyle.FixedSingle;
            // The cue banner needs a window handle, so it is set when the handle is created. A
            // wParam of 1 keeps the hint visible while the box has focus. Without user32 there is
            // no hint.
            search.HandleCreated += delegate
            {
                try { SendMessage(search.Handle, EM_SETCUEBANNER, new IntPtr(1), Lang.T("white.service.search")); }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { }
            };
            search.TextChanged += delegate { ApplyFilter(); };

            var listFrame = new RoundPanel { BackColor = Theme.Bg, Fill = Theme.Card, Border = Theme.Stroke, Radius = Theme.S(12), Padding = new Padding(Theme.S(8)) };
            listFrame.SetBounds(Theme.S(22), Theme.S(150), Theme.S(656), Theme.S(338));
            list.Name = "ServiceList";
            list.AccessibleName = Text;
            list.Dock = DockStyle.Fill;
            Theme.StyleList(list, false);
            // ListBox rejects an ItemHeight above 255, so the scaled row height is capped there.
            list.ItemHeight = Math.Min(255, Theme.S(52));
            list.DrawItem += DrawEntry;
            // IndexFromPoint returns -1 below the last row, which Toggle ignores.
            list.MouseDown += (sender, e) => { if (e.Button == MouseButtons.Left) Toggle(list.IndexFromPoint(e.Location)); };
            // Suppressing the key press stops the ListBox from also acting on the space.
            list.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Space) { Toggle(list.SelectedIndex); e.Handled = true; e.SuppressKeyPress = true; } };
            // The cast holds because list was created as a TechListBox.
            listFrame.Controls.Add(new TechListScrollHost((TechListBox)list) { Dock = DockStyle.Fill });

            status.SetBounds(Theme.S(22), Theme.S(496), Theme.S(656), Theme.S(24));
            status.ForeColor = Theme.Dim; status.BackColor = Theme.Bg; status.Font = Theme.UI(8.5f);
            status.Text = Lang.T("white.service.busy");

            confirm = new PillButton(Lang.T("white.pick.add"), BtnKind.Primary);
            confirm.SetBounds(Theme.S(478), Theme.S(536), Theme.S(200), Theme.S(36));
            // Stays disabled until UpdateSelection sees at least one checked entry.
            confirm.Enabled = false;
            confirm.Click += delegate { ConfirmSelection(); };
            var cancel = new PillButton(Lang.T("btn.cancel"));
            cancel.SetBounds(Theme.S(262), Theme.S(536), Theme.S(200), Theme.S(36));
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] { title, close, note, search, listFrame, status, confirm, cancel });
            MouseDown += DragMove;
            KeyPreview = true;
            KeyDown += (sender, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            // Starting on Shown means the window already has a handle for QueueScanResult's
            // BeginInvoke and shows the busy status while the worker runs.
            Shown += delegate { BeginScan(); };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.RoundCorners(Handle);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Fx.EnterForm(this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.Accent)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        private void DragMove(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            Native.ReleaseCapture();
            // Releasing capture and then sending a caption left-button-down lets Windows run its
            // normal window drag for this borderless form.
            Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, new IntPtr(Native.HTCAPTION), IntPtr.Zero);
        }

        /// <summary>
        /// Sets closed and bumps generation, so a running scan's cancellation callback turns true
        /// and its result is dropped. Close and dispose both call it, and repeating it only sets
        /// the flag again.
        /// </summary>
        private void CancelScan()
        {
            lock (scanGate)
            {
                closed = true;
                generation++;
            }
        }

        /// <summary>
        /// Passed to ServiceCatalog.ListServices as the worker's cancellation test.
        /// </summary>
        private bool Canceled(int expected)
        {
            lock (scanGate) return closed || generation != expected;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            CancelScan();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CancelScan();
            base.Dispose(disposing);
        }

        private void BeginScan()
        {
            int expected;
            lock (scanGate)
            {
                // A closed dialog, or a second Shown, never starts another scan.
                if (closed || scanStarted) return;
                scanStarted = true;
                // For example, with generation at 0 the scan expects 1; a CancelScan that raises
                // it to 2 makes the result stale.
                expected = ++generation;
            }
            try
            {
                bool queued = ThreadPool.QueueUserWorkItem(delegate
                {
                    List<ServiceListEntry> services = null;
                    try
                    {
                        // Any exception leaves services null, which is then reported as a failed
                        // scan instead of escaping on the worker thread.
                        services = ServiceCatalog.ListServices(delegate { return Canceled(expected); });
                    }
                    catch
                    {
                    }
                    QueueScanResult(expected, services);
                });
                // If the work item cannot be queued, the failure path runs directly so the status
                // does not stay on busy.
                if (!queued) QueueScanResult(expected, null);
            }
            catch { QueueScanResult(expected, null); }
        }

        private void QueueScanResult(int expected, List<ServiceListEntry> services)
        {
            // Checking and posting under the same lock stops CancelScan from slipping in between;
            // BeginInvoke throws InvalidOperationException once the handle is gone, and that case
            // is dropped.
            lock (scanGate)
            {
                if (closed || generation != expected) return;
                try
                {
                    BeginInvoke((MethodInvoker)delegate { ApplyScanResult(expected, services); });
                }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Skips null entries, empty names, later case-insensitive duplicates (the first kept) and
        /// excluded names. It then sorts by display name and then by name, both ignoring case; null
        /// display names compare lowest and so come first.
        /// </summary>
        internal static List<Entry> PrepareEntries(IEnumerable<ServiceListEntry> services, HashSet<string> exclude)
        {
            var rows = new List<Entry>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ServiceListEntry service in services)
            {
                if (service == null || String.IsNullOrEmpty(service.Name) || !names.Add(service.Name)) continue;
                if (exclude != null && exclude.Contains(service.Name)) continue;
                rows.Add(new Entry(service));
            }
            rows.Sort(delegate(Entry first, Entry second)
            {
                int value = StringComparer.OrdinalIgnoreCase.Compare(first.Service.DisplayName, second.Service.DisplayName);
                return value == 0 ? StringComparer.OrdinalIgnoreCase.Compare(first.Service.Name, second.Service.Name) : value;
            });
            return rows;
        }

        private void ApplyScanResult(int expected, List<ServiceListEntry> services)
        {
            // The dialog may have closed between posting and running, so cancellation and disposal
            // are checked again on the UI thread.
            if (Canceled(expected) || IsDisposed || Disposing) return;
            scanFinished = true;
            // Null means failure; an empty list is a success that leads to the none status in
            // ApplyFilter.
            scanFailed = services == null;
            all.Clear();
            shown.Clear();
            list.Items.Clear();
            if (services == null)
            {
                status.Text = Lang.T("white.service.failed");
                confirm.Enabled = false;
                return;
            }
            all.AddRange(PrepareEntries(services, known));
            // scanFinished is already set, so the status now shows the count instead of busy.
            ApplyFilter();
        }

        /// <summary>
        /// Also runs on each TextChanged before the scan finishes; all is empty then and the status
        /// stays busy.
        /// </summary>
        private void ApplyFilter()
        {
            string needle = search.Text.Trim();
            shown.Clear();
            foreach (Entry entry in all)
            {
                // An entry is kept when the trimmed text is empty or occurs, ignoring case, in its
                // name or display name; for example "spool" keeps a service named "Spooler".
                if (needle.Length > 0 && entry.Service.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0
                    && (String.IsNullOrEmpty(entry.Service.DisplayName) || entry.Service.DisplayName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0)) continue;
                shown.Add(entry);
            }
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                foreach (Entry entry in shown) list.Items.Add(entry);
            }
            finally { list.EndUpdate(); }
            // The order of precedence is busy, then failed, then none, then the shown-of-total
            // count.
            status.Text = !scanFinished ? Lang.T("white.service.busy")
                : scanFailed ? Lang.T("white.service.failed")
                : all.Count == 0 ? Lang.T("white.service.none")
                : Lang.F("white.service.count", shown.Count, all.Count);
            UpdateSelection();
        }

        private void Toggle(int index)
        {
            // The index is a position in shown; -1 or stale indexes are ignored.
            if (index < 0 || index >= shown.Count) return;
            shown[index].Checked = !shown[index].Checked;
            UpdateSelection();
            // The check mark is owner-drawn, so the list must be repainted.
            list.Invalidate();
        }

        private void UpdateSelection()
        {
            int count = 0;
            // Counting over all rather than shown keeps the button in step with what
            // ConfirmSelection will add.
            foreach (Entry entry in all) if (entry.Checked) count++;
            confirm.Enabled = count > 0;
            confirm.Text = count > 0 ? Lang.F("white.pick.add.n", count) : Lang.T("white.pick.add");
        }

        private void ConfirmSelection()
        {
            Selected.Clear();
            // Builds from all, so checked entries hidden by the current filter are included.
            foreach (Entry entry in all) if (entry.Checked) Selected.Add(entry.Service.Name);
            if (Selected.Count == 0) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        internal static string StateText(uint state)
        {
            string token;
            switch (state)
            {
                case 1: token = "stopped"; break;
                case 2: token = "starting"; break;
                case 3: token = "stopping"; break;
                case 4: token = "running"; break;
                case 5: token = "resuming"; break;
                case 6: token = "pausing"; break;
                case 7: token = "paused"; break;
                // Any state outside 1 to 7 shows as unknown.
                default: token = "unknown"; break;
            }
            return Lang.T("white.service.state." + token);
        }

        private void DrawEntry(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= shown.Count) return;
            Entry entry = shown[e.Index];
            Rectangle bounds = e.Bounds;
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            bool selected = (e.State & DrawItemState.Selected) != 0 || e.Index == Theme.HoverIndex(list);
            // A checked row keeps its checked colour even when selected or hovered.
            using (var back = new SolidBrush(entry.Checked ? Theme.Sel : (selected ? Theme.CardHover : Theme.Card))) graphics.FillRectangle(back, bounds);
            // A square marker, vertically centred in the row.
            var marker = new Rectangle(bounds.Left + Theme.S(14), bounds.Top + (bounds.Height - Theme.S(16)) / 2, Theme.S(16), Theme.S(16));
            using (var path = Theme.Rounded(marker, Theme.S(4)))
            {
                using (var fill = new SolidBrush(entry.Checked ? Theme.Accent : Theme.Bg)) graphics.FillPath(fill, path);
                using (var stroke = new Pen(entry.Checked ? Theme.Accent : Theme.StrokeHi)) graphics.DrawPath(stroke, path);
            }
            if (entry.Checked)
            {
                using (var mark = new Pen(Theme.OnAccent, Math.Max(1.4f, Theme.S(2))))
                {
                    graphics.DrawLines(mark, new[]
                    {
                        new Point(marker.Left + Theme.S(4), marker.Top + Theme.S(8)),
                        new Point(marker.Left + Theme.S(7), marker.Top + Theme.S(11)),
                        new Point(marker.Left + Theme.S(12), marker.Top + Theme.S(5))
                    });
                }
            }
            int textLeft = marker.Right + Theme.S(14);
            int stateWidth = Theme.S(100);
            // Kept at least 1 so a very narrow row still gives DrawText a valid rectangle.
            int textWidth = Math.Max(1, bounds.Right - textLeft - stateWidth - Theme.S(20));
            string displayName = String.IsNullOrEmpty(entry.Service.DisplayName) ? entry.Service.Name : entry.Service.DisplayName;
            TextRenderer.DrawText(graphics, displayName, Theme.UI(9.2f, true), new Rectangle(textLeft, bounds.Top + Theme.S(6), textWidth, Theme.S(20)), Theme.Fg, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(graphics, entry.Service.Name, Theme.UI(7.6f), new Rectangle(textLeft, bounds.Top + Theme.S(26), textWidth, Theme.S(18)), Theme.Faint, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            // Only state 4 (running in StateText) is drawn in green.
            TextRenderer.DrawText(graphics, StateText(entry.Service.State), Theme.UI(7.8f), new Rectangle(bounds.Right - stateWidth - Theme.S(14), bounds.Top, stateWidth, bounds.Height), entry.Service.State == 4 ? Theme.Green : Theme.Dim, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Result for one whitelisted service name: whether its host was identified, its process id and
    /// creation time, and a reason text that is never null.
    /// </summary>
    internal sealed class ServiceWhitelistHost
    {
        internal readonly string Name;
        internal readonly string Reason;
        internal readonly bool Known;
        internal readonly int ProcessId;
        internal readonly long CreationTime;

        internal bool HasHost
        {
            // A known binding with pid 0 and creation time 0, which Observe accepts as
            // trustworthy, has no host and adds nothing to the protected set.
            get { return Known && ProcessId > 4 && CreationTime > 0; }
        }

        internal ServiceWhitelistHost(string name, bool known, int pid, long birth, string reason)
        {
            Name = name;
            Known = known;
            ProcessId = pid;
            CreationTime = birth;
            Reason = reason ?? "";
        }
    }

    /// <summary>
    /// Immutable snapshot of one Observe call: bindings by name, a pid-to-creation-time map of
    /// hosts, and a version that changes only when bindings change.
    /// </summary>
    internal sealed class ServiceWhitelistObservation
    {
        internal readonly long Session;
        internal readonly long Cycle;
        internal readonly long Version;
        internal readonly int Revision;
        internal readonly bool HasRules;
        internal readonly bool Known;
        internal readonly string[] Failures;
        private readonly Dictionary<string, ServiceWhitelistHost> rules;
        private readonly Dictionary<int, long> hosts = new Dictionary<int, long>();

        /// <summary>
        /// Known turns false if any binding is unknown, or if two hosted bindings share a pid with
        /// different creation times. For example, pid 900 at time 10 twice gives one map entry,
        /// while 10 and then 11 clears Known and keeps the first time seen.
        /// </summary>
        internal ServiceWhitelistObservation(long session, long cycle, long version, int revision, Dictionary<string, ServiceWhitelistHost> bindings, string[] failures)
        {
            Session = session;
            Cycle = cycle;
            Version = version;
            Revision = revision;
            rules = bindings;
            HasRules = bindings.Count != 0;
            Known = true;
            Failures = failures;
            long existingBirth;
            foreach (ServiceWhitelistHost binding in rules.Values)
            {
                if (!binding.Known) Known = false;
                if (!binding.HasHost) continue;
                if (hosts.TryGetValue(binding.ProcessId, out existingBirth) && existingBirth != binding.CreationTime) Known = false;
                else hosts[binding.ProcessId] = binding.CreationTime;
            }
        }
        internal ServiceWhitelistHost Find(string name)
        {
            ServiceWhitelistHost binding;
            return rules.TryGetValue(name, out binding) ? binding : null;
        }

        internal bool TryHost(int pid, out long birth)
        {
            return hosts.TryGetValue(pid, out birth);
        }

        /// <summary>
        /// Both pid and creation time must match, so a reused pid with a new creation time is not
        /// protected, and a birth of 0 never is.
        /// </summary>
        internal bool Protects(int pid, long birth)
        {
            long existing;
            return birth > 0 && hosts.TryGetValue(pid, out existing) && existing == birth;
        }

        internal IEnumerable<KeyValuePair<int, long>> Hosts { get { return hosts; } }

        /// <summary>
        /// Compares only Known, pid and creation time per name; a change in Reason alone does not
        /// count as a change and so does not bump the version.
        /// </summary>
        internal bool SameBindings(Dictionary<string, ServiceWhitelistHost> other)
        {
            if (rules.Count != other.Count) return false;
            foreach (KeyValuePair<string, ServiceWhitelistHost> pair in rules)
            {
                ServiceWhitelistHost value;
                if (!other.TryGetValue(pair.Key, out value) || value.Known != pair.Value.Known
                    || value.ProcessId != pair.Value.ProcessId || value.CreationTime != pair.Value.CreationTime) return false;
            }
            return true;
        }
    }

    internal sealed class ServiceWhitelistObserver
    {
        /// <summary>
        /// Per-name retry state: a failure count capped at 3, and the earliest clock value at which
        /// the next read may run.
        /// </summary>
        private sealed class Budget
        {
            internal int Failures;
            internal long Next;
        }

        private readonly object gate = new object();
        private readonly Dictionary<string, Budget> budgets = new Dictionary<string, Budget>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts below any non-negative serial, so the first call always opens a session.
        /// </summary>
        private long session = -1;
        private long version;
        private ServiceWhitelistObservation previous;

        internal ServiceWhitelistObservation Observe(long serial, long cycle, int revision, IList<string> requested, Func<IList<string>, Func<bool>, Dictionary<string, ServiceHostBinding>> read, Func<bool> canceled, Func<long> clock)
        {
            lock (gate)
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string name in requested) names.Add(name);
                // A newer serial starts a new session, clearing budgets and the previous snapshot.
                // An older serial resets nothing, and the loop below marks all its names unknown
                // without reading.
                if (serial > session)
                {
                    session = serial;
                    budgets.Clear();
                    previous = null;
                }
                var bindings = new Dictionary<string, ServiceWhitelistHost>(StringComparer.OrdinalIgnoreCase);
                var readable = new List<string>();
                var failures = new List<string>();
                long now = clock();
                foreach (string name in names)
                {
                    Budget budget;
                    if (!budgets.TryGetValue(name, out budget)) budgets[name] = budget = new Budget();
                    // Skipped names get an unknown binding, with the exhausted-budget reason at 3
                    // failures and otherwise the waiting reason; being skipped does not add a
                    // failure.
                    if (serial < session || canceled() || budget.Failures >= 3 || now < budget.Next)
                    {
                        bindings[name] = new ServiceWhitelistHost(name, false, 0, 0, budget.Failures >= 3 ? "服务读取预算已耗尽" : "服务身份等待重新核验");
                    }
                    else readable.Add(name);
                }
                if (readable.Count != 0 && !canceled())
                {
                    Dictionary<string, ServiceHostBinding> reads = null;
                    string batchReason = null;
                    // OutOfMemoryException is rethrown; any other exception fails the whole batch,
                    // with the exception type name as the reason.
                    try { reads = read(readable, canceled); }
                    catch (Exception exception)
                    {
                        if (exception is OutOfMemoryException) throw;
                        batchReason = exception.GetType().Name;
                    }
                    // The first pass finds pids that two names claim with different creation
                    // times; the second pass treats every name on such a pid as untrustworthy.
                    var batchBirth = new Dictionary<int, long>();
                    var conflicted = new HashSet<int>();
                    foreach (string name in readable)
                    {
                        ServiceHostBinding item;
                        if (reads == null || !reads.TryGetValue(name, out item) || item == null || !item.Known || !String.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)
                            || item.ProcessId <= 4 || item.CreationTime <= 0) continue;
                        long existing;
                        if (batchBirth.TryGetValue(item.ProcessId, out existing) && existing != item.CreationTime) conflicted.Add(item.ProcessId);
                        else batchBirth[item.ProcessId] = item.CreationTime;
                    }
                    foreach (string name in readable)
                    {
                        ServiceHostBinding item = null;
                        if (reads != null) reads.TryGetValue(name, out item);
                        bool duplicate = item != null && conflicted.Contains(item.ProcessId);
                        // The name must match, and either both pid and creation time are 0, or pid
                        // is above 4 and creation time is positive; pids 1 to 4 or mixed zero
                        // values are rejected.
                        bool trustworthy = !canceled() && item != null && item.Known && !duplicate
                            && String.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)
                            && ((item.ProcessId == 0 && item.CreationTime == 0)
                                || (item.ProcessId > 4 && item.CreationTime > 0));
                        if (trustworthy)
                        {
                            bindings[name] = new ServiceWhitelistHost(name, true, item.ProcessId, item.CreationTime, item.Reason);
                            continue;
                        }
                        string reason = duplicate ? "同轮服务宿主创建时间冲突" : (item == null ? batchReason ?? "服务查询未返回完整结果" : item.Reason);
                        bindings[name] = new ServiceWhitelistHost(name, false, 0, 0, reason);
                        // A canceled read is not charged to the name's budget.
                        if (!canceled())
                        {
                            Budget budget = budgets[name];
                            budget.Failures = Math.Min(3, budget.Failures + 1);
                            // The delay doubles with each failure: 1, 2, then 4 seconds, so the
                            // 30-second cap is never reached at 3 failures. clock must return
                            // TimeSpan ticks for these to be seconds.
                            budget.Next = clock() + TimeSpan.FromSeconds(Math.Min(30, 1 << (budget.Failures - 1))).Ticks;
                            failures.Add(name + " 尝试=" + budget.Failures + "/3 原因=" + reason + (budget.Failures >= 3 ? "；本局停止该服务主动读取，保留后台恢复责任" : ""));
                        }
                    }
                }
                // Covers names left without a binding when cancellation skipped the read block, so
                // every requested name still gets an entry.
                foreach (string name in readable) if (!bindings.ContainsKey(name)) bindings[name] = new ServiceWhitelistHost(name, false, 0, 0, "服务查询资格已撤销");
                // The version advances on the first call, on a session change, or when Known, pid
                // or time differ for any name; a repeat with equal bindings keeps it, whatever the
                // cycle or revision.
                if (previous == null || previous.Session != serial || !previous.SameBindings(bindings)) version++;
                var current = new ServiceWhitelistObservation(serial, cycle, version, revision, bindings, failures.ToArray());
                previous = current;
                return current;
            }
        }
    }
}
