using System.Collections.Generic;

namespace PaviseApp {
    internal sealed class InterruptAttributionResult {
        internal bool Ok, Lossy, Incomplete;
        internal string Error = "";
        internal List<DriverInterrupt> Drivers = new List<DriverInterrupt>();
    }
}
