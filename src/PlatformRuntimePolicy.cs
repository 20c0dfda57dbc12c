using System;
using System.Collections.Generic;

namespace PaviseApp {
    /// <summary>
    /// Game platform runtimes (launchers, their helpers and services) that background governance
    /// protects by default. The user may remove a platform's protection on the whitelist page; the
    /// removed ids are kept in Settings PlatformRuntimeRemovedV1 as a comma list.
    /// </summary>
    internal static class PlatformRuntimePolicy {
        internal const string RemovedKey = "PlatformRuntimeRemovedV1";
        private static readonly Dictionary<string, string> Runtimes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal static readonly string[] Platforms = { "steam", "wegame", "epic", "battlenet", "ea", "ubisoft", "gog", "riot", "xbox", "rockstar", "hoyoplay" };

        static PlatformRuntimePolicy() {
            Add("steam", "steam", "steamwebhelper", "steamservice");
            Add("wegame", "wegame", "wegame_env", "wegameclient", "pallas", "rail", "tcls_core");
            Add("epic", "EpicGamesLauncher", "EpicWebHelper", "EpicOnlineServicesUserHelper");
            Add("battlenet", "Battle.net", "Battle.net Helper");
            Add("ea", "EADesktop", "EABackgroundService", "EALocalHostSvc");
            Add("ubisoft", "upc", "UplayWebCore", "UbisoftConnect");
            Add("gog", "GalaxyClient", "GalaxyClient Helper", "GalaxyClientService");
            Add("riot", "RiotClientServices", "RiotClientUx", "RiotClientUxRender");
            Add("xbox", "XboxPcApp", "gamingservices", "gamingservicesnet");
            Add("rockstar", "RockstarService", "SocialClubHelper", "RockstarErrorHandler");
            Add("hoyoplay", "HYP", "HYPHelper");
        }
        private static void Add(string id, params string[] names) { foreach (string name in names) Runtimes[name] = id; }

        internal static bool IsPlatform(string id) { return Array.IndexOf(Platforms, id) >= 0; }

        /// <summary>The platform id a process name belongs to, or null.</summary>
        internal static string RuntimePlatform(string name) {
            string id;
            return Runtimes.TryGetValue(WhitelistRule.NormalizeName(name), out id) ? id : null;
        }

        /// <summary>False once the user removed this platform's protection.</summary>
        internal static bool Enabled(string platformId) {
            if (!IsPlatform(platformId)) return false;
            foreach (string removed in Settings.LoadStr(RemovedKey, "").Split(','))
                if (string.Equals(removed.Trim(), platformId, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        internal static bool Protects(string name) {
            string id = RuntimePlatform(name);
            return id != null && Enabled(id);
        }
    }
}
