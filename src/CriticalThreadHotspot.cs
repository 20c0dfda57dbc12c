/*
 * Holds an immutable copy of one core-thread candidate: its thread id, creation time and window
 * count, with its mean value stored as the CPU share.
 */
namespace PaviseApp
{
    internal sealed class CriticalThreadHotspot
    {
        internal readonly int Tid;
        internal readonly int Windows;
        internal readonly long Creation;
        internal readonly double CpuShare;

        internal CriticalThreadHotspot(CoreThreadCandidate value)
        {
            Tid = value.Tid;
            Creation = value.Creation;
            Windows = value.Windows;
            CpuShare = value.Mean;
        }
    }
}
