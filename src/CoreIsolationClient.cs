namespace PaviseApp
{
    /// <summary>
    /// The processors this program holds isolated for a game; they are not "reserved" by others.
    /// </summary>
    internal static class CoreIsolationClient
    {
        internal static ulong ActiveMask { get { return 0; } }
    }
}
