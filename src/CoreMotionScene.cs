/*
 * Renders animated vector emblems into a GDI+ Graphics from an id, elapsed seconds and one accent
 * color. Draw checks the id and time, stores the target and a palette derived from the accent in
 * fields, sets up a clipped, centered and scaled coordinate space, and dispatches to one scene
 * method per id. Each scene is a function of elapsed seconds alone, built from sines and
 * Fract-wrapped cycles, and composes shared primitives such as Halo, Orb, Ribbon, Surface and the
 * DiskPoint and SpacePoint projections. Those primitives draw through the shared g, pen, brush and
 * tint fields, so they only work while Draw is running, and one instance must not draw two scenes
 * at once.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PaviseApp {
/// <summary>
/// Holds a pre-rendered glow sprite and reusable pen, brush and color matrix; call Dispose to
/// release them.
/// </summary>
internal sealed class CoreMotionScene:IDisposable{
const double Tau=Math.PI*2;
/// <summary>
/// g and the four palette colors are set at the start of each Draw, and g is cleared when Draw
/// ends. pen, brush and tint are mutated by every primitive that uses them, so each primitive sets
/// the color and width it needs before drawing.
/// </summary>
Graphics g;Color accent,high,second,dark;bool light;readonly Pen pen=new Pen(Color.White,1);readonly SolidBrush brush=new SolidBrush(Color.White);readonly Bitmap glow;readonly ImageAttributes glowInk=new ImageAttributes();readonly ColorMatrix tint=new ColorMatrix();
/// <summary>
/// Builds the 96x96 glow sprite. Each pixel's distance from the center 47.5 is normalized by 47.5,
/// and v=255*(1-d)^2.4 goes into all four channels: premultiplied white whose alpha falls to 0 at
/// the rim. For example, d=0.5 gives about 48. The copy writes rows back to back, which relies on
/// the locked stride being exactly 96*4 bytes.
/// </summary>
internal CoreMotionScene(){pen.LineJoin=LineJoin.Round;pen.StartCap=pen.EndCap=LineCap.Round;glow=new Bitmap(96,96,PixelFormat.Format32bppPArgb);int[] px=new int[96*96];for(int y=0;y<96;y++)for(int x=0;x<96;x++){double d=Math.Sqrt((x-47.5)*(x-47.5)+(y-47.5)*(y-47.5))/47.5;int v=d>=1?0:(int)(255*Math.Pow(1-d,2.4));px[y*96+x]=(v<<24)|(v<<16)|(v<<8)|v;}BitmapData data=glow.LockBits(new Rectangle(0,0,96,96),ImageLockMode.WriteOnly,PixelFormat.Format32bppPArgb);try{Marshal.Copy(px,0,data.Scan0,px.Length);}finally{glow.UnlockBits(data);}}
/// <summary>
/// Does nothing for ids that CoreMotionCatalog does not report as valid, for ids it reports as
/// native, and for bounds under 2 px. NaN, infinite and negative times become 0. u maps a virtual
/// square of 440 units, or 420 for ids 6 and 11, onto the shorter side around the center: bounds of
/// 220x300 give u=0.5, so a radius of 220 units reaches 110 px. Save and Restore undo the clip,
/// transform and quality settings, and g is nulled even when a scene throws.
/// </summary>
internal void Draw(Graphics target,RectangleF bounds,int id,double seconds,Color color,bool lightMode){if(!CoreMotionCatalog.Valid(id)||CoreMotionCatalog.IsNative(id)||bounds.Width<2||bounds.Height<2)return;if(double.IsNaN(seconds)||double.IsInfinity(seconds))seconds=0;seconds=Math.Max(0,seconds);g=target;accent=color;light=lightMode;pen.LineJoin=LineJoin.Round;high=Col.Lerp(color,Color.White,light?.35f:.76f);second=Col.Lerp(color,Color.White,.25f);dark=Col.Lerp(color,Color.Black,.78f);var state=g.Save();try{g.SetClip(bounds,CombineMode.Intersect);float u=Math.Min(bounds.Width,bounds.Height)/(id==6||id==11?420f:440f);g.TranslateTransform(bounds.X+bounds.Width/2,bounds.Y+bounds.Height/2);g.ScaleTransform(u,u);g.SmoothingMode=SmoothingMode.AntiAlias;g.PixelOffsetMode=PixelOffsetMode.HighQuality;switch(id){case 1:Seraph(seconds);break;case 4:Phoenix(seconds);break;case 5:VoidDragon(seconds);break;case 7:Demon(seconds);break;case 2:PlasmaStorm(seconds);break;case 3:SpacetimeShock(seconds);break;case 6:BinaryStars(seconds);break;case 8:ReactorArray(seconds);break;case 9:VoidPulse(seconds);break;case 10:PhotonWeave(seconds);break;case 11:Gravity(seconds,true);break;case 12:NovaShock(seconds);break;case 13:OrbitalStructure(seconds);break;case 14:TidalField(seconds);break;}}finally{g.Restore(state);g=null;}}
/// <summary>
/// Fract keeps the fractional part in [0,1) for negative input too: -0.25 gives 0.75. Polar takes
/// its angle in radians.
/// </summary>
static PointF P(double x,double y){return new PointF((float)x,(float)y);}static double Fract(double x){return x-Math.Floor(x);}static PointF Polar(double r,double a){return P(Math.Cos(a)*r,Math.Sin(a)*r);}
/// <summary>
/// A replaces the alpha of c, raising it by 8% in light mode and clamping to 0..255: 240 in light
/// mode gives 259.2, which is clamped to 255. Line skips fewer than two points. Arc always centers
/// on the current origin and converts radians to the degrees GDI+ expects, so callers translate to
/// move it.
/// </summary>
Color A(Color c,double alpha){return Color.FromArgb((int)Math.Max(0,Math.Min(255,alpha*(light?1.08:1.0))),c);}void Fill(Color c,params PointF[] p){brush.Color=c;g.FillPolygon(brush,p);}void Line(Color c,float w,params PointF[] p){if(p.Length<2)return;pen.Color=c;pen.Width=w;g.DrawLines(pen,p);}void Polygon(Color c,float w,PointF[] p){pen.Color=c;pen.Width=w;g.DrawPolygon(pen,p);}void Dot(double x,double y,double r,Color c){brush.Color=c;g.FillEllipse(brush,(float)(x-r),(float)(y-r),(float)(r*2),(float)(r*2));}void Box(double x,double y,double w,double h,Color c){brush.Color=c;g.FillRectangle(brush,(float)x,(float)y,(float)w,(float)h);}void Arc(double r,double a,double length,Color c,float width){pen.Color=c;pen.Width=width;g.DrawArc(pen,(float)-r,(float)-r,(float)r*2,(float)r*2,(float)(a*180/Math.PI),(float)(length*180/Math.PI));}
/// <summary>
/// Beam strokes three times, from wide to thin: width+9 at alpha 28, width+3 at alpha 65, then the
/// given color. The two outer alphas ignore c's own alpha. Halo scales the sprite's premultiplied
/// channels by c's RGB and by alpha clamped to 0..1, which tints it to c. The target rectangle is
/// truncated to whole units.
/// </summary>
void Beam(Color c,float width,params PointF[] p){Line(A(c,28),width+9,p);Line(A(c,65),width+3,p);Line(c,width,p);}void Halo(double x,double y,double radius,Color c,double alpha){tint.Matrix00=c.R/255f;tint.Matrix11=c.G/255f;tint.Matrix22=c.B/255f;tint.Matrix33=(float)Math.Max(0,Math.Min(1,alpha));glowInk.SetColorMatrix(tint);g.DrawImage(glow,new Rectangle((int)(x-radius),(int)(y-radius),(int)(radius*2),(int)(radius*2)),0,0,96,96,GraphicsUnit.Pixel,glowInk);}
/// <summary>
/// Same three-pass glow as Beam, but with cardinal splines of tension .45, and the outer alphas are
/// derived from c: c.A=160 gives 20, 53 and 160.
/// </summary>
void Ribbon(PointF[] p,Color c,float width){if(p.Length<2)return;pen.Color=Color.FromArgb(c.A/8,c);pen.Width=width+9;g.DrawCurve(pen,p,.45f);pen.Color=Color.FromArgb(c.A/3,c);pen.Width=width+3;g.DrawCurve(pen,p,.45f);pen.Color=c;pen.Width=width;g.DrawCurve(pen,p,.45f);}
/// <summary>
/// Fills with a 65-degree gradient over the shape's bounds, then outlines in high. Shapes thinner
/// than .01 units in either direction return before both the fill and the outline.
/// </summary>
void Surface(PointF[] p,Color lit,Color shade){using(GraphicsPath shape=new GraphicsPath()){shape.AddPolygon(p);RectangleF b=shape.GetBounds();if(b.Width<.01f||b.Height<.01f)return;using(LinearGradientBrush paint=new LinearGradientBrush(b,lit,shade,65f))g.FillPath(paint,shape);}Polygon(A(high,light?100:115),.85f,p);}
void CurveFill(PointF[] p,Color c){using(GraphicsPath shape=new GraphicsPath()){shape.AddClosedCurve(p,.5f);brush.Color=c;g.FillPath(brush,shape);}}
/// <summary>
/// The highlight center is shifted up and left by .28 and .32 radius. The surrounding halo spans
/// 2.5 radii, and its alpha is .38 times strength.
/// </summary>
void Orb(double x,double y,double radius,Color c,double strength){Halo(x,y,radius*2.5,c,.38*strength);using(GraphicsPath ball=new GraphicsPath()){ball.AddEllipse((float)(x-radius),(float)(y-radius),(float)(radius*2),(float)(radius*2));using(PathGradientBrush shade=new PathGradientBrush(ball)){shade.CenterPoint=P(x-radius*.28,y-radius*.32);shade.CenterColor=Col.Lerp(c,Color.White,.87f);shade.SurroundColors=new[]{Col.Lerp(c,Theme.Inset,.64f)};g.FillPath(shade,ball);}}}
/// <summary>
/// Rotates about the vertical axis by yaw, then about the horizontal axis by tilt, then applies
/// perspective with focal length 460. rz=0 gives k=1, rz=46 gives k≈0.91, and negative rz enlarges
/// the point.
/// </summary>
static PointF SpacePoint(double x,double y,double z,double yaw,double tilt){double rx=x*Math.Cos(yaw)+z*Math.Sin(yaw),rz=z*Math.Cos(yaw)-x*Math.Sin(yaw),ry=y*Math.Cos(tilt)-rz*Math.Sin(tilt);rz=y*Math.Sin(tilt)+rz*Math.Cos(tilt);double k=460/(460+rz);return P(rx*k,ry*k);}
/// <summary>
/// Like Surface, but closes the points as a smooth curve, uses a 78-degree gradient and outlines in
/// a thinner second stroke.
/// </summary>
void CelestialPaint(PointF[] p,Color lit,Color shade){using(GraphicsPath shape=new GraphicsPath()){shape.AddClosedCurve(p,.5f);RectangleF b=shape.GetBounds();if(b.Width<.01f||b.Height<.01f)return;using(LinearGradientBrush paint=new LinearGradientBrush(b,lit,shade,78f))g.FillPath(paint,shape);pen.Color=A(second,light?95:120);pen.Width=.6f;g.DrawPath(pen,shape);}}
static PointF[] Regular(int n,double r,double rotation){PointF[] p=new PointF[n];for(int i=0;i<n;i++)p[i]=Polar(r,rotation+i*Tau/n);return p;}
/// <summary>
/// Adding 2.399963 rad per index spreads the dots without radial lines. The radius offset i*19%39
/// stays in 0..38, dot radii cycle .6 to 1.26, and alphas pulse between 30 and 95.
/// </summary>
void Sparks(double t,int count,double radius,double speed){for(int i=0;i<count;i++){double a=i*2.399963+t*speed,r=radius+(i*19%39),z=.6+(i%4)*.22;PointF p=Polar(r,a);Dot(p.X,p.Y,z,A(second,30+65*(.5+.5*Math.Sin(t+i))));}}
/// <summary>
/// Projects a point on a circle of radius r as a tilted ring: y is squashed by tilt, then the
/// result is rotated by turn. With a=π/2, r=100, tilt .37 and turn 0 the result is (0,37).
/// </summary>
static PointF DiskPoint(double a,double r,double tilt,double turn){double x=Math.Cos(a)*r,y=Math.Sin(a)*r*tilt;return P(x*Math.Cos(turn)-y*Math.Sin(turn),x*Math.Sin(turn)+y*Math.Cos(turn));}
/// <summary>
/// b breathes over 0..1, so the core radius r moves over 77..101 while the whole figure sways up to
/// 16 units sideways.
/// </summary>
void Seraph(double t){double b=.5+.5*Math.Sin(t*.82),r=77+b*24,cx=Math.Sin(t*.48)*16;Halo(cx,0,192,accent,.72);
// Twelve flame petals rise from just inside the core. Their reach and lean vary per index, and
// every third one uses high.
for(int i=0;i<12;i++){double a=i*Tau/12+t*.055,reach=112+Math.Sin(t*1.13+i*1.7)*23,lean=.12+Math.Sin(t*.63+i)*.11;PointF p0=Polar(r-4,a-.08),p1=Polar(reach,a+lean),p2=Polar(reach+18,a+.13),p3=Polar(r-3,a+.1);CurveFill(new[]{P(p0.X+cx,p0.Y),P(p1.X+cx,p1.Y),P(p2.X+cx,p2.Y),P(p3.X+cx,p3.Y)},A(i%3==0?high:accent,65+27*b));}
// A dark disk drawn over the orb and offset from it leaves only a lit crescent. sx and sy move the
// shadow with the same .48 phase as cx.
Orb(cx,0,r,accent,.9);double sx=cx+10+Math.Sin(t*.48)*22,sy=Math.Cos(t*.48)*9;Dot(sx,sy,r-7,Col.Lerp(Theme.Inset,Color.Black,light?.12f:.68f));
// Translating to the shadow center lets the origin-centered Arc trace the shadow's rim.
var rim=g.Save();g.TranslateTransform((float)sx,(float)sy);Arc(r-7,-1.3,2.45,A(high,235),1.4f);Arc(r-6,1.2,3.3,A(accent,145),2.2f);g.Restore(rim);
// Rotate and squash turn the circular orbit into a tilted ellipse. The moon is positioned and
// drawn inside the same transform, so it stays on the ellipse and is squashed with it.
var orbit=g.Save();g.RotateTransform(-24);g.ScaleTransform(1,.34f);Arc(160,0,Tau,A(accent,65),.9f);PointF moon=Polar(160,t*.45);Orb(moon.X,moon.Y,6,high,.85);g.Restore(orbit);
// Dust orbits in four bands, 150 to 186 units out, with every sixth grain larger.
for(int i=0;i<21;i++){PointF p=Polar(150+i%4*12,i*2.399963+t*.035);Dot(p.X,p.Y,i%6==0?1.15:.65,A(second,48+55*(.5+.5*Math.Sin(t+i))));}
double flare=.5+.5*Math.Sin(t*.48);Halo(sx+(r-6)*.48,sy-(r-6)*.87,28,high,.45+.4*flare);}
/// <summary>
/// The cloud radius is modulated by 3-lobe and 5-lobe waves that run in opposite directions, and it
/// is stretched 5% vertically.
/// </summary>
void PlasmaStorm(double t){double b=.5+.5*Math.Sin(t*1.05);Halo(0,0,188,accent,.58);PointF[] cloud=new PointF[28];for(int i=0;i<cloud.Length;i++){double a=i*Tau/cloud.Length,r=78+b*24+12*Math.Sin(a*3+t*1.35)+7*Math.Cos(a*5-t*.9);cloud[i]=P(Math.Cos(a)*r,Math.Sin(a)*r*1.05);}CurveFill(cloud,A(accent,65));
// Each of seven bolts runs from radius 22 to about 141±16, and its bend grows with u so the root
// stays steady. The arrowhead direction comes from the tip and the fourth-from-last sample. len
// has a floor of .01 so coincident points cannot divide by zero.
for(int arm=0;arm<7;arm++){double root=arm*Tau/7+Math.Sin(t*.33)*.2;PointF[] bolt=new PointF[12];for(int s=0;s<bolt.Length;s++){double u=(double)s/(bolt.Length-1),r=22+u*(119+16*Math.Sin(t*1.2+arm)),a=root+.55*Math.Sin(u*3.9-t*1.4+arm*.7)*u;bolt[s]=P(Math.Cos(a)*r,Math.Sin(a)*r);}Ribbon(bolt,A(arm%2==0?high:second,155),1.6f);PointF tip=bolt[bolt.Length-1],back=bolt[bolt.Length-4];double dx=tip.X-back.X,dy=tip.Y-back.Y,len=Math.Max(.01,Math.Sqrt(dx*dx+dy*dy));dx/=len;dy/=len;Surface(new[]{P(tip.X+dx*6,tip.Y+dy*6),P(tip.X-dy*1.8,tip.Y+dx*1.8),P(tip.X-dx*10,tip.Y-dy*10),P(tip.X+dy*1.8,tip.Y-dx*1.8)},high,accent);Line(A(high,115),.65f,P(tip.X-dx*17,tip.Y-dy*17),P(tip.X-dx*10-dy*6,tip.Y-dy*10+dx*6),P(tip.X-dx*4-dy*8,tip.Y-dy*4+dx*8));}
Orb(Math.Sin(t*.91)*8,Math.Cos(t*.72)*10,48+b*18,accent,1);
// Four sweeps each cover 1.45π rad. Outer lanes turn faster and are less flattened.
for(int lane=0;lane<4;lane++){PointF[] sweep=new PointF[32];for(int s=0;s<sweep.Length;s++){double a=-.3+s*Math.PI*1.45/(sweep.Length-1)+t*(.16+lane*.04),r=88+lane*13+Math.Sin(a*3+t*1.1)*5;sweep[s]=P(Math.Cos(a)*r,Math.Sin(a)*r*(.6+lane*.09));}Ribbon(sweep,A(lane==0?high:accent,75+lane*12),.7f);}Sparks(t,25,145,.045);}
void SpacetimeShock(double t){double sway=Math.Sin(t*.46)*10;Halo(0,0,185,accent,.35);var state=g.Save();g.RotateTransform((float)sway);
// Frames are drawn back to front, from layer 5 (d=1, the smallest) to layer 0 (the largest), each
// as four beveled strips. The connecting lines aim at the next layer's unshifted corners, ignoring
// its sway and skew.
for(int layer=5;layer>=0;layer--){double d=layer/5.0,hw=100-d*54,hh=141-d*80,dx=Math.Sin(t*.65+d*1.3)*(9+d*13),dy=-d*11,skew=Math.Sin(t*.57)*(14-d*6),rim=4+(1-d)*4;PointF p=P(dx-hw+skew,dy-hh),q=P(dx+hw+skew,dy-hh+8),r=P(dx+hw-skew,dy+hh),s=P(dx-hw-skew,dy+hh-8);Color lit=Col.Lerp(accent,high,(float)(.1+(1-d)*.45)),shade=Col.Lerp(Theme.Inset,accent,(float)(.09+(1-d)*.17));Surface(new[]{p,q,P(q.X-rim,q.Y+rim),P(p.X+rim,p.Y+rim)},lit,shade);Surface(new[]{q,r,P(r.X-rim,r.Y-rim),P(q.X-rim,q.Y+rim)},second,shade);Surface(new[]{r,s,P(s.X+rim,s.Y-rim),P(r.X-rim,r.Y-rim)},lit,shade);Surface(new[]{s,p,P(p.X+rim,p.Y+rim),P(s.X+rim,s.Y-rim)},high,shade);Polygon(A(accent,50+(1-d)*115),.7f,new[]{p,q,r,s});if(layer>0){double next=(layer-1)/5.0;Line(A(accent,32),.6f,p,P(-100+next*54,-141+next*80));Line(A(accent,32),.6f,r,P(100-next*54,141-next*80));}}
// Each of 22 streaks moves outward over a cycle of 4 seconds and fades in and out with sin(uπ).
for(int i=0;i<22;i++){double u=Fract(t*.25+i*.618033),fade=Math.Sin(u*Math.PI),x=(i%5-2)*(8+u*26),y=(i%2==0?-1:1)*(27+u*157);Line(A(i%4==0?high:accent,fade*175),.75f,P(x*.88,y*.88),P(x,y));}
double scan=Math.Sin(t*.85)*96;Ribbon(new[]{P(-75,scan),P(-25,scan-3),P(27,scan-3),P(75,scan)},A(high,95),.9f);Halo(0,0,47,high,.25);g.Restore(state);}
/// <summary>
/// flap drives the wings, bob lags it by .3 rad, and the whole bird rocks ±5 degrees.
/// </summary>
void Phoenix(double t){double flap=Math.Sin(t*1.22),bob=Math.Sin(t*1.22-.3)*6;Halo(0,10,183,accent,.42);var state=g.Save();g.TranslateTransform(0,(float)bob);g.RotateTransform((float)(Math.Sin(t*.61)*5));
// ScaleTransform(side,1) mirrors one wing definition for both sides. Feathers go from f=3 to f=0,
// so the lowest-index feather ends on top.
for(int side=-1;side<=1;side+=2){var wing=g.Save();g.ScaleTransform(side,1);for(int f=3;f>=0;f--){double lift=flap*(30-f*4),tx=164-f*14,ty=-80+f*34-lift;PointF[] feather={P(12+f*2,5+f*7),P(67,-27+f*20-lift*.5),P(tx,ty),P(tx-28,ty+33),P(77-f*5,29+f*11),P(24,33+f*6)};CelestialPaint(feather,Col.Lerp(accent,high,.12f+f*.09f),Col.Lerp(accent,Theme.Inset,.76f));Ribbon(new[]{feather[0],feather[1],feather[2]},A(high,175-f*17),.9f);CurveFill(new[]{P(31,19+f*6),P(85,-4+f*19-lift*.42),P(tx-4,ty+6),P(88,16+f*18-lift*.25)},A(second,32));}g.Restore(wing);}
for(int i=0;i<3;i++){double sway=Math.Sin(t*1.1-i*.5)*(13+i*4),x=(i-1)*14;CelestialPaint(new[]{P(x-10,36),P(x+sway-15,82),P(x+sway+4,145+i*8),P(x+sway+11,99),P(x+10,40)},Col.Lerp(accent,high,.12f+i*.07f),Col.Lerp(accent,Theme.Inset,.65f));Ribbon(new[]{P(x,48),P(x+sway-2,91),P(x+sway+4,145+i*8)},A(high,130),.75f);}
CelestialPaint(new[]{P(-15,44),P(-23,12),P(-7,-19),P(6,-58),P(24,-78),P(47,-75),P(24,-60),P(20,-27),P(27,13),P(12,47),P(0,62)},Col.Lerp(accent,high,.32f),Col.Lerp(accent,Theme.Inset,.7f));CurveFill(new[]{P(1,-14),P(8,-49),P(22,-66),P(19,-22),P(10,26),P(0,49),P(-7,17)},A(high,170));Fill(A(high,240),P(25,-67),P(34,-69),P(28,-64));Ribbon(new[]{P(14,-58),P(6,-86),P(-4,-95)},A(high,140),1.2f);
// Embers fall over 50..175 units and shrink as u grows.
for(int i=0;i<16;i++){double u=Fract(t*.23+i*.618033),x=(i%7-3)*15+Math.Sin(t+i)*7,y=50+u*125;Dot(x,y,.8+(1-u)*.8,A(i%4==0?high:accent,Math.Sin(u*Math.PI)*155));}g.Restore(state);}
/// <summary>
/// flagship raises the particle count from 95 to 230 and twists inner particles: for r&lt;104 the
/// angle gains (104-r)/104*.65, so r=65 gains about .24 rad. r=65+i*37%133 stays within 65..197.
/// </summary>
void Gravity(double t,bool flagship){double turn=-.24+Math.Sin(t*.14)*.12,inner=flagship?49:43;Halo(0,0,205,accent,flagship?.65:.35);for(int i=0,n=flagship?230:95;i<n;i++){double a=i*2.399963+t*(.014+i%3*.008),r=65+i*37%133,x=Math.Cos(a)*r,y=Math.Sin(a)*r*.94,z=((i%3)+1)/3.0;if(flagship&&r<104){double pull=(104-r)/104*.65;a+=pull;x=Math.Cos(a)*r;y=Math.Sin(a)*r*.94;}Color c=A(i%7==0?high:second,30+z*100*(.7+.3*Math.Sin(t*.8+i)));Dot(x,y,.4+z*.65,c);if(flagship&&i%13==0)Line(A(high,75),.7f,P(x-2,y),P(x+2,y));}if(flagship)for(int i=0;i<4;i++){double a=t*.04+i*1.57;Halo(Math.Cos(a)*107,Math.Sin(a)*125,90,accent,.12);}
// The disk, lensing bands and hole are drawn 1.32 times larger. The jets below use inner*1.32 to
// match.
var state=g.Save();g.ScaleTransform(1.32f,1.32f);
// Lensing bands cover angles π..2π, the upper half, behind the hole. The back half of the disk is
// drawn before the hole, and the front half after it.
if(flagship)for(int i=0;i<10;i++){PointF[] band=new PointF[60];for(int s=0;s<band.Length;s++){double a=Math.PI+s*Math.PI/(band.Length-1);band[s]=P(Math.Cos(a)*(inner+7+i*1.7),Math.Sin(a)*(inner+15+i*2.5)-5);}Line(A(i%3==0?high:accent,65+i*6),i%3==0?1.4f:.7f,band);}DrawAccretion(t,turn,flagship,false);
Dot(0,0,inner,Color.FromArgb(255,3,5,11));Arc(inner+1,0,Tau,A(accent,45),10);Arc(inner,0,Tau,A(accent,135),3.5f);Arc(inner,0,Tau,A(high,245),1.2f);
DrawAccretion(t,turn,flagship,true);g.Restore(state);
// Lanes alternate up and down. Integer division makes lane/2-1.5 give offsets -1.5, -1.5, -.5,
// -.5, .5, .5, 1.5, 1.5. Each jet starts 10 units beyond the scaled hole edge and ends 184 units
// out.
for(int lane=0;lane<(flagship?8:4);lane++){PointF[] jet=new PointF[35];double direction=lane%2==0?1:-1,side=lane/2-1.5,start=inner*1.32f+10;for(int s=0;s<jet.Length;s++){jet[s]=P(side*(2+s*.11)+Math.Sin(s*.21-t*2.6+side)*(1+s*.035),direction*(start+s*(184-start)/(jet.Length-1)));}Line(A(accent,flagship?38:54),.8f,jet);}
// The radius 51+(1-u)²*135 falls from 186 to 51 and accelerates inward. q trails p slightly, which
// gives each streak its length and direction.
if(flagship)for(int i=0;i<70;i++){double u=Fract(i*.618033+t*(.07+(i%4)*.012)),r=51+(1-u)*(1-u)*135,a=i*2.399963+t*.22+u*3.6;PointF p=DiskPoint(a,r,.64,turn),q=DiskPoint(a-.028-u*.09,r+1,.64,turn);Line(A(i%5==0?high:accent,Math.Sin(u*Math.PI)*210),.8f+(float)u*.8f,q,p);if(i%7==0){Halo(p.X,p.Y,6,accent,Math.Sin(u*Math.PI)*.75);Dot(p.X,p.Y,1.2,A(high,Math.Sin(u*Math.PI)*230));}}
// The flagship draws two expanding, fading arcs half a cycle apart. Otherwise three bright points
// orbit on an ellipse.
if(flagship)for(int i=0;i<2;i++){double u=Fract(t*.075+i*.5);Arc(128+u*59,.2+t*.03,5.15221195188726,A(accent,(1-u)*20),.7f);}else for(int i=0;i<3;i++){double a=t*.55+i*Tau/3;PointF p=P(Math.Cos(a)*95,Math.Sin(a)*151);Halo(p.X,p.Y,10,high,.9);Dot(p.X,p.Y,1.4,high);}}
/// <summary>
/// front keeps particles with sin(angle)&gt;0, the lower half before the turn, so back and front
/// passes split the disk between them. Angular speed falls with radius: r=59 gives .88 and r=132
/// gives .56. h goes from 1 at the inner edge toward 0 at the outer edge, brightening inner
/// particles toward high.
/// </summary>
void DrawAccretion(double t,double turn,bool flagship,bool front){for(int i=0,n=flagship?370:190;i<n;i++){double r=59+i*17%74,angle=i*2.399963-t*(1.15-r*.0045);if((Math.Sin(angle)>0)!=front)continue;PointF p=DiskPoint(angle,r,.37,turn),q=DiskPoint(angle+.035+i%4*.01,r,.37,turn);double h=(133-r)/74.0;Color c=Col.Lerp(accent,high,(float)(h*.72));if(flagship&&i%3==0)Line(A(c,40),4,p,q);Line(A(c,105+h*145),i%7==0?1.6f:.85f,P(p.X,p.Y),P(q.X,q.Y));}
// Front rings span angles 0..π and back rings span π..2π, matching the particle split above.
for(int lane=0;lane<(flagship?14:7);lane++){PointF[] ring=new PointF[61];double r=62+lane*4.6;for(int s=0;s<ring.Length;s++){double a=(front?0:Math.PI)+s*Math.PI/(ring.Length-1);ring[s]=DiskPoint(a,r+Math.Sin(a*3+t)*1.2,.37,turn);}Line(A(lane%4==0?high:accent,lane%4==0?85:45),.7f,ring);}}
public void Dispose(){pen.Dispose();brush.Dispose();glow.Dispose();glowInk.Dispose();}
/// <summary>
/// Skips shapes whose bounds are under .1 units. Otherwise fills with a 105-degree gradient and
/// outlines in second.
/// </summary>
void LifePaint(GraphicsPath shape,Color lit,Color shade){RectangleF b=shape.GetBounds();if(b.Width<.1f||b.Height<.1f)return;using(LinearGradientBrush paint=new LinearGradientBrush(b,lit,shade,105f))g.FillPath(paint,shape);pen.Color=A(second,light?150:175);pen.Width=.85f;g.DrawPath(pen,shape);}
/// <summary>
/// Builds one closed outline: the left edge fills indices 0..23 downward and the right edge fills
/// from the end backward. The width tapers to 14% at the tip, and the center line averages the two
/// edges.
/// </summary>
void LifeTendril(double t,double origin,double length,double phase,double width){PointF[] p=new PointF[48];for(int i=0;i<24;i++){double y=-13+length*i/23,x=origin+Math.Sin(t*1.4-(i/23.0)*5.7+phase)*(5+(i/23.0)*17),w=width*(1-(i/23.0)*.86);p[i]=P(x-w,y);p[p.Length-1-i]=P(x+w,y);}Surface(p,Color.FromArgb(180,second),Color.FromArgb(12,accent));PointF[] center=new PointF[24];for(int i=0;i<24;i++)center[i]=P((p[i].X+p[p.Length-1-i].X)*.5,p[i].Y);Ribbon(center,A(high,125),.65f);}
/// <summary>
/// breath widens the body from 80 to 112 and lowers its dome peak from -125 to -97.
/// </summary>
void VoidDragon(double t){double breath=.5+.5*Math.Sin(t*1.45),w=80+breath*32,dip=-125+breath*28;var state=g.Save();g.TranslateTransform((float)(Math.Sin(t*.51)*9),(float)(Math.Sin(t*1.45-.7)*13));Halo(0,-40,153,accent,.36);
for(int i=0;i<9;i++)LifeTendril(t,(i-4)*14,111+(i%3)*17,i*.8,i%2==0?2.5:1.25);
// Four beziers form the dome and the scalloped underside, joined end to end so CloseFigure closes
// the shape.
using(GraphicsPath body=new GraphicsPath()){body.AddBezier(P(-w,-19),P(-w,dip+21),P(-w*.55,dip),P(0,dip));body.AddBezier(P(0,dip),P(w*.55,dip),P(w,dip+21),P(w,-19));body.AddBezier(P(w,-19),P(w*.6,5),P(w*.25,-2),P(0,-8));body.AddBezier(P(0,-8),P(-w*.31,-1),P(-w*.72,3),P(-w,-19));body.CloseFigure();LifePaint(body,Color.FromArgb(190,Col.Lerp(accent,Color.White,.57f)),Color.FromArgb(70,accent));}
// Seven ribs fan from the dome peak, and the middle rib is brightest. The spine follows the
// underside.
for(int i=-3;i<=3;i++){double x=i*w/3.3;PointF[] lane=new PointF[]{P(0,dip+3),P(x*.62,dip+23),P(x*.95,-56),P(x,-16)};Ribbon(lane,A(i==0?high:second,i==0?210:98),i==0?1.7f:.9f);}PointF[] spine=new PointF[]{P(-w,-19),P(-w*.56,-5),P(0,-8),P(w*.58,-5),P(w,-19)};Ribbon(spine,A(high,215),2);
// Motes rise from y=-29 over 157 units and fade in and out with the sine of their cycle.
Orb(0,-53+breath*7,19+breath*3,accent,.82);for(int i=0;i<17;i++){double rise=t*.17+i*.618033,y=-29+157*Fract(rise),x=Math.Sin(i*2.4+t*.4)*(31+(i%4)*14);Dot(x,y,.8+(i%3)*.35,A(high,Math.Sin(Fract(rise)*Math.PI)*160));}g.Restore(state);}
void Demon(double t){var state=g.Save();g.TranslateTransform((float)(Math.Sin(t*.47)*8),(float)(Math.Sin(t*.9)*13));g.RotateTransform((float)(Math.Sin(t*.7)*7));Halo(6,0,170,accent,.27);
// Translating to (-111,0) first makes the flap rotation pivot at the wing's root.
var wingState=g.Save();g.TranslateTransform(-111,0);g.RotateTransform((float)(Math.Sin(t*1.3)*27));using(GraphicsPath wingL=new GraphicsPath()){wingL.AddBezier(P(4,-3),P(-23,-16),P(-34,-49),P(-63,-58));wingL.AddBezier(P(-63,-58),P(-57,-30),P(-47,-7),P(-28,1));wingL.AddBezier(P(-28,1),P(-49,10),P(-63,27),P(-70,48));wingL.AddBezier(P(-70,48),P(-32,39),P(-18,13),P(4,9));wingL.CloseFigure();LifePaint(wingL,Col.Lerp(accent,Color.White,.21f),Col.Lerp(accent,Color.Black,.84f));}g.Restore(wingState);
using(GraphicsPath wing=new GraphicsPath()){wing.AddBezier(P(137,-4),P(140,-38),P(104,-61),P(50,-56));wing.AddBezier(P(50,-56),P(4,-57),P(-48,-34),P(-112,-7));wing.AddBezier(P(-112,-7),P(-122,0),P(-114,10),P(-96,14));wing.AddBezier(P(-96,14),P(-66,21),P(-61,56),P(-4,57));wing.AddBezier(P(-4,57),P(31,60),P(47,34),P(80,33));wing.AddBezier(P(80,33),P(114,32),P(139,23),P(137,-4));wing.CloseFigure();LifePaint(wing,Col.Lerp(accent,Color.White,.24f),Col.Lerp(accent,Color.Black,.83f));}
// The sword swings about (44,19) with the same 1.3 rate as the wing, lagging it by .8 rad.
using(GraphicsPath head=new GraphicsPath()){head.AddBezier(P(-31,-31),P(-14,-49),P(-27,-78),P(-14,-86));head.AddBezier(P(-14,-86),P(-7,-54),P(14,-51),P(24,-48));head.CloseFigure();LifePaint(head,second,dark);}var swordState=g.Save();g.TranslateTransform(44,19);g.RotateTransform((float)(Math.Sin(t*1.3-.8)*23));using(GraphicsPath sword=new GraphicsPath()){sword.AddBezier(P(0,0),P(-9,29),P(-33,65),P(-68,83));sword.AddBezier(P(-68,83),P(-67,54),P(-42,6),P(-21,-4));sword.CloseFigure();LifePaint(sword,Col.Lerp(accent,Color.White,.3f),Col.Lerp(accent,Color.Black,.46f));}g.Restore(swordState);
for(int i=0;i<4;i++)Ribbon(new PointF[]{P(121,12+i*3),P(96,23+i*4),P(65,22+i*5),P(44,17+i*5)},A(high,58),.7f);
Ribbon(new PointF[]{P(-92,-4),P(-42,-22),P(13,-40),P(66,-40),P(101,-27)},A(second,96),1.05f);Ribbon(new PointF[]{P(-81,5),P(-34,-2),P(18,-19),P(56,-24)},A(second,42),.65f);Halo(105,-13,13,high,.65);Dot(105,-13,2.2,A(high,245));for(int i=0;i<27;i++){double sweep=-58+i*6.3,y=-14-Math.Sin(i*.52)*19;Dot(sweep,y,.6+(i%3)*.4,A(high,60+110*(.5+.5*Math.Sin(t*1.1+i))));}g.Restore(state);}
/// <summary>
/// GDI+ prepends these transforms, so the translate and rotate act inside the mirrored space: side
/// -1 places the wing at x=-24 and flips its swing.
/// </summary>
void LifeEngineWing(double t,int side){var state=g.Save();g.ScaleTransform(side,1);g.TranslateTransform(24,6);g.RotateTransform((float)(-7+Math.Sin(t*.95)*18));Surface(new[]{P(0,-36),P(29,-8),P(106,52),P(126,88),P(50,59),P(15,50)},Col.Lerp(accent,Color.White,.42f),dark);Surface(new[]{P(29,2),P(101,59),P(110,72),P(49,43),P(18,29)},second,Col.Lerp(accent,Color.Black,.25f));Beam(A(high,180),1.3f,P(8,-18),P(49,20),P(112,75));g.Restore(state);}
void ReactorArray(double t){var state=g.Save();g.TranslateTransform(0,(float)(Math.Sin(t*.95)*9));g.RotateTransform((float)(-8+Math.Sin(t*.6)*8));Halo(0,45,151,accent,.32);
// @base is only a verbatim identifier. Legs stretch from 145 to 172 with pulse, each side gets a
// foot, a hip block and its wing, and the leg fill fades to full transparency.
double pulse=.5+.5*Math.Sin(t*1.9);for(int side=-1;side<=1;side+=2){double sx=side*29,@base=145+pulse*27;using(GraphicsPath leg=new GraphicsPath()){leg.AddBezier(P(sx-11,58),P(sx-21,103),P(sx+Math.Sin(t*4+side)*7-4,@base-18),P(sx,@base));leg.AddBezier(P(sx,@base),P(sx+5,@base-22),P(sx+20,102),P(sx+11,58));leg.CloseFigure();LifePaint(leg,Color.FromArgb(240,high),Color.FromArgb(0,accent));}Ribbon(new[]{P(sx,66),P(sx-side*3,91),P(sx+side*2,121),P(sx,@base-4)},A(high,230),2.5f);Surface(new[]{P(sx-14,24),P(sx+14,24),P(sx+17,65),P(sx-17,65)},second,dark);Beam(A(high,240),2,P(sx-12,62),P(sx+12,62));LifeEngineWing(t,side);}
// The hull and its two inset layers are drawn in order, so each later layer covers the earlier
// one.
Surface(new[]{P(0,-150),P(29,-56),P(22,41),P(0,66),P(-22,41),P(-29,-56)},Col.Lerp(accent,Color.White,.58f),Col.Lerp(accent,Color.Black,.55f));Surface(new[]{P(0,-132),P(10,-50),P(0,5),P(-10,-50)},high,accent);Surface(new[]{P(0,-43),P(13,-12),P(9,22),P(0,34),P(-9,22),P(-13,-12)},Col.Lerp(high,Color.White,.35f),Col.Lerp(accent,Color.Black,.48f));Beam(A(high,185),1.2f,P(0,-135),P(0,-62));g.Restore(state);}
/// <summary>
/// The petal points up to y=-radius with its base at y=19, so callers rotate the transform to aim
/// it. Three veins are stroked over it.
/// </summary>
void LifePetal(double radius,double breadth,Color lit,Color shade){using(GraphicsPath petal=new GraphicsPath()){petal.AddBezier(P(0,19),P(-breadth,-radius*.2),P(-breadth*.8,-radius*.82),P(0,-radius));petal.AddBezier(P(0,-radius),P(breadth*.8,-radius*.82),P(breadth,-radius*.2),P(0,19));petal.CloseFigure();LifePaint(petal,lit,shade);}Ribbon(new[]{P(0,8),P(-breadth*.13,-radius*.25),P(0,-radius*.63),P(0,-radius+8)},A(high,91),.7f);Ribbon(new[]{P(0,-radius*.24),P(-breadth*.3,-radius*.39),P(-breadth*.36,-radius*.64),P(-breadth*.22,-radius*.79)},A(second,65),.65f);Ribbon(new[]{P(0,-radius*.31),P(breadth*.29,-radius*.46),P(breadth*.33,-radius*.67),P(breadth*.2,-radius*.8)},A(second,49),.65f);}
/// <summary>
/// The outer ring of 7 petals grows with b while the inner ring of 5 shrinks with 1-b, and the two
/// rings sway in opposite directions.
/// </summary>
void VoidPulse(double t){double b=.5+.5*Math.Sin(t*.91);Halo(0,0,187,accent,.34);for(int ring=0;ring<2;ring++){int n=ring==0?7:5;double radius=ring==0?98+b*66:59+(1-b)*42,breadth=ring==0?17+b*20:15+(1-b)*15;for(int i=0;i<n;i++){var state=g.Save();g.RotateTransform((float)(i*360.0/n+ring*31+Math.Sin(t*.43)*(ring==0?13:-22)));g.TranslateTransform(0,(float)(-b*(ring==0?4:2)));LifePetal(radius,breadth,Col.Lerp(accent,Color.White,ring==0?.13f:.4f),Col.Lerp(accent,Color.Black,ring==0?.8f:.57f));g.Restore(state);}}Orb(0,0,23+b*5,accent,1);for(int i=0;i<21;i++){double a=i*2.399963+t*.13,r=54+(i%7)*18;PointF p=Polar(r,a);Dot(p.X,p.Y,.65+(i%3)*.35,A(high,30+110*(.5+.5*Math.Sin(t+i))));}}
void BinaryStars(double t){double tilt=-.38,turn=t*.48;Halo(0,0,175,accent,.22);
// Each trail spans 4.3 rad and ends at the star's current angle, s=79, so the streak follows the
// star.
for(int star=0;star<2;star++){PointF[] orbit=new PointF[80];for(int s=0;s<orbit.Length;s++){double angle=turn+star*Math.PI-(1-s/79.0)*4.3;orbit[s]=DiskPoint(angle,90+Math.Sin(angle*2-t*.3)*13,.54,tilt);}Ribbon(orbit,A(star==0?accent:high,95),3.2f);for(int lane=0;lane<3;lane++){PointF[] corona=new PointF[55];for(int s=0;s<corona.Length;s++){double angle=turn+star*Math.PI-(1-s/54.0)*3.2;corona[s]=DiskPoint(angle,92+lane*6+Math.Sin(angle*3+t)*6,.54,tilt);}Ribbon(corona,A(second,50+lane*15),.7f);}}
// depth 0 draws the star whose angle has a negative sine and depth 1 the other, so each star is
// drawn once and the nearer one lands on top.
for(int depth=0;depth<2;depth++)for(int star=0;star<2;star++){double angle=turn+star*Math.PI;if((Math.Sin(angle)>=0)!=(depth==1))continue;PointF p=DiskPoint(angle,96,.54,tilt);Orb(p.X,p.Y,star==0?29:20,star==0?accent:second,1);}
for(int i=0;i<42;i++){double u=Fract(i*.618+t*.16),angle=i*2.399963-u*1.8+turn;PointF p=DiskPoint(angle,174-u*120,.72,tilt);Dot(p.X,p.Y,.8+u*.6,A(high,Math.Sin(u*Math.PI)*130));}}
/// <summary>
/// Bits 0, 1 and 2 of a vertex index pick the sign of x, y and z. Each edge is drawn once, from a
/// vertex to the vertex with one more bit set, which gives 12 edges. A light point slides along
/// each edge with its own phase.
/// </summary>
void PhotonWeave(double t){double a=t*.29,b=-.35+Math.Sin(t*.39)*.54,k=69+Math.Sin(t*.83)*12;Halo(0,0,180,accent,.35);PointF[] v=new PointF[8];for(int i=0;i<8;i++)v[i]=SpacePoint((i&1)==0?-k:k,(i&2)==0?-k:k,(i&4)==0?-k:k,a,b);int[][] faces={new[]{0,1,3,2},new[]{4,6,7,5},new[]{0,4,5,1},new[]{2,3,7,6},new[]{0,2,6,4},new[]{1,5,7,3}};foreach(int[] f in faces){PointF[] face=new PointF[4];for(int i=0;i<4;i++)face[i]=v[f[i]];Surface(face,A(accent,light?25:32),A(second,8));}for(int i=0;i<8;i++){for(int bit=1;bit<=4;bit*=2)if((i&bit)==0){PointF q=v[i|bit];Beam(A(second,175),1.25f,v[i],q);double u=Fract(t*.26+i*.137+bit*.17);PointF d=P(v[i].X+(q.X-v[i].X)*u,v[i].Y+(q.Y-v[i].Y)*u);Halo(d.X,d.Y,8,high,Math.Sin(u*Math.PI)*.9);Dot(d.X,d.Y,1.8,A(high,Math.Sin(u*Math.PI)*240));}Orb(v[i].X,v[i].Y,3.2,second,.4);}
// The diamond spins at 23 degrees per second, reduced modulo 360. The four crosshairs orbit at
// radius 157.
var state=g.Save();g.RotateTransform((float)(-t*23%360));double square=25+Math.Sin(t*1.4)*4;Surface(new[]{P(0,-square),P(square*.7,0),P(0,square),P(-square*.7,0)},A(high,240),A(accent,150));g.Restore(state);for(int i=0;i<4;i++){PointF p=Polar(157,t*.12+i*Math.PI/2);Line(A(accent,55),1,P(p.X-5,p.Y),P(p.X+5,p.Y));Line(A(accent,55),1,P(p.X,p.Y-5),P(p.X,p.Y+5));}}
/// <summary>
/// In light mode shock waves are darkened rather than using the lighter second color.
/// </summary>
void NovaShock(double t){double b=.5+.5*Math.Sin(t*1.18),core=24+b*10;Color shock=light?Col.Lerp(accent,Color.Black,.22f):second;Halo(0,0,170,accent,.28+b*.34);
// Three rings are offset by a third of a cycle and expand from 42 to 182, with wobble growing and
// alpha fading as they spread. a=s*Tau/99 makes the last sample equal the first, which closes the
// loop.
for(int ring=0;ring<3;ring++){double p=Fract(t*.19+ring/3.0),r=42+p*140;PointF[] wave=new PointF[100];for(int s=0;s<wave.Length;s++){double a=s*Tau/99;wave[s]=Polar(r+Math.Sin(a*8+t*.7)*3*p,a);}Ribbon(wave,A(shock,Math.Sin(p*Math.PI)*(1-p)*(light?210:150)),1.5f);}
for(int i=0;i<12;i++){double a=i*Tau/12+t*.06,outer=68+54*(.5+.5*Math.Sin(t*1.18-i*.37));Surface(new[]{Polar(core*.8,a-.17),Polar(outer,a),Polar(core*.8,a+.17),Polar(core*.5,a)},A(shock,i%3==0?200:(light?140:105)),A(accent,20));}
Orb(0,0,core,accent,1);Ribbon(new[]{P(-65-b*25,0),P(0,-1),P(65+b*25,0)},A(high,210),1);for(int i=0;i<50;i++){double p=Fract(t*.23+i*.618),a=i*2.399963;Line(A(high,Math.Sin(p*Math.PI)*150),.9f,Polar(37+p*150,a),Polar(40+p*150,a));}}
/// <summary>
/// Pass 0 draws the back half of each ring and the stations behind the orb, then pass 1 draws the
/// orb, the front halves and the front stations.
/// </summary>
void OrbitalStructure(double t){Halo(0,0,185,accent,.22);
// A station is drawn only in the pass matching the sign of sin(a), so the orb hides it when it is
// behind.
for(int pass=0;pass<2;pass++){if(pass==1)Orb(0,0,40+Math.Sin(t*.9)*2,accent,1);for(int ring=0;ring<3;ring++){double tilt=ring*1.03+.18*Math.Sin(t*.22+ring),rr=121+ring*13;PointF[] halfRing=new PointF[61];for(int s=0;s<halfRing.Length;s++)halfRing[s]=DiskPoint((pass==0?Math.PI:0)+s*Math.PI/60,rr,.33+ring*.08,tilt);Ribbon(halfRing,A(ring==1?high:second,pass==0?70:160),ring==1?1.6f:1.1f);double a=t*(.37-ring*.07)+ring*2.1;if((Math.Sin(a)>0)==(pass==1)){PointF station=DiskPoint(a,rr,.33+ring*.08,tilt);Orb(station.X,station.Y,7+ring*2,second,.65);}}}
// 54 tick marks turn slowly backward, and every third is longer and brighter.
for(int i=0;i<54;i++){double a=i*Tau/54-t*.06;Line(A(accent,i%3==0?105:35),.8f,Polar(177,a),Polar(i%3==0?182:179,a));}}
/// <summary>
/// bend is in radians and is converted to degrees for RotateTransform. rootHalf keeps the glow's
/// inner edge 6 units inside the funnel wall through (18,27) and (65,81): breath 65 gives
/// 12+38*47/54≈45.1.
/// </summary>
void TidalField(double t){double bend=Math.Sin(t*.35)*.19;var state=g.Save();g.RotateTransform((float)(bend*180/Math.PI));Halo(0,0,180,accent,.23);for(int side=-1;side<=1;side+=2){Surface(new[]{P(-76,side*113),P(76,side*113),P(65,side*81),P(18,side*27),P(7,side*8),P(-7,side*8),P(-18,side*27),P(-65,side*81)},A(second,40),A(accent,10));Ribbon(new[]{P(-73,side*109),P(-60,side*78),P(-25,side*38),P(-6,side*10)},A(second,165),1.5f);Ribbon(new[]{P(73,side*109),P(60,side*78),P(25,side*38),P(6,side*10)},A(high,185),1.3f);double breath=65+side*Math.Sin(t*.65)*20;double rootHalf=12+(breath-27)*47.0/54;Surface(new[]{P(-rootHalf,side*breath),P(rootHalf,side*breath),P(66,side*104),P(-66,side*104)},A(accent,90),A(second,170));Surface(new[]{P(-90,side*117),P(90,side*117),P(101,side*126),P(76,side*136),P(-76,side*136),P(-101,side*126)},A(second,180),A(dark,235));Beam(A(high,160),1,P(-84,side*120),P(84,side*120));}Ribbon(new[]{P(0,-8),P(-1,0),P(1,26),P(0,76)},A(high,170),1.8f);
// Particles stream from y=-88 to 92, and their sideways spread widens with distance from the
// waist.
for(int i=0;i<80;i++){double stream=Fract(t*.32+i*.618),y=-88+stream*180,spread=Math.Abs(y)*.37,x=Math.Sin(i*17.3)*spread*Math.Pow(Math.Abs(y)/90,.5);Dot(x,y,.8+(i%3)*.22,A(i%4==0?high:second,Math.Sin(stream*Math.PI)*195));}
// Eight dots sit on a nearly circular ring, flattened to .82.
for(int i=0;i<8;i++){PointF p=DiskPoint(t*.27+i*Tau/8,146,.82,0);Dot(p.X,p.Y,1.1,A(second,65));}
g.Restore(state);}
}
}
