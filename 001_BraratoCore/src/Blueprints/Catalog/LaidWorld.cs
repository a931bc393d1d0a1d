using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.Blueprints.Catalog;

/// <summary>
/// One world seen as if some blocks had already been laid: the given cells read as those blocks,
/// everything else read straight through.  How a blueprint's piece layout is measured against the
/// blocks its plan is going to lay.
/// </summary>
public sealed class LaidWorld(IBlockReader world, IReadOnlyDictionary<BlockPos, ushort> laid) : IBlockReader
{
    public BlockRegistry Blocks => world.Blocks;

    /// <summary>
    /// A laid cell overrides whatever the world holds there.
    /// </summary>
    public ushort GetBlock(BlockPos position) =>
        laid.TryGetValue(position, out var block) ? block : world.GetBlock(position);

    /// <summary>A cell the plan fills has no pieces of its own to report.</summary>
    public SpacePieces? PiecesAt(BlockPos position) => laid.ContainsKey(position) ? null : world.PiecesAt(position);

    public bool MayHavePieces(BlockPos min, BlockPos max) => world.MayHavePieces(min, max);
}

/// <summary>
/// A surface of stone and nothing above it — the ground a plan is measured against when the world
/// is not to hand.  Stone rather than "no block", because a cell read as <i>nothing</i> is one a
/// planned piece may claim.
/// </summary>
public sealed class FlatGround(BlockRegistry blocks, int surface = 0) : IBlockReader
{
    public BlockRegistry Blocks => blocks;

    /// <summary>The first height above the slab: every cell below it reads as rock.</summary>
    public int Surface => surface;

    /// <summary>
    /// If granite_like is not registered, the first solid, non-loose block is used; First throws
    /// when there is none.
    /// </summary>
    private readonly ushort _rock = blocks.Contains("granite_like") ? blocks.ByKey("granite_like").Id
                                    : blocks.All.First(b => b.IsSolid && !b.Loose).Id;

    /// <summary>
    /// Cells at or above the surface read as 0, meaning no block, which a planned piece may claim.
    /// </summary>
    public ushort GetBlock(BlockPos position) => position.Y < surface ? _rock : (ushort)0;
}
