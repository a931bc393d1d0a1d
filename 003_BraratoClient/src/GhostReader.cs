using System.Collections.Generic;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;

namespace Brarato.Client;

/// <summary>
/// Read-through wrapper that makes a set of prediction <b>ghost</b> voxels
/// read as solid stone, so readers that sample the world see the
/// excavation's predicted shape instead of today's.
///
/// <para>Every ghost position reads as the given solid block and reports no
/// pieces; all other queries are forwarded unchanged to the inner world. This
/// stays a pure read seam — no edit, batching, or cache wiring here.</para>
/// </summary>
public sealed class GhostReader : IBlockReader
{
    private readonly IBlockReader _world;
    private readonly IReadOnlySet<BlockPos> _ghosts;
    private readonly ushort _solidId;

    /// <param name="world">the live read view</param>
    /// <param name="ghosts">predicted-to-be-broken positions</param>
    /// <param name="solidId">the block id to render each ghost as</param>
    public GhostReader(IBlockReader world, IReadOnlySet<BlockPos> ghosts, ushort solidId)
    {
        _world = world;
        _ghosts = ghosts;
        _solidId = solidId;
    }

    public BlockRegistry Blocks => _world.Blocks;

    /// <summary>
    /// A ghost wins over whatever the live world holds, air included.
    /// </summary>
    public ushort GetBlock(BlockPos position)
        => _ghosts.Contains(position) ? _solidId : _world.GetBlock(position);

    /// <summary>
    /// A ghost reads as solid, so any pieces the live world holds there are hidden.
    /// </summary>
    public SpacePieces? PiecesAt(BlockPos position)
        => _ghosts.Contains(position) ? null : _world.PiecesAt(position);

    /// <summary>
    /// Forwarded unchanged even across ghost cells, so a true answer there is only a hint. PiecesAt
    /// still returns null for each ghost.
    /// </summary>
    public bool MayHavePieces(BlockPos min, BlockPos max) => _world.MayHavePieces(min, max);
}

/// <summary>
/// Read-through wrapper that shows the fill-side prediction: every
/// <c>position → block</c> entry in the dictionary paints that block over the
/// live world <b>only while the world still reads it as open</b>, so the
/// overlay never shadows real blocks. Once the entries are gone, this
/// wrapper is a pure pass-through again.
/// </summary>
public sealed class PileReader : IBlockReader
{
    private readonly IBlockReader _world;
    private readonly IReadOnlyDictionary<BlockPos, (ushort Block, float MinFill)> _piles;

    /// <param name="world">the live read view</param>
    /// <param name="piles">the predicted piles, keyed by position</param>
    public PileReader(IBlockReader world, IReadOnlyDictionary<BlockPos, (ushort Block, float MinFill)> piles)
    {
        _world = world;
        _piles = piles;
    }

    public BlockRegistry Blocks => _world.Blocks;

    /// <summary>
    /// The prediction paints only over still-open air — where the piles hold
    /// no entry, this is a pure pass-through.
    /// </summary>
    public ushort GetBlock(BlockPos position)
    {
        ushort actual = _world.GetBlock(position);
        // The open check runs first, so a pile entry never replaces a real block and solid cells
        // skip the lookup. An open cell with no entry returns the live id unchanged.
        return _world.Blocks.IsOpen(actual) && _piles.TryGetValue(position, out var pile)
            ? pile.Block
            : actual;
    }

    /// <summary>
    /// Piles change only block ids; pieces are never painted or hidden.
    /// </summary>
    public SpacePieces? PiecesAt(BlockPos position) => _world.PiecesAt(position);

    public bool MayHavePieces(BlockPos min, BlockPos max) => _world.MayHavePieces(min, max);
}
