using System.IO;

namespace PaviseApp {
    /// <summary>
    /// Checks that guard a data-folder purge against unfinished system-change recovery.
    /// </summary>
    internal static class LegacyPurge {
        /// <summary>
        /// The canonical root of the hard-thread ledgers inside a data folder; the game-session
        /// engine opens its CriticalThreadTargetLease and GameAffinityJobLease.ThreadRecoveryRoot
        /// on this same folder.
        /// </summary>
        internal static string HardThreadRoot(string dataDir) {
            return Path.Combine(dataDir, "HardThreads");
        }

        /// <summary>
        /// True while the hard-thread ledgers under dataDir still hold unrestored originals, and
        /// also when that cannot be decided.
        /// </summary>
        internal static bool HasHardThreadRecoveryDebt(string dataDir) {
            return string.IsNullOrEmpty(dataDir) || HardThreadFileStore.CanonicalRootHasRecoveryDebt(HardThreadRoot(dataDir));
        }
    }
}
