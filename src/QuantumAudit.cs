/*
 * Reports the current Win32PrioritySeparation value as a display Finding without changing it.
 * Inspect reads the live value and the last committed receipt for the same target, turning any
 * read failure into null, and passes both, with the legacy-record flag, to Classify. Classify
 * picks exactly one state in a fixed order: legacy record pending, unreadable, absent, set by a
 * profile, undocumented, or valid.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace PaviseApp {
    // Priority Separation (foreground quantum) advisories. The health scan
    // deliberately displays this value without choosing an operating profile.
    internal static class QuantumAudit {
        /// <summary>
        /// Value is the short label and Note the explanation. Warn marks the one state needing
        /// attention, and OfferSetting says whether the profile setting should be offered.
        /// </summary>
        internal sealed class Finding {
            internal string Value;
            internal string Note;
            internal bool Warn;
            internal bool OfferSetting;
        }

        internal static Finding Inspect() {
            string owned = null;
            bool legacyRecords = QuantumRecovery.LegacyRecordsForDisplay;
            string current;
            try { current = QuantumRecovery.Normalize(PerformanceActionBackend.Read(
                "EnvQuantumProfileV1", QuantumRecovery.Target)); }
            catch { current = null; }
            try {
                // The loop keeps overwriting owned, so the last matching committed receipt wins.
                // Any exception drops ownership to null.
                foreach (PerformanceActionStore.Receipt r in PerformanceActionStore.All()) {
                    if (r.Id == "EnvQuantumProfileV1" && r.Committed &&
                        string.Equals(r.Target, QuantumRecovery.Target,
                            StringComparison.OrdinalIgnoreCase))
                        owned = QuantumRecovery.Normalize(r.Expected);
                }
            } catch { owned = null; }
            return Classify(current, owned, legacyRecords);
        }

        // Pure classification of an already-normalized value, so presentation
        // states can be pinned without reading the host.
        internal static Finding Classify(string current, string owned, bool legacyRecords) {
            Finding f = new Finding();
            // A pending legacy record takes priority over every other state, even an unreadable
            // current value.
            if (legacyRecords) {
                f.Value = PerformancePolicy.Text("旧版校正待恢复", "Legacy correction pending");
                f.Note = PerformancePolicy.Text("健康检查已不再修改此值；旧版校正的原值记录仍在，可在「前台时间片」选择「恢复原配置」恢复。", "Health check no longer changes this value. A legacy correction record remains; choose Restore original configuration under Foreground quantum to undo it.") +
                    (current == null || current == "absent" ? "" : " " + Shown(current));
                f.OfferSetting = true;
                return f;
            }
            if (current == null) {
                f.Value = PerformancePolicy.Text("无法读取", "Unreadable");
                f.Note = PerformancePolicy.Text("未能读取 Win32PrioritySeparation，本次不做判断。", "Win32PrioritySeparation could not be read; no assessment this time.");
                return f;
            }
            if (current == "absent") {
                f.Value = PerformancePolicy.Text("系统默认", "System default");
                f.Note = Lang.T("quantum.absent");
                return f;
            }
            // Normalized values carry a two-character prefix before decimal digits. Substring(2)
            // drops it, and int.Parse reads the rest in decimal.
            int value = int.Parse(current.Substring(2), CultureInfo.InvariantCulture);
            // Matches only when the live value equals what the committed receipt wrote. The
            // profile title is shown only when the low six bits are found at an index above 0 in
            // QuantumProfiles.Values; index 0 and a value not found both omit it.
            if (owned != null && owned == current) {
                int profile = Array.IndexOf(QuantumProfiles.Values, value & 0x3F);
                f.Value = PerformancePolicy.Text("由档位设置", "Set by profile");
                f.Note = Shown(current) + PerformancePolicy.Text("由「前台时间片」档位设置", " Set by the Foreground quantum profile") + (profile > 0 ? PerformancePolicy.Text("：",
                    ": ") + QuantumProfiles.Title(profile) : "") + PerformancePolicy.Text("。", ".");
                return f;
            }
            // A genuinely undocumented quantum is the one quantum state that
            // warrants attention; everything documented is simply a valid setting.
            if (QuantumDecoder.Decode(value).RawPrioSep > 2) {
                f.Value = PerformancePolicy.Text("未文档化取值", "Undocumented value");
                f.Note = Shown(current) + PerformancePolicy.Text("前台加权位为 3，微软未定义此取值；如需调整，可在「前台时间片」选择档位。", " The foreground boost bits are 3, which Microsoft does not define. Choose a Foreground quantum profile to change it.");
                f.Warn = true;
                f.OfferSetting = true;
                return f;
            }
            f.Value = PerformancePolicy.Text("有效配置", "Valid setting");
            f.Note = Shown(current) + PerformancePolicy.Text("这是文档化的有效配置，无需处理；如需更改，可在「前台时间片」选择档位。", " This is a documented, valid configuration; no action needed. Choose a Foreground quantum profile to change it.");
            return f;
        }

        private static string Shown(string current) {
            // Uses the same parse as Classify, then prints the value in hex. For example, a parsed
            // 38 shows as 0x26.
            int v = int.Parse(current.Substring(2), CultureInfo.InvariantCulture);
            return PerformancePolicy.Text("当前值 0x", "Current value 0x") + v.ToString("X", CultureInfo.InvariantCulture) +
                PerformancePolicy.Text("：", ": ") + QuantumDecoder.Decode(v).Describe() + PerformancePolicy.Text("（前台:后台）。", " (foreground:background).");
        }
    }
}
