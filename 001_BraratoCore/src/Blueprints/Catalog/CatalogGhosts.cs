using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.Blueprints.Catalog;

/// <summary>One piece a planned build would lay, at the space it would go in.</summary>
public sealed record GhostPiece(BlockPos Space, Piece Piece);

/// <summary>
/// The pieces a blueprint would lay before it is built: where they go, what is in their way, and
/// whether anything would hold them up.
/// </summary>
public static class CatalogGhosts
{
    /// <summary>The blueprint's piece entries as pieces, turned and placed from <paramref name="origin"/>.</summary>
    public static IReadOnlyList<GhostPiece> Pieces(Blueprint blueprint, BlockPos origin, int turns)
    {
        var spaces = blueprint.Spaces(origin, turns);
        var ghosts = new List<GhostPiece>();

        for (var i = 0; i < blueprint.Pieces.Count; i++)
        {
            var entry = blueprint.Pieces[i];
            if (entry.IsPieceEntry)
                ghosts.Add(new GhostPiece(spaces[i], entry.AsPiece(CatalogParts.Plain(entry.Part ?? ""), turns)));
        }

        return ghosts;
    }

    /// <summary>
    /// What stops the ghosts going in: a space kept for another build, a block, a piece already in
    /// the slot or in its way. Null when they all fit.
    /// </summary>
    public static string? InTheWay(IBlockReader world, IReadOnlyList<GhostPiece> pieces, Func<BlockPos, bool> reserved,
        ItemRegistry items)
    {
        foreach (var ghost in pieces)
        {
            if (reserved(ghost.Space)) return "Another build is planned there.";
            var block = world.GetBlock(ghost.Space);
            if (!BlockRegistry.IsPieces(block) && !world.Blocks[block].IsOpen) return "There's a block there.";
            var there = world.PiecesAt(ghost.Space);
            if (there?.At(ghost.Piece.Slot) != null) return "Something is already there.";
            if (there?.InTheWayOf(ghost.Piece.Slot) is { } way)
                return "It would run into the " + PieceParts.WordFor(items, way) + " there.";
        }

        return null;
    }

    /// <summary>
    /// Why the blueprint's pieces would not stand, laid with its blocks against the world: null when
    /// every piece is held up.
    /// </summary>
    public static string? Unheld(BlueprintCatalog catalog, Blueprint blueprint, IBlockReader world,
        BlockPos origin, int turns, ItemRegistry items, StationLooks? stations = null)
    {
        var laid = CatalogNeeds.LaidOut(catalog, blueprint, world, origin, turns, stations: stations);
        var spaces = Pieces(blueprint, origin, turns).Select(g => g.Space).ToHashSet();

        return PieceSupport.Unheld(laid, spaces, items).Any(u => spaces.Contains(u.Space))
            ? "Nothing would hold it there."
            : null;
    }

    /// <summary>
    /// The world with the ghosts laid into it where they fit, and which ghost stands in each space and
    /// slot; a ghost that does not fit is left out.
    /// </summary>
    public static (PieceOverlay Overlay, IReadOnlyDictionary<(BlockPos Space, PieceSlot Slot), GhostPiece> ByKey) Overlay(
        IBlockReader world, IEnumerable<GhostPiece> pieces)
    {
        var overlay = new PieceOverlay(world);
        var byKey = new Dictionary<(BlockPos Space, PieceSlot Slot), GhostPiece>();

        foreach (var ghost in pieces)
        {
            var block = overlay.GetBlock(ghost.Space);
            var held = overlay.PiecesAt(ghost.Space) ?? SpacePieces.Empty;
            if ((block == 0 || BlockRegistry.IsPieces(block)) && held.InTheWayOf(ghost.Piece.Slot) is null)
            {
                overlay.Add(ghost.Space, ghost.Piece);
                byKey[(ghost.Space, ghost.Piece.Slot)] = ghost;
            }
        }

        return (overlay, byKey);
    }
}
