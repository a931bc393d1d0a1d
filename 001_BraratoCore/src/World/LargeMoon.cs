using System.Numerics;

namespace Brarato.Core.World;

/// <summary>
/// Where the large moon stands: it runs a round every <see cref="RoundDays"/> days and
/// rises later than the night before by a lag that swings on a sinusoid over the round.
/// It stands opposite the sun's path at its own phase.
/// </summary>
public static class LargeMoon
{
    /// <summary>The length of the moon's round in days.</summary>
    public const double RoundDays = 4.7;

    /// <summary>The lag in days, half an hour on average, swinging two and a half hours about that.</summary>
    public const double LagMeanDays = 0.5 / 24;

    /// <summary>
    /// The lag thus runs from -2 to +3 hours over the round.
    /// </summary>
    public const double LagSwingDays = 2.5 / 24;

    /// <summary>Where in its round the moon stands at day 0.</summary>
    public const double RoundStartDays = 2.858333333333334;

    /// <summary>The height at which the moon begins to count as risen, and the rise over
    /// which it comes fully up.</summary>
    private const float RisesFrom = -0.05f;

    private const float RisesOver = 0.2f;

    /// <summary>The day within the round.</summary>
    public static double RoundDay(double worldSeconds, double daySeconds)
    {
        // C#'s % keeps the dividend's sign, so negative world time needs the next line to land in
        // 0 to 4.7.
        var day = (worldSeconds / daySeconds + RoundStartDays) % RoundDays;
        return day < 0 ? day + RoundDays : day;
    }

    /// <summary>
    /// The lag equals its mean at round days 0 and 2.35, and peaks at 1.175.
    /// </summary>
    public static double Lag(double roundDay) => LagMeanDays + LagSwingDays * Math.Sin(2 * Math.PI * roundDay / RoundDays);

    /// <summary>The lag in hours.</summary>
    public static double RisesAfterSunsetHours(double roundDay) => Lag(roundDay) * 24;

    /// <summary>The moon's phase in the day, 0 to 1: the day's own, held back by the lag.</summary>
    public static double Phase(double worldSeconds, double daySeconds, double? roundDay = null)
    {
        var phase = (worldSeconds / daySeconds - Lag(roundDay ?? RoundDay(worldSeconds, daySeconds))) % 1;
        return phase < 0 ? phase + 1 : phase;
    }

    /// <summary>Where the moon is in the sky: opposite where the sun would stand at the moon's phase.</summary>
    public static MoonPlace Place(double worldSeconds, double daySeconds, double? roundDay = null)
    {
        var angle = WorldClock.SunAngle(Phase(worldSeconds, daySeconds, roundDay)) + Math.PI;
        // The circle is tilted 0.42 radians about the x axis. The vector is unit length up to
        // float rounding, which the next line removes.
        var towards = new Vector3((float)Math.Cos(angle), (float)(Math.Sin(angle) * Math.Cos(0.42)), (float)(Math.Sin(angle) * Math.Sin(0.42)));
        towards = Vector3.Normalize(towards);
        // Up is 0 at elevation -0.05 and below, 0.5 at 0.05, and 1 from 0.15.
        return new MoonPlace(towards, towards.Y, Math.Clamp((towards.Y - RisesFrom) / RisesOver, 0f, 1f));
    }
}
