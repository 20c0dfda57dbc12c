/*
 * Guards a WinForms control against reentrant activation. TryEnter claims the gate only when it is
 * free and DsInteraction allows activation, marks the control busy and can disable it. Leave
 * undoes this and restores the enabled state recorded at entry.
 */
using System;
using System.Windows.Forms;

namespace PaviseApp {
// UI control reentrancy/visible-state owner.
internal sealed class BusyGate {
	private readonly Control control;
	private readonly IBusyInteractive target;
	private readonly bool disableWhileBusy;
	private bool held;
	private bool wasEnabled;
	public bool Held { get { return held; } }

	public BusyGate(Control control, bool disableWhileBusy) {
		if (control == null) throw new ArgumentNullException("control");
		this.control = control;
		target = control as IBusyInteractive;
		this.disableWhileBusy = disableWhileBusy;
	}

	public bool TryEnter() {
		if (held || !DsInteraction.CanActivate(control)) return false;
		held = true;
		wasEnabled = control.Enabled;
		if (target != null) target.Busy = true;
		if (disableWhileBusy) control.Enabled = false;
		return true;
	}

	public void Leave() {
		if (!held) return;
		held = false;
		// A disposed control is left untouched, but the gate is still released.
		if (!control.IsDisposed) {
			if (target != null) target.Busy = false;
			if (disableWhileBusy) control.Enabled = wasEnabled;
		}
	}
}
}
