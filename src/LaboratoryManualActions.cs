using System;
using System.Threading;

namespace PaviseApp
{
    /// <summary>
    /// Manual laboratory actions run through Run, so Busy tells a reset that one is in flight.
    /// </summary>
    internal static class LaboratoryManualActions
    {
        static int running;
        internal static bool Busy { get { return Volatile.Read(ref running) != 0; } }
        internal static T Run<T>(Func<T> action)
        {
            Interlocked.Increment(ref running);
            try { return action(); }
            finally { Interlocked.Decrement(ref running); }
        }
    }
}
