using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace PaviseApp
{
    internal static class PerformanceActionBackend
    {
        /// <summary>
        /// This C# is compiled into the PowerShell session with Add-Type. It reaches the non-public
        /// Ntdll wrapper types inside the ProcessMitigations assembly through reflection. Fields
        /// index 0 is CFG and indices 1 to 5 are payload flags, matching MitigationNames and
        /// MitigationQuery. Snapshot states become bits: ON=1, OFF=2, NOTSET=0, plus 4 for the
        /// override flag. Apply uses mask 3, so override is kept: 5 (ON with override) becomes 6.
        /// Restore uses mask 7, so "ON:True" puts back exactly 5. Payload flags go through
        /// SetImageMitigationPolicy. CFG is written only into the single registry filter whose
        /// FilterFullPath equals the image path. The write retries up to three times when the
        /// stored bytes change between reads. CFG bits 40..42 sit in byte 5, bits 0..2.
        /// </summary>
        private const string MitigationNativeSource = @"
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;
public static class PaviseNativeMitigationRestore
{
private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
private const string Prefix = ""Microsoft.Samples.PowerShell.Commands.Ntdll"";
private static readonly string[] Fields = { ""ControlFlowGuard"", ""EnableExportAddressFilter"", ""EnableExportAddressFilterPlus"", ""EnableImportAddressFilter"", ""EnableRopCallerCheck"", ""EnableRopSimExec"" };
private sealed class Group
{
internal Type Type;
internal object Kind, Buffer;
internal MethodInfo Query, Set;
internal string Name;
}
private static Group ReadGroup(Assembly assembly, string target, string typeName, string kindName, uint flags)
{
Type native = assembly.GetType(Prefix, true);
Type type = assembly.GetType(Prefix + ""+"" + typeName, true);
Type kindType = assembly.GetType(Prefix + ""+IMAGE_MITIGATION_POLICY"", true);
var group = new Group { Type = type, Kind = Enum.Parse(kindType, kindName), Buffer = Activator.CreateInstance(type), Name = kindName };
foreach (MethodInfo method in native.GetMethods(Flags))
{
if (!method.IsGenericMethodDefinition || method.GetGenericArguments().Length != 1 || method.GetParameters().Length != 4) continue;
if (method.Name == ""QueryImageMitigationPolicy"") group.Query = method.MakeGenericMethod(type);
if (method.Name == ""SetImageMitigationPolicy"") group.Set = method.MakeGenericMethod(type);
}
if (group.Query == null || group.Set == null) throw new NotSupportedException(""Unsupported image mitigation API"");
FieldInfo modules = type.GetField(""ModuleList"");
if (modules != null)
{
var marshal = (MarshalAsAttribute)Attribute.GetCustomAttribute(modules, typeof(MarshalAsAttribute));
if (marshal == null || marshal.SizeConst != 512) throw new NotSupportedException(""Unsupported mitigation module list"");
modules.SetValue(group.Buffer, new char[marshal.SizeConst]);
}
object[] args = { target, group.Kind, flags, group.Buffer };
int status = (int)group.Query.Invoke(null, args);
// An absent application has no local overrides. Every other error must retain its receipt.
if (status != 0 && status != unchecked((int)0xc0000034)) ThrowStatus(""Query "" + kindName, status);
if (status == 0) group.Buffer = args[3];
return group;
}
private static Group ReadCfg(Assembly assembly, string target)
{ return ReadGroup(assembly, target, ""RTL_IMAGE_MITIGATION_CONTROL_FLOW_GUARD_POLICY"", ""ImageControlFlowGuardPolicy"", 0); }
private static Group ReadPayload(Assembly assembly, string target, uint flags)
{ return ReadGroup(assembly, target, ""RTL_IMAGE_MITIGATION_PAYLOAD_RESTRICTION_POLICY"", ""ImagePayloadRestrictionPolicy"", flags); }
private static void ThrowStatus(string operation, int status)
{ throw new InvalidOperationException(operation + "" failed: 0x"" + unchecked((uint)status).ToString(""X8"")); }
private static ulong ReadField(Group group, string name)
{
FieldInfo field = group.Type.GetField(name);
if (field == null) throw new NotSupportedException(""Missing mitigation field "" + name);
object policy = field.GetValue(group.Buffer);
FieldInfo state = policy.GetType().GetField(""PolicyState"");
if (state == null || state.FieldType != typeof(ulong)) throw new NotSupportedException(""Unsupported mitigation state"");
return (ulong)state.GetValue(policy);
}
private static bool ChangeField(Group group, string name, ulong bits, ulong mask)
{
ulong oldValue = ReadField(group, name), wanted = (oldValue & ~mask) | bits;
if (wanted == oldValue) return false;
FieldInfo field = group.Type.GetField(name);
object policy = field.GetValue(group.Buffer);
policy.GetType().GetField(""PolicyState"").SetValue(policy, wanted);
field.SetValue(group.Buffer, policy);
return true;
}
private static void Commit(Group group, string target, bool changed)
{
if (!changed) return;
int status = (int)group.Set.Invoke(null, new object[] { target, group.Kind, (uint)0, group.Buffer });
if (status != 0) ThrowStatus(""Set "" + group.Name, status);
}
private static bool Same(byte[] a, byte[] b)
{
if (a == null || b == null || a.Length != b.Length) return false;
for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
return true;
}
private static void ValidateTarget(string target)
{
if (string.IsNullOrEmpty(target) || !Path.IsPathRooted(target) || !string.Equals(Path.GetFullPath(target), target, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(target).Length == 0)
throw new NotSupportedException(""An absolute canonical image path is required"");
}
private static void WriteCfg(Assembly assembly, string target, ulong bits, byte mask)
{
if (!Path.IsPathRooted(target) || Path.GetFileName(target).Length == 0)
throw new NotSupportedException(""An absolute image path is required"");
Group cfg = ReadCfg(assembly, target);
if ((ReadField(cfg, ""ControlFlowGuard"") & mask) == bits) return;
string path = Path.GetFullPath(target);
const string root = ""SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Image File Execution Options\\"";
using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
using (RegistryKey image = machine.OpenSubKey(root + Path.GetFileName(path), false))
{
if (image == null || !(image.GetValue(""UseFilter"") is int) || (int)image.GetValue(""UseFilter"") != 1)
throw new NotSupportedException(""No image path mitigation filter"");
string match = null;
foreach (string child in image.GetSubKeyNames())
{
using (RegistryKey filter = image.OpenSubKey(child, false))
{
string fullPath = filter == null ? null : filter.GetValue(""FilterFullPath"") as string;
if (fullPath == null || !string.Equals(fullPath, path, StringComparison.OrdinalIgnoreCase)) continue;
if (match != null) throw new NotSupportedException(""Multiple image mitigation filters"");
match = child;
}
}
if (match == null) throw new NotSupportedException(""No exact image path mitigation filter"");
using (RegistryKey filter = machine.OpenSubKey(root + Path.GetFileName(path) + ""\\"" + match, true))
{
if (filter == null || !string.Equals(filter.GetValue(""FilterFullPath"") as string, path, StringComparison.OrdinalIgnoreCase))
throw new NotSupportedException(""Image mitigation filter changed"");
for (int attempt = 0; attempt < 3; attempt++)
{
byte[] current = filter.GetValue(""MitigationOptions"") as byte[];
if (current == null || (current.Length != 16 && current.Length != 24) || filter.GetValueKind(""MitigationOptions"") != RegistryValueKind.Binary)
throw new NotSupportedException(""Unsupported image mitigation options"");
ulong actual = ReadField(ReadCfg(assembly, target), ""ControlFlowGuard"");
if ((ulong)(current[5] & 7) != (actual & 7)) throw new NotSupportedException(""Image mitigation layout does not match the native query"");
if (!Same(current, filter.GetValue(""MitigationOptions"") as byte[])) continue;
byte[] wanted = (byte[])current.Clone();
// CFG uses bits 40..42. Changing this field through RtlSet also forces StrictCFG off.
// Restrict this write to the exact path filter and preserve every other persisted bit.
wanted[5] = (byte)((wanted[5] & ~mask) | (int)bits);
if (Same(current, wanted)) return;
filter.SetValue(""MitigationOptions"", wanted, RegistryValueKind.Binary);
if (!Same(wanted, filter.GetValue(""MitigationOptions"") as byte[]))
throw new InvalidOperationException(""Image mitigation write could not be verified"");
return;
}
throw new InvalidOperationException(""Image mitigation options kept changing"");
}
}
}
private static ulong[] Validate(string[] states)
{
if (states == null || states.Length != 5 && states.Length != Fields.Length) throw new FormatException(""Invalid mitigation snapshot"");
var parsed = new ulong[states.Length];
for (int i = 0; i < states.Length; i++)
{
string[] pieces = (states[i] ?? """").Split(':'); bool force;
if (pieces.Length != 2 || !bool.TryParse(pieces[1], out force) || (pieces[0] != ""ON"" && pieces[0] != ""OFF"" && pieces[0] != ""NOTSET""))
throw new FormatException(""Invalid mitigation state"");
parsed[i] = (pieces[0] == ""ON"" ? 1UL : pieces[0] == ""OFF"" ? 2UL : 0UL) | (force ? 4UL : 0UL);
}
return parsed;
}
public static void Restore(Assembly assembly, string target, string[] states)
{
ValidateTarget(target);
ulong[] wanted = Validate(states);
Group payload = ReadPayload(assembly, target, 0);
bool payloadChanged = false;
for (int i = 1; i < wanted.Length; i++) payloadChanged |= ChangeField(payload, Fields[i], wanted[i], 7);
Commit(payload, target, payloadChanged);
WriteCfg(assembly, target, wanted[0], 7);
}
public static void Apply(Assembly assembly, string target, bool includeSimExec)
{
ValidateTarget(target);
Group payload = ReadPayload(assembly, target, 0);
bool payloadChanged = false;
for (int i = 1; i < (includeSimExec ? Fields.Length : Fields.Length - 1); i++) payloadChanged |= ChangeField(payload, Fields[i], 2, 3);
Commit(payload, target, payloadChanged);
WriteCfg(assembly, target, 2, 3);
}
}
";
        /// <summary>
        /// Only state 4 from SvcState.Query counts as running.
        /// </summary>
        internal static bool DefenderRunning()
        { return SvcState.Query("WinDefend") == 4; }
        private static bool DefenderAction(string id)
        { return id == "AutoDefenderSessionV1" || id == "AutoDefenderResourcesV1"; }
 /// <summary>
 /// Value is "realtime,behavior", the original Disable* flags. Malformed input returns null. When
 /// both were already disabled, it returns empty because nothing needs re-enabling. Otherwise only
 /// the originally enabled monitors are switched back on. "False,True" gives "Set-MpPreference
 /// -DisableRealtimeMonitoring $false -ErrorAction Stop".
 /// </summary>
 internal static string LegacyDefenderRestoreScript(string value)
 {
  string[] p = (value ?? "").Split(','); bool realtimeDisabled, behaviorDisabled;
  if (p.Length != 2 || !bool.TryParse(p[0], out realtimeDisabled) || !bool.TryParse(p[1], out behaviorDisabled)) return null;
  if (realtimeDisabled && behaviorDisabled) return "";
  return "Set-MpPreference" + (realtimeDisabled ? "" : " -DisableRealtimeMonitoring $false") + (behaviorDisabled ? "" : " -DisableBehaviorMonitoring $false") + " -ErrorAction Stop";
 }
        /// <summary>
        /// Makes a PowerShell single-quoted literal. Inner quotes are doubled and null becomes ''.
        /// For example, a'b becomes 'a''b'.
        /// </summary>
        internal static string Quote(string value)
        { return "'" + (value ?? "").Replace("'", "''") + "'"; }
        private static string Script(string script)
        {
            // The Stop preference turns non-terminating errors into failures. Output is trimmed so
            // trailing newlines do not break comparisons with stored values.
            string output, error; if (!PsRunner.RunWithFailure("$ErrorActionPreference='Stop'; " + script, "Performance", 10000, out output, out error)) throw new InvalidOperationException(error); return output.Trim();
        }
        internal static string[] MitigationNames(string target)
        { return MitigationNames(Is32Bit(target)); }
        /// <summary>
        /// The order must match Fields and MitigationQuery. SimExec is included only for 32-bit
        /// images.
        /// </summary>
        private static string[] MitigationNames(bool includeSimExec)
        {
            var names = new System.Collections.Generic.List<string> { "CFG", "EnableExportAddressFilter", "EnableExportAddressFilterPlus", "EnableImportAddressFilter", "EnableRopCallerCheck" };
            if (includeSimExec) names.Add("EnableRopSimExec"); return names.ToArray();
        }
        /// <summary>
        /// Any I/O error or non-PE file returns false, so the image is treated as 64-bit and
        /// SimExec is left out. Sharing ReadWrite and Delete lets a running game's file still be
        /// opened.
        /// </summary>
        internal static bool Is32Bit(string target)
        {
            try
            {
                using (var file = new System.IO.FileStream(target, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                using (var reader = new System.IO.BinaryReader(file))
                {
                    if (file.Length < 0x40 || reader.ReadUInt16() != 0x5a4d) return false;
                    file.Position = 0x3c; uint pe = reader.ReadUInt32();
                    // The reads run from pe to pe+26: signature 4 bytes, machine 2, then the magic
                    // at pe+24. So pe must leave 26 bytes before the end of the file.
                    if (pe > file.Length - 26) return false;
                    file.Position = pe; if (reader.ReadUInt32() != 0x4550) return false;
                    ushort machine = reader.ReadUInt16(); file.Position = pe + 24;
                    return machine == 0x14c && reader.ReadUInt16() == 0x10b;
                }
            }
            catch { return false; }
        }
        internal static bool MitigationsOff(string value)
        { return MitigationsOff(value, true); }
        /// <summary>
        /// Only the "OFF:" prefix is checked, so the override flag is ignored. Without SimExec only
        /// the first five entries count.
        /// </summary>
        internal static bool MitigationsOff(string value, bool includeSimExec)
        { string[] p = (value ?? "").Split(';'); if (p.Length != 5 && p.Length != 6) return false;
          for (int i = 0; i < (includeSimExec ? p.Length : 5); i++) if (!p[i].StartsWith("OFF:", StringComparison.Ordinal)) return false; return true; }
        internal static string MitigationQuery(string target)
        {
            // Always queries all six entries, including SimExec, so reads have six parts even for
            // 64-bit images. When Get-ProcessMitigation returns null, every entry reads
            // "NOTSET:False". Each entry is "STATE:OverrideFlag".
            var s = new StringBuilder("Import-Module ProcessMitigations; $q=Get-ProcessMitigation -Name " + Quote(target) + "; $r=@(); ");
            foreach (string name in MitigationNames(true))
            {
                string group = name == "CFG" ? "CFG" : "Payload", field = name == "CFG" ? "Enable" : name, flag = name == "CFG" ? "OverrideCFG" : "Override" + name;
                s.Append("if($null-eq$q){$r+='NOTSET:False'}else{$r+=($q." + group + "." + field + ".ToString()+':'+$q." + group + "." + flag + ".ToString())}; ");
            }
            return s.Append("Write-Output ($r -join ';')").ToString();
        }
        internal static string MitigationWrite(string target, string value)
        { return MitigationNativeScript(target, value); }

        internal static string Read(string id, string target)
        {
            if (id == "MatchVisualEffectsV1") SharedSpiManual.RequirePrimitive(target, false, null);
            // Defender ids throw a distinct exception so callers can keep the record for later.
            if (DefenderAction(id) && !DefenderRunning()) throw new DefenderInactiveException();
            switch (id)
            {
                case "MatchVisualEffectsV1": return MatchVisualEffects.Read(target);
                case "AutoGameMitigationsV1":
                    return Script(MitigationQuery(target));
                case "AutoDefenderSessionV1": return Script("$p=Get-MpPreference; Write-Output ($p.DisableRealtimeMonitoring.ToString()+','+$p.DisableBehaviorMonitoring.ToString())");
                case "AutoDefenderResourcesV1":
                    return Script("$p=Get-MpPreference; if(@($p.ExclusionPath)-contains " + Quote(target) + "){Write-Output '1'}else{Write-Output '0'}");
                case "AutoNtfsShortNamesV1":
                    // fsutil may print the fixed Chinese label, or the same
                    // colon-separated label on English Windows. The trailing
                    // number is the spec's only stable ASCII 0/1 dialect.
                    return Script("$v=& $env:SystemRoot\\System32\\fsutil.exe 8dot3name query " + Quote(target) + "; if($LASTEXITCODE-ne0){throw 'Volume query failed'}; $m=[regex]::Match(($v -join \"`n\"),'[：:]\\s*([01])\\s*(?:\\(|$)'); if(!$m.Success){throw 'Unknown volume state'}; Write-Output $m.Groups[1].Value");
                case "AutoBackgroundFpsV1": case "AutoOpenGlThreadsV1": return ReadNv(id, target);
                default: return ReadRegistry(target);
            }
        }

        internal static bool Write(string id, string target, string value)
        {
            // The profile value is confirmed by reading it back before AfterWrite runs. A failed
            // PrepareWrite returns false before anything is written.
            if (id == "EnvQuantumProfileV1" && target == QuantumRecovery.Target)
            {
                if (!QuantumLiveUpdate.PrepareWrite()) return false;
                bool profile = WriteRegistry(target, value);
                if (!profile || Read(id, target) != value) return false;
                QuantumLiveUpdate.AfterWrite(value); return true;
            }
            if (id == "MatchVisualEffectsV1") SharedSpiManual.RequirePrimitive(target, true, value);
            // The exclusion can only be removed, so any value other than "0" is refused.
            if (id == "AutoDefenderResourcesV1" && value != "0") return false;
            if (DefenderAction(id) && !DefenderRunning()) throw new DefenderInactiveException();
            switch (id)
            {
                case "MatchVisualEffectsV1": return MatchVisualEffects.Write(target, value);
               case "AutoGameMitigationsV1":
                    Script(MitigationWrite(target, value));
                    return true;
                case "AutoDefenderSessionV1":
                    {
                        string script = LegacyDefenderRestoreScript(value);
                        // An empty script means the original state needs no change and counts as
                        // success.
                        if (script == null) return false; if (script.Length != 0) Script(script); return true;
                    }
                case "AutoDefenderResourcesV1": Script("Remove-MpPreference -ExclusionPath " + Quote(target) + " -ErrorAction Stop"); return true;
                case "AutoNtfsShortNamesV1":
                    // The value goes into the command unquoted, so only "0" or "1" is allowed.
                    if (value != "0" && value != "1") return false;
                       Script("& $env:SystemRoot\\System32\\fsutil.exe 8dot3name set " + Quote(target) + " " + value + "; if($LASTEXITCODE-ne0){throw 'Volume configuration failed'}"); return true;
                case "AutoBackgroundFpsV1": case "AutoOpenGlThreadsV1": return WriteNv(id, target, value);
                default: return WriteRegistry(target, value);
            }
        }
       /// <summary>
       /// The NVIDIA ids hold GameNvNativeGate for the whole read, write and verify cycle.
       /// </summary>
       internal static bool Apply(string id, string target, string wanted)
        { if (id == "AutoOpenGlThreadsV1" || id == "AutoBackgroundFpsV1")
              using (GameNvNativeGate.Enter()) return ApplyCore(id, target, wanted);
          return ApplyCore(id, target, wanted); }
       private static bool ApplyCore(string id, string target, string wanted)
        { if (id == "MatchVisualEffectsV1") return false;
          if (id == "AutoDefenderResourcesV1") return false;
          if (id == "AutoDefenderSessionV1") throw new InvalidOperationException("The legacy Defender change is restore-only");
          Func<PerformanceActionStore.Receipt, string, PerformanceActionStore.Receipt> reconcile = null;
          if (id == "AutoGameMitigationsV1" && (wanted == "off32" || wanted == "off64"))
              reconcile = (known, observed) => ReconcileMitigations(known, observed, wanted);
          // For AutoBackgroundFpsV1, any read-back that parses to 1..30 counts as a match whatever
          // was requested. For that id, "absent", 0 or values above 30 must equal wanted exactly.
          // Mitigations pass when every state is OFF, with SimExec checked only for off32. All
          // other ids need an exact match.
          return PerformanceActionStore.Change(id, target, wanted, () => Read(id, target), value => Write(id, target, value), value =>
            { uint fps; return id != "AutoBackgroundFpsV1" || !uint.TryParse(value, out fps) || fps == 0 || fps > 30 ? id != "AutoGameMitigationsV1" ? value == wanted : MitigationsOff(value, wanted == "off32") : true; }, reconcile); }
        internal static string ApplyFailureHint(string id, string target)
        {
            // Diagnostics are matched by exact text from PerformanceActionStore, so rewording one
            // there drops its translation. An unmatched non-null diagnostic is shown as is.
            string diagnostic = PerformanceActionStore.LastChangeFailure;
            switch (diagnostic)
            {
                case "Recovery record ownership does not match the target":
                    return PerformancePolicy.Text("恢复记录与目标不一致，未写入", diagnostic);
                case "Recovery snapshot cannot be reconciled":
                    return PerformancePolicy.Text("恢复记录格式无法核对，已保留记录", diagnostic);
                case "Configuration kept changing during reconciliation":
                    return PerformancePolicy.Text("配置持续被外部修改，本次未写入", diagnostic);
                case "Could not save the reconciled recovery record":
                case "Could not save the recovery record":
                    return PerformancePolicy.Text("原配置记录保存失败，本次未写入", diagnostic);
                case "Could not commit the recovery record":
                    return PerformancePolicy.Text("写入后的恢复记录保存失败，已保留记录", diagnostic);
                case "Configuration write did not complete": return PerformancePolicy.Text("配置写入未完成，已保留恢复记录", diagnostic);
                case "Configuration did not match the requested state after writing": return PerformancePolicy.Text("配置写入后复核不一致，已保留恢复记录", diagnostic);
                case "Legacy recovery record must be reconciled before enabling SimExec":
                    return PerformancePolicy.Text("旧恢复记录需先核对第六项，未写入", diagnostic);
                case "Configuration changed externally; recovery record retained":
                    return PerformancePolicy.Text("配置已被外部修改，已保留恢复记录", diagnostic);
                case "Configuration changed externally; previous ownership released":
                    return PerformancePolicy.Text("配置已被外部修改，已解除旧配置托管", diagnostic);
                case "Configuration changed externally; recovery record could not be cleared":
                    return PerformancePolicy.Text("配置已被外部修改，旧恢复记录清理未完成", diagnostic);
            }
            return diagnostic ?? PerformancePolicy.Text("写入或复核未完成，已保留恢复记录", "Write or verification incomplete; recovery record retained");
        }

/// <summary>
/// Accepts five or six "STATE:bool" entries. Five-entry records lack SimExec.
/// </summary>
private static bool MitigationSnapshot(string value, out string[] parts)
 { parts = (value ?? "").Split(';');
    if (parts.Length != 5 && parts.Length != 6) return false;
    foreach (string item in parts) { string[] p = item.Split(':');
        if (p.Length != 2 || !bool.TryParse(p[1], out bool f) || p[0] != "ON" && p[0] != "OFF" && p[0] != "NOTSET") return false; }
    return true; }
/// <summary>
/// Builds a replacement receipt before re-applying an off state. A component still owned keeps the
/// recorded original. Ownership means the current value equals Expected, or, when Expected is still
/// the raw off32/off64 token, the current value is OFF. Any other component takes its current value
/// as the new original. For example, original "ON:False", expected "OFF:False", current "ON:True"
/// records "ON:True". Returns null when any snapshot is unreadable. The current read must have six
/// entries.
/// </summary>
private static PerformanceActionStore.Receipt ReconcileMitigations(PerformanceActionStore.Receipt receipt, string current, string wanted)
 { if (!MitigationSnapshot(receipt.Original, out string[] original) || !MitigationSnapshot(current, out string[] actual) || actual.Length != 6) return null;
        bool expectedReadable = MitigationSnapshot(receipt.Expected, out string[] expected);
        // A committed receipt must carry a readable snapshot as Expected. An uncommitted one may
        // still hold the requested token instead.
        if (receipt.Committed) { if (!expectedReadable || expected.Length < original.Length) return null; }
        else if (!expectedReadable && receipt.Expected != "off32" && receipt.Expected != "off64") return null;
        if (expectedReadable && expected.Length < original.Length) return null;
    var unowned = (string[])actual.Clone();
    for (int i = 0; i < original.Length; i++)
     { bool owns;
         // With a token-form Expected, the sixth entry was touched only by an off32 request. The
         // loop bound is the original's length, so a five-entry original never claims SimExec.
         if (!expectedReadable) { if (i >= 5 && receipt.Expected != "off32") continue; owns = actual[i].StartsWith("OFF:", StringComparison.Ordinal); }
         else owns = actual[i] == expected[i];
         if (owns) unowned[i] = original[i]; }
    var expectedSnapshot = (string[])actual.Clone();
    // The new Expected forces each state to OFF but keeps the current override flag. It covers six
    // entries for off32 and five for off64, so SimExec stays as read on 64-bit images.
    for (int i = 0; i < (wanted == "off32" ? 6 : 5); i++) expectedSnapshot[i] = "OFF:" + actual[i].Split(':')[1];
    return new PerformanceActionStore.Receipt { Id = receipt.Id, Target = receipt.Target, Original = string.Join(";", unowned), Expected = string.Join(";", expectedSnapshot), Committed = false }; }
        internal static bool Restore(PerformanceActionStore.Receipt r)
        {
            if (r.Id == "MatchVisualEffectsV1") return SharedSpiManual.Restore(r);
            if (QuantumRecovery.Chained(r)) return QuantumRecovery.RestoreThrough(r);
            if (DefenderAction(r.Id) && !DefenderRunning()) return false;
           if (r.Id == "AutoDefenderResourcesV1")
           {
               // A receipt is handled only when it recorded the path as excluded. If it was
               // already excluded originally, it is left alone while still present. Any other
               // current value fails. Otherwise "0" is written, which removes the exclusion.
               if ((r.Original != "0" && r.Original != "1") || r.Expected != "1") return false;
               return PerformanceActionStore.RestoreComponents(r, () => Read(r.Id, r.Target), value => Write(r.Id, r.Target, value), current =>
               {
                   if (current != "0" && current != "1") return null;
                   if (r.Original == "1") return current == "1" ? current : null;
                   return "0";
               });
           }
           if (r.Id == "AutoGameMitigationsV1" || r.Id == "AutoDefenderSessionV1")
            { char separator = r.Id == "AutoGameMitigationsV1" ? ';' : ',';
        // Uncommitted mitigation receipts can still hold a reconciled snapshot as Expected.
        // Otherwise Expected is null and ownership is judged from the current state. For
        // mitigations that means the state is OFF. For the Defender session it means the setting
        // reads "True", meaning still disabled.
        string[] original = r.Original.Split(separator), expected = r.Committed ? r.Expected.Split(separator) : null;
        if (!r.Committed && r.Id == "AutoGameMitigationsV1" && MitigationSnapshot(r.Expected, out string[] legacy)) expected = legacy;
                return PerformanceActionStore.RestoreComponents(r, () => Read(r.Id, r.Target), value => Write(r.Id, r.Target, value), current => { string[] actual = current.Split(separator);
        // A five-entry original read back as six entries is accepted. Only the first five are
        // restored, and SimExec stays as read.
        bool legacyMitigations = r.Id == "AutoGameMitigationsV1" && original.Length == 5 && actual.Length == 6;
        if (actual.Length != original.Length && !legacyMitigations) return null;
        if (expected != null && expected.Length != actual.Length && (!legacyMitigations || expected.Length != 5)) return null; string[] restored = (string[])actual.Clone();
                    for (int i = 0; i < original.Length; i++)
                    { bool owns;
                        if (expected == null) {
                            if (r.Id != "AutoDefenderSessionV1") { if (i >= 5 && r.Expected != "off32") continue; owns = actual[i].StartsWith("OFF:", StringComparison.Ordinal); }
                            else owns = actual[i] == "True"; }
                        else owns = actual[i] == expected[i]; if (owns) restored[i] = original[i]; } return string.Join(separator.ToString(), restored); }); }
            return PerformanceActionStore.Restore(r, () => Read(r.Id, r.Target), value => Write(r.Id, r.Target, value), value => value == r.Expected);
        }
        internal static string RestoreFailureHint(PerformanceActionStore.Receipt r)
        { if (DefenderAction(r.Id) && !DefenderRunning()) return PerformancePolicy.Text("Defender 未运行，已保留恢复记录", "Defender is not running; recovery record retained");
                        if ((r.Id == "AutoBackgroundFpsV1" || r.Id == "AutoOpenGlThreadsV1") && !NvApi.Available) return PerformancePolicy.Text("显卡驱动接口不可用，已保留恢复记录", "Graphics driver interface unavailable; recovery record retained");
          return PerformancePolicy.Text("写入或复核未完成，已保留恢复记录", "Write or verification incomplete; recovery record retained");
        }
        internal static string RegistryTarget(string path, string name) { return path + "\n" + name; }
        internal static string UnsupportedRegistryKind(RegistryValueKind kind)
        { return PerformancePolicy.Text("注册表现有值的类型是 " + kind + "，不是 DWORD、QWORD 或二进制，无法记录原值，未作修改", "The existing registry value is of type " + kind + ", not DWORD, QWORD or binary; its original value cannot be recorded, so it was left unchanged"); }
        /// <summary>
        /// Only HKLM\SYSTEM values are read. They are encoded as "absent", "d:&lt;signed int&gt;",
        /// "q:&lt;signed long&gt;" or "b:&lt;base64&gt;". A DWORD of 0xFFFFFFFF reads as "d:-1".
        /// Other kinds throw, so no receipt is recorded for them.
        /// </summary>
        internal static string ReadRegistry(string target)
        {
            string[] parts = target.Split('\n');
            if (parts.Length != 2 || !parts[0].StartsWith("SYSTEM\\", StringComparison.OrdinalIgnoreCase)) throw new FormatException("Invalid registry target");
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(parts[0]))
            {
                object value = key == null ? null : key.GetValue(parts[1]);
                if (value == null) return "absent";
                RegistryValueKind kind = key.GetValueKind(parts[1]);
                switch (kind)
                {
                    case RegistryValueKind.DWord: return "d:" + ((int)value).ToString(CultureInfo.InvariantCulture);
                    case RegistryValueKind.QWord: return "q:" + ((long)value).ToString(CultureInfo.InvariantCulture);
                    case RegistryValueKind.Binary: return "b:" + Convert.ToBase64String((byte[])value);
                }
                throw new InvalidOperationException(UnsupportedRegistryKind(kind));
            }
        }
        /// <summary>
        /// CreateSubKey creates a missing key. "absent" deletes the value and does not fail when it
        /// is already gone. A malformed number or base64 throws instead of returning false.
        /// </summary>
        private static bool WriteRegistry(string target, string value)
        {
            string[] parts = target.Split('\n');
            if (parts.Length != 2 || !parts[0].StartsWith("SYSTEM\\", StringComparison.OrdinalIgnoreCase)) return false;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(parts[0]))
            {
                if (key == null) return false;
                if (value == "absent") key.DeleteValue(parts[1], false);
                else if (value.StartsWith("d:", StringComparison.Ordinal)) key.SetValue(parts[1], int.Parse(value.Substring(2), CultureInfo.InvariantCulture), RegistryValueKind.DWord);
                else if (value.StartsWith("q:", StringComparison.Ordinal)) key.SetValue(parts[1], long.Parse(value.Substring(2), CultureInfo.InvariantCulture), RegistryValueKind.QWord);
                else if (value.StartsWith("b:", StringComparison.Ordinal)) key.SetValue(parts[1], Convert.FromBase64String(value.Substring(2)), RegistryValueKind.Binary);
                else return false;
            }
            return true;
        }
        /// <summary>
        /// "absent" counts as 0. The signed text is reinterpreted, so "d:-1" gives 4294967295.
        /// </summary>
        internal static uint Dword(string value)
        {
            if (value == "absent") return 0;
            if (value == null || !value.StartsWith("d:", StringComparison.Ordinal)) throw new FormatException("Expected a DWORD setting");
            return (uint)int.Parse(value.Substring(2), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// NtfsLastAccess accepts a DWORD or QWORD original. The parse only validates it, and the
        /// result is always "d:1". CpuMitigations ORs in 3: "d:8" gives "d:11". Quantum keeps every
        /// bit above the low six and replaces those six with QuantumProfiles.Target, so 0x1A6 keeps
        /// 0x180. AudioIdle requires a four-byte binary and wants four zero bytes, "b:AAAAAA==".
        /// </summary>
        internal static string WantedRegistry(string id, string original)
 { switch (id) { case "EnvNtfsLastAccessV1":
     if (original == null || !original.StartsWith("q:", StringComparison.Ordinal)) Dword(original);
         else long.Parse(original.Substring(2), CultureInfo.InvariantCulture); return "d:1";
     case "EnvCpuMitigationsV1": return "d:" + (((int)Dword(original)) | 3).ToString(CultureInfo.InvariantCulture);
     case "EnvQuantumProfileV1": return "d:" + (((int)Dword(original) & ~0x3F) | QuantumProfiles.Target).ToString(CultureInfo.InvariantCulture);
                    case "EnvAudioIdleV1":
                        if (original == null || !original.StartsWith("b:", StringComparison.Ordinal) || Convert.FromBase64String(original.Substring(2)).Length != 4) throw new FormatException("Expected a four-byte audio idle setting");
                        return "b:" + Convert.ToBase64String(new byte[4]);
                    default:
                        Dword(original); return "d:1"; } }
        /// <summary>
        /// In expanded mode each value name gets its own policy.
        /// </summary>
        internal static string WantedRegistry(string id, string target, string original)
        { if (id == "EnvCpuMitigationsV1" && PerformanceTuning.CpuMitigationsExpanded)
            { if (target != null && target.EndsWith("\nFeatureSettingsOverride", StringComparison.OrdinalIgnoreCase)) return CpuMitigationPolicy.WantedOverride(original);
              if (target != null && target.EndsWith("\nFeatureSettingsOverrideMask", StringComparison.OrdinalIgnoreCase)) return CpuMitigationPolicy.WantedMask(original); }
          return WantedRegistry(id, original); }
        /// <summary>
        /// Three ids have fixed targets. Audio lists each class instance whose PowerSettings holds
        /// a four-byte binary PerformanceIdleTime. Storage walks Enum two levels deep and keeps
        /// devices of the matching ClassGUID that have Device Parameters\StorPort. Unopenable keys
        /// are skipped, and the array may be empty.
        /// </summary>
        internal static string[] EnvironmentTargets(string id)
        { switch (id)
            { case "EnvCpuMitigationsV1": return new[] { RegistryTarget(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "FeatureSettingsOverride"),
               RegistryTarget(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "FeatureSettingsOverrideMask") };
              case "EnvNtfsLastAccessV1": return new[] { RegistryTarget(@"SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsDisableLastAccessUpdate") };
              case "EnvQuantumProfileV1": return new[] { RegistryTarget(@"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation") } ; }
           var targets = new System.Collections.Generic.List<string>();
           if (id == "EnvAudioIdleV1")
           { using (RegistryKey audio = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e96c-e325-11ce-bfc1-08002be10318}"))
              { if (audio != null) foreach (string instance in audio.GetSubKeyNames())
                { string path = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e96c-e325-11ce-bfc1-08002be10318}\" + instance + @"\PowerSettings";
                  using (RegistryKey power = Registry.LocalMachine.OpenSubKey(path))
                    if (power != null && power.GetValue("PerformanceIdleTime") is byte[] value && value.Length == 4) targets.Add(RegistryTarget(path, "PerformanceIdleTime")); } } }
           else
            { bool scsi = id == "EnvStorageIdleV1";
                // EnvStorageIdleV1 uses SCSI with DisableIdlePowerManagement. EnvStorageRuntimeV1
                // uses PCI with DisableRuntimePowerManagement. Any other id uses PCI with
                // DisableD3Cold.
                string root = @"SYSTEM\CurrentControlSet\Enum\" + (scsi ? "SCSI" : "PCI"), interfaceClass = scsi ? "{4d36e967-e325-11ce-bfc1-08002be10318}" : "{4d36e97b-e325-11ce-bfc1-08002be10318}", value = scsi ? "DisableIdlePowerManagement" : id == "EnvStorageRuntimeV1" ? "DisableRuntimePowerManagement" : "DisableD3Cold";
                using (RegistryKey devices = Registry.LocalMachine.OpenSubKey(root))
                 if (devices != null) foreach (string vendor in devices.GetSubKeyNames()) using (RegistryKey subVendor = devices.OpenSubKey(vendor)) { if (subVendor == null) continue;
                    foreach (string deviceName in subVendor.GetSubKeyNames()) using (RegistryKey device = subVendor.OpenSubKey(deviceName))
                     { if (device == null || !string.Equals(device.GetValue("ClassGUID") as string, interfaceClass, StringComparison.OrdinalIgnoreCase)) continue;
                         using (RegistryKey parameters = device.OpenSubKey(@"Device Parameters\StorPort"))
                          if (parameters != null) targets.Add(RegistryTarget(root + "\\" + vendor + "\\" + deviceName + @"\Device Parameters\StorPort", value)); } } }
           return targets.ToArray(); }
        /// <summary>
        /// Returns the root without its trailing backslash, for example "C:" for "C:\Games\a.exe".
        /// It does so only when NtfsDisable8dot3NameCreation is the DWORD 2 and the drive is fixed
        /// NTFS. DriveFormat is read last, after the other checks pass.
        /// </summary>
        internal static string ShortNameVolume(string exe)
        {
            string root = Path.GetPathRoot(exe); DriveInfo drive = new DriveInfo(root);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem"))
            { object value = key == null ? null : key.GetValue("NtfsDisable8dot3NameCreation");
                    if (!(value is int) || (int)value != 2 || drive.DriveType != DriveType.Fixed || drive.DriveFormat != "NTFS")
                     return null; }
            return root.TrimEnd('\\');
        }
        /// <summary>The two action ids, else an NvDrsTweaks setting kind.</summary>
        private static uint NvId(string id) { return id == "AutoOpenGlThreadsV1" ? GameNvPrelaunchPlan.OpenGlId : id == "AutoBackgroundFpsV1" ? 0x10835016u : NvDrsTweaks.SettingIdOf(id); }
        /// <summary>A null target is the current global profile.</summary>
        internal static string ReadNv(string id, string target)
        {
            // SessionGate serialises driver-settings sessions.
            lock (NvDrsTweaks.SessionGate) return ReadNvCore(id, target);
        }
        private static string ReadNvCore(string id, string target)
        {
            if (!NvApi.Available) throw new NotSupportedException("NVIDIA unavailable");
            IntPtr session; if (!NvApi.TryOpenSession(out session)) throw new InvalidOperationException("NVIDIA session unavailable");
            // The profile is keyed by file name only, so images with the same name share settings.
            try { IntPtr profile; if (!Profile(session, target, out profile)) throw new InvalidOperationException("NVIDIA profile unavailable");
                // A negative status throws, and 0 means the setting is absent.
                uint value; int status = NvApi.TryGetDword(session, profile, NvId(id), out value); if (status < 0) throw new InvalidOperationException("NVIDIA setting unavailable");
                return status == 0 ? "absent" : value.ToString(CultureInfo.InvariantCulture); } finally { NvApi.CloseSession(session); }
        }
        internal static bool WriteNv(string id, string target, string value)
        { lock (NvDrsTweaks.SessionGate) return WriteNvCore(id, target, value); }
        private static bool WriteNvCore(string id, string target, string value)
        { IntPtr session; if (!NvApi.TryOpenSession(out session)) return false;
            try { IntPtr profile; if (!Profile(session, target, out profile)) return false;
                // Success needs both the change and SaveSession.
                int status; return (value == "absent" ? NvApi.DeleteSetting(session, profile, NvId(id))
                    : NvApi.SetDword(session, profile, NvId(id), uint.Parse(value, CultureInfo.InvariantCulture), out status)) && NvApi.SaveSession(session); }
            finally { NvApi.CloseSession(session); } }
        private static bool Profile(IntPtr session, string target, out IntPtr profile)
        { return target == null ? NvApi.TryGlobalProfile(session, out profile) : NvApi.FindOrCreateAppProfile(session, Path.GetFileName(target), out profile); }
        /// <summary>
        /// A snapshot is validated before the script is built, so only fixed tokens and quoted
        /// strings reach PowerShell. Add-Type runs only when the type is not already loaded in the
        /// session. The assembly passed in comes from Set-ProcessMitigation's implementing type. A
        /// script longer than 11500 characters throws.
        /// </summary>
        private static string MitigationNativeScript(string target, string value)
        {
            bool isOff = value == "off32" || value == "off64";
            string[] parts = isOff ? null : (value ?? "").Split(';');
            if (!isOff)
            {
                if (parts.Length != 5 && parts.Length != 6) throw new FormatException("Invalid mitigation snapshot");
                foreach (string p in parts) { string[] state = p.Split(':'); if (state.Length != 2 || !bool.TryParse(state[1], out bool f) || (state[0] != "ON" && state[0] != "OFF" && state[0] != "NOTSET")) throw new FormatException("Invalid mitigation state"); }
            }
            var script = new StringBuilder("Import-Module ProcessMitigations -ErrorAction Stop -WarningAction Stop; if($null-eq('PaviseNativeMitigationRestore'-as[type])){Add-Type -TypeDefinition @'\n");
            script.Append(MitigationNativeSource).Append("\n'@ -ErrorAction Stop\n}; $a=(Get-Command Set-ProcessMitigation -ErrorAction Stop).ImplementingType.Assembly; [PaviseNativeMitigationRestore]::");
            if (isOff) script.Append("Apply($a, ").Append(Quote(target)).Append(value == "off32" ? ", $true)" : ", $false)"); else { script.Append("Restore($a, ").Append(Quote(target)).Append(", [string[]]@("); for (int i = 0; i < parts.Length; i++) { if (i != 0) script.Append(','); script.Append(Quote(parts[i])); } script.Append("))"); }
            if (script.Length > 11500) throw new NotSupportedException("Image mitigation command is too long");
            return script.ToString();
        }

        internal sealed class DefenderInactiveException : NotSupportedException
        { internal DefenderInactiveException() : base(PerformancePolicy.Text("Defender 未运行，旧记录暂待恢复", "Defender is not running; legacy records are awaiting restoration")) { } }
    }
}
