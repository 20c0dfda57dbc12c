namespace PaviseApp {
  /// <summary>
  /// One process row of a ProcessSnapshot. Pid plus Creation is the identity; Path is the image
  /// path as read (may be empty when it could not be read).
  /// </summary>
  internal sealed class ProcEntry {
    internal int Pid;
    internal int ParentPid;
    internal int Session;
    internal long Creation;
    internal string Name;
    internal string Path;
  }
}
