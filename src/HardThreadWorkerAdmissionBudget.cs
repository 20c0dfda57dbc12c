/*
 * Keeps two failure budgets: reclamation may be retried after at most three failures, each
 * followed by a cooldown, while each thread key is counted separately and excluded at its third
 * failure. Once 512 keys have been counted, any key not yet counted is blocked.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace PaviseApp
{
   internal sealed class HardThreadWorkerAdmissionBudget {
      internal int ReclamationFailures { get; private set; }
      internal long ReclamationNextTicks { get; private set; }
      internal bool ReclamationAvailable(long now) {
         return ReclamationFailures < 3 && now >= ReclamationNextTicks;
      }
      internal void ReclamationFailed(long now) {
         if (ReclamationFailures < 3)
            ReclamationFailures++;
         long cooldown = 300000000L;
         // Clamps rather than adding past long.MaxValue, which would wrap negative and reopen
         // reclamation at once.
         ReclamationNextTicks = now > long.MaxValue - cooldown ? long.MaxValue : now + cooldown;
      }
      internal bool Blocked(HardThreadIdentity thread) {
         return Excluded.Contains(thread.Key) || (failures.Count >= 512 && !failures.ContainsKey(thread.Key));
      }
      internal void Failed(HardThreadIdentity thread) {
         // A missing key leaves count at 0, so a first failure stores 1.
         int count; failures.TryGetValue(thread.Key, out count); failures[thread.Key] = ++count;
         if (count >= 3) Excluded.Add(thread.Key);
      }
      private readonly Dictionary<string, int> failures = new Dictionary<string, int>(StringComparer.Ordinal);
      internal readonly HashSet<string> Excluded = new HashSet<string>(StringComparer.Ordinal);
   }
}
