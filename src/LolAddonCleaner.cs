using System;
using System.Collections.Generic;
using System.IO;

namespace PaviseApp {
    /// <summary>
    /// Optional add-on layers shipped inside a League install. InspectAvailability only looks:
    /// it reports whether any layer folder is present and could be removed, never deletes.
    /// </summary>
    internal static class LolAddonCleaner {
        /// <summary>Layer folders, relative to the League install root.</summary>
        private static readonly string[] Layers = { "Cross" };

        internal sealed class Inspection {
            internal bool CanDelete;
            /// <summary>Empty when the inspection itself succeeded.</summary>
            internal string Error = "";
            internal readonly List<string> Found = new List<string>();
        }

        internal static Inspection InspectAvailability(string root) {
            Inspection result = new Inspection();
            string scope = WhitelistRule.NormalizeImagePath(root);
            try {
                if (scope.Length == 0 || !Directory.Exists(scope) || !GameInstallScope.IsSafePath(scope, File.GetAttributes)) {
                    result.Error = "invalid-root";
                    return result;
                }
                foreach (string layer in Layers) {
                    string path = scope + @"\" + layer;
                    // A layer reached through a link is not ours to remove.
                    if (Directory.Exists(path) && GameInstallScope.IsSafePath(path, File.GetAttributes)) result.Found.Add(path);
                }
                result.CanDelete = result.Found.Count > 0;
            } catch (Exception ex) {
                result.Error = ex.GetType().Name + ": " + ex.Message;
                result.CanDelete = false;
            }
            return result;
        }
    }
}
