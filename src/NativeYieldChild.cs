/*
 * Holds a duplicated handle to a child process that this process launched, so the child's CPU sets
 * can be read and restored only while it runs. Open checks parentage and duplicates the handle
 * with limited query, limited set and synchronize rights. Read polls for exit without blocking,
 * and Write restores only when the current sets equal the expected ones. Dispose closes the copy,
 * after which Read returns 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PaviseApp
{
    internal sealed class NativeYieldChild : IYieldChild, IDisposable
    {
        private const uint WAIT_OBJECT_0 = 0;
        private const uint WAIT_TIMEOUT = 258;

        private IntPtr handle;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DuplicateHandle(
            IntPtr sourceProcess, IntPtr source, IntPtr targetProcess,
            out IntPtr duplicate, uint access, bool inherit, uint options);
        public bool Owned { get { return handle != IntPtr.Zero; } }

        private NativeYieldChild(IntPtr owned) { handle = owned; }

        /// <summary>
        /// Returns null unless the child's parent pid equals this process's id and duplication
        /// succeeds. The caller's own handle is left as it was.
        /// </summary>
        internal static NativeYieldChild Open(IntPtr launchedChild)
        {
            if (launchedChild == IntPtr.Zero ||
                Native.ParentProcessId(launchedChild) != Process.GetCurrentProcess().Id)
            {
                return null;
            }
            IntPtr current = Native.GetCurrentProcess();
            const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
            const uint PROCESS_SET_LIMITED_INFORMATION = 0x2000;
            const uint PROCESS_SYNCHRONIZE = 0x100000;
            const uint ACCESS = PROCESS_QUERY_LIMITED_INFORMATION |
                PROCESS_SET_LIMITED_INFORMATION | PROCESS_SYNCHRONIZE;
            IntPtr copy;
            if (!DuplicateHandle(current, launchedChild, current, out copy, ACCESS, false, 0))
            {
                return null;
            }
            return new NativeYieldChild(copy);
        }

        public int Read(out uint[] ids)
        {
            ids = null;
            if (handle == IntPtr.Zero) return 1;
            // A zero timeout makes this a poll: WAIT_TIMEOUT means the child is still running.
            switch (Native.WaitForSingleObject(handle, 0))
            {
                case WAIT_OBJECT_0: return 1; // Exited.
                case WAIT_TIMEOUT:
                    ids = Native.QueryCpuSets(handle);
                    return ids == null ? -1 : 0;
                default: return -1;
            }
        }

        public bool Write(uint[] expected, uint[] desired)
        {
            uint[] before;
            if (Read(out before) != 0 || !Same(before, expected) || desired == null) return false;
            return Native.RestoreCpuSetsVerified(handle, desired);
        }

        /// <summary>
        /// Set equality that rejects duplicates. {1,2} against {2,1} is true, but {1,1} against
        /// {1,1} is false, because the HashSet holds one item for two entries.
        /// </summary>
        internal static bool Same(uint[] first, uint[] second)
        {
            if (first == null || second == null || first.Length != second.Length) return false;
            HashSet<uint> unused = new HashSet<uint>(first);
            if (unused.Count != first.Length) return false;
            foreach (uint id in second)
                if (!unused.Remove(id)) return false;
            return unused.Count == 0;
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                Native.CloseHandle(handle);
                handle = IntPtr.Zero;
            }
        }
    }
}
