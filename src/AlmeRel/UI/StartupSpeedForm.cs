/*
 * Modal dialog that asks for a starting sending speed in words per minute. It returns OK or Cancel
 * through its two buttons.
 */
namespace AlmeRel.UI;

internal sealed class StartupSpeedForm:Form
{internal int Wpm=>(int)_speed.Value;private readonly NumericUpDown _speed=new();
internal StartupSpeedForm(int currentWpm)
{Text="MELDANIX CW Coach — SET SPEED";StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;ShowInTaskbar=false;ClientSize=new Size(360,150);BackColor=Color.FromArgb(18,22,28);ForeColor=Color.WhiteSmoke;Font=new Font("Segoe UI",10F);
var label=new Label{Text="SET STARTING CW SPEED",AutoSize=false,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI",12F,FontStyle.Bold),ForeColor=Color.FromArgb(234,180,62),Location=new Point(20,14),Size=new Size(320,28)};
// The incoming speed is clamped before assignment. This matters because setting a NumericUpDown
// value outside 5–60 throws; for example, 80 shows as 60.
_speed.Minimum=5;_speed.Maximum=60;_speed.Value=Math.Clamp(currentWpm,5,60);_speed.Location=new Point(94,56);_speed.Size=new Size(90,28);_speed.TextAlign=HorizontalAlignment.Center;
var wpm=new Label{Text="WPM",AutoSize=true,Location=new Point(194,59),ForeColor=Color.WhiteSmoke};
var set=new Button{Text="SET SPEED",DialogResult=DialogResult.OK,Location=new Point(70,103),Size=new Size(105,32)};
var keep=new Button{Text="KEEP CURRENT",DialogResult=DialogResult.Cancel,Location=new Point(185,103),Size=new Size(105,32)};
// AcceptButton and CancelButton map Enter and Escape to the same OK and Cancel results as the two
// buttons.
Controls.AddRange([label,_speed,wpm,set,keep]);AcceptButton=set;CancelButton=keep;}}
