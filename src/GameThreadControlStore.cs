/*
 * Keeps one encrypted XML ledger per session that records the thread priority and ideal-processor
 * control applied to a target process. An exclusive lock file is held for the life of each store
 * instance. Save works as a compare-and-swap: it reloads the ledger, checks the revision, writes a
 * temporary file, swaps it in, then reads the result back and compares it. Read decrypts the file,
 * parses it, checks that it belongs to the expected session, nonce and scope, and range-checks
 * every field. Static helpers use Read and HashFile to decide whether a ledger still holds work,
 * to mark it gone, and to delete settled ledgers under file and byte budgets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace PaviseApp
{
    internal sealed class GameThreadControlStore : IGameThreadControlStore, IDisposable
    {
        /// <summary>
        /// Secondary entropy passed to both ProtectedData.Protect and Unprotect. Ledgers written
        /// with different entropy fail to decrypt, so changing these bytes makes every existing
        /// ledger unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Pavise.GameThreadControl.V1");
        private readonly string path;
        private readonly HardThreadTarget target;
        private readonly string nonce;
        private readonly string scopeHash;
        private readonly Action requireSource;
        /// <summary>
        /// Opened with FileShare.None in the constructor and held until Dispose, so a second open
        /// of the same session's lock fails with an IOException. Load treats null as the disposed
        /// state.
        /// </summary>
        private FileStream lockFile;

        /// <summary>
        /// Root must be absolute, nonce and scopeHash must pass Digest, and requireSource must be
        /// non-null. The ledger name comes from the session GUID in "N" format, which is 32 hex
        /// digits with no hyphens. The source check and the reparse checks run before the lock is
        /// opened, so a failed check leaves no handle behind.
        /// </summary>
        internal GameThreadControlStore(string root, HardThreadTarget target, string nonce, string scopeHash, Action requireSource)
        {
            if (!Path.IsPathRooted(root) || !Digest(nonce) || !Digest(scopeHash) || requireSource == null)
            {
                throw new ArgumentException("统一线程账本缺少原守护范围");
            }
            this.target = target;
            this.nonce = nonce;
            this.scopeHash = scopeHash;
            this.requireSource = requireSource;
            path = Path.Combine(Path.GetFullPath(root), "game-thread-control-" + target.SessionId.ToString("N") + ".xml");
            requireSource();
            NoReparse(path);
            string lockPath = Path.ChangeExtension(path, ".lock");
            NoReparse(lockPath);
            lockFile = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Accepts exactly 64 characters in 0-9 and a-f, the same shape HashFile produces. An
        /// uppercase hex string or a 63-character string returns false.
        /// </summary>
        private static bool Digest(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char ch in value)
            {
                if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f')) return false;
            }
            return true;
        }

        /// <summary>
        /// Walks from the file's directory up through every ancestor and throws if any of them is a
        /// reparse point such as a junction or symbolic link. It then checks the file itself only
        /// if the file exists, so a path that does not exist yet passes.
        /// </summary>
        private static void NoReparse(string path)
        {
            DirectoryInfo current = new DirectoryInfo(Path.GetDirectoryName(path));
            while (current != null)
            {
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("统一线程账本拒绝重解析目录");
                current = current.Parent;
            }
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("统一线程账本拒绝重解析文件");
            }
        }

        /// <summary>
        /// Throws after Dispose because lockFile is null. When no ledger exists, it returns a fresh
        /// journal stamped with this store's target, nonce and scope, leaving every other member at
        /// its initializer.
        /// </summary>
        public GameThreadControlJournal Load()
        {
            if (lockFile == null) throw new ObjectDisposedException("统一线程账本");
            requireSource();
            NoReparse(path);
            // Save compares its expected revision against this fresh journal's Revision when the
            // first ledger is written.
            if (!File.Exists(path)) return new GameThreadControlJournal { Target = target, Nonce = nonce, ScopeHash = scopeHash };
            return Read(path, target, nonce, scopeHash);
        }

        /// <summary>
        /// Validates the journal before serializing it, so an invalid journal is never encrypted or
        /// written. Save also calls this method on the reloaded journal and compares bytes, so
        /// equal journals must serialize to identical bytes.
        /// </summary>
        private static byte[] Payload(GameThreadControlJournal journal)
        {
            ValidatePriorityAuthority(journal);
            // A target with AllowedMask 0 may only carry priority control. Read enforces the same
            // rule on load.
            if (journal.Target.AllowedMask == 0 && journal.Rows.Exists(row => row.Ideal.Managed))
            {
                throw new InvalidDataException("仅优先级目标不得保存理想处理器归属");
            }
            using (MemoryStream stream = new MemoryStream())
            using (XmlWriter xml = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false }))
            {
                xml.WriteStartElement("gameThreadControl");
                Attribute(xml, "version", 1);
                Attribute(xml, "session", journal.Target.SessionId.ToString("N"));
                Attribute(xml, "pid", journal.Target.ProcessId);
                Attribute(xml, "birth", journal.Target.ProcessCreation);
                Attribute(xml, "path", journal.Target.ExecutablePath);
                Attribute(xml, "allowed", journal.Target.AllowedMask);
                Attribute(xml, "nonce", journal.Nonce);
                Attribute(xml, "scope", journal.ScopeHash);
                // The rule attribute is omitted when the rule is empty. Read's GetAttribute
                // returns "" for a missing attribute, so a null or empty rule both read back as
                // "".
                if (!string.IsNullOrEmpty(journal.Rule)) Attribute(xml, "rule", journal.Rule);
                Attribute(xml, "revision", journal.Revision);
                Attribute(xml, "stopping", journal.Stopping ? 1 : 0);
                Attribute(xml, "recoveryPasses", journal.RecoveryPasses);
                Attribute(xml, "exitRecoveryPasses", journal.ExitRecoveryPasses);
                Attribute(xml, "originalClass", journal.OriginalProcessClass);
                Attribute(xml, "observedClass", journal.ObservedProcessClass);
                Attribute(xml, "processObserved", journal.ProcessObservedMilliseconds);
                Attribute(xml, "processKnown", journal.ProcessObservedKnown ? 1 : 0);
                foreach (GameThreadControlRow row in journal.Rows)
                {
                    xml.WriteStartElement("thread");
                    Attribute(xml, "tid", row.Thread.Tid);
                    Attribute(xml, "birth", row.Thread.Creation);
                    Attribute(xml, "name", row.Name ?? "");
                    Attribute(xml, "priorityLimit", row.PriorityLimit);
                    WriteField(xml, "priority", row.Priority);
                    WriteField(xml, "ideal", row.Ideal);
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
                xml.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Uses the invariant culture so that Number's invariant long.Parse can read every value
        /// back. Callers write booleans as 1/0 because Flag accepts only those two values.
        /// </summary>
        private static void Attribute(XmlWriter xml, string name, object value)
        {
            xml.WriteAttributeString(name, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Every attribute written here is required by ReadField; a missing one makes long.Parse
        /// fail on "". Phase is stored as its integer value.
        /// </summary>
        private static void WriteField(XmlWriter xml, string name, GameThreadControlField field)
        {
            xml.WriteStartElement(name);
            Attribute(xml, "managed", field.Managed ? 1 : 0);
            Attribute(xml, "writtenKnown", field.HasWritten ? 1 : 0);
            Attribute(xml, "appliedKnown", field.AppliedKnown ? 1 : 0);
            Attribute(xml, "previousKnown", field.PreviousKnown ? 1 : 0);
            Attribute(xml, "admitted", field.InitialAdmitted ? 1 : 0);
            Attribute(xml, "terminal", field.Terminal ? 1 : 0);
            Attribute(xml, "original", field.Original);
            Attribute(xml, "desired", field.Desired);
            Attribute(xml, "applied", field.Applied);
            Attribute(xml, "observed", field.Observed);
            Attribute(xml, "observedKnown", field.ObservedKnown ? 1 : 0);
            Attribute(xml, "previous", field.Previous);
            Attribute(xml, "written", field.Written);
            Attribute(xml, "admissionFailures", field.AdmissionFailures);
            Attribute(xml, "restoreAttempts", field.RestoreAttempts);
            Attribute(xml, "phase", (int)field.Phase);
            Attribute(xml, "restoreValue", field.RestoreValue);
            Attribute(xml, "restoreValueKnown", field.RestoreValueKnown ? 1 : 0);
            Attribute(xml, "detail", field.Detail ?? "");
            Attribute(xml, "lastChecked", field.LastCheckedMilliseconds);
            Attribute(xml, "lastObserved", field.LastObservedMilliseconds);
            Attribute(xml, "lastVerified", field.LastVerifiedMilliseconds);
            Attribute(xml, "runtimeAttempts", field.RuntimeAttempts);
            Attribute(xml, "corrections", field.Corrections);
            Attribute(xml, "desiredClass", field.DesiredProcessClass);
            Attribute(xml, "policyVerified", field.PolicyVerified ? 1 : 0);
            xml.WriteEndElement();
        }

        /// <summary>
        /// GetAttribute returns "" for an absent attribute, so a missing attribute surfaces as a
        /// FormatException that propagates out of Read.
        /// </summary>
        private static long Number(XmlElement xml, string name)
        {
            return long.Parse(xml.GetAttribute(name), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The checked cast throws OverflowException for values outside int, for example
        /// 3000000000.
        /// </summary>
        private static int Integer(XmlElement xml, string name)
        {
            return checked((int)Number(xml, name));
        }

        /// <summary>
        /// Only "0" or "1" is accepted; a stored value of 2 throws instead of being read as true.
        /// </summary>
        private static bool Flag(XmlElement xml, string name)
        {
            long value = Number(xml, name);
            if (value != 0 && value != 1) throw new InvalidDataException("统一线程布尔字段无效");
            return value == 1;
        }

        private static int ReadPriorityLimit(XmlElement xml)
        {
            int limit = Integer(xml, "priorityLimit");
            if (!GameThreadControlPolicy.ValidPriorityLimit(limit)) throw new InvalidDataException("统一线程角色优先级上限无效");
            return limit;
        }

        /// <summary>
        /// Rule must be empty or recognized by GameThreadControlPolicy.TimeCriticalRule. A
        /// time-critical journal needs a nonzero AllowedMask and at most one row. Payload and Read
        /// both run this check, so the rules hold on write and on load.
        /// </summary>
        private static void ValidatePriorityAuthority(GameThreadControlJournal journal)
        {
            bool criticalRule = GameThreadControlPolicy.TimeCriticalRule(journal.Rule);
            if (!string.IsNullOrEmpty(journal.Rule) && !criticalRule)
            {
                throw new InvalidDataException("统一线程时间关键规则无效");
            }
            if (criticalRule)
            {
                if (journal.Target.AllowedMask == 0 || journal.Rows.Count > 1)
                {
                    throw new InvalidDataException("时间关键账本必须属于单角色亲和性授权");
                }
            }
            foreach (GameThreadControlRow row in journal.Rows)
            {
                // The middle test parses as (PriorityLimit == 15) != criticalRule, so a row's
                // limit must be 15 exactly when the rule is time-critical. A critical rule with
                // limit 2 gives false != true and throws; no rule with limit 15 gives true !=
                // false and also throws.
                if (!GameThreadControlPolicy.ValidPriorityLimit(row.PriorityLimit) ||
                        row.PriorityLimit == 15 != criticalRule ||
                        criticalRule && row.Ideal.Managed)
                {
                    throw new InvalidDataException("线程优先级上限与原规则不一致");
                }
                // In a time-critical ledger, a managed priority field must have started between -2
                // and 2. An original value of 15 or -15 is rejected.
                if (criticalRule && row.Priority.Managed &&
                    (row.Priority.Original < -2 ||
                     row.Priority.Original > 2))
                {
                    throw new InvalidDataException("时间关键账本不得接管游戏原有特殊优先级");
                }
            }
        }

        /// <summary>
        /// The element must exist, because row["priority"] returns null when it is absent, and it
        /// must have no children, including text. The priority flag selects the bounds: priority
        /// values must lie in -15..15, and ideal-processor values in 0..16777215.
        /// </summary>
        private static GameThreadControlField ReadField(XmlElement xml, bool priority)
        {
            if (xml == null || xml.HasChildNodes) throw new InvalidDataException("统一线程属性格式无效");
            GameThreadControlField value = new GameThreadControlField
            {
                Managed = Flag(xml, "managed"),
                HasWritten = Flag(xml, "writtenKnown"),
                AppliedKnown = Flag(xml, "appliedKnown"),
                PreviousKnown = Flag(xml, "previousKnown"),
                InitialAdmitted = Flag(xml, "admitted"),
                Terminal = Flag(xml, "terminal"),
                Original = Integer(xml, "original"),
                Desired = Integer(xml, "desired"),
                Applied = Integer(xml, "applied"),
                Observed = Integer(xml, "observed"),
                ObservedKnown = Flag(xml, "observedKnown"),
                Previous = Integer(xml, "previous"),
                Written = Integer(xml, "written"),
                AdmissionFailures = Integer(xml, "admissionFailures"),
                RestoreAttempts = Integer(xml, "restoreAttempts"),
                Phase = (GameThreadControlPhase)Integer(xml, "phase"),
                RestoreValue = Integer(xml, "restoreValue"),
                RestoreValueKnown = Flag(xml, "restoreValueKnown"),
                Detail = xml.GetAttribute("detail"),
                LastCheckedMilliseconds = Number(xml, "lastChecked"),
                LastObservedMilliseconds = Number(xml, "lastObserved"),
                LastVerifiedMilliseconds = Number(xml, "lastVerified"),
                RuntimeAttempts = Number(xml, "runtimeAttempts"),
                Corrections = Number(xml, "corrections"),
                DesiredProcessClass = checked((uint)Number(xml, "desiredClass")),
                PolicyVerified = Flag(xml, "policyVerified")
            };
            int minimum = priority ? -15 : 0;
            int maximum = priority ? 15 : 16777215;
            // Only these six values are bounds-checked. Observed is parsed but not listed.
            foreach (int item in new[] { value.Original, value.Desired, value.Applied, value.Previous, value.Written, value.RestoreValue })
            {
                if (item < minimum || item > maximum) throw new InvalidDataException("统一线程属性值越界");
            }
            // Enum.IsDefined rejects phase numbers that cast without error but name no member.
            // AdmissionFailures and RestoreAttempts are capped at 3, Detail at 2048 characters,
            // and counters and timestamps must be non-negative.
            if (!Enum.IsDefined(typeof(GameThreadControlPhase), value.Phase) || value.AdmissionFailures < 0 ||
                value.AdmissionFailures > 3 || value.RestoreAttempts < 0 || value.RestoreAttempts > 3 ||
                value.Detail.Length > 2048 || value.RuntimeAttempts < 0 || value.Corrections < 0 ||
                value.LastCheckedMilliseconds < 0 || value.LastObservedMilliseconds < 0 || value.LastVerifiedMilliseconds < 0)
            {
                throw new InvalidDataException("统一线程阶段或有限预算无效");
            }
            // A priority field stored with previousKnown=1 is rejected. Only the ideal field may
            // carry a known previous value.
            if (priority && value.PreviousKnown)
            {
                throw new InvalidDataException("优先级 API 不提供原子前值");
            }
            return value;
        }

        /// <summary>
        /// A null expected, nonce or scopeHash skips that comparison, which lets sweeps read
        /// ledgers of any session. The file-name check and the Digest shape checks still apply in
        /// that case.
        /// </summary>
        private static GameThreadControlJournal Read(string path, HardThreadTarget expected, string nonce, string scopeHash)
        {
            NoReparse(path);
            byte[] encrypted;
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The encrypted size must be between 1 byte and 2 MiB before anything is
                // allocated. The loop keeps reading because FileStream.Read may return fewer bytes
                // than asked, and a zero read before the buffer fills means the file shrank.
                if (input.Length < 1 || input.Length > 2097152) throw new InvalidDataException("统一线程账本超过读取预算");
                encrypted = new byte[(int)input.Length];
                int offset = 0;
                while (offset < encrypted.Length)
                {
                    int read = input.Read(encrypted, offset, encrypted.Length - offset);
                    if (read == 0) throw new EndOfStreamException();
                    offset += read;
                }
            }
            // LocalMachine scope ties decryption to this machine rather than to a user account. A
            // wrong-entropy or corrupted file makes Unprotect throw a CryptographicException.
            byte[] payload = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.LocalMachine);
            if (payload.Length > 1048576) throw new InvalidDataException("统一线程解封内容超过预算");
            // The resolver is disabled and DTDs are prohibited on the reader.
            // MaxCharactersInDocument bounds the parse at the same 1 MiB limit as the decrypted
            // payload.
            XmlDocument document = new XmlDocument { XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new MemoryStream(payload), new XmlReaderSettings { XmlResolver = null, DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = 1048576 }))
            {
                document.Load(reader);
            }
            XmlElement root = document.DocumentElement;
            // The version attribute must be the literal string "1".
            if (root == null || root.Name != "gameThreadControl" || root.GetAttribute("version") != "1") throw new InvalidDataException("统一线程账本格式无效");
            HardThreadTarget value = new HardThreadTarget(
                Guid.ParseExact(root.GetAttribute("session"), "N"), Integer(root, "pid"), Number(root, "birth"),
                root.GetAttribute("path"), ulong.Parse(root.GetAttribute("allowed"), CultureInfo.InvariantCulture));
            string fileNonce = root.GetAttribute("nonce");
            string fileScope = root.GetAttribute("scope");
            // Besides matching the expected target, nonce and scope, the file name must embed the
            // session stored inside the file. A renamed copy of another session's ledger is
            // therefore rejected.
            if ((expected != null && !expected.Same(value)) || (nonce != null && fileNonce != nonce) ||
                (scopeHash != null && fileScope != scopeHash) || !Digest(fileNonce) || !Digest(fileScope) ||
                Path.GetFileName(path) != "game-thread-control-" + value.SessionId.ToString("N") + ".xml")
            {
                throw new InvalidDataException("统一线程账本不属于原守护范围");
            }
            GameThreadControlJournal journal = new GameThreadControlJournal
            {
                Target = value,
                Nonce = fileNonce,
                ScopeHash = fileScope,
                Revision = Number(root, "revision"),
                Stopping = Flag(root, "stopping"),
                RecoveryPasses = Integer(root, "recoveryPasses"),
                ExitRecoveryPasses = Integer(root, "exitRecoveryPasses"),
                Rule = root.GetAttribute("rule")
            };
            journal.OriginalProcessClass = checked((uint)Number(root, "originalClass"));
            journal.ObservedProcessClass = checked((uint)Number(root, "observedClass"));
            journal.ProcessObservedMilliseconds = Number(root, "processObserved");
            journal.ProcessObservedKnown = Flag(root, "processKnown");
            // A stored ledger must carry a positive revision, so the first successful Save has to
            // write revision 1 or higher.
            if (journal.Revision <= 0) throw new InvalidDataException("统一线程账本版本无效");
            if (journal.RecoveryPasses < 0 || journal.RecoveryPasses > 3 || journal.ExitRecoveryPasses < 0 || journal.ExitRecoveryPasses > 3) throw new InvalidDataException("统一线程恢复阶段超过有限预算");
            // Keyed by HardThreadIdentity.Key with ordinal comparison, so two rows for the same
            // thread identity are rejected.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (XmlNode child in root.ChildNodes)
            {
                XmlElement row = child as XmlElement;
                // Each row must have exactly two child nodes, read as priority and ideal. Any
                // non-element node under the root, such as whitespace text or a comment, fails.
                // The count check runs before Add, so the 513th row throws.
                if (row == null || row.Name != "thread" || row.ChildNodes.Count != 2 || journal.Rows.Count >= 512) throw new InvalidDataException("统一线程成员格式或数量无效");
                HardThreadIdentity identity = new HardThreadIdentity(Integer(row, "tid"), Number(row, "birth"));
                // Thread ids must be positive, and no thread may have been created before its
                // process.
                if (identity.Tid <= 0 || identity.Creation < value.ProcessCreation || !seen.Add(identity.Key)) throw new InvalidDataException("统一线程成员身份冲突");
                // A row with no priorityLimit attribute gets a limit of 2, which
                // ValidatePriorityAuthority then rejects if the rule is time-critical.
                GameThreadControlRow item = new GameThreadControlRow { Thread = identity, Name = row.GetAttribute("name"), PriorityLimit = row.HasAttribute("priorityLimit") ? ReadPriorityLimit(row) : 2, Priority = ReadField(row["priority"], true), Ideal = ReadField(row["ideal"], false) };
                if (value.AllowedMask == 0 && item.Ideal.Managed) throw new InvalidDataException("仅优先级目标包含越权的理想处理器归属");
                journal.Rows.Add(item);
            }
            ValidatePriorityAuthority(journal);
            return journal;
        }

        /// <summary>
        /// Optimistic concurrency: with revision 4 on disk, the caller must pass expectedRevision 4
        /// and a journal at revision 5, or the call throws. Target, nonce and scope must match this
        /// store. The rule cannot change once a revision exists.
        /// </summary>
        public void Save(long expectedRevision, GameThreadControlJournal journal)
        {
            GameThreadControlJournal current = Load();
            if (current.Revision != expectedRevision || !journal.Target.Same(target) || journal.Nonce != nonce || journal.ScopeHash != scopeHash || (current.Revision != 0 && current.Rule != journal.Rule) || journal.Revision != checked(expectedRevision + 1))
            {
                throw new InvalidDataException("统一线程账本写入代次不匹配");
            }
            byte[] xml = Payload(journal);
            if (xml.Length > 1048576) throw new InvalidDataException("统一线程账本超过写入预算");
            byte[] encrypted = ProtectedData.Protect(xml, Entropy, DataProtectionScope.LocalMachine);
            // The temporary name is random, and CreateNew refuses an existing file. WriteThrough
            // and Flush(true) push the ciphertext to disk before the swap.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".new";
            using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                output.Write(encrypted, 0, encrypted.Length);
                output.Flush(true);
            }
            // The source check and the reparse check are repeated right before the swap.
            // File.Replace is used when a ledger already exists, and File.Move otherwise.
            requireSource();
            NoReparse(path);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
            // The reload goes through the full Load and Read validation. Plaintext XML is compared
            // rather than ciphertext, because the check only needs to confirm that the stored
            // content round-trips exactly.
            GameThreadControlJournal confirmed = Load();
            if (!Equal(Payload(confirmed), xml)) throw new IOException("统一线程账本实际读回未确认");
        }

        private static bool Equal(byte[] left, byte[] right)
        {
            if (left.Length != right.Length) return false;
            for (int index = 0; index < left.Length; index++) if (left[index] != right[index]) return false;
            return true;
        }

        /// <summary>
        /// The declared flag means the caller expects a ledger. With no file, the result equals
        /// declared. With a file, there is debt when the policy reports pending work, or when the
        /// ledger is declared but not yet stopping.
        /// </summary>
        internal static bool HasDebt(string root, HardThreadTarget target, string nonce, string scopeHash, bool declared = false)
        {
            string name = "game-thread-control-" + target.SessionId.ToString("N") + ".xml";
            string path = Path.Combine(root, name);
            if (!File.Exists(path)) return declared;
            try
            {
                GameThreadControlJournal journal = Read(path, target, nonce, scopeHash);
                return GameThreadControlPolicy.Pending(journal) || (declared && !journal.Stopping);
            }
            catch
            {
                // An unreadable or foreign ledger still counts as outstanding debt.
                return true;
            }
        }

        /// <summary>
        /// A leftover lock file counts as a record even after the ledger itself has been deleted.
        /// </summary>
        internal static bool HasRecord(string root, HardThreadTarget target)
        {
            string name = "game-thread-control-" + target.SessionId.ToString("N") + ".xml";
            string path = Path.Combine(root, name);
            return File.Exists(path) || File.Exists(Path.ChangeExtension(path, ".lock"));
        }

        /// <summary>
        /// Returns null when nothing was declared. Otherwise the ledger must be stopping with
        /// nothing pending, and the result is the SHA-256 of the encrypted file bytes. Those bytes
        /// change on every Save, so the hash pins one exact written state.
        /// </summary>
        internal static string SettledHash(string root, HardThreadTarget target, string nonce, string scopeHash, bool declared)
        {
            if (!declared) return null;
            string path = Path.Combine(root, "game-thread-control-" + target.SessionId.ToString("N") + ".xml");
            GameThreadControlJournal journal = Read(path, target, nonce, scopeHash);
            if (!journal.Stopping || GameThreadControlPolicy.Pending(journal))
            {
                throw new InvalidDataException("已声明的统一线程账本尚未结清");
            }
            return HashFile(path);
        }

        /// <summary>
        /// Runs the full Read only for its exceptions; the parsed journal is discarded.
        /// </summary>
        internal static void RequireDeclaredSource(string root, HardThreadTarget target, string nonce, string scopeHash)
        {
            string path = Path.Combine(root, "game-thread-control-" + target.SessionId.ToString("N") + ".xml");
            Read(path, target, nonce, scopeHash);
        }

        /// <summary>
        /// A null expected hash means nothing was declared, and the check passes when there is no
        /// ledger or nothing is pending. Otherwise the file's hash must equal expected and the
        /// ledger must be stopping with nothing pending. Nonce and scope are not compared, and any
        /// failure returns false.
        /// </summary>
        internal static bool MatchesSettledHash(string root, HardThreadTarget target, string expected)
        {
            string path = Path.Combine(root, "game-thread-control-" + target.SessionId.ToString("N") + ".xml");
            try
            {
                if (expected == null)
                {
                    return !File.Exists(path) || !GameThreadControlPolicy.Pending(Read(path, target, null, null));
                }
                if (!File.Exists(path) || HashFile(path) != expected) return false;
                GameThreadControlJournal journal = Read(path, target, null, null);
                return journal.Stopping && !GameThreadControlPolicy.Pending(journal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, the shape Digest accepts.
        /// </summary>
        private static string HashFile(string path)
        {
            NoReparse(path);
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 hash = SHA256.Create())
            {
                return BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Passes requireGone to the store as its source check, so every Load and Save inside
        /// reruns it. Opening the store takes the session lock.
        /// </summary>
        internal static void SettleGone(string root, HardThreadTarget target, string nonce,
            string scopeHash, Action requireGone)
        {
            requireGone();
            using (GameThreadControlStore store = new GameThreadControlStore(root, target, nonce, scopeHash, requireGone))
            {
                try
                {
                    store.Load();
                }
                catch
                {
                    // A ledger that fails to load is renamed aside with a .gone-<guid>.bak suffix.
                    // It then no longer matches the *.xml pattern the sweeps enumerate, and
                    // MarkGone starts from the fresh journal that Load returns.
                    NoReparse(store.path);
                    requireGone();
                    if (File.Exists(store.path)) File.Move(store.path, store.path + ".gone-" + Guid.NewGuid().ToString("N") + ".bak");
                }
                requireGone();
                MarkGone(store);
            }
        }

        /// <summary>
        /// Holds the session lock with FileShare.None while checking and deleting the ledger, so a
        /// live store blocks cleanup with an IOException. Returns false whenever the ledger may
        /// still matter or delete refuses. Returns true when both files are gone or never existed.
        /// </summary>
        internal static bool CleanupSettled(string root, HardThreadTarget target, string expectedHash, Action requireReleased, Func<string, bool> delete)
        {
            requireReleased();
            string path = Path.Combine(root, "game-thread-control-" + target.SessionId.ToString("N") + ".xml");
            string lockPath = Path.ChangeExtension(path, ".lock");
            NoReparse(path); NoReparse(lockPath);
            if (!File.Exists(path) && !File.Exists(lockPath)) return true;
            // OpenOrCreate may create a lock file when only the ledger exists; the final step
            // deletes it again.
            using (FileStream owned = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                if (File.Exists(path))
                {
                    GameThreadControlJournal control = Read(path, target, null, null);
                    // The ledger is kept if it is pending, if it has a hash mismatch, or if it is
                    // non-stopping while a hash is expected. With no expected hash, any rows keep
                    // it. An empty, non-stopping ledger with a null hash is the only non-stopping
                    // case that may be deleted.
                    if ((!control.Stopping && (expectedHash != null || control.Rows.Count != 0)) ||
                        GameThreadControlPolicy.Pending(control) ||
                        (expectedHash != null && HashFile(path) != expectedHash) ||
                        (expectedHash == null && control.Rows.Count != 0))
                    {
                        return false;
                    }
                    requireReleased();
                    if (!delete(path)) return false;
                }
            }
            requireReleased();
            // The lock is deleted only after the using block has released the handle.
            return !File.Exists(lockPath) || delete(lockPath);
        }

        /// <summary>
        /// Deletes settled ledgers in the root. Unlike CanonicalRootHasRecoveryDebt, it returns
        /// false rather than throwing when the 1024-file or 16 MiB budget is exceeded. The
        /// increment runs before the comparison, so the 1025th file stops the sweep. A ledger that
        /// fails Read propagates its exception out of the sweep.
        /// </summary>
        internal static bool SweepReleased(string root, Action requireRoot, Func<string, bool> delete)
        {
            const int maxFiles = 1024;
            const long maxBytes = 16 * 1024 * 1024;
            int count = 0;
            long total = 0;
            bool complete = true;
            foreach (string path in Directory.EnumerateFiles(root, "game-thread-control-*.xml", SearchOption.TopDirectoryOnly))
            {
                if (++count > maxFiles || (total = checked(total + new FileInfo(path).Length)) > maxBytes) return false;
                requireRoot();
                GameThreadControlJournal journal = Read(path, null, null, null);
                // Ledgers with pending work, or active ledgers that still have rows, are skipped
                // without marking the sweep incomplete.
                if (GameThreadControlPolicy.Pending(journal) ||
                    (!journal.Stopping && journal.Rows.Count != 0)) continue;
                string id = journal.Target.SessionId.ToString("N");
                // Passed to CleanupSettled as its release check, so the hard-thread ledger, its
                // lock and the guards directory are rechecked just before each deletion and not
                // only once here.
                Action requireAbsent = delegate
                {
                    requireRoot();
                    if (File.Exists(Path.Combine(root, "hard-thread-" + id + ".xml")) ||
                        File.Exists(Path.Combine(root, "hard-thread-" + id + ".lock")) ||
                        Directory.Exists(Path.Combine(root, "guards", id)))
                    {
                        throw new IOException("原恢复源仍存在，保留统一线程结清记录");
                    }
                };
                if (File.Exists(Path.Combine(root, "hard-thread-" + id + ".xml")) ||
                    File.Exists(Path.Combine(root, "hard-thread-" + id + ".lock")) ||
                    Directory.Exists(Path.Combine(root, "guards", id))) continue;
                // The same rule picks which CleanupSettled branch applies. Stopping or non-empty
                // ledgers are pinned by their current hash, while an empty, non-stopping ledger
                // passes null and is accepted without hashing.
                string expected = journal.Stopping || journal.Rows.Count != 0 ? HashFile(path) : null;
                if (!CleanupSettled(root, journal.Target, expected, requireAbsent, delete)) complete = false;
            }
            return complete;
        }

        /// <summary>
        /// True when the root holds a thread ledger that has not yet settled.
        /// Reads at most 1024 files and 16 MiB; throws when that budget is exceeded.
        /// </summary>
        internal static bool CanonicalRootHasRecoveryDebt(string root)
        {
            if (!Directory.Exists(root)) return false;
            const int maxFiles = 1024;
            const long maxBytes = 16 * 1024 * 1024;
            int count = 0;
            long total = 0;
            foreach (string path in Directory.EnumerateFiles(root,
                "game-thread-control-*.xml", SearchOption.TopDirectoryOnly))
            {
                if (++count > maxFiles ||
                    (total = checked(total + new FileInfo(path).Length)) >
                    maxBytes)
                {
                    throw new InvalidDataException(
                        "统一线程历史账本超过有限读取预算");
                }
                // Reads with no expectations, so a ledger that cannot be decrypted or parsed
                // throws here instead of counting as debt the way HasDebt treats it. The method
                // returns on the first pending ledger.
                GameThreadControlJournal journal = Read(path, null, null, null);
                if (GameThreadControlPolicy.Pending(journal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Marks both fields of every row terminal with phase Gone, sets Stopping, and saves at the
        /// next revision through the interface, so the implementation's revision checks apply.
        /// </summary>
        internal static void MarkGone(IGameThreadControlStore store)
        {
            GameThreadControlJournal journal = store.Load(); foreach (GameThreadControlRow row in journal.Rows)
            {
                foreach (GameThreadControlField field in new[] { row.Priority, row.Ideal })
                {
                    field.Terminal = true;
                    field.Phase = GameThreadControlPhase.Gone;
                }
            }
            // The revision is captured before the increment, so Save receives the on-disk revision
            // as expected and sees the new journal at exactly one higher.
            journal.Stopping = true; long revision = journal.Revision; journal.Revision++; store.Save(revision, journal);
        }

        /// <summary>
        /// Can be called more than once. Afterwards Load, and through it Save, throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (lockFile != null) { lockFile.Dispose(); lockFile = null; }
        }
    }
}
