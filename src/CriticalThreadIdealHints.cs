/*
 * Moves the Windows ideal-processor hint of selected threads in another process to one chosen
 * logical processor, and later puts the old hint back. Apply first releases any held hints. Then,
 * for each choice, it reads the current ideal, writes the target and records the pair. Audit drops
 * records whose thread exited or whose ideal someone else changed. Release restores only the hints
 * still at the target this class wrote. The process id and birth set by Apply are shared state
 * that every Read and Write checks. All results come back as semicolon-joined report text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PaviseApp
{
    internal sealed class CriticalThreadIdealHints
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessorNumber { internal ushort Group; internal byte Number; internal byte Reserved; }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetThreadIdealProcessorEx(IntPtr thread, out ProcessorNumber ideal);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetThreadIdealProcessorEx(IntPtr thread, ref ProcessorNumber ideal, out ProcessorNumber previous);
        private const int QueryAccess = 0x0800;
        private const int WriteAccess = 0x0820;
        /// <summary>
        /// One applied hint. The thread is keyed by id plus creation time so a reused id is never
        /// mistaken for it, and Original is the value Release writes back.
        /// </summary>
        private sealed class Hint { internal int Tid; internal long Creation; internal int Original; internal int Target; }
        private readonly List<Hint> held = new List<Hint>();
        private int pid; private long birth;
        internal int Count { get { return held.Count; } }

        internal string Apply(int processId, long processBirth, HardThreadChoice[] choices)
        {
            // Releasing before pid and birth change matters, because the restore writes must run
            // against the process the old hints belong to.
            var release = Release();
            pid = processId; birth = processBirth;
            var report = new List<string>();
            if (release.Length != 0) report.Add("previous " + release);
            foreach (var choice in choices ?? new HardThreadChoice[0])
            {
                if (choice == null || choice.Thread == null) continue;
                string id = "TID " + choice.Thread.Tid;
                // Only a mask with exactly one bit set names a target; any other mask is reported
                // and skipped.
                int target = SingleLogical(choice.Mask);
                if (target < 0) { report.Add(id + " skipped=mask"); continue; }
                int original;
                int state = Read(choice.Thread.Tid, choice.Thread.Creation, out original);
                // Read returns 0 on success, a positive value when the process or thread is gone
                // or replaced, and a negative value when it could not be read.
                if (state != 0) { report.Add(id + (state > 0 ? " skipped=gone" : " skipped=unreadable")); continue; }
                // Re-read inside the write transaction and never overwrite a
                // value that already changed.
                if (!Write(choice.Thread.Tid, choice.Thread.Creation, original, target, true)) { report.Add(id + " 写入或原范围核验未通过"); continue; }
                held.Add(new Hint { Tid = choice.Thread.Tid, Creation = choice.Thread.Creation,
                    Original = original, Target = target });
                report.Add(id + " ideal " + original + "->" + target);
            }
            return string.Join("; ", report.ToArray());
        }

        internal string Audit()
        {
            var changes = new List<string>();
            // Walking backwards keeps the indexes valid as RemoveAt shifts later entries. A thread
            // that could not be read (negative state) stays held and is checked again on the next
            // audit.
            for (int i = held.Count - 1; i >= 0; i--)
            {
                var hint = held[i]; int current;
                int state = Read(hint.Tid, hint.Creation, out current);
                if (state > 0) { held.RemoveAt(i); changes.Add("TID " + hint.Tid + " exited"); }
                else if (state == 0 && current != hint.Target) { held.RemoveAt(i); changes.Add("TID " + hint.Tid + " yielded to game ideal=" + current); }
            }
            return string.Join("; ", changes.ToArray());
        }

        internal string Release()
        {
            if (held.Count == 0) return "";
            var report = new List<string>();
            foreach (var hint in held)
            {
                int current; int state = Read(hint.Tid, hint.Creation, out current); string id = "TID " + hint.Tid;
                // A hint is restored only when the ideal still equals the target written here; a
                // value changed since then is left as it is.
                if (state > 0) report.Add(id + " exited");
                else if (state < 0) report.Add(id + " unreadable");
                else if (current != hint.Target) report.Add(id + " game-owned ideal=" + current);
                else report.Add(id + (Write(hint.Tid, hint.Creation, hint.Target, hint.Original, false) ? " restored ideal=" + hint.Original : " restore-failed"));
            }
            // Every record is dropped, even after a failed restore or an unreadable thread, so
            // nothing is retried later.
            held.Clear();
            return string.Join("; ", report.ToArray());
        }

        private int Read(int tid, long creation, out int logical)
        {
            logical = -1;
            // The process gate runs first, so a mismatched or exited process returns its own code
            // before any thread handle is opened.
            int gate = NativeFrameThreads.ProcessState(pid, birth); if (gate != 0) return gate;
            IntPtr h = Native.OpenThread(QueryAccess, false, tid);
            // An invalid-parameter failure means no thread with that id exists, so it counts as
            // gone; any other open failure counts as unreadable.
            if (h == IntPtr.Zero) return Marshal.GetLastWin32Error() == Native.ErrorInvalidParameter ? 1 : -1;
            try
            {
                int tidState = ThreadIdentity(h, tid, creation); if (tidState != 0) return tidState;
                ProcessorNumber ideal;
                // Ideals outside processor group 0 are reported as unreadable, because hints here
                // are tracked only as group-0 numbers.
                if (!GetThreadIdealProcessorEx(h, out ideal) || ideal.Group != 0) return -1;
                logical = ideal.Number; return 0;
            }
            catch { return -1; }
            finally { Native.CloseHandle(h); }
        }

        private bool Write(int tid, long creation, int expected, int desired, bool requireAllowedTarget = false)
        {
            // Both values must be bit positions in a 64-bit group-0 mask, so only 0 to 63 are
            // accepted.
            if (expected < 0 || expected > 63 || desired < 0 || desired > 63 ||
                NativeFrameThreads.ProcessState(pid, birth) != 0) return false;
            IntPtr h = Native.OpenThread(WriteAccess, false, tid);
            if (h == System.IntPtr.Zero) return false;
            try
            {
                ProcessorNumber current;
                // Compare before set: the write goes ahead only if the thread is still the same
                // one and its ideal still equals expected.
                if (ThreadIdentity(h, tid, creation) != 0 || !GetThreadIdealProcessorEx(h, out current) || current.Group != 0 || current.Number != expected) return false;
                // Apply passes true, so the thread's affinity must allow the target bit; for
                // example, desired 3 tests mask 8.
                if (requireAllowedTarget && !Native.ThreadAllowsMask(h, 1UL << desired)) return false;
                var want = new ProcessorNumber { Group = 0, Number = (byte)desired }; ProcessorNumber old;
                if (!SetThreadIdealProcessorEx(h, ref want, out old)) return false;
                ProcessorNumber back, ignored;
                // The set call reports the prior value. If that differs from expected, another
                // writer changed it in between, so that value is put back and the write fails.
                if (old.Group != 0 || old.Number != expected) { back = old; SetThreadIdealProcessorEx(h, ref back, out ignored); return false; }
                // Success also requires a re-read showing that the target actually took effect.
                return GetThreadIdealProcessorEx(h, out current) && current.Group == 0 && current.Number == desired;
            }
            catch { return false; }
            finally { Native.CloseHandle(h); }
        }

        private int ThreadIdentity(IntPtr handle, int tid, long creation)
        {
            // A match needs the owning process to equal pid, plus the same creation time and a
            // zero exit time. An exited thread or a reused id yields 1.
            int owner = Native.QueryThreadOwnerPid(handle); if (owner < 0) return -1;
            if (owner != pid) return 1; long c, e, k, u;
            if (!Native.GetThreadTimes(handle, out c, out e, out k, out u)) return -1;
            return c == creation && e == 0 ? 0 : 1;
        }

        internal static int SingleLogical(ulong mask)
        {
            // mask & (mask - 1) clears the lowest set bit, so a nonzero result means more than one
            // bit is set. For example, 8 (binary 1000) returns 3, while 6 returns -1.
            if (mask == 0UL || (mask & (mask - 1UL)) != 0UL) return -1;
            int logical = 0; while ((mask & 1UL) == 0UL) { mask >>= 1; logical++; }
            return logical;
        }
    }
}
