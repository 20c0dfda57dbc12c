using System;
using System.Diagnostics;
using System.Threading;

namespace PaviseApp {
    /// <summary>
    /// GmEnglishInputV1: at match entry, one request for a separate English keyboard layout on the
    /// game's foreground window; the layout is not switched back. It waits up to EntryMs for the
    /// game's window to come to the front.
    /// </summary>
    internal sealed class GameInputLanguage : IGameInputLanguage {
        private const int EntryMs = 30000, PollMs = 500;
        private const uint RequestTimeoutMs = 1000;
        private static readonly string[] TextKeys = { "", "already", "changed", "unconfirmed", "denied", "unavailable", "nolayout", "targetchanged", "expired", "canceled", "historyfull" };
        private readonly IGameInputLanguageApi api;

        internal GameInputLanguage(IGameInputLanguageApi api) { this.api = api; }

        /// <summary>The englishinput.* text of a result.</summary>
        internal static string Text(EnglishInputResult result) { return Lang.T("englishinput." + TextKeys[(int)result]); }

        public EnglishInputOutcome TryOnce(GameInputProcess process, Func<bool> claim, Func<bool> mayContinue) {
            try {
                Stopwatch clock = Stopwatch.StartNew();
                EnglishInputOutcome outcome;
                while ((outcome = Step(process, claim, mayContinue)).Result == EnglishInputResult.WaitingForGameWindow) {
                    if (clock.ElapsedMilliseconds >= EntryMs) return new EnglishInputOutcome(EnglishInputResult.Expired);
                    Thread.Sleep(PollMs);
                }
                return outcome;
            } catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) {
                return new EnglishInputOutcome(EnglishInputResult.Unavailable);
            }
        }

        private EnglishInputOutcome Step(GameInputProcess process, Func<bool> claim, Func<bool> mayContinue) {
            if (!mayContinue()) return new EnglishInputOutcome(EnglishInputResult.Canceled);
            if (Probe(process) == GameInputProcessState.Gone) return new EnglishInputOutcome(EnglishInputResult.TargetChanged);
            GameInputWindow window;
            if (!api.TryGetForeground(out window) || window.ProcessId != process.Pid) return new EnglishInputOutcome(EnglishInputResult.WaitingForGameWindow);
            if (IsEnglish(api.GetKeyboardLayout(window.ThreadId))) return new EnglishInputOutcome(EnglishInputResult.AlreadyEnglish);
            IntPtr english = Array.Find(api.GetKeyboardLayouts(), IsEnglish);
            if (english == IntPtr.Zero) return new EnglishInputOutcome(EnglishInputResult.NoEnglishLayout);
            if (!claim()) return new EnglishInputOutcome(EnglishInputResult.HistoryFull);
            int error;
            GameInputSendResult sent = api.SendRequest(window, english, RequestTimeoutMs, mayContinue, out error);
            if (sent == GameInputSendResult.NotIssued) return new EnglishInputOutcome(EnglishInputResult.Canceled);
            if (sent == GameInputSendResult.Failed) return new EnglishInputOutcome(EnglishInputResult.Denied, true, error);
            return new EnglishInputOutcome(IsEnglish(api.GetKeyboardLayout(window.ThreadId)) ? EnglishInputResult.Changed : EnglishInputResult.Unconfirmed, true, 0);
        }

        /// <summary>A keyboard layout (HKL) whose language is English (primary language 0x09) and that is no IME.</summary>
        private bool IsEnglish(IntPtr layout) { return layout != IntPtr.Zero && (layout.ToInt64() & 0x3FF) == 0x09 && !api.IsIme(layout); }

        public GameInputProcessState Probe(GameInputProcess process) {
            try {
                bool knownGone;
                using (IGameInputProcessLease lease = api.OpenProcess(process.Pid, out knownGone)) {
                    if (lease == null) return knownGone ? GameInputProcessState.Gone : GameInputProcessState.Unknown;
                    return lease.IsAlive && lease.Creation == process.Creation ? GameInputProcessState.Alive : GameInputProcessState.Gone;
                }
            } catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) {
                return GameInputProcessState.Unknown;
            }
        }
    }
}
