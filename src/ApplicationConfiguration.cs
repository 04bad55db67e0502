/*
 * Sets the process-wide Windows Forms visual style and text rendering defaults, which must be in
 * place before the first window is created. On .NET Framework the DPI awareness comes from
 * App.config.
 */
using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
