using Godot;

namespace Brarato.Client;

/// <summary>
/// The anvil's glow band: the colours of hot metal from 400 °C to 1,500 °C. When a
/// piece's temperature is set, a marker shows where that temperature falls on the band.
/// </summary>
public partial class GlowBand : Control
{
    private static readonly Color Dark = new("#2a1a14");
    public const float MinC = 400, MaxC = 1500;

    public GlowBand() => MouseFilter = MouseFilterEnum.Ignore;

    private float? _temperature;

    /// <summary>
    /// Redraws only when the value appears, disappears or moves more than 0.5 °C from the one last
    /// stored. Smaller changes are not kept.
    /// </summary>
    public float? TemperatureC { get => _temperature; set { var now = value; if (now != _temperature && (now == null || _temperature == null || System.Math.Abs(now.Value - _temperature.Value) > 0.5f)) { _temperature = now; QueueRedraw(); } } }

    public override void _Draw()
    {
        var width = Size.X;
        // Each pixel column maps linearly onto the range: on a 220 px band, column 110 shows 950
        // °C.
        for (var x = 0; x < width; x++) DrawLine(new Vector2(x, 8), new Vector2(x, 20), MetalGlow.Colour(MinC + x / width * (MaxC - MinC), Dark));
        if (_temperature is { } t)
        {
            var at = Mathf.Clamp((t - MinC) / (MaxC - MinC), 0, 1) * width;
            DrawColoredPolygon(new[] { new Vector2(at - 6, 0), new Vector2(at + 6, 0), new Vector2(at, 8) }, BenchStyle.Bright);
        }
        var font = Look.Engraved;
        DrawString(font, new Vector2(0, 33), "400 °C", HorizontalAlignment.Left, -1, Look.Px(10), BenchStyle.Faint);
        DrawString(font, new Vector2(width - 60, 33), "1,500 °C", HorizontalAlignment.Right, 60, Look.Px(10), BenchStyle.Faint);
    }
}
