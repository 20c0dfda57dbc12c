namespace PaviseApp {
/// <summary>Hardware facts shown on the overview; 0 and null mean unknown.</summary>
internal sealed class OverviewHardwareInfo {
    internal string CpuName, GpuName, MemoryType;
    internal int PhysicalCores, LogicalProcessors, MemorySpeedMts, DisplayWidth, DisplayHeight, DisplayRefreshRate;
    internal ulong InstalledMemoryBytes, GpuMemoryBytes;
}
}
