using System.Resources;
using System.Windows.Forms;

namespace PaviseApp {
    static partial class Lang {
        /// <summary>
        /// Defaults to 0 until assigned; public and writable by any caller.
        /// </summary>
        public  static int Cur;
        internal const int ZH = LangId.Zh;

        /// <summary>
        /// Short spellings of the LangId constants.
        /// </summary>
        internal static class C {
            internal const int Zh = LangId.Zh;
            internal const int Ja = LangId.Ja;
        }
    }
}
