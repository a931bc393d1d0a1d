namespace Brarato.Core.World;

/// <summary>
/// A block's place in the world, in half meters: what one block is, so a place's own is
/// exact and nothing's lost converting one to the other. The part of it that's the whole
/// part of a half meter's chunk is how to find the chunk with it, the rest its place in it.
/// </summary>
public readonly record struct BlockPos(int X, int Y, int Z)
{
    /// <summary>The chunk this place is in.</summary>
    public ChunkPos Chunk => new(WorldMath.FloorDiv(X, 32), WorldMath.FloorDiv(Y, 32), WorldMath.FloorDiv(Z, 32));

    /// <summary>Where this place is in its chunk, each part of it in 0 through 31.</summary>
    public (int X, int Y, int Z) Local => (WorldMath.FloorMod(X, 32), WorldMath.FloorMod(Y, 32), WorldMath.FloorMod(Z, 32));

    /// <summary>This place offset by that much along each axis.</summary>
    public BlockPos Offset(int dx, int dy, int dz) => new(X + dx, Y + dy, Z + dz);

    /// <summary>
    /// The place a point in the world is at, in whole half meters' worth of each axis,
    /// rounding down: a point on a boundary belongs to the half meter that starts there.
    /// </summary>
    public static BlockPos FromMeters(double x, double y, double z) => new(
        (int)Math.Floor(x / 0.5),
        (int)Math.Floor(y / 0.5),
        (int)Math.Floor(z / 0.5));

    /// <summary>
    /// The invariant culture keeps this text the same on every machine, so negative coordinates
    /// always show a plain minus sign whatever the local culture.
    /// </summary>
    public override string ToString() => FormattableString.Invariant($"block ({X}, {Y}, {Z})");
}
