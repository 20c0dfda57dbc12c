namespace PaviseApp
{
    /// <summary>
    /// A thread that stayed at or above the tracker's share threshold for Windows consecutive
    /// windows; Mean is its average share of one processor over the kept windows.
    /// </summary>
    internal sealed class CoreThreadCandidate
    {
        internal int Tid;
        internal long Creation;
        internal int Windows;
        internal double Mean;
    }
}
