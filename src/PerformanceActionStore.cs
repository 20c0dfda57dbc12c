/*
 * Keeps a durable receipt for each configuration address so that a later reset can put back the
 * value that was there before. Each receipt lives in its own settings key, which Slot derives from
 * the operation id and the upper-cased target. Its key name is also appended to a semicolon list,
 * so All finds it alongside the keys it enumerates by prefix. Change and ChangeVisualOwned save a
 * pending receipt before calling the write delegate, and they commit it only after a readback
 * satisfies the request. The restore methods act only while the stored text still equals the
 * packed receipt they were given, and all store access runs under one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PaviseApp {
    // Performance actions save the original state before changing configuration. This catalog stores only the
    // operation id, address, original value and the exact value written by Pavise.
    // Reset restores a key only while its value still matches our receipt: if the user changed it afterwards,
    // Pavise forgets its old ownership rather than overwrite newer configuration.
    internal static class PerformanceActionStore {
        /// <summary>
        /// Semicolon-separated list of receipt key names; Track adds a name here and Clear removes
        /// it.
        /// </summary>
        internal const string ListKey = "PerformanceActionReceiptsV1";

        /// <summary>
        /// Per-thread, so each caller reads the reason for its own last failed change rather than
        /// another thread's; each Change or ChangeVisualOwned call resets it to null.
        /// </summary>
        [ThreadStatic] static string lastChangeFailure;
        internal static string LastChangeFailure { get { return lastChangeFailure; } }
        /// <summary>
        /// Records the reason and returns false, so every failure path can be a single return
        /// expression.
        /// </summary>
        static bool ChangeFailed(string reason) { lastChangeFailure = reason; return false; }
        /// <summary>
        /// Serializes every read-modify-write of receipts and of the key list; Monitor locks are
        /// reentrant, which lets TryAll call All while already holding this one.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Original is the value seen before the first write, and Expected is the value written or
        /// about to be written; Committed stays false while a write is pending. VisualOwner and
        /// VisualRestored are only accepted on MatchVisualEffectsV1 receipts.
        /// </summary>
        internal sealed class Receipt {
            internal string Id, Target, Original, Expected;
            internal bool Committed;
            internal string VisualOwner;
            internal bool VisualRestored;
        }
        /// <summary>
        /// Hashes id, a newline and the upper-cased target with SHA-256 and renders the hash as 64
        /// upper-case hex digits, so the same address in any letter case maps to one key, and All
        /// can check the shape of every name.
        /// </summary>
        internal static string Slot(string id, string target) {
            using (SHA256 sha = SHA256.Create())
                return "PerformanceReceipt_" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id + "\n" + target.ToUpperInvariant()))).Replace("-", "");
        }
        /// <summary>
        /// Null is stored as an empty string, so null and empty cannot be told apart after a round
        /// trip.
        /// </summary>
        static string Encode(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? "")); }
        /// <summary>
        /// Throws FormatException on text that is not Base64, so a corrupted row makes Unpack and
        /// All fail instead of yielding garbage.
        /// </summary>
        static string Decode(string value) { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        // Public format: canonical Base64 UTF-8 strings, so retained ordinary-value receipts stay readable.
        // Owned visual receipts add only their recorded epoch identity and terminal marker; originals use the
        // existing two-value domain and every physical key carries the canonicalized configuration address.
        internal static string Pack(Receipt r) {
            // A restored visual receipt without an owner uses the six-field legacy terminal form,
            // which is only valid when it is committed and Original equals Expected and is 0 or 1.
            if (r.VisualRestored && string.IsNullOrEmpty(r.VisualOwner)) {
                if (r.Id != "MatchVisualEffectsV1" || !r.Committed || r.Original != r.Expected
                    || (r.Original != "0" && r.Original != "1")) throw new FormatException("Invalid legacy visual terminal receipt");
                return "visual-legacy-terminal1|1|" + Encode(r.Id) + "|" + Encode(r.Target) + "|"
                    + Encode(r.Original) + "|" + Encode(r.Expected);
            }
            // Any owner or restored flag selects the eight-field visual2 form; the owner epoch is
            // validated first, so a malformed visual receipt can never be packed or persisted.
            if (!string.IsNullOrEmpty(r.VisualOwner) || r.VisualRestored) {
                ValidateVisualOwner(r);
                return "visual2|" + (r.Committed ? "1" : "0") + "|" + Encode(r.Id) + "|" + Encode(r.Target) + "|"
                    + Encode(r.Original) + "|" + Encode(r.Expected) + "|" + Encode(r.VisualOwner) + "|"
                    + (r.VisualRestored ? "1" : "0");
            }
            // Plain receipts are a 0/1 commit flag followed by four Base64 fields: id, target,
            // original and expected.
            return (r.Committed ? "1" : "0") + "|" + Encode(r.Id) + "|" + Encode(r.Target) + "|" + Encode(r.Original) + "|" + Encode(r.Expected);
        }
        /// <summary>
        /// Requires the MatchVisualEffectsV1 id and 0/1 values, and for a restored receipt also a
        /// committed state with Expected equal to Original. The owner must have four
        /// colon-separated parts: a SID, a positive decimal version and two non-empty GUIDs in N
        /// format. Each part must round-trip to exactly the same text, so only one spelling of a
        /// given owner is accepted.
        /// </summary>
        static void ValidateVisualOwner(Receipt r) {
            if (r.Id != "MatchVisualEffectsV1" || (r.Original != "0" && r.Original != "1")
                || (r.Expected != "0" && r.Expected != "1") || (r.VisualRestored && (!r.Committed || r.Expected != r.Original)))
                throw new FormatException("Invalid owned visual effect receipt");
            string[] epoch = (r.VisualOwner ?? "").Split(':');
            long version;
            Guid install, operation;
            // For example, a version written as 007 parses to 7, but it fails the round-trip
            // comparison and is rejected.
            if (epoch.Length != 4 || !long.TryParse(epoch[1], NumberStyles.None, CultureInfo.InvariantCulture, out version)
                || version <= 0 || version.ToString(CultureInfo.InvariantCulture) != epoch[1]
                || !Guid.TryParseExact(epoch[2], "N", out install) || install == Guid.Empty || install.ToString("N") != epoch[2]
                || !Guid.TryParseExact(epoch[3], "N", out operation) || operation == Guid.Empty || operation.ToString("N") != epoch[3]
                || new System.Security.Principal.SecurityIdentifier(epoch[0]).Value != epoch[0])
                throw new FormatException("Invalid owned visual effect receipt epoch");
        }
        /// <summary>
        /// Dispatches on field count and leading tag. The two visual forms are packed again and
        /// compared with the input, so any encoding that does not reproduce the same text throws
        /// instead of being silently normalized.
        /// </summary>
        internal static Receipt Unpack(string text) {
            string[] f = (text ?? "").Split('|');
            if (f.Length == 6 && f[0] == "visual-legacy-terminal1" && f[1] == "1") {
                Receipt legacy = new Receipt { Id = Decode(f[2]), Target = Decode(f[3]), Original = Decode(f[4]),
                    Expected = Decode(f[5]), Committed = true, VisualRestored = true };
                if (Pack(legacy) != text) throw new FormatException("Noncanonical legacy visual terminal receipt");
                return legacy;
            }
            if (f.Length == 8 && f[0] == "visual2") {
                if ((f[1] != "0" && f[1] != "1") || (f[7] != "0" && f[7] != "1"))
                    throw new FormatException("Invalid owned visual effect receipt state");
                Receipt visual = new Receipt { Committed = f[1] == "1", Id = Decode(f[2]), Target = Decode(f[3]),
                    Original = Decode(f[4]), Expected = Decode(f[5]), VisualOwner = Decode(f[6]),
                    VisualRestored = f[7] == "1" };
                ValidateVisualOwner(visual);
                if (Pack(visual) != text) throw new FormatException("Noncanonical owned visual effect receipt");
                return visual;
            }
            // Anything else must be the five-field plain form with a 0 or 1 commit flag.
            if (f.Length != 5 || (f[0] != "0" && f[0] != "1"))
                throw new FormatException("Invalid performance receipt");
            return new Receipt { Committed = f[0] == "1", Id = Decode(f[1]), Target = Decode(f[2]), Original = Decode(f[3]), Expected = Decode(f[4]) };
        }
        /// <summary>
        /// Throws when the settings backend cannot load the key; a null value comes back as empty,
        /// which callers treat as no receipt.
        /// </summary>
        static string Read(string key) { string value; if (!Settings.TryLoadStr(key, out value)) throw new InvalidOperationException("Unreadable performance receipt"); return value ?? ""; }
        /// <summary>
        /// Counts a save as successful only if reading the key back yields exactly the saved text.
        /// </summary>
        static bool Save(string key, string value) { return Settings.SaveStrDurable(key, value) && Read(key) == value; }

        /// <summary>
        /// Gathers names from the tracked list and from stored names with the receipt prefix,
        /// deduplicated case-insensitively, then loads each one. A malformed name, an unreadable
        /// value or a receipt whose Slot does not match its key throws, so callers get every
        /// receipt or an exception.
        /// </summary>
        internal static List<Receipt> All() {
            lock (gate) {
            var result = new List<Receipt>(); var names = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in Read(ListKey).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) if (seen.Add(name)) names.Add(name);
            string[] stored; if (!Settings.TryLoadStoredNames("PerformanceReceipt_", out stored)) throw new InvalidOperationException("Unreadable performance receipt names");
            foreach (string storedName in stored) if (seen.Add(storedName)) names.Add(storedName);
            foreach (string key in names) {
                bool valid = key.StartsWith("PerformanceReceipt_", StringComparison.OrdinalIgnoreCase) && key.Length == "PerformanceReceipt_".Length + 64;
                for (int i = "PerformanceReceipt_".Length; valid && i < key.Length; i++) valid = (key[i] >= '0' && key[i] <= '9') || (key[i] >= 'a' && key[i] <= 'f') || (key[i] >= 'A' && key[i] <= 'F');
                if (!valid) throw new FormatException("Invalid performance receipt key: " + key);
                // Empty values are receipts that were already cleared, so they are skipped rather
                // than parsed.
                string text = Read(key); if (text.Length == 0) continue;
                Receipt receipt = Unpack(text);
                // Comparing the key with Slot of the decoded id and target keeps a row stored
                // under another key from being restored for the wrong address.
                if (string.IsNullOrEmpty(receipt.Id) || string.IsNullOrEmpty(receipt.Target)
                    || !string.Equals(key, Slot(receipt.Id, receipt.Target), StringComparison.OrdinalIgnoreCase))
                    throw new FormatException("Invalid performance receipt ownership: " + key);
                result.Add(receipt);
            }
            return result; }
        }
        /// <summary>
        /// Returns false at once instead of blocking when another thread holds the lock.
        /// </summary>
        internal static bool TryAll(out List<Receipt> receipts) {
            receipts = null; if (!Monitor.TryEnter(gate)) return false;
            try { receipts = All(); return true; } finally { Monitor.Exit(gate); }
        }
        /// <summary>
        /// Contains is case-sensitive here, but Slot always produces upper-case hex, so one address
        /// yields one list entry.
        /// </summary>
        static bool Track(string key) {
            List<string> list = new List<string>(Read(ListKey).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            if (!list.Contains(key)) list.Add(key);
            return Save(ListKey, string.Join(";", list.ToArray()));
        }
        /// <summary>
        /// With expected given, an already empty key counts as cleared, and any other differing
        /// text is left untouched and returns false. The value is emptied before the list entry is
        /// removed, so an interruption between the two saves leaves only an empty row, which All
        /// skips.
        /// </summary>
        static bool Clear(string key, string expected = null) {
            if (expected != null) { string current = Read(key); if (current.Length == 0) return true; if (current != expected) return false; }
            if (!Save(key, "")) return false;
            List<string> list = new List<string>(Read(ListKey).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)); list.Remove(key); return Save(ListKey, string.Join(";", list.ToArray()));
        }

        // Persist a pending record before the first write, so a crash/exit during the operation still leaves
        // reset able to restore. Only a complete operation is committed. Ownership is unique per id+target:
        // nested then Finish-first unwinding is safe, while interleaved changes retain newer configuration.
        internal static bool Change(string id, string target, string wanted, Func<string> read, Func<string, bool> write, Func<string, bool> satisfied) {
            // Same change flow without a reconcile step.
            return Change(id, target, wanted, read, write, satisfied, null);
        }
        /// <summary>
        /// Returns true without writing when the current value already satisfies the request,
        /// committing a pending receipt with that value. Otherwise it saves a pending receipt,
        /// writes, reads back and commits. Example with no receipt, current value 1 and wanted 0: a
        /// pending receipt with Original 1 and Expected 0 is saved, write("0") runs, and a readback
        /// of 0 is saved as committed.
        /// </summary>
        internal static bool Change(string id, string target, string wanted, Func<string> read, Func<string, bool> write, Func<string, bool> satisfied, Func<Receipt, string, Receipt> reconcile) {
            lock (gate) {
            lastChangeFailure = null;
            // observed keeps the raw stored text, so a later Clear empties the row only if it has
            // not changed in the meantime.
            string key = Slot(id, target), text = Read(key), observed = text, actual; Receipt r = text.Length == 0 ? null : Unpack(text);
            // Receipts carrying an owner or a restored flag belong to the visual paths and are
            // never modified here.
            if (r != null && (!string.IsNullOrEmpty(r.VisualOwner) || r.VisualRestored))
                return ChangeFailed("Owned visual receipts require the shared SPI capability path");
            actual = read();
            if (r != null && (r.Id != id || !string.Equals(r.Target, target, StringComparison.OrdinalIgnoreCase)))
                return ChangeFailed("Recovery record ownership does not match the target");
            if (satisfied(actual)) {
                if (r == null || r.Committed) return true;
                // Keeps the original from the first pending save; Expected becomes the value now
                // observed.
                return Save(key, Pack(new Receipt { Id = id, Target = target, Original = r.Original, Expected = actual, Committed = true }))
                    || ChangeFailed("Could not commit the recovery record");
            }
            bool reconciled = false;
            // The reconcile delegate may rewrite an older receipt for the current value. Its
            // result is kept only if a second read still matches the value it was computed from;
            // otherwise it retries with the newer value, up to three times.
            if (r != null && reconcile != null) {
                for (int attempt = 0; attempt < 3; attempt++) {
                    Receipt updated = reconcile(r, actual);
                    if (updated == null || updated.Id != id || !string.Equals(updated.Target, target, StringComparison.OrdinalIgnoreCase))
                        return ChangeFailed("Recovery snapshot cannot be reconciled");
                    string proposed = read();
                    if (proposed != actual) { actual = proposed; continue; }
                    if (!Track(key) || !Save(key, Pack(updated))) return ChangeFailed("Could not save the reconciled recovery record");
                    r = updated;
                    reconciled = true;
                    break;
                }
                if (!reconciled) return ChangeFailed("Configuration kept changing during reconciliation");
            }
            // For AutoGameMitigationsV1, an unreconciled receipt whose original has five semicolon
            // parts blocks the off32 request.
            if (!reconciled && r != null && id == "AutoGameMitigationsV1" && wanted == "off32" && r.Original.Split(';').Length == 5)
                return ChangeFailed("Legacy recovery record must be reconciled before enabling SimExec");
            // A committed receipt whose Expected no longer matches means the configuration changed
            // elsewhere. Nothing is written; ownership is released, except for
            // AutoGameMitigationsV1, whose receipt is kept.
            if (!reconciled && r != null && r.Committed && actual != r.Expected) {
                if (id != "AutoGameMitigationsV1") return ChangeFailed(Clear(key, observed) ? "Configuration changed externally; previous ownership released" : "Configuration changed externally; recovery record could not be cleared");
                return ChangeFailed("Configuration changed externally; recovery record retained");
            }
            // A first change records the current value as the original to restore.
            if (r == null) r = new Receipt { Id = id, Target = target, Original = actual, Expected = wanted };
            // The key is tracked and the pending receipt is durable before write runs, so an exit
            // during the write still leaves a receipt for reset.
            if (!reconciled && (!Track(key) || !Save(key, Pack(r)))) return ChangeFailed("Could not save the recovery record");
            if (!satisfied(actual)) {
                // An older receipt that is committed or aims at a different value keeps its
                // Original but is saved as pending for the new wanted value before the write.
                if (!reconciled && (r.Committed || r.Expected != wanted)) {
                    r = new Receipt { Id = id, Target = target, Original = r.Original, Expected = wanted, Committed = false };
                    if (!Save(key, Pack(r))) return ChangeFailed("Could not prepare the recovery record");
                }
                if (!write(wanted)) return ChangeFailed("Configuration write did not complete");
            }
            // Expected is taken from this readback rather than from wanted, so a restore compares
            // against what the configuration actually held.
            actual = read();
            if (!satisfied(actual)) return ChangeFailed("Configuration did not match the requested state after writing");
            r.Expected = actual; r.Committed = true;
            return Save(key, Pack(r)) || ChangeFailed("Could not commit the recovery record");
            }
        }
        /// <summary>
        /// Writes Original back only when the current value is what this store left there: the
        /// committed Expected, or for a pending receipt whatever preparedMatch accepts. If someone
        /// else has changed it, the receipt is cleared without writing. A missing row counts as
        /// already restored, and a stored row that differs from r returns false.
        /// </summary>
        internal static bool Restore(Receipt r, Func<string> read, Func<string, bool> write, Func<string, bool> preparedMatch) {
            if (!string.IsNullOrEmpty(r.VisualOwner) || r.VisualRestored) return false;
            lock (gate) {
            string key = Slot(r.Id, r.Target), current = Read(key);
            if (current.Length == 0) return true;
            if (current != Pack(r)) return false;
            string actual = read();
            if ((r.Committed ? actual == r.Expected : preparedMatch(actual)) && actual != r.Original)
                if (!write(r.Original) || read() != r.Original) return false;
            return Clear(key, current);
            }
        }
        /// <summary>
        /// For values made of several components, merge turns the current value into the restored
        /// one. The write happens only if two reads agree; three unstable attempts, or a null from
        /// merge, return false and keep the receipt.
        /// </summary>
        internal static bool RestoreComponents(Receipt r, Func<string> read, Func<string, bool> write, Func<string, string> merge) {
            if (!string.IsNullOrEmpty(r.VisualOwner) || r.VisualRestored) return false;
            lock (gate) {
            string key = Slot(r.Id, r.Target), current = Read(key);
            if (current.Length == 0) return true;
            if (current != Pack(r)) return false;
            for (int attempt = 0; attempt < 3; attempt++) {
                string observed = read(), updated = merge(observed);
                if (updated == null) return false;
                if (read() != observed) continue;
                if (updated != observed && (!write(updated) || read() != updated)) return false;
                return Clear(key, current);
            }
            return false;
            }
        }

        /// <summary>
        /// Apply path for the 0/1 visual value, bound to the owner string from the capability
        /// stamp. An existing receipt must be committed, unrestored and owned by the same owner,
        /// and the value must still equal its Expected. The stamp is asserted before any work and
        /// again after the pending receipt is saved, just before writing.
        /// </summary>
        internal static bool ChangeVisualOwned(SpiOwnership.SpiOwnerAccess access, string target, string wanted,
            Func<string> read, Func<string, bool> write) {
            if (access == null || access.Operation != SpiOwnerOperation.Apply)
                throw new InvalidOperationException("Visual apply needs its exact SPI owner capability");
            access.Assert(access.Stamp, false);
            string owner = access.Stamp.ManualReceiptOwner;
            if (wanted != "0" && wanted != "1") throw new FormatException("Invalid visual effect value");
            lock (gate) {
            lastChangeFailure = null;
            string key = Slot("MatchVisualEffectsV1", target), text = Read(key);
            Receipt record = text.Length == 0 ? null : Unpack(text);
            // Target is compared exactly, so the same address spelled in a different letter case
            // is refused.
            if (record != null && (record.Id != "MatchVisualEffectsV1" || record.Target != target
                || record.VisualOwner != owner || record.VisualRestored || !record.Committed))
                return ChangeFailed("Visual recovery owner or pending state differs");
            string actual = read();
            if (actual != "0" && actual != "1") return ChangeFailed("Visual original readback unavailable");
            if (record != null && actual != record.Expected) return ChangeFailed("Visual value changed; retain exact recovery owner");
            // Original comes from the first apply only; later applies by the same owner keep it.
            if (record == null) record = new Receipt { Id = "MatchVisualEffectsV1", Target = target, Original = actual,
                Expected = wanted, VisualOwner = owner };
            else {
                // Already at the wanted value: the committed receipt stays unchanged.
                if (actual == wanted) return true;
                record.Expected = wanted; record.Committed = false;
            }
            if (!Track(key) || !Save(key, Pack(record))) return ChangeFailed("Could not save owned visual write intent");
            access.Assert(access.Stamp, true);
            if (actual != wanted && !write(wanted)) return ChangeFailed("Owned visual write was not confirmed");
            if (read() != wanted) return ChangeFailed("Owned visual readback differs");
            record.Committed = true;
            return Save(key, Pack(record)) || ChangeFailed("Could not commit owned visual recovery record");
            }
        }
        /// <summary>
        /// Writes Original back only if the value equals Original or Expected; any third value
        /// returns false and keeps the receipt. On success the row is rewritten as a terminal
        /// receipt with Expected equal to Original, so a later call with that terminal receipt
        /// returns true.
        /// </summary>
        internal static bool RestoreVisualOwned(SpiOwnership.SpiOwnerAccess access, Receipt receipt, Func<string> read, Func<string, bool> write) {
            if (access == null || access.Operation != SpiOwnerOperation.Restore || receipt == null)
                throw new InvalidOperationException("Visual restoration needs its original SPI owner capability");
            access.Assert(access.Stamp, false);
            if (receipt.VisualOwner != access.Stamp.ManualReceiptOwner) return false;
            lock (gate) {
            string key = Slot(receipt.Id, receipt.Target), text = Read(key);
            if (text.Length == 0 || text != Pack(receipt) || receipt.Id != "MatchVisualEffectsV1") return false;
            if (receipt.VisualRestored) return true;
            string actual = read();
            if (actual != receipt.Original) {
                if (actual != receipt.Expected) return false;
                access.Assert(access.Stamp, true);
                if (!write(receipt.Original) || read() != receipt.Original) return false;
            }
            Receipt terminal = new Receipt { Id = receipt.Id, Target = receipt.Target, Original = receipt.Original,
                Expected = receipt.Original, VisualOwner = receipt.VisualOwner, Committed = true, VisualRestored = true };
            return Save(key, Pack(terminal));
            }
        }
        /// <summary>
        /// Clears this owner's terminal visual receipts after its capability is closed. Every
        /// MatchVisualEffectsV1 row must belong to that owner, be restored, and have packed bytes
        /// whose digest matches the manifest entry for its key before any row is cleared.
        /// </summary>
        internal static bool ClearVisualTerminalAfterClose(SpiOwnership.SpiOwnerAccess closedAccess) {
            if (closedAccess == null) throw new ArgumentNullException("closedAccess");
            closedAccess.AssertMetadata(closedAccess.Stamp, true);
            string owner = closedAccess.Stamp.ManualReceiptOwner;
            IDictionary<string, string> closureDigests = SpiManualClosureManifest.Read(closedAccess);
            // Validate the complete visual namespace before clearing any row. A malformed non-terminal,
            // wrong-owner or non-epoch record under the current address must not authorize an address-wide purge.
            lock (gate) {
            List<Receipt> receipts = All();
            foreach (Receipt row in receipts) {
                if (row.Id != "MatchVisualEffectsV1") continue;
                string expectedDigest;
                if (row.VisualOwner != owner || !row.VisualRestored
                    || !closureDigests.TryGetValue(Slot(row.Id, row.Target), out expectedDigest)
                    || SpiOwnerRecord.Digest(Encoding.UTF8.GetBytes(Pack(row))) != expectedDigest)
                    return false;
            }
            // Each Clear passes the packed row, so a row rewritten since All read it is left in
            // place and the method returns false.
            foreach (Receipt row in receipts)
                if (row.Id == "MatchVisualEffectsV1" && !Clear(Slot(row.Id, row.Target), Pack(row))) return false;
            return true;
            }
        }
        /// <summary>
        /// Returns the stored text only when it is exactly the canonical packing of the row, for
        /// callers that digest those bytes.
        /// </summary>
        internal static string ExactVisualBytes(Receipt row) {
            lock (gate) {
                string bytes = Read(Slot(row.Id, row.Target));
                if (row.Id != "MatchVisualEffectsV1" || bytes != Pack(row))
                    throw new System.IO.InvalidDataException("Visual receipt is not its exact canonical stored bytes");
                return bytes;
            }
        }
        /// <summary>
        /// Restores an unowned visual receipt through the backend and saves it as a legacy terminal
        /// row. A row already marked restored only reports whether the value still equals Original.
        /// A value that is neither Original nor Expected returns false and keeps the row.
        /// </summary>
        internal static bool RestoreLegacyVisualBeforeInitialization(Receipt row) {
            SharedSpiLegacyMigration.RequireReceipt(row);
            lock (gate) {
            if (!string.IsNullOrEmpty(row.VisualOwner) || Read(Slot(row.Id, row.Target)) != Pack(row)) return false;
            string actual = PerformanceActionBackend.Read(row.Id, row.Target);
            if (row.VisualRestored) return actual == row.Original;
            if (actual != row.Original) {
                if (actual != row.Expected || !PerformanceActionBackend.Write(row.Id, row.Target, row.Original)
                    || PerformanceActionBackend.Read(row.Id, row.Target) != row.Original) return false;
            }
            // The receipt requirement is checked again after the backend write, just before the
            // terminal row is saved.
            SharedSpiLegacyMigration.RequireReceipt(row);
            return Save(Slot(row.Id, row.Target), Pack(new Receipt { Id = row.Id, Target = row.Target,
                Original = row.Original, Expected = row.Original, Committed = true, VisualRestored = true }));
            }
        }
        /// <summary>
        /// Clears only an unowned, restored visual row, and only while its stored text still equals
        /// the packed row.
        /// </summary>
        internal static bool ClearLegacyVisualTerminal(Receipt row) {
            lock (gate) {
            return row != null && row.Id == "MatchVisualEffectsV1" && string.IsNullOrEmpty(row.VisualOwner) && row.VisualRestored
                && Clear(Slot(row.Id, row.Target), Pack(row));
            }
        }
    }
}
