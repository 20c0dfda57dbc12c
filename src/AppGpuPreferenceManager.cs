using System.IO;

namespace PaviseApp;

sealed class AppGpuPreferenceChange
{
    internal readonly AppGpuPreferenceManager Owner;
    internal readonly string CurrentRaw;        // raw GpuPreference value

    public readonly string ExePath;
    public readonly string Name;
    public readonly string CurrentPreference;
    public readonly bool NeedsConfirmation;
    public readonly bool AlreadyLowPower;

    internal AppGpuPreferenceChange(AppGpuPreferenceManager owner, string path,
                                    string current)
    {
        Owner = owner;
        ExePath = path;
        Name = Path.GetFileNameWithoutExtension(path);
        CurrentRaw = current;
        // Only the GpuPreference field is read from the raw value; CurrentRaw keeps the whole
        // string.
        CurrentPreference = PrefFieldText.ReadField(current, "GpuPreference");
        AlreadyLowPower = CurrentPreference == "1";
        // An empty or null raw value has nothing to overwrite, so only a different existing
        // preference needs confirmation.
        NeedsConfirmation = !AlreadyLowPower && !string.IsNullOrEmpty(current);
    }
}

sealed class AppGpuPreferenceEntry
{
    public readonly string ExePath;
    public readonly string Name;
    public readonly string CurrentPreference;
    public readonly AppGpuPreferenceState State;
    public readonly bool ReadFailed;
    public readonly bool CanForget;

    internal AppGpuPreferenceEntry(string path, string name,
        AppGpuPreferenceState state, string current, bool readFailed)
    {
        ExePath = path;
        Name = name;
        State = state;
        CurrentPreference = PrefFieldText.ReadField(current, "GpuPreference");
        ReadFailed = readFailed;
        // Only pending or externally changed entries can be forgotten; every other state keeps its
        // record.
        CanForget = state == AppGpuPreferenceState.PendingApply
                    || state == AppGpuPreferenceState.PendingRestore
                    || state == AppGpuPreferenceState.ExternalChange;
    }
}

/// <summary>
/// Per-application GPU preference ("GpuPreference=1;" power saving) for executables, over the
/// registry control and its ownership ledger. Changes and entries it produces name it as Owner.
/// </summary>
sealed class AppGpuPreferenceManager
{
    internal readonly IAppGpuPreferenceControl Control;
    internal readonly IAppGpuPreferenceLedger Ledger;

    internal AppGpuPreferenceManager(IAppGpuPreferenceControl control, IAppGpuPreferenceLedger ledger)
    {
        Control = control;
        Ledger = ledger;
    }
}
