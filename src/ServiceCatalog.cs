/*
 * Lists Windows services through the Service Control Manager and works out which running process
 * hosts each one. ListServices pages through EnumServicesStatusExW into one reused native buffer.
 * It reads each record's strings strictly inside that buffer and returns null on cancellation, an
 * unreadable page, an invalid or duplicate name, or lost paging progress. ReadHosts first fills in
 * an unknown binding for every requested name, then opens one manager handle and calls ReadHost
 * for each valid name. ReadHost reads the service status twice around opening its process, so a
 * binding carries a process id and creation time only when both reads agree and the process is
 * still alive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace PaviseApp {
    /// <summary>
    /// One row of the service list. State holds the raw service state value, and ProcessId is 0
    /// when the service has no process or its id does not fit in an int.
    /// </summary>
    internal sealed class ServiceListEntry {
        internal readonly string Name;
        internal readonly string DisplayName;
        internal readonly uint State;
        internal readonly int ProcessId;

        internal ServiceListEntry(string name, string displayName, uint state, int processId = 0) {
            Name = name;
            DisplayName = displayName;
            State = state;
            ProcessId = processId;
        }
    }

    /// <summary>
    /// The result of resolving one service's host process. When Known is false, the host could not
    /// be determined and Reason says why; when Known is true and ProcessId is 0, the service was
    /// confirmed missing or stopped.
    /// </summary>
    internal sealed class ServiceHostBinding {
        internal readonly string Name;
        internal readonly string Reason;
        internal readonly bool Known;
        internal readonly int ProcessId;
        /// <summary>
        /// Process creation time from GetProcessTimes. Together with ProcessId it names one
        /// specific process instance, so a later process that reuses the id can be told apart.
        /// </summary>
        internal readonly long CreationTime;

        /// <summary>
        /// Ids 4 and below belong to the idle and System processes, not to a service host. A zero
        /// creation time marks a binding that never passed verification.
        /// </summary>
        internal bool HasHost { get { return Known && ProcessId > 4 && CreationTime > 0; } }

        internal ServiceHostBinding(string name, bool known, int processId,
            long creationTime, string reason = null) {
            Name = name;
            Known = known;
            ProcessId = processId;
            CreationTime = creationTime;
            // A null reason is stored as empty, so callers can read it without a null check.
            Reason = reason ?? "";
        }
    }

    internal static class ServiceCatalog {
        /// <summary>
        /// Enumerate and QueryStatus share the value 4 because the first is a manager right and the
        /// second a per-service right. Win32Services covers own-process and shared-process
        /// services, and AllStates asks for both active and inactive ones.
        /// </summary>
        private const uint Connect = 0x0001;
        private const uint Enumerate = 0x0004;
        private const uint QueryStatus = 0x0004;
        private const uint Win32Services = 0x00000030;
        private const uint AllStates = 0x00000003;
        /// <summary>
        /// Win32 error codes: more data remains to enumerate, and the service does not exist.
        /// </summary>
        private const int MoreData = 234;
        private const int ServiceMissing = 1060;
        /// <summary>
        /// Caps that bound the work: at most MaximumEntries services (also the per-string character
        /// cap) and MaximumPages enumeration calls, each filling a buffer of PageBytes (256 KiB).
        /// </summary>
        private const int MaximumEntries = 32768;
        private const int MaximumPages = 128;
        private const uint PageBytes = 262144;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManagerW(string machine, string database, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenServiceW(IntPtr manager, string name, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumServicesStatusExW(IntPtr manager, int level, uint type,
            uint state, IntPtr buffer, uint bufferSize, out uint needed, out uint returned,
            ref uint resume, string group);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatusEx(IntPtr service, int level,
            out ServiceStatus status, uint size, out uint needed);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(IntPtr handle, out long creation,
            out long exit, out long kernel, out long user);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr handle, out uint code);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// A null callback means the work is never canceled, and a callback that throws counts as
        /// canceled.
        /// </summary>
        private static bool Canceled(Func<bool> canceled) {
            try { return canceled != null && canceled(); } catch { return true; }
        }

        /// <summary>
        /// Returns all Win32 services sorted by display name ignoring case, or null on cancellation
        /// or any failure; a partial list is never returned.
        /// </summary>
        internal static List<ServiceListEntry> ListServices(Func<bool> canceled) {
            if (Canceled(canceled)) return null;
            IntPtr manager = IntPtr.Zero, buffer = IntPtr.Zero;
            try {
                manager = OpenSCManagerW(null, null, Enumerate);
                if (manager == IntPtr.Zero) return null;
                // One buffer is reused for every page. Record string pointers point into it, so
                // each page must be fully read before the next call overwrites it.
                buffer = Marshal.AllocHGlobal(checked((int)PageBytes));
                List<ServiceListEntry> entries = new List<ServiceListEntry>();
                // Service names are compared ignoring case, so a repeated name means the
                // enumeration is inconsistent and the whole list is discarded.
                HashSet<string> audited = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
                int recordSize = Marshal.SizeOf(typeof(ServiceRecord));
                uint resume = 0;
                for (int page = 0; page < MaximumPages; page++) {
                    if (Canceled(canceled)) return null;
                    // Kept to detect a resume handle that stops advancing, which would otherwise
                    // repeat pages until MaximumPages.
                    uint previousResume = resume;
                    uint needed, returned;
                    bool completed = EnumServicesStatusExW(manager, 0,
                        Win32Services, AllStates, buffer, PageBytes,
                        out needed, out returned, ref resume, null);
                    int error = completed ? 0 : Marshal.GetLastWin32Error();
                    // Rejects three cases: a failed call other than more-data, a count that would
                    // place records past the end of the buffer, and a count that would push the
                    // list beyond MaximumEntries. For example, with 32760 entries already held, a
                    // page returning 9 is refused.
                    if ((!completed && error != MoreData)
                        || returned > PageBytes / (uint)recordSize
                        || returned > (long)(MaximumEntries - entries.Count))
                        return null;
                    for (uint index = 0; index < returned; index++) {
                        // Checks cancellation at records 0, 64, 128 and so on, which keeps the
                        // callback off most of the per-record path.
                        if ((index & 63) == 0 && Canceled(canceled)) return null;
                        IntPtr itemPointer = new IntPtr(buffer.ToInt64()
                            + (long)index * recordSize);
                        ServiceRecord item = (ServiceRecord)Marshal.PtrToStructure(
                            itemPointer, typeof(ServiceRecord));
                        // ReadText throws for a pointer outside the buffer or an unterminated
                        // string, and the outer catch turns that into a null result.
                        string name = ReadText(item.Name, buffer);
                        WhitelistRule serviceRule;
                        // A name the whitelist rule cannot accept rejects the whole list instead
                        // of being skipped.
                        if (!WhitelistRule.TryCreate(
                                WhitelistRuleKind.Service, name, out serviceRule))
                            return null;
                        string display = item.DisplayName == IntPtr.Zero
                            ? name : ReadText(item.DisplayName, buffer);
                        if (!audited.Add(name)) return null;
                        // An empty display name falls back to the service name, and a process id
                        // above int.MaxValue is stored as 0.
                        entries.Add(new ServiceListEntry(name,
                            string.IsNullOrEmpty(display) ? name : display,
                            item.Status.State,
                            item.Status.ProcessId <= int.MaxValue
                                ? (int)item.Status.ProcessId : 0));
                    }
                    // A finished enumeration must have reset the resume handle to 0; any other
                    // value is treated as inconsistent.
                    if (completed) {
                        if (resume != 0) return null;
                        entries.Sort((left, right) => StringComparer.OrdinalIgnoreCase
                            .Compare(left.DisplayName, right.DisplayName));
                        return entries;
                    }
                    // An unfinished page must return records and move the resume handle forward;
                    // otherwise the next call could repeat the same page.
                    if (returned == 0 || resume == 0 || resume == previousResume)
                        return null;
                }
                // Reached only after MaximumPages calls without a completed enumeration.
                return null;
            } catch { return null; } finally {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                if (manager != IntPtr.Zero) CloseServiceHandle(manager);
            }
        }

        /// <summary>
        /// Reads a NUL-terminated UTF-16 string that must start at an even offset inside the page
        /// buffer. The scan stops at the buffer end or after MaximumEntries characters: at offset
        /// 262140 only 2 characters are examined, while at offset 0 the cap of 32768 applies.
        /// Finding no terminator within that limit throws.
        /// </summary>
        private static string ReadText(IntPtr text, IntPtr buffer) {
            long offset = text.ToInt64() - buffer.ToInt64();
            if (text == IntPtr.Zero || offset < 0 || offset > PageBytes - 2
                || (offset & 1) != 0)
                throw new InvalidDataException("service-list-string-range");
            int limit = checked((int)Math.Min(MaximumEntries, (PageBytes - offset) / 2));
            for (int index = 0; index < limit; index++)
                if (Marshal.ReadInt16(text, index * 2) == 0)
                    return Marshal.PtrToStringUni(text, index);
            throw new InvalidDataException("service-list-string-unterminated");
        }

        /// <summary>
        /// Returns a binding for every distinct non-null name, compared ignoring case. Names that
        /// fail the whitelist rule keep an unknown binding with an invalid-name reason. Valid names
        /// start as unknown and are replaced one at a time by ReadHost; after a cancellation, names
        /// not yet read keep their initial binding.
        /// </summary>
        internal static Dictionary<string, ServiceHostBinding> ReadHosts(
            IList<string> names, Func<bool> canceled) {
            Dictionary<string, ServiceHostBinding> result =
                new Dictionary<string, ServiceHostBinding>(
                    StringComparer.OrdinalIgnoreCase);
            List<string> resolved = new List<string>();
            if (names != null) {
                foreach (string name in names) {
                    if (name == null || result.ContainsKey(name)) continue;
                    WhitelistRule serviceRule;
                    bool named = WhitelistRule.TryCreate(
                        WhitelistRuleKind.Service, name, out serviceRule);
                    result.Add(name, Unknown(name,
                        named ? "服务归属尚未读取" : "服务名无效"));
                    if (named) resolved.Add(serviceRule.Value);
                }
            }
            // With nothing to query, or a cancellation before the manager is opened, the prefilled
            // unknown bindings are returned as they are.
            if (resolved.Count == 0 || Canceled(canceled)) return result;
            IntPtr manager = IntPtr.Zero;
            try {
                // Connect is enough on the manager, because per-service rights are requested in
                // ReadHost.
                manager = OpenSCManagerW(null, null, Connect);
                if (manager == IntPtr.Zero) {
                    string reason = "服务数据库读取失败，win32="
                        + Marshal.GetLastWin32Error();
                    foreach (string name in resolved) result[name] = Unknown(name, reason);
                    return result;
                }
                foreach (string name in resolved) {
                    if (Canceled(canceled)) break;
                    result[name] = ReadHost(manager, name, canceled);
                }
            } catch (Exception error) {
                // Bindings already resolved as known survive an exception; only the rest get the
                // exception type as their reason.
                foreach (string name in resolved) {
                    if (!result[name].Known)
                        result[name] = Unknown(name, "服务归属读取失败：" + error.GetType().Name);
                }
            } finally {
                if (manager != IntPtr.Zero) CloseServiceHandle(manager);
            }
            return result;
        }

        private static ServiceHostBinding Unknown(string name, string reason) {
            return new ServiceHostBinding(name, false, 0, 0, reason);
        }

        /// <summary>
        /// States 4 to 7 are running, continue pending, pause pending and paused, the states in
        /// which the code expects a live host process.
        /// </summary>
        private static bool HostState(uint state) {
            return state == 4 || state == 5 || state == 6 || state == 7;
        }

        /// <summary>
        /// Verifies the host in a fixed order. It reads the status, opens the reported process, and
        /// checks for a creation time, no exit time and the still-active exit code 259. It then
        /// reads the status again and requires the same process id and a host state. A host that
        /// changed between the two reads, or a process that exited, yields an unknown binding
        /// rather than the wrong process.
        /// </summary>
        private static ServiceHostBinding ReadHost(IntPtr manager, string name, Func<bool> canceled) {
            IntPtr service = IntPtr.Zero, process = IntPtr.Zero;
            try {
                service = OpenServiceW(manager, name, QueryStatus);
                if (service == IntPtr.Zero) {
                    int error = Marshal.GetLastWin32Error();
                    // A missing service is a definite answer, so it is known with no host, unlike
                    // other open failures.
                    return error == ServiceMissing
                        ? new ServiceHostBinding(name, true, 0, 0)
                        : Unknown(name, "服务读取失败，win32=" + error);
                }
                ServiceStatus initial, confirmed;
                uint size = (uint)Marshal.SizeOf(typeof(ServiceStatus)), needed;
                if (!QueryServiceStatusEx(service, 0, out initial, size, out needed))
                    return Unknown(name, "服务状态读取失败，win32=" + Marshal.GetLastWin32Error());
                // State 1 is stopped, which is known and has no host process.
                if (initial.State == 1)
                    return new ServiceHostBinding(name, true, 0, 0);
                // Rejects services whose type has neither Win32 bit (such as drivers), states
                // without a host, and ids of 4 or below or above int.MaxValue.
                if ((initial.Type & Win32Services) == 0 || !HostState(initial.State)
                    || initial.ProcessId <= 4 || initial.ProcessId > int.MaxValue)
                    return Unknown(name, "服务尚无可核验的运行宿主");
                if (Canceled(canceled)) return Unknown(name, "服务归属读取已取消");
                process = OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, (int)initial.ProcessId);
                if (process == IntPtr.Zero)
                    return Unknown(name, "服务宿主身份读取失败，win32=" + Marshal.GetLastWin32Error());
                long creation, exit, kernel, user;
                uint code;
                if (!GetProcessTimes(process, out creation, out exit, out kernel, out user)
                    || creation <= 0 || exit != 0 || !GetExitCodeProcess(process, out code)
                    || code != 259)
                    return Unknown(name, "服务宿主创建时间或存活状态未核验");
                if (Canceled(canceled)) return Unknown(name, "服务归属读取已取消");
                if (!QueryServiceStatusEx(service, 0, out confirmed, size, out needed))
                    return Unknown(name, "服务宿主归属复核失败，win32=" + Marshal.GetLastWin32Error());
                if ((confirmed.Type & Win32Services) == 0
                    || !HostState(confirmed.State)
                    || confirmed.ProcessId != initial.ProcessId
                    || !GetExitCodeProcess(process, out code) || code != 259
                    || Canceled(canceled))
                    return Unknown(name, "服务宿主归属已变化或无法核验");
                // The process handle stays open through the second status read and the exit-code
                // recheck, so the creation time belongs to the process that was confirmed.
                return new ServiceHostBinding(name, true, (int)initial.ProcessId, creation);
            } catch (Exception error) {
                return Unknown(name, "服务宿主读取失败：" + error.GetType().Name);
            } finally {
                if (process != IntPtr.Zero) CloseHandle(process);
                if (service != IntPtr.Zero) CloseServiceHandle(service);
            }
        }

        /// <summary>
        /// Matches the native ENUM_SERVICE_STATUS_PROCESS layout returned at enumeration level 0.
        /// Both pointers reference strings inside the same buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ServiceRecord {
            internal IntPtr Name;
            internal IntPtr DisplayName;
            internal ServiceStatus Status;
        }

        /// <summary>
        /// Matches the native SERVICE_STATUS_PROCESS layout. The API fills it directly, so the
        /// field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ServiceStatus {
            internal uint Type;
            internal uint State;
            internal uint ControlsAccepted;
            internal uint Win32ExitCode;
            internal uint ServiceExitCode;
            internal uint CheckPoint;
            internal uint WaitHint;
            internal uint ProcessId;
            internal uint Flags;
        }
    }
}
