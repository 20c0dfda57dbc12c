using System.Collections.Generic;

namespace PaviseApp {
/// <summary>
/// One pass of the process watcher, handed to GameExtensionModule.NotifyProcessChanges: the
/// processes that started and those that exited since the previous pass.
/// </summary>
internal sealed class ProcessChangeBatch {
    internal readonly List<ProcEntry> Started = new List<ProcEntry>();
    internal readonly List<ProcEntry> Exited = new List<ProcEntry>();
    internal bool IsEmpty { get { return Started.Count == 0 && Exited.Count == 0; } }
}
}
