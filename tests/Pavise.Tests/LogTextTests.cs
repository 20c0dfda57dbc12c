using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    public class LogTextTests
    {
        [Fact]
        public void RecordStoresChineseAndCanonicalGivesTheEnglishBack()
        {
            const string line = "THREAD placement action=pin attempt=2 detail=ok";
            string stored = LogText.Record(line);
            Assert.Contains(" 动作=", stored);
            Assert.Contains(" 尝试=", stored);
            Assert.Equal(line, LogText.Canonical(stored));
        }
    }
}
