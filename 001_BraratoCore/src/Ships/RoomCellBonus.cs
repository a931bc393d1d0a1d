using System.Text.Json.Serialization;

namespace Brarato.Core.Ships;

/// <summary>
/// What a cell's room type adds on top of passable + air + pressure: e.g. bunk cells add capacity.
/// Additive across a ship's cells.
/// </summary>
public sealed record RoomCellBonus
{
    /// <summary>Extra crew capacity a cell with this room provides on top of passable + air + pressure (0 = it doesn't add any).</summary>
    public int CrewCapacity { get; init; }
    /// <summary>Extra cargo volume, in cubic metres.</summary>
    public float CargoVolume { get; init; }
    /// <summary>HP per second everyone standing in a cell with this room heals.</summary>
    public float CrewHealRate { get; init; }
    /// <summary>Additive on-top-of-passable comfort a cell with this room grants.</summary>
    public float Comfort { get; init; }
    /// <summary>Extra sensor radius (metres) a cell with this room adds to the host ship's sensor sphere — additive across every cell.</summary>
    public float SensorRange { get; init; }

    /// <summary>Human-readable one-liner, e.g. "+1 bunk, +3 m³ cargo".</summary>
    public override string ToString()
    {
        // Zero-valued fields become null and are dropped below. Invariant formatting keeps a dot
        // decimal separator in every culture; a CrewCapacity of 1 reads "+1 bunk" and 2 reads "+2
        // bunks".
        var parts = new List<string?>
        {
            CrewCapacity != 0 ? FormattableString.Invariant($"+{CrewCapacity} bunk{(CrewCapacity == 1 ? "" : "s")}") : null,
            CargoVolume != 0 ? FormattableString.Invariant($"+{CargoVolume:0.#} m³ cargo") : null,
            CrewHealRate != 0 ? FormattableString.Invariant($"+{CrewHealRate:0.##} HP/s heal") : null,
            Comfort != 0 ? FormattableString.Invariant($"+{Comfort:0.##} comfort") : null,
            SensorRange != 0 ? FormattableString.Invariant($"+{SensorRange:0} m sensor range") : null,
        };
        // A bonus with every field zero yields an empty string.
        return string.Join(", ", parts.Where(s => s != null));
    }
}
