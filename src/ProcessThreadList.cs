using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PaviseApp
{
    /// <summary>
    /// Thread ids of one process. TryReadOwn walks the process's own threads through its handle
    /// (NtGetNextThread); TryRead searches a system-wide SystemProcessInformation snapshot. Both
    /// return false when the source cannot answer, so the caller moves on to its next source.
    /// </summary>
    internal static class ProcessThreadList
    {
        const int StatusNoMoreEntries = unchecked((int)0x8000001A), StatusInfoLengthMismatch = unchecked((int)0xC0000004);
        [DllImport("ntdll.dll")]
        static extern int NtGetNextThread(IntPtr process, IntPtr thread, uint access, uint attributes, uint flags, out IntPtr next);
        [DllImport("ntdll.dll")] static extern int NtQuerySystemInformation(int infoClass, IntPtr buffer, int length, out int needed);
        [DllImport("kernel32.dll", SetLastError = true)] static extern uint GetThreadId(IntPtr thread);

        /// <summary>
        /// Every thread of the process, ending at max + 1 ids so that an oversized process still
        /// answers and the caller's ceiling refuses it.
        /// </summary>
        internal static bool TryReadOwn(int pid, int max, out List<uint> tids)
        {
            tids = null;
            if (pid <= 0 || max <= 0) return false;
            try
            {
                IntPtr process = Native.OpenProcess(0x0400, false, pid); // PROCESS_QUERY_INFORMATION
                if (process == IntPtr.Zero) return false;
                IntPtr thread = IntPtr.Zero;
                var found = new List<uint>();
                try
                {
                    while (found.Count <= max)
                    {
                        IntPtr next;
                        int status = NtGetNextThread(process, thread, Native.THREAD_QUERY_LIMITED_INFORMATION, 0, 0, out next);
                        if (thread != IntPtr.Zero) Native.CloseHandle(thread);
                        thread = IntPtr.Zero;
                        if (status == StatusNoMoreEntries) break;
                        if (status < 0) return false;
                        thread = next;
                        uint tid = GetThreadId(thread);
                        if (tid == 0) return false;
                        found.Add(tid);
                    }
                }
                finally
                {
                    if (thread != IntPtr.Zero) Native.CloseHandle(thread);
                    Native.CloseHandle(process);
                }
                if (found.Count == 0) return false;
                tids = found; return true;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return false; }
        }

        /// <summary>
        /// scanned counts the thread entries of every process in the snapshot. When the process is
        /// not in it, inexact is set and exact stays empty.
        /// </summary>
        internal static bool TryRead(int pid, out bool inexact, out List<uint> exact, out int scanned)
        {
            inexact = false; exact = new List<uint>(); scanned = 0;
            if (pid <= 0) return false;
            // SYSTEM_PROCESS_INFORMATION: UniqueProcessId offset and size; SYSTEM_THREAD_INFORMATION:
            // size and ClientId.UniqueThread offset.
            bool x64 = IntPtr.Size == 8;
            int pidAt = x64 ? 80 : 68, head = x64 ? 256 : 184, size = x64 ? 80 : 64, tidAt = x64 ? 48 : 36;
            int length = 1 << 20;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                for (int attempt = 0; ; attempt++)
                {
                    int needed;
                    buffer = Marshal.AllocHGlobal(length);
                    int status = NtQuerySystemInformation(5, buffer, length, out needed);
                    if (status == 0) break;
                    Marshal.FreeHGlobal(buffer); buffer = IntPtr.Zero;
                    if (status != StatusInfoLengthMismatch || attempt == 4 || length >= 64 << 20) return false;
                    length = Math.Min(64 << 20, Math.Max(length * 2, needed + (256 << 10)));
                }
                bool found = false;
                for (int at = 0; ; )
                {
                    int next = Marshal.ReadInt32(buffer, at), threads = Marshal.ReadInt32(buffer, at + 4);
                    if (threads < 0 || (long)at + head + (long)threads * size > length) return false;
                    scanned += threads;
                    if (Marshal.ReadIntPtr(buffer, at + pidAt).ToInt64() == pid)
                    {
                        found = true;
                        for (int i = 0; i < threads; i++)
                            exact.Add((uint)Marshal.ReadIntPtr(buffer, at + head + i * size + tidAt).ToInt64());
                    }
                    if (next <= 0) break;
                    if ((long)at + next >= length) return false;
                    at += next;
                }
                inexact = !found;
                return true;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return false; }
            finally { if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); }
        }
    }
}
