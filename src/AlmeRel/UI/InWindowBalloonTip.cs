/*
 * A tip drawn inside the main window instead of a system balloon: a bold gold title over a wrapped
 * text in a dark, gold-edged box. ShowFor places it above the anchor rectangle (below it when there
 * is no room above), keeps it inside the owner's client area, sizes it to the text and brings it
 * to front. HideTip hides it.
 */
namespace AlmeRel.UI;

internal sealed class InWindowBalloonTip : Control
{
    private const int Inset = 10;
    private const int Gap = 6;
    private const int MaxTextWidth = 340;
    private readonly Font _titleFont = new("Segoe UI", 10, FontStyle.Bold);
    private string _title = "";
    private string _text = "";

    public InWindowBalloonTip()
    {
        DoubleBuffered = true;
        Visible = false;
        TabStop = false;
        BackColor = MeldanixDialogTheme.Panel;
        ForeColor = Color.Gainsboro;
        Font = new Font("Segoe UI", 9);
    }

    /// <summary>
    /// The anchor is in the owner's client coordinates, which are also this control's parent
    /// coordinates because the main window adds the tip to its own Controls.
    /// </summary>
    public void ShowFor(Control owner, Rectangle anchor, string title, string text)
    {
        _title = title;
        _text = text;
        var titleSize = TextRenderer.MeasureText(title, _titleFont);
        var textSize = TextRenderer.MeasureText(text, Font, new Size(MaxTextWidth, int.MaxValue), TextFormatFlags.WordBreak);
        var width = Math.Max(titleSize.Width, textSize.Width) + Inset * 2;
        var height = titleSize.Height + Gap + textSize.Height + Inset * 2;
        var client = owner.ClientSize;
        var x = Math.Max(0, Math.Min(anchor.Left, client.Width - width));
        var y = anchor.Top - Gap - height;
        if (y < 0) y = Math.Min(anchor.Bottom + Gap, client.Height - height);
        Bounds = new Rectangle(x, y, width, height);
        Visible = true;
        BringToFront();
        Invalidate();
    }

    public void HideTip() => Visible = false;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var border = new Pen(RadioTheme.Gold);
        g.DrawRoundedRectangle(border, new Rectangle(0, 0, Width - 1, Height - 1), 4);
        var titleHeight = TextRenderer.MeasureText(_title, _titleFont).Height;
        TextRenderer.DrawText(g, _title, _titleFont, new Point(Inset, Inset), RadioTheme.Gold);
        var textBounds = new Rectangle(Inset, Inset + titleHeight + Gap, Width - Inset * 2, Height - Inset * 2 - titleHeight - Gap);
        TextRenderer.DrawText(g, _text, Font, textBounds, ForeColor, TextFormatFlags.WordBreak);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _titleFont.Dispose();
        base.Dispose(disposing);
    }
}
