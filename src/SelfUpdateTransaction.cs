/*
 * Plain mutable data records with no behaviour: SelfUpdateTarget pairs a path with a backup path,
 * previous hash text and an Applied flag, while SelfUpdateTransaction gathers string, numeric and
 * Process fields with a list of targets. Nothing here checks that the fields agree; callers fill
 * and read them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PaviseApp
{
    internal sealed class SelfUpdateTarget
    {
        internal string Path;
        internal string Backup;
        internal string PreviousHash;
        internal bool Applied;
    }

    internal sealed class SelfUpdateTransaction
    {
        internal string Directory;
        internal string Nonce;
        internal string ParentExecutable;
        internal string ParentHash;
        internal string DataDirectory;
        internal string LaunchExecutable;
        internal string NewManagedExecutable;
        internal string TaskXml;
        /// <summary>
        /// The list reference is fixed, but targets may be added or removed freely.
        /// </summary>
        internal readonly List<SelfUpdateTarget> Targets = new List<SelfUpdateTarget>();
        internal string ManifestText;
        internal string CandidateHash;
        internal string PreviousCommittedVersion;
        internal int ParentPid;
        internal long ParentBirth;
        internal Process Helper;
        internal int Language;
    }
}
