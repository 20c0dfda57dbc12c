using System;
using System.Collections.Generic;

namespace PaviseApp {
    /// <summary>
    /// User-mode anti-cheat and game-protection components, grouped as on the anti-cheat page
    /// (Lang ac.*.n). A process is recognised by its exact name, a group's name prefix, or a
    /// complete directory segment of its image path that belongs to a group.
    /// </summary>
    internal static class AntiCheatCatalog {
        private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            // ace / tp
            "SGuard64", "SGuardSvc64", "SGuard", "SGuardSvc", "ACE-Tray", "TP3Helper", "TPHelper",
            // vanguard / eac / battleye / eaac
            "vgc", "vgtray", "EasyAntiCheat", "EasyAntiCheat_EOS", "BEService", "BEService_x64",
            "EAAntiCheat.GameServiceLauncher", "EAAntiCheat.GameService",
            // gameguard / faceit / punkbuster / ngs
            "GameMon", "GameMon64", "GameGuard", "faceit", "faceitservice", "PnkBstrA", "PnkBstrB",
            "BlackCipher", "BlackCipher64", "BlackXchg", "BlackCipher.aes", "BlackCipher64.aes",
            // wellbia / pwarena / 5e / b5
            "xhunter1", "PerfectWorldArena", "5EClient", "B5AntiCheat", "B5GameService"
        };
        private static readonly string[] Prefixes = { "ucldr_", "xhunter" };
        private static readonly HashSet<string> Directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "AntiCheatExpert", "TenProtect", "Riot Vanguard", "EasyAntiCheat", "EasyAntiCheat_EOS", "BattlEye",
            "EAAntiCheat", "GameGuard", "FACEIT AC", "NEAC", "BlackCipher", "XIGNCODE", "XIGNCODE3", "UNCHEATER"
        };

        internal static bool IsKnownProcess(string name) {
            string n = WhitelistRule.NormalizeName(name);
            if (n.Length == 0) return false;
            if (Names.Contains(n)) return true;
            foreach (string prefix in Prefixes) if (n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static bool IsAntiCheatProcess(string name, string path) {
            if (IsKnownProcess(name)) return true;
            string image = WhitelistRule.NormalizeImagePath(path);
            if (image.Length == 0) return false;
            string[] segments = image.Split('\\');
            // The last segment is the file itself; only folders count.
            for (int i = 1; i < segments.Length - 1; i++) if (Directories.Contains(segments[i])) return true;
            return false;
        }
    }
}
