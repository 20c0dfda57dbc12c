using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;

namespace PaviseApp {
    /// <summary>
    /// When a wired adapter with a gateway is up but the IPv4 default route leaves through Wi-Fi,
    /// the wired interface metric is set to 5. LinkMetricReceipt holds "1|ifIndex|metric|auto"
    /// of the original, and Restore hands the interface back to the automatic metric.
    /// </summary>
    internal static class LinkMetricTweak {
        const string Receipt = "LinkMetricReceipt";
        const string Scope = @"root\StandardCimv2";
        const uint Metric = 5;

        internal static bool RepairedByPavise { get { return Settings.LoadStr(Receipt, "").Length > 0; } }

        // 0 ok (route on wired), 1 wireless route with one wired exit, 2 no wired exit, 3 ambiguous.
        static int Inspect(out int wiredIndex) {
            wiredIndex = -1;
            List<int> wired = new List<int>(), wireless = new List<int>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                IPInterfaceProperties ip = nic.GetIPProperties();
                bool gateway = false;
                foreach (GatewayIPAddressInformation g in ip.GatewayAddresses)
                    if (g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.Equals(System.Net.IPAddress.Any)) gateway = true;
                if (!gateway) continue;
                IPv4InterfaceProperties v4 = ip.GetIPv4Properties();
                if (v4 == null) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet || nic.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet) wired.Add(v4.Index);
                else if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) wireless.Add(v4.Index);
            }
            if (wired.Count == 0) return 2;
            if (wired.Count > 1) return 3;
            wiredIndex = wired[0];
            int best = -1; long bestMetric = long.MaxValue;
            using (ManagementObjectSearcher routes = new ManagementObjectSearcher(Scope, "SELECT InterfaceIndex, RouteMetric FROM MSFT_NetRoute WHERE DestinationPrefix = '0.0.0.0/0'"))
                foreach (ManagementObject route in routes.Get()) using (route) {
                    int index = Convert.ToInt32(route["InterfaceIndex"], CultureInfo.InvariantCulture);
                    long metric = Convert.ToInt64(route["RouteMetric"], CultureInfo.InvariantCulture) + InterfaceMetric(index);
                    if (metric < bestMetric) { bestMetric = metric; best = index; }
                }
            return wireless.Contains(best) ? 1 : 0;
        }

        static ManagementObject Interface(int index) {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(Scope, "SELECT * FROM MSFT_NetIPInterface WHERE AddressFamily = 2 AND InterfaceIndex = " + index.ToString(CultureInfo.InvariantCulture)))
                foreach (ManagementObject o in s.Get()) return o;
            return null;
        }

        static long InterfaceMetric(int index) {
            using (ManagementObject o = Interface(index)) return o == null ? 0 : Convert.ToInt64(o["InterfaceMetric"], CultureInfo.InvariantCulture);
        }

        internal static bool NeedsRepair() {
            try { int index; return Inspect(out index) == 1; } catch { return false; }
        }

        internal static string Describe() {
            if (RepairedByPavise) return Lang.T("linkmetric.repaired");
            try {
                int index;
                switch (Inspect(out index)) {
                    case 0: return Lang.T("linkmetric.ok");
                    case 1: return Lang.T("linkmetric.wireless");
                    case 2: return Lang.T("linkmetric.nowired");
                    default: return Lang.T("linkmetric.ambiguous");
                }
            } catch { return Lang.T("linkmetric.nowired"); }
        }

        internal static bool Repair() {
            try {
                int index;
                int state = Inspect(out index);
                if (state == 0) return true;
                if (state != 1 || RepairedByPavise) return false;
                using (ManagementObject o = Interface(index)) {
                    if (o == null) { Logger.Warn(Lang.T("log.linkmetric.1")); return false; }
                    string record = "1|" + index.ToString(CultureInfo.InvariantCulture) + "|" + Convert.ToString(o["InterfaceMetric"], CultureInfo.InvariantCulture)
                        + "|" + Convert.ToString(o["AutomaticMetric"], CultureInfo.InvariantCulture);
                    if (!Settings.SaveStrDurable(Receipt, record)) { Logger.Warn(Lang.T("log.linkmetric.1")); return false; }
                    // Setting a manual metric turns the automatic metric off for this interface.
                    o["InterfaceMetric"] = Metric;
                    o.Put();
                }
                if (InterfaceMetric(index) != Metric) { Logger.Warn(Lang.T("log.linkmetric.1")); return false; }
                Logger.Log(Lang.T("log.linkmetric.2"));
                return true;
            } catch { Logger.Warn(Lang.T("log.linkmetric.1")); return false; }
        }

        internal static bool Restore() {
            string record = Settings.LoadStr(Receipt, "");
            if (record.Length == 0) return true;
            try {
                string[] p = record.Split('|');
                int index;
                if (p.Length != 4 || p[0] != "1" || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out index)) throw new FormatException();
                using (ManagementObject o = Interface(index)) {
                    // A vanished interface has nothing left to restore.
                    if (o != null) {
                        // AutomaticMetric is 1 (Enabled) in MSFT_NetIPInterface.
                        o["AutomaticMetric"] = 1u;
                        o.Put();
                    }
                }
                if (!Settings.SaveStr(Receipt, "")) throw new InvalidOperationException();
                Logger.Log(Lang.T("log.linkmetric.4"));
                return true;
            } catch { Logger.Warn(Lang.T("log.linkmetric.3")); return false; }
        }
    }
}
