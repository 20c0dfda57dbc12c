using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PaviseApp {
    /// <summary>
    /// The per-user folder of NVIDIA game profile journals. The layout is fixed by
    /// GameNvProfileLease: store.lock, then &lt;ProfileKey&gt;/profile.lock and
    /// &lt;ProfileKey&gt;/&lt;token&gt;/original.tsv, issued-*.tsv and terminal.tsv.
    /// </summary>
    internal sealed class GameNvCanonicalStore {
        const string Folder = "GameNv";
        const string OwnerFile = "owner.lock";
        internal readonly string Root;
        GameNvCanonicalStore(string root) { Root = root; }

        static string RootOf(string dataRoot) { return Path.GetFullPath(Path.Combine(dataRoot, Folder)); }

        /// <summary>True only when the store folder is known not to exist; any error reads as false.</summary>
        internal static bool RootConfirmedAbsent(string dataRoot) {
            try {
                string root = RootOf(dataRoot);
                return !Directory.Exists(root) && !File.Exists(root);
            } catch { return false; }
        }
        internal static GameNvCanonicalStore Open(string dataRoot) {
            string root = RootOf(dataRoot);
            NoReparse.CheckPath(root);
            Directory.CreateDirectory(root);
            GameNvCanonicalStore store = new GameNvCanonicalStore(root);
            store.RequireNativeOwner();
            return store;
        }
        /// <summary>User data may be cleared only while no journal still owes a recovery.</summary>
        internal static bool SafeToClear(string dataDir) {
            if (RootConfirmedAbsent(dataDir)) return true;
            try {
                string root = RootOf(dataDir);
                NoReparse.CheckPath(root);
                return new GameNvCanonicalStore(root).PendingJournals().Length == 0;
            } catch { return false; }
        }

        /// <summary>Journal folders with an original receipt and no terminal marker.</summary>
        internal string[] PendingJournals() {
            List<string> pending = new List<string>();
            string[] profiles = Directory.GetDirectories(Root);
            if (profiles.Length > 256) throw new InvalidDataException("Game NVIDIA profile history exceeds bound");
            foreach (string profile in profiles) {
                NoReparse.CheckPath(profile);
                string[] journals = Directory.GetDirectories(profile);
                if (journals.Length > 256) throw new InvalidDataException("Game NVIDIA journal history exceeds bound");
                foreach (string journal in journals)
                    if (File.Exists(Path.Combine(journal, "original.tsv")) && !File.Exists(Path.Combine(journal, "terminal.tsv")))
                        pending.Add(Path.GetFullPath(journal));
            }
            pending.Sort(StringComparer.Ordinal);
            return pending.ToArray();
        }

        static byte[] ReadOriginalBytes(string journalDir) {
            string path = Path.Combine(journalDir, "original.tsv");
            NoReparse.CheckPath(path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return GameNvProfileLease.ReadPinned(stream);
        }

        internal GameNvRecoveryIdentity ReadOriginal(string journalDir) {
            string directory = Path.GetFullPath(journalDir);
            RequireInside(directory);
            byte[] bytes = ReadOriginalBytes(directory);
            Dictionary<string, string> values = GameNvText.Decode(bytes);
            if (values.Count != 14 || values["schema"] != "game-nv-original-1" || (values["own"] != "0" && values["own"] != "1"))
                throw new InvalidDataException("Invalid original game NVIDIA receipt");
            return new GameNvRecoveryIdentity(values["plan_text"], values["plan"], values["target"], values["image"])
                .WithJournal(directory, GameNvText.Hash(bytes), values["profile"],
                    uint.Parse(values["predefined"], NumberStyles.None, CultureInfo.InvariantCulture),
                    values["scope"], values["lease"], values["own"] == "1");
        }

        /// <summary>
        /// Held open by a recovery authority for its lifetime; the caller checks CanRead.
        /// </summary>
        internal FileStream PinNativeOwner() {
            RequireNativeOwner();
            string path = Path.Combine(Root, OwnerFile);
            NoReparse.CheckPath(path);
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        }

        /// <summary>
        /// The store folder must be a real folder (no reparse point on its path) owned by the
        /// current user or by the default owner of the current token.
        /// </summary>
        internal void RequireNativeOwner() {
            NoReparse.CheckPath(Root);
            if (!Directory.Exists(Root)) throw new DirectoryNotFoundException("Game NVIDIA store is missing");
            IdentityReference owner = Directory.GetAccessControl(Root, AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier));
            using (WindowsIdentity current = WindowsIdentity.GetCurrent())
                if (owner == null || (!owner.Equals(current.User) && !owner.Equals(current.Owner)))
                    throw new UnauthorizedAccessException("Game NVIDIA store is not owned by the current user");
        }

        internal void RequireReceipt(GameNvRecoveryIdentity id) {
            if (id == null || !id.ResourceBound) throw new InvalidDataException("Unbound game NVIDIA receipt");
            RequireInside(id.JournalDirectory);
            if (GameNvText.Hash(ReadOriginalBytes(id.JournalDirectory)) != id.OriginalHash)
                throw new InvalidDataException("Game NVIDIA original receipt changed");
        }

        void RequireInside(string journalDir) {
            string parent = Path.GetDirectoryName(Path.GetDirectoryName(journalDir));
            if (!string.Equals(parent, Root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Journal is outside the canonical NVIDIA store");
            NoReparse.CheckPath(journalDir);
        }
    }
}
