namespace PaviseApp
{
    internal static class HardThreadHistoricalPolicy
    {
        /// <summary>
        /// Returns a deep copy at the next revision with every live row marked Gone; the source
        /// journal is left unchanged.
        /// </summary>
        internal static HardThreadJournal MarkGone(HardThreadJournal journal, HardThreadGoneReason reason)
        {
            HardThreadJournal gone = journal.Clone();
            gone.Revision = checked(journal.Revision + 1L);
            foreach (HardThreadReceipt row in gone.Rows)
            {
                if (row.Terminal) continue;
                row.Phase = HardThreadPhase.Gone;
                row.Detail = "gone: " + reason;
            }
            return gone;
        }
    }
}
