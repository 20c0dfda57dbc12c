using System;

namespace PaviseApp
{
    /// <summary>
    /// A typed hard-affinity failure; Recover asks the caller to restore every row.
    /// </summary>
    internal sealed class HardThreadOperationException : Exception
    {
        internal readonly HardThreadFailureKind Kind;
        internal readonly bool Recover;

        internal HardThreadOperationException(HardThreadFailureKind kind, string message, bool recover)
            : base(message)
        {
            Kind = kind;
            Recover = recover;
        }
    }
}
