/*
 * Plain holder of three unsigned 64-bit values and one array.
 */
using Microsoft.Win32;
using System.Security.Principal;
using System.Windows.Forms;

namespace PaviseApp {
internal sealed class IsolationCpuState {
    public ulong All, Allocated, Admitted;
    public ulong[] Physical;
}
}
