using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.Blueprints;

/// <summary>
/// The world the builder is building in: the reply from the server they took over, with
/// every unfinished block laid into it.
/// </summary>
public static class PlannedWorld
{
    /// <summary>
    /// A starting piece above nothing. Every other block matches what the server would say
    /// without it, but the starting piece is the one block that says if it stands: the
    /// finishing tool's stability layer stops here too, not at the crack in the floor.
    /// </summary>
    public const string NoGround = "It needs solid ground under it.";

    /// <summary>
    /// Someone else's unfinished build in the way, under or over it. The server stops a
    /// build at what the block underneath it can hold (a ladder's upright against a wall),
    /// which narrows against someone else's build the way it does against the finished world.
    /// The error is the server's: its launcher checks for a set in the way before it has
    /// the area's blocks to look at, and anyone not on that launcher gets a set over
    /// someone else's build through all the way.
    /// </summary>
    public const string OthersBuilds = "You can only build on your own unfinished builds.";

    /// <summary>
    /// How far past a build another's piece has to be before it's within the way: a ladder
    /// nine up a wall, a bench raised under a roof. The server asks the same of its
    /// suggestions (someone's 18x18x18 block is this far out of reach of your build) and
    /// measures the piece itself, so a piece this far is the one it would say in the way of.
    /// </summary>
    public const int Reach = 32;

    /// <summary>
    /// The catalog's pieces for a world `blueprints` would lay, with each space holding
    /// `block` where `flat` holds nothing. A set lays every block like ground only where the
    /// world's air already holds them, and `flat` isn't the world's: a piece the builder's
    /// own planned change put where the world had air is a block where the server's preview
    /// still has air, and a set the server holds up ('green') couldn't be shown.
    /// </summary>
    /// <param name="stations">
    /// The builder the world is being built from: the recipe a placed building's station
    /// piece needs to be wherever the server's preview would. Without it, everything this
    /// returns says no to a finished station, and the server looks empty of one wherever
    /// there are builds at all.
    /// </param>
    public static PieceOverlay Of(
        BlueprintCatalog catalog,
        IBlockReader world,
        IEnumerable<PlannedBuild> builds,
        Catalog.StationLooks? stations = null)
    {
        // Builds are laid in ascending Id so the caller's order never matters; where two builds
        // plan a whole block in one space, the higher Id's block is kept.
        var order = builds.OrderBy(b => b.Id).ToList();
        var laid = new Dictionary<BlockPos, ushort>();
        foreach (var build in order)
        {
            for (var i = 0; i < build.Blueprint.Pieces.Count; i++)
            {
                // Piece entries are left to the second pass, and pieces the build reports as
                // placed are not laid again.
                if (build.Blueprint.Pieces[i].IsPieceEntry || build.IsPlaced(i)) continue;
                // A piece with no catalog type, or one BlockOf gives no block for, lays nothing.
                if (catalog.Piece(build.Blueprint.Pieces[i].Piece) is { } type &&
                    Catalog.CatalogNeeds.BlockOf(type, world.Blocks, stations) is { } block)
                    laid[build.Spaces[i]] = block;
            }
        }
        var laidReader = laid.Count > 0 ? new Catalog.LaidWorld(world, laid) : world;
        var overlay = new PieceOverlay(laidReader);
        // Second pass, after every build's whole blocks are laid, so those blocks count when a
        // piece entry is tested for room.
        foreach (var build in order)
        {
            foreach (var entry in Catalog.CatalogGhosts.Pieces(build.Blueprint, build.Origin, build.Turns))
            {
                var block = overlay.GetBlock(entry.Space);
                var held = overlay.PiecesAt(entry.Space) ?? SpacePieces.Empty;
                // A piece fits only in air or a block of pieces, with nothing held in its slot's
                // way and fewer than 25 pieces there; otherwise it is dropped silently, so the
                // lower Id takes a contested slot.
                var fits = (block == 0 || BlockRegistry.IsPieces(block)) &&
                           held.InTheWayOf(entry.Piece.Slot) is null &&
                           held.Count < 25;
                if (fits)
                    overlay.Add(entry.Space, entry.Piece);
            }
        }
        return overlay;
    }

    /// <summary>
    /// The builds near a set's spaces, from the reply they were suggested against. The reply
    /// names no range and sends every unfinished build in it, so a set near two builds came
    /// back carrying the one that contributed nothing to it: a ladder over one already up
    /// carries the shared wall, and the reason the server then said no to the set names a
    /// build you hadn't laid. The sender must send this set's build and this reply, and the
    /// receiver must hold this reply specifically (not merely a compatible one): an older
    /// hold of the same area would still carry what this removes.
    /// </summary>
    public static IReadOnlyList<PlannedBuild> Near(
        IEnumerable<PlannedBuild> builds, IReadOnlyCollection<BlockPos> spaces, int reach = Reach)
    {
        // An empty set is near nothing, and Box needs at least one space.
        if (spaces.Count == 0) return Array.Empty<PlannedBuild>();
        var (min, max) = Box(spaces);
        var near = new List<PlannedBuild>();
        near.AddRange(builds.Where(b =>
        {
            if (b.Spaces.Count == 0) return false;
            var (lo, hi) = Box(b.Spaces);
            // Boxes overlap once each is widened by reach on every axis. With reach 32 and the set
            // spanning X 0 to 5, a build whose lowest X is 37 is near and one at 38 is not.
            return lo.X <= max.X + reach && hi.X >= min.X - reach &&
                   lo.Y <= max.Y + reach && hi.Y >= min.Y - reach &&
                   lo.Z <= max.Z + reach && hi.Z >= min.Z - reach;
        }));
        return near;
    }

    /// <summary>
    /// What a set says against a starting piece held in nothing, whatever the pieces under
    /// it hold: the server doesn't check a starting piece it finds nothing in the way of,
    /// and what's just below the surface it's being laid on says nothing about its
    /// stability. Null when nothing is held up; everything else the set is or will be
    /// redone with a ground under it.
    /// </summary>
    public static string? Unstood(
        BlueprintCatalog catalog, Blueprint blueprint, IBlockReader world,
        BlockPos origin, int turns, ItemRegistry items, Catalog.StationLooks? stations = null)
    {
        var spaces = blueprint.Spaces(origin, turns);
        // Only whole blocks need ground; piece entries are left to Unheld below.
        var whole = Enumerable.Range(0, spaces.Count)
            .Where(i => !blueprint.Pieces[i].IsPieceEntry).Select(i => spaces[i]).ToHashSet();
        // A set made only of piece entries skips the ground test.
        if (whole.Count > 0)
        {
            // Only the bottom layer is tested: each space at the lowest Y needs a solid block
            // under it in the given world, which may be an overlay of planned builds.
            var lowest = whole.Min(s => s.Y);
            if (whole.Where(s => s.Y == lowest).Any(s =>
                    !world.Blocks.IsSolid(world.GetBlock(s.Offset(0, -1, 0))) &&
                    !whole.Contains(s.Offset(0, -1, 0))))
                return NoGround;
        }
        return blueprint.HasPieceEntries
            ? Catalog.CatalogGhosts.Unheld(catalog, blueprint, world, origin, turns, items, stations)
            : null;
    }

    /// <summary>
    /// What a set says against the local world, the builds not yet placed included: the ghosts
    /// a build pane drew said Ok where the server said no. The server suggests builds to be
    /// around the area, not those it has builds near the spaces a set lands in, so a set's
    /// winners may not be its neighbours, and carrying everyone's leaves a build whose winner
    /// doesn't hold the set either. The own builds are taken first; the rest in the ones
    /// suggested. Said in part: when the server narrows its winners against each other instead
    /// (the support a ladder takes out of another build's wall) the carried pieces aren't the
    /// ones it was held against, and Plan names it rather than replaying the suggestions the
    /// win didn't come from. Returned when nothing's said at all.
    /// </summary>
    public static (string? Problem, IReadOnlyList<int> With) Support(
        BlueprintCatalog catalog, Blueprint blueprint, IBlockReader world,
        BlockPos origin, int turns,
        IReadOnlyList<PlannedBuild> own, IReadOnlyList<PlannedBuild> others, ItemRegistry items,
        Catalog.StationLooks? stations = null)
    {
        // Against the given world alone first; if that says nothing, no build needs carrying.
        var local = Unstood(catalog, blueprint, world, origin, turns, items, stations);
        if (local is null) return (null, Array.Empty<int>());
        // Specifically: its own winners to carry, and the reply's carried in `others`.
        var ownUnstood = own.Count > 0
            ? Unstood(catalog, blueprint, Of(catalog, world, own, stations), origin, turns, items, stations)
            : local;
        // The own builds make the set stand, so a subset of them is picked to name as carried.
        if (ownUnstood is null)
        {
            // Narrowed, or fully carried without the reply's. The pieces picked are whoever
            // the winners it named stand on (the support a ladder takes out of a wall);
            // everyone carried when that alone doesn't hold the set either, and anything
            // whose removal the set doesn't noticed goes; and dropped when even everyone
            // doesn't: what the suggestions narrowed the spaces down to isn't the world
            // there. A carried build was one a shared piece was still to be laid into; a
            // build with nothing to be held by lays nothing and shouldn't be carried into
            // anything.
            var narrowed = Touching(own, blueprint.Spaces(origin, turns));
            // The touching builds are used only as a non-empty proper subset that holds the set on
            // its own; otherwise every own build is the starting point.
            var carried = narrowed.Count > 0 && narrowed.Count < own.Count &&
                          Unstood(catalog, blueprint,
                                  Of(catalog, world, narrowed, stations),
                                  origin, turns, items, stations) is null
                              ? narrowed : own;
            var kept = carried.OrderBy(b => b.Id).ToList();
            // Each build is tried for removal, highest Id first, and dropped whenever the rest
            // still hold the set; the list is never emptied. With 1, 2, 3: if 1 and 2 hold it, 3
            // goes, then 2 is tried against 1 alone.
            foreach (var build in carried.OrderByDescending(b => b.Id))
            {
                var without = kept.Where(b => b.Id != build.Id).ToList();
                if (without.Count > 0 &&
                    Unstood(catalog, blueprint,
                            Of(catalog, world, without, stations),
                            origin, turns, items, stations) is null)
                    kept = without;
            }
            var carriedIds = new List<int>();
            carriedIds.AddRange(kept.Select(b => b.Id));
            return (null, carriedIds);
        }
        // Own builds fall short: if everyone's together hold the set the reason is OthersBuilds,
        // otherwise the own-builds message, and no builds are named as carried.
        return others.Count > 0 &&
               Unstood(catalog, blueprint,
                       Of(catalog, world, own.Concat(others), stations),
                       origin, turns, items, stations) is null
            // The set the server was judging, against a piece held in nothing: what the
            // client would lay if it were told the server's reply was all it had to say.
            // The suggestions are everyone's pieces, and one of them can be what the
            // piece is missing (an unfinished build's wall behind a window's cutout
            // makes the lintel a starting piece): the server answered it against a
            // ground. Rule by rule, not by whether the world the set now lives in
            // says the same: the reason it ends in another is the one it said it's
            // turning nothing away for.
            ? (OthersBuilds, Array.Empty<int>())
            : (ownUnstood, Array.Empty<int>());
    }

    /// <summary>
    /// Whose unfinished builds are in the same spot or touching a set's spaces: what this
    /// client might have suggested about that spot itself, which is the same builds a server
    /// six away was shown the area by around it (two set apart at the edges of an area
    /// otherwise). A starting piece in a set needs that: its own reply names none of that
    /// build's pieces, and the reason it gives is in the walls it was placed against.
    /// </summary>
    public static IReadOnlyList<PlannedBuild> Touching(
        IEnumerable<PlannedBuild> builds, IEnumerable<BlockPos> spaces)
    {
        // The 27 offsets cover the 3x3x3 cube round each space, itself and diagonals included: i=0
        // gives (-1,-1,-1), i=13 gives (0,0,0), i=26 gives (1,1,1); i/9 is the Y offset.
        var round = new HashSet<BlockPos>();
        foreach (var space in spaces)
        for (var i = 0; i < 27; i++)
            round.Add(space.Offset(i % 3 - 1, i / 9 - 1, i / 3 % 3 - 1));
        var touching = new List<PlannedBuild>();
        // A build counts when any of its spaces falls in that cube, even by a corner.
        touching.AddRange(builds.Where(b => b.Spaces.Any(round.Contains)));
        return touching;
    }

    /// <summary>
    /// With no spaces the result is MaxValue for Min and MinValue for Max, so callers pass at least
    /// one.
    /// </summary>
    private static (BlockPos Min, BlockPos Max) Box(IEnumerable<BlockPos> spaces)
    {
        var min = new BlockPos(int.MaxValue, int.MaxValue, int.MaxValue);
        var max = new BlockPos(int.MinValue, int.MinValue, int.MinValue);
        foreach (var space in spaces)
        {
            min = new BlockPos(Math.Min(min.X, space.X), Math.Min(min.Y, space.Y), Math.Min(min.Z, space.Z));
            max = new BlockPos(Math.Max(max.X, space.X), Math.Max(max.Y, space.Y), Math.Max(max.Z, space.Z));
        }
        return (min, max);
    }
}
