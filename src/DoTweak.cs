using System.Collections.Generic;
using Microsoft.Win32;

namespace PaviseApp {
    /// <summary>
    /// Delivery Optimization yields for a match while it downloads in the background
    /// (BackgroundSessionPolicy.PauseDownloads, DeliveryOptimizationActivity): background bandwidth
    /// policy 1 KB/s (original in PrevDoBgBw) and DoSvc stopped (PrevDoSvcStopped). Resume puts both
    /// back (at start too, after a crash).
    /// </summary>
    internal static class DoTweak {
        const string ServiceSlot = "PrevDoSvcStopped";
        static readonly ReversibleReg Bandwidth = new ReversibleReg(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization",
            "DOMaxBackgroundDownloadBandwidth", 1, "PrevDoBgBw");

        internal static bool Pause() {
            bool limited = Bandwidth.Set();
            List<string> stopped = new List<string>();
            bool service = UpdatePause.Stop(new[] { "DoSvc" }, ServiceSlot, "log.dotweak.1", stopped) && stopped.Count > 0;
            if (!limited && !service) {
                Resume();
                Logger.Warn(Lang.T("log.dotweak.6"));
                return false;
            }
            Logger.Info(Lang.T("log.dotweak.2") + Lang.T(limited ? "log.dotweak.3" : "log.dotweak.4") + (service ? Lang.T("log.dotweak.5") : ""));
            return true;
        }

        internal static bool Resume() {
            if (!Bandwidth.Held && Settings.LoadStr(ServiceSlot, "").Length == 0) return true;
            bool restored = Bandwidth.Restore() & UpdatePause.Start(ServiceSlot).Length == 0;
            if (restored) Logger.Info(Lang.T("log.dotweak.8")); else Logger.Warn(Lang.T("log.dotweak.7"));
            return restored;
        }
    }
}
