using System;
using System.Collections.Generic;

namespace PaviseApp {
  /// <summary>
  /// One process enumeration taken at TakenTicks (UTC). Find answers by pid; a pid listed twice is
  /// kept under its first row only, callers that care (WeGameRuntimeProtection) read Entries.
  /// </summary>
  internal sealed class ProcessSnapshot {
    private readonly List<ProcEntry> entries;
    private readonly Dictionary<int, ProcEntry> byPid = new Dictionary<int, ProcEntry>();
    internal long TakenTicks { get; private set; }
    internal IEnumerable<ProcEntry> Entries { get { return entries; } }

    internal ProcessSnapshot(IEnumerable<ProcEntry> rows, long takenTicks) {
      entries = new List<ProcEntry>();
      if (rows != null)
        foreach (ProcEntry row in rows) {
          if (row == null) continue;
          entries.Add(row);
          if (!byPid.ContainsKey(row.Pid)) byPid[row.Pid] = row;
        }
      TakenTicks = takenTicks;
    }

    internal ProcessSnapshot(IEnumerable<ProcEntry> rows) : this(rows, DateTime.UtcNow.Ticks) { }

    internal ProcEntry Find(int pid) {
      ProcEntry row;
      return byPid.TryGetValue(pid, out row) ? row : null;
    }
  }
}
