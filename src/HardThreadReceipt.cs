namespace PaviseApp
{
    /// <summary>
    /// One ledger row: the thread, the mask captured before the write, the mask applied, the value
    /// the OS reported it replaced (Previous) and, for restores, the value the restore replaced.
    /// </summary>
    internal sealed class HardThreadReceipt
    {
        internal HardThreadIdentity Thread;
        internal ushort Group;
        internal ulong Captured;
        internal ulong Applied;
        internal ushort PreviousGroup;
        internal ulong Previous;
        internal bool PreviousKnown;
        internal ushort RestorePreviousGroup;
        internal ulong RestorePrevious;
        internal bool RestorePreviousKnown;
        internal HardThreadPhase Phase;
        internal string Detail;

        /// <summary>
        /// Settled rows need no restore: restored, gone, conflicting or never written.
        /// </summary>
        internal bool Terminal
        {
            get
            {
                return Phase == HardThreadPhase.Restored || Phase == HardThreadPhase.Gone ||
                    Phase == HardThreadPhase.Conflict || Phase == HardThreadPhase.NotApplied;
            }
        }

        /// <summary>
        /// The thread identity is immutable and shared.
        /// </summary>
        internal HardThreadReceipt Clone()
        {
            return (HardThreadReceipt)MemberwiseClone();
        }
    }
}
