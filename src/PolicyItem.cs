namespace PaviseApp {
    /// <summary>
    /// One policy preference: its Settings key, the Lang key of its title, the value used when
    /// nothing valid is stored, and for Choice items the accepted values. Toggles store "1"/"0".
    /// </summary>
    internal sealed class PolicyItem {
        internal readonly string Key, LangKey, Fallback;
        internal readonly PolicyValueKind Kind;
        internal readonly string[] Choices;
        internal readonly bool PerGame;

        internal PolicyItem(string key, string langKey, string fallback, PolicyValueKind kind, string[] choices, bool perGame) {
            Key = key; LangKey = langKey; Fallback = fallback; Kind = kind; PerGame = perGame;
            Choices = choices ?? (kind == PolicyValueKind.Toggle ? new[] { "0", "1" } : new string[0]);
        }

        internal bool Accepts(string value) { return value != null && System.Array.IndexOf(Choices, value) >= 0; }
    }
}
