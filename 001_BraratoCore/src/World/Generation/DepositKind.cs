#pragma warning disable IDE0130 // Namespace does not match folder structure
using System.Collections.Generic;

namespace Brarato.Core.World.Generation;

/// <summary>One mineral deposit kind: where it sits, how it is laid down, and how deep and rich it goes.</summary>
/// <param name="Block">The ore block placed inside a body.</param>
/// <param name="Style">How it is laid down.</param>
/// <param name="Hosts">Host kinds it lives in.</param>
/// <param name="Feature">Salt for its hash stream.</param>
/// <param name="Basin">Weight in a basin province.</param>
/// <param name="Granite">Weight in a granite province.</param>
/// <param name="Volcanic">Weight in a volcanic province.</param>
public sealed record DepositKind(
    ushort Block,
    DepositStyle Style,
    IReadOnlySet<ushort> Hosts,
    ulong Feature,
    double Basin,                                  // weight in a basin province
    double Granite,                                // weight in a granite province
    double Volcanic,                               // weight in a volcanic province
    double BeltKm,
    double BeltWidth,
    double DistrictKm,
    double DistrictCut,
    double Background,
    double PerKm2,
    double DepthMinMetres,
    double DepthMaxMetres,
    double DepthSkew,
    double SizeBlocks,
    double SizeSpread,
    double Grade,
    double GradeSpread,
    double GradeMin,
    double GradeMax,
    double Patchiness,
    int FreeZoneMargin = -1,
    bool FartherRicher = false,
    int Halo = 0,
    GasKind? Gas = null,
    double GasEvery = 0,
    string? Family = null,
    ushort Clue = 0,
    double SelithShare = 0,
    double GiantShare = 0)
{
	/// <summary>Weight of this kind in a province.</summary>
	public double WeightIn(Province province) => province switch
	{
		Province.Basin => this.Basin,
		Province.Granite => this.Granite,
		_ => this.Volcanic,
	};
}
