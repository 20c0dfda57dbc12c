using System;

namespace PaviseApp
{
    /// <summary>
    /// The game process one hard-thread session works on: session id, pid, process birth,
    /// full executable path and the processor mask the session may use.
    /// </summary>
    internal sealed class HardThreadTarget
    {
        internal readonly Guid SessionId;
        internal readonly int ProcessId;
        internal readonly long ProcessCreation;
        internal readonly string ExecutablePath;
        internal readonly ulong AllowedMask;

        internal HardThreadTarget(Guid sessionId, int processId, long processCreation, string executablePath, ulong allowedMask)
        {
            SessionId = sessionId;
            ProcessId = processId;
            ProcessCreation = processCreation;
            ExecutablePath = executablePath;
            AllowedMask = allowedMask;
        }

        internal bool Same(HardThreadTarget other)
        {
            return other != null && SessionId == other.SessionId && ProcessId == other.ProcessId &&
                ProcessCreation == other.ProcessCreation && AllowedMask == other.AllowedMask &&
                string.Equals(ExecutablePath, other.ExecutablePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
