using System;
using System.Runtime.InteropServices;
using System.Threading;
using PaviseApp.Interop;

namespace PaviseApp
{
    /// <summary>
    /// WASAPI shared-mode stream on one render endpoint (IAudioClient3): reads the engine periods
    /// of the mix format, opens an event-driven stream with a chosen period and renders silence.
    /// Endpoint notifications raise Revision and signal the owner's command event.
    /// </summary>
    internal sealed class LowLatencyAudioNative : ILaboratoryAudioDriver
    {
        const uint EventCallback = 0x00040000, Silent = 2;
        static readonly Guid AudioClient3 = new Guid("7ED4EE07-8E67-4CD4-8C1A-2B7A5987AD42");
        static readonly Guid RenderClient = new Guid("F294ACFC-3146-4483-A7BF-ADDCA7C260E2");

        readonly AutoResetEvent ready = new AutoResetEvent(false);
        readonly IMMDeviceEnumerator enumerator;
        readonly Notifications notifications;
        IMMDevice device;
        IAudioClient3 client;
        IAudioRenderClient render;
        IntPtr format;
        uint bufferFrames;
        LaboratoryAudioPeriod opened;

        [ComVisible(true)]
        sealed class Notifications : IMMNotificationClient
        {
            readonly AutoResetEvent command;
            internal long Revision;
            internal Notifications(AutoResetEvent command) { this.command = command; }
            void Changed() { Interlocked.Increment(ref Revision); command.Set(); }
            public void OnDeviceStateChanged(string id, int state) { Changed(); }
            public void OnDeviceAdded(string id) { Changed(); }
            public void OnDeviceRemoved(string id) { Changed(); }
            public void OnDefaultDeviceChanged(int dataFlow, int role, string id) { if (dataFlow == CoreAudio.Render) Changed(); }
            public void OnPropertyValueChanged(string id, PropertyKey key) { }
        }

        internal LowLatencyAudioNative(AutoResetEvent command)
        {
            enumerator = CoreAudio.Enumerator();
            notifications = new Notifications(command);
            CoreAudio.Check(enumerator.RegisterEndpointNotificationCallback(notifications));
        }

        public WaitHandle RenderReady { get { return ready; } }
        public long Revision { get { return Interlocked.Read(ref notifications.Revision); } }

        /// <summary>
        /// The enumerator name (BTHENUM, USB, HDAUDIO ...) tells the connection; none leaves it
        /// unknown. Null when there is no default render endpoint.
        /// </summary>
        public LaboratoryAudioEndpoint DefaultEndpoint()
        {
            IMMDevice current = null; IPropertyStore store = null;
            try
            {
                if (enumerator.GetDefaultAudioEndpoint(CoreAudio.Render, CoreAudio.Console, out current) < 0 || current == null) return null;
                string id; ushort type;
                CoreAudio.Check(current.GetId(out id));
                CoreAudio.Check(current.OpenPropertyStore(CoreAudio.ReadOnly, out store));
                string bus = CoreAudio.Text(store, CoreAudio.EnumeratorName, out type);
                return new LaboratoryAudioEndpoint { Id = id, Bluetooth = LaboratoryAudioSession.IsBluetooth(bus), ConnectionKnown = !string.IsNullOrEmpty(bus) };
            }
            finally { CoreAudio.Release(store); CoreAudio.Release(current); }
        }

        public LaboratoryAudioPeriod Open(string endpointId)
        {
            Close();
            CoreAudio.Check(enumerator.GetDevice(endpointId, out device));
            Guid iid = AudioClient3; object activated;
            CoreAudio.Check(device.Activate(ref iid, CoreAudio.ClsctxAll, IntPtr.Zero, out activated));
            client = (IAudioClient3)activated;
            format = client.GetMixFormat();
            opened = Describe(format);
            client.GetSharedModeEnginePeriod(format, out opened.Default, out opened.Fundamental, out opened.Minimum, out opened.Maximum);
            return opened;
        }

        public LaboratoryAudioPeriod Start(uint periodFrames)
        {
            client.InitializeSharedAudioStream(EventCallback, periodFrames, format, IntPtr.Zero);
            client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
            Guid iid = RenderClient;
            render = (IAudioRenderClient)client.GetService(ref iid);
            bufferFrames = client.GetBufferSize();
            RenderSilence();
            client.Start();
            return ReadPeriod();
        }

        public LaboratoryAudioPeriod ReadPeriod()
        {
            IntPtr current; uint frames;
            client.GetCurrentSharedModeEnginePeriod(out current, out frames);
            try
            {
                LaboratoryAudioPeriod result = Describe(current);
                result.Default = opened.Default; result.Fundamental = opened.Fundamental;
                result.Minimum = opened.Minimum; result.Maximum = opened.Maximum; result.Current = frames;
                return result;
            }
            finally { Marshal.FreeCoTaskMem(current); }
        }

        public void RenderSilence()
        {
            uint frames = bufferFrames - client.GetCurrentPadding();
            if (frames == 0) return;
            render.GetBuffer(frames);
            render.ReleaseBuffer(frames, Silent);
        }

        /// <summary>
        /// WAVEFORMATEX: nSamplesPerSec at offset 4, cbSize at 16; the identity is the hex of the
        /// whole structure with its extension.
        /// </summary>
        static LaboratoryAudioPeriod Describe(IntPtr wave)
        {
            int size = 18 + Marshal.ReadInt16(wave, 16);
            byte[] bytes = new byte[size];
            Marshal.Copy(wave, bytes, 0, size);
            return new LaboratoryAudioPeriod { SampleRate = Marshal.ReadInt32(wave, 4), FormatIdentity = BitConverter.ToString(bytes) };
        }

        public void Close()
        {
            try { if (client != null) client.Stop(); }
            finally
            {
                CoreAudio.Release(render); render = null;
                CoreAudio.Release(client); client = null;
                CoreAudio.Release(device); device = null;
                if (format != IntPtr.Zero) { Marshal.FreeCoTaskMem(format); format = IntPtr.Zero; }
                bufferFrames = 0;
            }
        }

        public void Dispose()
        {
            try { Close(); }
            finally
            {
                enumerator.UnregisterEndpointNotificationCallback(notifications);
                CoreAudio.Release(enumerator);
                ready.Dispose();
            }
        }
    }
}
