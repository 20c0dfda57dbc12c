namespace PaviseApp {
    /// <summary>
    /// One service as the SCM reports it. Configuration is "svc1|" followed by length-prefixed
    /// fields "&lt;len&gt;:&lt;text&gt;|": type, start type, error control, binary, group,
    /// dependencies, account, display name.
    /// </summary>
    internal sealed class OptionalServiceSnapshot {
        internal bool Exists;
        internal int State, StartType;
        internal string Configuration = "";
        internal bool AcceptsStop, HasActiveDependents;
    }
}
