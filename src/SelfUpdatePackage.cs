namespace PaviseApp
{
    /// <summary>
    /// One verified update as read from the signed manifest. ManifestText is the exact signed
    /// text, parsed again before any of the values are used for a download.
    /// </summary>
    internal sealed class SelfUpdatePackage
    {
        internal string Version;
        internal long Size;
        internal string Sha256;
        internal string[] DownloadUrls;
        internal string ManifestText;
    }
}
