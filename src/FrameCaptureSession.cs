namespace PaviseApp
{
    /// <summary>
    /// Capture state of one game process (pid plus creation time), persisted in
    /// FrameCoordinationCaptureSessionsV1.
    /// </summary>
    internal sealed class FrameCaptureSession
    {
        internal readonly int Pid;
        internal readonly long Birth;
        internal readonly FrameCoordinationRetry Retry = new FrameCoordinationRetry();
        internal bool PresenterOnly, Stopped, NoChangeNeeded;
        internal int Failures;

        internal FrameCaptureSession(int pid, long birth) { Pid = pid; Birth = birth; }
    }
}
