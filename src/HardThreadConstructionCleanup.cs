/*
 * Disposes an original resource and turns disposal errors into HardThreadClosureFailure, so
 * callers can detect them with HardThreadClosureFailure.Contains. CloseOwned wraps a lone disposal
 * error. CloseFailed reports the construction cause together with the closure failure.
 * AcquireAndRelease always runs release, even when acquire throws.
 */
using System;
using System.Runtime.ExceptionServices;

namespace PaviseApp
{
    internal static class HardThreadConstructionCleanup
    {
        internal static void CloseOwned(IDisposable original)
        {
            try { original.Dispose(); }
            catch (Exception inner)
            {
                throw new HardThreadClosureFailure("Original temporary source closure is unconfirmed", inner);
            }
        }

        internal static void CloseFailed(IDisposable original, Exception cause)
        {
            try { original.Dispose(); }
            catch (Exception inner)
            {
                // The construction cause comes first in the aggregate, so it is not lost behind
                // the disposal error.
                throw new AggregateException(
                    "Original pin construction failed with unconfirmed cleanup",
                    new Exception[] { cause, new HardThreadClosureFailure("Unassigned original pin closure is unconfirmed", inner) });
            }
        }

        internal static void AcquireAndRelease(Action acquire, Action release)
        {
            Exception acquisition = null;
            // The acquire error is held back so that release still runs.
            try { acquire(); } catch (Exception error) { acquisition = error; }
            try { release(); }
            catch (Exception cleanup)
            {
                if (acquisition != null)
                {
                    throw new AggregateException(
                        "Original acquisition and cleanup both failed",
                        new Exception[] { acquisition, cleanup });
                }
                // When only release failed, its original exception is rethrown unchanged.
                throw;
            }
            // The acquire error is rethrown with its original stack trace, and only after release
            // has succeeded.
            if (acquisition != null) { ExceptionDispatchInfo.Capture(acquisition).Throw(); }
        }
    }
}
