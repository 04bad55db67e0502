/*
 * Provides a shared dark colour palette and helper methods that build dialog labels and buttons.
 * It also defines the registration dialog, which collects a name or callsign and a key. When both
 * are filled in it passes them to LicenseGate.SaveIfValid, and it closes with OK only when that
 * call returns true. The Exit button closes with Cancel, and a rejected key leaves the dialog open
 * with the entries kept for correction. The intro text and its colour depend on whether the trial
 * has expired or a trial message was given.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlmeRel
{
    internal static class MeldanixDialogTheme
    {
        public static readonly Color Back = Color.FromArgb(12, 15, 16);
        public static readonly Color Panel = Color.FromArgb(23, 27, 28);
        public static readonly Color Gold = Color.FromArgb(222, 170, 50);
        public static readonly Color Green = Color.FromArgb(112, 226, 60);
        public static readonly Color Text = Color.Gainsboro;

        /// <summary>
        /// Builds a new bold gold heading label centred across a 520-pixel strip that starts 20
        /// pixels from the left, with y as its top edge.
        /// </summary>
        public static Label Header(
            string text,
            int y)
        {
            return new Label
            {
                Text = text,
                ForeColor = Gold,
                BackColor = Color.Transparent,
                Font = new Font(
                    "Segoe UI",
                    18,
                    FontStyle.Bold),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(
                    20,
                    y,
                    520,
                    38)
            };
        }

        /// <summary>
        /// The button closes a modal form with Cancel without needing a click handler. Callers that
        /// need a different result must reset DialogResult, as the student picker does.
        /// </summary>
        public static Button CloseButton(
            string text = "CLOSE")
        {
            var button = new Button
            {
                Text = text,
                DialogResult = DialogResult.Cancel,
                Size = new Size(130, 38)
            };

            button.FlatStyle = FlatStyle.Flat;
            button.BackColor =
                Color.FromArgb(38, 43, 44);

            button.ForeColor =
                Color.White;

            button.Font = new Font(
                "Segoe UI",
                9.5f,
                FontStyle.Bold);

            button.Cursor = Cursors.Hand;

            return button;
        }
    }

    internal sealed class ProductRegistrationForm
        : Form
    {
        private readonly TextBox _owner = new();
        private readonly TextBox _key = new();

        internal ProductRegistrationForm(
            string productName,
            bool trialExpired,
            string? trialMessage = null)
        {
            Text = productName +
                " — Registration";

            StartPosition =
                FormStartPosition.CenterScreen;

            FormBorderStyle =
                FormBorderStyle.FixedDialog;

            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(
                620,
                405);

            BackColor =
                Color.FromArgb(
                    20,
                    24,
                    30);

            ForeColor = Color.White;
            Font = new Font(
                "Segoe UI",
                10);

            var title = new Label
            {
                Text =
                    "REGISTER MELDANIX CW COACH",
                AutoSize = false,
                Bounds =
                    new Rectangle(
                        25,
                        20,
                        570,
                        40),
                TextAlign =
                    ContentAlignment.MiddleCenter,
                Font = new Font(
                    "Segoe UI",
                    18,
                    FontStyle.Bold),
                ForeColor =
                    Color.Gold
            };

            // An expired trial takes precedence: with trialExpired true, any trialMessage is
            // ignored. A message is shown only when the trial has not expired and the message is
            // not blank.
            string message;
            if (trialExpired)
            {
                message =
                    "Your 30-day full evaluation has ended.\r\n" +
                    "Enter your permanent registration below to continue.";
            }
            else if (!string.IsNullOrWhiteSpace(
                trialMessage))
            {
                message =
                    "The evaluation cannot continue.\r\n" +
                    trialMessage;
            }
            else
            {
                message =
                    "Enter the same name/callsign used when your CWC key was created.";
            }

            // Orange marks either trial problem, and the plain case uses grey; this test mirrors
            // the one used to choose the message.
            var intro = new Label
            {
                Text = message,
                AutoSize = false,
                Bounds =
                    new Rectangle(
                        35,
                        72,
                        550,
                        62),
                TextAlign =
                    ContentAlignment.MiddleCenter,
                ForeColor =
                    trialExpired ||
                    !string.IsNullOrWhiteSpace(
                        trialMessage)
                        ? Color.Orange
                        : Color.Gainsboro
            };

            var ownerLabel = new Label
            {
                Text = "REGISTERED TO / CALLSIGN",
                Bounds =
                    new Rectangle(
                        35,
                        148,
                        250,
                        24)
            };

            _owner.Bounds =
                new Rectangle(
                    35,
                    174,
                    550,
                    30);

            var keyLabel = new Label
            {
                Text = "REGISTRATION KEY",
                Bounds =
                    new Rectangle(
                        35,
                        218,
                        220,
                        24)
            };

            _key.Bounds =
                new Rectangle(
                    35,
                    244,
                    550,
                    74);

            // Multiline lets a long pasted key wrap. AcceptsReturn is left at its default of
            // false, so Enter in this box still triggers the register button.
            _key.Multiline = true;
            _key.ScrollBars =
                ScrollBars.Vertical;

            Button register = new()
            {
                Text = "REGISTER CWC",
                Bounds =
                    new Rectangle(
                        35,
                        340,
                        250,
                        42)
            };

            // The register button has no DialogResult of its own, so the form stays open unless
            // Register sets OK.
            register.Click += (_, _) => Register();

            Button exit = new()
            {
                Text = "EXIT",
                Bounds =
                    new Rectangle(
                        335,
                        340,
                        250,
                        42)
            };

            // Exit sets Cancel explicitly, so the caller can tell leaving apart from a successful
            // registration.
            exit.Click += (_, _) =>
            {
                DialogResult =
                    DialogResult.Cancel;

                Close();
            };

            Controls.AddRange(new Control[]
            {
                title,
                intro,
                ownerLabel,
                _owner,
                keyLabel,
                _key,
                register,
                exit
            });

            AcceptButton = register;
            CancelButton = exit;

            // Focus takes effect only once the form is visible, so it is set in the Shown event
            // rather than in the constructor.
            Shown += (_, _) =>
                _owner.Focus();
        }

        /// <summary>
        /// Trims both fields and checks the owner, then the key, reporting and focusing only the
        /// first empty one. It calls SaveIfValid only when both are present. On true it confirms
        /// and closes with OK; on false it warns and keeps the dialog open with the entries
        /// unchanged.
        /// </summary>
        private void Register()
        {
            string owner =
                _owner.Text.Trim();

            // Trim removes spaces or line breaks that come with a paste at either end of the key,
            // but breaks inside the key are kept.
            string key =
                _key.Text.Trim();

            if (string.IsNullOrWhiteSpace(
                owner))
            {
                MessageBox.Show(
                    "Please enter the registered name or callsign.",
                    "MELDANIX CW Coach Registration",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                _owner.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(
                key))
            {
                MessageBox.Show(
                    "Please paste the registration key.",
                    "MELDANIX CW Coach Registration",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                _key.Focus();
                return;
            }

            if (LicenseGate.SaveIfValid(
                owner,
                key))
            {
                MessageBox.Show(
                    "MELDANIX CW Coach is now permanently registered.\r\n\r\nThank you!",
                    "Registration Accepted",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                MessageBox.Show(
                    "That name/callsign and registration key do not match a valid MELDANIX CW Coach registration.\r\n\r\nPlease check both entries and try again.",
                    "Registration Not Accepted",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
