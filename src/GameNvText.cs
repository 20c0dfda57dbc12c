/*
 * Provides hashing and the key-value text format used for game NVIDIA journals, plus a helper that
 * runs queued work with a single completion. Encode writes lines sorted by key, each a key, a tab
 * and a Base64 value. Decode parses those lines and requires that re-encoding reproduces the input
 * bytes. Create writes a new file and flushes it to disk. GameNvWorkerQueue makes the completion
 * callback run once, whether the work ran, the queue refused it, or queuing threw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PaviseApp {
    internal static class GameNvText {
        internal static string Hash(byte[] bytes) {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Accepts only 64 lowercase hex characters, the form Hash produces; uppercase hex is
        /// rejected.
        /// </summary>
        internal static bool IsHash(string value) { return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')); }
        internal static byte[] Encode(IDictionary<string,string> values) { return new UTF8Encoding(false, true).GetBytes(string.Concat(values.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(x.Value)) + "\n"))); }
        internal static Dictionary<string,string> Decode(byte[] bytes) {
            if (bytes == null || bytes.Length < 1 || bytes.Length > 1048576) throw new InvalidDataException("Invalid game NVIDIA journal size");
            Dictionary<string,string> values = new Dictionary<string,string>(StringComparer.Ordinal);
            foreach (string line in new UTF8Encoding(false,true).GetString(bytes).Split('\n')) {
                // Each line needs exactly one tab and a non-empty key, and a repeated key is
                // rejected rather than overwritten.
                if (line.Length == 0) continue; string[] p = line.Split('\t'); if (p.Length != 2 || p[0].Length == 0 || values.ContainsKey(p[0])) throw new InvalidDataException("Invalid game NVIDIA journal fields");
                values.Add(p[0], new UTF8Encoding(false,true).GetString(Convert.FromBase64String(p[1])));
            }
            // Re-encoding rejects unsorted keys, non-canonical Base64 and a missing final newline,
            // so each set of values has exactly one accepted byte form.
            if (!bytes.SequenceEqual(Encode(values))) throw new InvalidDataException("Noncanonical game NVIDIA journal");
            return values;
        }
        /// <summary>
        /// FileMode.CreateNew fails if the file already exists, and Flush(true) forces the data to
        /// disk before returning.
        /// </summary>
        internal static void Create(string path, byte[] bytes) { NoReparse.CheckPath(path); using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { stream.Write(bytes,0,bytes.Length); stream.Flush(true); } }
    }
    internal static class GameNvWorkerQueue {
        internal static bool TryQueue(Func<WaitCallback, bool> queue, Action work, Action complete) {
            if (queue == null || work == null || complete == null) throw new ArgumentNullException("Worker admission callbacks");
            int entry = 0, completed = 0;
            Action finish = delegate { if (Interlocked.Exchange(ref completed, 1) == 0) complete(); };
            WaitCallback callback = delegate {
                if (Interlocked.CompareExchange(ref entry, 1, 0) != 0) return;
                try { work(); } finally { finish(); }
            };
            // The entry flag settles the race: whichever sets it first, the callback (1) or the
            // refusal path (2), owns the single finish, so a callback that runs after a false or
            // thrown queue result does no work.
            try { if (queue(callback)) return true; }
            catch { if (Interlocked.CompareExchange(ref entry, 2, 0) == 0) finish(); throw; }
            if (Interlocked.CompareExchange(ref entry, 2, 0) == 0) finish();
            return false;
        }
    }
}
