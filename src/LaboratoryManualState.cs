namespace PaviseApp
{
    /// <summary>
    /// What a manual laboratory action may do now, for the page that shows it.
    /// </summary>
    internal sealed class LaboratoryManualState
    {
        internal bool CanApply, CanRestore, Applied, RestartRequired;
        internal string Summary = "", Reason = "", Failure = "";
    }
}
