/*
 * Holds the fields of an update-check result, builds and checks mutex security limited to one
 * user, and recognizes a fixed set of voice chat processes. UserMutexSecurity.Create produces
 * descriptors that Verify accepts for the same user: that user as owner, inheritance blocked, and
 * one full-control allow rule. VoiceChatCatalog normalizes the name and path through
 * WhitelistRule, then requires a drive-letter path whose file name matches the process name.
 */
using System;
using System.IO;
using System.Threading;
using System.Timers;
using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Management;
using System.Windows.Forms;
using System.Collections.Generic;

namespace PaviseApp
{
    internal class UpdateResult {
        public bool Ok;
        public bool Newer;
        public string Latest;
        public string Url;
        public string Error;
        public string Source;
        public DonateInfo Donate;
    }

    internal static class UserMutexSecurity {
        internal static MutexSecurity Create(SecurityIdentifier user) {
            if (user == null) { throw new ArgumentNullException("user"); }
            MutexSecurity ms = new MutexSecurity();
            // Protecting the rules without keeping inherited copies leaves only the rule added
            // next, which is what the single-rule check in Verify demands.
            ms.SetOwner(user); ms.SetAccessRuleProtection(true, false);
            ms.AddAccessRule(new MutexAccessRule(user, MutexRights.FullControl, AccessControlType.Allow));
            return ms;
        }

        internal static void Verify(MutexSecurity security, SecurityIdentifier user) {
            if (security == null || user == null || !user.Equals(security.GetOwner(typeof(SecurityIdentifier))) || !security.AreAccessRulesProtected || !security.AreAccessRulesCanonical) {
                throw new UnauthorizedAccessException("Mutex owner or DACL protection differs from the admitted user");
            }
            // Explicit and inherited rules are both fetched, so any inherited entry pushes the
            // count above one and fails.
            AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
            if (rules.Count != 1) { throw new UnauthorizedAccessException("Mutex must have exactly one user access rule"); }
            MutexAccessRule rule = rules[0] as MutexAccessRule;
            if (rule == null || rule.IsInherited || !user.Equals(rule.IdentityReference) || rule.AccessControlType != AccessControlType.Allow || rule.MutexRights != MutexRights.FullControl || rule.InheritanceFlags != InheritanceFlags.None || rule.PropagationFlags != PropagationFlags.None) {
                throw new UnauthorizedAccessException("Mutex access rule differs from the admitted user");
            }
        }
    }

    internal static class VoiceChatCatalog {
        private static readonly HashSet<string> ProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "KOOK", "KaiHeiLa", "YY", "ts3client_win64", "ts3client_win32", "TeamSpeak", "mumble", "Discord", "DiscordPTB", "DiscordCanary"
        };
        private static readonly string[] Products = new string[] { "KOOK（开黑啦）", "YY 语音", "TeamSpeak", "Mumble", "Discord" };

        internal static bool IsVoiceChatProcess(string name, string imagePath) {
            string normalized = WhitelistRule.NormalizeName(name);
            if (!ProcessNames.Contains(normalized)) { return false; }
            string path = WhitelistRule.NormalizeImagePath(imagePath);
            // Only absolute drive paths pass, e.g. "C:\a" of length 4; relative or UNC paths are
            // rejected.
            if (path.Length < 4 || !char.IsLetter(path[0]) || path[1] != ':' || path[2] != '\\') { return false; }
            try {
                // Name "Discord" with "C:\Apps\Discord.exe" matches, while "C:\Apps\Update.exe"
                // fails because the file name differs.
                return string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(normalized, Path.GetFileNameWithoutExtension(path), StringComparison.OrdinalIgnoreCase);
            } catch {
                // Any exception from the path helpers counts as no match.
                return false;
            }
        }

        /// <summary>
        /// Returns a copy so callers cannot change the shared array.
        /// </summary>
        internal static string[] ProductsForDisplay() { return (string[])Products.Clone(); }

        internal static string[] ProcessNamesForDisplay() {
            // HashSet order is unspecified, so a sorted copy gives a stable display order.
            List<string> names = new List<string>(ProcessNames);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names.ToArray();
        }
    }
}
