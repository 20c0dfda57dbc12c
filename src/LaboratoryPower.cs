using System;

namespace PaviseApp
{
    /// <summary>
    /// The process-wide EPP-yield and CPU-idle controller over the Windows power plans. Calls
    /// tagged with a session that is no longer current are ignored, as in LaboratoryGpu.
    /// </summary>
    internal static class LaboratoryPower
    {
        // Processor power settings (sub-group 54533251-82be-4824-96c1-47b60b740d00): IDLEDISABLE,
        // IDLEPROMOTE, IDLESCALING, PERFEPP and PERFEPP1.
        internal static readonly Guid Processor = new Guid("54533251-82be-4824-96c1-47b60b740d00");
        internal static readonly Guid Disable = new Guid("5d76a2ca-e8c0-402f-a133-2158492d58ad");
        internal static readonly Guid Promote = new Guid("7b224883-b3cc-4d79-819f-8374152cbe7c");
        internal static readonly Guid Scaling = new Guid("6c2993b0-8f48-481f-bcc6-00dd2742aa06");
        internal static readonly Guid Epp = new Guid("36687f9e-e3a5-4dbf-b1dc-15eb381c6863");
        internal static readonly Guid Epp1 = new Guid("36687f9e-e3a5-4dbf-b1dc-15eb381c6864");
        internal const string JournalKey = "LabPowerSnapshotV1";

        static readonly object sync = new object();
        static readonly PowerPlan.NativeLaboratoryPower platform = new PowerPlan.NativeLaboratoryPower();
        static readonly LaboratoryPowerController controller = new LaboratoryPowerController(platform, sync);

        /// <summary>
        /// An unreadable journal counts as residue just like a non-empty one.
        /// </summary>
        internal static bool HasResidue { get { string journal; lock (sync) return !platform.Load(out journal) || !string.IsNullOrEmpty(journal); } }
        internal static bool RecoveryExhausted { get { return controller.RecoveryExhausted; } }
        internal static void BeginAutomaticCycle(long value) { controller.BeginAutomaticCycle(value); }
        internal static string State(string key) { return controller.State(key); }
        internal static void Update(bool epp, string idle, int rendererPid, long rendererCreation, long expectedSession)
        {
            lock (sync) if (expectedSession == controller.Session) controller.Update(epp, idle, rendererPid, rendererCreation);
        }
        internal static bool Restore() { return controller.Restore(); }
        internal static bool Restore(long expectedSession)
        {
            lock (sync) return expectedSession == controller.Session && controller.Restore();
        }
    }
}
