using System;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// The shared animation clock: a UI-thread timer of about 60 Hz that ticks only while woken, and
/// not at all while the main window is hidden (Suspended). Frozen turns animation off: motions
/// jump to their targets.
/// </summary>
internal static class UiClock {
    static Timer timer;
    static int frames;
    static bool suspended;

    public static event EventHandler Frame;

    public static bool Frozen { get; set; }

    public static bool Suspended {
        get { return suspended; }
        set {
            suspended = value;
            if (timer == null) return;
            if (value) timer.Stop();
            else if (frames > 0) timer.Start();
        }
    }

    /// <summary>Keeps the clock running for at least <paramref name="count"/> more frames. Call on the UI thread.</summary>
    public static void Wake(int count) {
        if (count > frames) frames = count;
        if (timer == null) {
            timer = new Timer { Interval = 16 };
            timer.Tick += Tick;
        }
        if (!suspended && !timer.Enabled) timer.Start();
    }

    static void Tick(object sender, EventArgs e) {
        if (frames <= 0 || suspended) { timer.Stop(); return; }
        frames--;
        EventHandler handler = Frame;
        if (handler != null) handler(null, EventArgs.Empty);
    }
}
}
