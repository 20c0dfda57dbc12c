using System;
using System.Diagnostics;

namespace PaviseApp {
/// <summary>
/// Failure budget of the GPU usage counter, shared by all telemetry readers. Each failure waits a
/// growing back-off before the next attempt (initialization 5 s doubling to 5 min, reads 2 s doubling
/// to 1 min); after 3 initialization or 8 read failures sampling pauses for the rest of the run.
/// Callers lock Sync around CanSample and Failed.
/// </summary>
internal sealed class OverviewGpuSamplingBudget {
    internal static readonly OverviewGpuSamplingBudget Shared = new OverviewGpuSamplingBudget();
    internal const int InitializationBudget = 3, ReadBudget = 8;

    internal readonly object Sync = new object();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private int initializationFailures, readFailures;
    private long retryAtMs;
    private string lastStage = "", lastError = "";

    internal bool Blocked { get { return initializationFailures >= InitializationBudget || readFailures >= ReadBudget; } }

    internal bool CanSample(bool initializing, out string detail, out bool blocked) {
        blocked = Blocked;
        if (blocked) {
            detail = PerformancePolicy.Text("GPU 占用读取多次失败，本次运行不再尝试（", "GPU usage sampling failed repeatedly and is paused for this run (")
                + lastStage + " " + lastError + ")";
            return false;
        }
        long wait = retryAtMs - clock.ElapsedMilliseconds;
        if (wait > 0) {
            detail = PerformancePolicy.Text("上次读取失败（", "Last read failed (") + lastStage + " " + lastError
                + PerformancePolicy.Text("），" + ((wait + 999) / 1000) + " 秒后重试", "); retrying in " + ((wait + 999) / 1000) + " s");
            return false;
        }
        detail = null;
        return true;
    }

    internal void Failed(bool initializing, string stage, string error) {
        lastStage = stage ?? ""; lastError = error ?? "";
        int count = initializing ? ++initializationFailures : ++readFailures;
        long baseMs = initializing ? 5000 : 2000, capMs = initializing ? 300000 : 60000;
        long backoff = Math.Min(capMs, baseMs << Math.Min(16, count - 1));
        retryAtMs = clock.ElapsedMilliseconds + backoff;
    }
}
}
