using System;
using System.Threading;

namespace PaviseApp
{
    /// <summary>
    /// The game session's grant to one hard-affinity session: which process instance, which
    /// processors, whether other threads may be moved, and the rule it was granted for. Forward
    /// writes are allowed until Revoke; recovery until Dispose. EnterUse is a re-entrant exclusive
    /// lock that serialises every operation of the session.
    /// </summary>
    internal sealed class CriticalThreadTargetLease : IDisposable
    {
        internal readonly Guid SessionId;
        internal readonly int ProcessId;
        internal readonly long ProcessCreation;
        internal readonly string ExecutablePath;
        internal readonly ulong AllowedMask;
        internal readonly bool WorkerAvoidanceAllowed;
        internal readonly string OriginalRule;
        /// <summary>
        /// Absolute directory of the ledgers, the same root as GameAffinityJobLease.ThreadRecoveryRoot.
        /// </summary>
        internal readonly string CanonicalRoot;
        readonly object gate = new object();
        volatile bool revoked, disposed;

        internal CriticalThreadTargetLease(Guid sessionId, int processId, long processCreation, string executablePath,
            ulong allowedMask, bool workerAvoidanceAllowed, string originalRule, string canonicalRoot)
        {
            if (sessionId == Guid.Empty || processId <= 0 || processCreation <= 0 || string.IsNullOrEmpty(executablePath) ||
                string.IsNullOrEmpty(canonicalRoot) || !System.IO.Path.IsPathRooted(canonicalRoot))
                throw new ArgumentException("original target lease identity is incomplete");
            SessionId = sessionId;
            ProcessId = processId;
            ProcessCreation = processCreation;
            ExecutablePath = System.IO.Path.GetFullPath(executablePath);
            AllowedMask = allowedMask;
            WorkerAvoidanceAllowed = workerAvoidanceAllowed;
            OriginalRule = originalRule ?? "";
            CanonicalRoot = System.IO.Path.GetFullPath(canonicalRoot);
        }

        internal IDisposable EnterUse()
        {
            Monitor.Enter(gate);
            return new Use(gate);
        }

        internal void RequireActive()
        {
            if (revoked || disposed) throw new InvalidOperationException("原游戏会话的线程授权已结束");
        }

        internal void RequireRecovery()
        {
            if (disposed) throw new ObjectDisposedException("original target lease");
        }

        /// <summary>
        /// Ends forward writes (game exited or rule turned off); restore stays allowed.
        /// </summary>
        internal void Revoke() { revoked = true; }

        public void Dispose() { revoked = true; disposed = true; }

        /// <summary>Exits the entered monitor once; StopProof uses it too.</summary>
        internal sealed class Use : IDisposable
        {
            object held;
            internal Use(object held) { this.held = held; }
            public void Dispose()
            {
                object owned = held;
                held = null;
                if (owned != null) Monitor.Exit(owned);
            }
        }
    }
}
