using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PaviseApp {
    /// <summary>
    /// One kernel DPC capture: a standalone system-logger ETW session (Windows 8+) with the DPC and
    /// image-load flags. DPC routines are attributed to the kernel image that contains them (from
    /// the image rundown), with per-driver CPU set, count and a duration histogram.
    /// </summary>
    internal sealed class InterruptAttribution {
        /// <summary>Upper edges of the DPC duration buckets in µs; the last one is open.</summary>
        internal static readonly double[] BucketUpperUs = { 2, 5, 10, 20, 50, 100, 200, 300, 500, 750, 1000, 2000, 5000, 10000, double.PositiveInfinity };

        const string SessionName = "Pavise IRQ Attribution";
        const uint RealTime = 0x100, SystemLogger = 0x02000000, FlagImageLoad = 0x4, FlagDpc = 0x20;
        const int ErrorAccessDenied = 5, ErrorAlreadyExists = 183;
        static readonly Guid PerfInfo = new Guid("ce1dbfb4-137e-4da6-87b0-3f59aa102cbc");
        static readonly Guid ImageProvider = new Guid("2cb15d1d-5fc1-11d2-abe1-00a0c911f518");

        sealed class Module { internal ulong Base, End; internal string File; }

        readonly object sync = new object();
        readonly List<Module> modules = new List<Module>();
        readonly Dictionary<string, DriverInterrupt> drivers = new Dictionary<string, DriverInterrupt>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<ulong, string> routineCache = new Dictionary<ulong, string>();
        readonly Native.EventRecordCallback callback;
        ulong session, consumer;
        IntPtr properties, loggerName;
        Thread pump;
        string failure = "";
        long events;

        internal InterruptAttribution() { callback = Receive; }

        internal static string StartFailureText(InterruptAttribution a) {
            return a == null || string.IsNullOrEmpty(a.failure) ? Lang.T("irqmove.nosession") : a.failure;
        }

        static IntPtr Props() {
            int size = Marshal.SizeOf(typeof(Native.EventTraceProperties));
            byte[] name = System.Text.Encoding.Unicode.GetBytes(SessionName + "\0");
            IntPtr p = Marshal.AllocHGlobal(size + name.Length);
            Marshal.Copy(new byte[size + name.Length], 0, p, size + name.Length);
            Native.EventTraceProperties prop = new Native.EventTraceProperties {
                WnodeBufferSize = (uint)(size + name.Length), WnodeFlags = 0x00020000u, WnodeClientContext = 1u,
                WnodeGuid = Guid.NewGuid(), BufferSize = 256, MinimumBuffers = 32, MaximumBuffers = 128, FlushTimer = 1,
                LogFileMode = RealTime | SystemLogger, EnableFlags = FlagImageLoad | FlagDpc, LoggerNameOffset = (uint)size
            };
            Marshal.StructureToPtr(prop, p, false);
            Marshal.Copy(name, 0, IntPtr.Add(p, size), name.Length);
            return p;
        }

        internal bool Start() {
            lock (sync) {
                if (session != 0) return true;
                // A standalone kernel session (system logger mode) exists from Windows 8 on.
                if (Environment.OSVersion.Version < new Version(6, 2)) { failure = Lang.T("irq.fail.nokernel"); Logger.Warn(Lang.T("log.interruptattribution.1")); return false; }
                properties = Props();
                int rc = Native.StartTrace(out session, SessionName, properties);
                if (rc != 0) {
                    session = 0;
                    if (rc == ErrorAlreadyExists) { failure = Lang.T("irq.probe.busy"); Logger.Warn(Lang.T("log.interruptattribution.9")); }
                    else if (rc == ErrorAccessDenied) failure = Lang.T("irq.fail.denied");
                    else { failure = Lang.T("irq.fail.start") + rc; Logger.Warn(Lang.T("log.interruptattribution.2") + rc); }
                    Free();
                    return false;
                }
                loggerName = Marshal.StringToHGlobalUni(SessionName);
                Native.EventTraceLogfile log = new Native.EventTraceLogfile {
                    LoggerName = loggerName,
                    // Real time, EVENT_RECORD callbacks, raw (QPC) timestamps.
                    ProcessTraceMode = 0x00000100u | 0x10000000u | 0x00001000u,
                    EventRecordCallback = Marshal.GetFunctionPointerForDelegate(callback)
                };
                consumer = Native.OpenTrace(ref log);
                if (consumer == ulong.MaxValue) {
                    int err = Marshal.GetLastWin32Error();
                    consumer = 0;
                    failure = Lang.T("irq.fail.open") + err;
                    Logger.Warn(Lang.T("log.interruptattribution.3") + err);
                    Native.ControlTrace(session, SessionName, properties, Native.ControlStop);
                    session = 0;
                    Free();
                    return false;
                }
                ulong opened = consumer;
                pump = new Thread(delegate() { Native.ProcessTrace(new ulong[] { opened }, 1, IntPtr.Zero, IntPtr.Zero); });
                pump.IsBackground = true;
                pump.Name = "Pavise.InterruptAttribution";
                pump.Start();
                return true;
            }
        }

        internal InterruptAttributionResult Stop() {
            InterruptAttributionResult r = new InterruptAttributionResult();
            ulong s;
            lock (sync) { s = session; session = 0; }
            if (s == 0) { r.Error = Lang.T("t.interruptattribution.4"); return r; }
            Native.ControlTrace(s, SessionName, properties, Native.ControlStop);
            Native.EventTraceProperties stats = (Native.EventTraceProperties)Marshal.PtrToStructure(properties, typeof(Native.EventTraceProperties));
            bool exited = pump == null || pump.Join(5000);
            if (consumer != 0) { Native.CloseTrace(consumer); consumer = 0; }
            if (!exited) exited = pump.Join(2000);
            lock (sync) {
                if (stats.EventsLost > 0 || stats.RealTimeBuffersLost > 0 || stats.LogBuffersLost > 0) {
                    r.Lossy = true;
                    Logger.Warn(string.Format(Lang.T("log.interruptattribution.lossy"), stats.EventsLost, stats.RealTimeBuffersLost + stats.LogBuffersLost));
                }
                // A pump still running may yet touch the tables: nothing from it is trusted.
                if (!exited) { r.Incomplete = true; r.Error = Lang.T("t.interruptattribution.5"); }
                else if (events == 0) r.Error = Lang.T("t.interruptattribution.6");
                else { r.Ok = true; r.Drivers = new List<DriverInterrupt>(drivers.Values); }
            }
            if (exited) Free();
            return r;
        }

        void Free() {
            if (properties != IntPtr.Zero) { Marshal.FreeHGlobal(properties); properties = IntPtr.Zero; }
            if (loggerName != IntPtr.Zero) { Marshal.FreeHGlobal(loggerName); loggerName = IntPtr.Zero; }
        }

        void Receive(ref Native.EventRecord record) {
            try {
                Guid provider = record.EventHeader.ProviderId;
                byte opcode = record.EventHeader.EventDescriptor.Opcode;
                int pointer = (record.EventHeader.Flags & 0x0020) != 0 ? 4 : 8;
                if (provider == ImageProvider && (opcode == 3 || opcode == 10)) Image(ref record, pointer);
                else if (provider == PerfInfo && (opcode == 66 || opcode == 68)) Dpc(ref record, pointer);
            } catch { }
        }

        static ulong Ptr(IntPtr data, int offset, int pointer) {
            return pointer == 8 ? (ulong)Marshal.ReadInt64(data, offset) : (uint)Marshal.ReadInt32(data, offset);
        }

        // Image_Load v2/v3: ImageBase, ImageSize, ProcessId, ... FileName at 3 pointers + 32.
        void Image(ref Native.EventRecord record, int pointer) {
            if (record.UserDataLength < 3 * pointer + 34) return;
            IntPtr data = record.UserData;
            if (Marshal.ReadInt32(data, 2 * pointer) != 0) return;   // kernel images only
            ulong start = Ptr(data, 0, pointer), size = Ptr(data, pointer, pointer);
            string file = Path.GetFileName(Marshal.PtrToStringUni(IntPtr.Add(data, 3 * pointer + 32)) ?? "");
            if (start == 0 || size == 0 || file.Length == 0) return;
            lock (sync) { modules.Add(new Module { Base = start, End = start + size, File = file }); routineCache.Clear(); }
        }

        // DPC / ThreadedDPC: InitialTime (QPC at entry), Routine. The event time is the exit.
        void Dpc(ref Native.EventRecord record, int pointer) {
            if (record.UserDataLength < 8 + pointer) return;
            long initial = Marshal.ReadInt64(record.UserData, 0);
            ulong routine = Ptr(record.UserData, 8, pointer);
            double us = (record.EventHeader.TimeStamp - initial) * 1000000.0 / Stopwatch.Frequency;
            if (us < 0) us = 0;
            int cpu = (int)(record.BufferContext & 0xFFFF);
            lock (sync) {
                events++;
                string file;
                if (!routineCache.TryGetValue(routine, out file)) {
                    file = null;
                    foreach (Module m in modules) if (routine >= m.Base && routine < m.End) { file = m.File; break; }
                    routineCache[routine] = file;
                }
                if (file == null) return;
                DriverInterrupt d;
                if (!drivers.TryGetValue(file, out d)) drivers[file] = d = new DriverInterrupt { Driver = file };
                d.Dpc++;
                if (cpu < 64) d.CpuMask |= 1UL << cpu; else d.CpuMaskTruncated = true;
                int bucket = 0;
                while (bucket < BucketUpperUs.Length - 1 && us > BucketUpperUs[bucket]) bucket++;
                d.DpcBuckets[bucket]++;
                if (us > d.DpcMaxUs) d.DpcMaxUs = us;
                if (us > 1000) d.DpcOver1Ms++;
            }
        }
    }
}
