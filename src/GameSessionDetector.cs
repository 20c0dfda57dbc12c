using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PaviseApp {
    /// <summary>
    /// Decides which running process is a library game's renderer. This part holds the identity
    /// capture and the name/path vetoes the election and its helpers share.
    /// </summary>
    internal static class GameSessionDetector {
        private const uint QueryLimitedInformation = 0x1000;
        /// <summary>Shell, desktop and system hosts that own windows but are never games.</summary>
        private static readonly HashSet<string> SystemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "explorer", "dwm", "csrss", "winlogon", "svchost", "ApplicationFrameHost", "SearchHost", "SearchApp",
            "StartMenuExperienceHost", "ShellExperienceHost", "ShellHost", "TextInputHost", "LockApp", "Taskmgr",
            "SystemSettings", "ctfmon", "sihost", "RuntimeBroker", "conhost", "WindowsTerminal", "cmd", "powershell",
            "pwsh", "mmc", "regedit", "rundll32", "dllhost", "taskhostw", "fontdrvhost", "smartscreen"
        };
        private static readonly string selfName = SelfName();

        /// <summary>
        /// Reads pid's identity from a live handle: session (must equal session), image path,
        /// creation time and parent. False when the process is gone, in another session or
        /// unreadable; the window facts (Visible, Foreground, FullscreenLike) are left false.
        /// </summary>
        internal static bool TryCaptureProcessIdentity(int pid, int session, out GameProcessSnapshot item) {
            item = null;
            if (pid <= 4 || session < 0) return false;
            IntPtr handle;
            try { handle = Native.OpenProcess(QueryLimitedInformation, false, pid); }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return false; }
            if (handle == IntPtr.Zero) return false;
            try {
                int live; long creation, cpu; ulong cycles;
                if (!Native.TryGetLiveProcessSessionId(handle, pid, out live) || live != session) return false;
                string path = WhitelistRule.NormalizeImagePath(Native.ImagePath(handle));
                if (path.Length == 0 || !Native.QueryProcessSample(handle, out creation, out cpu, out cycles) || creation <= 0) return false;
                item = new GameProcessSnapshot {
                    Pid = pid, ParentPid = Native.ParentProcessId(handle), Creation = creation, Path = path,
                    Name = WhitelistRule.NormalizeName(path.Substring(path.LastIndexOf('\\') + 1))
                };
                return true;
            } catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is InvalidOperationException) {
                return false;
            } finally {
                try { Native.CloseHandle(handle); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Processes that can never win the renderer election: system and shell hosts, Pavise
        /// itself, and every process a built-in protection catalog owns (anti-cheat, platform
        /// runtimes, overlays, hardware tools, streaming and voice apps).
        /// </summary>
        internal static bool ElectionVetoed(string name, string path) {
            string n = WhitelistRule.NormalizeName(name);
            if (n.Length == 0 || SystemNames.Contains(n) || string.Equals(n, selfName, StringComparison.OrdinalIgnoreCase)) return true;
            return AntiCheatCatalog.IsAntiCheatProcess(n, path) || PlatformRuntimePolicy.RuntimePlatform(n) != null
                || OverlayHostCatalog.ShouldProtectProcess(n, path, false) || HardwareControlCatalog.IsHardwareControlProcess(n)
                || StreamingToolCatalog.IsStreamingToolProcess(n, path) || VoiceChatCatalog.IsVoiceChatProcess(n, path);
        }

        /// <summary>
        /// An EXE that may join the game library: a rooted .exe outside the Windows folder, not
        /// vetoed, and not a known non-game (helpers, browsers, chat, office...).
        /// </summary>
        internal static bool IsLibraryCandidate(string name, string image, string windowsRoot) {
            string path = WhitelistRule.NormalizeImagePath(image);
            if (path.Length == 0 || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            string windows = WhitelistRule.NormalizeImagePath(windowsRoot);
            if (windows.Length != 0 && FamilyBoundary.UnderRoot(path, windows)) return false;
            return !ElectionVetoed(name, path) && !GamePerformanceTargetPolicy.KnownNonGame(name, path);
        }

        /// <summary>GPU 3D share (percent) that confirms a presenting candidate over two windows.</summary>
        internal const double GpuConfirmPercent = 3;
        /// <summary>GPU 3D share that elects a family's busiest process on its own.</summary>
        internal const double GpuDominantPercent = 10;
        /// <summary>How long a windowed candidate may wait for GPU evidence.</summary>
        internal const long GpuProofWindowMs = 15000;

        /// <summary>What the guard measured for one process over its sampling windows.</summary>
        internal sealed class Evidence {
            internal double Gpu3dPercent;
            internal double PresentFps;
            /// <summary>Consecutive sampling windows with presented frames and GPU 3D at or above GpuConfirmPercent.</summary>
            internal int PresentingWindows;
        }

        /// <summary>
        /// Elects the running library game and its renderer. Profiles are tried in order; a
        /// profile's family is every live, unvetoed process at its executables or under its root.
        /// A member wins by (in this order): forced takeover (process presence), the confirmed
        /// renderer path, a foreground fullscreen frame, a dominant GPU 3D share (highest in the
        /// family), presented frames with GPU 3D over two windows, or the selected EXE's own
        /// foreground window, which then waits up to GpuProofWindowMs for GPU evidence, or, where
        /// windows cannot be read (windowsKnown false), the selected EXE's presence. Returns null
        /// when no profile has a winner.
        /// </summary>
        internal static GameDetection Elect(IEnumerable<GameProfile> profiles, IList<GameProcessSnapshot> processes,
            Func<GameProcessSnapshot, Evidence> measure, long nowMs, bool windowsKnown = true) {
            if (profiles == null || processes == null) return null;
            foreach (GameProfile profile in profiles) {
                if (profile == null) continue;
                List<GameProcessSnapshot> family = new List<GameProcessSnapshot>();
                foreach (GameProcessSnapshot p in processes)
                    if (p != null && p.Pid > 4 && p.Creation > 0 && Rank(profile, p) < 3 && !ElectionVetoed(p.Name, p.Path)) family.Add(p);
                if (family.Count == 0) continue;
                Dictionary<int, Evidence> facts = new Dictionary<int, Evidence>();
                double busiest = 0;
                foreach (GameProcessSnapshot p in family) {
                    Evidence e = null;
                    try { e = measure == null ? null : measure(p); } catch (Exception) { }
                    facts[p.Pid] = e ?? new Evidence();
                    busiest = Math.Max(busiest, facts[p.Pid].Gpu3dPercent);
                }
                GameDetection best = null; int bestOrder = int.MaxValue;
                foreach (GameProcessSnapshot p in family) {
                    int rank = Rank(profile, p); Evidence e = facts[p.Pid];
                    int order; string evidence; bool pending = false;
                    if (profile.ForceTrigger && rank <= 1) { order = 0; evidence = Lang.T("detect.forced"); }
                    else if (rank == 0 && (p.Visible || e.Gpu3dPercent >= GpuConfirmPercent)) { order = 1; evidence = Lang.T("detect.learned"); }
                    else if (p.Foreground && p.FullscreenLike) { order = 2; evidence = Lang.T("detect.fullscreen"); }
                    else if (e.Gpu3dPercent >= GpuDominantPercent && e.Gpu3dPercent >= busiest) { order = 3; evidence = Lang.F("detect.gpu", Math.Round(e.Gpu3dPercent)); }
                    else if (e.PresentingWindows >= 2 && e.PresentFps > 0) { order = 4; evidence = Lang.F("detect.present", Math.Round(e.PresentFps)); }
                    else if (rank == 1 && p.Foreground && p.Visible) { order = 5; evidence = Lang.T("detect.window") + " · " + Lang.T("detect.gpu.pending"); pending = true; }
                    // Where windows cannot be read (not Windows), the selected EXE counts by its presence.
                    else if (!windowsKnown && rank <= 1) { order = 5; evidence = PerformancePolicy.Text("所选 EXE 正在运行（窗口不可读）", "Selected EXE is running (windows unreadable)"); }
                    else continue;
                    // Within one kind of evidence, the better path rank wins, then the busier GPU.
                    order = order * 4 + rank;
                    if (order > bestOrder || order == bestOrder && best != null && facts[best.RendererPid].Gpu3dPercent >= e.Gpu3dPercent) continue;
                    bestOrder = order;
                    best = new GameDetection {
                        Profile = profile, RendererPid = p.Pid, RendererCreation = p.Creation, RendererName = p.Name, RendererPath = p.Path,
                        RendererForeground = p.Foreground, RendererCandidateSelected = !profile.ForceTrigger || rank > 1,
                        RendererUserSelected = rank == 1, RendererLearnable = rank > 0 && !pending && order / 4 >= 2,
                        RendererSafetyOnly = pending, RequiresGpuConfirm = pending,
                        RendererGpuProofExpiresMs = pending ? nowMs + GpuProofWindowMs : 0, RendererMatchRank = rank, Evidence = evidence
                    };
                }
                if (best == null) continue;
                foreach (GameProcessSnapshot p in family) { best.FamilyPids.Add(p.Pid); best.FamilyNames.Add(p.Name); }
                return best;
            }
            return null;
        }

        /// <summary>0 the confirmed renderer path, 1 the selected EXE, 2 elsewhere under the root or a listed entry, 3 not the profile's.</summary>
        internal static int Rank(GameProfile profile, GameProcessSnapshot process) {
            if (profile == null || process == null || string.IsNullOrEmpty(process.Path)) return 3;
            if (SamePath(process.Path, profile.LearnedExecutablePath)) return 0;
            if (SamePath(process.Path, profile.ExecutablePath)) return 1;
            return profile.ContainsPath(process.Path) || profile.Entries.Contains(process.Path) ? 2 : 3;
        }

        /// <summary>Windows paths compare normalized; other paths (non-Windows hosts) compare as written.</summary>
        private static bool SamePath(string path, string listed) {
            return WhitelistRule.PathEquals(path, listed) || !string.IsNullOrEmpty(path) && path == listed;
        }

        /// <summary>
        /// Takes the process table. On Windows each identity comes from a live handle
        /// (TryCaptureProcessIdentity) and the window facts from the desktop; elsewhere those reads
        /// do not exist, so the managed table gives pid, start time and image of the processes
        /// whose names are in libraryNames, and windowsKnown is false. Returns this session's
        /// processes for the election; snapshot holds every readable process for the sweep.
        /// </summary>
        internal static List<GameProcessSnapshot> Scan(ICollection<string> libraryNames, out ProcessSnapshot snapshot, out bool windowsKnown) {
            windowsKnown = Environment.OSVersion.Platform == PlatformID.Win32NT;
            int own;
            using (Process self = Process.GetCurrentProcess()) own = self.SessionId;
            List<GameProcessSnapshot> result = new List<GameProcessSnapshot>();
            List<ProcEntry> rows = new List<ProcEntry>();
            Process[] all;
            try { all = Process.GetProcesses(); } catch (Exception) { all = new Process[0]; }
            foreach (Process process in all) {
                using (process) {
                    GameProcessSnapshot item = null;
                    int session = -1;
                    try {
                        session = process.SessionId;
                        if (windowsKnown) TryCaptureProcessIdentity(process.Id, session, out item);
                        else if (libraryNames.Contains(process.ProcessName)) item = new GameProcessSnapshot { Pid = process.Id, Creation = process.StartTime.ToUniversalTime().ToFileTimeUtc(),
                            Path = process.MainModule.FileName, Name = process.ProcessName };
                    } catch (Exception) { item = null; }
                    if (item == null) continue;
                    rows.Add(new ProcEntry { Pid = item.Pid, ParentPid = item.ParentPid, Session = session, Creation = item.Creation, Name = item.Name, Path = item.Path });
                    if (session == own) result.Add(item);
                }
            }
            snapshot = new ProcessSnapshot(rows);
            if (windowsKnown) {
                try { ReadWindows(result); } catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { windowsKnown = false; }
            }
            return result;
        }

        private delegate bool WindowProc(IntPtr window, IntPtr data);
        [DllImport("user32.dll")] private static extern bool EnumWindows(WindowProc proc, IntPtr data);
        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out int pid);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out WindowRect rect);
        private struct WindowRect { internal int Left, Top, Right, Bottom; }

        /// <summary>
        /// Visible: the process owns a visible, not minimized top-level window. Foreground: it owns
        /// the foreground window. FullscreenLike: that window covers its whole screen.
        /// </summary>
        private static void ReadWindows(List<GameProcessSnapshot> processes) {
            HashSet<int> visible = new HashSet<int>();
            EnumWindows(delegate(IntPtr window, IntPtr data) {
                int pid;
                if (IsWindowVisible(window) && !IsIconic(window) && GetWindowThreadProcessId(window, out pid) != 0) visible.Add(pid);
                return true;
            }, IntPtr.Zero);
            IntPtr foreground = GetForegroundWindow();
            int owner = 0; WindowRect rect;
            bool full = false;
            if (foreground != IntPtr.Zero && GetWindowThreadProcessId(foreground, out owner) != 0 && GetWindowRect(foreground, out rect)) {
                System.Drawing.Rectangle screen = Screen.FromHandle(foreground).Bounds;
                full = rect.Left <= screen.Left && rect.Top <= screen.Top && rect.Right >= screen.Right && rect.Bottom >= screen.Bottom;
            }
            foreach (GameProcessSnapshot p in processes) {
                p.Visible = visible.Contains(p.Pid);
                p.Foreground = owner != 0 && p.Pid == owner;
                p.FullscreenLike = p.Foreground && full;
            }
        }

        private static string SelfName() {
            try { using (Process self = Process.GetCurrentProcess()) return self.ProcessName; }
            catch (Exception) { return "PaviseAuto"; }
        }
    }

    /// <summary>
    /// Per-process GPU 3D share from the "GPU Engine" performance counters (instances
    /// "pid_&lt;pid&gt;_luid_…_engtype_3D"), summed per process over its 3D engines. Each Sample
    /// covers the time since the previous one. Null when the counters cannot be read (the GPU
    /// evidence is then unknown).
    /// </summary>
    internal sealed class GpuEngineSampler : IDisposable {
        private static readonly Regex Pid = new Regex("^pid_(\\d+)_", RegexOptions.CultureInvariant);
        private IntPtr query, counter;
        private bool failed;

        [StructLayout(LayoutKind.Sequential)] private struct PdhValue { internal uint Status; internal double Value; }
        [StructLayout(LayoutKind.Sequential)] private struct PdhValueItem { internal IntPtr Name; internal PdhValue Value; }
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhOpenQueryW(string source, IntPtr user, out IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhAddEnglishCounterW(IntPtr query, string path, IntPtr user, out IntPtr counter);
        [DllImport("pdh.dll")] private static extern uint PdhCollectQueryData(IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhGetFormattedCounterArrayW(IntPtr counter, uint format, ref uint bytes, ref uint count, IntPtr buffer);
        [DllImport("pdh.dll")] private static extern uint PdhCloseQuery(IntPtr query);

        internal Dictionary<int, double> Sample() {
            if (failed) return null;
            try {
                if (query == IntPtr.Zero) {
                    if (PdhOpenQueryW(null, IntPtr.Zero, out query) != 0
                        || PdhAddEnglishCounterW(query, "\\GPU Engine(*engtype_3D)\\Utilization Percentage", IntPtr.Zero, out counter) != 0
                        || PdhCollectQueryData(query) != 0) { failed = true; return null; }
                    // Readable, but the first interval has not passed yet.
                    return new Dictionary<int, double>();
                }
                if (PdhCollectQueryData(query) != 0) return null;
                uint bytes = 0, count = 0;
                const uint format = 0x8200; // PDH_FMT_DOUBLE | PDH_FMT_NOCAP100
                Dictionary<int, double> result = new Dictionary<int, double>();
                if (PdhGetFormattedCounterArrayW(counter, format, ref bytes, ref count, IntPtr.Zero) != 0x800007D2u || bytes == 0) return result;
                IntPtr buffer = Marshal.AllocHGlobal((int)bytes);
                try {
                    if (PdhGetFormattedCounterArrayW(counter, format, ref bytes, ref count, buffer) != 0) return null;
                    int size = Marshal.SizeOf(typeof(PdhValueItem));
                    for (int i = 0; i < count; i++) {
                        PdhValueItem item = (PdhValueItem)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(PdhValueItem));
                        Match m = Pid.Match(Marshal.PtrToStringUni(item.Name) ?? "");
                        int pid; double sum;
                        if (item.Value.Status > 1 || !m.Success || !int.TryParse(m.Groups[1].Value, out pid)) continue;
                        result.TryGetValue(pid, out sum);
                        result[pid] = sum + item.Value.Value;
                    }
                } finally { Marshal.FreeHGlobal(buffer); }
                return result;
            } catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) {
                failed = true;
                return null;
            }
        }

        public void Dispose() {
            if (query != IntPtr.Zero) try { PdhCloseQuery(query); } catch (Exception) { }
            query = counter = IntPtr.Zero;
        }
    }
}
