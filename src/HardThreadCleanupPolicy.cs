/*
 * ChildSettled treats a child as settled when the spawn failed or the original child reads as
 * Gone. HardThreadCleanupState keeps per-part removed and deferred flags across repeated Step
 * calls. Each call visits the parts in enum order and skips any part already handled. It returns
 * true only when the loop finishes and the source reports closure as certain.
 */
using System;

namespace PaviseApp
{
    internal static class HardThreadCleanupPolicy
    {
        internal static bool ChildSettled(bool spawnSucceeded, HardThreadRead originalChild)
        {
            return !spawnSucceeded || originalChild == HardThreadRead.Gone;
        }
    }

    internal sealed class HardThreadCleanupState
    {
        /// <summary>
        /// Both arrays are indexed by the enum value, so every HardThreadCleanupPart value must be
        /// below 6.
        /// </summary>
        readonly bool[] removed = new bool[6];
        readonly bool[] deferred = new bool[6];

        internal bool Removed(HardThreadCleanupPart part) { return removed[(int)part]; }
        internal bool Deferred(HardThreadCleanupPart part) { return deferred[(int)part]; }

        internal bool Step(IHardThreadCleanupFiles original)
        {
            if (original == null || !original.OriginalSourceReady) { return false; }
            foreach (HardThreadCleanupPart part in Enum.GetValues(typeof(HardThreadCleanupPart)))
            {
                int i = (int)part;
                if (removed[i] || deferred[i]) { continue; }
                // If any part is already deferred, the directory is deferred too rather than
                // deleted.
                if (part == HardThreadCleanupPart.Directory && Array.IndexOf(deferred, true) >= 0)
                {
                    deferred[i] = true;
                    continue;
                }
                if (original.DeleteExact(part)) { removed[i] = true; continue; }
                // Only parts at or after Expected may be deferred when held elsewhere. A failed
                // delete of an earlier part ends the step with false, and the flags are kept for
                // the next call.
                if ((int)part >= (int)HardThreadCleanupPart.Expected && original.HeldElsewhere(part))
                {
                    deferred[i] = true;
                    continue;
                }
                return false;
            }
            return original.ClosureCertain;
        }
    }
}
