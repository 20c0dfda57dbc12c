/*
 * Finds and fetches a signed self-update package. Check reads each feed in turn with an 8-second
 * limit, checks the manifest through SelfUpdateManifest.ParseAndVerify, and returns the first
 * package whose version is at least the running App.Version, or else the newest older one seen.
 * Download re-checks the package against its own manifest text, requires a strictly newer version
 * and prepares a staging directory. It then tries each mirror into a fresh file until one passes
 * the size, SHA-256 and assembly-version checks. Fetch and CopyBounded do the HTTPS transfer with
 * vetted redirects and byte limits; exception types listed in IsExpectedFailure move on to the
 * next source, while other types and cancellation propagate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PaviseApp
{
    internal static class SelfUpdateDownload
    {
        private const int FeedTimeoutMilliseconds = 8000;
        private const int MirrorTimeoutMilliseconds = 180000;
        /// <summary>
        /// Whole-download budget across every mirror; MirrorTimeoutMilliseconds caps each single
        /// attempt inside it.
        /// </summary>
        private const int DownloadTimeoutMilliseconds = 600000;
        private const int MaxRedirects = 5;

        internal static SelfUpdatePackage Check(CancellationToken cancel)
        {
            string[] feedUrls = { "https://primary.example/updates/stable.json", "https://backup.example/updates/stable.json" };
            Exception failure = null;
            SelfUpdatePackage newest = null;
            Version current = new Version(App.Version);
            int timeout = FeedTimeoutMilliseconds;
            foreach (string url in feedUrls)
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    using (MemoryStream feed = new MemoryStream())
                    {
                        // Feed bodies are capped at 64 KiB, have no exact expected size (-1) and
                        // report no progress.
                        Fetch(url, feed, 64L * 1024, -1, null, cancel, timeout);
                        // The throwing decoder turns invalid UTF-8 into DecoderFallbackException,
                        // which counts as an expected failure and moves on to the next feed.
                        string manifest = new UTF8Encoding(false, true).GetString(feed.ToArray());
                        SelfUpdatePackage package = SelfUpdateManifest.ParseAndVerify(manifest);
                        cancel.ThrowIfCancellationRequested();
                        Version candidate = new Version(package.Version);
                        // An equal version is returned here too, and later feeds are not
                        // contacted; Download still rejects anything not strictly newer.
                        if (candidate.CompareTo(current) >= 0) return package;
                        if (newest == null || candidate.CompareTo(new Version(newest.Version)) > 0) newest = package;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception error)
                {
                    // An error raised because cancellation aborted the request is reported as
                    // cancellation instead.
                    cancel.ThrowIfCancellationRequested();
                    // Unexpected exception types end the whole check at once.
                    if (!IsExpectedFailure(error)) throw;
                    failure = error;
                }
            }
            cancel.ThrowIfCancellationRequested();
            if (newest != null) return newest;
            // Reached when no feed produced a manifest; the last expected failure, or null,
            // becomes the inner exception.
            throw new InvalidOperationException("暂时无法取得有效的签名更新清单，请稍后重试，或通过夸克网盘、GitHub 下载最新版。", failure);
        }

        internal static string Download(SelfUpdatePackage package, string stagingDirectory, Action<SelfUpdateProgress> progress, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            // Works from a fresh parse of the stored manifest text, so altered fields on the
            // passed object are caught before any bytes are fetched.
            SelfUpdatePackage verified = Revalidate(package);
            if (new Version(verified.Version).CompareTo(new Version(App.Version)) <= 0) throw new InvalidDataException("更新版本必须高于当前版本。");
            string directory = PrepareStagingDirectory(stagingDirectory);
            Stopwatch elapsed = Stopwatch.StartNew();
            Exception failure = null;
            int timeout = DownloadTimeoutMilliseconds;
            int attemptTimeout = MirrorTimeoutMilliseconds;
            // Built on first use and then shared by every mirror attempt.
            Action<long> received = null;
            foreach (string url in verified.DownloadUrls)
            {
                cancel.ThrowIfCancellationRequested();
                // Whatever is left of the total budget; after 8 minutes only 2 remain, so that
                // attempt gets min(3, 2) minutes.
                int remaining = timeout - (int)Math.Min(elapsed.ElapsedMilliseconds, timeout);
                if (remaining <= 0) throw new TimeoutException("更新下载超过总时间限制，请稍后重试或使用备用下载。");
                // A random name per attempt, and CreateNew below fails rather than reusing an
                // existing file.
                string path = Path.Combine(directory, "Pavise.update." + Guid.NewGuid().ToString("N") + ".exe");
                bool keep = false;
                try
                {
                    // Checked again before every attempt, since the directory could be replaced
                    // after preparation.
                    RejectReparseChain(directory);
                    Report(progress, "Downloading", 0, verified.Size);
                    // WriteThrough together with Flush(true) puts the bytes on disk before the
                    // file is reopened for checking.
                    using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
                    {
                        // The byte limit and the exact expected size are both the manifest Size.
                        Fetch(url, output, verified.Size, verified.Size, received ?? (received = delegate(long value) { Report(progress, "Downloading", value, verified.Size); }), cancel, Math.Min(attemptTimeout, remaining));
                        output.Flush(true);
                    }
                    cancel.ThrowIfCancellationRequested();
                    Report(progress, "Verifying", verified.Size, verified.Size);
                    VerifyDownloadedFile(verified, path, cancel);
                    cancel.ThrowIfCancellationRequested();
                    // Only a fully verified file is kept; the finally block deletes the file after
                    // any failure or cancellation.
                    keep = true;
                    return path;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception error)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (!IsExpectedFailure(error)) throw;
                    failure = error;
                }
                finally
                {
                    // Delete errors are ignored so they do not replace the exception already in
                    // flight.
                    if (!keep) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
                }
            }
            // Every mirror failed, or the package listed none.
            throw new InvalidOperationException("更新包下载或校验失败，请重试，或通过夸克网盘、GitHub 下载最新版。", failure);
        }

        /// <summary>
        /// Re-checks the package against its manifest text before checking a file already on disk.
        /// </summary>
        internal static void VerifyExecutable(SelfUpdatePackage package, string path, CancellationToken cancel)
        {
            VerifyDownloadedFile(Revalidate(package), path, cancel);
        }

        /// <summary>
        /// Re-parses ManifestText and compares the version, size, hash and each URL in order with
        /// the passed object; any difference throws, and the fresh copy is returned so later steps
        /// use values taken from the verified text.
        /// </summary>
        private static SelfUpdatePackage Revalidate(SelfUpdatePackage package)
        {
            if (package == null) throw new ArgumentNullException("package");
            SelfUpdatePackage clean = SelfUpdateManifest.ParseAndVerify(package.ManifestText);
            if (package.Version != clean.Version || package.Size != clean.Size || package.Sha256 != clean.Sha256
                || package.DownloadUrls == null || package.DownloadUrls.Length != clean.DownloadUrls.Length)
                throw new InvalidDataException("更新信息已改变，请重新检查更新。");
            for (int index = 0; index < package.DownloadUrls.Length; index++)
                if (package.DownloadUrls[index] != clean.DownloadUrls[index]) throw new InvalidDataException("更新地址已改变，请重新检查更新。");
            return clean;
        }

        internal static void VerifyDownloadedFile(SelfUpdatePackage package, string path, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            // Refuses a path with any redirected component before opening it.
            RejectReparseChain(path);
            // Sharing for reads only keeps writers out while the file is measured, hashed and
            // inspected.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The length must equal the manifest size and may not exceed 128 MiB.
                if (stream.Length != package.Size || stream.Length > 128L * 1024 * 1024) throw new InvalidDataException("更新程序大小不匹配。");
                string actual;
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] buffer = new byte[64 * 1024];
                    int read;
                    // Hashes in 64 KiB blocks so cancellation is checked between blocks of a large
                    // file.
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); sha.TransformBlock(buffer, 0, read, null, 0); }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    // Lowercase hex without dashes; the ordinal comparison means the manifest hash
                    // must be lowercase too.
                    actual = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                }
                if (!string.Equals(actual, package.Sha256, StringComparison.Ordinal)) throw new InvalidDataException("更新程序 SHA-256 校验失败。");
                cancel.ThrowIfCancellationRequested();
                // Reads assembly metadata without loading the file; a non-.NET file throws
                // BadImageFormatException, which is an expected failure.
                AssemblyName name = AssemblyName.GetAssemblyName(path);
                // Compared as four-part text, so a manifest version "2.1" never matches an
                // assembly version 2.1.0.0.
                if (name.Version == null || name.Version.ToString(4) != package.Version) throw new InvalidDataException("更新程序版本与签名清单不匹配。");
            }
        }

        private static string PrepareStagingDirectory(string stagingDirectory)
        {
            // Only "X:\" or "X:/" drive paths and UNC shares qualify; drive-relative "C:temp",
            // rooted "\temp" and the \\?\ and \\.\ device forms are rejected.
            bool driveAbsolute = stagingDirectory != null && stagingDirectory.Length >= 3 &&
                char.IsLetter(stagingDirectory[0]) && stagingDirectory[1] == ':' && (stagingDirectory[2] == '\\' || stagingDirectory[2] == '/');
            bool uncAbsolute = stagingDirectory != null && stagingDirectory.StartsWith(@"\\", StringComparison.Ordinal) &&
                !stagingDirectory.StartsWith(@"\\?\", StringComparison.Ordinal) && !stagingDirectory.StartsWith(@"\\.\", StringComparison.Ordinal);
            if (!driveAbsolute && !uncAbsolute) throw new ArgumentException("更新暂存目录必须为绝对路径。", "stagingDirectory");
            // Normalised with trailing separators removed, e.g. "D:\Stage\" becomes "D:\Stage".
            string full = Path.GetFullPath(stagingDirectory).TrimEnd('\\', '/');
            // A drive root fails: "C:\" trims to "C:", which equals its own trimmed root.
            if (full.Length == 0 || string.Equals(full, Path.GetPathRoot(full).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("更新暂存目录不能为磁盘根目录。", "stagingDirectory");
            // Checked before creation and again after it, because CreateDirectory may add new
            // components along the path.
            RejectReparseChain(full);
            Directory.CreateDirectory(full);
            RejectReparseChain(full);
            return full;
        }

        internal static void RejectReparseChain(string path)
        {
            // Any existing component of the full path that is a reparse point stops the update.
            NoReparse.CheckPath(Path.GetFullPath(path), "更新路径被重定向，已停止自动更新。");
        }

        /// <summary>
        /// A null callback is allowed, and exceptions from the callback are swallowed so progress
        /// display cannot stop a transfer.
        /// </summary>
        private static void Report(Action<SelfUpdateProgress> progress, string stage, long received, long total)
        {
            if (progress == null) return;
            try { progress(new SelfUpdateProgress { Stage = stage, Received = received, Total = total }); }
            catch { }
        }

        /// <summary>
        /// These types mean one feed or mirror failed and the next should be tried; any other type
        /// propagates to the caller.
        /// </summary>
        private static bool IsExpectedFailure(Exception error)
        {
            return error is WebException || error is IOException || error is InvalidDataException || error is TimeoutException ||
                error is CryptographicException || error is BadImageFormatException || error is DecoderFallbackException || error is NotSupportedException;
        }

        private static void Fetch(string url, Stream output, long limit, long expectedSize, Action<long> received, CancellationToken cancel, int timeoutMilliseconds)
        {
            // Adds TLS 1.2 to the process-wide protocol setting if it is missing; a value of 0,
            // the system default, is left alone.
            SecurityProtocolType protocols = ServicePointManager.SecurityProtocol;
            if ((uint)protocols != 0 && (protocols & SecurityProtocolType.Tls12) == 0)
                ServicePointManager.SecurityProtocol = protocols | SecurityProtocolType.Tls12;
            Uri original;
            // Only the starting URL is checked here; later hops are vetted as redirects against
            // it.
            if (!SelfUpdateManifest.IsHttpsUrl(url, out original)) throw new InvalidDataException("更新地址必须为受信任的 HTTPS 地址。");
            Uri current = original;
            Stopwatch clock = Stopwatch.StartNew();
            // Allows the first request plus up to MaxRedirects followed redirects, all sharing one
            // time budget.
            for (int redirect = 0; redirect <= MaxRedirects; redirect++)
            {
                cancel.ThrowIfCancellationRequested();
                int remaining = timeoutMilliseconds - (int)Math.Min(clock.ElapsedMilliseconds, (long)timeoutMilliseconds);
                if (remaining <= 0) throw new TimeoutException("更新连接超时。");
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(current);
                http.Method = "GET"; http.UserAgent = "Pavise-SelfUpdate/1"; http.Accept = "application/octet-stream, application/json";
                // Redirects are followed by hand so each hop is checked, and decompression is off
                // so the counted bytes match the file bytes.
                http.AllowAutoRedirect = false; http.AutomaticDecompression = DecompressionMethods.None;
                // Each blocking call is capped at 15 s, and never beyond the remaining budget.
                http.Timeout = Math.Min(15000, remaining); http.ReadWriteTimeout = Math.Min(15000, remaining); http.KeepAlive = false;
                http.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                // Cancellation and the budget timer both abort the request, unblocking a pending
                // response or read; both are removed at the end of the hop.
                using (cancel.Register(delegate { try { http.Abort(); } catch { } }))
                using (Timer timeout = new Timer(delegate { try { http.Abort(); } catch { } }, null, remaining, Timeout.Infinite))
                {
                    HttpWebResponse response;
                    try { response = (HttpWebResponse)http.GetResponse(); }
                    catch (WebException error)
                    {
                        // Error responses are closed to release the connection.
                        if (error.Response != null) error.Response.Close();
                        cancel.ThrowIfCancellationRequested();
                        // An abort by the timer arrives as a WebException and is reported as a
                        // timeout once the budget is spent.
                        if (clock.ElapsedMilliseconds >= timeoutMilliseconds) throw new TimeoutException("更新连接超时。");
                        throw;
                    }
                    using (response)
                    {
                        int code = (int)response.StatusCode;
                        if (code == 301 || code == 302 || code == 303 || code == 307 || code == 308)
                        {
                            Uri next;
                            // Location is resolved against the current URI and must pass
                            // IsAllowedRedirect against the original; a redirect received once
                            // MaxRedirects hops are used is rejected.
                            if (redirect >= MaxRedirects || !Uri.TryCreate(current, response.Headers[HttpResponseHeader.Location], out next) || !SelfUpdateManifest.IsAllowedRedirect(original, next))
                                throw new InvalidDataException("更新下载重定向无效或不受信任。");
                            current = next;
                            continue;
                        }
                        // Any other status, such as 206 or 304, is rejected.
                        if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("更新服务器未返回完整文件。");
                        // ContentLength is -1 when unknown, which skips the exact match;
                        // CopyBounded still enforces both bounds while reading.
                        if (response.ContentLength > limit || (expectedSize >= 0 && response.ContentLength >= 0 && response.ContentLength != expectedSize))
                            throw new InvalidDataException("更新文件长度与清单不匹配或超过限制。");
                        // Only an absent or "identity" content encoding is accepted.
                        if (!string.IsNullOrEmpty(response.ContentEncoding) && !string.Equals(response.ContentEncoding, "identity", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("更新文件使用了不支持的传输编码。");
                        using (Stream input = response.GetResponseStream())
                        {
                            if (input == null) throw new InvalidDataException("更新服务器返回了空内容。");
                            CopyBounded(input, output, limit, expectedSize, received, cancel);
                        }
                        return;
                    }
                }
            }
            throw new InvalidDataException("更新重定向次数超过限制。");
        }

        internal static void CopyBounded(Stream input, Stream output, long limit, long expectedSize, Action<long> received, CancellationToken cancel)
        {
            long total = 0;
            byte[] buffer = new byte[64 * 1024];
            for (;;)
            {
                cancel.ThrowIfCancellationRequested();
                int read = input.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                // Written as total > limit - read so that total + read cannot overflow: with limit
                // 100, total 90 and read 20 it throws before writing.
                if (total > limit - read) throw new InvalidDataException("更新文件超过允许大小。");
                output.Write(buffer, 0, read);
                total += read;
                if (received != null) received(total);
            }
            cancel.ThrowIfCancellationRequested();
            // An empty body always fails, and with a non-negative expectedSize the count must
            // match exactly.
            if ((expectedSize >= 0 && total != expectedSize) || total == 0) throw new InvalidDataException("更新文件下载不完整。");
        }
    }
}
