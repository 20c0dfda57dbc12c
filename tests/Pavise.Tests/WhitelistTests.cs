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
            Assert.Throws<InvalidDataException>(() => WhitelistRule.Load(file));
            Assert.Equal(WhitelistRule.Presets().Select(r => r.Key), new GameMode(dir).GetWhitelistRules().Select(r => r.Key));
            Assert.Equal(tampered, File.ReadAllText(file));

            File.WriteAllText(file, "discord.exe\r\nsteam\r\n");
            Assert.Equal(new[] { "Name|DISCORD", "Name|STEAM" }, WhitelistRule.Load(file).Select(r => r.Key));
        }

        [Fact]
        public void ServicePickerHidesListedServicesAndHostsAreKeyedByTheGivenName()
        {
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "audiosrv" };
            List<ServicePickerDialog.Entry> rows = ServicePickerDialog.PrepareEntries(new[] {
                new ServiceListEntry("Audiosrv", "Windows Audio", 4), new ServiceListEntry("Spooler", "Print Spooler", 1),
                new ServiceListEntry("BITS", "Background Intelligent Transfer", 4), new ServiceListEntry("spooler", "dup", 1) }, listed);
            Assert.Equal(new[] { "BITS", "Spooler" }, rows.Select(row => row.Service.Name));

            // A service value is kept exactly; one that would need trimming is refused.
            Assert.Equal("Audiosrv", Rule(WhitelistRuleKind.Service, "Audiosrv").Value);
            WhitelistRule refused;
            Assert.False(WhitelistRule.TryCreate(WhitelistRuleKind.Service, " Audiosrv", out refused));
            // Here the service manager is out of reach: every name is reported, none as known.
            Dictionary<string, ServiceHostBinding> hosts = ServiceCatalog.ReadHosts(new[] { "Audiosrv", " Audiosrv" }, null);
            Assert.Equal(new[] { "Audiosrv", " Audiosrv" }, hosts.Keys);
            Assert.All(hosts.Values, host => Assert.False(host.Known));
        }

        [Fact]
        public void NamesAndPathsAreNormalized()
        {
            Assert.Equal("chrome.x64", WhitelistRule.NormalizeName("chrome.x64"));
            Assert.Equal("Game", WhitelistRule.NormalizeName("Game.EXE"));
            Assert.Equal(@"C:\Games\a.exe", WhitelistRule.NormalizeImagePath(@"c:/Games/x/../a.exe"));
            Assert.Equal(@"\\srv\share\a.exe", WhitelistRule.NormalizeImagePath(@"\\?\UNC\srv\share\a.exe"));
            Assert.Equal("", WhitelistRule.NormalizeImagePath(@"Games\a.exe"));
            Assert.Equal("", WhitelistRule.NormalizeImagePath(@"C:\..\a.exe"));
            WhitelistRule rule;
            Assert.False(WhitelistRule.TryCreate(WhitelistRuleKind.Name, @"C:\Games\a.exe", out rule));
            Assert.False(WhitelistRule.TryCreate(WhitelistRuleKind.Path, @"C:\Games\readme.txt", out rule));
            Assert.False(WhitelistRule.TryCreate(WhitelistRuleKind.Family, @"C:\Windows\System32\svchost.exe", out rule));
            Assert.False(WhitelistRule.TryCreate(WhitelistRuleKind.Family, @"C:\Program Files\tool.exe", out rule));
            Assert.False(WhitelistRule.TryCreate(WhitelistRuleKind.Preset, "nosuchplatform", out rule));
        }

        [Fact]
        public void RulesMatchTheProcessesTheSweepChecks()
        {
            var name = Rule(WhitelistRuleKind.Name, "discord.exe");
            var path = Rule(WhitelistRuleKind.Path, @"C:\Tools\obs64.exe");
            var family = Rule(WhitelistRuleKind.Family, @"C:\Games\Foo\foo.exe");
            var preset = Rule(WhitelistRuleKind.Preset, "Steam");
            var service = Rule(WhitelistRuleKind.Service, "Audiosrv");
            Assert.True(name.MatchesNormalized("Discord", @"D:\any\Discord.exe"));
            Assert.True(path.MatchesNormalized("x", @"c:\tools\OBS64.exe"));
            Assert.False(path.MatchesNormalized("obs64", @"C:\Other\obs64.exe"));
            Assert.True(family.MatchesNormalized("helper", @"C:\Games\Foo\bin\helper.exe"));
            Assert.False(family.MatchesNormalized("helper", @"C:\Games\Foobar\helper.exe"));
            Assert.True(preset.MatchesNormalized("steamwebhelper", ""));
            Assert.False(service.MatchesNormalized("Audiosrv", @"C:\Windows\System32\svchost.exe"));

            var process = new ProcEntry { Name = "Discord.exe", Path = @"D:\Discord\Discord.exe" };
            var rules = new List<WhitelistRule> { preset, name };
            Assert.True(WindowsBackgroundPolicy.ExplicitlyProtected(process, process.Path, rules, id => false));
            Assert.False(WindowsBackgroundPolicy.ExplicitlyProtected(new ProcEntry { Name = "steam" }, "", new[] { preset }, id => true));
        }
    }
}
