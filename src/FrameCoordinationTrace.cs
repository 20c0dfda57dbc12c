/*
 * Runs one real-time trace session on behalf of one of three receipt-guarded channels (frame
 * coordination, GPU identity and present probe), delivering its events to a caller-supplied
 * callback on a background pump thread. Claiming a channel writes the session name as a receipt
 * through Settings and reads it back. Settling clears the receipt only while it still holds that
 * name, so a receipt left behind can later be matched against the channel's name pattern and
 * stopped by name. Start or StartPresentProbe claims, starts the session, enables providers and
 * hands off to OpenAndPumpLocked. Stop, StopWithin, Heal and CloseIdentity all go through StopCore
 * and Settle, and the static ledgerGate guards channel ownership and the seal flags shared across
 * instances.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace PaviseApp
{
    internal sealed class FrameCoordinationTrace
    {
        internal const string TraceKey = "FrameCoordinationTraceV1";
        internal const string IdentityTraceKey = "MonitoringGpuIdentityTraceV1";
        internal const string FrameSessionPrefix = "Pavise.FrameCoordination.";
        internal const string IdentitySessionPrefix = "Pavise.GpuIdentity.";
        internal const string PresentSessionPrefix = "Pavise.PresentProbe.";
        internal const string PresentProbeReceiptKey = "PresentProbeTraceV1";
        /// <summary>
        /// Matches exactly what SessionName builds from this prefix: a decimal process id, a dot,
        /// then a GUID in "N" form (32 lowercase hex digits). For example
        /// "Pavise.PresentProbe.4120." followed by 32 hex characters.
        /// </summary>
        internal const string PresentProbeSessionPattern = @"\APavise\.PresentProbe\.[0-9]+\.[0-9a-f]{32}\z";
        internal const ulong DxgKrnlPresentKeyword = 0x08000000UL;
        internal const ulong RuntimePresentKeyword = 0x8000000000000002UL;
        internal const ulong DxgKrnlBaseKeyword = 1UL;
        internal const int FirstBuildWithPresentKeyword = 22000;
        /// <summary>
        /// Used as Filter.Type whenever EnableProvider attaches an event-id list.
        /// </summary>
        internal const uint EventIdFilterType = 0x80000000u | 0x200u;
        /// <summary>
        /// Serves as MaximumBuffers for every session built by Props and also as MinimumBuffers for
        /// the present probe.
        /// </summary>
        internal const uint PresentProbeBuffers = 32;
        /// <summary>
        /// ClaimLocked returns this for a sealed present channel as well as a sealed identity
        /// channel.
        /// </summary>
        internal const int IdentityClosedError = 1115;
        /// <summary>
        /// Time budget Heal gives StopWithin before it falls back to receipt recovery.
        /// </summary>
        private const int IdentityHealWaitMs = 3500;
        /// <summary>
        /// Set by CloseSealed under ledgerGate; once set, ClaimLocked refuses the matching channel.
        /// </summary>
        private static bool identitySealed;
        private static bool presentSealed;
        /// <summary>
        /// Handshake between OwnDrainedCleanup and NotifyConsumerReturned, guarded by memory, so
        /// the registered action runs exactly once and only after the consumer has returned.
        /// </summary>
        private System.Action drainedCleanup;
        private bool drainedCleanupRegistered;
        private bool consumerReturned;
        private IntPtr properties;
        private IntPtr loggerName;
        private ulong session;
        /// <summary>
        /// MaxValue means no consumer is open; OpenConsumer also returns it on failure, and
        /// StopCore restores it after a successful close.
        /// </summary>
        private ulong consumer = ulong.MaxValue;
        /// <summary>
        /// Kept in a field so the delegate whose function pointer is handed to native code stays
        /// reachable; FreeMemory ends with GC.KeepAlive on it.
        /// </summary>
        private Native.EventRecordCallback callback;
        private Thread pump;
        private bool started;
        private bool claimed;
        /// <summary>
        /// Volatile because the pump thread and Heal or HasResidue read these while other threads
        /// change them.
        /// </summary>
        private volatile bool stopRequested;
        private volatile bool handlesClosed;
        private volatile bool receiptSettled;
        /// <summary>
        /// memory guards the drained-cleanup handoff and FreeMemory; cleanup serializes Start,
        /// StartPresentProbe and Stop; failureGate guards the error and stage fields.
        /// </summary>
        private readonly object memory = new object();
        private readonly object cleanup = new object();
        private readonly object failureGate = new object();
        /// <summary>
        /// Every instance starts on the frame channel; StartPresentProbe switches it before
        /// claiming.
        /// </summary>
        private Channel channel = frameChannel;
        internal static readonly Guid DxgKrnl = new Guid("802ec45a-1e99-4b83-9920-87c98277ba9d");
        internal static readonly ushort[] DxgiPresentIds = new ushort[] { 42, 55 };
        internal static readonly ushort[] D3d9PresentIds = new ushort[] { 1 };
        internal static readonly ushort[] DxgKrnlPresentIds = new ushort[] { 171, 184, 215 };
        private static readonly object ledgerGate = new object();
        private static readonly Channel frameChannel = new Channel
        {
            Key = TraceKey,
            Pattern = @"\APavise\.FrameCoordination\.[0-9]+\.[0-9a-f]{32}\z"
        };
        private static readonly Channel identityChannel = new Channel
        {
            Key = IdentityTraceKey,
            Pattern = @"\APavise\.GpuIdentity\.[0-9]+\.[0-9a-f]{32}\z",
            Identity = true
        };
        private static readonly Channel presentChannel = new Channel
        {
            Key = PresentProbeReceiptKey,
            Pattern = PresentProbeSessionPattern,
            Present = true
        };
        /// <summary>
        /// Describes one receipt slot. Active is the owning instance and is read and written under
        /// ledgerGate. Telemetry channels may recover a leftover receipt in ClaimLocked, whereas
        /// the frame channel refuses to start over one.
        /// </summary>
        private sealed class Channel
        {
            internal string Key;
            internal string Pattern;
            internal bool Identity;
            internal bool Present;
            internal FrameCoordinationTrace Active;
            internal bool Telemetry
            {
                get { return Identity || Present; }
            }
        }
        /// <summary>
        /// Generated once per instance; StartPresentProbe replaces it so the receipt and session
        /// name carry the present-probe prefix.
        /// </summary>
        private string name = SessionName(FrameSessionPrefix);
        /// <summary>
        /// Error and Stage report the primary failure if there is one, otherwise the cleanup
        /// failure. StartLocked also writes them directly while enabling providers.
        /// </summary>
        internal string Stage = "";
        internal string PrimaryStage = "";
        internal string CleanupStage = "";
        internal int Error;
        internal int PrimaryError;
        internal int CleanupError;
        /// <summary>
        /// Lost is the sum of LostEvents and LostBuffers, filled by StopCore from the stopped
        /// session's statistics.
        /// </summary>
        internal uint Lost;
        internal uint LostEvents;
        internal uint LostBuffers;
        /// <summary>
        /// Counts providers that EnablePresentProvider had to enable without the event-id filter.
        /// </summary>
        internal int UnfilteredProviders;
        internal int PumpTid;
        internal string SessionStats = "session=n/a";
        /// <summary>
        /// Remains NaN unless the pump thread manages to read its own thread times when it exits.
        /// </summary>
        internal double CpuMs = double.NaN;
        [DllImport("kernel32.dll")]
        private static extern ushort GetActiveProcessorGroupCount();
        /// <summary>
        /// On build 22000 or later only the present keyword is used. On an older build such as
        /// 19045 the base bit is added as well, giving 0x08000001.
        /// </summary>
        internal static ulong DxgKrnlFilteredKeyword(int build)
        {
            return build >= FirstBuildWithPresentKeyword
                ? DxgKrnlPresentKeyword
                : DxgKrnlBaseKeyword | DxgKrnlPresentKeyword;
        }
        private static int SystemBuild()
        {
            return Environment.OSVersion.Version.Build;
        }
        /// <summary>
        /// Any provider other than DXGI, D3D9 or DxgKrnl has no list and always returns false.
        /// </summary>
        internal static bool PresentIdListed(Guid provider, ushort id)
        {
            var ids = provider == FrameCoordinationSampler.Dxgi ? DxgiPresentIds
                : provider == FrameCoordinationSampler.D3d9 ? D3d9PresentIds
                : provider == DxgKrnl ? DxgKrnlPresentIds
                : null;
            return ids != null && Array.IndexOf(ids, id) >= 0;
        }
        /// <summary>
        /// Recovery shows "settled" once the receipt is cleared, or when this instance never
        /// claimed one.
        /// </summary>
        internal string FailureDetail
        {
            get
            {
                lock (failureGate)
                {
                    return "primary=" + PrimaryError + "@" + PrimaryStage
                        + " cleanup=" + CleanupError + "@" + CleanupStage
                        + " recovery=" + (receiptSettled || !claimed ? "settled" : "pending");
                }
            }
        }
        /// <summary>
        /// The first nonzero primary code wins and later ones are ignored. Error and Stage are
        /// reset to it, undoing any direct assignment made meanwhile; a zero code changes nothing.
        /// </summary>
        private void RecordPrimaryFailure(int code, string stage)
        {
            if (code == 0)
            {
                return;
            }
            lock (failureGate)
            {
                if (PrimaryError == 0)
                {
                    PrimaryError = code;
                    PrimaryStage = stage;
                }
                Error = PrimaryError;
                Stage = PrimaryStage;
            }
        }
        /// <summary>
        /// The first nonzero cleanup code is kept, but a primary failure still takes precedence in
        /// Error and Stage. For example, after a primary failure with code 1247 and a later
        /// stop-trace failure, Error remains 1247.
        /// </summary>
        private void RecordCleanupFailure(int code, string stage)
        {
            if (code == 0)
            {
                return;
            }
            lock (failureGate)
            {
                if (CleanupError == 0)
                {
                    CleanupError = code;
                    CleanupStage = stage;
                }
                Error = PrimaryError != 0 ? PrimaryError : CleanupError;
                Stage = PrimaryError != 0 ? PrimaryStage : CleanupStage;
            }
        }
        /// <summary>
        /// The "ledger-" stages come from ClaimLocked (read, stale, recover, write) and from Settle
        /// (clear).
        /// </summary>
        internal bool FailedInLedger
        {
            get { return Stage.StartsWith("ledger-", StringComparison.Ordinal); }
        }
        internal string LossDetail
        {
            get
            {
                return "events=" + LostEvents + " buffers=" + LostBuffers
                    + (UnfilteredProviders == 0 ? "" : " unfiltered=" + UnfilteredProviders);
            }
        }
        /// <summary>
        /// True when no pump was ever created or when it has finished; a failed start therefore
        /// reads as drained.
        /// </summary>
        internal bool Drained
        {
            get
            {
                Thread active = pump;
                return active == null || !active.IsAlive;
            }
        }
        /// <summary>
        /// Registration is allowed once per instance. If the consumer has already returned, the
        /// action runs right away on the caller's thread; otherwise NotifyConsumerReturned runs it
        /// later on whichever thread calls it. In both cases the action runs outside the memory
        /// lock.
        /// </summary>
        internal void OwnDrainedCleanup(Action cleanupAction)
        {
            if (cleanupAction == null)
            {
                throw new ArgumentNullException("cleanupAction");
            }
            bool drained;
            lock (memory)
            {
                if (drainedCleanupRegistered)
                {
                    throw new InvalidOperationException("消费者资源已登记释放归属");
                }
                drainedCleanupRegistered = true;
                drained = consumerReturned;
                if (!drained)
                {
                    drainedCleanup = cleanupAction;
                }
            }
            if (drained)
            {
                RunDrainedCleanup(cleanupAction);
            }
        }
        /// <summary>
        /// Can be reached twice, from the pump's finally and from StopCore when Drained. Taking the
        /// action and nulling it under the lock ensures it runs at most once.
        /// </summary>
        private void NotifyConsumerReturned()
        {
            Action release;
            lock (memory)
            {
                consumerReturned = true;
                release = drainedCleanup;
                drainedCleanup = null;
            }
            if (release != null)
            {
                RunDrainedCleanup(release);
            }
        }
        /// <summary>
        /// An exception from the action is swallowed and recorded as cleanup failure 31 under the
        /// stage "drained-cleanup".
        /// </summary>
        private void RunDrainedCleanup(Action release)
        {
            try
            {
                release();
            }
            catch (Exception)
            {
                RecordCleanupFailure(31, "drained-cleanup");
            }
        }
        internal static bool IdentityClosing
        {
            get { lock (ledgerGate) { return identitySealed; } }
        }
        private static string SessionName(string prefix)
        {
            return prefix + Process.GetCurrentProcess().Id + "." + Guid.NewGuid().ToString("N");
        }
        /// <summary>
        /// The frame channel counts as residue while it is active, when its receipt cannot be read,
        /// or when the receipt is non-empty. Telemetry channels use the rule in
        /// TelemetryResidueLocked.
        /// </summary>
        internal static bool HasResidue
        {
            get
            {
                string receipt;
                bool frame;
                lock (ledgerGate)
                {
                    frame = frameChannel.Active != null
                        || !Settings.TryLoadStr(TraceKey, out receipt) || receipt.Length > 0;
                    return frame || TelemetryResidueLocked(identityChannel) || TelemetryResidueLocked(presentChannel);
                }
            }
        }
        /// <summary>
        /// An active telemetry session counts as residue only once it has an error or a stop
        /// request; an inactive one uses the same receipt test as the frame channel.
        /// </summary>
        private static bool TelemetryResidueLocked(Channel channel)
        {
            string receipt;
            FrameCoordinationTrace active = channel.Active;
            return active != null
                ? active.Error != 0 || active.stopRequested
                : !Settings.TryLoadStr(channel.Key, out receipt) || receipt.Length > 0;
        }
        private static int Control(ulong handle, string traceName, IntPtr props, uint command)
        {
            return Native.ControlTrace(handle, traceName, props, command);
        }
        private static int CloseConsumer(ulong handle)
        {
            return Native.CloseTrace(handle);
        }
        private static int StartSession(out ulong handle, string traceName, IntPtr props)
        {
            return Native.StartTrace(out handle, traceName, props);
        }
        private static ulong OpenConsumer(ref Native.EventTraceLogfile log)
        {
            return Native.OpenTrace(ref log);
        }
        private int ProcessConsumer(ulong handle)
        {
            return Native.ProcessTrace(new ulong[] { handle }, 1, IntPtr.Zero, IntPtr.Zero);
        }
        /// <summary>
        /// The identity and present channels save through their dedicated Settings methods, and the
        /// frame channel uses the plain keyed string.
        /// </summary>
        private static bool WriteReceipt(Channel channel, string value)
        {
            return channel.Identity ? Settings.SaveGpuIdentityReceipt(value)
                : channel.Present ? Settings.SavePresentProbeReceipt(value)
                : Settings.SaveStr(channel.Key, value);
        }
        private static IntPtr Props(string name, bool start)
        {
            return Props(name, start, false);
        }
        private static IntPtr Props(string name, bool start, bool presenterOnly)
        {
            return Props(name, start, presenterOnly, 8);
        }
        /// <summary>
        /// Allocates one block holding the properties structure followed immediately by the UTF-16
        /// name and its terminator; LoggerNameOffset points at the name. A 40-character name adds
        /// 82 bytes. The caller owns the block and must free it with FreeHGlobal, as FreeMemory and
        /// RecoverReceiptCore do.
        /// </summary>
        private static IntPtr Props(string name, bool start, bool presenterOnly, uint minimumBuffers)
        {
            int size = Marshal.SizeOf(typeof(Native.EventTraceProperties));
            byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(name + "\0");
            IntPtr p = Marshal.AllocHGlobal(size + nameBytes.Length);
            // AllocHGlobal does not zero memory, so the whole block, including the name area and
            // all fields not set below, is cleared first.
            Marshal.Copy(new byte[size + nameBytes.Length], 0, p, size + nameBytes.Length);
            var prop = new Native.EventTraceProperties
            {
                WnodeBufferSize = (uint)(size + nameBytes.Length),
                WnodeFlags = 0x00020000u,
                WnodeClientContext = 1u,
                WnodeGuid = Guid.NewGuid(),
                BufferSize = 64,
                MinimumBuffers = minimumBuffers,
                MaximumBuffers = PresentProbeBuffers,
                FlushTimer = 1,
                LogFileMode = 0x00000100u
                    | (presenterOnly ? 0u : 0x02000000u),
                EnableFlags = start && !presenterOnly
                    ? 0x00000812u
                    : 0u,
                LoggerNameOffset = (uint)size
            };
            Marshal.StructureToPtr(prop, p, false);
            Marshal.Copy(nameBytes, 0, IntPtr.Add(p, size), nameBytes.Length);
            return p;
        }

        internal bool Start(int pid, Native.EventRecordCallback receive)
        {
            return Start(pid, receive, false);
        }

        internal bool Start(int pid, Native.EventRecordCallback receive, bool presenterOnly)
        {
            lock (cleanup) { return StartLocked(pid, receive, presenterOnly); }
        }

        /// <summary>
        /// Steps run in order: one-shot check, processor-group check, claim, start session, enable
        /// providers with a process-id filter, then open the consumer and pump. Each failure
        /// records a primary failure and returns false; once the session exists, failures go
        /// through Stop to release handles and the receipt.
        /// </summary>
        private bool StartLocked(int pid, Native.EventRecordCallback receive, bool presenterOnly)
        {
            // An instance is single-use. Once started or stopped, any further start fails with
            // code 1247.
            if (started || stopRequested)
            {
                RecordPrimaryFailure(1247, "already-started");
                return false;
            }
            // Set before the remaining checks, so an instance that fails here still cannot be
            // retried.
            started = true;
            // Only the full frame session requires a single active processor group; presenter-only
            // sessions skip this check.
            if (!presenterOnly && GetActiveProcessorGroupCount() != 1)
            {
                RecordPrimaryFailure(Native.ErrorNotSupported, "processor-groups");
                return false;
            }
            int claim;
            lock (ledgerGate) { claim = ClaimLocked(); }
            if (claim != 0)
            {
                // ClaimLocked has already set Stage to the reason, so it is passed through as the
                // failure stage.
                RecordPrimaryFailure(claim, Stage);
                return false;
            }
            properties = Props(name, true, presenterOnly);
            Error = StartSession(out session, name, properties);
            // session is zeroed so StopCore does not try to control a session that never started;
            // Stop still settles the receipt this instance claimed.
            if (Error != 0) { RecordPrimaryFailure(Error, "start-trace"); session = 0; Stop(); return false; }
            // The process-id filter consists of a 4-byte pid buffer referenced by a filter
            // descriptor. Both are freed in finally, after the enable calls have returned.
            IntPtr pidData = Marshal.AllocHGlobal(4);
            IntPtr filterDesc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Filter)));
            try
            {
                Marshal.WriteInt32(pidData, pid);
                Marshal.StructureToPtr(new Filter
                {
                    Ptr = (ulong)pidData.ToInt64(),
                    Size = 4,
                    Type = Native.PidFilterType
                }, filterDesc, false);
                var enable = new Native.EnableTraceParameters
                {
                    Version = Native.EnableTraceParametersVersion2,
                    EnableFilterDesc = filterDesc,
                    FilterDescCount = 1
                };
                var dxgi = FrameCoordinationSampler.Dxgi;
                var d3d9 = FrameCoordinationSampler.D3d9;
                // DXGI is enabled first, and D3D9 only if DXGI succeeded, so Stage names the
                // provider that failed.
                Error = Native.EnableTraceEx2(session, ref dxgi, 1, 5, RuntimePresentKeyword, 0, 0, ref enable);
                if (Error != 0) Stage = "enable-dxgi";
                else if ((Error = Native.EnableTraceEx2(session, ref d3d9, 1, 5, RuntimePresentKeyword, 0, 0, ref enable)) != 0) Stage = "enable-d3d9";
            }
            finally { Marshal.FreeHGlobal(pidData); Marshal.FreeHGlobal(filterDesc); }
            if (Error != 0) { RecordPrimaryFailure(Error, Stage); Stop(); return false; }
            return OpenAndPumpLocked(receive);
        }
        /// <summary>
        /// True while any instance owns the present channel, including one that has stopped but has
        /// not yet settled.
        /// </summary>
        internal static bool PresentProbeBusy
        {
            get { lock (ledgerGate) { return presentChannel.Active != null; } }
        }
        /// <summary>
        /// Switches channel and name before claiming, so the receipt stores a name that matches
        /// PresentProbeSessionPattern. Unlike Start, it applies no process-id filter and no
        /// processor-group check. It enables DXGI, D3D9 and DxgKrnl in that order, each with an
        /// event-id filter and a fallback to unfiltered.
        /// </summary>
        internal bool StartPresentProbe(Native.EventRecordCallback receive)
        {
            lock (cleanup)
            {
                if (started || stopRequested)
                {
                    RecordPrimaryFailure(1247, "already-started");
                    return false;
                }
                channel = presentChannel;
                name = SessionName(PresentSessionPrefix);
                started = true;
                int claim;
                lock (ledgerGate) { claim = ClaimLocked(); }
                if (claim != 0)
                {
                    RecordPrimaryFailure(claim, Stage);
                    return false;
                }
                properties = Props(name, true, true, PresentProbeBuffers);
                Error = StartSession(out session, name, properties);
                if (Error != 0)
                {
                    RecordPrimaryFailure(Error, "start-trace");
                    session = 0;
                    Stop();
                    return false;
                }
                var dxgi = FrameCoordinationSampler.Dxgi;
                var d3d9 = FrameCoordinationSampler.D3d9;
                Error = EnablePresentProvider(dxgi, RuntimePresentKeyword,
                    RuntimePresentKeyword, DxgiPresentIds);
                if (Error != 0) Stage = "enable-dxgi";
                else if ((Error = EnablePresentProvider(d3d9, RuntimePresentKeyword,
                    RuntimePresentKeyword, D3d9PresentIds)) != 0) Stage = "enable-d3d9";
                else if ((Error = EnablePresentProvider(DxgKrnl,
                    DxgKrnlFilteredKeyword(SystemBuild()),
                    DxgKrnlPresentKeyword, DxgKrnlPresentIds)) != 0) Stage = "enable-dxgkrnl";
                if (Error != 0)
                {
                    RecordPrimaryFailure(Error, Stage);
                    Stop();
                    return false;
                }
                return OpenAndPumpLocked(receive);
            }
        }

        /// <summary>
        /// Layout: byte 0 is 1, byte 1 is 0, bytes 2–3 hold the count little-endian, then each id
        /// as two little-endian bytes. For {171, 184, 215} this gives 10 bytes: 01 00 03 00 AB 00
        /// B8 00 D7 00. Counts above 65535 would be truncated in the header.
        /// </summary>
        internal static byte[] EventIdFilterBytes(ushort[] ids)
        {
            var buffer = new byte[4 + 2 * ids.Length];
            buffer[0] = 1;
            buffer[2] = (byte)ids.Length;
            buffer[3] = (byte)(ids.Length >> 8);
            for (int i = 0; i < ids.Length; i++)
            {
                buffer[4 + 2 * i] = (byte)ids[i];
                buffer[5 + 2 * i] = (byte)(ids[i] >> 8);
            }
            return buffer;
        }

        /// <summary>
        /// First tries the filtered keyword together with the id list. If that fails, it retries
        /// with the plain keyword and no filter, counting a successful fallback in
        /// UnfilteredProviders; when both fail, the fallback's error is returned.
        /// </summary>
        private int EnablePresentProvider(Guid provider, ulong filteredKeyword,
            ulong plainKeyword, ushort[] ids)
        {
            var result = EnableProvider(provider, filteredKeyword, ids);
            if (result == 0) return 0;
            var fallback = EnableProvider(provider, plainKeyword, null);
            if (fallback == 0) UnfilteredProviders++;
            return fallback;
        }

        /// <summary>
        /// With no ids, the provider is enabled with an empty filter set. Otherwise the id bytes
        /// and their descriptor live only for the duration of this call and are freed in finally.
        /// </summary>
        private int EnableProvider(Guid provider, ulong keyword, ushort[] ids)
        {
            var enable = new Native.EnableTraceParameters
            {
                Version = Native.EnableTraceParametersVersion2
            };
            if (ids == null)
            {
                return Native.EnableTraceEx2(session, ref provider, 1, 5,
                    keyword, 0, 0, ref enable);
            }
            var bytes = EventIdFilterBytes(ids);
            IntPtr data = Marshal.AllocHGlobal(bytes.Length);
            IntPtr filterDesc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Filter)));
            try
            {
                Marshal.Copy(bytes, 0, data, bytes.Length);
                Marshal.StructureToPtr(new Filter
                {
                    Ptr = (ulong)data.ToInt64(),
                    Size = (uint)bytes.Length,
                    Type = EventIdFilterType
                }, filterDesc, false);
                enable.EnableFilterDesc = filterDesc;
                enable.FilterDescCount = 1;
                return Native.EnableTraceEx2(session, ref provider, 1, 5,
                    keyword, 0, 0, ref enable);
            }
            finally { Marshal.FreeHGlobal(data); Marshal.FreeHGlobal(filterDesc); }
        }
        /// <summary>
        /// Must be called with cleanup held and a started session. callback and loggerName are
        /// stored in fields because native code uses them until FreeMemory releases them after
        /// settling.
        /// </summary>
        private bool OpenAndPumpLocked(Native.EventRecordCallback receive)
        {
            callback = receive;
            loggerName = Marshal.StringToHGlobalUni(name);
            var log = new Native.EventTraceLogfile
            {
                LoggerName = loggerName,
                // Raw timestamps (0x1000) keep the session's QPC clock, which the sampler
                // compares with Stopwatch ticks.
                ProcessTraceMode = 0x00000100u
                    | 0x10000000u | 0x00001000u,
                EventRecordCallback = Marshal.GetFunctionPointerForDelegate(callback)
            };
            consumer = OpenConsumer(ref log);
            if (consumer == ulong.MaxValue)
            {
                // If the open fails but no last error is set, code 6 is recorded so the failure is
                // never reported as success.
                int openErr = Marshal.GetLastWin32Error();
                RecordPrimaryFailure(openErr == 0 ? 6 : openErr, "open-consumer");
                Stop();
                return false;
            }
            // Capture the live handle: Stop() invalidates `consumer` after
            // CloseTrace().
            ulong opened = consumer;
            // ProcessConsumer blocks until the session stops or the consumer is closed. Success
            // and cancellation are treated as normal exits; any other result is a primary failure.
            pump = new Thread(() =>
            {
                PumpTid = Native.GetCurrentThreadId();
                try
                {
                    int r = ProcessConsumer(opened);
                    if (r != Native.ErrorSuccess && r != Native.ErrorCancelled)
                    {
                        RecordPrimaryFailure(r, "process-trace");
                    }
                }
                finally
                {
                    try
                    {
                        IntPtr handle = Native.OpenThread(Native.THREAD_QUERY_LIMITED_INFORMATION, false, PumpTid);
                        if (handle != IntPtr.Zero)
                        {
                            try
                            {
                                long c, e, k, u;
                                if (Native.GetThreadTimes(handle, out c, out e, out k, out u))
                                {
                                    // Thread times are in 100-nanosecond units, so kernel plus
                                    // user of 250000 gives 25 ms.
                                    CpuMs = (k + u) / 10000.0;
                                }
                            }
                            finally { Native.CloseHandle(handle); }
                        }
                    }
                    finally
                    {
                        NotifyConsumerReturned();
                        // If StopCore has already closed both handles, its join may have timed
                        // out, so the pump settles the receipt itself.
                        if (handlesClosed)
                        {
                            Settle();
                        }
                    }
                }
            });
            // A background thread, so a pump that never returns does not keep the process alive.
            pump.IsBackground = true;
            pump.Priority = System.Threading.ThreadPriority.BelowNormal;
            pump.Name = "Pavise.FrameEvents";
            pump.Start();
            return true;
        }
        /// <summary>
        /// Runs under ledgerGate. It refuses sealed or already-owned channels, and also refuses an
        /// unreadable receipt. A non-empty frame receipt is refused, while a telemetry one is
        /// recovered first. The new name is written and read back, and ownership is taken only if
        /// the read-back matches. claimed is set only after that check, so Settle clears only
        /// receipts this instance wrote.
        /// </summary>
        private int ClaimLocked()
        {
            if (channel.Identity && identitySealed)
            {
                Stage = "channel-closed";
                return IdentityClosedError;
            }
            if (channel.Present && presentSealed)
            {
                Stage = "channel-closed";
                return IdentityClosedError;
            }
            if (channel.Active != null) { Stage = "channel-busy"; return Native.ErrorBusy; }
            string receipt;
            if (!Settings.TryLoadStr(channel.Key, out receipt)) { Stage = "ledger-read"; return 5; }
            if (receipt.Length != 0)
            {
                if (!channel.Telemetry) { Stage = "ledger-stale"; return 5; }
                int result = RecoverReceiptLocked(channel, receipt);
                if (result != 0) { Stage = "ledger-recover"; return result; }
            }
            if (!WriteReceipt(channel, name)
                || !Settings.TryLoadStr(channel.Key, out receipt) || receipt != name)
            {
                Stage = "ledger-write"; return 5;
            }
            FrameRecoveryBudget.Own(channel.Key, 0, 0, name);
            claimed = true;
            channel.Active = this;
            return Native.ErrorSuccess;
        }

        /// <summary>
        /// result starts at 5, so if FrameRecoveryBudget.Run reports failure without invoking the
        /// delegate, code 5 is returned; otherwise the delegate's own result is returned.
        /// </summary>
        private static int RecoverReceiptLocked(Channel channel, string receipt)
        {
            int result = 5;
            if (!FrameRecoveryBudget.Run(channel.Key, delegate
            {
                result = RecoverReceiptCore(channel, receipt);
                return result == Native.ErrorSuccess;
            }, null)) { return result; }
            return 0;
        }

        /// <summary>
        /// A receipt that does not match the channel's pattern is rejected before any session is
        /// touched. The stop is issued by name with handle 0; codes 234 and instance-not-found
        /// count as stopped. After that, the receipt is cleared only if it still holds this name.
        /// </summary>
        private static int RecoverReceiptCore(Channel channel, string receipt)
        {
            if (!Regex.IsMatch(receipt, channel.Pattern)) { return 5; }
            IntPtr p = Props(receipt, false);
            try
            {
                int result = Control(0, receipt, p, Native.ControlStop);
                if (result != Native.ErrorSuccess && result != 234
                    && result != Native.ErrorWmiInstanceNotFound) { return result; }
                return ClearLedger(channel, receipt) ? 0 : 5;
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        internal bool Stop()
        {
            lock (cleanup) { return StopLocked(StopWaitMs()); }
        }

        /// <summary>
        /// The lock wait and the stop share one budget. With 3500 ms and 800 ms spent acquiring the
        /// lock, StopLocked gets min(3000, 2700) = 2700 ms. If the lock cannot be taken in time,
        /// nothing is stopped and false is returned.
        /// </summary>
        private bool StopWithin(int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            if (!Monitor.TryEnter(cleanup, Math.Max(0, timeoutMs))) { return false; }
            try
            {
                return StopLocked(Math.Max(0, Math.Min(StopWaitMs(),
                    timeoutMs - (int)Math.Min(int.MaxValue,
                    watch.ElapsedMilliseconds))));
            }
            finally { Monitor.Exit(cleanup); }
        }

        private static int StopWaitMs()
        {
            return 3000;
        }
        /// <summary>
        /// Once the receipt is settled, repeat calls report the earlier outcome without touching
        /// any handles. Otherwise the result requires both that the receipt settled and that
        /// StopCore succeeded.
        /// </summary>
        private bool StopLocked(int waitMs)
        {
            if (receiptSettled)
            {
                return Error == 0 && Lost == 0;
            }
            bool stopped = false;
            bool settled = FrameRecoveryBudget.Run(channel.Key, delegate
            {
                stopped = StopCore(waitMs);
                return receiptSettled;
            }, null);
            return settled && stopped;
        }

        /// <summary>
        /// stopRequested is raised first so Heal and HasResidue see the stop in progress. The
        /// session is stopped, then the consumer is closed, then the pump is awaited and the
        /// receipt settled. True only when all of that succeeded with no error and no lost events.
        /// </summary>
        private bool StopCore(int waitMs)
        {
            int r = 0;
            stopRequested = true;
            if (session != 0)
            {
                long timer = Stopwatch.GetTimestamp();
                r = Control(session, name, properties, Native.ControlStop);
                long stopMs = (Stopwatch.GetTimestamp() - timer) * 1000L / Stopwatch.Frequency;
                // Statistics are read back from the properties block after the stop call,
                // including when that call failed.
                var stats = (Native.EventTraceProperties)Marshal.PtrToStructure(
                    properties, typeof(Native.EventTraceProperties));
                LostEvents = stats.EventsLost;
                LostBuffers = stats.RealTimeBuffersLost;
                Lost = LostEvents + LostBuffers;
                SessionStats = "session=bufferKB:" + stats.BufferSize
                    + ",min:" + stats.MinimumBuffers + ",max:" + stats.MaximumBuffers
                    + ",allocated:" + stats.NumberOfBuffers + ",free:" + stats.FreeBuffers
                    + ",written:" + stats.BuffersWritten
                    + ",logLost:" + stats.LogBuffersLost
                    + ",stopRc:" + r + ",stopMs:" + stopMs;
                // Code 234 still releases the session handle but is recorded as a cleanup failure;
                // instance-not-found is accepted silently.
                if (r == Native.ErrorSuccess
                    || r == Native.ErrorWmiInstanceNotFound
                    || r == 234) { session = 0; }
                if (r != Native.ErrorSuccess
                    && r != Native.ErrorWmiInstanceNotFound) { RecordCleanupFailure(r, "stop-trace"); }
            }
            if (consumer != ulong.MaxValue)
            {
                r = CloseConsumer(consumer);
                // Invalid-handle also releases the consumer but is recorded as a failure, whereas
                // 7007 is accepted.
                if (r == Native.ErrorSuccess || r == 7007
                    || r == Native.ErrorInvalidHandle) { consumer = ulong.MaxValue; }
                if (r != Native.ErrorSuccess && r != 7007) { RecordCleanupFailure(r, "close-consumer"); }
            }
            // The pump is awaited only once both handles are released. If the wait times out,
            // Settle is left to the pump's finally block.
            bool handlesClosed = session == 0 && consumer == ulong.MaxValue;
            if (handlesClosed) { this.handlesClosed = true; }
            bool pumpFinished = handlesClosed && PumpFinished(waitMs);
            if (Drained) { NotifyConsumerReturned(); }
            bool settled = pumpFinished && Settle();
            return pumpFinished && settled && Error == 0 && Lost == 0;
        }

        /// <summary>
        /// When Stop runs on the pump thread itself, a join would wait on itself, so it reports not
        /// finished and the pump's own finally settles the receipt later.
        /// </summary>
        private bool PumpFinished(int waitMs)
        {
            Thread active = pump;
            if (active == null || !active.IsAlive) { return true; }
            if (ReferenceEquals(active, Thread.CurrentThread)) { return false; }
            return active.Join(Math.Max(0, waitMs));
        }

        /// <summary>
        /// May run on both the stopping thread and the pump thread; receiptSettled under ledgerGate
        /// makes the clearing happen once. If clearing fails, the channel stays Active, which
        /// HasResidue and Heal then see. Memory is freed on every call, and FreeMemory's zero
        /// checks make repeats harmless.
        /// </summary>
        private bool Settle()
        {
            bool cleared = true;
            lock (ledgerGate)
            {
                if (!receiptSettled)
                {
                    if (claimed) { cleared = ClearLedger(channel, name); }
                    if (cleared)
                    {
                        receiptSettled = true;
                        if (ReferenceEquals(channel.Active, this)) { channel.Active = null; }
                        if (claimed) { FrameRecoveryBudget.Settled(channel.Key, name); }
                    }
                }
            }
            if (!cleared) { RecordCleanupFailure(5, "ledger-clear"); }
            lock (memory) { FreeMemory(); }
            return cleared;
        }
        /// <summary>
        /// An empty receipt counts as cleared. A receipt holding a different name is left untouched
        /// and reported as not cleared. Otherwise the receipt is blanked and read back to confirm.
        /// </summary>
        private static bool ClearLedger(Channel channel, string expected)
        {
            string current;
            if (!Settings.TryLoadStr(channel.Key, out current)) { return false; }
            if (current.Length == 0) { return true; }
            return current == expected && WriteReceipt(channel, "")
                && Settings.TryLoadStr(channel.Key, out current) && current.Length == 0;
        }

        private void FreeMemory()
        {
            if (properties != IntPtr.Zero) { Marshal.FreeHGlobal(properties); properties = IntPtr.Zero; }
            if (loggerName != IntPtr.Zero) { Marshal.FreeHGlobal(loggerName); loggerName = IntPtr.Zero; }
            GC.KeepAlive(callback);
        }
        /// <summary>
        /// All three channels are healed without short-circuiting, so one failure does not skip the
        /// others.
        /// </summary>
        internal static bool Heal()
        {
            bool frameClear = Heal(frameChannel);
            bool identityClear = Heal(identityChannel);
            bool presentClear = Heal(presentChannel);
            return frameClear && identityClear && presentClear;
        }

        /// <summary>
        /// A healthy telemetry session is left running. A live frame session that is neither
        /// stopping nor failed makes Heal return false. Anything else gets a bounded stop, and
        /// afterwards, if no owner remains, any leftover receipt is recovered.
        /// </summary>
        private static bool Heal(Channel channel)
        {
            FrameCoordinationTrace active;
            lock (ledgerGate)
            {
                active = channel.Active;
                if (channel.Telemetry && active != null && active.Error == 0
                    && !active.stopRequested) { return true; }
            }
            if (active != null)
            {
                if (channel.Telemetry)
                {
                    // Re-checked outside the lock: an error-free telemetry session whose pump is
                    // still alive is left alone.
                    if (active.Error == 0 && !active.Drained) { return true; }
                    active.StopWithin(IdentityHealWaitMs);
                }
                else
                {
                    if (!active.Drained && !active.stopRequested && active.Error == 0)
                    { return false; }
                    active.StopWithin(IdentityHealWaitMs);
                }
            }
            lock (ledgerGate)
            {
                if (channel.Active != null) { return false; }
                string receipt;
                if (!Settings.TryLoadStr(channel.Key, out receipt)) { return false; }
                if (receipt.Length == 0) { return true; }
                return RecoverReceiptLocked(channel, receipt) == 0;
            }
        }
        /// <summary>
        /// Seals the identity channel and then the present channel under one shared time budget.
        /// Both are attempted regardless of the first result.
        /// </summary>
        internal static bool CloseIdentity(int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            bool identity = CloseSealed(identityChannel, timeoutMs);
            return CloseSealed(presentChannel, Math.Max(0,
                timeoutMs - (int)Math.Min(int.MaxValue, watch.ElapsedMilliseconds)))
                && identity;
        }

        /// <summary>
        /// Sealing happens under ledgerGate before the stop, so no new claim can slip in. The
        /// active session gets the remaining time, and the channel counts as closed only when no
        /// owner remains and the receipt is empty or recovered.
        /// </summary>
        private static bool CloseSealed(Channel channel, int timeoutMs)
        {
            FrameCoordinationTrace active;
            lock (ledgerGate)
            {
                if (channel.Identity) { identitySealed = true; }
                else { presentSealed = true; }
                active = channel.Active;
            }
            if (active != null) { active.StopWithin(timeoutMs); }
            lock (ledgerGate)
            {
                if (channel.Active != null) { return false; }
                string receipt;
                if (!Settings.TryLoadStr(channel.Key, out receipt)) { return false; }
                return receipt.Length == 0 || RecoverReceiptLocked(channel, receipt) == 0;
            }
        }
        /// <summary>
        /// Descriptor layout passed as EnableFilterDesc: data address, data size in bytes, and
        /// filter type.
        /// </summary>
        private struct Filter { internal ulong Ptr; internal uint Size; internal uint Type; }
    }
}
