using System;
using System.Collections.Generic;

namespace PaviseApp {
    /// <summary>The game extension modules the program runs (set once at start).</summary>
    internal static class GameExtension {
        internal static GameExtensionModule Current { get; set; }
    }

    /// <summary>
    /// Forwards every hook to each module in order. One failing module is logged and does not
    /// stop the others.
    /// </summary>
    internal sealed class CompositeGameExtension : GameExtensionModule {
        private readonly GameExtensionModule[] modules;
        internal IEnumerable<GameExtensionModule> Modules { get { return modules; } }

        internal CompositeGameExtension(params GameExtensionModule[] modules) {
            this.modules = Array.FindAll(modules ?? new GameExtensionModule[0], m => m != null);
        }

        private void Each(string hook, Action<GameExtensionModule> action) {
            foreach (GameExtensionModule module in modules) {
                try { action(module); }
                catch (Exception ex) { Logger.Warn("GameExtension " + module.GetType().Name + "." + hook + ": " + ex.Message); }
            }
        }

        public override bool TryHandleArgs(string[] args) {
            foreach (GameExtensionModule module in modules) if (module.TryHandleArgs(args)) return true;
            return false;
        }
        public override void Start() { Each("Start", m => m.Start()); }
        public override bool NeedsProcessIdentity(string name) {
            foreach (GameExtensionModule module in modules) if (module.NeedsProcessIdentity(name)) return true;
            return false;
        }
        public override void NotifyProcessChanges(ProcessChangeBatch batch) { Each("NotifyProcessChanges", m => m.NotifyProcessChanges(batch)); }
        public override void NotifySession(GameProfile profile, int rendererPid, long rendererCreation, bool active) {
            Each("NotifySession", m => m.NotifySession(profile, rendererPid, rendererCreation, active));
        }
        public override bool AppliesTo(GameProfile profile) {
            foreach (GameExtensionModule module in modules) if (module.AppliesTo(profile)) return true;
            return false;
        }
        /// <summary>The first module that applies to the profile supplies the card.</summary>
        public override GameCardExtension CreateCard(GameProfile profile) {
            foreach (GameExtensionModule module in modules) if (module.AppliesTo(profile)) return module.CreateCard(profile);
            return null;
        }
        public override void Shutdown(int waitMs) { Each("Shutdown", m => m.Shutdown(waitMs)); }
    }
}
