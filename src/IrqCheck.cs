/*
 * Measures deferred-procedure-call activity during a timed capture and keeps the GPU's interrupts
 * off the CPUs that the active core plan reserves. Inspect and Run share one lock. Each checks
 * elevation and a single processor group, loads the persisted state, captures, lists devices,
 * picks the GPU, computes the reserved region and a target mask, and classifies the result with
 * Evaluate. Inspect only reports. Run also saves the slow-driver findings, writes the target
 * affinity through the IrqAffinityEngine and records a Pending state. A later Run checks that
 * Pending state with Verify: success moves it to Applied, and failure restores the device and
 * fuses that device and driver version so later runs skip it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Management;
using System.Threading;

namespace PaviseApp
{
    // GPU interrupt placement check. A capture of DPC activity finds the GPU and any
    // slow drivers; when the GPU's interrupts land on the cores reserved for the game,
    // they are moved to the remaining cores, verified on the next pass and rolled back
    // (and fused for that driver version) if the placement was ignored or made things worse.
    static class GpuIrqCheck
    {
        /// <summary>
        /// Capture length for Run. Inspect clamps its requested window to between one second and
        /// this many seconds.
        /// </summary>
        internal const int CheckSeconds = 120;
        // Enough completions for a stable p99.
        internal const long MinEvents = 300;
        /// <summary>
        /// A driver with at least 100 DPCs and an approximate p99 at or above this many
        /// microseconds is listed as slow, even when it had no DPC over 1 ms.
        /// </summary>
        internal const double SlowP99Us = 500;
        /// <summary>
        /// At most this many slow drivers are kept, chosen by the highest maximum DPC time.
        /// </summary>
        internal const int SlowLimit = 5;
        /// <summary>
        /// Settings key for the encoded GpuIrqState. RestoreAll blanks it only after a successful
        /// restore.
        /// </summary>
        internal const string StateKey = "GpuIrqCheckV1";
        /// <summary>
        /// Settings key for the slow-driver list that Run writes with EncodeSlow after every usable
        /// capture.
        /// </summary>
        internal const string SlowKey = "GpuIrqSlowV1";
        /// <summary>
        /// Settings key for newline-separated fuse tokens (upper-cased device id, '#', driver
        /// version) of devices whose placement was rolled back.
        /// </summary>
        internal const string FuseKey = "GpuIrqFuseV1";
        /// <summary>
        /// Device setup class GUID of display adapters, compared case-insensitively against
        /// IrqDevice.ClassGuid.
        /// </summary>
        const string DisplayClass = "{4d36e968-e325-11ce-bfc1-08002be10318}";
        public static bool HasResidue { get { return engine.HasResidue; } }

        /// <summary>
        /// Serializes Inspect, Run and RestoreAll, so one call's state load, capture and state save
        /// never interleave with another call's.
        /// </summary>
        static readonly object lk = new object();

        // GPU-only hook namespace, kept under its own settings prefix.
        static readonly IrqAffinityEngine engine = new IrqAffinityEngine("GpuIrqAutoOn", "GpuIrqAuto_", "GPU IRQ ");

        /// <summary>
        /// Renders a CPU mask as comma-separated bit ranges. For example, 0xB0 has bits 4, 5 and 7
        /// set and gives "4-5,7". A zero mask gives "?".
        /// </summary>
        internal static string MaskText(ulong mask)
        {
            if (mask == 0) return "?";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int run = -1;
            for (int b = 0; b <= 64; b++)
            {
                // At b == 64 the bit is forced off instead of shifted: in C# 1UL << 64 wraps to
                // bit 0, and the extra step closes a run that reaches bit 63.
                bool on = b < 64 && (mask & (1UL << b)) != 0;
                if (on && run < 0) run = b;
                else if (!on && run >= 0)
                {
                    if (sb.Length > 0) sb.Append(',');
                    // A run of one CPU is printed as a single number, not as "n-n".
                    if (b - 1 == run) sb.Append(run);
                    else sb.Append(run).Append('-').Append(b - 1);
                    run = -1;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parse falls back to a new GpuIrqState, so a missing or malformed stored value gives a
        /// default state.
        /// </summary>
        public static GpuIrqState LoadState()
        {
            return GpuIrqState.Parse(Settings.LoadStr(StateKey, ""));
        }

        /// <summary>
        /// True only for a Pending state whose device the engine reports as waiting for a reboot.
        /// This separates AwaitingReboot from NeedsVerification.
        /// </summary>
        public static bool AwaitingReboot(GpuIrqState state)
        {
            return state != null && state.Phase == GpuIrqPhase.Pending
                && RebootState(state.DeviceId) == IrqRebootState.AwaitingReboot;
        }

        /// <summary>
        /// Widens a mask to whole physical cores. Each entry of physical is one core's logical
        /// CPUs, and any entry sharing a bit with mask is OR-ed in. For example, physical {0x3,
        /// 0xC} with mask 0x4 gives 0xC. Returns 0 for an empty mask or a null list.
        /// </summary>
        internal static ulong WholeCores(ulong mask, ulong[] physical)
        {
            if (mask == 0 || physical == null) return 0;
            ulong u = 0;
            foreach (ulong core in physical)
                if ((core & mask) != 0) u |= core;
            return u;
        }

        /// <summary>
        /// Returns the CPUs reserved for the game from the plan's exclusive mask. It returns 0 when
        /// there is no available plan, when the reservation is empty, or when it covers every CPU,
        /// because then no other cores remain for the interrupts.
        /// </summary>
        internal static ulong GameRegion(AutoCorePlan plan, ulong all, ulong[] physical)
        {
            if (plan == null || !plan.Available || all == 0) return 0;
            ulong region = plan.Exclusive & all;
            if (region == 0 || region == all) return 0;
            // Close under SMT: the GPU region and the prescription both
            // work in whole cores, never splitting a core's logical CPUs.
            ulong whole = WholeCores(region, physical) & all;
            // Widening to whole cores can grow the region to every CPU, which also counts as no
            // region. For example, with all 0xF, physical {0x3, 0xC} and exclusive 0x4, the region
            // 0x4 widens to 0xC and is returned.
            return whole == all ? 0UL : whole;
        }

        /// <summary>
        /// The target is every CPU outside the region. On a hybrid CPU with a known performance
        /// mask it is narrowed further. For example, all 0xFF, region 0x0F and perf 0x3F give 0x30.
        /// A zero result becomes NoTarget in Evaluate.
        /// </summary>
        internal static ulong TargetFor(ulong region, ulong all, ulong perf, bool hybrid)
        {
            if (region == 0) return 0;
            ulong target = all & ~region;
            if (hybrid && perf != 0) target &= perf;
            return target;
        }

        /// <summary>
        /// Checks run in a fixed order. Too few events or no seen CPUs gives NoEvidence before the
        /// region is considered. Then come no region, GPU already off the region (Clear), and no
        /// target. Three unsupported configurations each return Skipped with a localization key in
        /// reason. Only a sample that passes every check is Scheduled.
        /// </summary>
        internal static GpuIrqOutcome Evaluate(GpuIrqSample gpu, ulong region, ulong target, out string reason)
        {
            reason = "";
            if (gpu == null || gpu.Events < MinEvents || gpu.Seen == 0)
                return GpuIrqOutcome.NoEvidence;
            if (region == 0) return GpuIrqOutcome.NoRegion;
            if ((gpu.Seen & region) == 0) return GpuIrqOutcome.Clear;
            if (target == 0) return GpuIrqOutcome.NoTarget;
            if (!gpu.ConfigurationKnown) { reason = "irqcheck.reason.config"; return GpuIrqOutcome.Skipped; }
            if (gpu.MultiMessage) { reason = "irqcheck.reason.multimessage"; return GpuIrqOutcome.Skipped; }
            if (gpu.ExternalPin) { reason = "irqcheck.reason.externalpin"; return GpuIrqOutcome.Skipped; }
            return GpuIrqOutcome.Scheduled;
        }

        /// <summary>
        /// Fails on a display reset since boot, or on any GPU activity outside the written target.
        /// It also fails when p99 exceeds max(2 × baseline, baseline + 100 µs): a baseline of 80
        /// gives a limit of 180, and 300 gives 600. A zero baseline skips the latency test.
        /// </summary>
        internal static bool Verify(GpuIrqSample gpu, GpuIrqState state, bool displayReset, out string reason)
        {
            if (displayReset) { reason = "irqcheck.reason.reset"; return false; }
            if ((gpu.Seen & ~state.Target) != 0) { reason = "irqcheck.reason.ignored"; return false; }
            double limit = Math.Max(state.BaselineP99 * 2.0, state.BaselineP99 + 100.0);
            if (state.BaselineP99 > 0 && gpu.P99Us > limit) { reason = "irqcheck.reason.slower"; return false; }
            reason = "";
            return true;
        }

        /// <summary>
        /// Drops the last extension so a driver file name can be compared with a device's service
        /// name, e.g. "abc.sys" becomes "abc". A name with no dot, or whose only dot is the first
        /// character, is returned unchanged.
        /// </summary>
        static string ServiceOf(string driver)
        {
            string d = driver ?? "";
            int i = d.LastIndexOf('.');
            return i <= 0 ? d : d.Substring(0, i);
        }

        /// <summary>
        /// Considers only display-class PCI devices that have a service name. Each is paired with
        /// the first driver entry whose name without extension equals that service, and the device
        /// with the most DPC events wins. ownedDevice is the device this check already placed, so
        /// its own affinity setting is not counted as an external pin. Returns null when nothing
        /// pairs.
        /// </summary>
        internal static GpuIrqSample PickGpu(List<IrqDevice> devices, List<DriverInterrupt> drivers, string ownedDevice)
        {
            GpuIrqSample best = null;
            if (devices == null || drivers == null) return null;
            foreach (IrqDevice d in devices)
            {
                if (d == null || !string.Equals(d.ClassGuid, DisplayClass, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(d.Bus, "PCI", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrEmpty(d.Service)) continue;
                DriverInterrupt driver = null;
                foreach (DriverInterrupt di in drivers)
                {
                    if (di != null && string.Equals(ServiceOf(di.Driver), d.Service, StringComparison.OrdinalIgnoreCase)) { driver = di; break; }
                }
                if (driver == null) continue;
                GpuIrqSample sample = new GpuIrqSample();
                sample.DeviceId = d.InstanceId;
                sample.Name = d.Name;
                sample.Driver = driver.Driver ?? "";
                sample.DriverVersion = d.DriverVersion ?? "";
                // A capped vector is never enumerated as current CPUs; do not turn
                // the cap into a false "clear". Event/latency evidence remains.
                sample.Seen = driver.CpuMaskTruncated ? 0 : driver.CpuMask;
                sample.Events = driver.Dpc;
                // p99 and the maximum come from the same driver entry, so Verify later compares
                // like with like against the stored baseline.
                sample.P99Us = IrqPercentile.ApproxUs(driver.DpcBuckets, driver.DpcMaxUs, 0.99);
                sample.MaxUs = driver.DpcMaxUs;
                sample.MultiMessage = d.MultiMessageRisk;
                // Unknown affinity cardinality is unsupported, not an empty
                // assignment. Never schedule a write from that stale state.
                sample.ConfigurationKnown = d.ConfigurationKnown;
                sample.ExternalPin = d.IsPinned
                    && !string.Equals(d.InstanceId, ownedDevice ?? "", StringComparison.OrdinalIgnoreCase);
                // Strictly greater, so on equal event counts the device listed first is kept.
                if (best == null || sample.Events > best.Events) best = sample;
            }
            return best;
        }

        /// <summary>
        /// Framework drivers named by DriverDeviceResolver are skipped. The device name comes from
        /// the first device whose service matches the driver, and stays empty when none does. The
        /// list is sorted by maximum DPC time, largest first, then trimmed to SlowLimit.
        /// </summary>
        internal static List<SlowDriver> SlowDrivers(List<DriverInterrupt> drivers, List<IrqDevice> devices)
        {
            List<SlowDriver> outs = new List<SlowDriver>();
            if (drivers == null) return outs;
            foreach (DriverInterrupt di in drivers)
            {
                if (di == null || string.IsNullOrEmpty(di.Driver)) continue;
                if (DriverDeviceResolver.IsFramework(di.Driver)) continue;
                double p99 = IrqPercentile.ApproxUs(di.DpcBuckets, di.DpcMaxUs, 0.99);
                // Any DPC over 1 ms always keeps the driver. Otherwise, for example, 50 DPCs with
                // a p99 of 900 µs is dropped as too few, while 200 DPCs with a p99 of 600 µs is
                // kept.
                if (di.DpcOver1Ms <= 0 && (di.Dpc < 100 || p99 < SlowP99Us)) continue;
                string name = "";
                if (devices != null)
                {
                    foreach (IrqDevice d in devices)
                    {
                        if (d == null || !string.Equals(d.Service, ServiceOf(di.Driver), StringComparison.OrdinalIgnoreCase)) continue;
                        name = d.Name;
                        break;
                    }
                }
                outs.Add(new SlowDriver { Driver = di.Driver, Device = name,
                    MaxUs = di.DpcMaxUs, P99Us = p99, Over1Ms = di.DpcOver1Ms, Events = di.Dpc });
            }
            outs.Sort(delegate(SlowDriver a, SlowDriver b) { return b.MaxUs.CompareTo(a.MaxUs); });
            if (outs.Count > SlowLimit) outs.RemoveRange(SlowLimit, outs.Count - SlowLimit);
            return outs;
        }

        /// <summary>
        /// The format is "1|ticks|entry|...", where each entry has six comma-separated fields.
        /// Names are URI-escaped so commas or pipes inside them cannot split fields. Times are
        /// written as whole microseconds in invariant culture.
        /// </summary>
        internal static string EncodeSlow(List<SlowDriver> slow, long ticks)
        {
            List<string> parts = new List<string> { "1", ticks.ToString(CultureInfo.InvariantCulture) };
            foreach (SlowDriver s in slow)
                parts.Add(Uri.EscapeDataString(s.Driver) + "," + Uri.EscapeDataString(s.Device) + ","
                    + s.MaxUs.ToString("F0", CultureInfo.InvariantCulture) + ","
                    + s.P99Us.ToString("F0", CultureInfo.InvariantCulture) + ","
                    + s.Over1Ms.ToString(CultureInfo.InvariantCulture) + ","
                    + s.Events.ToString(CultureInfo.InvariantCulture));
            return string.Join("|", parts.ToArray());
        }

        /// <summary>
        /// An empty string, a wrong version tag or bad ticks gives an empty list with ticks 0. A
        /// single entry is dropped when it has the wrong field count, a number that won't parse
        /// (NumberStyles.None also rejects a sign) or a name that won't unescape. The other entries
        /// are still kept.
        /// </summary>
        internal static List<SlowDriver> DecodeSlow(string raw, out long ticks)
        {
            ticks = 0;
            List<SlowDriver> outs = new List<SlowDriver>();
            if (string.IsNullOrEmpty(raw)) return outs;
            string[] p = raw.Split('|');
            if (p.Length < 2 || p[0] != "1" || !long.TryParse(p[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out ticks)) { ticks = 0; return outs; }
            for (int i = 2; i < p.Length; i++)
            {
                string[] f = p[i].Split(',');
                if (f.Length != 6) continue;
                double mx, p99;
                long over1, evt;
                if (!double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out mx)) continue;
                if (!double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out p99)) continue;
                if (!long.TryParse(f[4], NumberStyles.None, CultureInfo.InvariantCulture, out over1)) continue;
                if (!long.TryParse(f[5], NumberStyles.None, CultureInfo.InvariantCulture, out evt)) continue;
                try { outs.Add(new SlowDriver { Driver = Uri.UnescapeDataString(f[0]),
                    Device = Uri.UnescapeDataString(f[1]), MaxUs = mx, P99Us = p99, Over1Ms = over1,
                    Events = evt }); } catch { }
            }
            return outs;
        }

        /// <summary>
        /// Returns the last saved slow-driver list together with its capture time in UTC ticks.
        /// </summary>
        public static List<SlowDriver> LoadSlow(out long ticks)
        {
            return DecodeSlow(Settings.LoadStr(SlowKey, ""), out ticks);
        }

        /// <summary>
        /// The device id is upper-cased so ids match case-insensitively. The version is kept as is,
        /// so a different driver version makes a different token and is no longer fused.
        /// </summary>
        static string FuseToken(string deviceId, string version)
        {
            return (deviceId ?? "").ToUpperInvariant() + "#" + (version ?? "");
        }

        /// <summary>
        /// Each stored line is trimmed and compared ordinally with the token.
        /// </summary>
        internal static bool IsFused(string deviceId, string version)
        {
            string t = FuseToken(deviceId, version);
            foreach (string line in Settings.LoadStr(FuseKey, "").Split('\n'))
                if (string.Equals(line.Trim(), t, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Appends a token only if it is not already present, so the list holds no duplicates.
        /// </summary>
        static void AddFuse(string deviceId, string version)
        {
            if (IsFused(deviceId, version)) return;
            string cur = Settings.LoadStr(FuseKey, "");
            Settings.SaveStr(FuseKey, cur.Length == 0 ? FuseToken(deviceId, version) : cur + "\n" + FuseToken(deviceId, version));
        }

        static bool SameDevice(GpuIrqSample gpu, GpuIrqState state)
        {
            return gpu != null && string.Equals(gpu.DeviceId, state.DeviceId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reports only: it never writes affinity or state. A Pending state returns before
        /// capturing, so an unverified placement is not judged as a new finding. The window is
        /// clamped to between 1 s and CheckSeconds, so 500 ms becomes 1000.
        /// </summary>
        public static GpuIrqResult Inspect(int windowMs, Func<bool> cancelled, Action<float> progress = null)
        {
            lock (lk)
            {
                GpuIrqResult r = new GpuIrqResult();
                if (cancelled != null && cancelled()) { r.Outcome = GpuIrqOutcome.Cancelled; return r; }
                if (!Elevated()) { r.Detail = Lang.T("irqcheck.needadmin"); return r; }
                if (CpuTopology.MultiGroup) { r.Detail = Lang.T("irq.exact.unsupported"); return r; }
                GpuIrqState st = LoadState();
                if (st.Phase == GpuIrqPhase.Pending) { r.Outcome = AwaitingReboot(st) ? GpuIrqOutcome.AwaitingReboot : GpuIrqOutcome.NeedsVerification; return r; }
                string trouble;
                InterruptAttributionResult res = Capture(cancelled, progress, out trouble,
                    Math.Max(1000, Math.Min(CheckSeconds * 1000, windowMs)));
                if (cancelled != null && cancelled()) { r.Outcome = GpuIrqOutcome.Cancelled; return r; }
                if (res == null || !res.Ok || res.Lossy || res.Incomplete) { r.Outcome = (cancelled != null && cancelled()) ? GpuIrqOutcome.Cancelled : GpuIrqOutcome.Failed; r.Detail = res == null ? trouble : Lang.T("irqcheck.lossy"); return r; }
                List<IrqDevice> devices = Devices();
                r.Slow = SlowDrivers(res.Drivers, devices);
                // Only while the state is Applied does the placed device's own pin not count as an
                // external pin.
                r.Gpu = PickGpu(devices, res.Drivers, st.Phase == GpuIrqPhase.Applied ? st.DeviceId : null);
                ulong allc = CpuTopology.AllMask;
                r.Region = GameRegion(Plan(), allc, CpuTopology.PhysicalCoreMasks());
                r.Target = TargetFor(r.Region, allc, CpuTopology.PerfMask, CpuTopology.Hybrid);
                string reasonKey;
                r.Outcome = Evaluate(r.Gpu, r.Region, r.Target, out reasonKey);
                // A device whose earlier placement was rolled back is reported
                // as skipped rather than as needing placement.
                if (r.Outcome == GpuIrqOutcome.Scheduled)
                {
                    // Scheduled is never reported from here: it becomes Skipped with the fused
                    // key, or NeedsPlacement.
                    if (IsFused(r.Gpu.DeviceId, r.Gpu.DriverVersion))
                    {
                        r.Outcome = GpuIrqOutcome.Skipped;
                        reasonKey = "irqcheck.reason.fused";
                    }
                    else r.Outcome = GpuIrqOutcome.NeedsPlacement;
                }
                // Detail is localized only when a reason key was set. The fused key replaces any
                // key from Evaluate.
                r.Detail = string.IsNullOrEmpty(reasonKey) ? "" : Lang.T(reasonKey);
                return r;
            }
        }

        // Maps a placement run onto what the last inspection should now show.
        // A fix that changed nothing leaves the last verdict alone.
        internal static GpuIrqResult AfterFix(GpuIrqResult previous, GpuIrqResult fix)
        {
            // A cancelled or failed placement run never changes the shown verdict.
            if (fix == null || fix.Outcome == GpuIrqOutcome.Cancelled || fix.Outcome == GpuIrqOutcome.Failed) return previous;
            GpuIrqState st = LoadState();
            // A write still waiting for confirmation is reported as such,
            // not as a completed placement.
            if (st.Phase == GpuIrqPhase.Pending) return new GpuIrqResult { Outcome = AwaitingReboot(st) ? GpuIrqOutcome.AwaitingReboot : GpuIrqOutcome.NeedsVerification };
            GpuIrqResult outcome = new GpuIrqResult { Outcome = fix.Outcome, Detail = fix.Detail ?? "", Gpu = fix.Gpu, Region = fix.Region,
                Target = fix.Target, Slow = fix.Slow ?? new List<SlowDriver>() };
            // Verified maps to Clear, because the GPU now stays off the region. Restored maps to
            // NoRegion. RolledBack maps to Skipped with the fused reason, because AddFuse has
            // already run. Any other outcome passes through unchanged.
            switch (fix.Outcome)
            {
                case GpuIrqOutcome.Verified: outcome.Outcome = GpuIrqOutcome.Clear; outcome.Detail = ""; break;
                case GpuIrqOutcome.Restored: outcome.Outcome = GpuIrqOutcome.NoRegion; outcome.Detail = ""; break;
                case GpuIrqOutcome.RolledBack: outcome.Outcome = GpuIrqOutcome.Skipped;
                    outcome.Detail = Lang.T("irqcheck.reason.fused"); break;
            }
            return outcome;
        }

        /// <summary>
        /// Unlike Inspect, this returns before capturing only when a reboot is still awaited. A
        /// Pending state that no longer awaits one is verified here. Slow findings are saved as
        /// soon as a capture is usable, before any GPU decision is made.
        /// </summary>
        public static GpuIrqResult Run(Func<bool> cancelled, Action<float> progress)
        {
            lock (lk)
            {
                GpuIrqResult r = new GpuIrqResult();
                if (cancelled != null && cancelled()) { r.Outcome = GpuIrqOutcome.Cancelled; return r; }
                if (!Elevated()) { r.Outcome = GpuIrqOutcome.Failed; r.Detail = Lang.T("irqcheck.needadmin"); return r; }
                if (CpuTopology.MultiGroup) { r.Outcome = GpuIrqOutcome.Failed; r.Detail = Lang.T("irq.exact.unsupported"); return r; }
                GpuIrqState st = LoadState();
                if (AwaitingReboot(st)) { r.Outcome = GpuIrqOutcome.AwaitingReboot; return r; }

                string trouble;
                InterruptAttributionResult res = Capture(cancelled, progress, out trouble);
                if (cancelled != null && cancelled()) { r.Outcome = GpuIrqOutcome.Cancelled; return r; }
                // An aborted ETW session was never observed: no write and no
                // checked timestamp.
                if (res == null) { r.Outcome = (cancelled != null && cancelled()) ? GpuIrqOutcome.Cancelled : GpuIrqOutcome.Failed; r.Detail = trouble; return r; }
                // A failed or incomplete capture measured nothing usable:
                // no conclusion may be drawn and no state written.
                if (!res.Ok || res.Lossy || res.Incomplete) { r.Outcome = GpuIrqOutcome.Failed; r.Detail = (res.Lossy || res.Incomplete) ? Lang.T("irqcheck.lossy") : res.Error; return r; }

                List<IrqDevice> devices = Devices();
                long now = DateTime.UtcNow.Ticks;
                r.Slow = SlowDrivers(res.Drivers, devices);
                Settings.SaveStr(SlowKey, EncodeSlow(r.Slow, now));
                // tracking covers a device this check has already written to. It keeps PickGpu
                // from counting that write as an external pin and keeps the stored device id
                // below.
                bool tracking = st.Phase == GpuIrqPhase.Pending || st.Phase == GpuIrqPhase.Applied;
                GpuIrqSample gpu = r.Gpu = PickGpu(devices, res.Drivers, tracking ? st.DeviceId : null);
                ulong allc = CpuTopology.AllMask;
                r.Region = GameRegion(Plan(), allc, CpuTopology.PhysicalCoreMasks());
                r.Target = TargetFor(r.Region, allc, CpuTopology.PerfMask, CpuTopology.Hybrid);
                // The check time is stamped only after a usable capture. Every later path that
                // saves state carries it.
                st.CheckedTicks = now;

                if (st.Phase == GpuIrqPhase.Pending)
                {
                    // Evidence for another device, too few events or no seen CPUs leaves Pending
                    // in place and only records the check time. Verification waits for a later
                    // run.
                    if (!SameDevice(gpu, st) || gpu.Events < MinEvents || gpu.Seen == 0)
                    { Save(st); r.Outcome = GpuIrqOutcome.NoEvidence; return r; }
                    st.Seen = gpu.Seen;
                    string why;
                    if (Verify(gpu, st, DisplayResetSinceBoot(), out why))
                    {
                        st.Phase = GpuIrqPhase.Applied; st.Reason = "";
                        r.Outcome = GpuIrqOutcome.Verified;
                        Logger.Log(string.Format(Lang.T("log.irqcheck.verified", LangId.Zh), st.DeviceName, MaskText(st.Target)));
                    }
                    else
                    {
                        // Rollback restores the device and fuses this device and driver version.
                        // RolledBack is stored even when the restore fails; in that case a note is
                        // appended to Detail.
                        bool restored = Restore(st.DeviceId);
                        AddFuse(st.DeviceId, st.DriverVersion);
                        st.Phase = GpuIrqPhase.RolledBack; st.Reason = why;
                        r.Outcome = GpuIrqOutcome.RolledBack; r.Detail = Lang.T(why) + (restored ? "" : " · " + Lang.T("irqcheck.restorefailed"));
                        Logger.Warn(string.Format(Lang.T("log.irqcheck.rolledback", LangId.Zh), st.DeviceName, Lang.T(why, LangId.Zh)));
                    }
                    Save(st);
                    return r;
                }

                string reason;
                GpuIrqOutcome outcome = Evaluate(gpu, r.Region, r.Target, out reason);
                // Seen and the name always follow the latest sample. Id and version change only
                // when not tracking, so a tracked device keeps its identity.
                if (gpu != null) { st.Seen = gpu.Seen; if (!tracking) { st.DeviceId = gpu.DeviceId; st.DriverVersion = gpu.DriverVersion; } st.DeviceName = gpu.Name; }
                st.Region = r.Region;
                switch (outcome)
                {
                    case GpuIrqOutcome.Scheduled:
                        // Don't even touch the hardware for a device the
                        // rollback already judged. Seen/Region stay recorded so
                        // a quiet recheck still converges, but no pin happens.
                        if (IsFused(gpu.DeviceId, gpu.DriverVersion))
                        {
                            outcome = GpuIrqOutcome.Skipped; st.Phase = GpuIrqPhase.Skipped; st.Reason = "irqcheck.reason.fused";
                        }
                        else
                        {
                            // A refused write is not advanced to Pending:
                            // blocked is not managed.
                            string failure;
                            if (!Write(gpu.DeviceId, r.Target, out failure))
                            { outcome = GpuIrqOutcome.Failed; r.Detail = failure; }
                            else
                            {
                                // The baseline p99 comes from this capture, taken before the
                                // write, and serves as Verify's latency reference on the next run.
                                st.Phase = GpuIrqPhase.Pending; st.DeviceId = gpu.DeviceId; st.DriverVersion = gpu.DriverVersion; st.Target = r.Target; st.BaselineP99 = gpu.P99Us; st.Reason = "";
                                Logger.Log(string.Format(Lang.T("log.irqcheck.scheduled", LangId.Zh), gpu.Name, MaskText(gpu.Seen), MaskText(r.Target)));
                            }
                        }
                        break;
                    case GpuIrqOutcome.NoRegion:
                        // No region to keep clear: a GPU this check placed
                        // gets its original placement back.
                        if (tracking)
                        {
                            // The engine restores only this one device. Restored is reported
                            // whether or not the restore worked, with a note in Detail when it
                            // failed.
                            bool restored = Restore(st.DeviceId);
                            outcome = GpuIrqOutcome.Restored;
                            if (!restored) r.Detail = Lang.T("irqcheck.restorefailed");
                        }
                        st.Phase = GpuIrqPhase.NoRegion; st.Reason = "";
                        break;
                    case GpuIrqOutcome.Clear:
                        // When the GPU is off the region, an Applied state stays Applied, since
                        // that is the expected result of the earlier placement. Every other state
                        // becomes Clear.
                        st.Phase = tracking && st.Phase == GpuIrqPhase.Applied ? GpuIrqPhase.Applied : GpuIrqPhase.Clear;
                        st.Reason = "";
                        break;
                    case GpuIrqOutcome.Skipped: st.Phase = GpuIrqPhase.Skipped; st.Reason = reason; break;
                    // An empty target is stored as Skipped with its own reason key, because
                    // Evaluate gives no key for it.
                    case GpuIrqOutcome.NoTarget: st.Phase = GpuIrqPhase.Skipped; st.Reason = "irqcheck.reason.notarget"; break;
                }
                r.Outcome = outcome;
                // A failed write leaves the stored state as it was, including the old check time.
                if (outcome != GpuIrqOutcome.Failed) Save(st);
                return r;
            }
        }

        /// <summary>
        /// Restores every hook the engine holds. State is blanked only on success, so a partial
        /// restore keeps its record of what was written.
        /// </summary>
        public static bool RestoreAll()
        {
            lock (lk)
            {
                bool ok = HooksRestoreAll();
                if (ok) Settings.SaveStr(StateKey, "");   // slow findings are records, not hooks
                return ok;
            }
        }

        private static void Save(GpuIrqState state)
        {
            Settings.SaveStr(StateKey, state.Encode());
        }

        /// <summary>
        /// Runs one attribution session for windowMs, polling every 200 ms to report progress from
        /// 0 to 1 and to check for cancellation. Cancellation stops the session and returns null.
        /// Null is also returned for a start failure, an error from Stop or an exception, with
        /// error set to the failure text, Stop's error or the exception type name.
        /// </summary>
        static InterruptAttributionResult Capture(Func<bool> cancelled, Action<float> progress, out string error, int windowMs = CheckSeconds * 1000)
        { error = ""; InterruptAttribution a = new InterruptAttribution();
            try { if (!a.Start()) { error = InterruptAttribution.StartFailureText(a); return null; }
                Stopwatch s = Stopwatch.StartNew();
                while (true) { long e = s.ElapsedMilliseconds; if (progress != null) progress((float)Math.Min(1.0, e / (double)windowMs));
                    if (cancelled != null && cancelled()) { a.Stop(); return null; } if (e >= windowMs) break; Thread.Sleep(200); }
                InterruptAttributionResult r = a.Stop(); if (!string.IsNullOrEmpty(r.Error)) { error = r.Error; return null; }
                return r; } catch (Exception ex) { error = ex.GetType().Name; try { a.Stop(); } catch { } return null; } }

        /// <summary>
        /// Searches the System log for Display event 4101 since boot. The boot time is the current
        /// UTC time minus GetTickCount64 milliseconds. Any query failure counts as no reset.
        /// </summary>
        internal static bool DisplayResetSinceBoot()
        {
            try
            {
                string query = "*[System[Provider[@Name='Display'] and "
                    + "(EventID=4101) and TimeCreated[@SystemTime>='"
                    + (DateTime.UtcNow - TimeSpan.FromMilliseconds(Native.GetTickCount64())).ToString("yyyy-MM-ddTHH:mm:ss.000Z", CultureInfo.InvariantCulture)
                    + "']]]";
                using (EventLogReader reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, query)))
                using (EventRecord first = reader.ReadEvent())
                    return first != null;
            }
            catch { return false; }
        }

        static bool Elevated()
        {
            return Native.IsElevated();
        }

        static List<IrqDevice> Devices()
        {
            // An enumeration failure yields an empty list, so PickGpu finds no GPU and Evaluate
            // returns NoEvidence.
            try { return IrqDeviceInventory.Enumerate(); } catch { return new List<IrqDevice>(); }
        }

        /// <summary>
        /// Only a manual, engaged plan with no pending change defines a region. Otherwise null is
        /// returned, and GameRegion turns it into 0.
        /// </summary>
        static AutoCorePlan Plan()
        {
            AutoCoreStatus st = AutoCores.Status;
            return st.Manual && st.Engaged && !st.Pending ? st.Plan : null;
        }

        static IrqRebootState RebootState(string deviceId)
        {
            return engine.GetRebootState(deviceId);
        }

        /// <summary>
        /// Writes the mask for this single device through the engine. On refusal, failure holds the
        /// engine's description of its last result.
        /// </summary>
        static bool Write(string deviceId, ulong mask, out string failure)
        {
            failure = "";
            bool ok = engine.Enable(new List<string> { deviceId }, mask);
            if (!ok) failure = engine.LastResult.Describe();
            return ok;
        }

        static bool Restore(string deviceId)
        {
            return engine.RestoreOnly(new List<string> { deviceId });
        }

        static bool HooksRestoreAll()
        {
            return engine.Disable(null);
        }
    }

    /// <summary>
    /// One check's report. Detail and Slow start non-null, so callers can read them even on early
    /// returns.
    /// </summary>
    internal sealed class GpuIrqResult
    {
        public GpuIrqOutcome Outcome;
        public GpuIrqSample Gpu;
        public ulong Region;
        public ulong Target;
        public string Detail = "";
        public List<SlowDriver> Slow = new List<SlowDriver>();
    }

    /// <summary>
    /// Seen is the mask of CPUs the GPU's DPCs ran on, or 0 when unknown. Events is the DPC count
    /// that Evaluate compares with MinEvents.
    /// </summary>
    internal sealed class GpuIrqSample
    {
        public ulong Seen;
        public long Events;
        public double P99Us, MaxUs;
        public bool MultiMessage, ExternalPin;
        public string DeviceId = "", Name = "", Driver = "", DriverVersion = "";
        // Unknown CPU cardinality at read time: Scheduled is refused for it.
        public bool ConfigurationKnown = true;
    }

    /// <summary>
    /// Persisted between runs as one pipe-separated string. Target and BaselineP99 belong to the
    /// last affinity write, and DeviceId names the device that write touched.
    /// </summary>
    internal sealed class GpuIrqState
    {
        public GpuIrqPhase Phase;
        public ulong Target, Region, Seen;
        public double BaselineP99;
        public string DeviceId = "", DeviceName = "", DriverVersion = "", Reason = "";
        public long CheckedTicks;

        /// <summary>
        /// Writes eleven fields: version "1", the phase number, four URI-escaped strings, three hex
        /// masks, the baseline in round-trip format, and ticks. Parse requires exactly this order.
        /// </summary>
        internal string Encode()
        {
            return "1|" + ((int)Phase).ToString(CultureInfo.InvariantCulture) + "|" + Uri.EscapeDataString(DeviceId ?? "")
                + "|" + Uri.EscapeDataString(DeviceName ?? "") + "|" + Uri.EscapeDataString(DriverVersion ?? "")
                + "|" + Uri.EscapeDataString(Reason ?? "") + "|" + Target.ToString("X") + "|" + Region.ToString("X")
                + "|" + Seen.ToString("X") + "|" + BaselineP99.ToString("R", CultureInfo.InvariantCulture)
                + "|" + CheckedTicks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any deviation returns a fresh default state instead of a partial one: a field count
        /// other than 11, a wrong version, a phase outside 0..6, a bad number, or an escape that
        /// won't decode.
        /// </summary>
        internal static GpuIrqState Parse(string raw)
        {
            GpuIrqState st = new GpuIrqState();
            if (string.IsNullOrEmpty(raw)) return st;
            string[] p = raw.Split('|');
            int phase;
            ulong target, region, seen;
            double baseline;
            long checkedTicks;
            if (p.Length != 11 || p[0] != "1"
                || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out phase) || phase < 0 || phase > 6
                || !ulong.TryParse(p[6], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out target)
                || !ulong.TryParse(p[7], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out region)
                || !ulong.TryParse(p[8], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out seen)
                || !double.TryParse(p[9], NumberStyles.Float, CultureInfo.InvariantCulture, out baseline)
                || !long.TryParse(p[10], NumberStyles.None, CultureInfo.InvariantCulture, out checkedTicks)) return st;
            try
            { st.DeviceId = Uri.UnescapeDataString(p[2]); st.DeviceName = Uri.UnescapeDataString(p[3]);
              st.DriverVersion = Uri.UnescapeDataString(p[4]); st.Reason = Uri.UnescapeDataString(p[5]); }
            catch { return new GpuIrqState(); }
            st.Phase = (GpuIrqPhase)phase; st.Target = target; st.Region = region; st.Seen = seen; st.BaselineP99 = baseline; st.CheckedTicks = checkedTicks;
            return st;
        }
    }
}
