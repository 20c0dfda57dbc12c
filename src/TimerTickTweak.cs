using System;
using System.Management;

namespace PaviseApp
{
    /// <summary>
    /// Boot timer options of the current Windows loader entry, through the WMI BCD provider:
    /// useplatformclock=no, useplatformtick=no, disabledynamictick=yes. Enable journals the three
    /// previous values ("absent", "0" or "1") in PrevTimerTick; Restore writes them back. Takes
    /// effect after a reboot and needs administrator rights.
    /// </summary>
    internal static class TimerTickTweak
    {
        const string Current = "{fa926493-6f1c-4193-a414-58f0b2456d1e}";
        const string Slot = "PrevTimerTick";
        static readonly uint[] Elements = { 0x260000A2, 0x260000A4, 0x260000A5 };
        static readonly bool[] Targets = { false, false, true };
        static readonly object gate = new object();

        static ManagementObject Loader()
        {
            ManagementScope scope = new ManagementScope(@"root\WMI", new ConnectionOptions
            { Impersonation = ImpersonationLevel.Impersonate, EnablePrivileges = true });
            using (ManagementObject store = new ManagementObject(scope, new ManagementPath("BcdStore.FilePath=''"), null))
            {
                ManagementBaseObject input = store.GetMethodParameters("OpenObject");
                input["Id"] = Current;
                ManagementBaseObject output = store.InvokeMethod("OpenObject", input, null);
                if (output == null || !(bool)output["ReturnValue"]) throw new InvalidOperationException("Boot loader entry unavailable");
                ManagementBaseObject entry = (ManagementBaseObject)output["Object"];
                return new ManagementObject(scope, new ManagementPath("BcdObject.Id=\"" + entry["Id"] + "\",StoreFilePath=''"), null);
            }
        }
        static ManagementBaseObject Call(ManagementObject loader, string method, uint type, object value = null)
        {
            ManagementBaseObject input = loader.GetMethodParameters(method);
            input["Type"] = type;
            if (value != null) input["Boolean"] = value;
            return loader.InvokeMethod(method, input, null);
        }
        static string Read(ManagementObject loader, uint type)
        {
            ManagementBaseObject output = Call(loader, "GetElement", type);
            if (output == null || !(bool)output["ReturnValue"]) return "absent";
            return (bool)((ManagementBaseObject)output["Element"])["Boolean"] ? "1" : "0";
        }
        static void Write(ManagementObject loader, uint type, string value)
        {
            ManagementBaseObject output = value == "absent" ? Call(loader, "DeleteElement", type)
                : Call(loader, "SetBooleanElement", type, value == "1");
            if (output == null || !(bool)output["ReturnValue"]) throw new InvalidOperationException("Boot option write failed");
        }
        static string[] ReadAll(ManagementObject loader)
        {
            string[] values = new string[Elements.Length];
            for (int i = 0; i < Elements.Length; i++) values[i] = Read(loader, Elements[i]);
            return values;
        }
        static bool AtTarget(string[] values)
        {
            for (int i = 0; i < values.Length; i++) if (values[i] != (Targets[i] ? "1" : "0")) return false;
            return true;
        }

        internal static bool CurrentlyOn()
        {
            lock (gate) using (ManagementObject loader = Loader()) return AtTarget(ReadAll(loader));
        }
        internal static bool OwnsState { get { return Settings.LoadStr(Slot, "").Length != 0; } }
        /// <summary>True when the boot options can be read.</summary>
        internal static bool CanReadForPreset()
        {
            try { CurrentlyOn(); return true; } catch { return false; }
        }

        internal static bool Enable()
        {
            lock (gate) using (ManagementObject loader = Loader())
            {
                string[] before = ReadAll(loader);
                if (AtTarget(before)) return true;
                string journal = string.Join(",", before);
                if (!OwnsState && (!Settings.SaveStrDurable(Slot, journal) || Settings.LoadStr(Slot, "") != journal)) return false;
                for (int i = 0; i < Elements.Length; i++) Write(loader, Elements[i], Targets[i] ? "1" : "0");
                return AtTarget(ReadAll(loader));
            }
        }

        /// <summary>Each option still at this program's value gets its previous value back.</summary>
        internal static bool Restore()
        {
            lock (gate)
            {
                string journal = Settings.LoadStr(Slot, "");
                if (journal.Length == 0) return true;
                string[] original = journal.Split(',');
                if (original.Length != Elements.Length) return false;
                using (ManagementObject loader = Loader())
                {
                    for (int i = 0; i < Elements.Length; i++)
                        if (Read(loader, Elements[i]) == (Targets[i] ? "1" : "0") && original[i] != (Targets[i] ? "1" : "0"))
                        {
                            Write(loader, Elements[i], original[i]);
                            if (Read(loader, Elements[i]) != original[i]) return false;
                        }
                }
                return Settings.SaveStrDurable(Slot, "") && Settings.LoadStr(Slot, "").Length == 0;
            }
        }
    }
}
