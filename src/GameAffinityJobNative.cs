/*
 * Puts a running target process into a named Windows job object whose limits pin its CPU affinity,
 * reads each step back to confirm it, and later lifts the limit and restores the process's own
 * mask. Targets are identified by process id plus creation time (birth), and the open, apply and
 * verify steps check that pair again so a reused id is rejected. Create makes a fresh job holding
 * only SilentBreakaway, Apply adds AffinityLimit with the wanted mask and assigns the process,
 * Verify rereads both sides, and RestoreRecord picks a cleanup path from a saved record.
 * GameAffinityJobProtocol queues bounded lines from a Process's redirected output for timed reads.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;

namespace PaviseApp
{
    internal static class GameAffinityJobNative
    {
        /// <summary>
        /// The Local\ part places the named object in the caller's session namespace.
        /// </summary>
        internal const string Prefix = "Local\\Pavise.GameAffinity.V1.";
        /// <summary>
        /// AllowedFlags is AffinityLimit|SilentBreakaway (0x10|0x1000 = 0x1010). It is the only
        /// flag set Apply writes and the only one Verify accepts.
        /// </summary>
        internal const uint AffinityLimit = 0x00000010; private const uint AllowedFlags = 0x00001010;
        internal const uint SilentBreakaway = 0x00001000;
        /// <summary>
        /// Used both as a failure reason and as the marker IsTargetGone searches for, so the text
        /// must stay identical in both places.
        /// </summary>
        internal const string TargetGone = "原目标已退出或进程编号已复用";
        /// <summary>
        /// AssignProcessToJobObject needs quota and terminate rights on the process handle, and
        /// only OpenTarget asks for them.
        /// </summary>
        private const int SetQuota = 0x0100, Terminate = 0x0001;
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern IntPtr CreateJobObject(IntPtr security,string name);
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern IntPtr OpenJobObject(uint access,bool inherit,string name);
        [DllImport("kernel32.dll",SetLastError=true)]
        static extern bool SetInformationJobObject(IntPtr job,int info,ref ExtendedLimits value,uint size);
        [DllImport("kernel32.dll",SetLastError=true)]
        static extern bool QueryInformationJobObject(IntPtr job,int info,out ExtendedLimits value,uint size,IntPtr returned);
        [DllImport("kernel32.dll",SetLastError=true)]
        static extern bool IsProcessInJob(IntPtr process,IntPtr job,out bool inside);
        [DllImport("kernel32.dll",SetLastError=true)]
        static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
        /// <summary>
        /// A zero job handle asks whether the process is in any job at all. A false return means
        /// the query failed and inside must not be trusted.
        /// </summary>
        internal static bool IsInAnyJob(IntPtr process,out bool inside)
        {
            return IsProcessInJob(process,IntPtr.Zero,out inside);
        }
        internal static bool IsMember(IntPtr process,IntPtr job,out bool inside)
        {
            return IsProcessInJob(process,job,out inside);
        }

        /// <summary>
        /// A zero-timeout wait returning WaitTimeout means the process object is not yet signaled,
        /// i.e. still running. A zero handle is never alive.
        /// </summary>
        internal static bool Alive(IntPtr process)
        { return process != IntPtr.Zero && Native.WaitForSingleObject(process,0)==Native.WaitTimeout; }
        /// <summary>
        /// Creation time from QueryProcessSample must equal birth, so a process that reuses the id
        /// fails. CPU time and cycles are discarded.
        /// </summary>
        internal static bool Matches(IntPtr process,long birth)
        { long creation,cpu; ulong cycles; return Alive(process) && Native.QueryProcessSample(process,out creation,out cpu,out cycles) && creation==birth; }
        /// <summary>
        /// Returns a handle the caller must close. A zero return covers both a failed open and an
        /// identity mismatch, because a mismatched handle is closed here.
        /// </summary>
        internal static IntPtr OpenTarget(int pid,long birth)
        {
            IntPtr process=Native.OpenProcess(Native.Synchronize|Native.QueryLimitedInformation|
                Native.SetInformation|SetQuota|Terminate,false,pid);
            if(process!=IntPtr.Zero && Matches(process,birth))return process;
            if(process!=IntPtr.Zero)Native.CloseHandle(process);
            return IntPtr.Zero;
        }
        /// <summary>
        /// A record not in the "armed" phase only needs its job checked for a leftover limit. An
        /// armed record with no live process gets the job cleared. Otherwise the full Restore runs.
        /// </summary>
        internal static bool RestoreRecord(GameAffinityJobRecord record,
            IntPtr job,IntPtr process,out string reason)
        {
            if(record.Phase!="armed")return VerifyNeutral(job,out reason);
            if(process==IntPtr.Zero)return ClearForGoneTarget(job,out reason);
            return Restore(job,process,record.Birth,record.Original,record.Desired,out reason);
        }
        /// <summary>
        /// Opens with only wait and query rights, enough for identity checks but not for changing
        /// affinity or job membership.
        /// </summary>
        internal static IntPtr OpenIdentity(int pid,long birth)
        {
            IntPtr process=Native.OpenProcess(Native.Synchronize|Native.QueryLimitedInformation,
                false,pid);
            if(process!=IntPtr.Zero && Matches(process,birth))return process;
            if(process!=IntPtr.Zero)Native.CloseHandle(process);
            return IntPtr.Zero;
        }
        /// <summary>
        /// Substring match with ordinal comparison, so any reason that embeds the TargetGone text
        /// counts.
        /// </summary>
        internal static bool IsTargetGone(string reason)
        {
            return reason!=null && reason.IndexOf(TargetGone,StringComparison.Ordinal)>=0;
        }
        /// <summary>
        /// Unlike the other openers, this one reports why it failed and separates a vanished target
        /// from other errors. It asks for query rights only, so it uses QueryProcessIdentityState
        /// rather than Matches.
        /// </summary>
        internal static IntPtr OpenQueryIdentity(int pid,long birth,out string reason)
        {
            reason=null;
            if(pid<=0 || birth<=0){reason="目标身份不完整";return IntPtr.Zero;}
            IntPtr process=Native.OpenProcess(Native.QueryLimitedInformation,false,pid);
            if(process==IntPtr.Zero)
            {
                // Read right after OpenProcess so no later call can overwrite the error code.
                int error=Marshal.GetLastWin32Error();
                // ErrorInvalidParameter from OpenProcess is treated as "no such process id", i.e.
                // the target is gone.
                reason=error==Native.ErrorInvalidParameter?TargetGone:
                    "OpenProcess(QUERY_LIMITED_INFORMATION) 失败，win32="+error;
                return IntPtr.Zero;
            }
            int state=Native.QueryProcessIdentityState(process,birth);
            if(state==Native.IdentityMatch)return process;
            reason=state==Native.IdentityGone?TargetGone:
                "GetProcessTimes 未能核验目标身份，win32="+Marshal.GetLastWin32Error();
            Native.CloseHandle(process);
            return IntPtr.Zero;
        }

        /// <summary>
        /// Adds SetInformation so Restore can call SetProcessAffinityMask, but omits the quota and
        /// terminate rights needed for assignment.
        /// </summary>
        internal static IntPtr OpenRestore(int pid,long birth)
        {
            IntPtr process=Native.OpenProcess(Native.Synchronize|Native.QueryLimitedInformation|
                Native.SetInformation,false,pid);
            if(process!=IntPtr.Zero && Matches(process,birth))return process;
            if(process!=IntPtr.Zero)Native.CloseHandle(process);
            return IntPtr.Zero;
        }

        /// <summary>
        /// Three-way answer: a signaled wait means Gone, a differing creation time means Gone (id
        /// reused), and a failed open, wait or query means Unknown. The handle is closed in finally
        /// on every path.
        /// </summary>
        internal static int Probe(int pid,long birth)
        {
            IntPtr process=Native.OpenProcess(Native.Synchronize|Native.QueryLimitedInformation,
                false,pid);
            if(process==IntPtr.Zero)
                return Native.LastOpenProcessFailureWasNoSuchProcess()
                    ? Native.IdentityGone : Native.IdentityUnknown;
            try
            {
                uint wait=Native.WaitForSingleObject(process,0);
                if(wait==Native.WaitObject0)return Native.IdentityGone;
                if(wait!=Native.WaitTimeout)return Native.IdentityUnknown;
                long created,cpu; ulong cycles;
                if(!Native.QueryProcessSample(process,out created,out cpu,out cycles))
                    return Native.IdentityUnknown;
                return created==birth?Native.IdentityMatch:Native.IdentityGone;
            }finally{Native.CloseHandle(process);}
        }
        /// <summary>
        /// Opens an existing job by name. Zero means failure, and the caller owns and closes a
        /// nonzero handle.
        /// </summary>
        internal static IntPtr Open(string name)
        { return OpenJobObject(0x0007,false,name); }
        internal static IntPtr Create(string name,out string reason)
        {
            reason=null;
            IntPtr job=CreateJobObject(IntPtr.Zero,name);
            // Captured at once: a successful CreateJobObject on an existing name still returns a
            // handle and sets ErrorAlreadyExists.
            int error=Marshal.GetLastWin32Error();
            if(job==IntPtr.Zero){reason="create-job:"+error;return IntPtr.Zero;}
            // An existing job of that name is refused rather than adopted, so limits or members
            // set by someone else are never inherited.
            if(error==Native.ErrorAlreadyExists)
            { Native.CloseHandle(job); reason="job-name-collision"; return IntPtr.Zero; }
            var limits=new ExtendedLimits();
            limits.Basic.Flags=SilentBreakaway;
            uint flags; ulong current;
            // Writes SilentBreakaway alone and reads it back, requiring exactly that flag. The
            // read-back catches a job that also carries AffinityLimit.
            if(SetInformationJobObject(job,9,ref limits,
                (uint)Marshal.SizeOf(typeof(ExtendedLimits))) &&
                Inspect(job,out flags,out current,out reason) && flags==SilentBreakaway)
                return job;
            // A reason from Inspect is kept. Otherwise the failure came from the write or from the
            // flag comparison, and the last Win32 error is recorded.
            if(reason==null)reason="initialize-job:"+Marshal.GetLastWin32Error();
            Native.CloseHandle(job);
            return IntPtr.Zero;
        }
        internal static bool Inspect(IntPtr job,out uint flags,out ulong mask,out string reason)
        {
            flags=0; mask=0; reason=null;
            ExtendedLimits value;
            if(!QueryInformationJobObject(job,9,out value,
                (uint)Marshal.SizeOf(typeof(ExtendedLimits)),IntPtr.Zero))
            {reason="read-job:"+Marshal.GetLastWin32Error();return false;}
            flags=value.Basic.Flags; mask=(ulong)value.Basic.Affinity;
            // 0xFFFFEFEF is the complement of AllowedFlags, so any other limit bit is a conflict,
            // and SilentBreakaway must be set. Example: 0x1010 and 0x1000 pass, 0x0010 and 0x1110
            // fail.
            if((flags&0xFFFFEFEFu)!=0 || (flags&SilentBreakaway)==0)
            {reason="job-limit-conflict";return false;}
            return true;
        }
        /// <summary>
        /// Overloads default overrideThreads to false and forwardAllowed to null.
        /// </summary>
        internal static bool Apply(IntPtr job,IntPtr process,long birth,
            ulong desired,out string reason)
        { return Apply(job,process,birth,desired,false,out reason); }
        internal static bool Apply(IntPtr job,IntPtr process,long birth,
            ulong desired,bool overrideThreads,out string reason)
        { return Apply(job,process,birth,desired,overrideThreads,null,out reason); }
        /// <summary>
        /// Steps in order: check identity, check job flags, read membership, read the process mask
        /// and pass the thread-affinity admission check, write the limit, assign if needed, then
        /// Verify. A desired mask of 0 is rejected with the identity failures.
        /// </summary>
        internal static bool Apply(IntPtr job,IntPtr process,long birth,
            ulong desired,bool overrideThreads,Func<bool> forwardAllowed,out string reason)
        {
            reason=null;
            if(desired==0 || !Matches(process,birth)){reason="target-identity";return false;}
            uint flags; ulong mask;
            if(!Inspect(job,out flags,out mask,out reason))return false;
            bool inside;
            // Membership is read before the write, so assignment is skipped for a process that is
            // already inside.
            if(!IsMember(process,job,out inside)){reason="membership-unreadable";return false;}
            ulong processMask;
            // overrideThreads selects the process-only admission check. A failed TryQueryAffinity
            // leaves reason null, which the next line fills in.
            if(!Native.TryQueryAffinity(process,out processMask)||
                !(overrideThreads
                    ? GameThreadAffinityAdmission.CheckProcessOnly(
                        process,birth,processMask,out reason)
                    : GameThreadAffinityAdmission.Check(
                        process,birth,processMask,out reason)))
            {
                if(reason==null)reason="game-thread-affinity-process-mask-unreadable";
                return false;
            }
            var limits=new ExtendedLimits();
            limits.Basic.Flags=AllowedFlags; limits.Basic.Affinity=(UIntPtr)desired;
            // forwardAllowed is polled before the write and again before assignment, so a
            // revocation between the two stops the process from being assigned.
            if(forwardAllowed!=null && !forwardAllowed()){
                reason="sguard-forward-revoked"; return false; }
            if(!SetInformationJobObject(job,9,ref limits,
                (uint)Marshal.SizeOf(typeof(ExtendedLimits)))){
                reason="set-job-affinity:"+Marshal.GetLastWin32Error(); return false; }
            if(forwardAllowed!=null && !forwardAllowed()){
                reason="sguard-forward-revoked"; return false; }
            if(!inside && !AssignProcessToJobObject(job,process)){
                reason="assign-job:"+Marshal.GetLastWin32Error(); return false; }
            // Ends with a full read-back rather than trusting the calls that just succeeded.
            return Verify(job,process,birth,desired,out reason);
        }
        internal static bool Verify(IntPtr job,IntPtr process,long birth,
            ulong desired,out string reason)
        {
            reason=null;
            if(!Matches(process,birth)){reason="target-identity";return false;}
            uint flags; ulong actual;
            if(!Inspect(job,out flags,out actual,out reason))return false;
            // Flags must be exactly AllowedFlags, and the job mask must equal desired.
            if(flags!=AllowedFlags || actual!=desired)
            {reason="job-affinity-mismatch";return false;}
            bool inside;
            if(!IsMember(process,job,out inside) || !inside)
            {reason="job-membership-mismatch";return false;}
            // The process's own mask must also equal desired, which confirms the job limit took
            // effect on the process.
            if(!Native.TryQueryAffinity(process,out actual) || actual!=desired)
            {reason="process-affinity-mismatch";return false;}
            return true;
        }
        internal static bool Restore(IntPtr job,IntPtr process,long birth,
            ulong original,ulong desired,out string reason)
        {
            reason=null;
            if(process==IntPtr.Zero){reason="restore-process-unavailable";return false;}
            // A signaled result means the process exited and a timeout means it is running. Any
            // other result aborts, since neither case can be assumed.
            uint waited=Native.WaitForSingleObject(process,0);
            if(waited!=Native.WaitObject0 && waited!=Native.WaitTimeout)
            {reason="restore-process-unreadable";return false;}
            uint flags; ulong current;
            if(!Inspect(job,out flags,out current,out reason))return false;
            // Remembers whether the limit is present, so the job is written only when there is
            // something to clear.
            bool limited=(flags&AffinityLimit)!=0;
            bool alive=waited==Native.WaitTimeout;
            bool member=false;
            if(alive)
            {
                // For a running process, identity must still match and membership must be readable
                // before anything changes.
                if(!Matches(process,birth) || !IsMember(process,job,out member))
                {reason="restore-identity";return false;}
            }
            var limits=new ExtendedLimits();
            limits.Basic.Flags=SilentBreakaway;
            // Writing SilentBreakaway alone removes AffinityLimit and zeroes the stored affinity
            // mask.
            if(limited && !SetInformationJobObject(job,9,ref limits,
                (uint)Marshal.SizeOf(typeof(ExtendedLimits))))
            {reason="clear-job-affinity:"+Marshal.GetLastWin32Error();return false;}
            // Rereads to confirm the limit is gone. If Inspect succeeded but the bit remains, the
            // reason becomes "clear-job-unconfirmed".
            if(!Inspect(job,out flags,out current,out reason) ||
                (flags&AffinityLimit)!=0)
            {
                if(reason==null)reason="clear-job-unconfirmed";
                return false;
            }
            if(!alive || !member)return true;
            if(!Native.TryQueryAffinity(process,out current))
            {reason="restore-mask-unreadable";return false;}
            // Example with original 0xFF and desired 0x0F: a current mask of 0xFF is already
            // restored, 0x0F is reset to 0xFF below, and 0x03 was changed by something else and is
            // left as is.
            if(current==original)return true;
            if(current!=desired)return true;
            // An original of 0 cannot be restored. A nonzero original is written and read back to
            // confirm.
            if(original==0 || !Native.SetProcessAffinityMask(process,(UIntPtr)original) ||
                !Native.TryQueryAffinity(process,out current) || current!=original)
            {reason="restore-mask-unconfirmed";return false;}
            return true;
        }

        /// <summary>
        /// Clears the limit without touching a process. A false return with a null reason means the
        /// reread still showed AffinityLimit.
        /// </summary>
        internal static bool ClearForGoneTarget(IntPtr job,out string reason)
        {
            uint flags; ulong current;
            if(!Inspect(job,out flags,out current,out reason))return false;
            var limits=new ExtendedLimits();
            limits.Basic.Flags=SilentBreakaway;
            if((flags&AffinityLimit)!=0 && !SetInformationJobObject(
                job,9,ref limits,(uint)Marshal.SizeOf(typeof(ExtendedLimits))))
            {reason="clear-gone-job:"+Marshal.GetLastWin32Error();return false;}
            return Inspect(job,out flags,out current,out reason) && (flags&AffinityLimit)==0;
        }

        /// <summary>
        /// Passes only when the job's flags are acceptable to Inspect and AffinityLimit is absent.
        /// </summary>
        internal static bool VerifyNeutral(IntPtr job,out string reason)
        {
            uint flags; ulong current;
            if(!Inspect(job,out flags,out current,out reason))return false;
            if((flags&AffinityLimit)!=0)
            {reason="neutral-job-limit-conflict";return false;}
            return true;
        }
        /// <summary>
        /// Sequential layout mirrors the Win32 basic limit structure. The UIntPtr fields follow
        /// pointer size, so field order and types must not change or the size passed to the job
        /// calls will not match.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BasicLimits
        { public long ProcessTime,JobTime; public uint Flags;
          public UIntPtr MinimumWorkingSet,MaximumWorkingSet; public uint ActiveProcesses;
          public UIntPtr Affinity; public uint Priority,Scheduling; }
        /// <summary>
        /// The basic block, then six I/O counters, then four memory values, matching the extended
        /// limit structure queried and set with info class 9.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct ExtendedLimits
        { public BasicLimits Basic; public ulong ReadOperations,WriteOperations,
              OtherOperations,ReadBytes,WriteBytes,OtherBytes;
          public UIntPtr ProcessMemory,JobMemory,PeakProcessMemory,PeakJobMemory; }
    }

    /// <summary>
    /// Collects output lines from a Process and hands them out one at a time, with a bounded queue
    /// and a timeout. Any overflow, timeout or revocation puts it permanently in the lost state.
    /// </summary>
    internal sealed class GameAffinityJobProtocol:IDisposable
    {
        /// <summary>
        /// ended is set when output closes, lost once the stream can no longer be trusted, disposed
        /// by Dispose. All three, plus the queue, are guarded by gate.
        /// </summary>
        readonly Process process; bool ended,lost,disposed; readonly object gate=new object();
        readonly System.Collections.Generic.Queue<string> replies=new System.Collections.Generic.Queue<string>();
        internal GameAffinityJobProtocol(Process process)
        {
            this.process=process;
            // Subscribes before BeginOutputReadLine so no line is missed, and unsubscribes again
            // if starting the read throws.
            process.OutputDataReceived+=Received;
            try{process.BeginOutputReadLine();}
            catch{process.OutputDataReceived-=Received;throw;}
        }
        /// <summary>
        /// Runs on the output reader's thread, hence the lock shared with ReadReply.
        /// </summary>
        void Received(object sender,DataReceivedEventArgs args)
        {
            lock(gate)
            {
                // Null Data marks the end of the output stream.
                if(args.Data==null)ended=true;
                else if(!lost && !disposed)
                {
                    // A line over 4096 characters, or a ninth line while 8 are still unread, marks
                    // the protocol lost and drops all queued replies.
                    if(args.Data.Length>4096 || replies.Count>=8)
                    { lost=true; replies.Clear(); }
                    else replies.Enqueue(args.Data);
                }
                // Wakes any ReadReply waiting on gate, whatever changed.
                System.Threading.Monitor.PulseAll(gate);
            }
        }
        internal bool Ended
        {
            get
            {
                lock(gate)
                {
                    return ended;
                }
            }
        }
        /// <summary>
        /// Returns the next queued line, or null once output has ended and the queue is empty. It
        /// throws TimeoutException when time runs out and InvalidOperationException once the state
        /// is lost or disposed.
        /// </summary>
        internal string ReadReply(int timeoutMilliseconds)
        {
            lock(gate)
            {
                var watch=Stopwatch.StartNew();
                while(!disposed && !lost)
                {
                    if(replies.Count>0)return replies.Dequeue();
                    // Ended is checked after the queue, so lines that arrived before the end are
                    // still delivered.
                    if(ended)return null;
                    // Remaining time is recomputed on each wake. Example: a 500 ms timeout with
                    // 480 ms elapsed waits at most 20 ms more.
                    int waitingTime=(int)Math.Max(0,timeoutMilliseconds-
                        watch.ElapsedMilliseconds);
                    if(waitingTime==0)
                    { lost=true; throw new TimeoutException("game-affinity-guardian-reply"); }
                    System.Threading.Monitor.Wait(gate,waitingTime);
                }
                throw new InvalidOperationException("game-affinity-guardian-protocol-lost");
            }
        }
        /// <summary>
        /// Forces the lost state and wakes waiters, so a pending ReadReply throws.
        /// </summary>
        internal void Revoke()
        {
            lock(gate)
            {
                lost=true; replies.Clear(); System.Threading.Monitor.PulseAll(gate);
            }
        }
        public void Dispose()
        {
            lock(gate)
            {
                // A repeated call returns here, so cleanup runs once.
                if(disposed)return;
                disposed=true; replies.Clear(); System.Threading.Monitor.PulseAll(gate);
            }
            // The handler is removed outside the lock, after disposed already blocks further
            // queuing.
            process.OutputDataReceived-=Received;
            // Exceptions from CancelOutputRead are swallowed so Dispose always completes.
            try{process.CancelOutputRead();}catch{}
        }
    }
}
