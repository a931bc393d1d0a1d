namespace Brarato.Core.Elements;
/// <summary>
/// One element of the periodic table — a premade substance (DESIGN.md).
///
/// Values are stored in SI canonical units / normalized 0–100 scores, not
/// our-scale. The look is derived by Shine; the job by Bindery.
///
/// Record, not class, per AGENTS.md (record).
/// </summary>
public sealed record Element
{
    public required int Number { get; init; }
    public required string  Name { get; init; }
    public required string Symbol { get; init; }

    public required int Period { get; init; }
    public string? Group { get; init; }
    public required int BondsMin { get; init; }

    public required int BondsMax { get; init; }
    public double? Electronegativity { get; init; }

    public required double Mass { get; init; }
    public required double RadiusPm { get; init; }

    public required MatterState StateAt20C { get; init; }
    public double? MeltC { get; init; }

    public double? BoilC { get; init; }
    public bool Sublimes { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two otherwise equal elements built with
    /// separate lists are unequal.
    /// </summary>
    public required IReadOnlyList<ElementForm> Forms { get; init; }
    public Magnetism Magnetism { get; init; }

    public Radioactivity? Radioactivity { get; init; }
    public required Rarity Rarity { get; init; }

    /// <summary>
    /// If not null, this element deserves a name beyond the 1–3 planet duplicate rule.
    /// </summary>
    public string? RarityNote { get; init; }

    public bool TrendAnomaly { get; init; }
    public double? CohesionKj { get; init; }

    public IReadOnlyList<string> Traits { get; init; } = [];
    /// <summary>
    /// Empty by default, yet BrightestLineNm reads the first value of the first entry, so an
    /// element without lines gives NaN when that is read. Record equality compares these lists and
    /// arrays by reference, not by content.
    /// </summary>
    public IReadOnlyList<double[]> SpectralLines { get; init; } = [];

    public bool ColorsFlame { get; init; }

    public string? SaltColour { get; init; }

    /// <summary>Shine's entrance-colour anchor (nm).</summary>
    public double BrightestLineNm => SpectralLines.Count > 0 ? SpectralLines[0][0] : double.NaN;

    public string? EarthAnalog { get; init; }
    public bool IsRadioactive => Radioactivity is not null;

    public bool IsInert => BondsMax == 0;
    /// <summary>
    /// Null or a Group that is not two characters long gives false.
    /// </summary>
    public bool IsBridgeMetal => Group is { Length: 2 } g && g[0] == 'B';

    /// <summary>
    /// Only a two-character Group starting with 'G' yields a value: "G4" gives '4' − '0' = 4. Null
    /// or other shapes give null.
    /// </summary>
    public int? MainGroup => Group is { Length: 2 } g && g[0] == 'G'
        ? g[1] - '0'
        : null;
}

/// <summary>
/// A substance as a worked material moment — an <see cref="Element"/>'s
/// solid or liquid mode (DESIGN.md). One element may
/// have several forms.
///
/// Record, not class, per AGENTS.md: an immutable worked value.
/// Guard: records are data with value equality — use construct-twice
/// then compare.
/// </summary>
public sealed record ElementForm
{
    /// <summary>
    /// Per-form name — override only where the element's canonical name
    /// doesn't fit.
    /// </summary>
    public required string Name { get; init; }
    public required double DensityKgM3 { get; init; }

    public double? Hardness { get; init; }

    public double? Toughness { get; init; }
    public double? StiffnessGpa { get; init; }
    public required Conductivity Conductivity { get; init; }
}
