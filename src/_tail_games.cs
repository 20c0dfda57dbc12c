using System;

namespace PaviseApp
{
    /// <summary>
    /// Values are the saved scene numbers: 0 and 1 are current (PresetValue.IsValid); Handheld and
    /// Extreme keep their legacy raw numbers so they stay retired.
    /// </summary>
    internal enum PerformancePreset
    {
        Standard = 0,
        Competitive = 1,
        Handheld = 4,
        Extreme = 6,
    }

    internal enum PolicyValueKind
    {
        Toggle,
        Choice,
    }

    /// <summary>
    /// Why a process is governed in the current sweep; one process may carry several reasons.
    /// </summary>
    [Flags]
    internal enum SuppressReason
    {
        None = 0,
        Background = 1,
    }

    /// <summary>
    /// The whitelist file stores the member name, so members must not be renamed.
    /// </summary>
    internal enum WhitelistRuleKind
    {
        Name,
        Path,
        Family,
        Service,
        Preset,
    }
}
