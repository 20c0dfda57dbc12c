/*
 * Persists and checks the per-user evidence that governs who may restore the system's
 * visual-effect settings and when that ownership ends. SpiLegacyMigrationPlan turns old unowned
 * MatchVisualEffectsV1 receipts into a sealed manifest. It checks that each receipt is still in
 * its source or restored shape, and it clears them only after a closure file matching that
 * manifest exists. SpiOwnerEvidence and SpiOwnerClaimEvidence reduce a settled or emptied receipt
 * index to digest pairs, and SpiManualClosureManifest writes and reads the sorted slot-to-digest
 * list behind a manual closure. SpiOwnerFileStore keeps all of these as small files beside the
 * owner record, writing each one through a flushed temporary file that is then moved into place.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics.Eventing;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Linq;

namespace PaviseApp
{
    #region Main App
    #region Quarantined legacy SPI migration

    /// <summary>
    /// Holds one migration: the user SID, a random nonce, 1 to 10 members keyed by slot, and the
    /// exact manifest bytes those values produce.
    /// </summary>
    sealed class SpiLegacyMigrationPlan
    {
        internal readonly string UserSid, Nonce;
        internal readonly byte[] Manifest;
        internal readonly SortedDictionary<string, SpiLegacyMigrationMember> Members;

        /// <summary>
        /// Validates the SID and nonce, then renders the manifest as three header lines plus one
        /// tab-separated line per member. Because Members is a SortedDictionary, the member lines
        /// come out in ordinal slot order, which makes the bytes canonical. The encoder writes no
        /// BOM and throws on invalid characters.
        /// </summary>
        SpiLegacyMigrationPlan(string sid, string nonce, SortedDictionary<string, SpiLegacyMigrationMember> members)
        {
            SpiOwnerIdentity.Sid(sid);
            SpiOwnerIdentity.Nonce(nonce);
            if (members.Count == 0 || members.Count > 10)
                throw new InvalidDataException("Legacy SPI migration member set is empty or oversized");
            UserSid = sid;
            Nonce = nonce;
            Members = members;
            var body = new StringBuilder("pavise-spi-legacy-migration-1\nuser_sid\t" + sid + "\nnonce\t" + nonce + "\n");
            foreach (var item in members.Values) {
                body.Append(item.Slot).Append('\t').Append(item.Target).Append('\t')
                    .Append(item.SourceHash).Append('\t').Append(item.TerminalHash).Append('\n');
            }
            Manifest = new UTF8Encoding(false, true).GetBytes(body.ToString());
        }

        /// <summary>
        /// Identifies a receipt by the digest of its exact visual serialization, so a change to any
        /// field that serialization covers gives a different hash.
        /// </summary>
        internal static string ReceiptHash(PerformanceActionStore.Receipt row)
        {
            return SpiOwnerRecord.Digest(Encoding.UTF8.GetBytes(PerformanceActionStore.ExactVisualBytes(row)));
        }

        /// <summary>
        /// Accepts only names listed in MatchVisualEffects.Effects as targets; anything else
        /// throws.
        /// </summary>
        static void ValidateTarget(string target)
        {
            foreach (var effect in MatchVisualEffects.Effects) if (effect.Name == target) return;
            throw new InvalidDataException("Unknown legacy SPI target");
        }

        /// <summary>
        /// With resume, the manifest already on disk is re-read instead of rebuilt, so an
        /// interrupted migration keeps its first nonce and members. Otherwise each row must be an
        /// unowned, unrestored MatchVisualEffectsV1 receipt with Original "0" or "1" and Expected
        /// "0". Its current hash becomes SourceHash, and the hash of the row it becomes once
        /// restored becomes TerminalHash. In both cases RequireAllCurrent checks the live store
        /// against the plan before it is returned.
        /// </summary>
        internal static SpiLegacyMigrationPlan Prepare(string sid, SpiOwnerFileStore store,
            IList<PerformanceActionStore.Receipt> rows, bool resume)
        {
            SpiLegacyMigrationPlan plan;
            if (resume) plan = Read(sid, store.ReadLegacy("legacy-migration.tsv"));
            else {
                var members = new SortedDictionary<string, SpiLegacyMigrationMember>(StringComparer.Ordinal);
                foreach (var row in rows) {
                    ValidateTarget(row.Target);
                    if (row.Id != "MatchVisualEffectsV1" || !String.IsNullOrEmpty(row.VisualOwner) ||
                        row.VisualRestored || (row.Original != "0" && row.Original != "1") ||
                        row.Expected != "0") {
                        throw new InvalidDataException("Unowned legacy SPI receipt is not the exact former reduced-effects shape");
                    }
                    // The terminal shape copies Original into Expected and marks the row committed
                    // and restored; for example, a row with Original "1" and Expected "0" maps to
                    // a terminal row with Expected "1".
                    var terminal = new PerformanceActionStore.Receipt { Id = row.Id, Target = row.Target,
                        Original = row.Original, Expected = row.Original, Committed = true, VisualRestored = true };
                    var item = new SpiLegacyMigrationMember(row.Target, ReceiptHash(row),
                        SpiOwnerRecord.Digest(Encoding.UTF8.GetBytes(PerformanceActionStore.Pack(terminal))));
                    if (members.ContainsKey(item.Slot)) throw new InvalidDataException("Duplicate legacy SPI receipt");
                    members.Add(item.Slot, item);
                }
                // A fresh nonce is drawn per prepared plan; the constructor enforces the member
                // count, so zero rows or more than ten throw there.
                plan = new SpiLegacyMigrationPlan(sid, Guid.NewGuid().ToString("N"), members);
            }
            plan.RequireAllCurrent();
            return plan;
        }

        /// <summary>
        /// Accepts stored bytes only if a plan rebuilt from their fields renders byte-for-byte the
        /// same manifest, so reordered lines or a differently written nonce are rejected. The 5 to
        /// 14 line bounds are three header lines, one to ten members, and the empty string after
        /// the final newline.
        /// </summary>
        internal static SpiLegacyMigrationPlan Read(string sid, byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > 32768)
                throw new InvalidDataException("Legacy SPI migration evidence missing");
            var lines = new UTF8Encoding(false, true).GetString(bytes).Split('\n');
            if (lines.Length < 5 || lines.Length > 14 || lines[0] != "pavise-spi-legacy-migration-1" ||
                lines[1] != "user_sid\t" + sid || !lines[2].StartsWith("nonce\t", StringComparison.Ordinal) ||
                lines[lines.Length - 1] != "") throw new InvalidDataException("Invalid legacy SPI migration header");
            var members = new SortedDictionary<string, SpiLegacyMigrationMember>(StringComparer.Ordinal);
            for (int i = 3; i < lines.Length - 1; i++) {
                var fields = lines[i].Split('\t');
                if (fields.Length != 4) throw new InvalidDataException("Invalid legacy SPI coordinate");
                ValidateTarget(fields[1]);
                var item = new SpiLegacyMigrationMember(fields[1], fields[2], fields[3]);
                // The first column must equal the slot the member derives from its target, and a
                // second line for an already seen slot is rejected.
                if (fields[0] != item.Slot || members.ContainsKey(item.Slot)) throw new InvalidDataException("Legacy SPI coordinate hash differs");
                members.Add(item.Slot, item);
            }
            SpiLegacyMigrationPlan result = new SpiLegacyMigrationPlan(sid,
                lines[2].Substring(6), members);
            if (!SpiOwnerRecord.Equal(result.Manifest, bytes)) throw new InvalidDataException("Noncanonical legacy SPI migration bytes");
            return result;
        }

        /// <summary>
        /// Finds the first live MatchVisualEffectsV1 receipt for the target and proves it belongs
        /// to this plan. It must still hash to SourceHash if unrestored, or to TerminalHash if
        /// restored, and its Original must reproduce both sealed digests. Returns that row; throws
        /// if the target is not a member or no receipt for it exists.
        /// </summary>
        internal PerformanceActionStore.Receipt Current(string target)
        {
            string slot = PerformanceActionStore.Slot("MatchVisualEffectsV1", target);
            SpiLegacyMigrationMember expected;
            if (!Members.TryGetValue(slot, out expected) || expected.Target != target)
                throw new InvalidDataException("Target is not in this exact legacy restore set");
            foreach (var row in PerformanceActionStore.All()) {
                if (row.Id != "MatchVisualEffectsV1" || row.Target != target) continue;
                if (!String.IsNullOrEmpty(row.VisualOwner) || (row.Original != "0" && row.Original != "1") ||
                    (!row.VisualRestored && row.Expected != "0") || (row.VisualRestored && row.Expected != row.Original))
                    throw new InvalidDataException("Legacy SPI receipt domain is invalid");
                string current = ReceiptHash(row);
                if (row.VisualRestored && current != expected.TerminalHash) throw new InvalidDataException("Legacy SPI receipt changed or was reassigned");
                if (!row.VisualRestored && current != expected.SourceHash) throw new InvalidDataException("Legacy SPI receipt changed or was reassigned");
                var terminal = new PerformanceActionStore.Receipt { Id = row.Id, Target = row.Target,
                    Original = row.Original, Expected = row.Original, Committed = true, VisualRestored = true };
                // Rebuilding the terminal row from the live Original ties TerminalHash to that
                // value, so a receipt whose Original changed from "0" to "1" cannot match.
                if (SpiOwnerRecord.Digest(Encoding.UTF8.GetBytes(PerformanceActionStore.Pack(terminal))) != expected.TerminalHash)
                    throw new InvalidDataException("Legacy terminal digest cannot bind these originals");
                // Every restored row must be bit-for-bit the terminal row already sealed.
                bool proven = false;
                // Both the uncommitted and the committed form of the former receipt are tried,
                // since either may be what SourceHash was taken from; one match is enough.
                foreach (bool committed in new[] { false, true }) {
                    var oldRow = new PerformanceActionStore.Receipt { Id = row.Id, Target = row.Target,
                        Original = row.Original, Expected = "0", Committed = committed };
                    if (SpiOwnerRecord.Digest(Encoding.UTF8.GetBytes(PerformanceActionStore.Pack(oldRow))) == expected.SourceHash)
                        proven = true;
                }
                if (!proven) throw new InvalidDataException("Legacy source digest is not the exact former receipt shape");
                return row;
            }
            throw new InvalidDataException("Registered legacy SPI original is missing before closure");
        }

        /// <summary>
        /// Every live MatchVisualEffectsV1 row must pass Current, and the number of such rows must
        /// equal the member count. For example, a three-member plan with only two rows left throws,
        /// so a missing receipt is never taken to mean nothing is left to restore.
        /// </summary>
        internal void RequireAllCurrent()
        {
            int count = 0;
            foreach (var row in PerformanceActionStore.All())
                if (row.Id == "MatchVisualEffectsV1") { Current(row.Target); count++; }
            if (count != Members.Count) throw new InvalidDataException("Legacy SPI snapshot is incomplete; absence is not no debt");
        }

        /// <summary>
        /// Renders the closure record: the owning SID, the digest of the whole manifest, and each
        /// member's slot with its terminal hash in slot order, so the closure commits to the exact
        /// migration it ends.
        /// </summary>
        internal byte[] ClosureBytes()
        {
            var body = new StringBuilder("pavise-spi-legacy-close-1\nuser_sid\t" + UserSid + "\nmigration\t" +
                SpiOwnerRecord.Digest(Manifest) + "\n");
            foreach (var item in Members.Values) body.Append(item.Slot).Append('\t').Append(item.TerminalHash).Append('\n');
            return new UTF8Encoding(false, true).GetBytes(body.ToString());
        }

        /// <summary>
        /// Clears legacy metadata only after the stored legacy-close.tsv equals ClosureBytes
        /// exactly. Every visual row is checked and collected first, so if any row is owned,
        /// unrestored, not a member or off its terminal hash, nothing is cleared. A false return
        /// from any later clear raises IOException.
        /// </summary>
        internal void ClearClosedMetadata(SpiOwnerFileStore store)
        {
            if (!SpiOwnerRecord.Equal(store.ReadLegacy("legacy-close.tsv"), ClosureBytes()))
                throw new InvalidDataException("Legacy SPI closure does not bind the migration members");
            var rows = new List<PerformanceActionStore.Receipt>();
            foreach (var row in PerformanceActionStore.All()) {
                if (row.Id != "MatchVisualEffectsV1") continue;
                SpiLegacyMigrationMember expected;
                if (!String.IsNullOrEmpty(row.VisualOwner) || !row.VisualRestored ||
                    !Members.TryGetValue(PerformanceActionStore.Slot(row.Id, row.Target), out expected) ||
                    ReceiptHash(row) != expected.TerminalHash)
                    throw new InvalidDataException("Closed legacy metadata is not an exact terminal member");
                rows.Add(row);
            }
            foreach (var row in rows)
                if (!PerformanceActionStore.ClearLegacyVisualTerminal(row))
                    throw new IOException("Legacy SPI terminal metadata cleanup is incomplete");
        }
    }

    /// <summary>
    /// Builds and parses the manual closure manifest: a header naming the stamp's manual receipt
    /// owner, then one slot-tab-digest line per receipt.
    /// </summary>
    static class SpiManualClosureManifest
    {
        static string Header(SpiOwnerStamp stamp)
        {
            return "pavise-manual-spi-close-1\nowner\t" + stamp.ManualReceiptOwner + "\n";
        }

        /// <summary>
        /// Lines are joined in the order given, with a trailing newline; no rows gives the header
        /// alone. Callers must pass rows already in ordinal order, because Read rejects any other
        /// order.
        /// </summary>
        internal static byte[] Bytes(SpiOwnerStamp stamp, IList<string> rows)
        {
            return new UTF8Encoding(false, true).GetBytes(Header(stamp) + (rows.Count == 0 ? "" :
                String.Join("\n", new List<string>(rows).ToArray()) + "\n"));
        }

        /// <summary>
        /// Reads the closed manifest through the closed owner's access and returns slot-to-digest
        /// pairs. The header must name that access's owner, and the text must end in a newline.
        /// Each line needs exactly two fields: a slot from the known effect list, ordinally greater
        /// than the previous slot (so duplicates also fail), and a 64-character lowercase hex
        /// digest.
        /// </summary>
        internal static IDictionary<string, string> Read(SpiOwnership.SpiOwnerAccess closedAccess)
        {
            var text = new UTF8Encoding(false, true).GetString(closedAccess.ReadClosedManifest());
            string header = Header(closedAccess.Stamp);
            if (!text.StartsWith(header, StringComparison.Ordinal) || !text.EndsWith("\n", StringComparison.Ordinal))
                throw new InvalidDataException("Closed manual SPI evidence has another owner");
            var slots = new HashSet<string>(StringComparer.Ordinal);
            foreach (var effect in MatchVisualEffects.Effects) slots.Add(PerformanceActionStore.Slot("MatchVisualEffectsV1", effect.Name));
            var rows = new Dictionary<string, string>(StringComparer.Ordinal);
            string previous = null;
            string body = text.Substring(header.Length);
            if (body.Length != 0) {
                foreach (var line in body.TrimEnd('\n').Split('\n')) {
                    var fields = line.Split('\t');
                    if (fields.Length != 2 || !slots.Contains(fields[0]) ||
                        rows.ContainsKey(fields[0]) || (previous != null && String.CompareOrdinal(previous, fields[0]) >= 0))
                        throw new InvalidDataException("Invalid closed manual SPI receipt coordinate");
                    SpiOwnerIdentity.Hash(fields[1]);
                    rows.Add(fields[0], fields[1]);
                    previous = fields[0];
                }
            }
            return rows;
        }
    }

    /// <summary>
    /// Digest pair proving a closed owner's slot was left without MatchVisualEffectsV1 receipts:
    /// the digest of the closed record, and the digest of a fixed marker line followed by the
    /// record's user SID.
    /// </summary>
    sealed class SpiOwnerClaimEvidence
    {
        internal readonly string ClosedDigest;
        internal readonly string ClearedReceiptDigest;

        /// <summary>
        /// Takes an already parsed record that must be in the Closed phase; any remaining
        /// MatchVisualEffectsV1 row, in any state or ownership, refuses the claim.
        /// </summary>
        internal static SpiOwnerClaimEvidence FromEmptyVisualIndex(SpiOwnerRecord closed)
        {
            if (closed == null || closed.Phase != SpiOwnerPhase.Closed) throw new InvalidDataException("Manual claim requires a verified closed SPI slot");
            foreach (var item in PerformanceActionStore.All())
                if (item.Id == "MatchVisualEffectsV1") throw new InvalidDataException("SPI owner still has manual recovery receipts");
            return new SpiOwnerClaimEvidence(SpiOwnerRecord.Digest(closed.Bytes()),
                SpiOwnerRecord.Digest(Encoding.UTF8.GetBytes("manual-visual-receipts-cleared-1\n" + closed.UserSid + "\n")));
        }

        // Post-cleanup manual owners must have no MatchVisualEffectsV1 rows.
        internal static SpiOwnerClaimEvidence FromClearedVisualReceipts(SpiOwnership.SpiOwnerAccess closedAccess)
        {
            // Requires access of Quiesced kind; the record comes through RecordForEvidence(true),
            // and the resulting evidence has the same form as FromEmptyVisualIndex.
            if (closedAccess == null || closedAccess.Stamp.Identity.Kind != SpiOwnerKind.Quiesced)
                throw new InvalidOperationException("Manual claim proof requires the previous closed owner");
            var closed = closedAccess.RecordForEvidence(true);
            foreach (var item in PerformanceActionStore.All())
                if (item.Id == "MatchVisualEffectsV1")
                    throw new InvalidDataException("Closed SPI owner still has uncleared terminal or foreign receipts");
            return new SpiOwnerClaimEvidence(SpiOwnerRecord.Digest(closed.Bytes()),
                SpiOwnerRecord.Digest(Encoding.UTF8.GetBytes("manual-visual-receipts-cleared-1\n" + closed.UserSid + "\n")));
        }

        SpiOwnerClaimEvidence(string closed, string cleared)
        {
            SpiOwnerIdentity.Hash(closed); SpiOwnerIdentity.Hash(cleared);
            ClosedDigest = closed; ClearedReceiptDigest = cleared;
        }
    }

    /// <summary>
    /// Digest pair proving a manual owner restored every visual effect: the digest of its record,
    /// and the digest returned when its closure manifest is published.
    /// </summary>
    sealed class SpiOwnerEvidence
    {
        internal readonly string OwnerDigest;
        internal readonly string EvidenceDigest;

        /// <summary>
        /// Only a Restore operation on a Quiesced owner qualifies. Each MatchVisualEffectsV1 row
        /// must belong to this owner's manual receipt owner and be committed and restored with
        /// Expected equal to Original, and the backend must read back that Original. The access is
        /// re-asserted before every readback. Rows are sorted ordinally before publishing because
        /// SpiManualClosureManifest.Read demands that order.
        /// </summary>
        internal static SpiOwnerEvidence FromRestoredVisualReceipts(SpiOwnership.SpiOwnerAccess access)
        {
            if (access == null || access.Operation != SpiOwnerOperation.Restore || access.Stamp.Identity.Kind != SpiOwnerKind.Quiesced)
                throw new InvalidOperationException("Manual closure requires the original restoration capability");
            var record = access.RecordForEvidence(false);
            var owner = access.Stamp.ManualReceiptOwner;
            var rows = new List<string>();
            foreach (var item in PerformanceActionStore.All())
                if (item.Id == "MatchVisualEffectsV1") {
                    if (item.VisualOwner != owner || !item.VisualRestored || !item.Committed || item.Expected != item.Original)
                        throw new InvalidDataException("Manual SPI receipt is not durably settled for this owner");
                    access.Assert(access.Stamp, false);
                    if (PerformanceActionBackend.Read(item.Id, item.Target) != item.Original)
                        throw new IOException("Original visual effect readback is not confirmed");
                    rows.Add(PerformanceActionStore.Slot(item.Id, item.Target) + "\t" +
                        SpiOwnerRecord.Digest(Encoding.UTF8.GetBytes(PerformanceActionStore.Pack(item))));
                }
            rows.Sort(StringComparer.Ordinal);
            string evidence = access.PublishClosure(SpiManualClosureManifest.Bytes(access.Stamp, rows));
            return new SpiOwnerEvidence(SpiOwnerRecord.Digest(record.Bytes()), evidence);
        }

        SpiOwnerEvidence(string owner, string evidence)
        {
            SpiOwnerIdentity.Hash(owner); SpiOwnerIdentity.Hash(evidence);
            OwnerDigest = owner; EvidenceDigest = evidence;
        }
    }

    /// <summary>
    /// Keeps the owner record and its sibling files (initialization, closure and legacy migration
    /// files) in one directory, checking each path for reparse points before use.
    /// </summary>
    sealed class SpiOwnerFileStore
    {
        internal const string InitializationSchema = "pavise-spi-initialization-3";
        internal readonly string PathName;
        /// <summary>
        /// Only absolute paths are accepted; the path is normalized before the reparse check, so
        /// the check and every later access use the same full path.
        /// </summary>
        internal SpiOwnerFileStore(string path)
        {
            if (String.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                throw new ArgumentException("SPI owner path must be absolute");
            PathName = Path.GetFullPath(path);
            CheckPath(PathName);
        }

        /// <summary>
        /// Builds the per-user location
        /// LocalApplicationData\PaviseAuto\SharedSpi\&lt;sid&gt;\visual-effects-owner.tsv; the SID
        /// is validated first, so only a canonical SID becomes a directory name.
        /// </summary>
        internal static string CanonicalPath(string sid)
        {
            SpiOwnerIdentity.Sid(sid);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (String.IsNullOrEmpty(local) || !Path.IsPathRooted(local))
                throw new IOException("Canonical SPI ownership storage unavailable");
            return Path.Combine(local, "PaviseAuto", "SharedSpi", sid, "visual-effects-owner.tsv");
        }

        static void CheckPath(string path)
        {
            NoReparse.CheckPath(path, "SPI ownership path crosses a reparse point");
        }

        internal byte[] Read() { return ReadFile(PathName); }

        /// <summary>
        /// Returns null when the file does not exist; otherwise returns the whole file, which must
        /// be 1 to 32768 bytes. Reading loops because one call may return fewer bytes than asked,
        /// and reaching end of stream before the buffer fills throws EndOfStreamException.
        /// </summary>
        static byte[] ReadFile(string path)
        {
            CheckPath(path);
            if (!File.Exists(path)) return null;
            // Other handles may read or delete the file while it is open, but not write to it.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) {
                if (stream.Length <= 0L || stream.Length > 32768L) throw new InvalidDataException("Invalid SPI owner snapshot size");
                byte[] bytes = new byte[(int)stream.Length];
                int count, offset = 0;
                while (offset < bytes.Length) {
                    count = stream.Read(bytes, offset, bytes.Length - offset);
                    if (count <= 0) throw new EndOfStreamException();
                    offset += count;
                }
                return bytes;
            }
        }

        /// <summary>
        /// Names each closure by stamp generation and token; for example, generation 3 gives
        /// close-3-&lt;token&gt;.tsv beside the owner file. Invariant culture keeps the number in
        /// plain digits.
        /// </summary>
        string ClosurePath(SpiOwnerStamp stamp)
        {
            if (stamp == null) throw new ArgumentNullException("stamp");
            return Path.Combine(Path.GetDirectoryName(PathName), "close-" + stamp.Generation.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "-" + stamp.Token + ".tsv");
        }
        internal byte[] ReadClosure(SpiOwnerStamp stamp) { return ReadFile(ClosurePath(stamp)); }
        internal byte[] ReadInitialization()
        {
            string directory = Path.GetDirectoryName(PathName);
            return ReadFile(Path.Combine(directory, "initialization.tsv"));
        }

        /// <summary>
        /// Allows only the two known legacy file names, so reads and writes through this path
        /// cannot reach any other file.
        /// </summary>
        string LegacyPath(string name)
        {
            string directory = Path.GetDirectoryName(PathName);
            if (name != "legacy-migration.tsv" && name != "legacy-close.tsv")
                throw new InvalidDataException("Unknown SPI migration metadata");
            return Path.Combine(directory, name);
        }
        internal byte[] ReadLegacy(string name)
        {
            return ReadFile(LegacyPath(name));
        }

        /// <summary>
        /// Returns the digest of the bytes whether they were already stored or newly written. New
        /// content goes to a uniquely named temp file created with CreateNew, is flushed through to
        /// disk, then moved into place. The finally block removes the temp file when the move did
        /// not happen.
        /// </summary>
        internal string PublishLegacy(string name, byte[] bytes)
        {
            string destination = LegacyPath(name);
            if (bytes == null || bytes.Length == 0 || bytes.Length > 32768)
                throw new InvalidDataException("Invalid SPI migration metadata size");
            // Migration/closure attachments are immutable. A valid prepared intent
            // must resume with the same exact bytes rather than overwrite them.
            byte[] existing = ReadFile(destination);
            if (existing != null) {
                if (!SpiOwnerRecord.Equal(existing, bytes)) throw new InvalidDataException("Immutable SPI migration metadata differs");
                return SpiOwnerRecord.Digest(bytes);
            }
            string temp = Path.Combine(Path.GetDirectoryName(destination), ".spi-legacy-" + Guid.NewGuid().ToString("N") + ".tmp");
            bool created = false;
            try {
                CheckPath(temp);
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    created = true; stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
                }
                CheckPath(destination);
                File.Move(temp, destination);
                return SpiOwnerRecord.Digest(bytes);
            } finally { if (created && File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Unlike PublishLegacy, an existing initialization file is always an error, even with
        /// identical bytes, so initialization succeeds once per directory.
        /// </summary>
        internal string PublishInitialization(byte[] bytes)
        {
            string directory = Path.GetDirectoryName(PathName);
            string destination = Path.Combine(directory, "initialization.tsv");
            if (bytes == null || bytes.Length == 0 || bytes.Length > 32768 || ReadFile(destination) != null)
                throw new InvalidDataException("SPI initialization evidence is absent, invalid or already exists");
            string temp = Path.Combine(Path.GetDirectoryName(destination), ".spi-init-" + Guid.NewGuid().ToString("N") + ".tmp");
            bool created = false;
            try {
                CheckPath(temp);
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    created = true;
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                CheckPath(destination);
                File.Move(temp, destination);
                return SpiOwnerRecord.Digest(bytes);
            } finally { if (created && File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Checks the initialization file against the SID and the record. A schema-2 file of eight
        /// lines has its known_root64 and root_ledger lines dropped and is then checked as schema
        /// 3. Schema 3 needs exactly six lines: schema, user_sid, nonce, legacy_closure, the fixed
        /// main lease line, and the empty string after the last newline. legacy_closure is either
        /// "none" or the digest of a still-present, unchanged legacy-close.tsv.
        /// </summary>
        internal void ValidateInitialization(string sid, SpiOwnerRecord record)
        {
            byte[] bytes = ReadInitialization();
            if (bytes == null) throw new InvalidDataException("SPI owner initialization evidence is missing");
            var lines = new List<string>(new UTF8Encoding(false, true).GetString(bytes).Split('\n'));
            if (lines.Count == 8 && lines[0] == "pavise-spi-initialization-2") {
                if (!lines[3].StartsWith("known_root64\t", StringComparison.Ordinal) ||
                    !lines[4].StartsWith("root_ledger\t", StringComparison.Ordinal))
                    throw new InvalidDataException("Invalid SPI owner initialization evidence");
                lines.RemoveRange(3, 2);
                lines[0] = InitializationSchema;
            }
            if (lines.Count != 6 || lines[0] != InitializationSchema || lines[1] != "user_sid\t" + sid ||
                !lines[2].StartsWith("nonce\t", StringComparison.Ordinal) ||
                !lines[3].StartsWith("legacy_closure\t", StringComparison.Ordinal) ||
                lines[4] != "main\toriginal-single-instance-lease-v1" || lines[5] != "")
                throw new InvalidDataException("Invalid SPI owner initialization evidence");
            SpiOwnerIdentity.Nonce(lines[2].Substring("nonce\t".Length));
            string legacy = lines[3].Substring("legacy_closure\t".Length);
            if (legacy != "none") {
                SpiOwnerIdentity.Hash(legacy);
                byte[] closure = ReadLegacy("legacy-close.tsv");
                if (closure == null || SpiOwnerRecord.Digest(closure) != legacy)
                    throw new InvalidDataException("SPI legacy closure attachment is missing or changed");
            }
            // For the generation-0 record, the closure digest must equal the digest of the file's
            // raw bytes rather than the rewritten lines, so a schema-2 file is compared as stored.
            if (record.Generation == 0L && SpiOwnerRecord.Digest(bytes) != record.ClosureDigest)
                throw new InvalidDataException("Initial closed slot differs from bootstrap evidence");
        }

        /// <summary>
        /// Applies the same create-once rule as PublishLegacy, keyed by the stamp's closure path:
        /// identical bytes return the digest, different bytes throw.
        /// </summary>
        internal string PublishClosure(SpiOwnerStamp stamp, byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > 32768)
                throw new InvalidDataException("Invalid SPI closure manifest size");
            string path = ClosurePath(stamp); CheckPath(path);
            byte[] existing = ReadFile(path);
            if (existing != null) {
                if (!SpiOwnerRecord.Equal(existing, bytes)) throw new InvalidDataException("Immutable SPI closure manifest differs");
                return SpiOwnerRecord.Digest(bytes);
            }
            string temp = Path.Combine(Path.GetDirectoryName(path), ".spi-close-" + Guid.NewGuid().ToString("N") + ".tmp");
            bool created = false;
            try {
                CheckPath(temp);
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    created = true; stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
                }
                CheckPath(path);
                File.Move(temp, path);
                return SpiOwnerRecord.Digest(bytes);
            } finally { if (created && File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Compare-and-swap publication of the owner record. The new bytes must parse as a record,
        /// and the file on disk must equal expected both before the temp file is written and again
        /// just before the swap, so a change made in between aborts. A null expected is the
        /// creation case and uses File.Move; otherwise File.Replace swaps the file in without a
        /// backup.
        /// </summary>
        internal void Publish(byte[] expected, byte[] after)
        {
            CheckPath(PathName);
            SpiOwnerRecord.Parse(after);
            if (!SpiOwnerRecord.Equal(expected, Read())) throw new InvalidOperationException("SPI owner snapshot changed before publication");
            string directory = Path.GetDirectoryName(PathName), temp = Path.Combine(directory,
                ".spi-owner-" + Guid.NewGuid().ToString("N") + ".tmp");
            CheckPath(directory);
            // The directory is never created here; it must already exist.
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("SPI ownership directory must be explicitly initialized");
            bool created = false;
            try {
                CheckPath(temp);
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    created = true; stream.Write(after, 0, after.Length); stream.Flush(true);
                }
                CheckPath(PathName);
                if (!SpiOwnerRecord.Equal(expected, Read())) throw new InvalidOperationException("SPI owner snapshot changed during publication");
                if (expected == null) File.Move(temp, PathName); else File.Replace(temp, PathName, null);
            } finally { if (created && File.Exists(temp)) File.Delete(temp); }
        }

    }

    #endregion

    #endregion
}
