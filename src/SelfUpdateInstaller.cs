using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace PaviseApp
{
    /// <summary>
    /// Staging folders for downloaded updates: %LOCALAPPDATA%\PaviseAuto\Update\&lt;32 hex&gt;.
    /// </summary>
    internal static class SelfUpdateInstaller
    {
        private static string StagingRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PaviseAuto", "Update"); }
        }

        /// <summary>
        /// A new, empty folder with a random name, checked for reparse points before and after it
        /// is created.
        /// </summary>
        internal static string CreateStagingDirectory()
        {
            string root = StagingRoot;
            if (!Path.IsPathRooted(root)) throw new IOException("更新暂存目录不可用。");
            string directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
            SelfUpdateDownload.RejectReparseChain(directory);
            Directory.CreateDirectory(directory);
            SelfUpdateDownload.RejectReparseChain(directory);
            return directory;
        }

        /// <summary>
        /// Deletes a folder made by CreateStagingDirectory with everything in it. Any other path,
        /// or one that crosses a reparse point, is refused.
        /// </summary>
        internal static void CleanupStagingDirectory(string directory)
        {
            string full = Path.GetFullPath(directory);
            Guid id;
            if (!Guid.TryParseExact(Path.GetFileName(full), "N", out id)
                || !String.Equals(Path.GetDirectoryName(full), Path.GetFullPath(StagingRoot), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Not an update staging directory", "directory");
            SelfUpdateDownload.RejectReparseChain(full);
            if (Directory.Exists(full)) Directory.Delete(full, true);
        }

        private const string Argument = "--finish-update";

        /// <summary>
        /// Hands a downloaded update over: the file is verified against the signed manifest once
        /// more, then started as the helper that replaces this executable after this process ends.
        /// </summary>
        internal static bool HandOff(string executable, SelfUpdatePackage package, out string failure)
        {
            failure = null;
            try
            {
                SelfUpdateDownload.VerifyExecutable(package, executable, CancellationToken.None);
                using (Process self = Process.GetCurrentProcess())
                {
                    string arguments = Argument + " " + self.Id + " " + self.StartTime.ToUniversalTime().Ticks + " " + package.Sha256 + " \"" + self.MainModule.FileName + "\"";
                    Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false }).Dispose();
                }
                return true;
            }
            catch (Exception e) { failure = e.Message; return false; }
        }

        /// <summary>
        /// The helper mode of the new executable: waits for the old process to end, replaces its
        /// file (keeping a backup), starts it and rolls back when the new version does not stay
        /// up for 10 s. Exit code 0 only when the new version runs.
        /// </summary>
        internal static bool TryHandleArgs(string[] args)
        {
            if (args == null || args.Length == 0 || args[0] != Argument) return false;
            Environment.ExitCode = 1;
            int pid; long birth;
            if (args.Length != 5 || !int.TryParse(args[1], out pid) || !long.TryParse(args[2], out birth)) return true;
            string hash = args[3], target = Path.GetFullPath(args[4]), backup = target + ".previous";
            try
            {
                try
                {
                    using (Process parent = Process.GetProcessById(pid))
                        if (parent.StartTime.ToUniversalTime().Ticks == birth && !parent.WaitForExit(60000)) return true;
                }
                catch (ArgumentException) { }
                string self;
                using (Process current = Process.GetCurrentProcess()) self = current.MainModule.FileName;
                if (Hash(self) != hash) return true;
                File.Copy(target, backup, true);
                File.Copy(self, target, true);
                if (Hash(target) == hash)
                    using (Process started = Process.Start(target))
                        if (!started.WaitForExit(10000) || started.ExitCode == 0) { File.Delete(backup); Environment.ExitCode = 0; return true; }
                File.Copy(backup, target, true);
                Process.Start(target).Dispose();
            }
            catch (Exception e) { Logger.Warn("SelfUpdate hand-over failed: " + e.Message); }
            return true;
        }

        private static string Hash(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
