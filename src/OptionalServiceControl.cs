using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace PaviseApp {
    /// <summary>Read-only SCM view of one service: state, start type, configuration identity, stop safety.</summary>
    internal sealed class OptionalServiceControl {
        const int ScManagerConnect = 0x0001, QueryConfig = 0x0001, QueryStatus = 0x0004, EnumerateDependents = 0x0008;
        const int ErrorServiceDoesNotExist = 1060, ErrorMoreData = 234, ErrorInsufficientBuffer = 122;
        const int ServiceAcceptStop = 0x1, ServiceActive = 0x1;

        internal bool TryQuery(string serviceName, out OptionalServiceSnapshot snapshot) {
            snapshot = null;
            IntPtr manager = Native.OpenSCManager(null, null, ScManagerConnect);
            if (manager == IntPtr.Zero) return false;
            try {
                IntPtr service = Native.OpenService(manager, serviceName, QueryConfig | QueryStatus | EnumerateDependents);
                if (service == IntPtr.Zero) {
                    if (Marshal.GetLastWin32Error() != ErrorServiceDoesNotExist) return false;
                    snapshot = new OptionalServiceSnapshot { Exists = false };
                    return true;
                }
                try { return TryQueryHandleForPrivacy(service, out snapshot); }
                finally { Native.CloseServiceHandle(service); }
            } finally { Native.CloseServiceHandle(manager); }
        }

        /// <summary>The handle needs query-config, query-status and enumerate-dependents rights.</summary>
        internal static bool TryQueryHandleForPrivacy(IntPtr service, out OptionalServiceSnapshot snapshot) {
            snapshot = null;
            // SERVICE_STATUS_PROCESS (SC_STATUS_PROCESS_INFO = 0): type, state, controls accepted, ...
            byte[] status = new byte[36];
            int needed;
            if (!Native.QueryServiceStatusEx(service, 0, status, status.Length, out needed)) return false;
            string configuration;
            int startType;
            if (!Config(service, out startType, out configuration)) return false;
            int count;
            bool dependents;
            if (Native.EnumDependentServices(service, ServiceActive, IntPtr.Zero, 0, out needed, out count)) dependents = count > 0;
            else if (Marshal.GetLastWin32Error() == ErrorMoreData) dependents = true;
            else return false;
            snapshot = new OptionalServiceSnapshot {
                Exists = true, State = BitConverter.ToInt32(status, 4), StartType = startType, Configuration = configuration,
                AcceptsStop = (BitConverter.ToInt32(status, 8) & ServiceAcceptStop) != 0, HasActiveDependents = dependents
            };
            return true;
        }

        // QUERY_SERVICE_CONFIGW: three DWORDs, then binary path, group, tag id, dependencies,
        // account and display name (pointers aligned to the pointer size).
        static bool Config(IntPtr service, out int startType, out string configuration) {
            startType = 0; configuration = null;
            int needed;
            if (Native.QueryServiceConfig(service, IntPtr.Zero, 0, out needed) || Marshal.GetLastWin32Error() != ErrorInsufficientBuffer || needed <= 0) return false;
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try {
                if (!Native.QueryServiceConfig(service, buffer, needed, out needed)) return false;
                int p = IntPtr.Size, ptr0 = p == 8 ? 16 : 12;
                int type = Marshal.ReadInt32(buffer, 0); startType = Marshal.ReadInt32(buffer, 4); int error = Marshal.ReadInt32(buffer, 8);
                string binary = Str(buffer, ptr0), group = Str(buffer, ptr0 + p), dependencies = MultiStr(Marshal.ReadIntPtr(buffer, ptr0 + 3 * p)),
                    account = Str(buffer, ptr0 + 4 * p), display = Str(buffer, ptr0 + 5 * p);
                StringBuilder text = new StringBuilder("svc1|");
                foreach (string field in new[] { type.ToString(CultureInfo.InvariantCulture), startType.ToString(CultureInfo.InvariantCulture),
                        error.ToString(CultureInfo.InvariantCulture), binary, group, dependencies, account, display })
                    text.Append(field.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(field).Append('|');
                configuration = text.ToString();
                return true;
            } finally { Marshal.FreeHGlobal(buffer); }
        }

        static string Str(IntPtr buffer, int offset) {
            IntPtr p = Marshal.ReadIntPtr(buffer, offset);
            return p == IntPtr.Zero ? "" : Marshal.PtrToStringUni(p) ?? "";
        }

        // A double-NUL-terminated list, joined with '/'.
        static string MultiStr(IntPtr p) {
            if (p == IntPtr.Zero) return "";
            StringBuilder all = new StringBuilder();
            while (true) {
                string item = Marshal.PtrToStringUni(p);
                if (string.IsNullOrEmpty(item)) break;
                if (all.Length > 0) all.Append('/');
                all.Append(item);
                p = new IntPtr(p.ToInt64() + (item.Length + 1) * 2);
            }
            return all.ToString();
        }
    }
}
