/*
 * Holds the result of matching a running game: its profile, the chosen renderer process, flags on
 * how that process was chosen, evidence text, and sets of family names (compared
 * case-insensitively) and process ids.
 */
using System;
using System.Collections.Generic;

namespace PaviseApp
{
    internal sealed class GameDetection
    {
        public GameProfile Profile;
        public int RendererPid;
        public long RendererCreation;
        public string RendererName, RendererPath;
        public bool RendererForeground;
        public bool RendererCandidateSelected;
        public bool RendererUserSelected;
        public bool RendererLearnable;
        public bool RendererSafetyOnly;
        public bool RequiresGpuConfirm;
        public long RendererGpuProofExpiresMs;
        public int RendererMatchRank;
        public string Evidence;
        public readonly HashSet<string> FamilyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<int> FamilyPids = new HashSet<int>();
    }
}
