/*
 * Defines a fixed catalog of tuning settings, each with a value per preset, and applies a chosen
 * preset through a pluggable backend that reads, inspects and writes each setting. Apply walks the
 * catalog in order and records an outcome for each item, along with the value each key should end
 * up holding. It then re-reads every key. Only a complete, uncancelled and fully confirmed run
 * stores an identity string, made of a preset prefix and a SHA-256 fingerprint of all current
 * values. CurrentPreset reports a preset only while that stored identity still matches a freshly
 * computed fingerprint, so any outside change to a setting makes it report none.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
namespace PaviseApp{internal static class ConfigurationPresetCatalog{
/// <summary>
/// Positional shorthand for the table below: key, Chinese title, English title, the normal and
/// extreme values, and whether the change needs a restart.
/// </summary>
private static ConfigurationPresetEntry E(string key,string zh,string en,string normal,string extreme,bool restart=false){
 return new ConfigurationPresetEntry(key,zh,en,normal,extreme,restart);
}
/// <summary>
/// Membership test over a fixed set of sixteen keys; any other key, including null, falls to
/// default and returns false.
/// </summary>
internal static bool IsGameTuningKey(string key){switch(key){case"GmBoost":case"GmBoostCpuV1":case"GmBoostIoV1":case"GmBoostGpuV1":case"GmBoostMemoryV1":case"GmThreadBoostStrategyV1":case"GmRenderLane":case"FrameCoordination":case"GmGameSchedulingV1":case"GameAceGovernanceV1":case"GameCriticalThreadHardRuleV1":case"GmAutoCoresV2":case"GmManualCorePlanV2":case"GameFamilyBackground":case"GameNvRebarV1":case"GameDisableFullscreenOptimizationsV1":return true;default:return false;}}
/// <summary>
/// Any kind other than Extreme gets the default display name; both language variants are passed to
/// PerformancePolicy.Text.
/// </summary>
internal static string Name(ConfigurationPresetKind preset){return PerformancePolicy.Text(preset==ConfigurationPresetKind.Extreme?"极限配置":"作者同款",preset==ConfigurationPresetKind.Extreme?"Extreme setup":"Author’s setup");}
/// <summary>
/// Apply writes settings in this order and Fingerprint hashes them in this order, so reordering or
/// adding an entry changes every fingerprint and invalidates stored identities.
/// </summary>
internal static readonly ConfigurationPresetEntry[] Entries=new ConfigurationPresetEntry[]{
E("AutoNtfsShortNamesV1","游戏盘短文件名减负","Game-volume short names","0","1"),
E("GmCacheWarmV2","缓存预热","Cache warm-up","0","0"),
E("AutoGameMitigationsV1","游戏保护开销减负 · CFG","Game mitigation overhead · CFG","0","1",true),E("GmMmcss","多媒体调度","Multimedia scheduling","1","1",true),E("GmSuppress","后台治理","Background governance","1","1"),E("BackgroundGovernanceMode","后台治理强度","Background governance strength","0","1"),E("GmPauseUpdate","对局期间暂停 Windows 更新","Pause Windows Update during matches","1","1"),E("EnvPrivacyBackgroundGlobalV1","限制 Windows 应用后台任务","Restrict Windows app background tasks","0","1",true),E("GmIntelEnduranceV1","对局关闭 Endurance Gaming","Disable Endurance Gaming during matches","0","0"),E("GmEnglishInputV1","游戏窗口切换英文输入","English input for game windows","0","0"),E("GameDvrOff","关闭 Game DVR 与 Xbox 后台录制","Disable Game DVR and Xbox capture","0","0"),E("NvMaxPerf","NVIDIA 电源模式最高性能优先","NVIDIA prefer maximum performance","0","1",true),E("NvShaderCache","NVIDIA 着色器缓存无上限","NVIDIA unlimited shader cache","0","0",true),E("AutoOpenGlThreadsV1","游戏 OpenGL 驱动多线程","Game OpenGL driver threading","0","0",true),E("NvLowLat","游戏低延迟","Game low latency","off","on",true),E("EnvNtfsLastAccessV1","关闭 NTFS 最后访问时间更新","Disable NTFS last-access updates","0","1",true),E("EnvAudioIdleV1","交流供电下音频保持唤醒","Keep AC-powered audio awake","1","1",true),E("EnvVbsDisabledV1","关闭 VBS","Disable VBS","1","1",true),E("EnvCpuMitigationsV1","关闭可配置 CPU 软件缓解","Disable configurable CPU software mitigations","legacy","1",true),E("EnvQuantumProfileV1","前台时间片","Foreground quantum","0","0",true),E("EnvStoragePowerGroupV1","存储设备电源管理 · 高级","Advanced storage power management","0","1",true),E("AutoTimerTick","计时器恒定节拍","Fixed timer tick","1","1",true),E("AutoGlobalTimer","全局计时器分辨率","Global timer resolution","1","1",true),E("EnvPrivacyNtfsMemoryV1","增加 NTFS 缓存池","Increase NTFS cache pools","0","1",true),E("LabEppYieldV1","EPP 功耗让路","EPP power yielding","0","0"),E("LabGpuClockMaxV1","GPU 频率锁最大值","Maximum GPU clock lock","0","1"),E("LabGpuPowerMaxV1","GPU 功耗墙拉满","Maximum GPU power limit","0","1"),E("LabAudioLowBufferV1","音频低缓冲流","Low-buffer audio stream","0","0"),E("LabCpuIdleStrategyV1","CPU 空闲策略","CPU idle policy","default","default")};
}
/// <summary>
/// Outcome of one catalog entry in an Apply run.
/// </summary>
internal sealed class ConfigurationPresetItemResult{internal string Key;internal string Title;internal string Detail;internal ConfigurationPresetItemStatus Status;internal bool RestartRequired;}
internal sealed class ConfigurationPresetResult{
/// <summary>
/// The counters come from tallying Items after the loop, plus one extra Failed for a failed
/// identity clear, drift found during confirmation, or a failed identity save.
/// </summary>
internal ConfigurationPresetKind Preset;internal int Applied,Unchanged,Skipped,Failed,Pending;internal bool Cancelled;
internal string Identity;internal readonly List<ConfigurationPresetItemResult> Items=new List<ConfigurationPresetItemResult>();
/// <summary>
/// Joins the preset name and the five counters into one localized sentence, for example "Extreme
/// setup: configured 3, unchanged 20, skipped 6, failed 0, awaiting verification 0", followed by
/// the restart note.
/// </summary>
internal string Summary{get{return ConfigurationPresetCatalog.Name(Preset)+PerformancePolicy.Text("：已设置 ",": configured ")+Applied+PerformancePolicy.Text("，保持 ",", unchanged ")+Unchanged+PerformancePolicy.Text("，跳过 ",", skipped ")+Skipped+PerformancePolicy.Text("，失败 ",", failed ")+Failed+PerformancePolicy.Text("，待验证 ",", awaiting verification ")+Pending+(Cancelled?PerformancePolicy.Text("；已停止后续设置","; further changes cancelled"):"")+PerformancePolicy.Text("。部分项目需重启游戏、应用或电脑后生效。",". Some changes require restarting the game, app or PC.");}}
}
internal sealed class ConfigurationPresetAvailability{internal bool Available;internal string Detail;
internal static ConfigurationPresetAvailability Yes(){return new ConfigurationPresetAvailability{Available=true,Detail=""};}
/// <summary>
/// Available keeps its default of false, so any instance made by No blocks the write.
/// </summary>
internal static ConfigurationPresetAvailability No(string detail){return new ConfigurationPresetAvailability{Detail=detail};}}
internal sealed class ConfigurationPresetCoordinator{
/// <summary>
/// Every read, write, inspection and identity load or save goes through this backend; optional
/// abilities are found by casting it to IConfigurationPresetSnapshot or
/// IConfigurationPresetWriteState.
/// </summary>
private readonly IConfigurationPresetBackend backend;
internal ConfigurationPresetCoordinator(IConfigurationPresetBackend backend){this.backend=backend;}
/// <summary>
/// CurrentPreset requires the stored identity to start with exactly this prefix, so "5|extreme|..."
/// is rejected.
/// </summary>
internal static string IdentityPrefix(ConfigurationPresetKind preset){return preset==ConfigurationPresetKind.Extreme?"3|extreme|":"5|default|";}
internal string Fingerprint(){var ordered=new StringBuilder();
// Builds "key=value\n" lines in catalog order, such as "AutoNtfsShortNamesV1=0\n"; one unreadable
// entry makes the whole fingerprint null rather than hashing a partial state.
foreach(ConfigurationPresetEntry entry in ConfigurationPresetCatalog.Entries){string value=backend.Read(entry);if(value==null)return null;ordered.Append(entry.Key).Append('=').Append(value).Append('\n');}
var snapshot=backend as IConfigurationPresetSnapshot;if(snapshot!=null){string extra=snapshot.ExtraSnapshot();if(extra==null)return null;ordered.Append(extra);}
// Base64 output contains no '|', so the hash survives the three-way split in CurrentPreset.
using(SHA256 sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(ordered.ToString())));}
/// <summary>
/// A null identity becomes an empty string, which splits into one part and is rejected; the third
/// part holds the stored fingerprint.
/// </summary>
internal ConfigurationPresetKind? CurrentPreset(){string identity=backend.LoadIdentity();string[] parts=(identity??"").Split('|');if(parts.Length!=3||(parts[1]!="default"&&parts[1]!="extreme"))return null;ConfigurationPresetKind preset=parts[1]=="extreme"?ConfigurationPresetKind.Extreme:ConfigurationPresetKind.Default;
// The preset is returned only on an exact match with the fingerprint recomputed now, so an
// unreadable entry or any changed value reports no preset.
if(!identity.StartsWith(IdentityPrefix(preset),StringComparison.Ordinal))return null;string snapshot=Fingerprint();return snapshot!=null&&snapshot==parts[2]?(ConfigurationPresetKind?)preset:null;}
internal ConfigurationPresetResult Apply(ConfigurationPresetKind preset,Func<bool> cancelled){
 var result=new ConfigurationPresetResult{Preset=preset};
 if(preset!=ConfigurationPresetKind.Default&&preset!=ConfigurationPresetKind.Extreme)throw new ArgumentOutOfRangeException("preset");
 // Holds the expected final value per key for re-verification after the loop; a null value marks a
 // key that could not be read and blocks storing an identity.
 var prior=new Dictionary<string,string>();
 // Clears the stored identity before touching any setting, so a run that stops midway cannot leave
 // an old identity claiming a preset; if clearing fails, the result has no items and one failure.
 if(!backend.SaveIdentity("")){result.Failed++;return result;}
 foreach(ConfigurationPresetEntry entry in ConfigurationPresetCatalog.Entries){
  // Cancellation is polled before each entry, after inspection and before the write; an entry
  // cancelled mid-way is removed from Items so it is not counted.
  if(cancelled!=null&&cancelled()){result.Cancelled=true;break;}
  var item=new ConfigurationPresetItemResult{Key=entry.Key,Title=entry.Title};result.Items.Add(item);
  try{
   string old=backend.Read(entry);
   string value=entry.Value(preset);
   if(old==null){item.Status=ConfigurationPresetItemStatus.Skipped;item.Detail=PerformancePolicy.Text("配置无法读取，未修改","Configuration unreadable; unchanged");prior[entry.Key]=null;continue;}
   prior[entry.Key]=old;
   // A null preset value leaves the key alone, and its current value stays the expected one for
   // verification.
   if(value==null){item.Status=ConfigurationPresetItemStatus.Skipped;item.Detail=PerformancePolicy.Text("保留当前选择","Current selection preserved");continue;}
   ConfigurationPresetAvailability availability;
   try{
    // Inspection runs only when IsEnabled judges the target value enabled; a disabled target is
    // not checked.
    availability=ConfigurationPresetEntry.IsEnabled(value)?backend.Inspect(entry):ConfigurationPresetAvailability.Yes();
   }catch(Exception inspectFailure){
    availability=ConfigurationPresetAvailability.No(PerformancePolicy.Text("适用性检测失败，已跳过：","Eligibility check failed; skipped: ")+inspectFailure.GetType().Name);
   }
   if(cancelled!=null&&cancelled()){result.Cancelled=true;result.Items.Remove(item);break;}
   if(availability==null||!availability.Available){
    item.Detail=availability==null?PerformancePolicy.Text("适用性无法核验","Eligibility could not be verified"):availability.Detail;
    // When the target cannot be applied but the key is currently enabled, the code turns the key
    // off rather than leaving it on; EnvQuantumProfileV1 is excluded and keeps its current value.
    if(ConfigurationPresetEntry.IsEnabled(old)&&entry.Key!="EnvQuantumProfileV1"){
     // The off value comes from the target value: "on" gives "off", "threshold" gives "default",
     // and anything else gives "0". For example, NvLowLat under Extreme targets "on", so an
     // ineligible system with it enabled gets "off".
     string disabledValue=value=="on"?"off":value=="threshold"?"default":"0";
     string recoveryError;
     // A write counts only if a fresh read returns exactly the written value.
     if(!backend.Write(entry,disabledValue,cancelled,out recoveryError)||backend.Read(entry)!=disabledValue){
      item.Status=ConfigurationPresetItemStatus.Failed;
      item.Detail+=PerformancePolicy.Text("；原启用配置恢复未完成：","; prior enabled preference not restored: ")+recoveryError;
      continue;
     }
     // The disabled value becomes the expected value so the final verification accepts it.
     prior[entry.Key]=disabledValue;
     var intendedState=backend as IConfigurationPresetWriteState;
     // A backend that reports pending verification makes the item Pending, which later prevents
     // storing an identity.
     if(intendedState!=null&&intendedState.PendingVerification){
      item.Status=ConfigurationPresetItemStatus.Pending;
      item.Detail+=PerformancePolicy.Text("；关闭请求已记录，恢复状态待验证：","; off preference saved; restoration awaits verification: ")+recoveryError;
      continue;
     }
     item.Detail+=PerformancePolicy.Text("；已撤回原启用配置","; prior enabled preference withdrawn");
    }
    // Ineligible entries end as Skipped whether or not an enabled value was withdrawn.
    item.Status=ConfigurationPresetItemStatus.Skipped;continue;
   }
   if(cancelled!=null&&cancelled()){result.Cancelled=true;result.Items.Remove(item);break;}
   string error;
   // Write receives the cancel callback. Its error text becomes the detail on failure and is also
   // kept as the detail on success.
   if(!backend.Write(entry,value,cancelled,out error)){item.Status=ConfigurationPresetItemStatus.Failed;item.Detail=error;continue;}
   if(backend.Read(entry)!=value){item.Status=ConfigurationPresetItemStatus.Failed;item.Detail=PerformancePolicy.Text("配置回读不一致","Configuration readback differs");continue;}
   prior[entry.Key]=value;
   var writeState=backend as IConfigurationPresetWriteState;
   // Pending from the backend takes priority, then Unchanged when the old value already matched,
   // and otherwise Applied.
   item.Status=writeState!=null&&writeState.PendingVerification?ConfigurationPresetItemStatus.Pending:
    (old==value?ConfigurationPresetItemStatus.Unchanged:ConfigurationPresetItemStatus.Applied);item.Detail=error;item.RestartRequired=entry.RestartRequired&&item.Status==ConfigurationPresetItemStatus.Applied;
  }catch(Exception failure){item.Status=ConfigurationPresetItemStatus.Failed;item.Detail=failure.Message;}
 }
 // Any status other than Applied, Unchanged, Skipped or Pending counts as a failure.
 foreach(ConfigurationPresetItemResult item in result.Items){if(item.Status==ConfigurationPresetItemStatus.Applied)result.Applied++;else if(item.Status==ConfigurationPresetItemStatus.Unchanged)result.Unchanged++;else if(item.Status==ConfigurationPresetItemStatus.Skipped)result.Skipped++;else if(item.Status==ConfigurationPresetItemStatus.Pending)result.Pending++;else result.Failed++;}
 // A cancel that arrives after the last entry still marks the run cancelled and blocks the
 // identity.
 if(cancelled!=null&&cancelled())result.Cancelled=true;
 // The item count check ensures every entry was processed, since a cancellation break or removal
 // leaves fewer items.
 if(!result.Cancelled&&result.Failed==0&&result.Pending==0&&result.Items.Count==ConfigurationPresetCatalog.Entries.Length){
  bool confirmedCatalog=true;
  foreach(ConfigurationPresetEntry entry in ConfigurationPresetCatalog.Entries){
   string expected;
   // A key with no recorded value, or a null one, blocks the identity without counting as a
   // failure.
   if(!prior.TryGetValue(entry.Key,out expected)||expected==null){confirmedCatalog=false;continue;}
   // The first key whose value has drifted since its write adds one failure and stops the check.
   string actual=backend.Read(entry);if(actual!=expected){result.Failed++;confirmedCatalog=false;break;}
  }
  if(confirmedCatalog&&result.Failed==0){
   string snapshot=Fingerprint();
   // A null fingerprint leaves Identity unset without adding a failure; a failed save adds one.
   if(snapshot!=null){string identity=IdentityPrefix(preset)+snapshot;if(backend.SaveIdentity(identity))result.Identity=identity;else result.Failed++;}
  }
 }
 return result;
}
}}
