using System.Numerics;

namespace Brarato.Core.Flight;

/// <summary>The engine-order telegraph: speed settings as shares of full speed, and orders as flight input.</summary>
public static class Telegraphs
{
    /// <summary>Share of full speed each setting orders; reverse runs at most half speed.</summary>
    public static float Fraction(Telegraph t) => t switch
    {
        Telegraph.FullReverse => -0.5f,
        Telegraph.HalfReverse => -0.25f,
        Telegraph.Stop => 0f,
        Telegraph.Quarter => 0.25f,
        Telegraph.Half => 0.5f,
        Telegraph.ThreeQuarter => 0.75f,
        _ => 1f,
    };

    public static string Label(Telegraph t) => t switch
    {
        Telegraph.FullReverse => "Full Astern",
        Telegraph.HalfReverse => "Half Astern",
        Telegraph.Stop => "Stop",
        Telegraph.Quarter => "Slow Ahead",
        Telegraph.Half => "Half Ahead",
        Telegraph.ThreeQuarter => "Three-Quarter Ahead",
        _ => "Full Ahead",
    };

    /// <summary>The setting whose speed is nearest <paramref name="speed"/>.</summary>
    public static Telegraph Nearest(float speed, float fullSpeed)
    {
        if (fullSpeed <= 0f) return Telegraph.Stop;
        var best = Telegraph.Stop;
        float bestGap = float.MaxValue;
        foreach (var t in Enum.GetValues<Telegraph>())
        {
            float gap = MathF.Abs(Fraction(t) * fullSpeed - speed);
            if (gap < bestGap) { bestGap = gap; best = t; }
        }
        return best;
    }

    /// <summary>
    /// Ship-mode orders as flight input: throttle (share of full speed, + ahead), rudder (+ to port),
    /// vertical, pitch (+ nose up), lateral (+ to starboard) and roll, each clamped to -1..1.
    /// </summary>
    public static FlightInput Orders(float throttle, float rudder, float vertical, float pitch, float lateral, float roll) => new()
    {
        Translate = new Vector3(Math.Clamp(lateral, -1f, 1f), Math.Clamp(vertical, -1f, 1f), -Math.Clamp(throttle, -1f, 1f)),
        Rotate = new Vector3(Math.Clamp(pitch, -1f, 1f), Math.Clamp(rudder, -1f, 1f), Math.Clamp(roll, -1f, 1f)),
    };

    /// <summary>Ship-mode orders at a telegraph setting: the throttle is a share of the setting's speed, then
    /// vertical, rudder and pitch as above, with no lateral or roll.</summary>
    public static FlightInput Orders(Telegraph telegraph, float throttle, float vertical, float rudder, float pitch) =>
        Orders(Fraction(telegraph) * throttle, rudder, vertical, pitch, 0f, 0f);
}
