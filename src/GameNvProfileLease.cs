/*
 * Applies a game plan's driver-profile setting overrides before launch and later undoes them,
 * keeping a journal on disk so the undo can be finished after a crash. InspectCore reads the
 * profile state twice to decide which setting ids are eligible targets. PrepareNative then locks
 * the journal store and refuses to start while any earlier lease lacks a terminal record. It
 * builds a lease that writes and pins an original.tsv receipt, then runs Apply. Apply and Restore
 * write an "issued-…" phase record before each profile change, so RecoverNative can rebuild a
 * lease from a journal folder alone and Restore undoes only steps that were issued.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PaviseApp
{
    internal sealed class GameNvProfileLease : IDisposable
    {
        /// <summary>
        /// The two setting ids every lease handles; this order fixes iteration, receipt keys and
        /// phase file names.
        /// </summary>
        private static readonly uint[] ids = { GameNvPrelaunchPlan.PStateId, GameNvPrelaunchPlan.OpenGlId };
        private readonly IGameNvProfileWriter backend;
        private readonly IGameNvRuntimeAdmission admission;
        private readonly GameNvNativeAuthority nativeAuthority;
        private readonly GameNvPrelaunchPlan plan;
        private readonly GameNvRecoveryIdentity recoveryIdentity;
        /// <summary>
        /// directory is store/ProfileKey/token, and token is the lease's 32-digit GUID, which for
        /// an owned profile is also the tail of the profile name.
        /// </summary>
        private readonly string directory, token, name, path, imageHash, planHash, scopeHash;
        /// <summary>
        /// True when the lease creates the application profile itself and must unbind and delete it
        /// on restore; false when an existing profile is borrowed and only its overrides are
        /// touched.
        /// </summary>
        private readonly bool own;
        private readonly uint predefined;
        /// <summary>
        /// Setting provenance captured at inspection, or parsed from the receipt on recovery;
        /// RestoreMember compares against and puts back these values.
        /// </summary>
        private readonly Dictionary<uint, GameNvSetting> originals;
        /// <summary>
        /// Ids that receive an override, mapped to the value written.
        /// </summary>
        private readonly Dictionary<uint, uint> targets;
        /// <summary>
        /// storeLock and profileLock hold exclusive lock files; originalPin keeps original.tsv open
        /// with read-only sharing while the lease lives.
        /// </summary>
        private FileStream storeLock, profileLock, originalPin;
        /// <summary>
        /// Hash of the receipt bytes; every phase record embeds it, tying each record to exactly
        /// one receipt.
        /// </summary>
        private string originalHash;
        /// <summary>
        /// nativeBackendClosed records that Release disposed a backend this lease opened itself.
        /// </summary>
        private bool disposed, restored, nativeBackendClosed;
        internal bool ConfiguredForNextLaunch { get; private set; }
        /// <summary>
        /// Set by RestoreMember when a setting whose override state matches the original still
        /// differs from it in full text.
        /// </summary>
        internal bool ResolvedBaselineChanged { get; private set; }
        internal bool ActivationObserved { get { return false; } }
        internal bool BenefitEvaluated { get { return false; } }
        /// <summary>
        /// False once released or restored, or when the authority, plan or backend is absent;
        /// otherwise true only if the authority's forward check passes, with any exception read as
        /// false.
        /// </summary>
        internal bool HasNativeMutationAuthority
        {
            get
            {
                if (disposed || restored || nativeAuthority == null ||
                    plan == null || backend == null) return false;
                try
                {
                    nativeAuthority.RequireForward(plan);
                    return true;
                }
                catch { return false; }
            }
        }
        internal string JournalDirectory { get { return directory; } }
        internal bool DisposalStarted { get { return disposed; } }
        internal bool RestorationConfirmed { get { return restored; } }
        /// <summary>
        /// True once all three file handles are released and any native backend opened by this
        /// lease is closed.
        /// </summary>
        internal bool ResourcesClosed
        {
            get
            {
                return originalPin == null && profileLock == null && storeLock == null &&
                    (nativeAuthority == null || backend == null || nativeBackendClosed);
            }
        }
        /// <summary>
        /// Derives the fixed prefix of an owned profile name from the upper-cased executable path,
        /// so paths differing only in case share a prefix; InspectCore appends "." and a GUID.
        /// </summary>
        private static string OwnName(string executable)
        {
            return "Pavise.Game." +
                GameNvText.Hash(Encoding.UTF8.GetBytes(executable.ToUpperInvariant()))
                .Substring(0, 32);
        }

        /// <summary>
        /// Replaces null maps with empty ones, so an inspection never carries null collections.
        /// </summary>
        private static GameNvInspection Result(GameNvPending state,
            GameNvProfile profile = null, string name = "", bool own = false,
            IDictionary<uint, uint> targets = null,
            IDictionary<uint, GameNvSetting> originals = null,
            IDictionary<uint, GameNvProfileDecision> decisions = null,
            bool productPolicyEvaluated = false, string originalPlanHash = null)
        {
            return new GameNvInspection(state, profile, name, own,
                targets ?? new Dictionary<uint, uint>(),
                originals ?? new Dictionary<uint, GameNvSetting>(),
                decisions ?? new Dictionary<uint, GameNvProfileDecision>(),
                productPolicyEvaluated, originalPlanHash);
        }
        /// <summary>
        /// Always runs full product policy, passing mechanismOnly as false.
        /// </summary>
        internal static GameNvInspection Inspect(GameNvPrelaunchPlan plan,
            IGameNvProfileReader explicitlySuppliedReader = null)
        {
            return InspectCore(plan, explicitlySuppliedReader, false);
        }

        /// <summary>
        /// A plan without targets returns the first member state that is not Off, or the enum
        /// default if all are Off. Otherwise the reader is reloaded, scope decided, originals read
        /// and classified, and then everything is read again to prove nothing moved during
        /// inspection.
        /// </summary>
        private static GameNvInspection InspectCore(GameNvPrelaunchPlan plan,
            IGameNvProfileReader explicitlySuppliedReader, bool mechanismOnly)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            if (plan.Targets.Count == 0)
            {
                GameNvPending memberState = plan.Members.Values.FirstOrDefault(
                    delegate(GameNvPending value)
                    {
                        return value != GameNvPending.Off;
                    });
                return Result(memberState);
            }
            IGameNvProfileReader reader = explicitlySuppliedReader;
            try
            {
                // An injected reader is used as given; otherwise a backend created here is
                // disposed in finally.
                if (reader == null) reader = new GameNvProfileBackend();
                reader.Reload();
                GameNvProfile target = reader.FindApplication(plan.Executable);
                // No application profile for the full path means the lease will create and own one
                // under a fresh unique name.
                bool own = target == null;
                string name = own ? OwnName(plan.Executable) + "." +
                    Guid.NewGuid().ToString("N") : target.Name;
                // Owned: Scope if any profile already claims the bare file name or the generated
                // name. Borrowed: the profile must list its applications completely and hold
                // exactly one, the plain exact executable path, else Scope is returned with that
                // profile.
                if (own)
                {
                    bool executableClaimed = reader.FindApplication(
                        Path.GetFileName(plan.Executable)) != null;
                    bool ownClaimed = reader.FindProfile(name) != null;
                    if (executableClaimed || ownClaimed)
                        return Result(GameNvPending.Scope);
                }
                else if (!target.CompleteApplications || target.Applications.Count != 1 ||
                    !target.Applications[0].IsPlainExactPath(plan.Executable))
                    return Result(GameNvPending.Scope, target, name);
                var originals = new Dictionary<uint, GameNvSetting>();
                var targets = new Dictionary<uint, uint>();
                var decisions = new Dictionary<uint, GameNvProfileDecision>();
                foreach (uint id in ids)
                {
                    // Owned leases take the inherited reference setting as original, since their
                    // own profile does not exist yet; borrowed leases read the profile's own
                    // setting.
                    GameNvSetting original = own ? reader.Reference(id) : reader.Read(name, id);
                    if (original == null)
                        throw new InvalidDataException("Missing original setting provenance");
                    if (own)
                    {
                        // A new NVIDIA application entry is initialization, not
                        // user creation. Record the inherited provenance we must
                        // restore if Pavise owns that same application entry.
                        original = InheritedOriginal(original);
                    }
                    originals.Add(id, original);
                    GameNvProfileDecision decision;
                    uint profileValue;
                    // In mechanism-only mode a target is Ready when the original is unresolved or
                    // differs: original value 0 with target 1 gives Ready, original 1 gives
                    // AlreadyMatches. Otherwise GameNvProfilePolicy decides, and untargeted ids
                    // carry the plan member's pending state.
                    if (plan.Targets.TryGetValue(id, out profileValue))
                        decision = mechanismOnly ?
                            new GameNvProfileDecision(!original.Resolved || original.Value != profileValue ?
                                GameNvPending.Ready : GameNvPending.AlreadyMatches,
                                GameNvProfilePolicy.Source(original)) :
                            GameNvProfilePolicy.Evaluate(id, profileValue, original);
                    else
                        decision = new GameNvProfileDecision(plan.Members[
                            id == GameNvPrelaunchPlan.PStateId ? GameNvMember.PState : GameNvMember.OpenGl],
                            GameNvProfilePolicy.Source(original));
                    decisions.Add(id, decision);
                    // Only Ready decisions become targets, so targets can be a subset of
                    // plan.Targets.
                    if (decision.State == GameNvPending.Ready)
                        targets.Add(id, profileValue);
                }
                // Second read: the scope must be unchanged (still absent when owned, same scope
                // hash when borrowed) and each original's text identical, else inspection throws
                // rather than return stale data.
                reader.Reload();
                GameNvProfile current = reader.FindApplication(plan.Executable);
                bool stable = own ? current == null : current != null && current.ScopeHash == target.ScopeHash;
                if (!stable)
                    throw new IOException("Game NVIDIA profile scope changed during inspection");
                foreach (uint id in ids)
                {
                    GameNvSetting observed = own ? reader.Reference(id) : reader.Read(name, id);
                    if (own) observed = InheritedOriginal(observed);
                    if (observed.Text != originals[id].Text)
                        throw new IOException("Game NVIDIA originals changed during inspection");
                }
                // Any eligible target wins. Otherwise the first pending kind found is reported, in
                // the order ProfileRule, UserPreference, Observation. ApiEvidence is reported as
                // Scope; if none of these occur, the result is AlreadyMatches.
                GameNvPending state = targets.Count > 0 ? GameNvPending.Integration :
                    decisions.Values.Any(delegate(GameNvProfileDecision value)
                    { return value.State == GameNvPending.ProfileRule; }) ?
                        GameNvPending.ProfileRule :
                    decisions.Values.Any(delegate(GameNvProfileDecision value)
                    { return value.State == GameNvPending.UserPreference; }) ?
                        GameNvPending.UserPreference :
                    decisions.Values.Any(delegate(GameNvProfileDecision value)
                    { return value.State == GameNvPending.Observation; }) ?
                        GameNvPending.Observation :
                    decisions.Values.Any(delegate(GameNvProfileDecision value)
                    { return value.State == GameNvPending.ApiEvidence; }) ?
                        GameNvPending.Scope : GameNvPending.AlreadyMatches;
                return Result(state, target, name, own, targets, originals,
                    decisions, !mechanismOnly, plan.Hash);
            }
            finally
            {
                // Only a reader created here is disposed. Injected readers are
                // caller-owned resources, including successful inspections.
                if (explicitlySuppliedReader == null && reader != null) reader.Dispose();
            }
        }
        /// <summary>
        /// Copies a setting, turning location 0 into 1 and keeping the other fields; it is applied
        /// to both reads of an owned original, so they compare alike.
        /// </summary>
        private static GameNvSetting InheritedOriginal(GameNvSetting value)
        {
            return new GameNvSetting(value.Resolved, value.Value,
                value.Location == 0 ? 1u : value.Location,
                value.CurrentPredefined, value.PredefinedValid,
                value.Predefined);
        }
        /// <summary>
        /// Checked by Apply before each override and for untargeted ids after all writes.
        /// </summary>
        private bool OriginalMatches(GameNvSetting observed, uint id)
        {
            GameNvSetting original = originals[id];
            if (!own) return observed.Text == original.Text;
            // Pavise may select policy from a different inherited provenance
            // after creating an owned application. Once its sparse override
            // has been restored, it must not erase that provenance as an
            // external change; only resolved current value remains observable.
            return !observed.UserOverride && observed.Resolved == original.Resolved &&
                (!original.Resolved || observed.Value == original.Value);
        }
        /// <summary>
        /// The authority is rechecked after the debt check and after inspection, so a change while
        /// reading is caught. The store lock taken here passes to the lease and heldStore is nulled
        /// so finally leaves it open. If Apply throws, Restore undoes issued phases and Release
        /// closes handles before the exception propagates.
        /// </summary>
        internal static GameNvProfileLease PrepareNative(GameNvPrelaunchPlan originalPlan,
            GameNvNativeAuthority authority)
        {
            if (authority == null || originalPlan == null)
                throw new ArgumentNullException("Original native game authority");
            authority.RequireForward(originalPlan);
            string root = Path.GetFullPath(authority.CanonicalStore);
            NoReparse.CheckPath(root); Directory.CreateDirectory(root);
            FileStream heldStore = LockStore(root);
            try
            {
                // Any earlier journal without a terminal record stops preparation with Recovery
                // pending.
                RequireStoreNoDebt(root);
                authority.RequireForward(originalPlan);
                GameNvInspection inspection = Inspect(originalPlan);
                authority.RequireForward(originalPlan);
                // Only Integration, which InspectCore returns when at least one target is
                // eligible, proceeds; any other state surfaces as GameNvPreparationPending.
                if (inspection.State != GameNvPending.Integration)
                    throw new GameNvPreparationPending(inspection.State);
                inspection.RequireCurrentProductPolicy(originalPlan);
                var lease = new GameNvProfileLease(originalPlan, root,
                    new NativeAdmission(authority), null, inspection, authority, heldStore);
                heldStore = null;
                try { lease.Apply(); return lease; }
                catch (Exception first) { CleanupSequence.Complete(first,
                    delegate { lease.Restore(); }, delegate { lease.Release(); }); throw; }
            }
            finally { if (heldStore != null) heldStore.Dispose(); }
        }
        /// <summary>
        /// Journals live at store/ProfileKey/token, so the journal's grandparent must be the
        /// canonical store, compared case-insensitively. The using block disposes the lease after
        /// Restore, releasing every handle.
        /// </summary>
        internal static void RecoverNative(string journalDirectory,
            GameNvNativeAuthority authority)
        {
            if (authority == null)
                throw new ArgumentNullException("Original recovery authority");
            string full = Path.GetFullPath(journalDirectory);
            string canonical = Path.GetFullPath(authority.CanonicalStore);
            string root = Path.GetDirectoryName(Path.GetDirectoryName(full));
            if (!string.Equals(root, canonical, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Recovery journal is outside canonical NVIDIA store");
            using (var lease = new GameNvProfileLease(full, new NativeAdmission(authority),
                null, authority)) lease.Restore();
        }
        /// <summary>
        /// Forward constructor: takes locks, writes and pins the receipt, and opens a writable
        /// native backend when an authority is given. Any failure releases what was acquired and
        /// rethrows.
        /// </summary>
        private GameNvProfileLease(GameNvPrelaunchPlan originalPlan, string store,
            IGameNvRuntimeAdmission originalAdmission, IGameNvProfileWriter writer,
            GameNvInspection inspection, GameNvNativeAuthority native = null,
            FileStream heldStore = null)
        {
            nativeAuthority = native; plan = originalPlan; backend = writer; admission = originalAdmission;
            // For owned profiles the token is the last 32 characters of the name, the GUID
            // InspectCore appended, which lets recovery check name equals OwnName(path) + "." +
            // token.
            token = inspection.OwnResources ? inspection.ProfileName.Substring(inspection.ProfileName.Length - 32) :
                Guid.NewGuid().ToString("N");
            name = inspection.ProfileName; path = plan.Executable; imageHash = plan.ExecutableHash;
            planHash = plan.Hash;
            own = inspection.OwnResources;
            recoveryIdentity = new GameNvRecoveryIdentity(plan.Text, planHash, path, imageHash);
            // With no existing profile (owned case) predefined is 0 and scope is the literal
            // "absent", the exact values recovery demands of owned receipts.
            predefined = inspection.Profile == null ? 0 : inspection.Profile.Predefined;
            scopeHash = inspection.Profile == null ? "absent" : inspection.Profile.ScopeHash;
            originals = new Dictionary<uint,GameNvSetting>(inspection.Originals);
            targets = new Dictionary<uint,uint>(inspection.EligibleTargets);
            string root = ProfileRoot(store, name, predefined);
            directory = Path.Combine(root, token);
            try
            {
                storeLock = heldStore ?? LockStore(Path.GetDirectoryName(root));
                profileLock = Lock(root);
                // The store is checked again once both locks are held.
                RequireStoreNoDebt(Path.GetDirectoryName(root));
                Directory.CreateDirectory(directory);
                // Ten fixed keys plus one original and one target role per id: 10 + 2 × 2 = 14
                // entries, the count recovery and RequireNoDebt insist on.
                var values = new Dictionary<string,string>{
                    {"schema","game-nv-original-1"},
                    {"lease",token},{"profile",name},
                    {"predefined",predefined.ToString(CultureInfo.InvariantCulture)},
                    {"scope",scopeHash},{"own",own?"1":"0"},
                    {"target",path},{"image",imageHash},{"plan",planHash},
                    {"plan_text",plan.Text}};
                foreach (uint id in ids)
                {
                    string h = id.ToString("X8");
                    values.Add("original."+h, originals[id].Text);
                    // Only whether an id is targeted is recorded, as "1" or "leave"; recovery
                    // rebuilds a targeted id with value 1.
                    values.Add("target."+h, targets.ContainsKey(id) ? "1":"leave");
                }
                byte[] bytes = GameNvText.Encode(values);
                GameNvText.Create(Path.Combine(directory, "original.tsv"), bytes);
                // The hash is set before pinning, so PinOriginal verifies the file on disk holds
                // exactly these bytes.
                originalHash = GameNvText.Hash(bytes);
                originalPin = PinOriginal();
                recoveryIdentity = recoveryIdentity.WithJournal(
                    directory, originalHash, name, predefined, scopeHash, token, own);
                if (nativeAuthority != null)
                    backend = GameNvProfileBackend.OpenWritable(nativeAuthority, plan,
                        recoveryIdentity, name, path, own, predefined, scopeHash,
                        originals, targets, false);
            }
            catch (Exception first) { CleanupSequence.Complete(first,
                delegate { Release(); }); throw; }
        }

        /// <summary>
        /// Recovery constructor: rebuilds lease identity from a journal folder alone and validates
        /// it before opening any backend.
        /// </summary>
        private GameNvProfileLease(string journalDirectory,
            IGameNvRuntimeAdmission originalAdmission, IGameNvProfileWriter writer,
            GameNvNativeAuthority native = null)
        {
            nativeAuthority = native; backend = writer; admission = originalAdmission;
            directory = Path.GetFullPath(journalDirectory);
            token = Path.GetFileName(directory);
            // The folder name must be a non-empty 32-digit GUID, the form every token takes.
            Guid g; if (!Guid.TryParseExact(token,"N",out g) || g == Guid.Empty)
                throw new InvalidDataException("Invalid game NVIDIA recovery lease token");
            try
            {
                // root is the profile folder and its parent the store; the store lock is taken
                // before the profile lock, as in the forward path.
                string root = Path.GetDirectoryName(directory); storeLock = LockStore(Path.GetDirectoryName(root)); profileLock = Lock(root);
                originalPin = PinOriginal();
                // originalHash is still null, so PinOriginal compares nothing; the hash is taken
                // from the pinned bytes instead.
                byte[] bytes = ReadPinned(originalPin); originalHash = GameNvText.Hash(bytes);
                var values = GameNvText.Decode(bytes);
                if (values.Count != 14 || values["schema"] != "game-nv-original-1" ||
                    values["lease"] != token || (values["own"] != "0" && values["own"] != "1"))
                    throw new InvalidDataException("Invalid original game NVIDIA receipt");
                name = values["profile"]; predefined = uint.Parse(values["predefined"],
                    CultureInfo.InvariantCulture); own = values["own"] == "1";
                scopeHash = values["scope"]; path = values["target"];
                imageHash = values["image"];
                planHash = values["plan"];
                recoveryIdentity = new GameNvRecoveryIdentity(
                    values["plan_text"], planHash, path, imageHash);
                // Hashes must be well formed, the target path rooted and already normalized, and
                // predefined 0 or 1. Owned receipts need the derived name, predefined 0 and scope
                // "absent"; borrowed ones a real scope hash. The profile folder must be named by
                // ProfileKey of the recorded profile, so a receipt in another profile's folder is
                // rejected.
                if (!GameNvText.IsHash(imageHash) || !GameNvText.IsHash(planHash) ||
                    !Path.IsPathRooted(path) || Path.GetFullPath(path) != path ||
                    predefined > 1 || (own && (name != OwnName(path) + "." + token ||
                    predefined != 0 || scopeHash != "absent")) ||
                    (!own && !GameNvText.IsHash(scopeHash)) ||
                    Path.GetFileName(root) != ProfileKey(name, predefined))
                    throw new InvalidDataException("Original game NVIDIA profile identity changed");
                originals = new Dictionary<uint,GameNvSetting>(); targets = new Dictionary<uint,uint>();
                foreach (uint id in ids)
                {
                    string h = id.ToString("X8");
                    originals.Add(id, GameNvSetting.Parse(values["original."+h]));
                    string role = values["target."+h];
                    if (role == "1") targets.Add(id, 1);
                    else if (role != "leave") throw new InvalidDataException(
                        "Unknown original game NVIDIA target");
                }
                // Forward leases are only built after an Integration inspection, which has at
                // least one target, so a receipt without one is rejected.
                if (targets.Count == 0) throw new InvalidDataException(
                    "Empty original game NVIDIA transaction");
                ValidateDirectory();
                recoveryIdentity = recoveryIdentity.WithJournal(
                    directory, originalHash, name, predefined, scopeHash, token, own);
                if (nativeAuthority != null)
                    backend = GameNvProfileBackend.OpenWritable(nativeAuthority,
                        null, recoveryIdentity, name, path, own, predefined, scopeHash,
                        originals, targets, true);
            }
            catch (Exception first) { CleanupSequence.Complete(first,
                delegate { Release(); }); throw; }
        }
        /// <summary>
        /// Hash of the upper-cased name plus newline plus predefined, such as "NAME\n0"; it names
        /// the profile's journal folder, so names differing only in case share a folder.
        /// </summary>
        private static string ProfileKey(string name, uint predefined)
        { return GameNvText.Hash(Encoding.UTF8.GetBytes(name.ToUpperInvariant()+"\n"+predefined.ToString(CultureInfo.InvariantCulture))); }
        /// <summary>
        /// Creates the store and profile folders, checking each path with NoReparse first.
        /// </summary>
        private static string ProfileRoot(string store, string name, uint predefined)
        {
            string root = Path.GetFullPath(store); NoReparse.CheckPath(root); Directory.CreateDirectory(root);
            string profile = Path.Combine(root, ProfileKey(name, predefined)); NoReparse.CheckPath(profile);
            Directory.CreateDirectory(profile); return profile;
        }
        /// <summary>
        /// FileShare.None makes this an exclusive per-profile lock: a second lease opening the same
        /// file gets an IOException.
        /// </summary>
        private static FileStream Lock(string root)
        {
            NoReparse.CheckPath(root);
            return new FileStream(Path.Combine(root,"profile.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        /// <summary>
        /// Store-wide counterpart of Lock, taken before any profile lock.
        /// </summary>
        private static FileStream LockStore(string root)
        {
            NoReparse.CheckPath(root);
            return new FileStream(Path.Combine(root,"store.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        /// <summary>
        /// At most 256 profile folders, each named by a hash and each free of unfinished journals.
        /// </summary>
        private static void RequireStoreNoDebt(string root)
        {
            var directories = Directory.GetDirectories(root);
            if (directories.Length > 256)
                throw new InvalidDataException("Game NVIDIA profile history exceeds bound");
            foreach (string child in directories)
            {
                if (!GameNvText.IsHash(Path.GetFileName(child)))
                    throw new InvalidDataException("Unexpected game NVIDIA profile directory");
                RequireNoDebt(child);
            }
        }
        /// <summary>
        /// A journal with a receipt must have a terminal record byte-equal to the phase record for
        /// that folder's lease and receipt hash, else Recovery is pending or the journal is
        /// invalid. A folder without a receipt must be empty, as when a lease created its folder
        /// but failed before writing.
        /// </summary>
        private static void RequireNoDebt(string root)
        {
            var directories = Directory.GetDirectories(root);
            if (directories.Length > 256) throw new InvalidDataException("Game NVIDIA journal history exceeds bound");
            foreach (string d in directories)
            {
                NoReparse.CheckPath(d);
                string receipt = Path.Combine(d, "original.tsv");
                if (File.Exists(receipt))
                {
                    string terminal = Path.Combine(d, "terminal.tsv");
                    if (!File.Exists(terminal)) throw new GameNvPreparationPending(GameNvPending.Recovery);
                    byte[] originalBytes = ReadFile(receipt, 1048576);
                    var original = GameNvText.Decode(originalBytes);
                    var expected = GameNvText.Encode(new Dictionary<string,string>{
                        {"schema","game-nv-phase-1"},{"lease",Path.GetFileName(d)},
                        {"original",GameNvText.Hash(originalBytes)},{"operation","terminal"}});
                    if (!ReadFile(terminal, 4096).SequenceEqual(expected) ||
                        original.Count != 14 || original["schema"] != "game-nv-original-1" ||
                        original["lease"] != Path.GetFileName(d))
                        throw new InvalidDataException("Invalid terminal game NVIDIA journal");
                }
                if (!File.Exists(receipt) && Directory.GetFileSystemEntries(d).Length != 0)
                    throw new InvalidDataException("Unrecognized partial game NVIDIA journal");
            }
        }
        /// <summary>
        /// Opens the receipt read-only, allowing only other readers, and keeps it open for the
        /// lease's life.
        /// </summary>
        private FileStream PinOriginal()
        {
            string path = Path.Combine(directory, "original.tsv");
            NoReparse.CheckPath(path);
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                byte[] current = ReadPinned(stream);
                if (originalHash != null && GameNvText.Hash(current) != originalHash)
                    throw new InvalidDataException("Original game NVIDIA journal changed before pin");
                return stream;
            }
            catch { stream.Dispose(); throw; }
        }
        /// <summary>
        /// Reads a 1-byte to 1 MiB stream fully, looping because Read may return fewer bytes, and
        /// rewinds before and after so the pin can be read again.
        /// </summary>
        internal static byte[] ReadPinned(FileStream stream)
        {
            if (stream.Length < 1 || stream.Length > 1048576)
                throw new InvalidDataException("Invalid game NVIDIA original bytes");
            stream.Position = 0;
            byte[] bytes = new byte[(int)stream.Length];
            int offset = 0, count;
            while (offset < bytes.Length)
            {
                count = stream.Read(bytes, offset, bytes.Length - offset);
                if (count <= 0) throw new EndOfStreamException();
                offset += count;
            }
            stream.Position = 0;
            return bytes;
        }
        /// <summary>
        /// The caller's bound (4096 bytes for phase records) is checked first; ReadPinned's 1 MiB
        /// limit still applies.
        /// </summary>
        private static byte[] ReadFile(string path, int maximum)
        {
            NoReparse.CheckPath(path);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                if (stream.Length > maximum) throw new InvalidDataException("Game NVIDIA phase exceeds bound");
                else return ReadPinned(stream);
        }
        /// <summary>
        /// Schema, token, receipt hash and operation name, so a record only validates against this
        /// lease's receipt.
        /// </summary>
        private byte[] Event(string op)
        {
            return GameNvText.Encode(new Dictionary<string,string>{
                {"schema","game-nv-phase-1"},{"lease",token},{"original",originalHash},{"operation",op}});
        }
        /// <summary>
        /// Absent means the phase was never issued; a file with other bytes is treated as
        /// corruption, not absence.
        /// </summary>
        private bool Has(string op)
        {
            string path = Path.Combine(directory, op + ".tsv");
            if (!File.Exists(path)) return false;
            if (!ReadFile(path, 4096).SequenceEqual(Event(op)))
                throw new InvalidDataException("Game NVIDIA phase does not bind original receipt");
            return true;
        }
        /// <summary>
        /// A valid record already present is not written again, so retried Restore calls pass over
        /// earlier records.
        /// </summary>
        private void Mark(string op)
        { if (!Has(op)) GameNvText.Create(Path.Combine(directory, op + ".tsv"), Event(op)); }
        /// <summary>
        /// Allows six fixed names plus a set and a restore record per id, ten in all; each record
        /// must bind to this receipt, and subfolders are rejected.
        /// </summary>
        private void ValidateDirectory()
        {
            var allowed = new HashSet<string>(new[]{"original.tsv","terminal.tsv",
                "issued-create.tsv","issued-bind.tsv","issued-unbind.tsv","issued-delete.tsv"},
                StringComparer.Ordinal);
            foreach (uint id in ids)
            {
                allowed.Add("issued-set-" + id.ToString("X8") + ".tsv");
                allowed.Add("issued-restore-" + id.ToString("X8") + ".tsv");
            }
            foreach (string file in Directory.GetFiles(directory))
            {
                string name = Path.GetFileName(file); if (!allowed.Contains(name)) throw new InvalidDataException("Unknown game NVIDIA phase file");
                if (name != "original.tsv") Has(Path.GetFileNameWithoutExtension(file));
            }
            if (Directory.GetDirectories(directory).Length != 0)
                throw new InvalidDataException("Unexpected nested game NVIDIA phase directory");
        }
        /// <summary>
        /// Gate before each forward change: recovery leases have no plan and fail here, and the
        /// admission must report Closed, else preparation waits for NextLaunch.
        /// </summary>
        private void BeforeWrite()
        {
            if (disposed || profileLock == null || originalPin == null || plan == null)
                throw new InvalidOperationException("No active original game NVIDIA admission");
            if (admission.Recheck(plan) != GameNvTargetPhase.Closed)
                throw new GameNvPreparationPending(GameNvPending.NextLaunch);
        }
        /// <summary>
        /// Reloads and returns the named profile, or null. Predefined and completeness must hold,
        /// and a borrowed profile's scope must be unchanged. An owned profile may have no
        /// applications only when allowEmpty is set and it has no local settings; otherwise it must
        /// have exactly the one exact-path application.
        /// </summary>
        private GameNvProfile Current(bool allowEmpty)
        {
            backend.Reload();
            GameNvProfile current = backend.FindProfile(name);
            if (current == null) return null;
            if (current.Predefined != predefined || !current.CompleteApplications ||
                !current.CompleteLocalSettings)
                throw new IOException("Game NVIDIA profile identity/membership changed");
            if (!own)
            {
                if (current.ScopeHash != scopeHash) throw new IOException("Borrowed game NVIDIA application scope changed");
                return current;
            }
            bool expected = current.Applications.Count == 0 ? allowEmpty && current.LocalSettingCount == 0 :
                current.Applications.Count == 1 && current.Applications[0].IsPlainExactPath(path);
            if (!expected) throw new IOException("Owned game NVIDIA profile gained another application or unbound settings");
            return current;
        }
        /// <summary>
        /// Each change follows one order: gate, write the issued record, gate, mutate, gate, save,
        /// then reload and verify. The record precedes the change, so a crash leaves at most a
        /// record for a step that never happened, which Restore tolerates.
        /// </summary>
        private void Apply()
        {
            BeforeWrite(); GameNvProfile current = Current(true);
            if (own)
            {
                // Creation is refused if the profile, or an application entry for the full path or
                // bare file name, appeared since inspection.
                if (current != null || backend.FindApplication(path) != null ||
                    backend.FindApplication(Path.GetFileName(path)) != null)
                    throw new IOException("Game NVIDIA application/profile appeared before staging");
                Mark("issued-create"); BeforeWrite(); backend.CreateProfile(name); BeforeWrite(); backend.Save();
                current = Current(true); if (current == null || current.Applications.Count != 0)
                    throw new IOException("Created game NVIDIA profile is not empty");
                Mark("issued-bind"); BeforeWrite(); backend.Bind(name, path); BeforeWrite(); backend.Save();
                current = Current(false); if (current == null)
                    throw new IOException("Owned application binding did not persist");
            }
            else if (current == null) throw new IOException("Original borrowed game NVIDIA profile disappeared");
            foreach (uint id in ids)
            {
                uint value;
                if (!targets.TryGetValue(id, out value)) continue;
                // The setting must still match its original before it is overridden.
                BeforeWrite(); Current(false); GameNvSetting observed = backend.Read(name, id);
                if (!OriginalMatches(observed, id)) throw new IOException("Original game NVIDIA setting changed before staging");
                Mark("issued-set-" + id.ToString("X8")); BeforeWrite();
                backend.SetUserOverride(name, id, value); BeforeWrite(); backend.Save();
                Current(false); GameNvSetting read = backend.Read(name, id);
                if (!read.UserOverride || read.Value != value)
                    throw new IOException("Game NVIDIA override did not persist after reload");
            }
            // Untargeted ids must still match their originals after all writes.
            foreach (uint id in ids)
                if (!targets.ContainsKey(id) && !OriginalMatches(backend.Read(name, id), id))
                    throw new IOException("Unselected game NVIDIA setting changed");
            BeforeWrite(); ConfiguredForNextLaunch = true;
        }
        /// <summary>
        /// Returns early once restored. It checks recovery admission and the journal, passes the
        /// identity to a recovery-aware backend, and stops if a terminal record exists. Otherwise
        /// it restores each issued override, then unbinds and deletes an owned profile, and writes
        /// the terminal record last.
        /// </summary>
        internal void Restore()
        {
            if (restored) return;
            if (disposed || originalPin == null) throw new ObjectDisposedException("Game NVIDIA original lease");
            admission.RequireRecovery(recoveryIdentity);
            ValidateDirectory();
            var identityBackend = backend as IGameNvProfileRecoveryContext;
            if (identityBackend != null) identityBackend.BeginRecovery(recoveryIdentity);
            if (Has("terminal")) { restored = true; ConfiguredForNextLaunch = false; return; }
            // An empty owned profile is accepted only if no override was issued or an unbind
            // already was.
            GameNvProfile current = Current(own && (!ids.Any(delegate(uint id)
                { return Has("issued-set-" + id.ToString("X8")); }) || Has("issued-unbind")));
            // A missing owned profile means creation never took effect or deletion already
            // persisted, so only the terminal record is written; a missing borrowed profile is an
            // error.
            if (current == null)
            {
                if (!own) throw new IOException("Original borrowed game NVIDIA profile is missing");
                BeforeRecovery(); Mark("terminal"); restored = true; ConfiguredForNextLaunch = false; return;
            }
            if (own && !Has("issued-create")) throw new IOException("A profile appeared without an original issued creation phase");
            // Settle every member before unbind or profile deletion. A later
            // undeletable original setting must not destroy restorable state.
            CleanupSequence.Complete(null,
                ids.Select(delegate(uint id) { return (Action)delegate { RestoreMember(id); }; }).ToArray());
            if (own)
            {
                // Empty is accepted here when unbind was issued or bind never was.
                current = Current(Has("issued-unbind") || !Has("issued-bind"));
                // Zero local settings confirms every override is gone before deletion.
                if (!current.CompleteLocalSettings || current.LocalSettingCount != 0)
                    throw new IOException("Owned game NVIDIA profile retains other local settings");
                if (current.Applications.Count != 0)
                {
                    if (!Has("issued-bind")) throw new IOException("Application appeared without an original binding phase");
                    Mark("issued-unbind"); BeforeRecovery(); backend.Unbind(name, path); BeforeRecovery(); backend.Save();
                    current = Current(true); if (current == null || current.Applications.Count != 0)
                        throw new IOException("Owned game NVIDIA unbind did not persist");
                }
                Mark("issued-delete"); BeforeRecovery(); backend.DeleteEmptyProfile(name); BeforeRecovery(); backend.Save();
                backend.Reload(); if (backend.FindProfile(name) != null)
                    throw new IOException("Owned game NVIDIA profile deletion did not persist");
            }
            BeforeRecovery(); Mark("terminal"); restored = true; ConfiguredForNextLaunch = false;
        }
        private void BeforeRecovery()
        {
            if (disposed || originalPin == null) throw new ObjectDisposedException("Game NVIDIA recovery lease");
            admission.RequireRecovery(recoveryIdentity);
        }
        /// <summary>
        /// Runs only for ids with an issued-set record. If override state already equals the
        /// original, for example when the record was written but the write never happened, nothing
        /// is written. Otherwise the current override must be exactly this lease's target, else it
        /// is an external change and fails; the original override is then reapplied, or cleared
        /// with null when there was none.
        /// </summary>
        private void RestoreMember(uint id)
        {
            if (!Has("issued-set-" + id.ToString("X8")))
                return;
            Current(false); GameNvSetting original = originals[id];
            var current = backend.Read(name, id);
            if (current.UserOverride == original.UserOverride &&
                (!original.UserOverride || current.Value == original.Value))
            { ResolvedBaselineChanged |= current.Text != original.Text; return; }
            uint expected;
            if (!targets.TryGetValue(id, out expected) || !current.UserOverride || current.Value != expected)
                throw new IOException("External game NVIDIA override conflicts with original ownership");
            Mark("issued-restore-" + id.ToString("X8")); BeforeRecovery();
            backend.SetUserOverride(name, id, original.UserOverride ? (uint?)original.Value : null);
            BeforeRecovery(); backend.Save(); Current(false); current = backend.Read(name, id);
            if (current.UserOverride != original.UserOverride || (original.UserOverride && current.Value != original.Value))
                throw new IOException("Game NVIDIA original override provenance was not restored");
            ResolvedBaselineChanged |= current.Text != original.Text;
        }
        /// <summary>
        /// Marks the lease disposed, then closes the backend this lease opened, the receipt pin,
        /// the profile lock and the store lock as separate actions; null checks and the closed flag
        /// make repeat calls harmless.
        /// </summary>
        private void Release()
        {
            disposed = true;
            CleanupSequence.Complete(null,
                delegate
                {
                    if (nativeAuthority != null && backend != null && !nativeBackendClosed)
                    {
                        backend.Dispose();
                        nativeBackendClosed = true;
                    }
                },
                delegate
                {
                    if (originalPin != null) { originalPin.Dispose(); originalPin = null; }
                },
                delegate
                {
                    if (profileLock != null) { profileLock.Dispose(); profileLock = null; }
                },
                delegate { if (storeLock != null) { storeLock.Dispose(); storeLock = null; } });
        }
        /// <summary>
        /// The first call restores before releasing, passing any Restore exception to cleanup and
        /// rethrowing it; later calls only release.
        /// </summary>
        public void Dispose()
        {
            if (disposed) { Release(); return; }
            Exception first = null;
            try { Restore(); }
            catch (Exception exception) { first = exception; throw; }
            finally { CleanupSequence.Complete(first, delegate { Release(); }); }
        }

        /// <summary>
        /// A recheck returns Closed whenever RequireForward does not throw; recovery checks go
        /// straight to the authority.
        /// </summary>
        private sealed class NativeAdmission : IGameNvRuntimeAdmission
        {
            private readonly GameNvNativeAuthority original;
            internal NativeAdmission(GameNvNativeAuthority authority)
            { original = authority; }
            public GameNvTargetPhase Recheck(GameNvPrelaunchPlan plan)
            {
                original.RequireForward(plan);
                return GameNvTargetPhase.Closed;
            }
            public void RequireRecovery(GameNvRecoveryIdentity receipt)
            { original.RequireRecovery(receipt); }
        }
    }
}
