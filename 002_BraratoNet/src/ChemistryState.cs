namespace Brarato.Net;

using System.Linq;

/// <summary>
/// The host's authoritative chemistry snapshot, held by every engine that applies server snapshots.
/// Immutable and always replaced whole.
/// </summary>
/// <param name="Vessels">Every vessel, wherever it sits.</param>
/// <param name="Filter">The filter vessel.</param>
/// <param name="FuelKg">What is in the spirit still.</param>
/// <param name="WeighedPlace">The balance's reading; null until someone has weighed something.</param>
/// <param name="WeighedKg">The mass it was given, in kilograms.</param>
/// <param name="Hood">The hood's state.</param>
public sealed record ChemistryState(
    System.Collections.Generic.IReadOnlyList<ChemistryVessel> Vessels,
    ChemistryVessel Filter,
    float FuelKg,
    string? WeighedPlace,
    float WeighedKg,
    bool Hood)
{
    /// <summary>The vessel a name is on, or null.</summary>
    public ChemistryVessel? At(string place) => Vessels.FirstOrDefault(v => v.Place == place);
}
