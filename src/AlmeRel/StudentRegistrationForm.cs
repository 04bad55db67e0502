/*
 * Modal dialog that asks for a student's name. It is shown at the first start, when no student
 * exists yet, and for ADD NEW in Settings. OK closes with the trimmed name in StudentName only
 * when the name is not blank; a blank name is refused with a message and the dialog stays open.
 * Cancel or Escape closes with Cancel. isFirstRun turns the wording into a welcome, and editMode
 * words the title and text for editing a student.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AlmeRel;

internal sealed class StudentRegistrationForm : Form
{
    private readonly TextBox _name = new();

    /// <summary>
    /// Read after the dialog closes with OK; the name is trimmed at both ends.
    /// </summary>
    internal string StudentName => _name.Text.Trim();

    internal StudentRegistrationForm(bool isFirstRun = false, bool editMode = false)
    {
        Text = editMode ? "CW Coach — Edit Student" : isFirstRun ? "CW Coach — Welcome" : "CW Coach — New Student";
        ClientSize = new Size(500, 260);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = MeldanixDialogTheme.Back;
        ForeColor = MeldanixDialogTheme.Text;

        Controls.Add(new Label
        {
            Text = editMode ? "EDIT STUDENT" : isFirstRun ? "WELCOME TO CW COACH" : "NEW STUDENT",
            ForeColor = MeldanixDialogTheme.Gold,
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(20, 20, 460, 40)
        });

        Controls.Add(new Label
        {
            Text = editMode
                ? "Change the student's name. The saved training progress stays with this student."
                : isFirstRun
                    ? "Enter your name or callsign to create your student profile. CWC keeps your training progress under it."
                    : "Enter the new student's name or callsign. CWC keeps each student's training progress separately.",
            ForeColor = Color.Gainsboro,
            Font = new Font("Segoe UI", 9.5f),
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(35, 66, 430, 48)
        });

        _name.Bounds = new Rectangle(58, 128, 384, 30);
        _name.BackColor = Color.FromArgb(5, 8, 9);
        _name.ForeColor = Color.WhiteSmoke;
        _name.BorderStyle = BorderStyle.FixedSingle;
        _name.Font = new Font("Segoe UI", 12, FontStyle.Bold);
        Controls.Add(_name);

        Button ok = MeldanixDialogTheme.CloseButton("OK");
        // CloseButton presets Cancel; None leaves closing to Accept, which refuses a blank name.
        ok.DialogResult = DialogResult.None;
        ok.BackColor = Color.FromArgb(18, 104, 24);
        ok.Location = new Point(102, 194);
        ok.Click += (_, _) => Accept();
        Controls.Add(ok);

        Button cancel = MeldanixDialogTheme.CloseButton("CANCEL");
        cancel.Location = new Point(268, 194);
        Controls.Add(cancel);

        AcceptButton = ok;
        CancelButton = cancel;

        // Focus takes effect only once the form is visible.
        Shown += (_, _) => _name.Focus();
    }

    private void Accept()
    {
        if (string.IsNullOrWhiteSpace(StudentName))
        {
            MessageBox.Show(
                "Please enter the student's name.",
                "CW Coach — Student",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            _name.Focus();
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }
}
