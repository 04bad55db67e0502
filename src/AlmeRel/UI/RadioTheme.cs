/*
 * The colours the radio-panel controls share. Gold and Green are the dialog theme's colours, and
 * Display is the near-black of the main window's live display labels, which the gauges clear to.
 */
namespace AlmeRel.UI;

internal static class RadioTheme
{
    public static readonly Color Gold = MeldanixDialogTheme.Gold;
    public static readonly Color Green = MeldanixDialogTheme.Green;
    public static readonly Color Display = Color.FromArgb(1, 5, 6);
}
