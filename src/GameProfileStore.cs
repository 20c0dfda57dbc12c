using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PaviseApp {
    /// <summary>
    /// The game library on disk: Pavise.games.txt (one "game" block of tab-separated fields per
    /// profile) and the auto-add ignore list Pavise.autoignore.txt (one EXE path per line), both
    /// in the data folder and both replaced through a temp file.
    /// </summary>
    internal static class GameProfileStore {
        internal const string GamesFile = "Pavise.games.txt";
        internal const string IgnoreFile = "Pavise.autoignore.txt";
        private const string Header = "PAVISE-GAMES 1";

        /// <summary>The full Windows form of a path ("" when it is not an absolute path).</summary>
        internal static string NormalizePath(string path) { return WhitelistRule.NormalizeImagePath(path); }

        /// <summary>Profiles saved in dataDir; a missing file is an empty library, unknown lines are skipped.</summary>
        internal static List<GameProfile> Load(string dataDir) {
            List<GameProfile> profiles = new List<GameProfile>();
            string file = Path.Combine(dataDir, GamesFile);
            if (!File.Exists(file)) return profiles;
            string[] lines = File.ReadAllLines(file, Encoding.UTF8);
            if (lines.Length == 0 || lines[0] != Header) throw new InvalidDataException(GamesFile + ": unknown format");
            GameProfile current = null;
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++) {
                string[] f = lines[i].Split('\t');
                for (int j = 0; j < f.Length; j++) f[j] = Unescape(f[j]);
                switch (f[0]) {
                    case "game":
                        current = f.Length > 1 && f[1].Length != 0 && ids.Add(f[1]) ? new GameProfile { Id = f[1] } : null;
                        if (current != null) profiles.Add(current);
                        break;
                    case "name": if (current != null && f.Length > 1) current.Name = f[1]; break;
                    case "root": if (current != null && f.Length > 1) current.Root = f[1]; break;
                    case "exe": if (current != null && f.Length > 1) current.ExecutablePath = f[1]; break;
                    case "learned": if (current != null && f.Length > 1) current.LearnedExecutablePath = f[1]; break;
                    case "source": if (current != null && f.Length > 2) { current.DiscoverySource = f[1]; current.DiscoverySourcePath = f[2]; } break;
                    case "force": if (current != null && f.Length > 1) current.ForceTrigger = f[1] == "1"; break;
                    case "entry": if (current != null && f.Length > 1 && f[1].Length != 0) current.Entries.Add(f[1]); break;
                    case "override":
                        if (current != null && f.Length > 2 && f[1].Length != 0 && !GameProfile.IsRetiredOverrideKey(f[1])) current.Overrides[f[1]] = f[2];
                        break;
                }
            }
            profiles.RemoveAll(p => string.IsNullOrEmpty(p.Name) || string.IsNullOrEmpty(p.Root) && string.IsNullOrEmpty(p.ExecutablePath));
            return profiles;
        }

        internal static bool Save(string dataDir, IEnumerable<GameProfile> profiles) {
            StringBuilder text = new StringBuilder(Header).Append('\n');
            foreach (GameProfile p in profiles) {
                if (p == null || string.IsNullOrEmpty(p.Id)) continue;
                Line(text, "game", p.Id); Line(text, "name", p.Name); Line(text, "root", p.Root);
                Line(text, "exe", p.ExecutablePath); Line(text, "learned", p.LearnedExecutablePath);
                if (!string.IsNullOrEmpty(p.DiscoverySource)) Line(text, "source", p.DiscoverySource, p.DiscoverySourcePath);
                Line(text, "force", p.ForceTrigger ? "1" : "0");
                foreach (string entry in p.Entries) Line(text, "entry", entry);
                foreach (KeyValuePair<string, string> o in p.Overrides) Line(text, "override", o.Key, o.Value);
            }
            return Write(Path.Combine(dataDir, GamesFile), text.ToString());
        }

        internal static List<string> LoadIgnored(string dataDir) {
            List<string> paths = new List<string>();
            string file = Path.Combine(dataDir, IgnoreFile);
            if (!File.Exists(file)) return paths;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8)) {
                string path = NormalizePath(line);
                if (path.Length != 0 && seen.Add(path)) paths.Add(path);
            }
            return paths;
        }

        internal static bool SaveIgnored(string dataDir, IEnumerable<string> paths) {
            StringBuilder text = new StringBuilder();
            foreach (string path in paths) { string p = NormalizePath(path); if (p.Length != 0) text.Append(p).Append('\n'); }
            return Write(Path.Combine(dataDir, IgnoreFile), text.ToString());
        }

        private static void Line(StringBuilder text, string key, params string[] values) {
            text.Append(key);
            foreach (string value in values) text.Append('\t').Append(Escape(value ?? ""));
            text.Append('\n');
        }
        private static string Escape(string value) { return value.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n"); }
        private static string Unescape(string value) {
            if (value.IndexOf('\\') < 0) return value;
            StringBuilder result = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++) {
                char c = value[i];
                if (c != '\\' || i + 1 >= value.Length) { result.Append(c); continue; }
                char next = value[++i];
                result.Append(next == 't' ? '\t' : next == 'r' ? '\r' : next == 'n' ? '\n' : next);
            }
            return result.ToString();
        }

        private static bool Write(string file, string text) {
            string temp = file + ".tmp";
            try {
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
                return true;
            } catch (Exception ex) {
                Logger.Warn(Path.GetFileName(file) + " 保存失败: " + ex.Message);
                try { File.Delete(temp); } catch (Exception) { }
                return false;
            }
        }
    }
}
