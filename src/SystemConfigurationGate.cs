namespace PaviseApp {
    /// <summary>One lock for every job that changes system configuration, so they never interleave.</summary>
    internal static class SystemConfigurationGate {
        internal static readonly object Sync = new object();
    }
}
