using System.Threading;

namespace PaviseApp
{
    /// <summary>
    /// The processors this program holds isolated for a game; they are not "reserved" by others.
    /// </summary>
    internal static class CoreIsolationClient
    {
        static long active;
        internal static ulong ActiveMask { get { return (ulong)Interlocked.Read(ref active); } }
    }
}
