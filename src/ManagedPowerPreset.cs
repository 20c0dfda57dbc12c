namespace PaviseApp {
    /// <summary>A named set of AC/DC plan setting values matched to a CPU.</summary>
    internal sealed class ManagedPowerPreset {
        internal readonly string Id;
        internal readonly ManagedPowerPresetValue[] Values;
        internal ManagedPowerPreset(string id, ManagedPowerPresetValue[] values) {
            Id = id ?? ""; Values = values ?? new ManagedPowerPresetValue[0];
        }
    }
}
