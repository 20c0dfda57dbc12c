using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    public class LangTests
    {
        [Fact]
        public void KeyResolvesInBothLanguagesAndMissingKeyComesBackAsItself()
        {
            Assert.Equal("退出", Lang.T("tray.exit", 0));
            Assert.Equal("Exit", Lang.T("tray.exit", 1));
            Assert.Equal("no.such.key", Lang.T("no.such.key", 1));
            // Log keys always resolve to Chinese.
            Assert.Equal("运行日志记录已开启", Lang.T("log.logwrites.on", 1));
        }
    }
}
