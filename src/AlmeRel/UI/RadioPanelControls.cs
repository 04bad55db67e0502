/*
 * Custom-drawn Windows Forms controls in a radio-panel style: a header button, an analog signal
 * meter, a semicircular accuracy gauge, and a rounded-rectangle drawing helper. Each control
 * paints itself in OnPaint with double buffering. Both meters clamp their Value to 0–100. The
 * signal meter eases its needle toward the new value on a 20 ms timer, while the accuracy gauge
 * repaints at once.
 */
namespace AlmeRel.UI;

public sealed class HeaderIconButton:Control
{public RadioIcon IconKind{get;set;}
public string Caption{get;set;}=""; public HeaderIconButton(){DoubleBuffered=true;Cursor=Cursors.Hand;Size=new Size(112,48);}
/// <summary>
/// The 2-pixel inset keeps the 1-pixel border inside the client area. The icon box spans x 7–45, so
/// the caption starts at x 46. The caption is centred vertically from its measured height.
/// </summary>
protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;var r=Rectangle.Inflate(ClientRectangle,-2,-2);using var b=new System.Drawing.Drawing2D.LinearGradientBrush(r,Color.FromArgb(34,35,36),Color.FromArgb(15,16,17),System.Drawing.Drawing2D.LinearGradientMode.Vertical);g.FillRectangle(b,r);using var pen=new Pen(Color.FromArgb(82,82,81));g.DrawRectangle(pen,r);
RadioNavButton.DrawRadioIcon(g,IconKind,new Rectangle(7,4,38,Height-8),RadioTheme.Gold);using var f=new Font("Segoe UI",9,FontStyle.Bold);var s=g.MeasureString(Caption,f);g.DrawString(Caption,f,Brushes.Gainsboro,46,(Height-s.Height)/2);}}

/// <summary>
/// _targetValue is the value that was set, and _displayValue is where the needle is drawn. Each
/// timer tick moves the display value part of the way toward the target.
/// </summary>
public sealed class AnalogSignalMeter:Control{private int _targetValue;private double _displayValue;private readonly System.Windows.Forms.Timer _needleTimer=new(){Interval=20};

/// <summary>
/// The timer is stopped only after the needle settles on zero, so setting any value restarts it if
/// it was stopped.
/// </summary>
public int Value{get=>_targetValue;set{_targetValue=Math.Clamp(value,0,100);if(!_needleTimer.Enabled) _needleTimer.Start();}}

public AnalogSignalMeter(){DoubleBuffered=true;MinimumSize=new Size(220,125);_needleTimer.Tick+=(_,_)=>AnimateNeedle();}

// The needle timer goes with the meter, so it stops and no longer holds the closed control.
protected override void Dispose(bool disposing){if(disposing) _needleTimer.Dispose();base.Dispose(disposing);}

private void AnimateNeedle()
{var delta=_targetValue-_displayValue;
// Once the needle is within 0.35 of the target it snaps there. Example: target 100 from 0 moves to
// 34 on the first tick, then to 56.44, then closes in geometrically.
if(Math.Abs(delta)<0.35){_displayValue=_targetValue;Invalidate();if(_targetValue==0) _needleTimer.Stop();return;}
// Fast attack, slower physical-style release.
var step=delta>0?0.34:0.17;_displayValue+=delta*step;Invalidate();}

protected override void OnPaint(PaintEventArgs e)
{var g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
var r=Rectangle.Inflate(ClientRectangle,-7,-7);using var gradient=new System.Drawing.Drawing2D.LinearGradientBrush(r,Color.FromArgb(245,222,161),Color.FromArgb(181,143,80),System.Drawing.Drawing2D.LinearGradientMode.Vertical);
g.FillRectangle(gradient,r);using(var frame=new Pen(Color.FromArgb(65,48,28),3))g.DrawRectangle(frame,r);
// The pivot sits 20 px above the bottom edge. The radius is limited by both half the width and the
// height, so the dial fits either way.
var cx=Width/2;var cy=Height-20;var radius=Math.Min(Width/2-25,Height-40);
using var dial=new Pen(Color.FromArgb(42,31,20),1.4f);using var highlight=new Pen(Color.FromArgb(165,40,28),2f);
using var tiny=new Font("Segoe UI",7.2f,FontStyle.Bold);
// There are 11 ticks from 205° to 335° in 13° steps. Because y points down, these angles lie on
// the upper arc. Ticks 8–10 are drawn in red, and even ticks get a label ("S" at 0).
for(int i=0;i<=10;i++)
{double angle=Math.PI*(205+i*13)/180.0;int x1=cx+(int)(Math.Cos(angle)*(radius-4));int y1=cy+(int)(Math.Sin(angle)*(radius-4));int x2=cx+(int)(Math.Cos(angle)*(radius-13));int y2=cy+(int)(Math.Sin(angle)*(radius-13));
g.DrawLine(i>=8?highlight:dial,x1,y1,x2,y2);
if(i%2==0)
{string n=i==0?"S":i.ToString();float tx=cx+(float)(Math.Cos(angle)*(radius-27));float ty=cy+(float)(Math.Sin(angle)*(radius-27));var size=g.MeasureString(n,tiny);g.DrawString(n,tiny,Brushes.Black,tx-size.Width/2,ty-size.Height/2);}}
// The needle uses the same 205° start with 1.3° per unit, so 100 lands on the last tick at 335°
// and 50 points straight up at 270°.
double needleAngle=Math.PI*(205+_displayValue*1.3)/180.0;int nx=cx+(int)(Math.Cos(needleAngle)*(radius-18));int ny=cy+(int)(Math.Sin(needleAngle)*(radius-18));
using var needle=new Pen(Color.FromArgb(25,25,25),2.4f);g.DrawLine(needle,cx,cy,nx,ny);g.FillEllipse(Brushes.Black,cx-4,cy-4,8,8);
using var rf=new Font("Segoe UI",8,FontStyle.Bold);var rs=g.MeasureString("SIGNAL",rf);g.DrawString("SIGNAL",rf,Brushes.Black,cx-rs.Width/2,Height-39);}}

public sealed class AccuracyGauge:Control{private double _value;
public double Value{get=>_value;set{_value=Math.Clamp(value,0,100);Invalidate();}}public AccuracyGauge(){DoubleBuffered=true;MinimumSize=new Size(160,135);}
protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
// Only the upper half of the square bounds is drawn, so the height can allow a square up to about
// twice its own size.
g.Clear(RadioTheme.Display);var size=Math.Min(Width-36,Height*2-54);var bounds=new Rectangle((Width-size)/2,24,size,size);
using var red=new Pen(Color.FromArgb(223,73,42),12);using var yellow=new Pen(Color.FromArgb(241,180,22),12);using var green=new Pen(Color.FromArgb(70,181,62),12);
// The coloured bands cover 180–230°, 230–280° and 280–360°. At 1.8° per percent, that is roughly
// 0–28% red, 28–56% yellow and 56–100% green.
g.DrawArc(red,bounds,180,50);g.DrawArc(yellow,bounds,230,50);g.DrawArc(green,bounds,280,80);
// 0% points left at 180° and 100% points right at 360°. The needle is 18 px shorter than the arc
// radius, so it stops inside the bands.
double angle=Math.PI*(180+Value*1.8)/180.0;int cx=bounds.Left+bounds.Width/2;int cy=bounds.Top+bounds.Height/2;int radius=bounds.Width/2-18;int nx=cx+(int)(Math.Cos(angle)*radius);int ny=cy+(int)(Math.Sin(angle)*radius);
using var needle=new Pen(Color.WhiteSmoke,2);g.DrawLine(needle,cx,cy,nx,ny);g.FillEllipse(Brushes.Gray,cx-5,cy-5,10,10);
using var f=new Font("Consolas",22,FontStyle.Bold);string t=$"{Value:F0}%";var s=g.MeasureString(t,f);using var b=new SolidBrush(RadioTheme.Green);g.DrawString(t,f,b,(Width-s.Width)/2,Height-42);}}

internal static class GraphicsExtensions
{public static void DrawRoundedRectangle(this Graphics g,Pen pen,Rectangle bounds,int radius)
{using var path=RoundedRect(bounds,radius);g.DrawPath(pen,path);}
/// <summary>
/// Quarter arcs are added clockwise from the top-left corner, and CloseFigure joins them with
/// straight edges.
/// </summary>
private static System.Drawing.Drawing2D.GraphicsPath RoundedRect(Rectangle bounds,int radius)
{int diameter=radius*2;var path=new System.Drawing.Drawing2D.GraphicsPath();path.AddArc(bounds.Left,bounds.Top,diameter,diameter,180,90);path.AddArc(bounds.Right-diameter,bounds.Top,diameter,diameter,270,90);path.AddArc(bounds.Right-diameter,bounds.Bottom-diameter,diameter,diameter,0,90);path.AddArc(bounds.Left,bounds.Bottom-diameter,diameter,diameter,90,90);path.CloseFigure();return path;}}
