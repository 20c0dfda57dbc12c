using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SecondStartWhileTheLeaseIsHeldExitsWithoutAWindow()
        {
            Directory.CreateDirectory(Paths.Data);
            using (Program.MainInstanceBootstrapLease lease = Program.MainInstanceBootstrapLease.TryAcquire(Path.Combine(Paths.Data, "Pavise.instance.lock")))
            {
                Assert.NotNull(lease);
                string exe = typeof(Program).Assembly.Location;
                bool mono = Type.GetType("Mono.Runtime") != null;
                ProcessStartInfo start = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "") { UseShellExecute = false };
                using (Process second = Process.Start(start))
                {
                    bool exited = second.WaitForExit(60000);
                    if (!exited) second.Kill();
                    Assert.True(exited, "a second start opened the program instead of leaving");
                    Assert.Equal(0, second.ExitCode);
                }
            }
        }

        [Fact]
        public void TrayExitClosesTheMainWindow()
        {
            string data = TestKit.NewDir();
            using (GameMode mode = new GameMode(data))
            using (PanelForm form = new PanelForm(mode))
            {
                form.Show();
                Assert.False(UiClock.Suspended);
                NotifyIcon tray = (NotifyIcon)typeof(PanelForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                ToolStripItem exit = tray.ContextMenuStrip.Items[0];
                Assert.Equal(Lang.T("tray.exit"), exit.Text);
                exit.PerformClick();
                Assert.True(form.IsDisposed || !form.Visible);
            }
            Directory.Delete(data, true);
        }
    }
}
