namespace PaviseApp
{
    /// <summary>
    /// One sample of the renderer: CPU load and package watts, and the renderer's GPU load on the
    /// adapter named by its LUID (AdapterHigh/AdapterLow) and physical index.
    /// </summary>
    internal sealed class LaboratoryPowerSample
    {
        internal bool IdentityValid;
        internal bool GpuSamplingFailed;
        internal string GpuSamplingFailure = "";
        internal bool AdapterKnown, Ambiguous;
        internal int AdapterHigh;
        internal uint AdapterLow, AdapterPhysical;
        internal double CpuPercent, GpuPercent, CpuWatts;
    }
}
