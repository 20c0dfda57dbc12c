using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PaviseApp {
    /// One sealed startup inventory. Installation evidence and runtime state are
    /// owned separately so a runtime failure can never invent a different product.
    internal sealed class SecurityProductInfo {
        internal string Name { get; private set; }
        internal string VendorKey { get; private set; }
        internal SecurityProductState State { get; private set; }
        internal bool IsThirdParty { get; private set; }
        internal bool RuntimeKnown { get; private set; }
        internal bool IsRunning { get; private set; }

        internal SecurityProductInfo(string name, string vendorKey, SecurityProductState state,
            bool thirdParty, bool runtimeKnown, bool running) {
            Name = name ?? "";
            VendorKey = vendorKey ?? "";
            State = state;
            IsThirdParty = thirdParty;
            RuntimeKnown = runtimeKnown;
            IsRunning = running;
        }
    }

    /// Immutable result. Unknown is a peer of active — not an omission.
    internal sealed class SecurityProductSnapshot {
        private readonly SecurityProductInfo[] products;
        private readonly string[] roots;
        internal bool ScanCompleted { get; private set; }
        internal bool HasUnknownState { get; private set; }
        internal string FailureSummary { get; private set; }
        /// <summary>
        /// Clones keep callers from changing the sealed arrays.
        /// </summary>
        internal SecurityProductInfo[] Products { get { return (SecurityProductInfo[])products.Clone(); } }
        internal string[] ProtectedRoots { get { return (string[])roots.Clone(); } }

        internal SecurityProductSnapshot(bool completed, bool unknown, SecurityProductInfo[] found,
            string[] protectedRoots, string failure) {
            ScanCompleted = completed;
            HasUnknownState = unknown;
            // Null inputs become empty arrays, so readers never see null.
            products = found == null ? new SecurityProductInfo[0] : (SecurityProductInfo[])found.Clone();
            roots = protectedRoots == null ? new string[0] : (string[])protectedRoots.Clone();
            FailureSummary = failure ?? "";
        }
        internal static SecurityProductSnapshot Unknown(bool completed, string failure) {
            return new SecurityProductSnapshot(completed, true, null, null, failure);
        }
    }

    /// Fail-closed termination/waiting error.  Callers treat this as disabled;
    /// they never fall back to a local fault decision.
    internal sealed class SecurityProbeTerminationException : Exception {
        internal SecurityProbeTerminationException(string message, Exception cause)
            : base(message, cause) {
        }
    }

    /// Product catalog and protected-root ownership lifecycle.
    /// This object does not decide per events; it only declares ownership.
    internal static class SecurityProductCatalog {
        private static readonly object sync = new object();
        private static readonly object startupGate = new object();
        private static SecurityProductSnapshot snapshot = SecurityProductSnapshot.Unknown(false, "");
        private static string[] roots = new string[0];
        private static int startupClaimed, generation;
        private static SecurityProbeTerminationException startupBlocked;

        /// One immutable startup snapshot. Never performs product discovery work.
        internal static SecurityProductSnapshot StartupSnapshot {
            get { lock (sync) return snapshot; }
        }

        /// Runs the startup probe once; later calls return or rethrow the
        /// termination failure of the first run.
        internal static void StartupScanOnce() {
            lock (startupGate) StartupScanOnceCore();
        }

        private static void StartupScanOnceCore() {
            // Only the caller that flips startupClaimed from 0 to 1 runs the probe; every later
            // caller takes this branch.
            if (Interlocked.CompareExchange(ref startupClaimed, 1, 0) != 0) {
                if (startupBlocked != null) throw startupBlocked;
                return;
            }

            SecurityProductSnapshot s;
            try {
                s = RunStartupProbe();
            } catch (SecurityProbeTerminationException ex) {
                // The termination failure is kept so later calls rethrow it; roots and generation
                // stay at their initial empty and 0 values.
                lock (sync) {
                    startupBlocked = ex;
                    snapshot = SecurityProductSnapshot.Unknown(true, "Helper termination unconfirmed; startup stopped");
                }
                throw;
            } catch (Exception ex) {
                // Any other failure still seals an unknown snapshot, recording only the exception
                // type name.
                s = SecurityProductSnapshot.Unknown(true, ex.GetType().Name);
            }
            if (s == null) s = SecurityProductSnapshot.Unknown(true, "Empty startup result");
            lock (sync) {
                snapshot = s;
                // roots comes from the snapshot's cloned copy, so later changes to the probe's
                // arrays cannot reach it.
                roots = s.ProtectedRoots;
                // Generation 1 marks a sealed inventory; 0 means no startup result was ever
                // stored.
                generation = 1;
            }
            if (s.FailureSummary.Length > 0) {
                // An incomplete or unknown scan is a warning, while a completed scan with a
                // failure summary means another source confirmed the state.
                if (!s.ScanCompleted || s.HasUnknownState) {
                    Logger.Warn("启动安全检查次数已耗尽，尝试=1/1；运行期间不重试： " + s.FailureSummary);
                } else {
                    Logger.Log("启动安全检查部分来源失败，尝试=1/1；备用来源已确认状态： " + s.FailureSummary);
                }
            }
            int active = 0, inactive = 0, unknown = 0;
            foreach (SecurityProductInfo p in s.Products) {
                if (p.State == SecurityProductState.Active) active++;
                else if (p.State == SecurityProductState.Inactive) inactive++;
                else unknown++;
            }
            Logger.Log("启动安全清单已封存，产品数=" + s.Products.Length
                + " 受保护根进程=" + roots.Length + " 活动=" + active + " 非活动=" + inactive
                + " 待确认=" + unknown + " 未知=" + s.HasUnknownState);
        }

        private static SecurityProductSnapshot RunStartupProbe() {
            return SecurityStartupProbe.ReadOnce();
        }

        /// Strict inventory generation.
        internal static int CurrentGeneration() { lock (sync) return generation; }
        internal static string[] Roots() { lock (sync) return (string[])roots.Clone(); }

        /// The path is inside a protected root of the sealed startup inventory.
        internal static bool IsSecurityProduct(string path) {
            // A null or empty path never counts as protected.
            if (string.IsNullOrEmpty(path)) return false;
            lock (sync) {
                foreach (string root in roots) {
                    if (FamilyBoundary.UnderRoot(path, root)) return true;
                }
                return false;
            }
        }

        /// The true product root that deleting the startup item would produce.
        /// A shallow join binds to the product directory; a deeper path under a
        /// standard base keeps its parent directory.
        internal static string ProtectedRoot(string path) {
            return ProductRoot(path, StandardBases(),
                Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        }

        private static string[] StandardBases() {
            List<string> bases = new List<string>();
            Environment.SpecialFolder[] all = {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData
            };
            foreach (Environment.SpecialFolder f in all) {
                string p;
                // A folder that throws or yields an empty path is skipped, so the base list may be
                // shorter than three.
                try { p = Environment.GetFolderPath(f); } catch { continue; }
                if (!string.IsNullOrEmpty(p)) bases.Add(p.TrimEnd('\\'));
            }
            return bases.ToArray();
        }

        /// Pure derivation, separated from ambient state for deterministic tests.
        internal static string ProductRoot(string registered, string[] bases, string windowsRoot) {
            if (string.IsNullOrEmpty(registered)) return null;
            // Whitespace is trimmed before quotes, so a quoted command such as
            // "\"%ProgramFiles%\V\a.exe\"" expands once the quotes are gone.
            string r = Environment.ExpandEnvironmentVariables(registered.Trim().Trim('"'));
            // Only drive-letter paths of at least "X:\" plus one character pass; relative and UNC
            // paths yield null.
            if (r.Length < 4 || r[1] != ':' || r[2] != '\\') return null;   // drive-letter paths only
            string d;
            try { d = Path.GetDirectoryName(r); } catch { return null; }
            // "C:\a.exe" gives directory "C:\", which trims to length 2 and is rejected, so a
            // whole drive can never become a root.
            if (string.IsNullOrEmpty(d) || d.TrimEnd('\\').Length <= 2) return null;   // bare drive root is negative
            d = d.TrimEnd('\\');
            // The Windows tree shares the common bases; never walk the product up into it.
            if (!string.IsNullOrEmpty(windowsRoot) && (WhitelistRule.PathEquals(d, windowsRoot.TrimEnd('\\'))
                || FamilyBoundary.UnderRoot(d, windowsRoot))) return null;
            string[] bs = bases ?? new string[0];
            // The first base that contains the directory decides, so the order of bases matters
            // when they nest.
            foreach (string b in bs) {
                if (string.IsNullOrEmpty(b)) continue;
                if (WhitelistRule.PathEquals(d, b)) return null;   // the base itself is never a root
                if (FamilyBoundary.UnderRoot(d, b)) {
                    string rel = d.Substring(b.Length).Trim('\\');
                    // With base "C:\Program Files", the path "C:\Program Files\V\P\bin\a.exe"
                    // gives rel "V\P\bin", 3 parts, and root "C:\Program Files\V\P"; "C:\Program
                    // Files\V\a.exe" gives 1 part and root "C:\Program Files\V".
                    int parts = rel.Split('\\').Length;
                    return parts >= 3 ? Path.GetDirectoryName(d) : d;
                }
            }
            return d;   // low confidence: binds to the exact directory only
        }
    }
}
