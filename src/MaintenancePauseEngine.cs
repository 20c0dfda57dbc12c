/*
 * Pauses automatic maintenance by setting MaintenanceDisabled to 1, and undoes the pause later.
 * Before writing, it records the original value in a ledger, so a pause left over from an
 * interrupted run can be reversed. Activate and Restore run under one lock, and Activate calls
 * Restore first whenever a ledger record remains. Every write to the registry or the ledger is
 * read back and checked before it counts as a success.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
namespace PaviseApp {
    internal sealed class MaintenancePauseEngine {
        /// <summary>The program's engine; its ledger is the recovery record "PrevMaintDisabled".</summary>
        internal static readonly MaintenancePauseEngine Shared = new MaintenancePauseEngine(new MaintenanceControl(), new OptionalServiceSettingsLedger("PrevMaintDisabled"));
        internal bool Active { get { lock (gate) return active; } }
        /// <summary>
        /// True when the ledger cannot be read or still holds a record, meaning a restore is
        /// pending.
        /// </summary>
        internal bool HasResidue { get { lock (gate) { string raw; return !ReadLedger(out raw) || raw.Length != 0; } } }
        private const char Separator = '\u001f';
        private readonly IMaintenanceControl control;
        private readonly IOptionalServiceLedger ledger;
        private readonly object gate = new object();
        private bool active;
        internal MaintenancePauseEngine(IMaintenanceControl control, IOptionalServiceLedger ledger) {
            if (control == null || ledger == null) throw new ArgumentNullException();
            this.control = control; this.ledger = ledger;
        }
        internal bool Activate() {
            lock (gate) {
                try {
                    MaintenanceValue current;
                    // When already active, this only confirms that the value still reads as
                    // disabled.
                    if (active) return control.TryRead(out current) && current != null && current.IsDisabled;
                    string residue;
                    if (!ReadLedger(out residue)) return false;
                    // Restore takes the same lock again inside this one; C# lock is reentrant on
                    // the same thread.
                    if (residue.Length != 0 && !Restore()) return false;
                    if (!control.TryRead(out current) || current == null) return false;
                    // A present value that is not an int DWORD is left alone rather than recorded
                    // or overwritten.
                    if (current.Exists && (current.Kind != RegistryValueKind.DWord || !(current.Value is int))) return false;
                    // An already-disabled value becomes active without writing a ledger record, so
                    // Restore later finds nothing to undo.
                    if (current.IsDisabled) { active = true; return true; }
                    MaintenanceValue expected = current;
                    string ledgerText = (current.Exists ? "=" + ((int)current.Value).ToString(CultureInfo.InvariantCulture) : "__pavise_absent__") + Separator + "=1";
                    // The record is saved before the registry is changed, so an interruption after
                    // this point still leaves enough to restore.
                    if (!SaveLedger(ledgerText)) return false;
                    // Re-reads the value after saving the ledger to make sure it did not change in
                    // the meantime.
                    if (!control.TryRead(out current) || !expected.SameAs(current)) return false;
                    if (!control.TryWrite(1, expected) || !control.TryRead(out current) || current == null || !current.IsDisabled) return false;
                    active = true; return true;
                } catch { return false; }
            }
        }
        internal bool Restore() {
            lock (gate) {
                // Clears active first, so a failed restore is not reported as an active pause.
                active = false;
                string raw;
                if (!ReadLedger(out raw)) return false;
                if (raw.Length == 0) return true;
                bool absent; int original;
                if (!Parse(raw, out absent, out original)) return false;
                try {
                    MaintenanceValue current;
                    if (!control.TryRead(out current) || current == null) return false;
                    // If the value no longer reads as 1, something else has changed it since the
                    // pause, so only the record is cleared and the registry is not touched.
                    if (!current.IsDisabled) return SaveLedger("");
                    bool restored = absent ? control.TryDelete(current) : control.TryWrite(original, current);
                    if (!restored || !control.TryRead(out current) || current == null) return false;
                    // Restoring counts as a success only if the value is absent again, or is an
                    // int DWORD equal to the recorded original; only then is the ledger cleared.
                    bool matches = absent ? !current.Exists : (current.Exists && current.Kind == RegistryValueKind.DWord && current.Value is int && (int)current.Value == original);
                    return matches && SaveLedger("");
                } catch { return false; }
            }
        }
        internal MaintenanceRuntimeSnapshot QueryRuntime() {
            // A null snapshot from the control is replaced with Unknown.
            try { MaintenanceRuntimeSnapshot value = control.QueryRuntime(); return value ?? new MaintenanceRuntimeSnapshot { State = MaintenanceRuntimeState.Unknown }; }
            catch { return new MaintenanceRuntimeSnapshot { State = MaintenanceRuntimeState.Unknown, Detail = "Runtime status could not be read" }; }
        }
        private bool ReadLedger(out string raw) { raw = null; try { return ledger.TryRead(out raw) && raw != null; } catch { return false; } }
        /// <summary>
        /// A write counts only if reading the ledger back returns exactly the same text.
        /// </summary>
        private bool SaveLedger(string raw) { try { string observed; return ledger.TryWrite(raw) && ReadLedger(out observed) && raw == observed; } catch { return false; } }
        private static bool Parse(string raw, out bool absent, out int original) {
            absent = false; original = 0; if (raw.Length > 128) return false;
            int separator = raw.IndexOf(Separator);
            // Accepts at most one separator, and whatever follows it must be "=1"; a record with
            // no separator is also accepted.
            if (separator >= 0 && (raw.IndexOf(Separator, separator + 1) >= 0 || raw.Substring(separator + 1) != "=1")) return false;
            string value = separator < 0 ? raw : raw.Substring(0, separator);
            if (value == "__pavise_absent__") { absent = true; return true; }
            if (value.StartsWith("=", StringComparison.Ordinal)) value = value.Substring(1);
            return int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out original);
        }
    }
}
