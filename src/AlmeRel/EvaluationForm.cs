/*
 * Dialog that shows the days left in the evaluation and offers three buttons. Each button records
 * an EvaluationChoice and a DialogResult through Finish, then closes the form. After the form
 * closes, the caller reads Choice to learn what was picked. If the form is closed from the title
 * bar instead, Choice keeps its default value.
 */
using BriroRel;
using System.Drawing;
using System.Windows.Forms;

namespace AlmeRel;

internal sealed class EvaluationForm : Form
{
    /// <summary>
    /// Set only by Finish. The setter is private, so only the buttons, or the Enter and Esc keys
    /// that press them, can change it.
    /// </summary>
    internal EvaluationChoice Choice { get; private set; }

    internal EvaluationForm(string productName, TrialResult trial)
    {
        Text = productName + " — Evaluation";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        ClientSize = new Size(620, 330);
        BackColor = Color.FromArgb(20, 24, 30);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);

        var title = new Label
        {
            Text = "MELDANIX CW COACH",
            AutoSize = false,
            Bounds = new Rectangle(25, 24, 570, 40),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 20F, FontStyle.Bold),
            ForeColor = Color.Gold
        };

        var subtitle = new Label
        {
            Text = "FULL 30-DAY EVALUATION",
            AutoSize = false,
            Bounds = new Rectangle(25, 72, 570, 30),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            ForeColor = Color.LightGreen
        };

        // Shows trial.DaysRemaining unchanged, which is 0 for every result except Active.
        var days = new Label
        {
            Text = $"{trial.DaysRemaining} DAY(S) REMAINING",
            AutoSize = false,
            Bounds = new Rectangle(25, 108, 570, 42),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 18F, FontStyle.Bold),
            ForeColor = Color.White
        };

        var message = new Label
        {
            Text = "Everything in CWC is available during your evaluation.\r\n" +
                   "No trial key or trial registration is required.",
            AutoSize = false,
            Bounds = new Rectangle(45, 160, 530, 58),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.Gainsboro
        };

        var continueButton = new Button
        {
            Text = "CONTINUE EVALUATION",
            Bounds = new Rectangle(35, 252, 190, 42)
        };
        // Continue and Register both give DialogResult.OK, so the caller must read Choice to tell
        // them apart.
        continueButton.Click += (_, _) => Finish(EvaluationChoice.ContinueEvaluation, DialogResult.OK);

        var registerButton = new Button
        {
            Text = "REGISTER NOW",
            Bounds = new Rectangle(235, 252, 150, 42)
        };
        registerButton.Click += (_, _) => Finish(EvaluationChoice.RegisterNow, DialogResult.OK);

        var exitButton = new Button
        {
            Text = "EXIT",
            Bounds = new Rectangle(395, 252, 190, 42)
        };
        exitButton.Click += (_, _) => Finish(EvaluationChoice.Exit, DialogResult.Cancel);

        Controls.AddRange(new Control[]
        {
            title,
            subtitle,
            days,
            message,
            continueButton,
            registerButton,
            exitButton
        });

        // Enter presses Continue and Esc presses Exit, so the keys go through the same Finish path
        // as mouse clicks.
        AcceptButton = continueButton;
        CancelButton = exitButton;
    }

    /// <summary>
    /// Choice is set before DialogResult, so it already holds the new value when the form starts
    /// closing.
    /// </summary>
    private void Finish(EvaluationChoice choice, DialogResult result = DialogResult.OK)
    {
        Choice = choice;
        DialogResult = result;
        Close();
    }
}
