using System.Resources;
using System.Windows.Forms;

namespace PaviseApp {
    static partial class Lang {
        /// <summary>
        /// Defaults to 0 until assigned; public and writable by any caller.
        /// </summary>
        public  static int Cur;
    }
}
