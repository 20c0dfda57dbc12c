using System.Globalization;

namespace PaviseApp {
    /// <summary>
    /// The policy values in force for one game (or globally when Profile is null). Per-game
    /// items take the profile's override when it has one; everything else resolves globally.
    /// </summary>
    internal sealed class PolicySnapshot {
        internal readonly GameProfile Profile;
        internal PolicySnapshot(GameProfile profile) { Profile = profile; }

        internal string ValueOf(string key) {
            return PerformancePolicy.Resolve(key, Raw);
        }

        private string Raw(string key) {
            PolicyItem item = PolicyCatalog.ItemOf(key);
            string value;
            if (Profile != null && (item == null ? ConfigurationPresetCatalog.IsGameTuningKey(key) : item.PerGame)
                && Profile.Overrides.TryGetValue(key, out value) && (item == null || item.Accepts(value)))
                return value;
            return PolicyResolver.RawGlobalValue(key);
        }

        internal PerformancePreset Preset {
            get {
                int raw;
                return PresetValue.From(int.TryParse(ValueOf("PerformancePreset"), NumberStyles.None, CultureInfo.InvariantCulture, out raw) ? raw : 0);
            }
        }
        internal bool SuppressBackground { get { return ValueOf("GmSuppress") == "1"; } }
        internal bool BoostGame { get { return ValueOf("GmBoost") == "1"; } }

        /// <summary>
        /// The global switch must be on. A game's own "GmGameSchedulingV1" decides when saved;
        /// without it the game is on when it has no saved plan or a Game Priority plan.
        /// </summary>
        internal bool GameSchedulingOn {
            get {
                if (PolicyResolver.GlobalValue("GmGameSchedulingV1") != "1") return false;
                if (Profile == null) return true;
                string own;
                if (Profile.Overrides.TryGetValue("GmGameSchedulingV1", out own)) return own == "1";
                CriticalThreadRule stored = PolicyResolver.StoredSchedulingRule(Profile);
                return CriticalThreadRule.Raw(Profile) == null || stored != null && stored.IsGamePriority;
            }
        }

        /// <summary>The game's saved manual core plan, or null (always null globally).</summary>
        internal ManualCorePlan ManualCores {
            get {
                string raw;
                return Profile != null && Profile.Overrides.TryGetValue(ManualCorePlan.Key, out raw) ? ManualCorePlan.Parse(raw) : null;
            }
        }
    }
}
