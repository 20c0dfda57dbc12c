namespace PaviseApp
{
    /// <summary>
    /// The guardian child of one session: the executable it runs from, at
    /// root\guards\&lt;session N&gt;\file, and its process identity.
    /// </summary>
    internal sealed class HardThreadGuardianActor
    {
        internal readonly string Path;
        internal readonly int ProcessId;
        internal readonly long ProcessCreation;

        internal HardThreadGuardianActor(string path, int processId, long processCreation)
        {
            Path = path;
            ProcessId = processId;
            ProcessCreation = processCreation;
        }
    }
}
