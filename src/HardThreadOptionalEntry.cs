using System;
using System.Threading;

namespace PaviseApp
{
    /// <summary>
    /// Remembers whether an optional native entry point exists (the CPU Set mask queries need
    /// Windows 11). A missing entry reads as empty, not as a failure.
    /// </summary>
    internal sealed class HardThreadOptionalEntry
    {
        int missing;

        internal bool TryInvoke(Func<bool> call, out bool empty)
        {
            if (Volatile.Read(ref missing) != 0) { empty = true; return true; }
            try
            {
                empty = false;
                return call();
            }
            catch (EntryPointNotFoundException)
            {
                Volatile.Write(ref missing, 1);
                empty = true;
                return true;
            }
        }
    }
}
