namespace PaviseApp
{
    /// <summary>
    /// Donation data carried by the version feed (UpdateResult.Donate). Optional; it gates
    /// nothing.
    /// </summary>
    internal sealed class DonateInfo
    {
    }
}
