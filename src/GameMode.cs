using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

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
        private static readonly int[] ExitGraceChoices = { 0, 2, 5, 8, 15, 30 };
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

        /// <summary>Starts the guard; false once disposed.</summary>
        internal bool Start() {
            lock (gate) {
                if (disposed) return false;
                if (running) return true;
                running = true;
            }
            Logger.Info("GameMode started profiles=" + GetProfiles().Count);
            RaiseStateChanged();
            return true;
        }

        /// <summary>Stops the guard; reason is one of the t.gamemode.* end reasons (logged).</summary>
        internal void Stop(string reason) {
            lock (gate) {
                if (!running) return;
                running = false;
            }
            Current = null;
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

        public void Dispose() {
            Stop(Lang.T("t.gamemode.53"));
            lock (gate) disposed = true;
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

        /// <summary>Drops every custom rule and returns to the presets.</summary>
        internal bool RestoreWhitelistPresets() {
            lock (gate) return ReplaceWhitelist(WhitelistRule.Presets());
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
        /// Saved standby-cleaner thresholds "list|free|pollMs" (positive integers); null when
        /// nothing valid is saved.
        /// </summary>
        internal StandbyCleanerOptions StandbyCleaningOptions {
            get {
                string[] parts = Settings.LoadStr(StandbyOptionsKey, "").Split('|');
                int list, free, poll;
                if (parts.Length != 3 || !Positive(parts[0], out list) || !Positive(parts[1], out free) || !Positive(parts[2], out poll)) return null;
                return new StandbyCleanerOptions { ListMegabytes = list, FreeMegabytes = free, PollingMilliseconds = poll };
            }
        }

        private static bool Positive(string text, out int value) {
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0;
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
        /// carried out by a separate engine, so saving it does not yet prove its effect.
        /// </summary>
        internal bool ApplyConfigurationPresetPreference(string key, string value, out string detail, out bool pendingVerification) {
            pendingVerification = false;
            if (string.IsNullOrEmpty(key) || value == null || ConfigurationPresetCatalog.IsGameTuningKey(key)) {
                detail = PerformancePolicy.Text("逐游戏设置不由一键配置修改", "Per-game settings are not changed by presets");
                return false;
            }
            PolicyItem item = PolicyCatalog.ItemOf(key);
            bool text = key == "LabCpuIdleStrategyV1" || item != null && item.Kind == PolicyValueKind.Choice;
            bool valid = key == "LabCpuIdleStrategyV1" ? Array.IndexOf(LabStrategies, value) >= 0 : item != null ? item.Accepts(value) : value == "0" || value == "1";
            if (!valid) {
                detail = PerformancePolicy.Text("配置值无效，未修改", "Invalid value; unchanged");
                return false;
            }
            // Both durable saves read the value back.
            bool saved = text ? Settings.SaveStrDurable(key, value) : Settings.SaveDurable(key, value == "1");
            if (!saved) {
                detail = PerformancePolicy.Text("配置保存失败", "Preference could not be saved");
                return false;
            }
            pendingVerification = key.StartsWith("Lab", StringComparison.Ordinal) || PerformancePolicy.IsIndependentManual(key)
                || PerformanceActionCatalog.Find(key) != null || key == "GameDvrOff";
            detail = pendingVerification ? PerformancePolicy.Text("已保存，生效待核验", "Saved; effect awaiting verification")
                : PerformancePolicy.Text("已保存，下局生效", "Saved; applies from the next match");
            RaiseStateChanged();
            return true;
        }
    }
}
