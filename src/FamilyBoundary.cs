using System;

namespace PaviseApp {
    /// <summary>
    /// Where a process family may be drawn: which folders can stand for one application, whether
    /// a path lies below a root, and which processes a built-in catalog already protects.
    /// </summary>
    internal static class FamilyBoundary {
        /// <summary>
        /// True only for a path strictly below root (the root itself is not "under"); both are
        /// normalized first and compared without case.
        /// </summary>
        internal static bool UnderRoot(string path, string root) {
            string p = WhitelistRule.NormalizeImagePath(path), r = WhitelistRule.NormalizeImagePath(root);
            if (p.Length == 0 || r.Length == 0) return false;
            if (!r.EndsWith(@"\", StringComparison.Ordinal)) r += @"\";
            return p.Length > r.Length && p.StartsWith(r, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A folder that can define an application family (not a system or shared root).</summary>
        internal static bool SafeFamilyDir(string dir) {
            string d = WhitelistRule.NormalizeImagePath(dir);
            return d.Length != 0 && !WhitelistRule.IsUnsafeFamilyAnchor(d.TrimEnd('\\') + @"\x.exe");
        }

        /// <summary>
        /// A live process (pid above 4 with a known creation time) that one of the built-in
        /// catalogs protects: anti-cheat, enabled platform runtimes, overlay hosts, hardware
        /// control, streaming tools and voice chat.
        /// </summary>
        internal static bool CatalogProtected(int pid, long creation, string name, string path) {
            if (pid <= 4 || creation <= 0 || string.IsNullOrEmpty(name)) return false;
            return AntiCheatCatalog.IsAntiCheatProcess(name, path)
                || PlatformRuntimePolicy.Protects(name)
                || OverlayHostCatalog.ShouldProtectProcess(name, path, true)
                || HardwareControlCatalog.IsHardwareControlProcess(name)
                || StreamingToolCatalog.IsStreamingToolProcess(name, path)
                || VoiceChatCatalog.IsVoiceChatProcess(name, path);
        }
    }
}
