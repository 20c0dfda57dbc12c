using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    public class RenderThreadTests
    {
        const int Pid = 4242, Presenter = 100, Worker = 200;

        sealed class Feed : IDisposable
        {
            readonly List<IntPtr> buffers = new List<IntPtr>();
            internal readonly FrameCoordinationSampler.Evidence Evidence;
            internal Feed()
            {
                FrameCoordinationSample sample = new FrameCoordinationSample { Pid = Pid, Birth = 1 };
                sample.Threads[Presenter] = 10;
                sample.Threads[Worker] = 20;
                Evidence = new FrameCoordinationSampler.Evidence { Sample = sample, Begin = 0, Half = 1600, End = 3200 };
            }
            void Send(Guid provider, int tid, long time, byte opcode, ushort id, byte[] payload)
            {
                IntPtr data = Marshal.AllocHGlobal(payload.Length);
                buffers.Add(data);
                Marshal.Copy(payload, 0, data, payload.Length);
                Native.EventRecord r = new Native.EventRecord();
                r.EventHeader.ProviderId = provider;
                r.EventHeader.ThreadId = (uint)tid;
                r.EventHeader.ProcessId = Pid;
                r.EventHeader.TimeStamp = time;
                r.EventHeader.EventDescriptor.Opcode = opcode;
                r.EventHeader.EventDescriptor.Id = id;
                r.UserData = data;
                r.UserDataLength = (ushort)payload.Length;
                Evidence.Receive(ref r);
            }
            internal void Switch(long time, int incoming, int outgoing, byte state)
            {
                byte[] p = new byte[24];
                BitConverter.GetBytes(incoming).CopyTo(p, 0);
                BitConverter.GetBytes(outgoing).CopyTo(p, 4);
                p[14] = state;
                Send(FrameCoordinationSampler.KernelThread, 0, time, 36, 0, p);
            }
            internal void Ready(long time, int readied)
            {
                byte[] p = new byte[8];
                BitConverter.GetBytes(readied).CopyTo(p, 0);
                Send(FrameCoordinationSampler.KernelThread, 0, time, 50, 0, p);
            }
            internal void Present(long time)
            {
                Send(FrameCoordinationSampler.D3d9, Presenter, time, 0, 1, new byte[4]);
                Send(FrameCoordinationSampler.D3d9, Presenter, time + 1, 0, 2, new byte[4]);
            }
            /// <summary>
            /// frames cycles spread over the 3200-tick window: the worker runs, readies the
            /// presenter, which runs, presents, and readies the worker again.
            /// </summary>
            internal void Frames(int frames)
            {
                for (int i = 0; i < frames; i++)
                {
                    long t = 10 + i * 3000L / frames;
                    Switch(t, Worker, 0, 5);
                    Ready(t + 5, Presenter);
                    Switch(t + 10, Presenter, Worker, 5);
                    Present(t + 20);
                    Ready(t + 30, Worker);
                    Switch(t + 40, 0, Presenter, 5);
                }
            }
            public void Dispose() { foreach (IntPtr b in buffers) Marshal.FreeHGlobal(b); }
        }

        static int Dominant(FrameCoordinationSampler.Evidence evidence)
        {
            int first = FrameCoordinationSampler.Dominant(evidence.Presents[0], 8, 0.7);
            return first == FrameCoordinationSampler.Dominant(evidence.Presents[1], 8, 0.7) ? first : 0;
        }

        [Fact]
        public void SamplerFindsTheRenderThreadAndItsWorkerFromSchedulerAndPresentEvents()
        {
            using (Feed feed = new Feed())
            {
                feed.Frames(40);
                Assert.Equal(Presenter, Dominant(feed.Evidence));
                Assert.Equal(Worker, FrameCoordinationSampler.SelectWorker(feed.Evidence, Presenter));
            }
            using (Feed few = new Feed())
            {
                few.Frames(8);
                Assert.Equal(0, Dominant(few.Evidence));
                Assert.Equal(0, FrameCoordinationSampler.SelectWorker(few.Evidence, Presenter));
            }
            Assert.Equal(FrameCaptureIssue.EventsLost, FrameCoordinationSampler.CaptureIssue(true, 0, true, true, 0, 3, FrameCaptureIssue.None, 0));
            Assert.Equal(FrameCaptureIssue.None, FrameCoordinationSampler.CaptureIssue(true, 0, true, true, 0, 0, FrameCaptureIssue.None, 0));
        }

        static ThreadRelationSnapshot Relation(int frames, uint lost, bool invalidate)
        {
            using (Feed feed = new Feed())
            {
                feed.Evidence.Relation = new ThreadRelationCollector(feed.Evidence.Sample.Threads, 0, 1600, 3200, 1000);
                feed.Frames(frames);
                if (invalidate) feed.Evidence.Relation.Invalidate("lost");
                feed.Evidence.Sample.LostEvents = lost;
                return feed.Evidence.Relation.Build(feed.Evidence.Sample, Presenter, feed.Evidence.Edges, FrameCaptureIssue.None, (tid, created) => true, false, () => true);
            }
        }

        [Fact]
        public void RelationCollectorRebuildsRoleMetricsAndRefusesAnInvalidWindow()
        {
            ThreadRelationSnapshot relation = Relation(40, 0, false);
            Assert.True(relation.Valid, relation.Reason);
            Assert.Equal(Presenter, relation.Presenter.Tid);
            Assert.Equal(Worker, relation.Worker.Tid);
            Assert.Equal(39, relation.PresentIntervals);
            Assert.True(relation.ForwardFirst >= 12 && relation.ForwardSecond >= 12 && relation.ReverseFirst >= 12);
            Assert.True(relation.Presenter.RunningMs > 0 && relation.Presenter.ReadyMs > 0);
            Assert.Equal(0, relation.Presenter.StateConflicts);
            Assert.Null(Relation(8, 0, false).Worker);
            ThreadRelationSnapshot lost = Relation(40, 3, true);
            Assert.False(lost.Valid);
            Assert.Null(lost.Presenter);
            Assert.Equal(3u, lost.LostEvents);
            string reason;
            Assert.False(UnifiedThreadPressurePolicy.Accept(lost, relation.Presenter, out reason));
        }

        [Fact]
        public void CaptureRequestWaitsForForegroundAndIdentityAndSpendsAtMostItsBudget()
        {
            long second = TimeSpan.FromSeconds(1).Ticks, now = 1000 * second;
            ThreadLayoutCaptureRequest request = new ThreadLayoutCaptureRequest(Pid, 1, "g", now, null);
            request.ObserveIdentitySnapshot(true, now + 5 * second);
            request.ObserveIdentitySnapshot(true, now + 10 * second);
            Assert.False(request.NeedsCapture(now + 10 * second));
            Assert.True(request.NeedsCapture(now + 15 * second));
            request.SetForeground(false, now + 16 * second);
            Assert.False(request.NeedsCapture(now + 16 * second));
            request.SetForeground(true, now + 17 * second);
            request.ObserveIdentitySnapshot(true, now + 30 * second);
            request.ObserveIdentitySnapshot(true, now + 32 * second);
            int stage;
            Assert.True(request.TryBegin(now + 32 * second, out stage));
            request.Complete(stage, new FrameCoordinationSample { Pid = Pid, Birth = 1 }.Reject(FrameCaptureIssue.InsufficientEvidence, "few"), now + 35 * second);
            Assert.False(request.ReadyForPlacement(now + 36 * second));
            request.ObserveIdentitySnapshot(true, now + 60 * second);
            request.ObserveIdentitySnapshot(true, now + 66 * second);
            Assert.True(request.TryBegin(now + 66 * second, out stage));
            request.Complete(stage, null, now + 70 * second);
            Assert.True(request.ObservationExhausted);
            Assert.True(request.ReadyForPlacement(now + 71 * second));
            Assert.False(request.NeedsCapture(now + 200 * second));
        }

        sealed class Memory : IFrameThreadMemory
        {
            internal int Value = 2;
            public bool UnderPressure(int pid, long birth) { return true; }
            public int ReadMemory(FrameThreadReceipt identity, out int priority) { priority = Value; return 0; }
            public bool SetMemory(FrameThreadReceipt identity, int expected, int desired) { if (Value != expected) return false; Value = desired; return true; }
        }

        [Fact]
        public void FrameMemoryProtectionJournalsRaisesAndRestoresOnlyItsOwnValue()
        {
            Assert.True(Settings.SaveStr(OvernightPerformancePolicy.Key, "1"));
            try
            {
                Memory memory = new Memory();
                List<FrameThreadReceipt> chosen = new List<FrameThreadReceipt> { new FrameThreadReceipt { Pid = Pid, ProcessBirth = 1, Tid = Presenter, ThreadBirth = 10, Original = 0 } };
                Assert.True(FrameMemoryProtection.Apply(chosen, memory, () => true));
                Assert.Equal(5, memory.Value);
                Assert.True(FrameMemoryProtection.HasResidue && FrameMemoryProtection.Healthy());
                Assert.True(FrameMemoryProtection.Restore());
                Assert.Equal(2, memory.Value);
                Assert.True(FrameMemoryProtection.Apply(chosen, memory, () => true));
                memory.Value = 3;
                Assert.False(FrameMemoryProtection.Healthy());
                Assert.True(FrameMemoryProtection.Restore());
                Assert.Equal(3, memory.Value);
                Assert.False(FrameMemoryProtection.HasResidue);
            }
            finally { Settings.SaveStr(OvernightPerformancePolicy.Key, "0"); }
        }

        [Fact]
        public void TimerModeControllerJournalsTheBootAndRestoresWhatItOwns()
        {
            string boot = BootSessionIdentity.Create(Guid.NewGuid(), 7);
            bool on = false, owned = false;
            int enables = 0;
            TimerModeController timers = new TimerModeController
            {
                Boot = () => boot, TickOn = () => on, TickOwned = () => owned,
                TickEnable = () => { enables++; return on = owned = true; }, TickRestore = () => { on = owned = false; return true; },
                GlobalOn = () => false, GlobalOwned = () => false, GlobalEnable = () => false, GlobalRestore = () => true
            };
            timers.BeginAutomaticCycle(boot);
            timers.Sync(true, false, 22631, 1);
            Assert.Equal("pending-reboot", timers.TickState);
            Assert.Equal(1, enables);
            timers.Sync(true, false, 22631, 2);
            Assert.Equal(1, enables);
            timers.Sync(false, false, 22631, 3);
            Assert.False(owned);
            Assert.Equal("restore-pending-reboot", timers.TickState);
        }

        [Fact]
        public void LastSessionReadingGivesTheDialogAHintPerStrategy()
        {
            ThreadRelationSnapshot relation = Relation(40, 0, false);
            SchedulingBottleneckEvidence evidence = SchedulingBottleneckEvidence.From(relation, new HardThreadIdentity(Presenter, 10), DateTime.Now);
            Assert.False(string.IsNullOrEmpty(evidence.Hint(SchedulingStrategy.RenderCore)));
            Assert.False(string.IsNullOrEmpty(evidence.Describe()));
            Assert.Null(GameMode.LastBottleneck(new GameProfile { Id = "never-played" }));
        }
    }
}
