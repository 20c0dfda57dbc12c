/*
 * Holds an immutable pairing of a thread identity with a ulong mask; both fields are fixed when it
 * is constructed.
 */
using System.Runtime.CompilerServices;

namespace PaviseApp
{
    internal sealed class HardThreadChoice
    {
        internal readonly HardThreadIdentity Thread;
        internal readonly ulong Mask;

        internal HardThreadChoice(HardThreadIdentity thread, ulong mask)
        {
            Thread = thread;
            Mask = mask;
        }
    }
}
