using System.Threading;

namespace PaviseApp {
    internal sealed partial class GameMode {
        /// <summary>The Windows calls of the English-input switch.</summary>
        internal static IGameInputLanguageApi InputLanguageApi = new GameInputLanguageApi();

        /// <summary>GmEnglishInputV1: one English-layout attempt for the game window, on a worker since it may wait for the window.</summary>
        private void SwitchToEnglishOnce(Match m) {
            GameDetection d = m.Detection;
            GameInputProcess process = new GameInputProcess { Pid = d.RendererPid, Creation = d.RendererCreation };
            ThreadPool.QueueUserWorkItem(delegate {
                EnglishInputOutcome outcome = new GameInputLanguage(InputLanguageApi).TryOnce(process, () => match == m,
                    () => match == m && PolicyResolver.For(d.Profile).ValueOf("GmEnglishInputV1") == "1");
                Logger.Info(Lang.F("log.englishinput.result", d.Profile.Name, GameInputLanguage.Text(outcome.Result), outcome.Error));
                Report(m, Lang.T("gm.englishinput"), outcome.Result == EnglishInputResult.Changed || outcome.Result == EnglishInputResult.AlreadyEnglish, false);
            });
        }
    }
}
