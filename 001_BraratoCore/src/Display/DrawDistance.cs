using System;

namespace Brarato.Core.Display;

/// <summary>
/// How far the world is drawn out to, in metres.
/// </summary>
/// <remarks>
/// The band is kept to fixed stops of <c>Step</c> metres between
/// <c>Least</c> and <c>All</c>.
/// </remarks>
public static class DrawDistance
{
    public const int All = 192;
    public const int Least = 64;
    public const int Step = 32;

    /// <summary>The band saved in metres, kept to a stop it can be arranged at — <c>All</c> where nothing's saved yet.</summary>
    public static int FromSaved(long? metres)
    {
        // Nothing saved gives All, which Word shows as "all".
        if (metres is not { } saved) return All;

        // Rounds to the nearest 32 m stop, then clamps: 100 gives 96, 80 gives 64 (2.5 rounds to
        // even), 10 gives 64.
        return (int)Math.Clamp((long)Math.Round(saved / (double)Step) * Step, Least, All);
    }

    /// <summary>What the screen titles the distance — <c>all</c> for the whole world, else the band in metres.</summary>
    public static string Word(int metres) => metres >= All ? "all" : $"{metres} m";
}
