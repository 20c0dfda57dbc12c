namespace PaviseApp {
/// <summary>Names of the performance modes as the mode choices show them.</summary>
internal static class ModeButton {
    internal static string ModeName(PerformancePreset mode) {
        switch (mode) {
            case PerformancePreset.Competitive: return Lang.T("preset.competitive");
            case PerformancePreset.Handheld: return Lang.T("preset.handheld");
            case PerformancePreset.Extreme: return Lang.T("preset.extreme");
            default: return Lang.T("preset.standard");
        }
    }
}
}
