using Microsoft.Win32;

namespace PaviseApp {
    /// <summary>
    /// Multimedia scheduling while the guard runs (GmMmcss): SystemResponsiveness 10 and NoLazyMode 1
    /// under SystemProfile, scheduling category High for the Games task. Each original is kept
    /// under Mmcss_&lt;value&gt; until Restore puts it back (at start too, after a crash).
    /// </summary>
    internal static class Mmcss {
        internal const string Key = "GmMmcss";
        const string Profile = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        static readonly ReversibleReg[] Values = {
            new ReversibleReg(Registry.LocalMachine, Profile, "SystemResponsiveness", 10, "Mmcss_SystemResponsiveness"),
            new ReversibleReg(Registry.LocalMachine, Profile, "NoLazyMode", 1, "Mmcss_NoLazyMode"),
            new ReversibleReg(Registry.LocalMachine, Profile + @"\Tasks\Games", "Scheduling Category", "High", "Mmcss_SchedulingCategory")
        };

        internal static bool Apply() {
            bool applied = ReversibleReg.SetAll(Values);
            if (applied) Logger.Info(Lang.T("log.mmcss.2")); else Logger.Warn(Lang.T("log.mmcss.1"));
            return applied;
        }

        internal static bool Restore() {
            if (!System.Array.Exists(Values, v => v.Held)) return true;
            bool restored = ReversibleReg.RestoreAll(Values);
            if (restored) Logger.Info(Lang.T("log.mmcss.3")); else Logger.Warn(Lang.T("log.mmcss.4"));
            return restored;
        }
    }
}
