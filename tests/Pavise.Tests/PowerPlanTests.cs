using System;
using System.Collections.Generic;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    [Collection("GameSession")]
    public class PowerPlanTests
    {
        static readonly Guid Balanced = new Guid("381b4222-f694-41f0-9685-ff5bb260df2e"), User = Guid.NewGuid();
        static readonly Guid MinState = new Guid(ManagedPowerPreset.MinState), MinCores = new Guid(ManagedPowerPreset.MinCores), Sub = new Guid(ManagedPowerPreset.Processor);

        /// <summary>Plans in memory; every setting of an existing plan reads 50 until written.</summary>
        private sealed class Plans : IManagedPowerPlans
        {
            internal readonly Dictionary<Guid, string> Names = new Dictionary<Guid, string> { { Balanced, "Balanced" }, { User, "Vendor plan" } };
            internal readonly Dictionary<string, uint> Values = new Dictionary<string, uint>();
            internal readonly List<Guid> Sources = new List<Guid>();
            internal Guid Missing, Stuck;
            static string Key(Guid scheme, Guid setting, bool ac) => scheme + "|" + setting + "|" + ac;
            public bool Exists(Guid scheme) => Names.ContainsKey(scheme);
            public bool IsOwned(Guid scheme) => Exists(scheme) && Names[scheme].StartsWith(Lang.T("t.powerplan.2"), StringComparison.Ordinal);
            public uint? Read(Guid scheme, Guid sub, Guid setting, bool ac) => !Exists(scheme) || setting == Missing ? (uint?)null : Values.TryGetValue(Key(scheme, setting, ac), out uint v) ? v : 50;
            public bool Write(Guid scheme, Guid sub, Guid setting, bool ac, uint value) { if (setting != Stuck) Values[Key(scheme, setting, ac)] = value; return true; }
            public string Name(Guid scheme) => Exists(scheme) ? Names[scheme] : null;
            public Guid Create(Guid source, string name) { Guid plan = Guid.NewGuid(); Sources.Add(source); Names[plan] = name; return plan; }
            public bool Delete(Guid scheme) => Names.Remove(scheme);
        }

        Guid active = User;

        static ManagedPowerHardwareFacts Desktop(bool x3d) =>
            new ManagedPowerHardwareFacts { Vendor = x3d ? "AuthenticAMD" : "GenuineIntel", CpuName = x3d ? "AMD Ryzen 7 9800X3D" : "Intel Core i7-14700K", Hybrid = !x3d, EfficiencyClassCount = x3d ? 1 : 2, AsymmetricCache = x3d };

        private Plans Setup(Func<ManagedPowerHardwareFacts> facts)
        {
            Plans plans = new Plans();
            PowerPlan.Plans = plans;
            PowerPlan.ReadActive = () => active;
            PowerPlan.SetActive = plan => { active = plan; return true; };
            PowerPlan.ReadFacts = facts;
            Settings.TryRemove(PowerPlan.CreationKey, true);
            Settings.TryRemove(PowerPlan.ReceiptKey, true);
            Assert.True(Settings.SaveStr(PowerPlan.ChoiceKey, "managed"));
            return plans;
        }

        private static void Reset()
        {
            PowerPlan.Plans = new PowerPlan.NativeManagedPowerPlans();
            PowerPlan.ReadActive = Native.ActivePowerScheme;
            PowerPlan.SetActive = Native.SetActivePowerScheme;
            PowerPlan.ReadFacts = ManagedPowerPreset.ReadFacts;
            Settings.TryRemove(PowerPlan.ChoiceKey, true);
        }

        [Fact]
        public void ManagedChoiceSwitchesToAVerifiedCopyOfTheTemplateAndReusesIt()
        {
            Plans plans = Setup(() => Desktop(false));
            try
            {
                // A desktop preset copies the balanced template, writes each value and switches.
                Assert.True(PowerPlan.ActivateMatchPlan() == true);
                Guid plan = active;
                Assert.Equal(new[] { Balanced }, plans.Sources);
                Assert.True(ManagedPowerPlanPolicy.HasManagedName(plans.Name(plan), "intel-hybrid"));
                Assert.Equal(plan.ToString("D") + ",intel-hybrid", Settings.LoadStr(PowerPlan.CreationKey, ""));
                Assert.Equal(User.ToString("D") + "," + plan.ToString("D"), Settings.LoadStr(PowerPlan.ReceiptKey, ""));
                Assert.Equal(100u, plans.Read(plan, Sub, MinCores, false));
                Assert.True(PowerPlan.RestoreMatchPlan());
                Assert.Equal(User, active);
                // The next match reuses the plan and writes a drifted value back.
                plans.Values.Clear();
                Assert.True(PowerPlan.ActivateMatchPlan() == true);
                Assert.Equal(plan, active);
                Assert.Single(plans.Sources);
                Assert.Equal(100u, plans.Read(plan, Sub, MinState, true));
                // A plan switched to by someone else during the match is kept.
                active = Balanced;
                Assert.True(PowerPlan.RestoreMatchPlan());
                Assert.Equal(Balanced, active);
                // Other hardware: the plan of the old preset is deleted; X3D leaves parking alone.
                active = User;
                PowerPlan.ReadFacts = () => Desktop(true);
                Assert.True(PowerPlan.ActivateMatchPlan() == true);
                Assert.False(plans.Exists(plan));
                Assert.True(ManagedPowerPlanPolicy.HasManagedName(plans.Name(active), "x3d"));
                Assert.Equal(50u, plans.Read(active, Sub, MinCores, true));
                Assert.True(PowerPlan.RestoreMatchPlan());
            }
            finally { Reset(); }
        }

        [Fact]
        public void LaptopBaseAndFailedOrUnfitPresetsSwitchNothing()
        {
            Plans plans = Setup(() => new ManagedPowerHardwareFacts { Vendor = "GenuineIntel", Mobile = true });
            try
            {
                // A laptop keeps its own plan as the base; an owned active plan left from a match
                // is skipped for the saved previous plan. An unread setting counts as unsupported.
                Guid left = plans.Create(Balanced, Lang.T("t.powerplan.2") + "old");
                active = left;
                Assert.True(Settings.SaveStr(PowerPlan.ReceiptKey, User.ToString("D") + "," + left.ToString("D")));
                plans.Missing = new Guid(ManagedPowerPreset.Epp);
                Assert.True(PowerPlan.ActivateMatchPlan() == true);
                Assert.Equal(User, plans.Sources[1]);
                Assert.Equal(5u, plans.Read(active, Sub, MinState, false));
                Assert.True(PowerPlan.RestoreMatchPlan());
                Assert.Equal(User, active);
                // A value that does not read back keeps the plan in use.
                plans.Values.Clear();
                plans.Stuck = MinState;
                Assert.False(PowerPlan.ActivateMatchPlan());
                Assert.Equal(User, active);
                Assert.Equal("", Settings.LoadStr(PowerPlan.ReceiptKey, ""));
                // A machine no preset fits (a virtual machine) keeps its plan and creates none.
                PowerPlan.ReadFacts = () => new ManagedPowerHardwareFacts { Vendor = "GenuineIntel", VirtualMachine = true };
                Settings.TryRemove(PowerPlan.CreationKey, true);
                Assert.Null(PowerPlan.ActivateMatchPlan());
                Assert.Equal(2, plans.Sources.Count);
            }
            finally { Reset(); }
        }
    }
}
