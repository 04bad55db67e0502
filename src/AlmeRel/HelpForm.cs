/*
 * Help dialog built entirely in code at fixed pixel positions. A theme header and an optional logo
 * sit above a read-only rich text box holding the full user guide as one string, followed by a
 * tagline and a close button that also answers Esc. The guide text is plain, not formatted rich
 * text: headings are just upper-case lines followed by a blank line, so the whole guide shares one
 * font and color. Changing what the guide says means editing the string literal below.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AlmeRel;

internal sealed class HelpForm : Form
{
    internal HelpForm()
    {
        Text = "MELDANIX CW Coach — Help";
        ClientSize = new Size(660, 650);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // The chained assignment sets both MinimizeBox and MaximizeBox to false.
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // With no automatic scaling, the 660 by 650 client area and all bounds below stay at these
        // pixel sizes on any display.
        AutoScaleMode = AutoScaleMode.None;
        BackColor = MeldanixDialogTheme.Back;

        Controls.Add(MeldanixDialogTheme.Header("MELDANIX CW COACH — HELP", 12));
        // The logo is centered: 240 + 180 / 2 = 330, half of the 660-pixel width. It occupies y 52
        // to 130, just above the text box starting at y 142.
        AddBrandLogo(new Rectangle(240, 52, 180, 78));

        // Read-only stops the user from editing the guide but still allows selecting and copying
        // text. The guide is far taller than the 430-pixel box, and a RichTextBox by default shows
        // a vertical scroll bar when its text overflows, so the reader scrolls through it. Line
        // breaks are written as "\n", which the control accepts directly.
        var text = new RichTextBox
        {
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = MeldanixDialogTheme.Panel,
            ForeColor = Color.Gainsboro,
            Font = new Font("Segoe UI", 10f),
            Bounds = new Rectangle(38, 142, 584, 430),
            Text =
                "GETTING STARTED\n\n" +
                "Create/select a student profile, then use VOICE CHECK before training if you want to verify how CWC hears you. Press START SESSION to begin. If saved progress exists, CWC asks CONTINUE CURRENT SESSION? YES/NO.\n\n" +
                "MIC / TALK / KEYBOARD\n\n" +
                "CWC supports two student-input methods. VOICE keeps the proven automatic microphone flow: RED MIC OFF means wait, YELLOW WAIT means the microphone is preparing, and GREEN TALK means CWC is ready. Once TALK is green, the microphone stays available until you speak and finish your response; there is no answer countdown. Do not speak until TALK is green.\n\n" +
                "While the input surface is idle, click MIC OFF to switch to KEYBOARD. When CWC needs an answer, the RESPONSE area becomes a text-entry box and the input surface shows TYPE. Enter the same answer or CWC command you would normally speak, then press ENTER. Click KEYBOARD while idle to return to MIC/TALK. Voice and keyboard feed the same Coach logic; keyboard does not create a separate scoring system.\n\n" +
                "LEARNING ENVIRONMENT\n\n" +
                "Because TALK can remain open while CWC waits for you, use a reasonably quiet learning environment. Background conversations, television, radio, or other prominent sounds may be interpreted as speech and can affect recognition. Providing a clean voice-learning environment is the operator’s responsibility.\n\n" +
                "VOICE CHECK\n\n" +
                "Voice Check can be opened at any time. CWC safely parks the current session, tests random callsigns and characters, and lets you use SET SPEED. When finished, CWC says RETURN TO SESSION and restores the parked activity without scoring Voice Check responses.\n\n" +
                "CALLSIGNS\n\n" +
                "CALLSIGNS is optional on-demand practice and can be opened whenever you want extra callsign work. CWC parks the current novice checkpoint, announces CALLSIGN ENTERED, sends a hidden random callsign in CW, then asks WHAT DID YOU COPY? You have up to three tries. A correct copy is displayed for confirmation; after three unsuccessful tries CWC shows the callsign and moves to another random call. CALLSIGNS is isolated from normal scoring and YOU DECIDE. Its practice commands are REPEAT ITEM, SET SPEED and QUIT CALLSIGN. REPEAT ITEM resends the same hidden callsign without using an attempt. Practice attempts and fails are saved in the student profile history. QUIT CALLSIGN returns to the exact parked activity.\n\n" +
                "QSO COPY\n\n" +
                "QSO COPY is isolated reinforcement practice. CWC parks the current activity, sends a short hidden QSO, then asks WHAT WAS THE CALLSIGN?, WHAT WAS THE RST?, WHAT WAS THE NAME? and WHAT WAS THE QTH? one at a time. There is no evaluation or scoring. After all four answers are collected, CWC reveals the correct QSO information for comparison and sends another random QSO. REPEAT ITEM resends the same QSO, SET SPEED changes practice speed, and QUIT QSO returns to the exact parked activity.\n\n" +
                "WORK ME\n\n" +
                "WORK ME is a full-QSO copy quiz. CWC sends one realistic hidden ham-radio QSO, then asks five random questions about details that were actually sent, such as callsign, RST, name, QTH, rig, antenna, power, weather or amplifier. READY TO COPY QSO? gives you a chance to use SET SPEED before CW begins. Short answers are scored, and QUIT WORK ME returns to the parked activity.\n\n" +
                "STATS / HISTORY\n\n" +
                "STATS / HISTORY is read-only and does not stop or alter the current training checkpoint. It shows saved session history, overall accuracy, mastered/introduced/weak characters, best recorded speed, training time, mode activity and detailed A-Z / 0-9 progress. QSO COPY and WORK ME visits are also saved to history.\n\n" +
                "TRAINING\n\n" +
                "CHARACTERS teaches and checks CW characters. WORDS becomes active for word-copy checkpoints. After two unsuccessful recognition attempts, YOU DECIDE lets you answer COACH ERROR or STUDENT ERROR so speech-recognition trouble is not automatically scored as a copying mistake. STUDENT ERROR triggers reinforcement and a confirmation copy.\n\n" +
                "COMMANDS\n\n" +
                "REPEAT ITEM     REPEAT LESSON     REPEAT SESSION\n" +
                "RESTART SESSION     PAUSE SESSION     RESUME SESSION\n" +
                "SAVE SESSION     QUIT SESSION     SET SPEED x\n\n" +
                "Practice modes also support REPEAT ITEM and SET SPEED x, together with QUIT CALLSIGN, QUIT QSO or QUIT WORK ME as applicable.\n\n" +
                "YOU DECIDE responses: COACH ERROR / STUDENT ERROR.\n" +
                "YES and NO answer questions CWC explicitly asks.\n\n" +
                "READOUTS\n\n" +
                "WPM is character-formation speed. EFFECTIVE is the overall information speed including Farnsworth spacing. ACCURACY, FIRST TRY, RETRY PASS, TOTAL and SCORE describe the current session.\n\n" +
                "SETTINGS / AUDIO\n\n" +
                "Settings controls character WPM, effective speed, CW tone, CW volume, Coach Voice volume and student selection. TEST CW and TEST VOICE provide quick checks. Friendly OM enables/disables the Coach speaker.\n\n" +
                "WINDOWS AUDIO shows the Windows default microphone and speaker/output plus the NAudio/CWC capture device. TEST MIC records a short sample and plays it back through the Windows audio output. REFRESH re-reads the Windows audio findings, and WINDOWS SOUND SETTINGS opens Windows Sound settings when a device needs to be changed. CWC does not replace Windows device selection.\n\n" +
                "Speech recognition is local/offline Whisper and requires no cloud account."
        };

        Controls.Add(text);
        // The tagline sits at the bottom left, on the same row as the close button at y 590, below
        // the text box that ends at y 572.
        Controls.Add(new Label
        {
            Text = "Learning CW should be fun.",
            ForeColor = MeldanixDialogTheme.Green,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Italic),
            TextAlign = ContentAlignment.MiddleLeft,
            Bounds = new Rectangle(38, 592, 330, 28)
        });

        var close = MeldanixDialogTheme.CloseButton("CLOSE");
        close.Location = new Point(490, 590);
        Controls.Add(close);
        // Esc presses the close button, so whatever that button does on click also happens on Esc.
        CancelButton = close;
    }

    /// <summary>
    /// Uses the same lookup as the about dialog: an Assets folder beside the executable. If the
    /// file is missing, nothing is added and the gap above the text box stays empty.
    /// </summary>
    private void AddBrandLogo(Rectangle bounds)
    {
        var path = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "MELDANIX_Software_Works_Logo.png");

        if (!File.Exists(path))
        {
            return;
        }

        // The logo is released with the dialog, which also frees the lock on its file.
        var logo = Image.FromFile(path);
        Disposed += (_, _) => logo.Dispose();
        Controls.Add(new PictureBox
        {
            Bounds = bounds,
            Image = logo,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White
        });
    }
}
