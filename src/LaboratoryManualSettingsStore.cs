namespace PaviseApp
{
    /// <summary>
    /// One receipt in Settings. An empty value means no receipt; a write counts only when it
    /// reads back equal.
    /// </summary>
    internal sealed class LaboratoryManualSettingsStore : ILaboratoryManualStore
    {
        readonly string key;
        internal LaboratoryManualSettingsStore(string settingsKey) { key = settingsKey; }
        public bool Read(out string value)
        {
            if (!Settings.TryLoadStr(key, out value)) return false;
            if (value == null) value = "";
            return true;
        }
        public bool Write(string value)
        {
            value = value ?? "";
            string back;
            return Settings.SaveStrDurable(key, value) && Read(out back) && back == value;
        }
    }
}
