namespace PaviseApp
{
    /// <summary>
    /// One native read of the target process scope; PhysicalCores is filled only by ReadMachine
    /// (one mask per physical core).
    /// </summary>
    internal sealed class HardThreadMachine
    {
        internal HardThreadRead Read;
        internal string Detail;
        internal ushort GroupCount;
        internal ushort Group;
        internal ulong ProcessMask;
        internal bool CpuSetsEmpty;
        internal uint ProcessPriorityClass;
        internal bool ProcessPriorityClassKnown;
        internal ulong[] PhysicalCores;
    }
}
