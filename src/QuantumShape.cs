namespace PaviseApp {
    /// <summary>
    /// The three documented fields of Win32PrioritySeparation (bits 5-4 interval, 3-2 length,
    /// 1-0 foreground separation). Fixed-length quanta get no foreground boost, so Ratio is 1.
    /// </summary>
    internal sealed class QuantumShape {
        internal int RawPrioSep;
        internal bool ShortInterval, VariableLength;
        internal int Ratio = 1;
        internal string Describe() {
            return Lang.T(ShortInterval ? "quantum.short" : "quantum.long") + " · "
                + Lang.T(VariableLength ? "quantum.variable" : "quantum.fixed") + " · " + Ratio + ":1";
        }
    }
}
