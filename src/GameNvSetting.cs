/*
 * Represents one NVIDIA setting's value and where that value came from, with a comma-separated
 * text form used to store and reload it. Parse rebuilds a setting from that text and accepts it
 * only if Text reproduces the input exactly.
 */
using System;
using System.Globalization;
using System.IO;

namespace PaviseApp {
    internal sealed class GameNvSetting {
        internal readonly bool Resolved;
        internal readonly uint Value, Location, CurrentPredefined, PredefinedValid, Predefined;
        /// <summary>
        /// A user override is a resolved value stored in the profile itself (Location 0) that is
        /// not predefined.
        /// </summary>
        internal bool UserOverride { get { return Resolved && Location == 0 && CurrentPredefined == 0; } }
        internal string Text { get { return string.Join(",", new[] { Resolved ? "1":"0", Value.ToString(CultureInfo.InvariantCulture), Location.ToString(CultureInfo.InvariantCulture), CurrentPredefined.ToString(CultureInfo.InvariantCulture), PredefinedValid.ToString(CultureInfo.InvariantCulture), Predefined.ToString(CultureInfo.InvariantCulture) }); } }
        internal GameNvSetting(bool resolved, uint value, uint location, uint currentPredefined, uint predefinedValid, uint predefined) {
            // Location must be 0 to 3, matching the four cases in GameNvProfilePolicy.Source, and
            // both flags must be 0 or 1.
            if (location > 3 || currentPredefined > 1 || predefinedValid > 1) throw new InvalidDataException("Unknown NVIDIA setting provenance");
            Resolved = resolved; Value = value; Location = location; CurrentPredefined = currentPredefined; PredefinedValid = predefinedValid; Predefined = predefined;
        }
        internal static GameNvSetting Parse(string value) {
            string[] p = value.Split(',');
            if (p.Length != 6 || (p[0] != "0" && p[0] != "1")) throw new InvalidDataException("Invalid game NVIDIA original setting");
            GameNvSetting setting = new GameNvSetting(p[0] == "1", uint.Parse(p[1], CultureInfo.InvariantCulture), uint.Parse(p[2], CultureInfo.InvariantCulture), uint.Parse(p[3], CultureInfo.InvariantCulture), uint.Parse(p[4], CultureInfo.InvariantCulture), uint.Parse(p[5], CultureInfo.InvariantCulture));
            // This round trip rejects forms that uint.Parse accepts but Text never produces, such
            // as leading zeros or spaces; for example, "1,01,0,0,0,0" fails because Text gives
            // "1,1,0,0,0,0".
            if (setting.Text != value) throw new InvalidDataException("Noncanonical game NVIDIA original setting");
            return setting;
        }
    }
}
