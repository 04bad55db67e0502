/*
 * The icon kinds a header button can show, and the helper that draws them. No header button in
 * the program chooses an icon, so the only kind is None, which draws nothing and leaves the
 * caption alone on the button.
 */
namespace AlmeRel.UI;

public enum RadioIcon
{
    None
}

internal static class RadioNavButton
{
    /// <summary>
    /// Draws the icon into bounds in the given colour. None draws nothing.
    /// </summary>
    public static void DrawRadioIcon(Graphics g, RadioIcon icon, Rectangle bounds, Color color)
    {
    }
}
