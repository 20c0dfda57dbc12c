using System.Globalization;

namespace PaviseApp
{
    /// <summary>
    /// Identifies one thread by its id and its creation time (FILETIME), so a reused id is a
    /// different thread. Immutable; Key is the ordinal dictionary key.
    /// </summary>
    internal sealed class HardThreadIdentity
    {
        internal readonly int Tid;
        internal readonly long Creation;
        internal readonly string Key;

        internal HardThreadIdentity(int tid, long creation)
        {
            Tid = tid;
            Creation = creation;
            Key = tid.ToString(CultureInfo.InvariantCulture) + ":" + creation.ToString(CultureInfo.InvariantCulture);
        }
    }
}
