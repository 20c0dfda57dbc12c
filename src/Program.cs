/*
 * Keeps chosen threads of a target process at set priorities and ideal processors, and starts the
 * main instance. Policy functions turn a process priority class, a thread's original priority and
 * a per-role limit into a desired priority, and the journal, row and field classes hold each
 * thread's original, desired, applied and observed values with backoff and restore state. Their
 * Clone methods copy deeply, so a snapshot can be edited apart from the live journal. The native
 * wrapper keeps one process handle and a cache of thread handles, and re-checks process and thread
 * identity before it reads or writes a thread. Main handles helper command-line modes, takes a
 * single-instance file lock, runs guarded start-up recoveries and the panel form, then closes
 * background work and may relaunch itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using System.Management;
using System.Security.AccessControl;

namespace PaviseApp
{
    /// <summary>
    /// A processor named by group and number, equal only when both match; ToString gives
    /// "group:number", so group 1 number 3 prints "1:3".
    /// </summary>
    struct GameThreadControlProcessor : IEquatable<GameThreadControlProcessor>
    {
        internal ushort Group;
        internal byte Number;
        internal GameThreadControlProcessor(ushort group, byte number)
        {
            Group = group; Number = number;
        }
        public bool Equals(GameThreadControlProcessor other)
        {
            return Group == other.Group && Number == other.Number;
        }
        public override bool Equals(object value)
        {
            return value is GameThreadControlProcessor && Equals((GameThreadControlProcessor)value);
        }
        public override int GetHashCode()
        {
            // Mixes both fields into one int: group 1, number 3 gives 1*257+3 = 260.
            return Group * 257 + Number;
        }
        public override string ToString()
        {
            return Group + ":" + Number;
        }
    }
    /// <summary>
    /// A validated request to manage one thread: it must ask for a priority, an ideal processor, or
    /// both, and its limit must pass ValidPriorityLimit.
    /// </summary>
    sealed class GameThreadControlRole
    {
        internal readonly HardThreadIdentity Thread;
        internal readonly bool Priority;
        internal readonly int PriorityLimit;
        internal readonly GameThreadControlProcessor? Ideal;
        internal readonly string Name;
        internal GameThreadControlRole(HardThreadIdentity thread, bool priority, GameThreadControlProcessor? ideal, string name, int priorityLimit = 2)
        {
            // A thread with a non-positive Tid or Creation, or a role with no priority and no
            // ideal, throws here, so every built role has something to act on.
            if (thread == null || thread.Tid <= 0 || thread.Creation <= 0 || (!priority && !ideal.HasValue))
                throw new ArgumentException("统一线程角色无有效字段");
            if (!GameThreadControlPolicy.ValidPriorityLimit(priorityLimit)) throw new ArgumentOutOfRangeException("priorityLimit");
            Thread = thread; Priority = priority; PriorityLimit = priorityLimit; Ideal = ideal; Name = name ?? "关键角色";
        }
    }
    /// <summary>
    /// Result of one process read; PriorityClass and MultipleGroups mean something only when Read
    /// is Known.
    /// </summary>
    sealed class GameThreadControlProcess
    {
        internal HardThreadRead Read;
        internal uint PriorityClass;
        internal bool MultipleGroups;
    }
    /// <summary>
    /// Result of one thread read; each Known flag says whether its matching value was really read,
    /// and a false flag leaves that value at its default.
    /// </summary>
    sealed class GameThreadControlObserved
    {
        internal HardThreadRead Read;
        internal bool PriorityKnown;
        internal bool IdealKnown;
        internal bool PlacementKnown;
        internal int Priority;
        internal GameThreadControlProcessor Ideal;
        internal ushort Group;
        internal ulong Allowed;
    }
    /// <summary>
    /// Control state shared by the priority and ideal fields of a row; an ideal processor fits the
    /// int value fields through GameThreadControlPolicy.Encode.
    /// </summary>
    sealed class GameThreadControlField
    {
        internal bool Managed, HasWritten, AppliedKnown, PreviousKnown, InitialAdmitted, Terminal;
        internal int Original, Desired, Applied, Observed, Previous, Written;
        internal bool ObservedKnown;
        internal int AdmissionFailures, RestoreAttempts;
        internal GameThreadControlPhase Phase;
        internal int Failures;
        internal string Detail = "";
        internal long NextAttempt;
        internal int RestoreValue;
        internal bool RestoreValueKnown;
        internal long LastCheckedMilliseconds, LastObservedMilliseconds, LastVerifiedMilliseconds;
        internal long RuntimeAttempts, Corrections;
        internal uint DesiredProcessClass;
        internal bool PolicyVerified;
        /// <summary>
        /// MemberwiseClone is enough because every field is a value type, an enum or an immutable
        /// string.
        /// </summary>
        internal GameThreadControlField Clone()
        {
            return (GameThreadControlField)MemberwiseClone();
        }
    }
    sealed class GameThreadControlRow
    {
        internal HardThreadIdentity Thread;
        internal string Name;
        internal int PriorityLimit = 2;
        internal GameThreadControlField Priority = new GameThreadControlField();
        internal GameThreadControlField Ideal = new GameThreadControlField();
        internal GameThreadControlRow Clone()
        {
            // The thread identity is shared by reference, while both fields are copied, so
            // changing the clone's fields leaves this row as it was.
            return new GameThreadControlRow { Thread = Thread, Name = Name, PriorityLimit = PriorityLimit, Priority = Priority.Clone(), Ideal = Ideal.Clone() };
        }
    }
    sealed class GameThreadControlJournal
    {
        internal HardThreadTarget Target;
        internal string Nonce;
        internal string ScopeHash;
        internal long Revision;
        internal bool Stopping;
        internal int RecoveryPasses;
        internal int ExitRecoveryPasses;
        internal uint OriginalProcessClass, ObservedProcessClass;
        internal long ProcessObservedMilliseconds;
        internal bool ProcessObservedKnown;
        internal string Rule = "";
        internal readonly List<GameThreadControlRow> Rows = new List<GameThreadControlRow>();
        internal GameThreadControlJournal Clone()
        {
            // Target is shared by reference; the scalar fields are copied one by one.
            GameThreadControlJournal c = new GameThreadControlJournal { Target = Target, Nonce = Nonce, ScopeHash = ScopeHash, Revision = Revision, Stopping = Stopping, RecoveryPasses = RecoveryPasses, ExitRecoveryPasses = ExitRecoveryPasses, Rule = Rule, OriginalProcessClass = OriginalProcessClass, ObservedProcessClass = ObservedProcessClass, ProcessObservedMilliseconds = ProcessObservedMilliseconds, ProcessObservedKnown = ProcessObservedKnown };
            // Rows are cloned one by one, so the copy's list and rows are apart from this
            // journal's.
            foreach (GameThreadControlRow r in Rows) c.Rows.Add(r.Clone());
            return c;
        }
    }
    static class GameThreadControlPolicy
    {
        /// <summary>
        /// Only 1, 2 and 15 are accepted; 15 is the limit the code treats as time-critical.
        /// </summary>
        internal static bool ValidPriorityLimit(int value)
        {
            return value == 1 || value == 2 || value == 15;
        }
        internal static bool TimeCriticalRule(string text)
        {
            CriticalThreadRule r = CriticalThreadRule.ParseForRuntime(text);
            // A rule passes only when it parses, is a time-critical render rule and re-encodes to
            // exactly the same text, so any other spelling of an equal rule is refused.
            return r != null && r.IsTimeCriticalRender && r.Encode() == text;
        }
        internal static bool PriorityTarget(uint processClass, int original, out int desired)
        {
            // Same as the four-argument overload with a priority limit of 2.
            return PriorityTarget(processClass, original, 2, out desired);
        }
        /// <summary>
        /// Returns false for an original outside -2..2, a bad limit or an unknown class. Otherwise
        /// desired never falls below original. Example: class 0x8000, original 0, limit 2 gives cap
        /// 1 and desired max(0, min(1, 2)) = 1; class 0x20, original 2, limit 1 gives max(2, 1) =
        /// 2.
        /// </summary>
        internal static bool PriorityTarget(uint processClass, int original, int priorityLimit, out int desired)
        {
            // Set first so every early return leaves desired equal to the original.
            desired = original;
            if (original < -2 || original > 2 || !ValidPriorityLimit(priorityLimit)) return false;
            int cap;
            switch (processClass)
            {
                case 0x00000040:
                case 0x00004000:
                case 0x00000020: cap = 2; break;
                case 0x00008000: cap = 1; break;
                // With limit 15 this class returns true but keeps desired at original, so
                // TimeCriticalPlacement, which needs 15, refuses under it.
                case 0x00000080: if (priorityLimit == 15) return true; cap = 2; break;
                // This class is accepted without a change: desired stays the original.
                case 0x00000100: return true;
                default: return false;
            }
            // Limit 15 sets desired to 15 for the four classes that reach here; any other limit is
            // capped by the class.
            desired = priorityLimit == 15 ? 15 : Math.Max(original, Math.Min(cap, priorityLimit));
            return true;
        }
        /// <summary>
        /// Excludes the two cases where PriorityTarget keeps desired unchanged, plus originals
        /// outside -2..2 and bad limits; unlike PriorityTarget it does not reject unknown classes.
        /// </summary>
        internal static bool InitiallyManaged(uint processClass, int original, int priorityLimit = 2)
        {
            if (processClass == 0x00000100) return false;
            if (processClass == 0x00000080 && priorityLimit == 15) return false;
            return original >= -2 && original <= 2 && ValidPriorityLimit(priorityLimit);
        }
        internal static int Encode(GameThreadControlProcessor value)
        {
            // Group goes in the bits above the low eight: group 1, number 3 gives 256 | 3 = 259,
            // and Decode(259) returns 1:3.
            return (value.Group << 8) | value.Number;
        }
        internal static GameThreadControlProcessor Decode(int value)
        {
            return new GameThreadControlProcessor((ushort)(value >> 8), (byte)value);
        }
        /// <summary>
        /// Retry delay in milliseconds, doubling from 2000 to 16000 and then held at 30000; zero or
        /// negative failure counts get 2000.
        /// </summary>
        internal static int Backoff(int failures)
        {
            if (failures <= 1) return 2000;
            if (failures == 2) return 4000;
            if (failures == 3) return 8000;
            if (failures == 4) return 16000;
            return 30000;
        }
        /// <summary>
        /// True when any row still has a managed, non-terminal field that has been written; a null
        /// journal has nothing pending.
        /// </summary>
        internal static bool Pending(GameThreadControlJournal journal)
        {
            if (journal == null) return false;
            foreach (GameThreadControlRow r in journal.Rows)
            {
                if (Pending(r.Priority) || Pending(r.Ideal)) return true;
            }
            return false;
        }
        internal static bool Pending(GameThreadControlField field)
        {
            return field.Managed && !field.Terminal && field.HasWritten;
        }
    }
    /// <summary>
    /// Owns one process handle and caches up to 512 thread handles by identity key. After any close
    /// failure, closeFault stays set: no new thread handle opens and Dispose throws.
    /// </summary>
    sealed class GameThreadControlNative : IGameThreadControlNative, IDisposable, IGameThreadPriorityReader, IHardThreadTransientReads
    {
        readonly HardThreadTarget target;
        readonly bool readOnly, timeCriticalAllowed;
        readonly Func<IntPtr, bool> closeThread;
        readonly object imagePathGate = new object();
        /// <summary>
        /// One buffer of 32768 characters reused for the image path; imagePathGate keeps two reads
        /// from sharing it at once.
        /// </summary>
        readonly System.Text.StringBuilder imagePathBuffer = new System.Text.StringBuilder(32768);
        IntPtr process;
        bool disposed;
        bool closeFault;
        readonly Dictionary<string, IntPtr> threads = new Dictionary<string, IntPtr>(StringComparer.Ordinal);
        [StructLayout(LayoutKind.Sequential)]
        struct GroupAffinity { internal UIntPtr Mask; internal ushort Group, R0, R1, R2; }
        [StructLayout(LayoutKind.Sequential)]
        struct Processor { internal ushort Group; internal byte Number, Reserved; }
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetThreadGroupAffinity(IntPtr thread, out GroupAffinity affinity);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetThreadIdealProcessorEx(IntPtr thread, out Processor processor);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetThreadIdealProcessorEx(IntPtr thread, ref Processor processor, out Processor previous);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetThreadSelectedCpuSets(IntPtr thread, IntPtr ids, uint count, out uint needed);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessDefaultCpuSets(IntPtr process, IntPtr ids, uint count, out uint needed);
        [DllImport("kernel32.dll")]
        static extern ushort GetActiveProcessorGroupCount();
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr process, uint flags, System.Text.StringBuilder path, ref uint count);
        internal GameThreadControlNative(HardThreadTarget target, bool readOnly = false, bool timeCriticalAllowed = false, Func<IntPtr, bool> closeThread = null)
        {
            // Time-critical writes are allowed only when asked for and the target has a nonzero
            // AllowedMask; the handle closer can be supplied, else Native.CloseHandle is used.
            this.target = target; this.readOnly = readOnly; this.timeCriticalAllowed = timeCriticalAllowed && target.AllowedMask != 0; this.closeThread = closeThread ?? new Func<IntPtr, bool>(Native.CloseHandle);
            process = Native.OpenProcess(0x00101000, false, target.ProcessId);
            if (process == IntPtr.Zero) throw new IOException("统一线程控制无法保留目标进程句柄；错误码=" + Marshal.GetLastWin32Error());
            // The handle is closed through Dispose before throwing, so a failed identity check
            // does not keep it open.
            if (ProcessState() != HardThreadRead.Known) { Dispose(); throw new IOException("统一线程控制的进程身份未确认"); }
        }
        public bool TargetExited
        {
            // A zero-timeout wait returns 0 once the process object is signalled; after Dispose
            // the handle is zero and this reads false.
            get { return process != IntPtr.Zero && WaitForSingleObject(process, 0) == 0; }
        }
        /// <summary>
        /// A positive identity result means Gone and a negative one Unknown. After that, an image
        /// path that differs from ExecutablePath, ignoring case, also counts as Gone.
        /// </summary>
        HardThreadRead ProcessState()
        {
            if (disposed || process == IntPtr.Zero) return HardThreadRead.Unknown;
            int identity = Native.QueryProcessIdentityState(process, target.ProcessCreation);
            if (identity > 0) return HardThreadRead.Gone;
            if (identity < 0) return HardThreadRead.Unknown;
            lock (imagePathGate)
            {
                // Length is cleared and count reset to the capacity on each call because the API
                // rewrites count with the length it wrote.
                imagePathBuffer.Length = 0; uint count = (uint)imagePathBuffer.Capacity;
                if (!QueryFullProcessImageName(process, 0, imagePathBuffer, ref count)) return HardThreadRead.Unknown;
                return string.Equals(Path.GetFullPath(imagePathBuffer.ToString()), target.ExecutablePath, StringComparison.OrdinalIgnoreCase) ? HardThreadRead.Known : HardThreadRead.Gone;
            }
        }
        public GameThreadControlProcess ReadProcess()
        {
            HardThreadRead identity = ProcessState();
            GameThreadControlProcess process = new GameThreadControlProcess { Read = identity };
            if (identity != HardThreadRead.Known) return process;
            process.PriorityClass = Native.GetPriorityClass(this.process);
            // A system without this entry point is reported as having multiple groups.
            try { process.MultipleGroups = GetActiveProcessorGroupCount() != 1; }
            catch (EntryPointNotFoundException) { process.MultipleGroups = true; }
            // A class of 0 is a failed read, so the whole process read is downgraded to Unknown.
            if (process.PriorityClass == 0) process.Read = HardThreadRead.Unknown;
            return process;
        }
        /// <summary>
        /// Returns a cached or newly opened handle only after the process, the thread's owner, its
        /// creation time and its exit time all match; a mismatch closes the cached handle.
        /// </summary>
        IntPtr Thread(HardThreadIdentity identity, out HardThreadRead state)
        {
            state = ProcessState();
            if (state != HardThreadRead.Known) return IntPtr.Zero;
            IntPtr thread;
            if (!threads.TryGetValue(identity.Key, out thread))
            {
                // No new handle is opened after a close failure or once 512 are cached; the read
                // is Unknown rather than Gone.
                if (closeFault || threads.Count >= 512) { state = HardThreadRead.Unknown; return IntPtr.Zero; }
                // Read-only mode opens with a narrower access mask than write mode.
                thread = Native.OpenThread(readOnly ? 0x0800 : 0x0820, false, identity.Tid);
                if (thread == IntPtr.Zero)
                {
                    // Error 87 from the open counts as Gone; any other failure leaves the state
                    // Unknown.
                    state = Marshal.GetLastWin32Error() == 87 ? HardThreadRead.Gone : HardThreadRead.Unknown;
                    return IntPtr.Zero;
                }
                threads.Add(identity.Key, thread);
            }
            int owner = Native.QueryThreadOwnerPid(thread);
            if (owner < 0) { state = HardThreadRead.Unknown; return IntPtr.Zero; }
            // The handle now belongs to another process, so it is released; if that close fails,
            // RequireThreadReleased throws.
            if (owner != target.ProcessId) { state = HardThreadRead.Gone; RequireThreadReleased(identity.Key); return IntPtr.Zero; }
            long creation, exitTime, kernel, user;
            if (!Native.GetThreadTimes(thread, out creation, out exitTime, out kernel, out user)) { state = HardThreadRead.Unknown; return IntPtr.Zero; }
            // A different creation time or a nonzero exit time means this is not the same live
            // thread, so the handle is released.
            if (creation != identity.Creation || exitTime != 0) { state = HardThreadRead.Gone; RequireThreadReleased(identity.Key); return IntPtr.Zero; }
            state = HardThreadRead.Known;
            return thread;
        }
        /// <summary>
        /// True only with one processor group, the thread in group 0, a readable nonzero process
        /// affinity and no CPU sets on the thread or process. The mask is narrowed by both masks:
        /// thread 0xFF, process 0x0F, allowed 0x0C gives 0x0C.
        /// </summary>
        bool Placement(IntPtr thread, out GroupAffinity affinity)
        {
            affinity = new GroupAffinity();
            if (target.AllowedMask == 0) return false;
            try
            {
                uint needed, defaultNeeded; ulong processMask;
                if (GetActiveProcessorGroupCount() != 1 || !GetThreadGroupAffinity(thread, out affinity) || affinity.Group != 0 || !Native.TryQueryAffinity(process, out processMask) || processMask == 0 || !GetThreadSelectedCpuSets(thread, IntPtr.Zero, 0, out needed) || needed != 0 || !GetProcessDefaultCpuSets(process, IntPtr.Zero, 0, out defaultNeeded) || defaultNeeded != 0) return false;
                affinity.Mask = new UIntPtr(affinity.Mask.ToUInt64() & processMask & target.AllowedMask);
                return affinity.Mask != UIntPtr.Zero;
            }
            catch (EntryPointNotFoundException) { return false; }
        }
        public GameThreadControlObserved ReadPriority(HardThreadIdentity identity)
        {
            // In read-only mode the handle is released after every read, even when the read
            // throws; a failed close throws from the finally.
            try { return ReadPriorityCore(identity); }
            finally { if (readOnly) RequireThreadReleased(identity.Key); }
        }
        GameThreadControlObserved ReadPriorityCore(HardThreadIdentity identity)
        {
            HardThreadRead state;
            IntPtr thread = Thread(identity, out state);
            var read = new GameThreadControlObserved { Read = state };
            if (thread == IntPtr.Zero) return read;
            read.Priority = Native.GetThreadPriority(thread);
            // Native.GetThreadPriority's int.MaxValue is taken as a failed read.
            read.PriorityKnown = read.Priority != int.MaxValue;
            return read;
        }
        public GameThreadControlObserved Read(HardThreadIdentity identity)
        {
            try { return ReadCore(identity); }
            finally { if (readOnly) RequireThreadReleased(identity.Key); }
        }
        GameThreadControlObserved ReadCore(HardThreadIdentity identity)
        {
            HardThreadRead state;
            IntPtr thread = Thread(identity, out state);
            GameThreadControlObserved read = new GameThreadControlObserved { Read = state };
            if (thread == IntPtr.Zero) return read;
            read.Priority = Native.GetThreadPriority(thread);
            read.PriorityKnown = read.Priority != int.MaxValue;
            Processor processor;
            // The ideal processor is read whether or not placement passes, so IdealKnown and
            // PlacementKnown can differ.
            read.IdealKnown = GetThreadIdealProcessorEx(thread, out processor);
            if (read.IdealKnown) read.Ideal = new GameThreadControlProcessor(processor.Group, processor.Number);
            GroupAffinity affinity;
            read.PlacementKnown = Placement(thread, out affinity);
            if (read.PlacementKnown) { read.Group = affinity.Group; read.Allowed = affinity.Mask.ToUInt64(); }
            return read;
        }
        public bool SetPriority(HardThreadIdentity identity, int value)
        {
            if (readOnly) return false;
            // Values outside -2..2 are refused, except 15 when time-critical writes were allowed
            // at construction.
            if (value < -2 || value > 2) { if (value != 15 || !timeCriticalAllowed) return false; }
            HardThreadRead state;
            IntPtr thread = Thread(identity, out state);
            // A priority of 15 also needs TimeCriticalPlacement to pass before it is written.
            if (thread != IntPtr.Zero && value == 15 && !TimeCriticalPlacement(thread)) return false;
            return thread != IntPtr.Zero && Native.SetThreadPriority(thread, value);
        }
        /// <summary>
        /// True only when the class lets PriorityTarget reach 15, there is one group and the thread
        /// sits in group 0 on exactly one CPU inside both AllowedMask and the process mask, with no
        /// CPU sets, and the controller can still run elsewhere.
        /// </summary>
        bool TimeCriticalPlacement(IntPtr thread)
        {
            try
            {
                uint processClass = Native.GetPriorityClass(process); int desired;
                if (!GameThreadControlPolicy.PriorityTarget(processClass, 0, 15, out desired) || desired != 15 ||
                    GetActiveProcessorGroupCount() != 1) return false;
                GroupAffinity threadMask; ulong processMask;
                if (!GetThreadGroupAffinity(thread, out threadMask) || threadMask.Group != 0 || !Native.TryQueryAffinity(process, out processMask) || processMask == 0) return false;
                ulong mask = threadMask.Mask.ToUInt64();
                uint needed, defaultNeeded;
                // mask & (mask - 1) clears the lowest bit: 0x4 & 0x3 = 0 passes as one CPU, while
                // 0x6 & 0x5 = 0x4 is refused.
                if (mask == 0 || (mask & (mask - 1)) != 0 || (mask & ~target.AllowedMask) != 0 || (mask & ~processMask) != 0 || !GetThreadSelectedCpuSets(thread, IntPtr.Zero, 0, out needed) || needed != 0 || !GetProcessDefaultCpuSets(process, IntPtr.Zero, 0, out defaultNeeded) || defaultNeeded != 0) return false;
                return ControllerCanRunOutside(mask);
            }
            catch (EntryPointNotFoundException) { return false; }
        }
        /// <summary>
        /// Checks the calling process and thread through the current-process and current-thread
        /// pseudo-handles (-1 and -2): with target 0x4, thread 0x0F and process 0x0F, 0x0F &amp;
        /// 0x0F &amp; ~0x4 = 0x0B is nonzero, so this returns true.
        /// </summary>
        internal static bool ControllerCanRunOutside(ulong targetMask)
        {
            if (targetMask == 0 || (targetMask & (targetMask - 1)) != 0) return false;
            try
            {
                IntPtr self = new IntPtr(-1), thread = new IntPtr(-2);
                GroupAffinity threadMask; ulong processMask;
                uint needed, defaultNeeded;
                if (GetActiveProcessorGroupCount() != 1 || !GetThreadGroupAffinity(thread, out threadMask) || threadMask.Group != 0 || !Native.TryQueryAffinity(self, out processMask) || processMask == 0 || !GetThreadSelectedCpuSets(thread, IntPtr.Zero, 0, out needed) || needed != 0 || !GetProcessDefaultCpuSets(self, IntPtr.Zero, 0, out defaultNeeded) || defaultNeeded != 0) return false;
                return (threadMask.Mask.ToUInt64() & processMask & ~targetMask) != 0;
            }
            catch (EntryPointNotFoundException) { return false; }
        }
        /// <summary>
        /// previous is filled only on success; on any refusal it stays at 0:0.
        /// </summary>
        public bool SetIdeal(HardThreadIdentity identity, GameThreadControlProcessor value, out GameThreadControlProcessor previous)
        {
            previous = new GameThreadControlProcessor();
            if (readOnly || target.AllowedMask == 0) return false;
            HardThreadRead state;
            IntPtr thread = Thread(identity, out state);
            if (thread == IntPtr.Zero) return false;
            GroupAffinity affinity;
            // The value must be in the thread's group, and a number below 64 must have its bit set
            // in the placement mask; numbers of 64 or more skip the bit test.
            if (!Placement(thread, out affinity) || value.Group != affinity.Group || (value.Number < 64 && (((ulong)affinity.Mask) & (1UL << value.Number)) == 0)) return false;
            Processor next = new Processor { Group = value.Group, Number = value.Number }, old;
            if (!SetThreadIdealProcessorEx(thread, ref next, out old)) return false;
            previous = new GameThreadControlProcessor(old.Group, old.Number);
            return true;
        }
        void RequireThreadReleased(string identity)
        {
            // Throws when the close is not confirmed, which stops the caller's current property
            // work.
            if (!ReleaseThread(identity)) throw new HardThreadClosureFailure("线程观察句柄关闭未确认，停止本次属性处理");
        }
        bool ReleaseThread(string identity)
        {
            IntPtr thread;
            // An unknown key closes nothing and reports any earlier close fault.
            if (!threads.TryGetValue(identity, out thread)) return !closeFault;
            // The key is removed before closing, so a failed close is not retried and the fault
            // stays recorded.
            threads.Remove(identity);
            try { if (!closeThread(thread)) closeFault = true; } catch { closeFault = true; }
            return !closeFault;
        }
        public bool ReleaseUnowned(string[] retainedIdentities)
        {
            HashSet<string> retained = new HashSet<string>(retainedIdentities, StringComparer.Ordinal);
            List<string> stale = new List<string>();
            // Keys are collected first because the dictionary cannot change while it is
            // enumerated.
            foreach (string key in threads.Keys) if (!retained.Contains(key)) stale.Add(key);
            // A failed close does not stop the loop; the fault is reported through the return
            // value.
            foreach (string key in stale) ReleaseThread(key);
            return !closeFault;
        }
        public void Dispose()
        {
            // Set first so any later ProcessState call returns Unknown.
            disposed = true;
            ReleaseUnowned(new string[0]);
            IntPtr owned = process; process = IntPtr.Zero;
            if (owned != IntPtr.Zero)
            {
                // A throwing or false close sets closeFault like a thread-handle failure does.
                try { if (!Native.CloseHandle(owned)) closeFault = true; } catch { closeFault = true; }
            }
            // Throws for any close fault, including one from earlier calls, so a second Dispose
            // throws again.
            if (closeFault) throw new IOException("统一线程控制句柄关闭未确认；保留故障与恢复归属");
        }
    }

    static partial class Program
    {
        /// <summary>Set by a finished app-data reset: Main starts the program again once the lease is released.</summary>
        internal static bool ReopenAfterExit;

        /// <summary>
        /// Exit code comes from the helper mode or uninstall finaliser when one handles the
        /// arguments; otherwise 0 after the window closes or when another instance holds the lease.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Helper modes of the same executable run before the lease: they are not the main instance.
            if (GameAffinityJobGuard.TryHandleArgs(args)) return Environment.ExitCode;
            if (CriticalThreadGuardian.TryHandleArgs(args)) return Environment.ExitCode;
            if (SelfUpdateInstaller.TryHandleArgs(args)) return Environment.ExitCode;
            // The finaliser needs exactly one path argument; it exits with 0 on success and 1
            // otherwise.
            if (args.Length > 0 && args[0] == "--finish-uninstall") return args.Length == 2 && UninstallFinalizer.Run(args[1]) ? 0 : 1;
            // The extension is set before its argument check, since that check goes through
            // GameExtension.Current.
            GameExtension.Current = new CompositeGameExtension(new WeGameGameExtension());
            if (GameExtension.Current.TryHandleArgs(args)) return Environment.ExitCode;
            // The data folder is made before the lease, whose lock file lives there.
            Directory.CreateDirectory(Paths.Data);
            Lang.Init();
            Dpi.Load();
            // The scale factor is the smaller of the two ratios of the primary working area to the
            // default layout size, so the whole layout fits in both directions.
            Dpi.Fit(Math.Min(Screen.PrimaryScreen.WorkingArea.Width / (float)WorkspaceLayout.DefaultWidth, Screen.PrimaryScreen.WorkingArea.Height / (float)WorkspaceLayout.DefaultHeight));
            Theme.Load();
            Backdrop.Load();
            // The lease spans the form and every shutdown step; it is released before any relaunch
            // so the new process can take it.
            using (MainInstanceBootstrapLease lease = MainInstanceBootstrapLease.TryAcquire(Path.Combine(Paths.Data, "Pavise.instance.lock")))
            {
                // Another instance holds the lease: this start opens no second window.
                if (lease == null) return 0;
                SharedSpiBootstrap.Prepare(lease);
                RetiredBackgroundCpuCap.Retire();
                LegacyMonitoringCleanup.Start();
                // Start-up recoveries of the system back ends, each guarded so a failure only logs.
                void Recover(string name, Func<bool> step)
                {
                    // A step that returns false or throws only logs a warning; the next step still
                    // runs.
                    try { if (!step()) Logger.Warn("启动恢复 | " + name + " | 未完成"); }
                    catch (Exception e) { Logger.Warn("启动恢复 | " + name + " | " + e.GetType().Name); }
                }
                Recover("privacy", () => { PrivacyControl.ClearRetiredPreferences(); PrivacyControl.StartRetiredRecovery(); return true; });
                // Restore runs only when residue is present; no residue counts as done.
                Recover("maintenance", () => !MaintenancePauseEngine.Shared.HasResidue || MaintenancePauseEngine.Shared.Restore());
                Recover("fgboost", () => !FgBoost.HasResidue() || FgBoost.Restore());
                // && binds tighter than ||, so recovery runs when either the power or the GPU side
                // has residue.
                Recover("laboratory", () => !LaboratoryPower.HasResidue && !LaboratoryGpu.HasResidue || LaboratorySession.Recover());
                Recover("gpupriority", GpuPriorityLease.Recover);
                Recover("clockrepair", () => { string error = ""; if (!LaboratoryClockRepair.HasUnfinishedRecovery || LaboratoryClockRepair.RecoverInterrupted(out error)) return true; Logger.Warn("启动恢复 | clockrepair | " + error); return false; });
                Recover("affinityjob", () => { string reason; if (GameAffinityJobLease.Recover(out reason)) return true; Logger.Warn("启动恢复 | affinityjob | " + reason); return false; });
                Recover("hardthread", () => GameMode.RecoverThreadBoost(Paths.Data));
                Recover("framecoordination", FrameCoordination.HealFromCrash);
                Recover("nvprofile", () => GameNvPersistentRecovery.Restore(Paths.Data));
                Recover("background", BackgroundSweep.Recover);
                Recover("powerplan", PowerPlan.RestoreMatchPlan);
                Recover("nvdrs", () => !NvDrsTweaks.Pending || NvDrsTweaks.Restore(null, null));
                Recover("nvvrr", () => NvVrrTweak.Restore(true));
                Recover("intelendurance", () => IntelEnduranceTweak.Restore(true));
                Recover("mmcss", Mmcss.Restore);
                Recover("gamedvr", GameDvr.Restore);
                Recover("updatepause", UpdatePause.Resume);
                Recover("dotweak", DoTweak.Resume);
                // The scan runs on a pool thread, and its exceptions are logged so they do not end
                // that thread.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try { SecurityProductCatalog.StartupScanOnce(); }
                    catch (Exception e) { Logger.Warn("SecurityProductCatalog startup scan: " + e.GetType().Name); }
                });
                GameExtension.Current.Start();
                ThreadPool.QueueUserWorkItem(state => TaskHelper.CheckStartedCopy(Application.ExecutablePath));
                using (GameMode gameMode = new GameMode())
                {
                    // Privacy admission reads the game mode's InMatch flag at call time, so
                    // admission is refused during a match.
                    PrivacyControl.AdmissionAllowed = () => !gameMode.InMatch;
                    // Game mode starts here only when it is switched on; the form gets the object
                    // either way.
                    if (GameMode.SwitchedOn) gameMode.Start();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // A start through the autostart task shows only the tray icon.
                    Application.Run(new PanelForm(gameMode, args.Length == 1 && args[0] == TaskHelper.StartArgument));
                }
                // Each close gets 3000 ms and runs after the form has closed and game mode is
                // disposed.
                GameExtension.Current.Shutdown(3000);
                PrivacyControl.CloseWork(3000);
                PerformanceTuning.CloseEnvironmentWork(3000);
                if (!FrameCoordination.Close(3000)) Logger.Warn("FrameCoordination close | restore left to its worker");
            }
            // Set by an app-data reset; the relaunch happens here, after the lease is released.
            if (ReopenAfterExit)
                try { System.Diagnostics.Process.Start(Application.ExecutablePath); }
                catch (Exception e) { Logger.Warn(Lang.T("wipe.restartfail") + " " + e.GetType().Name); }
            return 0;
        }

        /// <summary>
        /// The original main instance's single-instance lease: an exclusive lock on a file in the
        /// data folder, held until the process ends or the lease is disposed.
        /// </summary>
        internal sealed class MainInstanceBootstrapLease : IDisposable
        {
            /// <summary>
            /// Set to null on Dispose, which RequireCurrent reads as the lease being lost.
            /// </summary>
            private FileStream lockFile;
            /// <summary>
            /// 0 until ClaimBootstrap runs; changed with Interlocked so only the first claim
            /// succeeds.
            /// </summary>
            private int claimed;

            private MainInstanceBootstrapLease(FileStream file) { lockFile = file; }

            /// <summary>Null when another process holds the lease.</summary>
            internal static MainInstanceBootstrapLease TryAcquire(string path)
            {
                // The file is shared for reading and writing so a second instance can open it and
                // reach Lock, which then throws IOException while the first holds the byte.
                FileStream file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                // Only the first byte is locked; the lock lasts while this stream stays open.
                try { file.Lock(0, 1); return new MainInstanceBootstrapLease(file); }
                catch (IOException) { file.Dispose(); return null; }
            }

            internal void ClaimBootstrap()
            {
                // A second claim throws, even from another thread, and a claim on a released lease
                // also throws.
                if (Interlocked.Exchange(ref claimed, 1) != 0) throw new InvalidOperationException("Main instance bootstrap was already claimed");
                RequireCurrent();
            }

            internal void RequireCurrent()
            {
                if (Volatile.Read(ref lockFile) == null) throw new InvalidOperationException("This process no longer holds the single-instance lease");
            }

            public void Dispose()
            {
                // Exchange hands the stream to only one caller, so repeated Dispose calls close it
                // once.
                FileStream file = Interlocked.Exchange(ref lockFile, null);
                if (file != null) file.Dispose();
            }
        }
    }
}
