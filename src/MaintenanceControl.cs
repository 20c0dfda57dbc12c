/*
 * Reads, conditionally changes and deletes the DWORD value MaintenanceDisabled under
 * HKLM\...\Schedule\Maintenance, and takes a read-only count of running Task Scheduler tasks whose
 * definitions carry maintenance settings. Each write or delete first compares the live value with
 * a caller-supplied MaintenanceValue snapshot, usually one taken by TryRead, and refuses to act if
 * they differ. Registry and COM failures are caught and turned into a false result or an Unknown
 * snapshot rather than thrown. The runtime query reaches the Task Scheduler service through
 * late-bound COM calls and releases every object it obtains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using Microsoft.Win32;

namespace PaviseApp {
    internal sealed class MaintenanceControl : IMaintenanceControl {
        internal const string SubKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\Maintenance";
        private const string ValueName = "MaintenanceDisabled";
        /// <summary>
        /// Returns true even when the key or the value is missing, with Exists false and Kind None;
        /// it returns false only when registry access throws. Environment names are not expanded,
        /// so a string value is compared exactly as stored.
        /// </summary>
        public bool TryRead(out MaintenanceValue value) {
            RefuseNativeInTests();
            value = null;
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SubKey)) {
                    object raw = key == null ? null : key.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    value = new MaintenanceValue { Exists = raw != null, Value = raw, Kind = raw != null ? key.GetValueKind(ValueName) : RegistryValueKind.None };
                    return true;
                }
            } catch { return false; }
        }
        /// <summary>
        /// Works as a compare-and-set with two checks: once through TryRead, and again on the
        /// writable handle just before SetValue. A null expected value or any mismatch returns
        /// false without writing. CreateSubKey creates the key if it is missing, and the new value
        /// is always stored as a DWORD.
        /// </summary>
        public bool TryWrite(int value, MaintenanceValue expected) {
            RefuseNativeInTests();
            try {
                MaintenanceValue observed;
                if (expected == null || !TryRead(out observed) || !expected.SameAs(observed)) return false;
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SubKey)) {
                    if (key == null || !Matches(key, expected)) return false;
                    key.SetValue(ValueName, value, RegistryValueKind.DWord);
                    key.Flush();
                    return true;
                }
            } catch { return false; }
        }
        /// <summary>
        /// If the key does not exist, Matches sees an absent value, so the call succeeds without
        /// deleting anything only when expected also records the value as absent. Passing false to
        /// DeleteValue keeps a missing value from throwing.
        /// </summary>
        public bool TryDelete(MaintenanceValue expected) {
            RefuseNativeInTests();
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SubKey, true)) {
                    if (!Matches(key, expected)) return false;
                    if (key != null) { key.DeleteValue(ValueName, false); key.Flush(); }
                    return true;
                }
            } catch { return false; }
        }
        /// <summary>
        /// Builds the same snapshot shape as TryRead, but from the handle that is about to be
        /// modified, so the check and the change act on the same key.
        /// </summary>
        private static bool Matches(RegistryKey key, MaintenanceValue expected) {
            if (expected == null) return false;
            object raw = key == null ? null : key.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            return expected.SameAs(new MaintenanceValue { Exists = raw != null, Value = raw, Kind = raw != null ? key.GetValueKind(ValueName) : RegistryValueKind.None });
        }
        /// <summary>
        /// Returns Unsupported, Idle (no match), Running (count of matches) or Unknown. Any COM,
        /// parsing or bounds failure makes the whole result Unknown rather than a partial count.
        /// </summary>
        public MaintenanceRuntimeSnapshot QueryRuntime() {
            RefuseNativeInTests();
            if (Environment.OSVersion.Version < new Version(6, 2)) return new MaintenanceRuntimeSnapshot { State = MaintenanceRuntimeState.Unsupported };
            object service = null, tasks = null;
            var transient = new List<object>();
            try {
                // Passing true makes GetTypeFromProgID throw when the ProgID is not registered,
                // which leads to the Unknown result.
                service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
                Invoke(service, "Connect", BindingFlags.InvokeMethod);
                tasks = Invoke(service, "GetRunningTasks", BindingFlags.InvokeMethod, 1);
                int count = Convert.ToInt32(Invoke(tasks, "Count", BindingFlags.GetProperty));
                // Rejects a negative count and caps the loop at 1024 tasks.
                if (count < 0 || count > 1024) throw new InvalidOperationException("Unexpected task count");
                int matched = 0;
                // Task Scheduler COM collections are indexed from 1, so the loop runs from 1 to
                // count inclusive.
                for (int index = 1; index <= count; index++) {
                    object task = Invoke(tasks, "Item", BindingFlags.GetProperty, index);
                    // Each COM object is recorded as soon as it is obtained, so the finally block
                    // releases it even if a later call throws.
                    transient.Add(task);
                    string path = Convert.ToString(Invoke(task, "Path", BindingFlags.GetProperty));
                    // For example, "\A\B\Job" splits at index 4 into folder "\A\B" and task "Job";
                    // for "\Job" the slash is at 0, so the root folder "\" is used. A trailing
                    // slash or no slash throws.
                    int slash = path.LastIndexOf('\\');
                    if (slash < 0 || slash == path.Length - 1) throw new InvalidOperationException("Invalid task path");
                    object folder = Invoke(service, "GetFolder", BindingFlags.InvokeMethod, slash == 0 ? "\\" : path.Substring(0, slash));
                    transient.Add(folder);
                    object registered = Invoke(folder, "GetTask", BindingFlags.InvokeMethod, path.Substring(slash + 1));
                    transient.Add(registered);
                    string xml = Convert.ToString(Invoke(registered, "Xml", BindingFlags.GetProperty));
                    if (IsMaintenanceTaskXml(xml)) matched++;
                }
                return new MaintenanceRuntimeSnapshot { State = matched == 0 ? MaintenanceRuntimeState.Idle : MaintenanceRuntimeState.Running, RunningTaskCount = matched, Detail = "Read-only observation of visible maintenance-tagged tasks; other servicing activity may still run" };
            } catch { return new MaintenanceRuntimeSnapshot { State = MaintenanceRuntimeState.Unknown, Detail = "Task runtime status is unavailable; existing maintenance may still run" }; } finally {
                // Releases the per-task objects in the reverse order of acquisition, then the
                // collection, then the service.
                for (int index = transient.Count - 1; index >= 0; index--) Release(transient[index]);
                Release(tasks); Release(service);
            }
        }

        /// <summary>
        /// Throws FormatException for null, empty or over-1-MiB input and lets XML parse errors
        /// propagate, so callers must catch them. It returns true only when the task-schema Period
        /// element exists with non-whitespace text.
        /// </summary>
        internal static bool IsMaintenanceTaskXml(string xml) {
            if (string.IsNullOrEmpty(xml) || xml.Length > 1024 * 1024) throw new FormatException("Invalid task XML");
            XmlReaderSettings settings = new XmlReaderSettings();
            // DTDs are rejected and no resolver is set, so no external resources are fetched. The
            // character cap equals the length check above.
            settings.DtdProcessing = DtdProcessing.Prohibit; settings.XmlResolver = null; settings.MaxCharactersInDocument = 1024 * 1024;
            XmlDocument document = new XmlDocument(); document.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings)) document.Load(reader);
            XmlNamespaceManager namespaces = new XmlNamespaceManager(document.NameTable);
            namespaces.AddNamespace("t", "http://schemas.microsoft.com/windows/2004/02/mit/task");
            XmlNode period = document.SelectSingleNode("/t:Task/t:Settings/t:MaintenanceSettings/t:Period", namespaces);
            return period != null && !string.IsNullOrWhiteSpace(period.InnerText);
        }
        private static object Invoke(object target, string name, BindingFlags kind, params object[] arguments) {
            return target.GetType().InvokeMember(name, kind, null, target, arguments);
        }
        private static void Release(object value) {
            // Errors are swallowed so that one failed release does not stop the rest of the
            // cleanup.
            try { if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value); } catch { }
        }
        private static void RefuseNativeInTests() {}
    }
}
