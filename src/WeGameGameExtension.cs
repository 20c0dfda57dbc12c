/*
 * Decides for each game profile whether the WeGame interface should be closed automatically once
 * the game's renderer runs. It also shows that feature's state on a card and works out which
 * WeGame runtime processes must be kept alive. WeGameGameExtension creates one WeGameShellService
 * on first use, under a lock, passes session start and end notices to it, and gives it to
 * WeGameCardPanel instances. Each card polls the service once a second while it is shown and also
 * refreshes on the service's Changed event through a coalescing queue that runs on the UI thread.
 * WeGameRuntimeProtection turns a process snapshot into a set of PIDs to protect, and
 * WeGameShellSnapshot carries the state a card paints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PaviseApp {
    /// <summary>
    /// Card that paints a title, a wrapped description and one status line taken from the shared
    /// service's snapshot for its profile.
    /// </summary>
    internal sealed class WeGameCardPanel : GameCardExtension {
        private readonly WeGameShellService service;
        private readonly GameProfile profile;
        private readonly System.Windows.Forms.Timer tick;
        private WeGameShellSnapshot last;
        /// <summary>
        /// Serial of the single refresh callback waiting in BeginInvoke, or 0 when none is waiting.
        /// </summary>
        private int refreshQueued;
        /// <summary>
        /// Set to 1 by each change notice; if it is still set when the waiting callback finishes,
        /// another refresh is queued so no change is lost.
        /// </summary>
        private int refreshPending;
        /// <summary>
        /// Increasing job id for queued callbacks; 0 is skipped because refreshQueued uses 0 to
        /// mean free.
        /// </summary>
        private int refreshSerial;
        private Color surface = Theme.Card;
        /// <summary>
        /// Non-empty only after GetSnapshot threw; when painting, it takes priority over any error
        /// in the snapshot.
        /// </summary>
        private string stateError = "";

        public WeGameCardPanel(WeGameShellService service, GameProfile profile) {
            if (service == null) {
                throw new ArgumentNullException("service");
            }
            if (profile == null) {
                throw new ArgumentNullException("profile");
            }
            this.service = service;
            this.profile = profile.Clone();
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            BackColor = surface;
            AccessibleRole = AccessibleRole.Grouping;
            tick = new System.Windows.Forms.Timer();
            tick.Interval = 1000;
            // The timer is not started here; OnDisplayRefreshActivityChanged starts and stops it,
            // and each tick is still checked against CanRefreshDisplay.
            tick.Tick += delegate {
                if (CanRefreshDisplay) {
                    RefreshState();
                }
            };
            // The card subscribes before its first refresh, so a change that arrives during
            // construction still queues a repaint.
            service.Changed += OnServiceChanged;
            RefreshState();
        }

        private static string TitleText() {
            return PerformancePolicy.Text("WeGame 自动脱壳", "Automatic WeGame cleanup");
        }

        private static string DescriptionText() {
            return PerformancePolicy.Text("已观测的渲染进程启动后，自动退出 WeGame 界面；保留登录与运行组件", "When an observed renderer starts, automatically close WeGame. Login and runtime components are kept.");
        }

        private Rectangle TitleBoundsForWidth(int width) {
            return new Rectangle(Theme.S(4), Theme.S(10), Math.Max(1, width - Theme.S(8)), Theme.S(22));
        }

        /// <summary>
        /// The description height is measured with word wrap at the content width and is at least
        /// S(20), so a narrow card grows taller instead of clipping the text.
        /// </summary>
        private Rectangle DescriptionBoundsForWidth(int width) {
            int horizontal = Theme.S(4);
            int contentWidth = Math.Max(1, width - Theme.S(8));
            int descriptionHeight = TextRenderer.MeasureText(DescriptionText(), Theme.UI(8.2f, false), new Size(contentWidth, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
            return new Rectangle(horizontal, Theme.S(35), contentWidth, Math.Max(Theme.S(20), descriptionHeight));
        }

        private Rectangle StatusBoundsForWidth(int width) {
            Rectangle description = DescriptionBoundsForWidth(width);
            return new Rectangle(description.Left, description.Bottom + Theme.S(8), description.Width, Theme.S(38));
        }

        public override int PreferredHeight {
            get { return PreferredHeightForWidth(Width); }
        }

        /// <summary>
        /// The layout stacks title, description and status. If S returned its argument unchanged
        /// and the description measured 30, the description would span 35 to 65, the status 73 to
        /// 111, and the preferred height would be 121.
        /// </summary>
        public override int PreferredHeightForWidth(int width) {
            Rectangle status = StatusBoundsForWidth(width);
            return status.Bottom + Theme.S(10);
        }

        public override void SetSurface(Color value) {
            surface = value;
            BackColor = value;
            Invalidate();
        }

        /// <summary>
        /// tick is assigned in the constructor body, so a call that arrives before that sees null
        /// and does nothing. Activating also refreshes at once so the card is not stale for up to a
        /// second.
        /// </summary>
        protected override void OnDisplayRefreshActivityChanged(bool active) {
            if (tick == null) {
                return;
            }
            if (active) {
                tick.Start();
                RefreshState();
            } else {
                tick.Stop();
            }
        }

        /// <summary>
        /// A callback queued with BeginInvoke will not run once the handle is gone, so both flags
        /// are cleared; otherwise a stale nonzero refreshQueued would block every later
        /// QueueRefresh.
        /// </summary>
        protected override void OnDisplayRefreshHandleDestroyed() {
            Interlocked.Exchange(ref refreshQueued, 0);
            Interlocked.Exchange(ref refreshPending, 0);
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            using (SolidBrush brush = new SolidBrush(surface)) {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (Pen pen = new Pen(Theme.Stroke)) {
                e.Graphics.DrawLine(pen, 0, 0, Width, 0);
            }
            DrawText(e.Graphics, TitleText(), Theme.UI(8.6f, true), TitleBoundsForWidth(Width), Theme.Fg, false);
            DrawText(e.Graphics, DescriptionText(), Theme.UI(8.2f, false), DescriptionBoundsForWidth(Width), Theme.Dim, true);
            // Status text comes from, in order: the read failure, the snapshot error, the snapshot
            // status, and the waiting text when there is no snapshot. The colour is Warning for
            // any error, then Green when detached, Accent when busy, otherwise Dim.
            string error = !String.IsNullOrEmpty(stateError) ? stateError : (last == null ? "" : last.Error);
            string status = String.IsNullOrEmpty(error) ? (last == null ? PerformancePolicy.Text("等待已观测的渲染进程启动", "Waiting for an observed renderer to start") : last.Status) : error;
            Color statusColor = !String.IsNullOrEmpty(error) ? Theme.Warning : (last != null && last.Detached ? Theme.Green : (last != null && last.Busy ? Theme.Accent : Theme.Dim));
            DrawText(e.Graphics, status ?? "", Theme.UI(7.8f, false), StatusBoundsForWidth(Width), statusColor, true);
        }

        /// <summary>
        /// Wrapped text breaks at words. Unwrapped text is one vertically centred line. Both end in
        /// an ellipsis on overflow, and NoPrefix shows '&amp;' literally.
        /// </summary>
        private static void DrawText(Graphics graphics, string text, Font font, Rectangle bounds, Color color, bool wrap) {
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            flags |= (wrap ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(graphics, text, font, bounds, color, flags);
        }

        /// <summary>
        /// On failure the old snapshot is dropped so outdated state is never painted next to the
        /// error; the accessible description is rebuilt either way.
        /// </summary>
        private void RefreshState() {
            if (IsDisposed || Disposing) {
                return;
            }
            try {
                last = service.GetSnapshot(profile);
                stateError = "";
            } catch (Exception exception) {
                last = null;
                stateError = PerformancePolicy.Text("暂时无法读取游戏状态", "Game status is temporarily unavailable");
                Logger.Log("WeGame 自动脱壳 读取状态失败 " + exception.Message);
            }
            AccessibleName = TitleText();
            AccessibleDescription = DescriptionText() + " " + (last == null ? "" : last.Status) + " " + stateError + " " + (last == null ? "" : last.Error);
            Invalidate();
        }

        private void OnServiceChanged() {
            QueueRefresh();
        }

        /// <summary>
        /// May run on the service's thread. Only one callback is waiting at a time: later notices
        /// only set refreshPending and return. The callback clears pending before it reads state,
        /// so a notice that lands during RefreshState sets it again and the finally block queues
        /// one more pass.
        /// </summary>
        private void QueueRefresh() {
            if (!DisplayRefreshActive) {
                return;
            }
            Interlocked.Exchange(ref refreshPending, 1);
            int job = Interlocked.Increment(ref refreshSerial);
            // Handles wraparound of the serial, so that a job never takes the value 0, which marks
            // the slot as free.
            if (job == 0) {
                job = Interlocked.Increment(ref refreshSerial);
            }
            if (Interlocked.CompareExchange(ref refreshQueued, job, 0) != 0) {
                return;
            }
            try {
                BeginInvoke(new MethodInvoker(delegate {
                    try {
                        // After a handle was destroyed or the slot was released, a callback that
                        // still arrives finds a different value and returns without refreshing.
                        if (Volatile.Read(ref refreshQueued) != job) {
                            return;
                        }
                        Interlocked.Exchange(ref refreshPending, 0);
                        if (CanRefreshDisplay) {
                            RefreshState();
                        }
                    } finally {
                        // The slot is released only if this job still owns it, so a newer job's
                        // slot is never cleared.
                        if (Interlocked.CompareExchange(ref refreshQueued, 0, job) == job && Interlocked.Exchange(ref refreshPending, 0) != 0) {
                            QueueRefresh();
                        }
                    }
                }));
            } catch (InvalidOperationException) {
                Interlocked.CompareExchange(ref refreshQueued, 0, job);
            } catch {
                Interlocked.CompareExchange(ref refreshQueued, 0, job);
                throw;
            }
        }

        /// <summary>
        /// The handler is removed so the shared service no longer calls into a disposed card.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                service.Changed -= OnServiceChanged;
                tick.Stop();
                tick.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Module that owns the WeGameShellService; after Shutdown it no longer gives one out.
    /// </summary>
    internal sealed class WeGameGameExtension : GameExtensionModule {
        /// <summary>
        /// Settings key prefix joined with the profile id; the value is "1|" or "0|" followed by
        /// the ProfileBinding hash.
        /// </summary>
        internal const string PreferencePrefix = "WgShellProfileV2_";
        private readonly object gate = new object();
        private WeGameShellService service;
        private bool started;
        private bool stopped;

        internal static bool IsLeague(GameProfile profile) {
            return profile != null && (LolGameExtension.MentionsLol(profile.Name) || LolGameExtension.MentionsLol(profile.Root) || LolGameExtension.MentionsLol(profile.ExecutablePath) || LolGameExtension.MentionsLol(profile.LearnedExecutablePath));
        }

        internal static bool HasWeGameLocation(GameProfile profile) {
            return profile != null && (HasGameDirectory(profile.Root) || HasGameDirectory(profile.ExecutablePath) || HasGameDirectory(profile.LearnedExecutablePath));
        }

        /// <summary>
        /// Only rooted paths count, and every component except the last is checked.
        /// "D:\WeGameApps\Game\game.exe" gives true; "D:\Games\WeGameApps" gives false because the
        /// matching name is the last component. Paths that fail normalization give false.
        /// </summary>
        private static bool HasGameDirectory(string path) {
            if (String.IsNullOrEmpty(path)) {
                return false;
            }
            try {
                if (!Path.IsPathRooted(path)) {
                    return false;
                }
                string full = Path.GetFullPath(path).Replace('/', '\\');
                string[] parts = full.Split(new char[] { '\\' });
                for (int i = 0; i < parts.Length - 1; i++) {
                    if (String.Equals(parts[i], "WeGameApps", StringComparison.OrdinalIgnoreCase) || String.Equals(parts[i], "WeGameLauncher", StringComparison.OrdinalIgnoreCase)) {
                        return true;
                    }
                }
            } catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Hashes the upper-cased full root, with trailing separators trimmed, and the full
        /// executable path, joined by "\n", into 64 hex digits. Returns "" when there is no id,
        /// when a non-empty path is relative, when both paths are empty, or on any exception.
        /// LearnedExecutablePath is not part of the hash.
        /// </summary>
        internal static string ProfileBinding(GameProfile profile) {
            if (profile == null || String.IsNullOrEmpty(profile.Id)) {
                return "";
            }
            try {
                if ((!String.IsNullOrEmpty(profile.Root) && !Path.IsPathRooted(profile.Root)) || (!String.IsNullOrEmpty(profile.ExecutablePath) && !Path.IsPathRooted(profile.ExecutablePath))) {
                    return "";
                }
                string root = String.IsNullOrEmpty(profile.Root) ? "" : Path.GetFullPath(profile.Root).TrimEnd('\\', '/').ToUpperInvariant();
                string executable = String.IsNullOrEmpty(profile.ExecutablePath) ? "" : Path.GetFullPath(profile.ExecutablePath).ToUpperInvariant();
                if (root.Length == 0 && executable.Length == 0) {
                    return "";
                }
                using (SHA256 hash = SHA256.Create()) {
                    return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(root + "\n" + executable))).Replace("-", "");
                }
            } catch (Exception) {
                return "";
            }
        }

        /// <summary>
        /// A saved choice counts only while its hash matches the current paths; after the paths
        /// change, the WeGame directory check decides again. League profiles and profiles with no
        /// binding never apply.
        /// </summary>
        internal static bool AppliesToProfile(GameProfile profile) {
            if (profile == null || String.IsNullOrEmpty(profile.Id) || IsLeague(profile)) {
                return false;
            }
            string binding = ProfileBinding(profile);
            if (binding.Length == 0) {
                return false;
            }
            string saved = Settings.LoadStr(PreferencePrefix + profile.Id, "");
            if (saved == "1|" + binding) {
                return true;
            }
            if (saved == "0|" + binding) {
                return false;
            }
            return HasWeGameLocation(profile);
        }

        /// <summary>
        /// The value is saved and read back to confirm it was stored. Then each WeGame module in
        /// the composite is told to cancel a session that the new setting makes ineligible. Returns
        /// false on an empty binding, a League profile, a failed save or a mismatched read-back.
        /// </summary>
        internal static bool SetProfileEnabled(GameProfile profile, bool enabled) {
            string binding = ProfileBinding(profile);
            if (binding.Length == 0 || IsLeague(profile)) {
                return false;
            }
            string value = (enabled ? "1|" : "0|") + binding;
            if (!Settings.SaveStr(PreferencePrefix + profile.Id, value)) {
                return false;
            }
            if (Settings.LoadStr(PreferencePrefix + profile.Id, "") != value) {
                return false;
            }
            CompositeGameExtension composite = GameExtension.Current as CompositeGameExtension;
            if (composite != null) {
                foreach (GameExtensionModule module in composite.Modules) {
                    WeGameGameExtension candidate = module as WeGameGameExtension;
                    if (candidate != null) {
                        candidate.CancelIneligibleSession(profile);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Every check must pass: the session is observed, there is no forced trigger, a renderer
        /// was chosen without a safety-only or GPU-confirm flag, and the PID is above 4. The
        /// renderer path must also resolve to the profile's executable, case-insensitively, and the
        /// process name must equal its file name without extension. Any exception denies.
        /// </summary>
        internal static bool CanAutoDetachRenderer(GameDetection detection, bool observed) {
            if (!observed || detection == null || detection.Profile == null || detection.Profile.ForceTrigger || !detection.RendererCandidateSelected || detection.RendererSafetyOnly || detection.RequiresGpuConfirm || detection.RendererPid <= 4 || detection.RendererCreation <= 0 || !AppliesToProfile(detection.Profile)) {
                return false;
            }
            try {
                if (String.IsNullOrEmpty(detection.RendererPath) || String.IsNullOrEmpty(detection.Profile.ExecutablePath) || !Path.IsPathRooted(detection.RendererPath) || !Path.IsPathRooted(detection.Profile.ExecutablePath) || !String.Equals(Path.GetFullPath(detection.RendererPath), Path.GetFullPath(detection.Profile.ExecutablePath), StringComparison.OrdinalIgnoreCase) || !String.Equals(detection.RendererName, Path.GetFileNameWithoutExtension(detection.RendererPath), StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
                return !GameSessionDetector.ElectionVetoed(detection.RendererName, detection.RendererPath) &&
                       !AntiCheatCatalog.IsAntiCheatProcess(detection.RendererName, detection.RendererPath);
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Holding the gate keeps Shutdown from swapping out the service during the cancel.
        /// </summary>
        private void CancelIneligibleSession(GameProfile profile) {
            lock (gate) {
                if (service != null && !AppliesToProfile(profile)) {
                    service.CancelProfile(profile);
                }
            }
        }

        /// <summary>
        /// Creates the service on first use. It calls Start whenever the module has started, so a
        /// service created after Start() also runs. Returns null once the module has stopped.
        /// </summary>
        private WeGameShellService GetService() {
            lock (gate) {
                if (stopped) {
                    return null;
                }
                if (service == null) {
                    service = new WeGameShellService();
                }
                if (started) {
                    service.Start();
                }
                return service;
            }
        }

        /// <summary>
        /// The started flag lets GetService start a service that is created later.
        /// </summary>
        public override void Start() {
            lock (gate) {
                if (stopped) {
                    return;
                }
                started = true;
                if (service != null) {
                    service.Start();
                }
            }
        }

        public override bool AppliesTo(GameProfile profile) {
            return AppliesToProfile(profile);
        }

        public override GameCardExtension CreateCard(GameProfile profile) {
            if (!AppliesToProfile(profile)) {
                return null;
            }
            WeGameShellService value = GetService();
            return value == null ? null : new WeGameCardPanel(value, profile);
        }

        /// <summary>
        /// Only an active, applicable session reaches the service and may create it. Any other
        /// notice tells an existing service that the session ended and never creates one.
        /// </summary>
        public override void NotifySession(GameProfile profile, int rendererPid, long rendererCreation, bool active) {
            if (active && AppliesToProfile(profile)) {
                WeGameShellService value = GetService();
                if (value != null) {
                    value.NotifySession(profile, rendererPid, rendererCreation, true);
                }
                return;
            }
            lock (gate) {
                if (service != null) {
                    service.NotifySession(null, 0, 0, false);
                }
            }
        }

        /// <summary>
        /// Marks the module as stopped for good, detaches the service under the lock, and disposes
        /// it outside the lock.
        /// </summary>
        public override void Shutdown(int waitMs) {
            WeGameShellService value;
            lock (gate) {
                stopped = true;
                started = false;
                value = service;
                service = null;
            }
            if (value != null) {
                value.Dispose();
            }
        }
    }

    /// <summary>
    /// Finds WeGame runtime processes, and the helpers and children tied to them, that must be kept
    /// alive.
    /// </summary>
    internal static class WeGameRuntimeProtection {
        private static readonly HashSet<string> RuntimeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "wegame", "wegame_env", "wegameclient", "pallas", "rail", "tcls_core"
        };
        private static readonly HashSet<string> HelperNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "browser", "crashpad_handler", "msedgewebview2", "QtWebEngineProcess", "cef_subprocess"
        };

        internal static bool IsRuntimeName(string name) {
            return RuntimeNames.Contains(WhitelistRule.NormalizeName(name));
        }

        /// <summary>
        /// A runtime name counts as protected only while the "wegame" platform policy is enabled.
        /// </summary>
        internal static bool IsProtectedRuntimeName(string name) {
            return IsRuntimeName(name) && PlatformRuntimePolicy.Enabled("wegame");
        }

        /// <summary>
        /// Without a path, a protected name is enough. With a path, the normalized file name must
        /// equal the process name, so a renamed copy elsewhere does not qualify.
        /// </summary>
        internal static bool IsCriticalRuntime(string name, string path) {
            if (!IsProtectedRuntimeName(name)) {
                return false;
            }
            if (String.IsNullOrEmpty(path)) {
                return true;
            }
            string normalized = WhitelistRule.NormalizeImagePath(path);
            return normalized.Length != 0 && String.Equals(WhitelistRule.NormalizeName(name), WhitelistRule.NormalizeName(Path.GetFileName(normalized)), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Works in phases: filter entries, add catalog-protected processes and record their
        /// directories, add helpers found under those directories, then add descendants. Returns an
        /// empty set for a null snapshot or a negative session.
        /// </summary>
        internal static HashSet<int> Collect(ProcessSnapshot snapshot, int selfPid, int ownerSession) {
            HashSet<int> result = new HashSet<int>();
            if (snapshot == null || ownerSession < 0) {
                return result;
            }
            Dictionary<int, ProcEntry> entries = new Dictionary<int, ProcEntry>();
            Dictionary<int, string> normalPaths = new Dictionary<int, string>();
            HashSet<int> conflicts = new HashSet<int>();
            HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ProcEntry entry in snapshot.Entries) {
                if (entry == null) {
                    continue;
                }
                // A PID that appears twice is dropped completely, along with any later copies.
                // This happens before filtering, so even a filtered first copy removes the second.
                if (!conflicts.Add(entry.Pid)) {
                    entries.Remove(entry.Pid);
                    normalPaths.Remove(entry.Pid);
                    continue;
                }
                // Keeps only processes in the owner's session that have a creation time, excluding
                // PIDs 0 to 4 and this process itself.
                if (entry.Pid <= 4 || entry.Pid == selfPid || entry.Session != ownerSession || entry.Creation <= 0) {
                    continue;
                }
                string normalized = WhitelistRule.NormalizeImagePath(entry.Path);
                if (normalized.Length == 0 || !String.Equals(WhitelistRule.NormalizeName(entry.Name), WhitelistRule.NormalizeName(Path.GetFileName(normalized)), StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                entries[entry.Pid] = entry;
                normalPaths[entry.Pid] = normalized;
            }
            foreach (ProcEntry entry in entries.Values) {
                if (!FamilyBoundary.CatalogProtected(entry.Pid, entry.Creation, entry.Name, entry.Path)) {
                    continue;
                }
                result.Add(entry.Pid);
                string directory = Path.GetDirectoryName(normalPaths[entry.Pid]);
                // Directories of streaming tools, or directories FamilyBoundary rejects, are not
                // used as roots, so the helpers inside them are not adopted.
                if (!StreamingToolCatalog.IsStreamingToolProcess(entry.Name, entry.Path) && FamilyBoundary.SafeFamilyDir(directory)) {
                    roots.Add(directory);
                }
            }
            foreach (ProcEntry entry in entries.Values) {
                if (!HelperNames.Contains(WhitelistRule.NormalizeName(entry.Name))) {
                    continue;
                }
                foreach (string root in roots) {
                    if (FamilyBoundary.UnderRoot(normalPaths[entry.Pid], root)) {
                        result.Add(entry.Pid);
                        break;
                    }
                }
            }
            // A child is added when its parent is in the set and was created earlier, which guards
            // against a reused parent PID. Each pass can add one or more levels depending on
            // order, and the loop stops after a pass with no change or after 24 passes.
            for (int attempt = 0; attempt < 24; attempt++) {
                bool changed = false;
                foreach (ProcEntry entry in entries.Values) {
                    ProcEntry parent;
                    if (!result.Contains(entry.Pid) && result.Contains(entry.ParentPid) && entries.TryGetValue(entry.ParentPid, out parent) && parent.Creation < entry.Creation) {
                        result.Add(entry.Pid);
                        changed = true;
                    }
                }
                if (!changed) {
                    break;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// State the card paints: Error outranks Status, Detached turns the text green and Busy gives
    /// it the accent colour.
    /// </summary>
    internal sealed class WeGameShellSnapshot {
        internal string ProfileId;
        internal int RendererPid;
        internal long RendererCreation;
        internal int Generation;
        internal bool Busy;
        internal bool Detached;
        internal string Status;
        internal string Error;
    }
}
