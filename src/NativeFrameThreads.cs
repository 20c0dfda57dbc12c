/*
 * Confirms that the thread named by a FrameThreadReceipt is still the same live thread before
 * reading or changing its scheduling priority or memory priority. The checks are: the process
 * creation time still matches, the owner pid matches, the thread creation time matches, and the
 * thread has no exit time. Every entry point runs ProcessState first, then opens the thread with
 * narrow rights and runs ThreadState on that handle, closing it in finally. Reads return 0 on a
 * match, 1 when the process or thread is gone or no longer matches, and -1 when a query fails.
 * Setters write only when the current value equals the expected one, then read back to confirm.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PaviseApp
{
    /// <summary>
    /// Win32 adapter for live intent validation. It observes and changes only an exactly-identified
    /// thread created inside a process whose creation time still matches the receipt.
    /// </summary>
    internal sealed class NativeFrameThreads : IFrameThreads, IFrameThreadMemory
    {
        /// <summary>
        /// OpenProcess or OpenThread failing with this error is counted as a vanished id, so the
        /// result is 1 rather than -1.
        /// </summary>
        private const int ERROR_INVALID_PARAMETER = 87;
        private const int MEMORY_PRIORITY = 0;

        /// <summary>
        /// Returns 1 for a pid that fails with ERROR_INVALID_PARAMETER and -1 for any other open
        /// failure. Otherwise it returns Native.QueryProcessIdentityState's result for the birth
        /// time, and callers treat only 0 as a match.
        /// </summary>
        internal static int ProcessState(int pid, long birth)
        {
            const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
            IntPtr process = Native.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (process == IntPtr.Zero)
            {
                return Marshal.GetLastWin32Error() == ERROR_INVALID_PARAMETER ? 1 : -1;
            }
            try { return Native.QueryProcessIdentityState(process, birth); }
            finally { Native.CloseHandle(process); }
        }

        /// <summary>
        /// The handle must already be open, and priority stays 0 unless every check passes. For
        /// example, a thread id now owned by another pid returns 1, and so does a thread whose exit
        /// time is nonzero.
        /// </summary>
        private static int ThreadState(IntPtr h, FrameThreadReceipt id, out int priority)
        {
            priority = 0;
            int owner = Native.QueryThreadOwnerPid(h);
            if (owner < 0) return -1;
            if (owner != id.Pid) return 1;
            long created, exited, kernel, user;
            if (!Native.GetThreadTimes(h, out created, out exited, out kernel, out user)) return -1;
            if (created != id.ThreadBirth || exited != 0) return 1;
            priority = Native.GetThreadPriority(h);
            // int.MaxValue is GetThreadPriority's error return, so it means a failed query, not a
            // priority.
            if (priority == int.MaxValue) return -1;
            return 0;
        }

        public int Read(FrameThreadReceipt id, out int priority)
        {
            priority = 0;
            const uint THREAD_QUERY_LIMITED_INFORMATION = 0x0800;
            // A process mismatch returns its own code before any thread handle is opened.
            int state = ProcessState(id.Pid, id.ProcessBirth);
            if (state != 0) return state;
            IntPtr h = Native.OpenThread(THREAD_QUERY_LIMITED_INFORMATION, false, id.Tid);
            if (h == IntPtr.Zero)
            {
                return Marshal.GetLastWin32Error() == ERROR_INVALID_PARAMETER ? 1 : -1;
            }
            try { return ThreadState(h, id, out priority); }
            finally { Native.CloseHandle(h); }
        }

        /// <summary>
        /// Compare-and-set: it writes desired only when ThreadState passes and the live priority
        /// equals expected, then reads the value back. Every failure returns false, so a vanished
        /// thread looks the same as a failed call.
        /// </summary>
        public bool Set(FrameThreadReceipt id, int expected, int desired)
        {
            const uint THREAD_QUERY_LIMITED_INFORMATION = 0x0800;
            const uint THREAD_SET_LIMITED_INFORMATION = 0x0400;
            const uint THREAD_INFORMATION_ACCESS = THREAD_QUERY_LIMITED_INFORMATION | THREAD_SET_LIMITED_INFORMATION;
            if (ProcessState(id.Pid, id.ProcessBirth) != 0) return false;
            IntPtr h = Native.OpenThread(THREAD_INFORMATION_ACCESS, false, id.Tid);
            if (h == IntPtr.Zero) return false;
            try
            {
                int current;
                return ThreadState(h, id, out current) == 0 && current == expected
                    && Native.SetThreadPriority(h, desired) && Native.GetThreadPriority(h) == desired;
            }
            finally { Native.CloseHandle(h); }
        }

        /// <summary>
        /// Returns true when system load is at least 0.85 and fifo is at most 2.0 (for example,
        /// load 0.90 and fifo 1.5). Otherwise it returns true only when the still-matching process
        /// has a hard maximum working-set limit enabled. A process that fails ProcessState never
        /// counts as under pressure.
        /// </summary>
        public bool UnderPressure(int pid, long birth)
        {
            if (ProcessState(pid, birth) != 0) return false;
            double load, available, fifo;
            if (SystemAudit.TryMemory(out load, out available, out fifo) && load >= 0.85 && fifo <= 2.0)
                return true;
            const uint PROCESS_QUERY_LIMITED = 0x1000;
            const uint QUOTA_LIMITS_HARDWS_MAX_ENABLE = 4;
            IntPtr process = Native.OpenProcess(PROCESS_QUERY_LIMITED, false, pid);
            if (process == IntPtr.Zero) return false;
            try
            {
                long created, cpu;
                ulong cycles;
                UIntPtr min, max;
                uint flags;
                // The creation time is checked again on this handle, so the flags belong to the
                // same process that ProcessState matched.
                return Native.QueryProcessSample(process, out created, out cpu, out cycles)
                    && created == birth
                    && GetProcessWorkingSetSizeEx(process, out min, out max, out flags)
                    && (flags & QUOTA_LIMITS_HARDWS_MAX_ENABLE) != 0;
            }
            catch { return false; }
            finally { Native.CloseHandle(process); }
        }

        /// <summary>
        /// The single 32-bit value exchanged with Get/SetThreadInformation; Marshal.SizeOf supplies
        /// its size to each call.
        /// </summary>
        private struct MemoryPriorityInfo { internal uint Priority; }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetThreadInformation(
            IntPtr thread, int kind, out MemoryPriorityInfo info, uint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetThreadInformation(
            IntPtr thread, int kind, ref MemoryPriorityInfo info, uint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessWorkingSetSizeEx(
            IntPtr process, out UIntPtr min, out UIntPtr max, out uint flags);

        /// <summary>
        /// Applies the same gates as Read, then reads the memory priority, and treats any value
        /// outside 1..5 as a failed query (-1).
        /// </summary>
        public int ReadMemory(FrameThreadReceipt id, out int priority)
        {
            priority = 0;
            const uint ACCESS = 0x0840;
            int state = ProcessState(id.Pid, id.ProcessBirth);
            if (state != 0) return state;
            IntPtr h = Native.OpenThread(ACCESS, false, id.Tid);
            if (h == IntPtr.Zero) return Marshal.GetLastWin32Error() == ERROR_INVALID_PARAMETER ? 1 : -1;
            try
            {
                int current;
                state = ThreadState(h, id, out current);
                if (state != 0) return state;
                MemoryPriorityInfo info;
                if (!GetThreadInformation(h, MEMORY_PRIORITY, out info, (uint)Marshal.SizeOf(typeof(MemoryPriorityInfo)))
                    || info.Priority < 1 || info.Priority > 5) return -1;
                priority = (int)info.Priority;
                return 0;
            }
            catch { return -1; }
            finally { Native.CloseHandle(h); }
        }

        /// <summary>
        /// Values outside 1..5 are rejected before anything is opened. Example: with expected 5 and
        /// desired 2, a thread at 5 is written to 2 and the call returns true only if the readback
        /// gives 2. A thread at 3 returns false with no write.
        /// </summary>
        public bool SetMemory(FrameThreadReceipt id, int expected, int desired)
        {
            if (expected < 1 || expected > 5 || desired < 1 || desired > 5) return false;
            // Adds 0x0020 to ReadMemory's access mask so that SetThreadInformation is allowed on
            // the same handle.
            const uint ACCESS = 0x0020 | 0x0840;
            if (ProcessState(id.Pid, id.ProcessBirth) != 0) return false;
            IntPtr h = Native.OpenThread(ACCESS, false, id.Tid);
            if (h == IntPtr.Zero) return false;
            try
            {
                int current;
                MemoryPriorityInfo before;
                if (ThreadState(h, id, out current) != 0
                    || !GetThreadInformation(h, MEMORY_PRIORITY, out before, (uint)Marshal.SizeOf(typeof(MemoryPriorityInfo)))
                    || before.Priority != expected) return false;
                MemoryPriorityInfo next = new MemoryPriorityInfo { Priority = (uint)desired };
                return SetThreadInformation(h, MEMORY_PRIORITY, ref next, (uint)Marshal.SizeOf(typeof(MemoryPriorityInfo)))
                    && GetThreadInformation(h, MEMORY_PRIORITY, out before, (uint)Marshal.SizeOf(typeof(MemoryPriorityInfo)))
                    && before.Priority == desired;
            }
            catch { return false; }
            finally { Native.CloseHandle(h); }
        }

        public NativeFrameThreads() { }
    }
}
