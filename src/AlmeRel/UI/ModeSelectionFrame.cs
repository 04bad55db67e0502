/*
 * The gold outline drawn around the selected mode tile. The main window sets its Bounds to the
 * tile's rectangle and brings it to front. Its Region is only the ring along the edges, so the
 * tile artwork shows through the middle and the tile's click zone under it still gets the mouse.
 */
namespace AlmeRel.UI;

internal sealed class ModeSelectionFrame : Control
{
    private const int Thickness = 3;

    public ModeSelectionFrame()
    {
        DoubleBuffered = true;
        BackColor = RadioTheme.Gold;
        TabStop = false;
    }

    /// <summary>
    /// Rebuilds the ring for every new size: the whole client area minus the inner rectangle
    /// Thickness pixels in from each edge.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        var ring = new Region(ClientRectangle);
        ring.Exclude(Rectangle.Inflate(ClientRectangle, -Thickness, -Thickness));
        var old = Region;
        Region = ring;
        old?.Dispose();
    }
}
