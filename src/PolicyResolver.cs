using System;
using System.Collections.Generic;

namespace PaviseApp {
    /// <summary>
    /// Reads policy values from Settings. Inside BeginReadScope every global key is read once per
    /// thread, so one report or decision sees a consistent set of values.
    /// </summary>
    internal static class PolicyResolver {
        [ThreadStatic] private static Dictionary<string, string> scope;
        [ThreadStatic] private static int depth;

        private sealed class ReadScope : IDisposable {
            private bool done;
            public void Dispose() {
                if (done) return;
                done = true;
                if (--depth == 0) scope = null;
            }
        }

        internal static IDisposable BeginReadScope() {
            if (depth++ == 0) scope = new Dictionary<string, string>(StringComparer.Ordinal);
            return new ReadScope();
        }

        /// <summary>
        /// The stored global value, normalized: a typed bool gives "1"/"0"; empty text or a value
        /// a catalog item does not accept gives the item's fallback; keys outside the catalog give
        /// the stored text or "".
        /// </summary>
        internal static string RawGlobalValue(string key) {
            if (key == null) return null;
            string cached;
            if (scope != null && scope.TryGetValue(key, out cached)) return cached;
            string value = ReadGlobal(key);
            if (scope != null) scope[key] = value;
            return value;
        }

        private static string ReadGlobal(string key) {
            if (key == ThreadBoostSelection.Key) return ThreadBoostSelection.RawGlobal;
            PolicyItem item = PolicyCatalog.ItemOf(key);
            bool stored;
            if (Settings.TryLoadStoredBool(key, out stored)) return stored ? "1" : "0";
            string raw = Settings.LoadStr(key, "");
            if (item == null) return raw ?? "";
            if (item.Kind == PolicyValueKind.Toggle && raw != null && raw.Equals("true", StringComparison.OrdinalIgnoreCase)) raw = "1";
            if (item.Kind == PolicyValueKind.Toggle && raw != null && raw.Equals("false", StringComparison.OrdinalIgnoreCase)) raw = "0";
            return item.Accepts(raw) ? raw : item.Fallback;
        }

        /// <summary>The resolved global value (PerformancePolicy.Resolve over the raw values).</summary>
        internal static string GlobalValue(string key) { return PerformancePolicy.Resolve(key, RawGlobalValue); }

        internal static PolicySnapshot Global() { return new PolicySnapshot(null); }

        internal static PolicySnapshot For(GameProfile profile) { return new PolicySnapshot(profile); }

        /// <summary>
        /// The game's saved scheduling plan as the runtime reads it: no saved plan, or an old
        /// rule that is not a "7|" unified rule, gives the default plan; an invalid "7|" rule gives
        /// null.
        /// </summary>
        internal static CriticalThreadRule StoredSchedulingRule(GameProfile profile) {
            string raw = CriticalThreadRule.Raw(profile);
            if (raw == null || !raw.StartsWith("7|", StringComparison.Ordinal)) return CriticalThreadRule.UnifiedDefault();
            return CriticalThreadRule.ParseForRuntime(raw);
        }
    }
}
