using System;
using System.IO;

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
    }
}
