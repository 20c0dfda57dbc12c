using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Mono's Windows Forms sets up its X connection unsafely when several threads make their first
// control at once (heap corruption, "Could not set X locale modifiers"): the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PaviseApp.Tests
{
    internal static class TestKit
    {
        /// <summary>A fresh, empty folder under the temp directory.</summary>
        internal static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pv-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static bool WaitFor(Func<bool> done, int ms)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done()) { if (clock.ElapsedMilliseconds > ms) return false; Thread.Sleep(100); }
            return true;
        }

        internal static long LogEnd { get { return File.Exists(Logger.FilePath) ? new FileInfo(Logger.FilePath).Length : 0; } }

        internal static string LogSince(long from)
        {
            using (FileStream stream = new FileStream(Logger.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream)) { stream.Seek(from, SeekOrigin.Begin); return reader.ReadToEnd(); }
        }

        /// <summary>A copy of /bin/sleep in dir, saved as the library's only game; returns its path.</summary>
        internal static string LibraryGame(string dir, string id, string name)
        {
            string exe = Path.Combine(dir, id + "game");
            File.Copy("/bin/sleep", exe);
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            Assert.True(GameProfileStore.Save(dir, new[] { new GameProfile { Id = id, Name = name, ExecutablePath = exe } }));
            return exe;
        }
    }
}
