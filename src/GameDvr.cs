using Microsoft.Win32;

namespace PaviseApp {
    /// <summary>
    /// Windows background game recording turned off while the guard runs (GameDvrOff): GameDVR_Enabled
    /// and AppCaptureEnabled 0 for the user. The originals are kept under PrevGameDvrEnabled and
    /// PrevAppCaptureEnabled until Restore puts them back (at start too, after a crash).
    /// </summary>
    internal static class GameDvr {
        internal const string Key = "GameDvrOff";
        static readonly ReversibleReg Recording = new ReversibleReg(Registry.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", 0, "PrevGameDvrEnabled");
        static readonly ReversibleReg Capture = new ReversibleReg(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0, "PrevAppCaptureEnabled");

        /// <summary>True when recording is off; the capture entry alone failing is reported and left to the next guard start.</summary>
        internal static bool Apply() {
            if (!Recording.Set()) { Recording.Restore(); Logger.Warn(Lang.T("log.gamedvr.3")); return false; }
            bool capture = Capture.Set();
            if (capture) Logger.Info(Lang.T("log.gamedvr.1")); else Logger.Warn(Lang.T("log.gamedvr.2"));
            return true;
        }

        internal static bool Restore() {
            if (!Recording.Held && !Capture.Held) return true;
            bool restored = ReversibleReg.RestoreAll(new[] { Recording, Capture });
            if (restored) Logger.Info(Lang.T("log.gamedvr.4"));
            return restored;
        }
    }
}
