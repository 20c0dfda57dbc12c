namespace PaviseApp {
    internal static class QuantumDecoder {
        /// <summary>
        /// 00 and 11 in the interval and length fields mean the client default: short and
        /// variable. Separation 0, 1, 2 give 1:1, 2:1, 3:1; the undocumented 3 is kept raw and
        /// treated as the maximum.
        /// </summary>
        internal static QuantumShape Decode(int value) {
            int interval = (value >> 4) & 3, length = (value >> 2) & 3, separation = value & 3;
            QuantumShape shape = new QuantumShape();
            shape.RawPrioSep = separation;
            shape.ShortInterval = interval != 1;
            shape.VariableLength = length != 2;
            shape.Ratio = shape.VariableLength ? (separation >= 2 ? 3 : separation + 1) : 1;
            return shape;
        }
    }
}
