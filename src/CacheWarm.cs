using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PaviseApp {
    /// <summary>
    /// GmCacheWarmV2: once the guard has stood by without a match for 90 s and the desktop has had no
    /// input for 30 s, a low-priority thread reads the library games' folders into the system file
    /// cache, up to CacheWarmEnvironment.Budget (AC power and free memory required). It stops when a
    /// match starts, the guard stops or the key goes off; one pre-read per stand-by.
    /// </summary>
    internal sealed class CacheWarm {
        internal const string Key = "GmCacheWarmV2";
        private const long ArmedMs = 90000, GapMs = 10000;
        private const uint DesktopIdleMs = 30000;
        /// <summary>THREAD_MODE_BACKGROUND_BEGIN: low I/O and memory priority for the calling thread.</summary>
        private const int BackgroundBegin = 0x10000;
        private long armedAt = -1, lastIdle;
        private bool tried;

        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo { internal uint Size, Time; }
        [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LastInputInfo info);

        /// <summary>
        /// Each guard tick outside a match. A gap between calls (a match, a stopped guard) starts the
        /// stand-by again. standingBy answers whether the guard still stands by without a match.
        /// </summary>
        internal void Idle(long nowMs, List<GameProfile> library, Func<bool> standingBy) {
            bool on = Settings.Load(Key, false);
            if (!on || nowMs - lastIdle > GapMs) armedAt = -1;
            lastIdle = nowMs;
            if (!on) return;
            if (armedAt < 0) { armedAt = nowMs; tried = false; Logger.Info(Line("cachewarm.waiting")); }
            if (tried || nowMs - armedAt < ArmedMs) return;
            uint? idle = DesktopIdle();
            if (idle.HasValue && idle.Value < DesktopIdleMs) return;
            tried = true;
            CacheWarmEnvironment environment = ReadEnvironment();
            if (!idle.HasValue || !environment.Ready) { Logger.Info(Line("cachewarm.skipped")); return; }
            List<string> folders = new List<string>();
            foreach (GameProfile profile in library) {
                string folder = string.IsNullOrEmpty(profile.PreferredExecutablePath) ? null : Path.GetDirectoryName(profile.PreferredExecutablePath);
                if (!string.IsNullOrEmpty(folder) && !folders.Contains(folder)) folders.Add(folder);
            }
            new Thread(() => Read(environment.Budget, folders, () => standingBy() && Settings.Load(Key, false))) {
                IsBackground = true, Priority = ThreadPriority.Lowest, Name = "Pavise.CacheWarm" }.Start();
        }

        /// <summary>
        /// Reads the folders' files front to back, in background I/O mode, until budget bytes are
        /// read or mayContinue turns false; logs the end and returns the bytes read.
        /// </summary>
        internal static long Read(long budget, IEnumerable<string> folders, Func<bool> mayContinue) {
            try { Native.SetThreadPriority(new IntPtr(-2), BackgroundBegin); }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { }
            Logger.Info(Line("cachewarm.running"));
            long read = 0;
            bool stopped = false;
            byte[] buffer = new byte[1 << 20];
            foreach (string folder in folders) {
                foreach (string path in Files(folder)) {
                    try {
                        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.SequentialScan)) {
                            int count;
                            while (read < budget && !(stopped = !mayContinue()) && (count = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, budget - read))) > 0) read += count;
                        }
                    } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                    if (stopped || read >= budget) break;
                }
                if (stopped || read >= budget) break;
            }
            Logger.Info(Line(stopped ? "cachewarm.stopped" : "cachewarm.done") + " · " + (read >> 20) + " MB");
            return read;
        }

        private static string[] Files(string folder) {
            try { return Directory.GetFiles(folder, "*", SearchOption.AllDirectories); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return new string[0]; }
        }

        private static string Line(string key) { return Lang.T("gm.cachewarm") + " · " + Lang.T(key); }

        /// <summary>Milliseconds since the last keyboard or mouse input; null when unread.</summary>
        private static uint? DesktopIdle() {
            LastInputInfo info = new LastInputInfo { Size = 8 };
            try { return GetLastInputInfo(ref info) ? (uint)Environment.TickCount - info.Time : (uint?)null; }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return null; }
        }

        private static CacheWarmEnvironment ReadEnvironment() {
            CacheWarmEnvironment environment = new CacheWarmEnvironment { Ac = Native.ConfirmedAcPower() };
            try {
                EnvironmentEnhancementEligibility.MemorySnapshot memory = EnvironmentEnhancementEligibility.Sample();
                if (memory != null) { environment.Total = memory.Total; environment.Available = memory.Available; }
            } catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { }
            return environment;
        }
    }
}
