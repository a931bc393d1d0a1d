namespace Brarato.Core.World;

/// <summary>
/// One derived far tile at a fixed lineage level: per-cell heights, colour
/// indices and forests.
/// </summary>
public sealed record FarTile(
    FarTileKey Key,
    short[] Heights,
    byte[] Colours,
    byte[] Forests)
{
    /// <summary>
    /// The river points that cross this tile.
    /// </summary>
    public FarRiverPoint[] Rivers { get; init; } = [];

    /// <summary>
    /// Heights is flat and FarLand.Index picks the slot; a slot outside the array throws.
    /// </summary>
    public short HeightAt(int i, int j) => Heights[FarLand.Index(i, j)];
}
