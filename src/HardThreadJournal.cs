using System.Collections.Generic;

namespace PaviseApp
{
    /// <summary>
    /// The ledger of one session. Revision 0 means nothing was saved yet.
    /// </summary>
    internal sealed class HardThreadJournal
    {
        internal HardThreadTarget Target;
        internal long Revision;
        internal string SourceNonce;
        internal string SourceScopeHash;
        internal bool ControlDeclared;
        internal readonly List<HardThreadReceipt> Rows = new List<HardThreadReceipt>();

        /// <summary>
        /// Deep copy: a new row list with cloned rows; the target is shared by reference.
        /// </summary>
        internal HardThreadJournal Clone()
        {
            HardThreadJournal copy = new HardThreadJournal { Target = Target, Revision = Revision, SourceNonce = SourceNonce, SourceScopeHash = SourceScopeHash, ControlDeclared = ControlDeclared };
            foreach (HardThreadReceipt row in Rows) copy.Rows.Add(row == null ? null : row.Clone());
            return copy;
        }
    }
}
