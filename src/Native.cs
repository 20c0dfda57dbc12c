using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PaviseApp
{
    /// <summary>
    /// The program's P/Invoke declarations and the small helpers over them. The helpers turn a
    /// missing Windows library (DllNotFoundException or EntryPointNotFoundException, as on Mono
    /// under Linux) into the failure value their callers test: false, -1, null or Unknown.
    /// </summary>
    internal static class Native
    {
        internal const uint WAIT_OBJECT_0 = 0, WAIT_TIMEOUT = 0x102, INFINITE = 0xFFFFFFFF;
        internal const uint WaitObject0 = WAIT_OBJECT_0, WaitTimeout = WAIT_TIMEOUT;
        internal const uint Synchronize = 0x00100000, QueryLimitedInformation = 0x1000, SetInformation = 0x0200;
        internal const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000, THREAD_QUERY_LIMITED_INFORMATION = 0x0800;
        internal const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
        /// <summary>QueryProcessIdentityState: 0 the same live process, &gt;0 gone or replaced, &lt;0 unknown.</summary>
        internal const int IdentityMatch = 0, IdentityGone = 1, IdentityUnknown = -1;
        internal const int ErrorSuccess = 0, ErrorInvalidHandle = 6, ErrorNotSupported = 50, ErrorInvalidParameter = 87,
            ErrorBusy = 170, ErrorAlreadyExists = 183, ErrorCancelled = 1223, ErrorWmiInstanceNotFound = 4201;
        /// <summary>EVENT_TRACE_CONTROL_STOP, ENABLE_TRACE_PARAMETERS_VERSION_2, EVENT_FILTER_TYPE_PID.</summary>
        internal const uint ControlStop = 1, EnableTraceParametersVersion2 = 2, PidFilterType = 0x80000004;
        const uint StillActive = 259;
        /// <summary>PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION.</summary>
        const int IgnoreTimerResolution = 4;

        static bool Unsupported(Exception e) { return e is DllNotFoundException || e is EntryPointNotFoundException; }

        // kernel32: handles, processes and threads.
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern IntPtr OpenThread(uint access, bool inherit, int tid);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern IntPtr OpenThread(int access, bool inherit, int tid);
        [DllImport("kernel32.dll")] internal static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] internal static extern int GetCurrentThreadId();
        [DllImport("kernel32.dll")] internal static extern ulong GetTickCount64();
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern uint GetPriorityClass(IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern int GetThreadPriority(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool SetThreadPriority(IntPtr thread, int priority);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool SetProcessAffinityMask(IntPtr process, UIntPtr mask);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetThreadTimes(IntPtr thread, out long creation, out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool QueryProcessCycleTime(IntPtr process, out ulong cycles);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetExitCodeProcess(IntPtr process, out uint code);
        [DllImport("kernel32.dll", SetLastError = true)] static extern uint GetProcessId(IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)] static extern uint GetProcessIdOfThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool ProcessIdToSessionId(uint pid, out uint session);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessAffinityMask(IntPtr process, out UIntPtr processMask, out UIntPtr systemMask);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetThreadGroupAffinity(IntPtr thread, out GroupAffinity affinity);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
        static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessDefaultCpuSets(IntPtr process, [Out] uint[] ids, uint count, out uint required);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetProcessDefaultCpuSets(IntPtr process, uint[] ids, uint count);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetProcessInformation(IntPtr process, int infoClass, [In, Out] int[] info, int size);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetProcessInformation(IntPtr process, int infoClass, int[] info, int size);
        [DllImport("kernel32.dll")] static extern bool GetSystemPowerStatus(out PowerStatus status);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimum, IntPtr maximum);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetLogicalProcessorInformationEx(int relationship, byte[] buffer, ref int length);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetSystemCpuSetInformation(byte[] buffer, int length, out int returned, IntPtr process, int flags);
        [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr memory);

        // ntdll.
        [DllImport("ntdll.dll")] internal static extern int NtSetTimerResolution(uint desired, [MarshalAs(UnmanagedType.U1)] bool set, out uint actual);
        [DllImport("ntdll.dll")] internal static extern int NtQueryTimerResolution(out uint coarsest, out uint finest, out uint current);
        [DllImport("ntdll.dll")] static extern int RtlGetVersion([In, Out] int[] info);
        /// <summary>NTSTATUS; the caller's buffer holds the class's structure.</summary>
        [DllImport("ntdll.dll")] internal static extern int NtSetSystemInformation(int infoClass, IntPtr info, int length);
        [DllImport("ntdll.dll")] static extern int NtQuerySystemInformation(int infoClass, byte[] info, int length, out int returned);
        [DllImport("ntdll.dll")] static extern int NtQueryInformationProcess(IntPtr process, int infoClass, [In, Out] int[] info, int size, out int returned);
        [DllImport("ntdll.dll")] static extern int NtQueryInformationProcess(IntPtr process, int infoClass, [In, Out] IntPtr[] info, int size, out int returned);

        // advapi32: the token and ETW.
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr token, int infoClass, out int value, int size, out int returned);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")]
        static extern bool LookupPrivilegeValue(string system, string name, out long luid);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivilege state, int length, IntPtr previous, IntPtr returned);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "StartTraceW")]
        internal static extern int StartTrace(out ulong handle, string name, IntPtr properties);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "ControlTraceW")]
        internal static extern int ControlTrace(ulong handle, string name, IntPtr properties, uint control);
        [DllImport("advapi32.dll")]
        internal static extern int EnableTraceEx2(ulong handle, ref Guid provider, uint control, byte level,
            ulong matchAny, ulong matchAll, uint timeout, ref EnableTraceParameters parameters);
        /// <summary>Returns ulong.MaxValue (INVALID_PROCESSTRACE_HANDLE) on failure.</summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenTraceW")]
        internal static extern ulong OpenTrace(ref EventTraceLogfile log);
        [DllImport("advapi32.dll")] internal static extern int ProcessTrace(ulong[] handles, uint count, IntPtr start, IntPtr end);
        [DllImport("advapi32.dll")] internal static extern int CloseTrace(ulong handle);

        // advapi32: the service control manager.
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW")]
        internal static extern IntPtr OpenSCManager(string machine, string database, int access);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW")]
        internal static extern IntPtr OpenService(IntPtr manager, string name, int access);
        [DllImport("advapi32.dll", SetLastError = true)] internal static extern bool CloseServiceHandle(IntPtr handle);
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool QueryServiceStatusEx(IntPtr service, int level, byte[] buffer, int size, out int needed);
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "QueryServiceConfigW")]
        internal static extern bool QueryServiceConfig(IntPtr service, IntPtr buffer, int size, out int needed);
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "EnumDependentServicesW")]
        internal static extern bool EnumDependentServices(IntPtr service, int state, IntPtr buffer, int size, out int needed, out int count);

        // powrprof: power schemes (Win32 error codes, 0 = success).
        [DllImport("powrprof.dll")] static extern uint PowerGetActiveScheme(IntPtr root, out IntPtr scheme);
        [DllImport("powrprof.dll")] static extern uint PowerSetActiveScheme(IntPtr root, ref Guid scheme);
        [DllImport("powrprof.dll")]
        static extern uint PowerReadFriendlyName(IntPtr root, ref Guid scheme, IntPtr subgroup, IntPtr setting, byte[] buffer, ref uint size);
        [DllImport("powrprof.dll")]
        static extern uint PowerReadACValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting, out uint value);
        [DllImport("powrprof.dll")]
        static extern uint PowerWriteACValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting, uint value);
        [DllImport("powrprof.dll")]
        static extern uint PowerReadDCValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting, out uint value);
        [DllImport("powrprof.dll")]
        static extern uint PowerWriteDCValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting, uint value);
        [DllImport("powrprof.dll")] static extern uint PowerDuplicateScheme(IntPtr root, ref Guid source, ref IntPtr destination);
        [DllImport("powrprof.dll")] static extern uint PowerDeleteScheme(IntPtr root, ref Guid scheme);
        [DllImport("powrprof.dll")]
        static extern uint PowerWriteFriendlyName(IntPtr root, ref Guid scheme, IntPtr subgroup, IntPtr setting, byte[] buffer, uint size);
        [DllImport("powrprof.dll")] static extern int PowerDeterminePlatformRoleEx(uint version);

        // gdi32: GPU scheduling priority class (NTSTATUS, 0 = success).
        [DllImport("gdi32.dll")] internal static extern int D3DKMTGetProcessSchedulingPriorityClass(IntPtr process, out int priorityClass);
        [DllImport("gdi32.dll")] internal static extern int D3DKMTSetProcessSchedulingPriorityClass(IntPtr process, int priorityClass);
        [DllImport("gdi32.dll")] internal static extern int D3DKMTOpenAdapterFromLuid(ref HwsOpenAdapter open);
        [DllImport("gdi32.dll")] internal static extern int D3DKMTIsFeatureEnabled(ref HwsFeatureQuery query);
        [DllImport("gdi32.dll")] internal static extern int D3DKMTCloseAdapter(ref HwsCloseAdapter close);

        // user32, uxtheme, dwmapi: window chrome.
        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")] static extern bool ReleaseCaptureCore();
        [DllImport("user32.dll", EntryPoint = "SendMessageW")] static extern IntPtr SendMessageCore(IntPtr window, int message, IntPtr w, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
        internal static extern bool SystemParametersInfoGet(uint action, uint param, ref int value, uint flags);
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
        internal static extern bool SystemParametersInfoSet(uint action, uint param, IntPtr value, uint flags);
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] static extern int SetWindowTheme(IntPtr window, string app, string idList);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        struct GroupAffinity { internal UIntPtr Mask; internal ushort Group, R0, R1, R2; }
        [StructLayout(LayoutKind.Sequential, Pack = 4)] struct TokenPrivilege { internal int Count; internal long Luid; internal int Attributes; }
        struct PowerStatus { internal byte AcLine, BatteryFlag, BatteryPercent, SystemStatus; internal int LifeTime, FullLifeTime; }

        // Window helpers: a no-op where user32, uxtheme or dwmapi is missing.
        internal static bool ReleaseCapture()
        {
            try { return ReleaseCaptureCore(); } catch (Exception e) when (Unsupported(e)) { return false; }
        }
        internal static IntPtr SendMessage(IntPtr window, int message, IntPtr w, IntPtr l)
        {
            try { return SendMessageCore(window, message, w, l); } catch (Exception e) when (Unsupported(e)) { return IntPtr.Zero; }
        }
        /// <summary>Windows 11 rounded corners (DWMWA_WINDOW_CORNER_PREFERENCE = DWMWCP_ROUND); older builds ignore it.</summary>
        internal static void RoundCorners(IntPtr window)
        {
            int round = 2;
            try { DwmSetWindowAttribute(window, 33, ref round, 4); } catch (Exception e) when (Unsupported(e)) { }
        }
        /// <summary>Dark scroll bars for the control, applied now and again whenever its handle is (re)created.</summary>
        internal static void Dark(Control control)
        {
            if (control == null) return;
            control.HandleCreated += delegate { DarkTheme(control); };
            if (control.IsHandleCreated) DarkTheme(control);
        }
        static void DarkTheme(Control control)
        {
            try { SetWindowTheme(control.Handle, "DarkMode_Explorer", null); } catch (Exception e) when (Unsupported(e)) { }
        }

        // System.
        static int osBuild = -1;
        /// <summary>The real build number (RtlGetVersion; Environment.OSVersion is capped without a manifest); 0 when unknown.</summary>
        internal static int OsBuild()
        {
            if (osBuild >= 0) return osBuild;
            var info = new int[69]; info[0] = 276; // OSVERSIONINFOW
            try { osBuild = RtlGetVersion(info) == 0 ? info[3] : 0; } catch (Exception e) when (Unsupported(e)) { osBuild = 0; }
            return osBuild;
        }
        /// <summary>TokenElevation of this process; false when it cannot be read.</summary>
        internal static bool IsElevated()
        {
            IntPtr token;
            try
            {
                if (!OpenProcessToken(GetCurrentProcess(), 0x0008, out token)) return false;
                try { int elevated, size; return GetTokenInformation(token, 20, out elevated, 4, out size) && elevated != 0; }
                finally { CloseHandle(token); }
            }
            catch (Exception e) when (Unsupported(e)) { return false; }
        }
        /// <summary>Enables the named privilege in this process's token; false when the token does not hold it.</summary>
        internal static bool EnablePrivilege(string name)
        {
            IntPtr token;
            try
            {
                if (!OpenProcessToken(GetCurrentProcess(), 0x0028, out token)) return false; // TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY
                try
                {
                    var state = new TokenPrivilege { Count = 1, Attributes = 2 }; // SE_PRIVILEGE_ENABLED
                    // AdjustTokenPrivileges succeeds with ERROR_NOT_ALL_ASSIGNED when the token lacks the privilege.
                    return LookupPrivilegeValue(null, name, out state.Luid)
                        && AdjustTokenPrivileges(token, false, ref state, 16, IntPtr.Zero, IntPtr.Zero) && Marshal.GetLastWin32Error() == 0;
                }
                finally { CloseHandle(token); }
            }
            catch (Exception e) when (Unsupported(e)) { return false; }
        }
        /// <summary>BootIdentifier of SYSTEM_BOOT_ENVIRONMENT_INFORMATION (class 90), new at every boot; Guid.Empty when unread.</summary>
        internal static Guid BootIdentifier()
        {
            var info = new byte[32]; int size;
            try { return NtQuerySystemInformation(90, info, info.Length, out size) == 0 ? new Guid(info.Take(16).ToArray()) : Guid.Empty; }
            catch (Exception e) when (Unsupported(e)) { return Guid.Empty; }
        }
        /// <summary>Every SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX record (RelationAll), or null.</summary>
        internal static byte[] LogicalProcessorInformation()
        {
            try
            {
                int length = 0;
                if (GetLogicalProcessorInformationEx(0xFFFF, null, ref length) || Marshal.GetLastWin32Error() != 122 || length <= 0) return null;
                var buffer = new byte[length];
                if (!GetLogicalProcessorInformationEx(0xFFFF, buffer, ref length) || length > buffer.Length) return null;
                Array.Resize(ref buffer, length);
                return buffer;
            }
            catch (Exception e) when (Unsupported(e)) { return null; }
        }
        /// <summary>
        /// The SYSTEM_CPU_SET_INFORMATION records, or null. With a process handle the allocation flags
        /// are reported for that process; IntPtr.Zero reports none for a target.
        /// </summary>
        internal static byte[] SystemCpuSetInformation(IntPtr process)
        {
            try
            {
                int length;
                if (GetSystemCpuSetInformation(null, 0, out length, process, 0) || Marshal.GetLastWin32Error() != 122 || length <= 0) return null;
                var buffer = new byte[length];
                if (!GetSystemCpuSetInformation(buffer, buffer.Length, out length, process, 0) || length > buffer.Length) return null;
                Array.Resize(ref buffer, length);
                return buffer;
            }
            catch (Exception e) when (Unsupported(e)) { return null; }
        }
        // Power schemes.
        /// <summary>The active power scheme, Guid.Empty when unread.</summary>
        internal static Guid ActivePowerScheme()
        {
            IntPtr scheme;
            try
            {
                if (PowerGetActiveScheme(IntPtr.Zero, out scheme) != 0 || scheme == IntPtr.Zero) return Guid.Empty;
                try { return (Guid)Marshal.PtrToStructure(scheme, typeof(Guid)); } finally { LocalFree(scheme); }
            }
            catch (Exception e) when (Unsupported(e)) { return Guid.Empty; }
        }
        internal static bool SetActivePowerScheme(Guid scheme)
        {
            try { return PowerSetActiveScheme(IntPtr.Zero, ref scheme) == 0; }
            catch (Exception e) when (Unsupported(e)) { return false; }
        }
        /// <summary>Friendly name of the scheme, or null; gone is set when no such scheme exists (ERROR_FILE_NOT_FOUND).</summary>
        internal static string PowerSchemeName(Guid scheme, out bool gone)
        {
            gone = false;
            try
            {
                uint size = 0;
                uint error = PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, null, ref size);
                if (error == 0 && size > 0)
                {
                    var name = new byte[size];
                    error = PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, name, ref size);
                    if (error == 0) return Encoding.Unicode.GetString(name, 0, (int)Math.Min(size, (uint)name.Length)).TrimEnd('\0');
                }
                gone = error == 2;
                return null;
            }
            catch (Exception e) when (Unsupported(e)) { return null; }
        }
        /// <summary>The plugged-in (AC) or on-battery (DC) value of a setting in the scheme, or null.</summary>
        internal static uint? ReadPowerValue(Guid scheme, Guid subgroup, Guid setting, bool ac)
        {
            uint value;
            try { return (ac ? PowerReadACValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, out value) : PowerReadDCValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, out value)) == 0 ? value : (uint?)null; }
            catch (Exception e) when (Unsupported(e)) { return null; }
        }
        internal static bool WritePowerValue(Guid scheme, Guid subgroup, Guid setting, bool ac, uint value)
        {
            try { return (ac ? PowerWriteACValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, value) : PowerWriteDCValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, value)) == 0; }
            catch (Exception e) when (Unsupported(e)) { return false; }
        }
        /// <summary>A copy of the source scheme under a new GUID, Guid.Empty when it failed.</summary>
        internal static Guid DuplicatePowerScheme(Guid source)
        {
            IntPtr copy = IntPtr.Zero;
            try
            {
                if (PowerDuplicateScheme(IntPtr.Zero, ref source, ref copy) != 0 || copy == IntPtr.Zero) return Guid.Empty;
                try { return (Guid)Marshal.PtrToStructure(copy, typeof(Guid)); } finally { LocalFree(copy); }
            }
            catch (Exception e) when (Unsupported(e)) { return Guid.Empty; }
        }
        internal static bool WritePowerSchemeName(Guid scheme, string name)
        {
            byte[] text = Encoding.Unicode.GetBytes(name + "\0");
            try { return PowerWriteFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, text, (uint)text.Length) == 0; }
            catch (Exception e) when (Unsupported(e)) { return false; }
        }
        internal static bool DeletePowerScheme(Guid scheme)
        {
            try { return PowerDeleteScheme(IntPtr.Zero, ref scheme) == 0; }
            catch (Exception e) when (Unsupported(e)) { return false; }
        }
        /// <summary>POWER_PLATFORM_ROLE (1 desktop, 2 mobile, 3 workstation, 8 slate), -1 when unread.</summary>
        internal static int PowerPlatformRole()
        {
            try { return PowerDeterminePlatformRoleEx(2); }
            catch (Exception e) when (Unsupported(e)) { return -1; }
        }
        /// <summary>A system battery is present (BatteryFlag is neither 128 "no battery" nor 255 "unknown").</summary>
        internal static bool HasSystemBattery()
        {
            PowerStatus s;
            try { return GetSystemPowerStatus(out s) && s.BatteryFlag != 255 && (s.BatteryFlag & 128) == 0; }
            catch (Exception e) when (Unsupported(e)) { return false; }
        }
        /// <summary>ACLineStatus is 1 (online); offline and unknown both give false.</summary>
        internal static bool ConfirmedAcPower()
        {
            PowerStatus s;
            try { return GetSystemPowerStatus(out s) && s.AcLine == 1; }
            catch (Exception e) when (Unsupported(e)) { return false; }
        }

        // Process identity and sampling.
        /// <summary>Read right after a failed OpenProcess: ERROR_INVALID_PARAMETER means no process has that id.</summary>
        internal static bool LastOpenProcessFailureWasNoSuchProcess() { return Marshal.GetLastWin32Error() == ErrorInvalidParameter; }
        /// <summary>
        /// Creation time, CPU time (kernel + user, 100 ns) and CPU cycles of the process. -1 is the
        /// current-process pseudo-handle.
        /// </summary>
        internal static bool QueryProcessSample(IntPtr process, out long creation, out long cpu, out ulong cycles)
        {
            creation = 0; cpu = 0; cycles = 0;
            try
            {
                long exit, kernel, user;
                if (!GetProcessTimes(process, out creation, out exit, out kernel, out user)) return false;
                cpu = kernel + user;
                return QueryProcessCycleTime(process, out cycles);
            }
            catch (Exception e) when (Unsupported(e)) { return false; }
        }
        /// <summary>
        /// IdentityMatch when the process is still running and was created at birth, IdentityGone
        /// when it has exited or its creation time differs, IdentityUnknown when a query fails.
        /// Needs only limited query access.
        /// </summary>
        internal static int QueryProcessIdentityState(IntPtr process, long birth)
        {
            try
            {
                uint code; long creation, exit, kernel, user;
                if (!GetExitCodeProcess(process, out code)) return IdentityUnknown;
                if (code != StillActive) return IdentityGone;
                if (!GetProcessTimes(process, out creation, out exit, out kernel, out user)) return IdentityUnknown;
                return creation == birth ? IdentityMatch : IdentityGone;
            }
            catch (Exception e) when (Unsupported(e)) { return IdentityUnknown; }
        }
        /// <summary>The session of a process that is still running behind this handle with this pid.</summary>
        internal static bool TryGetLiveProcessSessionId(IntPtr process, int pid, out int session)
        {
            session = -1;
            try
            {
                uint id;
                if (pid <= 0 || GetProcessId(process) != (uint)pid || WaitForSingleObject(process, 0) != WAIT_TIMEOUT
                    || !ProcessIdToSessionId((uint)pid, out id)) return false;
                session = (int)id; return true;
            }
            catch (Exception e) when (Unsupported(e)) { return false; }
        }
        /// <summary>Full Win32 image path of the process, or null.</summary>
        internal static string ImagePath(IntPtr process)
        {
            var path = new StringBuilder(32768); int size = path.Capacity;
            try { return QueryFullProcessImageName(process, 0, path, ref size) ? path.ToString(0, size) : null; }
            catch (Exception e) when (Unsupported(e)) { return null; }
        }
        /// <summary>File name of the process image ("game.exe"), or null.</summary>
        internal static string ImageName(IntPtr process)
        {
            string path = ImagePath(process);
            return path == null ? null : Path.GetFileName(path);
        }
        /// <summary>InheritedFromUniqueProcessId of PROCESS_BASIC_INFORMATION, or -1.</summary>
        internal static int ParentProcessId(IntPtr process)
        {
            var info = new IntPtr[6]; int size;
            try { return NtQueryInformationProcess(process, 0, info, IntPtr.Size * 6, out size) == 0 ? (int)info[5].ToInt64() : -1; }
            catch (Exception e) when (Unsupported(e)) { return -1; }
        }
        static int QueryProcessInt(IntPtr process, int infoClass)
        {
            var value = new int[1]; int size;
            try { return NtQueryInformationProcess(process, infoClass, value, 4, out size) == 0 ? value[0] : -1; }
            catch (Exception e) when (Unsupported(e)) { return -1; }
        }
        /// <summary>ProcessIoPriority (0 very low .. 3 high), -1 when unread.</summary>
        internal static int QueryIoPriority(IntPtr process) { return QueryProcessInt(process, 33); }
        /// <summary>ProcessPagePriority (1 .. 5 normal), -1 when unread.</summary>
        internal static int QueryPagePriority(IntPtr process) { return QueryProcessInt(process, 39); }
        internal static bool TryQueryAffinity(IntPtr process, out ulong mask)
        {
            mask = 0; UIntPtr own, system;
            try { if (!GetProcessAffinityMask(process, out own, out system)) return false; mask = own.ToUInt64(); return true; }
            catch (Exception e) when (Unsupported(e)) { return false; }
        }
        /// <summary>Default CPU set ids of the process (empty when none is set), or null.</summary>
        internal static uint[] QueryCpuSets(IntPtr process)
        {
            try
            {
                uint needed;
                if (GetProcessDefaultCpuSets(process, null, 0, out needed)) return new uint[0];
                if (Marshal.GetLastWin32Error() != 122 || needed == 0) return null; // ERROR_INSUFFICIENT_BUFFER
                var ids = new uint[needed];
                if (!GetProcessDefaultCpuSets(process, ids, needed, out needed) || needed > ids.Length) return null;
                Array.Resize(ref ids, (int)needed);
                return ids;
            }
            catch (Exception e) when (Unsupported(e)) { return null; }
        }
        /// <summary>Sets the default CPU sets (empty clears them) and reads them back as the same set.</summary>
        internal static bool RestoreCpuSetsVerified(IntPtr process, uint[] ids)
        {
            if (ids == null) return false;
            try
            {
                if (!SetProcessDefaultCpuSets(process, ids.Length == 0 ? null : ids, (uint)ids.Length)) return false;
                uint[] back = QueryCpuSets(process);
                return back != null && back.OrderBy(x => x).SequenceEqual(ids.OrderBy(x => x));
            }
            catch (Exception e) when (Unsupported(e)) { return false; }
        }

        // Process power throttling (ProcessPowerThrottling = 4; ntdll ProcessPowerThrottlingState = 77).
        /// <summary>ControlMask and StateMask; win32/ntstatus give the failed call's code.</summary>
        internal static bool TryQueryPowerThrottling(IntPtr process, out int control, out int state, out int win32, out int ntstatus)
        {
            control = 0; state = 0; win32 = 0; ntstatus = 0;
            var info = new int[] { 1, 0, 0 }; int size;
            try
            {
                if (!GetProcessInformation(process, 4, info, 12))
                {
                    win32 = Marshal.GetLastWin32Error(); info = new int[] { 1, 0, 0 };
                    ntstatus = NtQueryInformationProcess(process, 77, info, 12, out size);
                    if (ntstatus < 0) return false;
                }
                control = info[1]; state = info[2]; return true;
            }
            catch (Exception e) when (Unsupported(e)) { win32 = ErrorNotSupported; return false; }
        }
        /// <summary>Timer resolution is honoured: the ignore-timer-resolution bit is controlled and off.</summary>
        internal static bool TimerExemptOk(int control, int state)
        {
            return (control & IgnoreTimerResolution) != 0 && (state & IgnoreTimerResolution) == 0;
        }
        internal static bool RestorePowerThrottling(IntPtr process, int control, int state, out int win32)
        {
            win32 = 0;
            try { if (SetProcessInformation(process, 4, new int[] { 1, control, state }, 12)) return true; win32 = Marshal.GetLastWin32Error(); return false; }
            catch (Exception e) when (Unsupported(e)) { win32 = ErrorNotSupported; return false; }
        }

        // Threads.
        /// <summary>Owning process id of the thread, -1 on failure.</summary>
        internal static int QueryThreadOwnerPid(IntPtr thread)
        {
            try { uint pid = GetProcessIdOfThread(thread); return pid == 0 ? -1 : (int)pid; }
            catch (Exception e) when (Unsupported(e)) { return -1; }
        }
        /// <summary>The thread's group-0 affinity holds every bit of mask.</summary>
        internal static bool ThreadAllowsMask(IntPtr thread, ulong mask)
        {
            GroupAffinity affinity;
            try { return mask != 0 && GetThreadGroupAffinity(thread, out affinity) && affinity.Group == 0 && (affinity.Mask.ToUInt64() & mask) == mask; }
            catch (Exception e) when (Unsupported(e)) { return false; }
        }

        // ETW structures, laid out as the Windows headers declare them (sizes are for x64).
        /// <summary>EVENT_TRACE_PROPERTIES with the WNODE_HEADER flattened (120 bytes); the logger name follows it.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct EventTraceProperties
        {
            internal uint WnodeBufferSize, WnodeProviderId; internal ulong WnodeHistoricalContext; internal long WnodeTimeStamp;
            internal Guid WnodeGuid; internal uint WnodeClientContext, WnodeFlags;
            internal uint BufferSize, MinimumBuffers, MaximumBuffers, MaximumFileSize, LogFileMode, FlushTimer, EnableFlags;
            internal int AgeLimit;
            internal uint NumberOfBuffers, FreeBuffers, EventsLost, BuffersWritten, LogBuffersLost, RealTimeBuffersLost;
            internal IntPtr LoggerThreadId; internal uint LogFileNameOffset, LoggerNameOffset;
        }
        /// <summary>ENABLE_TRACE_PARAMETERS.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct EnableTraceParameters
        {
            internal uint Version, EnableProperty, ControlFlags; internal Guid SourceId;
            internal IntPtr EnableFilterDesc; internal uint FilterDescCount;
        }
        /// <summary>EVENT_DESCRIPTOR.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct EventDescriptor
        {
            internal ushort Id; internal byte Version, Channel, Level, Opcode; internal ushort Task; internal ulong Keyword;
        }
        /// <summary>EVENT_HEADER (80 bytes).</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct EventHeader
        {
            internal ushort Size, HeaderType, Flags, EventProperty; internal uint ThreadId, ProcessId; internal long TimeStamp;
            internal Guid ProviderId; internal EventDescriptor EventDescriptor; internal ulong ProcessorTime; internal Guid ActivityId;
        }
        /// <summary>EVENT_RECORD (112 bytes). BufferContext is ETW_BUFFER_CONTEXT: processor number/index, then logger id.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct EventRecord
        {
            internal EventHeader EventHeader; internal uint BufferContext;
            internal ushort ExtendedDataCount, UserDataLength; internal IntPtr ExtendedData, UserData, UserContext;
        }
        /// <summary>TRACE_LOGFILE_HEADER (280 bytes); TimeZone is TIME_ZONE_INFORMATION (172 bytes).</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal unsafe struct TraceLogfileHeader
        {
            internal uint BufferSize, Version, ProviderVersion, NumberOfProcessors; internal long EndTime;
            internal uint TimerResolution, MaximumFileSize, LogFileMode, BuffersWritten; internal Guid LogInstanceGuid;
            internal IntPtr LoggerName, LogFileName; internal fixed int TimeZone[43];
            internal long BootTime, PerfFreq, StartTime; internal uint ReservedFlags, BuffersLost;
        }
        /// <summary>EVENT_TRACE_LOGFILEW (448 bytes); CurrentEvent is the 88-byte EVENT_TRACE.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal unsafe struct EventTraceLogfile
        {
            internal IntPtr LogFileName, LoggerName; internal long CurrentTime; internal uint BuffersRead, ProcessTraceMode;
            internal fixed long CurrentEvent[11]; internal TraceLogfileHeader LogfileHeader;
            internal IntPtr BufferCallback; internal uint BufferSize, Filled, EventsLost;
            internal IntPtr EventRecordCallback; internal uint IsKernelTrace; internal IntPtr Context;
        }
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void EventRecordCallback(ref EventRecord record);
    }
}
