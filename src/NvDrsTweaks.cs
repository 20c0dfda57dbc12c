using System;

namespace PaviseApp
{
    /// <summary>
    /// NVIDIA driver-settings ids by feature kind, and the lock that serialises DRS sessions.
    /// </summary>
    internal static class NvDrsTweaks
    {
        internal static readonly object SessionGate = new object();

        /// <summary>
        /// "pstate" = PREFERRED_PSTATE, "shadercache" = PS_SHADERDISKCACHE_MAX_SIZE, "prerender" =
        /// PRERENDERLIMIT (the low-latency mode setting).
        /// </summary>
        internal static uint SettingIdOf(string kind)
        {
            switch (kind)
            {
                case "pstate": return 0x1057EB71;
                case "shadercache": return 0x00AC8497;
                case "prerender": return 0x007BA09E;
                default: throw new ArgumentOutOfRangeException("kind");
            }
        }
    }
}
