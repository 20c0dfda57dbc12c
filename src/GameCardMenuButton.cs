/*
 * Three-dot card button that opens a context menu through a DropdownHost, aligned to the button's
 * right edge with a 5-unit gap and no edge margin. Mouse down and up, clicks and command keys are
 * passed through the host, so it can track the menu's open and close state. The button disposes
 * the host along with itself.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp
{
    sealed class GameCardMenuButton : PillButton
    {
        const int MenuGap=5;
        readonly DropdownHost host;

        internal bool MenuVisible { get { return host.IsVisible; } }
        internal ContextMenuStrip OwnedMenu { get { return host.Menu; } }
        internal Rectangle OwnedMenuPlacement { get { return host.LastPlacement; } }

        internal GameCardMenuButton() : base("")
        {
            host = new DropdownHost(this);
            host.AlignRight=true;
            host.GapLogical=MenuGap;
            host.EdgeMarginLogical=0;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The dot diameter is at least 2 pixels. Example: width 30 and diameter 3 give left
            // 13.5, and pitch 5 places the dots at 8.5, 13.5 and 18.5.
            float diameter=Math.Max(2,Theme.S(3));
            float pitch=Theme.S(5);
            float left=(Width-diameter)/2f;
            float top=(Height-diameter)/2f;
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            using (var dot=new SolidBrush(Enabled?Theme.Fg:Theme.Faint))
            for(int offset=-1;offset<=1;offset++)
                e.Graphics.FillEllipse(dot,left+offset*pitch,top,diameter,diameter);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The host is told about a left press before focus moves, so it can link this press to
            // the click that follows.
            if(e.Button==MouseButtons.Left&&CanInteract){ host.NoteMouseDown(); Focus(); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if(e.Button==MouseButtons.Left) host.NoteMouseUp();
        }
        protected override void OnClick(EventArgs e)
        {
            // The click is dropped when ConsumeCloseClick returns true, so that press does not
            // reopen the menu.
            if(CanInteract && !IsDisposed && !host.ConsumeCloseClick()) base.OnClick(e);
        }
        protected override bool ProcessCmdKey(ref Message message,Keys keys)
        {
            // The host handles command keys first, with PerformClick as its way to activate the
            // button.
            if(host.HandleCommandKey(keys,true,PerformClick)) return true;
            return base.ProcessCmdKey(ref message,keys);
        }

        internal void ShowMenu(ContextMenuStrip next){ host.Show(next); }
        internal void CloseMenu(){ host.Close(); }
        protected override void Dispose(bool disposing)
        { if(disposing) host.Dispose(); base.Dispose(disposing); }
    }
}
