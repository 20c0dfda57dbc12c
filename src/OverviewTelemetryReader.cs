/*
 * Gathers machine telemetry for an overview display: a hardware description read once, and
 * repeated samples of CPU, memory and GPU 3D load. ReadHardware fills a process-wide cache once
 * from the registry, kernel32 calls and a time-limited WMI query. It then returns a copy with the
 * GPU and current display mode added on each call. Sample must be called repeatedly, because CPU
 * and GPU percentages come from differences between consecutive readings. The first reading after
 * construction, ResetCounters or a failure therefore gives null. GPU load comes from a PDH query
 * kept open between samples, gated by a shared sampling budget and reduced to the busiest 3D
 * engine, while Dispose closes the query and frees its native buffer.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PaviseApp
{
    /// <summary>
    /// Instance state is guarded by gate. GPU sampling also holds the budget's Sync lock, which is
    /// only reached through Sample and so is always taken after gate.
    /// </summary>
    internal sealed class OverviewTelemetryReader : IDisposable
    {
        /// <summary>
        /// Set as the GPU usage description on every snapshot; Sample appends the current GPU
        /// detail on a new line below it when there is one.
        /// </summary>
        internal const string GpuScopeDescription = "Busiest 3D engine across all adapters";
        /// <summary>
        /// PDH status codes checked against call results and per-item statuses; PdhMoreData is the
        /// expected answer to a size query made without a buffer.
        /// </summary>
        private const uint PdhMoreData = 0x800007D2u;
        private const uint PdhNoData = 0x800007D5u;
        private const uint PdhNoInstance = 0x800007D1u;
        /// <summary>
        /// Format flags that ask for doubles and no clamping at 100, so AggregateGpu3D applies its
        /// own caps.
        /// </summary>
        private const uint PdhDouble = 0x00000200u;
        private const uint PdhNoCap100 = 0x00008000u;
        /// <summary>
        /// Upper bound of 4 MiB for the counter array buffer; a larger size request is treated as a
        /// failure instead of being allocated.
        /// </summary>
        private const uint MaximumGpuBuffer = 4194304u;
        /// <summary>
        /// Hardware facts shared by every instance, filled once under hardwareGate and handed out
        /// only as copies.
        /// </summary>
        private static OverviewHardwareInfo cachedHardware;
        private static readonly object hardwareGate = new object();
        private readonly object gate = new object();
        /// <summary>
        /// Decides whether a GPU sample may be taken and is told about failures; the parameterless
        /// constructor shares one budget across instances.
        /// </summary>
        private readonly OverviewGpuSamplingBudget gpuBudget;
        /// <summary>
        /// Last GPU status and detail text, rewritten on each SampleGpu call and copied into the
        /// snapshot.
        /// </summary>
        private string gpuUsageStatus;
        private string gpuUsageDetail;
        /// <summary>
        /// cpuPrimed and gpuPrimed mark that a previous reading exists, so the next sample can form
        /// a delta.
        /// </summary>
        private bool disposed, cpuPrimed, gpuPrimed;
        /// <summary>
        /// Cumulative system times from the last successful GetSystemTimes call.
        /// </summary>
        private ulong previousIdle, previousKernel, previousUser;
        /// <summary>
        /// Open PDH query and counter, both zero while no query is open; gpuBuffer belongs to this
        /// instance, is reused across samples and is freed only in Dispose.
        /// </summary>
        private IntPtr gpuQuery, gpuCounter, gpuBuffer;
        private uint gpuBufferCapacity;

        /// <summary>
        /// Mirrors the MEMORYSTATUSEX layout; Length must hold the struct size before
        /// GlobalMemoryStatusEx is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatus
        {
            internal uint Length, Load;
            internal ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile;
            internal ulong TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
        }

        /// <summary>
        /// Mirrors the display form of DEVMODEW with fixed 32-character name fields; Size must be
        /// set before EnumDisplaySettingsW fills it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DisplayMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            internal string DeviceName;
            internal ushort SpecVersion, DriverVersion, Size, DriverExtra;
            internal int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
            internal short Color, Duplex, YResolution, TTOption, Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            internal string FormName;
            internal ushort LogPixels;
            internal int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
            internal int ICMMethod, ICMIntent, MediaType, DitherType, Reserved1, Reserved2;
            internal int PanningWidth, PanningHeight;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus memory);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetPhysicallyInstalledSystemMemory(out ulong kilobytes);

        [DllImport("kernel32.dll")]
        private static extern uint GetActiveProcessorCount(ushort group);

        [DllImport("kernel32.dll")]
        private static extern ushort GetActiveProcessorGroupCount();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetLogicalProcessorInformationEx(int relationship, IntPtr buffer, ref uint bytes);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettingsW(string device, int mode, ref DisplayMode value);

        /// <summary>
        /// Matches a PDH formatted value with a double result. Sequential layout pads Value to
        /// offset 8, and PdhValueItem puts the instance-name pointer in front, which fixes the
        /// pitch used to walk the array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PdhValue { internal uint Status; internal double Value; }
        [StructLayout(LayoutKind.Sequential)]
        private struct PdhValueItem { internal IntPtr Name; internal PdhValue Value; }
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern uint PdhOpenQueryW(string dataSource, IntPtr userData, out IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern uint PdhAddEnglishCounterW(IntPtr query, string path, IntPtr userData, out IntPtr counter);
        [DllImport("pdh.dll")]
        private static extern uint PdhCollectQueryData(IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern uint PdhGetFormattedCounterArrayW(IntPtr counter, uint format, ref uint bytes, ref uint count, IntPtr buffer);
        [DllImport("pdh.dll")]
        private static extern uint PdhCloseQuery(IntPtr query);

        /// <summary>
        /// Every reader built this way shares the one OverviewGpuSamplingBudget.Shared object.
        /// </summary>
        internal OverviewTelemetryReader() : this(OverviewGpuSamplingBudget.Shared) { }

        internal OverviewTelemetryReader(OverviewGpuSamplingBudget gpuBudget)
        {
            this.gpuBudget = gpuBudget;
        }

        internal OverviewHardwareInfo ReadHardware(string displayDeviceName)
        {
            // Only the disposed check runs under gate, because the rest of ReadHardware touches no
            // instance state.
            lock (gate) ThrowIfDisposed();
            OverviewHardwareInfo info;
            lock (hardwareGate)
            {
                // The first caller pays for the registry, kernel and WMI reads, including a WMI
                // wait of up to 1800 ms; later callers reuse the result.
                if (cachedHardware == null) cachedHardware = ReadStaticHardware();
                // Copied so the per-call GPU and display fields set below never change the cached
                // object.
                info = CopyHardware(cachedHardware);
            }

            // GPU name and memory are read on every call and overwrite the copy only when a result
            // comes back.
            OverviewGpuInfo gpu = OverviewGpuReader.Read();
            if (gpu != null) { info.GpuName = gpu.Name; info.GpuMemoryBytes = gpu.MemoryBytes; }
            try
            {
                DisplayMode mode = new DisplayMode();
                mode.Size = (ushort)Marshal.SizeOf(typeof(DisplayMode));
                // Mode -1 asks for the current settings, and a null or blank device name falls
                // back to the display of the calling thread.
                if (EnumDisplaySettingsW(string.IsNullOrWhiteSpace(displayDeviceName) ? null : displayDeviceName, -1, ref mode))
                {
                    info.DisplayWidth = Math.Max(0, mode.PelsWidth);
                    info.DisplayHeight = Math.Max(0, mode.PelsHeight);
                    // A frequency of 0 or 1 is reported as 0.
                    info.DisplayRefreshRate = mode.DisplayFrequency > 1 ? mode.DisplayFrequency : 0;
                }
            }
            catch { }
            return info;
        }

        internal OverviewResourceSnapshot Sample()
        {
            lock (gate)
            {
                ThrowIfDisposed();
                var snapshot = new OverviewResourceSnapshot
                {
                    GpuUsageDescription = GpuScopeDescription
                };
                // CPU, memory and GPU are read in that order, each failing on its own, so a failed
                // part only leaves its fields at their defaults.
                snapshot.CpuPercent = SampleCpu();
                try
                {
                    var memory = new MemoryStatus
                    {
                        Length = (uint)Marshal.SizeOf(typeof(MemoryStatus))
                    };
                    // Used memory is only set when total is non-zero and available does not exceed
                    // it, so the subtraction cannot wrap; for example, 16 GiB total with 6 GiB
                    // available gives 10 GiB used.
                    if (GlobalMemoryStatusEx(ref memory) &&
                        memory.TotalPhysical != 0UL &&
                        memory.AvailablePhysical <= memory.TotalPhysical)
                    {
                        snapshot.TotalMemoryBytes = memory.TotalPhysical;
                        snapshot.UsedMemoryBytes = memory.TotalPhysical -
                            memory.AvailablePhysical;
                    }
                }
                catch
                {
                }
                snapshot.GpuPercent = SampleGpu();
                snapshot.GpuUsageStatus = gpuUsageStatus;
                if (!string.IsNullOrEmpty(gpuUsageDetail))
                    snapshot.GpuUsageDescription += "\r\n" + gpuUsageDetail;
                return snapshot;
            }
        }

        internal void ResetCounters()
        {
            lock (gate)
            {
                ThrowIfDisposed();
                // Forgets the previous readings, so the next CPU and GPU samples each return null
                // while they prime again; the open PDH query is kept.
                cpuPrimed = gpuPrimed = false;
            }
        }

        /// <summary>
        /// Returns null whenever there is no usable delta: on the first call after priming is
        /// cleared, when a counter goes backwards, when the call fails or throws, or on a machine
        /// with more than one processor group.
        /// </summary>
        private double? SampleCpu()
        {
            try
            {
                // Multi-group machines get no CPU percentage, and the stored readings and priming
                // flag are left as they are.
                if (GetActiveProcessorGroupCount() > 1) return null;
                ulong idle, kernel, user;
                if (!GetSystemTimes(out idle, out kernel, out user))
                {
                    cpuPrimed = false;
                    return null;
                }
                double? value = null;
                // A counter below its stored value yields no percent, but the new values are still
                // stored so the next call can use them.
                if (cpuPrimed && idle >= previousIdle && kernel >= previousKernel && user >= previousUser)
                    value = CpuPercentFromDeltas(idle - previousIdle, kernel - previousKernel,
                        user - previousUser);
                previousIdle = idle;
                previousKernel = kernel;
                previousUser = user;
                cpuPrimed = true;
                return value;
            }
            catch
            {
                cpuPrimed = false;
                return null;
            }
        }

        /// <summary>
        /// Kernel time includes idle time, so the busy share is 1 - idle / (kernel + user). For
        /// example, idle 600, kernel 800 and user 200 give a total of 1000 and a result of 40. Idle
        /// above kernel, a sum that would overflow or a zero total all give null.
        /// </summary>
        internal static double? CpuPercentFromDeltas(ulong idleDelta, ulong kernelDelta, ulong userDelta)
        {
            if (idleDelta > kernelDelta ||
                kernelDelta > ulong.MaxValue - userDelta)
                return null;
            ulong total = kernelDelta + userDelta;
            if (total == 0UL || idleDelta > total)
                return null;
            return Math.Max(0.0, Math.Min(100.0,
                100.0 * (1.0 - ((double)idleDelta / total))));
        }

        /// <summary>
        /// Each call either opens the query, collects one reading or reads the formatted array.
        /// Utilization needs two collections, so the first good collect after opening, resetting or
        /// a failure only primes and returns null.
        /// </summary>
        private double? SampleGpu()
        {
            lock (gpuBudget.Sync)
            {
                // Status and detail start empty so that no message from a previous call survives.
                gpuUsageStatus = gpuUsageDetail = null;
                bool blocked;
                // The budget is told whether this is an initial open; it may fill the detail and
                // report whether sampling is blocked or only waiting for a retry.
                if (!gpuBudget.CanSample(gpuQuery == IntPtr.Zero, out gpuUsageDetail, out blocked))
                {
                    gpuUsageStatus = blocked ? PerformancePolicy.Text("读取暂停", "Sampling paused") :
                        PerformancePolicy.Text("等待重试", "Retry pending");
                    return null;
                }
                // Any detail the budget gave when it allowed the sample is dropped.
                gpuUsageDetail = null;
                // Stays true until the query and counter exist, so an exception while opening is
                // reported as an initialization failure, and that failure closes the half-opened
                // query.
                bool initialRead = gpuQuery == IntPtr.Zero;
                string stage = "PdhOpenQuery";
                try
                {
                    if (initialRead)
                    {
                        uint status = PdhOpenQueryW(null, IntPtr.Zero, out gpuQuery);
                        if (status != 0u || gpuQuery == IntPtr.Zero)
                            return GpuReadFailed(true, stage, status == 0u ? "empty-query" : "0x" + status.ToString("X8"));
                        stage = "PdhAddEnglishCounter";
                        // The wildcard takes every instance whose engine type is 3D; English
                        // counter names are resolved whatever the system language.
                        const string pattern = "\\GPU Engine(*engtype_3D)\\Utilization Percentage";
                        status = PdhAddEnglishCounterW(gpuQuery, pattern, IntPtr.Zero, out gpuCounter);
                        if (status != 0u || gpuCounter == IntPtr.Zero)
                            return GpuReadFailed(true, stage, status == 0u ? "empty-counter" : "0x" + status.ToString("X8"));
                    }
                    initialRead = false;
                    stage = "PdhCollectQueryData";
                    uint collect = PdhCollectQueryData(gpuQuery);
                    // No data or no instance is not reported to the budget; it only clears priming
                    // and sets an explanatory detail.
                    if (collect == PdhNoData || collect == PdhNoInstance)
                    {
                        gpuPrimed = false;
                        gpuUsageDetail = PerformancePolicy.Text("当前没有可用的 GPU 3D 实例数据",
                            "No GPU 3D instance data is currently available");
                        return null;
                    }
                    if (collect != 0u)
                        return GpuReadFailed(false, stage, "0x" + collect.ToString("X8"));
                    // The first good collection only primes; the next call reads the array.
                    if (!gpuPrimed)
                    {
                        gpuPrimed = true;
                        gpuUsageDetail = PerformancePolicy.Text("正在等待相邻 GPU 样本",
                            "Waiting for the next GPU sample");
                        return null;
                    }
                    stage = "PdhGetFormattedCounterArray";
                    return ReadGpuArray();
                }
                catch (Exception error)
                {
                    // An exception is reported with the stage reached and its type name as the
                    // error text.
                    return GpuReadFailed(initialRead, stage, error.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Shared failure path. It clears priming and closes the query on initialization failures
        /// or on the one listed status, so the next SampleGpu reopens it. It reports to the budget,
        /// then asks the budget again to refresh the detail and the blocked flag. It always returns
        /// null so callers can return its result directly.
        /// </summary>
        private double? GpuReadFailed(bool initializing, string stage, string error)
        {
            gpuPrimed = false;
            if (initializing || error == "0xC0000BBC") CloseGpuQuery();
            gpuBudget.Failed(initializing, stage, error);
            bool blocked;
            gpuBudget.CanSample(initializing, out gpuUsageDetail, out blocked);
            gpuUsageStatus = blocked ? PerformancePolicy.Text("读取暂停", "Sampling paused") :
                PerformancePolicy.Text("读取失败", "Read failed");
            return null;
        }

        /// <summary>
        /// Two-call PDH pattern: first with no buffer to learn the size, expecting PdhMoreData,
        /// then with the buffer. If instances grow between the calls and PdhMoreData comes back,
        /// the loop runs one more pass. After two passes it returns null without telling the
        /// budget.
        /// </summary>
        private double? ReadGpuArray()
        {
            uint bytes = 0, count = 0;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                bytes = 0;
                uint status = PdhGetFormattedCounterArrayW(gpuCounter, PdhDouble | PdhNoCap100,
                    ref bytes, ref count, IntPtr.Zero);
                if (status == PdhNoData || status == PdhNoInstance || (status == 0u && count == 0u))
                    return null;
                if (status != PdhMoreData)
                    return GpuReadFailed(false, "PdhGetFormattedCounterArray.size", "0x" + status.ToString("X8"));
                if (bytes == 0u || bytes > MaximumGpuBuffer)
                    return GpuReadFailed(false, "PdhGetFormattedCounterArray.size", "invalid-size:" + bytes);
                // The buffer only grows, and the new block is allocated before the old one is
                // freed, so a failed allocation leaves the existing buffer and capacity intact.
                if (bytes > gpuBufferCapacity)
                {
                    IntPtr allocation = Marshal.AllocHGlobal((int)bytes);
                    if (gpuBuffer != IntPtr.Zero) Marshal.FreeHGlobal(gpuBuffer);
                    gpuBuffer = allocation;
                    gpuBufferCapacity = bytes;
                }
                // The full capacity is passed, which can be larger than the size just requested.
                bytes = gpuBufferCapacity;
                status = PdhGetFormattedCounterArrayW(gpuCounter, PdhDouble | PdhNoCap100,
                    ref bytes, ref count, gpuBuffer);
                if (status == PdhMoreData) continue;
                if (status == PdhNoData || status == PdhNoInstance) return null;
                if (status != 0) return GpuReadFailed(false, "PdhGetFormattedCounterArray.read", "0x" + status.ToString("X8"));
                int pitch = Marshal.SizeOf(typeof(PdhValueItem));
                if (count == 0) return null;
                // Guards the walk below: count items of pitch bytes must fit inside the returned
                // byte count, or reading them would run past the data.
                if (bytes == 0 || bytes > gpuBufferCapacity || (ulong)count * (ulong)pitch > bytes)
                    return GpuReadFailed(false, "PdhGetFormattedCounterArray.read",
                        "invalid-layout:bytes=" + bytes + ",count=" + count);
                var samples = new List<KeyValuePair<string, double>>((int)count);
                uint cStatus = 0;
                for (uint index = 0; index < count; index++)
                {
                    var item = (PdhValueItem)Marshal.PtrToStructure(
                        new IntPtr(gpuBuffer.ToInt64() + ((long)index * pitch)), typeof(PdhValueItem));
                    // Item statuses 0 and 1 are valid data. Other items are skipped, and cStatus
                    // keeps the last error status that is not no-data or no-instance.
                    if (item.Value.Status <= 1u && item.Name != IntPtr.Zero)
                        samples.Add(new KeyValuePair<string, double>(Marshal.PtrToStringUni(item.Name),
                            item.Value.Value));
                    else if (item.Value.Status > 1u && item.Value.Status != PdhNoData &&
                        item.Value.Status != PdhNoInstance)
                        cStatus = item.Value.Status;
                }
                var value = AggregateGpu3D(samples);
                // An item error is reported only when nothing usable was aggregated, so one bad
                // instance does not hide the rest.
                if (!value.HasValue && cStatus != 0)
                    return GpuReadFailed(false, "PdhGetFormattedCounterArray.CStatus", "0x" + cStatus.ToString("X8"));
                return value;
            }
            return null;
        }

        /// <summary>
        /// Groups samples by engine key, dropping names without a valid key and NaN, infinite or
        /// negative values. Each value is capped at 100 before adding, each engine sum is capped at
        /// 100, and the largest engine total is returned. For example, 30 and 50 on one engine make
        /// 80, another engine at 20 stays 20, and the result is 80.
        /// </summary>
        internal static double? AggregateGpu3D(IEnumerable<KeyValuePair<string, double>> values)
        {
            if (values == null) return null;
            var byEngine = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var sample in values)
            {
                string key = GpuEngineKey(sample.Key);
                if (key == null || double.IsNaN(sample.Value) || double.IsInfinity(sample.Value) ||
                    sample.Value < 0) continue;
                double previous;
                byEngine.TryGetValue(key, out previous);
                byEngine[key] = Math.Min(100.0, previous + Math.Min(100.0, sample.Value));
            }
            if (byEngine.Count == 0) return null;
            double busiest = 0.0;
            foreach (double value in byEngine.Values) busiest = Math.Max(busiest, value);
            return busiest;
        }

        /// <summary>
        /// Removes the process part and the 3D suffix so that all processes on one engine share a
        /// key, and returns null for any other shape. For example,
        /// pid_42_luid_0x0_0x1A_phys_0_eng_3_engtype_3D#2 gives luid_0x0_0x1A_phys_0_eng_3.
        /// </summary>
        internal static string GpuEngineKey(string instance)
        {
            // pid_PID_luid_0xHIGH_0xLOW_phys_PHYS_eng_ENG_engtype_3D
            // An optional suffix is accepted only as
            // # followed by decimal digits.
            if (string.IsNullOrEmpty(instance) ||
                !instance.StartsWith("pid_", StringComparison.OrdinalIgnoreCase)) return null;
            // pidEnd <= 4 also covers a missing underscore (-1) and an empty process id.
            int pidEnd = instance.IndexOf('_', 4);
            if (pidEnd <= 4 || !Digits(instance, 4, pidEnd)) return null;

            // The search starts after the process id, and the stem is everything between the
            // process id and this suffix.
            int suffix = instance.IndexOf("_engtype_3D", pidEnd,
                StringComparison.OrdinalIgnoreCase);
            if (suffix < 0) return null;
            int after = suffix + "_engtype_3D".Length;
            if (after < instance.Length)
            {
                if (instance[after] != '#' || !Digits(instance, after + 1, instance.Length)) return null;
            }

            string stem = instance.Substring(pidEnd + 1, suffix - pidEnd - 1);
            if (!stem.StartsWith("luid_", StringComparison.OrdinalIgnoreCase)) return null;
            int phys = stem.IndexOf("_phys_", StringComparison.OrdinalIgnoreCase);
            int eng = stem.IndexOf("_eng_", StringComparison.OrdinalIgnoreCase);
            // phys must leave room after luid_, and eng needs at least one physical-index digit
            // before it; both index parts must be all digits.
            if (phys <= 5 || eng <= phys + 6 || !Digits(stem, phys + 6, eng) ||
                !Digits(stem, eng + 5, stem.Length)) return null;
            int luid = stem.IndexOf('_', 5);
            // The first underscore after luid_ splits the two luid words, and each must be a 0x
            // hex value.
            if (luid < 0 || !HexWord(stem, 5, luid) || !HexWord(stem, luid + 1, phys)) return null;
            return stem;
        }

        /// <summary>
        /// Accepts 0x or 0X followed by one to eight hex digits, so the span must be 3 to 10
        /// characters long.
        /// </summary>
        private static bool HexWord(string value, int first, int end)
        {
            if (end - first < 3 || end - first > 10 || value[first] != '0' ||
                char.ToLowerInvariant(value[first + 1]) != 'x') return false;
            for (int i = first + 2; i < end; i++)
            {
                char ch = char.ToLowerInvariant(value[i]);
                if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f')) return false;
            }
            return true;
        }

        private static bool Digits(string value, int first, int end)
        {
            // An empty span is rejected, so callers also reject missing numbers.
            if (first >= end) return false;
            for (int i = first; i < end; i++)
                if (value[i] < '0' || value[i] > '9') return false;
            return true;
        }

        /// <summary>
        /// Each fact is read in its own try block, so a failing source leaves only its own field at
        /// the default.
        /// </summary>
        private static OverviewHardwareInfo ReadStaticHardware()
        {
            var info = new OverviewHardwareInfo();
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    if (key != null)
                        info.CpuName = Compact(key.GetValue("ProcessorNameString") as string);
                }
            }
            catch { }
            try
            {
                info.PhysicalCores = ReadPhysicalCoreCount();
            }
            catch { }
            try
            {
                // 0xFFFF counts processors in all groups; if the call throws, the runtime's
                // processor count is used.
                info.LogicalProcessors = (int)GetActiveProcessorCount(0xFFFF);
            }
            catch
            {
                info.LogicalProcessors = Environment.ProcessorCount;
            }
            try
            {
                ulong installed;
                // The kilobyte value is accepted only up to ulong.MaxValue / 1024, so multiplying
                // by 1024 cannot overflow.
                if (GetPhysicallyInstalledSystemMemory(out installed) &&
                    installed <= 18014398509481983UL)
                    info.InstalledMemoryBytes = installed * 1024UL;
            }
            catch { }
            try
            {
                // WMI runs on a thread-pool task that is waited on for at most 1800 ms, longer
                // than its own 1200 ms timeout. If the wait ends first, the results are dropped
                // and the task runs to completion unobserved.
                var memoryFacts = Task.Factory.StartNew(ReadMemoryFacts,
                    new CancellationToken(), TaskCreationOptions.None,
                    TaskScheduler.Default);
                if (memoryFacts.Wait(1800))
                {
                    MemoryFacts facts = memoryFacts.Result;
                    info.MemoryType = facts.Type;
                    info.MemorySpeedMts = facts.Speed;
                    // WMI capacity is used only when the kernel call gave no size.
                    if (info.InstalledMemoryBytes == 0) info.InstalledMemoryBytes = facts.Capacity;
                }
            }
            catch { }
            return info;
        }

        /// <summary>
        /// Results of the WMI memory query; a zero or null field means unknown.
        /// </summary>
        private sealed class MemoryFacts
        {
            internal string Type;
            internal int Speed;
            internal ulong Capacity;
        }

        /// <summary>
        /// Single-group machines take the count from CpuTopology. Otherwise the processor-core
        /// records (relationship 0) from GetLogicalProcessorInformationEx are counted, and any
        /// inconsistent size gives 0.
        /// </summary>
        private static int ReadPhysicalCoreCount()
        {
            if (!CpuTopology.MultiGroup)
                return Math.Max(0, CpuTopology.PhysicalCoreCount);

            uint bytes = 0;
            // The first call with no buffer only reports the size needed, and sizes over 1 MiB are
            // refused.
            GetLogicalProcessorInformationEx(0, IntPtr.Zero, ref bytes);
            if (bytes == 0 || bytes > 1048576u) return 0;
            IntPtr buffer = Marshal.AllocHGlobal((int)bytes);
            try
            {
                if (!GetLogicalProcessorInformationEx(0, buffer, ref bytes)) return 0;
                int count = 0;
                long offset = 0;
                // Each variable-length record has its relationship at offset 0 and its size at
                // offset 4. A size below 8 or past the end gives 0, and the records must end
                // exactly at the byte count.
                while (offset + 8 <= bytes)
                {
                    IntPtr item = new IntPtr(buffer.ToInt64() + offset);
                    int size = Marshal.ReadInt32(item, 4);
                    if (size < 8 || offset + size > bytes) return 0;
                    if (Marshal.ReadInt32(item) == 0) count++;
                    offset += size;
                }
                return offset == bytes ? count : 0;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Reads every memory module through WMI and keeps a value only when all modules support
        /// it. Type needs every module to share one known type. Speed is the slowest configured
        /// speed if every module reports 1 to 100000, so 4800 and 5600 give 4800. Capacity is the
        /// sum if no module is zero and it cannot overflow.
        /// </summary>
        private static MemoryFacts ReadMemoryFacts()
        {
            var facts = new MemoryFacts();
            try
            {
                var options = new EnumerationOptions
                {
                    Timeout = TimeSpan.FromMilliseconds(1200.0),
                    ReturnImmediately = false,
                    Rewindable = false
                };
                using (var searcher = new ManagementObjectSearcher(
                    new ManagementScope(@"\\.\root\cimv2"),
                    new ObjectQuery(
                        "SELECT Capacity, SMBIOSMemoryType, ConfiguredClockSpeed " +
                        "FROM Win32_PhysicalMemory"),
                    options))
                using (var modules = searcher.Get())
                {
                    string firstType = null;
                    int minimumSpeed = int.MaxValue, moduleCount = 0;
                    bool typed = true, speedValid = true, capacityValid = true;
                    ulong totalCapacity = 0;
                    foreach (ManagementObject module in modules)
                    using (module)
                    {
                        ulong capacity = ToUnsigned(module["Capacity"]);
                        // One zero or overflowing capacity makes the whole total unknown.
                        if (capacity == 0 || capacity > ulong.MaxValue - totalCapacity)
                            capacityValid = false;
                        else totalCapacity += capacity;

                        string type = MemoryTypeName((int)ToUnsigned(module["SMBIOSMemoryType"]));
                        if (type == null || (firstType != null && firstType != type))
                            typed = false;
                        else firstType = type;

                        ulong speed = ToUnsigned(module["ConfiguredClockSpeed"]);
                        if (speed == 0 || speed > 100000)
                            speedValid = false;
                        else minimumSpeed = Math.Min(minimumSpeed, (int)speed);
                        moduleCount++;
                    }
                    // With no modules, or on any exception, every field stays unknown.
                    if (moduleCount > 0)
                    {
                        facts.Type = typed ? firstType : null;
                        facts.Speed = speedValid && minimumSpeed != int.MaxValue ?
                            minimumSpeed : 0;
                        facts.Capacity = capacityValid ? totalCapacity : 0;
                    }
                }
            }
            catch { }
            return facts;
        }

        /// <summary>
        /// Maps SMBIOS memory type codes to names; any unlisted code gives null, which
        /// ReadMemoryFacts treats as an unknown type.
        /// </summary>
        internal static string MemoryTypeName(int smbiosType)
        {
            switch (smbiosType)
            {
                case 18: return "DDR";
                case 19: return "DDR2";
                case 20: return "DDR2 FB-DIMM";
                case 24: return "DDR3";
                case 26: return "DDR4";
                case 34: return "DDR5";
                case 27: return "LPDDR";
                case 28: return "LPDDR2";
                case 29: return "LPDDR3";
                case 30: return "LPDDR4";
                case 35: return "LPDDR5";
                default: return null;
            }
        }

        /// <summary>
        /// Null, or a value Convert cannot turn into an unsigned 64-bit number (negatives
        /// included), gives 0, which callers treat as missing.
        /// </summary>
        private static ulong ToUnsigned(object value)
        {
            try { return value == null ? 0UL : Convert.ToUInt64(value); }
            catch { return 0UL; }
        }

        /// <summary>
        /// Collapses runs of spaces and trims, so "  A   B " becomes "A B"; blank input gives null.
        /// </summary>
        private static string Compact(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            while (text.IndexOf("  ", StringComparison.Ordinal) >= 0) text = text.Replace("  ", " ");
            return text.Trim();
        }

        /// <summary>
        /// Copies the cached fields; display fields stay at their defaults and are filled by
        /// ReadHardware on each call.
        /// </summary>
        private static OverviewHardwareInfo CopyHardware(OverviewHardwareInfo value)
        {
            return new OverviewHardwareInfo
            {
                CpuName = value.CpuName, GpuName = value.GpuName, MemoryType = value.MemoryType,
                PhysicalCores = value.PhysicalCores, LogicalProcessors = value.LogicalProcessors,
                MemorySpeedMts = value.MemorySpeedMts,
                InstalledMemoryBytes = value.InstalledMemoryBytes, GpuMemoryBytes = value.GpuMemoryBytes
            };
        }

        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException("OverviewTelemetryReader");
        }

        /// <summary>
        /// Closing the query also releases its counter, so only the query handle is closed; zeroing
        /// both makes the next SampleGpu open them again.
        /// </summary>
        private void CloseGpuQuery()
        {
            if (gpuQuery != IntPtr.Zero)
                try { PdhCloseQuery(gpuQuery); } catch { }
            gpuQuery = gpuCounter = IntPtr.Zero;
            gpuPrimed = false;
        }

        /// <summary>
        /// Can be called more than once. It runs under gate so it cannot overlap a Sample, and
        /// afterwards ReadHardware, Sample and ResetCounters throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                CloseGpuQuery();
                if (gpuBuffer != IntPtr.Zero) Marshal.FreeHGlobal(gpuBuffer);
                gpuBuffer = IntPtr.Zero;
                gpuBufferCapacity = 0;
            }
        }
    }
}
