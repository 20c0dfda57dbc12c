/*
 * Pushes a priority-separation value into the running kernel and reports how that went. TryApply
 * copies the value into a four-byte unmanaged buffer, passes it to NtSetSystemInformation with
 * information class 39, and wraps the outcome in a QuantumRuntimeResult.
 */
namespace PaviseApp
{
    internal enum QuantumRuntimeState
    {
        Applied,
        NotRunning,
        NotWindows,
        Failed
    }

    internal sealed class QuantumRuntimeResult
    {
        internal readonly QuantumRuntimeState State;
        internal readonly int Status;
        internal readonly string Detail;
        /// <summary>True when the System-token task was used.</summary>
        internal readonly bool UsedSystemTask;
        internal bool Applied { get { return State == QuantumRuntimeState.Applied; } }
        internal QuantumRuntimeResult(QuantumRuntimeState state, int status, string detail, bool usedSystemTask = false)
        {
            State = state;
            Status = status;
            // A null detail becomes the empty string, so callers can read Detail without a null
            // check.
            Detail = detail ?? "";
            UsedSystemTask = usedSystemTask;
        }
    }
    /// <summary>
    /// Applies a Win32PrioritySeparation value to the running kernel (SystemPrioritySeparation)
    /// so it takes effect without a reboot. The registry value stays the source of truth.
    /// </summary>
    internal static class QuantumRuntime
    {
        const int SystemPrioritySeparation = 39;

        internal static QuantumRuntimeResult TryApply(uint value)
        {
            if (System.Environment.OSVersion.Platform != System.PlatformID.Win32NT)
                return new QuantumRuntimeResult(QuantumRuntimeState.NotWindows, 0, "Not running on Windows");
            System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
            try
            {
                // The unchecked cast keeps the bit pattern, so a uint such as 0x80000000 becomes
                // int.MinValue with the same four bytes.
                System.Runtime.InteropServices.Marshal.WriteInt32(buffer, unchecked((int)value));
                int status = Native.NtSetSystemInformation(SystemPrioritySeparation, buffer, 4);
                // NTSTATUS codes of zero or above count as success; negative codes are errors and
                // are shown as eight hex digits.
                return status >= 0
                    ? new QuantumRuntimeResult(QuantumRuntimeState.Applied, status, "")
                    : new QuantumRuntimeResult(QuantumRuntimeState.Failed, status, "NtSetSystemInformation 0x" + status.ToString("X8"));
            }
            catch (System.Exception ex)
            {
                // A thrown exception yields status 0 with only its type name as detail, and the
                // finally block still frees the buffer.
                return new QuantumRuntimeResult(QuantumRuntimeState.Failed, 0, ex.GetType().Name);
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
        }
    }
}
