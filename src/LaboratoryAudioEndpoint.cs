/*
 * Keeps one shared-mode render stream open at a period smaller than the endpoint's default, driven
 * from a single background thread. LaboratoryAudio holds the enabled flag, a generation counter
 * and an owner serial under one lock, and Update wakes the worker through an auto-reset event. On
 * each pass the worker calls LaboratoryAudioSession.Refresh, passing a reset when the generation
 * has moved, and calls Render whenever the driver's render event fires. Refresh opens a stream,
 * requests a period and verifies it through the driver, and reports each outcome as text; Report
 * stores that text as State and logs it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PaviseApp {
internal sealed class LaboratoryAudioEndpoint {
    internal string Id;
    /// <summary>
    /// Refresh refuses to open a stream when Bluetooth is set or ConnectionKnown is clear.
    /// </summary>
    internal bool Bluetooth, ConnectionKnown;
}

// Owns the policy decision only: detect the current default endpoint, request one lower shared
// render period, verify readback, and release when either endpoint revision or stream health
// changes.
internal sealed class LaboratoryAudioSession : IDisposable {
    /// <summary>
    /// These are the COM failures treated as transient; ScheduleTransientRetry compares them with
    /// the exception's HResult.
    /// </summary>
    private const int AUDCLNT_E_DEVICE_INVALIDATED = unchecked((int)0x88890004);
    private const int AUDCLNT_E_SERVICE_NOT_RUNNING = unchecked((int)0x88890010);
    private const int AUDCLNT_E_RESOURCES_INVALIDATED = unchecked((int)0x88890026);

    private readonly ILaboratoryAudioDriver driver;
    private readonly Action<string> report;
    private bool open, active;
    private string attempted;
    private long nextProbe;
    private long revision = Int64.MinValue;
    private long lastNow;
    private long transientRetryAt;
    /// <summary>
    /// This is one retry per reset: a matching COM failure spends it and forces a re-attempt 15
    /// seconds later.
    /// </summary>
    private int transientRetries = 1;
    private LaboratoryAudioPeriod requested;

    internal LaboratoryAudioSession(ILaboratoryAudioDriver driver, Action<string> report) {
        this.driver = driver;
        this.report = report;
    }

    internal bool Active { get { return active; } }
    internal WaitHandle RenderReady { get { return driver.RenderReady; } }

    /// <summary>
    /// now is in DateTime ticks. Probing happens at most every 3 seconds (30,000,000 ticks) unless
    /// the driver revision changes. The attempted key joins the endpoint id and the revision, e.g.
    /// "abc|7", so the same endpoint under a new revision is reopened. An unchanged key only
    /// rereads the period of an active stream.
    /// </summary>
    internal void Refresh(long now, bool reset) {
        lastNow = now;
        if (reset) {
            // A new experimental owner prepares every mechanism again. Transient retries are one
            // session allowance and restart with each reset.
            Close(); attempted = null; nextProbe = 0; transientRetryAt = 0; transientRetries = 1;
        }
        // A due transient retry clears the key and the throttle, so the code below reopens even
        // the same endpoint.
        if (transientRetryAt != 0 && now >= transientRetryAt) {
            transientRetryAt = 0; attempted = null; nextProbe = 0;
        }
        long rev = driver.Revision;
        if (now < nextProbe && rev == revision) return;
        nextProbe = now + 30000000L;
        try {
            LaboratoryAudioEndpoint ep = driver.DefaultEndpoint();
            string id = (ep == null ? "<none>" : ep.Id) + "|" + rev;
            if (id == attempted) { if (active) Verify(driver.ReadPeriod()); return; }
            // Closing before the new key is recorded means a stream for the previous endpoint
            // never stays open. Recording revision keeps the early return above in force until the
            // driver revision moves.
            Close(); attempted = id; revision = rev; transientRetryAt = 0;
            if (ep == null) { report(Text("未生效：没有默认播放设备", "Inactive: no default playback endpoint")); return; }
            if (ep.Bluetooth) { report(Text("不适用：蓝牙输出", "Not applicable: Bluetooth output")); return; }
            if (!ep.ConnectionKnown) {
                report(Text("未生效：无法确认输出连接类型", "Inactive: output connection could not be identified")); return;
            }
            // open is set before driver.Open, so Close still releases the driver if Open or Start
            // throws.
            open = true;
            requested = driver.Open(ep.Id);
            if (!WorthApplying(requested)) {
                Close();
                report(Text("不适用：设备没有更小的有效共享周期", "Not applicable: no smaller valid shared period"));
                return;
            }
            Verify(driver.Start(requested.Minimum));
        } catch (Exception error) {
            // Once the key has been recorded, a failure stops the same endpoint and revision from
            // being reopened until a transient retry or a reset clears the key.
            Close(); revision = rev;
            report(Text("未生效：", "Inactive: ") + Failure(error));
            ScheduleTransientRetry(error, now);
        }
    }

    /// <summary>
    /// A readback is accepted only with the same rate and format, and with a current period inside
    /// the requested range, on the fundamental step and below the default. With Default 480,
    /// Minimum 128, Maximum 480 and Fundamental 32, a current of 128 or 160 passes, 144 fails the
    /// step check, and 480 fails as not lower.
    /// </summary>
    private void Verify(LaboratoryAudioPeriod actual) {
        if (actual.SampleRate != requested.SampleRate ||
            !String.Equals(actual.FormatIdentity, requested.FormatIdentity, StringComparison.Ordinal) ||
            actual.Current < requested.Minimum || actual.Current > requested.Maximum ||
            actual.Current % requested.Fundamental != 0 || actual.Current >= requested.Default) {
            Close();
            report(Text("未生效：周期读回未确认降低；", "Inactive: readback did not confirm a lower period; ") + PeriodText(requested, actual));
            return;
        }
        active = true;
        report(Text("已生效：", "Active: ") + PeriodText(requested, actual) +
            Text("；仅同设备、同信号处理模式的共享音频", "; shared audio on the same endpoint and processing mode only"));
    }

    /// <summary>
    /// A failure releases the stream and may schedule a retry timed from the last Refresh time,
    /// because Render has no clock of its own.
    /// </summary>
    internal void Render() {
        if (!active) return;
        try { driver.RenderSilence(); } catch (Exception error) {
            Close();
            report(Text("已释放失效音频流：", "Invalid audio stream released: ") + Failure(error));
            ScheduleTransientRetry(error, lastNow);
        }
    }

    /// <summary>
    /// active always clears, even when no stream is open. open is cleared in finally, so a throwing
    /// driver.Close is not repeated.
    /// </summary>
    private void Close() {
        active = false;
        if (!open) return;
        try { driver.Close(); } finally { open = false; }
    }
    public void Dispose() { try { Close(); } finally { driver.Dispose(); } }

    /// <summary>
    /// A retry qualifies only for a COMException with one of the three codes, and only while the
    /// allowance remains.
    /// </summary>
    private void ScheduleTransientRetry(Exception error, long now) {
        int result = error.HResult;
        if (error is COMException && transientRetries > 0 &&
            (result == AUDCLNT_E_DEVICE_INVALIDATED ||
             result == AUDCLNT_E_RESOURCES_INVALIDATED ||
             result == AUDCLNT_E_SERVICE_NOT_RUNNING)) {
            --transientRetries; transientRetryAt = now + 150000000L;
        }
    }

    /// <summary>
    /// The minimum must be a positive multiple of the fundamental, strictly below the default and
    /// no larger than the maximum. A device whose minimum equals its default is declined.
    /// </summary>
    internal static bool WorthApplying(LaboratoryAudioPeriod value) {
        return value.SampleRate > 0 && value.Fundamental > 0 && value.Minimum > 0 &&
               value.Minimum < value.Default && value.Minimum <= value.Maximum &&
               value.Minimum % value.Fundamental == 0;
    }
    /// <summary>
    /// This is a case-insensitive substring match on "BTH" or "BLUETOOTH"; a null or empty value is
    /// not Bluetooth.
    /// </summary>
    internal static bool IsBluetooth(string value) {
        if (String.IsNullOrEmpty(value)) return false;
        return value.IndexOf("BTH", StringComparison.OrdinalIgnoreCase) >= 0 ||
               value.IndexOf("BLUETOOTH", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    private static string Text(string zh, string en) { return PerformancePolicy.Text(zh, en); }
    internal static string PeriodText(LaboratoryAudioPeriod requested, LaboratoryAudioPeriod actual) {
        return Text("默认 ", "default ") + Milliseconds(requested.Default, requested.SampleRate) +
            Text("，申请 ", ", requested ") + Milliseconds(requested.Minimum, requested.SampleRate) +
            Text("，实际 ", ", actual ") + Milliseconds(actual.Current, actual.SampleRate);
    }
    /// <summary>
    /// For example, 480 frames at 48000 Hz gives "10 ms" and 128 frames gives "2.67 ms". A
    /// non-positive rate falls back to a frame count.
    /// </summary>
    private static string Milliseconds(uint frames, int rate) {
        if (rate <= 0) return frames + " frames";
        return (frames * 1000.0 / rate).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " ms";
    }
    private static string Failure(Exception error) {
        return error.GetType().Name + " (0x" + error.HResult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + ")";
    }
}

// One background owner of the low-buffer session. The UI reads the latest reported state and
// signals an auto-reset command; Restore waits briefly for the owner to exit.
internal static class LaboratoryAudio {
    internal const string Key = "LabAudioLowBufferV1";
    private static readonly object gate = new object();
    private static readonly AutoResetEvent command = new AutoResetEvent(false);
    private static Thread worker;
    private static bool enabled;
    /// <summary>
    /// generation moves only when enabled actually flips, and the worker treats each change as a
    /// session reset.
    /// </summary>
    private static long generation;
    private static long ownerSerial;
    private static string state;

    internal static long OwnerSerial {
        get { lock (gate) return ownerSerial; }
    }
    internal static string State {
        get { lock (gate) return state ?? PerformancePolicy.Text("已关闭", "Off"); }
    }

    /// <summary>
    /// This runs under gate. It starts a worker only when none exists and always signals command,
    /// so a waiting worker rechecks enabled and generation.
    /// </summary>
    internal static void Update(bool value) {
        lock (gate) {
            if (enabled != value) { enabled = value; ++generation; }
            if (value && worker == null) StartWorker();
            if (!value && worker == null) state = PerformancePolicy.Text("已关闭", "Off");
            command.Set();
        }
    }
    private static void StartWorker() {
        // A new serial is the only ownership authority: an older expiring wait cannot prove it still
        // owns a stopped session once another start has been accepted under the same Boolean value.
        ++ownerSerial;
        state = PerformancePolicy.Text("正在检查默认播放设备…", "Checking default playback endpoint…");
        worker = new Thread(Run) { IsBackground = true, Name = "Pavise laboratory audio" };
        worker.SetApartmentState(ApartmentState.MTA); worker.Start();
    }
    internal static bool Restore() {
        long expected;
        lock (gate) expected = ownerSerial;
        return Restore(expected);
    }
    /// <summary>
    /// The feature is turned off only if expectedOwner is still current; the call then waits up to
    /// 2.5 seconds for the worker. It returns true only if that worker exited and no later start
    /// took ownership. Called on the worker thread itself, it cannot join and returns false.
    /// </summary>
    internal static bool Restore(long expectedOwner) {
        Thread thread;
        lock (gate) {
            if (ownerSerial != expectedOwner) return false;
            Update(false); thread = worker;
        }
        bool exited = thread == null || (thread != Thread.CurrentThread && thread.Join(2500));
        lock (gate) return exited && ownerSerial == expectedOwner && worker == null;
    }

    /// <summary>
    /// Logging happens outside the lock and only when the text changed.
    /// </summary>
    private static void Report(string value) {
        bool changed;
        lock (gate) { changed = state != value; state = value; }
        if (changed) Logger.Info("低缓冲音频 | " + value);
    }

    // Worker waits on both the UI command and the device buffer-ready event.
    private static void Run() {
        LaboratoryAudioSession session = null;
        long observedGeneration;
        lock (gate) observedGeneration = generation;
        try {
            using (ILaboratoryAudioDriver driver = new LowLatencyAudioNative(command)) {
                session = new LaboratoryAudioSession(driver, Report);
                // -1 never equals a generation, so the first Refresh always resets.
                long lastGeneration = -1;
                WaitHandle[] handles = { command, session.RenderReady };
                for (;;) {
                    bool more; long current;
                    lock (gate) { more = enabled; current = generation; }
                    if (!more) break;
                    observedGeneration = current;
                    session.Refresh(DateTime.UtcNow.Ticks, lastGeneration != current); lastGeneration = current;
                    // WaitAny returns 0 for a command and 1 when the render event fires, or times
                    // out after 500 ms.
                    int index = WaitHandle.WaitAny(handles, 500);
                    if (index == 1) session.Render(); // timeout is a wakeup to recheck audio and revision
                }
            }
        } catch (Exception error) {
            Report(PerformancePolicy.Text("音频实验不可用：", "Audio experiment unavailable: ") + error.GetType().Name);
            // After a failure the worker waits instead of retrying, until the feature is turned
            // off or toggled so that the generation moves.
            for (;;) { lock (gate) { if (!enabled || generation != observedGeneration) break; } command.WaitOne(); }
        } finally {
            if (session != null) try { session.Dispose(); } catch (Exception error) { Logger.Warn("低缓冲音频释放 | " + error.GetType().Name); }
            // Clearing worker and restarting happen in one locked step. An Update that re-enabled
            // the feature during shutdown therefore gets a new worker with a new owner serial.
            lock (gate) {
                worker = null;
                if (enabled) StartWorker(); else state = PerformancePolicy.Text("已关闭", "Off");
            }
        }
    }
}
}
