/*
 * Decides, per process identity (process id plus creation time), whether recovery allows a boost,
 * by folding historical thread journals into a set of blocked identities. Read returns Clear when
 * the root has no recovery debt. Otherwise it checks controller debt before and after reading the
 * journals, and returns Unknown on debt or on any exception. FromJournals returns Unknown as soon
 * as any journal or row fails validation, so a known snapshot means every row passed. An Unknown
 * snapshot allows nothing, and Clear allows any positive identity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PaviseApp
{
    internal sealed class HardThreadBoostRecoverySnapshot
    {
        /// <summary>
        /// Unknown has known set to false, so Allows returns false for every input; Clear is known
        /// with an empty blocked set.
        /// </summary>
        internal static readonly HardThreadBoostRecoverySnapshot Unknown = new HardThreadBoostRecoverySnapshot(false, new HashSet<string>());
        internal static readonly HardThreadBoostRecoverySnapshot Clear = new HardThreadBoostRecoverySnapshot(true, new HashSet<string>());

        private readonly bool known;
        private readonly HashSet<string> blocked;
        private HardThreadBoostRecoverySnapshot(bool known, HashSet<string> blocked)
        {
            this.known = known;
            this.blocked = blocked;
        }

        /// <summary>
        /// Builds the set key, for example pid 42 and birth 900 give "42:900"; invariant culture
        /// keeps the key the same under any locale.
        /// </summary>
        private static string Identity(int pid, long birth)
        {
            return pid.ToString(CultureInfo.InvariantCulture) + ":" + birth.ToString(CultureInfo.InvariantCulture);
        }

        internal bool Allows(int pid, long birth)
        {
            // Even Clear rejects a pid or birth of zero or below.
            return known && pid > 0 && birth > 0 && !blocked.Contains(Identity(pid, birth));
        }

        internal static HardThreadBoostRecoverySnapshot FromJournals(HardThreadJournal[] journals, bool controllerDebt)
        {
            // A null array, more than 1024 journals or outstanding controller debt all give
            // Unknown rather than a partial block set.
            if (journals == null || journals.Length > 1024 || controllerDebt)
            {
                return Unknown;
            }

            HashSet<string> blocked = new HashSet<string>(StringComparer.Ordinal);
            foreach (HardThreadJournal journal in journals)
            {
                // One malformed journal discards every block collected so far and returns Unknown.
                if (journal == null
                    || journal.Target == null
                    || journal.Revision <= 0
                    || journal.Target.ProcessId <= 0
                    || journal.Target.ProcessCreation <= 0
                    || journal.Rows.Count > 512)
                {
                    return Unknown;
                }

                // A declared control blocks its target even when all of its rows are terminal.
                if (journal.ControlDeclared)
                {
                    blocked.Add(Identity(journal.Target.ProcessId, journal.Target.ProcessCreation));
                }

                foreach (HardThreadReceipt row in journal.Rows)
                {
                    // A row is malformed if it sets mask bits outside the target's AllowedMask,
                    // for example Applied 0b101 against AllowedMask 0b001. It is also malformed if
                    // it claims a known restore value without a known previous value.
                    if (row == null
                        || row.Thread == null
                        || row.Thread.Tid <= 0
                        || row.Thread.Creation <= 0
                        || row.Captured == 0
                        || row.Applied == 0
                        || (row.PreviousKnown && row.Previous == 0)
                        || (row.Applied & ~journal.Target.AllowedMask) != 0
                        || (row.RestorePreviousKnown && (!row.PreviousKnown || row.RestorePrevious == 0))
                        || !Enum.IsDefined(typeof(HardThreadPhase), row.Phase))
                    {
                        return Unknown;
                    }

                    // Any non-terminal row blocks the whole target process, not just that thread.
                    if (!row.Terminal)
                    {
                        blocked.Add(Identity(journal.Target.ProcessId, journal.Target.ProcessCreation));
                    }
                }
            }

            return new HardThreadBoostRecoverySnapshot(true, blocked);
        }

        internal static HardThreadBoostRecoverySnapshot Read(string root)
        {
            try
            {
                if (!HardThreadFileStore.CanonicalRootHasRecoveryDebt(root))
                {
                    return Clear;
                }
                if (CriticalThreadGuardian.HasControllerDebt(root))
                {
                    return Unknown;
                }
                HardThreadBoostRecoverySnapshot snapshot = FromJournals(HardThreadFileStore.ObserveHistoricalJournals(root), false);
                // Controller debt is checked again after the scan, so debt that appears while
                // journals are read still yields Unknown.
                return CriticalThreadGuardian.HasControllerDebt(root) ? Unknown : snapshot;
            }
            catch
            {
                return Unknown;
            }
        }
    }
}
