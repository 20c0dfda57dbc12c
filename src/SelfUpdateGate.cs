/*
 * Process-wide one-at-a-time flag: TryBegin atomically claims it and returns false when it is
 * already claimed, End releases it, and IsBusy reads it.
 */
using System.Threading;

namespace PaviseApp
{
    internal static class SelfUpdateGate
    {
        private static int busy;
        internal static bool IsBusy { get { return Volatile.Read(ref busy) != 0; } }
        internal static bool TryBegin() { return Interlocked.CompareExchange(ref busy, 1, 0) == 0; }
        internal static void End() { Interlocked.Exchange(ref busy, 0); }
    }
}
