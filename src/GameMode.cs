using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PaviseApp {
    /// <summary>
    /// The game-session guard. It owns the game library (GameProfileStore), the auto-add ignore
    /// list and the whitelist (Pavise.whitelist.txt), and the guard's on/off state (Settings
    /// GameModeOn). The guard loop (detect a running game, apply the match's tuning, restore at
    /// exit) runs between Start and Stop; Current holds the match it is serving. Members are
    /// thread-safe: pages call them from the UI thread and the thread pool.
    /// </summary>
    internal sealed partial class GameMode : IDisposable {
        internal const string SwitchKey = "GameModeOn";
        internal const string ExitGraceKey = "GameExitGraceSeconds";
        internal const string StandbyOptionsKey = "GmStandbyCleanerOptionsV1";
        internal static readonly int[] ExitGraceChoices = { 0, 2, 5, 8, 15, 30 };
        private const int DefaultExitGraceSeconds = 8;
        private static readonly string[] LabStrategies = { "default", "threshold", "disabled" };

        /// <summary>
        /// The match environment items (download pause, Windows Update pause, services,
        /// standby cleaning, keep awake, ...). Each has a failure fuse preference EnvFuse_&lt;id&gt;.
        /// </summary>
        internal static IEnumerable<string> EnvKeys {
            get { return new[] { "do", "wu", "services", "standby", "awake", "dwmboost", "amdafmf", "maint", "intelend", "laptopperf", "gamedvr", "mmcss", "pqos", "rsr", "nvvrr" }; }
        }

        private readonly object gate = new object();
        private readonly string dataDir;
        private readonly List<GameProfile> profiles;
        private readonly List<string> ignoredPaths;
        private List<WhitelistRule> whitelist;
        private bool running, disposed;

        /// <summary>Raised (on the calling thread) after Start, Stop or a library change.</summary>
        internal event Action StateChanged;

        internal GameMode() : this(Paths.Data) { }

        internal GameMode(string dataDir) {
            this.dataDir = dataDir;
            profiles = LoadOrEmpty(delegate { return GameProfileStore.Load(dataDir); }, GameProfileStore.GamesFile);
            ignoredPaths = LoadOrEmpty(delegate { return GameProfileStore.LoadIgnored(dataDir); }, GameProfileStore.IgnoreFile);
            whitelist = LoadWhitelist();
        }

        private static List<T> LoadOrEmpty<T>(Func<List<T>> load, string name) {
            try { return load(); }
            catch (Exception ex) {
                Logger.Warn(name + " 读取失败: " + ex.Message);
                return new List<T>();
            }
        }

        /// <summary>
        /// A missing whitelist is created from the presets. A damaged one is reported and left on
        /// disk untouched; the presets guard this run until the user saves the list again.
        /// </summary>
        private List<WhitelistRule> LoadWhitelist() {
            string file = Path.Combine(dataDir, WhitelistRule.FileName);
            bool existed = File.Exists(file);
            try {
                List<WhitelistRule> rules = WhitelistRule.Load(file);
                if (!existed && !WhitelistRule.Save(file, rules)) Logger.Warn(Lang.T("t.gamemode.10"));
                return rules;
            } catch (Exception ex) {
                Logger.Warn(WhitelistRule.FileName + ": " + ex.Message);
                return WhitelistRule.Presets();
            }
        }

        /// <summary>The saved guard switch (default on).</summary>
        internal static bool SwitchedOn { get { return Settings.Load(SwitchKey, true); } }

        internal bool IsRunning { get { lock (gate) return running; } }

        /// <summary>The match being served, or null outside a match.</summary>
        internal GameDetection Current { get; private set; }

        internal bool InMatch { get { return Current != null; } }

        /// <summary>The SESSION token of the match being served, or of the last one ("" before any).</summary>
        internal string SessionToken { get { Match m = match ?? leftover; return m == null ? lastToken : m.Token; } }

        /// <summary>What the background sweep holds in this match (overview guard line); null outside a match.</summary>
        internal GuardActivitySnapshot Activity { get; private set; }

        /// <summary>Starts the guard and its worker thread; false once disposed.</summary>
        internal bool Start() {
            lock (gate) {
                if (disposed) return false;
                if (running) return true;
                running = true;
                stopReason = null;
                worker = new Thread(Loop) { IsBackground = true, Name = "Pavise.GameMode" };
                worker.Start();
            }
            Logger.Info("GameMode started profiles=" + GetProfiles().Count);
            RaiseStateChanged();
            return true;
        }

        /// <summary>
        /// Stops the guard; reason is one of the t.gamemode.* end reasons (logged). Waits for the
        /// worker, which ends the match being served and restores it.
        /// </summary>
        internal void Stop(string reason) {
            Thread current;
            lock (gate) {
                if (!running) return;
                running = false;
                stopReason = reason ?? "";
                current = worker;
                worker = null;
            }
            wake.Set();
            if (current != null && current != Thread.CurrentThread && !current.Join(30000)) Logger.Warn("GameMode worker did not stop within 30 s");
            actions.Queue(false, false, null);
            Logger.Info("GameMode stopped reason=" + (reason ?? ""));
            RaiseStateChanged();
        }

        /// <summary>Saves the guard switch and starts or stops the guard to match it.</summary>
        internal bool SetSwitch(bool on) {
            if (!Settings.SaveDurable(SwitchKey, on)) return false;
            if (on) return Start();
            Stop(Lang.T("t.gamemode.43"));
            return true;
        }

        /// <summary>Program exit: ends and restores the match, then closes the session parts.</summary>
        public void Dispose() {
            Stop(Lang.T("t.gamemode.53"));
            lock (gate) {
                if (disposed) return;
                disposed = true;
            }
            if (leftover != null) RetryLeftover(true);
            if (!actions.Close(5000)) Logger.Warn("PerformanceActionCoordinator close timed out");
            if (!laboratory.Close(5000)) Logger.Warn("LaboratorySession close timed out");
            gpu.Dispose();
        }

        private void RaiseStateChanged() {
            Action handler = StateChanged;
            if (handler != null) try { handler(); } catch (Exception ex) { Logger.Warn("GameMode StateChanged: " + ex.Message); }
        }

        // ---- library ----

        /// <summary>Copies of the library profiles (callers may change them freely).</summary>
        internal List<GameProfile> GetProfiles() {
            lock (gate) {
                List<GameProfile> copy = new List<GameProfile>(profiles.Count);
                foreach (GameProfile profile in profiles) copy.Add(profile.Clone());
                return copy;
            }
        }

        internal List<string> GetAutoAddIgnoredPaths() {
            lock (gate) return new List<string>(ignoredPaths);
        }

        /// <summary>
        /// Lets auto-add detect exePath again. True when the saved list no longer holds it (also
        /// when it was not listed); false when the list could not be saved, which keeps it listed.
        /// </summary>
        internal bool RemoveAutoAddIgnoredPath(string exePath) {
            lock (gate) {
                List<string> next = new List<string>(ignoredPaths);
                if (next.RemoveAll(p => string.Equals(p, exePath, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p, GameProfileStore.NormalizePath(exePath), StringComparison.OrdinalIgnoreCase)) == 0) return true;
                if (!GameProfileStore.SaveIgnored(dataDir, next)) return false;
                ignoredPaths.Clear();
                ignoredPaths.AddRange(next);
            }
            RaiseStateChanged();
            return true;
        }

        /// <summary>
        /// Adds the EXE the user picked as a game, named after the file and rooted at its folder.
        /// Null with a message in error when the path is no game EXE (IsLibraryCandidate also
        /// refuses EXEs in shared folders), is already in the library or the library could not be saved.
        /// </summary>
        internal GameProfile AddGame(string exePath, out string error) {
            string path = GameProfileStore.NormalizePath(exePath), file = path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            error = null;
            if (!GameSessionDetector.IsLibraryCandidate(file, path, Environment.GetFolderPath(Environment.SpecialFolder.Windows))) {
                error = PerformancePolicy.Text("请选择游戏本体的 EXE", "Choose the game's own EXE");
                return null;
            }
            GameProfile profile = new GameProfile {
                Id = Guid.NewGuid().ToString("N"), Name = WhitelistRule.NormalizeName(file),
                Root = path.Substring(0, path.LastIndexOfAny(new[] { '/', '\\' })), ExecutablePath = path
            };
            profile.RecordSource(path, true);
            lock (gate) {
                if (profiles.Exists(p => WhitelistRule.PathEquals(p.ExecutablePath, path) || WhitelistRule.PathEquals(p.LearnedExecutablePath, path)))
                    error = Lang.T("scan.already");
                else if (!GameProfileStore.Save(dataDir, new List<GameProfile>(profiles) { profile }))
                    error = Lang.T("lib.family.save.failed");
                else {
                    profiles.Add(profile);
                    // A manual re-add lifts the path's auto-add ignore entry.
                    List<string> lifted = ignoredPaths.FindAll(p => !WhitelistRule.PathEquals(p, path));
                    if (lifted.Count != ignoredPaths.Count && GameProfileStore.SaveIgnored(dataDir, lifted)) { ignoredPaths.Clear(); ignoredPaths.AddRange(lifted); }
                }
            }
            if (error != null) return null;
            RaiseStateChanged();
            return profile.Clone();
        }

        /// <summary>Changes a copy of the game with id and saves it; false when the game is gone or saving failed.</summary>
        internal bool UpdateGame(string id, Action<GameProfile> change) {
            lock (gate) {
                int index = profiles.FindIndex(p => p.Id == id);
                if (index < 0) return false;
                List<GameProfile> next = new List<GameProfile>(profiles);
                next[index] = profiles[index].Clone();
                change(next[index]);
                if (!GameProfileStore.Save(dataDir, next)) return false;
                profiles[index] = next[index];
            }
            RaiseStateChanged();
            return true;
        }

        /// <summary>
        /// Removes the game and puts its EXE on the auto-add ignore list, so automatic adding
        /// does not bring it back; false when the game is gone or the library could not be saved.
        /// </summary>
        internal bool RemoveGame(string id) {
            lock (gate) {
                GameProfile profile = profiles.Find(p => p.Id == id);
                if (profile == null) return false;
                List<GameProfile> next = new List<GameProfile>(profiles);
                next.Remove(profile);
                if (!GameProfileStore.Save(dataDir, next)) return false;
                profiles.Remove(profile);
                string path = GameProfileStore.NormalizePath(profile.ExecutablePath);
                if (path.Length != 0 && !ignoredPaths.Exists(p => WhitelistRule.PathEquals(p, path))) {
                    if (GameProfileStore.SaveIgnored(dataDir, new List<string>(ignoredPaths) { path })) ignoredPaths.Add(path);
                }
            }
            RaiseStateChanged();
            return true;
        }

        internal const string AutoAddKey = "GmAutoAdd";
        private bool? autoAddOn;
        private string autoAddSeen;

        /// <summary>
        /// Auto-add (Settings GmAutoAdd), between matches: the foreground, visible process with GPU
        /// 3D activity at or above GpuConfirmPercent on two ticks in a row joins the library through
        /// AddGame (a library candidate EXE not yet listed), unless its path is on the ignore list.
        /// Without the window and GPU reads nothing is added.
        /// </summary>
        internal void AutoAdd(List<GameProcessSnapshot> processes, Dictionary<int, double> load, bool windowsKnown) {
            bool on = Settings.Load(AutoAddKey, false);
            if (on != autoAddOn) {
                if (autoAddOn.HasValue || on) Logger.Info(Lang.T(on ? "log.autoadd.1" : "log.autoadd.2"));
                autoAddOn = on;
            }
            string seen = null;
            GameProcessSnapshot p = on && windowsKnown && load != null ? processes.Find(x => x.Foreground && x.Visible) : null;
            double share = 0;
            if (p != null && load.TryGetValue(p.Pid, out share) && share >= GameSessionDetector.GpuConfirmPercent && !IsAutoAddIgnored(p.Path)) {
                seen = p.Pid + "/" + p.Creation;
                string error;
                GameProfile added = seen == autoAddSeen ? AddGame(p.Path, out error) : null;
                if (added != null) Logger.Info(Lang.T("log.autoadd.3") + Math.Round(share) + Lang.T("log.autoadd.4") + added.Name
                    + Lang.T("log.autoadd.5") + added.ExecutablePath + Lang.T("log.autoadd.6"));
            }
            autoAddSeen = seen;
        }

        private bool IsAutoAddIgnored(string exePath) {
            string path = GameProfileStore.NormalizePath(exePath);
            lock (gate) return ignoredPaths.Exists(p => WhitelistRule.PathEquals(p, path));
        }

        // ---- whitelist ----

        internal List<WhitelistRule> GetWhitelistRules() {
            lock (gate) return new List<WhitelistRule>(whitelist);
        }

        /// <summary>Adds rules not yet listed (by Key) and saves; false when saving failed (nothing changes).</summary>
        internal bool AddWhitelistRules(IEnumerable<WhitelistRule> rules) {
            lock (gate) {
                List<WhitelistRule> next = new List<WhitelistRule>(whitelist);
                HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
                foreach (WhitelistRule rule in next) keys.Add(rule.Key);
                foreach (WhitelistRule rule in rules) if (rule != null && keys.Add(rule.Key)) next.Add(rule);
                return ReplaceWhitelist(next);
            }
        }

        internal bool RemoveWhitelistRule(string key) {
            lock (gate) {
                List<WhitelistRule> next = new List<WhitelistRule>(whitelist);
                return next.RemoveAll(rule => rule.Key == key) == 0 || ReplaceWhitelist(next);
            }
        }

        private bool ReplaceWhitelist(List<WhitelistRule> next) {
            if (!WhitelistRule.Save(Path.Combine(dataDir, WhitelistRule.FileName), next)) return false;
            whitelist = next;
            return true;
        }

        // ---- settings the guard reads ----

        /// <summary>Seconds a lost game is waited for before the match ends (0/2/5/8/15/30; default 8).</summary>
        internal int ExitGraceSeconds {
            get {
                int value;
                return int.TryParse(Settings.LoadStr(ExitGraceKey, ""), NumberStyles.None, CultureInfo.InvariantCulture, out value)
                    && Array.IndexOf(ExitGraceChoices, value) >= 0 ? value : DefaultExitGraceSeconds;
            }
        }

        /// <summary>
        /// Whether the vendor laptop performance interface was probed, and its answer. Both stay
        /// false until the guard's probe has run on this machine.
        /// </summary>
        internal bool LaptopPerformanceSupportKnown { get; private set; }
        internal bool LaptopPerformanceSupported { get; private set; }

        /// <summary>
        /// Saved standby-cleaner thresholds "list|free|pollMs" (0–1,048,576 MB each, 250–300,000 ms, as
        /// standbycleaner.options.units states); null when nothing valid is saved.
        /// </summary>
        internal StandbyCleanerOptions StandbyCleaningOptions {
            get {
                string[] parts = Settings.LoadStr(StandbyOptionsKey, "").Split('|');
                int list, free, poll;
                if (parts.Length != 3 || !InRange(parts[0], 0, 1048576, out list) || !InRange(parts[1], 0, 1048576, out free) || !InRange(parts[2], 250, 300000, out poll)) return null;
                return new StandbyCleanerOptions { ListMegabytes = list, FreeMegabytes = free, PollingMilliseconds = poll };
            }
        }

        private static bool InRange(string text, int min, int max, out int value) {
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= min && value <= max;
        }

        /// <summary>Saves the background governance level (0 normal, 1 aggressive); the next sweep uses it.</summary>
        internal bool TrySetBackgroundGovernanceMode(int level) {
            bool saved = BackgroundGovernancePolicy.Save(level);
            Logger.Info("BackgroundGovernanceMode=" + level + (saved ? " saved" : " save-failed"));
            return saved;
        }

        /// <summary>
        /// Saves a global preference from a configuration preset. Per-game keys and values the
        /// key does not accept are refused. pendingVerification is set when the preference is
        /// carried out by a separate engine and this save turned it on, so saving it does not yet
        /// prove its effect.
        /// </summary>
        internal bool ApplyConfigurationPresetPreference(string key, string value, out string detail, out bool pendingVerification) {
            pendingVerification = false;
            if (string.IsNullOrEmpty(key) || value == null || ConfigurationPresetCatalog.IsGameTuningKey(key)) {
                detail = PerformancePolicy.Text("逐游戏设置不由一键配置修改", "Per-game settings are not changed by presets");
                return false;
            }
            PolicyItem item = PolicyCatalog.ItemOf(key);
            bool textSetting = key == "LabCpuIdleStrategyV1" || item != null && item.Kind == PolicyValueKind.Choice;
            bool valid = key == "LabCpuIdleStrategyV1" ? Array.IndexOf(LabStrategies, value) >= 0 : item != null ? item.Accepts(value) : value == "0" || value == "1";
            if (!valid) {
                detail = PerformancePolicy.Text("配置值无效，未修改", "Invalid value; unchanged");
                return false;
            }
            // An unset value counts as changed.
            bool changed = textSetting ? Settings.LoadStr(key, "") != value : Settings.Load(key, value != "1") != (value == "1");
            // Both durable saves read the value back.
            bool saved = textSetting ? Settings.SaveStrDurable(key, value) : Settings.SaveDurable(key, value == "1");
            if (!saved) {
                detail = PerformancePolicy.Text("配置保存失败", "Preference could not be saved");
                return false;
            }
            pendingVerification = changed && ConfigurationPresetEntry.IsEnabled(value) && (key.StartsWith("Lab", StringComparison.Ordinal)
                || PerformancePolicy.IsIndependentManual(key) || PerformanceActionCatalog.Find(key) != null || key == "GameDvrOff");
            detail = pendingVerification ? PerformancePolicy.Text("已保存，生效待核验", "Saved; effect awaiting verification")
                : PerformancePolicy.Text("已保存，下局生效", "Saved; applies from the next match");
            RaiseStateChanged();
            return true;
        }

        // ---- guard loop ----

        private const int TickMs = 2000;
        private static readonly object laboratoryPower = new object();
        private static readonly int ownSession = OwnProcess(p => p.SessionId), selfPid = OwnProcess(p => p.Id);
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly PerformanceActionCoordinator actions = new PerformanceActionCoordinator();

        /// <summary>Last state of an automatic per-game action ("" before its first pass), for the feature cards.</summary>
        internal string PerformanceActionState(string id) { return actions.State(id); }
        private readonly LaboratorySession laboratory = new LaboratorySession(laboratoryPower);
        private readonly TimerResolutionLease timerLease = new TimerResolutionLease();
        private readonly GpuEngineSampler gpu = new GpuEngineSampler();
        private readonly CacheWarm cacheWarm = new CacheWarm();
        private Thread worker;
        private string stopReason, pending, lastToken = "";
        private Match match, leftover;
        private int leftoverRetries;
        private long leftoverDue;

        /// <summary>One match: its detection, policy, SESSION token and what its parts hold.</summary>
        private sealed class Match {
            internal GameDetection Detection;
            internal PolicySnapshot Policy;
            internal string Token;
            internal long Serial;
            internal DateTime Started;
            internal long LostAtMs = -1;
            internal BackgroundSweep Sweep;
            internal GpuPriorityLease Gpu;
            internal bool Maintenance, Awake;
            internal bool? Timer, Power;
            internal Timer Standby;
            internal bool Updates; internal bool? Downloads;
        }

        private static int OwnProcess(Func<System.Diagnostics.Process, int> read) {
            using (System.Diagnostics.Process self = System.Diagnostics.Process.GetCurrentProcess()) return read(self);
        }

        private static long NowMs { get { return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond; } }

        /// <summary>The worker: one Tick every TickMs while running; on stop it ends the match being served.</summary>
        private void Loop() {
            while (true) {
                lock (gate) if (!running) break;
                try { Tick(); }
                catch (Exception ex) {
                    Logger.Warn(Lang.T("log.gamemode.52") + ex.GetType().Name + " " + ex.Message);
                    try { if (match != null) EndMatch(Lang.T("t.gamemode.42")); } catch (Exception inner) { Logger.Warn(Lang.T("log.gamemode.52") + inner.Message); }
                }
                wake.WaitOne(TickMs);
            }
            string reason;
            lock (gate) reason = stopReason;
            try { if (match != null) EndMatch(reason); } catch (Exception ex) { Logger.Warn(Lang.T("log.gamemode.52") + ex.GetType().Name + " " + ex.Message); }
            GuardParts(false);
        }

        private void Tick() {
            GuardParts(true);
            List<GameProfile> library = GetProfiles();
            ProcessSnapshot snapshot; bool windowsKnown;
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (GameProfile profile in library)
                foreach (string path in new[] { profile.ExecutablePath ?? "", profile.LearnedExecutablePath ?? "" })
                    names.Add(WhitelistRule.NormalizeName(path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1)));
            List<GameProcessSnapshot> processes = GameSessionDetector.Scan(names, out snapshot, out windowsKnown);
            Dictionary<int, double> load = gpu.Sample();
            Func<GameProcessSnapshot, GameSessionDetector.Evidence> measure = null;
            if (load != null) measure = p => { double share; load.TryGetValue(p.Pid, out share); return new GameSessionDetector.Evidence { Gpu3dPercent = share }; };
            Match m = match;
            if (m == null) {
                if (leftover != null && NowMs >= leftoverDue) RetryLeftover(false);
                GameDetection found = GameSessionDetector.Elect(library, processes, measure, NowMs, windowsKnown);
                // A windowed candidate waits for GPU evidence while the GPU can be read.
                if (found != null && found.RequiresGpuConfirm && load != null) {
                    if (found.RendererName != pending) Logger.Info(Lang.T("log.gamemode.54") + found.RendererName + Lang.T("log.gamemode.55"));
                    pending = found.RendererName;
                    found = null;
                } else if (pending != null) {
                    if (found == null) Logger.Info(Lang.T("log.gamemode.56") + pending + Lang.T("log.gamemode.57"));
                    pending = null;
                }
                if (found != null) Activate(found, snapshot);
                else {
                    AutoAdd(processes, load, windowsKnown);
                    actions.Queue(true, false, LibraryPaths(library));
                    cacheWarm.Idle(NowMs, library, () => IsRunning && match == null);
                }
                return;
            }
            GameDetection d = m.Detection;
            if (!processes.Exists(p => p.Pid == d.RendererPid && p.Creation == d.RendererCreation)) {
                // The renderer is gone: another member of the same game may take over.
                GameDetection again = GameSessionDetector.Elect(new[] { d.Profile }, processes, measure, NowMs, windowsKnown);
                if (again == null) {
                    if (m.LostAtMs < 0) {
                        m.LostAtMs = NowMs;
                        Logger.Info(Lang.T("log.gamemode.47") + ExitGraceSeconds + Lang.T("log.gamemode.48"));
                        m.Sweep.Restore();
                        Activity = null;
                    }
                    if (NowMs - m.LostAtMs >= ExitGraceSeconds * 1000L) EndMatch(Lang.T("t.gamemode.50"));
                    return;
                }
                Logger.Info(Lang.T("log.gamemode.46") + again.RendererName + " pid=" + again.RendererPid + " " + again.Evidence);
                if (m.LostAtMs >= 0) Logger.Info(Lang.T("log.gamemode.44"));
                m.LostAtMs = -1;
                m.Detection = d = again;
                Current = again;
                GameExtension.Current.NotifySession(d.Profile, d.RendererPid, d.RendererCreation, WeGameGameExtension.CanAutoDetachRenderer(d, true));
                RaiseStateChanged();
            }
            foreach (GameProcessSnapshot p in processes) if (GameSessionDetector.Rank(d.Profile, p) < 3) d.FamilyPids.Add(p.Pid);
            RunParts(m, snapshot);
        }

        /// <summary>
        /// Starts a match: the activation and SESSION lines LogEventProjection reads, a new recovery
        /// cycle, the game's policy (its profile's overrides over the global values), the
        /// environment items, the per-game parts and the first background sweep.
        /// </summary>
        private void Activate(GameDetection d, ProcessSnapshot snapshot) {
            long serial = PerformanceTuning.AdvanceRecoveryCycle();
            Match m = new Match {
                Detection = d, Policy = PolicyResolver.For(d.Profile), Serial = serial, Started = DateTime.Now, Sweep = new BackgroundSweep(serial),
                Token = serial.ToString(CultureInfo.InvariantCulture) + "-" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture)
            };
            string name = d.Profile.Name;
            Logger.Info(PerformancePolicy.Text("游戏模式激活 检测到 ", "Game mode activated, detected ") + name);
            Logger.Info("SESSION [" + m.Token + "] start | " + name);
            Logger.Info(Lang.T("log.gamemode.45") + d.RendererName + " pid=" + d.RendererPid + " " + d.Evidence);
            // A renderer elsewhere under the game's root, elected on its own evidence, becomes the game's confirmed renderer.
            if (d.RendererLearnable && d.RendererMatchRank == 2 && UpdateGame(d.Profile.Id, p => p.LearnedExecutablePath = d.RendererPath))
                Logger.Info(Lang.T("log.gamemodelibrary.2") + name + Lang.T("log.gamemodelibrary.3") + d.RendererName + Lang.T("log.gamemodelibrary.4"));
            if (d.Profile.Overrides.Count > 0)
                Logger.Info(Lang.T("log.gamemode.34") + name + Lang.T("log.gamemode.35") + d.Profile.Overrides.Count + Lang.T("log.gamemode.36"));
            match = m;
            lastToken = m.Token;
            Current = d;
            RaiseStateChanged();
            actions.Queue(true, true, null, PerformanceTuning.ActionSelected("MatchVisualEffectsV1"));
            laboratory.BeginAutomaticCycle(serial);
            timerLease.BeginAutomaticCycle(m.Token);
            if (m.Policy.ValueOf("GmPauseMaintenanceV1") == "1") Report(m, Lang.T("gm.pausemaint"), m.Maintenance = MaintenancePauseEngine.Shared.Activate(), false);
            if (m.Policy.ValueOf("GmPauseUpdate") == "1") Report(m, Lang.T("gm.pausewu"), m.Updates = UpdatePause.Pause(), false);
            if ((m.Power = PowerPlan.ActivateMatchPlan()).HasValue) Report(m, Lang.T("power.name"), m.Power.Value, false);
            if (m.Policy.BoostGame) {
                m.Gpu = new GpuPriorityLease();
                Report(m, Lang.T("log.gamemodeboost.31").Trim(), GpuPriorityLease.Run(m.Gpu, d.RendererPid, d.RendererCreation, false), false);
                // A lease that claimed nothing has nothing to restore.
                if (m.Gpu.Phase == 'N' && !m.Gpu.PendingCheckpoint) m.Gpu = null;
            }
            if (m.Policy.ValueOf("GmAwake") == "1" && BackgroundSessionPolicy.KeepAwake(true, d)) Report(m, Lang.T("set.awake"), m.Awake = KeepAwake(true), false);
            if (m.Policy.ValueOf("GmStandbyCleanerV2") == "1") StartStandbyCleaner(m);
            NvDrsTweaks.Apply(m.Policy, d.RendererPath, (item, ok) => Report(m, item, ok, false));
            if (m.Policy.ValueOf("NvVrrWindowed") == "1") Report(m, Lang.T("set.nvvrr"), NvVrrTweak.Apply(), Lang.T("set.nvvrr.na"));
            if (m.Policy.ValueOf("GmIntelEnduranceV1") == "1") Report(m, Lang.T("set.intel.endurance"), IntelEnduranceTweak.Apply(), Lang.T("set.intel.endurance.desktop"));
            if (m.Policy.ValueOf("GmEnglishInputV1") == "1") SwitchToEnglishOnce(m);
            GameExtension.Current.NotifySession(d.Profile, d.RendererPid, d.RendererCreation, WeGameGameExtension.CanAutoDetachRenderer(d, true));
            BeginMatchParts(d);
            RunParts(m, snapshot);
        }

        /// <summary>Each tick of a match: laboratory, timer resolution, background sweep, activity line, boost parts.</summary>
        private void RunParts(Match m, ProcessSnapshot snapshot) {
            GameDetection d = m.Detection;
            laboratory.Queue(LaboratorySelection.Read(true, d.RendererPid, d.RendererCreation));
            if (m.Policy.ValueOf("AutoGlobalTimer") == "1") {
                bool timer = timerLease.Update(true, DateTime.UtcNow.Ticks);
                if (m.Timer != timer) Report(m, Lang.T("set.gtimer"), (m.Timer = timer).Value, false);
            }
            if (m.Downloads == null && BackgroundSessionPolicy.PauseDownloads(m.Policy, true, d) && DeliveryOptimizationActivity.IsDownloading())
                Report(m, Lang.T("gm.pausedl"), (m.Downloads = DoTweak.Pause()).Value, false);
            m.Sweep.Apply(snapshot, d, m.Policy, GetWhitelistRules(), ownSession, selfPid);
            Activity = GuardActivitySnapshot.Create(m.Serial, snapshot, m.Sweep.Governed, new string[0]);
            MaintainMatchParts();
        }

        /// <summary>
        /// Ends the match: "本局结束 …" and SESSION end, then every part is restored; what does not
        /// restore stays as the leftover, retried with backoff between matches and at exit.
        /// </summary>
        private void EndMatch(string reason) {
            Match m = match;
            if (m == null) return;
            GameDetection d = m.Detection;
            string name = d.Profile.Name;
            TimeSpan length = DateTime.Now - m.Started;
            Logger.Info(Lang.T("log.gamemodesession.1") + name + " · " + reason + " · " + (int)length.TotalMinutes + ":" + length.Seconds.ToString("00", CultureInfo.InvariantCulture));
            Logger.Info("SESSION [" + m.Token + "] end | " + name);
            match = null;
            Current = null;
            Activity = null;
            RaiseStateChanged();
            EndMatchParts();
            GameExtension.Current.NotifySession(d.Profile, d.RendererPid, d.RendererCreation, false);
            if (m.Awake) m.Awake = !KeepAwake(false);
            if (m.Standby != null) m.Standby.Dispose();
            string left = RestoreParts(m, 5000);
            Logger.Info(Lang.T("log.gamemodeboost.52") + reason + Lang.T("log.gamemodeboost.53") + m.Sweep.Ledger.Capture().Restored + Lang.T("log.gamemodeboost.54"));
            Logger.Info("SESSION [" + m.Token + "] " + (left.Length == 0 ? "restored" : "restore-failed") + " | " + name);
            if (left.Length == 0) return;
            leftover = m;
            leftoverRetries = 0;
            leftoverDue = NowMs + 5000;
            Logger.Warn(Lang.T("log.gamemodeenv.38") + name + " " + left + Lang.T("log.gamemodeenv.39"));
        }

        /// <summary>One restore attempt of every part a match holds; the parts still left ("" when none).</summary>
        private string RestoreParts(Match m, int waitMs) {
            bool guard;
            lock (gate) guard = running;
            actions.Queue(guard, false, guard ? LibraryPaths(GetProfiles()) : null);
            List<string> left = new List<string>();
            if (!actions.WaitForSessionRestore(waitMs)) left.Add("actions");
            if (!laboratory.WaitForRestore(waitMs)) left.Add("laboratory");
            if (!timerLease.Update(false, DateTime.UtcNow.Ticks)) left.Add("timer");
            if (m.Maintenance) Report(m, Lang.T("gm.pausemaint"), !(m.Maintenance = !MaintenancePauseEngine.Shared.Restore()), true);
            if (m.Maintenance) left.Add("maintenance");
            if (NvVrrTweak.Pending) { bool ok = NvVrrTweak.Restore(false); Report(m, Lang.T("set.nvvrr"), ok, true); if (!ok) left.Add("nvvrr"); }
            if (IntelEnduranceTweak.Pending) { bool ok = IntelEnduranceTweak.Restore(false); Report(m, Lang.T("set.intel.endurance"), ok, true); if (!ok) left.Add("intelend"); }
            if (m.Updates) Report(m, Lang.T("gm.pausewu"), !(m.Updates = !UpdatePause.Resume()), true);
            if (m.Updates) left.Add("updates");
            if (m.Downloads == true) Report(m, Lang.T("gm.pausedl"), !(m.Downloads = !DoTweak.Resume()).Value, true);
            if (m.Downloads == true) left.Add("downloads");
            if (m.Gpu != null && GpuPriorityLease.Run(m.Gpu, m.Detection.RendererPid, m.Detection.RendererCreation, true)) m.Gpu = null;
            if (m.Gpu != null) left.Add("gpu");
            if (m.Power.HasValue) {
                bool restored = PowerPlan.RestoreMatchPlan();
                Report(m, Lang.T("power.name"), restored, true);
                if (restored) m.Power = null; else left.Add("power");
            }
            if (!m.Sweep.Restore()) left.Add("background");
            return string.Join(",", left.ToArray());
        }

        private void RetryLeftover(bool final) {
            Match m = leftover;
            leftoverRetries++;
            string left = RestoreParts(m, final ? 5000 : 1000);
            if (left.Length == 0) {
                leftover = null;
                Logger.Info(Lang.T("log.gamemodeenv.40") + Lang.T("log.gamemodeenv.41") + leftoverRetries);
                Logger.Info("SESSION [" + m.Token + "] restored | " + m.Detection.Profile.Name);
                return;
            }
            Logger.Warn(Lang.T("t.gamemode.51") + " " + m.Detection.Profile.Name + " " + left + " #" + leftoverRetries);
            leftoverDue = NowMs + Math.Min(300000L, 5000L << Math.Min(leftoverRetries, 6));
        }

        private static void Report(Match m, string item, bool ok, bool restore) { Report(m.Token, item, ok, restore); }

        /// <summary>"AUTO [token] item | state", the form the action log reads (token "" outside a match).</summary>
        private static void Report(string token, string item, bool ok, bool restore) {
            string text = "AUTO [" + token + "] " + item + " | " + PerformanceTuning.Label(restore ? (ok ? "restored" : "restore-failed") : (ok ? "applied" : "failed"));
            if (ok) Logger.Info(text); else Logger.Warn(text);
        }

        /// <summary>A driver part's outcome; null is its not-applicable text.</summary>
        private static void Report(Match m, string item, bool? ok, string notApplicable) {
            if (ok.HasValue) Report(m, item, ok.Value, false); else Logger.Info("AUTO [" + m.Token + "] " + item + " | " + notApplicable);
        }

        private bool? mmcssHeld, gameDvrHeld;
        private long nvDrsDue;

        /// <summary>
        /// The guard-lifetime parts (GmMmcss, GameDvrOff): applied once when their key is on while the
        /// guard runs, restored when the key goes off or the guard stops; a restore left undone is
        /// healed at the next start.
        /// </summary>
        private void GuardParts(bool guard) {
            GuardPart(Lang.T("auto.mmcss"), guard && Settings.Load(Mmcss.Key, false), ref mmcssHeld, Mmcss.Apply, Mmcss.Restore);
            GuardPart(Lang.T("set.dvr"), guard && Settings.Load(GameDvr.Key, true), ref gameDvrHeld, GameDvr.Apply, GameDvr.Restore);
            // The games' NVIDIA driver settings stay while the guard runs and their key is on; a
            // failed write-back is tried again a minute later.
            if (!NvDrsTweaks.Pending || guard && NowMs < nvDrsDue) return;
            bool failed = false;
            NvDrsTweaks.Restore(guard ? (exe, key) => NvDrsTweaks.IsOn(PolicyOfExe(exe), key) : (Func<string, string, bool>)null, (item, ok) => { failed |= !ok; Report("", item, ok, true); });
            if (failed) nvDrsDue = NowMs + 60000;
        }

        private PolicySnapshot PolicyOfExe(string exe) {
            GameProfile game = GetProfiles().Find(p => string.Equals(Path.GetFileName(p.PreferredExecutablePath), exe, StringComparison.OrdinalIgnoreCase));
            return game != null ? PolicyResolver.For(game) : PolicyResolver.Global();
        }

        private static void GuardPart(string item, bool want, ref bool? held, Func<bool> apply, Func<bool> restore) {
            if (held == want) return;
            bool was = held == true;
            held = want;
            if (want) Report("", item, apply(), false);
            else if (was) Report("", item, restore(), true);
        }

        private static string[] LibraryPaths(List<GameProfile> library) {
            List<string> paths = new List<string>();
            foreach (GameProfile profile in library) if (!string.IsNullOrEmpty(profile.PreferredExecutablePath)) paths.Add(profile.PreferredExecutablePath);
            return paths.ToArray();
        }

        /// <summary>Checks the standby list on its own timer for the match; invalid thresholds stop the cleanup.</summary>
        private void StartStandbyCleaner(Match m) {
            StandbyCleanerOptions options = StandbyCleaningOptions;
            if (options == null) { Logger.Warn(Lang.T("standbycleaner.config.invalid")); return; }
            StandbyCleaner cleaner = new StandbyCleaner(options);
            m.Standby = new Timer(delegate {
                bool? purged = cleaner.Check(NowMs);
                if (purged.HasValue) Report(m, Lang.T("gm.standbycleaner"), purged.Value, false);
            }, null, 0, options.PollingMilliseconds);
        }

        [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint flags);

        /// <summary>ES_CONTINUOUS with ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED on the worker thread, or ES_CONTINUOUS alone to release.</summary>
        private static bool KeepAwake(bool on) {
            try { return SetThreadExecutionState(on ? 0x80000003u : 0x80000000u) != 0; }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return false; }
        }
    }
}
