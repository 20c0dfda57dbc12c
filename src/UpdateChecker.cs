using System;

namespace PaviseApp
{
    internal static class UpdateChecker
    {
        /// <summary>
        /// True only when both texts are versions (an optional leading "v" allowed) and latest is
        /// higher. Null, empty or malformed text gives false.
        /// </summary>
        internal static bool IsNewer(string latest, string current)
        {
            Version a, b;
            return TryParse(latest, out a) && TryParse(current, out b) && a.CompareTo(b) > 0;
        }

        private static bool TryParse(string text, out Version version)
        {
            version = null;
            if (String.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            if (text.StartsWith("v", StringComparison.OrdinalIgnoreCase)) text = text.Substring(1);
            return Version.TryParse(text, out version);
        }
    }
}
