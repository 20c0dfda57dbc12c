using System;
using System.Runtime.InteropServices;

namespace PaviseApp
{
    /// <summary>
    /// GmIntelEnduranceV1: for the match, Endurance Gaming (the driver's battery frame limit) is
    /// turned off on each Intel graphics adapter through the Intel Graphics Control Library
    /// (ControlLib.dll). The originals ("control,mode" per adapter, in enumeration order) wait in
    /// the recovery record IntelEnduranceSnap until written back.
    /// </summary>
    internal static class IntelEnduranceTweak
    {
        internal const string RecordKey = "IntelEnduranceSnap";
        const uint EnduranceGaming = 1, CustomValue = 5;
        static readonly object gate = new object();

        [StructLayout(LayoutKind.Sequential)]
        struct InitArgs { internal uint Size; internal byte Version; internal uint AppVersion, Flags, SupportedVersion; internal Guid ApplicationId; }
        /// <summary>ctl_3d_feature_getset_t; Value is the unused 8-byte value union.</summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Feature { internal uint Size; internal byte Version; internal uint FeatureType; internal IntPtr ApplicationName; internal sbyte ApplicationNameLength; internal byte Set; internal uint ValueType; internal long Value; internal int CustomValueSize; internal IntPtr Custom; }

        [DllImport("ControlLib.dll", CallingConvention = CallingConvention.Cdecl)] static extern uint ctlInit(ref InitArgs args, out IntPtr api);
        [DllImport("ControlLib.dll", CallingConvention = CallingConvention.Cdecl)] static extern uint ctlClose(IntPtr api);
        [DllImport("ControlLib.dll", CallingConvention = CallingConvention.Cdecl)] static extern uint ctlEnumerateDevices(IntPtr api, ref uint count, [Out] IntPtr[] devices);
        [DllImport("ControlLib.dll", CallingConvention = CallingConvention.Cdecl)] static extern uint ctlGetSet3DFeature(IntPtr device, ref Feature feature);

        /// <summary>An original waits to be written back.</summary>
        internal static bool Pending { get { return Settings.LoadStr(RecordKey, "").Length != 0; } }

        /// <summary>True applied (or already off), false failed, null a machine without a battery, where it has no effect.</summary>
        internal static bool? Apply()
        {
            lock (gate)
            {
                // A record left from an earlier run is written back first, so its original is not lost.
                if (Pending && !Restore(true)) return false;
                bool desktop = false;
                bool applied = Session(devices => {
                    string[] originals = new string[devices.Length];
                    uint[] control = new uint[devices.Length], mode = new uint[devices.Length];
                    for (int i = 0; i < devices.Length; i++)
                    {
                        if (!Access(devices[i], false, ref control[i], ref mode[i])) { Logger.Warn(Lang.T("log.intelend.1")); return false; }
                        originals[i] = control[i] + "," + mode[i];
                    }
                    if (Array.TrueForAll(control, c => c == 0)) return true;
                    if (!Native.HasSystemBattery()) return desktop = true;
                    if (!Settings.SaveStrDurable(RecordKey, string.Join(";", originals))) return false;
                    for (int i = 0; i < devices.Length; i++)
                    {
                        uint off = 0;
                        if (control[i] != 0 && !Access(devices[i], true, ref off, ref mode[i])) { Logger.Warn(Lang.T("log.intelend.2")); return false; }
                    }
                    Logger.Info(Lang.T("log.intelend.3"));
                    return true;
                });
                return applied && desktop ? (bool?)null : applied;
            }
        }

        /// <summary>Writes the recorded originals back; leftover names a record from an earlier run. True when no record is left.</summary>
        internal static bool Restore(bool leftover)
        {
            lock (gate)
            {
                string[] originals = Settings.LoadStr(RecordKey, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (originals.Length == 0) return true;
                bool restored = Session(devices => {
                    if (devices.Length != originals.Length) return false;
                    for (int i = 0; i < devices.Length; i++)
                    {
                        string[] pair = originals[i].Split(',');
                        uint control, mode;
                        if (pair.Length != 2 || !uint.TryParse(pair[0], out control) || !uint.TryParse(pair[1], out mode) || !Access(devices[i], true, ref control, ref mode)) return false;
                    }
                    return Settings.SaveStrDurable(RecordKey, "");
                });
                if (restored) Logger.Info(Lang.T(leftover ? "log.intelend.6" : "log.intelend.5")); else Logger.Warn(Lang.T("log.intelend.4"));
                return restored;
            }
        }

        /// <summary>One library session over the Intel adapters; a missing library is logged as set.intel.none.</summary>
        static bool Session(Func<IntPtr[], bool> work)
        {
            IntPtr api = IntPtr.Zero;
            try
            {
                InitArgs args = new InitArgs { Size = (uint)Marshal.SizeOf(typeof(InitArgs)), AppVersion = 0x00010001 };
                uint count = 0;
                if (ctlInit(ref args, out api) != 0 || ctlEnumerateDevices(api, ref count, null) != 0 || count == 0) return false;
                IntPtr[] devices = new IntPtr[count];
                return ctlEnumerateDevices(api, ref count, devices) == 0 && work(devices);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { Logger.Warn(Lang.T("set.intel.none")); return false; }
            finally { if (api != IntPtr.Zero) ctlClose(api); }
        }

        /// <summary>Gets or sets ctl_endurance_gaming_t (control off/on/auto, mode) of one adapter.</summary>
        static bool Access(IntPtr device, bool set, ref uint control, ref uint mode)
        {
            IntPtr buffer = Marshal.AllocHGlobal(8);
            try
            {
                Marshal.WriteInt32(buffer, 0, (int)control);
                Marshal.WriteInt32(buffer, 4, (int)mode);
                Feature feature = new Feature { Size = (uint)Marshal.SizeOf(typeof(Feature)), FeatureType = EnduranceGaming, Set = set ? (byte)1 : (byte)0, ValueType = CustomValue, CustomValueSize = 8, Custom = buffer };
                if (ctlGetSet3DFeature(device, ref feature) != 0) return false;
                control = (uint)Marshal.ReadInt32(buffer, 0);
                mode = (uint)Marshal.ReadInt32(buffer, 4);
                return true;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }
}
