using System.Numerics;

namespace Brarato.Core.World;

/// <summary>
/// Where the second sun is, and how far it has risen.
/// </summary>
/// <remarks>
/// Its path runs ahead of or behind the main sun's over a round of days, so the two do not climb and set
/// together every day, and tips off the main orbit plane so it does not climb and set on the same bearing.
/// </remarks>
public readonly record struct SecondSunPlace(Vector3 Towards, float Elevation, float Up);

/// <summary>
/// Pure functions of world time: the same seconds and day length always give the same place.
/// </summary>
public static class SecondSun
{
    /// <summary>
    /// How many main days one pass through the round takes.
    /// </summary>
    /// <remarks>
    /// The round comes back to where it began every <see cref="RoundDays"/> main days exactly.
    /// </remarks>
    public const double RoundDays = 6.0;

    /// <summary>
    /// The furthest, as a fraction of a day, the second sun runs ahead of or behind the main sun.
    /// </summary>
    /// <remarks>
    /// Added to every phase, scaled by where in the round it is, so at the start of the round it
    /// keeps pace with the main sun.
    /// </remarks>
    public const double LeadMax = 0.15;

    /// <summary>
    /// Where in its round, in main days, it stands at world time zero.
    /// </summary>
    public const double RoundStartDays = 1.0;

    /// <summary>
    /// How far its ring is tipped out of the main orbit plane, in radians.
    /// </summary>
    public const double Lean = 0.7;

    /// <summary>
    /// The elevation, just under the horizon, at which it begins to show.
    /// </summary>
    private const float RisesFrom = -0.05f;

    /// <summary>
    /// How far above <see cref="RisesFrom"/> it must climb to be fully up.
    /// </summary>
    private const float RisesOver = 0.20f;

    /// <summary>
    /// Where in a round it is, in main days, from where it was put at <see cref="RoundStartDays"/> at world zero.
    /// </summary>
    /// <returns>A value in [0, <see cref="RoundDays"/>).</returns>
    public static double RoundDay(double worldSeconds, double daySeconds)
    {
        // daySeconds must be non-zero. At world zero this is RoundStartDays, 1, where Lead is
        // already about 0.13 rather than zero.
        double roundDays = (worldSeconds / daySeconds + RoundStartDays) % RoundDays;
        // C# % keeps the dividend's sign, so times before zero come out negative; -3 days gives
        // (-3 + 1) % 6 = -2, folded to 4.
        return roundDays < 0d ? roundDays + RoundDays : roundDays;
    }

    /// <summary>How far its path rides ahead of the main sun's, today, as a fraction of a day.</summary>
    public static double Lead(double roundDay) => LeadMax * Math.Sin(2d * Math.PI * roundDay / RoundDays);

    /// <summary>
    /// Where the second sun is, as a fraction of its orbit today, from the main day's phase moved on by
    /// its <see cref="Lead"/> at the given or computed place in its round.
    /// </summary>
    /// <returns>A value in [0, 1).</returns>
    public static double Phase(double worldSeconds, double daySeconds, double? roundDay = null)
    {
        double phase = (worldSeconds / daySeconds + Lead(roundDay ?? RoundDay(worldSeconds, daySeconds))) % 1d;
        // Lead can be negative, so the sum can drop below zero; -0.05 folds to 0.95.
        return phase < 0d ? phase + 1d : phase;
    }

    /// <summary>Where the second sun is in the sky, and how far it has risen.</summary>
    public static SecondSunPlace Place(double worldSeconds, double daySeconds, double? roundDay = null)
    {
        double angle = WorldClock.SunAngle(Phase(worldSeconds, daySeconds, roundDay));
        // This is the main orbit's circle turned about the X axis by Lean, so the highest Y it
        // reaches is cos(0.7), about 0.76.
        Vector3 track = new((float)Math.Cos(angle), (float)(Math.Sin(angle) * Math.Cos(Lean)), (float)(-Math.Sin(angle) * Math.Sin(Lean)));
        // Already unit length in exact arithmetic; this only takes out float rounding.
        track = Vector3.Normalize(track);
        // Up ramps from 0 at Y = -0.05 to 1 at Y = 0.15; Y = 0.05 gives 0.5.
        return new SecondSunPlace(track, track.Y, Math.Clamp((track.Y - RisesFrom) / RisesOver, 0f, 1f));
    }
}
