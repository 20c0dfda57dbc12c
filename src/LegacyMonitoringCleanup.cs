/*
 * Removes retired preference keys on a thread-pool thread, then, only when the ownership marker
 * setting is non-empty, runs an uninstall script embedded in the assembly. The script is written
 * to a data-folder file named by its SHA-256 hash, reopened and re-hashed, and run through the
 * system Windows PowerShell with -Uninstall. The ownership marker is cleared only after a zero
 * exit code, so a failed run leaves it set for a later start. Any exception is logged by type name
 * only.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;

namespace PaviseApp
{
    internal static class LegacyMonitoringCleanup
    {
        internal const string OwnershipKey = "RtssInstallationOwnerV1";
        internal const string ResourceName = "Pavise.LegacyCleanup.RtssUninstall.ps1";
        /// <summary>
        /// Starts at 0 and is set to 1 atomically, so the work is queued at most once per process.
        /// </summary>
        private static int queued;
        private static readonly string[] RetiredPreferences =
        {
            "PerfMonitorEnabledV1", "PerfMonitorEnabledV2", "GameRunReportsEnabledV1",
            "PerfMonitorDisplayIntervalMsV2", "PerfMonitorTextStyleV2", "PerfMonitorColorsV1",
            "PerfMonitorLayoutV1", "PerfMonitorMetricsV1", "PerfMonitorIntervalMsV1",
            "PerfMonitorAppearanceV1", "PerfMonitorHotkeyV1"
        };
        internal static void Start()
        {
            // Exchange returns the old value, so only the first caller sees 0 and continues.
            if (Interlocked.Exchange(ref queued, 1) != 0) return;
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    foreach (string key in RetiredPreferences) Settings.TryRemove(key, false);
                    // An empty or absent ownership marker means there is no owned install to
                    // remove, so the script is skipped.
                    if (string.IsNullOrEmpty(Settings.LoadStr(OwnershipKey, ""))) return;
                    RunOwnedCleanup();
                }
                catch (Exception e) { Logger.Warn("旧组件清理保留回执： " + e.GetType().Name); }
            });
        }
        private static void RunOwnedCleanup()
        {
            byte[] bytes;
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            using (MemoryStream buffer = new MemoryStream())
            {
                if (source == null) throw new InvalidOperationException("Missing legacy cleanup resource");
                source.CopyTo(buffer); bytes = buffer.ToArray();
            }
            string expected;
            // Uppercase hex without dashes; for example, bytes 0xAB 0x01 give "AB01". This string
            // names the file and is compared after writing.
            using (SHA256 digest = SHA256.Create()) expected = BitConverter.ToString(digest.ComputeHash(bytes)).Replace("-", "");
            string directory = Path.Combine(Paths.Data, "Maintenance");
            string full = Path.GetFullPath(Path.Combine(directory, "OwnedRtssCleanup-" + expected + ".ps1"));
            // A quote or line break here would break the quoted -File argument built below.
            if (full.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0) throw new InvalidOperationException("Invalid cleanup path");
            Directory.CreateDirectory(directory);
            // Walks from the Maintenance folder up to the root and stops on any ancestor that is a
            // symlink or junction.
            for (string node = directory; !string.IsNullOrEmpty(node); node = Path.GetDirectoryName(node))
                if ((File.GetAttributes(node) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Redirected cleanup directory");
            // CreateNew fails if the file already exists. An existing file from an earlier run is
            // accepted and left to the hash check, while other IO errors are rethrown.
            try { using (FileStream script = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None)) script.Write(bytes, 0, bytes.Length); }
            catch (IOException) { if (!File.Exists(full)) throw; }
            // Holding the file open with FileShare.Read blocks writers between the hash check and
            // PowerShell's read.
            using (FileStream verified = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read)) using (SHA256 digest = SHA256.Create())
            {
                if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0 || BitConverter.ToString(digest.ComputeHash(verified)).Replace("-", "") != expected) throw new InvalidOperationException("Legacy cleanup verification failed");
                string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                // Bypass lets the script run whatever the machine execution policy is.
                ProcessStartInfo info = new ProcessStartInfo(powershell, "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + full + "\" -Uninstall")
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true, RedirectStandardError = true, ErrorDialog = false
                };
                using (Process process = Process.Start(info))
                {
                    // Both pipes are drained before waiting, so a full output or error buffer
                    // cannot stall the child process or WaitForExit.
                    System.Threading.Tasks.Task<string> output = process.StandardOutput.ReadToEndAsync();
                    System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                    process.WaitForExit();
                    // A nonzero exit keeps OwnershipKey, so the next process start runs the script
                    // again.
                    if (process.ExitCode != 0) Logger.Warn("旧 RTSS 清理未完成，保留所有权供有限恢复使用。");
                    else
                    {
                        Logger.Log("旧组件清理： " + output.Result.Trim());
                        Settings.TryRemove(OwnershipKey, false);
                    }
                    GC.KeepAlive(error);
                }
            }
            // Deletion is best-effort. A leftover hash-named file is reused by a later run after
            // it passes verification.
            try { File.Delete(full); } catch (IOException) { }
        }
    }
}
