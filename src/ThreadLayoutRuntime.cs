/*
 * Reads back from Windows what a thread layout actually left in place, and tracks reservations and
 * timing metrics for chosen threads. Readback re-checks every process and thread identity by start
 * time before trusting a handle, so a recycled PID or TID is not reported as the target. ReadCore
 * collects process priority, affinity, I/O, page and GPU priority, then each hard or ideal thread
 * once, and clears its verified flag at the first value it cannot read. ThreadPriorityReservation
 * keeps a process-wide set of held reservations behind one lock. ThreadRelationMetrics is an
 * immutable record of per-thread timing that can judge whether a thread provably never ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PaviseApp
{
    internal static class ThreadLayoutReadback
    {
        /// <summary>
        /// Matches the Win32 GROUP_AFFINITY layout: a pointer-sized mask, the processor group and
        /// three reserved words.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct GroupAffinity
        {
            internal UIntPtr Mask;
            internal ushort Group;
            internal ushort Reserved0;
            internal ushort Reserved1;
            internal ushort Reserved2;
        }

        /// <summary>
        /// Matches the Win32 PROCESSOR_NUMBER layout: group, processor number within the group, and
        /// a reserved byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessorNumber
        {
            internal ushort Group;
            internal byte Number;
            internal byte Reserved;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetThreadGroupAffinity(IntPtr thread, out GroupAffinity affinity);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetThreadIdealProcessorEx(IntPtr thread, out ProcessorNumber ideal);

        /// <summary>
        /// Returns the thread's affinity mask only when the process and thread are still the
        /// recorded ones and the thread is running. mask stays 0 and the result is false on any
        /// failed check, on an exception, or when the mask reads as zero.
        /// </summary>
        internal static bool TryReadThreadMask(int pid, long birth, HardThreadIdentity identity, out ulong mask)
        {
            mask = 0;
            // Confirms the process instance by PID and birth before the TID is opened, so a reused
            // PID is rejected.
            if (identity == null || NativeFrameThreads.ProcessState(pid, birth) != Native.IdentityMatch) return false;
            var thread = Native.OpenThread(Native.THREAD_QUERY_LIMITED_INFORMATION, false, identity.Tid);
            if (thread == IntPtr.Zero) return false;
            try
            {
                long creation, exit, kernel, user;
                GroupAffinity affinity;
                // Checks run in order and stop at the first failure: owner PID, creation time
                // equal to the recorded one, exit time zero for a live thread, then group 0 only,
                // because the mask is meaningful only within group 0.
                if (Native.QueryThreadOwnerPid(thread) != pid ||
                    !Native.GetThreadTimes(thread, out creation, out exit, out kernel, out user) ||
                    creation != identity.Creation || exit != 0 ||
                    !GetThreadGroupAffinity(thread, out affinity) || affinity.Group != 0) return false;
                mask = affinity.Mask.ToUInt64();
                return mask != 0;
            }
            catch { return false; }
            finally { Native.CloseHandle(thread); }
        }

        /// <summary>
        /// Same as the overload below, discarding the verified flag.
        /// </summary>
        internal static string Read(
            int pid,
            long birth,
            HardThreadChoice[] hard,
            HardThreadChoice[] ideal)
        {
            bool unused;
            return Read(pid, birth, hard, ideal, out unused);
        }

        /// <summary>
        /// Never throws. An exception from ReadCore becomes a text entry with its type name and
        /// message, and verified is set to false.
        /// </summary>
        internal static string Read(
            int pid,
            long birth,
            HardThreadChoice[] hard,
            HardThreadChoice[] ideal,
            out bool verified)
        {
            verified = false;
            try
            {
                return ReadCore(pid, birth, hard, ideal, out verified);
            }
            catch (Exception exception)
            {
                verified = false;
                return "附加读取失败=" + exception.GetType().Name + "；" + exception.Message;
            }
        }

        /// <summary>
        /// Builds a " | "-separated report and sets verified true only when every process value and
        /// every listed thread value was read. The early returns still close the process handle
        /// through the finally block.
        /// </summary>
        private static string ReadCore(
            int pid,
            long birth,
            HardThreadChoice[] hard,
            HardThreadChoice[] ideal,
            out bool verified)
        {
            verified = false;
            var items = new List<string>();
            var process = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            // Reports the Win32 error of the failed OpenProcess; verified stays false.
            if (process == IntPtr.Zero) return "进程身份及优先级读取失败；错误码=" + System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            try
            {
                // A process whose birth no longer matches is reported as changed, and no values
                // are read.
                if (Native.QueryProcessIdentityState(process, birth) != Native.IdentityMatch) return "进程身份已变化或无法核验";
                var priority = Native.GetPriorityClass(process);
                var io = Native.QueryIoPriority(process);
                var page = Native.QueryPagePriority(process);
                int gpu;
                // D3DKMTGetProcessSchedulingPriorityClass returns an NTSTATUS, so only 0 counts as
                // a valid read.
                var gpuValid = Native.D3DKMTGetProcessSchedulingPriorityClass(process, out gpu) == 0;
                ulong affinity;
                var affinityValid = Native.TryQueryAffinity(process, out affinity);
                // GetPriorityClass returns 0 on failure; a negative I/O priority or a page
                // priority below 1 counts as unreadable.
                verified = priority != 0 && affinityValid && io >= 0 && page >= 1 && gpuValid;
                items.Add("进程优先级类别=" + (priority == 0 ? "未知" : "0x" + priority.ToString("X")) +
                    "；进程亲和性=" + (affinityValid ? "0x" + affinity.ToString("X") : "未知") +
                    "；I/O优先级=" + (io < 0 ? "未知" : io.ToString()) +
                    "；内存页面优先级=" + (page < 1 ? "未知" : page.ToString()) +
                    "；GPU调度优先级=" + (gpuValid ? gpu.ToString() : "未知"));
                // Ordinal keys mean a thread listed in both hard and ideal is reported once, from
                // hard, which is read first. Null arrays count as empty, and null entries are
                // skipped.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var source in new[] { hard, ideal })
                {
                    foreach (var choice in source ?? new HardThreadChoice[0])
                    {
                        // An entry whose Thread is null is skipped without clearing verified.
                        if (choice == null || choice.Thread == null || !seen.Add(choice.Thread.Key)) continue;
                        var thread = Native.OpenThread(Native.THREAD_QUERY_LIMITED_INFORMATION, false, choice.Thread.Tid);
                        if (thread == IntPtr.Zero)
                        {
                            verified = false;
                            items.Add("线程=" + choice.Thread.Tid + "；读取失败=" + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                            continue;
                        }
                        try
                        {
                            long creation, exit, kernel, user;
                            // A thread that has exited or whose TID now belongs to another thread
                            // or process is noted, and verified is cleared.
                            if (Native.QueryThreadOwnerPid(thread) != pid ||
                                !Native.GetThreadTimes(thread, out creation, out exit, out kernel, out user) ||
                                creation != choice.Thread.Creation || exit != 0)
                            {
                                verified = false;
                                items.Add("线程=" + choice.Thread.Tid + "；出生身份无法核验");
                                continue;
                            }
                            // GetThreadPriority signals failure with int.MaxValue, which is why
                            // that value is shown as unknown.
                            var threadPriority = Native.GetThreadPriority(thread);
                            GroupAffinity threadAffinity;
                            ProcessorNumber idealProcessor;
                            var hasAffinity = GetThreadGroupAffinity(thread, out threadAffinity);
                            var hasIdeal = GetThreadIdealProcessorEx(thread, out idealProcessor);
                            // The &= keeps verified false once any thread fails, even if later
                            // threads read cleanly.
                            verified &= hasAffinity && hasIdeal && threadPriority != int.MaxValue;
                            var affinityText = hasAffinity ? "组=" + threadAffinity.Group + "；亲和性=0x" + threadAffinity.Mask.ToUInt64().ToString("X") : "亲和性=未知";
                            var idealText = hasIdeal ? idealProcessor.Group + ":CPU" + idealProcessor.Number : "未知";
                            items.Add("线程=" + choice.Thread.Tid + "；出生=" + creation + "；" + affinityText +
                                "；优先核=" + idealText + "；线程优先级=" + (threadPriority == int.MaxValue ? "未知" : threadPriority.ToString()));
                        }
                        finally { Native.CloseHandle(thread); }
                    }
                }
            }
            finally { Native.CloseHandle(process); }
            // With no listed threads the report has only the process line, and verified depends on
            // the process values alone.
            return string.Join(" | ", items.ToArray());
        }
    }

    /// <summary>
    /// Registers a set of thread identities of one process instance for as long as the object is
    /// held. Lookups and removal share Gate, and the set compares reservations by reference.
    /// </summary>
    internal sealed class ThreadPriorityReservation : IDisposable
    {
        /// <summary>
        /// Gate is internal, so code outside this class can take the same lock.
        /// </summary>
        internal static readonly object Gate = new object();
        private static readonly HashSet<ThreadPriorityReservation> held = new HashSet<ThreadPriorityReservation>();
        private readonly int pid;
        private readonly long birth;
        /// <summary>
        /// Maps TID to thread creation time; a lookup must match both to count.
        /// </summary>
        private readonly Dictionary<int, long> threads = new Dictionary<int, long>();

        private ThreadPriorityReservation(int pid, long birth, HardThreadIdentity[] identities)
        {
            this.pid = pid;
            this.birth = birth;
            // Dictionary.Add throws on a repeated TID, and because this runs before held.Add, no
            // reservation is registered.
            foreach (var identity in identities) threads.Add(identity.Tid, identity.Creation);
        }

        /// <summary>
        /// Rejects a non-positive PID or birth and a null or empty identity list before taking the
        /// lock.
        /// </summary>
        internal static ThreadPriorityReservation Create(int pid, long birth, HardThreadIdentity[] identities)
        {
            if (pid <= 0 || birth <= 0 || identities == null || identities.Length == 0) throw new ArgumentException("Hard thread priority reservation identity");
            lock (Gate)
            {
                var item = new ThreadPriorityReservation(pid, birth, identities);
                held.Add(item);
                return item;
            }
        }

        /// <summary>
        /// Scans every held reservation; true only when PID, process birth, TID and thread birth
        /// all match one of them.
        /// </summary>
        internal static bool Contains(int pid, long birth, int tid, long threadBirth)
        {
            long registered;
            lock (Gate)
            {
                foreach (var item in held)
                    if (item.pid == pid && item.birth == birth && item.threads.TryGetValue(tid, out registered) && registered == threadBirth)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// True when any reservation is held for this exact process instance, whatever its threads.
        /// </summary>
        internal static bool HasProcess(int pid, long birth)
        {
            lock (Gate)
            {
                foreach (var item in held)
                    if (item.pid == pid && item.birth == birth) return true;
                return false;
            }
        }

        /// <summary>
        /// Removing an already removed reservation leaves the set unchanged, so repeated Dispose is
        /// harmless.
        /// </summary>
        public void Dispose()
        {
            lock (Gate) held.Remove(this);
        }
    }

    /// <summary>
    /// Immutable per-thread timing result; the First and Second fields split a measurement window
    /// into two halves.
    /// </summary>
    internal sealed class ThreadRelationMetrics
    {
        internal readonly int Tid;
        internal readonly long Creation;
        internal readonly double RunningMs;
        internal readonly double ReadyMs;
        internal readonly double KnownMs;
        internal readonly double ReadyFirstMs;
        internal readonly double ReadySecondMs;
        internal readonly double KnownFirstMs;
        internal readonly double KnownSecondMs;
        internal readonly int RunningBursts;
        internal readonly double RunBurstP95Ms;
        internal readonly double MaxRunBurstMs;
        internal readonly int ReadyIntervals;
        internal readonly int ReadyFirstIntervals;
        internal readonly int ReadySecondIntervals;
        internal readonly double ReadyP95Ms;
        internal readonly double MaxReadyMs;
        internal readonly double RunningFirstMs;
        internal readonly double RunningSecondMs;
        internal readonly int StateConflicts;
        internal readonly int EarlyWakes;
        internal readonly int ProcessorMigrations;
        internal readonly string CpuDistribution;
        internal readonly KeyValuePair<int, double>[] CpuRunningMs;
        internal readonly bool CpuZeroGrowthVerified;

        /// <summary>
        /// Half-split values default to -1, so metrics built without them never satisfy the
        /// half-based branch of KnownZeroRunning. EarlyWakes and migrations default to 0.
        /// </summary>
        internal ThreadRelationMetrics(
            int tid,
            long creation,
            double running,
            double ready,
            double known,
            int bursts,
            double burstP95,
            double maximumBurst,
            int readyIntervals,
            double readyP95,
            double maximumReady,
            int conflicts,
            string cpus,
            double readyFirst = -1,
            double readySecond = -1,
            double knownFirst = -1,
            double knownSecond = -1,
            int readyFirstIntervals = -1,
            int readySecondIntervals = -1,
            int earlyWakes = 0,
            double runningFirst = -1,
            double runningSecond = -1,
            int migrations = 0,
            KeyValuePair<int, double>[] cpuRunningMs = null,
            bool cpuZeroGrowthVerified = false)
        {
            EarlyWakes = earlyWakes;
            Tid = tid; Creation = creation; RunningMs = running; ReadyMs = ready; KnownMs = known;
            RunningBursts = bursts; RunBurstP95Ms = burstP95; MaxRunBurstMs = maximumBurst;
            ReadyIntervals = readyIntervals; ReadyP95Ms = readyP95; MaxReadyMs = maximumReady;
            StateConflicts = conflicts; CpuDistribution = cpus;
            ReadyFirstMs = readyFirst; ReadySecondMs = readySecond;
            KnownFirstMs = knownFirst; KnownSecondMs = knownSecond;
            ReadyFirstIntervals = readyFirstIntervals; ReadySecondIntervals = readySecondIntervals;
            RunningFirstMs = runningFirst; RunningSecondMs = runningSecond; ProcessorMigrations = migrations;
            // Copies the array, and because KeyValuePair is a struct, later changes to the
            // caller's array do not reach this record.
            CpuRunningMs = cpuRunningMs == null ? null : (KeyValuePair<int, double>[])cpuRunningMs.Clone();
            CpuZeroGrowthVerified = cpuZeroGrowthVerified;
        }

        /// <summary>
        /// Requires no state conflicts, zero running time and positive window and halves. Past
        /// that, either CpuZeroGrowthVerified is enough, or both halves must show zero running and
        /// known time must match the window and each half within 0.000001 ms. Example: duration
        /// 1000, halves 500 and 500, KnownMs 1000.0000005 passes; KnownMs 999.9 fails.
        /// </summary>
        internal bool KnownZeroRunning(double duration, double firstHalf, double secondHalf)
        {
            return StateConflicts == 0 && RunningMs == 0 && duration > 0 && firstHalf > 0 && secondHalf > 0 &&
                (CpuZeroGrowthVerified || RunningFirstMs == 0 && RunningSecondMs == 0 &&
                KnownMs >= duration - 0.000001 && KnownMs <= duration + 0.000001 &&
                KnownFirstMs >= firstHalf - 0.000001 && KnownFirstMs <= firstHalf + 0.000001 &&
                KnownSecondMs >= secondHalf - 0.000001 && KnownSecondMs <= secondHalf + 0.000001);
        }
    }
}
