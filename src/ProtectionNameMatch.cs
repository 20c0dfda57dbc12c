using System;

namespace PaviseApp {
    // Word matching for the protection-name classifier.
    internal static class ProtectionNameMatch {
        // A whole-word match against one process name: case-insensitive, with
        // boundaries between case runs, digits and punctuation. camelCase turns
        // on lower-to-upper boundaries, for compound names like DfsvcHelper.
        internal static bool Word(string value, string word, bool camelCase) {
            // A null or empty value or word never matches.
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(word)) return false;
            int start = 0;
            while (start <= value.Length - word.Length) {
                int at = value.IndexOf(word, start, StringComparison.OrdinalIgnoreCase);
                if (at < 0) return false;
                int end = at + word.Length;
                if (Boundary(value, at, camelCase) && Boundary(value, end, camelCase)) return true;
                // Step one character past the hit, not past the word. An overlapping later
                // occurrence is then still tested when this one lacks boundaries.
                start = at + 1;
            }
            return false;
        }

        /// <summary>
        /// Both ends of the string and any non-letter neighbour count as boundaries. Between two
        /// letters only camelCase counts: lower-to-upper (c|H in DfsvcHelper), or the last capital
        /// of a run before a lowercase letter (F|Ba in DFBar).
        /// </summary>
        private static bool Boundary(string value, int at, bool camelCase) {
            if (at == 0 || at == value.Length) return true;
            char before = value[at - 1];
            char after = value[at];
            if (!char.IsLetter(before) || !char.IsLetter(after)) return true;
            return camelCase && char.IsUpper(after) &&
                (char.IsLower(before) || at + 1 < value.Length && char.IsLower(value[at + 1]));
        }

        // Accepted names are the product token, optionally followed by one generic
        // role suffix and then an architecture or version: chrome, chromesvc,
        // chrome_service64, chrome.x64. Unrelated names such as chromecast are rejected.
        internal static bool RuntimeVariant(string name, string product) {
            string normalized = WhitelistRule.NormalizeName(name);
            if (!normalized.StartsWith(product, StringComparison.OrdinalIgnoreCase)) return false;
            string tail = normalized.Substring(product.Length).TrimStart('.', '-', '_', ' ');
            if (tail.Length == 0) return true;

            // Only the first matching qualifier is removed. A second qualifier stays in the tail
            // and fails the digit check.
            string[] qualifiers = { "service", "svc", "engine", "daemon" };
            foreach (string qualifier in qualifiers) {
                if (!tail.StartsWith(qualifier, StringComparison.OrdinalIgnoreCase)) continue;
                tail = tail.Substring(qualifier.Length).TrimStart('.', '-', '_', ' ');
                break;
            }
            if (tail.Length == 0) return true;
            if (tail.Equals("x86", StringComparison.OrdinalIgnoreCase) ||
                tail.Equals("x64", StringComparison.OrdinalIgnoreCase)) return true;
            // The rest must be digits and dots, such as 64 or 2.1. chromecast leaves cast and is
            // rejected.
            foreach (char c in tail) if (!(char.IsDigit(c) || c == '.')) return false;
            return true;
        }

        /// <summary>
        /// This is a plain substring test, not a whole-word one: GoogleUpdate and diagnostics both
        /// match.
        /// </summary>
        internal static bool Auxiliary(string name) {
            if (string.IsNullOrEmpty(name)) return false;
            string[] markers = { "update", "upgrade", "install", "setup", "crash",
                "telemetry", "diagnos", "analytics", "webhelper", "reporter" };
            foreach (string marker in markers)
                if (name.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
