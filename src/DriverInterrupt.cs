namespace PaviseApp {
    /// <summary>DPC figures of one driver image over a capture.</summary>
    internal sealed class DriverInterrupt {
        internal string Driver = "";
        internal ulong CpuMask;
        // A CPU above bit 63 was seen, so CpuMask is incomplete.
        internal bool CpuMaskTruncated;
        internal long Dpc;
        // Counts per InterruptAttribution.BucketUpperUs edge.
        internal long[] DpcBuckets = new long[InterruptAttribution.BucketUpperUs.Length];
        internal double DpcMaxUs;
        internal long DpcOver1Ms;
    }
}
