/*
 * Starts the app by setting up Windows Forms and exiting silently when LicenseGate.AllowStartup
 * returns false. Otherwise it initialises the database and then runs MainForm.
 */
using AlmeRel.Data;

namespace AlmeRel
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();

            if (!LicenseGate.AllowStartup())
            {
                return;
            }

            var db =
                new DatabaseManager();

            db.InitializeDatabase();

            Application.Run(
                new MainForm());
        }
    }
}
