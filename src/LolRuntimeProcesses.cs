namespace PaviseApp {
    internal static class LolRuntimeProcesses {
        /// <summary>A path strictly below root, after normalizing both (case-insensitive).</summary>
        internal static bool IsUnder(string path, string root) { return FamilyBoundary.UnderRoot(path, root); }
    }
}
