using System;
using System.Globalization;

namespace PaviseApp {
    /// <summary>
    /// Win32PrioritySeparation with the undocumented foreground-separation bits 3 is repaired to
    /// the system default 2. The original goes to QuantumRecovery's legacy repair slot, so every
    /// restore path (RestoreAll, reset) unwinds it in order with the profile records.
    /// </summary>
    internal static class QuantumTweak {
        const int Default = 2;

        internal static bool RepairedByPavise {
            get { try { return Settings.Load(QuantumRecovery.RepairedFlag, false) && Settings.LoadStr(QuantumRecovery.RepairSlot, "").Length > 0; } catch { return false; } }
        }

        static string Current() { return QuantumRecovery.Normalize(PerformanceActionBackend.Read("EnvQuantumProfileV1", QuantumRecovery.Target)); }

        internal static bool NeedsRepair() {
            try {
                string current = Current();
                return current != null && current != "absent"
                    && QuantumDecoder.Decode(int.Parse(current.Substring(2), CultureInfo.InvariantCulture)).RawPrioSep > 2;
            } catch { return false; }
        }

        /// <summary>The health scan's own note on the value (QuantumAudit), which the checkup row shows.</summary>
        internal static string Describe() { return QuantumAudit.Inspect().Note; }

        internal static bool Repair() {
            try {
                if (!NeedsRepair()) return true;
                string current = Current();
                // An existing legacy record keeps the oldest original; a second repair adds nothing.
                if (Settings.LoadStr(QuantumRecovery.RepairSlot, "").Length > 0) return false;
                string wanted = "d:" + Default.ToString(CultureInfo.InvariantCulture);
                if (!Settings.SaveStrDurable(QuantumRecovery.RepairSlot, "=" + current.Substring(2) + "\u001F=" + Default.ToString(CultureInfo.InvariantCulture))) return false;
                Settings.Save(QuantumRecovery.RepairedFlag, true);
                return PerformanceActionBackend.Write("EnvQuantumProfileV1", QuantumRecovery.Target, wanted) && Current() == wanted;
            } catch { return false; }
        }

        internal static bool Restore() {
            bool ok = QuantumRecovery.RestoreAll();
            if (ok) Logger.Log(Lang.T("log.quantumtweak.7"));
            return ok;
        }
    }
}
