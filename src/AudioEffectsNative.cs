using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PaviseApp.Interop;

namespace PaviseApp
{
    /// <summary>
    /// The system-effects switch (PKEY_AudioEndpoint_Disable_SysFx: unset, 0 enabled, 1
    /// disabled) of render endpoints, through the MMDevice property store. The registered effect
    /// CLSIDs (PKEY_FX_*: pre/post-mix are legacy, stream/mode/endpoint are modern) form the
    /// EffectIdentity, which is "fx1" alone when none is registered.
    /// </summary>
    internal sealed class AudioEffectsNative : IAudioEffectsNative
    {
        const string FxFormat = "d04e05a6-594b-4fb6-a80d-01af5eed7d1d";
        static readonly int[] LegacyFx = { 1, 2 };
        static readonly int[] ModernFx = { 5, 6, 7 };

        static string T(string zh, string en, string ja) { return LaboratoryActionText.Pick(zh, en, ja); }
        static string Failure(Exception ex) { return T("音频设备读取失败：", "Audio endpoint access failed: ", "音声デバイスへのアクセスに失敗しました: ") + ex.GetType().Name + " (0x" + ex.HResult.ToString("X8") + ")"; }

        public bool DefaultEndpoint(out AudioEffectsEndpoint endpoint, out string error)
        {
            return Use(null, out endpoint, out error);
        }

        public bool Read(string id, out AudioEffectsEndpoint endpoint, out string error)
        {
            endpoint = null;
            if (string.IsNullOrEmpty(id)) { error = T("输出设备身份为空", "Endpoint identity is empty", "出力デバイスの識別情報が空です"); return false; }
            return Use(id, out endpoint, out error);
        }

        public bool Write(string id, AudioEffectsProperty property, out string error)
        {
            error = "";
            IMMDeviceEnumerator enumerator = null; IMMDevice device = null; IPropertyStore store = null;
            try
            {
                enumerator = CoreAudio.Enumerator();
                CoreAudio.Check(enumerator.GetDevice(id, out device));
                CoreAudio.Check(device.OpenPropertyStore(CoreAudio.ReadWrite, out store));
                PropertyKey key = CoreAudio.DisableSysFx;
                PropVariant value = new PropVariant();
                if (property != AudioEffectsProperty.Empty) { value.Type = CoreAudio.VtUInt32; value.UInt32 = property == AudioEffectsProperty.Disabled ? 1u : 0u; }
                CoreAudio.Check(store.SetValue(ref key, ref value));
                CoreAudio.Check(store.Commit());
                return true;
            }
            catch (Exception ex) { error = Failure(ex); return false; }
            finally { CoreAudio.Release(store); CoreAudio.Release(device); CoreAudio.Release(enumerator); }
        }

        static bool Use(string id, out AudioEffectsEndpoint endpoint, out string error)
        {
            endpoint = null; error = "";
            IMMDeviceEnumerator enumerator = null; IMMDevice device = null; IPropertyStore store = null;
            try
            {
                enumerator = CoreAudio.Enumerator();
                CoreAudio.Check(id == null ? enumerator.GetDefaultAudioEndpoint(CoreAudio.Render, CoreAudio.Console, out device) : enumerator.GetDevice(id, out device));
                string deviceId; int state; ushort type;
                CoreAudio.Check(device.GetId(out deviceId));
                CoreAudio.Check(device.GetState(out state));
                CoreAudio.Check(device.OpenPropertyStore(CoreAudio.ReadOnly, out store));
                var result = new AudioEffectsEndpoint { Id = deviceId ?? "", Active = state == CoreAudio.StateActive };
                result.Name = CoreAudio.Text(store, CoreAudio.FriendlyName, out type) ?? "";
                string sysFx = CoreAudio.Text(store, CoreAudio.DisableSysFx, out type);
                if (type == CoreAudio.VtEmpty) result.Property = AudioEffectsProperty.Empty;
                else if (type == CoreAudio.VtUInt32 && (sysFx == "0" || sysFx == "1")) result.Property = sysFx == "1" ? AudioEffectsProperty.Disabled : AudioEffectsProperty.Enabled;
                else { error = T("系统效果开关的值无法识别", "System-effects switch has an unrecognised value", "システム効果スイッチの値を認識できません"); return false; }
                var effects = new List<string> { "fx1" };
                result.LegacyEffects = Effects(store, LegacyFx, "L", effects);
                result.ModernEffects = Effects(store, ModernFx, "M", effects);
                result.EffectIdentity = string.Join(";", effects.ToArray());
                endpoint = result;
                return true;
            }
            catch (Exception ex) { error = Failure(ex); return false; }
            finally { CoreAudio.Release(store); CoreAudio.Release(device); CoreAudio.Release(enumerator); }
        }

        static bool Effects(IPropertyStore store, int[] ids, string kind, List<string> identity)
        {
            bool any = false;
            foreach (int id in ids)
            {
                ushort type;
                string value = CoreAudio.Text(store, new PropertyKey(FxFormat, id), out type);
                if (string.IsNullOrEmpty(value)) continue;
                any = true;
                identity.Add(kind + id + "=" + value.ToUpperInvariant());
            }
            return any;
        }
    }
}
