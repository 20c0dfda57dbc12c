using System;
using System.Collections.Generic;

namespace PaviseApp {
// Pure, side-effect-free service classifier. The caller has already joined a service DB
// row to its live Pid and a mature Win32 process snapshot, including start type, image
// and account identity. Only an exact reviewed service may be admitted.
internal static class BackgroundServicePolicy {
	internal static bool CandidateName(string name) {
		return String.Equals(name, "SearchIndexer", StringComparison.OrdinalIgnoreCase)
			|| String.Equals(name, "spoolsv", StringComparison.OrdinalIgnoreCase);
	}
	internal static bool SupportedMode(PerformancePreset mode) {
		return mode == PerformancePreset.Extreme;
	}

	// Game runtime services are never eligible.
	internal static bool GameRuntimeService(string name) {
		return String.Equals(name, "GamingServices", StringComparison.OrdinalIgnoreCase)
			|| String.Equals(name, "GamingServicesNet", StringComparison.OrdinalIgnoreCase);
	}

	// Behavior-neutral boundary used by the probe before it serializes candidate identity.
	// `services` are already-proved disjoint exact Name=>Pid pairs; an exact third-party
	// path is independent of service identity and never needs or accepts a guessed Name.
	internal static bool Eligible(PerformancePreset mode, ProcEntry process,
		string imagePath, IList<KeyValuePair<string, int>> services, string windowsRoot) {
		// Pids 0 through 4 and any process outside session 0 are rejected. A non-positive creation
		// time is rejected as well, matching what Admit refuses.
		if (!SupportedMode(mode) || process == null || process.Pid <= 4
			|| process.Session != 0 || process.Creation <= 0 || String.IsNullOrEmpty(windowsRoot)) return false;
		// Checked before the third-party path, so game runtime services are refused wherever their
		// image lives.
		if (GameRuntimeService(process.Name)) return false;
		// A third-party image is admitted without consulting the service list or the candidate
		// name.
		if (ThirdPartyImage(imagePath, windowsRoot)) return true;
		if (services == null || !CandidateName(process.Name)) return false;
		// Only the two candidate names reach this line, so any name other than SearchIndexer maps
		// to Spooler.
		string expected = String.Equals(process.Name, "SearchIndexer", StringComparison.OrdinalIgnoreCase)
			? "WSearch" : "Spooler";
		// A same-named executable at another location is outside the single fixed image.
		string system32 = System.IO.Path.Combine(windowsRoot, "System32", process.Name + ".exe");
		if (!WhitelistRule.PathEquals(process.Path, system32)) return false;
		// Presence must be the exact reviewed service for this same Pid; any other
		// service name hosted by the same Pid rejects the process.
		bool exactPresence = false;
		// Pairs for other Pids are skipped. Example: Pid 900 SearchIndexer with WSearch=>900 and
		// Spooler=>900 is rejected; with no pair for 900 it returns false.
		foreach (var item in services) {
			if (item.Value != process.Pid) continue;
			if (!String.Equals(item.Key, expected, StringComparison.OrdinalIgnoreCase)) return false;
			exactPresence = true;
		}
		return exactPresence;
	}

	// Named drive plus a path outside the Windows root cannot be a built-in service.
	internal static bool ThirdPartyImage(string path, string windowsRoot) {
		// Only a drive-letter form "X:\" qualifies; UNC, relative and "\\?\" paths fail here.
		if (String.IsNullOrEmpty(path) || String.IsNullOrEmpty(windowsRoot)
			|| path.Length < 3 || path[1] != ':' || path[2] != '\\') return false;
		// Trim then restore one separator. A '\\?\' or '\\.\' selector is down-level
		// device space, not the volume path, and cannot cross this fail-closed guard.
		string windows = windowsRoot.TrimEnd(new[] { '\\', '/' }) + "\\";
		return !path.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
	}
}
}
