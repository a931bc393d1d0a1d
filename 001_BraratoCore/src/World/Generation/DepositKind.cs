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
	private static readonly System.Collections.Concurrent.ConcurrentDictionary<(ulong, ulong), GradientNoise> Districts = new();

	/// <summary>
	/// Whether this kind's ore lies under a column: where its district field, the one
	/// <see cref="DepositField"/> gathers its finds by, stands in the top <paramref name="share"/>,
	/// and where the kind may lie at all. The grade follows how far into the district it is.
	/// </summary>
	public bool OreAt(int x, int z, ulong seed, double share, out float grade)
	{
		grade = 0f;
		if (!DepositField.MayLieAt(this, x, z) || DistrictKm <= 0) return false;
		var district = Districts.GetOrAdd((seed, Feature), key => new GradientNoise(SplitMix64.Derive(key.Item1, 612 + key.Item2 * 3)));
		var wave = DistrictKm * 2000;
		var t = Math.Clamp((district.Fractal(x / wave, z / wave, 3) - DistrictCut) / 0.12, 0, 1);
		var rich = t * t * (3 - 2 * t);
		if (rich < 1 - share) return false;
		grade = (float)Math.Clamp(Grade * rich, GradeMin, GradeMax);
		return true;
	}

	/// <summary>Weight of this kind in a province.</summary>
	public double WeightIn(Province province) => province switch
	{
		Province.Basin => this.Basin,
		Province.Granite => this.Granite,
		_ => this.Volcanic,
	};
}
