/*
 * Holds two groups of code: settings-workspace controls, and startup plus manual handling of a
 * per-user SPI owner file. The controls are a card-shaped surface with optional divider and header
 * rules, arrow-key-navigable category tabs with accessibility state, and compact feature tiles. On
 * the SPI side, SharedSpiBootstrap runs once under the main-instance lease and either keeps an
 * existing owner file or creates generation zero, minting a BootstrapProof that only it can
 * construct. SharedSpiManual then applies and restores visual settings under a lock. Its
 * RequirePrimitive gate accepts either a held manual capability or the thread-bound
 * legacy-migration scope from SharedSpiLegacyMigration.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;

namespace PaviseApp {
    /// <summary>
    /// Panel that paints a rounded card; FrameTop switches between a plain card and a framed
    /// variant with accent corner ticks.
    /// </summary>
    internal sealed class SettingsWorkspaceSurface : DBPanel {
        /// <summary>
        /// Vertical divider x position, drawn from DivisionTop to DivisionBottom only when
        /// DivisionX is positive and DivisionBottom is greater than DivisionTop; zero turns it off.
        /// </summary>
        internal int DivisionX;
        internal int DivisionTop;
        internal int DivisionBottom;
        /// <summary>
        /// Y of a horizontal rule inset by 20 scaled pixels on both sides; zero turns it off.
        /// </summary>
        internal int HeaderLine;
        /// <summary>
        /// When positive, the card starts this many pixels down, the strip above is cleared with
        /// Theme.Bg, and the border uses Theme.Stroke plus accent ticks; at zero the background is
        /// Theme.Card and the border is translucent accent.
        /// </summary>
        internal int FrameTop;

        internal SettingsWorkspaceSurface() { Tag = "backdrop-card"; }

        protected override void OnPaintBackground(PaintEventArgs e) {
            // With a backdrop the clip region is painted by Backdrop; otherwise the whole surface
            // is cleared to a flat colour chosen by FrameTop.
            if (Backdrop.AppliesTo(this)) Backdrop.Paint(e.Graphics, this, e.ClipRectangle);
            else e.Graphics.Clear(FrameTop > 0 ? Theme.Bg : Theme.Card);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Inset by 1 and shrunk by 3 so the 1-pixel pen stays inside the control; for Width
            // 300, Height 200 and FrameTop 10 this gives (1, 11, 297, 187).
            Rectangle r = new Rectangle(1, FrameTop + 1, Width - 3, Height - FrameTop - 3);
            // Very small or collapsed controls skip drawing instead of building a path with no
            // area.
            if (r.Width <= 0 || r.Height <= 0) return;
            using (GraphicsPath path = Theme.TechPath(r, Theme.S(12)))
            using (SolidBrush fill = new SolidBrush(Backdrop.CardFill(this, Theme.Card)))
            using (Pen pen = new Pen(FrameTop > 0 ? Theme.Stroke : Col.Alpha(Theme.Accent, 165))) {
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
            }
            if (FrameTop > 0) {
                using (Pen p = new Pen(Theme.Accent)) {
                    // Tick length matches the corner size given to TechPath, so the diagonals run
                    // across the cut top-left and bottom-right corners.
                    int c = Theme.S(12);
                    g.DrawLine(p, r.Left, r.Top + c, r.Left + c, r.Top);
                    g.DrawLine(p, r.Right - c, r.Bottom, r.Right, r.Bottom - c);
                }
            }
            using (Pen line = new Pen(Theme.Stroke)) {
                if (HeaderLine > 0) g.DrawLine(line, Theme.S(20), HeaderLine, Width - Theme.S(20), HeaderLine);
                if (DivisionX > 0 && DivisionBottom > DivisionTop) g.DrawLine(line, DivisionX, DivisionTop, DivisionX, DivisionBottom);
            }
        }
    }

    /// <summary>
    /// Category tab whose Selected flag is stored in the base button's CurrentCategory.
    /// </summary>
    internal sealed class SettingsWorkspaceTab : PerformanceActionButton {
        internal Action<Keys> NavigationRequested;

        internal bool Selected {
            get { return CurrentCategory; }
            set { CurrentCategory = value; }
        }

        internal SettingsWorkspaceTab(string text) : base(text) {
            IsCategoryTab = true;
            AccessibleRole = AccessibleRole.PageTab;
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            // Only unmodified horizontal navigation keys are taken. They are marked handled even
            // when the tab cannot interact, so they never fall through; the key code is passed on
            // so the owner can pick the neighbouring tab.
            if (!e.Handled && e.Modifiers == Keys.None && DsKeys.IsHorizontalNavigation(e.KeyCode)) {
                e.Handled = true;
                e.SuppressKeyPress = true;
                if (CanInteract && NavigationRequested != null) NavigationRequested(e.KeyCode);
            }
        }
        protected override AccessibleObject CreateAccessibilityInstance() {
            return new TabAccessibility(this);
        }
        /// <summary>
        /// Accessibility object that reports the Selected state and maps the default action to a
        /// click.
        /// </summary>
        private sealed class TabAccessibility : FxControl.FxAccessibleObject {
            private readonly SettingsWorkspaceTab owner;
            public override string DefaultAction {
                get { return PerformancePolicy.Text("切换分类", "Switch category"); }
            }
            public override AccessibleStates State {
                // When not selected, the zero cast adds no flag to the base state.
                get { return base.State | (owner.Selected ? AccessibleStates.Selected : (AccessibleStates)0); }
            }
            internal TabAccessibility(SettingsWorkspaceTab button) : base(button) { owner = button; }
            public override void DoDefaultAction() { owner.PerformClick(); }
        }
    }

    /// <summary>
    /// Feature card used as a settings row; it is compact by default and can draw a thin bottom
    /// separator.
    /// </summary>
    internal sealed class SettingsWorkspaceTile : PerformanceFeatureCard {
        internal bool BottomSeparator;
        /// <summary>
        /// Title size is 9 points for compact rows and 11 otherwise.
        /// </summary>
        internal Font TitleFont { get { return Theme.UI(CompactRow ? 9F : 11F, true); } }
        protected override string ShownSummary {
            // A Value that is empty after trimming falls back to Summary; for example, a Value of
            // "  " shows Summary.
            get { string value = Value.Trim(); return value.Length > 0 ? value : Summary; }
        }
        internal override string EffectText { get { return Value.Trim(); } }
        internal SettingsWorkspaceTile() {
            CompactRow = true;
            InformationButton.Name = "settingsInformation";
        }
        internal int MeasureHeight(int width) { return PresentationHeight(width); }
        internal void ArrangeContent() { ArrangePresentation(); }
        protected override void DrawFeatureIcon(Graphics graphics) {
            // Icon colour follows Enabled: accent when enabled, dimmed otherwise.
            SettingsWorkspaceIcons.Draw(graphics, IconBounds, IconKey, Enabled ? Theme.Accent : Theme.Dim);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (!BottomSeparator) return;
            // Separator colour sits 62% of the way from the card colour toward the stroke colour,
            // so it is fainter than normal strokes.
            using (Pen pen = new Pen(Col.Lerp(Theme.Card, Theme.Stroke, 0.62F)))
                e.Graphics.DrawLine(pen, 0, Height - 1, Width - 1, Height - 1);
        }
    }
    /// <summary>
    /// Runs the one-time SPI owner bootstrap and publishes its outcome; LastResult holds a "has not
    /// run" result until Prepare finishes.
    /// </summary>
    internal static class SharedSpiBootstrap {
        /// <summary>
        /// BootstrapProof compares its witness to this private reference, so only code inside this
        /// class can create a proof.
        /// </summary>
        private static readonly object mintWitness = new object();
        private static SpiBootstrapResult lastResult = new SpiBootstrapResult(false, false, "SPI ownership startup admission has not run");

        internal static SpiBootstrapResult LastResult { get { return Volatile.Read(ref lastResult); } }

        internal static SpiBootstrapResult Prepare(Program.MainInstanceBootstrapLease originalMain) {
            SpiBootstrapResult result;
            // Any exception from Initialize becomes a result with both flags false and the
            // exception's type and message, so Prepare itself does not throw from initialization.
            try { result = Initialize(originalMain); }
            catch (Exception error) {
                result = new SpiBootstrapResult(false, false, "SPI ownership initialization remains unknown: " + error.GetType().Name + ": " + error.Message);
            }
            // The volatile write pairs with the volatile read in LastResult, so other threads see
            // the finished result object.
            Volatile.Write(ref lastResult, result);
            return result;
        }

        internal static SpiBootstrapResult Initialize(Program.MainInstanceBootstrapLease originalMain) {
            if (originalMain == null) throw new ArgumentNullException("originalMain");
            // The lease is claimed before anything touches the current user's owner store.
            originalMain.ClaimBootstrap();
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                if (identity.User == null) throw new UnauthorizedAccessException("SPI bootstrap user is unknown");
                string sid = identity.User.Value;
                SpiOwnerFileStore store = new SpiOwnerFileStore(SpiOwnerFileStore.CanonicalPath(sid));
                return InitializeCore(originalMain, sid, store, new SpiOwnership(store, sid));
            }
        }

        private static SpiBootstrapResult InitializeCore(Program.MainInstanceBootstrapLease originalMain,
                                                         string sid,
                                                         SpiOwnerFileStore store,
                                                         SpiOwnership owner) {
            originalMain.RequireCurrent();
            SpiOwnerIdentity.Sid(sid);
            string root = Path.GetDirectoryName(store.PathName);
            bool preservedDirectory = false;
            // An existing directory with an owner file is validated and kept, and Existing is
            // reported; a directory without one is accepted only when it has no initialization
            // record and legacy-migration.tsv is readable; a missing directory means a fresh
            // start.
            if (Directory.Exists(root)) {
                if (File.Exists(store.PathName)) {
                    SpiOwnerRecord existing = owner.Read();
                    store.ValidateInitialization(sid, existing);
                    owner.FinishLegacyMetadataFromMain(originalMain);
                    return new SpiBootstrapResult(false, true, "Existing SPI owner link retained; only bound terminal metadata was eligible for cleanup");
                }
                if (store.ReadInitialization() != null || store.ReadLegacy("legacy-migration.tsv") == null)
                    throw new InvalidDataException("Existing SPI directory has no valid owner; initialization remains unknown");
                preservedDirectory = true;
            }
            // Runs for both fresh and preserved directories, before any receipts are read.
            NoReparse.CheckPath(root);
            List<PerformanceActionStore.Receipt> originals = new List<PerformanceActionStore.Receipt>();
            // Only MatchVisualEffectsV1 receipts count. If any already names a visual owner, the
            // method returns a non-initialized result and changes nothing.
            foreach (PerformanceActionStore.Receipt receipt in PerformanceActionStore.All()) {
                if (receipt.Id != "MatchVisualEffectsV1") continue;
                if (!String.IsNullOrEmpty(receipt.VisualOwner)) return new SpiBootstrapResult(false, false, "Owned visual receipts witness a missing protocol owner; no bootstrap repair");
                originals.Add(receipt);
            }
            // A plan is skipped only when there are no original receipts and no preserved
            // directory; two receipts, or zero receipts with a preserved directory, both produce a
            // plan.
            SpiLegacyMigrationPlan migration = originals.Count == 0 && !preservedDirectory
                ? null : SpiLegacyMigrationPlan.Prepare(sid, store, originals, preservedDirectory);
            // The lease is checked again after receipts are scanned and a plan is prepared, so a
            // lost lease stops before the owner is written.
            originalMain.RequireCurrent();
            // Strict UTF-8 without BOM that throws on invalid text; each run gets a new nonce, and
            // legacy_closure starts as "none" so InitializationBytes can replace it later.
            byte[] bytes = new UTF8Encoding(false, true).GetBytes("pavise-spi-initialization-3\nuser_sid\t" + sid + "\nnonce\t" + Guid.NewGuid().ToString("N") + "\nlegacy_closure\tnone\nmain\toriginal-single-instance-lease-v1\n");
            BootstrapProof proof = new BootstrapProof(mintWitness, originalMain, sid, store.PathName, bytes, migration);
            if (migration == null) owner.InitializeFreshFromMain(proof); else owner.InitializeLegacyFromMain(proof);
            return new SpiBootstrapResult(true, false, migration == null ? "Verified never-initialized SPI ownership became closed generation zero" : "Legacy restore-only upgrade confirmed originals before closed generation zero");
        }

        /// <summary>
        /// Bundles the lease, user SID, store path, initialization bytes and optional migration
        /// plan; each use rechecks the lease.
        /// </summary>
        internal sealed class BootstrapProof {
            private readonly Program.MainInstanceBootstrapLease main;
            internal readonly string UserSid;
            internal readonly string StorePath;
            private readonly byte[] initialization;
            internal readonly SpiLegacyMigrationPlan Migration;

            internal BootstrapProof(object witness,
                                    Program.MainInstanceBootstrapLease originalMain,
                                    string sid,
                                    string storePath,
                                    byte[] bytes,
                                    SpiLegacyMigrationPlan migration = null) {
                if (!Object.ReferenceEquals(witness, mintWitness))
                    throw new UnauthorizedAccessException("Only complete startup preflight can mint SPI bootstrap proof");
                main = originalMain;
                UserSid = sid;
                StorePath = storePath;
                Migration = migration;
                // The bytes are cloned, so later changes to the caller's array do not alter the
                // stored initialization.
                initialization = (byte[])bytes.Clone();
                main.RequireCurrent();
            }

            internal void RequireCurrent() { main.RequireCurrent(); }

            internal byte[] InitializationBytes(string legacyClosure = "none") {
                RequireCurrent();
                // A closure other than "none" is first passed through SpiOwnerIdentity.Hash as a
                // check, and the result is discarded.
                if (legacyClosure != "none") SpiOwnerIdentity.Hash(legacyClosure);
                string text = new UTF8Encoding(false, true).GetString(initialization);
                // Decode, substitute, re-encode; for closure "abc" the line becomes
                // "legacy_closure\tabc\n", and "none" returns the bytes unchanged.
                return new UTF8Encoding(false, true).GetBytes(text.Replace("legacy_closure\tnone\n", "legacy_closure\t" + legacyClosure + "\n"));
            }
        }
    }

    internal static class SharedSpiLegacyMigration {
        /// <summary>
        /// ThreadStatic: a scope opened on one thread is invisible to every other thread, which
        /// here sees null.
        /// </summary>
        [ThreadStatic] private static PrimitiveScope current;
        internal static void RequirePrimitive(String target, bool writing, String value) {
            PrimitiveScope scope = current;
            // Rejects calls with no scope, a disposed scope, or a scope opened on another thread.
            if (scope == null || !scope.Active || scope.ThreadId != Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("Visual SPI primitive has no held manual or restore-only upgrade capability");
            scope.Proof.RequireCurrent();
            PerformanceActionStore.Receipt row = scope.Plan.Current(target);
            // Reads pass for any value; writes pass only while the row is not yet restored and the
            // value equals its recorded Original exactly.
            if (writing && (row.VisualRestored || value != row.Original))
                throw new InvalidOperationException("Legacy SPI recovery permits only its exact original value");
        }

        internal static void RequireReceipt(PerformanceActionStore.Receipt row) {
            // The packed form of the given receipt must equal the packed form of the plan's
            // current row for the same target.
            if (current == null || row == null || PerformanceActionStore.Pack(current.Plan.Current(row.Target)) != PerformanceActionStore.Pack(row))
                throw new InvalidDataException("Legacy SPI original changed before restoration");
            current.Proof.RequireCurrent();
        }

        internal sealed class PrimitiveScope : IDisposable {
            internal readonly SharedSpiBootstrap.BootstrapProof Proof;
            internal readonly SpiLegacyMigrationPlan Plan;
            internal readonly int ThreadId = Thread.CurrentThread.ManagedThreadId;
            internal bool Active = true;
            internal PrimitiveScope(SharedSpiBootstrap.BootstrapProof proof) {
                // Needs a proof that carries a migration plan, no scope already open on this
                // thread, and no held manual capability.
                if (proof == null || proof.Migration == null || current != null || SpiOwnership.HasHeldCapability)
                    throw new InvalidOperationException("Legacy SPI recovery has no unique startup-only capability");
                proof.RequireCurrent();
                Proof = proof;
                Plan = proof.Migration;
                current = this;
            }
            public void Dispose() {
                if (!Active) return;
                // A second Dispose does nothing; otherwise it must run on the opening thread while
                // this scope is still current.
                if (ThreadId != Thread.CurrentThread.ManagedThreadId || !Object.ReferenceEquals(current, this)) throw new InvalidOperationException("Legacy SPI capability changed thread");
                Active = false; current = null;
            }
        }
    }
    /// <summary>
    /// Applies and restores manual visual changes; sync serializes both, and liveOwner caches the
    /// stamp claimed by the first Apply.
    /// </summary>
    internal static class SharedSpiManual {
        private static readonly object sync = new object();
        private static SpiOwnerStamp liveOwner;

        internal static void RequirePrimitive(String target, bool writing, String value = null) {
            // A held manual capability takes precedence; without one, the call must come from
            // inside a legacy-migration scope.
            if (SpiOwnership.HasHeldCapability) SpiOwnership.RequireManualPrimitive(writing);
            else SharedSpiLegacyMigration.RequirePrimitive(target, writing, value);
        }
        /// <summary>
        /// Builds a new ownership view for the current user's SID on every call; no store object is
        /// cached.
        /// </summary>
        private static SpiOwnership Owner() {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                if (identity.User == null) throw new UnauthorizedAccessException("Manual SPI user is unknown");
                string sid = identity.User.Value;
                return new SpiOwnership(new SpiOwnerFileStore(SpiOwnerFileStore.CanonicalPath(sid)), sid);
            }
        }
        internal static bool Apply(String target, String wanted) {
            lock (sync) {
                SpiOwnership owner = Owner();
                // The first claim needs the owner record to be Closed, so a pending restore blocks
                // new applies until it finishes.
                if (liveOwner == null) { SpiOwnerRecord existing=owner.Read(); if(existing.Phase!=SpiOwnerPhase.Closed) throw new InvalidOperationException("Earlier SPI owner restoration is still pending"); liveOwner = owner.ClaimManualFromClosed(existing); }
                using (SpiOwnership.SpiOwnerAccess access = owner.Enter(liveOwner, SpiOwnerOperation.Apply)) {
                    bool complete = false;
                    try {
                        bool changed = PerformanceActionStore.ChangeVisualOwned(access, target, wanted,
                            () => PerformanceActionBackend.Read("MatchVisualEffectsV1", target),
                            value => PerformanceActionBackend.Write("MatchVisualEffectsV1", target, value));
                        complete = changed; return changed;
                    } finally { if (!complete) owner.RestrictToRestore(liveOwner); }
                }
            }
        }
        internal static bool Restore(PerformanceActionStore.Receipt receipt) {
            lock (sync) {
                // Null receipts, or receipts without a visual owner, are not restored and return
                // false.
                if (receipt == null || String.IsNullOrEmpty(receipt.VisualOwner)) return false;
                SpiOwnerStamp stamp = SpiOwnerStamp.FromManualReceiptOwner(receipt.VisualOwner);
                SpiOwnership owner = Owner();
                SpiOwnerRecord state = owner.Read();
                // If the owner is already closed, only terminal metadata is cleared, and the
                // cached owner is dropped when it matches this stamp.
                if (state.Phase == SpiOwnerPhase.Closed) {
                    using (SpiOwnership.SpiOwnerAccess terminal = owner.EnterClosedMetadata(stamp)) {
                        bool closed = PerformanceActionStore.ClearVisualTerminalAfterClose(terminal);
                        if (closed && liveOwner != null && liveOwner.Same(stamp)) liveOwner = null;
                        return closed;
                    }
                }
                // The owner is narrowed to restore before the restore operation is entered.
                owner.RestrictToRestore(stamp);
                bool completed = false;
                using (SpiOwnership.SpiOwnerAccess access = owner.Enter(stamp, SpiOwnerOperation.Restore)) {
                    if (!PerformanceActionStore.RestoreVisualOwned(access, receipt,
                        () => PerformanceActionBackend.Read(receipt.Id, receipt.Target),
                        value => PerformanceActionBackend.Write(receipt.Id, receipt.Target, value)))
                        return false;
                    bool all = true;
                    // After this receipt is restored, every visual receipt must belong to this
                    // stamp; the owner is closed only when all are restored.
                    foreach (PerformanceActionStore.Receipt current in PerformanceActionStore.All()) {
                        if (current.Id != "MatchVisualEffectsV1") continue;
                        if (current.VisualOwner != stamp.ManualReceiptOwner) return false;
                        if (!current.VisualRestored) all = false;
                    }
                    if (all) {
                        owner.Close(stamp, SpiOwnerEvidence.FromRestoredVisualReceipts(access));
                        completed = true;
                    }
                }
                // A partial restore returns true and leaves the owner open for the remaining
                // receipts.
                if (!completed) return true;
                using (SpiOwnership.SpiOwnerAccess terminal = owner.EnterClosedMetadata(stamp)) {
                    bool closed = PerformanceActionStore.ClearVisualTerminalAfterClose(terminal);
                    if (closed && liveOwner != null && liveOwner.Same(stamp)) liveOwner = null;
                    return closed;
                }
            }
        }
    }

    internal sealed class SlowDriver {
        /// <summary>
        /// Driver and Device start as empty strings rather than null.
        /// </summary>
        public String Driver = "";
        public String Device = "";
        public Double MaxUs;
        public Double P99Us;
        public Int64 Over1Ms;
        public Int64 Events;
    }

    /// <summary>
    /// Initialized is true only when generation zero was created; Existing is true when an existing
    /// owner file was kept; both are false on refusal or failure.
    /// </summary>
    internal sealed class SpiBootstrapResult {
        internal readonly bool Initialized;
        internal readonly bool Existing;
        internal readonly string Detail;
        internal SpiBootstrapResult(bool initialized, bool existing, string detail) {
            Initialized = initialized; Existing = existing; Detail = detail;
        }
    }

    internal sealed class SpiLegacyMigrationMember {
        internal readonly string Target;
        internal readonly string Slot;
        internal readonly string SourceHash;
        internal readonly string TerminalHash;
        /// <summary>
        /// Slot is derived for MatchVisualEffectsV1 and this target; both hashes are passed through
        /// SpiOwnerIdentity.Hash, with results discarded, before being stored.
        /// </summary>
        internal SpiLegacyMigrationMember(string target, string source, string terminal) {
            Target = target;
            Slot = PerformanceActionStore.Slot("MatchVisualEffectsV1", target);
            SpiOwnerIdentity.Hash(source);
            SpiOwnerIdentity.Hash(terminal);
            SourceHash = source;
            TerminalHash = terminal;
        }
    }
}
