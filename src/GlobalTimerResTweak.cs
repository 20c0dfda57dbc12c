using System;
using System.Globalization;
using Microsoft.Win32;

namespace PaviseApp
{
    /// <summary>
    /// Global timer-resolution requests (kernel GlobalTimerResolutionRequests = 1), so a timer
    /// request of one process applies system-wide again. Enable journals the previous value in
    /// PrevGlobalTimerRes; Restore writes it back. Takes effect after a reboot.
    /// </summary>
    internal static class GlobalTimerResTweak
    {
        const string KeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
        const string ValueName = "GlobalTimerResolutionRequests";
        const string Slot = "PrevGlobalTimerRes";
        static readonly object gate = new object();

        /// <summary>"absent" or the previous DWORD in decimal; throws on any other type.</summary>
        static string Read()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                object raw = key == null ? null : key.GetValue(ValueName);
                if (raw == null) return "absent";
                if (!(raw is int)) throw new NotSupportedException("Unexpected global timer value type");
                return ((int)raw).ToString(CultureInfo.InvariantCulture);
            }
        }
        static void Write(string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                if (key == null) throw new InvalidOperationException("Kernel settings unavailable");
                if (value == "absent") key.DeleteValue(ValueName, false);
                else key.SetValue(ValueName, int.Parse(value, CultureInfo.InvariantCulture), RegistryValueKind.DWord);
            }
        }

        internal static bool CurrentlyOn() { lock (gate) return Read() == "1"; }
        internal static bool OwnsState { get { return Settings.LoadStr(Slot, "").Length != 0; } }

        internal static bool Enable()
        {
            lock (gate)
            {
                string before = Read();
                if (before == "1") return true;
                if (!OwnsState && (!Settings.SaveStrDurable(Slot, before) || Settings.LoadStr(Slot, "") != before)) return false;
                Write("1");
                return Read() == "1";
            }
        }

        /// <summary>An outside change since Enable is kept; only this program's value is undone.</summary>
        internal static bool Restore()
        {
            lock (gate)
            {
                string original = Settings.LoadStr(Slot, "");
                if (original.Length == 0) return true;
                if (Read() == "1") { Write(original); if (Read() != original) return false; }
                return Settings.SaveStrDurable(Slot, "") && Settings.LoadStr(Slot, "").Length == 0;
            }
        }
    }
}
