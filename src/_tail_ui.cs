using System;

namespace PaviseApp
{
    /// <summary>
    /// One eased value. Step moves Value a Speed fraction of the remaining distance toward Target
    /// and reports true while it moved; To snaps at once while UiClock.Frozen.
    /// </summary>
    internal struct Motion
    {
        public float Speed;
        private float value;
        private float target;

        public float Value { get { return value; } }
        public float Target { get { return target; } }

        public void To(float next)
        {
            target = next;
            if (UiClock.Frozen) value = next;
        }

        public void Set(float next) { value = target = next; }

        public bool Step()
        {
            if (value == target) return false;
            float speed = Speed <= 0f || Speed > 1f ? 1f : Speed;
            value += (target - value) * speed;
            if (Math.Abs(target - value) < 0.004f) value = target;
            return true;
        }
    }

    /// <summary>A game process as the English-input switch tracks it: id plus creation time.</summary>
    internal struct GameInputProcess
    {
        public int Pid;
        public long Creation;
    }

    /// <summary>The foreground window the input-language request is sent to.</summary>
    internal struct GameInputWindow
    {
        public IntPtr Handle;
        public int ProcessId;
        public uint ThreadId;
    }

    internal enum PerformanceLifetime
    {
        Persistent = 0,
        Preparation = 1,
        Entry = 2,
        Session = 3,
        Protection = 4,
    }

    internal enum PerformanceRestartScope
    {
        None = 0,
        ProcessRestart = 1,
        SystemRestart = 2,
    }

    /// <summary>The default value is the restart-required group.</summary>
    internal enum PerformanceSectionKind
    {
        RestartRequired = 0,
        General = 1,
    }
}
