using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace PaviseApp {
    /// <summary>
    /// Start-up inventory of antivirus products from Windows Security Center
    /// (root\SecurityCenter2 AntiVirusProduct). productState bits 12-15: 1 on, 0 off;
    /// anything else (snoozed, expired) stays unknown.
    /// </summary>
    internal static class SecurityStartupProbe {
        internal static SecurityProductSnapshot ReadOnce() {
            List<SecurityProductInfo> products = new List<SecurityProductInfo>();
            List<string> roots = new List<string>();
            bool unknown = false;
            List<string> failures = new List<string>();
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection found = null;
            try {
                searcher = new ManagementObjectSearcher(@"root\SecurityCenter2",
                    "SELECT displayName, productState, pathToSignedProductExe, pathToSignedReportingExe FROM AntiVirusProduct");
                searcher.Options.Timeout = TimeSpan.FromSeconds(10);
                found = searcher.Get();
                foreach (ManagementObject o in found) using (o) {
                try {
                    string name = Convert.ToString(o["displayName"]) ?? "";
                    string product = Convert.ToString(o["pathToSignedProductExe"]) ?? "";
                    string reporting = Convert.ToString(o["pathToSignedReportingExe"]) ?? "";
                    int bits = (int)((Convert.ToUInt32(o["productState"]) >> 12) & 0xF);
                    SecurityProductState state = bits == 1 ? SecurityProductState.Active : bits == 0 ? SecurityProductState.Inactive : SecurityProductState.Unknown;
                    if (state == SecurityProductState.Unknown) unknown = true;
                    // Microsoft Defender registers a "windowsdefender://" path rather than a file.
                    bool thirdParty = !product.StartsWith("windowsdefender:", StringComparison.OrdinalIgnoreCase);
                    bool runtimeKnown = false, running = false;
                    string image = Environment.ExpandEnvironmentVariables(reporting.Trim().Trim('"'));
                    if (thirdParty && image.Length > 0) {
                        try {
                            Process[] live = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(image));
                            running = live.Length > 0;
                            foreach (Process p in live) p.Dispose();
                            runtimeKnown = true;
                        } catch { }
                    }
                    if (thirdParty)
                        foreach (string path in new[] { product, reporting }) {
                            string root = SecurityProductCatalog.ProtectedRoot(path);
                            if (root != null && !roots.Exists(delegate(string r) { return string.Equals(r, root, StringComparison.OrdinalIgnoreCase); })) roots.Add(root);
                        }
                    products.Add(new SecurityProductInfo(name, VendorKey(name), state, thirdParty, runtimeKnown, running));
                } catch (Exception ex) { unknown = true; failures.Add(ex.GetType().Name); }
                }
            } catch (Exception ex) {
                // No Security Center (server editions, no WMI): nothing can be said about products.
                return SecurityProductSnapshot.Unknown(true, "SecurityCenter2 " + ex.GetType().Name);
            } finally {
                if (found != null) found.Dispose();
                if (searcher != null) searcher.Dispose();
            }
            return new SecurityProductSnapshot(true, unknown, products.ToArray(), roots.ToArray(), string.Join("; ", failures.ToArray()));
        }

        // Lower-case letters and digits of the first word of the product name.
        static string VendorKey(string name) {
            string first = (name ?? "").Trim().Split(' ')[0];
            System.Text.StringBuilder key = new System.Text.StringBuilder();
            foreach (char c in first.ToLowerInvariant()) if (char.IsLetterOrDigit(c)) key.Append(c);
            return key.ToString();
        }
    }
}
