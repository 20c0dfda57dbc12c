/*
 * Restore delegates to QuantumRecovery; residue means a saved PrevWin32PriSep setting is
 * non-empty.
 */
using System.Security.Principal;
using Microsoft.Win32;

namespace PaviseApp
{
    internal static class FgBoost
    {
        public static bool Restore() { return QuantumRecovery.RestoreAll(); }
        public static bool HasResidue() { return Settings.LoadStr("PrevWin32PriSep", "").Length > 0; }
    }
}
