using System;
using System.Runtime.InteropServices;

// Windows Core Audio (MMDevice and WASAPI) COM declarations shared by the laboratory audio
// backends. A derived COM interface repeats its base methods, in vtable order.
namespace PaviseApp.Interop
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct PropertyKey
    {
        internal Guid Format; internal int Id;
        internal PropertyKey(string format, int id) { Format = new Guid(format); Id = id; }
    }

    /// <summary>
    /// PROPVARIANT (24 bytes on x64, 16 on x86): VT_EMPTY 0, VT_UI4 19, VT_LPWSTR 31, VT_CLSID 72.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct PropVariant
    {
        [FieldOffset(0)] internal ushort Type;
        [FieldOffset(8)] internal uint UInt32;
        [FieldOffset(8)] internal IntPtr Pointer;
        [FieldOffset(16)] internal IntPtr Reserved;
    }

    [ComImport, Guid("A95664D2-9614-4F35-A746-DE8DB63617E6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMMDeviceEnumerator
    {
        [PreserveSig] int EnumAudioEndpoints(int dataFlow, int stateMask, out IntPtr devices);
        [PreserveSig] int GetDefaultAudioEndpoint(int dataFlow, int role, out IMMDevice device);
        [PreserveSig] int GetDevice([MarshalAs(UnmanagedType.LPWStr)] string id, out IMMDevice device);
        [PreserveSig] int RegisterEndpointNotificationCallback(IMMNotificationClient client);
        [PreserveSig] int UnregisterEndpointNotificationCallback(IMMNotificationClient client);
    }

    [ComImport, Guid("D666063F-1587-4E43-81F1-B948E807363F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMMDevice
    {
        [PreserveSig] int Activate(ref Guid iid, int context, IntPtr parameters, [MarshalAs(UnmanagedType.IUnknown)] out object result);
        [PreserveSig] int OpenPropertyStore(int access, out IPropertyStore store);
        [PreserveSig] int GetId([MarshalAs(UnmanagedType.LPWStr)] out string id);
        [PreserveSig] int GetState(out int state);
    }

    [ComImport, Guid("886D8EEB-8CF2-4446-8D02-CDBA1DBDCF99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertyStore
    {
        [PreserveSig] int GetCount(out int count);
        [PreserveSig] int GetAt(int index, out PropertyKey key);
        [PreserveSig] int GetValue(ref PropertyKey key, out PropVariant value);
        [PreserveSig] int SetValue(ref PropertyKey key, ref PropVariant value);
        [PreserveSig] int Commit();
    }

    [ComImport, Guid("7991EEC9-7E89-4D85-8390-6C703CEC60C0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMMNotificationClient
    {
        void OnDeviceStateChanged([MarshalAs(UnmanagedType.LPWStr)] string id, int state);
        void OnDeviceAdded([MarshalAs(UnmanagedType.LPWStr)] string id);
        void OnDeviceRemoved([MarshalAs(UnmanagedType.LPWStr)] string id);
        void OnDefaultDeviceChanged(int dataFlow, int role, [MarshalAs(UnmanagedType.LPWStr)] string id);
        void OnPropertyValueChanged([MarshalAs(UnmanagedType.LPWStr)] string id, PropertyKey key);
    }

    [ComImport, Guid("7ED4EE07-8E67-4CD4-8C1A-2B7A5987AD42"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioClient3
    {
        void Initialize(int shareMode, uint flags, long bufferDuration, long periodicity, IntPtr format, IntPtr session);
        uint GetBufferSize();
        long GetStreamLatency();
        uint GetCurrentPadding();
        [PreserveSig] int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closest);
        IntPtr GetMixFormat();
        void GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        void Start();
        void Stop();
        void Reset();
        void SetEventHandle(IntPtr handle);
        [return: MarshalAs(UnmanagedType.IUnknown)] object GetService(ref Guid iid);
        bool IsOffloadCapable(int category);
        void SetClientProperties(IntPtr properties);
        void GetBufferSizeLimits(IntPtr format, bool eventDriven, out long minimum, out long maximum);
        void GetSharedModeEnginePeriod(IntPtr format, out uint defaultFrames, out uint fundamentalFrames, out uint minimumFrames, out uint maximumFrames);
        void GetCurrentSharedModeEnginePeriod(out IntPtr format, out uint currentFrames);
        void InitializeSharedAudioStream(uint flags, uint periodFrames, IntPtr format, IntPtr session);
    }

    [ComImport, Guid("F294ACFC-3146-4483-A7BF-ADDCA7C260E2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioRenderClient
    {
        IntPtr GetBuffer(uint frames);
        void ReleaseBuffer(uint frames, uint flags);
    }

    internal static class CoreAudio
    {
        internal const int Render = 0, Console = 0, StateActive = 1, ClsctxAll = 0x17, ReadOnly = 0, ReadWrite = 2;
        internal const ushort VtEmpty = 0, VtUInt32 = 19, VtString = 31, VtClsid = 72;
        internal static readonly PropertyKey FriendlyName = new PropertyKey("a45c254e-df1c-4efd-8020-67d146a850e0", 14);
        internal static readonly PropertyKey EnumeratorName = new PropertyKey("a45c254e-df1c-4efd-8020-67d146a850e0", 24);
        internal static readonly PropertyKey DisableSysFx = new PropertyKey("1da5d803-d492-4edd-8c23-e0c0ffee7f0e", 5);

        /// <summary>
        /// Throws COMException for a failed HRESULT; a missing COM class throws too. Outside
        /// Windows there is no COM runtime (Mono aborts on the activation), so it throws first.
        /// </summary>
        internal static IMMDeviceEnumerator Enumerator()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("Core Audio requires Windows");
            Type type = Type.GetTypeFromCLSID(new Guid("BCDE0395-E52F-467C-8E3D-C4579291692E"), true);
            return (IMMDeviceEnumerator)Activator.CreateInstance(type);
        }

        internal static void Check(int result) { if (result < 0) Marshal.ThrowExceptionForHR(result); }

        /// <summary>
        /// Reads a string, CLSID or UInt32 value as text (null when empty) and frees what the
        /// store allocated.
        /// </summary>
        internal static string Text(IPropertyStore store, PropertyKey key, out ushort type)
        {
            PropVariant value;
            Check(store.GetValue(ref key, out value));
            type = value.Type;
            switch (value.Type)
            {
                case VtString:
                    try { return Marshal.PtrToStringUni(value.Pointer); } finally { Marshal.FreeCoTaskMem(value.Pointer); }
                case VtClsid:
                    try { return ((Guid)Marshal.PtrToStructure(value.Pointer, typeof(Guid))).ToString("B"); } finally { Marshal.FreeCoTaskMem(value.Pointer); }
                case VtUInt32: return value.UInt32.ToString(System.Globalization.CultureInfo.InvariantCulture);
                default: return null;
            }
        }

        internal static void Release(object value) { if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value); }
    }
}
