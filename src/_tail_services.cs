namespace PaviseApp
{
    /// <summary>
    /// Level of one parsed log line: INFO/信息, PASS/成功, WARN/警告, FAIL/失败.
    /// </summary>
    internal enum LogEventSeverity
    {
        Info = 0,
        Success = 1,
        Warning = 2,
        Error = 3,
    }

    /// <summary>
    /// Foreground state of a running game session, kept by SessionForegroundTracker.
    /// </summary>
    internal enum SessionForegroundState
    {
        Unknown = 0,
        Game = 1,
        SwitchedOut = 2,
    }

    /// <summary>
    /// Kind of the per-user visual-effects owner. Manual is the current name of the quiesced
    /// manual owner: both spellings are one value, so records and stamps of either agree.
    /// </summary>
    internal enum SpiOwnerKind
    {
        Quiesced = 0,
        LegacyManual = 1,
        Manual = Quiesced,
    }

    /// <summary>
    /// What a held owner capability may do. Apply is the initial forward operation of a held
    /// owner, so it is the same value as Initial.
    /// </summary>
    internal enum SpiOwnerOperation
    {
        Initial = 0,
        Apply = Initial,
        Restore = 1,
        Metadata = 2,
    }

    /// <summary>
    /// Phase of the owner record, written as text.
    /// </summary>
    internal enum SpiOwnerPhase
    {
        Held = 0,
        RestoreOnly = 1,
        Closed = 2,
    }
}
