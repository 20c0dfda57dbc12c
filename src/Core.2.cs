/*
 * Keeps a reversible record while removing boot-entry clock values and rolls back any step that
 * cannot be verified. It also decides whether a laptop-only power policy applies, tracks
 * per-action failure backoff within a session, and screens file system filter instances before
 * they are offered as targets. ClockRepairController does its receipt and native work under one
 * lock. Apply writes an "intent" receipt before touching anything and increases Attempted before
 * each delete. Restore puts back only the first Attempted values, and only those it finds absent.
 * RecoverInterrupted leaves "applied" receipts alone and rolls back any other phase.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Threading;
using System.Runtime.InteropServices;

namespace PaviseApp
{
/// <summary>
/// One instance holds the store, the native accessor and the conflict check. Every public entry
/// point takes gate, and Apply's nested Restore call re-enters the same lock on the same thread.
/// </summary>
internal sealed class ClockRepairController
{
    /// <summary>
    /// Serialises receipt reads and writes with native reads and changes, so Inspect never sees a
    /// half-written receipt from Apply or Restore.
    /// </summary>
    private readonly object gate = new object();
    /// <summary>
    /// Returns true when another feature claims these settings. Apply and Restore refuse to write
    /// while it holds, and Apply re-checks it before each delete.
    /// </summary>
    private readonly Func<bool> conflictingOwner;
    private readonly ILaboratoryManualStore store;
    private readonly IClockRepairNative native;
    internal ClockRepairController(IClockRepairNative native,
        ILaboratoryManualStore store, Func<bool> conflictingOwner)
    {
        this.native = native;
        this.store = store;
        this.conflictingOwner = conflictingOwner;
    }
    private static string T(string zh, string en, string ja)
    {
        return LaboratoryActionText.Pick(zh, en, ja);
    }
    private static string BadReceipt { get {
        return T("计时恢复记录不可读或损坏，已保留记录", "Clock recovery record is unreadable or damaged; retained", "時刻復元記録を読み取れないか破損しています。記録は保持します"); } }
    /// <summary>
    /// A failed store read counts as having a receipt, so an unreadable store is never mistaken for
    /// "nothing to restore".
    /// </summary>
    internal bool HasReceipt { get { lock (gate) {
        string value; return !store.Read(out value) || !string.IsNullOrEmpty(value); } } }
    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, this is true for an unreadable store, or for a
    /// non-empty record that fails to parse or is in any phase other than "applied". An empty
    /// record gives false.
    /// </summary>
    internal bool HasUnfinishedRecovery { get { lock (gate) {
        string value; ClockRepairReceipt receipt;
        return !store.Read(out value) || !string.IsNullOrEmpty(value)
            && (!ClockRepairReceipt.TryParse(value, out receipt) ||
            receipt.Phase != "applied"); } } }
    /// <summary>
    /// Three outcomes: an empty stored value returns true with receipt null (no record), a parsed
    /// value returns true with the receipt, and an unreadable or unparsable value returns false
    /// with BadReceipt.
    /// </summary>
    private bool ReadReceipt(out ClockRepairReceipt receipt, out string error)
    {
        receipt = null; error = "";
        string value;
        if (!store.Read(out value) || !string.IsNullOrEmpty(value) &&
            !ClockRepairReceipt.TryParse(value, out receipt))
        { error = BadReceipt; return false; }
        return true;
    }
    /// <summary>
    /// The snapshot must carry a parseable, non-empty entry id. When a receipt is given, that id
    /// must also equal the recorded one. For example, a receipt made on entry A while entry B is
    /// now current fails here, so no step writes to B.
    /// </summary>
    private bool Current(ClockRepairReceipt receipt,
        out ClockRepairSnapshot snapshot, out string error)
    {
        if (!native.Read(out snapshot, out error)) return false;
        Guid entry;
        Guid recorded;
        if (snapshot == null || !Guid.TryParse(snapshot.EntryId, out entry) ||
            entry == Guid.Empty || (receipt != null && (!Guid.TryParse(
            receipt.EntryId, out recorded) || entry != recorded)))
        {
            error = T("当前启动项已变化；未修改其他启动项",
                "The current boot entry changed; no other entry was modified",
                "現在の起動項目が変更されています。他の項目は変更しません");
            return false;
        }
        return true;
    }
    /// <summary>
    /// Checks run in a fixed order: record readability, conflicting owner, current entry, then
    /// either the receipt's state or a scan for values Forced reports. The first failing check
    /// decides the returned state.
    /// </summary>
    internal LaboratoryManualState Inspect()
    {
        lock (gate)
        {
            ClockRepairReceipt receipt;
            string failure;
            // A damaged record still offers CanRestore, so the user can reach Restore, which then
            // reports the same read failure.
            if (!ReadReceipt(out receipt, out failure))
                return new LaboratoryManualState { CanRestore = true,
                    Failure = failure, Reason = failure };
            if (receipt != null && conflictingOwner())
                return new LaboratoryManualState { Reason = T(
                    "请先关闭计时器恒定节拍并恢复其配置；原计时记录已保留",
                    "Turn off Constant timer tick and restore its configuration first; original clock record retained",
                    "先に固定タイマーティックをオフにして復元してください。元の時刻記録は保持します") };
            ClockRepairSnapshot snapshot;
            // Restore stays possible only if a receipt exists, because a mismatched entry with no
            // receipt leaves nothing to put back.
            if (!Current(receipt, out snapshot, out failure))
                return new LaboratoryManualState { CanRestore = receipt != null,
                    Failure = failure, Reason = failure };
            if (receipt != null)
            {
                // Apply removes each recorded value, so any recorded key showing up again in the
                // snapshot means something outside this code wrote it. This checks every recorded
                // value, not just the first Attempted.
                bool unchanged = true;
                foreach (KeyValuePair<uint, ulong> value in receipt.Values)
                    if (snapshot.Values.ContainsKey(value.Key)) unchanged = false;
                // A restart counts as pending while the boot identity still matches the one
                // recorded at Apply, or when the current identity cannot be validated at all.
                bool sameBoot = string.Equals(receipt.Boot, snapshot.BootIdentity,
                    StringComparison.Ordinal);
                return new LaboratoryManualState {
                    Applied = receipt.Phase == "applied" && unchanged,
                    CanRestore = true,
                    RestartRequired = receipt.Phase == "applied" &&
                        (sameBoot || !BootSessionIdentity.Valid(snapshot.BootIdentity)),
                    Summary = receipt.Phase != "applied"
                        ? T("计时配置恢复尚未完成", "Clock configuration recovery is pending", "時刻設定の復元が未完了です")
                        : !unchanged ? T("检测到外部计时配置变化",
                        "External clock configuration changes detected", "外部による時刻設定の変更を検出しました")
                        : !BootSessionIdentity.Valid(snapshot.BootIdentity)
                        ? T("配置已修复 · 尚未核验电脑重启",
                        "Configuration repaired · PC restart not yet verified", "設定を修復しました・PC再起動は未確認です")
                        : sameBoot ? T("配置已修复 · 重启电脑生效",
                        "Configuration repaired · PC restart required", "設定を修復しました・PCの再起動が必要です")
                        : T("计时配置已修复", "Clock configuration repaired", "時刻設定を修復済みです"),
                    Reason = receipt.Phase != "applied" || !unchanged
                        ? T("请先恢复原配置；不会覆盖其他工具的修改",
                        "Restore the original configuration first; external edits are preserved", "元の設定を先に復元してください。外部変更は保持します")
                        : "" };
            }
            if (conflictingOwner())
                return new LaboratoryManualState { Reason = T("请先关闭计时器恒定节拍并恢复其配置",
                    "Turn off Constant timer tick and restore its configuration first",
                    "先に固定タイマーティックをオフにして設定を復元してください") };
            // Apply needs a valid boot identity to record, so without one nothing is offered.
            if (!BootSessionIdentity.Valid(snapshot.BootIdentity))
                return new LaboratoryManualState { Reason = T("无法核验本次启动身份",
                    "The current boot identity could not be verified", "現在の起動識別情報を確認できません") };
            // One value that Forced reports is enough to offer Apply. The summary does not say how
            // many were found.
            foreach (KeyValuePair<uint, ulong> value in snapshot.Values)
                if (ClockRepairNative.Forced(value.Key, value.Value))
                    return new LaboratoryManualState { CanApply = true,
                        Summary = T("发现强制平台计时或 TSC 同步覆盖",
                        "Forced platform clock or TSC synchronization overrides found",
                        "プラットフォーム時計またはTSC同期の強制設定を検出しました") };
            return new LaboratoryManualState { Reason = T("当前未发现待修复的强制计时配置",
                "No forced clock configuration needs repair", "修復が必要な強制時刻設定はありません") };
        }
    }
    /// <summary>
    /// Order: refuse if a record exists or another owner holds the settings, snapshot the entry,
    /// save the intent, then delete and read back each value. On any failure after the intent is
    /// saved, it rolls back through Restore.
    /// </summary>
    internal bool Apply(out string error)
    {
        lock (gate)
        {
            ClockRepairReceipt existing;
            if (!ReadReceipt(out existing, out error)) return false;
            if (existing != null)
            {
                error = T("请先恢复已有计时配置记录",
                    "Restore the existing clock configuration record first", "既存の時刻設定記録を先に復元してください"); return false;
            }
            if (conflictingOwner())
            {
                error = T("计时器恒定节拍正在管理相关配置",
                    "Constant timer tick already owns these settings", "固定タイマーティックが関連設定を管理しています");
                return false;
            }
            ClockRepairSnapshot current;
            if (!Current(null, out current, out error)) return false;
            if (!BootSessionIdentity.Valid(current.BootIdentity))
            {
                error = T("无法核验本次启动身份",
                    "The current boot identity could not be verified", "現在の起動識別情報を確認できません"); return false;
            }
            // EntryId and Boot tie the record to this entry and boot. Current later rejects other
            // entries, and Inspect compares Boot to tell whether a restart has happened.
            ClockRepairReceipt receipt = new ClockRepairReceipt {
                Phase = "intent", EntryId = current.EntryId, Boot = current.BootIdentity };
            // Values are collected in ClockRepairNative.Types order, and only those present and
            // reported Forced. Restore relies on this order through Attempted.
            foreach (uint type in ClockRepairNative.Types)
            {
                ulong value;
                if (current.Values.TryGetValue(type, out value) &&
                    ClockRepairNative.Forced(type, value))
                    receipt.Values.Add(new KeyValuePair<uint, ulong>(type, value));
            }
            if (receipt.Values.Count == 0)
            {
                error = T("当前未发现待修复的强制计时配置", "No forced clock configuration needs repair", "修復が必要な強制時刻設定はありません");
                return false;
            }
            // The original values are persisted before any change, so a crash after this point
            // leaves a record that RecoverInterrupted can act on.
            if (!store.Write(receipt.Encode()))
            {
                error = T("无法持久保存原计时配置；未执行修改", "Original clock settings could not be saved; no changes made", "元の時刻設定を保存できません。変更していません"); return false;
            }
            // Before each delete, the value must still be present and equal to what was recorded,
            // so a change made by another writer mid-run triggers rollback instead of being
            // removed.
            for (int i = 0; i < receipt.Values.Count; i++)
            {
                ClockRepairSnapshot check;
                ulong observed;
                if (conflictingOwner() || !Current(receipt, out check, out error) ||
                    !check.Values.TryGetValue(receipt.Values[i].Key, out observed) ||
                    observed != receipt.Values[i].Value)
                {
                    // Current or TryGetValue may already have set error, and this keeps that more
                    // specific text.
                    if (string.IsNullOrEmpty(error))
                        error = T("计时配置已被其他控制方修改", "Clock settings changed under another controller", "他の制御元が時刻設定を変更しました");
                    return Rollback(error, out error);
                }
                // Attempted is saved before the delete, so a crash between the two still lets
                // Restore consider the value. Restore skips it if it is still present with its
                // original value. Example: with two values, a crash after Attempted=2 is saved but
                // before the second delete makes Restore put back the first and skip the second.
                receipt.Attempted = i + 1;
                if (!store.Write(receipt.Encode()))
                    return Rollback(T("计时修改意图保存失败", "Clock change intent could not be saved", "時刻変更の意図を保存できません"), out error);
                if (!native.Delete(receipt.EntryId, receipt.Values[i].Key, out error))
                    return Rollback(error, out error);
                // Readback confirms the key is gone from the same entry before moving to the next
                // value.
                if (!Current(receipt, out check, out error) ||
                    check.Values.ContainsKey(receipt.Values[i].Key))
                {
                    if (string.IsNullOrEmpty(error))
                        error = T("计时修改未通过读回核验", "Clock change failed readback verification", "時刻変更の読み戻し確認に失敗しました");
                    return Rollback(error, out error);
                }
            }
            // Only after every value is deleted and verified does the phase become "applied".
            // Without this write, RecoverInterrupted would undo the change.
            receipt.Phase = "applied";
            if (!store.Write(receipt.Encode()))
                return Rollback(T("计时完成记录保存失败", "Clock completion record could not be saved", "時刻変更の完了記録を保存できません"), out error);
            error = ""; return true;
        }
    }
    /// <summary>
    /// Restore's own failure text is appended after " | ", so the caller sees both the original
    /// cause and why rollback also failed.
    /// </summary>
    private bool Rollback(string failure, out string error)
    {
        string restoreError;
        bool restored = Restore(out restoreError);
        error = failure + (restored ? "" : " | " + restoreError);
        return false;
    }
    /// <summary>
    /// Returns true with no record. It marks the record "restoring" first, then walks the first
    /// Attempted values, setting and verifying each one that is missing. The record is cleared only
    /// after all of them succeed, so any early return keeps it for another attempt.
    /// </summary>
    internal bool Restore(out string error)
    {
        lock (gate)
        {
            ClockRepairReceipt receipt;
            if (!ReadReceipt(out receipt, out error)) return false;
            // An empty record (for example an intent with Attempted 0, or none at all) skips the
            // loop and goes straight to clearing.
            if (receipt == null) return true;
            if (conflictingOwner())
            {
                error = T("相关计时配置已有其他控制方，原记录保留且暂不覆盖",
                    "Another controller owns the clock settings; original record retained without overwriting", "他の制御元が時刻設定を管理しています。上書きせず元の記録を保持します");
                return false;
            }
            ClockRepairSnapshot current;
            if (!Current(receipt, out current, out error)) return false;
            receipt.Phase = "restoring";
            if (!store.Write(receipt.Encode()))
            {
                error = T("恢复意图保存失败，保留计时记录", "Restore intent could not be saved; clock record retained", "復元意図を保存できません。時刻記録を保持します"); return false;
            }
            for (int i = 0; i < receipt.Attempted; i++)
            {
                KeyValuePair<uint, ulong> original = receipt.Values[i];
                ulong observed;
                // The entry is re-checked before each value, so a boot entry change partway
                // through stops the restore without writing.
                if (!Current(receipt, out current, out error)) return false;
                // Present with the recorded value means the delete never happened or was already
                // undone, so it is skipped. Present with any other value is an outside edit, and
                // the record is kept without overwriting it.
                if (current.Values.TryGetValue(original.Key, out observed))
                {
                    if (observed == original.Value) continue;
                    error = T("外部计时配置已变化，保留原记录且不覆盖",
                        "External clock settings changed; original record retained without overwriting", "外部の時刻設定が変更されています。上書きせず元の記録を保持します");
                    return false;
                }
                if (!native.Set(receipt.EntryId, original.Key, original.Value, out error))
                    return false;
                if (!Current(receipt, out current, out error) ||
                    !current.Values.TryGetValue(original.Key, out observed) || observed != original.Value)
                {
                    if (string.IsNullOrEmpty(error))
                        error = T("计时恢复未通过读回核验", "Clock restore failed readback verification", "時刻復元の読み戻し確認に失敗しました");
                    return false;
                }
            }
            // Writing "" is what ReadReceipt later treats as "no record".
            if (!store.Write(""))
            {
                error = T("计时已恢复但原记录清理失败", "Clock settings restored, but the record could not be cleared", "時刻設定は復元済みですが記録を消去できません"); return false;
            }
            error = ""; return true;
        }
    }
    /// <summary>
    /// Meant for startup after an interruption: "intent" and "restoring" records are rolled back,
    /// while "applied" ones are kept as a finished repair.
    /// </summary>
    internal bool RecoverInterrupted(out string error)
    {
        lock (gate)
        {
            ClockRepairReceipt receipt;
            if (!ReadReceipt(out receipt, out error)) return false;
            return receipt == null || receipt.Phase == "applied" || Restore(out error);
        }
    }
}
/// <summary>
/// One shared controller for the process. The settings feature counts as a conflicting owner when
/// AutoTimerTick is enabled in settings or TimerTickTweak reports that it owns the state.
/// </summary>
internal static class LaboratoryClockRepair
{
    internal const string Key = "LabClockRepairV1";
    internal const string ReceiptKey = "LabClockRepairReceiptV1";
    private static readonly ClockRepairController controller =
        new ClockRepairController(new ClockRepairNative(),
            new LaboratoryManualSettingsStore(ReceiptKey), () =>
                Settings.Load("AutoTimerTick", false) ||
                TimerTickTweak.OwnsState);
    internal static bool HasReceipt { get { return controller.HasReceipt; } }
    internal static bool HasUnfinishedRecovery { get { return controller.HasUnfinishedRecovery; } }
    internal static LaboratoryManualState Inspect() { return controller.Inspect(); }
    internal static bool Apply(out string error) { return controller.Apply(out error); }
    internal static bool Restore(out string error) { return controller.Restore(out error); }
    internal static bool RecoverInterrupted(out string error) { return controller.RecoverInterrupted(out error); }
}

/// <summary>
/// Immutable verdict with Chinese and English text. Detail picks between them through
/// PerformancePolicy.Text.
/// </summary>
internal sealed class LaboratoryEppAvailability
{
    internal readonly bool Available;
    internal readonly string Chinese;
    internal readonly string English;
    internal LaboratoryEppAvailability(bool available, string chinese, string english)
    {
        Available = available; Chinese = chinese; English = english;
    }
    internal string Detail { get { return PerformancePolicy.Text(Chinese, English); } }
}
internal static class LaboratoryEppEligibility
{
    /// <summary>
    /// started makes the probe start once. deviceKind is an int so Volatile can be used on it, and
    /// it holds 0, default(LaboratoryEppDeviceKind), until the probe writes, which Evaluate reports
    /// as still checking.
    /// </summary>
    private static int started; private static int deviceKind;
    /// <summary>
    /// The first read queues the probe and returns at once, so early callers see the pending value
    /// rather than blocking on WMI. If queuing fails, the kind is set to Unknown.
    /// </summary>
    private static LaboratoryEppDeviceKind Device
    {
        get
        {
            if (Interlocked.CompareExchange(ref started, 1, 0) == 0)
            {
                try
                {
                    if (!ThreadPool.QueueUserWorkItem(delegate { ProbeDevice(); }))
                        Volatile.Write(ref deviceKind, (int)LaboratoryEppDeviceKind.Unknown);
                }
                catch { Volatile.Write(ref deviceKind, (int)LaboratoryEppDeviceKind.Unknown); }
            }
            return (LaboratoryEppDeviceKind)Volatile.Read(ref deviceKind);
        }
    }
    internal static bool VerifiedLaptop { get { return Device == LaboratoryEppDeviceKind.Laptop; } }
    internal static LaboratoryEppDeviceKind DeviceKind { get { return Device; } }
    internal static LaboratoryEppAvailability Current
    {
        get
        {
            // Battery and AC state are read fresh on every access, while the device kind is cached
            // after the one probe.
            return Evaluate(Device, Native.HasSystemBattery(), Native.ConfirmedAcPower());
        }
    }
    /// <summary>
    /// Checks run from most to least fundamental: pending probe, desktop, anything not verified as
    /// a laptop, missing battery, then no confirmed AC. Only a laptop with a battery on AC passes.
    /// </summary>
    internal static LaboratoryEppAvailability Evaluate(LaboratoryEppDeviceKind device, bool battery, bool onAc)
    {
        if (device == default(LaboratoryEppDeviceKind))
            return new LaboratoryEppAvailability(false,
                "正在核验设备类型，本策略仅适用笔记本", "Checking device type; this policy is laptop-only");
        if (device == LaboratoryEppDeviceKind.Desktop)
            return new LaboratoryEppAvailability(false,
                "本机为台式设备，不适用笔记本功耗让路策略", "Desktop device; laptop power yield does not apply");
        if (device != LaboratoryEppDeviceKind.Laptop)
            return new LaboratoryEppAvailability(false,
                "无法核验笔记本设备类型，本策略不可用", "Laptop device type could not be verified; policy unavailable");
        if (!battery)
            return new LaboratoryEppAvailability(false,
                "未检测到可核验的笔记本电池，本策略不可用", "A laptop battery could not be verified; policy unavailable");
        if (!onAc)
            return new LaboratoryEppAvailability(false,
                "需要可核验的交流供电，电池供电时不执行", "Confirmed AC power is required; unavailable on battery");
        return new LaboratoryEppAvailability(true, "", "");
    }
    /// <summary>
    /// A single value from the first set makes the device a laptop only if no value from the second
    /// set appears. Mixed evidence gives Unknown, and so do values in neither set. Examples: {10}
    /// gives Laptop, {3} gives Desktop, {10, 3} gives Unknown, and {1} gives Unknown.
    /// </summary>
    internal static LaboratoryEppDeviceKind Classify(int[] chassisTypes)
    {
        // Null, empty or more than 32 entries are rejected before classification.
        if (chassisTypes == null || chassisTypes.Length == 0 || chassisTypes.Length > 32)
            return LaboratoryEppDeviceKind.Unknown;
        bool laptopEvidence = false, nonLaptopEvidence = false;
        foreach (int type in chassisTypes)
        {
            if (type == 8 || type == 9 || type == 10 || type == 11 || type == 14 ||
                type == 30 || type == 31 || type == 32) laptopEvidence = true;
            else if ((type >= 3 && type <= 7) || type == 13 ||
                (type >= 15 && type <= 29) || type == 33 || type == 34 ||
                type == 35 || type == 36) nonLaptopEvidence = true;
        }
        if (laptopEvidence && !nonLaptopEvidence) return LaboratoryEppDeviceKind.Laptop;
        if (nonLaptopEvidence && !laptopEvidence) return LaboratoryEppDeviceKind.Desktop;
        return LaboratoryEppDeviceKind.Unknown;
    }
    /// <summary>
    /// Runs on a pool thread. The WMI query has a three-second timeout, and any exception falls
    /// back to Unknown. The final write always replaces the pending value, so the kind is computed
    /// only once per process.
    /// </summary>
    private static void ProbeDevice()
    {
        LaboratoryEppDeviceKind result = LaboratoryEppDeviceKind.Unknown;
        try
        {
            System.Collections.Generic.List<int> observed = new System.Collections.Generic.List<int>();
            EnumerationOptions options = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(3),
                ReturnImmediately = false };
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                new ManagementScope(@"root\CIMV2"), new ObjectQuery("SELECT ChassisTypes FROM Win32_SystemEnclosure"), options))
            using (ManagementObjectCollection enclosures = searcher.Get())
            {
                foreach (ManagementObject chassis in enclosures)
                    using (chassis)
                    {
                        Array values = chassis["ChassisTypes"] as Array;
                        // ChassisTypes is bounded by WMI; ignore an impossible array.
                        if (values == null || values.Length > 32) continue;
                        // Values from every enclosure are merged. No enclosures, or only skipped
                        // arrays, leave the list empty, and Classify then returns Unknown.
                        foreach (object item in values) observed.Add(Convert.ToInt32(item));
                    }
            }
            result = Classify(observed.ToArray());
        }
        catch { result = LaboratoryEppDeviceKind.Unknown; }
        Volatile.Write(ref deviceKind, (int)result);
    }
}

/// <summary>
/// Counts failures per action identity within one session and spaces out retries. It holds no lock,
/// so callers must share it from one thread or lock around it.
/// </summary>
internal sealed class LaboratoryFailureBudget
{
    private sealed class Entry { internal int Failures; internal long Due; }
    private long session;
    private readonly System.Collections.Generic.Dictionary<string, Entry> entries =
        new System.Collections.Generic.Dictionary<string, Entry>(StringComparer.Ordinal);
    /// <summary>
    /// Only a strictly larger session value is accepted, and it wipes all counts. For example, with
    /// session 5, BeginSession(5) returns false and keeps the existing entries.
    /// </summary>
    internal bool BeginSession(long value)
    {
        if (value <= session) return false;
        session = value; entries.Clear(); return true;
    }
    /// <summary>
    /// An identity with no entry may always try. Otherwise it needs fewer than maximum failures and
    /// now at or past Due, in the same tick units as completedAt.
    /// </summary>
    internal bool CanAttempt(string identity, long now, int maximum)
    {
        Entry entry;
        return !entries.TryGetValue(identity, out entry) || (entry.Failures < maximum && now >= entry.Due);
    }
    internal bool Exhausted(string identity, int maximum)
    {
        Entry entry; return entries.TryGetValue(identity, out entry) && entry.Failures >= maximum;
    }

    internal void ReportRecovery(string identity, int maximum)
    {
        Entry entry;
        if (entries.TryGetValue(identity, out entry))
            RecoveryAttemptTrace.FailureSchedule(entry.Failures, maximum, entry.Due);
    }
    /// <summary>
    /// The count is capped at maximum. Due is completedAt plus 30 seconds after the first failure,
    /// or 60 seconds after any later one, in TimeSpan ticks. For example, a first failure at T
    /// gives Due = T + 300,000,000.
    /// </summary>
    internal void Failed(string identity, long completedAt, int maximum = 3, string owner = "session")
    {
        Entry entry;
        if (!entries.TryGetValue(identity, out entry))
            entries[identity] = entry = new Entry();
        int previous = entry.Failures;
        entry.Failures = Math.Min(maximum, entry.Failures + 1);
        // With the default maximum of 3, only the first and third failures are logged. Failures
        // after that leave the count unchanged and stay silent.
        entry.Due = completedAt + TimeSpan.FromSeconds(entry.Failures == 1 ? 30 : 60).Ticks;
        // First step and budget exhaustion speak; the step between is progress, not news.
        if (entry.Failures != previous &&
            (entry.Failures == 1 || entry.Failures == maximum))
            Logger.Warn("实验室 " + owner + " 动作=" + identity + " 会话=" + session + " 失败详情=" + entry.Failures +
                "/" + maximum + (entry.Failures == maximum ? "；预算已耗尽，保留恢复所有权" : "；等待退避"));
    }
    /// <summary>
    /// Dropping the entry gives the identity a full budget again.
    /// </summary>
    internal void Neutral(string identity) { entries.Remove(identity); }
}

/// <summary>
/// All text fields start as "" rather than null, so ToString and the comparisons work on new
/// instances.
/// </summary>
internal sealed class FileFilterCandidate
{
    internal string VolumeGuid = "", VolumeDisplay = "", FilterName = "", InstanceName = "", Altitude = "";
    internal string DriverPath = "", DriverIdentity = "", Publisher = "", Description = "";
    internal string BlockReason = ""; internal bool Eligible;
    public override string ToString()
    {
        return VolumeDisplay + "  ·  " + FilterName + "  ·  " + InstanceName + (string.IsNullOrEmpty(Publisher) ? "" : "  ·  " + Publisher) + (Eligible ? "" : "  —  " + BlockReason);
    }
    /// <summary>
    /// A member-wise copy. Every field is a string or a bool, so changing a field on the copy
    /// leaves the original as it was.
    /// </summary>
    internal FileFilterCandidate Copy() { return (FileFilterCandidate)MemberwiseClone(); }
    /// <summary>
    /// Volume, filter and instance names compare ignoring case, while Altitude must match exactly.
    /// </summary>
    internal bool SameInstance(FileFilterCandidate other)
    {
        return other != null && Eq(VolumeGuid, other.VolumeGuid) && Eq(FilterName, other.FilterName) && Eq(InstanceName, other.InstanceName) && Altitude == other.Altitude;
    }
    internal bool SameDriver(FileFilterCandidate other) { return other != null && Eq(DriverPath, other.DriverPath) && Eq(DriverIdentity, other.DriverIdentity); }
    internal static bool Eq(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
}
internal sealed class FileFilterObservation
{
    internal bool VolumePresent, FilterLoaded, DriverMatches;
    /// <summary>
    /// Starts as an empty array rather than null, so callers can enumerate it without a check.
    /// </summary>
    internal FileFilterCandidate[] Instances = new FileFilterCandidate[0];
}
internal static class FileFilterAdmission
{
    /// <summary>
    /// Matches a fixed list of filter names, ignoring case, and returns a reason category. Null and
    /// unlisted names give "", which IsProtectedName reads as not protected.
    /// </summary>
    internal static string ProtectedNameReason(string name)
    {
        switch ((name ?? "").ToLowerInvariant())
        {
            case "wdfilter": case "wdboot": case "wdnisdrv": return "Defender protection driver";
            case "bindflt": case "wcifs": case "luafv": case "npsvctrig": case "wof": case "fileinfo": case "storqosflt": case "ucpd": return "Windows system filter";
            case "cldflt": case "filecrypt": return "Encryption or cloud-file filter";
            case "messagetransfer": case "bedaisy": case "easyanticheat": case "easyanticheat_eos": case "vgk": case "faceit": case "ace_base": case "ace-base": return "Protected game or anti-cheat driver";
            case "clawflt": case "ahflt": return "Protected filter with unverified ownership";
            default: return "";
        }
    }
    internal static bool IsProtectedName(string name) { return ProtectedNameReason(name).Length != 0; }
    /// <summary>
    /// Maps the English reason codes to display text. The English choice returns the code itself,
    /// and any text not listed passes through unchanged.
    /// </summary>
    internal static string DisplayReason(string value)
    {
        if (value == "Defender protection driver") return LaboratoryActionText.Pick("Defender 文件保护驱动，不在处理范围", value, "Defender保護ドライバーのため対象外です");
        if (value == "Windows system filter") return LaboratoryActionText.Pick("Windows 系统文件过滤组件，不作为可选第三方目标", value, "Windowsのシステムフィルターのため対象外です");
        if (value == "Encryption or cloud-file filter") return LaboratoryActionText.Pick("加密或云文件过滤组件，分离可能影响文件访问", value, "暗号化・クラウドファイルのフィルターのため対象外です");
        if (value == "Protected game or anti-cheat driver") return LaboratoryActionText.Pick("游戏保护或反作弊驱动，为兼容游戏不处理", value, "ゲーム保護・アンチチートドライバーのため対象外です");
        if (value == "Protected filter with unverified ownership") return LaboratoryActionText.Pick("驱动来源尚未核验，保留保护，不允许分离", value, "所有者を確認できないため保護を維持し、分離しません");
        if (value == "System, Defender or protected game driver") return LaboratoryActionText.Pick("系统、Defender 或反作弊保护驱动", "System, Defender or protected game driver", "システム、Defender、またはアンチチート保護ドライバー");
        if (value == "System, protection, encryption or cloud-file component") return LaboratoryActionText.Pick("系统、保护、加密或云文件组件", value, "システム、保護、暗号化、クラウドファイルのコンポーネント");
        if (value == "No unique registered driver instance owner") return LaboratoryActionText.Pick("未找到可唯一对应的实例注册，无法确认驱动归属及重新附加方式", value, "インスタンスの登録と再接続方法を一意に確認できません");
        if (value == "Driver image unavailable") return LaboratoryActionText.Pick("驱动文件不可核验", value, "ドライバーファイルを確認できません");
        if (value == "Driver signature or owner could not be verified") return LaboratoryActionText.Pick("驱动签名或所有者无法核验", value, "署名または所有者を確認できません");
        if (value == "Multiple instances of this filter are attached to this volume") return LaboratoryActionText.Pick("同卷存在该过滤器的多个实例", value, "同じボリュームに複数のインスタンスがあります");
        if (value == "Driver owner or signed image identity unavailable") return LaboratoryActionText.Pick("驱动所有者或签名文件身份不明", value, "所有者または署名ファイルの識別情報が不明です");
        return value;
    }
    /// <summary>
    /// Checks run in order, and the first failure's English code is returned: volume path form,
    /// GUID, instance identity fields, protected names, blocked owner terms, then driver details.
    /// "" means eligible.
    /// </summary>
    internal static string Reason(FileFilterCandidate item)
    {
        if (item == null || !System.Text.RegularExpressions.Regex.IsMatch(item.VolumeGuid ?? "", @"^\\\\\?\\Volume\{[0-9a-fA-F-]{36}\}\\$")) return "Volume identity unavailable";
        // The prefix up to the opening brace is 11 characters, so this takes the 36 characters
        // inside the braces. TryParse rejects hex-and-dash runs that passed the regex but are not
        // a valid GUID.
        Guid volumeGuid; if (!Guid.TryParse(item.VolumeGuid.Substring(11, 36), out volumeGuid)) return "Invalid volume identity";
        if (!System.Text.RegularExpressions.Regex.IsMatch(item.FilterName ?? "", @"^[a-zA-Z0-9_.-]{1,128}$") || string.IsNullOrWhiteSpace(item.InstanceName) ||
            item.InstanceName.Length > 256 || HasControl(item.InstanceName) || !System.Text.RegularExpressions.Regex.IsMatch(item.Altitude ?? "", @"^[0-9]{1,8}(\.[0-9]{1,12})?$")) return "Incomplete instance identity";
        string protectedField = ProtectedNameReason(item.FilterName);
        if (protectedField.Length != 0) return protectedField;
        // Publisher, description and filter name are joined and lowercased, so a blocked term
        // anywhere in them, even inside a longer word, blocks the candidate.
        string owner = ((item.Publisher ?? "") + " " + (item.Description ?? "") + " " + item.FilterName).ToLowerInvariant();
        string[] blocked = new[] { "microsoft", "defender", "antimalware", "anti-cheat", "anticheat", "anti cheat", "battleye", "easyanticheat", "vanguard", "faceit", "perfectworld", "perfect world", "完美世界", "tencent", "腾讯", "protection kernel", "encrypt", "bitlocker", "cloud", "onedrive", "dropbox", "filesync", "file sync" };
        foreach (string term in blocked) if (owner.Contains(term)) return "System, protection, encryption or cloud-file component";
        // An eligible candidate needs a publisher, a description, a rooted .sys path, and a driver
        // identity of two hex runs of 64 and 40 digits joined by a colon.
        if (string.IsNullOrWhiteSpace(item.Publisher) || string.IsNullOrWhiteSpace(item.Description) ||
            string.IsNullOrWhiteSpace(item.DriverPath) || !System.IO.Path.IsPathRooted(item.DriverPath) || !item.DriverPath.EndsWith(".sys", StringComparison.OrdinalIgnoreCase) ||
            !System.Text.RegularExpressions.Regex.IsMatch(item.DriverIdentity ?? "", @"^[0-9A-Fa-f]{64}:[0-9A-Fa-f]{40}$")) return "Driver owner or signed image identity unavailable";
        return "";
    }
    /// <summary>
    /// Any control character in the instance name marks the identity as incomplete.
    /// </summary>
    private static bool HasControl(string value) { foreach (char c in value) if (char.IsControl(c)) return true; return false; }
}

}
