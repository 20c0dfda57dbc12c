/*
 * Shows a manual memory-cleanup button with a wrapped status line beneath it, both painted over
 * the shared workspace canvas. A click is only relayed as CleanRequested; the owner runs the
 * cleanup and reports back through ShowProgress, then ShowReport or ShowError. Every status change
 * goes through SetStatus, which re-lays out, repaints and raises GeometryChanged when the wrapped
 * text changes the control's height. The game-protection flag picks the button label and hint, but
 * the label is left alone while the button is busy so progress text stays visible.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Windows.Forms;
using PaviseApp;

namespace PaviseApp
{
    sealed class OverviewMemoryCleanupControl : Control
    {
        internal readonly MemoryCleanupButton CleanButton;
        private readonly ToolTip tips = new ToolTip();
        private string status;
        private bool gameProtected;
        internal Rectangle StatusBounds;
        internal event EventHandler GeometryChanged;
        internal event EventHandler CleanRequested;

        /// <summary>
        /// Without elevation the button is disabled and the status shows the permission message
        /// instead of the hint.
        /// </summary>
        internal OverviewMemoryCleanupControl(bool elevated)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            Tag = "workspace-canvas";
            BackColor = Theme.Bg;
            TabStop = false;
            CleanButton = new MemoryCleanupButton { Name = "overviewManualMemoryClean", Tag = "workspace-canvas",
                AccessibleName = ManualMemoryText.Title, AccessibleDescription = ManualMemoryText.Hint, Enabled = elevated };
            // The control does no cleanup itself; the owner must handle CleanRequested.
            CleanButton.Click += delegate { if (CleanRequested != null) CleanRequested(this, EventArgs.Empty); };
            Controls.Add(CleanButton);
            tips.SetToolTip(CleanButton, ManualMemoryText.Hint);
            SetStatus(elevated ? ManualMemoryText.Hint : ManualMemoryText.Permission);
        }

        internal void SetGamePolicy(bool protect)
        {
            // The flag starts false, so a first call with false returns here and changes nothing.
            if (gameProtected == protect) return;
            gameProtected = protect;
            CleanButton.AccessibleDescription = protect ? ManualMemoryText.GameHint : ManualMemoryText.Hint;
            tips.SetToolTip(CleanButton, CleanButton.AccessibleDescription);
            // While a cleanup runs, only the tooltip and accessible description follow the policy;
            // the progress label and status are kept.
            if (!CleanButton.Busy)
            {
                CleanButton.Text = protect ? ManualMemoryText.GameButton : ManualMemoryText.Button;
                SetStatus(protect ? ManualMemoryText.GameHint : ManualMemoryText.Hint);
            }
        }

        internal string StatusText { get { return status; } }

        /// <summary>
        /// Height is the 32-unit button plus a 6-unit gap (40 scaled units) plus the status text
        /// wrapped to the width less 2 units.
        /// </summary>
        internal int MeasureHeight(int width)
        {
            int textHeight = OverviewHudDrawing.TextHeight(status, Theme.UI(8f, false), Math.Max(1, width - Theme.S(2)));
            return Theme.S(40) + textHeight;
        }

        private void SetStatus(string value)
        {
            // Measuring with the old text first means GeometryChanged fires only when the new text
            // wraps to a different height, not on every update.
            int before = MeasureHeight(Width);
            status = value ?? "";
            AccessibleDescription = status;
            Arrange();
            Invalidate();
            if (before != MeasureHeight(Width) && GeometryChanged != null)
                GeometryChanged(this, EventArgs.Empty);
        }

        private void Arrange()
        {
            // Math.Max keeps widths at least 1 when the control is narrower than 2 scaled units or
            // has no size yet.
            CleanButton.SetBounds(0, 0, Math.Max(1, Width - Theme.S(2)), Theme.S(32));
            StatusBounds = new Rectangle(0, Theme.S(38), Math.Max(1, Width - Theme.S(2)),
                OverviewHudDrawing.TextHeight(status, Theme.UI(8f, false), Math.Max(1, Width - Theme.S(2))));
        }

        internal void ShowProgress(int number, ManualMemoryStep step)
        {
            CleanButton.Busy = true;
            // The PaviseMemory step forces game policy and shows a total of 1, for example "1/1
            // …"; other steps show their number over OrderedSteps.Length.
            if (step == ManualMemoryStep.PaviseMemory) SetGamePolicy(true);
            CleanButton.Text = ManualMemoryText.T("清理中…", "Cleaning…", "解放中…");
            SetStatus(number + "/" + (step == ManualMemoryStep.PaviseMemory ? 1 : ManualMemoryCleaner.OrderedSteps.Length)
                + " " + ManualMemoryText.Stage(step));
        }

        internal void ShowReport(ManualMemoryReport report)
        {
            CleanButton.Busy = false;
            // Busy is cleared first; the label is still set on the next line because SetGamePolicy
            // returns early when the flag does not change.
            SetGamePolicy(report.GameProtected);
            CleanButton.Text = gameProtected ? ManualMemoryText.GameButton : ManualMemoryText.Button;
            SetStatus(ManualMemoryText.Summary(report));
        }

        internal void ShowError(string message)
        {
            CleanButton.Busy = false;
            // The label returns to the current policy's text; the policy itself is left as it was.
            CleanButton.Text = gameProtected ? ManualMemoryText.GameButton : ManualMemoryText.Button;
            SetStatus(message);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The null check covers size changes raised before the constructor has assigned
            // CleanButton.
            if (CleanButton != null) Arrange();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The background comes from the shared canvas surface instead of a flat BackColor
            // fill.
            WorkspaceCanvasSurface.Paint(e.Graphics, this, e.ClipRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // StatusBounds was set by Arrange, so the text is drawn below the button at the
            // measured height.
            OverviewHudDrawing.Text(e.Graphics, status, Theme.UI(8f, false), StatusBounds, Theme.Dim);
        }

        protected override void Dispose(bool disposing)
        {
            // The ToolTip is not a child control, so it is disposed here explicitly.
            if (disposing) tips.Dispose();
            base.Dispose(disposing);
        }
    }
}
