/*
 * Keeps per-action, per-target failure isolation records and pending execution intents in
 * Settings, and gates whether an action may be applied. TryBeginApply persists an intent and
 * registers an admission, then exactly one of CompleteApply, CancelApply or Trip settles that run.
 * An intent left behind by an earlier process is turned into a recovered marker and a failure
 * record. Automatic cycles cap how many apply attempts each cycle may consume. All shared
 * dictionaries are guarded by gate; private helpers assume the caller already holds it.
 */
using System;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
namespace PaviseApp {
 internal static class ActionFailureStore {
  internal const string Prefix="ActionFailure_";
  internal const string AttemptPrefix="ActionAttempt_";
  /// <summary>
  /// Also begins with Prefix, so Records skips these names when listing failure records.
  /// </summary>
  const string MigrationPrefix="ActionFailure_Migrated_";
  /// <summary>
  /// Bounds the RecordKey cache: at most 512 entries, evicted oldest first, and identities longer
  /// than 2048 characters are hashed but never cached.
  /// </summary>
  internal const int RecordKeyCacheLimit=512;
  internal const int RecordKeyCacheMaxChars=2048;
  static readonly object gate=new object();
  static readonly Dictionary<string,string> recordKeys=new Dictionary<string,string>(StringComparer.Ordinal);
  static readonly Queue<string> recordKeyOrder=new Queue<string>();
  static bool migrated;
  /// <summary>
  /// Failure records held in memory, including ones whose save failed; Read returns these before
  /// anything in Settings.
  /// </summary>
  static readonly Dictionary<string,ActionFailureRecord> volatileFailures=new Dictionary<string,ActionFailureRecord>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Running actions: exact record key mapped to the failure key this run will clear on completion,
  /// or null when no failure record applied at admission.
  /// </summary>
  static readonly Dictionary<string,string> admissions=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Keys whose completion could not be confirmed; CancelApply takes a different path for these.
  /// </summary>
  static readonly HashSet<string> failedCompletions=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Exact keys whose stored intent was found while no run was admitted; while present they keep
  /// the action blocked.
  /// </summary>
  static readonly HashSet<string> recoveredIntents=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Scopes whose intent clear has been requested but not yet confirmed by read-back.
  /// </summary>
  static readonly HashSet<string> unconfirmedIntentClears=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Attempt counters for one cycle; Sequence and FailureSequence come from the shared
  /// automaticSequence counter, so they show which event happened later.
  /// </summary>
  sealed class AutomaticPhase{internal int Attempts; internal long Sequence; internal long FailureSequence; internal int MaxFailures=1;}
  static readonly Dictionary<string,string> automaticCycles=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  static readonly Dictionary<string,Dictionary<string,AutomaticPhase>> automaticPhases=new Dictionary<string,Dictionary<string,AutomaticPhase>>(StringComparer.OrdinalIgnoreCase);
  static readonly Dictionary<string,long> automaticSessions=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
  static long automaticSequence;
  /// <summary>
  /// Admits a new automatic cycle for a key and gives it its own attempt budget. The identity must
  /// start with a digits-only session number followed by a newline, for example "7\nA" has session
  /// 7. Returns false for an older session, a repeat of the active cycle, or an action that is
  /// running or whose failure record is held by a running admission.
  /// </summary>
  internal static bool BeginAutomaticCycle(string action,string target,string cycleIdentity,int maxFailures=1){
   if(string.IsNullOrEmpty(action)||string.IsNullOrEmpty(target)||string.IsNullOrEmpty(cycleIdentity))return false;
   long sessionCandidate;
   if(!long.TryParse(SessionPart(cycleIdentity),NumberStyles.None,CultureInfo.InvariantCulture,out sessionCandidate)||sessionCandidate<0L)return false;
   // Checked only after the identity passes, so a malformed identity returns false even when
   // maxFailures is out of range.
   if(maxFailures<1||maxFailures>3)throw new ArgumentOutOfRangeException("maxFailures");
   lock(gate){
    string key=RecordKey(action,target);
    MigrateLegacy();
    long acceptedSession;
    if((automaticSessions.TryGetValue(key,out acceptedSession)&&sessionCandidate<acceptedSession))return false;
    string activeCycle;
    if((automaticCycles.TryGetValue(key,out activeCycle)&&activeCycle==cycleIdentity))return false;
    string blocked=BlockKey(action,target);
    if(admissions.ContainsKey(key)||(blocked!=null&&admissions.ContainsValue(blocked)))return false;
    automaticCycles[key]=cycleIdentity;automaticSessions[key]=sessionCandidate;
    Dictionary<string,AutomaticPhase> phases;if(!automaticPhases.TryGetValue(key,out phases))automaticPhases[key]=phases=new Dictionary<string,AutomaticPhase>(StringComparer.Ordinal);
    // A newer session drops the phases of every earlier cycle. A repeat within the same session
    // keeps the ones it has.
    if(activeCycle!=null&&sessionCandidate>acceptedSession)phases.Clear();
    // An existing phase for this identity keeps its counts and its original MaxFailures.
    AutomaticPhase phase;if(!phases.TryGetValue(cycleIdentity,out phase))phases[cycleIdentity]=new AutomaticPhase{MaxFailures=maxFailures,Sequence=++automaticSequence};
    return true;
   }
  }
  static string SessionPart(string identity){
   int split=identity.IndexOf('\n');return split<0?"":identity.Substring(0,split);
  }
  /// <summary>
  /// Returns the phase of the key's current cycle, using "" when no cycle began. A phase created
  /// here has a budget of one attempt.
  /// </summary>
  static AutomaticPhase Phase(string action,string target){
   string key=RecordKey(action,target);
   string cycle;if(!automaticCycles.TryGetValue(key,out cycle))cycle="";
   Dictionary<string,AutomaticPhase> phases;if(!automaticPhases.TryGetValue(key,out phases))automaticPhases[key]=phases=new Dictionary<string,AutomaticPhase>(StringComparer.Ordinal);
   AutomaticPhase phase;if(!phases.TryGetValue(cycle,out phase))phases[cycle]=phase=new AutomaticPhase{Sequence=++automaticSequence};
   return phase;
  }
  /// <summary>
  /// Decides admission. A readable failure record blocks only indirectly: through an exhausted
  /// phase, or through an exhausted whole-action phase when the block comes from the "*" record. In
  /// that case a target with its own cycle is blocked only if the whole-action failure came after
  /// its phase was created.
  /// </summary>
  static bool Blocked(string action,string target,string failureKey){
   if(admissions.ContainsKey(RecordKey(action,target))||recoveredIntents.Contains(RecordKey(action,target)))return true;
   if(failureKey!=null){ActionFailureRecord failure=Read(failureKey,action,target);if(failure!=null&&failure.PersistenceFailed)return true;}
   AutomaticPhase phase=Phase(action,target);if(phase.Attempts>=phase.MaxFailures)return true;
   AutomaticPhase wholeAction=Phase(action,"*");string cycle;
   return target!="*"&&failureKey==RecordKey(action,"*")&&wholeAction.Attempts>=wholeAction.MaxFailures
    &&(!automaticCycles.TryGetValue(RecordKey(action,target),out cycle)||wholeAction.FailureSequence>=phase.Sequence);
  }
  internal static string CurrentEnvironment(){
   return Environment.OSVersion.VersionString+" | "+(Environment.Is64BitOperatingSystem?"x64":"x86")+" | CPU "+Environment.ProcessorCount;
  }
  static string Normalize(string value){return (value??"").Trim().ToUpperInvariant();}
  /// <summary>
  /// Case and surrounding spaces are ignored: " run " and "RUN" give the same identity "RUN\n…".
  /// The result is Prefix plus 64 lowercase hex digits of the SHA-256 of the UTF-8 identity.
  /// Reentrant on gate.
  /// </summary>
  internal static string RecordKey(string action,string target){
   lock(gate){
    string identity=Normalize(action)+"\n"+Normalize(target),cached;
    if(recordKeys.TryGetValue(identity,out cached))return cached;
    cached=ComputeRecordKey(identity);
    if(identity.Length<=RecordKeyCacheMaxChars){
     if(recordKeys.Count>=RecordKeyCacheLimit)recordKeys.Remove(recordKeyOrder.Dequeue());
     recordKeys.Add(identity,cached);recordKeyOrder.Enqueue(identity);
    }
    return cached;
   }
  }
  static string ComputeRecordKey(string identity){
   byte[] data=Encoding.UTF8.GetBytes(identity);
   using(SHA256 hash=SHA256.Create()){
    StringBuilder builder=new StringBuilder();
    byte[] sum=hash.ComputeHash(data);
    foreach(byte value in sum)builder.Append(value.ToString("x2",CultureInfo.InvariantCulture));
    return Prefix+builder;
   }
  }
  /// <summary>
  /// Base64 keeps '|' out of the fields, so Parse can split on it safely.
  /// </summary>
  static string Encode(string text){return Convert.ToBase64String(Encoding.UTF8.GetBytes(text??""));}
  static string Decode(string text){return Encoding.UTF8.GetString(Convert.FromBase64String(text));}
  /// <summary>
  /// Shares the hash with the failure key, so RecoverIntent can map an intent back by swapping the
  /// prefixes.
  /// </summary>
  static string IntentKey(string action,string target){return AttemptPrefix+RecordKey(action,target).Substring(Prefix.Length);}
  /// <summary>
  /// Version "1", then action, target, environment, UTC ticks and reason: six '|' fields in all.
  /// </summary>
  static string Serialize(ActionFailureRecord record){
   return "1|"+Encode(record.Action)+"|"+Encode(record.Target)+"|"+Encode(record.Environment)+"|"+
    record.OccurredUtc.Ticks.ToString(CultureInfo.InvariantCulture)+"|"+Encode(record.Reason);
  }
  /// <summary>
  /// Returns null for anything oversized, mis-shaped, undecodable or out of range, and for a record
  /// whose action and target do not hash back to the key it was stored under.
  /// </summary>
  static ActionFailureRecord Parse(string key,string value){
   try{
    if(value.Length>32768)return null;
    string[] fields=value.Split('|');long ticks;
    if(fields.Length!=6||fields[0]!="1"||!long.TryParse(fields[4],NumberStyles.None,CultureInfo.InvariantCulture,out ticks))return null;
    ActionFailureRecord record=new ActionFailureRecord{Key=key,Action=Decode(fields[1]),Target=Decode(fields[2]),Environment=Decode(fields[3]),
     OccurredUtc=new DateTime(ticks,DateTimeKind.Utc),Reason=Decode(fields[5])};
    if(string.IsNullOrEmpty(record.Action)||string.IsNullOrEmpty(record.Target)||
     !string.Equals(RecordKey(record.Action,record.Target),key,StringComparison.OrdinalIgnoreCase))return null;
    return record;
   }catch{return null;}
  }
  /// <summary>
  /// Empty text removes the key. Either way, success also needs a read-back equal to the text, so a
  /// removal counts only when the key then reads as an empty string.
  /// </summary>
  static bool Save(string key,string text,bool durable=true){
   if(string.IsNullOrEmpty(text)?!Settings.TryRemove(key,durable):durable?!Settings.SaveStrDurable(key,text):!Settings.SaveStr(key,text))
    return false;
   string actual;return Settings.TryLoadStr(key,out actual)&&actual==(text??"");
  }
  /// <summary>
  /// Only this action's intents are written without the durable save.
  /// </summary>
  static bool DurableIntent(string action){
   return !string.Equals(action,"BackgroundSuppression",StringComparison.OrdinalIgnoreCase);
  }
  /// <summary>
  /// While a clear is unconfirmed, the scope stays in unconfirmedIntentClears, which keeps
  /// EmptyCancellationScopeSettled false.
  /// </summary>
  static bool SaveIntent(string action,string target,string text){
   if(!string.IsNullOrEmpty(text))return Save(IntentKey(action,target),text,DurableIntent(action));
   string scope=RecordKey(action,target);
   unconfirmedIntentClears.Add(scope);
   bool saved=Save(IntentKey(action,target),text,DurableIntent(action));
   if(saved)unconfirmedIntentClears.Remove(scope);
   return saved;
  }
  /// <summary>
  /// True only when nothing in memory refers to the key: no admission, recovered intent, failed
  /// completion, volatile record, unconfirmed clear or phase with activity.
  /// </summary>
  static bool EmptyCancellationScopeSettled(string key){
   if(admissions.ContainsKey(key)||admissions.ContainsValue(key)||recoveredIntents.Contains(key)||
    failedCompletions.Contains(key)||volatileFailures.ContainsKey(key)||unconfirmedIntentClears.Contains(key))return false;
   Dictionary<string,AutomaticPhase> phases;
   if(automaticPhases.TryGetValue(key,out phases))foreach(AutomaticPhase phase in phases.Values)
    if(phase.Attempts!=0||phase.FailureSequence!=0)return false;
   return true;
  }
  /// <summary>
  /// Lets CancelApply skip writing when nothing is pending: no exact failure, both the exact and
  /// the whole-action scopes settled, no whole-action record, and a stored intent that reads as
  /// empty.
  /// </summary>
  static bool EmptyCancellationConfirmed(string action,string target,string key,ActionFailureRecord failure){
   if(failure!=null||!EmptyCancellationScopeSettled(key))return false;
   string broadKey=RecordKey(action,"*");
   if(broadKey!=key&&(!EmptyCancellationScopeSettled(broadKey)||Read(broadKey,action,"*")!=null))return false;
   string intent;
   return Settings.TryLoadStr(IntentKey(action,target),out intent)&&string.IsNullOrEmpty(intent);
  }
  /// <summary>
  /// Fails closed. An unreadable or unparsable stored value yields a synthetic record marked
  /// PersistenceFailed instead of null. Only a stored empty string means no record.
  /// </summary>
  static ActionFailureRecord Read(string key,string action,string target){
   ActionFailureRecord volatileFailure;if(volatileFailures.TryGetValue(key,out volatileFailure))return volatileFailure;
   string text;if(!Settings.TryLoadStr(key,out text))return new ActionFailureRecord{Key=key,Action=action,Target=target,Environment=CurrentEnvironment(),Reason="Isolation record unreadable; retained",PersistenceFailed=true};
   if(string.IsNullOrEmpty(text))return null;
   return Parse(key,text)??new ActionFailureRecord{Key=key,Action=action,Target=target,Environment=CurrentEnvironment(),Reason="Isolation record invalid; retained",PersistenceFailed=true};
  }
  /// <summary>
  /// Returns the exact failure key if a record exists, otherwise the whole-action key if that has
  /// one, otherwise null.
  /// </summary>
  static string BlockKey(string action,string target){
   string exactKey=RecordKey(action,target);
   // A stored intent with no live admission comes from a run that never settled, so it is
   // recovered before records are read.
   if(!admissions.ContainsKey(exactKey))RecoverIntent(IntentKey(action,target),action,target);
   if(Read(exactKey,action,target)!=null)return exactKey;
   string wholeKey=RecordKey(action,"*");
   return Read(wholeKey,action,"*")==null?null:wholeKey;
  }
  internal static bool IsBlocked(string action,string target){
   lock(gate){
    MigrateLegacy();
    string failureKey=BlockKey(action,target);
    return Blocked(action,target,failureKey);
   }
  }
  internal static ExecutionSnapshot ReadExecutionSnapshot(string action,string target){
   lock(gate){
    MigrateLegacy();
    string exactKey=RecordKey(action,target),failureKey=BlockKey(action,target);
    bool running=admissions.ContainsKey(exactKey);bool blocked=Blocked(action,target,failureKey);
    ActionFailureRecord failureRecord=failureKey==null?null:Read(failureKey,action,target);
    string reason=failureRecord==null?"":failureRecord.Reason;
    // With no stored reason, picks one of two fixed messages, depending on whether the block comes
    // from a recovered intent or from exhausted attempts.
    if(blocked&&!running&&string.IsNullOrEmpty(reason))
     reason=recoveredIntents.Contains(exactKey)?"尚有未结清的执行回执":"自动执行次数已耗尽";
    return new ExecutionSnapshot(blocked,running,reason);
   }
  }
  internal static bool IsRunning(string action,string target){lock(gate)return admissions.ContainsKey(RecordKey(action,target));}
  internal static bool IsIsolated(string action,string target){lock(gate){MigrateLegacy();return BlockKey(action,target)!=null;}}
  internal static string FailureReason(string action,string target){
   lock(gate){
    MigrateLegacy();string failureKey=BlockKey(action,target);
    return failureKey==null?"":Read(failureKey,action,target).Reason;
   }
  }
  /// <summary>
  /// Admits one run. Fails if the action is already running, is blocked, or shares its failure
  /// record with another running admission.
  /// </summary>
  internal static bool TryBeginApply(string action,string target,out string reason){
   reason=null;if(string.IsNullOrEmpty(action)||string.IsNullOrEmpty(target)){reason="Missing action identity";return false;}
   lock(gate){
    MigrateLegacy();
    string key=RecordKey(action,target);
    if(admissions.ContainsKey(key)){reason="Action already running";return false;}
    string failureKey=BlockKey(action,target);
    if(Blocked(action,target,failureKey)||(failureKey!=null&&admissions.ContainsValue(failureKey))){reason=failureKey==null?"Automatic phase stopped or action already running":Read(failureKey,action,target).Reason;return false;}
    ActionFailureRecord intent=NewRecord(action,target,"Execution admitted; verified completion pending",null);
    // Counted before the intent is saved, so an attempt whose intent fails to persist still uses
    // up budget.
    Phase(action,target).Attempts++;
    string serialized=Serialize(intent),intentKey=IntentKey(action,target),actual;
    if(!SaveIntent(action,target,serialized)||!Settings.TryLoadStr(intentKey,out actual)||actual!=serialized){
     Trip(action,target,"Execution intent could not be persisted; no apply attempted");
     reason="Execution intent could not be persisted";return false;}
    // Remembers which failure record this run covers, for CompleteApply to clear.
    admissions[key]=failureKey;return true;
   }
  }
  /// <summary>
  /// Ends an admitted run without success. This does not refund the attempt counted by
  /// TryBeginApply.
  /// </summary>
  internal static void CancelApply(string action,string target){
   lock(gate){
    string key=RecordKey(action,target);
    // After a failed completion, the intent is cleared only once the failure record is confirmed
    // saved. Otherwise the intent stays for recovery.
    if(failedCompletions.Remove(key)){
     string failureKey=admissions.ContainsKey(key)&&admissions[key]!=null?admissions[key]:key;
     ActionFailureRecord failure=Read(failureKey,action,target);
     if(failure!=null&&failure.PersistenceFailed){failure.PersistenceFailed=!Save(failureKey,Serialize(failure),true);volatileFailures[failureKey]=failure;}
     if(failure!=null&&!failure.PersistenceFailed&&SaveIntent(action,target,"")){recoveredIntents.Remove(key);}
     admissions.Remove(key);return;
    }
    ActionFailureRecord existing=Read(key,action,target);
    // An unreadable or invalid record is left alone while nothing is running.
    if(existing!=null&&existing.PersistenceFailed&&!admissions.ContainsKey(key))return;
    if(EmptyCancellationConfirmed(action,target,key,existing))return;
    if(!SaveIntent(action,target,"")){Trip(action,target,"Cancelled execution intent could not be cleared");return;}
    admissions.Remove(key);
    recoveredIntents.Remove(key);
   }
  }
  /// <summary>
  /// Clears the covered failure record first, then the intent. Any failed step keeps both isolated
  /// through PreserveCompletionFailure and returns false.
  /// </summary>
  internal static bool CompleteApply(string action,string target){
   lock(gate){
    string key=RecordKey(action,target);
    if(!admissions.ContainsKey(key))return false;
    string failureKey=admissions[key],intentKey=IntentKey(action,target),intent;bool propagated=failureKey!=null;
    if(!Settings.TryLoadStr(intentKey,out intent)||string.IsNullOrEmpty(intent)){
     PreserveCompletionFailure(action,target,propagated?failureKey:key,null,
      "Verified execution intent unreadable or missing");
     return false;
    }
    if(propagated&&!Save(failureKey,"",true))
     {PreserveCompletionFailure(action,target,failureKey,intent,"Verified failure record could not be cleared");return false;}
    if(!SaveIntent(action,target,"")){
     PreserveCompletionFailure(action,target,propagated?failureKey:key,intent,
      "Verified execution intent could not be cleared");return false;}
    admissions.Remove(key);failedCompletions.Remove(key);
    // Refunds the attempt: with MaxFailures 1, admission moves Attempts from 0 to 1 and success
    // moves it back to 0, so a successful run leaves the budget intact.
    Phase(action,target).Attempts=Math.Max(0,Phase(action,target).Attempts-1);
    if(propagated)volatileFailures.Remove(failureKey);
    return true;
   }
  }
  /// <summary>
  /// Records an unconfirmed completion. It rewrites the intent, creating one if needed, so recovery
  /// can see it, stores a failure record, and exhausts the current phase.
  /// </summary>
  static void PreserveCompletionFailure(string action,string target,string failureKey,string intent,string reason){
   string key=RecordKey(action,target);
   // The record's target becomes "*" when the covered failure key is not the exact key.
   string scope=String.Equals(key,failureKey,StringComparison.OrdinalIgnoreCase)?target:"*";
   if(String.IsNullOrEmpty(intent))
    intent=Serialize(NewRecord(action,target,
     "Completion could not be confirmed; recovery required",null));
   SaveIntent(action,target,intent);
   ActionFailureRecord record=NewRecord(action,scope,reason,null);
   record.PersistenceFailed=!Save(failureKey,Serialize(record),true);
   volatileFailures[failureKey]=record;
   failedCompletions.Add(key);
   AutomaticPhase phase=Phase(action,target);
   phase.Attempts=Math.Max(phase.Attempts,phase.MaxFailures);
   phase.FailureSequence=++automaticSequence;
  }
  /// <summary>
  /// Records a failure. The record goes on the whole action ("*") when the running admission covers
  /// another key or, with no covering admission, when a whole-action record already exists.
  /// </summary>
  internal static void Trip(string action,string target,string reason,string environmentContext=null){
   if(string.IsNullOrEmpty(action)||string.IsNullOrEmpty(target))return;
   lock(gate){
    string key=RecordKey(action,target),failureKey=target;string admitted;
    if(admissions.TryGetValue(key,out admitted)&&admitted!=null){
     if(!String.Equals(admitted,key,StringComparison.OrdinalIgnoreCase))failureKey="*";
    }else if(target!="*"&&Read(RecordKey(action,"*"),action,"*")!=null)failureKey="*";
    bool confirmedFailed=admissions.Remove(key);failedCompletions.Remove(key);
    key=RecordKey(action,failureKey);
    AutomaticPhase phase=Phase(action,target);
    // A run that was admitted already has at least one attempt counted; a failure with no
    // admission exhausts the phase outright.
    phase.Attempts=Math.Max(confirmedFailed?1:phase.MaxFailures,phase.Attempts);phase.FailureSequence=++automaticSequence;
    ActionFailureRecord current;
    // With no admission, a repeat of the same reason is not written again.
    if(!confirmedFailed&&volatileFailures.TryGetValue(key,out current)&&current.Reason==reason)return;
    ActionFailureRecord record=NewRecord(action,failureKey,reason,environmentContext);
    record.PersistenceFailed=!Save(key,Serialize(record),true);volatileFailures[key]=record;
    // The intent is cleared only once the failure record is saved, so a lost record still leaves
    // the intent for recovery.
    if(!record.PersistenceFailed)SaveIntent(action,target,"");
   }
  }
  /// <summary>
  /// Reason is cut to 4096 characters. The environment adds the given context, or a fixed note when
  /// there is none.
  /// </summary>
  static ActionFailureRecord NewRecord(string action,string target,string reason,string environmentContext){
   DateTime now=DateTime.UtcNow;
   ActionFailureRecord record=new ActionFailureRecord{Key=RecordKey(action,target),Action=action,Target=target,
    Environment=CurrentEnvironment()+" | "+(string.IsNullOrEmpty(environmentContext)?"GPU/driver context unavailable":PsRunner.NormalizeError(environmentContext)),
    Reason=string.IsNullOrEmpty(reason)?"Apply or verification failed":PsRunner.NormalizeError(reason),OccurredUtc=now};
   if(record.Reason.Length>4096)record.Reason=record.Reason.Substring(0,4096);return record;
  }
  /// <summary>
  /// Turns a leftover intent into blocking state. An unreadable or invalid value throws when action
  /// or target is null (the Records path) and otherwise leaves an in-memory PersistenceFailed
  /// record.
  /// </summary>
  static void RecoverIntent(string intentKey,string action,string target){
   string text;
   if(!Settings.TryLoadStr(intentKey,out text)){
    if(String.IsNullOrEmpty(action)||String.IsNullOrEmpty(target))
     throw new InvalidOperationException("Unfinished execution intent unreadable: "+intentKey);
    ActionFailureRecord unknown=NewRecord(action,target,
     "Execution intent unreadable; apply remains isolated",null);
    unknown.PersistenceFailed=true;volatileFailures[unknown.Key]=unknown;return;
   }
   if(string.IsNullOrEmpty(text))return;
   string exact=Prefix+intentKey.Substring(AttemptPrefix.Length);
   // An intent that belongs to a live admission is not leftover.
   if(admissions.ContainsKey(exact))return;
   ActionFailureRecord intent=Parse(exact,text);
   if(intent==null){
    if(!String.IsNullOrEmpty(action)&&!String.IsNullOrEmpty(target)){
     ActionFailureRecord invalid=NewRecord(action,target,
      "Execution intent invalid; apply remains isolated",null);
     invalid.PersistenceFailed=true;volatileFailures[invalid.Key]=invalid;return;
    }
    throw new InvalidOperationException("Invalid unfinished execution intent: "+intentKey);
   }
   // If no exact or whole-action record exists, one is written using the environment stored in the
   // intent.
   recoveredIntents.Add(exact);
   ActionFailureRecord current=Read(exact,intent.Action,intent.Target)
    ??Read(RecordKey(intent.Action,"*"),intent.Action,"*");
   if(current==null){
    current=NewRecord(intent.Action,intent.Target,
     "Previous execution was not confirmed; recovery required",intent.Environment);
    current.PersistenceFailed=!Save(exact,Serialize(current),true);
    volatileFailures[exact]=current;
   }
  }
  /// <summary>
  /// Recovers every stored intent, lists the stored failure records and lays in-memory records over
  /// them. Returns copies sorted newest first, so callers cannot change store state. Throws when
  /// either list of names cannot be read.
  /// </summary>
  internal static System.Collections.Generic.IList<ActionFailureRecord> Records(){
   lock(gate){
    MigrateLegacy();
    string[] attemptNames;
    if(!Settings.TryLoadStoredNames(AttemptPrefix,out attemptNames))
     throw new InvalidOperationException("Unfinished execution intents could not be read; isolation remains active.");
    foreach(string attemptName in attemptNames)RecoverIntent(attemptName,null,null);
    Dictionary<string,ActionFailureRecord> persisted=new Dictionary<string,ActionFailureRecord>(StringComparer.OrdinalIgnoreCase);
    string[] names;
    if(!Settings.TryLoadStoredNames(Prefix,out names))
     throw new InvalidOperationException("Action isolation records could not be read; isolation remains active.");
    foreach(string keyName in names){
     if(keyName.StartsWith(MigrationPrefix,StringComparison.OrdinalIgnoreCase))continue;
     // With null action and target, a damaged value yields a PersistenceFailed row with empty
     // identity.
     ActionFailureRecord row=Read(keyName,null,null);if(row!=null)persisted[keyName]=row;
    }
    foreach(KeyValuePair<string,ActionFailureRecord> pair in volatileFailures)persisted[pair.Key]=pair.Value;
    List<ActionFailureRecord> rows=new List<ActionFailureRecord>();
    foreach(ActionFailureRecord value in persisted.Values)rows.Add(new ActionFailureRecord{Key=value.Key,Action=value.Action,Target=value.Target,Environment=value.Environment,Reason=value.Reason,OccurredUtc=value.OccurredUtc,PersistenceFailed=value.PersistenceFailed});
    rows.Sort(delegate(ActionFailureRecord a,ActionFailureRecord b){return b.OccurredUtc.CompareTo(a.OccurredUtc);});
    return rows;
   }
  }
  /// <summary>
  /// Adds a failure only when no isolation exists for the pair yet.
  /// </summary>
  internal static void RegisterLegacy(string action,string target,string reason){
   lock(gate){if(BlockKey(action,target)==null)Trip(action,target,reason);}
  }
  /// <summary>
  /// Moves one old failure marker into a whole-action record. The marker must exist and not equal
  /// "1". It is set to "1" only once the record is confirmed saved, so a failed import is retried
  /// on a later migration.
  /// </summary>
  static void ImportLegacy(string oldKey,string action,bool failed){
   string migrationKey=MigrationPrefix+oldKey;string old;
   if(failed&&Settings.TryLoadStr(migrationKey,out old)&&old!="1"){
    string key=RecordKey(action,"*");
    if(Read(key,action,"*")==null){
     ActionFailureRecord record=NewRecord(action,"*","Legacy failure isolation | "+oldKey,null);
     record.PersistenceFailed=!Save(key,Serialize(record),true);
     volatileFailures[key]=record;
    }
    ActionFailureRecord imported=Read(RecordKey(action,"*"),action,"*");
    if(imported!=null&&!imported.PersistenceFailed)Save(migrationKey,"1",true);
   }
  }
  /// <summary>
  /// Removes names whose stored value is empty; the removal uses the non-durable path.
  /// </summary>
  static void PruneEmptyRecords(string prefix){
   string[] names;
   if(!Settings.TryLoadStoredNames(prefix,out names))return;
   foreach(string name in names){string value;if(Settings.TryLoadStr(name,out value)&&value.Length==0)Settings.TryRemove(name,false);}
  }
  /// <summary>
  /// Runs at most once per process. The flag is set first, so a throw partway through is not
  /// retried.
  /// </summary>
  static void MigrateLegacy(){
   if(migrated)return;migrated=true;
   PruneEmptyRecords(AttemptPrefix);
   PruneEmptyRecords(Prefix);
   string[] old={"do","wu","services","standby","awake","dwmboost","amdafmf","maint","intelend","laptopperf","gamedvr","mmcss","pqos","rsr","nvvrr"};
   string[] mapped={"GmPauseDl","GmPauseUpdate","GmPauseServices","GmStandbyCleanerV2","GmAwake","GmDwmBoost","AmdAfmf","GmPauseMaintenanceV1","GmIntelEnduranceV1","GmLaptopPerfV1","GameDvrOff","GmMmcss","PresenceQos","GmRsr","NvVrrWindowed"};
   // old and mapped are paired by index; the same holds for nv and nvKeys below.
   for(int i=0;i<old.Length;i++)ImportLegacy("EnvFuse_"+old[i],mapped[i],Settings.Load("EnvFuse_"+old[i],false));
   ImportLegacy("PowerPlanFailStreak","PowerPlanOn",CounterFailed("PowerPlanFailStreak"));
   string[] nv={"NvMaxPerf","NvLowLat","NvSmoothMotion","NvShaderCache","NvRebar","NvDlss","NvAnsel"};
   string[] nvKeys={"pstate","prerender","smooth","shadercache","rebarfeat","dlssovr","ansel"};
   for(int i=0;i<nv.Length;i++)ImportLegacy("NvFailStreak_"+nvKeys[i],nv[i],CounterFailed("NvFailStreak_"+nvKeys[i]));
  }
  /// <summary>
  /// A stored counter counts as failed only when it parses as an integer greater than zero.
  /// </summary>
  static bool CounterFailed(string key){int value;return int.TryParse(Settings.LoadStr(key,"0"),NumberStyles.Integer,CultureInfo.InvariantCulture,out value)&&value>0;}
  /// <summary>
  /// Stopped means blocked by something other than the action's own running admission.
  /// </summary>
  internal struct ExecutionSnapshot {
   internal readonly bool Blocked,Running;internal readonly string FailureReason;
   internal bool Stopped{get{return Blocked&&!Running;}}
   internal ExecutionSnapshot(bool blocked,bool running,string failureReason){Blocked=blocked;Running=running;FailureReason=failureReason??"";}
  }
 }
}
