/*
 * Declares the shared vocabulary of the program: result, phase and state enums that name each
 * outcome as a case, small data structs, layout constants grouped per control, and the interfaces
 * through which native calls, stores and ledgers are reached. Most enums pin explicit numbers, and
 * several give two names to one number, which makes those names one value. Many interfaces pair a
 * read with a write that takes an expected value or revision beside the new one. The only
 * behaviour here is Motion, an eased value stepped toward a target.
 */
using System;

namespace PaviseApp
{
    /// <summary>
    /// The numbers are written out, so reordering the members leaves each integer unchanged;
    /// default(AcCategory) is ProtectOnly.
    /// </summary>
    internal enum AcCategory
    {
        ProtectOnly = 0,
        RecordOnly = 1,
        Governed = 2,
    }

    /// <summary>
    /// AlreadyThrottled, not a neutral case, is 0, so a result that was never assigned reads as
    /// AlreadyThrottled.
    /// </summary>
    internal enum AcquireResult
    {
        AlreadyThrottled = 0,
        NewlyThrottled = 1,
        NewlyProtected = 2,
        AlreadyProtected = 3,
        ApplyFailed = 4,
    }

    /// <summary>
    /// Three plain ints with no checks: nothing here keeps Min at or below Max or Step above zero.
    /// </summary>
    internal struct AdlxIntRange
    {
        public int Min;
        public int Max;
        public int Step;
    }

    /// <summary>
    /// Twelve outcomes numbered 0 to 11 with no gaps; Success is 0, so a default-initialised result
    /// reads as Success.
    /// </summary>
    internal enum AppGpuPreferenceResult
    {
        Success = 0,
        AlreadyPresent = 1,
        NeedsConfirmation = 2,
        Unsupported = 3,
        InvalidPath = 4,
        Changed = 5,
        Busy = 6,
        ReadFailed = 7,
        WriteFailed = 8,
        JournalFailed = 9,
        RecoveryPending = 10,
        NotFound = 11,
    }

    /// <summary>
    /// Owned is 0, so a default value reads as Owned rather than as one of the pending states.
    /// </summary>
    internal enum AppGpuPreferenceState
    {
        Owned = 0,
        AlreadyLowPower = 1,
        ExternalChange = 2,
        PendingApply = 3,
        PendingRestore = 4,
        CleanupPending = 5,
    }

    /// <summary>
    /// The result type of IAppGpuPreferenceControl.CompareExchange; four cases rather than a bool
    /// keep NotIssued and Unknown apart from Written and Changed.
    /// </summary>
    internal enum AppGpuPreferenceWriteResult
    {
        Written = 0,
        NotIssued = 1,
        Changed = 2,
        Unknown = 3,
    }

    /// <summary>
    /// The value IAudioEffectsNative.Write takes; Empty is 0 and therefore the default.
    /// </summary>
    internal enum AudioEffectsProperty
    {
        Empty = 0,
        Enabled = 1,
        Disabled = 2,
    }

    internal enum AuditScanState
    {
        Idle = 0,
        Scanning = 1,
    }

    /// <summary>
    /// None is 0, so an unset step reads as None.
    /// </summary>
    internal enum AutoCoreStep
    {
        None = 0,
        Release = 1,
    }

    internal enum AutoHideAction
    {
        None = 0,
        Schedule = 1,
        Cancel = 2,
    }

    /// <summary>
    /// Ready is 0, so a default value reads as Ready, not Pending.
    /// </summary>
    internal enum BackgroundReleaseState
    {
        Ready = 0,
        Pending = 1,
        Gone = 2,
        IdentityMismatch = 3,
        OtherReasonActive = 4,
    }

    /// <summary>
    /// Legacy, not None, is 0, so default(BoostPriorityPhase) is Legacy; None is 1.
    /// </summary>
    internal enum BoostPriorityPhase
    {
        Legacy = 0,
        None = 1,
        Intent = 2,
        Owned = 3,
    }

    /// <summary>
    /// CTA is declared equal to Primary, so both names are the value 1: they compare equal, and
    /// Enum.ToString for 1 may print either name.
    /// </summary>
    internal enum BtnKind { Normal = 0, Primary = 1, Danger = 2, Ghost = 3, Secondary = 4, CTA = Primary }

    /// <summary>
    /// Only selects the clear-core constructor of CriticalThreadRule.
    /// </summary>
    internal struct ClearCoreTag
    {
    }

    /// <summary>
    /// Applied is 0 and the default; Pending comes last at 4.
    /// </summary>
    internal enum ConfigurationPresetItemStatus
    {
        Applied = 0,
        Unchanged = 1,
        Skipped = 2,
        Failed = 3,
        Pending = 4,
    }

    internal enum ConfigurationPresetKind
    {
        Default = 0,
        Extreme = 1,
    }

    /// <summary>
    /// Unknown is 0, so a classification that was never made reads as Unknown.
    /// </summary>
    internal enum CpuCoreClassificationState
    {
        Unknown = 0,
        Uniform = 1,
        Hybrid = 2,
        Conflict = 3,
    }

    /// <summary>
    /// Thirteen members numbered 0 to 12; Unknown is 0 and the default.
    /// </summary>
    internal enum CriticalThreadBoostCoupling
    {
        Unknown = 0,
        BoostOff = 1,
        BoostDisabled = 2,
        CandidateUnsupported = 3,
        CandidateSelected = 4,
        FrameSelected = 5,
        BoostInactive = 6,
        SameThread = 7,
        OtherThread = 8,
        FrameAssociated = 9,
        FrameOther = 10,
        Unified = 11,
        Classic = 12,
    }

    /// <summary>
    /// Numbers rise from None 0 to WorkersSnapshotComplete 3 in declaration order, so comparisons
    /// with &lt; and &gt; follow that order.
    /// </summary>
    internal enum CriticalThreadCoverageState
    {
        None = 0,
        CandidatesOnly = 1,
        WorkersPartial = 2,
        WorkersSnapshotComplete = 3,
    }

    internal enum CriticalThreadLayout
    {
        Compatible = 0,
        CacheLocal = 1,
        IsolatedHotspots = 2,
        ElasticAuxiliary = 3,
        Unified = 4,
    }

    internal enum DlgKind {
      Info = 0, Warn = 1, Danger = 2, Success = 3 }

    /// <summary>
    /// Layout constants, one nested class per control kind; several repeat a number under their own
    /// name, e.g. Button.Height, Dialog.ButtonHeight and Menu.ItemHeight are each 34, and changing
    /// one leaves the others.
    /// </summary>
    internal static class DsMetrics
    {
        internal static class Badge
        {
            public const int Height = 17;
            public const int Pad = 12;
            public const int Cut = 4;
        }

        internal static class Button
        {
            public const int Height = 34;
            public const int MinCut = 6;
            public const int FocusInset = 5;
            public const int EnergyInset = 10;
            public const int GlyphSize = 16;
        }

        internal static class Card
        {
            public const int Radius = 12;
            public const int PadLeft = 42;
            public const int HostRight = 18;
            public const int HostGap = 14;
            public const int HostTop = 10;
            public const int ChevronWidth = 20;
            public const int ChevronArm = 4;
            public const int ChevronTop = 22;
            public const int TitleTop = 11;
            /// <summary>
            /// Two below TitleTop, the other title offset in Card.
            /// </summary>
            public const int TitleTopWithStatus = 9;
            public const int TitleHeight = 22;
            public const int ValuePad = 16;
            public const int StatusLine = 17;
            public const int StatusDot = 6;
            public const int StatusDotTop = 5;
            public const int StatusGap = 7;
            public const int MetaPad = 20;
            public const int MetaBottom = 26;
            public const int MetaHeight = 16;
            public const int DescTop = 2;
            public const int DescBottom = 9;
            public const int RailX = 30;
            public const int RailInset = 11;
            public const int LiveTop = 17;
            public const int LiveBottom = 37;
            public const int LiveMargin = 12;
            public const int CodeX = 7;
            public const int CodeY = 9;
            public const int CodeW = 18;
            public const int CodeH = 15;
            public const int BladeReach = 170;
            public const int BladeTail = 48;
            public const int BladeTopInset = 10;
            public const int BladeDrop = 11;
            public const int TopLineReach = 58;
            public const int BadgeGap = 9;
            public const int BadgeRightMargin = 8;
        }

        internal static class Dialog
        {
            /// <summary>
            /// Dialog.AcceptWidth 108 plus ButtonGap 10 plus CancelWidth 96 makes 214, well inside
            /// this width.
            /// </summary>
            public const int Width = 468;
            public const int PadX = 26;
            public const int TagTop = 17;
            public const int TagHeight = 16;
            public const int TagWidth = 74;
            public const int TagSkew = 9;
            public const int TitleTop = 43;
            public const int BodyTop = 75;
            public const int ButtonHeight = 34;
            public const int ButtonGap = 10;
            public const int BottomPad = 22;
            public const int AcceptWidth = 108;
            public const int CancelWidth = 96;
            public const int ExtraGap = 12;
            public const int FooterPad = 16;
            public const int SeparatorRise = 14;
            public const int BarHeight = 4;
            public const int SweepBand = 150;
            public const int MinBody = 28;
            public const int BodySlack = 10;
            public const int ScreenMargin = 40;
            public const int FeedbackHeight = 58;
        }

        internal static class Link
        {
            public const int FrameTop = 2;
            public const int FrameBottomInset = 4;
            public const int Cut = 8;
            public const int BladeReach = 44;
            public const int BladeShift = 5;
            public const int BladeTail = 21;
            public const int Socket = 26;
            public const int SocketX = 9;
            public const int SocketCut = 5;
            public const int GlyphInset = 6;
            public const int Glyph = 14;
            public const int TextX = 43;
            public const int RightPad = 36;
            public const int CodeY = 7;
            public const int CodeH = 12;
            public const int TitleY = 18;
            public const int TitleH = 22;
            public const int RailBottom = 4;
            public const int RailBase = 30;
            public const int RailReach = 44;
            public const int Node = 4;
            public const int MarkSide = 9;
            public const int ForwardX = 24;
            public const int ExternalX = 26;
            public const int Notch = 3;
            public const int DotSize = 7;
            public const int DotRight = 17;
            public const int DotTop = 9;
            public const int DotRing = 2;
            public const int FocusInset = 4;
        }

        internal static class Menu
        {
            public const int Cut = 8;
            public const int AccentLineStart = 2;
            public const int AccentLineEnd = 26;
            public const int SeparatorInset = 12;
            public const int SelectionBar = 3;
            public const int TextLeft = 12;
            public const int TextRightPad = 18;
            public const int BadgeGap = 8;
            public const int ItemHeight = 34;
            public const int Padding = 6;
            public const int MinWidth = 170;
            public const int ScreenMargin = 20;
            public const int EdgeMargin = 6;
            public const int Gap = 4;
        }

        internal static class Select
        {
            public const int Width = 220;
            public const int Height = 32;
            public const int Cut = 7;
            public const int TextLeft = 12;
            public const int TextRightPad = 46;
            public const int ArrowRight = 19;
            public const int ArrowHalf = 4;
        }

        internal static class Tabs
        {
            public const int TabWidth = 122;
            public const int Gap = 6;
            public const int Cut = 9;
            public const int Top = 2;
            public const int BottomPad = 5;
            public const int TextLeft = 14;
            public const int NumberGap = 7;
            public const int RightPad = 10;
            public const int HotDotX = 6;
            public const int HotDotY = 5;
            public const int HotDot = 5;
            public const int HintGap = 8;
            public const int HintRightPad = 10;
            public const int HintMinWidth = 60;
            public const int FocusInset = 4;
        }

        internal static class Tier
        {
            public const int Gap = 4;
            public const int Cut = 6;
            public const int FocusInset = 3;
        }

        internal static class Toggle
        {
            public const int Width = 46;
            public const int Height = 30;
            public const int TrackHeight = 22;
            public const int TrackPad = 3;
            public const int TrackWithText = 44;
            public const int MinTrack = 20;
            public const int TextGap = 12;
            public const int FocusInset = 2;
        }
    }

    /// <summary>
    /// Code is 0 and the default.
    /// </summary>
    internal enum DsMono
    {
        Code = 0,
        Badge = 1,
        TabNumber = 2,
        Meta = 3,
        Channel = 4,
        Surface = 5,
    }

    /// <summary>
    /// A mutable struct holding two int arrays and a string: copying it copies the array
    /// references, so two copies share the same BusLevels and BusReach arrays, and a default value
    /// has both arrays and Code null.
    /// </summary>
    internal struct DsSurfaceProfile
    {
        public bool Navigation;
        public int MeshAlpha;
        public int FaceAlpha;
        public int EdgeAlpha;
        public int MeshStep;
        public int BandThickness;
        public int SweepDivisor;
        public int BusInset;
        public int BusTop;
        public int BusBottom;
        public int TickStep;
        public int[] BusLevels;
        public int[] BusReach;
        public int CornerCut;
        public int CornerReach;
        public string Code;
        public int CodeRight;
        public int CodeWidth;
        public int CodeMinHeight;
    }

    /// <summary>
    /// Body is 0 and the default.
    /// </summary>
    internal enum DsText
    {
        Body = 0,
        BodyLarge = 1,
        Title = 2,
        Heading = 3,
        Label = 4,
        Description = 5,
        Status = 6,
        Hint = 7,
        Tag = 8,
        Caption = 9,
    }

    /// <summary>
    /// Neutral is 0 and the default.
    /// </summary>
    internal enum DsTone
    {
        Neutral = 0,
        Accent = 1,
        Success = 2,
        Warning = 3,
        Danger = 4,
    }

    /// <summary>
    /// Package is 0 and the default.
    /// </summary>
    internal enum EnergyRail
    {
      Package = 0, Dram = 1, Cores = 2, Uncore = 3 }

    /// <summary>
    /// Eleven outcomes numbered 0 to 10; WaitingForGameWindow is 0, so a default result reads as
    /// waiting rather than as a failure.
    /// </summary>
    internal enum EnglishInputResult
    {
        WaitingForGameWindow = 0,
        AlreadyEnglish = 1,
        Changed = 2,
        Unconfirmed = 3,
        Denied = 4,
        Unavailable = 5,
        NoEnglishLayout = 6,
        TargetChanged = 7,
        Expired = 8,
        Canceled = 9,
        HistoryFull = 10,
    }

    /// <summary>
    /// Fifteen members numbered 0 to 14; None is 0, so a default issue reads as None.
    /// </summary>
    internal enum FrameCaptureIssue
    {
        None = 0,
        InsufficientEvidence = 1,
        Canceled = 2,
        TargetChanged = 3,
        TargetUnavailable = 4,
        ThreadBudget = 5,
        TraceUnavailable = 6,
        TraceStopFailed = 7,
        EventsLost = 8,
        EventBudget = 9,
        EdgeBudget = 10,
        DecodeFailed = 11,
        CpuBudget = 12,
        CaptureFailed = 13,
        SystemEventBudget = 14,
    }

    /// <summary>A game process as the English-input switch tracks it: id plus creation time.</summary>
    internal struct GameInputProcess
    {
        public int Pid;
        /// <summary>
        /// Matched together with Pid; IGameInputProcessLease.Creation has the same long type, so a
        /// lease can be checked against this pair.
        /// </summary>
        public long Creation;
    }

    /// <summary>
    /// Alive is 0, so a default value reads as Alive, not as Unknown.
    /// </summary>
    internal enum GameInputProcessState
    {
        Alive = 0,
        Gone = 1,
        Unknown = 2,
    }

    /// <summary>
    /// NotIssued is 0 and the default.
    /// </summary>
    internal enum GameInputSendResult
    {
        NotIssued = 0,
        Processed = 1,
        Failed = 2,
    }

    /// <summary>The foreground window the input-language request is sent to.</summary>
    internal struct GameInputWindow
    {
        public IntPtr Handle;
        public int ProcessId;
        /// <summary>
        /// Same uint type as the thread id IGameInputLanguageApi.GetKeyboardLayout takes.
        /// </summary>
        public uint ThreadId;
    }

    /// <summary>
    /// The numbers are implicit, Unknown 0 through Vulkan 3, so inserting a member shifts every
    /// member after it.
    /// </summary>
    internal enum GameNvApi
    {
        Unknown,
        OpenGl,
        DirectX,
        Vulkan,
    }

    internal enum GameNvApiEvidenceKind
    {
        None = 0,
        ObservedContext = 1,
        ValidatedLaunchMode = 2,
    }

    /// <summary>
    /// Implicit numbers: PState is 0 and OpenGl is 1.
    /// </summary>
    internal enum GameNvMember
    {
        PState,
        OpenGl,
    }

    /// <summary>
    /// Fourteen members numbered 0 to 13; Off is 0 and the default.
    /// </summary>
    internal enum GameNvPending
    {
        Off = 0,
        Ready = 1,
        Approval = 2,
        Target = 3,
        AcPower = 4,
        ApiEvidence = 5,
        NextLaunch = 6,
        Scope = 7,
        Recovery = 8,
        Integration = 9,
        AlreadyMatches = 10,
        ProfileRule = 11,
        UserPreference = 12,
        Observation = 13,
    }

    /// <summary>
    /// The result type of IGameNvRuntimeAdmission.Recheck; Unknown is 0 and the default.
    /// </summary>
    internal enum GameNvTargetPhase
    {
        Unknown = 0,
        Closed = 1,
        Running = 2,
    }

    /// <summary>
    /// Unavailable is 0; the rest come in User and Predefined pairs for Profile, Global, Base and
    /// Default, each User member odd: ProfileUser 1, GlobalUser 3, BaseUser 5, DefaultUser 7.
    /// </summary>
    internal enum GameNvValueSource
    {
        Unavailable = 0,
        ProfileUser = 1,
        ProfilePredefined = 2,
        GlobalUser = 3,
        GlobalPredefined = 4,
        BaseUser = 5,
        BasePredefined = 6,
        DefaultUser = 7,
        DefaultPredefined = 8,
    }

    /// <summary>
    /// Observing 0 through Gone 6, numbered in declaration order.
    /// </summary>
    internal enum GameThreadControlPhase
    {
        Observing = 0,
        Intent = 1,
        Written = 2,
        Verified = 3,
        Restoring = 4,
        Restored = 5,
        Gone = 6,
    }

    /// <summary>
    /// int is already the default underlying type of an enum, so the ": int" changes nothing;
    /// fourteen members numbered 0 to 13.
    /// </summary>
    internal enum GpuIrqOutcome : int
    {
        Failed = 0,
        Cancelled = 1,
        AwaitingReboot = 2,
        NoEvidence = 3,
        NoRegion = 4,
        NoTarget = 5,
        Clear = 6,
        Scheduled = 7,
        Verified = 8,
        RolledBack = 9,
        Skipped = 10,
        Restored = 11,
        NeedsPlacement = 12,
        NeedsVerification = 13,
    }

    /// <summary>
    /// Implicit numbers, None 0 to Skipped 6; Clear, NoRegion, RolledBack and Skipped share names
    /// with GpuIrqOutcome but not numbers (Clear is 3 here and 6 there), so converting between the
    /// two by number does not match names.
    /// </summary>
    internal enum GpuIrqPhase
    {
      None, Pending, Applied, Clear, NoRegion, RolledBack, Skipped }

    /// <summary>
    /// Unknown is 0 and the default.
    /// </summary>
    internal enum GpuVendor
    {
        Unknown = 0,
        Nvidia = 1,
        Amd = 2,
        Intel = 3,
    }

    /// <summary>
    /// Unavailable is 0 and the default.
    /// </summary>
    internal enum HardThreadCandidateAudit
    {
        Unavailable = 0,
        Verified = 1,
        Changed = 2,
        Gone = 3,
    }

    /// <summary>
    /// Values 0 to 5 rank the parts; the parts at or after Expected are Configuration, Executable,
    /// Registration and Directory.
    /// </summary>
    internal enum HardThreadCleanupPart
    {
        Ledger = 0,
        SessionLock = 1,
        Configuration = 2,
        Executable = 3,
        Registration = 4,
        Directory = 5,
        /// <summary>The first part the guardian child may still hold open; earlier parts are never deferred.</summary>
        Expected = Configuration,
    }

    /// <summary>
    /// CandidatesOnly is 3, after Complete 2, so ranking coverage by number places it above
    /// Complete; CriticalThreadCoverageState gives its CandidatesOnly the number 1.
    /// </summary>
    internal enum HardThreadCoverage
    {
        Unknown = 0,
        Partial = 1,
        Complete = 2,
        CandidatesOnly = 3,
    }

    /// <summary>
    /// None is 0 and the default.
    /// </summary>
    internal enum HardThreadFailureKind
    {
        None = 0,
        ObservationUnavailable = 1,
        AuthorityUnavailable = 2,
        InvalidRequest = 3,
        WriteOrDurabilityFault = 4,
        RecoveryPending = 5,
    }

    /// <summary>
    /// None is 0 and the default.
    /// </summary>
    internal enum HardThreadGoneReason
    {
        None = 0,
        OriginalExited = 1,
        ProcessIdReused = 2,
        RepeatedMissingProcess = 3,
    }

    /// <summary>
    /// ApplyIntent is 0, so a default phase reads as ApplyIntent; NotApplied comes last at 8.
    /// </summary>
    internal enum HardThreadPhase
    {
        ApplyIntent = 0,
        PreviousRecorded = 1,
        Applied = 2,
        RestoreIntent = 3,
        RestorePreviousRecorded = 4,
        Restored = 5,
        Gone = 6,
        Conflict = 7,
        NotApplied = 8,
    }

    /// <summary>
    /// Known is 0, so a default read reads as Known.
    /// </summary>
    internal enum HardThreadRead
    {
        Known = 0,
        Gone = 1,
        Unknown = 2,
    }

    /// <summary>
    /// Eleven members numbered 0 to 10; Ready is 0 and the default.
    /// </summary>
    internal enum HardThreadStatus
    {
        Ready = 0,
        Applied = 1,
        CoveragePending = 2,
        Stopped = 3,
        RecoveryPending = 4,
        Conflict = 5,
        Unsupported = 6,
        AppliedCandidates = 7,
        NotApplied = 8,
        Failed = 9,
        Restored = 10,
    }

    /// <summary>
    /// default(HardThreadWorkerMode) is CandidatesOnly; since three names share 0, Enum.ToString of
    /// that value may print any of them.
    /// </summary>
    internal enum HardThreadWorkerMode
    {
        CandidatesOnly = 0,
        AvoidWorkers = 1,
        /// <summary>Aliases of CandidatesOnly: only candidates are touched.</summary>
        KeepWorkers = CandidatesOnly,
        None = CandidatesOnly,
    }

    /// <summary>
    /// None is 0 and eighteen reasons take 1 to 18.
    /// </summary>
    internal enum HardwareSchedulingProbeReason
    {
        None = 0,
        InvalidRendererLuid = 1,
        NativeForbiddenInTestBuild = 2,
        ArchitectureUnavailable = 3,
        OsVersionUnavailable = 4,
        OsVersionOutsideContract = 5,
        EntryPointsUnavailable = 6,
        OpenFailed = 7,
        InvalidAdapterHandle = 8,
        RendererLuidChanged = 9,
        QueryFailed = 10,
        QueryIdentityChanged = 11,
        FeatureUnknown = 12,
        UnsupportedFeatureVersion = 13,
        UnsupportedResultBits = 14,
        InconsistentFeatureResult = 15,
        CloseFailed = 16,
        BridgeDisposeFailed = 17,
        NativeFailure = 18,
    }

    /// <summary>
    /// ProbeUnavailable is 0, so a default state reads as unavailable rather than as Disabled.
    /// </summary>
    internal enum HardwareSchedulingState
    {
        ProbeUnavailable = 0,
        Enabled = 1,
        Disabled = 2,
    }

    /// <summary>
    /// C# lays structs out sequentially by default, so the field order of each Hws struct is its
    /// memory order.
    /// </summary>
    internal struct HwsCloseAdapter
    {
        /// <summary>
        /// The same uint adapter value HwsOpenAdapter and HwsFeatureQuery carry.
        /// </summary>
        internal uint Adapter;
    }

    internal struct HwsFeatureQuery
    {
        internal uint Adapter;
        internal uint FeatureId;
        /// <summary>
        /// Nested by value, so Version and Bits sit inline after FeatureId, not behind a reference.
        /// </summary>
        internal HwsFeatureResult Result;
    }

    internal struct HwsFeatureResult
    {
        internal ushort Version;
        internal ushort Bits;
    }

    /// <summary>
    /// Same field order and types as the Windows LUID: a 64-bit id splits into low and high 32
    /// bits, e.g. 0x0000000100000002 has HighPart 1 and LowPart 2.
    /// </summary>
    internal struct HwsLuid
    {
        internal uint LowPart;
        internal int HighPart;
    }

    internal struct HwsOpenAdapter
    {
        /// <summary>
        /// Pairs a LUID with the uint adapter value the other Hws structs carry.
        /// </summary>
        internal HwsLuid AdapterLuid;
        internal uint Adapter;
    }

    /// <summary>
    /// Keyed by executable path; CompareExchange takes an expected value beside the replacement and
    /// answers with an AppGpuPreferenceWriteResult rather than a bool.
    /// </summary>
    internal interface IAppGpuPreferenceControl
    {
        bool Supported { get; }
        bool IsExecutablePresent(string path);
        bool TryRead(string path, out string value);
        AppGpuPreferenceWriteResult CompareExchange(
            string path, string expected, string replacement);
    }

    /// <summary>
    /// One string value in and out, with a bool for success.
    /// </summary>
    internal interface IAppGpuPreferenceLedger
    {
        bool TryRead(out string value);
        bool TryWrite(string value);
    }

    /// <summary>
    /// Each call reports success as a bool with error text through out; Read and Write are keyed by
    /// a string id.
    /// </summary>
    internal interface IAudioEffectsNative
    {
        bool DefaultEndpoint(out AudioEffectsEndpoint endpoint, out string error);
        bool Read(string id, out AudioEffectsEndpoint endpoint, out string error);
        bool Write(string id, AudioEffectsProperty property, out string error);
    }

    /// <summary>
    /// Busy can be set; CanInteract is read-only.
    /// </summary>
    internal interface IBusyInteractive
    {
      bool Busy { get; set; }
      bool CanInteract { get; }
    }

    /// <summary>
    /// Delete and Set are keyed by an entry id plus a uint type; Set writes a ulong value.
    /// </summary>
    internal interface IClockRepairNative
    {
        bool Read(out ClockRepairSnapshot value, out string error);
        bool Delete(string entryId, uint type, out string error);
        bool Set(string entryId, uint type, ulong value, out string error);
    }

    /// <summary>
    /// Write receives a cancelled callback and returns detail text through out; SaveIdentity and
    /// LoadIdentity keep one identity string.
    /// </summary>
    internal interface IConfigurationPresetBackend
    {
        string Read(ConfigurationPresetEntry entry);
        ConfigurationPresetAvailability Inspect(ConfigurationPresetEntry entry);
        bool Write(
            ConfigurationPresetEntry entry,
            string value,
            Func<bool> cancelled,
            out string detail);
        bool SaveIdentity(string identity);
        string LoadIdentity();
    }

    internal interface IConfigurationPresetSnapshot
    {
        string ExtraSnapshot();
    }

    internal interface IConfigurationPresetWriteState
    {
        bool PendingVerification { get; }
    }

    /// <summary>
    /// Open(pid, creation) returns a handle that Exited, ReadAllowed, SetAllowed and Close take;
    /// Gone checks the same pid-and-creation pair without a handle, and every mask is a 64-bit
    /// ulong.
    /// </summary>
    internal interface ICoreIsolationPlatform
    {
        string BootIdentity();
        IsolationCpuState ReadSystem(IntPtr process);
        bool SetSystemAllowed(ulong mask);
        IntPtr Open(int pid, long creation);
        bool Exited(IntPtr handle);
        bool Gone(int pid, long creation);
        bool ReadAllowed(IntPtr handle, out ulong mask);
        bool SetAllowed(IntPtr handle, ulong mask);
        void Close(IntPtr handle);
    }

    /// <summary>
    /// ILaboratoryManualStore extends this interface without adding members.
    /// </summary>
    internal interface ICoreIsolationStore
    {
        bool Read(out string value);
        bool Write(string value);
    }

    /// <summary>
    /// Enumerate returns the candidates with error text through out; Observe takes one candidate as
    /// expected, and Detach and Attach act on a candidate.
    /// </summary>
    internal interface IFileFilterNative
    {
        FileFilterCandidate[] Enumerate(out string error);
        bool Observe(
            FileFilterCandidate expected,
            out FileFilterObservation observation,
            out string error);
        bool Detach(FileFilterCandidate target, out string error);
        bool Attach(FileFilterCandidate target, out string error);
    }

    /// <summary>
    /// The same Read and Set shapes as IFrameThreads under other names, plus an UnderPressure check
    /// keyed by pid and birth.
    /// </summary>
    internal interface IFrameThreadMemory
    {
        bool UnderPressure(int pid, long birth);
        int ReadMemory(FrameThreadReceipt identity, out int priority);
        bool SetMemory(FrameThreadReceipt identity, int expected, int desired);
    }

    internal interface IFrameThreads
    {
        int Read(FrameThreadReceipt identity, out int priority);
        /// <summary>
        /// Takes the expected priority beside the desired one.
        /// </summary>
        bool Set(FrameThreadReceipt identity, int expected, int desired);
    }

    internal interface IGameInputLanguage
    {
        /// <summary>
        /// Takes two callbacks, claim and mayContinue, alongside the process.
        /// </summary>
        EnglishInputOutcome TryOnce(
            GameInputProcess process,
            Func<bool> claim,
            Func<bool> mayContinue);
        GameInputProcessState Probe(GameInputProcess process);
    }

    /// <summary>
    /// OpenProcess returns a disposable lease and reports knownGone through out; SendRequest takes
    /// its timeout as a uint in milliseconds.
    /// </summary>
    internal interface IGameInputLanguageApi
    {
        int CurrentProcessId { get; }
        bool TryGetForeground(out GameInputWindow window);
        IGameInputProcessLease OpenProcess(int pid, out bool knownGone);
        IntPtr[] GetKeyboardLayouts();
        IntPtr GetKeyboardLayout(uint threadId);
        bool IsIme(IntPtr layout);
        GameInputSendResult SendRequest(
            GameInputWindow window,
            IntPtr layout,
            uint timeoutMs,
            Func<bool> mayContinue,
            out int error);
    }

    /// <summary>
    /// Disposable, so a lease from OpenProcess fits a using block.
    /// </summary>
    internal interface IGameInputProcessLease : IDisposable
    {
        long Creation { get; }
        bool IsAlive { get; }
    }

    internal interface IGameNvApiEvidenceProvider
    {
        /// <summary>
        /// Keyed by a normalized executable together with that executable's current hash.
        /// </summary>
        GameNvApiEvidence Observe(string normalizedExecutable, string currentExecutableHash);
    }

    /// <summary>
    /// Disposable; Reload sits beside the lookups by application and by profile name.
    /// </summary>
    internal interface IGameNvProfileReader : IDisposable
    {
        GameNvProfile FindApplication(string fullPathOrName);
        GameNvProfile FindProfile(string name);
        GameNvSetting Read(string profileName, uint id);
        GameNvSetting Reference(uint id);
        void Reload();
    }

    internal interface IGameNvProfileRecoveryContext
    {
        void BeginRecovery(GameNvRecoveryIdentity identity);
    }

    /// <summary>
    /// Every change is staged by name and persists only after Save. A null override value deletes
    /// the user override.
    /// </summary>
    internal interface IGameNvProfileWriter : IGameNvProfileReader
    {
        void CreateProfile(string name);
        void Bind(string name, string exactPath);
        void SetUserOverride(string name, uint id, uint? value);
        void Unbind(string name, string exactPath);
        void DeleteEmptyProfile(string name);
        void Save();
    }

    internal interface IGameNvRuntimeAdmission
    {
        /// <summary>
        /// Answers with a GameNvTargetPhase for the prelaunch plan.
        /// </summary>
        GameNvTargetPhase Recheck(GameNvPrelaunchPlan plan);
        void RequireRecovery(GameNvRecoveryIdentity receipt);
    }

    /// <summary>
    /// EnterUse serialises one control operation; RequireForward and RequireRecovery throw when
    /// that kind of write is no longer authorised.
    /// </summary>
    internal interface IGameThreadControlAuthority
    {
        IDisposable EnterUse();
        void RequireForward();
        void RequireRecovery();
    }

    /// <summary>
    /// SetIdeal reports the value it replaced through previous.
    /// </summary>
    internal interface IGameThreadControlNative : IDisposable
    {
        bool TargetExited { get; }
        GameThreadControlObserved Read(HardThreadIdentity identity);
        GameThreadControlProcess ReadProcess();
        bool SetPriority(HardThreadIdentity identity, int value);
        bool SetIdeal(HardThreadIdentity identity, GameThreadControlProcessor value, out GameThreadControlProcessor previous);
    }

    internal interface IGameThreadControlStore : IDisposable
    {
        GameThreadControlJournal Load();
        /// <summary>
        /// Takes the revision the caller expects the stored journal to have alongside the new
        /// journal.
        /// </summary>
        void Save(long expectedRevision, GameThreadControlJournal journal);
    }

    internal interface IGameThreadPriorityReader
    {
        GameThreadControlObserved ReadPriority(HardThreadIdentity identity);
    }

    internal interface IGameThreadTimeCriticalAuthority
    {
        bool IsPlacementVerified(HardThreadIdentity thread);
    }

    /// <summary>
    /// Restore writes back the original value of one graphics preference. ReadValue returns null
    /// when the value is absent and WriteValue(null) deletes it. LoadReceipt never returns null.
    /// </summary>
    internal interface IGraphicsPreferenceStore
    {
        string ReadValue();
        bool WriteValue(string value);
        string LoadReceipt();
        bool SaveReceipt(string value);
    }

    internal interface IHardThreadCandidateReads
    {
        HardThreadMachine ReadProcessScope();
    }

    /// <summary>
    /// The guardian-side files of one session, removed in HardThreadCleanupPart order.
    /// </summary>
    internal interface IHardThreadCleanupFiles
    {
        bool OriginalSourceReady { get; }
        bool ClosureCertain { get; }
        bool DeleteExact(HardThreadCleanupPart part);
        bool HeldElsewhere(HardThreadCleanupPart part);
    }

    /// <summary>
    /// EnterUse must be a re-entrant exclusive lock: forward operations nest it.
    /// </summary>
    internal interface IHardThreadGate
    {
        HardThreadTarget Target { get; }
        bool AllowWorkers { get; }
        IDisposable EnterUse();
        void RequireActive();
        void RequireRecovery();
    }

    /// <summary>
    /// NoteSettled takes the HardThreadSettledSource that IHardThreadSettledStore.CaptureSettled
    /// returns; OnLost registers a callback.
    /// </summary>
    internal interface IHardThreadGuardian : IDisposable
    {
        HardThreadGuardianActor Actor { get; }
        bool ResourcesClosed { get; }
        void OnLost(Action onLost);
        void RequireForward();
        void NoteSettled(HardThreadSettledSource settled);
    }

    internal interface IHardThreadNative : IDisposable
    {
        HardThreadMachine ReadMachine();
        HardThreadObserved ReadThread(HardThreadIdentity thread);
        /// <summary>
        /// Writes a ushort group and a 64-bit mask together and reports the group and mask it
        /// replaced through out.
        /// </summary>
        bool Set(HardThreadIdentity thread, ushort group, ulong mask, out ushort previousGroup, out ulong previousMask);
    }

    /// <summary>
    /// Inherits ReadPlacement and Dispose; BeginPlacementBatch returns one, so a batch fits a using
    /// block with Complete called inside.
    /// </summary>
    internal interface IHardThreadPlacementBatch : IHardThreadPlacementReads, IDisposable
    {
        void Complete();
    }

    internal interface IHardThreadPlacementBatchReads
    {
        IHardThreadPlacementBatch BeginPlacementBatch();
    }

    internal interface IHardThreadPlacementReads
    {
        HardThreadObserved ReadPlacement(HardThreadIdentity thread);
    }

    internal interface IHardThreadSettledStore
    {
        HardThreadSettledSource CaptureSettled(HardThreadTarget target, long revision);
    }

    internal interface IHardThreadStore : IDisposable
    {
        HardThreadJournal Load(HardThreadTarget target);
        /// <summary>
        /// Same expected-revision shape as IGameThreadControlStore.Save; Load is keyed by target.
        /// </summary>
        void Save(long expectedRevision, HardThreadJournal journal);
    }

    internal interface IHardThreadTransientReads
    {
        /// <summary>
        /// Takes the identities to keep.
        /// </summary>
        bool ReleaseUnowned(string[] retainedIdentities);
    }

    /// <summary>
    /// Open, Start and ReadPeriod each return a LaboratoryAudioPeriod; Start takes the period
    /// length in frames, and RenderReady is a WaitHandle to wait on.
    /// </summary>
    internal interface ILaboratoryAudioDriver : IDisposable
    {
        System.Threading.WaitHandle RenderReady { get; }
        long Revision { get; }
        LaboratoryAudioEndpoint DefaultEndpoint();
        LaboratoryAudioPeriod Open(string endpointId);
        LaboratoryAudioPeriod Start(uint periodFrames);
        LaboratoryAudioPeriod ReadPeriod();
        void RenderSilence();
        void Close();
    }

    /// <summary>
    /// PlanStatus: 1 the plan exists, 0 it is gone, anything else unknown. DeviceIdentity is a
    /// GUID text naming this machine.
    /// </summary>
    internal interface ILaboratoryCurrentPowerPlatform : ILaboratoryPowerPlatform
    {
        /// <summary>
        /// Adds these members on top of all of ILaboratoryPowerPlatform.
        /// </summary>
        string DeviceIdentity { get; }
        Guid ActivePlan();
        int PlanStatus(Guid plan);
    }

    /// <summary>The receipt store of a manual laboratory action: the same store as core isolation's.</summary>
    internal interface ILaboratoryManualStore : ICoreIsolationStore
    {
    }

    /// <summary>
    /// Now is in UTC ticks. OwnerStatus: 1 the plan is the owned managed plan, 0 it is gone,
    /// anything else unknown. Flush re-applies the plan so written values take effect.
    /// </summary>
    internal interface ILaboratoryPowerPlatform
    {
        /// <summary>
        /// A tick is 100 ns, so one second is 10,000,000 ticks.
        /// </summary>
        long Now { get; }
        bool OnAc { get; }
        bool HasBattery { get; }
        Guid ActiveManagedPlan();
        bool EppSupported(Guid plan);
        int OwnerStatus(Guid plan);
        /// <summary>
        /// Nullable, so Read can answer with null instead of a number.
        /// </summary>
        uint? Read(Guid plan, Guid setting);
        bool Write(Guid plan, Guid setting, uint value);
        bool Flush(Guid plan);
        bool Load(out string journal);
        bool Save(string journal);
        void ResetSampling();
        LaboratoryPowerSample Sample(int pid, long creation);
    }

    /// <summary>
    /// TryWrite and TryDelete take a MaintenanceValue as expected, of the kind TryRead yields.
    /// </summary>
    internal interface IMaintenanceControl
    {
        bool TryRead(out MaintenanceValue value);
        bool TryWrite(int value, MaintenanceValue expected);
        bool TryDelete(MaintenanceValue expected);
        MaintenanceRuntimeSnapshot QueryRuntime();
    }

    internal interface IManagedPowerPlans
    {
        bool Exists(Guid scheme);
        bool IsOwned(Guid scheme);
        /// <summary>
        /// The ac flag picks between a power setting's AC and DC values.
        /// </summary>
        uint? Read(Guid scheme, Guid sub, Guid setting, bool ac);
        bool Write(Guid scheme, Guid sub, Guid setting, bool ac, uint value);
        /// <summary>The plan's name, or null.</summary>
        string Name(Guid scheme);
        /// <summary>A named copy of the source plan, Guid.Empty when it failed.</summary>
        Guid Create(Guid source, string name);
        bool Delete(Guid scheme);
    }

    /// <summary>Execute returns an NTSTATUS; 0xC0000120 asks for the game-protected fallback.</summary>
    internal interface IManualMemoryNative
    {
        /// <summary>
        /// 0xC0000120 has its high bit set, so as an int it is negative and must be compared as
        /// unchecked((int)0xC0000120).
        /// </summary>
        int Execute(ManualMemoryStep step);
        bool TryQuery(out ManualMemorySnapshot snapshot);
    }

    /// <summary>
    /// NVIDIA driver-settings (DRS) DWORD access for one application profile keyed by the file
    /// name. TryGetDword returns 1 when found, 0 when the setting is absent and a negative status
    /// on error.
    /// </summary>
    internal interface INvDrsDriver
    {
        /// <summary>
        /// Every call after TryOpenSession takes the session handle it yields; profiles come from
        /// FindOrCreateAppProfile within that session.
        /// </summary>
        bool Available { get; }
        bool TryOpenSession(out IntPtr session);
        void CloseSession(IntPtr session);
        bool SaveSession(IntPtr session);
        bool FindOrCreateAppProfile(IntPtr session, string exe, out IntPtr profile);
        int TryGetDword(IntPtr session, IntPtr profile, uint id, out uint value);
        bool SetDword(IntPtr session, IntPtr profile, uint id, uint value, out int status);
        bool DeleteSetting(IntPtr session, IntPtr profile, uint id);
    }

    /// <summary>TryRead yields "" for an empty ledger and never null on success.</summary>
    internal interface IOptionalServiceLedger
    {
        bool TryRead(out string raw);
        bool TryWrite(string raw);
    }

    internal interface IPrivacyBackend
    {
        PrivacyPlan Inspect(string action, string selectedTarget);
        /// <summary>A null result is treated as unreadable.</summary>
        string Read(string action, string target);
        bool Write(string action, string target, string value);
    }

    internal interface IPrivacyRecoveryBackend
    {
        bool Satisfied(string action, string target, string current, string wanted);
        /// <summary>
        /// Takes a PerformanceActionStore.Receipt rather than an action and target.
        /// </summary>
        bool Restore(PerformanceActionStore.Receipt receipt);
    }

    /// <summary>
    /// Implicit numbers: Unknown 0, AwaitingReboot 1, Rebooted 2.
    /// </summary>
    internal enum IrqRebootState
    {
        Unknown,
        AwaitingReboot,
        Rebooted,
    }

    internal interface IYieldChild : IDisposable
    {
        bool Owned { get; }
        int Read(out uint[] ids);
        /// <summary>
        /// Takes the expected ids beside the desired ones, as Read yields them.
        /// </summary>
        bool Write(uint[] expected, uint[] desired);
    }

    /// <summary>
    /// Periods are in frames at SampleRate; FormatIdentity names the mix format.
    /// </summary>
    internal struct LaboratoryAudioPeriod
    {
        internal int SampleRate;
        internal string FormatIdentity;
        /// <summary>
        /// Five period lengths in frames; at a SampleRate of 48000, a Current of 480 frames lasts
        /// 10 ms.
        /// </summary>
        internal uint Default, Fundamental, Minimum, Maximum, Current;
    }

    /// <summary>
    /// Pending must stay 0: Evaluate reports default(LaboratoryEppDeviceKind) as "checking".
    /// </summary>
    internal enum LaboratoryEppDeviceKind
    {
        Pending = 0,
        /// <summary>
        /// Unknown is 1, a separate value from Pending.
        /// </summary>
        Unknown = 1,
        Desktop = 2,
        Laptop = 3,
    }

    /// <summary>
    /// Level of one parsed log line: INFO/信息, PASS/成功, WARN/警告, FAIL/失败.
    /// </summary>
    internal enum LogEventSeverity
    {
        Info = 0,
        Success = 1,
        Warning = 2,
        Error = 3,
    }

    /// <summary>
    /// Implicit numbers; Unknown is 0 and the default.
    /// </summary>
    internal enum MaintenanceRuntimeState
    {
        Unknown,
        Unsupported,
        Idle,
        Running,
    }

    internal enum ManualMemoryStep
    {
        /// <summary>
        /// Implicit numbers, CombinePages 0 through PaviseMemory 6, each passed to
        /// IManualMemoryNative.Execute.
        /// </summary>
        CombinePages,
        WorkingSets,
        FileCache,
        RegistryCache,
        ModifiedPages,
        StandbyLists,
        PaviseMemory,
    }

    internal enum ManualMemoryStepState
    {
        /// <summary>
        /// Succeeded is 0, so a default state reads as success.
        /// </summary>
        Succeeded,
        Unsupported,
        PermissionDenied,
        Failed,
    }

    /// <summary>
    /// One eased value. Step moves Value a Speed fraction of the remaining distance toward Target
    /// and reports true while it moved; To snaps at once while UiClock.Frozen.
    /// </summary>
    internal struct Motion
    {
        /// <summary>
        /// Values at or below 0 and above 1 act as 1, a jump in one Step.
        /// </summary>
        public float Speed;
        /// <summary>
        /// A default Motion has value and target both 0, so Step returns false until To or Set
        /// changes them.
        /// </summary>
        private float value;
        private float target;

        public float Value { get { return value; } }
        public float Target { get { return target; } }

        public void To(float next)
        {
            target = next;
            // Only value is snapped; target is set either way, so the next Step finds them equal
            // and returns false.
            if (UiClock.Frozen) value = next;
        }

        /// <summary>
        /// Moves both at once with no easing, frozen clock or not.
        /// </summary>
        public void Set(float next) { value = target = next; }

        /// <summary>
        /// Step changes the struct in place, so it must be called on a stored field or variable;
        /// called on a copy, such as one returned by a property, it moves only the copy.
        /// </summary>
        public bool Step()
        {
            if (value == target) return false;
            float speed = Speed <= 0f || Speed > 1f ? 1f : Speed;
            // With Speed 0.25 from 0 toward 1, value goes 0.25, 0.4375, 0.578…, the gap shrinking
            // to three quarters each call.
            value += (target - value) * speed;
            // Ends the geometric tail: in that example the gap is 0.75^20 ≈ 0.0032 after the 20th
            // call, so that call snaps.
            if (Math.Abs(target - value) < 0.004f) value = target;
            // The snapping call also returns true, so a loop stepping until false makes one more
            // call after arrival.
            return true;
        }
    }

    internal enum PerformanceLifetime
    {
        /// <summary>
        /// Persistent is 0 and the default.
        /// </summary>
        Persistent = 0,
        Preparation = 1,
        Entry = 2,
        Session = 3,
        Protection = 4,
    }

    /// <summary>
    /// Values are the saved scene numbers: 0 and 1 are current (PresetValue.IsValid); Handheld and
    /// Extreme keep their legacy raw numbers so they stay retired.
    /// </summary>
    internal enum PerformancePreset
    {
        Standard = 0,
        Competitive = 1,
        /// <summary>
        /// Numbers 2, 3 and 5 have no member; casting one yields an unnamed value that
        /// Enum.IsDefined rejects.
        /// </summary>
        Handheld = 4,
        Extreme = 6,
    }

    internal enum PerformanceRestartScope
    {
        /// <summary>
        /// None is 0 and the default.
        /// </summary>
        None = 0,
        ProcessRestart = 1,
        SystemRestart = 2,
    }

    /// <summary>The default value is the restart-required group.</summary>
    internal enum PerformanceSectionKind
    {
        RestartRequired = 0,
        General = 1,
    }

    internal enum PolicyValueKind
    {
        /// <summary>
        /// Implicit numbers: Toggle 0, Choice 1.
        /// </summary>
        Toggle,
        Choice,
    }

    /// <summary>
    /// None must stay 0: a rule that is not a comparison leaves the arm at its default.
    /// </summary>
    internal enum SchedulingComparisonArm
    {
        None = 0,
        Original = 1,
        PlusOne = 2,
        PlusTwo = 3,
    }

    /// <summary>
    /// Orchestration must stay 0: an automatic rule leaves Strategy at its default and encodes it
    /// as "auto".
    /// </summary>
    internal enum SchedulingStrategy
    {
        Orchestration = 0,
        RenderBoost = 1,
        RenderCore = 2,
        DependencyBoost = 3,
        RenderCoreTimeCritical = 4,
        GamePriority = 5,
        RetiredGentle = 6,
    }

    /// <summary>Unknown is the default: a product whose state was not confirmed.</summary>
    internal enum SecurityProductState
    {
        Unknown,
        Active,
        Inactive,
    }

    /// <summary>
    /// Foreground state of a running game session, kept by SessionForegroundTracker.
    /// </summary>
    internal enum SessionForegroundState
    {
        Unknown = 0,
        Game = 1,
        SwitchedOut = 2,
    }

    /// <summary>
    /// Kind of the per-user visual-effects owner. Manual is the current name of the quiesced
    /// manual owner: both spellings are one value, so records and stamps of either agree.
    /// </summary>
    internal enum SpiOwnerKind
    {
        Quiesced = 0,
        /// <summary>
        /// LegacyManual is 1, a separate value from Manual.
        /// </summary>
        LegacyManual = 1,
        Manual = Quiesced,
    }

    /// <summary>
    /// What a held owner capability may do. Apply is the initial forward operation of a held
    /// owner, so it is the same value as Initial.
    /// </summary>
    internal enum SpiOwnerOperation
    {
        Initial = 0,
        Apply = Initial,
        /// <summary>
        /// Restore and Metadata take 1 and 2, so 0 is the only value here with two names.
        /// </summary>
        Restore = 1,
        Metadata = 2,
    }

    /// <summary>
    /// Phase of the owner record, written as text.
    /// </summary>
    internal enum SpiOwnerPhase
    {
        /// <summary>
        /// No aliases, so ToString gives each phase a single text: Held, RestoreOnly or Closed.
        /// </summary>
        Held = 0,
        RestoreOnly = 1,
        Closed = 2,
    }

    /// <summary>
    /// Why a process is governed in the current sweep; one process may carry several reasons.
    /// </summary>
    [Flags]
    internal enum SuppressReason
    {
        /// <summary>
        /// Under [Flags] 0 means no reason; HasFlag(None) is true for every value, so test a reason
        /// with (value &amp; Background) != 0.
        /// </summary>
        None = 0,
        /// <summary>
        /// The only bit defined; a new reason needs its own power of two (2, 4, …) so reasons
        /// combine with |.
        /// </summary>
        Background = 1,
    }

    /// <summary>
    /// The names are written to logs through ToString.
    /// </summary>
    internal enum UnifiedWorkloadKind
    {
        /// <summary>
        /// Observe is 0 and the default.
        /// </summary>
        Observe = 0,
        PresenterContributor = 1,
        ParallelWorker = 2,
        SerialHot = 3,
        DependentHot = 4,
    }

    /// <summary>
    /// The whitelist file stores the member name, so members must not be renamed.
    /// </summary>
    internal enum WhitelistRuleKind
    {
        /// <summary>
        /// Implicit numbers, Name 0 through Preset 4; reordering changes the numbers but not the
        /// stored name text.
        /// </summary>
        Name,
        Path,
        Family,
        Service,
        Preset,
    }
}
