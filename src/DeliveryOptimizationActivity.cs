/*
 * Reports whether Delivery Optimization has a background download in progress, without making the
 * caller wait on WMI. IsDownloading answers from cached state under sync and, when allowed, queues
 * one ReadActivity call on the thread pool whose callback records the outcome. All state is tied
 * to PerformanceTuning.RecoveryCycleSerial: a new cycle clears the observation and the failure
 * budgets, one successful read is kept for the rest of its cycle, and failures back off for
 * interval and stop after three of either kind.
 */
using System;
using System.Threading;

namespace PaviseApp {

internal static class DeliveryOptimizationActivity {
    private static readonly object sync = new object();
    private static readonly long interval = TimeSpan.FromSeconds(10).Ticks;
    /// <summary>
    /// nextProbe is the earliest time another query may start after a failure, and long.MaxValue
    /// while one is pending; queuedAt is when the last query was queued.
    /// </summary>
    private static long nextProbe = 0, queuedAt = 0, observedAt = 0;
    /// <summary>
    /// failureCycle is the cycle whose failure budgets are live; observedCycle is the cycle of the
    /// last successful read, with -1 meaning none.
    /// </summary>
    private static long failureCycle = -1L, observedCycle = -1L;
    private static bool probing = false, downloading = false;
    private static int readFailures = 0, queueFailures = 0;
    private static bool observationUnknown = false;

    private static long Now() { return DateTime.UtcNow.Ticks; }

    internal static bool IsDownloading() {
        long now = Now(); long cycle = PerformanceTuning.RecoveryCycleSerial;
        lock (sync) {
            if (cycle > failureCycle) {
                // A new recovery cycle starts with fresh failure budgets and no observation.
                failureCycle = cycle;
                readFailures = queueFailures = 0; nextProbe = 0;
                downloading = false; observationUnknown = false; observedCycle = -1L;
            }
            bool current = CurrentLocked(cycle);
            // Example of the backoff: a read fails at t, so nextProbe becomes t+10s and a call at
            // t+3s returns the cached value. The now >= queuedAt test skips the wait if the clock
            // was set back before the last queue.
            if (probing || observedCycle == cycle || readFailures >= 3 || queueFailures >= 3
                || now >= queuedAt && now < nextProbe) return current;
            probing = true; queuedAt = now; nextProbe = long.MaxValue;
        }
        try {
            Action read = delegate() {
                bool active = false; Exception failure = null;
                try { active = ReadActivity(); } catch (Exception ex) { failure = ex; }
                lock (sync) {
                    if (failure == null) {
                        downloading = active; observedAt = Now(); observationUnknown = false;
                        observedCycle = cycle;
                    }
                    else {
                        observationUnknown = true;
                        // Only failures from the still-current cycle count against its budget; a
                        // read queued before the cycle changed does not.
                        if (cycle == failureCycle) {
                            readFailures++;
                            Logger.Warn("传递优化活动读取失败，阶段=" + cycle + " 尝试=" + readFailures + "/3: " + failure.GetType().Name);
                        }
                    }
                    if (failure != null) nextProbe = Now() + interval;
                    probing = false;
                }
            };
            if (!ThreadPool.QueueUserWorkItem(delegate { read(); }))
                throw new InvalidOperationException("Activity query could not be queued.");
        } catch (Exception ex) {
            // Keep the caller responsive and do not immediately retry in a loop.
            lock (sync) {
                probing = false; observationUnknown = true; nextProbe = Now() + interval;
                if (cycle == failureCycle) {
                    queueFailures++;
                    Logger.Warn("传递优化活动入队失败，阶段=" + cycle + " 尝试=" + queueFailures + "/3: " + ex.GetType().Name);
                }
            }
        }
        // Do not wait for the queued query; report the current observation.
        lock (sync) return CurrentLocked(cycle);
    }

    private static bool CurrentLocked(long cycle) {
        // A reading taken in another cycle counts as not downloading, so the first call of a cycle
        // usually reports false until its queued read completes.
        return downloading && observedCycle == cycle;
    }

    internal static bool IsBackgroundDownload(object status, object isBackground) {
        uint state;
        // True only for a boxed bool true and a status whose invariant text parses as 0 under
        // NumberStyles.None; for example 0 or "0" pass, while " 0", "-0" or "1" fail.
        return status != null && isBackground is bool && (bool)isBackground
               && uint.TryParse(Convert.ToString(status, System.Globalization.CultureInfo.InvariantCulture),
                                System.Globalization.NumberStyles.None,
                                System.Globalization.CultureInfo.InvariantCulture, out state)
               && state == 0U;
    }

    private static bool ReadActivity() {
        var options = new System.Management.EnumerationOptions();
        options.ReturnImmediately = false;
        options.Timeout = TimeSpan.FromSeconds(1);
        var scope = new System.Management.ManagementScope(@"root\Microsoft\Windows\DeliveryOptimization");
        // The WHERE clause already filters, yet each row is checked again through
        // IsBackgroundDownload; enumeration stops at the first match, and each item is disposed.
        var query = new System.Management.ObjectQuery("SELECT Status, IsBackground FROM MSFT_DeliveryOptimizationFile WHERE Status = 0 AND IsBackground = TRUE");
        using (var searcher = new System.Management.ManagementObjectSearcher(scope, query, options)) using (var results = searcher.Get())
            foreach (System.Management.ManagementObject item in results)
                using (item) if (IsBackgroundDownload(item["Status"], item["IsBackground"])) return true;
        return false;
    }
}

} // namespace
