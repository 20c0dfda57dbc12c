namespace PaviseApp {
    /// <summary>
    /// The user's approval of automatic NVIDIA game settings. The three hashes are 64-character
    /// lowercase SHA-256 hex; Generation counts approvals from 1.
    /// </summary>
    internal sealed class GameNvApprovalInput {
        internal bool Current, NvidiaScope, OnAc, PStateSelected, OpenGlSelected;
        internal long Generation;
        internal string EvidenceHash, MachineHash, PhysicalToken;
    }
}
