using System.Globalization;

namespace Brarato.Core.World;

/// <summary>
/// The sky, as a function of world time: the day's phase, night as a yes/no, the sun's
/// angle and daylight, the small moon's angle, and the phase as clock time.
/// </summary>
public static class WorldClock
{
    public const double DefaultDaySeconds = 60.0 * 60.0;
    /// <summary>
    /// Night is the last third of each day, from phase 2/3 (clock time 22:00) until the wrap to
    /// phase 0 at 6:00. Describe's dusk ends at the same 2/3.
    /// </summary>
    public const double NightShare = 1.0 / 3.0;

    public const double StartPhase = 0.06;
    /// <summary>The phase's fraction of the day — 0 at clock time 6:00</summary>
    public static double Phase(double worldSeconds, double daySeconds = DefaultDaySeconds)
    {
        // % keeps the sign of the dividend, so negative world time gives a negative remainder, and
        // adding 1 wraps it. For example, −900 s in a 3,600 s day is −0.25, which becomes 0.75.
        var phase = worldSeconds / daySeconds % 1;
        return phase < 0 ? phase + 1 : phase;
    }

    public static bool IsNight(double worldSeconds, double daySeconds = DefaultDaySeconds) =>
        Phase(worldSeconds, daySeconds) >= 1 - NightShare;

    // Half a turn across the daylight part of the phase, half a turn across the night
    public static double SunAngle(double phase)
    {
        // The sun climbs from 0 to π across daylight and from π to 2π across night, so its sine is
        // positive only by day.
        const double DaylightSpan = 1 - NightShare;
        return phase < DaylightSpan
            ? Math.PI * phase / DaylightSpan
            : Math.PI + Math.PI * (phase - DaylightSpan) / NightShare;
    }

    /// <summary>
    /// How much daylight there is, from 0 to 1, following the sun's height
    /// </summary>
    public static double Daylight(double phase) =>
        Math.Clamp((Math.Sin(SunAngle(phase)) + 0.1) / 0.35, 0, 1);

    /// <summary>The small moon's angle — nine turns a day</summary>
    public static double SmallMoonAngle(double phase) => phase * 9 * 2 * Math.PI;

    /// <summary>
    /// The day's phase as clock time, "hh:mm"
    /// </summary>
    public static string ClockTime(double phase)
    {
        // Phase 0 is 6:00 and 0.5 is 18:00. The tiny addition keeps a phase meant as a whole
        // minute from flooring to the minute before, and % 1440 turns 24:00 into 00:00.
        var minute = (int)Math.Floor(((phase * 24 + 6) % 24 * 60) + 0.000001) % 1440;
        return $"{minute / 60:00}:{minute % 60:00}";
    }

    /// <summary>
    /// The phase a clock time "h:mm" or "hh:mm" falls upon, or null when the text is not one
    /// </summary>
    public static double? PhaseAt(string clock)
    {
        var time = clock.Trim().Split(':');
        // Digits only: int.Parse alone would accept signs such as "+9"
        int hour, minute;
        // The hour takes one or two digits and the minute exactly two, so "9:05" passes and "9:5"
        // doesn't.
        if (time.Length != 2 || time[0].Length is < 1 or > 2 || time[1].Length != 2
            || !time[0].All(char.IsAsciiDigit)
            || !time[1].All(char.IsAsciiDigit))
            return null;
        hour = int.Parse(time[0], CultureInfo.InvariantCulture);
        minute = int.Parse(time[1], CultureInfo.InvariantCulture);
        if (hour > 23 || minute > 59) return null;

        // Clock time 6:00 is phase 0; wrapped to [0,1)
        var phase = (hour * 60 + minute - 360) / (24.0 * 60) % 1;
        // 00:00 gives (0 − 360) / 1440 = −0.25, which wraps to 0.75. 12:30 gives 390 / 1440 ≈
        // 0.2708.
        return phase < 0 ? phase + 1 : phase;
    }

    /// <summary>The day's mood as a word</summary>
    public static string Describe(double phase) =>
        phase < 0.08 ? "dawn"
        : phase < 0.25 ? "morning"
        : phase < 0.42 ? "midday"
        : phase < 0.6 ? "afternoon"
        : phase < 2.0 / 3 ? "dusk"
        : phase < 0.9 ? "night"
        : "the small hours";
}
