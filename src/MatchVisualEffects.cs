/*
 * Reads and writes desktop visual effects through SystemParametersInfoW, each effect being a named
 * pair of get and set actions. Read and Write look the name up in Effects, then pass either an
 * integer or, for window animation, an AnimationInfo structure, and exchange values as "0" or "1".
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PaviseApp {
    internal static class MatchVisualEffects {
        /// <summary>
        /// A second import of the same API taking AnimationInfo by reference, for the animation
        /// actions.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
        static extern bool AnimationParameters(uint action, uint param,
                ref AnimationInfo value, uint flags);

        internal static bool Enabled { get { return false; } }

        /// <summary>
        /// Size comes first and is filled from the marshalled size before each call.
        /// </summary>
        private struct AnimationInfo { internal uint Size; internal int MinAnimate; }
        /// <summary>
        /// UiParam effects carry the value in the uiParam argument when set; Animation effects go
        /// through AnimationInfo.
        /// </summary>
        internal sealed class Effect {
            internal readonly string Name;
            internal readonly uint Get, Set;
            internal readonly bool UiParam, Animation;
            internal Effect(string name, uint get, uint set,
                    bool uiParam = false, bool animation = false) {
                Name = name; Get = get; Set = set;
                UiParam = uiParam; Animation = animation;
            }
        }
        internal static readonly Effect[] Effects = new Effect[] {
            new Effect("WindowAnimation", 0x48U, 0x49U, false, true),
            new Effect("ClientAnimation", 0x1042U, 0x1043U),
            new Effect("MenuAnimation", 0x1002U, 0x1003U),
            new Effect("ComboAnimation", 0x1004U, 0x1005U),
            new Effect("ListSmoothScroll", 0x1006U, 0x1007U),
            new Effect("SelectionFade", 0x1014U, 0x1015U),
            new Effect("TooltipAnimation", 0x1016U, 0x1017U),
            new Effect("CursorShadow", 0x101AU, 0x101BU),
            new Effect("DropShadow", 0x1024U, 0x1025U),
            new Effect("DragFullWindows", 0x26U, 0x25U, true)
        };
        /// <summary>
        /// Unknown names throw FormatException instead of returning null.
        /// </summary>
        private static Effect Find(string target) {
            foreach (Effect effect in Effects) {
                if (effect.Name == target) return effect;
            }
            throw new FormatException("Unknown desktop visual effect");
        }
        internal static string Read(string target) {
            // RequirePrimitive runs before lookup, with false marking a read and no value.
            SharedSpiManual.RequirePrimitive(target, false, null);
            Effect effect = Find(target);
            int value = 0;
            bool ok;
            if (effect.Animation) {
                var info = new AnimationInfo {
                    Size = (uint)Marshal.SizeOf(typeof(AnimationInfo))
                };
                ok = AnimationParameters(effect.Get, info.Size, ref info, 0);
                value = info.MinAnimate;
            } else ok = Native.SystemParametersInfoGet(effect.Get, 0, ref value, 0);
            // A failed call throws Win32Exception with the last Win32 error, which SetLastError
            // keeps available.
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error(),
                "Cannot read desktop effect: " + target);
            // Any nonzero result collapses to "1".
            return value != 0 ? "1" : "0";
        }
        internal static bool Write(string target, string value) {
            SharedSpiManual.RequirePrimitive(target, true, value);
            Effect effect = Find(target);
            // Only "0" and "1" are accepted; anything else throws before the system call.
            if (value != "0" && value != "1")
                throw new FormatException("Invalid desktop effect value");
            int number = value == "1" ? 1 : 0;
            if (effect.Animation) {
                var info = new AnimationInfo {
                    Size = (uint)Marshal.SizeOf(typeof(AnimationInfo)), MinAnimate = number
                };
                return AnimationParameters(effect.Set, info.Size, ref info, 2);
            }
            // UiParam effects pass the number in uiParam with a zero pointer; others pass it as
            // the pointer-sized argument with uiParam zero.
            return Native.SystemParametersInfoSet(effect.Set,
                (uint)(effect.UiParam ? number : 0),
                effect.UiParam ? IntPtr.Zero : (IntPtr)number, 2);
        }
    }
}
