/*
 * Holds the generator's nested data types: a per-square record of height, water level, river flag
 * and block ids, a private blend-mode enum, and a public enum of canopy shapes.
 */
namespace Brarato.Core.World.Generation;

public sealed partial class TerrainGenerator : IChunkGenerator
{
    /// <summary>
    /// SubTop is nullable and Down defaults to zero, so both can be left out when a piece is built.
    /// </summary>
    private readonly record struct SquarePiece(int Height, int WaterTop, bool River, ushort Top, ushort? SubTop, ushort Filler, int Down = 0)
    {
        public ushort[]? Building { get; init; }
        public bool Tree { get; init; }
        public bool Dry { get; init; }
    }

    private enum Blend : byte
    {
        None = 0,
        Broad = 1,
        Full = 2,
        Off = 3,
    }

    public enum CanopyShape
    {
        Bare = 0,
        Lantern = 1,
        Puffball = 2,
        Spire = 3,
        Weeper = 4,
        Lodgepole = 5,
        FanGiant = 6,
        Palm = 7,
        Banyan = 8,
    }
}
