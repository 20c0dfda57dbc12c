/*
 * Identifies streaming-tool and selected updater processes, batches suppression success log lines,
 * and picks CPU affinity masks for suppressed processes. StreamingToolCatalog matches a process by
 * both its name and its executable path. StrongBackgroundPolicy narrows six updater names to
 * images whose version metadata names the expected publisher, caches each verdict, and Admit
 * combines that with the preset and process facts. SuccessLogBatch gathers records per thread into
 * groups and writes them through Logger in size-limited lines. SuppressionAffinityPolicy uses 0 to
 * mean "no squeeze" and otherwise returns a mask inside the process's existing affinity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace PaviseApp
{
    internal static class StreamingToolCatalog
    {
        /// <summary>
        /// Entries carry no ".exe" because IsStreamingToolProcess compares them with the image file
        /// name minus its extension; lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> ProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "obs32", "obs64", "obs-browser-page", "obs-ffmpeg-mux",
            "livehime", "直播伴侣", "直播伴侣 Launcher", "kwaiLive",
            "DYTool", "DYToolEx", "dyClientLancher", "DYffmpeg-mux",
            "HuyaPresenter", "Streamlabs Desktop", "Streamlabs OBS",
            "XSplit.Core", "PRISMLiveStudio", "TikTok LIVE Studio",
            "MeldStudio", "vMix64", "Wirecast"
        };
        private static readonly string[] Products = new string[] {
            "OBS Studio", "哔哩哔哩直播姬", "抖音直播伴侣", "快手直播伴侣",
            "斗鱼直播伴侣", "虎牙开播端", "Streamlabs Desktop",
            "XSplit Broadcaster", "PRISM Live Studio", "TikTok LIVE Studio",
            "Meld Studio", "vMix", "Wirecast"
        };

        /// <summary>
        /// True only when the normalized name is listed and the image path is an absolute
        /// drive-letter path to an .exe whose base file name equals that name, so a listed name
        /// running from a differently named file, a UNC path or a relative path is rejected.
        /// </summary>
        internal static bool IsStreamingToolProcess(string name, string imagePath)
        {
            string normalized = WhitelistRule.NormalizeName(name);
            if (!ProcessNames.Contains(normalized)) return false;

            string path = WhitelistRule.NormalizeImagePath(imagePath);
            // Requires at least "X:\" plus one character; "\\server\share" fails because its
            // second character is not ':'.
            if (path.Length < 4 || !char.IsLetter(path[0]) || path[1] != ':' || path[2] != '\\') return false;
            // Path helpers can throw on invalid path characters; any exception counts as no match.
            try {
                return string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(normalized, Path.GetFileNameWithoutExtension(path), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies into a new sorted array so callers cannot change the set itself.
        /// </summary>
        internal static string[] ProcessNamesForDisplay()
        {
            string[] result = new string[ProcessNames.Count];
            ProcessNames.CopyTo(result);
            Array.Sort(result, StringComparer.OrdinalIgnoreCase);
            return result;
        }

        internal static string[] ProductsForDisplay()
        {
            return (string[])Products.Clone();
        }
    }

    internal static class StrongBackgroundPolicy
    {
        private static readonly object gate = new object();
        private static readonly Dictionary<string, bool> identities = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Names are lowercased after normalizing, so only these six updaters can ever be
        /// candidates.
        /// </summary>
        internal static bool CandidateName(string name)
        {
            switch (WhitelistRule.NormalizeName(name).ToLowerInvariant()) {
                case "googleupdate":
                case "googleupdater":
                case "microsoftedgeupdate":
                case "onedrivestandaloneupdater":
                case "adobearm":
                case "jusched":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The running name must also match the version resource's OriginalFilename after the same
        /// normalization; company is compared exactly after trimming, while product is only a
        /// case-insensitive substring check, and null values become empty and fail.
        /// </summary>
        internal static bool MetadataMatches(string name, string original, string company, string product)
        {
            name = WhitelistRule.NormalizeName(name);
            if (!CandidateName(name) || !string.Equals(name, WhitelistRule.NormalizeName(original), StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            company = (company ?? "").Trim();
            product = product ?? "";
            switch (name.ToLowerInvariant()) {
                case "googleupdate":
                case "googleupdater":
                    return (company == "Google LLC" || company == "Google Inc.")
                        && product.IndexOf("Google", StringComparison.OrdinalIgnoreCase) >= 0;
                case "microsoftedgeupdate":
                    return company == "Microsoft Corporation" && product.IndexOf("Microsoft Edge", StringComparison.OrdinalIgnoreCase) >= 0;
                case "onedrivestandaloneupdater":
                    return company == "Microsoft Corporation" && product.IndexOf("OneDrive", StringComparison.OrdinalIgnoreCase) >= 0;
                case "adobearm":
                    return (company == "Adobe Inc." || company == "Adobe Systems Incorporated")
                        && product.IndexOf("Adobe", StringComparison.OrdinalIgnoreCase) >= 0;
                case "jusched":
                    return company == "Oracle Corporation" && product.IndexOf("Java", StringComparison.OrdinalIgnoreCase) >= 0;
                default:
                    return false;
            }
        }

        internal static bool ApprovedImage(string path)
        {
            path = WhitelistRule.NormalizeImagePath(path);
            if (path.Length == 0 || !CandidateName(Path.GetFileNameWithoutExtension(path))) return false;
            try {
                FileInfo file = new FileInfo(path);
                // The key ties a verdict to path, size and last write time, so a replaced or
                // rewritten file gets a new key and is checked again.
                string key = path + "|" + file.Length + "|" + file.LastWriteTimeUtc.Ticks;
                // The lock covers only lookup and store; two threads may both read the version
                // info for one key, which only writes the same verdict twice.
                lock (gate) {
                    bool cached;
                    if (identities.TryGetValue(key, out cached)) return cached;
                }

                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                bool approved = MetadataMatches(Path.GetFileNameWithoutExtension(path),
                    info.OriginalFilename, info.CompanyName, info.ProductName);
                lock (gate) {
                    // Instead of evicting single entries, the whole cache is dropped once it
                    // reaches 256 keys.
                    if (identities.Count >= 256) identities.Clear();
                    identities[key] = approved;
                }
                return approved;
            }
            catch { return false; }
        }

        /// <summary>
        /// Admits only a valid Extreme preset, a positive creation time and an unprotected family;
        /// beyond that a service always passes, while a non-service must have no children and an
        /// approved image.
        /// </summary>
        internal static bool Admit(PerformancePreset mode, long creation, bool protectedFamily,
            bool hasChildren, bool service, bool approvedImage)
        {
            return PresetValue.IsValid((int)mode)
                && mode == PerformancePreset.Extreme
                && creation > 0
                && !protectedFamily
                && (service || (!hasChildren && approvedImage));
        }
    }

    /// <summary>
    /// current is per thread and each batch keeps the batch it replaced in parent, so nested
    /// batches form a stack that Dispose unwinds; a batch must be disposed on the thread that began
    /// it.
    /// </summary>
    internal sealed class SuccessLogBatch : IDisposable
    {
        [ThreadStatic]
        private static SuccessLogBatch current;
        private readonly SuccessLogBatch parent;
        private readonly string context;
        private readonly List<Group> groups = new List<Group>();
        private bool disposed;
        private const int MaximumTargets = 32;
        private const int MaximumMessageBytes = 4000;
        private const int MaximumGroups = 8;

        private SuccessLogBatch(string phase)
        {
            // Flushing the outer batch first keeps its earlier records ahead of the inner batch's
            // lines in the log.
            parent = current;
            if (parent != null) parent.Flush();
            context = phase;
            current = this;
        }

        internal static SuccessLogBatch Begin(string phase)
        {
            return new SuccessLogBatch(phase);
        }

        /// <summary>
        /// Targets look like "name(pid=42,birth=7)"; with no batch open, a temporary "single" batch
        /// writes the record as soon as it is disposed.
        /// </summary>
        internal static void Record(string action, string name, int pid, long birth, string detail)
        {
            if (!Logger.WritesEnabled) return;
            string target = name + "(pid="
                + pid.ToString(CultureInfo.InvariantCulture) + ",birth="
                + birth.ToString(CultureInfo.InvariantCulture) + ")";
            if (current == null) {
                using (SuccessLogBatch single = Begin("single")) single.Add(action, target, detail);
                return;
            }
            current.Add(action, target, detail);
        }

        internal static void FlushPending()
        {
            if (current != null) current.Flush();
        }

        /// <summary>
        /// Groups match on exact action and detail; once eight exist, the oldest is flushed and
        /// removed to make room.
        /// </summary>
        private void Add(string action, string target, string detail)
        {
            Group group = groups.Find(item => item.Action == action && item.Detail == detail);
            if (group == null) {
                if (groups.Count == MaximumGroups) {
                    groups[0].Flush();
                    groups.RemoveAt(0);
                }
                group = new Group(context, action, detail);
                groups.Add(group);
            }
            group.Add(target);
        }

        private void Flush()
        {
            foreach (Group group in groups) group.Flush();
        }

        /// <summary>
        /// A message within 4000 UTF-8 bytes is logged whole; a longer one is cut into numbered
        /// pages of at most 3920 data bytes, leaving 80 for the prefix.
        /// </summary>
        private static void Write(string message)
        {
            if (Encoding.UTF8.GetByteCount(message) <= MaximumMessageBytes) {
                Logger.Info(message);
                return;
            }

            int start = 0;
            int page = 1;
            while (start < message.Length) {
                int end = start;
                int bytes = 0;
                while (end < message.Length) {
                    char ch = message[end];
                    bool pair = char.IsHighSurrogate(ch) && end + 1 < message.Length && char.IsLowSurrogate(message[end + 1]);
                    // Byte cost mirrors UTF-8: 1 for ASCII, 2 below U+0800, 3 otherwise, and 4 for
                    // a surrogate pair, which is never split. For 9000 ASCII bytes this yields
                    // pages of 3920, 3920 and 1160.
                    int cost = pair ? 4 : (ch < 128 ? 1 : (ch < 2048 ? 2 : 3));
                    if (bytes + cost > MaximumMessageBytes - 80) break;
                    bytes += cost;
                    end += pair ? 2 : 1;
                }
                Logger.Info("后台压制成功，续批编号="
                    + page.ToString(CultureInfo.InvariantCulture)
                    + " 数据=" + message.Substring(start, end - start));
                start = end;
                ++page;
            }
        }

        /// <summary>
        /// Repeat calls do nothing; the finally restores the outer batch even if Flush throws, but
        /// only when this batch is still current.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { Flush(); }
            finally { if (ReferenceEquals(current, this)) current = parent; }
        }

        /// <summary>
        /// Holds the distinct targets for one action and detail, plus the time span of the Add
        /// calls behind the pending line.
        /// </summary>
        private sealed class Group
        {
            internal readonly string Action;
            internal readonly string Detail;
            private readonly string context;
            private readonly List<string> targets = new List<string>();
            private readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            private DateTime first;
            private DateTime last;

            internal Group(string context, string action, string detail)
            {
                this.context = context;
                Action = action;
                Detail = detail;
            }

            private string Header(int count)
            {
                return "SUPPRESSION success phase=" + context
                    + " action=" + Action + " count="
                    + count.ToString(CultureInfo.InvariantCulture)
                    + " time=" + first.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + ".." + last.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + (string.IsNullOrEmpty(Detail) ? "" : " detail=" + Detail)
                    + " targets=";
            }

            /// <summary>
            /// Duplicates still extend the time span but are not listed twice.
            /// </summary>
            internal void Add(string target)
            {
                if (targets.Count == 0) first = DateTime.Now;
                last = DateTime.Now;
                if (seen.Contains(target)) return;
                // The line is built as it would look after adding, so adding never pushes it past
                // the byte limit. A single target too large on its own is still added, and Write
                // splits it into pages.
                string candidate = Header(targets.Count + 1) + string.Join(";", targets.ToArray())
                    + (targets.Count == 0 ? "" : ";") + target;
                if (targets.Count >= MaximumTargets || Encoding.UTF8.GetByteCount(candidate) > MaximumMessageBytes) {
                    Flush();
                    first = last = DateTime.Now;
                }
                targets.Add(target);
                seen.Add(target);
                // Reaching 32 targets writes the line right away rather than waiting for the next
                // Add.
                if (targets.Count >= MaximumTargets) Flush();
            }

            internal void Flush()
            {
                // Clearing seen as well means a target recorded again after a flush appears in the
                // next line.
                if (targets.Count == 0) return;
                string message = Header(targets.Count) + string.Join(";", targets.ToArray());
                targets.Clear();
                seen.Clear();
                Write(message);
            }
        }
    }

    internal static class SuppressionAffinityPolicy
    {
        /// <summary>
        /// Returns 0 on multi-group systems, for empty masks, for bits outside allMask, or when CPU
        /// sets are in use. An original affinity of 0 counts as all CPUs, and the squeeze must be a
        /// strict subset of it. With allMask 0xFF and original 0, squeeze 0x0F returns 0x0F, but
        /// 0xFF returns 0 because nothing would change.
        /// </summary>
        public static ulong SqueezeTarget(ulong squeezeMask, ulong originalAffinity,
            uint[] originalCpuSets, ulong allMask, bool multiGroup)
        {
            if (multiGroup || squeezeMask == 0 || allMask == 0) return 0;
            if ((squeezeMask & allMask) != squeezeMask) return 0;
            if (originalCpuSets != null && originalCpuSets.Length > 0) return 0;

            ulong process = originalAffinity == 0 ? allMask : originalAffinity;
            if ((squeezeMask & process) != squeezeMask || squeezeMask == process) return 0;
            return squeezeMask;
        }

        /// <summary>
        /// The squeeze mask applies only when it is non-zero and the reasons include Background;
        /// otherwise the original affinity (all CPUs if 0) is returned, which undoes an earlier
        /// squeeze.
        /// </summary>
        public static ulong DesiredAffinity(SuppressReason reasons, ulong squeezeAffinity,
            ulong originalAffinity, ulong allMask)
        {
            ulong process = originalAffinity == 0 ? allMask : originalAffinity;
            if (squeezeAffinity == 0 || (reasons & SuppressReason.Background) == 0) return process;
            return squeezeAffinity;
        }
    }
}
