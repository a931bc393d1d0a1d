using Brarato.Core.World;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.Mechanisms;

/// <summary>The size of one wheel: radius, width, mass, and bearing force.</summary>
public readonly record struct WheelSize(double RadiusM, double WidthM, double MassKg, double BearsN);

/// <summary>A view of a world with some positions emptied.</summary>
public sealed class Emptied : IBlockReader
{
    private IBlockReader world;
    private IReadOnlySet<BlockPos> spaces;

    public Emptied(IBlockReader world, IReadOnlySet<BlockPos> spaces)
    {
        this.world = world;
        this.spaces = spaces;
    }

    public BlockRegistry Blocks => this.world.Blocks;

    /// <summary>
    /// Emptied positions read as block 0 and carry no pieces. Every other position reads through to
    /// the world.
    /// </summary>
    public ushort GetBlock(BlockPos position) => this.spaces.Contains(position) ? (ushort)0 : this.world.GetBlock(position);

    public SpacePieces? PiecesAt(BlockPos position) => this.spaces.Contains(position) ? null : this.world.PiecesAt(position);

    /// <summary>
    /// Emptied positions are not taken out of this hint, so it may answer yes where PiecesAt
    /// answers null.
    /// </summary>
    public bool MayHavePieces(BlockPos min, BlockPos max) => this.world.MayHavePieces(min, max);
}
