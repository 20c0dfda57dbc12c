/*
 * Maps present PCI device instance ids to driver software keys under the display class, and
 * matches instances to matching device ids by vendor and device. TryMapPresent skips non-PCI ids,
 * validates each PCI id through PciModelKey, drops case-insensitive duplicates, reads each driver
 * value through the caller's delegate and parses it with TrySoftwareKey. A malformed id, an
 * unparsable driver value or an exception fails the whole batch instead of dropping one entry.
 */
using System;
using System.Collections.Generic;

namespace PaviseApp
{
    /// <summary>Parsed binding of a device instance id to its driver software key.</summary>
    internal sealed class GpuDriverBinding
    {
        internal readonly string InstanceId;
        internal readonly string SoftwareKey;

        internal GpuDriverBinding(string instanceId, string softwareKey)
        {
            this.InstanceId = instanceId;
            this.SoftwareKey = softwareKey;
        }
    }

    /// <summary>Instance discovery and mapping primitives.</summary>
    internal static class GpuInventoryDiscovery
    {
        internal const string DisplayClass = "{4d36e968-e325-11ce-bfc1-08002be10318}";

        /// <summary>Accepts only the display class key followed by a backslash and exactly four digits.</summary>
        internal static bool TrySoftwareKey(string driver, out string softwareKey)
        {
            softwareKey = null;
            string prefix = DisplayClass + "\\";
            // The exact length check plus the digit loop below means only the class key, a
            // backslash and four digits pass, so a match on the class key followed by "0003"
            // yields "0003".
            if (driver == null || driver.Length != prefix.Length + 4 || !driver.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            for (int i = prefix.Length; i < driver.Length; i++) if (driver[i] < '0' || driver[i] > '9') return false;
            softwareKey = driver.Substring(prefix.Length);
            return true;
        }

        internal static bool TryMapPresent(IEnumerable<string> instances, Func<string, string> readDriver, out GpuDriverBinding[] bindings)
        {
            // On failure callers still get an empty array, never null.
            bindings = new GpuDriverBinding[0];
            if (instances == null || readDriver == null) return false;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var output = new List<GpuDriverBinding>();
            // Exceptions from enumerating instances or from readDriver become a false result.
            try
            {
                foreach (string value in instances)
                {
                    if (String.IsNullOrEmpty(value) || value.Length > 4096) return false;
                    if (!value.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)) continue;
                    // The next backslash must leave a nonempty hardware segment and a nonempty
                    // rest, so "PCI\\X" fails.
                    int bus = value.IndexOf('\\', 4);
                    if (bus <= 4 || bus == value.Length - 1 || PciModelKey(value) == null) return false;
                    // Duplicates are skipped only after validation, so readDriver runs once per
                    // distinct id.
                    if (!seen.Add(value)) continue;
                    string key;
                    if (!TrySoftwareKey(readDriver(value), out key)) return false;
                    output.Add(new GpuDriverBinding(value, key));
                }
            }
            catch { return false; }
            bindings = output.ToArray();
            return true;
        }

        internal static bool MatchesInstance(string instance, string matchingDeviceId)
        {
            // Both values reduce to uppercase "VEN:DEV", so "PCI\\VEN_ab12&DEV_0c3d\\x" matches
            // "pci\\ven_AB12&dev_0C3D".
            string target = PciModelKey(instance), candidate = PciModelKey(matchingDeviceId);
            return target != null && candidate != null && target == candidate;
        }

        private static string PciModelKey(string value)
        {
            if (value == null || !value.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)) return null;
            int bus = value.IndexOf('\\', 4);
            // With no further backslash the whole remainder is the hardware segment.
            string hardware = bus < 0 ? value.Substring(4) : value.Substring(4, bus - 4);
            string vendor = HexPart(hardware, "VEN_"), device = HexPart(hardware, "DEV_");
            return vendor != null && device != null ? vendor + ":" + device : null;
        }

        private static string HexPart(string hardware, string prefix)
        {
            int index = hardware.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            // Only the first occurrence is checked, and it must start the segment or follow '&'.
            if (index < 0 || (index > 0 && hardware[index - 1] != '&')) return null;
            int start = index + prefix.Length;
            // The field must be exactly four characters, ending the segment or followed by '&'.
            if (start + 4 > hardware.Length || (start + 4 < hardware.Length && hardware[start + 4] != '&')) return null;
            for (int i = start; i < start + 4; i++)
            {
                char c = hardware[i];
                // The nested checks reject a character only when it is outside all three ranges.
                if (c < '0' || c > '9') if (c < 'a' || c > 'f') if (c < 'A' || c > 'F') return null;
            }
            return hardware.Substring(start, 4).ToUpperInvariant();
        }
    }
}
