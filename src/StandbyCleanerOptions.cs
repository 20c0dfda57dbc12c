namespace PaviseApp {
    /// <summary>Saved standby-cleaner thresholds (GmStandbyCleanerOptionsV1).</summary>
    internal sealed class StandbyCleanerOptions {
        internal int ListMegabytes, FreeMegabytes, PollingMilliseconds;
    }
}
