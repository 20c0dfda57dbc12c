using System;
using System.IO;

namespace PaviseApp
{
    /// <summary>
    /// NVIDIA driver-settings ids by feature kind, and the lock that serialises DRS sessions. At
    /// match entry it also writes the switched-on driver settings (NvMaxPerf, NvLowLat, NvShaderCache)
    /// into the game's profile, where they stay while the guard runs, so that a game restart picks
    /// them up: the originals wait under NvDrs_&lt;exe&gt; ("kind=value;…", "absent" for no override
    /// of the profile's own) with the exe listed in NvDrsList until written back.
    /// </summary>
    internal static class NvDrsTweaks
    {
        internal static readonly object SessionGate = new object();
        internal const string ListKey = "NvDrsList", RecordPrefix = "NvDrs_";
        /// <summary>Key, its setting kind, the value it writes (prefer maximum performance, pre-render 1, unlimited) and its title.</summary>
        static readonly string[][] Parts = {
            new[] { "NvMaxPerf", "pstate", "1", "set.nvmax" },
            new[] { "NvLowLat", "prerender", "1", "set.nvll" },
            new[] { "NvShaderCache", "shadercache", "4294967295", "set.nvshader" }
        };

        /// <summary>
        /// "pstate" = PREFERRED_PSTATE, "shadercache" = PS_SHADERDISKCACHE_MAX_SIZE, "prerender" =
        /// PRERENDERLIMIT (the low-latency mode setting), "vrrmode" = VRR_MODE (G-SYNC mode).
        /// </summary>
        internal static uint SettingIdOf(string kind)
        {
            switch (kind)
            {
                case "pstate": return GameNvPrelaunchPlan.PStateId;
                case "shadercache": return 0x00AC8497;
                case "prerender": return 0x007BA09E;
                case "vrrmode": return 0x1194F158;
                default: throw new ArgumentOutOfRangeException("kind");
            }
        }

        /// <summary>An original waits to be written back.</summary>
        internal static bool Pending { get { return Settings.LoadStr(ListKey, "").Length != 0; } }

        /// <summary>Match entry: each part switched on in the policy is written into the game's profile and reported.</summary>
        internal static void Apply(PolicySnapshot policy, string exe, Action<string, bool> report)
        {
            foreach (string[] part in Parts)
                if (IsOn(policy, part[0])) report(Lang.T(part[3]), Apply(part[1], exe, part[2]));
        }

        internal static bool IsOn(PolicySnapshot policy, string key) { return policy.ValueOf(key) == (key == "NvLowLat" ? "on" : "1"); }

        static bool Apply(string kind, string exe, string wanted)
        {
            string name = Path.GetFileName(exe);
            lock (SessionGate)
                try
                {
                    string record = Settings.LoadStr(RecordPrefix + name, "");
                    if (!record.Contains(kind + "="))
                    {
                        string original = PerformanceActionBackend.ReadNv(kind, exe);
                        if (original == wanted) return true;
                        string list = Settings.LoadStr(ListKey, "");
                        if (!Settings.SaveStrDurable(RecordPrefix + name, record + kind + "=" + original + ";")
                            || ("|" + list + "|").IndexOf("|" + name + "|", StringComparison.OrdinalIgnoreCase) < 0 && !Settings.SaveStrDurable(ListKey, list + (list.Length == 0 ? "" : "|") + name)) return false;
                    }
                    return PerformanceActionBackend.WriteNv(kind, exe, wanted);
                }
                catch (Exception e) { Logger.Warn("NVIDIA DRS " + kind + " | " + e.Message); return false; }
        }

        /// <summary>
        /// Writes back every recorded original whose key keep (exe, key) no longer wants on (all with
        /// no keep), reporting each by its title; what does not write back stays recorded. True when
        /// nothing is left.
        /// </summary>
        internal static bool Restore(Func<string, string, bool> keep, Action<string, bool> report)
        {
            lock (SessionGate)
            {
                string list = "", all = Settings.LoadStr(ListKey, "");
                bool changed = false;
                foreach (string name in all.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string left = "", record = Settings.LoadStr(RecordPrefix + name, "");
                    foreach (string pair in record.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string kind = pair.Substring(0, Math.Max(0, pair.IndexOf('=')));
                        string[] part = Array.Find(Parts, p => p[1] == kind);
                        if (keep != null && part != null && keep(name, part[0])) { left += pair + ";"; continue; }
                        bool restored;
                        try { restored = PerformanceActionBackend.WriteNv(kind, name, pair.Substring(kind.Length + 1)); }
                        catch (Exception e) { Logger.Warn("NVIDIA DRS " + kind + " | " + e.Message); restored = false; }
                        if (report != null && part != null) report(Lang.T(part[3]), restored);
                        if (!restored) left += pair + ";";
                    }
                    if (left == record) { list += (list.Length == 0 ? "" : "|") + name; continue; }
                    changed = true;
                    if (!Settings.SaveStrDurable(RecordPrefix + name, left) || left.Length != 0) list += (list.Length == 0 ? "" : "|") + name;
                }
                return (!changed || Settings.SaveStrDurable(ListKey, list)) && list.Length == 0;
            }
        }
    }
}
