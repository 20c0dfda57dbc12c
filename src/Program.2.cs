/*
 * Keeps a per-user owner record for the shared SPI visual-effects slot in a strict text format,
 * and moves it through generations and the phases Held, RestoreOnly and Closed. SpiOwnerRecord
 * writes and parses the record. SpiOwnership does every read-check-publish step while holding a
 * per-user global mutex taken through its enter delegate, and passes the bytes it just read back
 * to SpiOwnerFileStore.Publish. Initialization writes a generation-0 Closed record. Claim opens
 * the next generation, and RestrictToRestore and Close advance it. Enter and EnterClosedMetadata
 * hand out a thread-bound SpiOwnerAccess, which keeps the mutex until it is disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace PaviseApp {
    /// <summary>
    /// Immutable snapshot of one owner link, whose constructor enforces the binding rules between
    /// generation, phase, owner stamp and closure digest.
    /// </summary>
    internal sealed class SpiOwnerRecord {
        /// <summary>
        /// Must be the first line of the serialized record; Parse rejects any other first line.
        /// </summary>
        private const string Schema = "pavise-shared-spi-owner-1";
        internal readonly string UserSid, ClosureDigest;
        internal readonly long Generation;
        internal readonly SpiOwnerPhase Phase;
        internal readonly SpiOwnerStamp Owner;
        internal SpiOwnerRecord(string sid, long generation, SpiOwnerPhase phase, SpiOwnerStamp owner, string closureDigest) {
            SpiOwnerIdentity.Sid(sid);
            // Generation 0 is the uninitialized epoch: it must be Closed with no owner. For
            // example (sid, 0, Held, null) throws, while (sid, 3, Held, stamp with generation 3
            // and the same sid) passes.
            if(generation < 0L || (phase != SpiOwnerPhase.Held && phase != SpiOwnerPhase.RestoreOnly && phase != SpiOwnerPhase.Closed))
                throw new InvalidDataException("Invalid SPI slot phase");
            if((generation == 0L && (phase != SpiOwnerPhase.Closed || owner != null)) || (generation > 0L && (owner == null || owner.Generation != generation || owner.Identity.UserSid != sid)))
                throw new InvalidDataException("SPI owner generation binding differs");
            // Only a Closed record carries a closure digest, checked by SpiOwnerIdentity.Hash.
            // Held and RestoreOnly records must pass null or empty.
            if(phase == SpiOwnerPhase.Closed)
                SpiOwnerIdentity.Hash(closureDigest);
            else if(!String.IsNullOrEmpty(closureDigest)) throw new InvalidDataException("A held SPI link cannot claim closure");
            // A null digest is stored as empty, so Bytes always writes a closure field.
            UserSid = sid; Generation = generation; Phase = phase; Owner = owner; ClosureDigest = closureDigest ?? "";
        }
        /// <summary>
        /// Writes the schema line, then twelve label-tab-value lines in a fixed order, each ending
        /// in a newline. root64 through arming are always written empty, and a missing owner is
        /// written as kind "none" with an empty nonce and token.
        /// </summary>
        internal byte[] Bytes() {
            SpiOwnerIdentity i = Owner == null ? null : Owner.Identity;
            String s = Schema + "\nuser_sid\t" + UserSid + "\ngeneration\t" + Generation.ToString(CultureInfo.InvariantCulture) + "\nphase\t" + Phase + "\nkind\t" + (i == null ? "none" : i.Kind.ToString()) + "\nowner_nonce\t" + (i == null ? "" : i.OwnerNonce) + "\ntoken\t" + (Owner == null ? "" : Owner.Token) + "\nroot64\t\nrun\t\ntrial\t\nreceipt64\t\narming\t\nclosure\t" + ClosureDigest + "\n";
            // No byte-order mark, and throws instead of substituting invalid characters, so the
            // output stays comparable byte for byte with Parse input.
            return new UTF8Encoding(false, true).GetBytes(s);
        }
        internal static SpiOwnerRecord Parse(byte[] bytes) {
            // The 32768-byte cap bounds decoding before any splitting happens.
            if(bytes == null || bytes.Length == 0 || bytes.Length > 32768) throw new InvalidDataException("SPI owner link missing or oversized");
            var lines = new UTF8Encoding(false, true).GetString(bytes).Split('\n');
            string[] labels = new string[] { "user_sid", "generation", "phase", "kind", "owner_nonce", "token", "root64", "run", "trial", "receipt64", "arming", "closure" };
            // Schema line, twelve fields and the empty string after the final newline give exactly
            // 14 pieces. A missing trailing newline or an extra line is rejected.
            if(lines.Length != labels.Length + 2 || lines[0] != Schema || lines[lines.Length - 1] != "") throw new InvalidDataException("Incomplete SPI owner link");
            var v = new string[labels.Length];
            for(int i=0;i<labels.Length;i++) {
                string prefix = labels[i] + "\t";
                // Each line must start with its own label and tab and contain no further tab, so
                // field order is fixed and values cannot hold tabs.
                if(!lines[i+1].StartsWith(prefix, StringComparison.Ordinal) || lines[i+1].IndexOf('\t', prefix.Length) >= 0) throw new InvalidDataException("Invalid SPI owner link field order");
                v[i] = lines[i+1].Substring(prefix.Length);
            }
            long generation;
            SpiOwnerPhase phase;
            // NumberStyles.None rejects signs and spaces, and the round-trip comparison rejects
            // forms like "007". The ToString comparison also rejects numeric phase text such as
            // "1", which Enum.TryParse would otherwise accept.
            if(!Int64.TryParse(v[1], NumberStyles.None, CultureInfo.InvariantCulture, out generation) || generation.ToString(CultureInfo.InvariantCulture) != v[1] || !Enum.TryParse<SpiOwnerPhase>(v[2], out phase) || phase.ToString() != v[2]) throw new InvalidDataException("Noncanonical SPI owner generation/phase");
            // Indices 6 to 10 are root64, run, trial, receipt64 and arming, which must stay empty.
            for(int i=6;i<=10;i++) if(v[i].Length != 0) throw new InvalidDataException("Retired SPI owner fields must stay empty");
            SpiOwnerStamp owner = null;
            // With kind "none", the nonce and token must be empty. Otherwise a stamp is rebuilt
            // from the generation, token, kind, sid and nonce, and the SpiOwnerStamp and
            // SpiOwnerIdentity constructors validate them.
            if(v[3] != "none") {
                SpiOwnerKind kind;
                if(!Enum.TryParse<SpiOwnerKind>(v[3], out kind) || kind.ToString() != v[3]) throw new InvalidDataException("Unknown SPI owner kind");
                owner = new SpiOwnerStamp(generation, v[5], new SpiOwnerIdentity(kind, v[0], v[4]));
            } else for(int i=4;i<=5;i++) if(v[i].Length != 0) throw new InvalidDataException("Initial SPI slot carries an owner");
            var parsed = new SpiOwnerRecord(v[0], generation, phase, owner, v[11]);
            // Re-serializing and comparing makes Bytes the only accepted form, so any stored
            // variant that Bytes would not reproduce is refused.
            if(!Equal(parsed.Bytes(), bytes)) throw new InvalidDataException("Noncanonical SPI owner bytes");
            return parsed;
        }
        /// <summary>
        /// Two nulls are equal, and one null is not. Otherwise it compares lengths, then stops at
        /// the first differing byte.
        /// </summary>
        internal static bool Equal(byte[] left, byte[] right) {
            if(left == null || right == null) return left == right;
            if(left.Length != right.Length) return false;
            for(int i=0;i<left.Length;i++) if(left[i] != right[i]) return false;
            return true;
        }
        internal static string Digest(byte[] bytes) {
            // SHA-256 rendered as 64 lowercase hex characters without separators, the form
            // compared against OwnerDigest, ClosedDigest and ClosureDigest.
            using(var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }

    internal static class SpiOwnerRecordExtensions {
        internal static bool OwnerMatches(this SpiOwnerRecord record, SpiOwnerStamp stamp) {
            // A generation-0 record has no owner, so it never matches any stamp.
            return record.Owner != null && record.Owner.Same(stamp);
        }
    }

    /// <summary>
    /// Owner-link operations for one user's store. Each public step re-reads and re-validates the
    /// file inside the mutex gate instead of trusting earlier reads.
    /// </summary>
    internal sealed class SpiOwnership {
        private readonly SpiOwnerFileStore store;
        private readonly string sid;
        private readonly Func<IDisposable> enter;
        private readonly bool isolatedStore;
        /// <summary>
        /// Thread-static, so each thread holds at most one capability. Enter and
        /// EnterClosedMetadata refuse to nest on a thread that already has one.
        /// </summary>
        [ThreadStatic] private static SpiOwnerAccess current;
        /// <summary>
        /// Also true while a closed-metadata capability is open, not only a held one.
        /// </summary>
        internal static bool HasHeldCapability { get { return current != null; } }
        internal void InitializeFreshFromMain(SharedSpiBootstrap.BootstrapProof proof) {
            if(proof == null || proof.UserSid != sid || !String.Equals(proof.StorePath, store.PathName, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("SPI bootstrap proof belongs to another store or user");
            // The proof is re-checked after the gate is acquired and after each write, so a proof
            // that stops being current halts the sequence before its next step.
            proof.RequireCurrent();
            using(enter()) {
                proof.RequireCurrent();
                // A visual receipt existing before the first commit means state already changed
                // outside this sequence, so initialization refuses.
                foreach(var receipt in PerformanceActionStore.All()) if(receipt.Id == "MatchVisualEffectsV1")
                    throw new InvalidDataException("Visual recovery appeared before SPI bootstrap commit");
                string parent = Path.GetDirectoryName(store.PathName);
                NoReparse.CheckPath(parent);
                // Initialization is one-shot: an existing parent directory, including one left by
                // an interrupted run, makes every later call throw.
                if(Directory.Exists(parent) || File.Exists(parent))
                    throw new InvalidDataException("SPI owner directory already exists; initialization cannot be repaired or repeated");
                Directory.CreateDirectory(parent);
                NoReparse.CheckPath(parent);
                // Order matters: the initialization file is published first, and the digest it
                // returns becomes the closure of the generation-0 Closed record, which is then
                // read back and validated.
                String closure = store.PublishInitialization(proof.InitializationBytes("none"));
                proof.RequireCurrent();
                // null as the prior bytes because no owner file exists yet.
                store.Publish(null, new SpiOwnerRecord(sid, 0L, SpiOwnerPhase.Closed, null, closure).Bytes());
                proof.RequireCurrent();
                store.ValidateInitialization(sid, SpiOwnerRecord.Parse(store.Read()));
            }
        }
        internal void InitializeLegacyFromMain(SharedSpiBootstrap.BootstrapProof proof) {
            if(proof == null || proof.Migration == null || proof.UserSid != sid || !String.Equals(proof.StorePath, store.PathName, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Legacy upgrade proof differs from the original store/user");
            proof.RequireCurrent();
            using(enter()) {
                proof.RequireCurrent();
                String parent = Path.GetDirectoryName(store.PathName);
                NoReparse.CheckPath(parent);
                // Refuses once an owner file or initialization file exists. Upgrade may only
                // continue a run that stopped before those were written.
                if(File.Exists(store.PathName) || store.ReadInitialization() != null)
                    throw new InvalidDataException("Legacy upgrade cannot repair an existing or interrupted initialized owner");
                bool canonicalExisted = Directory.Exists(parent);
                // An existing directory is accepted only if it holds this exact migration
                // manifest, which lets an interrupted upgrade run again.
                if(canonicalExisted && !SpiOwnerRecord.Equal(store.ReadLegacy("legacy-migration.tsv"), proof.Migration.Manifest))
                    throw new InvalidDataException("Existing canonical directory is not this exact upgrade transaction");
                proof.Migration.RequireAllCurrent();
                if(!canonicalExisted) { Directory.CreateDirectory(parent); NoReparse.CheckPath(parent); }
                store.PublishLegacy("legacy-migration.tsv", proof.Migration.Manifest);
                proof.RequireCurrent();
                using(var restore = new SharedSpiLegacyMigration.PrimitiveScope(proof)) {
                    // Every member is restored first, and only then is every receipt re-read and
                    // checked against the backend value, so a later restore that disturbed an
                    // earlier one is still caught.
                    foreach(var member in proof.Migration.Members.Values)
                        if(!PerformanceActionStore.RestoreLegacyVisualBeforeInitialization(proof.Migration.Current(member.Target))) throw new IOException("Legacy visual original restoration remains unconfirmed");
                    foreach(var member in proof.Migration.Members.Values) {
                        var receipt = proof.Migration.Current(member.Target);
                        if(!receipt.VisualRestored || PerformanceActionBackend.Read(receipt.Id, receipt.Target) != receipt.Original)
                            throw new IOException("Legacy original readback changed before initialization");
                    }
                }
                // Digest chain: the legacy-close digest is embedded in the initialization bytes,
                // whose digest becomes the closure of the generation-0 record.
                String closure = store.PublishLegacy("legacy-close.tsv", proof.Migration.ClosureBytes());
                proof.RequireCurrent();
                String initClosure = store.PublishInitialization(proof.InitializationBytes(closure));
                proof.RequireCurrent();
                store.Publish(null, new SpiOwnerRecord(sid, 0L, SpiOwnerPhase.Closed, null, initClosure).Bytes());
                proof.RequireCurrent();
                store.ValidateInitialization(sid, SpiOwnerRecord.Parse(store.Read()));
                // Closed migration metadata is cleared only after the new record has been
                // validated.
                proof.Migration.ClearClosedMetadata(store);
            }
        }
        internal void FinishLegacyMetadataFromMain(Program.MainInstanceBootstrapLease originalMain) {
            originalMain.RequireCurrent();
            using(enter()) {
                originalMain.RequireCurrent();
                SpiOwnerRecord record = SpiOwnerRecord.Parse(store.Read());
                RequireUser(record);
                store.ValidateInitialization(sid, record);
                string initialization = new UTF8Encoding(false, true).GetString(store.ReadInitialization());
                if(initialization.Contains("legacy_closure\tnone\n")) return; // fresh install already completed metadata GC
                bool receiptsPresent = false;
                // Only receipts with this Id and no VisualOwner count as leftovers of the legacy
                // migration.
                foreach(var receipt in PerformanceActionStore.All())
                    if(receipt.Id == "MatchVisualEffectsV1" && String.IsNullOrEmpty(receipt.VisualOwner)) receiptsPresent = true;
                if(receiptsPresent) {
                    // Closed-link metadata cleanup may only finish the exact
                    // original initialization; a later owner epoch cannot adopt leftovers.
                    if(record.Generation != 0L || record.Phase != SpiOwnerPhase.Closed || record.Owner != null) throw new InvalidDataException("Legacy leftovers cannot be adopted by a later owner epoch");
                    // Reloads the plan from the stored manifest rather than from any in-memory
                    // proof.
                    SpiLegacyMigrationPlan plan = SpiLegacyMigrationPlan.Read(sid, store.ReadLegacy("legacy-migration.tsv"));
                    plan.ClearClosedMetadata(store);
                }
            }
        }
        internal SpiOwnerStamp ClaimManualFromClosed(SpiOwnerRecord expected) {
            using(enter()) {
                var record = SpiOwnerRecord.Parse(store.Read());
                RequireUser(record);
                // The caller's expected record must equal the stored Closed record byte for byte,
                // so any change since the caller read it aborts admission.
                if(expected == null || record.Phase != SpiOwnerPhase.Closed || !SpiOwnerRecord.Equal(expected.Bytes(), record.Bytes()))
                    throw new InvalidOperationException("SPI owner changed before manual admission");
                if(record.Owner != null && record.Owner.Identity.Kind == SpiOwnerKind.LegacyManual)
                    throw new InvalidOperationException("Legacy ownership cannot be silently adopted");
                if(record.Owner != null && record.Owner.Identity.Kind == SpiOwnerKind.Manual) {
                    // Before a new manual owner is admitted, a previous manual owner's terminal
                    // metadata must be cleared under a closed-metadata capability. Each nested
                    // enter call acquires the same named mutex again on this thread and releases
                    // it when disposed.
                    using(SpiOwnerAccess closed = EnterClosedMetadata(record.Owner))
                        if(!PerformanceActionStore.ClearVisualTerminalAfterClose(closed))
                            throw new InvalidOperationException("Closed SPI owner still has terminal metadata to settle");
                }
                // Each manual claim gets a fresh 32-hex-digit nonce, so it never equals the closed
                // identity that Claim refuses to reclaim.
                return Claim(record, new SpiOwnerIdentity(SpiOwnerKind.Manual, sid, Guid.NewGuid().ToString("N")), SpiOwnerClaimEvidence.FromEmptyVisualIndex(record));
            }
        }
        internal static void RequireManualPrimitive(bool writing) {
            // Requires this thread's capability to belong to a Manual owner. Assert then re-reads
            // the file and rejects metadata capabilities.
            if(current == null || current.Stamp.Identity.Kind != SpiOwnerKind.Manual) throw new InvalidOperationException("Manual SPI primitive has no original owner capability");
            current.Assert(current.Stamp, writing);
        }
        internal SpiOwnership(SpiOwnerFileStore store, string userSid) : this(store, userSid, false) { }
        private SpiOwnership(SpiOwnerFileStore store, string userSid, bool isolated) {
            if(store == null) throw new ArgumentNullException("store");
            SpiOwnerIdentity.Sid(userSid);
            // The internal constructor passes false, so the store must sit at the canonical
            // per-user path, and RequireUser also validates initialization.
            if(!isolated && !String.Equals(store.PathName, SpiOwnerFileStore.CanonicalPath(userSid), StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("SPI owner store is not the canonical per-user location");
            this.store = store; this.sid = userSid; this.isolatedStore = isolated; this.enter = delegate() { return EnterGlobal(userSid); };
        }
        private static IDisposable EnterGlobal(string userSid) {
            // The current process identity must match the store's user before any mutex is opened.
            using(var current = WindowsIdentity.GetCurrent()) if(current.User == null || current.User.Value != userSid) throw new UnauthorizedAccessException("SPI owner user changed");
            var sid = new SecurityIdentifier(userSid);
            bool created;
            // The mutex name includes the user SID, so each user gets a separate gate; it is
            // opened or created with user-specific security.
            var mutex = new Mutex(false, @"Global\Pavise.SharedSpi.VisualEffects." + userSid, out created, UserMutexSecurity.Create(sid));
            bool acquired = false;
            try {
                // The mutex security is verified before waiting and again after acquiring.
                UserMutexSecurity.Verify(mutex.GetAccessControl(), sid);
                try { acquired = mutex.WaitOne(3000); }
                catch(AbandonedMutexException) { acquired = true; }
                if(!acquired) throw new TimeoutException("Shared SPI mutation gate timed out; owner remains pending");
                UserMutexSecurity.Verify(mutex.GetAccessControl(), sid);
                return new HeldMutex(mutex);
            } catch {
                // On any failure the mutex is released only if it was acquired, and the handle is
                // always disposed.
                try { if(acquired) mutex.ReleaseMutex(); } finally { mutex.Dispose(); }
                throw;
            }
        }
        /// <summary>
        /// Releases and disposes once; a second Dispose does nothing.
        /// </summary>
        private sealed class HeldMutex : IDisposable { private Mutex value; internal HeldMutex(Mutex mutex) { value = mutex; } public void Dispose() { if(value == null) return; try { value.ReleaseMutex(); } finally { value.Dispose(); value = null; } } }
        /// <summary>
        /// Checks the record's SID against this instance, and for non-isolated stores also checks
        /// that the initialization matches.
        /// </summary>
        private void RequireUser(SpiOwnerRecord record) { if(record == null || record.UserSid != sid) throw new UnauthorizedAccessException("SPI link is absent or belongs to another user"); if(!isolatedStore) store.ValidateInitialization(sid, record); }
        /// <summary>
        /// Closure evidence must carry the SHA-256 of the exact current record bytes.
        /// </summary>
        private static void RequireEvidence(SpiOwnerRecord record, SpiOwnerEvidence evidence) { if(evidence == null || evidence.OwnerDigest != SpiOwnerRecord.Digest(record.Bytes())) throw new InvalidDataException("SPI closure evidence is not bound to this exact owner state"); }
        internal SpiOwnerRecord Read() { using(enter()) { var record = SpiOwnerRecord.Parse(store.Read()); RequireUser(record); return record; } }
        internal SpiOwnerStamp Claim(SpiOwnerRecord expectedClosed, SpiOwnerIdentity identity, SpiOwnerClaimEvidence evidence) {
            if(identity == null || identity.UserSid != sid) throw new UnauthorizedAccessException("SPI claim user differs");
            using(enter()) {
                var record = SpiOwnerRecord.Parse(store.Read()); RequireUser(record);
                // The caller must have seen this exact Closed record; a record changed since then
                // is rejected.
                if(expectedClosed == null || !SpiOwnerRecord.Equal(record.Bytes(), expectedClosed.Bytes()) || record.Phase != SpiOwnerPhase.Closed) throw new InvalidOperationException("SPI owner has not been confirmed closed");
                if(evidence == null || evidence.ClosedDigest != SpiOwnerRecord.Digest(record.Bytes())) throw new InvalidDataException("SPI claim has no exact terminal receipt settlement proof");
                if(record.Owner != null && record.Owner.Identity.Same(identity)) throw new InvalidOperationException("A closed SPI identity cannot be reclaimed");
                // Stops the generation + 1 below from overflowing.
                if(record.Generation == Int64.MaxValue) throw new InvalidDataException("SPI ownership generation exhausted");
                var stamp = new SpiOwnerStamp(record.Generation + 1L, Guid.NewGuid().ToString("N"), identity);
                // For example, a Closed record at generation 4 becomes generation 5 with a new
                // token. A LegacyManual identity starts in RestoreOnly, and every other kind
                // starts in Held, with an empty closure.
                store.Publish(record.Bytes(), new SpiOwnerRecord(sid, stamp.Generation, identity.Kind == SpiOwnerKind.LegacyManual ? SpiOwnerPhase.RestoreOnly : SpiOwnerPhase.Held, stamp, "").Bytes());
                return stamp;
            }
        }
        internal void RestrictToRestore(SpiOwnerStamp expected) {
            // Metadata operations pass RequireHeld in Held and RestoreOnly. If the record is
            // already RestoreOnly nothing is published, so repeat calls are harmless.
            using(enter()) { var record = RequireHeld(expected, SpiOwnerOperation.Metadata); if(record.Phase != SpiOwnerPhase.RestoreOnly) store.Publish(record.Bytes(), new SpiOwnerRecord(sid, record.Generation, SpiOwnerPhase.RestoreOnly, record.Owner, "").Bytes()); }
        }
        internal void Close(SpiOwnerStamp expected, SpiOwnerEvidence evidence) {
            // Keeps the generation and owner and stores the evidence digest as the closure, so the
            // next Claim starts from this Closed record at generation + 1.
            using(enter()) { var record = RequireHeld(expected, SpiOwnerOperation.Restore); RequireEvidence(record, evidence); store.Publish(record.Bytes(), new SpiOwnerRecord(sid, record.Generation, SpiOwnerPhase.Closed, record.Owner, evidence.EvidenceDigest).Bytes()); }
        }
        private SpiOwnerRecord RequireHeld(SpiOwnerStamp expected, SpiOwnerOperation operation) {
            // Initial is refused in RestoreOnly. Restore and Metadata are accepted in both Held
            // and RestoreOnly, and no operation is accepted in Closed.
            if(operation != SpiOwnerOperation.Initial && operation != SpiOwnerOperation.Restore && operation != SpiOwnerOperation.Metadata) throw new InvalidDataException("Unknown SPI owner operation");
            var record = SpiOwnerRecord.Parse(store.Read()); RequireUser(record);
            if(expected == null || !record.OwnerMatches(expected) || record.Phase == SpiOwnerPhase.Closed || (operation == SpiOwnerOperation.Initial && record.Phase == SpiOwnerPhase.RestoreOnly)) throw new InvalidOperationException("SPI owner epoch changed, closed or is restore-only");
            return record;
        }
        /// <summary>
        /// Requires a Closed record whose owner is exactly the expected stamp, so a closed epoch's
        /// metadata cannot be touched after another claim.
        /// </summary>
        private SpiOwnerRecord RequireClosed(SpiOwnerStamp expected) { var record=SpiOwnerRecord.Parse(store.Read()); RequireUser(record); if(expected==null||record.Phase!=SpiOwnerPhase.Closed||!record.OwnerMatches(expected)) throw new InvalidOperationException("Terminal SPI metadata is not this closed epoch"); return record; }
        internal SpiOwnerAccess EnterClosedMetadata(SpiOwnerStamp expected) {
            // The gate is taken before the check and handed to the capability. It is released here
            // only if the check or the nesting test throws.
            IDisposable gate = enter();
            try {
                RequireClosed(expected);
                if(current != null) throw new InvalidOperationException("Nested SPI ownership capabilities are not allowed");
                return current = new SpiOwnerAccess(this, expected, SpiOwnerOperation.Metadata, gate, true);
            } catch { gate.Dispose(); throw; }
        }
        internal SpiOwnerAccess Enter(SpiOwnerStamp expected, SpiOwnerOperation operation) {
            IDisposable gate = enter();
            try {
                // RequireHeld runs inside the gate, so the phase cannot change between the check
                // and the capability becoming current.
                RequireHeld(expected, operation);
                if(current != null) throw new InvalidOperationException("Nested SPI ownership capabilities are not allowed");
                return current = new SpiOwnerAccess(this, expected, operation, gate, false);
            } catch { gate.Dispose(); throw; }
        }
        /// <summary>
        /// Capability bound to one thread, one stamp and one operation. It holds the mutex gate
        /// until disposed.
        /// </summary>
        internal sealed class SpiOwnerAccess : IDisposable {
            private readonly SpiOwnership owner; private IDisposable gate; private readonly bool closed;
            internal readonly SpiOwnerStamp Stamp; internal readonly SpiOwnerOperation Operation; private readonly int thread=Thread.CurrentThread.ManagedThreadId;
            internal SpiOwnerAccess(SpiOwnership owner, SpiOwnerStamp stamp, SpiOwnerOperation operation, IDisposable gate, bool closed=false) { this.owner=owner; Stamp=stamp; Operation=operation; this.gate=gate; this.closed=closed; }
            /// <summary>
            /// Metadata capabilities cannot drive primitives. Each call also re-reads the file, so
            /// a stamp that was current when entered must still hold.
            /// </summary>
            internal void Assert(SpiOwnerStamp expected, bool writing) { if(gate == null || !Object.ReferenceEquals(SpiOwnership.current,this) || thread != Thread.CurrentThread.ManagedThreadId || !Stamp.Same(expected) || Operation == SpiOwnerOperation.Metadata) throw new InvalidOperationException("SPI primitive has no exact held ownership capability"); owner.RequireHeld(Stamp, Operation); }
            /// <summary>
            /// requireClosed must match how the capability was opened; closed ones re-check
            /// RequireClosed, and the others re-check RequireHeld.
            /// </summary>
            internal void AssertMetadata(SpiOwnerStamp expected, bool requireClosed) { if(gate == null || !Object.ReferenceEquals(SpiOwnership.current,this) || thread != Thread.CurrentThread.ManagedThreadId || !Stamp.Same(expected) || requireClosed != closed) throw new InvalidOperationException("SPI metadata has no exact held ownership capability"); if(closed) owner.RequireClosed(Stamp); else owner.RequireHeld(Stamp, Operation); }
            internal SpiOwnerRecord RecordForEvidence(bool requireClosed) { AssertMetadata(Stamp, requireClosed); return requireClosed ? owner.RequireClosed(Stamp) : owner.RequireHeld(Stamp, Operation); }
            /// <summary>
            /// Only a non-closed Restore capability may publish closure bytes, and the store keys
            /// them by this stamp.
            /// </summary>
            internal string PublishClosure(byte[] bytes) { AssertMetadata(Stamp,false); if(Operation!=SpiOwnerOperation.Restore) throw new InvalidOperationException("Only restoration can publish SPI closure evidence"); return owner.store.PublishClosure(Stamp, bytes); }
            /// <summary>
            /// The stored closure bytes must hash to the ClosureDigest recorded when the epoch was
            /// closed.
            /// </summary>
            internal byte[] ReadClosedManifest() { var record=RecordForEvidence(true); byte[] bytes=owner.store.ReadClosure(Stamp); if(bytes==null||SpiOwnerRecord.Digest(bytes)!=record.ClosureDigest) throw new InvalidDataException("SPI closed manifest is missing or changed"); return bytes; }
            public void Dispose() {
                // Disposing on another thread, or while not current, throws and keeps the gate
                // held. Otherwise it clears current before releasing the mutex.
                if(gate != null) { if(thread!=Thread.CurrentThread.ManagedThreadId || !Object.ReferenceEquals(SpiOwnership.current,this)) throw new InvalidOperationException("SPI capability must close on its original thread"); SpiOwnership.current=null; var value=gate; gate=null; value.Dispose(); }
            }
        }
    }
    /// <summary>
    /// Names one owner epoch: a positive generation, a token checked by SpiOwnerIdentity.Nonce, and
    /// the owning identity.
    /// </summary>
    internal sealed class SpiOwnerStamp {
        internal readonly long Generation; internal readonly string Token; internal readonly SpiOwnerIdentity Identity;
        /// <summary>
        /// Produces "sid:generation:token:nonce", for example "…:5:token:nonce". Only Manual owners
        /// have this form, and FromManualReceiptOwner parses it back.
        /// </summary>
        internal string ManualReceiptOwner { get { if(Identity.Kind != SpiOwnerKind.Manual) throw new InvalidOperationException("Only a new manual owner stamps visual receipts"); return Identity.UserSid + ":" + Generation.ToString(CultureInfo.InvariantCulture) + ":" + Token + ":" + Identity.OwnerNonce; } }
        internal SpiOwnerStamp(long generation, string token, SpiOwnerIdentity identity) { if(generation <= 0L || identity == null) throw new InvalidDataException("Invalid SPI ownership generation"); SpiOwnerIdentity.Nonce(token); Generation = generation; Token = token; Identity = identity; }
        /// <summary>
        /// Equal only if generation, token and identity all match; an identity with a different
        /// nonce gives a different stamp.
        /// </summary>
        internal bool Same(SpiOwnerStamp other) { return other != null && Generation == other.Generation && Token == other.Token && Identity.Same(other.Identity); }
        /// <summary>
        /// Requires exactly four colon-separated parts and a canonical unsigned generation. The
        /// constructors then check generation &gt; 0 and the token and nonce.
        /// </summary>
        internal static SpiOwnerStamp FromManualReceiptOwner(string value) { var parts = (value ?? "").Split(':'); long generation; if(parts.Length != 4 || !Int64.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out generation) || generation.ToString(CultureInfo.InvariantCulture) != parts[1]) throw new InvalidDataException("Invalid manual SPI receipt epoch"); return new SpiOwnerStamp(generation, parts[2], new SpiOwnerIdentity(SpiOwnerKind.Manual, parts[0], parts[3])); }
    }
    internal sealed class StandbyCleanerActionHost : RoundPanel {
        /// <summary>
        /// Places each Toggle child at the right edge and centers it vertically, clamping to 0 when
        /// the panel is smaller than the toggle.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); foreach(Control row in Controls) if(row is Toggle) row.Location = new Point(Math.Max(0, ClientSize.Width - row.Width), Math.Max(0, (ClientSize.Height - row.Height) / 2)); }
        /// <summary>
        /// Uses the parent RoundPanel's fill, or Theme.Card with no such parent, so the host blends
        /// into the card. It then draws the backdrop or a solid fill.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { var parent = Parent as RoundPanel; Fill = parent == null ? Theme.Card : parent.Fill; if(Backdrop.AppliesTo(this)) Backdrop.PaintOnCard(e.Graphics, this, e.ClipRectangle); else using(var brush = new SolidBrush(Fill)) e.Graphics.FillRectangle(brush, e.ClipRectangle); }
        /// <summary>
        /// Left empty and base.OnPaint is not called, so none of the base class's own painting
        /// runs.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {}
    }
}
