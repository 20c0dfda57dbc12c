using System;
using System.Collections.Generic;

namespace PaviseApp {
    /// <summary>
    /// Bounds repeated failing actions: each (pid, key, action) may fail MaximumFailures times per
    /// session, then Allowed refuses it until a newer session begins. A newer session drops every
    /// count; an older one is refused. Thread-safe.
    /// </summary>
    internal sealed class ProcessActionFailureBudget {
        internal const int MaximumFailures = 3;
        private readonly object gate = new object();
        private readonly Dictionary<string, int> failures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private long session = long.MinValue;

        internal bool Allowed(int pid, long session, string key, string action) {
            lock (gate) {
                if (!Enter(session)) return false;
                int count;
                return !failures.TryGetValue(Identity(pid, key, action), out count) || count < MaximumFailures;
            }
        }

        /// <summary>Records one failure and returns the count so far (at most MaximumFailures).</summary>
        internal int Failed(int pid, long session, string key, string action) {
            lock (gate) {
                if (!Enter(session)) return MaximumFailures;
                string identity = Identity(pid, key, action);
                int count;
                failures.TryGetValue(identity, out count);
                count = Math.Min(MaximumFailures, count + 1);
                failures[identity] = count;
                return count;
            }
        }

        private bool Enter(long value) {
            if (value < session) return false;
            if (value > session) { session = value; failures.Clear(); }
            return true;
        }

        private static string Identity(int pid, string key, string action) {
            return pid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + (key ?? "") + "\n" + (action ?? "");
        }
    }
}
