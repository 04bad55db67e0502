/*
 * Decides at launch whether the program may run, returning true to continue and false to quit.
 * AllowStartup first tries the saved registration file. Failing that, it asks TrialManager for the
 * trial state, shows an evaluation dialog while the trial is active, and otherwise falls through
 * to the registration dialog. TryLoadValidLicense and SaveIfValid share one per-user JSON path and
 * one public key read from beside the executable. Both check the product id, name and key with
 * RegistrationValidator.IsValid, so a record saved here is accepted on the next launch.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using BriroRel;

namespace AlmeRel
{
    internal static class LicenseGate
    {
        private const string ProductName = "MELDANIX CW Coach";
        internal const string ProductId = "CWC";
        private const int TrialDays = 30;
        private const string PublicKeyFileName = "MELDANIX_PUBLIC_KEY.pem";

        /// <summary>
        /// The folder sits in the per-user local data folder, so each Windows account keeps its own
        /// registration.
        /// </summary>
        private static string LicenseFolder =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MELDANIX Software Works",
                ProductName);

        private static string LicensePath => Path.Combine(LicenseFolder, "registration.json");

        internal static bool AllowStartup()
        {
            // A valid saved registration skips the trial check and every dialog.
            if (TryLoadValidLicense(out _))
                return true;

            TrialResult trial = TrialManager.Check(ProductId, TrialDays);
            if (trial.Status == TrialStatus.Active)
            {
                using var evaluation = new EvaluationForm(ProductName, trial);
                // Closing the dialog any way other than OK counts as Quit, so startup proceeds
                // only after an explicit OK with a chosen option.
                EvaluationChoice choice = evaluation.ShowDialog() == DialogResult.OK
                    ? evaluation.Choice
                    : EvaluationChoice.Quit;

                if (choice == EvaluationChoice.ContinueEvaluation)
                    return true;

                if (choice == EvaluationChoice.RegisterNow)
                    return ShowRegistrationForm(false);

                return false;
            }

            // This is reached for any trial status other than Active. Only Expired sets the flag,
            // and the trial's message is passed to the form.
            return ShowRegistrationForm(trial.Status == TrialStatus.Expired, trial.Message);
        }

        private static bool ShowRegistrationForm(bool trialExpired, string? trialMessage = null)
        {
            using var form = new ProductRegistrationForm(ProductName, trialExpired, trialMessage);
            // Startup continues only when the form closes with OK; cancelling it ends the launch.
            return form.ShowDialog() == DialogResult.OK;
        }

        /// <summary>
        /// A missing file, malformed JSON, a blank field, a failed check or an I/O error all yield
        /// false, with registeredTo left empty.
        /// </summary>
        internal static bool TryLoadValidLicense(out string registeredTo)
        {
            registeredTo = string.Empty;
            try
            {
                if (!File.Exists(LicensePath))
                    return false;

                LicenseRecord? record = JsonSerializer.Deserialize<LicenseRecord>(File.ReadAllText(LicensePath));
                if (record == null ||
                    string.IsNullOrWhiteSpace(record.RegisteredTo) ||
                    string.IsNullOrWhiteSpace(record.RegistrationKey))
                {
                    return false;
                }

                if (!RegistrationValidator.IsValid(ProductId, record.RegisteredTo, record.RegistrationKey, PublicKeyPem))
                    return false;

                // SaveIfValid already trims before saving, so trimming again only changes a file
                // whose name carries surrounding spaces.
                registeredTo = record.RegisteredTo.Trim();
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static bool SaveIfValid(string registeredTo, string registrationKey)
        {
            // Trimming before validation means a key pasted with surrounding whitespace validates
            // and is stored without it.
            registeredTo = registeredTo.Trim();
            registrationKey = registrationKey.Trim();

            if (string.IsNullOrWhiteSpace(registeredTo) ||
                string.IsNullOrWhiteSpace(registrationKey) ||
                !RegistrationValidator.IsValid(ProductId, registeredTo, registrationKey, PublicKeyPem))
            {
                return false;
            }

            try
            {
                // CreateDirectory does nothing when the folder exists, so both a first save and a
                // later overwrite work.
                Directory.CreateDirectory(LicenseFolder);
                var record = new LicenseRecord
                {
                    RegisteredTo = registeredTo,
                    RegistrationKey = registrationKey
                };
                string json = JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true });
                // This replaces any earlier record. A write failure returns false even though the
                // key itself validated.
                File.WriteAllText(LicensePath, json);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string PublicKeyPem
        {
            get
            {
                try
                {
                    string path = Path.Combine(AppContext.BaseDirectory, PublicKeyFileName);
                    // The key is read again on every access, and a missing or unreadable file
                    // gives an empty string.
                    return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Default serializer options are used on both save and load, so these property names are
        /// the JSON field names.
        /// </summary>
        private sealed class LicenseRecord
        {
            public string RegisteredTo { get; set; } = string.Empty;
            public string RegistrationKey { get; set; } = string.Empty;
        }
    }
}
