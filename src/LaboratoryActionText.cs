namespace PaviseApp
{
    internal static class LaboratoryActionText
    {
        internal static string Pick(string zh, string en, string ja) { return ThreadLayoutDescriptions.Text(zh, en, ja); }
    }
}
