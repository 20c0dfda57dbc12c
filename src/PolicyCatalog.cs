using System;
using System.Collections.Generic;

namespace PaviseApp {
    /// <summary>
    /// The policy preferences, in display order. PerGame items may be overridden in a game
    /// profile (GameProfile.Overrides); the others are global only.
    /// </summary>
    internal static class PolicyCatalog {
        private static PolicyItem T(string key, string lang, bool on, bool perGame = false) {
            return new PolicyItem(key, lang, on ? "1" : "0", PolicyValueKind.Toggle, null, perGame);
        }
        private static PolicyItem C(string key, string lang, string fallback, string[] choices, bool perGame = false) {
            return new PolicyItem(key, lang, fallback, PolicyValueKind.Choice, choices, perGame);
        }

        private static readonly PolicyItem[] Items = {
            C("PerformancePreset", "cfg.mode", "0", PresetValue.VisibleChoices()),
            T("GmSuppress", "background.governance.title", true),
            C("BackgroundGovernanceMode", "background.governance.mode", "0", new[] { "0", "1" }),
            T("GmGameSchedulingV1", "lib.threads.title", true, true),
            T("GmBoost", "gm.scheduling.resources.title", false, true),
            C(ThreadBoostSelection.Key, "gm.lane", ThreadBoostSelection.On, ThreadBoostSelection.Choices, true),
            T("GmAutoCoresV2", "lib.cores.range", false, true),
            T("GameFamilyBackground", "GameFamilyBackground", false, true),
            T("GameAceGovernanceV1", "GameAceGovernanceV1", true, true),
            T("GameNvRebarV1", "set.nvrebar", false, true),
            T("GameDisableFullscreenOptimizationsV1", "auto.fso", false, true),
            T("GmPauseUpdate", "gm.pausewu", true),
            T("GmPauseDl", "gm.pausedl", true),
            T("GmPauseMaintenanceV1", "gm.pausemaint", true),
            T("GmGpuDemote", "gm.gpudemote", true),
            T("GmAwake", "set.awake", true),
            T("PowerPlanOn", "power.name", true),
            T("GmCacheWarmV2", "gm.cachewarm", false),
            T("GmStandbyCleanerV2", "GmStandbyCleanerV2", false),
            T("GmEnglishInputV1", "gm.englishinput", false),
            T("GmIntelEnduranceV1", "set.intel.endurance", false),
            T("NvMaxPerf", "set.nvmax", false),
            C("NvLowLat", "set.lowlatency", "off", new[] { "off", "on" }),
            T("NvShaderCache", "set.nvshader", false),
            T("AutoTimerTick", "set.timertick", false),
            T("AutoGlobalTimer", "set.gtimer", false)
        };
        private static readonly Dictionary<string, PolicyItem> ByKey = Index();

        private static Dictionary<string, PolicyItem> Index() {
            Dictionary<string, PolicyItem> map = new Dictionary<string, PolicyItem>(StringComparer.Ordinal);
            foreach (PolicyItem item in Items) map[item.Key] = item;
            return map;
        }

        internal static IEnumerable<PolicyItem> All { get { return Items; } }

        /// <summary>The item for key (exact, case-sensitive), or null.</summary>
        internal static PolicyItem ItemOf(string key) {
            PolicyItem item;
            return key != null && ByKey.TryGetValue(key, out item) ? item : null;
        }
    }
}
