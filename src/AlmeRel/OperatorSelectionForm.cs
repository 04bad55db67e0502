/*
 * Modal dialog that lists the given student profiles by display name and preselects the current
 * one. Confirming with the button, Enter or a double-click stores the chosen profile's Id in
 * SelectedOperatorId and closes with OK. Cancel or Escape closes with Cancel and leaves the Id as
 * it was passed in.
 */
using System.Drawing;
using System.Windows.Forms;
using AlmeRel.Models;

namespace AlmeRel
{
    internal sealed class OperatorSelectionForm : Form
    {
        private readonly ListBox lstStudents = new();
        /// <summary>
        /// List positions must match the list box rows, because the selection index is used
        /// directly as an index into this list.
        /// </summary>
        private readonly List<OperatorProfile> _profiles;

        internal long SelectedOperatorId { get; private set; }

        internal OperatorSelectionForm(
            List<OperatorProfile> profiles,
            long currentOperatorId)
        {
            _profiles = profiles;
            // Holds the passed Id until a choice is confirmed.
            SelectedOperatorId = currentOperatorId;

            Text = "MELDANIX CW Coach — Change Student";
            ClientSize = new Size(500, 390);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = MeldanixDialogTheme.Back;
            ForeColor = MeldanixDialogTheme.Text;

            Controls.Add(new Label
            {
                Text = "CHANGE STUDENT",
                ForeColor = MeldanixDialogTheme.Gold,
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(20, 20, 460, 40)
            });

            Controls.Add(new Label
            {
                Text = "Choose the student whose saved training progress CWC should use.",
                ForeColor = Color.Gainsboro,
                Font = new Font("Segoe UI", 9.5f),
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(35, 66, 430, 32)
            });

            lstStudents.Bounds = new Rectangle(58, 112, 384, 180);
            lstStudents.BackColor = Color.FromArgb(5, 8, 9);
            lstStudents.ForeColor = Color.WhiteSmoke;
            lstStudents.BorderStyle = BorderStyle.FixedSingle;
            lstStudents.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            lstStudents.IntegralHeight = false;
            Controls.Add(lstStudents);

            int currentIndex = -1;
            // If several profiles share the current Id, the last match is the one preselected.
            for (int i = 0; i < _profiles.Count; i++)
            {
                lstStudents.Items.Add(_profiles[i].DisplayName);
                if (_profiles[i].Id == currentOperatorId)
                {
                    currentIndex = i;
                }
            }

            // Falls back to the first row when the current Id is absent. An empty list leaves
            // nothing selected, and the USE STUDENT handler then returns without closing.
            if (currentIndex >= 0)
            {
                lstStudents.SelectedIndex = currentIndex;
            }
            else if (lstStudents.Items.Count > 0)
            {
                lstStudents.SelectedIndex = 0;
            }

            Button use = MeldanixDialogTheme.CloseButton("USE STUDENT");
            // CloseButton presets Cancel, which would close the dialog as cancelled on any click.
            // None leaves the decision to the handler below.
            use.DialogResult = DialogResult.None;
            use.BackColor = Color.FromArgb(18, 104, 24);
            use.Location = new Point(202, 320);
            use.Click += (_, _) =>
            {
                if (lstStudents.SelectedIndex < 0)
                {
                    return;
                }

                SelectedOperatorId = _profiles[lstStudents.SelectedIndex].Id;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(use);

            Button cancel = MeldanixDialogTheme.CloseButton("CANCEL");
            cancel.Location = new Point(346, 320);
            Controls.Add(cancel);

            AcceptButton = use;
            CancelButton = cancel;

            // A double-click goes through the same handler, so the same selection check applies.
            lstStudents.DoubleClick += (_, _) => use.PerformClick();
        }
    }
}
