namespace PaviseApp
{
    /// <summary>
    /// Whether the frame coordinator may also raise the memory priority of the game's frame threads
    /// under memory pressure. Off unless the setting is on.
    /// </summary>
    internal static class OvernightPerformancePolicy
    {
        internal const string Key = "OvernightPerformanceV1";
        internal static bool Enabled { get { return Settings.Load(Key, false); } }
    }
}
