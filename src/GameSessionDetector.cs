using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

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
        /// foreground window, which then waits up to GpuProofWindowMs for GPU evidence. Returns
        /// null when no profile has a winner.
        /// </summary>
        internal static GameDetection Elect(IEnumerable<GameProfile> profiles, IList<GameProcessSnapshot> processes,
            Func<GameProcessSnapshot, Evidence> measure, long nowMs) {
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
            if (WhitelistRule.PathEquals(process.Path, profile.LearnedExecutablePath)) return 0;
            if (WhitelistRule.PathEquals(process.Path, profile.ExecutablePath)) return 1;
            return profile.ContainsPath(process.Path) || profile.Entries.Contains(process.Path) ? 2 : 3;
        }

        private static string SelfName() {
            try { using (Process self = Process.GetCurrentProcess()) return self.ProcessName; }
            catch (Exception) { return "PaviseAuto"; }
        }
    }
}
