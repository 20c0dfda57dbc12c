namespace PaviseApp {
    /// <summary>
    /// Language indexes as stored in Lang.Cur and used to pick an element of a Lang table entry.
    /// </summary>
    internal static class LangId {
        internal const int Zh = 0;
        internal const int Ja = 2;
    }
}
