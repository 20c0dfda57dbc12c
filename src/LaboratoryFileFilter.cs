namespace PaviseApp
{
    internal static class LaboratoryFileFilter
    {
        internal const string ReceiptKey = "LabFileFilterReceiptV1";
        static readonly LaboratoryManualSettingsStore store = new LaboratoryManualSettingsStore(ReceiptKey);
        /// <summary>
        /// An unreadable store counts as holding a receipt, so recovery is assumed pending.
        /// </summary>
        internal static bool HasReceipt { get { string raw; return !store.Read(out raw) || raw.Length != 0; } }
    }
}
