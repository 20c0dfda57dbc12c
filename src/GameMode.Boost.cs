namespace PaviseApp {
    /// <summary>
    /// The per-match thread-boost, render-thread and NVIDIA parts of the game session, called by
    /// the guard loop in GameMode.cs.
    /// </summary>
    internal sealed partial class GameMode {
        partial void BeginMatchParts(GameDetection detection);
        partial void MaintainMatchParts();
        partial void EndMatchParts();
    }
}
