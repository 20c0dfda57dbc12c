/*
 * Plain holder of one resource reading: nullable CPU and GPU percentages, memory byte counts, and
 * GPU usage text.
 */
namespace PaviseApp
{
    internal sealed class OverviewResourceSnapshot
    {
        internal double? CpuPercent;
        internal double? GpuPercent;
        internal ulong TotalMemoryBytes;
        internal ulong UsedMemoryBytes;
        internal string GpuUsageDescription;
        internal string GpuUsageStatus;
    }
}
