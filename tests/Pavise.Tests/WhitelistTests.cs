using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    public class WhitelistTests
    {
        static string NewDataDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pavise-wl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static WhitelistRule Rule(WhitelistRuleKind kind, string value)
        {
            WhitelistRule rule;
            Assert.True(WhitelistRule.TryCreate(kind, value, out rule));
            return rule;
        }

        [Fact]
        public void AddedProgramsAndServicesSurviveARestartAndRemovalToo()
        {
            string dir = NewDataDir();
            var mode = new GameMode(dir);
            Assert.Equal(PlatformRuntimePolicy.Platforms.Length, mode.GetWhitelistRules().Count);
            Assert.True(mode.AddWhitelistRules(new[] {
                Rule(WhitelistRuleKind.Name, "Discord.exe"), Rule(WhitelistRuleKind.Path, @"C:\Tools\obs64.exe"), Rule(WhitelistRuleKind.Service, "Audiosrv") }));
            List<string> keys = new GameMode(dir).GetWhitelistRules().Select(rule => rule.Key).ToList();
            Assert.Contains("Name|DISCORD", keys);
            Assert.Contains(@"Path|C:\TOOLS\OBS64.EXE", keys);
            Assert.Contains("Service|AUDIOSRV", keys);

            Assert.True(mode.RemoveWhitelistRule("Name|DISCORD"));
            Assert.DoesNotContain(new GameMode(dir).GetWhitelistRules(), rule => rule.Key == "Name|DISCORD");
        }

        [Fact]
        public void DamagedFileIsLeftAloneAndThePresetsGuard()
        {
            string dir = NewDataDir();
            var mode = new GameMode(dir);
            Assert.True(mode.AddWhitelistRules(new[] { Rule(WhitelistRuleKind.Name, "Discord") }));
            string file = Path.Combine(dir, WhitelistRule.FileName);
            string tampered = File.ReadAllText(file).Replace("name:Discord", "name:Spotify");
            File.WriteAllText(file, tampered);
            Assert.Equal(WhitelistRule.Presets().Select(r => r.Key), new GameMode(dir).GetWhitelistRules().Select(r => r.Key));
            Assert.Equal(tampered, File.ReadAllText(file));

            File.WriteAllText(file, "discord.exe\r\nsteam\r\n");
            Assert.Equal(new[] { "Name|DISCORD", "Name|STEAM" }, new GameMode(dir).GetWhitelistRules().Select(r => r.Key).Where(k => k.StartsWith("Name|")));
        }

        [Fact]
        public void ServicePickerHidesListedServicesAndHostsAreKeyedByTheGivenName()
        {
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "audiosrv" };
            List<ServicePickerDialog.Entry> rows = ServicePickerDialog.PrepareEntries(new[] {
                new ServiceListEntry("Audiosrv", "Windows Audio", 4), new ServiceListEntry("Spooler", "Print Spooler", 1),
                new ServiceListEntry("BITS", "Background Intelligent Transfer", 4), new ServiceListEntry("spooler", "dup", 1) }, listed);
            Assert.Equal(new[] { "BITS", "Spooler" }, rows.Select(row => row.Service.Name));

            // Here the service manager is out of reach: every name is reported, none as known.
            Dictionary<string, ServiceHostBinding> hosts = ServiceCatalog.ReadHosts(new[] { "Audiosrv", " Audiosrv" }, null);
            Assert.Equal(new[] { "Audiosrv", " Audiosrv" }, hosts.Keys);
            Assert.All(hosts.Values, host => Assert.False(host.Known));
        }

        [Fact]
        public void RulesProtectTheProcessesTheSweepChecks()
        {
            Func<WhitelistRule, string, string, bool> guards = (rule, name, image) =>
                WindowsBackgroundPolicy.ExplicitlyProtected(new ProcEntry { Name = name, Path = image }, image, new[] { rule }, id => false);
            var family = Rule(WhitelistRuleKind.Family, @"C:\Games\Foo\foo.exe");
            var path = Rule(WhitelistRuleKind.Path, @"C:\Tools\obs64.exe");
            var preset = Rule(WhitelistRuleKind.Preset, "Steam");
            Assert.True(guards(Rule(WhitelistRuleKind.Name, "discord.exe"), "Discord.exe", @"D:\any\Discord.exe"));
            Assert.True(guards(path, "x", @"c:\tools\OBS64.exe"));
            Assert.False(guards(path, "obs64", @"C:\Other\obs64.exe"));
            Assert.True(guards(family, "helper", @"C:\Games\Foo\bin\helper.exe"));
            Assert.False(guards(family, "helper", @"C:\Games\Foobar\helper.exe"));
            Assert.True(guards(preset, "steamwebhelper", ""));
            Assert.False(guards(Rule(WhitelistRuleKind.Service, "Audiosrv"), "Audiosrv", @"C:\Windows\System32\svchost.exe"));
            // A preset the caller skips protects nothing.
            Assert.False(WindowsBackgroundPolicy.ExplicitlyProtected(new ProcEntry { Name = "steam" }, "", new[] { preset }, id => true));
        }
    }
}
