using System;
using System.Runtime.InteropServices;

namespace PaviseApp
{
    /// <summary>
    /// NVIDIA driver settings (DRS) through nvapi64.dll, for one DWORD setting of the application
    /// profile that holds an executable's file name. Only a user override in that profile counts
    /// as a value; inherited or predefined values read as absent, so deleting restores them.
    /// </summary>
    internal static class NvApi
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Init();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Open(out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SessionCall(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FindProfileCall(IntPtr session, [MarshalAs(UnmanagedType.LPWStr)] string name, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FindAppCall(IntPtr session, [MarshalAs(UnmanagedType.LPWStr)] string name, out IntPtr profile, ref Application application);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CreateProfileCall(IntPtr session, ref Profile profile, out IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CreateAppCall(IntPtr session, IntPtr profile, ref Application application);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int GetCall(IntPtr session, IntPtr profile, uint id, ref Setting setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SetCall(IntPtr session, IntPtr profile, ref Setting setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DeleteCall(IntPtr session, IntPtr profile, uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int GlobalCall(IntPtr session, out IntPtr profile);

        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
        struct Application
        {
            internal uint Version, Predefined;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] internal string Name, Friendly, Launcher, Folder;
            internal uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] internal string Command;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
        struct Profile
        {
            internal uint Version;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] internal string Name;
            internal uint Support, Predefined, Apps, Settings;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
        struct Setting
        {
            internal uint Version;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] internal string Name;
            internal uint Id, Type, Location, CurrentPredefined, PredefinedValid, Predefined;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096)] internal byte[] PredefinedPad;
            internal uint Value;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096)] internal byte[] ValuePad;
        }

        const int SettingNotFound = -160, ProfileNotFound = -163, ExecutableNotFound = -166;
        static readonly object gate = new object();
        static bool ready;

        [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvapi_QueryInterface")]
        static extern IntPtr Query(uint id);
        static T Entry<T>(uint id) where T : class
        {
            IntPtr p = Query(id);
            if (p == IntPtr.Zero) throw new NotSupportedException("NVIDIA entry unavailable: " + id.ToString("X8"));
            return (T)(object)Marshal.GetDelegateForFunctionPointer(p, typeof(T));
        }
        static uint Version<T>(uint revision = 1) { return (uint)Marshal.SizeOf(typeof(T)) | (revision << 16); }
        static Setting NewSetting(uint id)
        {
            Setting s = new Setting();
            s.Version = Version<Setting>(); s.Id = id;
            s.PredefinedPad = new byte[4096]; s.ValuePad = new byte[4096];
            return s;
        }

        /// <summary>True once NvAPI_Initialize has succeeded in this 64-bit process.</summary>
        internal static bool Available
        {
            get
            {
                lock (gate)
                {
                    if (ready) return true;
                    try { ready = IntPtr.Size == 8 && Entry<Init>(0x150E828)() == 0; }
                    catch { ready = false; }
                    return ready;
                }
            }
        }

        internal static bool TryOpenSession(out IntPtr session)
        {
            session = IntPtr.Zero;
            if (!Available) return false;
            try
            {
                if (Entry<Open>(0x694D52E)(out session) != 0) { session = IntPtr.Zero; return false; }
                if (Entry<SessionCall>(0x375DBD6B)(session) == 0) return true;
            }
            catch { }
            CloseSession(session); session = IntPtr.Zero;
            return false;
        }

        internal static void CloseSession(IntPtr session)
        {
            if (session == IntPtr.Zero) return;
            try { Entry<SessionCall>(0xDAD9CFF8)(session); } catch { }
        }

        internal static bool SaveSession(IntPtr session)
        {
            try { return session != IntPtr.Zero && Entry<SessionCall>(0xFCBC7E14)(session) == 0; }
            catch { return false; }
        }

        /// <summary>
        /// Finds the profile that holds the file name; when none does, binds the name to the
        /// profile "Pavise.&lt;file name&gt;", creating that profile when it is missing.
        /// </summary>
        internal static bool FindOrCreateAppProfile(IntPtr session, string exeFileName, out IntPtr profile)
        {
            profile = IntPtr.Zero;
            if (session == IntPtr.Zero || string.IsNullOrEmpty(exeFileName) || exeFileName.Length >= 2048) return false;
            try
            {
                Application app = new Application();
                app.Version = Version<Application>(4);
                int status = Entry<FindAppCall>(0xEEE566B2)(session, exeFileName, out profile, ref app);
                if (status == 0) return profile != IntPtr.Zero;
                if (status != ExecutableNotFound) return false;
                string name = "Pavise." + exeFileName;
                status = Entry<FindProfileCall>(0x7E4A9A0B)(session, name, out profile);
                if (status == ProfileNotFound)
                {
                    Profile created = new Profile();
                    created.Version = Version<Profile>(); created.Name = name;
                    status = Entry<CreateProfileCall>(0xCC176068)(session, ref created, out profile);
                }
                if (status != 0 || profile == IntPtr.Zero) return false;
                app = new Application();
                app.Version = Version<Application>(4);
                app.Name = exeFileName; app.Friendly = ""; app.Launcher = ""; app.Folder = ""; app.Command = "";
                return Entry<CreateAppCall>(0x4347A9DE)(session, profile, ref app) == 0;
            }
            catch { profile = IntPtr.Zero; return false; }
        }

        /// <summary>The current global profile, which the driver's global settings belong to.</summary>
        internal static bool TryGlobalProfile(IntPtr session, out IntPtr profile)
        {
            profile = IntPtr.Zero;
            try { return session != IntPtr.Zero && Entry<GlobalCall>(0x617BFF9F)(session, out profile) == 0 && profile != IntPtr.Zero; }
            catch { profile = IntPtr.Zero; return false; }
        }

        /// <summary>1 = user override found, 0 = absent, negative = NVAPI status or other error.</summary>
        internal static int TryGetDword(IntPtr session, IntPtr profile, uint id, out uint value)
        {
            value = 0;
            try
            {
                Setting s = NewSetting(id);
                int status = Entry<GetCall>(0x73BF8338)(session, profile, id, ref s);
                if (status == SettingNotFound) return 0;
                if (status != 0) return status < 0 ? status : -1;
                if (s.Id != id || s.Type != 0) return -1;
                if (s.Location != 0 || s.CurrentPredefined != 0) return 0;
                value = s.Value;
                return 1;
            }
            catch { return -1; }
        }

        internal static bool SetDword(IntPtr session, IntPtr profile, uint id, uint value, out int status)
        {
            status = -1;
            try
            {
                Setting s = NewSetting(id);
                s.Value = value;
                status = Entry<SetCall>(0x577DD202)(session, profile, ref s);
                return status == 0;
            }
            catch { return false; }
        }

        /// <summary>Deleting a setting that is already absent succeeds.</summary>
        internal static bool DeleteSetting(IntPtr session, IntPtr profile, uint id)
        {
            try
            {
                int status = Entry<DeleteCall>(0xE4A26362)(session, profile, id);
                return status == 0 || status == SettingNotFound;
            }
            catch { return false; }
        }

        /// <summary>
        /// "" when the driver knows the id as a DWORD setting of its global profile; otherwise a
        /// short reason.
        /// </summary>
        internal static string DwordSettingProblem(uint id)
        {
            IntPtr session;
            if (!TryOpenSession(out session)) return PerformancePolicy.Text("NVIDIA 驱动接口不可用", "NVIDIA driver interface unavailable");
            try
            {
                IntPtr global;
                if (!TryGlobalProfile(session, out global)) return PerformancePolicy.Text("无法读取全局配置", "Global profile unreadable");
                Setting s = NewSetting(id);
                int status = Entry<GetCall>(0x73BF8338)(session, global, id, ref s);
                if (status == SettingNotFound) return PerformancePolicy.Text("驱动不支持此设置", "Driver does not offer this setting");
                if (status != 0) return PerformancePolicy.Text("读取失败 ", "Read failed ") + status;
                return s.Type == 0 ? "" : PerformancePolicy.Text("不是 DWORD 设置", "Not a DWORD setting");
            }
            catch (Exception e) { return e.GetType().Name; }
            finally { CloseSession(session); }
        }
    }
}
