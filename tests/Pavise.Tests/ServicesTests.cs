using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void MissingKeyReadsAsEmptyAndFallbacksApply()
        {
            string value;
            Assert.True(Settings.TryLoadStr("SvcTest_Missing", out value));
            Assert.Equal("", value);
            Assert.Equal("fb", Settings.LoadStr("SvcTest_Missing", "fb"));
            Assert.True(Settings.Load("SvcTest_Missing", true));
            bool stored;
            Assert.False(Settings.TryLoadStoredBool("SvcTest_Missing", out stored));
        }

        [Fact]
        public void ValuesRoundTripReachTheStoreFileAndRemoveClearsThem()
        {
            Settings.Remove("SvcTest_Flag");
            Assert.True(Settings.SaveStrDurable("SvcTest_Text", "a|b"));
            Assert.Equal("a|b", Settings.LoadStr("SvcTest_Text", ""));
            Assert.True(Settings.LoadCached("SvcTest_Flag", true));
            Assert.True(Settings.SaveDurable("SvcTest_Flag", false));
            // A write makes the cached answer stale.
            Assert.False(Settings.LoadCached("SvcTest_Flag", true));
            // Mono keeps the registry in files under HOME; a durable save is on disk for the next run.
            string file = Directory.GetFiles(Path.Combine(System.Environment.GetEnvironmentVariable("HOME"), ".mono", "registry", "CurrentUser"), "values.xml", SearchOption.AllDirectories)
                .Single(f => f.ToLowerInvariant().Contains("paviseauto"));
            // Another writer may be rewriting the file this instant: look again briefly.
            bool onDisk = false;
            for (int i = 0; i < 20 && !onDisk; i++) { onDisk = File.ReadAllText(file).Contains("SvcTest_Text"); if (!onDisk) System.Threading.Thread.Sleep(50); }
            Assert.True(onDisk);

            Settings.Remove("SvcTest_Text");
            Assert.True(Settings.TryRemove("SvcTest_Flag", true));
            Assert.Equal("", Settings.LoadStr("SvcTest_Text", ""));
            bool stored;
            Assert.False(Settings.TryLoadStoredBool("SvcTest_Flag", out stored));
            Assert.True(Settings.TryRemove("SvcTest_Flag", false));
        }

        [Fact]
        public void StoredNamesMatchThePrefixOrdinally()
        {
            Settings.SaveStr("SvcTest_Names_b", "1");
            Settings.SaveStr("SvcTest_Names_a", "1");
            Settings.SaveStr("SvcTest_NamesX", "1");
            Settings.SaveStr("svctest_names_c", "1");
            string[] names;
            Assert.True(Settings.TryLoadStoredNames("SvcTest_Names_", out names));
            Assert.Equal(new[] { "SvcTest_Names_a", "SvcTest_Names_b" }, names);
        }

        [Fact]
        public void LoggerWritesTheLogTextRecordOnlyWhileAllowed()
        {
            const string message = "THREAD placement action=pin attempt=2\ndetail=svc-test";
            Logger.Info(message);
            string last = File.ReadAllLines(Logger.FilePath).Last(l => l.Contains("svc-test"));
            Assert.Matches("^\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d " + Regex.Escape(LogText.Record("INFO " + message.Replace('\n', ' '))) + "$", last);

            Settings.Save("LogWritesEnabled", false);
            try { Logger.Warn("svc-test-muted"); }
            finally { Settings.Remove("LogWritesEnabled"); }
            Assert.DoesNotContain("svc-test-muted", File.ReadAllText(Logger.FilePath));
        }

        [Fact]
        public void LoggerRollsAFullLogOverToOld()
        {
            Directory.CreateDirectory(Paths.Data);
            File.WriteAllText(Logger.FilePath, new string('x', 4 * 1024 * 1024 - 10) + "\n");
            Logger.Warn("svc-test-roll");
            Assert.True(new FileInfo(Logger.FilePath + ".old").Length >= 4 * 1024 * 1024 - 10);
            Assert.Contains("svc-test-roll", File.ReadAllText(Logger.FilePath));
            Assert.True(new FileInfo(Logger.FilePath).Length < 4096);
        }
    }
}
