using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PaviseApp {
    /// <summary>The Windows calls of the English-input switch: user32 (foreground window, keyboard layouts, WM_INPUTLANGCHANGEREQUEST), imm32 and kernel32.</summary>
    internal sealed class GameInputLanguageApi : IGameInputLanguageApi {
        private const uint AbortIfHung = 0x0002;
        private const int InputLanguageChangeRequest = 0x0050;

        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out int pid);
        [DllImport("user32.dll")] private static extern int GetKeyboardLayoutList(int count, [Out] IntPtr[] layouts);
        [DllImport("user32.dll", EntryPoint = "GetKeyboardLayout")] private static extern IntPtr ThreadLayout(uint threadId);
        [DllImport("imm32.dll")] private static extern bool ImmIsIME(IntPtr layout);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr window, int message, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

        public int CurrentProcessId { get { using (Process self = Process.GetCurrentProcess()) return self.Id; } }

        public bool TryGetForeground(out GameInputWindow window) {
            window = new GameInputWindow { Handle = GetForegroundWindow() };
            if (window.Handle == IntPtr.Zero) return false;
            window.ThreadId = GetWindowThreadProcessId(window.Handle, out window.ProcessId);
            return window.ThreadId != 0;
        }

        /// <summary>Null when the process cannot be opened or its creation time read; knownGone when no process has the id.</summary>
        public IGameInputProcessLease OpenProcess(int pid, out bool knownGone) {
            knownGone = false;
            IntPtr handle = Native.OpenProcess(Native.QueryLimitedInformation | Native.Synchronize, false, pid);
            if (handle == IntPtr.Zero) { knownGone = Native.LastOpenProcessFailureWasNoSuchProcess(); return null; }
            long creation, cpu; ulong cycles;
            if (Native.QueryProcessSample(handle, out creation, out cpu, out cycles)) return new Lease(handle, creation);
            Native.CloseHandle(handle);
            return null;
        }

        public IntPtr[] GetKeyboardLayouts() {
            IntPtr[] layouts = new IntPtr[Math.Max(GetKeyboardLayoutList(0, null), 0)];
            Array.Resize(ref layouts, Math.Max(GetKeyboardLayoutList(layouts.Length, layouts), 0));
            return layouts;
        }

        public IntPtr GetKeyboardLayout(uint threadId) { return ThreadLayout(threadId); }

        public bool IsIme(IntPtr layout) { return ImmIsIME(layout); }

        public GameInputSendResult SendRequest(GameInputWindow window, IntPtr layout, uint timeoutMs, Func<bool> mayContinue, out int error) {
            error = 0;
            if (!mayContinue()) return GameInputSendResult.NotIssued;
            IntPtr result;
            if (SendMessageTimeout(window.Handle, InputLanguageChangeRequest, IntPtr.Zero, layout, AbortIfHung, timeoutMs, out result) != IntPtr.Zero) return GameInputSendResult.Processed;
            error = Marshal.GetLastWin32Error();
            return GameInputSendResult.Failed;
        }

        private sealed class Lease : IGameInputProcessLease {
            private readonly IntPtr handle;
            internal Lease(IntPtr handle, long creation) { this.handle = handle; Creation = creation; }
            public long Creation { get; private set; }
            public bool IsAlive { get { return Native.WaitForSingleObject(handle, 0) == Native.WaitTimeout; } }
            public void Dispose() { Native.CloseHandle(handle); }
        }
    }
}
