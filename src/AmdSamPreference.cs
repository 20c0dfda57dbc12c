/*
 * Sets and restores a driver setting read and written through AdlxTweaks, with all changes
 * serialized under one lock. Changes go through a GraphicsPreferenceTransaction over NativeStore,
 * which keeps its receipt under ReceiptKey. Set and Restore first run MigrateLegacy; afterward
 * they durably record under OnKey whether this app turned the setting on, and verify that record
 * by reading it back. Any exception makes either method return false.
 */
using System;

namespace PaviseApp
{
    /// <summary>
    /// Durable ownership for ADLX SAM.
    /// </summary>
    internal static class AmdSamPreference
    {
        internal const string ReceiptKey = "AmdSamPreferenceV2";
        private const string OnKey = "AmdSamByPavise";
        private static readonly object gate = new object();
        private static readonly GraphicsPreferenceTransaction transaction =
            new GraphicsPreferenceTransaction(new AmdSamPreference.NativeStore());

        internal static bool Set(bool on)
        {
            lock (gate)
            {
                try
                {
                    bool supported, was;
                    // Fails unless the setting is reported as supported and any legacy state has
                    // been migrated to a receipt.
                    if (!AdlxTweaks.SamGet(out supported, out was) || !supported || !MigrateLegacy())
                    {
                        return false;
                    }

                    if (!transaction.Set(on ? "1" : "0"))
                    {
                        return false;
                    }

                    // True only when turning on with a receipt present. The read-back uses !onByPavise
                    // as its default, so a missing value fails the check.
                    bool onByPavise = on && Settings.LoadStr(ReceiptKey, "").Length != 0;
                    return Settings.SaveStrDurable(OnKey, onByPavise ? "1" : "0") && Settings.Load(OnKey, !onByPavise) == onByPavise;
                }
                catch
                {
                    return false;
                }
            }
        }

        internal static bool Restore()
        {
            lock (gate)
            {
                try
                {
                    // Steps run in order and short-circuit. The OnKey flag is cleared only after
                    // the transaction restore succeeds, and reading it with a default of true
                    // confirms that "0" was stored.
                    return MigrateLegacy() && transaction.Restore() &&
                        Settings.SaveStrDurable(OnKey, "0") && !Settings.Load(OnKey, true);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// When the older AmdSamTweak.EnabledByPavise flag is set but no receipt exists, writes a
        /// receipt recording "0" as the original value and "1" as the enabled value, so Restore can
        /// turn the setting off, and reads it back to verify. Otherwise it succeeds without
        /// writing.
        /// </summary>
        private static bool MigrateLegacy()
        {
            if (!AmdSamTweak.EnabledByPavise || Settings.LoadStr(ReceiptKey, "").Length != 0)
            {
                return true;
            }

            const string original = "0", enabled = "1";
            string receipt = GraphicsPreferenceTransaction.Receipt(original, enabled, 'A');
            return Settings.SaveStrDurable(ReceiptKey, receipt) && Settings.LoadStr(ReceiptKey, "") == receipt;
        }

        private sealed class NativeStore : IGraphicsPreferenceStore
        {
            public string ReadValue()
            {
                bool supported, value;
                // Throws instead of returning a value when the state can't be read or isn't
                // supported, so an unavailable setting is never reported as "0".
                if (!AdlxTweaks.SamGet(out supported, out value) || !supported)
                {
                    throw new InvalidOperationException("SAM state unavailable");
                }

                return value ? "1" : "0";
            }

            public bool WriteValue(string value)
            {
                // Accepts only "0" or "1"; any other value returns false without touching the
                // driver.
                return (value == "0" || value == "1") &&
                    AdlxTweaks.SamSet(value == "1");
            }

            public string LoadReceipt() { return Settings.LoadStr(ReceiptKey, ""); }
            public bool SaveReceipt(string value) { return Settings.SaveStrDurable(ReceiptKey, value); }
        }
    }
}
