using System;
using System.Globalization;
using Microsoft.Win32;

namespace PaviseApp {
    /// <summary>
    /// Repairs NetworkThrottlingIndex when it holds a value outside 1-70 and 0xFFFFFFFF, writing
    /// the system default 10. The original is kept in PrevNetThrottle ("=n" or the absent marker).
    /// </summary>
    internal static class NetTweak {
        const string SubKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        const string ValueName = "NetworkThrottlingIndex";
        const string Slot = "PrevNetThrottle";
        const string Absent = "__pavise_absent__";
        const int Default = 10;

        internal static bool RepairedByPavise { get { return Settings.LoadStr(Slot, "").Length > 0; } }

        // 0 absent, 1 valid, 2 broken, 3 not a DWORD.
        static int Classify(out object raw) {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(SubKey)) {
                raw = key == null ? null : key.GetValue(ValueName, null);
                if (raw == null) return 0;
                if (key.GetValueKind(ValueName) != RegistryValueKind.DWord) return 3;
                uint v = unchecked((uint)(int)raw);
                return v == 0xFFFFFFFF || (v >= 1 && v <= 70) ? 1 : 2;
            }
        }

        internal static bool NeedsRepair() {
            try { object raw; return Classify(out raw) == 2; } catch { return false; }
        }

        internal static string Describe() {
            try {
                object raw;
                switch (Classify(out raw)) {
                    case 0: return Lang.T("netthrottle.absent");
                    case 3: return Lang.T("netthrottle.invalid");
                }
                uint v = unchecked((uint)(int)raw);
                if (v == 0xFFFFFFFF) return Lang.T("netthrottle.disabled");
                return string.Format(Lang.T(v <= 70 && v >= 1 ? "netthrottle.ok" : "netthrottle.broken"), v.ToString(CultureInfo.InvariantCulture));
            } catch { return Lang.T("netthrottle.invalid"); }
        }

        internal static bool Repair() {
            try {
                object raw;
                int state = Classify(out raw);
                if (state != 2) { Logger.Log(Lang.T("log.nettweak.1")); return state != 3; }
                // The original is stored before the write; an earlier record is never overwritten.
                if (!RepairedByPavise && !Settings.SaveStrDurable(Slot, "=" + ((int)raw).ToString(CultureInfo.InvariantCulture)))
                { Logger.Warn(Lang.T("log.nettweak.2")); return false; }
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = root.OpenSubKey(SubKey, true))
                    key.SetValue(ValueName, Default, RegistryValueKind.DWord);
                if (Classify(out raw) != 1 || (int)raw != Default) { Logger.Warn(Lang.T("log.nettweak.2")); return false; }
                Logger.Log(Lang.T("log.nettweak.3") + Default + Lang.T("log.nettweak.4"));
                return true;
            } catch { Logger.Warn(Lang.T("log.nettweak.2")); return false; }
        }

        internal static bool Restore() {
            try {
                string saved = Settings.LoadStr(Slot, "");
                if (saved.Length == 0) return true;
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = root.CreateSubKey(SubKey)) {
                    if (saved == Absent) key.DeleteValue(ValueName, false);
                    else key.SetValue(ValueName, int.Parse(saved.TrimStart('='), CultureInfo.InvariantCulture), RegistryValueKind.DWord);
                }
                if (!Settings.SaveStr(Slot, "")) return false;
                Logger.Log(Lang.T("log.nettweak.5"));
                return true;
            } catch { return false; }
        }
    }
}
