namespace PaviseApp;

/// <summary>
/// Bilingual copy helper. Keep user-facing pairs adjacent at call sites;
/// the first argument is the ZH/default text.
/// </summary>
internal static class DsLabels
{
    /// <summary>
    /// Language 0 returns the first (zh) text; every other value returns en.
    /// </summary>
    public static string Pick(string zh, string en) =>
        Lang.Cur == 0 ? zh : en;
}
