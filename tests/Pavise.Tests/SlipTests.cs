using System.Linq;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    public class SlipTests
    {
        // ActionLogProjection names the MMCSS action by Lang "t.gamemodeenv.7"; without a table
        // entry the Logs page showed the raw key.
        [Fact]
        public void MmcssActionIsNamedNotShownAsKey()
        {
            string raw = "2026-12-15 10:00:00 " + LogText.Record("INFO AUTO [] mmcss | applied") + "\n";
            LogEventEntry row = Assert.Single(ActionLogProjection.Project(LogStreamView.ParseEvents(raw), 3, null));
            Assert.StartsWith(Lang.T("auto.mmcss") + " · ", row.Message);
        }
    }
}
