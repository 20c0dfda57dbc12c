using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace PaviseApp {
    /// <summary>
    /// Fault tolerant heap: programs the system shimmed with the FaultTolerantHeap layer after
    /// repeated crashes. Repair adds them to the FTH exclusion list and removes the layer
    /// pointer; the shim itself is left in place. FthExclusionBak keeps the original exclusion
    /// list ("absent" or "m:" items), FthCustomBak the original layer values.
    /// </summary>
    internal static class FthTweak {
        const string FthKey = @"SOFTWARE\Microsoft\FTH";
        const string LayersKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        const string Layer = "FaultTolerantHeap";
        const string ExclusionBak = "FthExclusionBak";
        const string PointerBak = "FthCustomBak";

        internal static bool RepairedByPavise { get { return Settings.LoadStr(PointerBak, "").Length > 0; } }

        static RegistryKey Open(string path, bool write) {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                return write ? root.CreateSubKey(path) : root.OpenSubKey(path);
        }

        static bool Enabled() {
            using (RegistryKey key = Open(FthKey, false)) {
                object v = key == null ? null : key.GetValue("Enabled", null);
                return !(v is int) || (int)v != 0;
            }
        }

        static bool HasLayer(string data) {
            foreach (string token in (data ?? "").Split(' '))
                if (string.Equals(token, Layer, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Program path -> layer string, for every program carrying the FTH layer.
        static Dictionary<string, string> Hits() {
            Dictionary<string, string> hits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (RegistryKey key = Open(LayersKey, false)) {
                if (key == null) return hits;
                foreach (string name in key.GetValueNames()) {
                    string data = key.GetValue(name, null) as string;
                    if (HasLayer(data)) hits[name] = data;
                }
            }
            return hits;
        }

        internal static bool NeedsRepair() {
            try { return Enabled() && Hits().Count > 0; } catch { return false; }
        }

        internal static string Describe() {
            try {
                if (RepairedByPavise) return Lang.T("fth.cleared");
                if (!Enabled()) return Lang.T("fth.off");
                List<string> names = new List<string>();
                foreach (string path in Hits().Keys) names.Add(Path.GetFileName(path));
                return names.Count == 0 ? Lang.T("fth.clean") : string.Format(Lang.T("fth.hit"), string.Join(", ", names.ToArray()));
            } catch { return Lang.T("fth.clean"); }
        }

        static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }
        static string UnB64(string s) { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }

        internal static bool Repair() {
            try {
                if (!NeedsRepair()) return true;
                if (RepairedByPavise) return false;
                Dictionary<string, string> hits = Hits();
                List<string> exclusions = new List<string>();
                using (RegistryKey key = Open(FthKey, true)) {
                    object current = key.GetValue("ExclusionList", null);
                    if (current != null && key.GetValueKind("ExclusionList") != RegistryValueKind.MultiString) {
                        Logger.Warn(Lang.T("log.fthtweak.6") + key.GetValueKind("ExclusionList"));
                        return false;
                    }
                    string backup = current == null ? "absent" : PrivacyNativeBackend.PackRegistry(current, RegistryValueKind.MultiString);
                    if (current != null) exclusions.AddRange((string[])current);
                    List<string> added = new List<string>();
                    foreach (string path in hits.Keys) {
                        string file = Path.GetFileName(path);
                        if (!exclusions.Exists(delegate(string e) { return string.Equals(e, file, StringComparison.OrdinalIgnoreCase); })) { exclusions.Add(file); added.Add(file); }
                    }
                    List<string> pointers = new List<string>();
                    foreach (KeyValuePair<string, string> hit in hits) pointers.Add(B64(hit.Key) + "|" + B64(hit.Value));
                    if (!Settings.SaveStrDurable(ExclusionBak, backup) || !Settings.SaveStrDurable(PointerBak, string.Join(",", pointers.ToArray()))) {
                        Logger.Warn(Lang.T("log.fthtweak.1")); return false;
                    }
                    try { key.SetValue("ExclusionList", exclusions.ToArray(), RegistryValueKind.MultiString); }
                    catch { Logger.Warn(Lang.T("log.fthtweak.1")); Settings.SaveStr(PointerBak, ""); Settings.SaveStr(ExclusionBak, ""); return false; }
                    int removed = 0;
                    using (RegistryKey layers = Open(LayersKey, true)) {
                        foreach (KeyValuePair<string, string> hit in hits) {
                            try {
                                List<string> rest = new List<string>();
                                foreach (string token in hit.Value.Split(' '))
                                    if (token.Length > 0 && !string.Equals(token, Layer, StringComparison.OrdinalIgnoreCase)) rest.Add(token);
                                // A layer string of only the compatibility marker "~" carries nothing else.
                                if (rest.Count == 0 || (rest.Count == 1 && rest[0] == "~")) layers.DeleteValue(hit.Key, false);
                                else layers.SetValue(hit.Key, string.Join(" ", rest.ToArray()), RegistryValueKind.String);
                                removed++;
                            } catch { Logger.Warn(Lang.T("log.fthtweak.2") + hit.Key); }
                        }
                    }
                    Logger.Log(string.Format(Lang.T("log.fthtweak.3"), removed, string.Join(", ", added.ToArray())));
                    return removed == hits.Count;
                }
            } catch { Logger.Warn(Lang.T("log.fthtweak.1")); return false; }
        }

        internal static bool Restore() {
            string pointers = Settings.LoadStr(PointerBak, ""), exclusion = Settings.LoadStr(ExclusionBak, "");
            if (pointers.Length == 0 && exclusion.Length == 0) return true;
            bool ok = true;
            try {
                using (RegistryKey layers = Open(LayersKey, true))
                    foreach (string item in pointers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                        string[] p = item.Split('|');
                        try { layers.SetValue(UnB64(p[0]), UnB64(p[1]), RegistryValueKind.String); }
                        catch { ok = false; Logger.Warn(Lang.T("log.fthtweak.2") + item); }
                    }
                if (exclusion.Length > 0)
                    using (RegistryKey key = Open(FthKey, true)) {
                        if (exclusion == "absent") key.DeleteValue("ExclusionList", false);
                        else if (exclusion.StartsWith("m:", StringComparison.Ordinal)) {
                            string body = exclusion.Substring(2);
                            List<string> items = new List<string>();
                            if (body.Length > 0) foreach (string e in body.Split(',')) items.Add(PrivacyNativeBackend.UnB64(e));
                            key.SetValue("ExclusionList", items.ToArray(), RegistryValueKind.MultiString);
                        } else ok = false;
                    }
            } catch { ok = false; }
            if (ok && Settings.SaveStr(PointerBak, "") && Settings.SaveStr(ExclusionBak, "")) { Logger.Log(Lang.T("log.fthtweak.4")); return true; }
            Logger.Warn(Lang.T("log.fthtweak.5"));
            return false;
        }
    }
}
