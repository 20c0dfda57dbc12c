/*
 * Decides which Windows background processes may be targeted, and which are shielded by whitelist
 * rules, and draws the search field of the whitelist page. Select makes three ordered passes over
 * a process snapshot: service hosts first, then indexer workers and widget hosts, then WebView2
 * processes. Each pass reads the targets found by the one before it, so the order cannot change.
 * Every candidate must also pass an image-path check against the Windows or Program Files folders.
 * SelectMask separately chooses one or two physical cores from affinity bitmasks, preferring
 * efficient cores.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Management;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace PaviseApp
{
    // Search affordance owned by the whitelist page: a rounded field with a magnifier glyph.
    internal sealed class WhitelistSearchSurface : RoundPanel
    {
        /// <summary>
        /// Paints a magnifier glyph on top of the rounded panel: a circle of scaled diameter 12 at
        /// (14, 11) and a short handle. The handle starts just inside the circle's lower-right
        /// bounding corner and runs diagonally outward by 5 scaled units.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The pen width never drops below 1.2 pixels, so the glyph stays visible at small
            // scale factors.
            using (Pen p = new Pen(Theme.Dim, Math.Max(1.2f, Theme.S(1))))
            {
                int x = Theme.S(14), y = Theme.S(11), d = Theme.S(12);
                e.Graphics.DrawEllipse(p, x, y, d, d);
                e.Graphics.DrawLine(p, x + d - Theme.S(1), y + d - Theme.S(1),
                    x + d + Theme.S(5), y + d + Theme.S(5));
            }
        }
    }

    /// <summary>
    /// One selected process together with its verified image path and the category label that
    /// Select assigned to it.
    /// </summary>
    internal sealed class WindowsBackgroundTarget
    {
        internal ProcEntry Process;
        internal string Path;
        internal string Category;
        // PID reuse is not identity; the creation time is carried along with the PID.
        internal string Identity { get { return Process.Pid + "/" + Process.Creation; } }
    }

    internal static class WindowsBackgroundPolicy
    {
        /// <summary>
        /// Case-insensitive set of service names. A shared svchost qualifies as a diagnostics host
        /// only if every service mapped to its PID is in this set.
        /// </summary>
        private static readonly HashSet<string> DiagnosticServices = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase) { "DiagTrack", "DPS", "WdiServiceHost", "WdiSystemHost", "diagsvc" };

        // Cheap screen for indexer, diagnostics in shared service-hosts,
        // and WebView hosting integrated widgets.
        internal static bool PotentialName(string name)
        {
            // The normalized name is lowercased, so each comparison below against a lowercase
            // literal ignores case.
            string v = WhitelistRule.NormalizeName(name).ToLowerInvariant();
            return v == "svchost" || v == "searchindexer" || v == "searchprotocolhost" ||
                v == "searchfilterhost" || v == "widgets" || v == "widgetservice" ||
                v == "msedgewebview2";
        }

        /// <summary>
        /// True only when the path equals &lt;windows&gt;\System32\&lt;image&gt;.exe or
        /// &lt;windows&gt;\SysWOW64\&lt;image&gt;.exe, compared through PathEquals.
        /// </summary>
        private static bool WindowsImage(string path, string windows, string image)
        {
            return WhitelistRule.PathEquals(path, Path.Combine(windows, "System32", image + ".exe")) ||
                WhitelistRule.PathEquals(path, Path.Combine(windows, "SysWOW64", image + ".exe"));
        }

        internal static bool DelegatedImage(string name, string path, string windows, string programFiles)
        {
            // The three search names are checked against the Windows folders. Every other name
            // goes to WidgetImage, which rejects anything that is not a widget name, so svchost or
            // msedgewebview2 return false here.
            string n = WhitelistRule.NormalizeName(name).ToLowerInvariant();
            if (n == "searchindexer" || n == "searchprotocolhost" || n == "searchfilterhost")
                return WindowsImage(path, windows, n);
            return WidgetImage(n, path, programFiles);
        }

        // True when a non-service rule, other than a skipped preset, matches
        // the process name and image path.
        internal static bool ExplicitlyProtected(ProcEntry process, string path,
            IEnumerable<WhitelistRule> rules, Func<string, bool> preset)
        {
            foreach (WhitelistRule rule in rules)
            {
                // Service rules are skipped, and so are presets for which the callback returns
                // true.
                if (rule == null || rule.Kind == WhitelistRuleKind.Service) continue;
                if (rule.Kind == WhitelistRuleKind.Preset && preset(rule.Value)) continue;
                if (rule.MatchesNormalized(WhitelistRule.NormalizeName(process.Name), path))
                    return true;
            }
            return false;
        }

        // Adds the already evaluated process families of every non-service
        // rule, other than a skipped preset, to the protected set.
        internal static void AddExplicitFamilies(HashSet<int> protectedPids,
            IEnumerable<WhitelistRule> rules, IDictionary<string, HashSet<int>> evaluated,
            Func<string, bool> preset)
        {
            foreach (WhitelistRule rule in rules)
            {
                if (rule == null || rule.Kind == WhitelistRuleKind.Service) continue;
                if (rule.Kind == WhitelistRuleKind.Preset && preset(rule.Value)) continue;
                HashSet<int> protectedFamily;
                // Families are looked up by the rule key, so a rule that was not evaluated
                // beforehand adds nothing.
                if (evaluated.TryGetValue(rule.Key, out protectedFamily))
                    protectedPids.UnionWith(protectedFamily);
            }
        }

        // Accepts only the widget images inside the known packages under
        // %ProgramFiles%\WindowsApps.
        internal static bool WidgetImage(string name, string path, string programFiles)
        {
            string n = WhitelistRule.NormalizeName(name).ToLowerInvariant();
            if (String.IsNullOrEmpty(programFiles)) return false;
            if (n != "widgets" && n != "widgetservice") return false;
            // The trailing separator keeps parallel roots such as
            // C:\Program Files_WindowsApps from matching.
            string root = WhitelistRule.NormalizeImagePath(
                Path.Combine(programFiles, "WindowsApps")) + @"\";
            // Example: with the root C:\Program Files\WindowsApps\, the path
            // <root>\<pkg>\Dashboard\Widgets.exe leaves rest = "<pkg>\Dashboard\Widgets.exe". That
            // splits into pkg and rel = "Dashboard\Widgets.exe".
            string p = WhitelistRule.NormalizeImagePath(path);
            if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
            string rest = p.Substring(root.Length);
            int slash = rest.IndexOf('\\');
            // A slash at -1 means no package folder, and a slash at 0 means an empty one; both are
            // rejected.
            if (slash <= 0) return false;
            string pkg = rest.Substring(0, slash);
            string rel = rest.Substring(slash + 1);
            // The file name must match the requested process name, so Widgets.exe cannot pass as
            // widgetservice.
            if (!Path.GetFileNameWithoutExtension(rel).Equals(n, StringComparison.OrdinalIgnoreCase))
                return false;
            // Each package must carry both the expected family prefix and its fixed publisher
            // suffix. Only the listed relative paths inside that package are accepted.
            bool web = pkg.StartsWith("MicrosoftWindows.Client.WebExperience_", StringComparison.OrdinalIgnoreCase)
                && pkg.EndsWith("_cw5n1h2txyewy", StringComparison.OrdinalIgnoreCase);
            bool platform = pkg.StartsWith("Microsoft.WidgetsPlatformRuntime_", StringComparison.OrdinalIgnoreCase)
                && pkg.EndsWith("_8wekyb3d8bbwe", StringComparison.OrdinalIgnoreCase);
            return (web && (rel.Equals(@"Dashboard\Widgets.exe", StringComparison.OrdinalIgnoreCase)
                    || rel.Equals(@"Dashboard\WidgetService.exe", StringComparison.OrdinalIgnoreCase))) ||
                (platform && rel.Equals(@"WidgetService\WidgetService.exe", StringComparison.OrdinalIgnoreCase));
        }

        // Accepts msedgewebview2.exe directly below a versioned runtime folder
        // in either Program Files root.
        private static bool WebViewImage(string path, string programFiles, string programFilesX86)
        {
            string p = WhitelistRule.NormalizeImagePath(path);
            foreach (string root in new[] { programFiles, programFilesX86 })
            {
                if (String.IsNullOrEmpty(root)) continue;
                string app = WhitelistRule.NormalizeImagePath(
                    Path.Combine(root, @"Microsoft\EdgeWebView\Application")) + @"\";
                if (!p.StartsWith(app, StringComparison.OrdinalIgnoreCase)) continue;
                string rest = p.Substring(app.Length);
                int slash = rest.IndexOf('\\');
                Version parsed;
                if (slash <= 0) continue;
                // The immediate directory must parse as a runtime version.
                if (Version.TryParse(rest.Substring(0, slash), out parsed)
                    && rest.Substring(slash + 1).Equals("msedgewebview2.exe", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // Collects service hosts (search indexer, diagnostics), the indexer's
        // direct workers, widget hosts and WebView2 processes nested below a
        // widget host, each with a verified image path.
        internal static Dictionary<int, WindowsBackgroundTarget> Select(ProcessSnapshot snapshot,
            IList<KeyValuePair<string, int>> services, int session, string windows,
            string programFiles, string programFilesX86, Func<ProcEntry, string> readPath,
            HashSet<int> protectedPids)
        {
            Dictionary<int, WindowsBackgroundTarget> result = new Dictionary<int, WindowsBackgroundTarget>();
            // Missing inputs yield an empty dictionary, never null.
            if (snapshot == null || String.IsNullOrEmpty(windows) || readPath == null) return result;
            // Aggregates the reported services per owning PID, giving a count, the last name seen,
            // and whether all of them are diagnostic.
            Dictionary<int, ServiceHost> hosts = new Dictionary<int, ServiceHost>();
            ServiceHost h;
            if (services != null)
            {
                foreach (KeyValuePair<string, int> service in services)
                {
                    if (service.Value <= 4) continue; // System/Idle pseudo-owners.
                    // A new host starts with AllDiagnostic set to true, so the running AND below
                    // ends true only if every service is diagnostic.
                    if (!hosts.TryGetValue(service.Value, out h)) h.AllDiagnostic = true;
                    h.Count++;
                    // SingleName holds the last name seen; it is only consulted when Count is 1.
                    h.SingleName = service.Key;
                    h.AllDiagnostic = h.AllDiagnostic && DiagnosticServices.Contains(service.Key);
                    // ServiceHost is a struct, so the changed copy has to be written back.
                    hosts[service.Value] = h;
                }
            }
            foreach (KeyValuePair<int, ServiceHost> hostRow in hosts)
            {
                ProcEntry host = snapshot.Find(hostRow.Key);
                // Service hosts are accepted only in session 0.
                if (!Admissible(host, protectedPids) || host.Session != 0) continue;
                bool single = hostRow.Value.Count == 1 && hostRow.Value.SingleName.Equals("WSearch", StringComparison.OrdinalIgnoreCase);
                bool diagnostics = hostRow.Value.Count > 0 && hostRow.Value.AllDiagnostic;
                string n = WhitelistRule.NormalizeName(host.Name).ToLowerInvariant();
                // The host's image name must match its service role.
                if (single ? n != "searchindexer" : (!diagnostics || n != "svchost")) continue;
                // The path is read only after the cheap name checks pass.
                string p = readPath(host);
                bool ok = single ? WindowsImage(p, windows, "SearchIndexer") : WindowsImage(p, windows, "svchost");
                if (ok) result[host.Pid] = new WindowsBackgroundTarget { Process = host, Path = p, Category = single ? "搜索索引" : "诊断服务" };
            }

            // Second pass. Workers need the indexer entries added by the first pass, since they
            // look up their parent in result.
            foreach (ProcEntry process in snapshot.Entries)
            {
                if (!Admissible(process, protectedPids)) continue;
                string n = WhitelistRule.NormalizeName(process.Name).ToLowerInvariant();
                if (n == "searchprotocolhost" || n == "searchfilterhost")
                {
                    // Workers may run in session 0 or in the given user session.
                    if (process.Session != 0 && process.Session != session) continue;
                    WindowsBackgroundTarget owner;
                    // Only a direct, older search-indexer parent qualifies.
                    if (!result.TryGetValue(process.ParentPid, out owner) || owner.Category != "搜索索引" ||
                        owner.Process.Creation >= process.Creation) continue;
                    string p = readPath(process);
                    if (WindowsImage(p, windows, n)) result[process.Pid] = new WindowsBackgroundTarget { Process = process, Path = p, Category = "索引工作进程" };
                }
                else if (process.Session == session)
                {
                    if (n == "widgets" || n == "widgetservice")
                    {
                        string p = readPath(process);
                        if (WidgetImage(n, p, programFiles))
                            result[process.Pid] = new WindowsBackgroundTarget { Process = process, Path = p, Category = "小组件" };
                    }
                }
            }
            // Third pass. It depends on the widget entries from the second pass.
            foreach (ProcEntry webview in snapshot.Entries)
            {
                if (!Admissible(webview, protectedPids) || webview.Session != session) continue;
                if (!WhitelistRule.NormalizeName(webview.Name).Equals("msedgewebview2", StringComparison.OrdinalIgnoreCase)) continue;
                // The seen set ends the walk if the parent chain loops back on itself.
                ProcEntry p = webview; HashSet<int> seen = new HashSet<int>();
                bool inside = false;
                // Climbs at most 24 ancestors. The loop succeeds once an ancestor's parent is a
                // widget target that was created before that ancestor.
                for (int depth = 0; depth < 24 && p != null && seen.Add(p.Pid); depth++)
                {
                    WindowsBackgroundTarget owner;
                    if (result.TryGetValue(p.ParentPid, out owner) && owner.Category == "小组件" && owner.Process.Creation < p.Creation) { inside = true; break; }
                    ProcEntry next = snapshot.Find(p.ParentPid);
                    // The walk stops at a missing parent, a parent in another session, or a parent
                    // without a positive creation time that is older than its child. That last
                    // rule keeps a reused PID from linking unrelated processes.
                    if (next == null || next.Session != session || next.Creation <= 0 || next.Creation >= p.Creation) break;
                    p = next;
                }
                if (inside)
                {
                    string path = readPath(webview);
                    if (WebViewImage(path, programFiles, programFilesX86))
                        result[webview.Pid] = new WindowsBackgroundTarget { Process = webview, Path = path, Category = "小组件 WebView2" };
                }
            }
            return result;
        }

        // PID 0/4 are not modifiable user-session process objects.
        private static bool Admissible(ProcEntry process, HashSet<int> protectedPids)
        {
            // Requires a PID above 4, a positive creation time, and absence from the protected
            // set; a null set protects nothing.
            return process != null && process.Pid > 4 && process.Creation > 0 &&
                (protectedPids == null || !protectedPids.Contains(process.Pid));
        }

        /// <summary>
        /// Returns the OR of up to one (mode 1) or two (any other mode) distinct core masks. Cores
        /// are scanned from the highest index down, and each must lie wholly inside allowed.
        /// </summary>
        internal static ulong SelectMask(ulong[] physicalCores, ulong allowed,
            ulong efficient, int mode)
        {
            ulong mask = 0;
            int wanted = mode == 1 ? 1 : 2;
            HashSet<ulong> chosen = new HashSet<ulong>();
            // Pass 0 takes only cores wholly inside efficient; pass 1 fills any shortfall from the
            // rest. Example: cores {0x3, 0xC, 0x30}, allowed 0x3F, efficient 0x30, mode 2. Pass 0
            // picks 0x30, pass 1 adds 0xC, giving 0x3C.
            for (int pass = 0; pass < 2 && chosen.Count < wanted; pass++)
                for (int i = (physicalCores ?? new ulong[0]).Length - 1; i >= 0 && chosen.Count < wanted; i--)
            {
                ulong selected = physicalCores[i];
                if (selected == 0 || (selected & ~allowed) != 0 ||
                    (pass == 0 && (selected & ~efficient) != 0) || !chosen.Add(selected)) continue;
                mask |= selected;
            }
            return mask;
        }

        /// <summary>
        /// The per-PID tally built in Select. Its default value has Count 0, which TryGetValue
        /// returns for a PID not yet seen.
        /// </summary>
        private struct ServiceHost
        {
            internal int Count;
            internal string SingleName;
            internal bool AllDiagnostic;
        }
    }
}
