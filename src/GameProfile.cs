/*
 * Holds one game's profile: install root, executable paths, an entry set and string overrides,
 * plus where the executable path came from. Source tracking pairs a "manual" or "automatic" tag
 * with a single path, so asking about any other path yields "unknown". Override-backed flags count
 * as on only when their value is exactly "1". Clone copies the collections into fresh ones, so
 * edits to the copy leave the original alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

namespace PaviseApp {
  internal sealed class GameProfile {
    public string Id;
    public string Name;
    public string Root;
    public string ExecutablePath;
    public string LearnedExecutablePath;
    public string DiscoverySource;
    public string DiscoverySourcePath;
    public readonly HashSet<string> Entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string> Overrides = new Dictionary<string, string>(StringComparer.Ordinal);
    public bool ForceTrigger;
    /// <summary>
    /// Returns the stored tag only when the path matches the recorded one (ignoring case) and the
    /// tag is one of the two known values; anything else reads as "unknown".
    /// </summary>
    internal string SourceFor(string executablePath) {
      if (string.IsNullOrEmpty(executablePath) || !string.Equals(executablePath, DiscoverySourcePath, StringComparison.OrdinalIgnoreCase) || (DiscoverySource != "manual" && DiscoverySource != "automatic")) return "unknown";
      return DiscoverySource;
    }
    /// <summary>
    /// Returns true only when the record changed. A manual tag outranks automatic: if X is tagged
    /// manual, RecordSource(X, false) returns false and keeps it. A different path always replaces
    /// the record.
    /// </summary>
    internal bool RecordSource(string executablePath, bool manuallySelected) {
      string source = manuallySelected ? "manual" : "automatic";
      if (string.IsNullOrEmpty(executablePath)) return false;
      if (SourceFor(executablePath) == source || (!manuallySelected && SourceFor(executablePath) == "manual")) return false;
      DiscoverySource = source;
      DiscoverySourcePath = executablePath;
      return true;
    }
    internal string SourceDescription(string executablePath) {
      string source = SourceFor(executablePath);
      // Unrecognised or mismatched sources get their own "not recorded" label rather than an empty
      // string.
      return source == "manual" ? "手工选择" : source == "automatic" ? "自动识别" : "来源未记录";
    }
    public bool SuppressFamilyBackground { get {
      string value;
      return Overrides.TryGetValue("GameFamilyBackground", out value) && value == "1";
    } }
    public string PreferredExecutablePath {
      get {
        // A learned path wins whenever non-empty; otherwise the configured path is returned, which
        // may itself be null.
        if (!String.IsNullOrEmpty(LearnedExecutablePath))
          return LearnedExecutablePath;
        return ExecutablePath;
      }
    }
    public bool DisableFullscreenOptimizations { get {
      string value;
      return Overrides.TryGetValue("GameDisableFullscreenOptimizationsV1", out value) && value == "1";
    } }
    public GameProfile Clone() {
      var clone = new GameProfile {
        Id = Id,
        Name = Name,
        Root = Root,
        ExecutablePath = ExecutablePath,
        LearnedExecutablePath = LearnedExecutablePath,
        DiscoverySource = DiscoverySource,
        DiscoverySourcePath = DiscoverySourcePath,
        ForceTrigger = ForceTrigger
      };
      // The new sets were built by their own field initializers, so the clone keeps
      // case-insensitive entries and ordinal override keys.
      foreach (var value in Entries) clone.Entries.Add(value);
      foreach (var pair in Overrides) clone.Overrides[pair.Key] = pair.Value;
      return clone;
    }
    static readonly string[] RetiredOverrideKeys = {
      "GameAceSuppressionV1",
      "GmDisplaySolo", "GmMemShield", "GmGpuClockLockV1", "GmCacheWarm", "GmManualCorePlanV1", "GmCoreMask",
      "GmStrictCores", "GmCoreDomainAlt", "GmHeavySqueezeV2", "GmHeavyCoreMaskV1", "AutoRecording", "AutoInput",
      "AutoGraphics", "GmEnglishInputV1", "GmStandbyCleanerV2", "GmPauseUpdate", "GmPauseServices", "NvMaxPerf",
      "NvLowLat", "NvSmoothMotion", "NvShaderCache", "NvRebar", "NvDlss", "AmdAntiLag", "AmdAfmf",
      "GmIntelEnduranceV1", "GmGpuPowerMax", "GmWsTrimV1", "GmIdlePolicyV1",
      "AutoBackgroundCoreLayoutV1", "AutoLaptopPerformanceV1", "AutoLaptopPerformanceV2", "GmLaptopPerfV1",
      "GmAggressive", "GmAdaptiveEscalateV1", "PowerPlanOn", "GmRenderLane", "FrameCoordination"
    };
    /// <summary>
    /// Matching is ordinal and case-sensitive, so "gmmemshield" is not treated as retired.
    /// </summary>
    internal static bool IsRetiredOverrideKey(string key) {
      switch (key) { case "GmPowerYield": case "GmVramShield": return true; }
      if (key == "PerformancePreset") return true;
      foreach (string retired in RetiredOverrideKeys) { if (string.Equals(retired, key, StringComparison.Ordinal)) return true; }
      return false;
    }
    public bool ContainsPath(string path) {
      if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(Root)) return false;
      // Appending one separator after trimming stops root "C:\Games\A" from matching
      // "C:\Games\AB\x.exe"; the root folder itself, without a trailing backslash, does not match.
      var root = Root.TrimEnd('\\') + "\\";
      return path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
  }
}
