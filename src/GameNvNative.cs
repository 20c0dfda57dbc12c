/*
 * Decides which of two NVIDIA driver settings, a power-state key and an OpenGL key, may be applied
 * to a game before launch, and recovers pending native changes later. GameNvPrelaunchPlan.Build
 * gives each member either Ready or the first check that holds it back, then hashes a canonical
 * text of its inputs. GameNvInspection later compares stored per-key decisions against a fresh
 * evaluation tied to that plan hash. GameNvNativeGate serializes transactions with a process-local
 * monitor and a per-user global mutex. GameNvPersistentRecovery opens a GameNvNativeAuthority for
 * each pending journal; the authority pins the store's native owner and requires the target
 * executable to be closed in this session.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace PaviseApp {
/// <summary>
/// Snapshot of one profile-policy evaluation for the two keys, with the original settings, per-key
/// decisions and resulting eligible targets, bound to the hash of the plan it was made for.
/// </summary>
internal sealed class GameNvInspection {
    internal readonly GameNvPending State;
    internal readonly GameNvProfile Profile;
    internal readonly string ProfileName;
    internal readonly bool OwnResources;
    internal readonly ReadOnlyDictionary<uint, uint> EligibleTargets;
    internal readonly ReadOnlyDictionary<uint, GameNvSetting> Originals;
    internal readonly ReadOnlyDictionary<uint, GameNvProfileDecision> Decisions;
    internal readonly bool ProductPolicyEvaluated;
    internal readonly string OriginalPlanHash;
    internal bool NativeMutationAvailable { get { return false; } }
    internal string PolicyRule {
        get {
            // Reports "not-evaluated" until a policy pass has run, and a fixed rule identifier
            // after that.
            if (!ProductPolicyEvaluated) return "not-evaluated";
            return "game-nv-preserve-profile-rules-and-user-overrides-1";
        }
    }
    internal GameNvInspection(GameNvPending state, GameNvProfile profile, string name, bool own, IDictionary<uint, uint> targets, IDictionary<uint, GameNvSetting> originals, IDictionary<uint, GameNvProfileDecision> decisions, bool productPolicyEvaluated, string originalPlanHash) {
        State = state; Profile = profile; ProfileName = name; OwnResources = own;
        // Each map is copied into a new Dictionary before wrapping, so later changes to the
        // caller's dictionaries do not reach this snapshot.
        EligibleTargets = new ReadOnlyDictionary<uint, uint>(new Dictionary<uint, uint>(targets));
        Originals = new ReadOnlyDictionary<uint, GameNvSetting>(new Dictionary<uint, GameNvSetting>(originals));
        Decisions = new ReadOnlyDictionary<uint, GameNvProfileDecision>(new Dictionary<uint, GameNvProfileDecision>(decisions));
        ProductPolicyEvaluated = productPolicyEvaluated;
        OriginalPlanHash = originalPlanHash;
    }
    /// <summary>
    /// Recomputes the expected decision for each key from the original plan and rejects the
    /// snapshot if any stored state, source or target differs, or if the plan hash does not match.
    /// </summary>
    internal void RequireCurrentProductPolicy(GameNvPrelaunchPlan originalPlan) {
        if (!ProductPolicyEvaluated || originalPlan == null || originalPlan.Hash != OriginalPlanHash) throw new InvalidOperationException("No matching product profile-policy evaluation");
        // Originals and Decisions must each hold exactly two entries, and EligibleTargets may only
        // use the two known ids, although it can hold fewer than two.
        if (Originals.Count != 2 || Decisions.Count != 2 || EligibleTargets.Keys.Any(id => id != GameNvPrelaunchPlan.PStateId && id != GameNvPrelaunchPlan.OpenGlId)) throw new InvalidDataException("Product policy vector is outside the two-key contract");
        foreach (uint id in new uint[] { GameNvPrelaunchPlan.PStateId, GameNvPrelaunchPlan.OpenGlId }) {
            uint target;
            // A key with a plan target was Ready, so the policy is evaluated against its original
            // setting; otherwise the expected state is the plan's pending state for that member,
            // with the original setting's source. If a map holds two entries under other ids, the
            // indexers throw KeyNotFoundException.
            GameNvProfileDecision expected = originalPlan.Targets.TryGetValue(id, out target)
                ? GameNvProfilePolicy.Evaluate(id, target, Originals[id])
                : new GameNvProfileDecision(originalPlan.Members[id == GameNvPrelaunchPlan.PStateId ? GameNvMember.PState : GameNvMember.OpenGl], GameNvProfilePolicy.Source(Originals[id]));
            GameNvProfileDecision actual = Decisions[id];
            // A key must be eligible exactly when its expected state is Ready, and an eligible
            // target must equal the plan's target for that id.
            if (actual.State != expected.State || actual.Source != expected.Source || EligibleTargets.ContainsKey(id) != (expected.State == GameNvPending.Ready) || (EligibleTargets.ContainsKey(id) && EligibleTargets[id] != target))
                throw new InvalidDataException("Product game NVIDIA policy result changed");
        }
    }
}

// Automatic forward result adoption was withdrawn from product behavior; this
// authority only serves recovery of an original, receipted owner.
internal sealed class GameNvNativeAuthority : IDisposable {
    readonly GameNvCanonicalStore store;
    /// <summary>
    /// Windows session of this process, used to check whether the target executable is running in
    /// the same session.
    /// </summary>
    readonly int session;
    readonly GameNvRecoveryIdentity recoveryOnly;
    /// <summary>
    /// Stream returned by PinNativeOwner and held open for the authority's lifetime; it is set to
    /// null once released.
    /// </summary>
    FileStream ownerPin;
    bool disposed;
    internal string CanonicalStore { get { return store.Root; } }
    // True only after the authority has been disposed and its owner pin released.
    internal bool ResourcesClosed { get { return disposed && ownerPin == null; } }

    GameNvNativeAuthority(GameNvCanonicalStore canonicalStore, GameNvRecoveryIdentity original) {
        store = canonicalStore; recoveryOnly = original;
        using (Process process = Process.GetCurrentProcess()) session = process.SessionId;
        ownerPin = store.PinNativeOwner();
    }
    /// <summary>
    /// Checks owner and receipt before pinning, then checks everything again through
    /// RequireRecovery; if that fails, the new authority is disposed so the pin is not left open.
    /// </summary>
    internal static GameNvNativeAuthority ForRecovery(GameNvCanonicalStore store, GameNvRecoveryIdentity original) {
        if (store == null || original == null) throw new ArgumentNullException("Original native recovery owner");
        store.RequireNativeOwner(); store.RequireReceipt(original);
        GameNvNativeAuthority authority = new GameNvNativeAuthority(store, original);
        try { authority.RequireRecovery(original); return authority; }
        catch { authority.Dispose(); throw; }
    }
    internal void RequireForward(GameNvPrelaunchPlan originalPlan) { throw new NotSupportedException("Automatic NVIDIA result adoption has been removed; use the manual controls"); }
    internal void RequireRecovery(GameNvRecoveryIdentity original) {
        // Runs on every call, so the authority stops working once it is disposed or the store no
        // longer confirms the owner or the receipt.
        if (disposed || ownerPin == null || !ownerPin.CanRead) throw new ObjectDisposedException("Original native cleanup owner");
        store.RequireNativeOwner(); store.RequireReceipt(original);
        // The identity passed in must match the one given at creation by journal directory and
        // original hash.
        if (recoveryOnly == null || recoveryOnly.JournalDirectory != original.JournalDirectory || recoveryOnly.OriginalHash != original.OriginalHash)
            throw new InvalidDataException("Native cleanup changed original resource ownership");
        // While the game is still running, or not yet known to be closed, recovery is deferred by
        // throwing with the Recovery state.
        if (GameNvTargetProcesses.Phase(original.Executable, session) != GameNvTargetPhase.Closed)
            throw new GameNvPreparationPending(GameNvPending.Recovery);
    }
    public void Dispose() {
        // Setting the flag first makes RequireRecovery fail even if the cleanup below throws; a
        // second Dispose finds ownerPin null and releases nothing.
        disposed = true;
        CleanupSequence.Complete(null, () => { if (ownerPin != null) { ownerPin.Dispose(); ownerPin = null; } });
    }
}

// The gate's SID-scoped mutex is its cross-process essence; the process-local
// monitor supplements it as a fail-closed timeout seam and enforces thread
// confinement.
internal static class GameNvNativeGate {
    internal static readonly object SyncRoot = new object();
    /// <summary>
    /// Handle that releases only the monitor and holds no mutex.
    /// </summary>
    sealed class LocalTestHeld : IDisposable {
        public void Dispose() { Monitor.Exit(SyncRoot); }
    }
    /// <summary>
    /// Takes the monitor first and then the per-user mutex, each with a three-second limit; the
    /// returned handle releases both in reverse order and must be disposed on the entering thread.
    /// </summary>
    internal static IDisposable Enter() {
        if (!Monitor.TryEnter(SyncRoot, 3000)) throw new TimeoutException("A Pavise DRS transaction is still active");
        Mutex mutex = null; bool ownsMutex = false;
        try {
            SecurityIdentifier owner;
            // The user SID names the mutex and builds its access rules, so each Windows user gets
            // one mutex shared across all of that user's sessions.
            using (WindowsIdentity current = WindowsIdentity.GetCurrent()) owner = current.User;
            if (owner == null) throw new UnauthorizedAccessException("DRS ownership requires the current user SID");
            bool created;
            // The mutex may already exist in another process, in which case created is false and
            // the requested security does not apply, so the access control actually present is
            // verified next.
            mutex = new Mutex(false, @"Global\Pavise.DRS." + owner.Value + ".v1", out created, UserMutexSecurity.Create(owner));
            UserMutexSecurity.Verify(mutex.GetAccessControl(), owner);
            try { ownsMutex = mutex.WaitOne(3000); }
            catch (AbandonedMutexException) { ownsMutex = true; }
            if (!ownsMutex) throw new TimeoutException("A Pavise DRS transaction is active in another session");
            // Access control is checked again after acquiring, so the mutex held is confirmed to
            // carry the expected rules.
            UserMutexSecurity.Verify(mutex.GetAccessControl(), owner);
            return new Held(mutex);
        } catch {
            try { if (ownsMutex) mutex.ReleaseMutex(); }
            finally {
                try { if (mutex != null) mutex.Dispose(); }
                finally { Monitor.Exit(SyncRoot); }
            }
            throw;
        }
    }
    sealed class Held : IDisposable {
        Mutex mutex;
        /// <summary>
        /// Records the thread that entered; the monitor and the mutex must both be released on that
        /// thread.
        /// </summary>
        readonly int threadId = Thread.CurrentThread.ManagedThreadId;
        internal Held(Mutex value) { mutex = value; }
        public void Dispose() {
            if (mutex == null) return;
            if (Thread.CurrentThread.ManagedThreadId != threadId) throw new InvalidOperationException("A DRS transaction must close on its original thread");
            // The field is cleared before releasing, so a later Dispose does nothing even if
            // ReleaseMutex throws.
            Mutex current = mutex; mutex = null;
            try { current.ReleaseMutex(); }
            finally { try { current.Dispose(); } finally { Monitor.Exit(SyncRoot); } }
        }
    }
}

internal static class GameNvPersistentRecovery {
    /// <summary>
    /// Attempts recovery on every pending journal, continuing after failures, and throws a Recovery
    /// pending state if any attempt failed or any journal is still listed afterwards.
    /// </summary>
    internal static void RequireClear(GameNvCanonicalStore store) {
        bool failed = false;
        foreach (string directory in store.PendingJournals()) {
            try {
                GameNvRecoveryIdentity original = store.ReadOriginal(directory);
                using (GameNvNativeAuthority authority = GameNvNativeAuthority.ForRecovery(store, original))
                    GameNvProfileLease.RecoverNative(directory, authority);
            } catch { failed = true; }
        }
        // The listing is read again because a recovery that did not throw may still leave its
        // journal in place.
        if (failed || store.PendingJournals().Length != 0) throw new GameNvPreparationPending(GameNvPending.Recovery);
    }
    /// <summary>
    /// Returns true when the data root is confirmed absent or all journals clear, and false on any
    /// exception, including a pending recovery.
    /// </summary>
    internal static bool Restore(string dataRoot) {
        if (GameNvCanonicalStore.RootConfirmedAbsent(dataRoot)) return true;
        try { RequireClear(GameNvCanonicalStore.Open(dataRoot)); return true; }
        catch { return false; }
    }
}

internal sealed class GameNvPrelaunchPlan {
    internal const uint PStateId = 0x1057EB71;
    internal const uint OpenGlId = 0x20C1221E;
    internal readonly string LibraryId;
    internal readonly string Executable;
    internal readonly string ExecutableHash;
    internal readonly string EvidenceHash;
    internal readonly string MachineHash;
    internal readonly string PhysicalToken;
    internal readonly string Hash;
    internal readonly string Text;
    internal readonly long Generation;
    internal readonly ReadOnlyDictionary<GameNvMember, GameNvPending> Members;
    internal readonly ReadOnlyDictionary<uint, uint> Targets;
    /// <summary>
    /// Targets are kept in a SortedDictionary, so they enumerate in ascending id order.
    /// </summary>
    GameNvPrelaunchPlan(string libraryId, string executable, string imageHash, GameNvApprovalInput approval, IDictionary<GameNvMember, GameNvPending> members, IDictionary<uint, uint> targets, GameNvApiEvidence api) {
        LibraryId = libraryId; Executable = executable; ExecutableHash = imageHash; EvidenceHash = approval.EvidenceHash;
        MachineHash = approval.MachineHash; PhysicalToken = approval.PhysicalToken; Generation = approval.Generation;
        Members = new ReadOnlyDictionary<GameNvMember, GameNvPending>(new Dictionary<GameNvMember, GameNvPending>(members));
        Targets = new ReadOnlyDictionary<uint, uint>(new SortedDictionary<uint, uint>(targets));
        // Builds the canonical field set: null hashes become empty strings, and a missing API
        // observation is written as "unknown", "None", empty values and "0".
        Dictionary<string, string> fields = new Dictionary<string, string>();
        fields.Add("rule", "game-nv-prelaunch-intent-1"); fields.Add("library", LibraryId); fields.Add("executable", Executable); fields.Add("image", ExecutableHash);
        fields.Add("evidence", EvidenceHash ?? ""); fields.Add("machine", MachineHash ?? ""); fields.Add("physical", PhysicalToken ?? "");
        fields.Add("generation", Generation.ToString(CultureInfo.InvariantCulture));
        fields.Add("pstate", Members[GameNvMember.PState].ToString());
        fields.Add("opengl", Members[GameNvMember.OpenGl].ToString());
        fields.Add("api", api == null ? "unknown" : api.Api.ToString());
        fields.Add("api_kind", api == null ? "None" : api.Kind.ToString());
        fields.Add("api_image", api == null ? "" : api.ExecutableHash ?? "");
        fields.Add("api_source", api == null ? "" : api.SourceVersion ?? "");
        fields.Add("api_physical", api == null ? "" : api.PhysicalToken ?? "");
        fields.Add("api_nvidia", api == null || !api.Nvidia ? "0" : "1");
        byte[] canonical = GameNvText.Encode(fields);
        // The strict decoder throws on invalid UTF-8, so Text is always an exact decoding of the
        // bytes that Hash covers.
        Text = new UTF8Encoding(false, true).GetString(canonical);
        Hash = GameNvText.Hash(canonical);
    }
    /// <summary>
    /// Never throws for a bad target or missing evidence; each problem instead becomes a pending
    /// state on the affected member, and only a null approval or a canceled observation escapes.
    /// </summary>
    internal static GameNvPrelaunchPlan Build(string libraryId, string executable, string currentImageHash, GameNvApprovalInput approval, GameNvTargetPhase phase, IGameNvApiEvidenceProvider apiProvider = null) {
        if (approval == null) throw new ArgumentNullException("approval");
        string root = "";
        // The target starts valid only with a non-blank library id of at most 256 characters and
        // an image hash in valid format.
        bool executableValid = !String.IsNullOrWhiteSpace(libraryId) && libraryId.Length <= 256 && GameNvText.IsHash(currentImageHash);
        try {
            // The executable must be a rooted path ending in .exe; a malformed path marks the
            // target invalid and leaves root empty.
            if (String.IsNullOrEmpty(executable) || !Path.IsPathRooted(executable) ||
                !String.Equals(Path.GetExtension(executable), ".exe", StringComparison.OrdinalIgnoreCase)) executableValid = false;
            else root = Path.GetFullPath(executable);
        } catch (ArgumentException) { executableValid = false; }
        if (executableValid && !GamePerformanceTargetPolicy.AllowsGameTarget(root)) executableValid = false;
        bool optimalScope = approval.Current && approval.NvidiaScope && approval.Generation > 0 &&
            GameNvText.IsHash(approval.EvidenceHash) && GameNvText.IsHash(approval.MachineHash) && GameNvText.IsHash(approval.PhysicalToken);
        GameNvApiEvidence api = null;
        // The API is observed only when OpenGL could otherwise become Ready; cancellation
        // propagates, and any other failure counts as no evidence.
        if (executableValid && optimalScope && approval.OpenGlSelected && phase == GameNvTargetPhase.Closed && apiProvider != null) {
            try { api = apiProvider.Observe(root, currentImageHash); }
            catch (OperationCanceledException) { throw; }
            catch { api = null; }
        }
        // Evidence counts only if it reports OpenGL on NVIDIA through an observed context or a
        // validated launch mode, names a source version, and matches both the current image hash
        // and the approval's physical token.
        bool openGlApi = api != null && api.Api == GameNvApi.OpenGl &&
            (api.Kind == GameNvApiEvidenceKind.ObservedContext || api.Kind == GameNvApiEvidenceKind.ValidatedLaunchMode) &&
            api.ExecutableHash == currentImageHash && !String.IsNullOrWhiteSpace(api.SourceVersion) && api.Nvidia &&
            api.PhysicalToken == approval.PhysicalToken;
        Dictionary<GameNvMember,GameNvPending> members = new Dictionary<GameNvMember,GameNvPending>();
        Dictionary<uint,uint> targets = new Dictionary<uint,uint>();
        foreach (GameNvMember member in Enum.GetValues(typeof(GameNvMember))) {
            // The first failing check wins: Approval, Target, NextLaunch, then AcPower
            // (PState only) or ApiEvidence (OpenGL only). For example, with the target closed, on
            // battery and without API evidence, PState becomes AcPower and OpenGL becomes
            // ApiEvidence.
            GameNvPending pending = (member == GameNvMember.PState ? approval.PStateSelected : approval.OpenGlSelected)
                ? (!optimalScope ? GameNvPending.Approval : !executableValid ? GameNvPending.Target :
                    phase != GameNvTargetPhase.Closed ? GameNvPending.NextLaunch :
                    member == GameNvMember.PState && !approval.OnAc ? GameNvPending.AcPower :
                    member == GameNvMember.OpenGl && !openGlApi ? GameNvPending.ApiEvidence : GameNvPending.Ready)
                : GameNvPending.Off;
            // Each Ready member adds its key id with target value 1; every other state leaves
            // Targets without that id.
            members.Add(member, pending); if (pending == GameNvPending.Ready) targets.Add(Id(member), 1);
        }
        return new GameNvPrelaunchPlan(libraryId ?? "", root, currentImageHash ?? "", approval, members, targets, api);
    }
    /// <summary>
    /// Maps a member to its driver setting id; any other enum value throws.
    /// </summary>
    internal static uint Id(GameNvMember member) {
        switch (member) { case GameNvMember.PState: return PStateId; case GameNvMember.OpenGl: return OpenGlId; default: throw new ArgumentOutOfRangeException("member"); }
    }
    internal static void RequireId(uint id) {
        if (id != PStateId && id != OpenGlId) throw new InvalidDataException("Game NVIDIA address is outside the two-key contract");
    }
}

/// <summary>
/// Signals which pending state stopped preparation; the state name also appears in the message.
/// </summary>
internal sealed class GameNvPreparationPending : InvalidOperationException {
    internal readonly GameNvPending State;
    internal GameNvPreparationPending(GameNvPending state) : base("Game NVIDIA preparation pending: " + state) {
        State = state;
    }
}

internal sealed class GameNvProfile {
    internal readonly string Name;
    /// <summary>
    /// The name is uppercased before hashing, so profile names that differ only in case give the
    /// same Key.
    /// </summary>
    internal string Key { get { return GameNvText.Hash(System.Text.Encoding.UTF8.GetBytes(Name.ToUpperInvariant() + "\n" + Predefined.ToString(CultureInfo.InvariantCulture))); } }
    internal readonly uint Predefined;
    internal readonly string ScopeHash;
    internal readonly uint SettingCount;
    internal readonly uint LocalSettingCount;
    internal readonly bool CompleteLocalSettings;
    internal readonly bool CompleteApplications;
    internal readonly ReadOnlyCollection<GameNvApplication> Applications;
    internal GameNvProfile(string name, uint predefined, uint settingCount, IEnumerable<GameNvApplication> applications, bool completeApplications = true, uint? localSettingCount = null, bool completeLocalSettings = true) {
        // The name must be 1 to 2047 characters long, and Predefined may only be 0 or 1.
        if (String.IsNullOrEmpty(name) || name.Length > 2047 || predefined > 1 || applications == null) throw new InvalidDataException("Invalid game NVIDIA profile metadata");
        // Without an explicit local count, LocalSettingCount copies SettingCount.
        Name = name; Predefined = predefined; SettingCount = settingCount; CompleteApplications = completeApplications; LocalSettingCount = localSettingCount ?? settingCount; CompleteLocalSettings = completeLocalSettings; Applications = Array.AsReadOnly(applications.ToArray());
        // At most 64 applications, none of them null.
        if (Applications.Count > 64 || Applications.Any(x => x == null)) throw new InvalidDataException("Unbounded NVIDIA application membership");
        // Application texts are sorted ordinally before joining, so input order does not change
        // ScopeHash; the name keeps its case here, unlike in Key.
        ScopeHash = GameNvText.Hash(System.Text.Encoding.UTF8.GetBytes(Name + "\n" + Predefined + "\n" + CompleteApplications + "\n" +
            String.Join("\n", Applications.Select(x => x.Text).OrderBy(x => x, StringComparer.Ordinal))));
    }
}
}
