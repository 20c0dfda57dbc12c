using System;
using Microsoft.Win32;

namespace PaviseApp
{
    /// <summary>
    /// Hardware-accelerated GPU scheduling support, asked of each display adapter with
    /// D3DKMTIsFeatureEnabled (feature HWSCH). Adapter LUIDs come from the DirectX adapter cache
    /// under HKLM\SOFTWARE\Microsoft\DirectX; a stale LUID fails to open and is skipped.
    /// </summary>
    internal static class HagsTweak
    {
        const uint FeatureHardwareScheduling = 0;
        const ushort Enabled = 1, Known = 2, DriverSupport = 4, ConfigSupport = 8;

        /// <summary>True when turning HAGS on was recorded as this program's change.</summary>
        internal static bool EnabledByPavise { get { return Settings.Load("HagsOnByPavise", false); } }

        /// <summary>
        /// False when no adapter could be asked. Otherwise supported tells whether an adapter's
        /// driver and configuration support HAGS, and prepared whether it is enabled now.
        /// </summary>
        internal static bool TryQueryState(out bool supported, out bool prepared)
        {
            supported = false; prepared = false;
            bool answered = false;
            try
            {
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\DirectX"))
                {
                    if (root == null) return false;
                    foreach (string name in root.GetSubKeyNames())
                    {
                        object raw;
                        using (RegistryKey adapter = root.OpenSubKey(name)) raw = adapter == null ? null : adapter.GetValue("AdapterLuid");
                        if (!(raw is long)) continue;
                        long luid = (long)raw;
                        HwsOpenAdapter open = new HwsOpenAdapter();
                        open.AdapterLuid.LowPart = unchecked((uint)luid);
                        open.AdapterLuid.HighPart = (int)(luid >> 32);
                        if (Native.D3DKMTOpenAdapterFromLuid(ref open) != 0 || open.Adapter == 0) continue;
                        HwsFeatureQuery query = new HwsFeatureQuery();
                        query.Adapter = open.Adapter;
                        query.FeatureId = FeatureHardwareScheduling;
                        int status = Native.D3DKMTIsFeatureEnabled(ref query);
                        HwsCloseAdapter close = new HwsCloseAdapter();
                        close.Adapter = open.Adapter;
                        Native.D3DKMTCloseAdapter(ref close);
                        ushort bits = query.Result.Bits;
                        if (status != 0 || (bits & Known) == 0) continue;
                        answered = true;
                        if ((bits & DriverSupport) != 0 && (bits & ConfigSupport) != 0)
                        {
                            supported = true;
                            prepared |= (bits & Enabled) != 0;
                        }
                    }
                }
            }
            catch { supported = false; prepared = false; return false; }
            return answered;
        }
    }
}
