/*
 * Persists one on/off thread-boost choice under Key, accepting candidate and frame as older
 * spellings but storing and reporting them as on. TryReadGlobal validates and normalizes a
 * non-empty stored string. When that string is empty it derives the value from the two legacy
 * boolean keys. MigrateOverrides folds the same legacy keys inside an override dictionary.
 */
namespace PaviseApp {
    internal static class ThreadBoostSelection {
        internal const string Key = "GmThreadBoostStrategyV1";
        internal const string Off = "off";
        internal const string On = "on";
        internal const string Candidate = "candidate";
        internal const string Frame = "frame";
        /// <summary>
        /// Title maps index 0 to Off and any other index to On, matching this order.
        /// </summary>
        internal static readonly string[] Choices = {
            Off, On
        };

        internal static string RawGlobal {
            get {
                string value;
                // Any read failure, including an invalid stored value, reads as Off.
                return TryReadGlobal(out value) ? value : Off;
            }
        }

        internal static bool IsLegacy(string key) {
            return key == "GmRenderLane" || key == "FrameCoordination";
        }

        internal static bool Valid(string value) {
            return value == Off || value == On || value == Candidate || value == Frame;
        }

        internal static string Normalize(string value) {
            // Null or unknown input becomes Off; frame becomes on.
            return value == On || value == Candidate || value == Frame ? On : Off;
        }

        internal static bool IsOn(string value) {
            return Normalize(value) == On;
        }

        internal static bool TryReadGlobal(out string selected) {
            selected = Off;
            string value;
            if (!Settings.TryLoadStr(Key, out value)) {
                return false;
            }
            // An empty stored string means the new key holds no value yet, so the legacy flags
            // decide below.
            if (!string.IsNullOrEmpty(value)) {
                if (!Valid(value)) {
                    return false;
                }
                selected = Normalize(value);
                return true;
            }
            bool candidate;
            bool frame;
            // If either flag is true the result is On; a failed read of either returns false with
            // selected left Off.
            if (!TryLegacyFlag("GmRenderLane", true, out candidate) ||
                !TryLegacyFlag("FrameCoordination", false, out frame)) {
                return false;
            }
            selected = LegacyValue(candidate, frame);
            return true;
        }

        private static bool TryLegacyFlag(string key, bool fallback, out bool value) {
            return Settings.TryLoadBool(key, fallback, out value);
        }

        internal static string LegacyValue(bool candidate, bool frame) {
            return candidate || frame ? On : Off;
        }

        internal static bool Save(string value) {
            // Invalid input is rejected before any write, and candidate is saved as on.
            return Valid(value) && Settings.SaveStr(Key, Normalize(value));
        }

        internal static bool MigrateOverrides(
            System.Collections.Generic.IDictionary<string, string> values) {
            string candidate;
            string frame;
            bool hasCandidate = values.TryGetValue("GmRenderLane", out candidate);
            bool hasFrame = values.TryGetValue("FrameCoordination", out frame);
            if (!hasCandidate && !hasFrame) {
                return true;
            }
            string selected;
            if (!values.TryGetValue(Key, out selected)) {
                // Only the string 1 counts as true, and a legacy key absent from the dictionary is
                // read from Settings. For example, FrameCoordination=1 alone gives on.
                bool migratedCandidate = candidate == "1";
                bool migratedFrame = frame == "1";
                if (!hasCandidate && !TryLegacyFlag("GmRenderLane", true, out migratedCandidate)) {
                    return false;
                }
                if (!hasFrame && !TryLegacyFlag("FrameCoordination", false, out migratedFrame)) {
                    return false;
                }
                values[Key] = LegacyValue(migratedCandidate, migratedFrame);
            }
            // An existing Key value is kept unchanged; the legacy keys are removed either way.
            values.Remove("GmRenderLane");
            values.Remove("FrameCoordination");
            return true;
        }

        internal static string Title(int index) {
            return index != 0 ? PerformancePolicy.Text("开启", "On")
                              : PerformancePolicy.Text("关闭", "Off");
        }
    }
}
