namespace PaviseApp
{
    /// <summary>
    /// The older record that Smart Access Memory was switched on by this program.
    /// </summary>
    internal static class AmdSamTweak
    {
        internal static bool EnabledByPavise { get { return Settings.Load("AmdSamByPavise", false); } }
    }
}
