/*
 * Pins a game executable by hashing it while holding an open read handle, and reports whether that
 * executable is running in a given session. GameNvTargetImage.Open checks the path and the target
 * policy, limits the size, hashes the file and rewinds the stream. Because the handle uses
 * FileShare.Read, other handles cannot open the file for writing until Dispose.
 * GameNvTargetProcesses.Phase finds processes by name and then confirms each one by its full image
 * path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace PaviseApp {
    internal sealed class GameNvTargetImage : IDisposable {
        private FileStream original;
        internal readonly string Executable, Hash;
        private GameNvTargetImage(string path, FileStream source, string hash) { Executable = path; original = source; Hash = hash; }
        internal static GameNvTargetImage Open(string executable, string expectedHash = null) {
            if (!Path.IsPathRooted(executable) || !string.Equals(Path.GetExtension(executable), ".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Exact game image required");
            string path = Path.GetFullPath(executable);
            NoReparse.CheckPath(path);
            if (!GamePerformanceTargetPolicy.AllowsGameTarget(path)) throw new GameNvPreparationPending(GameNvPending.Target);
            FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try {
                if (source.Length < 2 || source.Length > 2L * 1024 * 1024 * 1024) throw new InvalidDataException("Game image outside its hash budget");
                string hash;
                using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "").ToLowerInvariant();
                source.Position = 0;
                // A hash mismatch is reported as a pending target state, not as a data error.
                if (expectedHash != null && expectedHash != hash) throw new GameNvPreparationPending(GameNvPending.Target);
                return new GameNvTargetImage(path, source, hash);
            } catch { source.Dispose(); throw; }
        }
        /// <summary>
        /// Throws once Dispose has run; otherwise re-runs NoReparse.CheckPath on the stored path.
        /// </summary>
        internal void RequireCurrent() {
            if (original == null || !original.CanRead) throw new ObjectDisposedException("Original game image");
            NoReparse.CheckPath(Executable);
        }
        public void Dispose() { if (original != null) { original.Dispose(); original = null; } }
    }
    internal static class GameNvTargetProcesses {
        internal static GameNvTargetPhase Phase(string path, int session) {
            // A negative session cannot be checked, so the phase is Unknown without enumerating
            // processes.
            if (session < 0) return GameNvTargetPhase.Unknown;
            Process[] candidates;
            try { candidates = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)); }
            catch { return GameNvTargetPhase.Unknown; }
            bool unknown = false, running = false;
            foreach (Process process in candidates) using (process) {
                try {
                    GameProcessSnapshot snapshot;
                    if (!GameSessionDetector.TryCaptureProcessIdentity(process.Id, session, out snapshot)) { unknown = true; continue; }
                    // Only a process whose full path equals the given path, ignoring case, counts;
                    // a same-named process elsewhere does not.
                    if (string.Equals(Path.GetFullPath(snapshot.Path), path, StringComparison.OrdinalIgnoreCase)) running = true;
                } catch { unknown = true; }
            }
            // Running takes priority: one matching process is enough. Without a match, any process
            // that could not be inspected makes the result Unknown rather than Closed.
            return running ? GameNvTargetPhase.Running : unknown ? GameNvTargetPhase.Unknown : GameNvTargetPhase.Closed;
        }
    }
}
