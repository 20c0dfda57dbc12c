/*
 * Turns one field of the per-user DirectX global graphics preference string on or off and can undo
 * that change. Each instance pairs a field with a minimum OS build and a default, and its
 * NativeStore edits only that field inside the shared registry value while keeping receipts in
 * Settings under its own slot. Set and Restore share one static gate across all instances and pass
 * the write and undo to GraphicsPreferenceTransaction, which works through the store.
 */
using System;
using Microsoft.Win32;

namespace PaviseApp {

/// <summary>DirectX per-user global graphics preferences shared by other applications.</summary>
internal sealed class DirectXGlobalPreference {
    private const string GpuKey = @"SOFTWARE\Microsoft\DirectX\UserGpuPreferences";
    private const string ValueName = "DirectXUserGlobalSettings";
    private static readonly object gate = new object();

    /// <summary>
    /// Windowed applies from build 22621 and counts as on when its field is absent; Vrr applies
    /// from 18362 and counts as off.
    /// </summary>
    internal static readonly DirectXGlobalPreference Windowed =
        new DirectXGlobalPreference("SwapEffectUpgradeEnable", 22621, true);
    internal static readonly DirectXGlobalPreference Vrr =
        new DirectXGlobalPreference("VRROptimizeEnable", 18362, false);
    private readonly bool defaultOn;
    private readonly IGraphicsPreferenceStore store;
    private readonly GraphicsPreferenceTransaction transaction;
    private readonly Func<bool> supported;
    internal bool Supported { get { return supported(); } }
    /// <summary>
    /// True when the store holds a non-empty receipt, which also makes Set go through the
    /// transaction.
    /// </summary>
    internal bool HasResidue { get { return store.LoadReceipt().Length > 0; } }

    internal DirectXGlobalPreference(string field, bool defaultOn, Func<bool> supported,
                                     IGraphicsPreferenceStore store) {
        this.defaultOn = defaultOn;
        this.store = store;
        this.supported = supported;
        transaction = new GraphicsPreferenceTransaction(store);
    }
    /// <summary>
    /// The build is checked on each access of Supported; the receipt slot is gw for the swap-effect
    /// field and gv for any other.
    /// </summary>
    internal DirectXGlobalPreference(string field, int minBuild, bool defaultOn)
        : this(field, defaultOn, delegate { return Native.OsBuild() >= minBuild; },
               new NativeStore(field, field == "SwapEffectUpgradeEnable" ? "gw" : "gv")) { }

    internal bool TryReadState(out bool on) {
        on = false;
        try {
            string raw = store.ReadValue();
            // Text other than 0 or 1, or an exception from the store, makes the state unreadable,
            // so callers never get a guessed value.
            if (raw != null && raw != "0" && raw != "1") return false;
            // On a supported Windows build, absence means the build's default.
            // Read transitions happen outside gate; Set re-reads inside it before writing.
            on = raw == "1" || raw == null && Supported && defaultOn;
            return true;
        } catch { return false; }
    }

    internal bool Enable() { return Set(true); }
    internal bool Disable() { return Set(false); }

    private bool Set(bool enabled) {
        lock (gate) {
        try {
            bool before;
            if (!Supported || !TryReadState(out before)) return false;
            // A leftover receipt still goes through the transaction even when the state matches.
            if (before == enabled && store.LoadReceipt().Length == 0) return true;
            return transaction.Set(enabled ? "1" : "0");
        } catch { return false; }
        }
    }

    internal bool Restore() {
        lock (gate) return transaction.Restore();
    }

    private static string Read() {
        using (var key = Registry.CurrentUser.OpenSubKey(GpuKey)) {
            object raw = key == null ? null : key.GetValue(ValueName);
            // Non-string data throws instead of being read as absent, so TryReadState and Set
            // return false rather than replacing it.
            if (raw != null && !(raw is string)) throw new InvalidOperationException("Unexpected graphics preference type");
            return raw as string;
        }
    }

    private static void Write(string value) {
        using (var key = Registry.CurrentUser.CreateSubKey(GpuKey)) {
            if (key == null) throw new InvalidOperationException("Graphics preferences unavailable");
            // The false argument keeps deletion from throwing when the value is already missing.
            if (value == null) key.DeleteValue(ValueName, false);
            else key.SetValue(ValueName, value, RegistryValueKind.String);
        }
    }

    private sealed class NativeStore : IGraphicsPreferenceStore {
        private readonly string field, slot;
        internal NativeStore(string field, string slot) { this.field = field; this.slot = slot; }
        // Only this field is edited; other settings in the value are left as they are.
        public string ReadValue() {
            string raw = PrefFieldText.ReadField(Read(), field);
            if (raw != null && raw != "0" && raw != "1") throw new InvalidOperationException("Unknown graphics value");
            return raw;
        }
        public bool WriteValue(string value) {
            if (value != null && value != "0" && value != "1") return false;
            string raw = Read();
            string next = value == null ? PrefFieldText.RemoveField(raw, field)
                                        : PrefFieldText.MergeField(raw, field, value);
            // When removing the field leaves nothing, the value is deleted instead of stored
            // empty; the read-back makes true mean the registry now holds the requested field
            // state.
            Write(string.IsNullOrEmpty(next) ? null : next);
            return ReadValue() == value;
        }
        public string LoadReceipt() {
            string raw = Settings.LoadStr(slot, "");
            // The bare marker absent becomes a receipt with no prior value, and value: followed by
            // Base64 UTF-8 becomes one carrying the decoded text; undecodable and other text is
            // returned unchanged.
            if (raw == "absent")
                return GraphicsPreferenceTransaction.Receipt(null, "1", 'A');
            if (!raw.StartsWith("value:", StringComparison.Ordinal)) return raw;
            // Migrate the older encoding to a receipt.
            try { return GraphicsPreferenceTransaction.Receipt(System.Text.Encoding.UTF8.GetString(
                      Convert.FromBase64String(raw.Substring(6))), "1", 'A'); }
            catch { return raw; }
        }
        public bool SaveReceipt(string value) { return Settings.SaveStrDurable(slot, value); }
    }
}

} // namespace
