using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PaviseApp
{
    /// <summary>
    /// Independent guardian of hard-affinity sessions. Arm binds the session ledger to a fresh
    /// scope and starts a same-executable child (a copy under root\guards\&lt;session N&gt;) that
    /// holds the target open. When the owner releases the link or dies, the child restores every
    /// unsettled row (or marks it gone once the game has exited). The owner removes the guard
    /// files only after the child has exited and the ledger is proven settled.
    /// </summary>
    internal static class CriticalThreadGuardian
    {
        internal const string Argument = "--hard-thread-guard";
        const string ConfigName = "guard.cfg";
        const string RegistrationName = "guard.pid";
        static readonly Dictionary<string, int> pinnedRoots = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal static IHardThreadGuardian Arm(CriticalThreadTargetLease original, out HardThreadFileStore store)
        {
            if (original == null) throw new ArgumentNullException("original");
            store = null;
            string root = original.CanonicalRoot;
            Directory.CreateDirectory(root);
            HardThreadTarget target = new HardThreadTarget(original.SessionId, original.ProcessId,
                original.ProcessCreation, original.ExecutablePath, original.AllowedMask);
            SettleGoneHistory(root);
            string nonce = RandomDigest();
            string scope = ScopeHash(root, target, nonce);
            HardThreadFileStore opened = new HardThreadFileStore(root);
            try
            {
                opened.BindOriginalScope(target, nonce, scope);
                opened.RequireForwardAdmission(target);
                IHardThreadGuardian link = Link.Start(root, target, nonce, scope);
                store = opened;
                return link;
            }
            catch (Exception error)
            {
                HardThreadConstructionCleanup.CloseFailed(opened, error);
                throw;
            }
        }

        /// <summary>
        /// Marks ledgers of earlier sessions gone when their game has provably exited, so their
        /// debt does not block new forward work. Ledgers of live games are left to their guardian.
        /// </summary>
        internal static void SettleGoneHistory(string root)
        {
            HardThreadJournal[] journals;
            try
            {
                using (HardThreadFileStore history = new HardThreadFileStore(root)) journals = history.HistoricalJournals();
            }
            catch (Exception error)
            {
                Logger.Warn("硬亲和历史账本暂不可审阅：" + error.Message);
                return;
            }
            foreach (HardThreadJournal journal in journals)
            {
                try
                {
                    bool live = journal.Rows.Exists(row => !row.Terminal);
                    HardThreadTarget target = journal.Target;
                    if (!live && !GameThreadControlStore.HasDebt(root, target, journal.SourceNonce, journal.SourceScopeHash, journal.ControlDeclared)) continue;
                    NativeGoneProof proof = new NativeGoneProof(target, HardThreadGoneReason.OriginalExited, IntPtr.Zero, root);
                    if (!proof.Gone()) continue;
                    SettleGone(root, journal, proof);
                }
                catch (Exception error)
                {
                    Logger.Warn("硬亲和历史账本结清失败：" + error.Message);
                }
            }
        }

        static void SettleGone(string root, HardThreadJournal journal, NativeGoneProof proof)
        {
            if (journal.Rows.Exists(row => !row.Terminal))
            {
                using (HardThreadFileStore store = new HardThreadFileStore(root)) store.CommitHistoricalGone(proof);
            }
            if (GameThreadControlStore.HasDebt(root, journal.Target, journal.SourceNonce, journal.SourceScopeHash, journal.ControlDeclared))
            {
                GameThreadControlStore.SettleGone(root, journal.Target, journal.SourceNonce, journal.SourceScopeHash, delegate
                {
                    if (!proof.Gone()) throw new InvalidOperationException("原游戏进程尚未确认退出");
                });
            }
        }

        internal static GameThreadControlRootPin PinGameThreadControlRoot(string root)
        {
            GameThreadControlRootPin pin = new GameThreadControlRootPin(root);
            try { pin.Require(); }
            catch (Exception error)
            {
                HardThreadConstructionCleanup.CloseFailed(pin, error);
                throw;
            }
            return pin;
        }

        /// <summary>
        /// A game thread controller pinned to this root in this process, or an unsettled game
        /// thread control ledger in it.
        /// </summary>
        internal static bool HasControllerDebt(string root)
        {
            string full = Path.GetFullPath(root).TrimEnd('\\');
            lock (pinnedRoots)
            {
                if (pinnedRoots.ContainsKey(full)) return true;
            }
            return GameThreadControlStore.CanonicalRootHasRecoveryDebt(full);
        }

        static string RandomDigest()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Hex(bytes);
        }

        static string ScopeHash(string root, HardThreadTarget target, string nonce)
        {
            string scope = string.Join("|", new[] {
                root, target.SessionId.ToString("N"), target.ProcessId.ToString(CultureInfo.InvariantCulture),
                target.ProcessCreation.ToString(CultureInfo.InvariantCulture), target.ExecutablePath,
                target.AllowedMask.ToString(CultureInfo.InvariantCulture), nonce });
            return GameNvText.Hash(Encoding.UTF8.GetBytes(scope));
        }

        static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        static bool SameRoot(string left, string right)
        {
            return left != null && right != null &&
                string.Equals(left.TrimEnd('\\'), right.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Guardian child mode: "--hard-thread-guard &lt;config&gt;". Returns false for other
        /// arguments; Environment.ExitCode is 0 only once the session is settled.
        /// </summary>
        internal static bool TryHandleArgs(string[] args)
        {
            if (args == null || args.Length == 0 || args[0] != Argument) return false;
            Environment.ExitCode = 1;
            if (args.Length != 2) return true;
            try { Environment.ExitCode = Guard(args[1]) ? 0 : 1; }
            catch (Exception error)
            {
                Environment.ExitCode = 1;
                try { Logger.Warn("硬亲和独立守护失败：" + error.GetType().Name + "：" + error.Message); } catch { }
            }
            return true;
        }

        static bool Guard(string configPath)
        {
            GuardConfig config = GuardConfig.Read(configPath);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            // The pinned handle keeps the target's pid from being reused while the guardian waits.
            IntPtr pinned = GameAffinityJobNative.OpenIdentity(config.Target.ProcessId, config.Target.ProcessCreation);
            try
            {
                Console.WriteLine("READY");
                // The owner closes this input when it releases the link; its death closes it too.
                try { while (Console.In.ReadLine() != null) { } } catch { }
                return Recover(config, pinned);
            }
            finally
            {
                if (pinned != IntPtr.Zero) Native.CloseHandle(pinned);
            }
        }

        /// <summary>
        /// Restores while the game lives, every 2 s for up to 30 attempts, then waits for the game
        /// to exit and marks the rest gone.
        /// </summary>
        static bool Recover(GuardConfig config, IntPtr pinned)
        {
            StopProof proof = new StopProof(config.Target, config.Root, config.Nonce, config.Scope);
            NativeGoneProof gone = new NativeGoneProof(config.Target, HardThreadGoneReason.OriginalExited, pinned, config.Root);
            for (int attempt = 1; ; attempt++)
            {
                if (gone.Gone()) return SettleGoneOwned(config, gone);
                try
                {
                    if (!Unsettled(config)) return true;
                    bool restored;
                    using (CriticalThreadHardAffinitySession session = CriticalThreadHardAffinitySession.OpenRecovery(proof))
                    {
                        restored = session.Restore();
                        if (!restored) Logger.Warn("硬亲和守护恢复尚未结清：" + session.Detail);
                    }
                    if (restored && !Unsettled(config)) return true;
                }
                catch (Exception error)
                {
                    Logger.Warn("硬亲和守护恢复失败 尝试=" + attempt + "：" + error.Message);
                }
                if (attempt >= 30)
                {
                    if (pinned == IntPtr.Zero) return false;
                    Native.WaitForSingleObject(pinned, Native.INFINITE);
                }
                else if (pinned == IntPtr.Zero) Thread.Sleep(2000);
                else Native.WaitForSingleObject(pinned, 2000);
            }
        }

        /// <summary>
        /// Live ledger rows or game thread control debt remain for this session.
        /// </summary>
        static bool Unsettled(GuardConfig config)
        {
            using (HardThreadFileStore store = new HardThreadFileStore(config.Root))
            {
                HardThreadJournal journal = File.Exists(config.Ledger) ? store.ReadHistorical(config.Target) : null;
                return (journal != null && journal.Rows.Exists(row => !row.Terminal)) ||
                    GameThreadControlStore.HasDebt(config.Root, config.Target, config.Nonce, config.Scope, journal != null && journal.ControlDeclared);
            }
        }

        static bool SettleGoneOwned(GuardConfig config, NativeGoneProof gone)
        {
            HardThreadJournal journal;
            if (File.Exists(config.Ledger))
            {
                using (HardThreadFileStore store = new HardThreadFileStore(config.Root)) journal = store.ReadHistorical(config.Target);
            }
            else journal = new HardThreadJournal { Target = config.Target, SourceNonce = config.Nonce, SourceScopeHash = config.Scope };
            SettleGone(config.Root, journal, gone);
            return true;
        }

        /// <summary>
        /// Pins the game thread control root of a live controller: Require throws once the root is
        /// replaced, redirected or removed, or the pin is disposed. While pinned, the root counts
        /// as having controller debt.
        /// </summary>
        internal sealed class GameThreadControlRootPin : IDisposable
        {
            readonly string root;
            readonly DateTime created;
            int disposed;

            internal GameThreadControlRootPin(string root)
            {
                if (string.IsNullOrEmpty(root) || !Path.IsPathRooted(root)) throw new ArgumentException("original control root required");
                this.root = Path.GetFullPath(root).TrimEnd('\\');
                created = Directory.GetCreationTimeUtc(this.root);
                lock (pinnedRoots)
                {
                    int count;
                    pinnedRoots.TryGetValue(this.root, out count);
                    pinnedRoots[this.root] = count + 1;
                }
            }

            internal void Require()
            {
                if (Volatile.Read(ref disposed) != 0) throw new ObjectDisposedException("game thread control root pin");
                DirectoryInfo directory = new DirectoryInfo(root);
                if (!directory.Exists || directory.CreationTimeUtc != created) throw new IOException("统一线程控制根目录已变化");
                for (DirectoryInfo current = directory; current != null; current = current.Parent)
                {
                    if ((current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("统一线程控制根目录拒绝重解析路径");
                }
            }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref disposed, 1) != 0) return;
                lock (pinnedRoots)
                {
                    int count;
                    if (pinnedRoots.TryGetValue(root, out count) && count > 1) pinnedRoots[root] = count - 1;
                    else pinnedRoots.Remove(root);
                }
            }
        }

        /// <summary>
        /// Proof, held by the guardian child, that the owner's forward authority has ended: it is
        /// created only after the owner released the link or died.
        /// </summary>
        internal sealed class StopProof
        {
            internal readonly HardThreadTarget Target;
            internal readonly string CanonicalStore;
            internal readonly string SourceNonce;
            internal readonly string SourceScopeHash;
            readonly object gate = new object();

            internal StopProof(HardThreadTarget target, string canonicalStore, string sourceNonce, string sourceScopeHash)
            {
                Target = target;
                CanonicalStore = canonicalStore;
                SourceNonce = sourceNonce;
                SourceScopeHash = sourceScopeHash;
            }

            internal IDisposable EnterUse()
            {
                Monitor.Enter(gate);
                return new CriticalThreadTargetLease.Use(gate);
            }

            internal void RequireStopped()
            {
                if (Target == null || string.IsNullOrEmpty(CanonicalStore)) throw new InvalidOperationException("original stop proof is incomplete");
            }

            /// <summary>
            /// A new handle to the pinned target (SYNCHRONIZE | QUERY_LIMITED_INFORMATION); the
            /// caller owns and closes it.
            /// </summary>
            internal IntPtr DuplicateTarget()
            {
                IntPtr handle = GameAffinityJobNative.OpenIdentity(Target.ProcessId, Target.ProcessCreation);
                if (handle == IntPtr.Zero) throw new InvalidOperationException("original target handle unavailable");
                return handle;
            }
        }

        /// <summary>
        /// Proof that a ledger's game has exited. RequireCommit binds it to the first ledger hash it
        /// accepts, so the ledger must not change between the checks of one commit.
        /// </summary>
        internal sealed class NativeGoneProof
        {
            internal readonly HardThreadTarget Target;
            internal readonly HardThreadGoneReason Reason;
            readonly IntPtr pinned;
            readonly string root;
            string acceptedHash;

            internal NativeGoneProof(HardThreadTarget target, HardThreadGoneReason reason, IntPtr pinned, string root)
            {
                Target = target;
                Reason = reason;
                this.pinned = pinned;
                this.root = root;
            }

            /// <summary>
            /// Only proof counts: the pinned handle is signalled, or no process with this pid and
            /// birth exists.
            /// </summary>
            internal bool Gone()
            {
                if (pinned != IntPtr.Zero) return Native.WaitForSingleObject(pinned, 0) == Native.WaitObject0;
                return GameAffinityJobNative.Probe(Target.ProcessId, Target.ProcessCreation) == Native.IdentityGone;
            }

            internal void RequireCommit(HardThreadFileStore store, string root, HardThreadJournal journal, string sha256Hex)
            {
                if (store == null || !SameRoot(root, this.root) || journal == null || journal.Target == null ||
                    !journal.Target.Same(Target) || sha256Hex == null || sha256Hex.Length != 64 ||
                    (acceptedHash != null && acceptedHash != sha256Hex))
                    throw new InvalidDataException("gone proof does not cover this ledger");
                if (!Gone()) throw new InvalidOperationException("原游戏进程尚未确认退出");
                acceptedHash = sha256Hex;
            }
        }

        /// <summary>
        /// root\guards\&lt;N&gt;\guard.cfg: one key=value per line; the scope hash is recomputed on read.
        /// </summary>
        sealed class GuardConfig
        {
            internal string Root, Nonce, Scope, Ledger;
            internal HardThreadTarget Target;

            internal static void Write(string path, string root, HardThreadTarget target, string nonce, string scope)
            {
                string text = "root=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(root)) + "\n" +
                    "session=" + target.SessionId.ToString("N") + "\n" +
                    "pid=" + target.ProcessId.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "birth=" + target.ProcessCreation.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "path=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(target.ExecutablePath)) + "\n" +
                    "allowed=" + target.AllowedMask.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "nonce=" + nonce + "\n" + "scope=" + scope + "\n";
                using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush(true);
                }
            }

            internal static GuardConfig Read(string path)
            {
                if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || Path.GetFileName(path) != ConfigName || new FileInfo(path).Length > 65536)
                    throw new InvalidDataException("guardian configuration path");
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int split = line.IndexOf('=');
                    if (split <= 0 || values.ContainsKey(line.Substring(0, split))) throw new InvalidDataException("guardian configuration line");
                    values.Add(line.Substring(0, split), line.Substring(split + 1));
                }
                GuardConfig config = new GuardConfig();
                config.Root = Encoding.UTF8.GetString(Convert.FromBase64String(values["root"]));
                config.Target = new HardThreadTarget(Guid.ParseExact(values["session"], "N"),
                    int.Parse(values["pid"], NumberStyles.None, CultureInfo.InvariantCulture),
                    long.Parse(values["birth"], NumberStyles.None, CultureInfo.InvariantCulture),
                    Encoding.UTF8.GetString(Convert.FromBase64String(values["path"])),
                    ulong.Parse(values["allowed"], NumberStyles.None, CultureInfo.InvariantCulture));
                config.Nonce = values["nonce"];
                config.Scope = values["scope"];
                string folder = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!Path.IsPathRooted(config.Root) || Path.GetFullPath(config.Root) != config.Root ||
                    !SameRoot(folder, Path.Combine(config.Root, "guards", config.Target.SessionId.ToString("N"))) ||
                    ScopeHash(config.Root, config.Target, config.Nonce) != config.Scope)
                    throw new InvalidDataException("guardian configuration scope");
                config.Ledger = Path.Combine(config.Root, "hard-thread-" + config.Target.SessionId.ToString("N") + ".xml");
                return config;
            }
        }

        /// <summary>
        /// Owner side of the link to the guardian child. The link is lost when the child's output
        /// ends before the owner released it; forward work then stops and the session restores.
        /// </summary>
        sealed class Link : IHardThreadGuardian
        {
            readonly string root, folder, executable, config, registration;
            readonly HardThreadTarget target;
            readonly List<Action> lostHandlers = new List<Action>();
            readonly ManualResetEvent ready = new ManualResetEvent(false);
            readonly HardThreadCleanupState cleanup = new HardThreadCleanupState();
            Process child;
            HardThreadGuardianActor actor;
            HardThreadSettledSource settled;
            volatile bool released, lost, closed;
            bool childGone, handlesClosed;

            Link(string root, HardThreadTarget target)
            {
                this.root = root;
                this.target = target;
                folder = Path.Combine(root, "guards", target.SessionId.ToString("N"));
                executable = Path.Combine(folder, Path.GetFileName(typeof(CriticalThreadGuardian).Assembly.Location));
                config = Path.Combine(folder, ConfigName);
                registration = Path.Combine(folder, RegistrationName);
            }

            internal static Link Start(string root, HardThreadTarget target, string nonce, string scope)
            {
                Link link = new Link(root, target);
                try
                {
                    if (Directory.Exists(link.folder)) throw new IOException("原会话守护目录已存在");
                    Directory.CreateDirectory(link.folder);
                    File.Copy(typeof(CriticalThreadGuardian).Assembly.Location, link.executable);
                    GuardConfig.Write(link.config, root, target, nonce, scope);
                    ProcessStartInfo start = new ProcessStartInfo(link.executable, Argument + " \"" + link.config + "\"");
                    start.UseShellExecute = false; start.CreateNoWindow = true; start.WindowStyle = ProcessWindowStyle.Hidden;
                    start.RedirectStandardInput = true; start.RedirectStandardOutput = true;
                    start.StandardOutputEncoding = new UTF8Encoding(false);
                    link.child = Process.Start(start);
                    long birth, cpu; ulong cycles;
                    if (!Native.QueryProcessSample(link.child.Handle, out birth, out cpu, out cycles) || birth <= 0)
                        throw new InvalidOperationException("guardian identity unavailable");
                    link.actor = new HardThreadGuardianActor(link.executable, link.child.Id, birth);
                    File.WriteAllText(link.registration, link.child.Id.ToString(CultureInfo.InvariantCulture) + "|" +
                        birth.ToString(CultureInfo.InvariantCulture), new UTF8Encoding(false));
                    Thread reader = new Thread(link.ReadChild) { IsBackground = true, Name = "hard-thread-guardian" };
                    reader.Start();
                    if (!link.ready.WaitOne(15000) || link.lost) throw new InvalidOperationException("guardian not ready");
                    return link;
                }
                catch
                {
                    // The child has nothing to recover yet; it exits once released.
                    link.Dispose();
                    throw;
                }
            }

            void ReadChild()
            {
                try
                {
                    string line;
                    while ((line = child.StandardOutput.ReadLine()) != null)
                    {
                        if (line == "READY") ready.Set();
                    }
                }
                catch { }
                Action[] handlers;
                lock (lostHandlers)
                {
                    if (released) return;
                    lost = true;
                    handlers = lostHandlers.ToArray();
                    lostHandlers.Clear();
                }
                ready.Set();
                foreach (Action handler in handlers)
                {
                    try { handler(); } catch { }
                }
            }

            public HardThreadGuardianActor Actor { get { return actor; } }

            public void OnLost(Action onLost)
            {
                if (onLost == null) return;
                lock (lostHandlers)
                {
                    if (!lost) { lostHandlers.Add(onLost); return; }
                }
                onLost();
            }

            public void RequireForward()
            {
                if (released || lost || child == null || child.HasExited) throw new InvalidOperationException("独立守护连接已失效");
            }

            public void NoteSettled(HardThreadSettledSource source)
            {
                if (source != null && source.Target != null && source.Target.Same(target)) settled = source;
            }

            /// <summary>
            /// Releases the child, which then recovers what is unsettled and exits. Closing
            /// finishes through ResourcesClosed once the child is gone.
            /// </summary>
            public void Dispose()
            {
                lock (lostHandlers) { released = true; lostHandlers.Clear(); }
                if (child != null)
                {
                    try { child.StandardInput.Close(); } catch { }
                }
                Refresh(3000);
            }

            public bool ResourcesClosed { get { return released && Refresh(0); } }

            bool Refresh(int wait)
            {
                lock (cleanup)
                {
                    if (closed) return true;
                    if (!childGone)
                    {
                        bool exited = true;
                        if (child != null)
                        {
                            try { exited = child.WaitForExit(wait); } catch { exited = false; }
                        }
                        if (!HardThreadCleanupPolicy.ChildSettled(child != null, exited ? HardThreadRead.Gone : HardThreadRead.Known)) return false;
                        childGone = true;
                        if (child != null) child.Dispose();
                        handlesClosed = true;
                    }
                    try { closed = cleanup.Step(new GuardFiles(this)); }
                    catch { closed = false; }
                    return closed;
                }
            }

            /// <summary>
            /// The guard files of this session, judged only after the child has exited. The ledger
            /// goes only when it still matches a settled snapshot.
            /// </summary>
            sealed class GuardFiles : IHardThreadCleanupFiles
            {
                readonly Link owner;
                internal GuardFiles(Link owner) { this.owner = owner; }

                public bool OriginalSourceReady
                {
                    get
                    {
                        if (owner.settled != null) return true;
                        try
                        {
                            using (HardThreadFileStore store = new HardThreadFileStore(owner.root))
                                owner.settled = store.CaptureSettled(owner.target, store.Load(owner.target).Revision);
                            return true;
                        }
                        catch { return false; }
                    }
                }

                public bool ClosureCertain { get { return owner.handlesClosed; } }

                public bool DeleteExact(HardThreadCleanupPart part)
                {
                    try
                    {
                        string path = Path(part);
                        if (part == HardThreadCleanupPart.Directory) { if (Directory.Exists(path)) Directory.Delete(path, false); return !Directory.Exists(path); }
                        if (part == HardThreadCleanupPart.Ledger)
                        {
                            using (HardThreadFileStore store = new HardThreadFileStore(owner.root))
                            {
                                if (!store.MatchesSettled(owner.settled, !File.Exists(path))) return false;
                                if (File.Exists(path)) File.Delete(path);
                            }
                            return GameThreadControlStore.CleanupSettled(owner.root, owner.target, owner.settled.ControlHash,
                                delegate { if (!owner.childGone) throw new IOException("guardian still running"); }, Delete);
                        }
                        return Delete(path);
                    }
                    catch { return false; }
                }

                public bool HeldElsewhere(HardThreadCleanupPart part)
                {
                    if (!owner.childGone) return true;
                    string path = Path(part);
                    if (part == HardThreadCleanupPart.Directory || !File.Exists(path)) return false;
                    try { using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false; }
                    catch (IOException) { return true; }
                    catch { return false; }
                }

                static bool Delete(string path)
                {
                    if (File.Exists(path)) File.Delete(path);
                    return !File.Exists(path);
                }

                string Path(HardThreadCleanupPart part)
                {
                    string session = owner.target.SessionId.ToString("N");
                    switch (part)
                    {
                        case HardThreadCleanupPart.Ledger: return System.IO.Path.Combine(owner.root, "hard-thread-" + session + ".xml");
                        case HardThreadCleanupPart.SessionLock: return System.IO.Path.Combine(owner.root, "hard-thread-" + session + ".lock");
                        case HardThreadCleanupPart.Configuration: return owner.config;
                        case HardThreadCleanupPart.Executable: return owner.executable;
                        case HardThreadCleanupPart.Registration: return owner.registration;
                        default: return owner.folder;
                    }
                }
            }
        }
    }
}
