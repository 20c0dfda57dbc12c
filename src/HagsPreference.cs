/*
 * Switches hardware-accelerated GPU scheduling through a GraphicsPreferenceTransaction whose store
 * reads and writes the HwSchMode registry value and keeps its receipt in settings. Set and Restore
 * run the transaction, then durably record whether the current on state belongs to Pavise. The
 * store turns older two-field receipts into G2 applied receipts when it loads them.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace PaviseApp {
    /// Owns HAGS (Hardware-accelerated GPU Scheduling).
    /// Reads GraphicsDrivers\HwSchMode for truth.
    /// Toggles through the durable graphics preference transaction.
    internal static class HagsPreference {
        /// <summary>
        /// Serializes Set and Restore here; the transaction also takes its own lock.
        /// </summary>
        static readonly object gate=new object();
        static readonly GraphicsPreferenceTransaction transaction=
            new GraphicsPreferenceTransaction(new NativeStore());
        const string Slot="PrevHwSch";
        static bool DecodeLegacy(string text,out string value){
            value=null;
            // Decodes to a null value, meaning the registry value was absent.
            if(text=="__pavise_absent__") return true; // legacy marker for an absent value
            // One leading '=' is stripped, so "=2" and "2" both decode to "2".
            if(text.StartsWith("=",StringComparison.Ordinal)) text=text.Substring(1);
            if(text!="0"&&text!="1"&&text!="2") return false;
            value=text;return true;
        }
        sealed class NativeStore:IGraphicsPreferenceStore{
            public string ReadValue(){
                using(RegistryKey k=Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers")){
                    // A missing key or value reads as null; a non-integer or out-of-range value
                    // throws, which the transaction's catch turns into a false result.
                    object raw=k==null?null:k.GetValue("HwSchMode"); if(raw==null) return null;
                    if(!(raw is int) || (int)raw<0 || (int)raw>2) throw new InvalidOperationException("Unknown HAGS configuration");
                    return ((int)raw).ToString(CultureInfo.InvariantCulture);
                }
            }
            public bool WriteValue(string value){
                using(RegistryKey k=Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers")){
                    if(k==null) return false;
                    // A null value deletes HwSchMode, which restores an originally absent setting.
                    if(value==null) k.DeleteValue("HwSchMode",false);
                    else if(value=="0"||value=="1"||value=="2")
                        k.SetValue("HwSchMode",Int32.Parse(value,CultureInfo.InvariantCulture),RegistryValueKind.DWord);
                    else return false;
                    return true;
                }
            }
            public string LoadReceipt(){
                string raw=Settings.LoadStr(Slot,"");
                if(raw.Length==0 || raw.StartsWith("G2|",StringComparison.Ordinal) ||
                   raw.StartsWith("G3|",StringComparison.Ordinal)) return raw;
                // Upgrade a legacy two-field payload to a crash-safe receipt.
                string[] parts=raw.Split(Char.Parse("\x1F"));
                if(parts.Length!=2) return raw; // malformed legacy → fail-safe already in transaction
                string original,applied;
                if(!DecodeLegacy(parts[0],out original) || !DecodeLegacy(parts[1],out applied)) return raw;
                // The upgraded receipt is only returned here; it is stored on the transaction's
                // next save.
                return GraphicsPreferenceTransaction.Receipt(original,applied,'A');
            }
            public bool SaveReceipt(string value){
                return Settings.SaveStrDurable(Slot,value);
            }
        }
        internal static bool Set(bool on){
            lock(gate){
                try{
                    bool supported,prepared;
                    if(!HagsTweak.TryQueryState(out supported,out prepared) || !supported) return false;
                    // On maps to "2" and off to "1".
                    if(!transaction.Set(on?"2":"1")) return false;
                    // Pavise owns the on state only when turning on left a receipt open; turning
                    // off or a finished transaction records "0".
                    bool owns=on && Settings.LoadStr(Slot,"").Length!=0;
                    // Succeeds only when HagsTweak.EnabledByPavise reads back the flag just
                    // stored.
                    return Settings.SaveStrDurable("HagsOnByPavise",owns?"1":"0") && HagsTweak.EnabledByPavise==owns;
                }catch{ return false; }
            }
        }
        internal static bool Restore(){
            lock(gate){
                try{
                    if(!transaction.Restore()) return false;
                    // A successful restore always clears the ownership flag.
                    return Settings.SaveStrDurable("HagsOnByPavise","0") && !HagsTweak.EnabledByPavise;
                }catch{ return false; }
            }
        }
        /// <summary>
        /// True for single-value legacy forms, which have no separator and so reach the transaction
        /// unconverted.
        /// </summary>
        internal static bool UnverifiedLegacyReceipt{
            get{
                string r=Settings.LoadStr(Slot,"");
                return r=="__pavise_absent__" || r=="=0" || r=="=1" || r=="=2" ||
                    r=="0" || r=="1" || r=="2";
            }
        }
    }
}
