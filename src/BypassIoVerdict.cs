using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;

namespace PaviseApp {
// Read-only BypassIO evidence snapshot for the UI.
internal sealed class BypassIoVerdict {
	public bool Supported;
	public bool Enabled;
	public int Status;					// BypassIoStatus code
	/// <summary>
	/// The string fields default to empty, never null, unless a caller assigns null.
	/// </summary>
	public string Path="";				// configured path or empty
	public string Blocker="";			// policy/evidence reason
	public string Reason="";
}
}
