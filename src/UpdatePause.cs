using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace PaviseApp {
    /// <summary>
    /// Windows Update paused for a match (GmPauseUpdate): the running update services are stopped,
    /// each named in PrevUpdatePaused before its stop, and started again by Resume (at start too,
    /// after a crash).
    /// </summary>
    internal static class UpdatePause {
        internal const string Slot = "PrevUpdatePaused";
        static readonly string[] Services = { "wuauserv", "UsoSvc" };
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

        /// <summary>True when no update service runs any more; a failed pause starts again what it stopped.</summary>
        internal static bool Pause() {
            List<string> stopped = new List<string>();
            if (Stop(Services, Slot, "log.updatepause.1", stopped)) {
                if (stopped.Count > 0) Logger.Info(Lang.T("log.updatepause.2") + string.Join(", ", stopped.ToArray()));
                return true;
            }
            Resume();
            return false;
        }

        internal static bool Resume() {
            if (Settings.LoadStr(Slot, "").Length == 0) return true;
            string left = Start(Slot);
            if (left.Length == 0) Logger.Info(Lang.T("log.updatepause.3")); else Logger.Warn(Lang.T("log.updatepause.4") + left);
            return left.Length == 0;
        }

        /// <summary>
        /// Stops each running service of names, adding it to the ';' list in slot before its stop
        /// (recordFailure is logged when that list cannot be saved); false when one did not stop.
        /// </summary>
        internal static bool Stop(string[] names, string slot, string recordFailure, List<string> stopped) {
            List<string> held = new List<string>(Settings.LoadStr(slot, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            try {
                foreach (string name in names)
                    using (ServiceController service = new ServiceController(name)) {
                        if (service.Status != ServiceControllerStatus.Running) continue;
                        if (!held.Contains(name)) {
                            held.Add(name);
                            if (!Settings.SaveStrDurable(slot, string.Join(";", held.ToArray()))) { Logger.Warn(Lang.T(recordFailure)); return false; }
                        }
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, Wait);
                        stopped.Add(name);
                    }
                return true;
            } catch (Exception) { return false; }
        }

        /// <summary>Starts the services listed in slot and drops those running from it; the names left ("" when none, the slot's name when the list could not be saved).</summary>
        internal static string Start(string slot) {
            List<string> left = new List<string>();
            foreach (string name in Settings.LoadStr(slot, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                try {
                    using (ServiceController service = new ServiceController(name)) {
                        if (service.Status == ServiceControllerStatus.Stopped) service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, Wait);
                    }
                } catch (Exception) { left.Add(name); }
            string text = string.Join(";", left.ToArray());
            return Settings.SaveStrDurable(slot, text) ? text : slot;
        }
    }
}
