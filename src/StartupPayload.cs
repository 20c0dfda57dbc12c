using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PaviseApp {
    /// <summary>
    /// The managed autostart copies: %LOCALAPPDATA%\PaviseAuto\Autostart\&lt;sha256&gt;\PaviseAuto.exe,
    /// where the folder name is the SHA-256 (64 hex digits) of the copy it holds.
    /// </summary>
    internal static class StartupPayload {
        internal const string ExecutableName = "PaviseAuto.exe";

        internal static string ManagedRoot {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PaviseAuto", "Autostart"); }
        }

        /// <summary>
        /// True when path has the managed shape root\&lt;64 hex&gt;\PaviseAuto.exe. The file itself is
        /// not read.
        /// </summary>
        internal static bool IsManagedExecutable(string path, string root) {
            try {
                if (String.IsNullOrEmpty(path) || String.IsNullOrEmpty(root) || !Path.IsPathRooted(path) || !Path.IsPathRooted(root)) return false;
                string full = Path.GetFullPath(path);
                string folder = Path.GetDirectoryName(full);
                return String.Equals(Path.GetFileName(full), ExecutableName, StringComparison.OrdinalIgnoreCase)
                    && IsHash(Path.GetFileName(folder))
                    && String.Equals(Path.GetDirectoryName(folder).TrimEnd('\\', '/'), Path.GetFullPath(root).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// A managed path whose file exists, crosses no reparse point, and hashes to its folder
        /// name.
        /// </summary>
        internal static bool IsVerifiedExecutable(string path, string root) {
            try {
                if (!IsManagedExecutable(path, root)) return false;
                string full = Path.GetFullPath(path);
                NoReparse.CheckPath(full);
                if (!File.Exists(full)) return false;
                return String.Equals(Hash(full), Path.GetFileName(Path.GetDirectoryName(full)), StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// The managed copy of executable, copied there unless a verified copy is already in place;
        /// returns its path. Throws when the copy cannot be made or verified.
        /// </summary>
        internal static string Install(string executable) {
            string root = ManagedRoot, copy = Path.Combine(root, Hash(executable), ExecutableName);
            if (IsVerifiedExecutable(copy, root)) return copy;
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(executable, copy, true);
            if (!IsVerifiedExecutable(copy, root)) throw new IOException("Startup copy failed verification");
            return copy;
        }

        /// <summary>The SHA-256 of a file, 64 lowercase hex digits.</summary>
        internal static string Hash(string path) {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create()) {
                var text = new StringBuilder(64);
                foreach (byte value in sha.ComputeHash(stream)) text.Append(value.ToString("x2"));
                return text.ToString();
            }
        }

        private static bool IsHash(string text) {
            if (text == null || text.Length != 64) return false;
            foreach (char ch in text)
                if (!Uri.IsHexDigit(ch)) return false;
            return true;
        }
    }
}
