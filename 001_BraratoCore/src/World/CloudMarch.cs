using Brarato.Core.Display;

namespace Brarato.Core.World;

/// <summary>
/// How hard one graphics level's march through the cloud deck works: how many steps
/// it takes, how many light samples it makes, and which of the billow layers it reads.
/// </summary>
public readonly record struct CloudMarch(int Steps, int LightSamples, bool Billows, bool FineBillows);

/// <summary>
/// What's true of the sky's cloud deck apart from how it's drawn: where its layer
/// boundaries lie, how hard a level marches through it and how its billows drift.
/// </summary>
public static class CloudDeck
{
    /// <summary>The deck's base height.</summary>
    public const float Base = 2100f;

    /// <summary>The deck's top height.</summary>
    public const float Top = 2260f;

    /// <summary>The noise level a billow has to beat to count as cloud.</summary>
    public const float Cover = 0.45f;

    /// <summary>The drift shared by every detail level, in units of noise per world second at rate 1.</summary>
    public const double DriftU = 0.00045, DriftV = 0.00018;

    /// <summary>How fast each of the billows crosses the noise's space, as a multiple of the drift; none of them moves at the same rate.</summary>
    public const double BigRate = 1, MiddleRate = 1.6, SmallRate = 2.4, BillowRate = 3;

    /// <summary>
    /// Where the drift has taken a layer's billows by this world time:
    /// <paramref name="worldSeconds"/> times <paramref name="rate"/>'s share of the
    /// drift, wrapped into [0, 1) so that it tiles.
    /// </summary>
    public static (float X, float Y) Drift(double worldSeconds, double rate) =>
        (Wrap(worldSeconds * DriftU * rate), Wrap(worldSeconds * DriftV * rate));

    /// <summary>
    /// How far inside the deck a height is: 0 outside it, rising to 1 over 40 units
    /// from 20 below the base, and falling back to 0 over 40 units up to 10 above the top.
    /// </summary>
    public static float Inside(float y) => Math.Clamp(MathF.Min(y - (Base - 20), (Top + 10) - y) / 40f, 0f, 1f);

    /// <summary>
    /// How far above the deck's top a height is: 0 at the top, rising to 1 at 120 above it.
    /// </summary>
    public static float Above(float y) => Math.Clamp((y - Top) / 120f, 0f, 1f);

    /// <summary>
    /// What a level marches with, or nothing for a level that reads none of the deck.
    /// </summary>
    public static CloudMarch? March(GraphicsLevel level) => level switch
    {
        GraphicsLevel.Low => new CloudMarch(Steps: 12, LightSamples: 1, Billows: false, FineBillows: false),
        GraphicsLevel.Medium => new CloudMarch(Steps: 24, LightSamples: 3, Billows: true, FineBillows: false),
        GraphicsLevel.High => new CloudMarch(Steps: 48, LightSamples: 5, Billows: true, FineBillows: true),
        _ => null,
    };

    /// <summary>
    /// Keeps a drift in [0, 1) for any time, negative times included. At 3600 world seconds and
    /// MiddleRate 1.6, the U share is 3600 × 0.00045 × 1.6 = 2.592, which wraps to 0.592.
    /// </summary>
    private static float Wrap(double share)
    {
        var wrapped = (float)(share - Math.Floor(share));
        // A share just under 1 as a double can round to 1 as a float. It is folded to 0 so the
        // result stays below 1.
        return wrapped >= 1 ? 0 : wrapped;
    }
}
