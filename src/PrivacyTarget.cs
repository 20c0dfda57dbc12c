namespace PaviseApp {
    /// <summary>One scoped target ("ctx|machine|user|reg|...") and the value the action wants.</summary>
    internal sealed class PrivacyTarget {
        internal string Key = "";
        internal string Wanted = "";
        internal bool RestartRequired;
    }
}
