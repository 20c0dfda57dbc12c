namespace PaviseApp {
    /// <summary>A ledger kept in one Settings key; writes are durable. Also the per-app GPU preference ledger.</summary>
    internal sealed class OptionalServiceSettingsLedger : IOptionalServiceLedger, IAppGpuPreferenceLedger {
        private readonly string key;
        internal OptionalServiceSettingsLedger(string key) { this.key = key; }
        public bool TryRead(out string raw) {
            // An absent key reads as ""; only an unreadable store fails.
            string value;
            bool ok = Settings.TryLoadStr(key, out value);
            raw = ok ? value ?? "" : null;
            return ok;
        }
        public bool TryWrite(string raw) { return Settings.SaveStrDurable(key, raw ?? ""); }
    }
}
