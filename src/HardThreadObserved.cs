namespace PaviseApp
{
    /// <summary>
    /// One native read of a thread's group affinity, CPU Sets and priority.
    /// </summary>
    internal sealed class HardThreadObserved
    {
        internal HardThreadRead Read;
        internal string Detail;
        internal ushort Group;
        internal ulong Mask;
        internal bool CpuSetsEmpty;
        internal int ThreadPriorityLevel;
        internal bool ThreadPriorityKnown;
    }
}
