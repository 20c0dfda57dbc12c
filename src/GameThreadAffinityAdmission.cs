/*
 * Decides whether a live process, and each of its threads, still carries one expected affinity
 * mask, and gives a refusal reason string when it cannot confirm that. Check first matches the
 * process by pid, creation time, still-active exit code and mask. It then runs up to three rounds.
 * Each round reads the thread id set, opens and inspects every thread, rereads the set, inspects
 * the held handles again, and rematches the process. A thread exit or a changed set restarts the
 * round, while any other doubt refuses at once. Survey instead counts threads with custom masks or
 * cpu sets against unreadable ones, and every entry point turns exceptions into a false result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PaviseApp {
  internal static class GameThreadAffinityAdmission {
    /// <summary>
    /// Every reason string built in this class starts with this prefix, which is what IsRefusal
    /// looks for.
    /// </summary>
    internal const string RefusalPrefix = "game-thread-affinity-";

    // Per-epoch ceilings; exceeding them is a refusal, not a second
    // collection.
    private const int MaxSnapshots = 3;
    /// <summary>
    /// A thread id set larger than this fails as thread-set-invalid rather than being truncated.
    /// </summary>
    private const int MaxThreads = 4096;
    /// <summary>
    /// Bounds the entries walked in a whole system-wide snapshot, including threads of other
    /// processes, not just the target's threads.
    /// </summary>
    private const int MaxSnapshotEntries = 32768;
    // THREAD_QUERY_INFORMATION | SYNCHRONIZE: the rights the inspection and
    // the bounded liveness waits need.
    private const uint ThreadQueryAccess = 0x00100040;
    /// <summary>
    /// INVALID_HANDLE_VALUE, which CreateToolhelp32Snapshot returns on failure; a zero handle is
    /// rejected alongside it.
    /// </summary>
    private static readonly IntPtr InvalidHandle = new IntPtr(-1);

    // SetLastError=true so every failure path captures the OS code through
    // Marshal.GetLastWin32Error().
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);

    /// <summary>
    /// Thread32First and Thread32Next fill the entry in place and need its Size field set to the
    /// marshaled struct size before each call.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool Thread32First(IntPtr snapshot,
                                             ref ThreadEntry entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool Thread32Next(IntPtr snapshot,
                                             ref ThreadEntry entry);

    /// <summary>Open a thread for inspection with the requested access
    /// rights.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenThread(uint access, bool inherit,
                                            uint tid);

    /// <summary>
    /// The creation time from this call is the thread's birth, kept in HeldThread.Birth and
    /// compared across inspections.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetThreadTimes(IntPtr thread, out long birth,
                                              out long exit, out long kernel,
                                              out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetThreadGroupAffinity(
      IntPtr thread, out GroupAffinity affinity);

    /// <summary>
    /// Called only with a null buffer and zero capacity, so the result tells how many cpu set ids
    /// the thread has selected, not which ones.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetThreadSelectedCpuSets(
      IntPtr thread, IntPtr ids, uint capacity, out uint required);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetProcessIdOfThread(IntPtr thread);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetProcessId(IntPtr process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(
      IntPtr process, out long birth, out long exit, out long kernel,
      out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(IntPtr process,
                                                  out uint exitCode);

    /// <summary>
    /// A null reason is never a refusal; the ordinal search accepts the prefix anywhere in the
    /// string.
    /// </summary>
    internal static bool IsRefusal(string reason) {
      return reason != null && reason.IndexOf(RefusalPrefix,
                                              StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// The conjunction short-circuits, so a null handle, pid 0 to 4, a nonpositive birth or a zero
    /// mask fail before any system call. Exit code 259 is STILL_ACTIVE. An equal creation time
    /// rejects a recycled pid whose process started at another time, and the mask must match
    /// exactly.
    /// </summary>
    private static bool ProcessMatches(IntPtr process, int pid,
                                       long birth, ulong mask) {
      long born, exited, kernel, user; uint exitCode; ulong value;
      return process != IntPtr.Zero && pid > 4 && birth > 0 && mask != 0 &&
             GetProcessId(process) == unchecked((uint)pid) &&
             GetExitCodeProcess(process, out exitCode) && exitCode == 259 &&
             GetProcessTimes(process, out born, out exited, out kernel,
                             out user) && born == birth &&
             Native.TryQueryAffinity(process, out value) && value == mask;
    }

    /// <summary>
    /// Tries three sources in order, and the first one whose read succeeds decides the result;
    /// later sources are not consulted after it fails validation. A zero id, a duplicate or more
    /// than MaxThreads ids yields thread-set-invalid.
    /// </summary>
    private static bool ThreadIds(int pid, out HashSet<uint> ids,
                                  out string reason) {
      ids = new HashSet<uint>(); reason = null;
      List<uint> known; bool inexact; List<uint> exact; int count;
      if (ProcessThreadList.TryReadOwn(pid, MaxThreads, out known)) {
        foreach (uint tid in known)
          if (tid == 0 || !ids.Add(tid) || ids.Count > MaxThreads) {
            reason = "game-thread-affinity-thread-set-invalid"; return false;
          }
        return true;
      }
      // Only the exact list is taken from this reader, and its entry count is held to the same
      // ceiling as the snapshot walk below.
      if (ProcessThreadList.TryRead(pid, out inexact, out exact, out count)) {
        // An enumeration that ran past the ceiling could not complete, so
        // the admission fails closed.
        if (count > MaxSnapshotEntries) {
          reason = "game-thread-affinity-snapshot-limit"; return false;
        }
        foreach (uint tid in exact)
          if (tid == 0 || !ids.Add(tid) || ids.Count > MaxThreads) {
            reason = "game-thread-affinity-thread-set-invalid"; return false;
          }
        if (ids.Count == 0) {
          reason = "game-thread-affinity-thread-set-unconfirmed";
          return false;
        }
        return true;
      }
      // Flag 4 is TH32CS_SNAPTHREAD, which ignores the pid argument and captures all threads in
      // the system, so ownership is filtered per entry below.
      IntPtr snapshot = CreateToolhelp32Snapshot(0x00000004, 0);
      if (snapshot == InvalidHandle || snapshot == IntPtr.Zero) {
        reason = "game-thread-affinity-snapshot-unavailable:" +
                 Marshal.GetLastWin32Error(); return false;
      }
      try {
        ThreadEntry entry = new ThreadEntry();
        // Without this size Thread32First fails and the set stays unconfirmed.
        entry.Size = unchecked((uint)Marshal.SizeOf(typeof(ThreadEntry)));
        bool ok = Thread32First(snapshot, ref entry);
        int scanned = 0;
        while (ok) {
          // The per-epoch ceiling bounds the scan; past it the enumeration
          // is incomplete and the admission fails closed.
          if (++scanned > MaxSnapshotEntries) {
            reason = "game-thread-affinity-snapshot-limit";
            return false;
          }
          if (entry.OwnerPid == unchecked((uint)pid)) {
            if (entry.Tid == 0 || !ids.Add(entry.Tid) || ids.Count > MaxThreads) {
              reason = "game-thread-affinity-thread-set-invalid"; return false;
            }
          }
          entry.Size = unchecked((uint)Marshal.SizeOf(typeof(ThreadEntry)));
          ok = Thread32Next(snapshot, ref entry);
        }
        // The walk ended properly only when the last call failed with ERROR_NO_MORE_FILES (18);
        // any other error, or no thread of the pid found, leaves the set unconfirmed.
        if (Marshal.GetLastWin32Error() != 18 || ids.Count == 0) {
          reason = "game-thread-affinity-thread-set-unconfirmed"; return false;
        }
        return true;
      } finally { Native.CloseHandle(snapshot); }
    }

    /// <summary>
    /// Known means alive, in the process, on the process mask and with no selected cpu sets; Gone
    /// means exited; Unconfirmed always comes with a reason.
    /// </summary>
    private enum ThreadRead { Known, Gone, Unconfirmed }

    /// <summary>
    /// Birth stays zero until the first successful inspection records it; Handle belongs to the
    /// caller, which closes it.
    /// </summary>
    private sealed class HeldThread {
      internal uint Tid;
      internal long Birth;
      internal IntPtr Handle;
    }

    /// <summary>
    /// Gone is returned only on evidence that the thread object is signaled. In the ownership and
    /// times branches it also needs a Birth already recorded and an error other than access denied,
    /// so a first inspection cannot read a failed owner query as an exit.
    /// </summary>
    private static ThreadRead InspectThread(HeldThread thread, int pid,
                                            ulong processMask,
                                            out string reason) {
      reason = null;
      long birth, exited, kernelTime, userTime;
      // GetProcessIdOfThread returns 0 on failure, which is the only owner mismatch that may be
      // read as an exit.
      uint owner = GetProcessIdOfThread(thread.Handle);
      if (owner != unchecked((uint)pid)) {
        int error = Marshal.GetLastWin32Error();
        // Only a signaled thread object of a thread already seen alive counts
        // as an exit; ERROR_ACCESS_DENIED (5) proves nothing about exit.
        if (owner == 0 && thread.Birth > 0 && error != 5 &&
            Native.WaitForSingleObject(thread.Handle, 0) == 0)
          return ThreadRead.Gone;
        reason = "game-thread-affinity-thread-unconfirmed:" + thread.Tid;
        return ThreadRead.Unconfirmed;
      }
      if (!GetThreadTimes(thread.Handle, out birth, out exited, out kernelTime,
                          out userTime)) {
        int error = Marshal.GetLastWin32Error();
        if (thread.Birth > 0 && error != 5 &&
            Native.WaitForSingleObject(thread.Handle, 0) == 0)
          return ThreadRead.Gone;
        reason = "game-thread-affinity-thread-unconfirmed:" + thread.Tid;
        return ThreadRead.Unconfirmed;
      }
      // A changed creation time on a second inspection means the times no longer describe the
      // thread first seen, so it is refused.
      if (birth <= 0 || (thread.Birth > 0 && thread.Birth != birth)) {
        reason = "game-thread-affinity-thread-unconfirmed:" + thread.Tid;
        return ThreadRead.Unconfirmed;
      }
      thread.Birth = birth;
      // A zero-timeout wait returns 0 when the thread has exited and 0x102 (WAIT_TIMEOUT) while it
      // runs; any other value, such as WAIT_FAILED, is unconfirmed.
      uint wait = Native.WaitForSingleObject(thread.Handle, 0);
      if (wait == 0) return ThreadRead.Gone;       // signaled: exited
      if (wait != 0x102) {
        reason = "game-thread-affinity-thread-unconfirmed:" + thread.Tid;
        return ThreadRead.Unconfirmed;
      }
      GroupAffinity affinity;
      if (!GetThreadGroupAffinity(thread.Handle, out affinity)) {
        int error = Marshal.GetLastWin32Error();
        // A failure is consumed as an exit only when the thread object is
        // signaled; ERROR_ACCESS_DENIED (5) corroborates nothing by itself.
        if (error != 5 && Native.WaitForSingleObject(thread.Handle, 0) == 0)
          return ThreadRead.Gone;
        reason = "game-thread-affinity-thread-unconfirmed:" + thread.Tid;
        return ThreadRead.Unconfirmed;
      }
      // The process mask is a single 64-bit value, so only group 0 with a nonzero mask can be
      // compared against it.
      if (affinity.Group != 0 || affinity.Mask == UIntPtr.Zero) {
        reason = "game-thread-affinity-group-unsupported:" + thread.Tid;
        return ThreadRead.Unconfirmed;
      }
      if (((UIntPtr)affinity.Mask).ToUInt64() != processMask) {
        // A later user restore may move it back; keep every ordinary live
        // custom mask under short renewed policy without treating it as proof
        // that restoration never happened.
        reason = "game-thread-affinity-custom-mask:" + thread.Tid;
        return ThreadRead.Unconfirmed;
      }
      uint required;
      // With a zero buffer, ERROR_INSUFFICIENT_BUFFER (122) is the expected failure and required
      // then holds the count. For example, a thread with two selected sets gives acquired false,
      // error 122 and required 2, so it is custom-cpu-sets. A thread with none returns true with
      // required 0 and passes.
      bool acquired = GetThreadSelectedCpuSets(thread.Handle, IntPtr.Zero, 0,
                                               out required);
      int selectedError = Marshal.GetLastWin32Error();
      if (!acquired && selectedError != 122) {
        if (selectedError != 5 &&
            Native.WaitForSingleObject(thread.Handle, 0) == 0)
          return ThreadRead.Gone;
        reason = "game-thread-affinity-cpu-sets-unconfirmed:" + thread.Tid;
        return ThreadRead.Unconfirmed;
      }
      if (required > 0) {
        // A live affinity-mask thread may have one stronger cpu-set layer
        // above it. Under the selected renewed policy, keep supervising it
        // rather than treating the weaker mask as proof of restoration.
        reason = "game-thread-affinity-custom-cpu-sets:" + thread.Tid;
        return ThreadRead.Unconfirmed;
      }
      // Failing with 122 while reporting zero required ids is inconsistent, so it is not taken as
      // proof of no cpu sets.
      if (!acquired) {
        reason = "game-thread-affinity-cpu-sets-unconfirmed:" + thread.Tid;
        return ThreadRead.Unconfirmed;
      }
      // The thread may have exited during the queries above, so liveness is checked again before
      // Known is returned.
      wait = Native.WaitForSingleObject(thread.Handle, 0);
      if (wait == 0) return ThreadRead.Gone;       // signaled: exited
      if (wait != 0x102) {
        reason = "game-thread-affinity-thread-unconfirmed:" + thread.Tid;
        return ThreadRead.Unconfirmed;
      }
      return ThreadRead.Known;
    }

    /// <summary>Check only the process itself under the given pid: identity,
    /// liveness, creation time and affinity mask, without surveying its
    /// threads.</summary>
    internal static bool CheckProcessOnly(IntPtr process, int pid,
                                          long birth, ulong expectedMask,
                                          out string reason) {
      // Inspects the process only; threads with custom masks do not affect this result.
      reason = null;
      try {
        if (ProcessMatches(process, pid, birth, expectedMask)) return true;
        reason = "game-thread-affinity-process-unconfirmed";
        return false;
      } catch (Exception exc) {
        reason = "game-thread-affinity-inspection-error:" + exc.GetType().Name;
        return false;
      }
    }

    /// <summary>
    /// GetProcessId returns 0 on failure, and that 0 then fails the pid check in ProcessMatches;
    /// ids above int.MaxValue are refused before the cast.
    /// </summary>
    internal static bool CheckProcessOnly(IntPtr process, long birth,
                                          ulong expectedMask, out string reason) {
      try {
        uint owner = GetProcessId(process);
        if (owner > int.MaxValue) {
          reason = "game-thread-affinity-process-unconfirmed";
          return false;
        }
        return CheckProcessOnly(process, (int)owner, birth, expectedMask,
                                out reason);
      } catch (Exception exc) {
        reason = "game-thread-affinity-inspection-error:" + exc.GetType().Name;
        return false;
      }
    }

    /// <summary>Survey the process's threads: a thread carrying a custom
    /// mask or custom cpu sets counts as custom, any other thread that is
    /// neither known to carry the process mask nor gone counts as
    /// unreadable.</summary>
    internal static bool Survey(int pid, ulong processMask,
                                out int custom, out int unreadable) {
      // Returns false when the pid or mask is unusable or the id set cannot be read, and the
      // ThreadIds reason is discarded. On an exception the counts may be partial.
      custom = 0; unreadable = 0;
      try {
        HashSet<uint> ids; string reason;
        if (pid <= 4 || processMask == 0 || !ThreadIds(pid, out ids, out reason)) return false;
        foreach (uint tid in ids) {
          IntPtr handle = OpenThread(ThreadQueryAccess, false, tid);
          if (handle == IntPtr.Zero) {
            // A thread object that exited between the snapshot and this
            // open left the snapshot: not custom state.
            if (Marshal.GetLastWin32Error() == 87) continue;
            unreadable++; continue;
          }
          try {
            // Each thread is inspected once with a fresh HeldThread whose Birth is zero, so only a
            // signaled wait or a cpu-set or affinity query failure can mark it Gone.
            switch (InspectThread(new HeldThread { Tid = tid, Handle = handle },
                                  pid, processMask, out reason)) {
              case ThreadRead.Known: break;
              case ThreadRead.Gone: break;
              default:
                // Only the two custom prefixes count as custom; group-unsupported,
                // cpu-sets-unconfirmed and all other reasons count as unreadable.
                if (reason != null &&
                    (reason.StartsWith("game-thread-affinity-custom-mask:",
                                       StringComparison.Ordinal) ||
                     reason.StartsWith("game-thread-affinity-custom-cpu-sets:",
                                       StringComparison.Ordinal)))
                  custom++;
                else unreadable++;
                break;
            }
          } finally { Native.CloseHandle(handle); }
        }
        return true;
      } catch { return false; }
    }

    /// <summary>Check the process under the pid read from its own handle;
    /// a pid that cannot fit an int is unusable identity
    /// (game-thread-affinity-process-unconfirmed).</summary>
    internal static bool Check(IntPtr process, long birth, ulong expectedMask,
                               out string reason) {
      try {
        uint owner = GetProcessId(process);
        if (owner > int.MaxValue) {
          reason = "game-thread-affinity-process-unconfirmed";
          return false;
        }
        // The cast is safe because of the check above; the overload below does the full thread
        // survey.
        return Check(process, (int)owner, birth, expectedMask, out reason);
      } catch (Exception exc) {
        reason = "game-thread-affinity-inspection-error:" + exc.GetType().Name;
        return false;
      }
    }

    internal static bool Check(IntPtr process, int pid, long birth, ulong expectedMask,
                               out string reason) {
      // Every exception inside CheckCore becomes an inspection-error reason carrying the exception
      // type name.
      try { return CheckCore(process, pid, birth, expectedMask, out reason); }
      // Total predicate: any exception fails closed.
      catch (Exception exc) {
        reason = "game-thread-affinity-inspection-error:" + exc.GetType().Name;
        return false;
      }
    }

    private static bool CheckCore(IntPtr process, int pid, long birth, ulong expectedMask,
                                   out string reason) {
      reason = null;
      // The process is matched before any thread work, and again at the end, so that a change
      // during the survey is caught.
      if (!ProcessMatches(process, pid, birth, expectedMask)) {
        reason = "game-thread-affinity-process-unconfirmed";
        return false;
      }
      for (int snapshotIndex = 0; snapshotIndex < MaxSnapshots; snapshotIndex++) {
        HashSet<uint> before;
        if (!ThreadIds(pid, out before, out reason)) return false;

        var held = new List<HeldThread>();
        try {
          bool changed = false;
          foreach (uint tid in before) {
            // Handles stay open until the round's finally, so both inspection passes examine the
            // same thread objects.
            IntPtr handle = OpenThread(ThreadQueryAccess, false, tid);
            if (handle == IntPtr.Zero) {
              int error = Marshal.GetLastWin32Error();
              // Error 87 restarts the round only when a fresh set confirms the id is gone.
              // Otherwise, including when that reread fails, the refusal is thread-access and
              // overwrites any reread reason.
              if (error == 87) {
                HashSet<uint> current;
                if (ThreadIds(pid, out current, out reason) &&
                    !current.Contains(tid)) {
                  changed = true;
                  break;
                }
              }
              reason = "game-thread-affinity-thread-access:" + tid;
              return false;
            }
            var item = new HeldThread { Tid = tid, Handle = handle };
            held.Add(item);
            // This first pass records each thread's Birth, which the second pass compares against.
            ThreadRead state = InspectThread(item, pid, expectedMask, out reason);
            if (state == ThreadRead.Gone) {
              changed = true;
              break;
            }
            // Any unconfirmed thread ends the whole check with InspectThread's reason; only exits
            // restart.
            if (state != ThreadRead.Known) return false;
          }
          // Continue still runs the finally, so this round's handles close before the next set is
          // read.
          if (changed) { reason = "game-thread-affinity-thread-set-unstable"; continue; }

          HashSet<uint> after;
          if (!ThreadIds(pid, out after, out reason)) return false;
          // A thread created or removed while the first pass ran means the inspected set is stale.
          if (!before.SetEquals(after)) {
            reason = "game-thread-affinity-thread-set-unstable";
            continue;
          }
          // The second pass runs on the held handles with Birth recorded, so exit evidence from
          // failed owner or times queries can now yield Gone.
          foreach (HeldThread item in held) {
            ThreadRead state = InspectThread(item, pid, expectedMask, out reason);
            if (state == ThreadRead.Gone) {
              changed = true;
              break;
            }
            if (state != ThreadRead.Known) return false;
          }
          if (changed) { reason = "game-thread-affinity-thread-set-unstable"; continue; }
          // A process whose mask, exit state or identity changed during the thread passes is
          // refused outright, not retried.
          if (!ProcessMatches(process, pid, birth, expectedMask)) {
            reason = "game-thread-affinity-process-changed"; return false;
          }
          reason = null; return true;
        } finally {
          foreach (HeldThread item in held) Native.CloseHandle(item.Handle);
        }
      }
      // Reached only when all three rounds were restarted by exits or set changes.
      reason = "game-thread-affinity-thread-set-unstable";
      return false;
    }

    /// <summary>
    /// Mirrors GROUP_AFFINITY: a pointer-width mask, a group number and three reserved words.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct GroupAffinity {
      // KAFFINITY is the native pointer-width mask.
      internal nuint Mask;
      internal ushort Group, R0, R1, R2;
    }

    /// <summary>
    /// Mirrors THREADENTRY32, seven 32-bit fields, whose marshaled size (28 bytes) is written into
    /// Size before each walk call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ThreadEntry {
      internal uint Size, Usage, Tid, OwnerPid;
      internal int BasePriority, DeltaPriority;
      internal uint Flags;
    }
  }
}
