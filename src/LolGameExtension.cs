using System;
using System.IO;

namespace PaviseApp {
    /// <summary>
    /// League of Legends recognition shared by the library card and the WeGame module: whether a
    /// profile text names League, and where a profile's League install root is.
    /// </summary>
    internal static class LolGameExtension {
        private static readonly string[] Markers = { "League of Legends", "LeagueClient", "英雄联盟" };

        internal static bool MentionsLol(string text) {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (string marker in Markers) if (text.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return ProtectionNameMatch.Word(text, "lol", false);
        }

        /// <summary>
        /// The install root is the nearest folder (profile root first, then up to four levels
        /// above the executables) holding Game\League of Legends.exe.
        /// </summary>
        internal static bool TryResolveProfileRoot(GameProfile profile, out string root) {
            root = "";
            if (profile == null) return false;
            foreach (string start in new[] { profile.Root, profile.ExecutablePath, profile.LearnedExecutablePath }) {
                string current = WhitelistRule.NormalizeImagePath(start);
                for (int level = 0; level < 5 && current.Length > 3; level++) {
                    try {
                        if (File.Exists(current + @"\Game\League of Legends.exe") && GameInstallScope.IsSafePath(current, File.GetAttributes)) { root = current; return true; }
                    } catch (Exception) { return false; }
                    int slash = current.LastIndexOf('\\');
                    if (slash < 2) break;
                    current = slash == 2 ? current.Substring(0, 3) : current.Substring(0, slash);
                }
            }
            return false;
        }
    }
}
