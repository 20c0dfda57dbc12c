namespace PaviseApp {
    /// <summary>What Inspect found for one action. Mutable: Apply may downgrade it.</summary>
    internal sealed class PrivacyPlan {
        internal PrivacyTarget[] Targets = new PrivacyTarget[0];
        internal string UnavailableReason = "";
        internal string Note = "";
        internal bool Supported, Managed, Limited;
    }
}
