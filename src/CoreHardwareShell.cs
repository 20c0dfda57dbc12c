/*
 * Provides a bounded retry policy for a failing native affinity audit, and a custom-painted card
 * that shows a game name, a CPU line and an icon. The retry class keeps state across calls:
 * ShouldRetry counts each failure and latches a stop that only Reset clears. The strip repaints
 * only when SetIdentity receives changed values. It draws an icon plate, then the original bitmap
 * or a fallback glyph, then two ellipsized text lines.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace PaviseApp {
    internal sealed class CoreAffinityAuditRetry {
        private long firstFailureTicks; private bool stopped;
        internal int Failures { get; private set; }
        /// <summary>
        /// Stops on any listed native error code, on the third failure, when the clock goes
        /// backwards, or once 30,000,000 ticks have passed since the first failure. For example,
        /// failures with error 2 at ticks 0 and 10 return true, and the third returns false because
        /// Failures reaches 3.
        /// </summary>
        internal bool ShouldRetry(int nativeError, long nowTicks) {
            // Once stopped, later calls return false without counting further failures.
            if (stopped) return false;
            // The first failure anchors the time window, and Reset sets this anchor back to zero.
            if (Failures == 0) firstFailureTicks = nowTicks;
            Failures++;
            stopped = nativeError == 1 || nativeError == 5 || nativeError == 6 || nativeError == 50 ||
                      nativeError == 87 || nativeError == 120 || nativeError == 1314 ||
                      Failures >= 3 || nowTicks < firstFailureTicks || nowTicks - firstFailureTicks >= 30000000L;
            return !stopped;
        }
        internal void Reset() { Failures = 0; firstFailureTicks = 0; stopped = false; }
    }
    internal sealed class CoreIdentityStrip : Control {
        private Bitmap originalIcon; private string gameName = "", cpuLine = "";
        internal CoreIdentityStrip() { Tag="backdrop-card";
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size=new Size(Theme.S(800),Theme.S(88)); BackColor=Theme.Card; AccessibleRole=AccessibleRole.Grouping; TabStop=false; }
        internal void SetIdentity(string name,string cpu,Bitmap icon) { name=name??""; cpu=cpu??"";
            // Strings are compared ordinally and the icon by reference, so repeated identical
            // calls skip Invalidate; a different Bitmap with the same pixels still triggers a
            // repaint.
            if(!string.Equals(gameName,name,StringComparison.Ordinal)||!string.Equals(cpuLine,cpu,StringComparison.Ordinal)||!ReferenceEquals(originalIcon,icon)){
                gameName=name;cpuLine=cpu;originalIcon=icon;AccessibleName=gameName;AccessibleDescription=cpuLine;Invalidate(); } }
        protected override void OnPaintBackground(PaintEventArgs e){CoreWorkspaceSurface.PaintCoreFrame(e.Graphics,ClientRectangle,this);}
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); Graphics g=e.Graphics; var gs=g.Save();
            // Strips shorter than S(72) switch to the narrow layout, which uses a 36-pixel icon,
            // text starting at S(72) and smaller fonts.
            try { g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; bool narrow=Height<Theme.S(72);
                int iconSize=Theme.S(narrow?36:48); Rectangle iconBounds=new Rectangle(Theme.S(20),(Height-iconSize)/2,iconSize,iconSize);
                using(var plate=Theme.TechPath(Rectangle.Inflate(iconBounds,Theme.S(3),Theme.S(3)),Theme.S(6))){
                    using(var fill=new SolidBrush(Theme.Inset)) g.FillPath(fill,plate);
                    using(var pen=new Pen(Col.Lerp(Theme.Card,Theme.StrokeHi,.58f))) g.DrawPath(pen,plate);}
                if(!DrawOriginalIcon(g,iconBounds))
                    Glyphs.Draw(g,"game",Rectangle.Inflate(iconBounds,-Theme.S(8),-Theme.S(8)),Theme.Dim);
                // Width is clamped at zero so a very narrow control never produces a negative text
                // rectangle.
                int x=Theme.S(narrow?72:84),width=Math.Max(0,Width-x-Theme.S(20));
                int textY=Math.Max(Theme.S(4),(Height-Theme.S(narrow?44:52))/2);
                var flags=TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding;
                TextRenderer.DrawText(g,gameName,Theme.UI(narrow?10.5f:12,true),new Rectangle(x,textY,width,Theme.S(narrow?24:28)),Theme.Fg,flags);
                TextRenderer.DrawText(g,cpuLine,Theme.UI(8.5f,false),new Rectangle(x,textY+Theme.S(narrow?25:31),width,Theme.S(narrow?17:21)),Theme.Dim,flags);
            } finally { g.Restore(gs); } }
        private bool DrawOriginalIcon(Graphics graphics,Rectangle bounds){
            if(originalIcon==null)return false;
            try{int sourceW=originalIcon.Width,sourceH=originalIcon.Height;
                if(sourceW<1||sourceH<1)return false;
                // Scales to fit while keeping the aspect ratio. For example, a 64x32 source in
                // 48x48 bounds gives a scale of 0.75 and draws 48x24, centred with a 12-pixel top
                // offset.
                float scale=Math.Min(bounds.Width/(float)sourceW,bounds.Height/(float)sourceH);
                int drawW=Math.Max(1,(int)Math.Round(sourceW*scale)),drawH=Math.Max(1,(int)Math.Round(sourceH*scale));
                Rectangle draw=new Rectangle(bounds.X+(bounds.Width-drawW)/2,bounds.Y+(bounds.Height-drawH)/2,drawW,drawH);
                graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(originalIcon,draw);return true;
            }catch(ArgumentException){return false;}catch(System.Runtime.InteropServices.ExternalException){return false;}
        }
    }
}
