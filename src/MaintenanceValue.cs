/*
 * Holds one observed state of the maintenance registry value and the result of a maintenance
 * runtime query.
 */
using Microsoft.Win32;

namespace PaviseApp {
    internal sealed class MaintenanceValue {
        internal bool Exists; internal RegistryValueKind Kind; internal object Value;
        /// <summary>
        /// Only an int DWORD equal to 1 counts as disabled.
        /// </summary>
        internal bool IsDisabled { get { return Exists && Kind == RegistryValueKind.DWord && Value is int && (int)Value == 1; } }
        /// <summary>
        /// Two absent values are equal whatever their Kind or Value; present values need the same
        /// kind and an equal boxed value.
        /// </summary>
        internal bool SameAs(MaintenanceValue other) { return other != null && Exists == other.Exists && (!Exists || (Kind == other.Kind && object.Equals(Value, other.Value))); }
    }

    internal sealed class MaintenanceRuntimeSnapshot { internal MaintenanceRuntimeState State; internal int RunningTaskCount; internal string Detail; }
}
