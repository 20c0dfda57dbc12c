using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PaviseApp {
    /// <summary>
    /// Appends "yyyy-MM-dd HH:mm:ss " + LogText.Record(line) to Pavise.log in the data folder while
    /// the LogWritesEnabled setting (default on) allows it. At MaxBytes the file rolls over to
    /// Pavise.log.old. Thread-safe, and it never throws.
    /// </summary>
    internal static class Logger {
        internal const string FileName = "Pavise.log";
        private const long MaxBytes = 4L * 1024 * 1024;
        private static readonly object gate = new object();
        private static volatile bool suspended;

        internal static string FilePath { get { return Path.Combine(Paths.Data, FileName); } }

        internal static bool WritesEnabled {
            get {
                try { return !suspended && Settings.LoadCached("LogWritesEnabled", true); }
                catch { return false; }
            }
        }

        internal static void Info(string message) { Log("INFO " + message); }
        internal static void Warn(string message) { Log("WARN " + message); }
        internal static void Error(string message) { Log("FAIL " + message); }

        /// <summary>
        /// The line may already start with its level (INFO/WARN/FAIL/PASS or 信息/警告/失败/成功);
        /// a line without one is stored as it is. Line breaks become spaces so one call stays one
        /// record.
        /// </summary>
        internal static void Log(string line) {
            if (!WritesEnabled) return;
            try {
                string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " "
                    + LogText.Record((line ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ')) + Environment.NewLine;
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                lock (gate) {
                    if (suspended) return;
                    string path = FilePath;
                    Directory.CreateDirectory(Paths.Data);
                    var info = new FileInfo(path);
                    if (info.Exists && info.Length + bytes.Length > MaxBytes) {
                        string old = path + ".old";
                        File.Delete(old);
                        File.Move(path, old);
                    }
                    using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                        stream.Write(bytes, 0, bytes.Length);
                }
            } catch {
                // Logging must never break the caller.
            }
        }

        /// <summary>
        /// Stops all further writes for the rest of the process, so a data reset can delete the
        /// log files.
        /// </summary>
        internal static void SuspendWritesForReset() {
            lock (gate) suspended = true;
        }
    }
}
