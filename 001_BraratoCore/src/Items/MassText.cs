namespace Brarato.Core.Items;


/// <summary>
/// How a mass reads: small in grams, ordinary in kilograms, huge in tonnes. Pure rules of core.md,
/// shared by every screen that shows a kilogram figure, so a player never reads that 123 kg of ore
/// is 123000, 123 000 or 1.2e5.
/// </summary>
public static class MassText
{
	/// <summary>One metric tonne, in the kilograms every mass here is counted in.</summary>
	private const double Tonne = 1000;

	/// <summary>
	/// A mass's everyday text. Grows in tonnes once it has to: under 100 t a figure keeps one
	/// decimal place, ordinary from 100 t on.
	/// </summary>
	public static string Of(double kg)
	{
		// NaN, infinities, zero and negatives all read 0 kg.
		if (!double.IsFinite(kg) || kg <= 0)
			return "0 kg";
		// 0.05 kg reads 50 g, 3.14159 kg reads 3.14 kg, and 123.46 kg reads 123.5 kg.
		return kg < 0.1
			? FormattableString.Invariant($"{kg * Tonne:0} g")
			: kg < 10
				? FormattableString.Invariant($"{Math.Round(kg, 2):0.##} kg")
				: kg < Tonne
					? FormattableString.Invariant($"{kg:0.#} kg")
					: $"{Tonnes(kg)} t";
	}

	/// <summary>
	/// A slice out of something bigger for lines that read it as a "this of this". Both figures
	/// are always one reading: never kilograms against tonnes.
	/// </summary>
	public static string OfWhole(double kg, double wholeKg)
	{
		kg = double.IsFinite(kg) ? kg : 0;
		return wholeKg < Tonne
			? FormattableString.Invariant($"{kg:0.#} of {wholeKg:0.#} kg")
			: kg < Tonne
				? FormattableString.Invariant($"{Of(kg)} of {Tonnes(wholeKg)} t")
				: FormattableString.Invariant($"{Tonnes(kg)} of {Tonnes(wholeKg)} t");
	}

	private static string Tonnes(double kg)
	{
		double tonnes = kg / Tonne;
		// The test is made after rounding, so it agrees with the printed figure: 12,340 kg reads
		// 12.3 t, and 1,234,000 kg reads 1,234 t.
		return Math.Round(tonnes, 1) < 100
			? FormattableString.Invariant($"{tonnes:#,0.#}")
			: FormattableString.Invariant($"{tonnes:#,0}");
	}
}
