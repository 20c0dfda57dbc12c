namespace PaviseApp {
    /// <summary>Shared guards of the memory-list operations: one manual cleanup at a time, one list operation at a time.</summary>
    internal static class StandbyMemoryControl {
        // A field, not a property: it is flipped with Interlocked.CompareExchange.
        internal static int ManualCleanupActive;
        internal static readonly object OperationGate = new object();
    }
}
