using System;
using System.IO;

namespace PaviseApp {
    /// <summary>
    /// The one reparse-point walk shared by the SPI owner store, the self-update download and the
    /// NVIDIA profile and recovery files.
    /// </summary>
    internal static class NoReparse {
        internal static void CheckPath(string path) {
            CheckPath(path, "Path crosses a reparse point");
        }

        /// <summary>
        /// Walks from the path up to the root. Any existing element that is a reparse point
        /// rejects the whole path with an IOException carrying message; missing elements are
        /// skipped.
        /// </summary>
        internal static void CheckPath(string path, string message) {
            for (string cur = path; !String.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur))
                if ((File.Exists(cur) || Directory.Exists(cur)) && (File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException(message);
        }
    }
}
