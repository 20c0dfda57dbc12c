/*
 * Raises a discrete GPU's power limit, or its clock floor, to the maximum the driver reports, and
 * later puts the old value back. NVIDIA devices go through NVML and AMD devices through ADLX.
 * Before any write, a receipt holding the original and applied values is saved durably, so a later
 * restore can check that the device still holds the applied value, write the original back, verify
 * it and clear the receipt to an empty string. Every entry point takes one lock. Two Control
 * objects hold each feature's throttle time, yield flag, recovery flag and status text.
 * BeginAutomaticCycle sets a session number, and the session-checked overloads ignore calls made
 * with an older one.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace PaviseApp {
  internal static class LaboratoryGpu {
    /// <summary>
    /// The feature keys select the power or clock branches throughout; the receipt keys name the
    /// settings entries where each feature's undo record is stored, and an empty entry means
    /// nothing to undo.
    /// </summary>
    internal const string PowerKey = "LabGpuPowerMaxV1";
    internal const string ClockKey = "LabGpuClockMaxV1";
    internal const string PowerReceipt = "LabGpuPowerReceiptV1";
    internal const string ClockReceipt = "LabGpuClockReceiptV1";
    /// <summary>
    /// Compared with AdlxApi.GpuType in AmdRead to pick the target when no specific device is
    /// named.
    /// </summary>
    private const int AdlxGpuTypeDiscrete = 2;
    /// <summary>
    /// Per-feature state. Active means a write was verified and its receipt is live. Yielded stops
    /// attempts for the rest of the session. Requested records that the feature was seen enabled.
    /// RecoveryPending means the last restore failed. Next is the earliest time UpdateOne acts
    /// again.
    /// </summary>
    private sealed class Control {
      internal string Key, Receipt;
      internal bool Active, Yielded, Requested, RecoveryPending;
      internal DateTime Next = DateTime.MinValue;
      internal string Zh = "关闭", En = "Off";
      internal LaboratoryFailureBudget Failures = new LaboratoryFailureBudget();
    }

    /// <summary>
    /// One reading of a device. For AMD clocks Context carries the driver's requested floor so a
    /// later range change can be detected; NVIDIA clock samples use Current = -1 because no
    /// readback is made. Write sets RejectedWithoutChange when the driver refused without altering
    /// anything.
    /// </summary>
    internal sealed class Sample {
      internal string Vendor, Id;
      internal long Current, Maximum, Minimum, Context;
      internal bool RejectedWithoutChange;
    }

    /// <summary>
    /// Undo record: Original is put back on restore, and Applied is the value written, which the
    /// device must still hold for the restore to write.
    /// </summary>
    private sealed class Receipt {
      internal Sample Device; internal long Original; internal long Applied;
    }

    private static readonly object sync = new object();
    private static readonly Control power = new Control {
      Key = PowerKey, Receipt = PowerReceipt
    };
    private static readonly Control clock = new Control {
      Key = ClockKey, Receipt = ClockReceipt
    };

    /// <summary>
    /// Highest cycle number accepted so far; only calls carrying this exact number pass the
    /// session-checked overloads.
    /// </summary>
    private static long session;

    /// <summary>
    /// Values not above the current session are ignored, so a late or repeated call cannot reset
    /// throttling. Requested and Active are kept, so a live receipt is still monitored in the new
    /// cycle.
    /// </summary>
    internal static void BeginAutomaticCycle(long value) {
      lock (sync) {
        if (value <= session) return;
        session = value;
        foreach (var c in new[] { power, clock }) {
          c.Failures.BeginSession(value);
          c.Next = DateTime.MinValue;
          c.Yielded = false;
        }
      }
    }

    internal static void Update(bool powerEnabled, bool clocksEnabled, long expectedSession) {
      lock (sync) {
        if (expectedSession == session) Update(powerEnabled, clocksEnabled);
      }
    }

    /// <summary>
    /// An unreadable receipt counts as residue just like a non-empty one, because either may hide a
    /// setting that has not been undone.
    /// </summary>
    internal static bool HasResidue {
      get {
        string p, k; lock(sync) return !Load(PowerReceipt, out p) || !Load(ClockReceipt, out k) || p.Length != 0 || k.Length != 0;
      }
    }
    private static DateTime Now { get { return DateTime.UtcNow; } }

    private static bool Load(string key, out string value) {
      return Settings.TryLoadStr(key, out value);
    }
    /// <summary>
    /// The read-back comparison makes a save count only when the stored value can actually be
    /// loaded again unchanged.
    /// </summary>
    private static bool Save(string key, string value) {
      if (!Settings.SaveStrDurable(key, value)) return false;
      string v; return Load(key, out v) && v == value;
    }
    private static void Status(Control c, string zh, string en) { c.Zh = zh; c.En = en; }

    /// <summary>
    /// Unknown keys yield an empty string rather than a status.
    /// </summary>
    internal static string State(string key) {
      lock (sync) { var c = key == PowerKey ? power : key == ClockKey ? clock : null;
        return c == null ? "" : PerformancePolicy.Text(c.Zh, c.En); } }
    /// <summary>
    /// Any adapter whose integrated/discrete type is unknown blocks configuration, since the
    /// single-target check in Probe cannot then be trusted. AMD is accepted once a probe returns a
    /// positive maximum; NVIDIA also needs the capability checks in Nvml.CanConfigure.
    /// </summary>
    internal static bool CanConfigure(string key, out string reason) {
      lock (sync) {
        if (key != PowerKey && key != ClockKey) { reason = "Unknown GPU option"; return false; }
        foreach (var adapter in GpuInventory.Adapters()) if (!adapter.IntegratedKnown) {
          reason = PerformancePolicy.Text("显卡类型无法核验，未开启", "GPU type could not be verified; not enabled"); return false;
        }
        Sample device;
        if (!Probe(key, null, out device, out reason) || device == null || device.Maximum <= 0) return false;
        if (device.Vendor == "nv") return Nvml.CanConfigure(key, device, out reason);
        return device.Vendor == "amd";
      }
    }
    internal static void Update(bool powerEnabled, bool clocksEnabled) {
      lock (sync) { UpdateOne(power, powerEnabled); UpdateOne(clock, clocksEnabled); }
    }

    /// <summary>
    /// Requested is cleared so the next enabled Update resets throttling. Both restores run into
    /// separate variables, so a failed power restore does not skip the clock restore.
    /// </summary>
    internal static bool Restore() {
      lock (sync) {
        power.Requested = clock.Requested = false;
        var p = RestoreOne(power); var k = RestoreOne(clock);
        return p && k;
      }
    }
    internal static bool Restore(long expectedSession) {
      lock (sync) { return expectedSession == session && Restore(); }
    }
    /// <summary>
    /// True when each feature has either nothing pending or has used its three restore attempts.
    /// Example: power pending with its budget exhausted and clock not pending gives true.
    /// </summary>
    internal static bool RecoveryExhausted {
      get {
        lock (sync) return (!power.RecoveryPending || power.Failures.Exhausted("restore", 3)) && (!clock.RecoveryPending || clock.Failures.Exhausted("restore", 3));
      }
    }

    /// <summary>
    /// Layout is version;vendor;base64 id;original;applied;context. The id is Base64-encoded so a
    /// ';' inside it cannot break the split. Example: AMD, original 200, applied 250, context 0
    /// gives "1;amd;&lt;base64 id&gt;;200;250;0".
    /// </summary>
    private static string Encode(Receipt r) {
      return "1;" + r.Device.Vendor + ";" + Convert.ToBase64String(Encoding.UTF8.GetBytes(r.Device.Id)) + ";" +
        r.Original.ToString(CultureInfo.InvariantCulture) + ";" + r.Applied.ToString(CultureInfo.InvariantCulture) + ";" +
        r.Device.Context.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Accepts exactly six fields with version 1 and vendor nv or amd. Strict UTF-8 decoding throws
    /// on bad bytes, and any exception, including a null raw, returns false. The range checks
    /// reject empty or oversized ids, a non-positive applied value and an original above the
    /// applied value.
    /// </summary>
    private static bool Decode(string raw, out Receipt r) {
      r = null;
      try {
        var p = raw.Split(';');
        if (p.Length != 6 || p[0] != "1" || (p[1] != "nv" && p[1] != "amd")) return false;
        long original, applied, context;
        if (!long.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out original) ||
            !long.TryParse(p[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out applied) ||
            !long.TryParse(p[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out context)) return false;
        string id = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(p[2]));
        if (id.Length == 0 || id.Length > 1024 || applied <= 0 || original > applied)
          return false;
        r = new Receipt { Device = new Sample { Vendor = p[1], Id = id, Context = context }, Original = original, Applied = applied };
        return true;
      } catch { return false; }
    }
    private static void UpdateOne(Control c, bool enabled) {
      // Disabled path. It is throttled unless the feature was just switched off. A successful
      // restore parks Next at MaxValue, so later disabled calls do nothing; a failure retries
      // after 30 seconds.
      if (!enabled) {
        if (!c.Requested && Now < c.Next) return;
        c.Requested = false;
        if (RestoreOne(c)) { c.Yielded = false; c.Next = DateTime.MaxValue; }
        else c.Next = Now.AddSeconds(30);
        return;
      }
      // The first enabled call after a disable clears the throttle and any yield, so applying
      // starts at once.
      if (!c.Requested) { c.Requested = true; c.Next = DateTime.MinValue; c.Yielded = false; }
      if (c.Yielded || Now < c.Next)
        return;
      // Enabled checks run at most every 15 seconds, and this is set before any early return.
      c.Next = Now.AddSeconds(15);
      // A failed earlier restore must succeed before anything new is applied.
      if (c.RecoveryPending && !RestoreOne(c)) return;
      if (!c.Active && !c.Failures.CanAttempt("apply", Now.Ticks, 1)) { RestoreOne(c); return; }
      string raw;
      // An unreadable receipt is charged as an apply failure, because the code cannot tell whether
      // an undo is owed.
      if (!Load(c.Receipt, out raw)) { c.Failures.Failed("apply", Now.Ticks, 1, c.Key);
        Status(c, "无法读取恢复记录", "Recovery record is unreadable"); return; }
      var previous = c.Active;
      // Active path: only monitors the applied value. A missing or corrupt receipt stops
      // intervention without a restore, since there is no trustworthy original to write back.
      if (c.Active) {
        Receipt currentReceipt;
        if (raw.Length == 0 || !Decode(raw, out currentReceipt)) {
          c.Active = false; c.Yielded = true;
          Status(c, "恢复记录异常，停止干预", "Recovery record changed; intervention stopped"); return;
        }
        if (c.Key == ClockKey && currentReceipt.Device.Vendor == "nv") {
          // NVIDIA's locked-clock contract has no current-value readback; preserve automatic-stop restore.
          return;
        }
        Sample current; string reason;
        // A failed probe keeps the receipt and retries on the next 15-second tick.
        if (!Probe(c.Key, currentReceipt.Device, out current, out reason)) {
          Status(c, "暂时无法核验；保留恢复记录", "Cannot verify now; recovery record retained"); return;
        }
        // A changed value or context means something else set the device. RestoreOneCore then
        // skips the write because the current value is no longer Applied, clears the receipt, and
        // the feature yields for the session.
        if (current.Current != currentReceipt.Applied || current.Context != currentReceipt.Device.Context) {
          if (!RestoreOne(c)) {
            Status(c, "外部设置已变更，恢复记录待清理", "External setting changed; record cleanup pending");
            return;
          }
          c.Active = false; c.Yielded = true;
          Status(c, "外部设置已接管，本局停止干预", "External setting took ownership; yielded for this session");
        }
        return;
      }
      // A receipt left from an earlier run is undone before a new one is written, so at most one
      // receipt exists per feature.
      if (raw.Length > 0 && !RestoreOne(c)) return;
      if (!c.Failures.CanAttempt("apply", Now.Ticks, 1)) return;
      Sample live; string reasonLive;
      // An unavailable device backs off for 60 seconds without being charged to the failure
      // budget.
      if (!Probe(c.Key, null, out live, out reasonLive)) {
        c.Next = Now.AddSeconds(60);
        Status(c, "不可用：" + reasonLive, "Unavailable: " + reasonLive); return;
      }
      if (live.Maximum <= 0 || live.Current > live.Maximum) {
        c.Failures.Failed("apply", Now.Ticks, 1, c.Key);
        Status(c, "驱动返回的范围无效", "Driver returned an invalid range"); return;
      }
      // NVIDIA clock samples carry Current = -1, so they are exempt; in that case the lock request
      // is always sent.
      if (live.Current == live.Maximum && !(c.Key == ClockKey && live.Vendor == "nv")) {
        Status(c, "当前已是上限，无需修改", "Already at the limit; no change needed"); return;
      }
      // The receipt is saved before the write, so an interruption after the write still leaves an
      // undo record. Its fields match RestoreOneCore's validity rule: NVIDIA clocks store Original
      // -1 with Context 0, AMD clocks store Context equal to Applied, and power stores Context 0.
      var receipt = new Receipt { Device = live, Original = live.Current, Applied = live.Maximum };
      if (!Save(c.Receipt, Encode(receipt))) {
        c.Failures.Failed("apply", Now.Ticks, 1, c.Key);
        Status(c, "恢复记录保存失败，未修改", "Recovery record could not be saved; unchanged"); return;
      }
      var written = Write(c.Key, live, live.Maximum);
      // When the driver refused without changing anything, the receipt is cleared at once. If
      // clearing fails, the record stays and a later restore finds the value not at Applied and
      // only clears it.
      if (!written && live.RejectedWithoutChange) {
        c.Failures.Failed("apply", Now.Ticks, 1, c.Key);
        bool cleaned = Save(c.Receipt, "");
        c.Next = Now.AddSeconds(60); Status(c, cleaned ? "驱动不支持或拒绝该设置，未修改" : "驱动拒绝设置，恢复记录待清理",
          cleaned ? "Driver unsupported or request rejected; unchanged" : "Driver rejected request; record cleanup pending"); return;
      }
      Sample verified; string reasonAfter;
      // An NVIDIA clock lock has no readback, so driver acceptance is the success test. All other
      // writes are probed again on the same device and must read exactly Applied in the same
      // context.
      bool nvAccepted = written && c.Key == ClockKey && live.Vendor == "nv";
      bool ok = nvAccepted || written && Probe(c.Key, live, out verified, out reasonAfter) && verified.Current == receipt.Applied && verified.Context == live.Context;
      // A write that failed or could not be verified is undone right away, and the next attempt
      // waits 60 seconds.
      if (!ok) { c.Failures.Failed("apply", Now.Ticks, 1, c.Key); var restored = RestoreOne(c);
        c.Next = Now.AddSeconds(60); Status(c, restored ? "驱动拒绝或核验失败，已撤回" : "驱动写入未核验，等待恢复",
          restored ? "Driver rejected request or verification failed; reverted" : "Write not verified; recovery pending");
      } else {
        c.Active = true;
        if (c.Key == ClockKey && live.Vendor == "nv") Status(c, "驱动已接受 " + live.Maximum + " MHz 锁频请求；关闭恢复自动调频", "Driver accepted " + live.Maximum + " MHz lock request; disabling restores automatic clocks");
        else Status(c, c.Key == ClockKey ? "最大频率下限已写入并核验" : "驱动功耗上限已写入并核验",
          c.Key == ClockKey ? "Maximum clock floor applied and verified" : "Driver power limit applied and verified");
      }
    }

    /// <summary>
    /// Allows three restore attempts under the failure budget. The finally block sets
    /// RecoveryPending from the outcome and records success or failure even if RestoreOneCore
    /// throws. An exhausted budget returns false and leaves RecoveryPending unchanged.
    /// </summary>
    private static bool RestoreOne(Control c) {
      if (!c.Failures.CanAttempt("restore", Now.Ticks, 3)) { c.Failures.ReportRecovery("restore", 3); return false; }
      bool ok = false;
      try { ok = RestoreOneCore(c); return ok; }
      finally {
        c.RecoveryPending = !ok;
        if (ok) c.Failures.Neutral("restore");
        else { c.Failures.Failed("restore", Now.Ticks, 3, c.Key); c.Failures.ReportRecovery("restore", 3); }
      }
    }

    private static bool RestoreOneCore(Control c) {
      string raw;
      if (!Load(c.Receipt, out raw)) {
        Status(c, "无法读取恢复记录", "Recovery record is unreadable");
        return false;
      }
      // An empty receipt means nothing to undo and counts as a successful restore.
      if (raw.Length == 0) { c.Active = false; Status(c, "关闭", "Off"); return true; }
      Receipt r;
      if (!Decode(raw, out r)) {
        Status(c, "恢复记录损坏，保留待处理", "Invalid recovery record retained");
        return false;
      }
      // The receipt must fit the feature it is stored under. NVIDIA clock receipts need Original
      // -1 and Context 0. AMD clock receipts need a positive Original and Context equal to
      // Applied. Power receipts need Context 0 and, for NVIDIA, a positive Original. For example,
      // an AMD clock receipt found under the power key has a nonzero Context and is rejected.
      var valid = c.Key == ClockKey ? r.Device.Vendor == "nv" ? r.Original == -1 && r.Device.Context == 0 : r.Original > 0 && r.Device.Context == r.Applied :
        r.Device.Context == 0 && (r.Device.Vendor != "nv" || r.Original > 0);
      if (!valid) {
        Status(c, "恢复记录与功能不匹配，保留待处理", "Recovery record does not match feature; retained");
        return false;
      }
      // NVIDIA locked clocks are released with a reset rather than by writing Original back.
      if (c.Key == ClockKey && r.Device.Vendor == "nv") {
        // The driver exposes no absolute NVML clock restore API for locked clocks.
        if (!ResetNvClock(r.Device)) { Status(c, "恢复自动调频失败，保留恢复记录", "Automatic-clock reset failed; record retained"); return false; }
      } else {
        Sample current; string reason;
        if (!Probe(c.Key, r.Device, out current, out reason)) {
          Status(c, "设备不可读，保留恢复记录", "Device unreadable; recovery record retained");
          return false;
        }
        // The original is written only while the device still holds Applied. Otherwise an outside
        // change owns the setting, and only the receipt is cleared.
        if (current.Current == r.Applied && current.Context == r.Device.Context) {
          if (!Write(c.Key, current, r.Original)) { Status(c, "恢复失败，保留恢复记录", "Restore failed; record retained"); return false; }
          Sample verified;
          if (!Probe(c.Key, r.Device, out verified, out reason) || verified.Current != r.Original || verified.Context != r.Device.Context)
          { Status(c, "恢复尚未核验，保留恢复记录", "Restore not verified; record retained"); return false; }
        }
      }
      // If clearing fails after a successful write, the next attempt finds the value at Original
      // rather than Applied, skips the write and only retries the clear.
      if (!Save(c.Receipt, "")) {
        Status(c, "设置已恢复，记录清理待重试", "Setting restored; record cleanup pending");
        return false;
      }
      c.Active = false; Status(c, "关闭", "Off"); return true;
    }

    /// <summary>
    /// With a wanted sample, its vendor is reused and the device is matched by id. Otherwise
    /// exactly one adapter not flagged integrated must exist. An adapter of unknown type counts as
    /// a candidate, and a second candidate fails with a message that depends on whether both types
    /// were known.
    /// </summary>
    private static bool Probe(string key, Sample wanted, out Sample sample, out string reason) {
      sample = null; reason = PerformancePolicy.Text("未找到唯一独立显卡", "No unique discrete GPU");
      string vendor;
      if (wanted != null) vendor = wanted.Vendor;
      else { GpuAdapter only = null; foreach (var a in GpuInventory.Adapters()) {
          if (a.Integrated) continue;
          if (only != null) { reason = only.IntegratedKnown && a.IntegratedKnown ? PerformancePolicy.Text("检测到多个独显设备，需指定目标", "Multiple discrete GPU devices require an explicit target") : PerformancePolicy.Text("显卡类型未完全核验，无法确认唯一独显", "GPU types are not fully verified; no unique discrete target confirmed"); return false; }
          only = a; }
        if (only == null) return false;
        vendor = only.Vendor == GpuVendor.Nvidia ? "nv" : only.Vendor == GpuVendor.Amd ? "amd" : "";
      }
      if (vendor == "nv") return Nvml.Read(key, wanted, out sample, out reason);
      if (vendor == "amd") return AmdRead(key, wanted, out sample, out reason);
      reason = PerformancePolicy.Text("显卡厂商不支持", "GPU vendor is unsupported");
      return false;
    }
    /// <summary>
    /// Any vendor other than "nv" is sent to the AMD path.
    /// </summary>
    private static bool Write(string key, Sample device, long value) {
      return device.Vendor == "nv" ? Nvml.Write(key, device, value) : AmdWrite(key, device, value);
    }
    private static bool ResetNvClock(Sample device) {
      return Nvml.Reset(device);
    }

    /// <summary>
    /// Without a wanted sample, the GPU whose type matches the discrete constant is chosen; with
    /// one, the PnP string must match its id ignoring case. A second match fails as ambiguous, and
    /// all handles are released in finally, even on early return.
    /// </summary>
    private static bool AmdRead(string key, Sample wanted, out Sample sample, out string reason) {
      sample = null; reason = PerformancePolicy.Text("AMD 驱动接口不支持或无法读取", "AMD driver API is unsupported or unreadable");
      if (!AdlxApi.Available) return false;
      var gpus = AdlxApi.GetGpus(); if (gpus == null) return false;
      try {
        IntPtr target = IntPtr.Zero; string id = null;
        foreach (var g in gpus) {
          var pnp = AdlxApi.GpuPnpString(g);
          if (wanted == null ? AdlxApi.GpuType(g) == AdlxGpuTypeDiscrete : string.Equals(wanted.Id, pnp, StringComparison.OrdinalIgnoreCase)) {
            if (target != IntPtr.Zero) { reason = PerformancePolicy.Text("AMD 目标设备不唯一", "AMD target device is ambiguous"); return false; }
            target = g; id = pnp;
          }
        }
        if (target == IntPtr.Zero || string.IsNullOrEmpty(id)) return false;
        if (key == PowerKey) {
          bool available; int current, maximum;
          if (!AdlxApi.PowerLimitGet(target, out available, out current, out maximum) || !available) return false;
          sample = new Sample { Vendor = "amd", Id = id, Current = current, Maximum = maximum };
        } else {
          bool available; AdlxIntRange range; int current, requested;
          if (!AdlxApi.GfxMinGet(target, out available, out current, out requested, out range) || !available)
            return false;
          // The requested floor must be positive, within the range and on the step grid. Example:
          // Min 500, Step 10, requested 2505 gives (2505-500)%10 = 5, which is rejected.
          if (requested <= 0 || requested > range.Max || requested < range.Min || (range.Step > 0 && (requested - range.Min) % range.Step != 0)) {
            reason = PerformancePolicy.Text("驱动不支持将最低频率设为当前最高频率", "Driver cannot set the floor to the current maximum clock");
            return false;
          }
          sample = new Sample { Vendor = "amd", Id = id, Current = current, Maximum = requested, Minimum = range.Min, Context = requested };
        }
        return true;
      } catch { return false; }
      finally { AdlxApi.ReleaseAll(gpus); }
    }
    /// <summary>
    /// Before writing, it reads the device again and requires the current value and, for clocks,
    /// the requested value to still match the sample. A value that does not fit in an int is
    /// refused before the cast.
    /// </summary>
    private static bool AmdWrite(string key, Sample device, long value) {
      if (value < int.MinValue || value > int.MaxValue || !AdlxApi.Available) return false;
      var gpus = AdlxApi.GetGpus(); if (gpus == null) return false;
      try {
        IntPtr target = IntPtr.Zero;
        foreach (var g in gpus) if (string.Equals(AdlxApi.GpuPnpString(g), device.Id, StringComparison.OrdinalIgnoreCase)) { if (target != IntPtr.Zero) return false; target = g; }
        if (target == IntPtr.Zero) return false;
        if (key == PowerKey) {
          bool available; int current, maximum;
          if (!AdlxApi.PowerLimitGet(target, out available, out current, out maximum) || !available || current != device.Current || value > maximum) return false;
          return AdlxApi.PowerLimitSet(target, (int)value);
        }
        bool support; int wantedCurrent, wantedMax; AdlxIntRange wantedRange;
        if (!AdlxApi.GfxMinGet(target, out support, out wantedCurrent, out wantedMax, out wantedRange) || !support ||
            wantedCurrent != device.Current || wantedMax != device.Context || value < wantedRange.Min || value > wantedRange.Max) return false;
        return AdlxApi.GfxMinSet(target, (int)value);
      } catch { return false; }
      finally { AdlxApi.ReleaseAll(gpus); }
    }

    /// <summary>
    /// Each public method calls Init and calls Shutdown only if Init succeeded; any nonzero NVML
    /// result is a failure.
    /// </summary>
    private static class Nvml {
      [DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")] private static extern int Init();
      [DllImport("nvml.dll", EntryPoint = "nvmlShutdown")] private static extern int Shutdown();
      [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetCount_v2")] private static extern int Count(out uint count);
      [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")] private static extern int ByIndex(uint index, out IntPtr gpu);
      [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByUUID", CharSet = CharSet.Ansi)]
      private static extern int ByUuid(string uuid, out IntPtr gpu);
      [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetUUID", CharSet = CharSet.Ansi)]
      private static extern int Uuid(IntPtr gpu, StringBuilder uuid, uint length);
      [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetPowerManagementLimit")] private static extern int Power(IntPtr gpu, out uint value);
      [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetPowerManagementLimitConstraints")] private static extern int PowerRange(IntPtr gpu, out uint min, out uint max);
      [DllImport("nvml.dll", EntryPoint = "nvmlDeviceSetPowerManagementLimit")] private static extern int SetPower(IntPtr gpu, uint value);
      [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMaxClockInfo")] private static extern int MaxClock(IntPtr gpu, uint domain, out uint mhz);
      [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetArchitecture")] private static extern int Architecture(IntPtr gpu, out uint architecture);
      [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetPowerManagementMode")] private static extern int PowerMode(IntPtr gpu, out uint mode);
      [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetClockInfo")] private static extern int Clock(IntPtr gpu, uint domain, out uint clock);
      [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetSupportedGraphicsClocks")] private static extern int SupportedClocks(IntPtr gpu, uint memory, ref uint count, [Out] uint[] clocks);
      [DllImport("nvml.dll", EntryPoint = "nvmlDeviceSetGpuLockedClocks")] private static extern int SetClock(IntPtr gpu, uint min, uint max);
      [DllImport("nvml.dll", EntryPoint = "nvmlDeviceResetGpuLockedClocks")] private static extern int ResetClock(IntPtr gpu);

      /// <summary>
      /// A named device is found by UUID; otherwise exactly one device must be present. The UUID
      /// read back must start with "GPU-" and, when a device was named, equal its id ignoring case.
      /// </summary>
      private static bool Handle(Sample wanted, out IntPtr gpu, out string id) {
        gpu = IntPtr.Zero; id = null; uint n;
        if (wanted != null) {
          if (ByUuid(wanted.Id, out gpu) != 0) return false;
        } else if (Count(out n) != 0 || n != 1 || ByIndex(0, out gpu) != 0) return false;
        var buffer = new StringBuilder(96);
        if (Uuid(gpu, buffer, (uint)buffer.Capacity) != 0) return false;
        id = buffer.ToString();
        return id.StartsWith("GPU-", StringComparison.OrdinalIgnoreCase) &&
          (wanted == null || string.Equals(wanted.Id, id, StringComparison.OrdinalIgnoreCase));
      }
      /// <summary>
      /// Power readings must lie within the reported constraints. Clock readings take the maximum
      /// from domain 0 and set Current to -1, because no current clock is read.
      /// </summary>
      internal static bool Read(string key, Sample wanted, out Sample sample, out string reason) {
        sample = null; reason = PerformancePolicy.Text("NVIDIA 驱动接口不支持、设备不唯一或无法读取", "NVIDIA API unsupported, target ambiguous, or unreadable");
        bool initialized = false;
        try {
          if (Init() != 0) return false; initialized = true;
          IntPtr gpu; string id;
          if (!Handle(wanted, out gpu, out id)) return false;
          uint value, min, max;
          if (key == PowerKey) {
            if (Power(gpu, out value) != 0 || PowerRange(gpu, out min, out max) != 0 || value < min || value > max) return false;
            sample = new Sample { Vendor = "nv", Id = id, Current = value, Minimum = min, Maximum = max };
          } else {
            if (MaxClock(gpu, 0, out max) != 0 || max == 0) return false;
            sample = new Sample { Vendor = "nv", Id = id, Current = -1, Maximum = max };
          }
          return true;
        } catch { return false; } finally { if (initialized) { try { Shutdown(); } catch {} } }
      }
      /// <summary>
      /// For clocks, min and max are both set to value, locking the clock there. Result codes 2, 3
      /// and 4, a missing DLL or a missing entry point mark the request as rejected without change.
      /// Power writes first check that value is within the constraints and that the current limit
      /// still equals the sampled one.
      /// </summary>
      internal static bool Write(string key, Sample device, long value) {
        bool initialized = false;
        try {
          if (value <= 0 || value > uint.MaxValue || Init() != 0) return false; initialized = true;
          IntPtr gpu; string id;
          if (!Handle(device, out gpu, out id)) return false;
          if (key == ClockKey) { int clockResult = SetClock(gpu, (uint)value, (uint)value);
            device.RejectedWithoutChange = clockResult == 2 || clockResult == 3 || clockResult == 4; return clockResult == 0; }
          uint min, max, current;
          if (PowerRange(gpu, out min, out max) != 0 || value < min || value > max || Power(gpu, out current) != 0 || current != device.Current) return false;
          int result = SetPower(gpu, (uint)value);
          device.RejectedWithoutChange = result == 2 || result == 3 || result == 4; return result == 0;
        } catch (EntryPointNotFoundException) { device.RejectedWithoutChange = true; return false; } catch (DllNotFoundException) { device.RejectedWithoutChange = true; return false; } catch { return false; } finally { if (initialized) { try { Shutdown(); } catch {} } }
      }
      /// <summary>
      /// Power needs a power-management mode read of 1. Clocks need architecture 5 or above and a
      /// two-call size query at the memory clock from domain 2. The first call returns 0 or 7 with
      /// a count from 1 to 4096, and the wanted maximum must appear in the filled list.
      /// </summary>
      internal static bool CanConfigure(string key, Sample wanted, out string reason) {
        reason = PerformancePolicy.Text("NVIDIA 设置能力无法核验，未开启", "NVIDIA configuration support could not be verified; not enabled");
        bool initialized = false;
        try {
          if (Init() != 0) return false;
          initialized = true; IntPtr gpu; string id; if (!Handle(wanted, out gpu, out id)) return false;
          uint architecture; if (key == PowerKey) return PowerMode(gpu, out architecture) == 0 && architecture == 1;
          if (Architecture(gpu, out architecture) != 0 || architecture < 5 || architecture == uint.MaxValue) return false;
          uint memory; if (Clock(gpu, 2u, out memory) != 0) return false;
          uint count = 0; int result = SupportedClocks(gpu, memory, ref count, null);
          if (result != 0 && result != 7 || count == 0 || count > 4096) return false;
          uint[] clocks = new uint[count];
          if (SupportedClocks(gpu, memory, ref count, clocks) != 0) return false;
          foreach (var clock in clocks) if (clock == wanted.Maximum) return true;
          return false;
        } catch { return false; } finally { if (initialized) { try { Shutdown(); } catch {} } }
      }
      /// <summary>
      /// Releases the clock lock on the device named in the receipt; success requires both the
      /// handle lookup and the reset to succeed.
      /// </summary>
      internal static bool Reset(Sample device) {
        bool initialized = false;
        try { if (Init() != 0) return false; initialized = true;
          IntPtr gpu; string id; return Handle(device, out gpu, out id) && ResetClock(gpu) == 0;
        } catch { return false; } finally { if (initialized) { try { Shutdown(); } catch {} } }
      }
    }
  }
}
