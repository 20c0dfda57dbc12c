/*
 * Holds the identity a recovery must match before it acts on a game's NVIDIA state. The public
 * constructor accepts a plan text only if it hashes to the given plan hash and names the expected
 * executable and image. WithJournal then copies those plan fields into a new instance that also
 * carries the journal directory, original hash, profile data and lease token. The first instance
 * is left unchanged.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PaviseApp {
    internal sealed class GameNvRecoveryIdentity {
        internal readonly string Executable, ImageHash, PlanHash, EvidenceHash, MachineHash, PhysicalToken;
        internal readonly long Generation;
        internal readonly string JournalDirectory, OriginalHash, ProfileName, ProfileScopeHash, LeaseToken;
        internal readonly uint ProfilePredefined;
        internal readonly bool OwnResources;
        /// <summary>
        /// True only after WithJournal has set a journal directory and a well-formed original hash;
        /// a plan-only instance leaves both null, so this is false for it.
        /// </summary>
        internal bool ResourceBound { get { return JournalDirectory != null && GameNvText.IsHash(OriginalHash); } }
        private GameNvRecoveryIdentity(GameNvRecoveryIdentity plan, string journal, string originalHash, string profile, uint predefined, string scope, string token, bool own) {
            // The journal must be a rooted path that is already in full normalized form, and its
            // last component must equal the lease token; for example, a journal folder named
            // differently from the token is rejected. The predefined flag must be 0 or 1.
            if (!Path.IsPathRooted(journal) || Path.GetFullPath(journal) != journal || !GameNvText.IsHash(originalHash) || string.IsNullOrEmpty(profile) || predefined > 1 || Path.GetFileName(journal) != token) throw new InvalidDataException("Recovery resource is not bound to its original journal");
            Executable = plan.Executable; ImageHash = plan.ImageHash; PlanHash = plan.PlanHash; EvidenceHash = plan.EvidenceHash; MachineHash = plan.MachineHash; PhysicalToken = plan.PhysicalToken; Generation = plan.Generation;
            JournalDirectory = journal; OriginalHash = originalHash; ProfileName = profile; ProfilePredefined = predefined; ProfileScopeHash = scope; LeaseToken = token; OwnResources = own;
        }
        internal GameNvRecoveryIdentity WithJournal(string journal, string hash, string profile, uint predefined, string scope, string token, bool own) { return new GameNvRecoveryIdentity(this, journal, hash, profile, predefined, scope, token, own); }
        internal GameNvRecoveryIdentity(string planText, string planHash, string executable, string imageHash) {
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(planText);
            Dictionary<string, string> fields = GameNvText.Decode(bytes);
            // The plan must hold exactly 16 fields and the expected rule, and evidence, machine
            // and physical must each be 64 lowercase hex characters.
            if (GameNvText.Hash(bytes) != planHash || fields.Count != 16 || fields["rule"] != "game-nv-prelaunch-intent-1" || fields["executable"] != executable || fields["image"] != imageHash || !GameNvText.IsHash(fields["evidence"]) || !GameNvText.IsHash(fields["machine"]) || !GameNvText.IsHash(fields["physical"]))
                throw new InvalidDataException("Recovery lacks its complete original game plan identity");
            Generation = long.Parse(fields["generation"], CultureInfo.InvariantCulture);
            // A generation of 0 or below is refused; a non-numeric one makes long.Parse throw.
            if (Generation < 1) throw new InvalidDataException("Invalid original game policy generation");
            Executable = executable; ImageHash = imageHash; PlanHash = planHash; EvidenceHash = fields["evidence"]; MachineHash = fields["machine"]; PhysicalToken = fields["physical"];
        }
    }
}
