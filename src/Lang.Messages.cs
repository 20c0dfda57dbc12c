/*
 * Keeps a shared lock object and a string-keyed message table filled once on first use.
 */
using System.Collections.Generic;

namespace PaviseApp {
    internal static partial class Lang {
        internal static readonly object ChangeGate = new object();
        private static readonly Dictionary<string, string[]> M = CreateMessages();
    }
}
