namespace PaviseApp {
    /// <summary>Background governance level: 0 normal, 1 aggressive (Settings BackgroundGovernanceMode).</summary>
    internal static class BackgroundGovernancePolicy {
        internal const string Key = "BackgroundGovernanceMode";
        internal const int Normal = 0, Aggressive = 1;

        /// <summary>Only "1" is aggressive; anything else, including unreadable text, is normal.</summary>
        internal static int Parse(string raw) { return raw != null && raw.Trim() == "1" ? Aggressive : Normal; }

        internal static int Load() { return Parse(Settings.LoadStr(Key, "0")); }

        /// <summary>Saves level (0 or 1) and reads it back; false when it did not stick.</summary>
        internal static bool Save(int level) {
            if (level != Normal && level != Aggressive) return false;
            string value = level == Aggressive ? "1" : "0";
            return Settings.SaveStr(Key, value) && Load() == level;
        }
    }
}
