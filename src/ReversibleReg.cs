using System;
using System.Globalization;
using Microsoft.Win32;

namespace PaviseApp {
    /// <summary>
    /// One registry value the program changes and puts back. Before the first write its original
    /// ("=n" for a DWORD, "'text" for a string, the absent marker) is saved durably in a recovery
    /// slot; Restore writes it back while the value still reads as written here, then clears the
    /// slot. A slot left by a run that did not restore keeps the original for the next Restore.
    /// </summary>
    internal sealed class ReversibleReg {
        const string Absent = "__pavise_absent__";
        readonly RegistryKey root;
        readonly string subKey, name, slot;
        readonly object wanted;

        /// <summary>wanted is an int (DWORD) or a string (REG_SZ).</summary>
        internal ReversibleReg(RegistryKey root, string subKey, string name, object wanted, string slot) {
            this.root = root; this.subKey = subKey; this.name = name; this.wanted = wanted; this.slot = slot;
        }

        internal bool Held { get { return Settings.LoadStr(slot, "").Length > 0; } }

        internal bool Set() {
            try {
                using (RegistryKey key = root.CreateSubKey(subKey)) {
                    if (!Held) {
                        object original = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        string text = original == null ? Absent : original is int ? "=" + ((int)original).ToString(CultureInfo.InvariantCulture)
                            : key.GetValueKind(name) == RegistryValueKind.String ? "'" + original : null;
                        if (text == null) { Logger.Warn(subKey + "\\" + name + Lang.T("log.reversiblereg.1") + key.GetValueKind(name) + Lang.T("log.reversiblereg.2")); return false; }
                        if (!Settings.SaveStrDurable(slot, text)) { Logger.Warn(Lang.T("log.reversiblereg.3") + name + Lang.T("log.reversiblereg.4")); return false; }
                    }
                    key.SetValue(name, wanted, wanted is int ? RegistryValueKind.DWord : RegistryValueKind.String);
                    return Equals(key.GetValue(name, null), wanted);
                }
            } catch (Exception) {
                Logger.Warn(subKey + "\\" + name + Lang.T("log.reversiblereg.11"));
                return false;
            }
        }

        /// <summary>True when nothing is held any more (also when someone else changed the value since).</summary>
        internal bool Restore() {
            string saved = Settings.LoadStr(slot, "");
            if (saved.Length == 0) return true;
            int number;
            object original = saved.StartsWith("'", StringComparison.Ordinal) ? saved.Substring(1) : null;
            if (saved.StartsWith("=", StringComparison.Ordinal) && int.TryParse(saved.Substring(1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number)) original = number;
            else if (original == null && saved != Absent) { Logger.Warn(Lang.T("log.reversiblereg.5") + slot); return Settings.SaveStrDurable(slot, ""); }
            try {
                using (RegistryKey key = root.CreateSubKey(subKey)) {
                    object now = key.GetValue(name, null);
                    if (!Equals(now, wanted)) {
                        Logger.Info(subKey + "\\" + name + Lang.T("log.reversiblereg.8") + wanted + "\"" + Lang.T("log.reversiblereg.9"));
                        return Settings.SaveStrDurable(slot, "");
                    }
                    if (original == null) key.DeleteValue(name, false);
                    else key.SetValue(name, original, original is int ? RegistryValueKind.DWord : RegistryValueKind.String);
                    if (!Equals(key.GetValue(name, null), original)) { Logger.Warn(subKey + "\\" + name + Lang.T("log.reversiblereg.10")); return false; }
                }
            } catch (Exception) {
                Logger.Warn(subKey + "\\" + name + Lang.T("log.reversiblereg.11"));
                return false;
            }
            return Settings.SaveStrDurable(slot, "");
        }

        /// <summary>Sets every value; when one fails, those set are restored and false is returned.</summary>
        internal static bool SetAll(ReversibleReg[] values) {
            if (Array.TrueForAll(values, v => v.Set())) return true;
            RestoreAll(values);
            return false;
        }

        /// <summary>Restores every value held; true when none is left.</summary>
        internal static bool RestoreAll(ReversibleReg[] values) {
            bool done = true;
            foreach (ReversibleReg v in values) done &= v.Restore();
            return done;
        }
    }
}
