/*
 * Classifies executables for performance handling. KnownNonGame flags helpers, hardware-control,
 * runtime, overlay and known work applications; AllowsGameTarget decides whether a path may be
 * treated as a game. KnownNonGame runs its name and path checks first and reads file version
 * metadata only after they fail. It caches each image's verdict under a shared lock for five
 * minutes, or thirty seconds when metadata could not be read. FilterGameTargets applies
 * AllowsGameTarget to a list of paths, and can also require that each path exists in normalized
 * form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PaviseApp {
    internal static class GamePerformanceTargetPolicy {
        internal static bool KnownNonGame(string name, string path) {
            name = WhitelistRule.NormalizeName(name);
            string image = WhitelistRule.NormalizeImagePath(path);
            if (helpers.Contains(name) || HardwareControlCatalog.IsHardwareControlProcess(name)) return true;
            // With no usable image path only the name checks apply, so the result here is false.
            if (image.Length == 0) return false;
            if (KnownWorkPackage(image)) return true;
            // Because && binds tighter than ||, an unsafe family anchor counts as non-game unless
            // IsJavaRuntimeHost matches, and either of the other two checks is enough on its own.
            if (WhitelistRule.IsUnsafeFamilyAnchor(image) && !WhitelistRule.IsJavaRuntimeHost(image) ||
                PlatformRuntimePolicy.RuntimePlatform(name) != null || OverlayHostCatalog.ShouldProtectProcess(name, image, true)) return true;
            // A cached verdict is used only before its expiry tick; an expired entry is not
            // removed here but overwritten below.
            long now = Now(); lock(gate) { Cached hit; if (cache.TryGetValue(image, out hit) && now < hit.Until) return hit.Denied; }
            Metadata facts = null;
            try { FileVersionInfo info = FileVersionInfo.GetVersionInfo(image); facts = new Metadata { Company = info.CompanyName, Product = info.ProductName, Description = info.FileDescription, Original = info.OriginalFilename }; }
            catch {}
            bool denied = KnownWorkMetadata(facts);
            // For example, with 256 images cached, a 257th image clears the whole cache before it
            // is stored, while refreshing an image already cached keeps the others.
            lock(gate) { if (cache.Count >= 256 && !cache.ContainsKey(image)) cache.Clear(); cache[image] = new Cached { Denied = denied, Until = now + (facts == null ? TimeSpan.FromSeconds(30).Ticks : TimeSpan.FromMinutes(5).Ticks) }; }
            return denied;
        }
        private static long Now() { return DateTime.UtcNow.Ticks; }
        /// <summary>
        /// Takes the folder name right after a windowsapps segment, ignoring case and slash style,
        /// and tests it against two package prefixes; a path with no folder after the marker does
        /// not match.
        /// </summary>
        private static bool KnownWorkPackage(string path) {
            string normalized = path.Replace('/', '\\').ToLowerInvariant(); const string marker = "\\windowsapps\\";
            int start = normalized.IndexOf(marker, StringComparison.Ordinal); if (start < 0) return false; start += marker.Length;
            int end = normalized.IndexOf('\\', start); if (end < 0) return false;
            string package = normalized.Substring(start, end - start);
            return package.StartsWith("openai.codex_", StringComparison.Ordinal) || package.StartsWith("openai.chatgpt_", StringComparison.Ordinal);
        }
        internal static bool KnownWorkMetadata(Metadata facts) {
            // Missing metadata is never a reason to deny.
            if (facts == null) return false;
            // In each listed group, company and product must both match one listed name, ignoring
            // case and surrounding spaces; a listed product under an unlisted company is not
            // denied.
            string company = (facts.Company ?? "").Trim(), product = (facts.Product ?? "").Trim();
            if (Product(company, product, new[] { "Brave Software, Inc.", "Brave Software Inc." }, "Brave Browser", "Brave") ||
                Product(company, product, new[] { "Opera Norway AS", "Opera Software AS", "Opera Software ASA" }, "Opera Internet Browser", "Opera Browser", "Opera GX", "Opera") ||
                Product(company, product, new[] { "Vivaldi Technologies AS" }, "Vivaldi", "Vivaldi Browser") ||
                Product(company, product, new[] { "Tencent", "Tencent Inc.", "Tencent Technology (Shenzhen) Company Limited", "Tencent Technology (Shenzhen) Co., Ltd.", "\u6df1\u5733\u5e02\u817e\u8baf\u8ba1\u7b97\u673a\u7cfb\u7edf\u6709\u9650\u516c\u53f8", "\u817e\u8baf\u79d1\u6280\uff08\u6df1\u5733\uff09\u6709\u9650\u516c\u53f8" }, "WeChat", "Weixin", "\u5fae\u4fe1", "QQ", "\u817e\u8bafQQ", "QQNT", "Tencent QQ", "QQ\u97f3\u4e50", "QQMusic", "\u817e\u8baf\u89c6\u9891", "Tencent Video", "QQLive") ||
                Product(company, product, new[] { "Discord Inc.", "Discord Inc", "Discord" }, "Discord", "Discord Canary", "Discord PTB") ||
                Product(company, product, new[] { "Telegram FZ-LLC", "Telegram Messenger LLP", "Telegram Desktop" }, "Telegram Desktop") ||
                Product(company, product, new[] { "Slack Technologies, LLC", "Slack Technologies, Inc." }, "Slack") ||
                Product(company, product, new[] { "Zoom Video Communications, Inc.", "Zoom Communications, Inc." }, "Zoom", "Zoom Meetings", "Zoom Workplace") ||
                Product(company, product, new[] { "VideoLAN", "VideoLAN Organization" }, "VLC media player") ||
                Product(company, product, new[] { "MPC-HC Team" }, "MPC-HC", "Media Player Classic - Home Cinema") ||
                Product(company, product, new[] { "MPC-BE Team" }, "MPC-BE", "Media Player Classic - Black Edition") ||
                Product(company, product, new[] { "Kakao", "Kakao Corp.", "Daum Communications" }, "PotPlayer") ||
                Product(company, product, new[] { "Blender Foundation" }, "Blender") ||
                Product(company, product, new[] { "OBS Project" }, "OBS Studio") ||
                Product(company, product, new[] { "Blackmagic Design", "Blackmagic Design Pty. Ltd." }, "DaVinci Resolve", "DaVinci Resolve Studio", "Fusion", "Fusion Studio") ||
                Product(company, product, new[] { "Maxon Computer GmbH", "MAXON Computer GmbH" }, "Cinema 4D", "Cinema 4D Studio") ||
                Product(company, product, new[] { "Unity Technologies ApS", "Unity Technologies" }, "Unity Editor") ||
                Product(company, product, new[] { "Epic Games, Inc.", "Epic Games, Inc", "Epic Games" }, "Unreal Editor")) return true;
            // For this publisher a product may carry a numeric version suffix, so a family name
            // followed by a space and a version counts.
            if (Equal(company, "Autodesk, Inc.") || Equal(company, "Autodesk Inc.")) foreach (string family in new[] {"Autodesk 3ds Max","3ds Max","Autodesk Maya","Maya","Autodesk AutoCAD","AutoCAD","Autodesk Fusion 360"}) if (ProductWithVersion(product, family)) return true;
            if ((Equal(company, "OpenAI OpCo, LLC") || Equal(company, "OpenAI")) && (Equal(product, "Codex") || Equal(product, "ChatGPT"))) return true;
            if ((Equal(company, "Google LLC") || Equal(company, "Google Inc.")) && (Equal(product, "Google Chrome") || Equal(product, "Chrome"))) return true;
            if ((Equal(company, "Mozilla Corporation") || Equal(company, "Mozilla Foundation")) && Equal(product, "Firefox")) return true;
            // One entry on this line is matched as a prefix, while the rest must match exactly.
            if (Equal(company, "Microsoft Corporation") && (Equal(product, "Microsoft Teams") || Equal(product, "Microsoft Teams (work or school)") || Equal(product, "Windows Media Player") || Equal(product, "Microsoft Edge") || Equal(product, "Microsoft Edge WebView2") || Equal(product, "Visual Studio Code") || Equal(product, "Microsoft Visual Studio") || product.StartsWith("Microsoft Office", StringComparison.OrdinalIgnoreCase) || Equal(product, "Microsoft OneDrive"))) return true;
            // For the last publisher pair, products match by any of four prefixes, so any edition
            // named under those prefixes counts.
            return Equal(company, "Adobe Inc.") || Equal(company, "Adobe Systems Incorporated") ? product.StartsWith("Adobe Acrobat", StringComparison.OrdinalIgnoreCase) || product.StartsWith("Adobe Photoshop", StringComparison.OrdinalIgnoreCase) || product.StartsWith("Adobe Premiere", StringComparison.OrdinalIgnoreCase) || product.StartsWith("Adobe After Effects", StringComparison.OrdinalIgnoreCase) : false;
        }
        private static bool Equal(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// True only when the company is one of the listed names and the product is one of the
        /// given names.
        /// </summary>
        private static bool Product(string company, string product, string[] companies, params string[] products) { foreach (string c in companies) if (Equal(company, c)) foreach (string p in products) if (Equal(product, p)) return true; return false; }
        /// <summary>
        /// Accepts the bare family name, or the family followed by a space and a suffix of digits
        /// and dots that starts with a digit; for example, family "X" accepts "X 2024" and "X
        /// 2024.1" but not "X Pro" or "X .5".
        /// </summary>
        private static bool ProductWithVersion(string product, string family) {
            if (Equal(product, family)) return true;
            if (!product.StartsWith(family + " ", StringComparison.OrdinalIgnoreCase)) return false;
            string suffix = product.Substring(family.Length + 1);
            if (suffix.Length == 0 || !char.IsDigit(suffix[0])) return false; foreach (char c in suffix) if (!char.IsDigit(c) && c != '.') return false;
            return true;
        }
        /// <summary>
        /// A target must normalize to a non-empty .exe path and must not match IsJavaRuntimeHost.
        /// It must also pass the library-candidate check, which also receives the Windows folder
        /// root.
        /// </summary>
        internal static bool AllowsGameTarget(string path) {
            string image = WhitelistRule.NormalizeImagePath(path);
            if (image.Length == 0 || !image.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            if (WhitelistRule.IsJavaRuntimeHost(image)) return false;
            return GameSessionDetector.IsLibraryCandidate(Path.GetFileNameWithoutExtension(image), image, windowsRoot);
        }
        /// <summary>
        /// Paths that differ only in case are dropped after the first spelling, and the output
        /// order follows the HashSet rather than the input.
        /// </summary>
        internal static string[] FilterGameTargets(string[] paths, bool requireExisting = false) {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (paths != null) foreach (string path in paths) if (!requireExisting || ExistingExecutable(path)) if (AllowsGameTarget(path)) result.Add(path);
            return new List<string>(result).ToArray();
        }
        private static bool ExistingExecutable(string path) {
            // Requires a rooted .exe path already in normalized form and present on disk; any
            // exception from these checks means false.
            try { return !string.IsNullOrEmpty(path) && Path.IsPathRooted(path) && string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) && string.Equals(GameProfileStore.NormalizePath(path), path, StringComparison.OrdinalIgnoreCase) && File.Exists(path); } catch { return false; }
        }
        private static readonly object gate = new object();
        /// <summary>
        /// The Windows folder with exactly one trailing backslash, as passed to the
        /// library-candidate check.
        /// </summary>
        private static readonly string windowsRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\', '/') + "\\";
        private static readonly Dictionary<string, Cached> cache = new Dictionary<string, Cached>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Image names treated as non-game helpers regardless of their path, compared without
        /// regard to case.
        /// </summary>
        private static readonly HashSet<string> helpers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "UnityCrashHandler32", "UnityCrashHandler64", "crashpad_handler", "WerFault", "WerFaultSecure", "QtWebEngineProcess", "cef_subprocess", "msedgewebview2", "DXSETUP", "vcredist_x86", "vcredist_x64" };
        internal sealed class Metadata { internal string Company, Product, Description, Original; }
        /// <summary>
        /// Until is an expiry time in UTC ticks, compared against Now.
        /// </summary>
        private sealed class Cached { internal bool Denied; internal long Until; }
    }
}
