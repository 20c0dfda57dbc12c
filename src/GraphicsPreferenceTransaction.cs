using System;
using System.Text;

namespace PaviseApp {
    /// Durable prepare/applied/restore transaction for graphics preferences whose underlying
    /// writer exposes only set/read (WDDM HAGS today). The receipt stores the true original,
    /// the value Pavise applied, and the phase. On restore, an exact original receipt may
    /// finish without another side effect; an unknown external state or contrary user choice wins.
	    internal sealed class GraphicsPreferenceTransaction {
        readonly IGraphicsPreferenceStore store;
        readonly object gate=new object();
        internal GraphicsPreferenceTransaction(IGraphicsPreferenceStore store){ this.store=store; }

        /// <summary>
        /// Layout is "G2|original|applied|phase", with each value packed.
        /// </summary>
        internal static string Receipt(string original,string applied,char phase){
            return "G2|"+Pack(original)+"|"+Pack(applied)+"|"+phase;
        }
        internal bool Set(string target){
            lock(gate){
                try{
                    string raw=store.LoadReceipt(); string original=null,applied=null,previous=null; char phase=default(char);
                    bool active=raw.Length>0;
                    if(active && !Parse(raw,out original,out applied,out previous,out phase)) return false;
                    // An 'F' receipt is finished but not yet cleared, so clearing it ends that
                    // transaction.
                    if(active && phase=='F'){ if(!Save("")) return false; active=false; }
                    string current=store.ReadValue();
                    // If the value matches none of the recorded values, it was changed from
                    // outside. That receipt closes, and the current value becomes the new
                    // original.
                    if(active && current!=applied && current!=previous && current!=original){ if(!Finish(original,applied)) return false; active=false; }
                    if(!active) original=current; // no open receipt; the current value is the original
                    if(current==target){
                        // Already at the target: an open transition still records its ownership.
                        return active ? current==original ? Finish(original,applied) : Save(Receipt(original,target,'A')) : true;
                    }
                    // Going back to the original goes through Restore instead of opening a new
                    // receipt.
                    if(active && target==original) return Restore();
                    // Crash-time restore() helpers can see a completed apply with receipt
                    // still at "prepared". Preserve the separate pre-apply value in that
                    // state, otherwise generic A can look like a fresh true original later.
                    string transition=active && current!=original ? Transition(original,current,target)
                        : Receipt(original,target,'P');
                    // The prepared receipt is saved before the write, so a crash after the write
                    // still leaves a record naming the target.
                    if(!Save(transition)) return false;
                    // A value that changed during the save is left alone, and the receipt closes.
                    if(store.ReadValue()!=current) { Finish(original,target); return false; }
                    // On failure the prepared receipt remains for a later Restore.
                    if(!store.WriteValue(target) || store.ReadValue()!=target) return false;
                    return Save(Receipt(original,target,'A'));
                }catch{ return false; }
            }
        }
        internal bool Restore(){
            lock(gate){
                try{
                    string raw=store.LoadReceipt(); if(raw.Length==0) return true;
                    string original,applied,previous; char phase;
                    if(!Parse(raw,out original,out applied,out previous,out phase)) return false;
                    if(phase=='F') return Save("");
                    string current=store.ReadValue();
                    // Already at the original, so there is nothing to write.
                    if(current==original){ return Finish(original,applied); }
                    // An unknown value is an outside choice; it is kept and the receipt closes.
                    if(current!=previous && current!=applied){ return Finish(original,applied); }
                    string intended=current;
                    // The 'R' receipt records the value being replaced before the original is
                    // written back.
                    if(!Save(Receipt(original,intended,'R'))) return false;
                    current=store.ReadValue();
                    if(current!=intended){ return Finish(original,intended); }
                    if(!store.WriteValue(original) || store.ReadValue()!=original) return false;
                    return Finish(original,intended);
                }catch{ return false; }
            }
        }
        /// <summary>
        /// A save counts only if reloading returns the same text.
        /// </summary>
        bool Save(string value){ return store.SaveReceipt(value) && store.LoadReceipt()==value; }
        /// <summary>
        /// A crash between these two saves leaves an 'F' receipt, which Set and Restore clear.
        /// </summary>
        bool Finish(string original,string applied){ return Save(Receipt(original,applied,'F')) && Save(""); }
        /// <summary>
        /// G3 also keeps the value seen before this apply, apart from the true original.
        /// </summary>
        static string Transition(string original,string previous,string target){ return "G3|"+Pack(original)+"|"+Pack(previous)+"|"+Pack(target)+"|P"; }

        /// <summary>
        /// Base64 keeps '|' out of fields. It never produces "-", so "-" can stand for null.
        /// </summary>
        static string Pack(string value){ return value==null?"-":Convert.ToBase64String(Encoding.UTF8.GetBytes(value)); }
        static string Unpack(string value){ return value=="-"?null:Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        static bool Parse(string receipt,out string original,out string applied,out string previous,out char phase){
            original=null; applied=null; previous=null; phase=default(char);
            try{
                string[] parts=receipt.Split('|');
                bool transition=parts.Length==5 && parts[0]=="G3";
                if(!transition && (parts.Length!=4 || parts[0]!="G2")) return false;
                int p=transition?4:3; if(parts[p].Length!=1) return false; phase=parts[p][0];
                if(phase!='P' && phase!='A' && phase!='R' && phase!='F') return false;
                original=Unpack(parts[1]); applied=Unpack(parts[transition?3:2]);
                // A G2 receipt has no separate prior value, so previous equals applied.
                previous=transition?Unpack(parts[2]):applied;
                return true;
            }catch{ return false; }
        }
    }
}
