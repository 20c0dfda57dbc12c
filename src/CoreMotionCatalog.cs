/*
 * Maps a fixed set of 17 core-motion animation ids to stored keys and to bilingual names and
 * descriptions, and remembers one selected id per performance preset in Settings. Each id is an
 * index into parallel arrays. An unknown key or an out-of-range id falls back to a native default
 * instead of failing. CoreMotionPreferences caches the decoded choice for every preset slot and
 * rebuilds that cache when Settings.MutationGeneration changes, so reads stay cheap but still see
 * outside edits. Saving writes the key, drops the cache and reads the value back through the same
 * path to confirm it.
 */
using System;

namespace PaviseApp
{
    internal static class CoreMotionCatalog
    {
        internal const int Count = 17;
        /// <summary>
        /// The three original artworks sit at the ends of the id range, with themed ids 1 to 14
        /// between them.
        /// </summary>
        internal const int SmartNative = 0, CompetitiveNative = 15, ExtremeNative = 16;
        internal static bool Valid(int id) { return id >= 0 && id < Count; }
        internal static string Key(int id)
        {
            // An invalid id maps to the Smart native key, so the array is never indexed out of
            // range.
            return Keys[Valid(id) ? id : SmartNative];
        }
        internal static int Parse(string key)
        {
            int found = Array.IndexOf(Keys, key);
            return found < 0 ? SmartNative : found;
        }
        internal static int DefaultFor(PerformancePreset mode)
        {
            return mode == PerformancePreset.Competitive ? CompetitiveNative : SmartNative;
        }
        /// <summary>
        /// Unlike Parse, which always falls back to Smart, an unknown key here gets the preset's
        /// own default; for example, an unknown key under Competitive resolves to 15.
        /// </summary>
        internal static int Resolve(string key, PerformancePreset mode)
        {
            int found = Array.IndexOf(Keys, key);
            return found < 0 ? DefaultFor(mode) : found;
        }
        internal static bool IsNative(int id)
        {
            return id == SmartNative || id == CompetitiveNative || id == ExtremeNative;
        }
        /// <summary>
        /// Reorders ids for display so the three natives come first: indexes 0, 1 and 2 give ids 0,
        /// 15 and 16, index 3 gives id 1, and index 16 gives id 14.
        /// </summary>
        internal static int DisplayId(int index)
        {
            switch (index)
            {
                case 0:  return SmartNative;
                case 1:  return CompetitiveNative;
                case 2:  return ExtremeNative;
                default: return index - 2;
            }
        }
        internal static string Name(int id)
        {
            id = Valid(id) ? id : SmartNative;
            // Both language strings are passed to PerformancePolicy.Text, which chooses between
            // them.
            return PerformancePolicy.Text(Chinese[id], English[id]);
        }
        internal static string Description(int id)
        {
            id = Valid(id) ? id : SmartNative;
            return PerformancePolicy.Text(DescriptionsZh[id], DescriptionsEn[id]);
        }
        internal static string ChineseChoices { get { return string.Join("/", Chinese); } }
        /// <summary>
        /// Keys, Chinese, English and both description arrays are parallel, with position equal to
        /// id, so each must hold Count entries in the same order; Keys holds the strings that get
        /// persisted.
        /// </summary>
        static readonly string[] Keys = new string[] {
            "default-smart",
            "prism","turbine","rift","pyro","voxel","gravity","thunder","mechanical",
            "data","resonance","event-horizon","supernova","megastructure","hourglass",
            "default-competitive", "default-extreme"
        };
        static readonly string[] Chinese = new string[] {
            "原生智能",
            "日冕之蚀","磁暴之心","折跃星门","不死焰羽","深海之灵","量子双星","星海游鲸",
            "星舰引擎","奇点之花","光子魔方","黑洞星空","超新星爆发","浑天星仪","时之沙漏",
            "原生竞技",
            "原生极限"
        };
        static readonly string[] English = new string[] {
            "Original Smart",
            "Solar Eclipse","Plasma Heart","Warp Gate","Firebird","Abyssal Jellyfish","Quantum Binary","Astral Whale",
            "Starship Engine","Singularity Bloom","Photon Cube","Event Horizon","Supernova","Celestial Orrery","Chronoglass",
            "Original Esports",
            "Original Extreme"
        };
        static readonly string[] DescriptionsZh = new string[] {
            "原智能默认动效 · 两种模式均可选择",
            "月轮掠影 · 日冕流动","等离子张弛 · 磁弧游走","多层透视门廊 · 光流跃迁","羽翼舒展 · 流焰长尾","透明伞盖呼吸 · 触须漂游","双星绕行 · 量子星流","鲸尾摆动 · 星海漫游",
            "双翼引擎 · 脉冲喷流","层叠花瓣开合 · 星核绽放","立方体自转 · 光子沿边穿行","引力弯曲 · 吞噬星流","星核呼吸 · 扩散冲击波","立体星轨交错 · 卫星公转","玻璃舱轻摆 · 星砂流转",
            "原竞技默认动效 · 两种模式均可选择",
            "原极限模式动效 · 晶核与三重环轨"
        };
        static readonly string[] DescriptionsEn = new string[] {
            "Original Smart artwork / available in either mode",
            "Drifting lunar silhouette / flowing corona","Breathing plasma / wandering magnetic arcs","Layered perspective gates / traveling light","Sweeping wings / flowing flame tails","Breathing translucent bell / drifting tentacles","Orbiting binary stars / quantum streams","Sweeping flukes / drifting through starlight",
            "Twin engine wings / pulsing exhaust","Layered petals / blooming stellar core","Rotating cube / traveling edge photons","Bent starlight / falling star streams","Breathing stellar core / expanding shock waves","Crossing spatial orbits / revolving satellites","Swaying glass chambers / flowing stardust",
            "Original Esports artwork / available in either mode",
            "Original Extreme artwork / crystal core and triple orbits"
        };
    }

    internal static class CoreMotionPreferences
    {
        internal const string KeyPrefix = "CoreMotionV1_";
        internal static string PreferenceKey(PerformancePreset mode)
        {
            // The invariant culture keeps the key the same across locales; for example, preset
            // value 1 gives CoreMotionV1_1.
            return KeyPrefix + ((int)mode).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        internal static int Get(PerformancePreset mode)
        {
            if (!PresetValue.IsValid((int)mode)) return CoreMotionCatalog.SmartNative;
            lock (gate)
            {
                // When the settings generation differs from the cached one, every preset slot is
                // reloaded at once. The fallback "default" matches no key, so a missing entry
                // resolves to that preset's default id.
                int now = Settings.MutationGeneration;
                if (generation != now)
                {
                    for (int i = 0; i < selected.Length; i++)
                        selected[i] = CoreMotionCatalog.Resolve(Settings.LoadStr(PreferenceKey((PerformancePreset)i), "default"), (PerformancePreset)i);
                    generation = now;
                }
                return selected[(int)mode];
            }
        }
        internal static bool TrySave(PerformancePreset mode, int id)
        {
            if (!PresetValue.IsValid((int)mode) || !CoreMotionCatalog.Valid(id)) return false;
            lock (gate)
            {
                if (!Settings.SaveStr(PreferenceKey(mode), CoreMotionCatalog.Key(id))) return false;
                generation = -1;             // only successful user writes invalidate
                // Reading back through Get confirms that the saved key round-trips to the same id.
                // The nested lock is allowed because Monitor locks are reentrant on the same
                // thread.
                return Get(mode) == id;
            }
        }
        static readonly object gate = new object();
        /// <summary>
        /// Holds one cached id per preset, indexed by the preset's integer value. A generation of
        /// -1 forces a reload on the first Get unless MutationGeneration is itself -1.
        /// </summary>
        static readonly int[] selected = new int[2];
        static int generation = -1;
    }
}
