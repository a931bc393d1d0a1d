using Brarato.Core.Elements;

namespace Brarato.Core.Chemistry;

/// <summary>
/// What a compound is from the material alone: its formula and class, what forming it releases, where it
/// melts and boils, how hard and tough it is, and how it conducts.
/// </summary>
public sealed record CompoundProperties(
    Formula Formula, CompoundClass Class,
    double? FormationKj, double MeltC, double BoilC,
    double? Hardness, double? Toughness,
    ConductivityKind Conducts, double? RelativeConductivity, double? BandGapEv, double RawHardness)
{
    /// <summary>
    /// A substance exactly at MeltC is liquid, and one exactly at BoilC is gas.
    /// </summary>
    public MatterState StateAt(double celsius) => celsius < MeltC ? MatterState.Solid : celsius < BoilC ? MatterState.Liquid : MatterState.Gas;
    public MatterState StateAt20C => StateAt(20);
    /// <summary>
    /// Ionic and covalent compounds always count as stable. Others need a negative FormationKj, and
    /// a missing value counts as unstable.
    /// </summary>
    public bool Stable => Class is CompoundClass.Ionic or CompoundClass.Covalent || FormationKj is < 0;
}
