using System;
using System.Collections.Generic;

namespace PaviseApp
{
    /// <summary>
    /// Edits one field of the DirectX UserGpuPreferences text "Name=Value;Name2=Value2;". Other
    /// fields keep their text and order. A null raw text reads as empty.
    /// </summary>
    internal static class PrefFieldText
    {
        static List<string> Parts(string raw)
        {
            var parts = new List<string>();
            foreach (string part in (raw ?? "").Split(';')) if (part.Length != 0) parts.Add(part);
            return parts;
        }
        static bool Is(string part, string field)
        {
            int eq = part.IndexOf('=');
            return eq >= 0 && string.Equals(part.Substring(0, eq).Trim(), field, StringComparison.OrdinalIgnoreCase);
        }
        static string Join(List<string> parts) { return parts.Count == 0 ? "" : string.Join(";", parts) + ";"; }

        /// <summary>The field's value, or null when the field is absent.</summary>
        internal static string ReadField(string raw, string field)
        {
            foreach (string part in Parts(raw))
                if (Is(part, field)) return part.Substring(part.IndexOf('=') + 1).Trim();
            return null;
        }
        internal static string MergeField(string raw, string field, string value)
        {
            List<string> parts = Parts(raw);
            int at = parts.FindIndex(p => Is(p, field));
            if (at < 0) parts.Add(field + "=" + value); else parts[at] = field + "=" + value;
            return Join(parts);
        }
        internal static string RemoveField(string raw, string field)
        {
            List<string> parts = Parts(raw);
            parts.RemoveAll(p => Is(p, field));
            return Join(parts);
        }
    }
}
