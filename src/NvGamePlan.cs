/*
 * Describes one game's GeForce settings, reports whether any of them is active, and packs five of
 * them into a bit key; automatic plans are built through the factory, which normalises their
 * inputs.
 */
namespace PaviseApp
{
    // A plan of Nvidia GeForce settings to apply for one particular game.
    sealed class NvGamePlan
    {
        public bool MaxPerf;
        public bool Automatic;
        public string LowLatMode;    // "off" / "on"
        public bool SmoothMotion;
        public bool ShaderCacheMax;
        public bool Rebar;
        public string DlssMode;      // "off" when unused
        public bool WindowedVrr;

        /// <summary>
        /// Bits are MaxPerf 1, ShaderCacheMax 2, low latency "on" 4, WindowedVrr 8, Rebar 16, so
        /// MaxPerf plus Rebar gives 17; SmoothMotion, DlssMode and Automatic do not affect the key.
        /// </summary>
        internal int AutomaticKey
        {
            get
            {
                return (MaxPerf ? 1 : 0)
                    | (ShaderCacheMax ? 2 : 0)
                    | (LowLatMode == "on" ? 4 : 0)
                    | (WindowedVrr ? 8 : 0)
                    | (Rebar ? 16 : 0);
            }
        }

        public bool Empty
        {
            // A null LowLatMode or DlssMode counts as "off", and Automatic is ignored.
            get { return !MaxPerf && !Rebar && !WindowedVrr && !SmoothMotion && !ShaderCacheMax && (LowLatMode ?? "off") == "off" && (DlssMode ?? "off") == "off"; }
        }

        internal static NvGamePlan ForAutomatic(bool maxPerf, bool shaderCache, bool onAc, string lowLatency = "off", bool windowedVrr = false, bool rebar = false)
        {
            return new NvGamePlan
            {
                Automatic = true,
                MaxPerf = maxPerf && onAc,
                ShaderCacheMax = shaderCache,
                LowLatMode = lowLatency == "on" ? "on" : "off",
                DlssMode = "off",
                WindowedVrr = windowedVrr,
                Rebar = rebar
            };
        }
    }
}
