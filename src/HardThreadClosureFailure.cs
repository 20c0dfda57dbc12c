/*
 * Marks a temporary source whose closure could not be confirmed. Contains searches an exception,
 * its inner chain and every child of an AggregateException for this type.
 */
using System;

namespace PaviseApp
{
    internal sealed class HardThreadClosureFailure : System.IO.IOException
    {
        internal HardThreadClosureFailure(string message) : base(message) { }
        internal HardThreadClosureFailure(string message, Exception inner) : base(message, inner) { }

        internal static bool Contains(Exception error)
        {
            if (error == null) { return false; }
            if (error is HardThreadClosureFailure) { return true; }
            AggregateException aggregate = error as AggregateException;
            if (aggregate != null)
            {
                foreach (Exception child in aggregate.InnerExceptions)
                {
                    if (Contains(child)) { return true; }
                }
                return false;
            }
            // Non-aggregate exceptions are followed through InnerException until it is null.
            return Contains(error.InnerException);
        }
    }
}
