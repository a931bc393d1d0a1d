/*
 * Draws a thin horizontal track filled in proportion to Value, with Text right-aligned in a
 * reserved strip to its right, and clamps Value to 0–1, so 1.4 draws a full bar.
 */
using Godot;
using Brarato.Game.Client.UI;

namespace Brarato.Game.Client.Hangar;

/// <summary>Thin status bar with right-aligned percentage: fuel, condition, cargo load.</summary>
public partial class OpsBar : Control
{
    public float Value;
    public string Text = string.Empty;
    public Color Fill = UiTheme.Cyan;

    public override void _Draw()
    {
        float v = Mathf.Clamp(Value, 0f, 1f);
        // The track stops 64 pixels short of the edge; the label starts 6 pixels past it and is 58
        // wide, filling that strip.
        float w = Size.X - 64f;
        DrawRect(new Rect2(0f, 4f, w, 5f), UiTheme.Border with { A = 0.18f });
        DrawRect(new Rect2(0f, 4f, w * v, 5f), Fill with { A = 0.9f });
        DrawString(UiTheme.Mono, new Vector2(w + 6f, 11f), Text, HorizontalAlignment.Right, 58f, 10, Fill.Lightened(0.2f));
    }
}
