/*
 * Decides whether an automatic NVIDIA setting change may go ahead for a game profile. It first
 * classifies where the setting's current value comes from, then compares that value with the
 * requested one. Source turns a setting's location and predefined flag into a value source, and
 * Evaluate uses that source to pick either a pending reason or Ready.
 */
using System.IO;

namespace PaviseApp {
  internal static class GameNvProfilePolicy {
        internal const string Rule = "game-nv-preserve-profile-rules-and-user-overrides-1";
        /// <summary>
        /// Locations 0 to 3, each paired with the predefined flag, give eight sources; for example,
        /// Location 1 with CurrentPredefined 1 yields GlobalPredefined. A null or unresolved
        /// setting is Unavailable.
        /// </summary>
        internal static GameNvValueSource Source(GameNvSetting value) {
            if (value == null || !value.Resolved) return GameNvValueSource.Unavailable;
            bool predefined = value.CurrentPredefined != 0;
            switch (value.Location) {
                case 0: return predefined ? GameNvValueSource.ProfilePredefined : GameNvValueSource.ProfileUser;
                case 1: return predefined ? GameNvValueSource.GlobalPredefined : GameNvValueSource.GlobalUser;
                case 2: return predefined ? GameNvValueSource.BasePredefined : GameNvValueSource.BaseUser;
                case 3: return predefined ? GameNvValueSource.DefaultPredefined : GameNvValueSource.DefaultUser;
                default: throw new InvalidDataException("Unknown game NVIDIA current-value source");
            }
        }
        internal static GameNvProfileDecision Evaluate(uint id, uint requested, GameNvSetting value) {
            GameNvPrelaunchPlan.RequireId(id);
            // Only the request value 1 is evaluated; any other value throws instead of producing a
            // decision.
            if (requested != 1) throw new InvalidDataException("Unsupported automatic game NVIDIA policy value");
            GameNvValueSource source = Source(value);
            // The checks run in order: an unreadable value, then a value already equal to the
            // request, then a user-set profile value, which is kept rather than overwritten.
            if (source == GameNvValueSource.Unavailable) return new GameNvProfileDecision(GameNvPending.Observation, source);
            if (value.Value == requested) return new GameNvProfileDecision(GameNvPending.AlreadyMatches, source);
            if (source == GameNvValueSource.ProfileUser) return new GameNvProfileDecision(GameNvPending.UserPreference, source);
            // Only for this setting id, any other predefined profile value is a profile rule that
            // is kept; the inspection roll-up reports it as ProfileRule.
            if (id == GameNvPrelaunchPlan.OpenGlId && source == GameNvValueSource.ProfilePredefined)
                return new GameNvProfileDecision(GameNvPending.ProfileRule, source);
            return new GameNvProfileDecision(GameNvPending.Ready, source);
        }
    }
}
