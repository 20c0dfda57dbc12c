/*
 * Tracks one process's GPU scheduling priority class as a small phase machine that is saved to
 * durable storage so a crash can be undone on the next start. Run opens the process, builds an
 * identity probe and a checkpoint writer, then drives either Apply or Restore. Recover parses the
 * saved record and runs Restore on it. Apply stores a prepared claim (P) before the native write
 * and marks it applied (A) after. Restore writes Previous back only from A; in the other cases it
 * either settles (S) without touching the process or returns false.
 */
using System;
using System.Globalization;

namespace PaviseApp {
    /// Durable per-process GPU scheduling priority lease: records the prior class and the
    /// class Pavise applied, so a restore only undoes a value this lease wrote.
    /// -1 means "no value recorded".
    internal sealed class GpuPriorityLease {
        /// <summary>
        /// A negative original gives an empty N lease; otherwise an L lease holds only Previous,
        /// which Restore may settle but never writes back.
        /// </summary>
        internal static GpuPriorityLease Legacy(int original){ return original>=0?new GpuPriorityLease(){Phase='L',Previous=original}:new GpuPriorityLease(); }
        internal string Encode(){ return Phase+","+Previous.ToString(CultureInfo.InvariantCulture)+","+Applied.ToString(CultureInfo.InvariantCulture); }
        internal static GpuPriorityLease Parse(string value){
            if(value==null) return null;
            string[] p=value.Split(',');
            int prev,app;
            // Exactly three comma fields with a one-character phase, such as "A,2,4"; any other
            // shape returns null.
            if(p.Length!=3||p[0].Length!=1||!Int32.TryParse(p[1],NumberStyles.Integer,CultureInfo.InvariantCulture,out prev)
                ||!Int32.TryParse(p[2],NumberStyles.Integer,CultureInfo.InvariantCulture,out app)) return null;
            char ph=p[0][0];
            // Each phase has fixed rules: N and S carry no values, L only a valid Previous, and P
            // and A two different valid classes.
            if(ph=='N'||ph=='S'){ if(prev!=-1||app!=-1) return null; }
            else if(ph=='L'){ if(!Valid(prev)||app!=-1) return null; }
            else if(ph=='P'||ph=='A'){ if(!Valid(prev)||!Valid(app)||prev==app) return null; }
            else return null;
            return new GpuPriorityLease(){Phase=ph,Previous=prev,Applied=app};
        }
        static bool Valid(int value){ return value>=0 && value<=5; }
        internal char Phase='N';
        internal int Previous=-1;
        internal int Applied=-1;
        /// <summary>
        /// Stays true while the latest checkpoint is unconfirmed, so later no-op calls retry the
        /// save.
        /// </summary>
        internal bool PendingCheckpoint=false;
        /// <summary>
        /// A read succeeds only when the native call returns 0 and the class is within 0 to 5.
        /// </summary>
        static bool Read(IntPtr handle,out int value){ return Native.D3DKMTGetProcessSchedulingPriorityClass(handle,out value)==0 && Valid(value); }
        bool Settle(Func<bool> checkpoint){
            Phase='S'; Previous=-1; Applied=-1;
            return SaveCheckpoint(checkpoint);
        }
        bool SaveCheckpoint(Func<bool> checkpoint){
            // Set before calling the writer, so the flag is already true if the writer fails or
            // throws.
            PendingCheckpoint=true;
            bool saved=checkpoint();
            PendingCheckpoint=!saved;
            return saved;
        }
        internal bool Apply(IntPtr handle,int desired,Func<int> identity,Func<bool> checkpoint,out bool wrote){
            wrote=false;
            // Identity 0 means the handle still refers to the recorded process; any other value
            // refuses the write.
            if(!Valid(desired) || identity()!=0) return false;
            int current; if(!Read(handle,out current)) return false;
            // Nothing to write; only an unconfirmed checkpoint is retried.
            if(current==desired) return !PendingCheckpoint || SaveCheckpoint(checkpoint);
            // A legacy or in-flight claim is never blessed or overwritten here.
            if(Phase=='L' || Phase=='P') return false;
            // Snapshot for rollback: each failure below puts these fields back and tries to save
            // them again.
            char oldPhase=Phase; int oldPrev=Previous,oldApplied=Applied;
            // Keeps the first original across repeated applies: with A, Previous=2, Applied=4 and
            // current 4, a new desired 0 keeps Previous 2; if the class was changed from outside,
            // current becomes the new Previous.
            Previous=Phase=='A'&&current==Applied?Previous:current; Applied=desired; Phase='P';
            // Desired equals the recorded original, so this becomes a restore instead of a new
            // claim.
            if(Previous==Applied){ Phase=oldPhase; Previous=oldPrev; Applied=oldApplied; return Restore(handle,identity,checkpoint); }
            // The P record must be stored before the native write, so a crash after the write
            // still leaves a record Recover can read.
            if(!SaveCheckpoint(checkpoint)){ Phase=oldPhase; Previous=oldPrev; Applied=oldApplied; SaveCheckpoint(checkpoint); return false; }
            // Re-checks the process and its class after the save; any change since the first read
            // aborts before writing.
            int verify; if(identity()!=0 || !Read(handle,out verify) || verify!=current){ Phase=oldPhase; Previous=oldPrev; Applied=oldApplied; SaveCheckpoint(checkpoint); return false; }
            int r=Native.D3DKMTSetProcessSchedulingPriorityClass(handle,desired);
            if(r!=0){ Phase=oldPhase; Previous=oldPrev; Applied=oldApplied; SaveCheckpoint(checkpoint); return false; }
            // The write has happened, so wrote stays true even if the A checkpoint or the final
            // read-back fails.
            wrote=true; Phase='A';
            bool saved=SaveCheckpoint(checkpoint); int after;
            return saved && identity()==0 && Read(handle,out after) && after==desired;
        }
        internal bool Restore(IntPtr handle,Func<int> identity,Func<bool> checkpoint){
            // A gone process settles the lease, since there is nothing left to restore.
            int id=identity(); if(id==1) return Settle(checkpoint); if(id!=0) return false;
            if(Phase=='N') return !PendingCheckpoint || SaveCheckpoint(checkpoint);
            if(Phase=='S') return SaveCheckpoint(checkpoint);
            int current; if(!Read(handle,out current)) return false;
            // A legacy claim settles only once the class already equals its Previous.
            if(Phase=='L') return current==Previous && Settle(checkpoint);
            // Already back at Previous, or changed to something other than Applied: settle without
            // writing.
            if(current==Previous || current!=Applied) return Settle(checkpoint);
            if(Phase=='P') return false; // never write directly from an in-flight claim
            // Identity and class are read again right before the write, narrowing the window for
            // an outside change.
            id=identity(); if(id==1) return Settle(checkpoint); if(id!=0 || !Read(handle,out current)) return false;
            if(current==Previous || current!=Applied) return Settle(checkpoint);
            if(Native.D3DKMTSetProcessSchedulingPriorityClass(handle,Previous)!=0) return false;
            // Settles only after the read-back matches Previous; otherwise the A record stays for
            // a later retry.
            id=identity(); if(id==1) return Settle(checkpoint); if(id!=0 || !Read(handle,out current) || current!=Previous) return false;
            return Settle(checkpoint);
        }

        /// <summary>Settings key of the crash record "pid;birth;lease" (empty once settled).</summary>
        internal const string CheckpointKey="GmGpuPriorityLeaseV1";
        /// <summary>D3DKMT_SCHEDULINGPRIORITYCLASS_HIGH and _IDLE.</summary>
        internal const int High=4, Idle=0;
        /// <summary>
        /// One Apply of desired (restore false) or Restore on the live process pid/birth, checkpointed
        /// under CheckpointKey unless the caller keeps its own checkpoint. A pid with no process reads
        /// as gone, which settles the lease.
        /// </summary>
        internal static bool Run(GpuPriorityLease lease,int pid,long birth,bool restore,int desired=High,Func<bool> checkpoint=null){
            IntPtr handle;
            try{ handle=Native.OpenProcess(0x1200,false,pid); }
            catch(Exception e) when(e is DllNotFoundException||e is EntryPointNotFoundException){ return false; }
            // A zero handle counts as gone only when the open failed for a missing process; any
            // other open failure returns false without touching the lease.
            bool gone=handle==IntPtr.Zero&&Native.LastOpenProcessFailureWasNoSuchProcess();
            if(handle==IntPtr.Zero&&!gone) return false;
            // A gone process reports Native.IdentityGone; otherwise identity is checked against
            // the recorded birth value.
            Func<int> identity=delegate{ return gone?Native.IdentityGone:Native.QueryProcessIdentityState(handle,birth); };
            // The default writer stores an empty string for N and S, otherwise "pid;birth;lease",
            // e.g. "1234;567;A,2,4".
            checkpoint=checkpoint??delegate{ return Settings.SaveStrDurable(CheckpointKey,lease.Phase=='N'||lease.Phase=='S'?"":pid.ToString(CultureInfo.InvariantCulture)+";"+birth.ToString(CultureInfo.InvariantCulture)+";"+lease.Encode()); };
            try{ bool wrote; return restore?lease.Restore(handle,identity,checkpoint):lease.Apply(handle,desired,identity,checkpoint,out wrote); }
            catch(Exception e) when(e is DllNotFoundException||e is EntryPointNotFoundException){ return false; }
            finally{ if(handle!=IntPtr.Zero) try{ Native.CloseHandle(handle); }catch(Exception){} }
        }
        /// <summary>Start-up recovery: restores the lease a crashed session left; true when none is left.</summary>
        internal static bool Recover(){
            string[] p=Settings.LoadStr(CheckpointKey,"").Split(';');
            int pid; long birth; GpuPriorityLease lease;
            if(p.Length==1&&p[0].Length==0) return true;
            // NumberStyles.None rejects signs and whitespace; any malformed part returns false and
            // leaves the record in place.
            if(p.Length!=3||(lease=Parse(p[2]))==null||!Int32.TryParse(p[0],NumberStyles.None,CultureInfo.InvariantCulture,out pid)
                ||!Int64.TryParse(p[1],NumberStyles.None,CultureInfo.InvariantCulture,out birth)) return false;
            // Restores with the default checkpoint, which empties the record once the lease
            // settles.
            return Run(lease,pid,birth,true);
        }
    }
}
