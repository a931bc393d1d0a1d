/*
 * Draws a fill bar: Set stores value, bounds and colour and queues a redraw, which paints
 * background, fill, optional quarter ticks and border.
 */
using Godot;
using Brarato.Game.Client.UI;

namespace Brarato.Game.Client.Hangar;

/// <summary>A fill bar with quarter ticks, scaled between a low and a high bound.</summary>
public partial class TierBandBar : Control
{
    private float _v, _lo, _hi = 1f;
    private Color _c = UiTheme.Blue;
    private bool _ticks = true;

    public TierBandBar() => MouseFilter = MouseFilterEnum.Ignore;

    public void Set(float value, float lo, float hi, Color color, bool ticks = true)
    {
        // Keeps hi at least 1e-3 above lo, so the span in _Draw is never zero or negative.
        _v = value; _lo = lo; _hi = Mathf.Max(hi, lo + 1e-3f); _c = color; _ticks = ticks;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        DrawRect(r, UiTheme.Bg with { A = 0.8f });
        // Example: value 5, lo 0, hi 10 gives 0.5; out-of-range values clamp to empty or full.
        float f = Mathf.Clamp((_v - _lo) / (_hi - _lo), 0f, 1f);
        DrawRect(new Rect2(1, 1, (Size.X - 2) * f, Size.Y - 2), _c with { A = 0.85f });
        if (_ticks)
            for (int k = 1; k < 4; k++)
            {
                // Ticks fall at 25, 50 and 75 percent.
                float x = Size.X * k / 4f;
                DrawLine(new Vector2(x, 0), new Vector2(x, Size.Y), UiTheme.Border, 1f);
            }
        DrawRect(r, UiTheme.Border, false, 1f);
    }
}
