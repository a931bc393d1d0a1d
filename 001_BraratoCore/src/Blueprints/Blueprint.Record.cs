using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Core.Blueprints;

/// <summary>
/// A designed cart, in the game's own coordinates: a bag of pieces, each a
/// block sitting at some spot in the design's own grid. Rotation is
/// quarter-turns only and is applied when the design is laid into the world;
/// this type describes the design upright.
/// </summary>
public sealed record Blueprint
{
    /// <summary>The design's own identity. Its item is "Blueprint: {Name}" (see <see cref="AsItem"/>).</summary>
    public required string Key { get; init; }
    /// <summary>
    /// Shown to players inside the item name as "Blueprint: {Name}".
    /// </summary>
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    /// <summary>The key of the device this design is for.</summary>
    public string? Device { get; init; }
    /// <summary>Whether this design has been retired.</summary>
    public bool Retired { get; init; }

    /// <summary>
    /// Who made this design. <c>null</c> means anonymous.
    /// Never part of <see cref="AsItem"/>'s output.
    /// </summary>
    public string? Author { get; init; }

    /// <summary>
    /// A free-form grouping label. Empty ("") means uncategorized.
    /// </summary>
    public string Category { get; init; } = "";

    /// <summary>
    /// Spaces keeps this order and any duplicate spots. An empty list yields no spaces.
    /// </summary>
    public required IReadOnlyList<BlueprintPiece> Pieces { get; init; }

    /// <summary>
    /// True if any of this design's pieces is a piece entry.
    /// </summary>
    public bool HasPieceEntries => Pieces.Any(p => p.IsPieceEntry);

    /// <summary>The spots this design covers, as world blocks, with the whole design turned <paramref name="turns"/> quarter-turns and anchored at <paramref name="origin"/>.</summary>
    public IReadOnlyList<BlockPos> Spaces(BlockPos origin, int turns) => Pieces
        .Select(p =>
        {
            (int rx, int rz) = Rotate(p.X, p.Z, turns);
            // Only x and z turn. Height passes through unchanged, and each piece is offset from
            // origin.
            return origin.Offset(rx, p.Y, rz);
        })
        .ToList();

    /// <summary>Quarter-turns of (x,z).</summary>
    public static (int X, int Z) Rotate(int x, int z, int turns)
    {
        // Normalizes turns into 0..3 first, so negative counts work: -1 becomes 3. Each step maps
        // (x,z) to (z,-x). Example: (1,0) becomes (0,-1) after one turn and (-1,0) after two.
        for (int i = 0; i < ((turns % 4) + 4) % 4; i++) (x, z) = (z, -x);
        return (x, z);
    }

    /// <summary>`North`-anchored yaw of <paramref name="yaw"/>, as the count of whole quarter-turns to apply.</summary>
    public static int TurnsFor(float yaw) => ((int)MathF.Round(yaw / (MathF.PI / 2f)) % 4 + 4) % 4;

    /// <summary>The item this design stands for.</summary>
    public ItemType AsItem(double kg) => new Items.ItemType
    {
        Key = Key, Name = $"Blueprint: {Name}", Kind = ItemKind.Blueprint, UnitKg = kg,
    };
}
