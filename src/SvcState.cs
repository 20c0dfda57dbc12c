using System;
using System.ServiceProcess;

namespace PaviseApp {
    /// <summary>Service state as the SCM numbers it (1 stopped ... 4 running); 0 when missing or unreadable.</summary>
    internal static class SvcState {
        internal static int Query(string serviceName) {
            try { using (ServiceController service = new ServiceController(serviceName)) return (int)service.Status; }
            catch { return 0; }
        }
    }
}
