using System;

namespace Brarato.Core.World;

/// <summary>
/// The address of a 32x32x32 voxel chunk, by chunk coordinates (not block
/// coordinates — one chunk apart is 32 blocks apart). Chunk (0,0,0) holds the
/// origin block; negative coordinates are ordinary neighbours, not wraparound.
/// </summary>
public readonly record struct ChunkPos(int X, int Y, int Z)
{
    /// <summary>The world block of this chunk's (0,0,0) corner.</summary>
    public BlockPos Origin => new(X * 32, Y * 32, Z * 32);

    /// <summary>
    /// Offsets count chunks, so Offset(1, 0, 0) moves Origin 32 blocks.
    /// </summary>
    public ChunkPos Offset(int dx, int dy, int dz) => new(X + dx, Y + dy, Z + dz);

    /// <summary>
    /// Invariant formatting keeps this text identical under every culture.
    /// </summary>
    public override string ToString() => FormattableString.Invariant($"chunk ({X}, {Y}, {Z})");
}
