using System;
using System.Diagnostics;
using System.Threading;

namespace PaviseApp
{
    /// <summary>
    /// AMD Smart Access Memory over every AMD GPU that supports it. The driver applies a change
    /// asynchronously, so SamSet waits up to 15 s for the state to read back.
    /// </summary>
    internal static class AdlxTweaks
    {
        /// <summary>False when the state cannot be read. Enabled only when every supporting GPU has it on.</summary>
        internal static bool SamGet(out bool supported, out bool enabled)
        {
            supported = false; enabled = false;
            IntPtr[] gpus = AdlxApi.GetGpus();
            if (gpus == null) return false;
            try
            {
                bool all = true;
                foreach (IntPtr gpu in gpus)
                {
                    bool s, e;
                    if (!AdlxApi.SamRead(gpu, out s, out e)) continue;
                    if (!s) continue;
                    supported = true; all &= e;
                }
                enabled = supported && all;
                return true;
            }
            finally { AdlxApi.ReleaseAll(gpus); }
        }

        internal static bool SamSet(bool enable)
        {
            IntPtr[] gpus = AdlxApi.GetGpus();
            if (gpus == null) return false;
            try
            {
                bool any = false;
                foreach (IntPtr gpu in gpus)
                {
                    bool s, e;
                    if (!AdlxApi.SamRead(gpu, out s, out e) || !s) continue;
                    any = true;
                    if (e != enable && !AdlxApi.SamWrite(gpu, enable)) return false;
                }
                if (!any) return false;
            }
            finally { AdlxApi.ReleaseAll(gpus); }
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                bool supported, enabled;
                if (SamGet(out supported, out enabled) && supported && enabled == enable) return true;
                if (clock.ElapsedMilliseconds >= 15000) return false;
                Thread.Sleep(250);
            }
        }
    }
}
