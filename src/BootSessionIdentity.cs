/*
 * Builds a boot identity string from a loader GUID and a sequence number read from the current
 * process's memory, then validates and compares such strings. Read returns null on a failed or
 * short read, an unexpected value or any exception. Valid accepts exactly the form that Create
 * produces.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace PaviseApp {
// Pure, fail-closed boot identity: the loader GUID plus the boot sequence read from the
// shared user data page. Any failure yields null, and an invalid identity compares as unknown.
internal static class BootSessionIdentity {
	[DllImport("kernel32.dll", SetLastError=true)]
	static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] bytes,
		UIntPtr size, out UIntPtr read);

	internal static string Read() {
		try {
			var region = new byte[712];
			UIntPtr read;
			// IntPtr(-1) is the current-process pseudo handle; a partial read counts as failure.
			if (!ReadProcessMemory(new IntPtr(-1), new IntPtr(0x7FFE0000), region,
				new UIntPtr((uint)region.Length), out read) || (long)read.ToUInt64() != region.Length)
				return null;
			uint version = BitConverter.ToUInt32(region, 0x26C);
			if (version != 10) return null;
			Guid loader;
			if (!Guid.TryParse(new CoreIsolationNative().BootIdentity(), out loader))
				return null;
			return Create(loader, BitConverter.ToUInt32(region, 0x2C4));
		} catch { return null; }
	}

	internal static string Create(Guid loader, uint sequence) {
		// An empty GUID or a zero sequence gives null, which Valid would reject anyway.
		return loader == Guid.Empty || sequence == 0 ? null
			: "boot2:" + loader.ToString("N") + ":" + sequence.ToString(CultureInfo.InvariantCulture);
	}

	// Fully parse the invariant form: boot2:<32 hex>:<nonzero decimal>.
	internal static bool Valid(string identity) {
		if (String.IsNullOrEmpty(identity)) return false;
		string[] parts = identity.Split(':');
		Guid loader;
		uint sequence;
		return parts.Length == 3 && parts[0] == "boot2"
			&& Guid.TryParseExact(parts[1], "N", out loader) && loader != Guid.Empty
			&& UInt32.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out sequence)
			&& sequence != 0;
	}

	internal static IrqRebootState Compare(string saved, string current) {
		// Equal valid identities give AwaitingReboot and differing ones give Rebooted; case is
		// ignored because hex digits may differ in case.
		if (!Valid(saved) || !Valid(current)) return IrqRebootState.Unknown;
		return String.Equals(saved, current, StringComparison.OrdinalIgnoreCase)
			? IrqRebootState.AwaitingReboot
			: IrqRebootState.Rebooted;
	}
}
}
