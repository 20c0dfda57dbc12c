using System;

namespace PaviseApp {
    /// <summary>
    /// GPU driver containers and power, boost and fan tools. Matching is by process-name
    /// substring (Lang white.auto.details.hardware.note), case-insensitive.
    /// </summary>
    internal static class HardwareControlCatalog {
        private static readonly string[] Tokens = {
            "nvcontainer", "NVDisplay.Container", "nvidia web helper", "RadeonSoftware", "AMDRSServ", "atiesrxx", "atieclxx",
            "igfxEM", "IntelGraphicsSoftware", "ArmouryCrate", "AsusOptimization", "ROGLiveService", "LegionZone",
            "LenovoVantage", "MSI.CentralServer", "MSI_Central", "DragonCenter", "Afterburner", "OmenCommandCenter",
            "AlienwareCommandCenter", "GHelper", "ThrottleStop", "FanControl"
        };

        internal static bool IsHardwareControlProcess(string name) {
            string n = WhitelistRule.NormalizeName(name);
            if (n.Length == 0) return false;
            foreach (string token in Tokens) if (n.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
