using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    public class NvProfileTests
    {
        const string Exe = "/games/Shooter/shooter.exe";
        static readonly string Hex = new string('a', 64);

        /// <summary>
        /// A driver database of profiles (name → exact application paths and user overrides) and the
        /// global values. Writes are logged in call order and, as in the driver, persist only at Save.
        /// </summary>
        sealed class Drs : IGameNvProfileWriter
        {
            internal readonly Dictionary<string, string[]> Apps = new Dictionary<string, string[]>();
            internal readonly Dictionary<string, GameNvSetting> Settings = new Dictionary<string, GameNvSetting>();
            internal GameNvSetting Global = new GameNvSetting(true, 0, 1, 0, 0, 0);
            internal readonly List<string> Calls = new List<string>();
            readonly List<Action> staged = new List<Action>();
            GameNvProfile Profile(string name)
            {
                uint local = 0;
                foreach (uint id in new[] { GameNvPrelaunchPlan.PStateId, GameNvPrelaunchPlan.OpenGlId }) if (Settings.ContainsKey(name + id)) local++;
                return new GameNvProfile(name, 0, local, Array.ConvertAll(Apps[name], a => new GameNvApplication(a, "", "", "", 0, "", 0)));
            }
            public GameNvProfile FindApplication(string pathOrName)
            {
                foreach (var p in Apps) if (Array.IndexOf(p.Value, pathOrName) >= 0) return Profile(p.Key);
                return null;
            }
            public GameNvProfile FindProfile(string name) { return Apps.ContainsKey(name) ? Profile(name) : null; }
            public GameNvSetting Read(string profileName, uint id) { GameNvSetting s; return Settings.TryGetValue(profileName + id, out s) ? s : Global; }
            public GameNvSetting Reference(uint id) { return Global; }
            public void Reload() { }
            public void Dispose() { }
            void Stage(string call, Action change) { Calls.Add(call); staged.Add(change); }
            public void CreateProfile(string name) { Stage("create " + name, () => Apps.Add(name, new string[0])); }
            public void Bind(string name, string exactPath) { Stage("bind " + name, () => Apps[name] = new List<string>(Apps[name]) { exactPath }.ToArray()); }
            public void SetUserOverride(string name, uint id, uint? value)
            {
                Stage("set " + name + " " + id.ToString("X8") + "=" + value, () => { if (value == null) Settings.Remove(name + id); else Settings[name + id] = new GameNvSetting(true, value.Value, 0, 0, 0, 0); });
            }
            public void Unbind(string name, string exactPath) { Stage("unbind " + name, () => Apps[name] = Array.FindAll(Apps[name], a => a != exactPath)); }
            public void DeleteEmptyProfile(string name) { Stage("delete " + name, () => Apps.Remove(name)); }
            public void Save() { Calls.Add("save"); staged.ForEach(c => c()); staged.Clear(); }
        }

        sealed class Admission : IGameNvRuntimeAdmission
        {
            internal GameNvRecoveryIdentity Receipt;
            public GameNvTargetPhase Recheck(GameNvPrelaunchPlan plan) { return GameNvTargetPhase.Closed; }
            public void RequireRecovery(GameNvRecoveryIdentity receipt) { Receipt = receipt; }
        }

        static GameNvApprovalInput Approval(bool onAc = true)
        {
            return new GameNvApprovalInput { Current = true, NvidiaScope = true, OnAc = onAc, PStateSelected = true, OpenGlSelected = true, Generation = 3, EvidenceHash = Hex, MachineHash = Hex, PhysicalToken = Hex };
        }

        /// <summary>
        /// A plan whose preferred-power-state member is ready, made through its own constructor
        /// with what Build would give for a closed, approved game on AC power.
        /// </summary>
        static GameNvPrelaunchPlan ReadyPlan(GameNvPending openGl = GameNvPending.Off)
        {
            var members = new Dictionary<GameNvMember, GameNvPending> { { GameNvMember.PState, GameNvPending.Ready }, { GameNvMember.OpenGl, openGl } };
            var targets = new Dictionary<uint, uint> { { GameNvPrelaunchPlan.PStateId, 1 } };
            return (GameNvPrelaunchPlan)typeof(GameNvPrelaunchPlan).GetConstructors(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)[0]
                .Invoke(new object[] { "lib-1", Exe, Hex, Approval(), members, targets, null });
        }

        [Fact]
        public void InspectionDecidesEachSettingFromTheProfileThatHoldsTheGame()
        {
            GameNvPrelaunchPlan plan = ReadyPlan();
            GameNvInspection fresh = GameNvProfileLease.Inspect(plan, new Drs());
            Assert.Equal(GameNvPending.Integration, fresh.State);
            Assert.True(fresh.OwnResources);
            Assert.Equal(GameNvPending.Ready, fresh.Decisions[GameNvPrelaunchPlan.PStateId].State);
            Assert.True(fresh.EligibleTargets.ContainsKey(GameNvPrelaunchPlan.PStateId));

            Drs matching = new Drs { Global = new GameNvSetting(true, 1, 1, 0, 0, 0) };
            Assert.Equal(GameNvPending.AlreadyMatches, GameNvProfileLease.Inspect(plan, matching).State);
            Assert.Equal(GameNvPending.Scope, GameNvProfileLease.Inspect(ReadyPlan(GameNvPending.ApiEvidence), matching).State);

            Drs userSet = new Drs();
            userSet.Apps["Shooter"] = new[] { Exe };
            userSet.Settings["Shooter" + GameNvPrelaunchPlan.PStateId] = new GameNvSetting(true, 0, 0, 0, 0, 0);
            GameNvInspection kept = GameNvProfileLease.Inspect(plan, userSet);
            Assert.Equal(GameNvPending.UserPreference, kept.State);
            Assert.False(kept.OwnResources);

            Drs shared = new Drs();
            shared.Apps["Other"] = new[] { "shooter.exe" };
            Assert.Equal(GameNvPending.Scope, GameNvProfileLease.Inspect(plan, shared).State);
        }

        [Fact]
        public void PrelaunchPlanTextAndHashFollowEveryInput()
        {
            GameNvPrelaunchPlan plan = GameNvPrelaunchPlan.Build("lib-1", Exe, Hex, Approval(), GameNvTargetPhase.Closed);
            Assert.Equal(plan.Hash, GameNvPrelaunchPlan.Build("lib-1", Exe, Hex, Approval(), GameNvTargetPhase.Closed).Hash);
            Assert.Equal(GameNvPending.Ready, plan.Members[GameNvMember.PState]);
            Assert.Single(plan.Targets);
            GameNvApprovalInput stale = Approval();
            stale.Current = false;
            GameNvPrelaunchPlan unapproved = GameNvPrelaunchPlan.Build("lib-1", Exe, Hex, stale, GameNvTargetPhase.Closed);
            Assert.Equal(GameNvPending.Approval, unapproved.Members[GameNvMember.PState]);
            Assert.NotEqual(plan.Hash, unapproved.Hash);
            Assert.NotEqual(plan.Hash, GameNvPrelaunchPlan.Build("lib-2", Exe, Hex, Approval(), GameNvTargetPhase.Closed).Hash);
            Assert.Contains("pstate\t" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Ready")), plan.Text);
            // Without targets the inspection reports the plan's state and reads nothing.
            Assert.Equal(GameNvPending.Approval, GameNvProfileLease.Inspect(unapproved, null).State);
            Assert.NotEqual(ReadyPlan().Hash, plan.Hash);
        }

        [Fact]
        public void ProfilePolicyKeepsUserValuesAndPredefinedOpenGlRules()
        {
            Assert.Equal(GameNvPending.Observation, GameNvProfilePolicy.Evaluate(GameNvPrelaunchPlan.PStateId, 1, new GameNvSetting(false, 0, 0, 0, 0, 0)).State);
            Assert.Equal(GameNvPending.UserPreference, GameNvProfilePolicy.Evaluate(GameNvPrelaunchPlan.PStateId, 1, new GameNvSetting(true, 0, 0, 0, 0, 0)).State);
            Assert.Equal(GameNvPending.ProfileRule, GameNvProfilePolicy.Evaluate(GameNvPrelaunchPlan.OpenGlId, 1, new GameNvSetting(true, 0, 0, 1, 1, 0)).State);
            Assert.Equal(GameNvPending.Ready, GameNvProfilePolicy.Evaluate(GameNvPrelaunchPlan.PStateId, 1, new GameNvSetting(true, 0, 0, 1, 1, 0)).State);
            Assert.Equal(GameNvPending.Ready, GameNvProfilePolicy.Evaluate(GameNvPrelaunchPlan.OpenGlId, 1, new GameNvSetting(true, 0, 1, 1, 1, 0)).State);
            Assert.Throws<InvalidDataException>(() => GameNvProfilePolicy.Evaluate(0x12345678, 1, null));
            Assert.Throws<InvalidDataException>(() => GameNvProfilePolicy.Source(new GameNvSetting(true, 0, 9, 0, 0, 0)));
        }

        [Fact]
        public void StartUpRecoveryIsCleanWithoutAStoreAndRefusesADamagedJournal()
        {
            string data = TestKit.NewDir();
            Assert.True(GameNvPersistentRecovery.Restore(data));
            string journal = Path.Combine(data, "GameNv", Hex, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(journal);
            File.WriteAllText(Path.Combine(journal, "original.tsv"), "schema\tZ2FyYmFnZQ==\n");
            Assert.False(GameNvPersistentRecovery.Restore(data));
            Assert.True(File.Exists(Path.Combine(journal, "original.tsv")));
            Assert.False(File.Exists(Path.Combine(journal, "terminal.tsv")));
            Assert.False(GameNvCanonicalStore.SafeToClear(data));
        }

        [Fact]
        public void RecoveryFromTheJournalUndoesAnOwnedProfileAndRefusesAJournalOfAnotherIdentity()
        {
            const string other = "/games/Other/other.exe";
            uint pstate = GameNvPrelaunchPlan.PStateId;
            Drs drs = new Drs();
            drs.Apps["Other"] = new[] { other };
            drs.Settings["Other" + pstate] = new GameNvSetting(true, 2, 0, 0, 0, 0);
            GameNvPrelaunchPlan plan = ReadyPlan();
            GameNvInspection inspection = GameNvProfileLease.Inspect(plan, drs);
            string data = TestKit.NewDir();
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            ConstructorInfo[] ctors = typeof(GameNvProfileLease).GetConstructors(flags);
            ConstructorInfo forward = Array.Find(ctors, c => c.GetParameters().Length == 7), recover = Array.Find(ctors, c => c.GetParameters().Length == 4);
            var lease = (GameNvProfileLease)forward.Invoke(new object[] { plan, Path.Combine(data, "GameNv"), new Admission(), drs, inspection, null, null });
            typeof(GameNvProfileLease).GetMethod("Apply", flags).Invoke(lease, null);
            // The program ends before the game does: the handles close and the journal stays owed.
            typeof(GameNvProfileLease).GetMethod("Release", flags).Invoke(lease, null);
            string name = inspection.ProfileName, journal = lease.JournalDirectory, receipt = Path.Combine(journal, "original.tsv");
            Assert.True(lease.ConfiguredForNextLaunch);
            Assert.Equal(new[] { "create " + name, "save", "bind " + name, "save", "set " + name + " 1057EB71=1", "save" }, drs.Calls);
            Assert.Equal("1,1,0,0,0,0", drs.Read(name, pstate).Text);
            Assert.False(GameNvCanonicalStore.SafeToClear(data));

            // A later start opens a fresh driver session over what was saved.
            Drs live = new Drs();
            foreach (var p in drs.Apps) live.Apps.Add(p.Key, p.Value);
            foreach (var p in drs.Settings) live.Settings.Add(p.Key, p.Value);
            byte[] original = File.ReadAllBytes(receipt);
            Dictionary<string, string> claim = GameNvText.Decode(original);
            claim["profile"] = "Other";
            File.WriteAllBytes(receipt, GameNvText.Encode(claim));
            var refused = Assert.Throws<TargetInvocationException>(() => recover.Invoke(new object[] { journal, new Admission(), live, null }));
            Assert.IsType<InvalidDataException>(refused.InnerException);
            Assert.Contains("identity", refused.InnerException.Message);
            Assert.Empty(live.Calls);

            File.WriteAllBytes(receipt, original);
            Admission admission = new Admission();
            using (var recovery = (GameNvProfileLease)recover.Invoke(new object[] { journal, admission, live, null })) recovery.Restore();
            Assert.Equal(new[] { "set " + name + " 1057EB71=", "save", "unbind " + name, "save", "delete " + name, "save" }, live.Calls);
            Assert.Equal(new[] { "Other" }, live.Apps.Keys);
            Assert.Equal(new[] { other }, live.Apps["Other"]);
            Assert.Equal(new[] { "Other" + pstate }, live.Settings.Keys);
            Assert.Equal("1,2,0,0,0,0", live.Settings["Other" + pstate].Text);
            Assert.True(admission.Receipt.OwnResources && admission.Receipt.ProfileName == name && admission.Receipt.JournalDirectory == journal);
            Assert.True(File.Exists(Path.Combine(journal, "terminal.tsv")));
            Assert.True(GameNvCanonicalStore.SafeToClear(data));
        }

        [Fact]
        public void LibraryInspectionShowsTheGamesProfileReadOnlyAndReportsAMissingDriver()
        {
            Drs drs = new Drs();
            drs.Apps["Shooter"] = new[] { Exe };
            drs.Settings["Shooter" + GameNvPrelaunchPlan.OpenGlId] = new GameNvSetting(true, 1, 0, 0, 0, 0);
            string text = GameMode.InspectNvProfile(new GameProfile { Name = "Shooter", ExecutablePath = Exe }, null, drs);
            Assert.StartsWith("Shooter | ", text);
            Assert.Contains("0x20C1221E=1 ProfileUser → " + GameNvPending.AlreadyMatches, text);
            Assert.Contains("0x1057EB71=0 GlobalUser → " + GameNvPending.Ready, text);
            string absent = GameMode.InspectNvProfile(new GameProfile { Name = "Shooter", ExecutablePath = Exe }, null, null);
            Assert.Contains("NVIDIA", absent);
        }
    }
}
