using System;

namespace PaviseApp {
    /// <summary>
    /// One isolated action target as ActionFailureStore keeps it: stored as
    /// "1|b64 action|b64 target|b64 environment|ticks|b64 reason" under Key. PersistenceFailed marks
    /// a placeholder for a record that could not be read or written.
    /// </summary>
    internal sealed class ActionFailureRecord {
        internal string Key, Action, Target, Environment, Reason;
        internal DateTime OccurredUtc;
        internal bool PersistenceFailed;
    }
}
