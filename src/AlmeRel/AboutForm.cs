/*
 * About dialog built entirely in code at fixed pixel positions. It stacks a theme header, a
 * tagline, an optional logo read from disk, the release text and a close button that also answers
 * the Esc key. Colors and the header and button come from the shared dialog theme.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AlmeRel;

internal sealed class AboutForm : Form
{
    internal AboutForm()
    {
        Text = "About MELDANIX CW Coach";
        ClientSize = new Size(560, 470);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // The chained assignment sets both MinimizeBox and MaximizeBox to false.
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // With no automatic scaling, every control keeps the pixel bounds written here, whatever
        // the display DPI.
        AutoScaleMode = AutoScaleMode.None;
        BackColor = MeldanixDialogTheme.Back;

        Controls.Add(MeldanixDialogTheme.Header("MELDANIX CW COACH", 18));
        Controls.Add(new Label
        {
            Text = "INTELLIGENT ADAPTIVE CW TRAINER",
            ForeColor = Color.Gainsboro,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(20, 70, 520, 28)
        });

        // The logo is centered: 165 + 230 / 2 = 280, half of the 560-pixel client width.
        AddBrandLogo(new Rectangle(165, 105, 230, 100));

        Controls.Add(new Label
        {
            Text = "Learning CW should be fun.",
            ForeColor = MeldanixDialogTheme.Green,
            Font = new Font("Segoe UI", 13, FontStyle.Italic),
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(20, 213, 520, 34)
        });

        Controls.Add(new Label
        {
            Text = "RELEASE v1.00\n\n" +
                   "Adaptive CHAR/WORD training, CALLSIGN, QSO COPY and WORK ME practice\n" +
                   "Microphone and keyboard input, Keyboard CW, Voice Check and STATS / HISTORY\n" +
                   "Student profiles and saved progress\n" +
                   "Designed by a ham, for hams — MELDANIX Software Works",
            ForeColor = Color.Gainsboro,
            Font = new Font("Segoe UI", 9.6f),
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(30, 255, 500, 115)
        });

        var close = MeldanixDialogTheme.CloseButton("CLOSE");
        close.Location = new Point(390, 400);
        Controls.Add(close);
        // Esc presses the close button, so whatever that button does on click also happens on Esc.
        CancelButton = close;
    }

    /// <summary>
    /// Looks for the logo in an Assets folder beside the running executable. If the file is
    /// missing, nothing is added and the space between the subtitle and the tagline stays empty.
    /// The white background shows around the image wherever zoom scaling leaves a margin inside the
    /// box.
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
