using System;

namespace PaviseApp
{
    /// <summary>
    /// NvVrrWindowed: for the match, the G-SYNC mode of the driver's global profile goes from full
    /// screen only (1, or no override: the driver's default) to full screen and windowed (2). The
    /// original ("1" or "absent") waits in the recovery record NvVrrModeSnap until written back.
    /// </summary>
    internal static class NvVrrTweak
    {
        internal const string RecordKey = "NvVrrModeSnap";

        /// <summary>An original waits to be written back.</summary>
        internal static bool Pending { get { return Settings.LoadStr(RecordKey, "").Length != 0; } }

        /// <summary>True applied, false failed, null nothing to add (G-SYNC off or already windowed).</summary>
        internal static bool? Apply()
        {
            lock (NvDrsTweaks.SessionGate)
            {
                // A record left from an earlier run is written back first, so its original is not lost.
                if (Pending && !Restore(true)) return false;
                string original = Read();
                if (original == null) return false;
                if (original != "1" && original != "absent") return null;
                if (!Settings.SaveStrDurable(RecordKey, original)) return false;
                if (Write("2")) { Logger.Info(Lang.T("log.nvvrr.3")); return true; }
                Logger.Warn(Lang.T("log.nvvrr.2"));
                Settings.SaveStrDurable(RecordKey, "");
                return false;
            }
        }

        /// <summary>
        /// Writes the original back unless the mode was changed meanwhile (then only the record is
        /// cleared); leftover names a record from an earlier run. True when no record is left.
        /// </summary>
        internal static bool Restore(bool leftover)
        {
            lock (NvDrsTweaks.SessionGate)
            {
                string original = Settings.LoadStr(RecordKey, "");
                if (original.Length == 0) return true;
                string current = Read();
                if (current != "2")
                {
                    if (current == null || !Settings.SaveStrDurable(RecordKey, "")) { Logger.Warn(Lang.T("log.nvvrr.4")); return false; }
                    Logger.Info(Lang.T("log.nvvrr.5"));
                    return true;
                }
                if (!Write(original) || !Settings.SaveStrDurable(RecordKey, "")) { Logger.Warn(Lang.T("log.nvvrr.4")); return false; }
                Logger.Info(Lang.T(leftover ? "log.nvvrr.7" : "log.nvvrr.6"));
                return true;
            }
        }

        static string Read()
        {
            try { return PerformanceActionBackend.ReadNv("vrrmode", null); }
            catch (Exception e) { Logger.Warn(Lang.T("log.nvvrr.1") + " " + e.Message); return null; }
        }

        static bool Write(string value)
        {
            try { return PerformanceActionBackend.WriteNv("vrrmode", null, value); }
            catch (Exception e) { Logger.Warn(Lang.T("log.nvvrr.2") + " " + e.Message); return false; }
        }
    }
}
