using System;
using System.Collections.Generic;
using Brarato.Core.Items;

namespace Brarato.Core.Stations;

/// <summary>
/// What one piece of iron is, on the bench.
///
/// Each is kept apart: a blacksmith can send this one to the back of the fire to soak
/// while that one goes under the hammer. A piece is forged on its own, until it is
/// beaten to the limit of what it can take and has to be put back in the fire.
/// </summary>
public sealed record SmithyPiece(string Item, double Kg, double TemperatureC, double PeakC)
{
    /// <summary>What was put on the bench to make it.</summary>
    public string In { get; init; } = Item;

    /// <summary>How much was put on the bench to make it.</summary>
    public double InKg { get; init; } = Kg;

    /// <summary>The work under way at the anvil, if any.</summary>
    public AnvilWork? Work { get; init; }

    /// <summary>How far the work under way has come.</summary>
    public double Progress { get; init; }

    /// <summary>Whether it has gone cold.</summary>
    public bool Cold { get; init; }

    /// <summary>How many strikes it has taken.</summary>
    public int Strikes { get; init; }

    /// <summary>Whether it has been struck or quenched since it went on the bench.</summary>
    public bool Worked => Strikes > 0 || QuenchFromC is not null;

    /// <summary>The lowest temperature it was worked at, if it has been worked.</summary>
    public double? LowC { get; init; }

    /// <summary>The highest temperature it was worked at, if it has been worked.</summary>
    public double? HighC { get; init; }

    /// <summary>The temperature it was quenched from, if it has been quenched.</summary>
    public double? QuenchFromC { get; init; }

    /// <summary>How it was quenched.</summary>
    public QuenchKind Quench { get; init; }

    /// <summary>What it has said about itself, one line at a time, in the order it was heard.</summary>
    public IReadOnlyList<string> Seen { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Who has been at it, so that what is made of it can be credited to its makers.
    /// Empty for a piece built before this was kept, which merely goes unclaimed.
    /// </summary>
    public IReadOnlyList<string> Hands { get; init; } = Array.Empty<string>();

    /// <summary>The fault the metal has, from a heat it could not take, and why.</summary>
    public Soundness Flaw { get; init; }

    /// <summary>What the cooling has said about itself, since it was quenched.</summary>
    public string QuenchSeen { get; init; } = "";
}
