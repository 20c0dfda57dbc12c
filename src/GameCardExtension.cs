/*
 * Base for the optional body of a game card, tracking whether periodic display refreshing should
 * run. Each change of parent, visibility, handle, or the host form's size or disposal recomputes
 * CanRefreshDisplay. Only a real change updates DisplayRefreshActive and calls
 * OnDisplayRefreshActivityChanged. To catch changes higher up, it subscribes to every non-disposed
 * ancestor and the host form, and rebinds those subscriptions whenever the ancestry may have
 * moved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PaviseApp
{
    /// <summary>
    /// Optional body of the compact per-game card.
    /// </summary>
    abstract class GameCardExtension : Control
    {
        /// <summary>Preferred height at the parent's current width.</summary>
        public abstract int PreferredHeight { get; }

        /// <summary>
        /// Read and written with Volatile, so code off the UI thread can check the flag.
        /// </summary>
        protected bool DisplayRefreshActive { get { return Volatile.Read(ref displayActive); } }
        protected bool CanRefreshDisplay
        {
            get
            {
                var host = FindForm();
                return !displayDisposed && !displayHandleDestroyed &&
                    !IsDisposed && !Disposing &&
                    IsHandleCreated && host != null && !host.IsDisposed && !host.Disposing &&
                    PanelForm.ShouldRunUi(Visible && host.Visible, host.WindowState);
            }
        }
        protected virtual void OnDisplayRefreshActivityChanged(bool active)
        {
        }
        protected virtual void OnDisplayRefreshHandleDestroyed()
        {
        }


        /// <summary>
        /// rebind is true when the chain of parents may have changed, so subscriptions are rebuilt
        /// before the state is recomputed.
        /// </summary>
        void SyncDisplayActivity(bool rebind)
        {
            if (displayDisposed) return;
            if (rebind) WatchDisplayContext();
            bool next = CanRefreshDisplay;
            if (next == DisplayRefreshActive) return;
            Volatile.Write(ref displayActive, next);
            OnDisplayRefreshActivityChanged(next);
        }
        /// <summary>
        /// Always unsubscribes first, so rebinding never doubles handlers. Without a live handle,
        /// nothing is watched.
        /// </summary>
        void WatchDisplayContext()
        {
            UnwatchDisplayContext();
            if (displayHandleDestroyed || !IsHandleCreated) return;
            for (Control c = Parent; c != null; c = c.Parent)
            {
                if (c.IsDisposed) continue;
                displayAncestors.Add(c);
                c.ParentChanged += OnDisplayParentChanged;
                c.VisibleChanged += OnDisplayVisibilityChanged;
            }
            displayHost = FindForm();
            if (displayHost != null && !displayHost.IsDisposed)
            {
                // Resize covers minimize and restore, which change WindowState as used by
                // CanRefreshDisplay.
                displayHost.Resize += OnDisplayVisibilityChanged;
                displayHost.Disposed += OnDisplayHostDisposed;
            }
        }
        void UnwatchDisplayContext()
        {
            foreach(Control c in displayAncestors)
            {
                c.ParentChanged -= OnDisplayParentChanged;
                c.VisibleChanged -= OnDisplayVisibilityChanged;
            }
            displayAncestors.Clear();
            if (displayHost != null)
            {
                displayHost.Resize -= OnDisplayVisibilityChanged;
                displayHost.Disposed -= OnDisplayHostDisposed;
                displayHost = null;
            }
        }
        void OnDisplayParentChanged(object sender, EventArgs e) { SyncDisplayActivity(true); }
        void OnDisplayVisibilityChanged(object sender, EventArgs e) { SyncDisplayActivity(false); }
        void OnDisplayHostDisposed(object sender, EventArgs e)
        {
            SyncDisplayActivity(false);
            UnwatchDisplayContext();
        }
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            SyncDisplayActivity(true);
        }
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            SyncDisplayActivity(true);
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            // Cleared before the base call and the resync, so CanRefreshDisplay can report true
            // again.
            displayHandleDestroyed = false;
            base.OnHandleCreated(e);
            SyncDisplayActivity(true);
        }
        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Set first so the resync sees a destroyed handle and turns refreshing off before
            // subclasses are told.
            displayHandleDestroyed = true;
            SyncDisplayActivity(false);
            OnDisplayRefreshHandleDestroyed();
            UnwatchDisplayContext();
            base.OnHandleDestroyed(e);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Marks the control disposed and inactive before unsubscribing. After this,
                // SyncDisplayActivity returns at once.
                displayDisposed = true; Volatile.Write(ref displayActive, false);
                UnwatchDisplayContext();
            }
            base.Dispose(disposing);
        }


        public virtual int PreferredHeightForWidth(int width) { return PreferredHeight; }

        /// <summary>Receives the parent surface it may use for local contrast.</summary>
        public virtual void SetSurface(Color surface)
        {
        }
        readonly List<Control> displayAncestors=new List<Control>();
        Form displayHost;
        bool displayActive,displayHandleDestroyed,displayDisposed;
    }
}
