namespace PaviseApp
{
    /// <summary>
    /// A settled ledger snapshot: root, target, revision and the file hashes (JournalHash is null
    /// at revision 0, ControlHash null when no game thread control was declared).
    /// </summary>
    internal sealed class HardThreadSettledSource
    {
        internal readonly string Root;
        internal readonly HardThreadTarget Target;
        internal readonly long Revision;
        internal readonly string JournalHash;
        internal readonly string ControlHash;

        internal HardThreadSettledSource(string root, HardThreadTarget target, long revision, string journalHash, string controlHash)
        {
            Root = root;
            Target = target;
            Revision = revision;
            JournalHash = journalHash;
            ControlHash = controlHash;
        }
    }
}
