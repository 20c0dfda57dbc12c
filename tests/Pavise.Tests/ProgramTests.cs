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
                Assert.Equal(0, RunExe(""));
            }
        }

        [Fact]
        public void FinishUninstallWithoutItsArgumentExitsOneWithoutAWindow()
        {
            Assert.Equal(1, RunExe("--finish-uninstall"));
        }

        /// <summary>Starts the program's exe with the arguments; its exit code, or fails when it stays open.</summary>
        private static int RunExe(string arguments)
        {
            string exe = typeof(Program).Assembly.Location;
            bool mono = Type.GetType("Mono.Runtime") != null;
            ProcessStartInfo start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + arguments) { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                bool exited = process.WaitForExit(60000);
                if (!exited) process.Kill();
                Assert.True(exited, "the program opened instead of leaving");
                return process.ExitCode;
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
