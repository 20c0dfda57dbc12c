/*
 * Tracks repeated frame-capture outcomes to pick the next retry delay and to decide whether a
 * result is worth logging. Observe is called once per sample with a monotonic elapsed time, and
 * Reset clears the state.
 */
using System;

namespace PaviseApp
{
    internal sealed class FrameCoordinationRetry
    {
        /// <summary>
        /// First retry delay in milliseconds; each further consecutive failure doubles it.
        /// </summary>
        internal const int BaseDelayMs = 10000;

        private int failures;
        private int lastTraceCode;
        private FrameCaptureIssue lastIssue;
        private long lastLogMs;
        private bool logged;
        internal int DelayMs { get; private set; }
        internal bool ShouldLog { get; private set; }

        internal void Observe(FrameCoordinationSample sample, long elapsedMs)
        {
            // A null sample counts as CaptureFailed with trace code -1, so it always goes down the
            // backoff path.
            var issue = sample == null ? FrameCaptureIssue.CaptureFailed : sample.Issue;
            var code = sample == null ? -1 : sample.TraceCode;
            // Valid samples, and outcomes that are not capture faults (too little evidence, a
            // cancel, a target change), reset the backoff.
            if (sample != null && (sample.Valid || issue == FrameCaptureIssue.InsufficientEvidence ||
                issue == FrameCaptureIssue.Canceled || issue == FrameCaptureIssue.TargetChanged))
            {
                failures = 0;
                DelayMs = BaseDelayMs;
            }
            else
            {
                // Failures stop counting at 5, so the delay runs 10000, 20000, 40000, 80000 and
                // then stays at 160000 ms.
                if (failures < 5) failures++;
                DelayMs = Math.Min(300000, BaseDelayMs << (failures - 1));
            }
            // A repeat of the same issue and code is logged at most once every 300000 ms. A new
            // issue or code is logged at once.
            ShouldLog = !logged || issue != lastIssue || code != lastTraceCode ||
                        elapsedMs - lastLogMs >= 300000;
            if (ShouldLog) { logged = true; lastIssue = issue; lastTraceCode = code; lastLogMs = elapsedMs; }
        }

        internal void Reset()
        {
            failures = 0;
            logged = false;
            // After Reset the delay is 0, not BaseDelayMs, until the next Observe.
            DelayMs = 0;
            ShouldLog = false;
        }
    }
}
