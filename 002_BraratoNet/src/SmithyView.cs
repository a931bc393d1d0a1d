using System.Collections.Generic;
using Brarato.Core.Items;
using Brarato.Core.Stations;

namespace Brarato.Net;

/// <summary>A piece on the anvil or in a tongs' end, for the smithy's screen.</summary>
/// <param name="Item">The stock.</param>
/// <param name="Kg">The mass.</param>
/// <param name="TemperatureC">The temperature right now.</param>
/// <param name="PeakC">The highest it has been this heat.</param>
public readonly record struct SmithyPieceView(string Item, float Kg, float TemperatureC, float PeakC)
{
    /// <summary>Nothing here.</summary>
    public static readonly SmithyPieceView None = new("", 0, 0, 0);

    /// <summary>True if there is nothing on it.</summary>
    public bool Empty => Item.Length == 0;
}

/// <summary>What could go on the anvil, and why it could or could not.</summary>
/// <param name="Work">The piece and how it comes out.</param>
/// <param name="Barred">Why it cannot go on this anvil.</param>
public readonly record struct AnvilChoice(AnvilWork Work, string Barred);

/// <summary>The smithy's state.</summary>
/// <param name="Places">The tongs' ends.</param>
/// <param name="Anvil">The piece on the anvil.</param>
/// <param name="Work">What it is being worked into.</param>
/// <param name="Strikes">The strikes so far at this work.</param>
/// <param name="StrikesNeeded">The strikes the work takes.</param>
/// <param name="AnvilKind">The anvil as it is.</param>
/// <param name="FuelKg">The coal in the forge.</param>
/// <param name="SaltKg">The salt in the forge.</param>
/// <param name="OilKg">The oil in the bath.</param>
/// <param name="DrawPlate">True to draw the piece as a plate.</param>
/// <param name="Works">What could go on the anvil, with why not.</param>
/// <param name="Made">What came out last time.</param>
public sealed record SmithyState(
    IReadOnlyList<SmithyPieceView> Places,
    SmithyPieceView Anvil,
    AnvilWork Work,
    float Strikes,
    int StrikesNeeded,
    string AnvilKind,
    float FuelKg,
    float SaltKg,
    float OilKg,
    bool DrawPlate,
    IReadOnlyList<AnvilChoice> Works,
    IReadOnlyList<ItemAmount> Made);
