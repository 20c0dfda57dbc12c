/*
 * Applies one of two configuration presets on a thread-pool worker and tracks which preset the
 * saved settings currently match. It also supplies a toolbar strip that shows that state and opens
 * the guide. ConfigurationPresetRuntime lets only one apply run at a time across all instances
 * through a static flag, and identity refreshes are skipped while that flag is set. Reading
 * CurrentPreset starts a background identity query. Its result is kept only if the session,
 * generation, epoch and busy state are still unchanged when it finishes. The strip's SetState
 * turns that preset, a busy flag and a message into button text, enabled state and tooltip.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
namespace PaviseApp
{
    internal sealed class ConfigurationPresetRuntime
    {
        internal const string IdentityKey = "ConfigurationPresetIdentityV1";
        /// <summary>
        /// Shared by every runtime instance: TryApply claims it with CompareExchange, so a second
        /// apply anywhere fails at once, and Busy reads it to suspend identity refreshes.
        /// </summary>
        private static int globalBusy;
        private readonly ConfigurationPresetCoordinator coordinator;
        private readonly Func<int> readGeneration;
        /// <summary>
        /// Receives the apply work and returns whether it ran it; a false result is reported as a
        /// failed item saying other work is active.
        /// </summary>
        private readonly Func<Func<bool>, bool> run;
        private readonly Func<long> readSession;
        private readonly Func<WaitCallback, bool> queueIdentity;
        private readonly Func<string> readPhaseSnapshot;
        private readonly object stateGate = new object();
        /// <summary>
        /// epoch is bumped by Cancel and revokes applies that captured an older value;
        /// identityEpoch is bumped when an apply starts so refreshes begun earlier are discarded;
        /// refreshing admits one refresh per instance; busy is per instance and polled by
        /// WaitForCompletion.
        /// </summary>
        private int epoch, identityEpoch, refreshing, busy;
        private ConfigurationPresetKind? current;
        private string currentConfiguration;
        /// <summary>
        /// Generation for which a coordinator query last stored its result; -1 forces the next
        /// refresh to query again, and is set after every apply and on each new session.
        /// </summary>
        private int observedGeneration = -1;
        /// <summary>
        /// One record per saved-configuration snapshot string within a session; Failures is capped
        /// at 3, after which refreshes for that snapshot stop until the session number grows and
        /// identityPhases is cleared.
        /// </summary>
        private sealed class IdentityRefreshPhase
        {
            internal long Session;
            internal string Configuration;
            internal int Failures;
        }
        private IdentityRefreshPhase identityPhase = new IdentityRefreshPhase { Session = -1 };
        private readonly System.Collections.Generic.Dictionary<string, IdentityRefreshPhase> identityPhases = new System.Collections.Generic.Dictionary<string, IdentityRefreshPhase>(StringComparer.Ordinal);
        private long identitySession = -1;
        private int phaseGeneration = -1, phaseReadFailures, generationReadFailures;
        private string savedConfiguration;
        /// <summary>
        /// Null arguments fall back to a generation of 0, running work directly, the recovery cycle
        /// serial as session, the thread pool as queue and the backend's saved identity phase as
        /// snapshot.
        /// </summary>
        internal ConfigurationPresetRuntime(IConfigurationPresetBackend backend, Func<int> generation, Func<Func<bool>, bool> runWork, Func<long> session = null, Func<WaitCallback, bool> queueRefresh = null, Func<string> phaseSnapshot = null)
        {
            coordinator = new ConfigurationPresetCoordinator(backend);
            readGeneration = generation ?? (() => 0);
            run = runWork ?? (work => work());
            readSession = session ?? (() => PerformanceTuning.RecoveryCycleSerial);
            queueIdentity = queueRefresh ?? (callback => ThreadPool.QueueUserWorkItem(callback));
            readPhaseSnapshot = phaseSnapshot ?? ConfigurationPresetBackend.SavedIdentityPhase;
        }
        internal bool Busy { get { return Volatile.Read(ref globalBusy) != 0; } }
        /// <summary>
        /// Returns the value already held; the refresh it starts finishes on queued work, so a
        /// change shows on a later read.
        /// </summary>
        internal ConfigurationPresetKind? CurrentPreset { get { RefreshIdentity(); lock (stateGate) return current; } }
        private void RefreshIdentity()
        {
            // Every return path below must clear refreshing, including the queued callback's
            // finally, or no later refresh could start.
            if (Busy || Interlocked.CompareExchange(ref refreshing, 1, 0) != 0) return;
            int observationEpoch = Volatile.Read(ref identityEpoch);
            // TryApply sets globalBusy before bumping identityEpoch, so checking Busy again after
            // capturing the epoch catches an apply that began in between.
            if (Busy) { Volatile.Write(ref refreshing, 0); return; }
            long session = readSession();
            lock (stateGate)
            {
                // Older sessions are ignored; a newer one drops all cached snapshots, phase
                // records, failure counts and observedGeneration.
                if (session < identitySession) { Volatile.Write(ref refreshing, 0); return; }
                if (session > identitySession) { identitySession = session; identityPhases.Clear(); phaseGeneration = -1; savedConfiguration = null; phaseReadFailures = generationReadFailures = 0; Volatile.Write(ref observedGeneration, -1); }
                // Three snapshot or generation read failures in one session stop refreshing until
                // the session number grows.
                if (phaseReadFailures >= 3 || generationReadFailures >= 3) { Volatile.Write(ref refreshing, 0); return; }
            }
            int generation;
            try { generation = readGeneration(); }
            catch { generationReadFailures++; Volatile.Write(ref refreshing, 0); return; }
            // The snapshot is read again only when none is cached or the generation has moved.
            if (savedConfiguration == null || generation != phaseGeneration)
            {
                try
                {
                    // A null snapshot becomes "?" so it can still serve as a dictionary key and be
                    // compared.
                    string snapshot = readPhaseSnapshot() ?? "?";
                    lock (stateGate)
                    {
                        if (!IdentityObservationCurrent(session, generation, observationEpoch)) { Volatile.Write(ref refreshing, 0); return; }
                        savedConfiguration = snapshot; phaseGeneration = generation;
                    }
                }
                catch
                {
                    phaseReadFailures++;
                    lock (stateGate)
                        if (IdentityObservationCurrent(session, generation, observationEpoch)) current = null;
                    Logger.Log("配置预设阶段快照：会话=" + session + " 尝试=" + phaseReadFailures + "/3；读取失败");
                    Volatile.Write(ref refreshing, 0); return;
                }
            }
            IdentityRefreshPhase phase;
            lock (stateGate)
            {
                if (!IdentityObservationCurrent(session, generation, observationEpoch)) { Volatile.Write(ref refreshing, 0); return; }
                // When the saved configuration differs from the one the current preset was
                // recorded for, the preset reads as custom until the coordinator answers.
                if (currentConfiguration != savedConfiguration) { current = null; currentConfiguration = null; }
                if (!identityPhases.TryGetValue(savedConfiguration, out phase)) identityPhases[savedConfiguration] = phase = new IdentityRefreshPhase { Session = session, Configuration = savedConfiguration };
                identityPhase = phase;
                if (phase.Failures >= 3) { Volatile.Write(ref refreshing, 0); return; }
            }
            try
            {
                // Same generation as the last stored answer means current is already up to date.
                if (generation == Volatile.Read(ref observedGeneration)) { Volatile.Write(ref refreshing, 0); return; }
                // The query runs on queued work; its answer is stored only if this phase is still
                // the active one and the observation is still current. Queueing returning false
                // counts as a failure.
                if (!queueIdentity(_ =>
                {
                    try
                    {
                        ConfigurationPresetKind? saved = coordinator.CurrentPreset();
                        lock (stateGate) if (ReferenceEquals(phase, identityPhase) && IdentityObservationCurrent(session, generation, observationEpoch)) { current = saved; currentConfiguration = phase.Configuration; Volatile.Write(ref observedGeneration, generation); }
                    }
                    catch { IdentityRefreshFailed(phase, generation, observationEpoch); }
                    finally { Volatile.Write(ref refreshing, 0); }
                })) { IdentityRefreshFailed(phase, generation, observationEpoch); Volatile.Write(ref refreshing, 0); }
            }
            catch { IdentityRefreshFailed(phase, generation, observationEpoch); Volatile.Write(ref refreshing, 0); }
        }
        /// <summary>
        /// False when an apply is running or has started since the observation, or when fresh
        /// session or generation reads differ; any exception from those reads also counts as stale.
        /// </summary>
        private bool IdentityObservationCurrent(long session, int generation, int observationEpoch)
        {
            try { return !Busy && observationEpoch == Volatile.Read(ref identityEpoch) && session == readSession() && generation == readGeneration(); }
            catch { return false; }
        }
        private void IdentityRefreshFailed(IdentityRefreshPhase phase, int generation, int observationEpoch)
        {
            lock (stateGate)
            {
                phase.Failures = Math.Min(3, phase.Failures + 1);
                // A stale failure leaves a newer result in place; only the active, still-current
                // observation clears it.
                if (ReferenceEquals(phase, identityPhase) && IdentityObservationCurrent(phase.Session, generation, observationEpoch)) current = null;
                Logger.Log("配置预设身份：会话=" + phase.Session + " 尝试=" + phase.Failures + "/3；刷新失败");
            }
        }
        internal void Cancel()
        {
            // Revokes every apply that captured the previous value; a running coordinator.Apply
            // sees this through its revoked delegate.
            Interlocked.Increment(ref epoch);
        }
        internal bool WaitForCompletion(int timeoutMilliseconds)
        {
            int started = Environment.TickCount;
            while (Volatile.Read(ref busy) != 0)
            {
                // Subtracting int tick counts stays correct across wraparound; a timeout of 0
                // returns false at once while busy.
                if (Environment.TickCount - started >= timeoutMilliseconds) return false;
                System.Threading.Thread.Sleep(10);
            }
            return true;
        }
        /// <summary>
        /// Returns true only once the work is queued; completed then runs on the worker thread
        /// after the busy flags are cleared.
        /// </summary>
        internal bool TryApply(ConfigurationPresetKind preset, Func<bool> cancelled, Action<ConfigurationPresetResult> completed)
        {
            // Only Default and Extreme can be applied.
            if (preset != ConfigurationPresetKind.Default && preset != ConfigurationPresetKind.Extreme) return false;
            if (Interlocked.CompareExchange(ref globalBusy, 1, 0) != 0) return false;
            // Invalidates identity refreshes already in flight so they cannot overwrite the result
            // of this apply.
            Interlocked.Increment(ref identityEpoch);
            Volatile.Write(ref busy, 1);
            int captured = Volatile.Read(ref epoch);
            // True if Cancel ran since capture or the caller's cancelled delegate returns true.
            Func<bool> revoked = () => captured != Volatile.Read(ref epoch) || (cancelled != null && cancelled());
            try
            {
                if (revoked()) { Volatile.Write(ref busy, 0); Volatile.Write(ref globalBusy, 0); return false; }
                if (ThreadPool.QueueUserWorkItem(_ =>
            {
                ConfigurationPresetResult result = null;
                try
                {
                    bool executedUnderGate = run(() =>
                    {
                        if (revoked()) return false;
                        result = coordinator.Apply(preset, revoked);
                        return true;
                    });
                    // When run declined the work or Apply produced nothing, a single failed item
                    // describes the whole preset.
                    if (!executedUnderGate || result == null)
                        result = new ConfigurationPresetResult { Preset = preset, Cancelled = revoked(), Failed = 1, Items = { new ConfigurationPresetItemResult { Title = ConfigurationPresetCatalog.Name(preset), Status = ConfigurationPresetItemStatus.Failed, Detail = PerformancePolicy.Text("对局、退出或其他配置工作正在进行，未应用预设", "A match, shutdown or configuration operation is active; preset not applied") } } };
                    if (revoked()) result.Cancelled = true;
                    // The preset counts as current only with no failed or pending items, no
                    // cancellation and an identity; the snapshot records which saved configuration
                    // it matches, and clearing savedConfiguration and phaseGeneration forces the
                    // next refresh to read a fresh snapshot.
                    bool saved = result.Failed == 0 && result.Pending == 0 && !result.Cancelled && result.Identity != null;
                    string phase = saved ? (readPhaseSnapshot() ?? "?") : null;
                    lock (stateGate) { current = saved ? preset : (ConfigurationPresetKind?)null; currentConfiguration = phase; savedConfiguration = null; phaseGeneration = -1; }
                }
                catch (Exception exception) { result = new ConfigurationPresetResult { Preset = preset, Failed = 1, Cancelled = revoked(), Items = { new ConfigurationPresetItemResult { Title = ConfigurationPresetCatalog.Name(preset), Status = ConfigurationPresetItemStatus.Failed, Detail = exception.Message } } }; lock (stateGate) current = null; }
                finally { Volatile.Write(ref observedGeneration, -1); Volatile.Write(ref busy, 0); Volatile.Write(ref globalBusy, 0); }
                // Runs after the flags are cleared, so the callback may start another apply; its
                // exceptions are swallowed.
                WriteResult(result);
                if (completed != null) try { completed(result); } catch { }
            })) return true;
            }
            catch { }
            Volatile.Write(ref busy, 0); Volatile.Write(ref globalBusy, 0); return false;
        }
        /// <summary>
        /// Logs the summary, then each item that was not applied or unchanged, leaving out skipped
        /// items whose detail is exactly the localized kept-current-selection text.
        /// </summary>
        private static void WriteResult(ConfigurationPresetResult result)
        {
            if (result == null) return;
            try
            {
                Logger.Log("一键配置 " + result.Summary);
                string keepCurrent = PerformancePolicy.Text("保留当前选择", "Current selection preserved");
                foreach (ConfigurationPresetItemResult item in result.Items)
                    if (item != null && item.Status != ConfigurationPresetItemStatus.Applied &&
                        item.Status != ConfigurationPresetItemStatus.Unchanged &&
                        (item.Status != ConfigurationPresetItemStatus.Skipped || item.Detail != keepCurrent))
                        Logger.Log("一键配置 " + (item.Status == ConfigurationPresetItemStatus.Failed ? "未能应用 " : item.Status == ConfigurationPresetItemStatus.Pending ? "待验证 " : "已跳过 ") + (item.Title ?? "") + (string.IsNullOrEmpty(item.Key) ? "" : "(" + item.Key + ")") + " | " + (item.Detail ?? ""));
            }
            catch { }
        }
        /// <summary>
        /// Builds a fresh coordinator with no gating or caching; any exception reads as no preset.
        /// </summary>
        internal static ConfigurationPresetKind? CurrentFromSettings()
        {
            try { return new ConfigurationPresetCoordinator(new ConfigurationPresetBackend(null)).CurrentPreset(); }
            catch { return null; }
        }
    }
    /// <summary>
    /// Hosts a single guide button that fills the strip.
    /// </summary>
    internal sealed class ConfigurationPresetStrip : Control
    {
        internal readonly RogLinkButton GuideButton;
        private readonly ToolTip tips = new ToolTip();
        internal event Action GuideRequested;
        internal ConfigurationPresetStrip()
        {
            Name = "ConfigurationPresetStrip"; AccessibleRole = AccessibleRole.Grouping; AccessibleName = Lang.T("configpreset.guide");
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            GuideButton = new RogLinkButton(Lang.T("configpreset.guide"), "", "pulse") { Name = "OpenConfigurationPresetGuide", External = false, TabIndex = 0, AccessibleName = Lang.T("configpreset.guide"), AccessibleDescription = Lang.T("configpreset.guide.intro") }; GuideButton.Attention = true;
            // Raised only while both the strip and the button are enabled and someone subscribes.
            GuideButton.Click += (_, __) => { if (Enabled && GuideButton.Enabled && GuideRequested != null) GuideRequested(); };
            Controls.Add(GuideButton);
        }
        internal int MinimumStripWidth
        {
            get
            {
                Font font = DsType.Font(DsText.Body, bold: true);
                int textWidth = Math.Max(TextRenderer.MeasureText(Lang.T("configpreset.guide"), font).Width, TextRenderer.MeasureText(Lang.T("configpreset.working"), font).Width);
                // Widest of the guide and working labels in bold body font plus scaled padding of
                // 43 and 40, never below scaled 132; with a scale of 1 and 60-pixel text, max(132,
                // 143) gives 143.
                return Math.Max(Theme.S(132), textWidth + Theme.S(43) + Theme.S(40));
            }
        }
        internal int PreferredStripWidth { get { return MinimumStripWidth; } }
        internal void SetState(ConfigurationPresetKind? current, bool busy, bool allowed, string message)
        {
            // No preset shows the custom label; any value other than Extreme shows the default
            // label.
            string state = Lang.T("configpreset.current") + (!current.HasValue ? Lang.T("configpreset.custom") : Lang.T(current.Value == ConfigurationPresetKind.Extreme ? "configpreset.extreme" : "configpreset.default"));
            GuideButton.Enabled = allowed && !busy; GuideButton.Busy = busy; GuideButton.Text = busy ? Lang.T("configpreset.working") : Lang.T("configpreset.guide");
            // The combined state, intro and optional message serve as both accessible description
            // and tooltip.
            AccessibleDescription = state + "\n" + Lang.T("configpreset.guide.intro") + (string.IsNullOrEmpty(message) ? "" : "\n" + message);
            GuideButton.AccessibleDescription = AccessibleDescription; tips.SetToolTip(GuideButton, AccessibleDescription);
        }
        /// <summary>
        /// The button fills the strip, at least one pixel each way.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); if (GuideButton != null) GuideButton.SetBounds(0, 0, Math.Max(1, Width), Math.Max(1, Height)); }
        protected override void OnPaintBackground(PaintEventArgs e) { WorkspaceCanvasSurface.Paint(e.Graphics, this, e.ClipRectangle); }
        protected override void Dispose(bool disposing) { if (disposing) tips.Dispose(); base.Dispose(disposing); }
    }
}
