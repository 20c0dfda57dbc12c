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
            // The stored end line's state is mapped back before its fragment is matched.
            const string end = "SESSION event=end restoredProcessCount=2";
            Assert.Equal(end, LogText.Canonical(LogText.Record(end)));
        }
    }
}
