/*
 * Stores one custom cover image per game profile as a PNG under the data folder, and keeps up to
 * MaximumCachedCovers decoded bitmaps in memory. Each file is named by the SHA-256 hex of the
 * profile id. ReadCover checks the byte size and header dimensions, then decodes each source and
 * center-crops it into a fixed 960×540 bitmap. TrySet writes that bitmap through a temp file, and
 * Acquire reads a saved file through ReadCover on a cache miss. Callers receive a Lease; eviction
 * or invalidation only detaches an entry, and its bitmap is disposed once it is neither cached nor
 * leased. All cache state is guarded by the single Gate lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace PaviseApp
{
    internal static class GameCoverStore
    {
        /// <summary>
        /// Image is null when no readable file existed at load time; Cached is true while the entry
        /// is in Cache and Recency; Borrowers counts undisposed leases.
        /// </summary>
        internal sealed class CacheEntry
        {
            internal Bitmap Image;
            internal LinkedListNode<string> Position;
            internal int Borrowers;
            internal bool Cached;
        }

        /// <summary>
        /// A lease releases its entry once; later Dispose calls do nothing and Image then returns
        /// null.
        /// </summary>
        internal sealed class Lease : IDisposable
        {
            private CacheEntry entry;
            internal Lease(CacheEntry entry) { this.entry = entry; }
            internal Bitmap Image
            {
                get {
                    lock (Gate) return entry == null ? null : entry.Image;
                }
            }
            public void Dispose()
            {
                lock (Gate) {
                    if (entry == null) return;
                    var current = entry;
                    entry = null;
                    // After the count drops, the bitmap is released only if the entry has also
                    // left the cache.
                    current.Borrowers--;
                    DisposeUnowned(current);
                }
            }
        }

        /// <summary>
        /// Memoized cover path, valid only while both the profile id and the data root still match
        /// the stored values.
        /// </summary>
        private sealed class CachedCoverPath
        {
            internal string Id;
            internal string DataRoot;
            internal string Path;
        }
        /// <summary>
        /// Source limits checked before decoding: byte size, each side, and the width × height
        /// product.
        /// </summary>
        internal const long MaximumSourceBytes = 20L * 1024 * 1024;
        internal const long MaximumSourcePixels = 24000000L;
        internal const int MaximumSourceDimension = 8192;
        internal const int CoverWidth = 960;
        internal const int CoverHeight = 540;
        internal const int MaximumCachedCovers = 24;
        private static readonly object Gate = new object();
        /// <summary>
        /// Keys are full cover file paths, compared case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> Cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Most recently used path at the front; eviction takes from the back.
        /// </summary>
        private static readonly LinkedList<string> Recency = new LinkedList<string>();
        private static readonly ConditionalWeakTable<GameProfile, CachedCoverPath> CoverPaths = new ConditionalWeakTable<GameProfile, CachedCoverPath>();
        /// <summary>
        /// One delegate instance reused by every GetValue call in CoverPath.
        /// </summary>
        private static readonly ConditionalWeakTable<GameProfile, CachedCoverPath>.CreateValueCallback CreateCoverPath = _ => new CachedCoverPath();

        public static Lease Acquire(GameProfile profile)
        {
            string path = CoverPath(profile);
            if (path == null) return null;
            lock (Gate) {
                CacheEntry entry;
                // Cache hit: the entry's own node is moved to the front, so no new node is
                // allocated.
                if (Cache.TryGetValue(path, out entry)) {
                    Recency.Remove(entry.Position);
                    Recency.AddFirst(entry.Position);
                } else {
                    Bitmap image = null;
                    try {
                        try {
                            // A missing or unreadable file leaves image null, and that null entry
                            // is cached too. Later Acquire calls for the path return null without
                            // touching disk until Invalidate or DropCache removes the entry.
                            if (File.Exists(path)) image = ReadCover(path);
                        } catch (Exception error) {
                            if (!IsFileOrImageError(error)) throw;
                            // A corrupt or unreadable custom thumbnail is treated
                            // as an absent custom cover.
                        }
                        // Ownership of the bitmap passes to the cache only once AddCached returns;
                        // clearing the local stops the finally from disposing it, while a throw
                        // from AddCached leaves it to be disposed there.
                        entry = AddCached(path, image);
                        image = null;
                    } finally {
                        if (image != null) image.Dispose();
                    }
                }
                if (entry.Image == null) return null;
                var lease = new Lease(entry);
                // Counted under Gate so it cannot race with a Lease.Dispose or an eviction
                // deciding whether to dispose the bitmap.
                entry.Borrowers++;
                return lease;
            }
        }

        public static bool HasCustom(GameProfile profile)
        {
            string path = CoverPath(profile);
            // Checks the disk directly rather than the cache, so it reflects files changed outside
            // this class.
            return path != null && File.Exists(path);
        }

        public static bool TrySet(GameProfile profile, string sourceFile, out string error)
        {
            error = null;
            string dest = CoverPath(profile);
            if (dest == null) { error = "游戏封面存储目录不可用。"; return false; }
            Bitmap image = null;
            string staging = null;
            bool committed = false;
            try {
                // Decoding and resizing run before Gate is taken, so a slow source image does not
                // block cache readers.
                image = ReadCover(sourceFile);
                lock (Gate) {
                    string folder = Path.GetDirectoryName(dest);
                    Directory.CreateDirectory(folder);
                    // The temp file is in the same folder as the destination, as File.Replace
                    // requires the same volume. CreateNew fails rather than overwrite an existing
                    // file.
                    staging = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".tmp");
                    using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        image.Save(output, ImageFormat.Png);
                        // Flush(true) pushes the bytes to disk before the temp file is swapped
                        // into place.
                        output.Flush(true);
                    }
                    if (File.Exists(dest)) File.Replace(staging, dest, null);
                    else File.Move(staging, dest);
                    staging = null;
                    committed = true;
                    // Drops any old bitmap, which is disposed now or when its last lease ends, and
                    // caches the new normalized one so the next Acquire need not reread the file.
                    Invalidate(dest);
                    AddCached(dest, image);
                    image = null;
                }
                return true;
            } catch (Exception ex) {
                // Once the file is in place, an OutOfMemoryException or ExternalException raised
                // while caching still reports success; any other exception is rethrown.
                if (committed) {
                    if (ex is OutOfMemoryException || ex is System.Runtime.InteropServices.ExternalException)
                        return true;
                    throw;
                }
                if (!IsFileOrImageError(ex)) throw;
                // InvalidDataException messages come from the size and format checks in ReadCover
                // and ReadDimensions and are shown as they are; other file errors get a generic
                // message.
                error = ex is InvalidDataException ? ex.Message : "无法保存封面，请选择有效的 PNG、JPG 或 BMP 图片。";
                return false;
            } finally {
                if (image != null) image.Dispose();
                // A temp file is left here only if the swap did not complete; delete failures are
                // ignored.
                if (staging != null) { try { File.Delete(staging); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            }
        }

        public static bool TryReset(GameProfile profile, out string error)
        {
            error = null;
            string path = CoverPath(profile);
            // Without a path no custom cover can exist, so resetting counts as success.
            if (path == null) return true;
            lock (Gate) {
                try {
                    // File.Delete does nothing for a missing file but throws when its directory is
                    // missing, hence the directory check.
                    if (Directory.Exists(Path.GetDirectoryName(path))) File.Delete(path);
                    Invalidate(path);
                    return true;
                } catch (Exception ex) {
                    if (!IsFileOrImageError(ex)) throw;
                    error = "无法恢复默认封面，请稍后重试。";
                    return false;
                }
            }
        }

        public static void Reset(GameProfile profile)
        {
            string error;
            // Throwing variant of TryReset, with its message in the IOException.
            if (!TryReset(profile, out error)) throw new IOException(error);
        }

        public static void DropCache(GameProfile profile)
        {
            string path = CoverPath(profile);
            if (path == null) return;
            lock (Gate) Invalidate(path);
        }

        /// <summary>
        /// Detaches every entry; bitmaps still leased survive until their last Lease.Dispose.
        /// </summary>
        public static void DropCache()
        {
            lock (Gate) {
                foreach (CacheEntry entry in Cache.Values) {
                    entry.Cached = false;
                    entry.Position = null;
                    DisposeUnowned(entry);
                }
                Cache.Clear();
                Recency.Clear();
            }
        }

        /// <summary>
        /// Caller must hold Gate. Removes the path from both structures and disposes the bitmap
        /// unless leases remain.
        /// </summary>
        private static void Invalidate(string path)
        {
            CacheEntry entry;
            if (Cache.TryGetValue(path, out entry)) {
                Cache.Remove(path);
                Recency.Remove(entry.Position);
                entry.Position = null;
                entry.Cached = false;
                DisposeUnowned(entry);
            }
        }

        /// <summary>
        /// Caller must hold Gate, and the path must not already be cached, since Dictionary.Add
        /// throws on a duplicate key. TrySet invalidates first, and Acquire only calls this on a
        /// miss.
        /// </summary>
        private static CacheEntry AddCached(string path, Bitmap image)
        {
            var entry = new CacheEntry { Image = image };
            try {
                entry.Position = Recency.AddFirst(path);
                Cache.Add(path, entry);
                entry.Cached = true;
                // Eviction: adding a 25th entry drops the entry at the back of Recency, looping
                // until the count is back to 24.
                while (Cache.Count > MaximumCachedCovers) {
                    LinkedListNode<string> lru = Recency.Last;
                    if (lru == null)
                        throw new InvalidOperationException("封面缓存缺少淘汰索引。");
                    CacheEntry candidate;
                    // A back node that no longer belongs to a live entry is removed and skipped
                    // without touching any entry.
                    if (!Cache.TryGetValue(lru.Value, out candidate) || !object.ReferenceEquals(candidate.Position, lru)) {
                        Recency.Remove(lru);
                        continue;
                    }
                    Invalidate(lru.Value);
                }
                return entry;
            } catch {
                CacheEntry active;
                if (Cache.TryGetValue(path, out active) && object.ReferenceEquals(active, entry))
                    Cache.Remove(path);
                if (entry.Position != null && object.ReferenceEquals(entry.Position.List, Recency))
                    Recency.Remove(entry.Position);
                entry.Position = null;
                entry.Cached = false;
                entry.Image = null;
                throw;
            }
        }

        private static void DisposeUnowned(CacheEntry entry)
        {
            // The cache is a strict LRU structure. Evicted or replaced covers
            // stay alive for their remaining borrowers and are disposed by the
            // final Dispose call above.
            if (!entry.Cached && entry.Borrowers == 0 && entry.Image != null) {
                entry.Image.Dispose();
                entry.Image = null;
            }
        }

        private static string CoverPath(GameProfile profile)
        {
            if (profile == null) return null;
            // Cache this string per profile while holding a profile-local lock.
            string profileId = profile.Id, dataRoot = Paths.Data;
            if (string.IsNullOrEmpty(profileId) || string.IsNullOrEmpty(dataRoot)) return null;
            CachedCoverPath cached = CoverPaths.GetValue(profile, CreateCoverPath);
            lock (cached) {
                if (string.Equals(cached.Id, profileId, StringComparison.Ordinal)
                    && string.Equals(cached.DataRoot, dataRoot, StringComparison.Ordinal))
                    return cached.Path;
                byte[] hash;
                // The 32-byte hash becomes 64 lowercase hex characters, giving Data\GameCovers\<64
                // hex>.png; the same id and data root always map to the same file.
                using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(profileId));
                var name = new StringBuilder(64);
                foreach (byte value in hash) name.Append(value.ToString("x2"));
                string path = Path.Combine(dataRoot, "GameCovers", name + ".png");
                cached.Id = profileId; cached.DataRoot = dataRoot; cached.Path = path;
                return path;
            }
        }

        private static Bitmap ReadCover(string path)
        {
            byte[] data;
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // The 10-byte minimum also lets ReadDimensions index its first bytes without a
                // length check in every branch.
                if (input.Length < 10) throw new InvalidDataException("封面图片不完整。");
                if (input.Length > MaximumSourceBytes) throw new InvalidDataException("封面图片大小不得超过 20 MB。");
                // Safe cast: the length was just capped at 20 MB.
                data = new byte[(int)input.Length];
                int total = 0;
                while (total < data.Length) {
                    int read = input.Read(data, total, data.Length - total);
                    if (read == 0) throw new InvalidDataException("封面图片不完整。");
                    total += read;
                }
            }
            // Dimensions come from the header before decoding, so oversized images are rejected
            // before GDI+ allocates them.
            Size size = ReadDimensions(data);
            if (size.Width <= 0 || size.Height <= 0 || size.Width > MaximumSourceDimension
                || size.Height > MaximumSourceDimension
                || (long)size.Width * size.Height > MaximumSourcePixels)
                throw new InvalidDataException("封面图片尺寸过大，单边最多 8192 像素，总像素最多 2400 万。");
            using (var buffer = new MemoryStream(data, false))
            using (var original = Image.FromStream(buffer, false, true)) {
                // A header that disagrees with the decoded image is rejected as invalid.
                if (original.Width != size.Width || original.Height != size.Height)
                    throw new InvalidDataException("封面图片尺寸信息无效。");
                var output = new Bitmap(CoverWidth, CoverHeight, PixelFormat.Format32bppPArgb);
                try {
                    using (Graphics g = Graphics.FromImage(output))
                    using (var attributes = new ImageAttributes()) {
                        g.Clear(Color.FromArgb(12, 14, 18));
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        // Mirrors edge pixels during sampling so high-quality interpolation does
                        // not blend a faded border into the crop.
                        attributes.SetWrapMode(WrapMode.TileFlipXY);
                        // Scale to cover the target, then crop the center. Example 1000×1000:
                        // scale = max(0.96, 0.54) = 0.96, source region 1000×562.5, starting at y
                        // = (1000 − 562.5) / 2 = 218.75.
                        float scale = Math.Max(CoverWidth / (float)size.Width, CoverHeight / (float)size.Height);
                        float sourceWidth = CoverWidth / scale, sourceHeight = CoverHeight / scale;
                        g.DrawImage(original,
                            new Rectangle(0, 0, CoverWidth, CoverHeight),
                            (size.Width - sourceWidth) / 2f,
                            (size.Height - sourceHeight) / 2f,
                            sourceWidth, sourceHeight, GraphicsUnit.Pixel, attributes);
                    }
                    return output;
                } catch {
                    output.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Checks three fixed header layouts in turn. The first needs at least 33 bytes and a fixed
        /// 16-byte prefix, then reads big-endian width and height at offsets 16 and 20. The second
        /// needs at least 54 bytes and a header size of 40 or more, then reads little-endian values
        /// at 18 and 22. Anything else throws.
        /// </summary>
        private static Size ReadDimensions(byte[] bytes)
        {
            if (bytes.Length >= 33
                && bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71
                && bytes[4] == 13 && bytes[5] == 10 && bytes[6] == 26 && bytes[7] == 10
                && ReadBigEndian(bytes, 8) == 13
                && bytes[12] == 73 && bytes[13] == 72 && bytes[14] == 68 && bytes[15] == 82)
                return new Size(ReadBigEndian(bytes, 16), ReadBigEndian(bytes, 20));
            if (bytes.Length >= 54 && bytes[0] == 66 && bytes[1] == 77
                && BitConverter.ToUInt32(bytes, 14) >= 40u) {
                int height = BitConverter.ToInt32(bytes, 22);
                // A negative height is stored as its absolute value. int.MinValue maps to 0
                // because Math.Abs would throw on it, and the caller rejects 0.
                return new Size(BitConverter.ToInt32(bytes, 18), height == int.MinValue ? 0 : Math.Abs(height));
            }
            // Relies on ReadCover's 10-byte minimum for these two reads. The loop below walks
            // length-prefixed segments until it finds a frame header or runs out of bytes.
            if (bytes[0] == 255 && bytes[1] == 216) {
                int offset = 2;
                while (offset < bytes.Length && bytes[offset++] == 255) {
                    while (offset < bytes.Length && bytes[offset] == 255) offset++;
                    if (offset >= bytes.Length) break;
                    int marker = bytes[offset++];
                    if (marker == 217 || marker == 218) break;
                    // Markers 1 and 208–215 have no length field, so scanning moves straight on to
                    // the next marker.
                    if (marker == 1 || (marker >= 208 && marker <= 215)) continue;
                    if (offset + 2 > bytes.Length) break;
                    int segment = bytes[offset] * 256 + bytes[offset + 1];
                    // A length under 2 or one past the end of the data stops the scan, which then
                    // ends in the format exception.
                    if (segment < 2 || offset + segment > bytes.Length) break;
                    // Frame segment: height is the big-endian value at bytes 3–4 and width at
                    // bytes 5–6 after the marker.
                    if (marker >= 192 && marker <= 207 && marker != 196 && marker != 200 && marker != 204 && segment >= 8)
                        return new Size(bytes[offset + 5] * 256 + bytes[offset + 6], bytes[offset + 3] * 256 + bytes[offset + 4]);
                    offset += segment;
                }
            }
            throw new InvalidDataException("请选择有效的 PNG、JPG 或 BMP 封面图片。");
        }

        private static int ReadBigEndian(byte[] bytes, int offset)
            => (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];

        /// <summary>
        /// Exception types treated as a bad or unreadable file rather than a program error; callers
        /// rethrow everything else.
        /// </summary>
        private static bool IsFileOrImageError(Exception error)
        {
            return error is IOException || error is InvalidDataException || error is UnauthorizedAccessException
                || error is ArgumentException || error is NotSupportedException
                || error is System.Runtime.InteropServices.ExternalException || error is OutOfMemoryException
                || error is SecurityException;
        }
    }
}
