namespace PaviseApp {
    /// <summary>Published state of one privacy action.</summary>
    internal sealed class PrivacyResult {
        internal string State = "", Detail = "", SelectedTarget = "", UnavailableReason = "";
        internal bool Configured, Busy, Limited, Supported, Managed, RestartRequired, HasRecovery;
    }
}
