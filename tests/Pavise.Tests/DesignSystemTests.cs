using System;
using System.Drawing;
using System.Windows.Forms;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    // The interface scale is process-wide: these tests run alone.
    [CollectionDefinition("InterfaceScale", DisableParallelization = true)]
    public class InterfaceScaleCollection { }

    [Collection("InterfaceScale")]
    public class DesignSystemTests
    {
        private sealed class KeyToggle : Toggle
        {
            internal void Key(Keys keys) { OnKeyDown(new KeyEventArgs(keys)); }
        }

        private sealed class KeySelect : TechSelect
        {
            internal bool Key(Keys keys) { Message m = new Message(); return ProcessCmdKey(ref m, keys); }
        }

        private sealed class KeyPicker : PerformanceProfilePicker
        {
            internal KeyPicker() : base(new[] { 0, 1, 2 }, i => "p" + i, i => "", () => "list") { }
            internal bool Key(Keys keys) { Message m = new Message(); return ProcessCmdKey(ref m, keys); }
            internal ToolStripDropDown Strip { get { return popup; } }
            internal Control List { get { return list; } }
        }

        [Fact]
        public void MotionEasesToItsTargetAndSnapsWhileFrozen()
        {
            Motion m = new Motion { Speed = 0.5f };
            m.To(1f);
            Assert.Equal(0f, m.Value);
            Assert.True(m.Step());
            Assert.Equal(0.5f, m.Value);
            int steps = 0;
            while (m.Step()) Assert.True(++steps < 20);
            Assert.Equal(1f, m.Value);

            UiClock.Frozen = true;
            try { m.To(0f); }
            finally { UiClock.Frozen = false; }
            Assert.Equal(0f, m.Value);
            Assert.False(m.Step());
        }

        [Fact]
        public void ToggleFlipsOnPlainActivationKeysOnly()
        {
            using (var toggle = new KeyToggle())
            {
                int changed = 0;
                toggle.CheckedChanged += (s, e) => changed++;
                toggle.Key(Keys.Space);
                Assert.True(toggle.Checked);
                toggle.Key(Keys.Enter);
                Assert.False(toggle.Checked);
                toggle.Key(Keys.Space | Keys.Shift);
                toggle.Busy = true;
                toggle.Key(Keys.Space);
                Assert.False(toggle.Checked);
                toggle.Busy = false;
                toggle.SetSilently(true);
                Assert.True(toggle.Checked);
                Assert.Equal(2, changed);
            }
        }

        [Fact]
        public void TechSelectRaisesOnRealChangesAndOpensFromTheKeyboard()
        {
            using (var form = new Form())
            using (var select = new KeySelect())
            {
                form.Controls.Add(select);
                form.Show();
                int raised = 0, last = -1;
                select.SelectionChanged += i => { raised++; last = i; };
                select.SetItems(new[] { "a", "b", "c" });
                Assert.Equal(0, select.SelectedIndex);
                select.SelectIndex(2);
                select.SelectIndex(2);
                select.SetSilently(1);
                Assert.Equal(1, raised);
                Assert.Equal(2, last);
                Assert.Equal("b", select.SelectedText);
                // A shorter list clamps the index without an event.
                select.SetItems(new[] { "x" });
                Assert.Equal(0, select.SelectedIndex);
                select.SetItems(new[] { "a", "b", "c" });

                Assert.True(select.Key(Keys.Down));
                Assert.True(select.DropDownVisible);
                Assert.True(select.Key(Keys.Escape));
                Assert.False(select.DropDownVisible);
                Assert.False(select.Key(Keys.Escape));
                Assert.False(select.Key(Keys.Shift | Keys.Down));

                select.Busy = true;
                select.SelectIndex(1);
                Assert.True(select.Key(Keys.Down));
                Assert.False(select.DropDownVisible);
                Assert.Equal(1, raised);
            }
        }

        [Fact]
        public void PickedProfileListOutlivesTheClickThatFollows()
        {
            using (var form = new Form())
            using (var picker = new KeyPicker())
            {
                form.Controls.Add(picker);
                form.Show();
                int picked = -1;
                picker.SelectionChanged += (s, e) => picked = picker.SelectedIndex;
                Assert.True(picker.Key(Keys.F4));
                ToolStripDropDown first = picker.Strip;
                foreach (Keys key in new[] { Keys.Down, Keys.Enter })
                {
                    Message down = Message.Create(picker.List.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
                    Assert.True(picker.List.PreProcessMessage(ref down));
                }
                Application.DoEvents();
                Assert.Equal(1, picked);
                // The message loop may still hold the closed list: it is released only by the next one.
                Assert.False(first.IsDisposed);
                Assert.True(picker.Key(Keys.F4));
                Assert.True(first.IsDisposed);
            }
        }
    }
}
