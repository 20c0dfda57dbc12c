/*
 * Tracks, per thread, whether a Priority Separation write was also applied to the running system.
 * Because last and lastValue are ThreadStatic, one thread must call Begin, PrepareWrite, the write
 * itself, AfterWrite with the written value, and then Complete.
 */
using System;

namespace PaviseApp {
    // Applies a Priority Separation value to the running system as well;
    // otherwise the change takes effect after a reboot.
    internal static class QuantumLiveUpdate {
        [ThreadStatic]
        private static QuantumRuntimeResult last;
        [ThreadStatic]
        private static string lastValue;

        internal static void Begin() {
            last = null;
            lastValue = null;
        }

        internal static bool PrepareWrite() {
            // Stores the boot identity durably before the write. Returns false if the identity is
            // invalid or the save fails.
            string boot = PerformanceTuning.Boot();
            return BootSessionIdentity.Valid(boot) &&
                Settings.SaveStrDurable("EnvQuantumProfileV1Boot", boot);
        }

        internal static void AfterWrite(string value) {
            last = null;
            lastValue = null;
            try {
                bool restored = false;
                foreach (PerformanceActionStore.Receipt receipt in PerformanceActionStore.All()) {
                    if (receipt.Id != "EnvQuantumProfileV1" ||
                        !string.Equals(receipt.Target, QuantumRecovery.Target,
                            StringComparison.OrdinalIgnoreCase) ||
                        receipt.Original == "absent") continue;
                    PerformanceActionBackend.Dword(receipt.Original);
                    restored = true;
                }
                // A live apply is attempted only when some matching receipt has an Original other
                // than absent, and never for an absent value.
                if (!restored || value == "absent") return;
                uint parsed = PerformanceActionBackend.Dword(value);
                lastValue = value;
                last = QuantumRuntime.TryApply(parsed);
                if (!last.Applied) Logger.Info("在线时间片更新延后至重启 | " +
                    last.Detail);
            } catch (Exception ex) {
                last = null;
                Logger.Info("在线时间片更新延后至重启 | " + ex.Message);
            }
        }

        internal static string Complete(bool on, string fallback) {
            try {
                // Reports a live result only if the apply succeeded, the value read back still
                // equals lastValue, and the stored boot compares as AwaitingReboot. Any other
                // case, or any exception, returns fallback.
                if (last != null && last.Applied && lastValue ==
                    PerformanceActionBackend.Read("EnvQuantumProfileV1",
                        QuantumRecovery.Target) &&
                    BootSessionIdentity.Compare(Settings.LoadStr(
                        "EnvQuantumProfileV1Boot", ""), PerformanceTuning.Boot()) ==
                        IrqRebootState.AwaitingReboot) {
                    return on ? "live-applied" : "live-restored";
                }
            } catch { }
            return fallback;
        }
    }
}
