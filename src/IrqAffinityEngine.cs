using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

namespace PaviseApp {
    /// <summary>
    /// Writes a per-device interrupt affinity policy (DevicePolicy 4 = IrqPolicySpecifiedProcessors
    /// with an AssignmentSetOverride mask) and keeps the originals under settingsPrefix+device,
    /// together with the boot identity of the write, so a reboot can be told apart from "pending".
    /// enabledKey lists the owned devices, one per line. A partial failure rolls the call back.
    /// </summary>
    internal sealed class IrqAffinityEngine {
        const int SpecifiedProcessors = 4;
        readonly string enabledKey, prefix, logPrefix;
        readonly object gate = new object();
        IrqWriteResult last = new IrqWriteResult();

        internal IrqAffinityEngine(string enabledKey, string settingsPrefix, string logPrefix) {
            this.enabledKey = enabledKey; prefix = settingsPrefix; this.logPrefix = logPrefix ?? "";
        }

        internal IrqWriteResult LastResult { get { lock (gate) return last; } }

        /// <summary>An unreadable list counts as residue.</summary>
        internal bool HasResidue {
            get { lock (gate) { List<string> owned; return !Owned(out owned) || owned.Count > 0; } }
        }

        string Key(string deviceId) { return prefix + (deviceId ?? "").ToUpperInvariant().Replace('\\', '#'); }

        bool Owned(out List<string> owned) {
            owned = new List<string>();
            string raw;
            if (!Settings.TryLoadStr(enabledKey, out raw)) return false;
            foreach (string line in (raw ?? "").Split('\n')) if (line.Trim().Length > 0) owned.Add(line.Trim());
            return true;
        }

        bool SaveOwned(List<string> owned) { return Settings.SaveStrDurable(enabledKey, string.Join("\n", owned.ToArray())); }

        internal IrqRebootState GetRebootState(string deviceId) {
            string[] record = Record(deviceId);
            return record == null ? IrqRebootState.Unknown : BootSessionIdentity.Compare(record[3], BootSessionIdentity.Read());
        }

        // "1|policy|override|boot" or null.
        string[] Record(string deviceId) {
            string raw = Settings.LoadStr(Key(deviceId), "");
            string[] p = raw.Split('|');
            return p.Length == 4 && p[0] == "1" ? p : null;
        }

        static RegistryKey Policy(string deviceId, bool write) {
            string path = IrqDeviceInventory.EnumRoot + deviceId + IrqDeviceInventory.AffinityPath;
            return write ? Registry.LocalMachine.CreateSubKey(path) : Registry.LocalMachine.OpenSubKey(path);
        }

        static string Read(RegistryKey key, string name) {
            object v = key == null ? null : key.GetValue(name, null);
            return v == null ? "absent" : PrivacyNativeBackend.PackRegistry(v, key.GetValueKind(name));
        }

        static void Put(RegistryKey key, string name, string packed) {
            if (packed == "absent") { key.DeleteValue(name, false); return; }
            string body = packed.Substring(2);
            switch (packed[0]) {
                case 'd': key.SetValue(name, int.Parse(body, CultureInfo.InvariantCulture), RegistryValueKind.DWord); break;
                case 'q': key.SetValue(name, long.Parse(body, CultureInfo.InvariantCulture), RegistryValueKind.QWord); break;
                case 'b': key.SetValue(name, Convert.FromBase64String(body), RegistryValueKind.Binary); break;
                default: throw new FormatException("Unsupported affinity record");
            }
        }

        internal bool Enable(List<string> deviceIds, ulong mask) {
            lock (gate) {
                IrqWriteResult r = last = new IrqWriteResult();
                if (mask == 0 || CpuTopology.MultiGroup) { r.Failed = deviceIds == null ? 0 : deviceIds.Count; r.Failure = Lang.T("irq.exact.unsupported"); return false; }
                List<string> owned;
                if (deviceIds == null || !Owned(out owned)) { r.Failure = Lang.T("irq.write.journalfailed"); return false; }
                string boot = BootSessionIdentity.Read() ?? "";
                byte[] bytes = BitConverter.GetBytes(mask);
                string wanted = "b:" + Convert.ToBase64String(bytes);
                List<string> written = new List<string>();
                foreach (string id in deviceIds) {
                    r.Attempted++;
                    try {
                        string policy, over;
                        using (RegistryKey key = Policy(id, false)) { policy = Read(key, "DevicePolicy"); over = Read(key, "AssignmentSetOverride"); }
                        if (policy == "d:" + SpecifiedProcessors && over == wanted) { r.Unchanged++; continue; }
                        // The first original is kept: a re-placement never records its own values.
                        string[] old = Record(id);
                        string record = "1|" + (old != null ? old[1] : policy) + "|" + (old != null ? old[2] : over) + "|" + boot;
                        if (!Settings.SaveStrDurable(Key(id), record)) { r.Failed++; r.Failure = Lang.T("irq.write.journalfailed"); break; }
                        if (!owned.Exists(delegate(string o) { return string.Equals(o, id, StringComparison.OrdinalIgnoreCase); })) owned.Add(id);
                        if (!SaveOwned(owned)) { r.Failed++; r.Failure = Lang.T("irq.write.journalfailed"); break; }
                        using (RegistryKey key = Policy(id, true)) {
                            key.SetValue("DevicePolicy", SpecifiedProcessors, RegistryValueKind.DWord);
                            key.SetValue("AssignmentSetOverride", bytes, RegistryValueKind.Binary);
                        }
                        written.Add(id);
                        using (RegistryKey key = Policy(id, false))
                            if (Read(key, "DevicePolicy") != "d:" + SpecifiedProcessors || Read(key, "AssignmentSetOverride") != wanted) { r.Failed++; break; }
                        r.Succeeded++;
                    } catch (Exception ex) { r.Failed++; r.Failure = ex.GetType().Name; break; }
                }
                if (r.Failed == 0) return true;
                // A partial placement is worse than none: undo every device this call touched.
                foreach (string id in written) {
                    if (RestoreDevice(id, owned)) r.RolledBack++; else r.RollbackFailed++;
                }
                if (r.Succeeded >= r.RolledBack) r.Succeeded -= r.RolledBack;
                Logger.Warn(logPrefix + r.Describe());
                return false;
            }
        }

        bool RestoreDevice(string id, List<string> owned) {
            string[] record = Record(id);
            try {
                if (record != null)
                    using (RegistryKey key = Policy(id, true)) { Put(key, "DevicePolicy", record[1]); Put(key, "AssignmentSetOverride", record[2]); }
                if (!Settings.SaveStrDurable(Key(id), "")) return false;
                owned.RemoveAll(delegate(string o) { return string.Equals(o, id, StringComparison.OrdinalIgnoreCase); });
                return SaveOwned(owned);
            } catch (Exception ex) { Logger.Warn(logPrefix + ex.GetType().Name + " " + id); return false; }
        }

        internal bool RestoreOnly(List<string> deviceIds) {
            lock (gate) {
                List<string> owned;
                if (deviceIds == null || !Owned(out owned)) return false;
                bool ok = true;
                foreach (string id in deviceIds) ok &= RestoreDevice(id, owned);
                return ok;
            }
        }

        /// <summary>Restores the given devices, or every owned device when null.</summary>
        internal bool Disable(List<string> deviceIds) {
            lock (gate) {
                List<string> owned;
                if (!Owned(out owned)) return false;
                bool ok = true;
                foreach (string id in new List<string>(deviceIds ?? owned)) ok &= RestoreDevice(id, owned);
                return ok;
            }
        }
    }
}
