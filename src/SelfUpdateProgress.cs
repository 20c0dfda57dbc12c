namespace PaviseApp
{
    /// <summary>
    /// Download progress: Stage is "Downloading" or "Verifying"; Total is the manifest size.
    /// </summary>
    internal sealed class SelfUpdateProgress
    {
        internal string Stage;
        internal long Received;
        internal long Total;
    }
}
