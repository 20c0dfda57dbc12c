/*
 * Maps each privacy action to an allowlist of targets and reads, writes and restores them:
 * registry values, service run state and startup type, and scheduled-task enabled flags. Each
 * target is a pipe-separated string that Inspect wraps with the machine GUID and, for current-user
 * registry values, the user SID; ValidateTarget strips and checks that scope before Read or a
 * write dispatches on the target prefix. Every value travels as a tagged string ("absent", "d:1",
 * "v:4:…", "c:2:…", "t:0:…"). Writes re-read the target and succeed only when the read-back equals
 * the requested text. Write accepts only the two active actions with their exact wanted values,
 * while Restore routes saved values through the same write path without that gate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace PaviseApp
{
    /// <summary>Native registry/SCM back end for resource management; retired actions are restore-only.</summary>
    internal sealed class PrivacyNativeBackend : IPrivacyBackend, IPrivacyRecoveryBackend
    {
        /// <summary>
        /// Policy key shared by the background-apps setting on policy-capable platforms.
        /// </summary>
        private const string AppPrivacyPath = "SOFTWARE\\Policies\\Microsoft\\Windows\\AppPrivacy";
        /// <summary>
        /// SCM values: state 1 is SERVICE_STOPPED and 4 is SERVICE_RUNNING, start type 4 is
        /// SERVICE_DISABLED, and control code 1 is SERVICE_CONTROL_STOP.
        /// </summary>
        private const int ServiceStopped = 1;
        private const int ServiceRunning = 4;
        private const int StartupDisabled = 4;
        private const uint ServiceControlStop = 1;
        /// <summary>
        /// The status out value is a join status: 1 unjoined, 2 workgroup, 3 domain;
        /// OrganizationManaged relies on these three.
        /// </summary>
        [DllImport("netapi32.dll", EntryPoint = "NetGetJoinInformation", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint PrivacyNetGetJoinInformation(string server, out IntPtr buffer, out int status);
        [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree", ExactSpelling = true)] private static extern uint PrivacyNetApiBufferFree(IntPtr buffer);
        /// <summary>
        /// Returns an HRESULT; any nonzero result is treated as an unverifiable state rather than
        /// as "not registered".
        /// </summary>
        [DllImport("MDMRegistration.dll", EntryPoint = "IsDeviceRegisteredWithManagement", ExactSpelling = true)] private static extern int PrivacyIsDeviceRegisteredWithManagement([MarshalAs(UnmanagedType.Bool)] out bool registered, uint size, IntPtr user);
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr PrivacyOpenSCManager(string machine, string database, uint access);
        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr PrivacyOpenService(IntPtr manager, string name, uint access);
        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")] private static extern bool PrivacyCloseServiceHandle(IntPtr service);
        [DllImport("advapi32.dll", EntryPoint = "ControlService", SetLastError = true)] private static extern bool PrivacyControlService(IntPtr service, uint control, out PrivacyServiceStatus status);
        [DllImport("advapi32.dll", EntryPoint = "QueryServiceStatus", SetLastError = true)] private static extern bool PrivacyQueryServiceStatus(IntPtr service, out PrivacyServiceStatus status);
        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", SetLastError = true)] private static extern bool PrivacyStartService(IntPtr service, uint count, IntPtr arguments);
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool PrivacyChangeServiceConfig(IntPtr service, uint type, uint start, uint error, string binary, string group, IntPtr tag, string dependencies, string account, string password, string display);

        /// <summary>
        /// Sequential layout mirrors the Win32 SERVICE_STATUS record of seven 32-bit fields, so
        /// field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PrivacyServiceStatus { internal int ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint; }

        /// <summary>
        /// Builds an unscoped registry target, for example R("LM",
        /// "SOFTWARE\\Policies\\Microsoft\\MRT", "DontReportInfectionInformation") gives
        /// "reg|LM|SOFTWARE\\Policies\\Microsoft\\MRT|DontReportInfectionInformation";
        /// RegistryParts later requires exactly these four fields.
        /// </summary>
        private static string R(string hive, string path, string name) { return "reg|" + hive + "|" + path + "|" + name; }
        /// <summary>Reads a required stable identity without creating machine or account state.</summary>
        private static string CurrentMachine()
        {
            // Opens the 64-bit view explicitly so a 32-bit process reads the same MachineGuid as a
            // 64-bit one; the key is only opened, never created.
            string id; using (RegistryKey root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64)) using (RegistryKey m=root.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography")) id=m==null?null:m.GetValue("MachineGuid",null) as string;
            // A missing, unparsable or all-zero GUID throws, so no target can be scoped without a
            // device identity; the "N" format yields 32 hex digits without dashes.
            Guid g; if (!Guid.TryParse(id,out g)||g==Guid.Empty) throw new InvalidOperationException("Privacy machine identity unavailable"); return g.ToString("N");
        }
        private static string CurrentUser()
        {
            string sid; using (WindowsIdentity identity=WindowsIdentity.GetCurrent()) sid=identity.User==null?null:identity.User.Value;
            // The pattern requires "S-1-" followed by two to fifteen dash-separated decimal
            // numbers; the value is then normalized through SecurityIdentifier so it compares
            // exactly with stored scopes.
            if (String.IsNullOrEmpty(sid) || !Regex.IsMatch(sid,"\\AS-1-(?:\\d+-){1,14}\\d+\\z",RegexOptions.CultureInvariant)) throw new InvalidOperationException("Privacy user identity unavailable");
            return new SecurityIdentifier(sid).Value;
        }
        /// <summary>
        /// Produces "ctx|&lt;machine&gt;|&lt;sid or system&gt;|&lt;target&gt;"; only "reg|CU|"
        /// targets carry the user SID, so machine-wide targets stay valid across accounts on the
        /// same device.
        /// </summary>
        private static string ScopeTarget(string target) { return "ctx|"+CurrentMachine()+"|"+(target.StartsWith("reg|CU|",StringComparison.Ordinal)?CurrentUser():"system")+"|"+target; }
        private static string LocalTarget(string target)
        {
            // Unscoped targets are rejected outright; every read, write and restore has to pass
            // through this scope check.
            if (target==null || !target.StartsWith("ctx|",StringComparison.Ordinal)) throw new ArgumentException("Privacy target has no device identity");
            // Splitting into at most four parts keeps any pipes inside the inner target in the
            // last element; the expected user is recomputed from the canonical inner target, not
            // taken from the record.
            string inner=PrivacyControl.CanonicalTarget(target); string[] parts=target.Split(new char[]{'|'},4); string user=inner.StartsWith("reg|CU|",StringComparison.Ordinal)?CurrentUser():"system";
            // The machine compare ignores case, while the user part must match exactly; a mismatch
            // throws NotSupportedException so a record from another device or account is left
            // unchanged.
            if (!String.Equals(parts[1],CurrentMachine(),StringComparison.OrdinalIgnoreCase) || parts[2]!=user) throw new NotSupportedException(PerformancePolicy.Text("恢复记录属于另一台电脑或另一账户，已保留记录并拒绝修改。","This recovery record belongs to another device or account. It is retained without changing this system."));
            return inner;
        }
        /// <summary>
        /// One registry value (as an R target) paired with the DWORD the action wants written
        /// there.
        /// </summary>
        private sealed class RegSetting { internal string Target; internal int Value; internal RegSetting(string hive,string path,string name,int value){Target=R(hive,path,name);Value=value;} }

        /// <summary>
        /// Returns the registry values an action sets on a given platform; unknown actions and
        /// actions without registry values yield an empty array, which makes Inspect report the
        /// action as unsupported. ValidateTarget also calls this with synthetic platforms to build
        /// its allowlist.
        /// </summary>
        private static RegSetting[] SettingsFor(string action, PrivacyPlatform platform)
        {
            switch (action)
            {
                // Telemetry goes to 0 on Enterprise platforms and 1 elsewhere; the two Limit
                // values are added only for policy-capable platforms at build 22000 or later.
                case "EnvPrivacyDiagnosticsV1": { bool policy=platform.PolicyCapable; List<RegSetting> items=new List<RegSetting>(); items.Add(new RegSetting(policy?"LM":"LM", policy?"SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection":"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\DataCollection", "AllowTelemetry", platform.Enterprise?0:1)); if(policy&&platform.Build>=22000){items.Add(new RegSetting("LM","SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection","LimitDiagnosticLogCollection",1));items.Add(new RegSetting("LM","SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection","LimitDumpCollection",1));} return items.ToArray(); }
                case "EnvPrivacyServiceV1": return new RegSetting[0];
                case "EnvPrivacyCeipV1": return new[] { new RegSetting(platform.PolicyCapable?"LM":"LM", platform.PolicyCapable?"SOFTWARE\\Policies\\Microsoft\\SQMClient\\Windows":"SOFTWARE\\Microsoft\\SQMClient\\Windows", "CEIPEnable", 0) };
                // Several actions contribute no registry values on platforms that are not
                // policy-capable; their targets then come only from services or tasks.
                case "EnvPrivacyAppraiserV1": return platform.PolicyCapable ? new[] { new RegSetting("LM", "SOFTWARE\\Policies\\Microsoft\\Windows\\AppCompat", "DisableInventory", 1) } : new RegSetting[0];
                case "EnvPrivacyErrorReportsV1": { string path=platform.PolicyCapable?"SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Error Reporting":"SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting"; return new[] { new RegSetting("LM", path, "Disabled", 1), new RegSetting("LM", path, "DontSendAdditionalData", 1) }; }
                case "EnvPrivacySecurityReportsV1": return new[] { new RegSetting("LM", "SOFTWARE\\Policies\\Microsoft\\MRT", "DontReportInfectionInformation", 1) };
                case "EnvPrivacyInputV1": { List<RegSetting> values=new List<RegSetting>(){ new RegSetting("CU", "SOFTWARE\\Microsoft\\Input\\TIPC", "Enabled", 0) }; if(platform.PolicyCapable){ values.Add(new RegSetting("LM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\TextInput", "AllowLinguisticDataCollection", 0)); values.Add(new RegSetting("LM", "SOFTWARE\\Policies\\Microsoft\\Windows\\TabletPC", "PreventHandwritingDataSharing", 1)); values.Add(new RegSetting("LM", "SOFTWARE\\Policies\\Microsoft\\Windows\\HandwritingErrorReports", "PreventHandwritingErrorReports", 1)); } return values.ToArray(); }
                case "EnvPrivacyPersonalizedV1": return new[] { new RegSetting("CU", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0), new RegSetting("CU", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\AdvertisingInfo", "Enabled", 0) };
                case "EnvPrivacyCompatibilityV1": return platform.PolicyCapable ? new[] { new RegSetting("LM", "SOFTWARE\\Policies\\Microsoft\\Windows\\AppCompat", "DisablePCA", 1) } : new RegSetting[0];
                case "EnvPrivacyNtfsMemoryV1": return new[] { new RegSetting("LM","SYSTEM\\CurrentControlSet\\Control\\FileSystem","NtfsMemoryUsage",2) };
                // Policy-capable platforms get the machine-wide policy value 2, others the
                // per-user GlobalUserDisabled flag 1, so the hive differs between the two
                // branches.
                case "EnvPrivacyBackgroundGlobalV1": return platform.PolicyCapable ? new[] { new RegSetting("LM",AppPrivacyPath,"LetAppsRunInBackground",2) } : new[] { new RegSetting("CU","SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\BackgroundAccessApplications","GlobalUserDisabled",1) };
                default: return new RegSetting[0];
            }
        }

        /// <summary>
        /// Reads edition and build from the 64-bit NT CurrentVersion key and adds the
        /// organization-management check; any missing or unparsable value throws rather than
        /// guessing a platform.
        /// </summary>
        private static PrivacyPlatform Platform()
        {
            using (RegistryKey root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64)) using (RegistryKey nt=root.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion")) {
                if (nt==null) throw new InvalidOperationException("Windows version unavailable");
                object edition=nt.GetValue("EditionID",null), build=nt.GetValue("CurrentBuildNumber",null); string id=edition as string; int number;
                // The build number is converted with the invariant culture before parsing, so it
                // works whether the registry stores it as a string or a number.
                if (String.IsNullOrEmpty(id) || !int.TryParse(Convert.ToString(build,CultureInfo.InvariantCulture),out number)) throw new InvalidOperationException("Windows version unavailable");
                return new PrivacyPlatform{Build=number,Edition=id.Trim(),Managed=OrganizationManaged()};
            }
        }

        /// <summary>
        /// Returns true for domain-joined devices, and for unjoined or workgroup devices returns
        /// the MDM registration result; every other outcome throws, so callers never treat an
        /// unverified device as unmanaged.
        /// </summary>
        private static bool OrganizationManaged()
        {
            IntPtr buffer=IntPtr.Zero; int status;
            // The API buffer is freed in finally even when the status check throws; a domain
            // status of 3 returns before the MDM query runs.
            try { if(PrivacyNetGetJoinInformation(null,out buffer,out status)!=0) throw new InvalidOperationException("Organization membership could not be verified"); if(status==3)return true; if(status!=1&&status!=2)throw new InvalidOperationException("Organization membership could not be verified"); } finally { if(buffer!=IntPtr.Zero)PrivacyNetApiBufferFree(buffer); }
            // Reached only for unjoined or workgroup devices; size 0 with a null user pointer asks
            // only for the registered flag.
            bool registered; int mdm=PrivacyIsDeviceRegisteredWithManagement(out registered,0,IntPtr.Zero); if(mdm!=0)throw new InvalidOperationException("Device management registration could not be verified"); return registered;
        }

        /// <summary>
        /// Checks run in a fixed order: unknown action throws, then retired, build below 19041,
        /// organization management and memory eligibility each return an unsupported plan with no
        /// targets. Only after all of them pass are scoped registry targets built.
        /// </summary>
        public PrivacyPlan Inspect(string action, string selectedTarget)
        {
            if (PrivacyActionCatalog.Find(action) == null) throw new ArgumentException("Unknown environment action");
            PrivacyPlan plan=new PrivacyPlan{Targets=new PrivacyTarget[0]};
            // Retired actions return before Platform() runs, so reading the OS version or join
            // state can never block an inspection of them.
            if (PrivacyActionCatalog.IsRetired(action)) { plan.UnavailableReason="retired"; plan.Note=PerformancePolicy.Text("此功能已移除，仅恢复旧版本保存的原配置。","This feature was removed. Only settings saved by an earlier version can be restored."); return plan; }
            PrivacyPlatform platform=Platform(); if (platform.Build < 19041) { plan.UnavailableReason="system"; plan.Note=PerformancePolicy.Text("需要 Windows 10 2004 或更新版本。","Requires Windows 10 version 2004 or newer."); return plan; }
            if (platform.Managed) { plan.Managed=true; plan.Note=PerformancePolicy.Text("设备受组织管理，请由管理员调整策略。","This device is managed by an organization. Contact its administrator."); return plan; }
            if (action=="EnvPrivacyNtfsMemoryV1" && !EnvironmentEnhancementEligibility.Allowed) { plan.UnavailableReason="memory"; plan.Note=EnvironmentEnhancementEligibility.Description; return plan; }
            List<PrivacyTarget> targets=new List<PrivacyTarget>();
            // Each wanted value uses the same "d:<n>" form as PackRegistry, so Satisfied can
            // compare the current and wanted values as plain strings.
            foreach (RegSetting setting in SettingsFor(action, platform))
                targets.Add(new PrivacyTarget{Key=ScopeTarget(setting.Target), Wanted="d:"+setting.Value.ToString(CultureInfo.InvariantCulture), RestartRequired=action!="EnvPrivacyBackgroundGlobalV1"});
            // An action whose SettingsFor list is empty on this platform ends up unsupported even
            // though it passed every earlier check.
            plan.Supported=targets.Count>0;
            plan.Targets=targets.ToArray();
            // The background action gets a note chosen by policy capability, matching the two
            // branches of SettingsFor; every other action gets the file-system cache note.
            plan.Note=action=="EnvPrivacyBackgroundGlobalV1" ? (platform.PolicyCapable?PerformancePolicy.Text("配置已写入后，重新启动受影响的 Windows 应用以采用新策略；保留逐应用例外。","After configuration is written, restart affected Windows apps to adopt the policy; per-app exceptions are retained."):PerformancePolicy.Text("家庭版采用当前账户的后台设置。更改后重新启动相关应用；若未采用，注销后重新登录。未验证资源管理器重启可以刷新此设置。","Home uses the current account's background settings. Restart affected apps after changes; if they do not adopt the setting, sign out and back in. Restarting Explorer is not a verified refresh route.")) : PerformancePolicy.Text("内存充足时扩大文件系统缓存；开启/恢复需重启。","Expands file-system caching when memory is sufficient. Enabling or restoring requires restart.");
            if (action=="EnvPrivacyBackgroundGlobalV1") plan.Limited=true;
            return plan;
        }

        /// <summary>
        /// Returns the unscoped inner target when the action may touch it and throws otherwise;
        /// every public entry point calls this first.
        /// </summary>
        private static string ValidateTarget(string action, string scopedTarget) {
            string target=LocalTarget(scopedTarget);
            if (PrivacyActionCatalog.Find(action)==null || String.IsNullOrEmpty(target)) throw new ArgumentException("Unknown privacy target");
            // Service and startup targets are fixed per action: DiagTrack for the service action
            // and PcaSvc for the compatibility action.
            if ((action=="EnvPrivacyServiceV1" && target=="svc|DiagTrack") || (action=="EnvPrivacyServiceV1" && target=="start|DiagTrack")) return target;
            if (action=="EnvPrivacyCompatibilityV1" && (target=="svc|PcaSvc" || target=="start|PcaSvc")) return target;
            // Task targets must match a TasksFor path exactly; registry targets are then matched
            // case-insensitively against SettingsFor for synthetic Enterprise and Core platforms
            // at build Int32.MaxValue, so build-gated values count and the accepted set does not
            // depend on the running system's own edition or build.
            if (target.StartsWith("task|",StringComparison.Ordinal)) { string[] tasks=TasksFor(action); foreach (string task in tasks) if (target=="task|"+task) return target; }
            { string[] editions={"Enterprise","Core"}; foreach(string edition in editions) { RegSetting[] settings=SettingsFor(action, new PrivacyPlatform{Edition=edition,Build=Int32.MaxValue}); foreach(RegSetting setting in settings) if(String.Equals(setting.Target,target,StringComparison.OrdinalIgnoreCase)) return target; } }
            throw new ArgumentException("Privacy target is outside its action allowlist");
        }

        public string Read(string action, string target)
        {
            // After validation the prefix picks the reader; anything not service, startup or task
            // is treated as a registry target, and RegistryParts rejects it if malformed.
            target=ValidateTarget(action,target);
            if (target.StartsWith("svc|",StringComparison.Ordinal)) return ServiceRead(target.Substring(4));
            if (target.StartsWith("start|",StringComparison.Ordinal)) return ServiceStartRead(target.Substring(6));
            if (target.StartsWith("task|",StringComparison.Ordinal)) return TaskRead(target.Substring(5));
            return RegistryRead(target);
        }

        /// <summary>Writes active settings; retired actions accept only restoration through restore mode.</summary>
        public bool Write(string action, string target, string value) {
            // Only the two active actions can be written here; retired and other actions get false
            // instead of an exception, and their saved values come back only through Restore.
            if(PrivacyActionCatalog.IsRetired(action) || (action!="EnvPrivacyNtfsMemoryV1" && action!="EnvPrivacyBackgroundGlobalV1")) return false;
            if(action=="EnvPrivacyNtfsMemoryV1" && !EnvironmentEnhancementEligibility.Allowed) throw new NotSupportedException(EnvironmentEnhancementEligibility.Description);
            string validated=ValidateTarget(action,target); bool allowed=false;
            // The value must equal the exact "d:<n>" wanted for the current platform, so for
            // example a request of "d:1" for NtfsMemoryUsage, whose wanted value is 2, returns
            // false without touching the registry.
            foreach(RegSetting setting in SettingsFor(action,Platform())) if(setting.Target==validated && value=="d:"+setting.Value.ToString(CultureInfo.InvariantCulture)) allowed=true;
            // The original scoped target is passed on, so the write path repeats the scope and
            // allowlist check itself.
            if(!allowed) return false; return WriteRestoringOrActive(action,target,value);
        }

        private bool WriteRestoringOrActive(string action, string target, string value)
        {
            // Shared by Write and Restore; revalidating here keeps the scope check in place for
            // restores, which skip Write's value gate.
            target=ValidateTarget(action,target);
            // Unlike Inspect, which reports management in the plan, a write on a managed device
            // throws.
            if (Platform().Managed) throw new NotSupportedException("Organization-managed privacy settings must be changed by the administrator");
            if (target.StartsWith("svc|",StringComparison.Ordinal)) return ServiceWrite(target.Substring(4), value);
            if (target.StartsWith("start|",StringComparison.Ordinal)) return ServiceStartWrite(target.Substring(6), value);
            if (target.StartsWith("task|",StringComparison.Ordinal)) return TaskWrite(target.Substring(5), value);
            return RegistryWrite(target, value);
        }

        /// <summary>
        /// ValidateTarget throws for targets outside the allowlist; otherwise the check is exact
        /// string equality of the encoded values.
        /// </summary>
        public bool Satisfied(string action, string target, string current, string wanted) { ValidateTarget(action, target); return current == wanted; }

        public bool Restore(PerformanceActionStore.Receipt receipt)
        {
            // Null receipts and unknown action ids return false, while a receipt whose target
            // fails validation throws before any store call.
            if(receipt==null || PrivacyActionCatalog.Find(receipt.Id)==null) return false; ValidateTarget(receipt.Id,receipt.Target);
            // The store drives the read, write and check delegates; TrackRebootWrite is called
            // before each write attempt, and the check compares the re-read value with the
            // receipt's Expected string.
            return PerformanceActionStore.Restore(receipt, delegate{return Read(receipt.Id,receipt.Target);}, delegate(string value){ PrivacyControl.TrackRebootWrite(receipt.Id,true); return WriteRestoringOrActive(receipt.Id,receipt.Target,value);}, delegate(string current){return current==receipt.Expected;});
        }

        #region Registry value encoding
        /// <summary>
        /// Encodes a registry value as kind prefix plus payload: DWORD 1 gives "d:1", string "On"
        /// gives "s:T24=", and a null value gives "absent"; kinds not listed throw.
        /// </summary>
        internal static string PackRegistry(object value, RegistryValueKind kind)
        {
            if (value == null) return "absent";
            switch (kind) {
                case RegistryValueKind.DWord: return "d:" + Convert.ToInt32(value,CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                case RegistryValueKind.QWord: return "q:" + Convert.ToInt64(value,CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString: return (kind == RegistryValueKind.String ? "s:" : "e:") + B64((string)value);
                // Each item is Base64-encoded separately; Base64 never contains commas, so the
                // join can be split back without ambiguity.
                case RegistryValueKind.MultiString: { List<string> encoded=new List<string>(); string[] strings=(string[])value; foreach (string item in strings) encoded.Add(B64(item)); return "m:" + String.Join(",",encoded.ToArray()); }
                case RegistryValueKind.Binary: return "b:" + Convert.ToBase64String((byte[])value);
                default: throw new NotSupportedException("Unsupported registry value type");
            }
        }
        /// <summary>
        /// Inverse of PackRegistry; "absent" maps to a null value with kind None, which
        /// RegistryWrite treats as a delete.
        /// </summary>
        private static object UnpackRegistry(string text, out RegistryValueKind kind)
        {
            if (text == "absent") {
                kind = RegistryValueKind.None;
                return null;
            }
            // Every encoded value needs a one-letter kind and a colon, so text such as "d" or "x1"
            // throws FormatException.
            if (text == null || text.Length < 2 || text[1] != ':')
                throw new FormatException("Invalid privacy value");
            string body = text.Substring(2);
            switch (text[0]) {
                case 'd': kind = RegistryValueKind.DWord; return int.Parse(body, CultureInfo.InvariantCulture);
                case 'q': kind = RegistryValueKind.QWord; return long.Parse(body, CultureInfo.InvariantCulture);
                case 's': kind = RegistryValueKind.String; return UnB64(body);
                case 'e': kind = RegistryValueKind.ExpandString; return UnB64(body);
                case 'b': kind = RegistryValueKind.Binary; return Convert.FromBase64String(body);
                case 'm': kind = RegistryValueKind.MultiString;
                    // An empty list packs to "m:"; splitting the empty body would give one empty
                    // string, so it is special-cased to keep a zero-length array.
                    if (body.Length == 0) return new string[0];
                    string[] parts = body.Split(',');
                    for (int i = 0; i < parts.Length; i++) parts[i] = UnB64(parts[i]);
                    return parts;
                default: throw new FormatException("Invalid privacy value type");
            }
        }

        /// <summary>
        /// UTF-8 Base64 keeps arbitrary strings, including pipes and colons, out of the delimiter
        /// positions used by the value formats.
        /// </summary>
        internal static string B64(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)); }
        /// <summary>
        /// The strict decoder throws on invalid UTF-8 instead of substituting characters, so a
        /// corrupted record fails instead of writing altered text.
        /// </summary>
        internal static string UnB64(string value) { return new UTF8Encoding(false,true).GetString(Convert.FromBase64String(value)); }

        /// <summary>
        /// Parses "reg|LM|&lt;path&gt;|&lt;name&gt;" or "reg|CU|&lt;path&gt;|&lt;name&gt;"; a value
        /// name containing a pipe yields more than four fields and is rejected.
        /// </summary>
        private static string[] RegistryParts(string target)
        {
            string[] parts = target.Split('|');
            // Empty paths or names and embedded NUL characters are refused before any key is
            // opened.
            if (parts.Length != 4 || parts[0] != "reg" || (parts[1] != "LM" && parts[1] != "CU") || parts[2].Length == 0 || parts[3].Length == 0 || parts[2].IndexOf('\0') >= 0 || parts[3].IndexOf('\0') >= 0)
                throw new FormatException("Invalid registry target");
            return parts;
        }
        /// <summary>
        /// Both a missing key and a missing value read as "absent", so restoring "absent" and
        /// reading back compare equal.
        /// </summary>
        private static string RegistryRead(string target)
        {
            string[] parts = RegistryParts(target);
            using (RegistryKey root = RegistryKey.OpenBaseKey(parts[1] == "LM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(parts[2])) {
                if (key == null) return "absent";
                // DoNotExpandEnvironmentNames keeps expandable strings in their raw form, so a
                // read-then-restore round trip does not bake in expanded paths.
                object value = key.GetValue(parts[3], null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                return PackRegistry(value, value == null ? RegistryValueKind.None : key.GetValueKind(parts[3]));
            }
        }
        /// <summary>
        /// Applies an encoded value and reports success only when a fresh read returns the
        /// identical text.
        /// </summary>
        private static bool RegistryWrite(string target, string text)
        {
            RegistryValueKind kind;
            // The value is decoded before the target is parsed, so malformed value text throws
            // before any registry key is opened.
            object value = UnpackRegistry(text, out kind);
            string[] parts = RegistryParts(target);
            using (RegistryKey root = RegistryKey.OpenBaseKey(parts[1] == "LM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64)) {
                // "absent" deletes the value without error when it is already gone or its key is
                // missing; the key itself is left in place.
                if (value == null) {
                    using (RegistryKey key = root.OpenSubKey(parts[2], true)) if (key != null) key.DeleteValue(parts[3], false);
                } else using (RegistryKey key = root.CreateSubKey(parts[2])) {
                    if (key == null) return false;
                    key.SetValue(parts[3], value, kind);
                    key.Flush();
                }
            }
            // Verification reuses RegistryRead, so for example writing "d:2" succeeds only if the
            // value is now a DWORD 2, not a string "2".
            return RegistryRead(target) == text;
        }
        #endregion

        #region Service and task operations
        /// <summary>
        /// Only these two service names are handled; every service path checks the name again
        /// before any SCM call.
        /// </summary>
        private static void ValidateServiceName(string name) { if (name!="DiagTrack" && name!="PcaSvc") throw new ArgumentException("Unsupported persistent service"); }

        /// <summary>
        /// A failed or empty query throws, so callers never compare against a missing snapshot.
        /// </summary>
        private static OptionalServiceSnapshot QueryService(string name) {
            ValidateServiceName(name); OptionalServiceSnapshot snapshot; if(!new OptionalServiceControl().TryQuery(name,out snapshot) || snapshot==null) throw new InvalidOperationException("Service state unavailable"); return snapshot;
        }
        /// <summary>
        /// Parses "svc1|" followed by fields of the form "&lt;length&gt;:&lt;text&gt;|" and
        /// rebuilds the string without the second field. For example "svc1|3:abc|1:4|2:xy|" becomes
        /// "svc1|3:abc|2:xy|"; a negative or overlong length, or a missing terminator, throws
        /// FormatException.
        /// </summary>
        private static string ServiceIdentity(string configuration) {
            if(configuration==null || !configuration.StartsWith("svc1|",StringComparison.Ordinal)) throw new FormatException("Unknown service identity");
            int index=5; StringBuilder identity=new StringBuilder("svc1|"); int number=0;
            while(index<configuration.Length) {
                // The length bound guarantees that separator+1+length is still inside the string
                // before the terminator is indexed; a missing colon shows up as separator less
                // than index.
                int separator=configuration.IndexOf(':',index); int length; if(separator<index || !Int32.TryParse(configuration.Substring(index,separator-index),out length) || length<0 || length>configuration.Length-separator-2 || configuration[separator+1+length]!='|') throw new FormatException("Invalid service identity");
                // Only the field with ordinal 1 is skipped, so every other field contributes to
                // the identity.
                string part=configuration.Substring(index,separator+length+2-index); if(number!=1) identity.Append(part); index=separator+length+2; number++;
            }
            return identity.ToString();
        }
        /// <summary>
        /// Encodes "v:&lt;state&gt;:&lt;Base64 identity&gt;", for example "v:4:…" for a running
        /// service; a missing service reads as "missing".
        /// </summary>
        private static string ServiceRead(string name)
        {
            ValidateServiceName(name);
            OptionalServiceSnapshot service=QueryService(name);
            if (!service.Exists) return "missing";
            // Pending states are refused so a snapshot never records a transient state as the
            // value to restore.
            if (service.State != ServiceStopped && service.State != ServiceRunning) throw new NotSupportedException("Service is transitioning; retry after it settles");
            return "v:" + service.State.ToString(CultureInfo.InvariantCulture) + ":" + B64(ServiceIdentity(service.Configuration));
        }
        /// <summary>
        /// Same layout with the start type, "c:&lt;type&gt;:&lt;Base64 identity&gt;"; the start
        /// type has no pending states, so no transition check is made.
        /// </summary>
        private static string ServiceStartRead(string name) {
            ValidateServiceName(name); OptionalServiceSnapshot service=QueryService(name);
            if(!service.Exists) return "missing"; return "c:"+service.StartType.ToString(CultureInfo.InvariantCulture)+":"+B64(ServiceIdentity(service.Configuration));
        }
        /// <summary>
        /// Copies a snapshot with only the middle number replaced, so the identity is carried
        /// forward; ServiceWanted("v:4:X", false) gives "v:1:X". "missing" or any text without
        /// three fields throws.
        /// </summary>
        private static string ChangeServiceValue(string value, char prefix, int desired) {
            string[] parts=(value ?? "").Split(':'); int state;
            if(parts.Length!=3 || parts[0]!=prefix.ToString() || !int.TryParse(parts[1],out state) || String.IsNullOrEmpty(UnB64(parts[2]))) throw new FormatException("Invalid service snapshot");
            return prefix+":"+desired.ToString(CultureInfo.InvariantCulture)+":"+parts[2];
        }
        internal static string ServiceWanted(string current, bool running) { return ChangeServiceValue(current,'v',running?ServiceRunning:ServiceStopped); }
        private static string ServiceStartWanted(string current, int startup) { return ChangeServiceValue(current,'c',startup); }
        /// <summary>
        /// Start types 0 to 4 are accepted; the identity in the desired value must match the
        /// current one, and an already matching start type returns true without opening the SCM.
        /// </summary>
        private static bool ServiceStartWrite(string name, string desired) {
            string[] parts=(desired ?? "").Split(':'); uint startup;
            if(parts.Length!=3 || parts[0]!="c" || !uint.TryParse(parts[1],out startup) || startup>4) return false;
            string[] actual=ServiceStartRead(name).Split(':'); if(actual.Length!=3 || actual[2]!=parts[2]) return false;
            if(actual[1]==parts[1]) return true;
            // 0x0001 is SC_MANAGER_CONNECT; the service is opened for query config, change config,
            // query status and enumerate dependents.
            IntPtr manager=PrivacyOpenSCManager(null,null,0x0001); if(manager==IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try { IntPtr service=PrivacyOpenService(manager,name,0x0001|0x0002|0x0004|0x0008); if(service==IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
              // The state is re-queried through the open handle and must still match the earlier
              // read in identity and start type; disabling is refused while the service is not
              // stopped.
              try { OptionalServiceSnapshot current; if(!OptionalServiceControl.TryQueryHandleForPrivacy(service,out current) || !current.Exists || B64(ServiceIdentity(current.Configuration))!=parts[2] || current.StartType.ToString(CultureInfo.InvariantCulture)!=actual[1] || (startup==StartupDisabled && current.State!=ServiceStopped)) return false;
                // 0xffffffff is SERVICE_NO_CHANGE and null strings leave the other settings
                // untouched, so only the start type changes; success also requires the re-read to
                // equal the desired text. Handles close innermost first.
                return PrivacyChangeServiceConfig(service,0xffffffff,startup,0xffffffff,null,null,IntPtr.Zero,null,null,null,null) && ServiceStartRead(name)==desired; } finally { PrivacyCloseServiceHandle(service); } } finally { PrivacyCloseServiceHandle(manager); } }
        /// <summary>
        /// Moves DiagTrack or PcaSvc between stopped and running only when its identity still
        /// matches the snapshot; an already matching state returns true at once.
        /// </summary>
        private static bool ServiceWrite(string name, string desired) {
            string[] parts=(desired ?? "").Split(':'); if(parts.Length!=3 || parts[0]!="v") return false; int wantedState; if(!int.TryParse(parts[1],out wantedState) || wantedState!=ServiceStopped && wantedState!=ServiceRunning) return false;
            string[] actual=ServiceRead(name).Split(':'); if(actual.Length!=3 || actual[2]!=parts[2]) return false; if(actual[1]==parts[1]) return true;
            // A second snapshot must agree with the just-read state and identity before any checks
            // that depend on it.
            OptionalServiceSnapshot before=QueryService(name); if(B64(ServiceIdentity(before.Configuration))!=parts[2] || before.State.ToString(CultureInfo.InvariantCulture)!=actual[1]) return false;
            // Stopping a service that rejects stop or has active dependents throws, while starting
            // a disabled service just returns false.
            if(wantedState==ServiceStopped && (!before.AcceptsStop || before.HasActiveDependents)) throw new NotSupportedException("Service cannot safely stop");
            if(wantedState==ServiceRunning && before.StartType==StartupDisabled) return false;
            IntPtr manager=PrivacyOpenSCManager(null,null,0x0001); if(manager==IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try {
                // Access mask: query config, query status, enumerate dependents, start and stop.
                IntPtr service=PrivacyOpenService(manager,name,0x0001|0x0004|0x0008|0x0010|0x0020); if(service==IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
                try {
                    // The handle-based re-query must equal the earlier snapshot in state and start
                    // type, narrowing the window between checking and acting.
                    OptionalServiceSnapshot current; if(!OptionalServiceControl.TryQueryHandleForPrivacy(service,out current) || !current.Exists || B64(ServiceIdentity(current.Configuration))!=parts[2] || current.State!=before.State || current.StartType!=before.StartType || (wantedState==ServiceStopped && (!current.AcceptsStop || current.HasActiveDependents))) return false;
                    PrivacyServiceStatus status; if(!(wantedState==ServiceStopped ? PrivacyControlService(service,ServiceControlStop,out status) : PrivacyStartService(service,0,IntPtr.Zero))) return false;
                    // Polls every 40 ms for up to 5 seconds; on reaching the state the encoded
                    // value is re-read, and any read error, including a pending state, yields
                    // false. A timeout also returns false while the service may still be changing.
                    Stopwatch clock=Stopwatch.StartNew(); while(clock.ElapsedMilliseconds<5000) { if(!PrivacyQueryServiceStatus(service,out status)) return false; if(status.CurrentState==wantedState) { try { return ServiceRead(name)==desired; } catch { return false; } } Thread.Sleep(40); }
                    return false;
                } finally { PrivacyCloseServiceHandle(service); }
            } finally { PrivacyCloseServiceHandle(manager); }
        }
        /// <summary>
        /// Full Task Scheduler paths per action; ValidateTarget uses them as the task allowlist and
        /// other actions get none.
        /// </summary>
        private static string[] TasksFor(string action)
        {
            if (action=="EnvPrivacyCeipV1") return new[]{"\\Microsoft\\Windows\\Customer Experience Improvement Program\\Consolidator","\\Microsoft\\Windows\\Customer Experience Improvement Program\\UsbCeip","\\Microsoft\\Windows\\Customer Experience Improvement Program\\KernelCeipTask"};
            if (action=="EnvPrivacyAppraiserV1") return new[]{"\\Microsoft\\Windows\\Application Experience\\Microsoft Compatibility Appraiser","\\Microsoft\\Windows\\Application Experience\\ProgramDataUpdater"};
            return new string[0];
        }
        // Uses only the built-in native Task Scheduler COM interface; no system command is spawned.
        // COM member calls using late binding (Task Scheduler exposes plain IDispatch)
        private static object Com(object instance, string member, BindingFlags flags, params object[] args) { return instance.GetType().InvokeMember(member, flags, null, instance, args, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Each COM wrapper is fully released; null and non-COM values are ignored, so finally
        /// blocks can release whatever was assigned.
        /// </summary>
        private static void ReleaseCom(object instance) { if (instance != null && Marshal.IsComObject(instance)) Marshal.FinalReleaseComObject(instance); }
        /// <summary>
        /// The out parameters are assigned as each object is created, so the caller's finally can
        /// release them even if a later call throws.
        /// </summary>
        private static object OpenTask(string path, out object scheduler, out object folder)
        {
            scheduler=folder=null; Type type=Type.GetTypeFromProgID("Schedule.Service"); if(type==null) throw new NotSupportedException("Task Scheduler interface unavailable"); scheduler=Activator.CreateInstance(type);
            // Four missing arguments connect to the local scheduler as the current user; the path
            // is split at its last backslash, so "\\Microsoft\\Windows\\Application
            // Experience\\ProgramDataUpdater" gives that folder and the name "ProgramDataUpdater".
            Com(scheduler,"Connect",BindingFlags.InvokeMethod,Type.Missing,Type.Missing,Type.Missing,Type.Missing); int slash=path.LastIndexOf('\\');
            folder=Com(scheduler,"GetFolder",BindingFlags.InvokeMethod,path.Substring(0,slash));
            return Com(folder,"GetTask",BindingFlags.InvokeMethod,path.Substring(slash+1));
        }

        /// <summary>
        /// Late-bound calls wrap COM failures in TargetInvocationException, so the chain is
        /// unwrapped to the innermost exception before checking its HRESULT.
        /// </summary>
        internal static bool MissingTask(Exception error)
        {
            for(;error is TargetInvocationException && error.InnerException!=null;error=error.InnerException);
            // 0x80070002 and 0x80070003 are the HRESULT forms of file-not-found and
            // path-not-found, covering a missing task and a missing folder.
            return error!=null && (error.HResult==unchecked((int)0x80070002) || error.HResult==unchecked((int)0x80070003));
        }

        /// <summary>
        /// Hashes the task definition with its Settings/Enabled element removed, so enabling or
        /// disabling a task keeps the same identity while any other edit changes it.
        /// </summary>
        internal static string TaskIdentity(string xml)
        {
            XmlDocument document=new XmlDocument(); document.XmlResolver=null;
            // DTDs are prohibited, external resolution is off and input is capped at 1,048,576
            // characters before the definition is loaded.
            using(XmlReader reader=XmlReader.Create(new StringReader(xml),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=1048576})) document.Load(reader);
            XmlNamespaceManager namespaces=new XmlNamespaceManager(document.NameTable);
            namespaces.AddNamespace("t","http://schemas.microsoft.com/windows/2004/02/mit/task");
            XmlNode enabled=document.SelectSingleNode("/t:Task/t:Settings/t:Enabled",namespaces); if(enabled!=null) enabled.ParentNode.RemoveChild(enabled);
            // SHA-256 gives 32 bytes, which TaskWanted checks after Base64 decoding.
            using(SHA256 digest=SHA256.Create()) return Convert.ToBase64String(digest.ComputeHash(Encoding.UTF8.GetBytes(document.OuterXml)));
        }

        /// <summary>
        /// Encodes "t:1:&lt;hash&gt;" or "t:0:&lt;hash&gt;"; a missing task or folder reads as
        /// "missing", other failures propagate.
        /// </summary>
        private static string TaskRead(string path)
        {
            object scheduler=null,folder=null,task=null;
            try
            {
                task=OpenTask(path,out scheduler,out folder);
                return "t:" + (Convert.ToBoolean(Com(task,"Enabled",BindingFlags.GetProperty),CultureInfo.InvariantCulture)?"1:":"0:") + TaskIdentity((string)Com(task,"Xml",BindingFlags.GetProperty));
            }
            catch(Exception error)
            {
                // Only not-found errors map to "missing"; the objects are still released by the
                // finally block.
                if(MissingTask(error)) return "missing";
                throw;
            }
            finally { ReleaseCom(task); ReleaseCom(folder); ReleaseCom(scheduler); }
        }
        /// <summary>
        /// Copies a task snapshot with the enabled flag set as requested; text whose hash does not
        /// decode to 32 bytes, or "missing", throws.
        /// </summary>
        internal static string TaskWanted(string current, bool enabled) {
            string[] parts=(current ?? "").Split(':');
            if(parts.Length!=3 || parts[0]!="t" || (parts[1]!="0" && parts[1]!="1") || Convert.FromBase64String(parts[2]).Length!=32) throw new FormatException("Unknown task identity");
            return "t:"+(enabled?"1:":"0:")+parts[2];
        }
        /// <summary>
        /// The hash in the requested value must match the task as read now and again after
        /// reopening it; a missing task returns false.
        /// </summary>
        private static bool TaskWrite(string path, string value) {
            string[] wanted=(value ?? "").Split(':'); if(wanted.Length!=3 || wanted[0]!="t" || (wanted[1]!="0" && wanted[1]!="1")) return false;
            string actual=TaskRead(path); if(actual=="missing") return false; string[] parts=actual.Split(':'); if(parts.Length!=3 || parts[2]!=wanted[2]) return false;
            object scheduler=null,folder=null,task=null; 
            try {
                task=OpenTask(path,out scheduler,out folder);
                // The identity is rechecked on the same object just before Enabled is set, and
                // success requires the following read to equal the requested value.
                if(TaskIdentity((string)Com(task,"Xml",BindingFlags.GetProperty))!=wanted[2]) return false; Com(task,"Enabled",BindingFlags.SetProperty,wanted[1]=="1"); return TaskRead(path)==value;
            } finally { ReleaseCom(task); ReleaseCom(folder); ReleaseCom(scheduler); }
        }
        #endregion
    }
}
