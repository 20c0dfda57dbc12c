using System;
using System.IO;

namespace PaviseApp {
    /// <summary>
    /// The per-user data folder: Pavise.log, the game library and whitelist files, GameCovers,
    /// Maintenance and the other files AppDataReset lists. It is %LOCALAPPDATA%\PaviseAuto\Data
    /// on Windows and the same folder under the user's local data directory elsewhere.
    /// </summary>
    internal static class Paths {
        private static readonly string data = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PaviseAuto", "Data");

        /// <summary>
        /// Fixed when the type is first used. It is not created here; writers create it.
        /// </summary>
        internal static string Data { get { return data; } }

        /// <summary>
        /// True only for a fully qualified path (drive and separator, UNC, or "/" on Unix) that
        /// names the data folder fixed at startup. Relative, drive-relative and other folders
        /// give false.
        /// </summary>
        internal static bool IsAbsoluteStartupDataPath(string path) {
            if (String.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            bool qualified = Path.DirectorySeparatorChar == '/'
                ? path[0] == '/'
                : (path.Length >= 3 && Char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'))
                  || path.StartsWith(@"\\", StringComparison.Ordinal);
            if (!qualified || !Path.IsPathRooted(data)) return false;
            try {
                char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
                return String.Equals(Path.GetFullPath(path).TrimEnd(separators), Path.GetFullPath(data).TrimEnd(separators),
                    StringComparison.OrdinalIgnoreCase);
            } catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) {
                return false;
            }
        }
    }
}
