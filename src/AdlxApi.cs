using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PaviseApp
{
    /// <summary>
    /// AMD ADLX through amdadlx64.dll. ADLX hands out C interfaces whose first field is a vtable;
    /// methods are called by slot, in the order of the SDK's C vtable declarations. The system
    /// interface is initialised once and kept for the process lifetime.
    /// </summary>
    internal static class AdlxApi
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetPtr(IntPtr self, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetPtrForGpu(IntPtr self, IntPtr gpu, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetBoolForGpu(IntPtr self, IntPtr gpu, out byte value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Query(IntPtr self, [MarshalAs(UnmanagedType.LPWStr)] string iid, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int ReleaseCall(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint UIntCall(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int AtCall(IntPtr self, uint location, out IntPtr item);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetInt(IntPtr self, out int value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetInt(IntPtr self, int value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetBool(IntPtr self, out byte value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetBool(IntPtr self, byte value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetRange(IntPtr self, out AdlxIntRange range);

        [DllImport("amdadlx64.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int ADLXQueryFullVersion(out ulong version);
        [DllImport("amdadlx64.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int ADLXInitialize(ulong version, out IntPtr system);

        // IADLXSystem: GetGPUs 1, GetGPUTuningServices 8. IADLXGPUList: Begin 5, End 6, At_GPUList 11.
        // IADLXGPU: Type 5, PNPString 9. Every ADLX interface: Release 1, QueryInterface 2.
        const int SystemGpus = 1, SystemTuning = 8, ListBegin = 5, ListEnd = 6, ListAt = 11, GpuTypeSlot = 5, GpuPnp = 9;
        const int Release = 1, QueryInterface = 2;
        // IADLXGPUTuningServices: IsSupportedManualGFXTuning 8, IsSupportedManualPowerTuning 11,
        // GetManualGFXTuning 14, GetManualPowerTuning 17; IADLXGPUTuningServices1 adds
        // GetSmartAccessMemory 18.
        const int SupportsGfx = 8, SupportsPower = 11, ManualGfx = 14, ManualPower = 17, SmartAccessMemory = 18;
        // IADLXManualPowerTuning: GetPowerLimitRange 3, GetPowerLimit 4, SetPowerLimit 5.
        // IADLXManualGraphicsTuning2: GetGPUMinFrequencyRange 3, GetGPUMinFrequency 4,
        // SetGPUMinFrequency 5, GetGPUMaxFrequency 7. IADLXSmartAccessMemory: IsSupported 3,
        // IsEnabled 4, SetEnabled 5.
        const int RangeSlot = 3, GetSlot = 4, SetSlot = 5, MaxFrequency = 7;

        static readonly object gate = new object();
        static IntPtr system;

        static T Slot<T>(IntPtr instance, int index) where T : class
        {
            IntPtr table = Marshal.ReadIntPtr(instance);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(table, index * IntPtr.Size), typeof(T));
        }
        static void Free(IntPtr instance) { if (instance != IntPtr.Zero) Slot<ReleaseCall>(instance, Release)(instance); }

        /// <summary>True once ADLX has initialised in this process.</summary>
        internal static bool Available
        {
            get
            {
                lock (gate)
                {
                    if (system != IntPtr.Zero) return true;
                    try
                    {
                        ulong version; IntPtr created;
                        if (ADLXQueryFullVersion(out version) == 0 && ADLXInitialize(version, out created) == 0) system = created;
                    }
                    catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is BadImageFormatException) { }
                    return system != IntPtr.Zero;
                }
            }
        }

        /// <summary>Each returned GPU holds a reference; give the array back to ReleaseAll. Null on failure.</summary>
        internal static IntPtr[] GetGpus()
        {
            if (!Available) return null;
            IntPtr list = IntPtr.Zero;
            var gpus = new List<IntPtr>();
            try
            {
                if (Slot<GetPtr>(system, SystemGpus)(system, out list) != 0 || list == IntPtr.Zero) return null;
                uint first = Slot<UIntCall>(list, ListBegin)(list), last = Slot<UIntCall>(list, ListEnd)(list);
                for (uint i = first; i < last; i++)
                {
                    IntPtr gpu;
                    if (Slot<AtCall>(list, ListAt)(list, i, out gpu) != 0 || gpu == IntPtr.Zero) { ReleaseAll(gpus.ToArray()); return null; }
                    gpus.Add(gpu);
                }
                return gpus.ToArray();
            }
            catch { ReleaseAll(gpus.ToArray()); return null; }
            finally { if (list != IntPtr.Zero) Free(list); }
        }

        internal static void ReleaseAll(IntPtr[] gpus)
        {
            if (gpus == null) return;
            foreach (IntPtr gpu in gpus) try { Free(gpu); } catch { }
        }

        internal static string GpuPnpString(IntPtr gpu)
        {
            IntPtr text;
            return Slot<GetPtr>(gpu, GpuPnp)(gpu, out text) == 0 && text != IntPtr.Zero ? Marshal.PtrToStringAnsi(text) : null;
        }

        /// <summary>ADLX_GPU_TYPE: 1 integrated, 2 discrete; -1 when unreadable.</summary>
        internal static int GpuType(IntPtr gpu)
        {
            int type;
            return Slot<GetInt>(gpu, GpuTypeSlot)(gpu, out type) == 0 ? type : -1;
        }

        /// <summary>
        /// Runs use with the typed interface that a GPU tuning service method returns, when the
        /// GPU supports it; false when unsupported or on any failure.
        /// </summary>
        static bool WithTuning(IntPtr gpu, int supportSlot, int getSlot, string iid, bool extended, Func<IntPtr, bool> use)
        {
            if (!Available || gpu == IntPtr.Zero) return false;
            IntPtr services = IntPtr.Zero, serviceIface = IntPtr.Zero, raw = IntPtr.Zero, typed = IntPtr.Zero;
            try
            {
                if (Slot<GetPtr>(system, SystemTuning)(system, out services) != 0 || services == IntPtr.Zero) return false;
                IntPtr target = services;
                if (extended)
                {
                    if (Slot<Query>(services, QueryInterface)(services, "IADLXGPUTuningServices1", out serviceIface) != 0 || serviceIface == IntPtr.Zero) return false;
                    target = serviceIface;
                }
                if (supportSlot >= 0)
                {
                    byte supported;
                    if (Slot<GetBoolForGpu>(target, supportSlot)(target, gpu, out supported) != 0 || supported == 0) return false;
                }
                if (Slot<GetPtrForGpu>(target, getSlot)(target, gpu, out raw) != 0 || raw == IntPtr.Zero) return false;
                if (iid == null) { typed = raw; raw = IntPtr.Zero; }
                else if (Slot<Query>(raw, QueryInterface)(raw, iid, out typed) != 0 || typed == IntPtr.Zero) return false;
                return use(typed);
            }
            catch { return false; }
            finally { Free(typed); Free(raw); Free(serviceIface); Free(services); }
        }

        internal static bool PowerLimitGet(IntPtr gpu, out bool available, out int current, out int maximum)
        {
            bool ok = false; int value = 0, max = 0;
            bool reached = WithTuning(gpu, SupportsPower, ManualPower, "IADLXManualPowerTuning", false, tuning =>
            {
                AdlxIntRange range;
                ok = Slot<GetRange>(tuning, RangeSlot)(tuning, out range) == 0 && Slot<GetInt>(tuning, GetSlot)(tuning, out value) == 0;
                max = range.Max;
                return ok;
            });
            available = reached && ok; current = value; maximum = max;
            return reached || Available;
        }

        internal static bool PowerLimitSet(IntPtr gpu, int value)
        {
            return WithTuning(gpu, SupportsPower, ManualPower, "IADLXManualPowerTuning", false,
                tuning => Slot<SetInt>(tuning, SetSlot)(tuning, value) == 0);
        }

        /// <summary>current is the minimum-frequency setting, requested the maximum-frequency setting.</summary>
        internal static bool GfxMinGet(IntPtr gpu, out bool available, out int current, out int requested, out AdlxIntRange range)
        {
            bool ok = false; int minimum = 0, maximum = 0; AdlxIntRange limits = new AdlxIntRange();
            bool reached = WithTuning(gpu, SupportsGfx, ManualGfx, "IADLXManualGraphicsTuning2", false, tuning =>
            {
                ok = Slot<GetRange>(tuning, RangeSlot)(tuning, out limits) == 0 && Slot<GetInt>(tuning, GetSlot)(tuning, out minimum) == 0 &&
                    Slot<GetInt>(tuning, MaxFrequency)(tuning, out maximum) == 0;
                return ok;
            });
            available = reached && ok; current = minimum; requested = maximum; range = limits;
            return reached || Available;
        }

        internal static bool GfxMinSet(IntPtr gpu, int value)
        {
            return WithTuning(gpu, SupportsGfx, ManualGfx, "IADLXManualGraphicsTuning2", false,
                tuning => Slot<SetInt>(tuning, SetSlot)(tuning, value) == 0);
        }

        /// <summary>Smart Access Memory of one GPU; false when ADLX cannot tell.</summary>
        internal static bool SamRead(IntPtr gpu, out bool supported, out bool enabled)
        {
            bool s = false, e = false;
            bool ok = WithTuning(gpu, -1, SmartAccessMemory, null, true, sam =>
            {
                byte value;
                if (Slot<GetBool>(sam, RangeSlot)(sam, out value) != 0) return false;
                s = value != 0;
                if (s && Slot<GetBool>(sam, GetSlot)(sam, out value) != 0) return false;
                e = s && value != 0;
                return true;
            });
            supported = s; enabled = e;
            return ok;
        }

        internal static bool SamWrite(IntPtr gpu, bool enable)
        {
            return WithTuning(gpu, -1, SmartAccessMemory, null, true,
                sam => Slot<SetBool>(sam, SetSlot)(sam, (byte)(enable ? 1 : 0)) == 0);
        }
    }
}
