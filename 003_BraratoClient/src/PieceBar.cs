using Godot;

namespace Brarato.Client;

/// <summary>
/// A bar in the colour of a piece's metal at its current heat. An empty slot shows a
/// dark bar. On the warm plate, a strip drawn beneath the bar shows the plate.
/// </summary>
public partial class PieceBar : Control
{
    private Color? _colour;

    public PieceBar() => MouseFilter = MouseFilterEnum.Ignore;

    public Color? Colour { get => _colour; set { if (_colour != value) { _colour = value; QueueRedraw(); } } }

    public bool Plate { get; set; }

    public override void _Draw()
    {
        if (Plate) DrawRect(new Rect2(0, Size.Y - 3, Size.X, 3), new Color("#6b665c"));
        // Inset 3 px on each side. On the plate the bottom inset is 5 px to clear the 3 px strip,
        // so an 18 px control gets a 10 px bar.
        var bar = new Rect2(3, 3, Size.X - 6, Size.Y - (Plate ? 8 : 6));
        if (_colour is { } colour)
        {
            DrawRect(bar, colour);
            DrawRect(bar, new Color(colour.Lightened(0.2f), 0.6f), false, 1);
        }
        else
        {
            DrawRect(bar, new Color("#2b2a28"));
        }
    }
}
