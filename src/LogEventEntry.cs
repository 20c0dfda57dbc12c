using System;
using System.Collections.Generic;

namespace PaviseApp {
    /// <summary>
    /// One parsed log line, or one projected row (a merged run keeps its events in Details).
    /// Every text starts as "" and Timestamp is DateTime.MinValue when the stamp did not parse.
    /// </summary>
    internal sealed class LogEventEntry {
        internal string Raw = "", Date = "", Time = "", Module = "", Message = "";
        internal string SessionToken = "", SessionName = "", Phase = "", StableKey = "";
        internal string FirstTime = "", LastTime = "";
        internal DateTime Timestamp = DateTime.MinValue;
        internal LogEventSeverity Severity = LogEventSeverity.Info;
        internal int RepeatCount = 1;
        internal bool IsSummary;
        internal readonly List<LogEventEntry> Details = new List<LogEventEntry>();
    }
}
