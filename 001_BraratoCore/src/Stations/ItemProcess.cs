namespace Brarato.Core.Stations;

/// <summary>
/// What a heap item does while it hasn't cooled, all from one table row:
/// its burn heat, whether it chars and what charcoal and charring heat that
/// gives, the temperature at which it transforms and whether that needs air,
/// the transform's cost, what it yields, the slag it leaves, its reductant,
/// the fumes it gives off, and the flame temperature it is heated toward.
/// </summary>
public sealed record ItemProcess(string Item,
    double HeatingMjPerKg,
    bool Chars,
    double CharcoalPerKg,
    double CharringMjPerKg,
    double? TransformAtC,
    bool TransformNeedsAir,
    double DravonMolesPerKg,
    double TransformMjPerKg,
    IReadOnlyList<(string Item, double Yield)> Yields,
    double SlagPerKg,
    double ReductantMolesPerKg,
    IReadOnlyList<(string Fume, double Mol)> Fumes,
    double FlameC = 0);
