/*
 * Holds one preset entry: its key, localized titles, the values for the default and extreme
 * presets, and whether a restart is needed. Value picks the extreme value only for the Extreme
 * kind and the default value for any other kind.
 */
using System.Security.Cryptography;

namespace PaviseApp
{
    internal sealed class ConfigurationPresetEntry
    {
        internal readonly string Key;
        internal readonly string Zh;
        internal readonly string En;
        internal readonly string DefaultValue;
        internal readonly string ExtremeValue;
        internal readonly bool RestartRequired;

        internal ConfigurationPresetEntry(string key, string zh, string en, string normal, string extreme, bool restart)
        {
            Key = key;
            Zh = zh;
            En = en;
            DefaultValue = normal;
            ExtremeValue = extreme;
            RestartRequired = restart;
        }
        internal string Title
        {
            get { return PerformancePolicy.Text(Zh, En); }
        }
        internal string Value(ConfigurationPresetKind preset)
        {
            return preset == ConfigurationPresetKind.Extreme ? ExtremeValue : DefaultValue;
        }
        /// <summary>
        /// Null, "0", "off" and "default" are off; any other text, such as "legacy" or "38", counts
        /// as on.
        /// </summary>
        internal static bool IsEnabled(string value)
        {
            return value != null && value != "0" && value != "off" && value != "default";
        }
    }
}
