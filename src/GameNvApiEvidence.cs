namespace PaviseApp {
    /// <summary>
    /// What an observer saw about the graphics API of one game image on one physical GPU.
    /// </summary>
    internal sealed class GameNvApiEvidence {
        internal GameNvApi Api;
        internal GameNvApiEvidenceKind Kind;
        internal string ExecutableHash, SourceVersion, PhysicalToken;
        internal bool Nvidia;
    }
}
