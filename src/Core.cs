/*
 * Keeps a recovery record for a device setting change so the change can be undone later.
 * LaboratoryAudioEffectsController saves the record through a store before turning off system
 * audio effects on the default output, checks each device write by reading it back, and uses the
 * saved record to put back the original value. The record goes through phases I, A and R, and is
 * cleared only once the device needs nothing more. LaboratoryAudioEffects gives the app one shared
 * controller, and AudioEffectsUnavailableNative is a device backend that refuses every call.
 * ClockRepairReceipt turns a separate clock-repair record into a strictly checked text form and
 * reads it back.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace PaviseApp
{
	/// <summary>
	/// Audio-effects apply and restore over an IAudioEffectsNative backend and an
	/// ILaboratoryManualStore, where one stored string is the recovery record and an empty string
	/// means there is none.
	/// </summary>
	sealed class LaboratoryAudioEffectsController
	{
		readonly IAudioEffectsNative native;
		readonly ILaboratoryManualStore store;
		/// <summary>
		/// Every public member takes this lock, so reads of the store, device writes and record
		/// writes never interleave between callers.
		/// </summary>
		readonly object sync = new object();
		internal LaboratoryAudioEffectsController(IAudioEffectsNative native, ILaboratoryManualStore store)
		{
			this.native = native; this.store = store;
		}
		static string T(string zh, string en, string ja) { return LaboratoryActionText.Pick(zh, en, ja); }
		/// <summary>
		/// A store that cannot be read also reports true, the same as a stored record, so an
		/// unknown state is never shown as clean.
		/// </summary>
		internal bool HasReceipt
		{
			get
			{
				lock (sync)
				{
					string raw;
					return !store.Read(out raw) || !string.IsNullOrEmpty(raw);
				}
			}
		}
		internal LaboratoryManualState Inspect()
		{
			lock (sync)
			{
				string raw;
				// Record problems are blocked with restore set to true, so the record stays
				// visible and restore stays offered.
				if (!store.Read(out raw)) return Blocked(T("无法读取音频效果恢复记录", "Audio-effects recovery record is unreadable", "音声効果の復元記録を読み取れません"), true);
				if (!string.IsNullOrEmpty(raw))
				{
					Receipt owned; if (!Decode(raw, out owned)) return Blocked(T("音频效果恢复记录异常，请保留记录", "Audio-effects recovery record is invalid; retain it", "音声効果の復元記録が無効です。記録を保持してください"), true);
					AudioEffectsEndpoint endpoint; string error;
					if (!native.Read(owned.Endpoint, out endpoint, out error)) return Blocked(error, true);
					// The record belongs to one set of effects; if the endpoint now reports a
					// different set, it is neither restored nor cleared.
					if (endpoint.EffectIdentity != owned.Effects) return Blocked(T("音效配置已变化，保留恢复记录", "Effect configuration changed; recovery record retained", "効果設定が変わりました。復元記録を保持します"), true);
					// CanRestore stays true even when the property is no longer Disabled;
					// RestoreInternal then writes nothing and only clears the record.
					return new LaboratoryManualState { CanRestore = true, Applied = endpoint.Property == AudioEffectsProperty.Disabled, Summary = endpoint.Property == AudioEffectsProperty.Disabled ? T("已请求旁路系统效果 · ", "System-effects bypass requested · ", "システム効果のバイパスを要求済み · ") + endpoint.Name : T("设置已变化，可清理本次恢复记录", "Setting changed; this recovery record can be cleared", "設定が変わりました。この復元記録を整理できます") };
				}
				AudioEffectsEndpoint current; string readError;
				// With no record there is nothing to recover, so these blocks pass false and leave
				// Failure empty.
				if (!native.DefaultEndpoint(out current, out readError)) return Blocked(readError, false);
				if (!ValidEndpoint(current)) return Blocked(T("输出设备身份不完整，无法记录原值", "Output identity is incomplete; originals cannot be recorded", "出力デバイスの識別情報が不完全なため、元の値を記録できません"), false);
				if (!current.Active) return Blocked(T("默认输出设备未就绪", "Default output endpoint is not ready", "既定の出力デバイスが準備できていません"), false);
				// Already disabled with no record of ours: neither apply nor restore is offered.
				if (current.Property == AudioEffectsProperty.Disabled) return new LaboratoryManualState { Summary = T("当前输出已禁用系统效果，无需重复应用", "System effects are already disabled on this output", "この出力ではシステム効果が既に無効です") };
				if (!current.HasRegisteredEffects) return Blocked(T("当前输出未发现可请求旁路的系统效果", "No registered system effects found on this output", "この出力にバイパス要求の対象となるシステム効果が見つかりません"), false);
				return new LaboratoryManualState { CanApply = true, Summary = current.Name, Reason = T("仅请求旁路当前输出的受支持系统效果，实际音频收益待验证", "Requests bypass of supported effects on the current output; audio benefits are unverified", "現在の出力の対応効果のみをバイパス要求します。効果は未検証です") };
			}
		}
		/// <summary>
		/// Failure repeats the reason only for restore-related blocks; a null reason becomes an
		/// empty string.
		/// </summary>
		static LaboratoryManualState Blocked(string reason, bool restore) { return new LaboratoryManualState { CanRestore = restore, Reason = reason ?? "", Failure = restore ? reason ?? "" : "" }; }
		internal bool Apply(out string error)
		{
			lock (sync)
			{
				error = "";
				string raw;
				if (!store.Read(out raw)) { error = T("无法读取恢复记录", "Cannot read recovery record", "復元記録を読み取れません"); return false; }
				if (!string.IsNullOrEmpty(raw))
				{
					Receipt prior; if (!Decode(raw, out prior)) { error = T("恢复记录异常，禁止新增写入", "Invalid recovery record; new writes blocked", "復元記録が無効なため、新たな書き込みを停止します"); return false; }
					AudioEffectsEndpoint old, current; string readError;
					// Apply is idempotent: if the earlier record's endpoint still has the same
					// effects, is still Disabled and is still the default output, it succeeds
					// without writing anything.
					if (native.Read(prior.Endpoint, out old, out readError) && old.EffectIdentity == prior.Effects && old.Property == AudioEffectsProperty.Disabled && native.DefaultEndpoint(out current, out readError) && current.Id == prior.Endpoint) return true;
					// Otherwise the old record is settled first; if that fails, Apply stops before
					// touching the new default output.
					if (!RestoreInternal(out error)) return false;
				}
				AudioEffectsEndpoint target;
				if (!native.DefaultEndpoint(out target, out error)) return false;
				if (!ValidEndpoint(target)) { error = T("输出设备身份不完整，未修改", "Output identity is incomplete; not changed", "出力デバイスの識別情報が不完全なため、変更していません"); return false; }
				// An output that is already disabled counts as success and no record is written,
				// so later there is nothing to undo.
				if (target.Property == AudioEffectsProperty.Disabled) return true;
				if (!target.Active || !target.HasRegisteredEffects) { error = T("当前输出没有可核验的受支持系统效果", "Current output has no verifiable supported system effects", "現在の出力に検証可能な対応システム効果がありません"); return false; }
				string display = target.Name ?? "";
				// Decode rejects names longer than 1024 characters, so truncating here keeps the
				// saved record readable.
				if (display.Length > 1024) display = display.Substring(0, 1024);
				Receipt owned = new Receipt { Endpoint = target.Id, Name = display, Effects = target.EffectIdentity, Original = target.Property, Phase = "I" };
				if (!store.Write(Encode(owned))) { error = T("恢复记录保存失败，未修改音频", "Recovery record save failed; audio was not changed", "復元記録を保存できないため、音声設定は変更していません"); return false; }
				// The endpoint is read again after the save; if its effects or property moved in
				// between, the record is dropped and nothing is written.
				AudioEffectsEndpoint beforeWrite; if (!native.Read(owned.Endpoint, out beforeWrite, out error) || beforeWrite.EffectIdentity != owned.Effects || beforeWrite.Property != owned.Original)
				{
					string readBack = error;
					// If clearing fails the record stays in place, and a later RestoreInternal
					// will clear it since the property is not Disabled.
					if (!store.Write("")) error = T("设备设置变化，恢复记录待清理", "Endpoint changed; recovery record cleanup pending", "デバイス設定が変わりました。復元記録の整理が必要です");
					else error = string.IsNullOrEmpty(readBack) ? T("设备设置已变化，未应用", "Endpoint setting changed; not applied", "デバイス設定が変わったため、適用しませんでした") : readBack;
					return false;
				}
				bool writeOk = native.Write(owned.Endpoint, AudioEffectsProperty.Disabled, out error);
				AudioEffectsEndpoint after; string readback;
				// Success depends on the read-back, not only on the write result.
				bool committed = native.Read(owned.Endpoint, out after, out readback) && after.EffectIdentity == owned.Effects && after.Property == AudioEffectsProperty.Disabled;
				if (!writeOk || !committed)
				{
					string writeError = string.IsNullOrEmpty(error) ? readback : error;
					if (!RestoreInternal(out readback)) error = T("应用未确认，恢复尚未完成：", "Apply was not confirmed; recovery remains pending: ", "適用を確認できず、復元も未完了です: ") + readback;
					else error = string.IsNullOrEmpty(writeError) ? T("音频效果写后核验失败，已撤销", "Audio-effects readback failed; change reverted", "音声効果の書き込み後の確認に失敗し、変更を取り消しました") : writeError;
					return false;
				}
				// Phase A marks an application that has been confirmed by read-back.
				owned.Phase = "A";
				if (!store.Write(Encode(owned)))
				{
					// If the applied record cannot be saved, the device change is rolled back
					// rather than left without a matching record.
					bool restored = RestoreInternal(out readback);
					error = restored ? T("应用记录保存失败，已恢复原值", "Applied record save failed; original restored", "適用記録を保存できず、元の設定に戻しました") : T("应用记录保存失败，恢复待完成：", "Applied record save failed; recovery pending: ", "適用記録を保存できず、復元が未完了です: ") + readback;
					return false;
				}
				return true;
			}
		}
		internal bool Restore(out string error) { lock (sync) return RestoreInternal(out error); }
		/// <summary>
		/// Expects the caller to hold sync; Restore and Apply call it from inside the lock.
		/// </summary>
		bool RestoreInternal(out string error)
		{
			error = ""; string raw;
			if (!store.Read(out raw)) { error = T("无法读取音频恢复记录", "Cannot read audio recovery record", "音声の復元記録を読み取れません"); return false; }
			// No record means nothing to undo, which counts as success.
			if (string.IsNullOrEmpty(raw)) return true;
			Receipt owned; if (!Decode(raw, out owned)) { error = T("音频恢复记录异常，未覆盖设备设置", "Invalid audio recovery record; endpoint was not overwritten", "音声の復元記録が無効なため、設定を上書きしていません"); return false; }
			AudioEffectsEndpoint current; if (!native.Read(owned.Endpoint, out current, out error)) return false;
			if (current.EffectIdentity != owned.Effects) { error = T("原设备音效配置已变化，保留恢复记录", "Original endpoint effects changed; record retained", "元のデバイスの効果設定が変わったため、記録を保持します"); return false; }
			// The original is written back only while the endpoint is still Disabled; any other
			// value is left as found and only the record is cleared.
			if (current.Property == AudioEffectsProperty.Disabled)
			{
				// Phase R is saved before writing, so an interrupted restore is still on record.
				owned.Phase = "R"; if (!store.Write(Encode(owned))) { error = T("无法保存恢复意图", "Cannot save restore intent", "復元要求を保存できません"); return false; }
				// The write result only feeds the error text; whether the restore worked is
				// decided by the read-back below.
				string writeError; native.Write(owned.Endpoint, owned.Original, out writeError);
				AudioEffectsEndpoint after; string readback;
				bool restored = native.Read(owned.Endpoint, out after, out readback) && after.EffectIdentity == owned.Effects && after.Property == owned.Original;
				if (!restored) { error = !string.IsNullOrEmpty(writeError) ? writeError : !string.IsNullOrEmpty(readback) ? readback : T("原值尚未确认，保留恢复记录", "Original value is not confirmed; record retained", "元の値を確認できないため、復元記録を保持します"); return false; }
			}
			if (!store.Write("")) { error = T("原值已保留，恢复记录清理失败", "Original/external value retained; record cleanup failed", "元の値または外部設定を保持しましたが、記録を整理できません"); return false; }
			return true;
		}
		/// <summary>
		/// UTF-8 without a byte-order mark, and null is treated as an empty string.
		/// </summary>
		static string B64(string value) { return Convert.ToBase64String(new UTF8Encoding(false).GetBytes(value ?? "")); }
		/// <summary>
		/// The Id and EffectIdentity limits match the ones Decode checks, so a record built from an
		/// accepted endpoint can be decoded again.
		/// </summary>
		static bool ValidEndpoint(AudioEffectsEndpoint endpoint)
		{
			return endpoint != null &&
				!string.IsNullOrEmpty(endpoint.Id) && endpoint.Id.Length <= 2048 && endpoint.Id.IndexOf('\0') < 0 &&
				!string.IsNullOrEmpty(endpoint.EffectIdentity) && endpoint.EffectIdentity.Length <= 4096 &&
				(endpoint.Property == AudioEffectsProperty.Empty || endpoint.Property == AudioEffectsProperty.Enabled || endpoint.Property == AudioEffectsProperty.Disabled);
		}
		/// <summary>
		/// Six fields split by ';'; the text fields are base64, and base64 has no ';', so Split
		/// gives back exactly these fields.
		/// </summary>
		static string Encode(Receipt receipt) { return "1;" + receipt.Phase + ";" + B64(receipt.Endpoint) + ";" + ((int)receipt.Original).ToString(CultureInfo.InvariantCulture) + ";" + B64(receipt.Effects) + ";" + B64(receipt.Name); }
		static bool Decode(string raw, out Receipt receipt)
		{
			receipt = null;
			try
			{
				// Caps the record at 16384 characters before splitting.
				if (raw == null || raw.Length > 16384) return false;
				string[] parts = raw.Split(';'); int original;
				// NumberStyles.None rejects signs and whitespace, so the original value field must
				// be exactly 0 or 1.
				if (parts.Length != 6 || parts[0] != "1" || (parts[1] != "I" && parts[1] != "A" && parts[1] != "R") || !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out original) || original < 0 || original > 1) return false;
				// The strict decoder throws on invalid bytes and FromBase64String throws on bad
				// base64; the catch turns either into false.
				UTF8Encoding strict = new UTF8Encoding(false, true);
				string endpoint = strict.GetString(Convert.FromBase64String(parts[2]));
				string effects = strict.GetString(Convert.FromBase64String(parts[4]));
				string name = strict.GetString(Convert.FromBase64String(parts[5]));
				// The same limits as ValidEndpoint, plus the 1024-character name limit that Apply
				// truncates to.
				if (endpoint.Length == 0 || endpoint.Length > 2048 || endpoint.IndexOf('\0') >= 0 || effects.Length == 0 || effects.Length > 4096 || name.Length > 1024) return false;
				receipt = new Receipt { Endpoint = endpoint, Effects = effects, Name = name, Original = (AudioEffectsProperty)original, Phase = parts[1] };
				return true;
			}
			catch { return false; }
		}
		sealed class Receipt { internal string Endpoint; internal string Name; internal string Effects; internal string Phase; internal AudioEffectsProperty Original; }
	}
	/// <summary>
	/// One controller shared by the whole process, backed by the device backend and a settings
	/// store keyed by ReceiptKey.
	/// </summary>
	static class LaboratoryAudioEffects
	{
		internal const string Key = "LabAudioEffectsV1";
		internal const string ReceiptKey = "LabAudioEffectsReceiptV1";
		static IAudioEffectsNative CreateNative()
		{
			return new AudioEffectsNative();
		}
		static readonly LaboratoryAudioEffectsController controller = new LaboratoryAudioEffectsController(CreateNative(), new LaboratoryManualSettingsStore(ReceiptKey));
		internal static bool HasReceipt { get { return controller.HasReceipt; } }
		internal static LaboratoryManualState Inspect() { return controller.Inspect(); }
		internal static bool Apply(out string error) { return controller.Apply(out error); }
		internal static bool Restore(out string error) { return controller.Restore(out error); }
	}
	/// <summary>
	/// A backend that refuses every call: it returns false with a localized reason, and a null
	/// endpoint where one is expected.
	/// </summary>
	sealed class AudioEffectsUnavailableNative : IAudioEffectsNative
	{
		static string Reason { get { return LaboratoryActionText.Pick("隔离测试未启用设备后端", "Device backend disabled for isolated tests", "分離テストではデバイスのバックエンドを無効にしています"); } }
		public bool DefaultEndpoint(out AudioEffectsEndpoint endpoint, out string error) { endpoint = null; error = Reason; return false; }
		public bool Read(string id, out AudioEffectsEndpoint endpoint, out string error) { endpoint = null; error = Reason; return false; }
		public bool Write(string id, AudioEffectsProperty property, out string error) { error = Reason; return false; }
	}
	/// <summary>
	/// A clock-repair record with a phase, an entry GUID, a boot identity, an attempted count and
	/// up to three key/value pairs.
	/// </summary>
	sealed class ClockRepairReceipt
	{
		internal string Phase;
		internal string EntryId;
		internal string Boot;
		internal int Attempted;
		internal readonly List<KeyValuePair<uint, ulong>> Values = new List<KeyValuePair<uint, ulong>>();
		internal string Encode()
		{
			// EntryId must parse as a GUID here, since new Guid throws otherwise; it is written in
			// the 32-digit N form.
			List<string> pieces = new List<string> { "clock1", Phase, new Guid(EntryId).ToString("N"), Convert.ToBase64String(Encoding.UTF8.GetBytes(Boot)), Attempted.ToString(CultureInfo.InvariantCulture), Values.Count.ToString(CultureInfo.InvariantCulture) };
			// Each key is written as eight hex digits and each value in decimal, which is how
			// TryParse reads them.
			foreach (KeyValuePair<uint, ulong> value in Values) { pieces.Add(value.Key.ToString("X8", CultureInfo.InvariantCulture)); pieces.Add(value.Value.ToString(CultureInfo.InvariantCulture)); }
			return string.Join("|", pieces.ToArray());
		}
		internal static bool TryParse(string raw, out ClockRepairReceipt result)
		{
			result = null;
			try
			{
				// Rejects empty text and anything over 2048 characters before splitting.
				if (string.IsNullOrEmpty(raw) || raw.Length > 2048) return false;
				string[] pieces = raw.Split('|');
				Guid id; int count, attempted;
				// Piece counts must match: count 2 needs 6 + 2 × 2 = 10 pieces. An applied record
				// must have attempted equal to count.
				if (pieces.Length < 8 || pieces[0] != "clock1" || (pieces[1] != "intent" && pieces[1] != "applied" && pieces[1] != "restoring") ||
					!Guid.TryParseExact(pieces[2], "N", out id) || id == Guid.Empty || !int.TryParse(pieces[4], NumberStyles.None, CultureInfo.InvariantCulture, out attempted) ||
					!int.TryParse(pieces[5], NumberStyles.None, CultureInfo.InvariantCulture, out count) || count < 1 || count > 3 || attempted < 0 || attempted > count || pieces.Length != 6 + count * 2 ||
					(pieces[1] == "applied" && attempted != count)) return false;
				// Boot is strict UTF-8 inside base64; bad input throws and the catch returns
				// false.
				string boot = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(pieces[3]));
				if (!BootSessionIdentity.Valid(boot)) return false;
				// EntryId is stored in braced B form even though the text carries the N form;
				// Encode accepts either.
				ClockRepairReceipt parsed = new ClockRepairReceipt { Phase = pieces[1], EntryId = id.ToString("B"), Boot = boot, Attempted = attempted };
				HashSet<uint> keys = new HashSet<uint>();
				for (int i = 0; i < count; i++)
				{
					uint key; ulong value;
					// Every key must pass ClockRepairNative.Forced with its value, and a repeated
					// key makes HashSet.Add return false, which rejects the whole record.
					if (!uint.TryParse(pieces[6 + i * 2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out key) || !ulong.TryParse(pieces[7 + i * 2], NumberStyles.None, CultureInfo.InvariantCulture, out value) || !ClockRepairNative.Forced(key, value) || !keys.Add(key)) return false;
					parsed.Values.Add(new KeyValuePair<uint, ulong>(key, value));
				}
				result = parsed; return true;
			}
			catch { return false; }
		}
	}
	static class Core
	{
		/// <summary>
		/// Exposes App.Version under Core.
		/// </summary>
		internal const string VERSION = App.Version;
	}
}
