using System;
using System.Diagnostics;
using System.IO;

namespace PaviseApp {
    /// <summary>
    /// Finds the WeGame client folder (the one holding wegame.exe) that serves a WeGame game.
    /// </summary>
    internal static class LolInstallDiscovery {
        internal static bool IsValidWeGameRoot(string root) {
            string value = WhitelistRule.NormalizeImagePath(root);
            try { return value.Length > 3 && FamilyBoundary.SafeFamilyDir(value) && File.Exists(value + @"\wegame.exe"); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Order: the given hint; the profile root and its parents; a "WeGame" folder beside the
        /// WeGameApps library folder; with probeRunning, the folder of a running wegame.exe.
        /// "" when none is valid.
        /// </summary>
        internal static string FindWeGameRoot(string hint, string profileRoot, bool probeRunning) {
            if (IsValidWeGameRoot(hint)) return WhitelistRule.NormalizeImagePath(hint);
            string current = WhitelistRule.NormalizeImagePath(profileRoot);
            while (current.Length > 3) {
                if (IsValidWeGameRoot(current)) return current;
                int slash = current.LastIndexOf('\\');
                if (slash < 2) break;
                string parent = slash == 2 ? current.Substring(0, 3) : current.Substring(0, slash);
                string name = current.Substring(slash + 1);
                if (name.Equals("WeGameApps", StringComparison.OrdinalIgnoreCase) && IsValidWeGameRoot(parent.TrimEnd('\\') + @"\WeGame"))
                    return parent.TrimEnd('\\') + @"\WeGame";
                current = parent;
            }
            if (!probeRunning) return "";
            Process[] running;
            try { running = Process.GetProcessesByName("wegame"); } catch (Exception) { return ""; }
            try {
                foreach (Process process in running) {
                    try {
                        string image = WhitelistRule.NormalizeImagePath(process.MainModule.FileName);
                        int slash = image.LastIndexOf('\\');
                        if (slash > 2 && IsValidWeGameRoot(image.Substring(0, slash))) return image.Substring(0, slash);
                    } catch (Exception) { }
                }
            } finally { foreach (Process process in running) process.Dispose(); }
            return "";
        }
    }
}
