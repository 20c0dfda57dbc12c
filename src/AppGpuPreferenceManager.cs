/*
 * Sets chosen executables to the power-saving GPU preference in the per-user registry and keeps a
 * ledger of each change so it can be undone. Preview reads the current value into a change object;
 * Apply records a pending entry, saves the ledger, then writes by compare-and-exchange and marks
 * the record Owned or drops it. Restore writes the original back only while the value still equals
 * what was applied, Forget drops records without touching the registry, and Entries compares
 * records with live values. Apply, Restore and Forget take a shared gate without waiting and
 * return Busy when it is held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace PaviseApp;

/// <summary>
/// Snapshot from Preview; Apply uses CurrentRaw as the expected value, so any change after the
/// preview makes the write report Changed.
/// </summary>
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
        CurrentPreference = PrefFieldText.ReadField(current, "GpuPreference");
        // Power saving is the field value "1", matching the manager's PowerSaving constant.
        AlreadyLowPower = CurrentPreference == "1";
        // Only an existing raw value that is not already power saving needs confirmation; an
        // absent or empty value can be applied directly.
        NeedsConfirmation = !AlreadyLowPower && !string.IsNullOrEmpty(current);
    }
}

/// <summary>
/// Read-only view of one ledger record with its live value, built by Entries.
/// </summary>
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
        // Only pending and outside-changed entries may be forgotten; Owned and already-low-power
        // ones go through Restore.
        CanForget = state == AppGpuPreferenceState.PendingApply
                    || state == AppGpuPreferenceState.PendingRestore
                    || state == AppGpuPreferenceState.ExternalChange;
    }
}

/// <summary>
/// Per-application GPU preference ("GpuPreference=1;" power saving) for executables, over the
/// registry control and its ownership ledger. Changes and entries it produces name it as Owner.
/// The ledger is written before each registry change, and a change is undone only while the value
/// still reads as this manager wrote it.
/// </summary>
sealed class AppGpuPreferenceManager
{
    internal const string LedgerKey = "AppGpuPreferencesV1";
    const string Field = "GpuPreference", PowerSaving = "1";
    internal readonly IAppGpuPreferenceControl Control;
    internal readonly IAppGpuPreferenceLedger Ledger;
    /// <summary>
    /// Serializes ledger read-modify-write in Apply, Restore and Forget; Preview and Entries read
    /// without it.
    /// </summary>
    readonly object gate = new object();

    /// <summary>The program's manager over HKCU DirectX UserGpuPreferences and its Settings ledger.</summary>
    internal static readonly AppGpuPreferenceManager Shared =
        new AppGpuPreferenceManager(new NativeControl(), new OptionalServiceSettingsLedger(LedgerKey));

    internal AppGpuPreferenceManager(IAppGpuPreferenceControl control, IAppGpuPreferenceLedger ledger)
    {
        Control = control;
        Ledger = ledger;
    }

    /// <summary>
    /// Original is the raw value before the change (null if absent) and Applied the value written;
    /// both feed the compare-and-exchange in each direction.
    /// </summary>
    sealed class Record { internal string Path, Original, Applied; internal AppGpuPreferenceState State; }

    /// <summary>Reads the current value of path and describes the change to power saving.</summary>
    internal AppGpuPreferenceResult Preview(string path, out AppGpuPreferenceChange change)
    {
        change = null;
        if (!Control.Supported) return AppGpuPreferenceResult.Unsupported;
        if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !Control.IsExecutablePresent(path))
            return AppGpuPreferenceResult.InvalidPath;
        List<Record> records;
        if (!Load(out records)) return AppGpuPreferenceResult.JournalFailed;
        if (Find(records, path) != null) return AppGpuPreferenceResult.AlreadyPresent;
        string current;
        if (!Control.TryRead(path, out current)) return AppGpuPreferenceResult.ReadFailed;
        change = new AppGpuPreferenceChange(this, path, current);
        return change.NeedsConfirmation ? AppGpuPreferenceResult.NeedsConfirmation : AppGpuPreferenceResult.Success;
    }

    /// <summary>Writes power saving for a previewed change; a changed value since the preview is left alone.</summary>
    internal AppGpuPreferenceResult Apply(AppGpuPreferenceChange change, bool confirmed)
    {
        // A change from another manager instance is refused, so its snapshot is never applied to
        // this ledger.
        if (change == null || change.Owner != this) return AppGpuPreferenceResult.InvalidPath;
        if (change.NeedsConfirmation && !confirmed) return AppGpuPreferenceResult.NeedsConfirmation;
        // TryEnter does not wait; a concurrent operation gets Busy.
        if (!Monitor.TryEnter(gate)) return AppGpuPreferenceResult.Busy;
        try
        {
            List<Record> records;
            if (!Load(out records)) return AppGpuPreferenceResult.JournalFailed;
            // Any pending record blocks new writes until Restore or Forget resolves it.
            if (records.Exists(r => r.State == AppGpuPreferenceState.PendingApply || r.State == AppGpuPreferenceState.PendingRestore)) return AppGpuPreferenceResult.RecoveryPending;
            // Rechecked under the lock, since another call may have recorded the path after the
            // preview.
            if (Find(records, change.ExePath) != null) return AppGpuPreferenceResult.AlreadyPresent;
            // An app already on power saving is only listed; nothing is written or owned.
            var record = new Record { Path = change.ExePath, Original = change.CurrentRaw,
                Applied = change.AlreadyLowPower ? change.CurrentRaw : PrefFieldText.MergeField(change.CurrentRaw, Field, PowerSaving),
                State = change.AlreadyLowPower ? AppGpuPreferenceState.AlreadyLowPower : AppGpuPreferenceState.PendingApply };
            // The pending record is saved before the registry write, so an interrupted write still
            // leaves a ledger entry.
            records.Add(record);
            if (!Save(records)) return AppGpuPreferenceResult.JournalFailed;
            if (change.AlreadyLowPower) return AppGpuPreferenceResult.Success;
            // Writes Applied only if the registry still holds Original.
            AppGpuPreferenceWriteResult written = Control.CompareExchange(record.Path, record.Original, record.Applied);
            if (written == AppGpuPreferenceWriteResult.Written) record.State = AppGpuPreferenceState.Owned;
            // A write whose effect is unknown keeps its pending record for Restore.
            else if (written != AppGpuPreferenceWriteResult.Unknown) records.Remove(record);
            // Unknown skips the save, so the PendingApply record stays in the ledger; Written and
            // removed outcomes are persisted.
            if (written != AppGpuPreferenceWriteResult.Unknown && !Save(records)) return AppGpuPreferenceResult.JournalFailed;
            // Written maps to Success, Changed to Changed, and NotIssued or Unknown to
            // WriteFailed.
            return written == AppGpuPreferenceWriteResult.Written ? AppGpuPreferenceResult.Success
                : written == AppGpuPreferenceWriteResult.Changed ? AppGpuPreferenceResult.Changed : AppGpuPreferenceResult.WriteFailed;
        }
        finally { Monitor.Exit(gate); }
    }

    /// <summary>The recorded apps with their current preference; an owned value changed since is an outside change.</summary>
    internal List<AppGpuPreferenceEntry> Entries()
    {
        var entries = new List<AppGpuPreferenceEntry>();
        List<Record> records;
        // A ledger that cannot be loaded yields an empty list, same as no records.
        if (!Load(out records)) return entries;
        foreach (Record record in records)
        {
            string current;
            bool read = Control.TryRead(record.Path, out current);
            AppGpuPreferenceState state = record.State;
            // Owned records are checked against the live value: a different reading becomes
            // ExternalChange; a matching or unreadable value with the executable missing becomes
            // CleanupPending. Stored states are not changed here.
            if (state == AppGpuPreferenceState.Owned && read && current != record.Applied) state = AppGpuPreferenceState.ExternalChange;
            else if (state == AppGpuPreferenceState.Owned && !Control.IsExecutablePresent(record.Path)) state = AppGpuPreferenceState.CleanupPending;
            // ReadFailed marks entries whose value could not be read; their CurrentPreference
            // comes from null.
            entries.Add(new AppGpuPreferenceEntry(record.Path, Path.GetFileNameWithoutExtension(record.Path), state, read ? current : null, !read));
        }
        return entries;
    }

    /// <summary>Puts back the original value of path while it still reads as applied, and drops its record.</summary>
    internal AppGpuPreferenceResult Restore(string path)
    {
        if (!Monitor.TryEnter(gate)) return AppGpuPreferenceResult.Busy;
        try
        {
            List<Record> records;
            if (!Load(out records)) return AppGpuPreferenceResult.JournalFailed;
            Record record = Find(records, path);
            if (record == null) return AppGpuPreferenceResult.NotFound;
            string current = null;
            // An app that was already on power saving was never written, so only its record goes.
            if (record.State != AppGpuPreferenceState.AlreadyLowPower && !Control.TryRead(record.Path, out current)) return AppGpuPreferenceResult.ReadFailed;
            // When the value already equals Original there is nothing to write, e.g. a
            // PendingApply whose write never landed, and only the record is dropped.
            if (record.State != AppGpuPreferenceState.AlreadyLowPower && current != record.Original)
            {
                // Neither original nor applied: an outside change, reported as Changed with the
                // record kept.
                if (current != record.Applied) return AppGpuPreferenceResult.Changed;
                AppGpuPreferenceState before = record.State;
                // PendingRestore is saved before the write so an interrupted restore stays visible
                // and blocks Apply.
                record.State = AppGpuPreferenceState.PendingRestore;
                if (!Save(records)) return AppGpuPreferenceResult.JournalFailed;
                AppGpuPreferenceWriteResult written = Control.CompareExchange(record.Path, record.Applied, record.Original);
                if (written != AppGpuPreferenceWriteResult.Written)
                {
                    // Only NotIssued, where nothing was written, reverts the state; Changed and
                    // Unknown leave PendingRestore in the ledger.
                    if (written == AppGpuPreferenceWriteResult.NotIssued) { record.State = before; Save(records); }
                    return written == AppGpuPreferenceWriteResult.Changed ? AppGpuPreferenceResult.Changed : AppGpuPreferenceResult.WriteFailed;
                }
            }
            records.Remove(record);
            return Save(records) ? AppGpuPreferenceResult.Success : AppGpuPreferenceResult.JournalFailed;
        }
        finally { Monitor.Exit(gate); }
    }

    /// <summary>Drops the record of a pending or outside-changed entry without touching the registry.</summary>
    internal AppGpuPreferenceResult Forget(string path)
    {
        // Entries runs before taking the gate and reads the registry to decide the state used for
        // the check.
        AppGpuPreferenceEntry entry = Entries().Find(e => string.Equals(e.ExePath, path, StringComparison.OrdinalIgnoreCase));
        if (entry == null) return AppGpuPreferenceResult.NotFound;
        // Non-forgettable states are refused with RecoveryPending.
        if (!entry.CanForget) return AppGpuPreferenceResult.RecoveryPending;
        if (!Monitor.TryEnter(gate)) return AppGpuPreferenceResult.Busy;
        try
        {
            List<Record> records;
            if (!Load(out records)) return AppGpuPreferenceResult.JournalFailed;
            // If the record vanished since Entries, Remove is a no-op and the unchanged list is
            // saved.
            records.Remove(Find(records, path));
            return Save(records) ? AppGpuPreferenceResult.Success : AppGpuPreferenceResult.JournalFailed;
        }
        finally { Monitor.Exit(gate); }
    }

    /// <summary>Restores every recorded app (reset); true when no record is left.</summary>
    internal bool RestoreAll()
    {
        // Paths come from one load; each Restore reloads the ledger under the gate.
        List<Record> records;
        if (!Load(out records)) return false;
        bool all = true;
        // &= does not short-circuit, so every record is attempted even after a failure; Busy or
        // Changed results make the return false.
        foreach (Record record in records) all &= Restore(record.Path) == AppGpuPreferenceResult.Success;
        return all;
    }

    static Record Find(List<Record> records, string path)
    {
        return records.Find(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
    }

    // One line per app: "state|path|original|applied", texts in Base64 and "-" for an absent value.
    static string Pack(string value) { return value == null ? "-" : Convert.ToBase64String(Encoding.UTF8.GetBytes(value)); }
    /// <summary>
    /// Invalid Base64 throws FormatException, which Load catches.
    /// </summary>
    static string Unpack(string value) { return value == "-" ? null : Encoding.UTF8.GetString(Convert.FromBase64String(value)); }

    /// <summary>
    /// All-or-nothing: a failed read, a null text or any malformed line fails the whole load, so no
    /// operation runs on partial records.
    /// </summary>
    bool Load(out List<Record> records)
    {
        records = new List<Record>();
        string raw;
        try
        {
            if (!Ledger.TryRead(out raw) || raw == null) return false;
            // Empty lines are dropped, so an empty ledger loads as zero records.
            foreach (string line in raw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split('|');
                int state;
                if (parts.Length != 4 || !int.TryParse(parts[0], out state) || !Enum.IsDefined(typeof(AppGpuPreferenceState), state)) return false;
                records.Add(new Record { State = (AppGpuPreferenceState)state, Path = Unpack(parts[1]), Original = Unpack(parts[2]), Applied = Unpack(parts[3]) });
            }
            return true;
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Writes the text and reads it back; success requires the stored text to equal what was
    /// written.
    /// </summary>
    bool Save(List<Record> records)
    {
        var lines = new List<string>();
        // Base64 never contains '|' or a newline, so the splits in Load stay unambiguous.
        foreach (Record r in records) lines.Add((int)r.State + "|" + Pack(r.Path) + "|" + Pack(r.Original) + "|" + Pack(r.Applied));
        string text = string.Join("\n", lines.ToArray()), back;
        return Ledger.TryWrite(text) && Ledger.TryRead(out back) && back == text;
    }

    /// <summary>HKCU\Software\Microsoft\DirectX\UserGpuPreferences, one string value per executable path.</summary>
    sealed class NativeControl : IAppGpuPreferenceControl
    {
        const string Key = @"Software\Microsoft\DirectX\UserGpuPreferences";
        // The per-app graphics preference exists from Windows 10 1803 (build 17134).
        public bool Supported { get { return Native.OsBuild() >= 17134; } }
        public bool IsExecutablePresent(string path) { return File.Exists(path); }
        /// <summary>
        /// A missing key or value reads as success with null; a non-string value or an exception
        /// reads as failure.
        /// </summary>
        public bool TryRead(string path, out string value)
        {
            value = null;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key))
                {
                    object raw = key == null ? null : key.GetValue(path);
                    value = raw as string;
                    return raw == null || value != null;
                }
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Returns NotIssued when the first read fails, Changed when the value differs from
        /// expected, and Written only when a re-read shows the replacement.
        /// </summary>
        public AppGpuPreferenceWriteResult CompareExchange(string path, string expected, string replacement)
        {
            string current;
            if (!TryRead(path, out current)) return AppGpuPreferenceWriteResult.NotIssued;
            if (current != expected) return AppGpuPreferenceWriteResult.Changed;
            try
            {
                // CreateSubKey opens or creates the key; a null replacement deletes the value,
                // restoring an absent original.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
                    if (replacement == null) key.DeleteValue(path, false); else key.SetValue(path, replacement, RegistryValueKind.String);
            }
            catch (Exception) { return AppGpuPreferenceWriteResult.Unknown; }
            // After a thrown write or a mismatching re-read the result is Unknown, since the
            // stored value is not confirmed.
            return TryRead(path, out current) && current == replacement ? AppGpuPreferenceWriteResult.Written : AppGpuPreferenceWriteResult.Unknown;
        }
    }
}
