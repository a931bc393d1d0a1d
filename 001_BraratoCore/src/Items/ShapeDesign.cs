using System.Text.Json.Serialization;

namespace Brarato.Core.Items;

#pragma warning disable MA0048 // the dimension record is kept beside the design it describes

/// <summary>One adjustable dial of a pattern: its key, the name shown for it, its range, step and unit.</summary>
public sealed record PatternDimension(string Key, string Name, double Min, double Max, double Step, string Unit);

/// <summary>A shape's design as written to a file: its family by name, its measurements and its dial settings.</summary>
public sealed record ShapeDesign
{
	/// <summary>The family's name, as written in the file.</summary>
	public required string Family { get; init; }

	/// <summary>How many edges the shape has.</summary>
	public int Edges { get; init; } = 2;

	public double TangCm { get; init; }

	public double TangAreaCm2 { get; init; }

	public double HoleCm { get; init; }

	/// <summary>The value of each dial, by its key.</summary>
	public required IReadOnlyDictionary<string, double> At { get; init; }

	/// <summary>
	/// Left null when the file has no corners, so readers must allow for null.
	/// </summary>
	public IReadOnlyList<IReadOnlyList<double>>? Corners { get; init; }

	/// <summary>
	/// Left null when the file has no limits; each entry maps a key to a list of numbers.
	/// </summary>
	public IReadOnlyDictionary<string, IReadOnlyList<double>>? Limits { get; init; }

	/// <summary>The family, read from its name regardless of case.</summary>
	[JsonIgnore]
	public PatternFamily FamilyKind => Enum.Parse<PatternFamily>(Family, true);
}

#pragma warning restore MA0048
