using System;
using System.IO;

namespace PaviseApp {
    /// <summary>
    /// Bounds for acting on a game's install: a path is safe only when it and every folder above
    /// it exist as plain entries (no junction or symbolic link could redirect the action).
    /// </summary>
    internal static class GameInstallScope {
        internal static bool IsSafePath(string path, Func<string, FileAttributes> attributes) {
            string current = WhitelistRule.NormalizeImagePath(path);
            if (current.Length == 0 || attributes == null) return false;
            try {
                while (current.Length > 3) {
                    if ((attributes(current) & FileAttributes.ReparsePoint) != 0) return false;
                    int slash = current.LastIndexOf('\\');
                    if (slash < 2) break;
                    current = slash == 2 ? current.Substring(0, 3) : current.Substring(0, slash);
                }
                return true;
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// The folder of the preferred executable when it lies within the profile root (or the
        /// root is unknown) and can define a family; "" otherwise.
        /// </summary>
        internal static string RestrictFallback(string preferredExe, string root) {
            string exe = WhitelistRule.NormalizeImagePath(preferredExe);
            if (exe.Length == 0) return "";
            string folder = exe.Substring(0, Math.Max(3, exe.LastIndexOf('\\')));
            string scope = WhitelistRule.NormalizeImagePath(root);
            if (scope.Length != 0 && !WhitelistRule.PathEquals(folder, scope) && !FamilyBoundary.UnderRoot(folder, scope)) return "";
            return FamilyBoundary.SafeFamilyDir(folder) ? folder : "";
        }
    }
}
