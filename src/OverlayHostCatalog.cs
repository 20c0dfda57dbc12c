using System;
using System.Collections.Generic;

namespace PaviseApp {
    /// <summary>
    /// Processes that draw overlays into games (platform, GPU vendor, recording and frame-rate
    /// overlays). They are never game targets and are kept out of background governance, since
    /// slowing them stalls the game's present path.
    /// </summary>
    internal static class OverlayHostCatalog {
        private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "GameOverlayUI", "NVIDIA Overlay", "nvsphelper64", "GameBar", "GameBarFTServer", "GameBarPresenceWriter",
            "RTSS", "RTSSHooksLoader64", "EncoderServer", "EncoderServer64", "Overwolf", "OverwolfBrowser",
            "Medal", "AMDRSSrcExt", "RadeonSoftware", "DiscordHookHelper64", "DiscordHookHelper", "EOSOverlayRenderer-Win64-Shipping"
        };

        /// <summary>
        /// verifyImage: the image's file name must also equal the process name, so a renamed copy
        /// elsewhere is not trusted; without a readable image the answer is then false.
        /// </summary>
        internal static bool ShouldProtectProcess(string name, string image, bool verifyImage) {
            string n = WhitelistRule.NormalizeName(name);
            if (!Names.Contains(n)) return false;
            if (!verifyImage) return true;
            string path = WhitelistRule.NormalizeImagePath(image);
            return path.Length != 0 && string.Equals(WhitelistRule.NormalizeName(path.Substring(path.LastIndexOf('\\') + 1)), n, StringComparison.OrdinalIgnoreCase);
        }
    }
}
