/*
 * Keeps one XML ledger per session under an absolute root directory, and reads every ledger back
 * as bounded, checked data. A store holds an exclusive handle on the root lock file for its whole
 * life. The first Bind also takes an exclusive per-session lock and pins the store to that
 * session, and BindOriginalScope can pin a nonce and scope hash that later Load and Save calls
 * must match. Save is an optimistic write: the caller passes the revision it read, the new journal
 * must be exactly one higher, and the bytes go to a temporary file that is flushed and then
 * swapped in. The historical methods scan every ledger in the root under count and size budgets,
 * to decide whether recovery is pending, to read or hash a ledger, or to archive one and mark it
 * gone. Receipt XML is cached by row index, so unchanged rows are not encoded again on each save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Text;

namespace PaviseApp {
    // 规范化绝对根目录下的会话化 ledger；读取时把文件内容视为不受信任的数据。
    sealed class HardThreadFileStore : IHardThreadStore, IDisposable,
        IHardThreadSettledStore {
        /// <summary>
        /// 1 MiB (1024 × 1024). It caps the ledger file size on read, the number of characters the
        /// XML reader accepts, the size of a written file through BoundedLedgerStream, and the
        /// encoded text of one row. The historical scans allow 16 times this in total (16777216).
        /// </summary>
        private const int MaximumLedgerBytes = 1048576;
        /// <summary>
        /// Full path made from the constructor argument. RequireRoot checks it again before most
        /// reads and before a ledger is replaced.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// Exclusive handle on the per-session lock file, opened by the first Bind and held until
        /// Dispose, so no second store can bind the same session while this one lives.
        /// </summary>
        private FileStream sessionWriter;
        /// <summary>
        /// Exclusive handle on the root lock file. The handle itself is the lock and its content is
        /// never written. When it is null, or once the store is disposed, every session and
        /// historical operation refuses to run.
        /// </summary>
        private FileStream rootWriter;
        private bool disposed;
        /// <summary>
        /// Stays Guid.Empty until the first successful Bind, and then stays fixed for the life of
        /// the store.
        /// </summary>
        private Guid session;
        /// <summary>
        /// Set together with sourceScopeHash, and only by BindOriginalScope. While both are null,
        /// Load and Save skip the scope checks.
        /// </summary>
        private string sourceNonce;
        private string sourceScopeHash;
        /// <summary>
        /// Text buffer that receiptEncoder writes into. Both are created lazily by
        /// WriteCachedReceipt and dropped together by ResetReceiptEncoder.
        /// </summary>
        private StringBuilder receiptText;
        private XmlWriter receiptEncoder;
        /// <summary>
        /// Aligned by index with the rows of the last saved journal: entry i holds a snapshot of
        /// row i and the XML encoded for it.
        /// </summary>
        private readonly List<EncodedReceipt> encodedReceipts =
            new List<EncodedReceipt>();

        /// <summary>
        /// Opens the existing lock file read-only but with FileShare.None, so it succeeds only when
        /// no other handle, such as a root writer's, is open. It never creates the file.
        /// </summary>
        private static FileStream OpenObservationWriter(string path) {
            try {
                return new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.None);
            } catch (IOException error) {
                // The low 16 bits of HResult carry the Win32 error code.
                int code = error.HResult & 0xFFFF;
                // 32/33：共享冲突或锁冲突，说明另一个根写入者正在持有锁。
                if (code == 32 || code == 33) {
                    throw new RootWriterBusyException(error);
                }
                // Any other I/O error passes through unchanged, including FileNotFoundException
                // when the lock file does not exist yet.
                throw;
            }
        }

        /// <summary>
        /// True while the store is undisposed and still holds the root lock handle. The historical
        /// readers check this instead of calling Bind, so they never take a session lock.
        /// </summary>
        internal bool HoldsRootWriter {
            get { return !disposed && rootWriter != null; }
        }

        /// <summary>
        /// The writer form: it creates the root lock if it is missing and holds it exclusively. A
        /// second writer on the same root fails while opening the FileStream, with a sharing
        /// IOException rather than RootWriterBusyException.
        /// </summary>
        internal HardThreadFileStore(string originalCanonicalStore)
            : this(originalCanonicalStore, false) { }

        private HardThreadFileStore(string originalCanonicalStore,
                                    bool observeOnly) {
            // A null, empty or relative path is refused before any file system access.
            if (string.IsNullOrEmpty(originalCanonicalStore) ||
                !Path.IsPathRooted(originalCanonicalStore)) {
                throw new ArgumentException("original canonical store required");
            }
            // GetFullPath removes "." and ".." segments, so later joins and reparse checks work on
            // the normal form; for example C:\a\..\b becomes C:\b.
            root = Path.GetFullPath(originalCanonicalStore);
            // The root and its ancestors are checked before the lock file is opened, so the lock
            // is never created through a link.
            RequireRoot();
            string lockPath = Path.Combine(root, "hard-thread-root.lock");
            // An existing lock file that is a reparse point is refused. A missing one is created
            // below as a plain file.
            if (File.Exists(lockPath) &&
                (File.GetAttributes(lockPath) & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("reparse root writer refused");
            }
            // Observe-only stores return before the OpenOrCreate below, so observing never creates
            // the lock file.
            if (observeOnly) {
                rootWriter = OpenObservationWriter(lockPath);
                return;
            }
            rootWriter = new FileStream(lockPath, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// The root must exist, and neither the root nor any ancestor up to the volume root may be
        /// a reparse point. It runs again on later calls because the directory can change after
        /// construction.
        /// </summary>
        private void RequireRoot() {
            DirectoryInfo directory = new DirectoryInfo(root);
            if (!directory.Exists) {
                throw new IOException("original store does not exist");
            }
            for (DirectoryInfo current = directory; current != null;
                 current = current.Parent) {
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0) {
                    throw new IOException("reparse store path refused");
                }
            }
        }

        /// <summary>
        /// Every session-scoped write path goes through here. The first call takes the session lock
        /// and fixes the session; later calls for the same session reuse the lock, and any other
        /// session is refused. It returns the ledger path for the bound session, and that file may
        /// not exist yet.
        /// </summary>
        private string Bind(HardThreadTarget target) {
            if (disposed || rootWriter == null) {
                throw new ObjectDisposedException("original hard thread store");
            }
            RequireRoot();
            // Before the first bind any session is accepted. Afterwards only the bound session id
            // passes.
            if (session != Guid.Empty && session != target.SessionId) {
                throw new InvalidOperationException(
                    "store belongs to another original session");
            }
            if (sessionWriter == null) {
                string lockPath = Path.Combine(root, "hard-thread-" +
                    target.SessionId.ToString("N") + ".lock");
                if (File.Exists(lockPath) &&
                    (File.GetAttributes(lockPath) & FileAttributes.ReparsePoint) != 0) {
                    throw new IOException("reparse lock refused");
                }
                // A second store, in this process or another, that tries to bind the same session
                // fails here with a sharing IOException.
                sessionWriter = new FileStream(lockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                // The session is recorded only after the lock is held, so a failed open leaves the
                // store unbound and a later Bind can try again.
                session = target.SessionId;
            }
            string ledger = Path.Combine(root, "hard-thread-" +
                session.ToString("N") + ".xml");
            // The ledger may be absent, but if it exists it must not be a reparse point.
            if (File.Exists(ledger) &&
                (File.GetAttributes(ledger) & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("reparse ledger refused");
            }
            return ledger;
        }

        /// <summary>
        /// Binds the session, then reads the ledger. A missing file is allowed here and yields a
        /// fresh journal holding only the target.
        /// </summary>
        public HardThreadJournal Load(HardThreadTarget target) {
            string path = Bind(target);
            HardThreadJournal journal = ReadLedger(path, target, true);
            // When a scope is bound, a fresh journal inherits it, so the first Save writes it. A
            // stored journal must carry the same pair, so once a scope is bound, a version-1
            // ledger (null nonce and hash) is refused.
            if (sourceScopeHash != null) {
                // Revision 0 can only come from the missing-file path, because ReadLedger refuses
                // any stored revision below 1.
                if (journal.Revision == 0) {
                    journal.SourceNonce = sourceNonce;
                    journal.SourceScopeHash = sourceScopeHash;
                } else if (journal.SourceNonce != sourceNonce ||
                           journal.SourceScopeHash != sourceScopeHash) {
                    throw new InvalidDataException(
                        "ledger differs from the original live scope");
                }
            }
            return journal;
        }

        /// <summary>
        /// Both values must be 64-character lowercase hex. Calling again with the same pair is
        /// allowed, and a different pair is refused. They are checked before Bind, so bad input
        /// takes no session lock, and they are stored only after Bind succeeds.
        /// </summary>
        internal void BindOriginalScope(HardThreadTarget target, string nonce,
                                        string scopeHash) {
            if (!Digest(nonce) || !Digest(scopeHash) ||
                (sourceScopeHash != null &&
                 (sourceNonce != nonce || sourceScopeHash != scopeHash))) {
                throw new InvalidDataException(
                    "original scope binding unavailable or changed");
            }
            Bind(target);
            sourceNonce = nonce;
            sourceScopeHash = scopeHash;
        }

        /// <summary>
        /// Accepts exactly 64 lowercase hex characters, the form JournalHash produces. For example,
        /// an uppercase "A" fails because it sorts between '9' and 'a'.
        /// </summary>
        private static bool Digest(string value) {
            if (value == null || value.Length != 64) {
                return false;
            }
            foreach (char character in value) {
                if (character < '0' ||
                    (character > '9' && character < 'a') || character > 'f') {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Throws RecoveryPending when any historical debt exists, and also when debt cannot be
        /// checked. Any other exception (disposal, I/O, parse errors, budget overruns) is turned
        /// into RecoveryPending with its message appended.
        /// </summary>
        internal void RequireForwardAdmission(HardThreadTarget target) {
            try {
                Bind(target);
                if (HistoricalDebt()) {
                    throw new HardThreadOperationException(
                        HardThreadFailureKind.RecoveryPending,
                        "original historical hard affinity recovery is pending",
                        false);
                }
            } catch (HardThreadOperationException) {
                // The check's own exception is rethrown as is, so it is not wrapped again.
                throw;
            } catch (Exception error) {
                throw new HardThreadOperationException(
                    HardThreadFailureKind.RecoveryPending,
                    "historical hard affinity ownership cannot be verified: " +
                    error.Message, false);
            }
        }

        /// <summary>
        /// Returns true at the first sign of debt, in this order: the control store's root check,
        /// then for each ledger the control store's debt check, then any non-terminal row. The
        /// ledger of this store's own session is scanned like any other.
        /// </summary>
        private bool HistoricalDebt() {
            if (disposed || rootWriter == null) {
                throw new ObjectDisposedException("original root writer");
            }
            RequireRoot();
            if (GameThreadControlStore.CanonicalRootHasRecoveryDebt(root)) {
                return true;
            }
            // The count rises before the comparison, so the 1025th ledger fails. The total is the
            // sum of file lengths: 1024 files of 16 KiB make exactly 16777216 bytes and pass, and
            // one byte more fails. The checked addition turns an overflow into OverflowException.
            int count = 0;
            long total = 0;
            foreach (string path in Directory.EnumerateFiles(root,
                         "hard-thread-*.xml", SearchOption.TopDirectoryOnly)) {
                if (++count > 1024 ||
                    (total = checked(total + new FileInfo(path).Length)) > 16777216L) {
                    throw new InvalidDataException(
                        "historical hard affinity ledger review exceeds the bounded admission budget");
                }
                // A linked ledger makes the scan throw rather than be skipped, and
                // RequireForwardAdmission then reports the failure as pending recovery.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                    throw new InvalidDataException(
                        "historical ledger is a reparse source");
                }
                // No target is passed, so any session's ledger is accepted, but a missing file
                // throws and the filename and session check inside ReadLedger still applies.
                HardThreadJournal journal = ReadLedger(path, null, false);
                if (GameThreadControlStore.HasDebt(root, journal.Target,
                        journal.SourceNonce, journal.SourceScopeHash,
                        journal.ControlDeclared)) {
                    return true;
                }
                foreach (HardThreadReceipt row in journal.Rows) {
                    if (!row.Terminal) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same budgets as HistoricalDebt, with the reparse check folded into the same test. Every
        /// ledger is parsed, and any invalid one aborts the whole call instead of being left out.
        /// </summary>
        internal HardThreadJournal[] HistoricalJournals() {
            if (!HoldsRootWriter) {
                throw new ObjectDisposedException("original root writer");
            }
            RequireRoot();
            int count = 0;
            long total = 0;
            List<HardThreadJournal> journals = new List<HardThreadJournal>();
            foreach (string path in Directory.EnumerateFiles(root,
                         "hard-thread-*.xml", SearchOption.TopDirectoryOnly)) {
                if (++count > 1024 ||
                    (total = checked(total + new FileInfo(path).Length)) > 16777216L ||
                    (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                    throw new InvalidDataException(
                        "bounded historical source required");
                }
                journals.Add(ReadLedger(path, null, false));
            }
            return journals.ToArray();
        }

        /// <summary>
        /// Opens an observe-only store, which throws RootWriterBusyException while a writer holds
        /// the root lock. The using block releases the handle before the result is used.
        /// </summary>
        internal static HardThreadJournal[] ObserveHistoricalJournals(
            string canonicalRoot) {
            using (HardThreadFileStore store =
                       new HardThreadFileStore(canonicalRoot, true)) {
                return store.HistoricalJournals();
            }
        }

        /// <summary>
        /// Reads any session's ledger without Bind, so it neither takes the session lock nor
        /// changes the bound session. GetAttributes throws FileNotFoundException when the ledger is
        /// absent, so a missing ledger is not returned as an empty journal.
        /// </summary>
        internal HardThreadJournal ReadHistorical(HardThreadTarget target) {
            if (!HoldsRootWriter) {
                throw new ObjectDisposedException("original root writer");
            }
            RequireRoot();
            string path = LedgerPath(target);
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                throw new InvalidDataException(
                    "historical ledger reparse source refused");
            }
            return ReadLedger(path, target, false);
        }

        internal string HistoricalHash(HardThreadTarget target) {
            if (!HoldsRootWriter) {
                throw new ObjectDisposedException("original root writer");
            }
            // The file must exist. Its hash has the same format as the one embedded in archive
            // names below.
            return JournalHash(LedgerPath(target), false);
        }

        internal void CommitHistoricalGone(
            CriticalThreadGuardian.NativeGoneProof original) {
            if (original == null) {
                throw new ArgumentNullException("original");
            }
            // The journal and hash are taken first, and the proof is checked against both before
            // anything is written.
            HardThreadJournal journal = ReadHistorical(original.Target);
            string hash = HistoricalHash(journal.Target);
            original.RequireCommit(this, root, journal, hash);
            HardThreadJournal gone =
                HardThreadHistoricalPolicy.MarkGone(journal, original.Reason);
            // The name embeds session, revision and content hash, so each distinct ledger content
            // gets its own archive, and a repeat of the call finds the same name.
            string archive = Path.Combine(root, "hard-thread-gone-" +
                journal.Target.SessionId.ToString("N") + "-" +
                journal.Revision + "-" + hash + ".bak");
            // An existing archive is accepted only if it is not a link and its content hash equals
            // the ledger hash, so a retry after a partial run goes on without copying again.
            if (File.Exists(archive)) {
                if ((File.GetAttributes(archive) & FileAttributes.ReparsePoint) != 0 ||
                    JournalHash(archive, false) != hash) {
                    throw new InvalidDataException(
                        "historical original archive differs");
                }
            } else {
                byte[] content;
                using (FileStream input = new FileStream(
                           LedgerPath(journal.Target), FileMode.Open,
                           FileAccess.Read, FileShare.Read)) {
                    // An empty or oversized source is refused before the buffer is sized from its
                    // length.
                    if (input.Length < 1 || input.Length > MaximumLedgerBytes) {
                        throw new InvalidDataException(
                            "bounded original archive required");
                    }
                    content = new byte[(int)input.Length];
                    int offset = 0;
                    // Read may return fewer bytes than asked, so the loop fills the buffer. A zero
                    // return before it is full means the file shrank.
                    while (offset < content.Length) {
                        int read = input.Read(content, offset,
                            content.Length - offset);
                        if (read <= 0) {
                            throw new EndOfStreamException();
                        }
                        offset += read;
                    }
                    // A further byte after the buffer is full means the file grew after its length
                    // was read.
                    if (input.ReadByte() != -1) {
                        throw new IOException(
                            "historical source changed while archiving");
                    }
                }
                // The copied bytes must hash to the value checked by the proof, so the archive
                // holds exactly the content the proof was checked against.
                using (SHA256 sha = SHA256.Create()) {
                    if (BitConverter.ToString(sha.ComputeHash(content))
                            .Replace("-", "").ToLowerInvariant() != hash) {
                        throw new IOException(
                            "original historical source changed before archive");
                    }
                }
                // The temporary file sits in the root and is moved into place only after a
                // write-through flush, so the archive name appears only with complete content. The
                // two-argument File.Move throws if the archive appeared in the meantime.
                string temporary = Path.Combine(root, ".historical-archive-" +
                    Guid.NewGuid().ToString("N") + ".tmp");
                try {
                    using (FileStream output = new FileStream(temporary,
                               FileMode.CreateNew, FileAccess.Write,
                               FileShare.None, 4096, FileOptions.WriteThrough)) {
                        output.Write(content, 0, content.Length);
                        output.Flush(true);
                    }
                    File.Move(temporary, archive);
                } finally {
                    // Removes the temporary file when the write or the move failed.
                    if (File.Exists(temporary)) {
                        File.Delete(temporary);
                    }
                }
            }
            // The proof is checked again against a fresh read and hash, so a ledger change during
            // archiving is caught before the ledger is overwritten.
            original.RequireCommit(this, root, ReadHistorical(journal.Target),
                HistoricalHash(journal.Target));
            // Pins the scope to the journal's own pair, which also takes the session lock. The
            // pair must be two valid digests, or BindOriginalScope throws InvalidDataException.
            BindOriginalScope(journal.Target, journal.SourceNonce,
                journal.SourceScopeHash);
            // Save requires the stored ledger to be still at journal.Revision and the gone journal
            // to be at Revision + 1.
            Save(journal.Revision, gone);
            // Reloads the ledger to confirm the new revision reached disk and that every row is
            // now terminal.
            HardThreadJournal confirmed = Load(journal.Target);
            if (confirmed.Revision != gone.Revision) {
                throw new IOException(
                    "historical gone metadata revision was not confirmed");
            }
            foreach (HardThreadReceipt row in confirmed.Rows) {
                if (!row.Terminal) {
                    throw new IOException(
                        "historical gone metadata was not confirmed");
                }
            }
        }

        /// <summary>
        /// Any failure to reach an answer counts as debt. For example, a relative path makes Try
        /// return false, and this method returns true.
        /// </summary>
        internal static bool CanonicalRootHasRecoveryDebt(string canonicalRoot) {
            bool debt;
            if (TryCanonicalRootHasRecoveryDebt(canonicalRoot, out debt)) {
                return debt;
            }
            return true;
        }

        /// <summary>
        /// Returns false when no answer could be reached; the caller treats that as debt. Returns
        /// true when debt holds a real result.
        /// </summary>
        internal static bool TryCanonicalRootHasRecoveryDebt(
            string canonicalRoot, out bool debt) {
            debt = false;
            try {
                if (string.IsNullOrEmpty(canonicalRoot) ||
                    !Path.IsPathRooted(canonicalRoot)) {
                    return false;
                }
                string full = Path.GetFullPath(canonicalRoot);
                bool rootExists = false;
                // Walks up from the root and skips levels that do not exist, so a root that has
                // not been created yet is allowed. An existing level that is a reparse point or
                // not a directory makes the answer undetermined.
                for (DirectoryInfo current = new DirectoryInfo(full);
                     current != null; current = current.Parent) {
                    FileAttributes attributes;
                    try {
                        attributes = File.GetAttributes(current.FullName);
                    } catch (FileNotFoundException) {
                        continue;
                    } catch (DirectoryNotFoundException) {
                        continue;
                    }
                    if ((attributes & FileAttributes.ReparsePoint) != 0 ||
                        (attributes & FileAttributes.Directory) == 0) {
                        return false;
                    }
                    // Trailing backslashes are trimmed and case is ignored, so C:\Data\ matches
                    // C:\Data. rootExists is set only when the root itself was found.
                    if (string.Equals(current.FullName.TrimEnd('\\'),
                            full.TrimEnd('\\'),
                            StringComparison.OrdinalIgnoreCase)) {
                        rootExists = true;
                    }
                }
                // Controller debt is checked even when the root does not exist.
                if (CriticalThreadGuardian.HasControllerDebt(full)) {
                    debt = true;
                    return true;
                }
                // A missing root with no controller debt is a determined answer: no debt.
                if (!rootExists) {
                    return true;
                }
                // Reads through an observe-only store. A missing root lock file raises
                // FileNotFoundException here, which falls to the outer catch and returns false.
                try {
                    using (HardThreadFileStore store =
                               new HardThreadFileStore(full, true)) {
                        debt = store.HistoricalDebt();
                    }
                } catch (RootWriterBusyException) {
                    // An active root writer on this root is reported as debt.
                    debt = true;
                    return true;
                }
                return true;
            } catch {
                // Any other failure leaves the answer undetermined.
                debt = false;
                return false;
            }
        }

        /// <summary>
        /// Parses and checks one ledger file, returning a journal or throwing. It is static, so it
        /// works on any file under any store.
        /// </summary>
        private static HardThreadJournal ReadLedger(string path,
            HardThreadTarget target, bool allowMissing) {
            FileStream input;
            try {
                input = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read);
            } catch (FileNotFoundException) {
                // A missing file becomes an empty journal only for a bound lookup that passes a
                // target.
                if (!allowMissing || target == null) {
                    throw;
                }
                return new HardThreadJournal { Target = target };
            }
            // With the resolver null and DTDs prohibited, no external entity or DTD is fetched or
            // expanded. MaxCharactersInDocument also limits the parsed text.
            XmlDocument document = new XmlDocument { XmlResolver = null };
            using (input) {
                // The byte length is checked before parsing, so an oversized file is refused
                // without being read.
                if (input.Length > MaximumLedgerBytes) {
                    throw new InvalidDataException(
                        "bounded original journal required");
                }
                using (XmlReader reader = XmlReader.Create(input,
                           new XmlReaderSettings {
                               DtdProcessing = DtdProcessing.Prohibit,
                               XmlResolver = null,
                               MaxCharactersInDocument = MaximumLedgerBytes
                           })) {
                    document.Load(reader);
                }
            }
            XmlElement top = document.DocumentElement;
            // The root element must be hardThreads with version 1 or 2.
            if (top == null || top.Name != "hardThreads" ||
                (top.GetAttribute("version") != "1" &&
                 top.GetAttribute("version") != "2")) {
                throw new InvalidDataException("journal format");
            }
            // The target is rebuilt from attributes of the root element. A missing or non-numeric
            // attribute throws FormatException from the parse helpers.
            HardThreadTarget stored = new HardThreadTarget(
                Guid.Parse(top.GetAttribute("session")), Number(top, "pid"),
                Long(top, "birth"), top.GetAttribute("path"),
                Mask(top, "allowed"));
            // When a target is given, the stored one must pass target.Same.
            if (target != null && !target.Same(stored)) {
                throw new InvalidDataException(
                    "journal original target mismatch");
            }
            // The file name must be exactly hard-thread-<session in N format>.xml, compared
            // without case. A ledger copied under another session's name is refused even if its
            // content is valid.
            if (!string.Equals(Path.GetFileName(path), "hard-thread-" +
                    stored.SessionId.ToString("N") + ".xml",
                    StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException(
                    "journal filename differs from original session");
            }
            // A missing controlDeclared attribute reads as false. When present, it must be "0" or
            // "1".
            HardThreadJournal journal = new HardThreadJournal {
                Target = stored,
                Revision = Long(top, "revision"),
                ControlDeclared = top.HasAttribute("controlDeclared") &&
                    Flag(top, "controlDeclared")
            };
            // Version 2 must carry two valid digests. Version 1 leaves both null.
            if (top.GetAttribute("version") == "2") {
                journal.SourceNonce = top.GetAttribute("sourceNonce");
                journal.SourceScopeHash = top.GetAttribute("sourceScopeHash");
                if (!Digest(journal.SourceNonce) ||
                    !Digest(journal.SourceScopeHash)) {
                    throw new InvalidDataException(
                        "original machine scope binding missing");
                }
            }
            // Stored files start at revision 1, so revision 0 only ever means the ledger is
            // absent.
            if (journal.Revision < 1) {
                throw new InvalidDataException("journal revision");
            }
            HashSet<string> live = new HashSet<string>(StringComparer.Ordinal);
            // Every child must be a thread element, so a comment or a text node fails. The check
            // runs while the row count is already 512, so the 513th row is refused.
            foreach (XmlNode child in top.ChildNodes) {
                XmlElement node = child as XmlElement;
                if (node == null || node.Name != "thread" ||
                    journal.Rows.Count >= 512) {
                    throw new InvalidDataException("journal row");
                }
                HardThreadReceipt row = new HardThreadReceipt();
                row.Thread = new HardThreadIdentity(Number(node, "tid"),
                    Long(node, "birth"));
                row.Group = Group(node, "group");
                row.Captured = Mask(node, "captured");
                row.Applied = Mask(node, "applied");
                row.PreviousGroup = Group(node, "previousGroup");
                row.Previous = Mask(node, "previous");
                row.PreviousKnown = Flag(node, "previousKnown");
                row.RestorePreviousGroup = Group(node, "restoreGroup");
                row.RestorePrevious = Mask(node, "restorePrevious");
                row.RestorePreviousKnown = Flag(node, "restoreKnown");
                row.Detail = node.GetAttribute("detail");
                HardThreadPhase phase;
                // The phase parse is case-sensitive, and IsDefined refuses numeric strings such as
                // "99" that parse but name no member. Applied must be a subset of allowed: with
                // allowed 12 (binary 1100), applied 4 passes and applied 3 fails because 3 & ~12 =
                // 3. A known previous mask must be non-zero, and a known restore mask needs a
                // known previous.
                if (!Enum.TryParse<HardThreadPhase>(node.GetAttribute("phase"),
                        false, out phase) ||
                    !Enum.IsDefined(typeof(HardThreadPhase), phase) ||
                    row.Captured == 0 || row.Applied == 0 ||
                    (row.Applied & ~stored.AllowedMask) != 0 ||
                    (row.PreviousKnown && row.Previous == 0) ||
                    (row.RestorePreviousKnown &&
                     (!row.PreviousKnown || row.RestorePrevious == 0))) {
                    throw new InvalidDataException("journal receipt contract");
                }
                row.Phase = phase;
                // A non-terminal row needs a thread key not yet live, and a terminal row must not
                // follow a live row for the same key. So [A terminal, A live] passes, while [A
                // live, A terminal] and [A live, A live] fail.
                if ((!row.Terminal && !live.Add(row.Thread.Key)) ||
                    (row.Terminal && live.Contains(row.Thread.Key))) {
                    throw new InvalidDataException("overlapping thread receipts");
                }
                // These phases require PreviousKnown. RestorePreviousRecorded also requires
                // RestorePreviousKnown below.
                if (phase == HardThreadPhase.PreviousRecorded ||
                    phase == HardThreadPhase.Applied ||
                    phase == HardThreadPhase.RestoreIntent ||
                    phase == HardThreadPhase.RestorePreviousRecorded ||
                    phase == HardThreadPhase.Restored) {
                    if (!row.PreviousKnown) {
                        throw new InvalidDataException(
                            "journal missing native previous");
                    }
                }
                if (phase == HardThreadPhase.RestorePreviousRecorded &&
                    !row.RestorePreviousKnown) {
                    throw new InvalidDataException(
                        "journal missing restore previous");
                }
                journal.Rows.Add(row);
            }
            return journal;
        }

        /// <summary>
        /// Same name that Bind returns, but with no lock, session or reparse check.
        /// </summary>
        private string LedgerPath(HardThreadTarget target) {
            return Path.Combine(root, "hard-thread-" +
                target.SessionId.ToString("N") + ".xml");
        }

        /// <summary>
        /// SHA-256 of the raw file bytes as 64 lowercase hex characters: BitConverter gives
        /// "AB-CD-…", and removing the dashes and lowering the case gives "abcd…". It returns null
        /// only for a missing file when allowMissing is set.
        /// </summary>
        private static string JournalHash(string path, bool allowMissing) {
            try {
                using (FileStream input = new FileStream(path, FileMode.Open,
                           FileAccess.Read, FileShare.Read)) {
                    if (input.Length > MaximumLedgerBytes) {
                        throw new InvalidDataException(
                            "bounded settled source required");
                    }
                    using (SHA256 sha = SHA256.Create()) {
                        return BitConverter.ToString(sha.ComputeHash(input))
                            .Replace("-", "").ToLowerInvariant();
                    }
                }
            } catch (FileNotFoundException) {
                if (allowMissing) {
                    return null;
                }
                throw;
            }
        }

        /// <summary>
        /// Load binds the session and applies the scope checks. The revision must equal the
        /// caller's, and every row must be terminal. The journal hash is null when the revision is
        /// 0 and no file exists.
        /// </summary>
        public HardThreadSettledSource CaptureSettled(HardThreadTarget target,
                                                      long revision) {
            HardThreadJournal journal = Load(target);
            if (journal.Revision != revision) {
                throw new InvalidDataException("settled original revision changed");
            }
            foreach (HardThreadReceipt row in journal.Rows) {
                if (!row.Terminal) {
                    throw new InvalidDataException(
                        "original ownership is not settled");
                }
            }
            string controlHash = GameThreadControlStore.SettledHash(root, target,
                journal.SourceNonce, journal.SourceScopeHash,
                journal.ControlDeclared);
            return new HardThreadSettledSource(root, journal.Target, revision,
                JournalHash(LedgerPath(target), revision == 0), controlHash);
        }

        /// <summary>
        /// Mismatches return false rather than throwing, but errors from RequireRoot, ReadLedger or
        /// hashing still throw.
        /// </summary>
        internal bool MatchesSettled(HardThreadSettledSource original,
                                     bool alreadyRemoved) {
            if (original == null ||
                !string.Equals(root.TrimEnd('\\'), original.Root.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            RequireRoot();
            string path = LedgerPath(original.Target);
            if (!GameThreadControlStore.MatchesSettledHash(root,
                    original.Target, original.ControlHash)) {
                return false;
            }
            // With alreadyRemoved set, only the absence of the ledger counts as a match: an
            // existing file returns false.
            if (alreadyRemoved) {
                try {
                    File.GetAttributes(path);
                    return false;
                } catch (FileNotFoundException) {
                    return true;
                }
            }
            HardThreadJournal journal = ReadLedger(path, original.Target, true);
            if (journal.Revision != original.Revision) {
                return false;
            }
            foreach (HardThreadReceipt row in journal.Rows) {
                if (!row.Terminal) {
                    return false;
                }
            }
            // At revision 0 with no file, both hashes are null and compare equal.
            return JournalHash(path, original.Revision == 0) ==
                original.JournalHash;
        }

        /// <summary>
        /// expectedRevision is the revision the caller read, and the journal must carry exactly one
        /// more. Anything else is refused before any file is touched.
        /// </summary>
        public void Save(long expectedRevision, HardThreadJournal journal) {
            if (journal == null || journal.Target == null ||
                journal.Rows.Count > 512 ||
                journal.Revision != expectedRevision + 1) {
                throw new InvalidDataException("journal revision contract");
            }
            // A target with a zero allowed mask may not carry any affinity restore rows.
            if (journal.Target.AllowedMask == 0 && journal.Rows.Count != 0) {
                throw new InvalidDataException("仅优先级目标不得保存亲和性恢复行");
            }
            string path = Bind(journal.Target);
            // Once a scope is bound, the journal must carry the same pair.
            if (sourceScopeHash != null &&
                (journal.SourceNonce != sourceNonce ||
                 journal.SourceScopeHash != sourceScopeHash)) {
                throw new InvalidDataException(
                    "journal lost its original scope");
            }
            // Reading again under the session lock catches a save that happened since the caller's
            // read. It also applies Load's scope checks to the stored file.
            if (Load(journal.Target).Revision != expectedRevision) {
                throw new IOException("original ledger revision changed");
            }
            // The leading dot and the .tmp suffix keep temporary files out of the
            // hard-thread-*.xml scans.
            string temporary = Path.Combine(root, ".hard-thread-" +
                Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using (FileStream output = new FileStream(temporary,
                        FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, 4096,
                        FileOptions.WriteThrough)) {
                    using (XmlWriter writer = XmlWriter.Create(
                            new BoundedLedgerStream(output), new XmlWriterSettings {
                                Encoding = LedgerEncoding,
                                Indent = false,
                                CloseOutput = false
                            })) {
                        // With no bound scope, a journal whose pair is missing or malformed is
                        // written as version 1, without the pair.
                        bool scoped = Digest(journal.SourceNonce) &&
                            Digest(journal.SourceScopeHash);
                        writer.WriteStartElement("hardThreads");
                        Attribute(writer, "version", scoped ? "2" : "1");
                        // The session is written in D format while file names use N format.
                        // Guid.Parse in ReadLedger accepts both.
                        Attribute(writer, "session",
                            journal.Target.SessionId.ToString("D"));
                        Attribute(writer, "pid", journal.Target.ProcessId);
                        Attribute(writer, "birth", journal.Target.ProcessCreation);
                        Attribute(writer, "path", journal.Target.ExecutablePath);
                        Attribute(writer, "allowed", journal.Target.AllowedMask);
                        Attribute(writer, "revision", journal.Revision);
                        Attribute(writer, "controlDeclared",
                                  journal.ControlDeclared ? "1" : "0");
                        if (scoped) {
                            Attribute(writer, "sourceNonce", journal.SourceNonce);
                            Attribute(writer, "sourceScopeHash",
                                journal.SourceScopeHash);
                        }
                        // When the row count shrank, cached entries past the new end are dropped
                        // so the cache stays aligned by index.
                        if (encodedReceipts.Count > journal.Rows.Count) {
                            encodedReceipts.RemoveRange(journal.Rows.Count,
                                encodedReceipts.Count - journal.Rows.Count);
                        }
                        for (int index = 0; index < journal.Rows.Count; index++) {
                            WriteCachedReceipt(writer, journal.Rows[index], index);
                        }
                        writer.WriteEndElement();
                    }
                    // Flush(true) pushes the bytes to disk before the swap, so the ledger is never
                    // replaced with unflushed content.
                    output.Flush(true);
                }
                // Journal 必须位于当前进程持锁的原始根目录内；ReplaceFile
                // 不能跨卷替换，因此这里不进入另一个目标目录执行恢复。
                RequireRoot();
                if (File.Exists(path)) {
                    // File.Replace puts the new content over the existing ledger without keeping a
                    // backup. The first save uses a move instead.
                    File.Replace(temporary, path, null);
                } else {
                    File.Move(temporary, path);
                }
            } catch {
                // After any failure the cache and the encoder are discarded, so the next Save
                // encodes every row again from scratch.
                encodedReceipts.Clear();
                ResetReceiptEncoder();
                throw;
            } finally {
                if (File.Exists(temporary)) {
                    File.Delete(temporary);
                }
            }
        }
        /// <summary>
        /// Invariant culture keeps numbers, including ulong masks, as plain decimal that the
        /// NumberStyles.None parsers accept.
        /// </summary>
        private static void Attribute(XmlWriter writer, string key, object value) {
            writer.WriteAttributeString(key,
                Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reuses the cached XML for row index when its snapshot still matches. Otherwise it
        /// encodes the row through the shared fragment writer and stores the result at that index.
        /// </summary>
        private void WriteCachedReceipt(XmlWriter writer, HardThreadReceipt row,
                                        int index) {
            EncodedReceipt cached = index < encodedReceipts.Count
                ? encodedReceipts[index] : null;
            if (cached == null || !cached.Matches(row)) {
                try {
                    if (receiptEncoder == null) {
                        receiptText = new StringBuilder(384);
                        // 复用编码器与文本缓冲区；片段编码保留所有 XML 转义，
                        // 但不为每一行释放并重建新的输出器。
                        receiptEncoder = XmlWriter.Create(new BoundedReceiptTextWriter(
                            receiptText), new XmlWriterSettings {
                                ConformanceLevel = ConformanceLevel.Fragment,
                                OmitXmlDeclaration = true,
                                Indent = false,
                                CloseOutput = true
                            });
                    }
                    XmlWriter encoder = receiptEncoder;
                    encoder.WriteStartElement("thread");
                    Attribute(encoder, "tid", row.Thread.Tid);
                    Attribute(encoder, "birth", row.Thread.Creation);
                    Attribute(encoder, "group", row.Group);
                    Attribute(encoder, "captured", row.Captured);
                    Attribute(encoder, "applied", row.Applied);
                    Attribute(encoder, "previousGroup", row.PreviousGroup);
                    Attribute(encoder, "previous", row.Previous);
                    Attribute(encoder, "previousKnown",
                        row.PreviousKnown ? "1" : "0");
                    Attribute(encoder, "restoreGroup", row.RestorePreviousGroup);
                    Attribute(encoder, "restorePrevious", row.RestorePrevious);
                    Attribute(encoder, "restoreKnown",
                        row.RestorePreviousKnown ? "1" : "0");
                    Attribute(encoder, "phase", row.Phase.ToString());
                    Attribute(encoder, "detail", row.Detail ?? "");
                    encoder.WriteEndElement();
                    encoder.Flush();
                    // The buffer is emptied after each row, so it holds only one row's text at a
                    // time.
                    string xml = receiptText.ToString();
                    receiptText.Length = 0;
                    // UTF-8 needs at most 3 bytes per UTF-16 character, so text of up to 1048576 /
                    // 3 = 349525 characters cannot exceed the cap, and the byte count is taken
                    // only for longer text.
                    if (xml.Length > MaximumLedgerBytes / 3 &&
                        LedgerEncoding.GetByteCount(xml) > MaximumLedgerBytes) {
                        throw new InvalidDataException(
                            "bounded original journal required");
                    }
                    // The snapshot stored here is what Matches compares against on later saves.
                    cached = new EncodedReceipt { Snapshot = row.Clone(), Xml = xml };
                    if (index < encodedReceipts.Count) {
                        encodedReceipts[index] = cached;
                    } else {
                        encodedReceipts.Add(cached);
                    }
                } catch {
                    // A failed encoding leaves the writer unusable, so it is rebuilt on next use.
                    ResetReceiptEncoder();
                    throw;
                }
            }
            // The text goes in raw, without escaping again, and depends on the fragment encoder
            // having already escaped attribute values.
            writer.WriteRaw(cached.Xml);
        }

        /// <summary>
        /// The fields are cleared before Dispose, so a throwing Dispose still leaves a fresh state.
        /// Errors from Dispose are ignored. CloseOutput closes the text writer too.
        /// </summary>
        private void ResetReceiptEncoder() {
            XmlWriter encoder = receiptEncoder;
            receiptEncoder = null;
            receiptText = null;
            if (encoder != null) {
                try { encoder.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// UTF-8 without a byte order mark. Its byte count is also what the size check on a row
        /// uses.
        /// </summary>
        private static readonly Encoding LedgerEncoding = new UTF8Encoding(false);

        /// <summary>
        /// Limits the buffer to MaximumLedgerBytes characters. Because the buffer is emptied after
        /// each row, the limit applies per row.
        /// </summary>
        private sealed class BoundedReceiptTextWriter : StringWriter {
            internal BoundedReceiptTextWriter(StringBuilder text)
                : base(text, CultureInfo.InvariantCulture) { }
            private void RequireSpace(int count) {
                if (count > MaximumLedgerBytes - GetStringBuilder().Length) {
                    throw new InvalidDataException(
                        "bounded original journal required");
                }
            }
            public override void Write(char value) {
                RequireSpace(1); base.Write(value);
            }
            public override void Write(char[] buffer, int index, int count) {
                RequireSpace(count); base.Write(buffer, index, count);
            }
            public override void Write(string value) {
                if (value != null) { RequireSpace(value.Length); }
                base.Write(value);
            }
        }

        /// <summary>
        /// Pairs a row snapshot with its encoded XML for reuse by index.
        /// </summary>
        private sealed class EncodedReceipt {
            internal HardThreadReceipt Snapshot;
            internal string Xml;
            /// <summary>
            /// Compares every field the encoder writes. A null Detail equals an empty one, matching
            /// the Detail ?? "" written above.
            /// </summary>
            internal bool Matches(HardThreadReceipt row) {
                HardThreadReceipt value = Snapshot;
                return value.Thread.Tid == row.Thread.Tid &&
                    value.Thread.Creation == row.Thread.Creation &&
                    value.Group == row.Group &&
                    value.Captured == row.Captured &&
                    value.Applied == row.Applied &&
                    value.PreviousGroup == row.PreviousGroup &&
                    value.Previous == row.Previous &&
                    value.PreviousKnown == row.PreviousKnown &&
                    value.RestorePreviousGroup == row.RestorePreviousGroup &&
                    value.RestorePrevious == row.RestorePrevious &&
                    value.RestorePreviousKnown == row.RestorePreviousKnown &&
                    value.Phase == row.Phase &&
                    string.Equals(value.Detail ?? "", row.Detail ?? "",
                        StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Uses the file position as the count of bytes written. The file is opened with CreateNew,
        /// so the count starts at 0.
        /// </summary>
        private sealed class BoundedLedgerStream : Stream {
            private readonly FileStream output;
            internal BoundedLedgerStream(FileStream output) { this.output = output; }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return output.CanWrite; } }
            public override long Length { get { return output.Length; } }
            public override long Position {
                get { return output.Position; }
                set { throw new NotSupportedException(); }
            }
            public override void Flush() { output.Flush(); }
            public override int Read(byte[] buffer, int offset, int count) {
                throw new NotSupportedException();
            }
            public override long Seek(long offset, SeekOrigin origin) {
                throw new NotSupportedException();
            }
            public override void SetLength(long value) {
                throw new NotSupportedException();
            }
            public override void Write(byte[] buffer, int offset, int count) {
                // At position 1048000, a 600-byte write fails because 600 > 1048576 − 1048000 =
                // 576.
                if (count > MaximumLedgerBytes - output.Position) {
                    throw new InvalidDataException(
                        "bounded original journal required");
                }
                output.Write(buffer, offset, count);
            }
            public override void WriteByte(byte value) {
                // At position 1048576 no further byte fits.
                if (output.Position >= MaximumLedgerBytes) {
                    throw new InvalidDataException(
                        "bounded original journal required");
                }
                output.WriteByte(value);
            }
        }

        /// <summary>
        /// Marks the sharing or lock conflict on the root lock. TryCanonicalRootHasRecoveryDebt
        /// turns it into debt.
        /// </summary>
        private sealed class RootWriterBusyException : IOException {
            internal RootWriterBusyException(IOException inner)
                : base("original root writer is active", inner) { }
        }

        /// <summary>
        /// NumberStyles.None accepts only decimal digits, so "-1", "+7", " 7" and a missing
        /// attribute ("") throw FormatException. Values out of range throw OverflowException.
        /// </summary>
        private static int Number(XmlElement node, string key) {
            return int.Parse(node.GetAttribute(key), NumberStyles.None,
                CultureInfo.InvariantCulture);
        }
        private static long Long(XmlElement node, string key) {
            return long.Parse(node.GetAttribute(key), NumberStyles.None,
                CultureInfo.InvariantCulture);
        }
        private static ulong Mask(XmlElement node, string key) {
            return ulong.Parse(node.GetAttribute(key), NumberStyles.None,
                CultureInfo.InvariantCulture);
        }
        private static ushort Group(XmlElement node, string key) {
            return ushort.Parse(node.GetAttribute(key), NumberStyles.None,
                CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Only "0" and "1" are accepted. A missing attribute reads as "" and fails.
        /// </summary>
        private static bool Flag(XmlElement node, string key) {
            string value = node.GetAttribute(key);
            if (value != "0" && value != "1") {
                throw new InvalidDataException("journal flag");
            }
            return value == "1";
        }

        public void Dispose() {
            // disposed is set first, so Bind and the historical methods refuse even if closing a
            // handle fails below.
            disposed = true;
            encodedReceipts.Clear();
            ResetReceiptEncoder();
            List<Exception> failures = new List<Exception>();
            if (sessionWriter != null) {
                // A field is nulled only after its handle closed, so a handle that failed to close
                // stays referenced and another Dispose call tries it again.
                try { sessionWriter.Dispose(); sessionWriter = null; } catch (Exception error) { failures.Add(error); }
            }
            if (rootWriter != null) {
                try { rootWriter.Dispose(); rootWriter = null; } catch (Exception error) { failures.Add(error); }
            }
            if (failures.Count > 0) {
                // All close failures are reported together, after both handles have been tried.
                throw new AggregateException("original ledger handles did not close", failures);
            }
        }
    }
}
