namespace PaviseApp
{
    internal enum QuantumRuntimeState
    {
        Applied,
        NotRunning,
        NotWindows,
        Failed
    }

    /// <summary>
    /// Outcome of a boost attempt; Status is carried through unchanged.
    /// </summary>
    internal sealed class QuantumRuntimeResult
    {
        internal readonly QuantumRuntimeState State;
        internal readonly int Status;
        internal readonly string Detail;
        /// <summary>True when the System-token task was used.</summary>
        internal readonly bool UsedSystemTask;
        /// <summary>
        /// True only for the Applied state.
        /// </summary>
        internal bool Applied { get { return State == QuantumRuntimeState.Applied; } }
        internal QuantumRuntimeResult(QuantumRuntimeState state, int status, string detail, bool usedSystemTask = false)
        {
            State = state;
            Status = status;
            // A null detail becomes "", so Detail is never null.
            Detail = detail ?? "";
            UsedSystemTask = usedSystemTask;
        }
    }
}
