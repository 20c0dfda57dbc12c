/*
 * Resets the application's data folder in two phases: Execute validates the path and has the
 * caller stop background work, then ClearStoppedData removes matching preference values through
 * Settings and deletes allowlisted top-level files. Every use of the path goes through
 * ValidateDataDirectory, which rejects relative paths, drive roots, and any existing ancestor that
 * is a reparse point or not a directory. Preferences are matched by a static name set built once
 * from fixed names and several catalogs, plus name prefixes, while recovery records and the NTFS
 * memory choice are kept. Problems are counted as warnings, and at most three messages reach the
 * report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PaviseApp;

static class AppDataReset
{
    /// <summary>
    /// Built once at type initialization from the policy, action, core and game-mode catalogs, so
    /// those catalogs are read the first time AppDataReset is touched.
    /// </summary>
    static readonly HashSet<string> Preferences = BuildPreferences();
    /// <summary>
    /// Exact top-level file names deleted on reset, compared case-insensitively.
    /// </summary>
    static readonly HashSet<string> UserFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "Pavise.games.txt", "Pavise.whitelist.txt", "Pavise.targets.txt",
        "Pavise.autoignore.txt", "Pavise.profiles.dat",
        "Pavise.renderer-observations.dat", "Pavise.library-ignore.txn", "Pavise.log",
        "Pavise.log.old", "Pavise.preview.log", "crash.log", "backdrop.img", "donate.png"
    };
    /// <summary>
    /// Files written through temporaries: their ".tmp", ".stale.bak" and GUID-named ".tmp" siblings
    /// are also counted as user data by IsUserDataFile.
    /// </summary>
    static readonly string[] AtomicFiles = {
        "Pavise.games.txt", "Pavise.whitelist.txt", "Pavise.targets.txt",
        "Pavise.autoignore.txt", "Pavise.profiles.dat",
        "Pavise.renderer-observations.dat", "Pavise.library-ignore.txn"
    };

    static HashSet<string> BuildPreferences() {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Lang", "UiLight", "UiScalePercent",
            "SecurityCompatibilityWarningHidden",
            "AutoHideOnGame",
            "DeepTuningLastPage", "BackdropDim", "LogWritesEnabled", "GameModeOn",
            "GameExitGraceSeconds", "TameOn", "AcModeV1", "GameDvrOff", "GmMmcss", "GmAutoAdd",
            "GmAudioLowLatV1", "GmRsr", "GmGpuPowerMax", "GpuPrefStageOn",
            "AppGpuAutoV1", "AppGpuAutoHandledV1", "GmEnglishInputV1",
            "GmLaptopPerfV1", "AutoLaptopPerformanceV1", "AutoLaptopPerformanceV2",
            "AutoBackgroundCoreLayoutV1", "AutoDisableFullscreenOptimizations",
            "GmAggressive", "GmAdaptiveEscalateV1", "GmRenderLane",
            "FrameCoordination", "GmStandbyCleanerOptionsV1", "GmCacheWarm", "GameLowLatencyOn",
            "GmWsTrimV1", "GmIdlePolicyV1", "GmPauseServices", "NvVrrWindowed", "NvSmoothMotion",
            "NvRebar", "NvDlss", "AmdAfmf", "AmdAntiLag", "PowerPlanChoice",
            "PowerPlanSourceV1", "PowerPlanFailStreak", "CoreLearnIndex", "LastSessionBrief",
            "EvidenceMode", "IrqSessionProbe", "IrqObserveSkipsV1", "IrqLastCaptureResultV1",
            "AcProtectedGames", "SelfProtectedProcs", "LolColumnEnabled",
            "LolColumnCleanupEnabled", "LolColumnHeadlessEnabled", "LolInstallPath",
            "LolWeGamePath", "WgWeGamePath", "DonateImageId",
            "AutoFrameCoordinationV1", "FrameCoordinationCaptureSessionsV1",
            "PerfMonitorEnabledV1", "PerfMonitorEnabledV2", "GameRunReportsEnabledV1",
            "PerfMonitorDisplayIntervalMsV2", "PerfMonitorTextStyleV2",
            "PerfMonitorColorsV1", "PerfMonitorLayoutV1",
            "PerfMonitorMetricsV1", "PerfMonitorIntervalMsV1", "PerfMonitorAppearanceV1",
            "PerfMonitorHotkeyV1", "PlatformRuntimeRemovedV1", "AutomaticPolicyV1",
            "EnvCpuMitigationsExpandedV1"
        };
        // Every policy and removed-action preference state defined by the app.
        foreach (PolicyItem item in PolicyCatalog.All)
            if (item.Key != "AutoTimerTick" && item.Key != "AutoGlobalTimer")
                set.Add(item.Key);
        // Environment actions are skipped here; only non-environment action keys count as
        // preferences.
        foreach (PerformanceAction action in PerformanceActionCatalog.All)
            if (!action.Environment) set.Add(action.Key);
        // Retired action keys are included so values left from them are also cleared.
        foreach (PerformanceAction action in PerformanceActionCatalog.Retired)
            set.Add(action.Key);
        foreach (string key in AutoCores.RetiredSettings) set.Add(key);
        // Seven indexes give ModeAccent0 to ModeAccent6 and CoreMotionV1_0 to CoreMotionV1_6,
        // fourteen keys in all.
        for (int i = 0; i < 7; i++) {
            set.Add("ModeAccent" + i); set.Add("CoreMotionV1_" + i);
        }
        // Each game-mode environment key is stored under an "EnvFuse_" prefix, e.g. key X becomes
        // "EnvFuse_X".
        foreach (string key in GameMode.EnvKeys) set.Add("EnvFuse_" + key);
        return set;
    }

    // Feature state/cache/in-progress/baseline preferences are also removed, but
    // durable conflict/failure recovery records are deliberately excluded.
    internal static bool IsUserPreference(string name) {
        // Null or empty names are never treated as preferences.
        if (string.IsNullOrEmpty(name)) return false;
        // Recovery records are tested first, so they stay even if a name set or prefix below would
        // match them.
        if (RecoveryRecordKeys.Contains(name) || RecoveryRecordKeys.IsFailureRecord(name))
            return false;
        // NTFS memory is a product optimization the user may disable in Settings.
        // Preserve the user's saved choice across data-folder rebuilds.
        if (name.Equals("PrivacySetting_EnvPrivacyNtfsMemoryV1Boot",
                System.StringComparison.OrdinalIgnoreCase) ||
            name.Equals("PrivacySetting_EnvPrivacyNtfsMemoryV1Phase",
                System.StringComparison.OrdinalIgnoreCase)) return false;
        if (Preferences.Contains(name) || LaboratorySelection.IsPreference(name)) return true;
        if (name == "MatchPausePcaV1") return true;
        string[] prefixes = { "Tame_", "CoreLearn_", "WgShellAuto_", "WgShellFuse_",
            "PrivacySetting_", "WgShellProfileV2_" };
        // A prefix alone is not enough: the name must be longer, so a bare "Tame_" is kept while
        // "Tame_x" is removed.
        foreach (string prefix in prefixes)
            if (name.Length > prefix.Length && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    // User data deliberately includes the optional donate.png image and the
    // diagnostic/crash logs.
    internal static bool IsUserDataFile(string name) {
        if (string.IsNullOrEmpty(name)) return false;
        if (UserFiles.Contains(name)) return true;
        foreach (string file in AtomicFiles) {
            // Temporary and stale-backup siblings of an atomic file, e.g. "Pavise.games.txt.tmp".
            if (string.Equals(name, file + ".tmp", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, file + ".stale.bak", StringComparison.OrdinalIgnoreCase))
                return true;
            string prefix = file + ".";
            // GUID temporaries: "Pavise.games.txt." is 17 characters, so a 53-character name (17 +
            // 32 + ".tmp") starting with it counts when its 32-character middle parses as a
            // hyphenless "N" GUID.
            if (name.Length == prefix.Length + 32 + 4 && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) {
                string token = name.Substring(prefix.Length, 32);
                Guid ignored;
                if (Guid.TryParseExact(token, "N", out ignored)) return true;
            }
        }
        // Fallback for rotated logs: any "Pavise." or "crash." name ending in ".log" matches, e.g.
        // "crash.1.log"; "Pavise.log.old" ends differently and is covered only by UserFiles.
        return (name.StartsWith("Pavise.", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("crash.", StringComparison.OrdinalIgnoreCase)) &&
               name.EndsWith(".log", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the normalized full path or throws IOException; callers turn the exception type name
    /// into their failure text.
    /// </summary>
    static string ValidateDataDirectory(string directory) {
        if (string.IsNullOrWhiteSpace(directory) || !Paths.IsAbsoluteStartupDataPath(directory))
            throw new IOException("Invalid app data directory");
        // Trailing separators are trimmed so "C:\Data\" and "C:\Data" compare and walk the same
        // way.
        string full = Path.GetFullPath(directory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A root such as "C:\" normalizes to "C:", equal to its trimmed root, and is refused.
        if (string.Equals(full, Path.GetPathRoot(full).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase))
            throw new IOException("A drive root is not an app data directory");
        // Walks from the folder up to the root; components that do not exist yet are skipped, so a
        // missing data folder still validates, but any existing file or reparse point on the chain
        // fails.
        for (string current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
            FileAttributes a;
            try { a = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            // Deleting a data folder must never follow a redirected parent such
            // as a reparse-point junction/symlink into another volume directory.
            if ((a & FileAttributes.ReparsePoint) != 0 || (a & FileAttributes.Directory) == 0)
                throw new IOException("App data directory is redirected or is not a directory");
        }
        return full;
    }

    /// <summary>
    /// A throwing progress callback is swallowed so reporting cannot abort a reset.
    /// </summary>
    static void Progress(Action<string> progress, string message) {
        try { if (progress != null) progress(message); } catch { }
    }

    // Stop background work through the caller, then remove user configuration and
    // every rebuildable cache/log artifact. Preserve arbitrary files and any unknown
    // subdirectory. Returns a report with a user-readable failure text.
    internal static ResetDataReport Execute(string dataDir, Func<bool> stopRuntime, Action<string> progress = null) {
        var result = new ResetDataReport();
        try {
            // The path is checked before stopping anything, so a bad path never stops background
            // work.
            ValidateDataDirectory(dataDir);
        } catch (Exception ex) {
            result.Warnings++;
            result.Failure = Lang.T("wipe.pathfail") + " (" + ex.GetType().Name + ")";
            return result;
        }

        Progress(progress, PerformancePolicy.Text("正在停止后台任务", "Stopping background tasks"));
        try {
            // A null callback or a false result stops here with nothing deleted.
            if (stopRuntime == null || !stopRuntime()) {
                result.Warnings++;
                result.Failure = Lang.T("wipe.stopfail");
                return result;
            }
        } catch (Exception ex) {
            result.Warnings++;
            result.Failure = Lang.T("wipe.stopfail") + " (" + ex.GetType().Name + ")";
            return result;
        }
        // ClearStoppedData validates the path again itself and can also be called directly once
        // runtime work is already stopped.
        return ClearStoppedData(dataDir, progress);
    }

    internal static ResetDataReport ClearStoppedData(string dataDir, Action<string> progress = null) {
        var result = new ResetDataReport();
        var failures = new List<string>();
        string full;
        try { full = ValidateDataDirectory(dataDir); }
        catch (Exception ex) {
            result.Warnings++;
            result.Failure = Lang.T("wipe.pathfail") + " (" + ex.GetType().Name + ")";
            return result;
        }
        // Every rollback/audit receipt wins over a user cleanup request. Keep
        // unresolved originals until the normal restoration procedure completes.
        if (LegacyPurge.HasHardThreadRecoveryDebt(full) ||
            !GameNvCanonicalStore.SafeToClear(full) ||
            LaboratoryFileFilter.HasReceipt ||
            LaboratoryAudioEffects.HasReceipt ||
            LaboratoryClockRepair.HasUnfinishedRecovery ||
            LaboratoryManualActions.Busy) {
            result.Warnings++;
            result.Failure = "Original runtime recovery is pending; original records and preferences retained";
            return result;
        }
        // Suspend settings and log writes before the reset.
        Settings.SuspendWritesForReset();
        Logger.SuspendWritesForReset();
        Progress(progress, PerformancePolicy.Text("正在重置软件设置", "Resetting application preferences"));
        int removedValues = 0; string storeError;
        try {
            // Settings removes every stored name for which IsUserPreference returns true and
            // reports the count and a store error text.
            if (!Settings.ClearUserPreferencesForReset(IsUserPreference,
                    out removedValues, out storeError))
                Warning(result, failures, PerformancePolicy.Text("部分软件设置未能删除", "Some preferences could not be removed") + " | " + storeError);
        } catch (Exception ex) { Warning(result, failures, "Preference cleanup | " + ex.GetType().Name); }
        Progress(progress, PerformancePolicy.Text("正在清理游戏库和记录", "Clearing game library and records"));
        // Only top-level allowlisted user-data files are deleted, after revalidating
        // the data folder.
        try {
            // Revalidated right before deletion and again before each file, so a folder redirected
            // after the first check is caught before anything more is deleted.
            ValidateDataDirectory(full);
            if (Directory.Exists(full)) {
                // Only top-level entries are listed; subdirectories and unknown files stay in
                // place, and an allowlisted name that is a directory makes DeleteFile throw,
                // counted as a warning.
                string[] top = Directory.GetFileSystemEntries(full, "*", SearchOption.TopDirectoryOnly);
                foreach (string path in top) {
                    if (!IsUserDataFile(Path.GetFileName(path))) continue;
                    try {
                        ValidateDataDirectory(full);
                        DeleteFile(path);
                        result.Files++;
                    } catch (Exception ex) { Warning(result, failures, Path.GetFileName(path) + " (" + ex.GetType().Name + ")"); }
                }
            }
        } catch (Exception ex) { Warning(result, failures, "User data cleanup | " + ex.GetType().Name); }
        // Completed is true only with zero warnings; Failure joins at most three messages with ";
        // " or is null.
        result.Completed = result.Warnings == 0;
        result.Failure = failures.Count == 0 ? null : string.Join("; ", failures.ToArray());
        Progress(progress, PerformancePolicy.Text("软件数据清理完成", "Application data cleanup finished"));
        return result;
    }

    static void Warning(ResetDataReport result, List<string> failures, string message) {
        result.Warnings++;
        // Every problem is counted, but only the first three messages are kept for the report
        // text.
        if (failures.Count < 3) failures.Add(message);
    }

    // Handle normal file locks with a short backoff, without following reparse links.
    static void DeleteFile(string path) {
        // Up to three attempts 100 ms apart; the third IOException is rethrown, and other
        // exception types leave at once.
        for (int attempt = 0; attempt < 3; attempt++) {
            try {
                FileAttributes attrs;
                // A file already gone counts as deleted.
                try { attrs = File.GetAttributes(path); }
                catch (FileNotFoundException) { break; }
                catch (DirectoryNotFoundException) { break; }
                if ((attrs & FileAttributes.Directory) != 0)
                    throw new IOException("Expected an owned file, found a directory");
                // ReadOnly is cleared only on plain files; a reparse-point entry keeps its
                // attributes.
                if ((attrs & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint)) == FileAttributes.ReadOnly)
                    File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
                File.Delete(path);
                // Deletion is confirmed by a fresh lookup; a file still present raises IOException
                // and is retried.
                try { File.GetAttributes(path); }
                catch (FileNotFoundException) { break; }
                catch (DirectoryNotFoundException) { break; }
                throw new IOException("File is still present");
            } catch (IOException) {
                if (attempt >= 2) throw;
                Thread.Sleep(100);
            }
        }
    }
}
