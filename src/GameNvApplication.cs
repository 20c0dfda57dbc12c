using System;
using System.Collections.Generic;
using System.Globalization;

namespace PaviseApp {
    /// <summary>
    /// One application entry of an NVIDIA driver profile, as read from the driver.
    /// </summary>
    internal sealed class GameNvApplication {
        internal readonly string Name, Friendly, Launcher, Folder, Command;
        internal readonly uint Flags, Predefined;
        /// <summary>
        /// Canonical text of every field; it feeds GameNvProfile.ScopeHash, so any change of the
        /// entry changes the scope.
        /// </summary>
        internal readonly string Text;
        internal GameNvApplication(string name, string friendly, string launcher, string folder, uint flags, string command, uint predefined) {
            Name = name ?? ""; Friendly = friendly ?? ""; Launcher = launcher ?? ""; Folder = folder ?? "";
            Flags = flags; Command = command ?? ""; Predefined = predefined;
            Text = System.Text.Encoding.UTF8.GetString(GameNvText.Encode(new Dictionary<string, string> {
                { "name", Name }, { "friendly", Friendly }, { "launcher", Launcher }, { "folder", Folder },
                { "flags", Flags.ToString(CultureInfo.InvariantCulture) }, { "command", Command },
                { "predefined", Predefined.ToString(CultureInfo.InvariantCulture) } }));
        }
        /// <summary>
        /// True for the form Bind writes: the exact path as name, every other string empty and no
        /// flags.
        /// </summary>
        internal bool IsPlainExactPath(string path) {
            return !String.IsNullOrEmpty(path) && String.Equals(Name, path, StringComparison.OrdinalIgnoreCase) &&
                Friendly.Length == 0 && Launcher.Length == 0 && Folder.Length == 0 && Command.Length == 0 && Flags == 0;
        }
    }
}
