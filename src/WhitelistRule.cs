using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PaviseApp {
    /// <summary>
    /// One whitelist entry. Name rules match the process name, Path rules one EXE image, Family
    /// rules every image under the folder of the chosen EXE, Service rules a Win32 service (its
    /// host is resolved by ServiceCatalog), Preset rules a built-in platform runtime
    /// (PlatformRuntimePolicy). Values are normalized once, in TryCreate.
    /// </summary>
    internal sealed class WhitelistRule {
        internal const string FileName = "Pavise.whitelist.txt";
        private const string VersionPrefix = "@version ";
        private const string TrailerPrefix = "@end ";

        internal WhitelistRuleKind Kind { get; private set; }
        internal string Value { get; private set; }
        /// <summary>Kind and value, case-folded: one key per distinct rule.</summary>
        internal string Key { get { return Kind + "|" + Value.ToUpperInvariant(); } }
        private string familyRoot = "";

        private WhitelistRule(WhitelistRuleKind kind, string value) { Kind = kind; Value = value; }

        /// <summary>
        /// Strips only a trailing ".exe" (any case), so "chrome.x64" stays whole; null gives "".
        /// </summary>
        internal static string NormalizeName(string name) {
            string value = name ?? "";
            return value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? value.Substring(0, value.Length - 4) : value;
        }

        /// <summary>
        /// A full Windows path with backslashes: "C:\dir\a.exe" or "\\server\share\a.exe", with
        /// "." and ".." segments folded and no trailing separator (except a drive root). Relative,
        /// malformed or empty input gives "". Letter case is kept; compare with PathEquals. Where
        /// the host's paths are not Windows paths, a rooted path gives its full path.
        /// </summary>
        internal static string NormalizeImagePath(string path) {
            string value = (path ?? "").Trim().Trim('"');
            if (Path.DirectorySeparatorChar != '\\' && value.IndexOfAny(Path.GetInvalidPathChars()) < 0 && Path.IsPathRooted(value)) return Path.GetFullPath(value);
            value = value.Replace('/', '\\');
            if (value.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) value = @"\\" + value.Substring(8);
            else if (value.StartsWith(@"\\?\", StringComparison.Ordinal) || value.StartsWith(@"\??\", StringComparison.Ordinal)) value = value.Substring(4);
            string prefix;
            if (value.Length >= 3 && char.IsLetter(value[0]) && value[1] == ':' && value[2] == '\\') { prefix = char.ToUpperInvariant(value[0]) + @":\"; value = value.Substring(3); }
            else if (value.StartsWith(@"\\", StringComparison.Ordinal) && value.Length > 2 && value[2] != '\\') { prefix = @"\\"; value = value.Substring(2); }
            else return "";
            if (value.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || value.IndexOfAny(new[] { ':', '*', '?' }) >= 0) return "";
            List<string> parts = new List<string>();
            foreach (string part in value.Split('\\')) {
                string segment = part.TrimEnd(' ', '.');
                if (part.Length == 0 || part == ".") continue;
                if (part == "..") { if (parts.Count == 0) return ""; parts.RemoveAt(parts.Count - 1); continue; }
                if (segment.Length == 0) return "";
                parts.Add(part);
            }
            // A UNC path needs at least server and share.
            if (prefix == @"\\" && parts.Count < 2) return "";
            return prefix + string.Join(@"\", parts.ToArray());
        }

        internal static bool PathEquals(string a, string b) {
            string left = NormalizeImagePath(a), right = NormalizeImagePath(b);
            return left.Length != 0 && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the image's folder cannot stand for one application: a drive or share root,
        /// anything under Windows, the Program Files, ProgramData, Users, profile, AppData and
        /// temp roots themselves. An unreadable image is unsafe too.
        /// </summary>
        internal static bool IsUnsafeFamilyAnchor(string image) {
            string path = NormalizeImagePath(image);
            if (path.Length == 0) return true;
            string folder = ParentOf(path);
            if (folder.Length <= 3 || folder.StartsWith(@"\\", StringComparison.Ordinal) && folder.Split('\\').Length <= 4) return true;
            string windows = NormalizeImagePath(Env("SystemRoot") ?? Env("WINDIR") ?? @"C:\Windows");
            if (windows.Length != 0 && (PathEquals(folder, windows) || FamilyBoundary.UnderRoot(folder, windows))) return true;
            string drive = folder.Substring(0, 3);
            string[] roots = {
                Env("ProgramFiles"), Env("ProgramFiles(x86)"), Env("ProgramW6432"), Env("ProgramData"), Env("PUBLIC"),
                Env("USERPROFILE"), Env("APPDATA"), Env("LOCALAPPDATA"), Env("TEMP"), Env("TMP"),
                drive + "Program Files", drive + "Program Files (x86)", drive + "ProgramData", drive + "Users",
                Combine(Env("USERPROFILE"), "Desktop"), Combine(Env("USERPROFILE"), "Downloads"),
                Combine(Env("USERPROFILE"), @"AppData\LocalLow"), Combine(Env("USERPROFILE"), "AppData"),
                Combine(Env("ProgramFiles"), "Common Files"), Combine(Env("ProgramFiles(x86)"), "Common Files")
            };
            foreach (string root in roots) if (!string.IsNullOrEmpty(root) && PathEquals(folder, root)) return true;
            // A direct child of C:\Users is a profile root.
            string users = drive + "Users";
            return PathEquals(ParentOf(folder), users);
        }

        /// <summary>java.exe or javaw.exe in a runtime's bin folder: one image shared by many apps.</summary>
        internal static bool IsJavaRuntimeHost(string image) {
            string path = NormalizeImagePath(image);
            if (path.Length == 0) return false;
            string name = NormalizeName(FileOf(path));
            if (!name.Equals("java", StringComparison.OrdinalIgnoreCase) && !name.Equals("javaw", StringComparison.OrdinalIgnoreCase)) return false;
            return FileOf(ParentOf(path)).Equals("bin", StringComparison.OrdinalIgnoreCase) && ParentOf(ParentOf(path)).Length > 3;
        }

        /// <summary>
        /// Service values are kept exactly as given (ServiceCatalog keys its result by both the
        /// caller's name and this Value); a name that would need changing is refused instead.
        /// </summary>
        internal static bool TryCreate(WhitelistRuleKind kind, string value, out WhitelistRule rule) {
            rule = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            switch (kind) {
                case WhitelistRuleKind.Name: {
                    string name = NormalizeName(value.Trim());
                    if (name.Length == 0 || name.Length > 260 || name.IndexOfAny(new[] { '\\', '/', ':', '|', '\r', '\n', '\t' }) >= 0) return false;
                    rule = new WhitelistRule(kind, name); return true;
                }
                case WhitelistRuleKind.Path:
                case WhitelistRuleKind.Family: {
                    string image = NormalizeImagePath(value);
                    if (image.Length == 0 || !image.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || image.IndexOf('|') >= 0) return false;
                    if (kind == WhitelistRuleKind.Family && IsUnsafeFamilyAnchor(image)) return false;
                    rule = new WhitelistRule(kind, image);
                    if (kind == WhitelistRuleKind.Family) rule.familyRoot = ParentOf(image);
                    return true;
                }
                case WhitelistRuleKind.Service:
                    if (value != value.Trim() || value.Length > 256 || value.IndexOfAny(new[] { '\\', '/', '|', '\r', '\n', '\t' }) >= 0) return false;
                    rule = new WhitelistRule(kind, value); return true;
                case WhitelistRuleKind.Preset: {
                    string id = value.Trim().ToLowerInvariant();
                    if (!PlatformRuntimePolicy.IsPlatform(id)) return false;
                    rule = new WhitelistRule(kind, id); return true;
                }
            }
            return false;
        }

        /// <summary>
        /// normalizedName is NormalizeName of the process name; path is its image path. Service
        /// rules never match a process here: their host pid is protected through ServiceCatalog.
        /// </summary>
        internal bool MatchesNormalized(string normalizedName, string path) {
            switch (Kind) {
                case WhitelistRuleKind.Name: return string.Equals(normalizedName ?? "", Value, StringComparison.OrdinalIgnoreCase);
                case WhitelistRuleKind.Path: return PathEquals(path, Value);
                case WhitelistRuleKind.Family: return familyRoot.Length != 0 && FamilyBoundary.UnderRoot(path, familyRoot);
                case WhitelistRuleKind.Preset: return Value == PlatformRuntimePolicy.RuntimePlatform(normalizedName);
                default: return false;
            }
        }

        /// <summary>The built-in rules "restore presets" returns to: one per platform runtime.</summary>
        internal static List<WhitelistRule> Presets() {
            List<WhitelistRule> list = new List<WhitelistRule>();
            foreach (string id in PlatformRuntimePolicy.Platforms) list.Add(new WhitelistRule(WhitelistRuleKind.Preset, id));
            return list;
        }

        /// <summary>
        /// Reads the whitelist file. V3: "#" comment lines, the header "@version 3", one
        /// "kind:value" rule per line, and the trailer "@end &lt;sha256&gt;" over the header and rule
        /// lines (comments are left out, so their language does not matter). V2: header
        /// "@version 2" and rules, no trailer. Legacy: one process name per line. A missing file
        /// gives the presets. A damaged file throws InvalidDataException with the reason.
        /// </summary>
        internal static List<WhitelistRule> Load(string file) {
            if (!File.Exists(file)) return Presets();
            List<string> lines = new List<string>();
            foreach (string raw in File.ReadAllLines(file, Encoding.UTF8)) {
                string line = raw.Trim();
                if (line.Length != 0 && !line.StartsWith("#", StringComparison.Ordinal)) lines.Add(line);
            }
            int version = 1;
            if (lines.Count != 0 && lines[0].StartsWith(VersionPrefix, StringComparison.Ordinal)) {
                if (!int.TryParse(lines[0].Substring(VersionPrefix.Length), out version) || version < 2 || version > 3) throw Damaged("t.gamemode.15");
            } else if (lines.Count == 0) throw Damaged("t.gamemode.21");
            for (int i = 1; i < lines.Count; i++) if (lines[i].StartsWith(VersionPrefix, StringComparison.Ordinal)) throw Damaged("t.gamemode.11");
            int trailer = lines.FindIndex(l => l.StartsWith(TrailerPrefix, StringComparison.Ordinal));
            if (version == 3) {
                if (trailer < 0) throw Damaged("t.gamemode.19");
                if (trailer != lines.Count - 1) throw Damaged(lines.FindIndex(trailer + 1, l => l.StartsWith(TrailerPrefix, StringComparison.Ordinal)) > 0 ? "t.gamemode.12" : "t.gamemode.13");
                if (!string.Equals(lines[trailer].Substring(TrailerPrefix.Length).Trim(), Digest(lines.GetRange(0, trailer)), StringComparison.OrdinalIgnoreCase)) throw Damaged("t.gamemode.18");
                lines.RemoveAt(trailer);
            } else if (trailer >= 0) throw Damaged("t.gamemode.12");
            List<WhitelistRule> rules = new List<WhitelistRule>();
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            for (int i = version == 1 ? 0 : 1; i < lines.Count; i++) {
                WhitelistRule rule;
                if (version == 1) {
                    if (!TryCreate(WhitelistRuleKind.Name, lines[i], out rule)) throw Damaged("t.gamemode.16");
                } else {
                    int colon = lines[i].IndexOf(':');
                    WhitelistRuleKind kind;
                    if (colon <= 0 || !Enum.TryParse(lines[i].Substring(0, colon), true, out kind) || !Enum.IsDefined(typeof(WhitelistRuleKind), kind)
                        || !TryCreate(kind, lines[i].Substring(colon + 1), out rule)) throw Damaged("t.gamemode.14");
                }
                if (!keys.Add(rule.Key)) throw Damaged("t.gamemode.17");
                rules.Add(rule);
            }
            return rules;
        }

        /// <summary>Writes V3 through a temp file that replaces the old file; false when that fails.</summary>
        internal static bool Save(string file, IEnumerable<WhitelistRule> rules) {
            List<string> lines = new List<string> { VersionPrefix + "3" };
            foreach (WhitelistRule rule in rules) if (rule != null) lines.Add(rule.Kind.ToString().ToLowerInvariant() + ":" + rule.Value);
            StringBuilder text = new StringBuilder();
            foreach (string key in new[] { "t.gamemode.26", "t.gamemode.27", "t.gamemode.28", "t.gamemode.29" }) text.Append("# ").Append(Lang.T(key).TrimStart('#', ' ')).Append("\r\n");
            foreach (string line in lines) text.Append(line).Append("\r\n");
            text.Append(TrailerPrefix).Append(Digest(lines)).Append("\r\n");
            string temp = file + ".tmp";
            try {
                File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
                return true;
            } catch (Exception ex) {
                Logger.Warn(Lang.T("t.gamemode.10") + ": " + ex.Message);
                try { File.Delete(temp); } catch (Exception) { }
                return false;
            }
        }

        private static InvalidDataException Damaged(string key) { return new InvalidDataException(Lang.T(key)); }
        private static string Digest(List<string> lines) {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", lines.ToArray())))).Replace("-", "");
        }
        private static string Env(string name) { string v = Environment.GetEnvironmentVariable(name); return string.IsNullOrEmpty(v) ? null : v; }
        private static string Combine(string root, string child) { return string.IsNullOrEmpty(root) ? null : root.TrimEnd('\\', '/') + @"\" + child; }
        private static string ParentOf(string normalized) {
            int slash = normalized.LastIndexOfAny(new[] { '/', '\\' });
            if (slash < 0) return "";
            return slash == 2 && normalized[1] == ':' ? normalized.Substring(0, 3) : normalized.Substring(0, slash);
        }
        private static string FileOf(string normalized) { return normalized.Substring(normalized.LastIndexOfAny(new[] { '/', '\\' }) + 1); }
    }
}
