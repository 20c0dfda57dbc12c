using System;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>Window effects.</summary>
internal static class Fx {
    /// <summary>Fades a form in when it is first shown; does nothing while animation is off.</summary>
    public static void EnterForm(Form form) {
        if (form == null || form.IsDisposed || UiClock.Frozen) return;
        form.Opacity = 0.0;
        var timer = new Timer { Interval = 15 };
        timer.Tick += delegate {
            if (form.IsDisposed) { timer.Dispose(); return; }
            double next = form.Opacity + 0.16;
            if (next >= 1.0) { form.Opacity = 1.0; timer.Dispose(); }
            else form.Opacity = next;
        };
        form.FormClosed += delegate { timer.Dispose(); };
        timer.Start();
    }
}
}
