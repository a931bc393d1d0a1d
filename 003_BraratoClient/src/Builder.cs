using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Blueprints;
using Brarato.Core.Blueprints.Catalog;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Brarato.Client;

/// <summary>
/// The working state of the build tool: what it fashions with, and the ghost
/// bookkeeping that turns several building sites into one shared picture.
/// </summary>
public sealed class Builder
{
    private const double StandsCheckEvery = 0.4;
    private readonly GameClient client;

    private Ghosts? _ghosts;

    private (string Blueprint, BlockPos Origin, int Turns,
        IReadOnlyList<GhostPiece> Pieces, string? Problem, double LastCheck, bool Certain)? _placing;

    public Builder(GameClient client)
    {
        this.client = client;
        Palette = client.Catalog.Pieces.Where(p => p.Designable).ToList();

        // Any change to build sites, pieces or blocks drops the ghost picture. It is worked out
        // again lazily on the next query, so these handlers stay cheap.
        client.BuildSiteChanged += _ => _ghosts = null;
        client.PiecesChanged += (_, _, _) => _ghosts = null;
        client.BlockChanged += (_, _) => _ghosts = null;
    }

    public BuildMode Mode { get; private set; }

    /// <summary>The blueprint to be stood down, while placing one.</summary>
    public string? Blueprint { get; private set; }

    /// <summary>Extra quarter turns from the wheel, on top of the look direction.</summary>
    public int ExtraTurns { get; set; }

    /// <summary>The pieces that can be designed with.</summary>
    public IReadOnlyList<PieceType> Palette { get; }

    public int PaletteIndex { get; set; }
    /// <summary>
    /// The palette must not be empty: with no pieces the clamp range becomes 0..-1, and Math.Clamp
    /// throws.
    /// </summary>
    public PieceType PalettePiece => Palette[Math.Clamp(PaletteIndex, 0, Palette.Count - 1)];

    private readonly List<(BlockPos Position, string Piece)> _design = [];

    public IReadOnlyList<(BlockPos Position, string Piece)> Design => _design;

    /// <summary>A fashioned copy of another site, waiting to be put down again.</summary>
    public DesignCopied? Copied { get; private set; }

    /// <summary>Why the last copy took nothing, when it did.</summary>
    public string? CopyRefusal { get; private set; }

    public event System.Action<string>? MarkedOut;

    public void StartPlacing(string blueprint)
    {
        Mode = BuildMode.Placing;
        Blueprint = blueprint;
        ExtraTurns = 0;
        // A new placement drops the cached preview so nothing from the last blueprint shows.
        _placing = null;
    }

    public void StartDesign()
    {
        // The current design is kept, so returning to design mode resumes it.
        Mode = BuildMode.Designing;
        Blueprint = null;
    }

    public void StartCopying()
    {
        Mode = BuildMode.Copying;
        Blueprint = null;
        Copied = null;
        CopyRefusal = null;
    }

    /// <summary>
    /// Stop keeps the design; only ClearDesign empties it.
    /// </summary>
    public void Stop()
    {
        Mode = BuildMode.None;
        Blueprint = null;
        Copied = null;
        CopyRefusal = null;
        _placing = null;
    }

    public void ClearDesign() => _design.Clear();

    /// <summary>
    /// For example, a look worth 3 turns plus 2 from the wheel gives (3 + 2) % 4 = 1.
    /// </summary>
    public int Turns(float yaw) => (Brarato.Core.Blueprints.Blueprint.TurnsFor(yaw) + ExtraTurns) % 4;

    public void Place(BlockPos origin, float yaw)
    {
        if (Mode == BuildMode.Placing && Blueprint is { } key)
        {
            // Place always ends the tool, even when nothing was placed. MarkedOut is raised only
            // after the request is sent.
            client.PlaceBlueprint(key, origin, Turns(yaw));
            MarkedOut?.Invoke(key);
        }
        Stop();
    }

    private readonly Dictionary<string, IReadOnlyList<PieceType>> _types = new(System.StringComparer.Ordinal);

    /// <summary>The piece types of a blueprint, cached by its key.</summary>
    public IReadOnlyList<PieceType> Types(Blueprint blueprint)
    {
        // Types are fetched again when the piece count no longer matches, so a blueprint replaced
        // under the same key with another size is not read with stale types.
        if (!_types.TryGetValue(blueprint.Key, out var types) || types.Count != blueprint.Pieces.Count)
            _types[blueprint.Key] = types = client.Catalog.TypesOf(blueprint, client.Items);
        return types;
    }

    public IReadOnlyList<(BlockPos Position, PieceType Type, bool Ok)> Preview(BlockPos origin, float yaw)
    {
        if (Blueprint == null || client.FindBlueprint(Blueprint) is not { } blueprint)
            return [];
        var spaces = blueprint.Spaces(origin, Turns(yaw));

        // Piece entries are left out, since PiecesPreview handles them. A blueprint of only piece
        // entries previews as nothing.
        var placed = Enumerable.Range(0, spaces.Count).Where(i => !blueprint.Pieces[i].IsPieceEntry).ToList();
        if (placed.Count == 0)
            return [];
        var set = placed.Select(i => spaces[i]).ToHashSet();
        // Only the lowest layer must rest on something; pieces above it lean on the blueprint
        // itself.
        var lowest = set.Min(s => s.Y);
        // The planned world is only built when a lowest-layer space lacks both world and blueprint
        // support, and then once per call.
        IBlockReader? planned = null;
        bool StandsOnSomething(BlockPos below) =>
            client.World.IsSolid(below) || set.Contains(below) ||
            // ... or is part of one of your own planned builds nearby.
            (planned ??= PlannedWorld.Of(client.Catalog, client.World, PlannedWorld.Near(Own(), set, 32))).Blocks.IsSolid(planned.GetBlock(below));

        var reserved = Reserved();
        var types = Types(blueprint);
        IReadOnlyList<(BlockPos, PieceType, bool)> result =
        [
            .. placed.Select(i =>
            {
                var space = spaces[i];
                // A space needs air (block 0), no other site's reservation and no overlap with the
                // player's body.
                var ok = client.World.GetBlock(space) == 0
                         && !reserved.Contains(space)
                         && !client.LocalBody.Overlaps(space)
                         && (space.Y != lowest || StandsOnSomething(space.Offset(0, -1, 0)));
                return (space, types[i], ok);
            }),
        ];
        return result;
    }

    /// <summary>
    /// The piece entries of the blueprint being placed, as ghosts, and why they
    /// cannot go there, if anything. Rebuilt when the blueprint, origin or turns
    /// change; the problem is rechecked at most every <see cref="StandsCheckEvery"/>,
    /// less often once its support has been checked.
    /// </summary>
    public (IReadOnlyList<GhostPiece> Pieces, string? Problem) PiecesPreview(BlockPos origin, float yaw)
    {
        if (Blueprint is not { } key || client.FindBlueprint(key) is not { HasPieceEntries: true } blueprint)
            return ([], null);
        var turns = Turns(yaw);
        var now = Time.GetTicksMsec() / 1000.0;
        // A new key, origin or turns rebuilds the entry with only the in-the-way check and Certain
        // false. The support check first runs after StandsCheckEvery (0.4 s) has passed, then
        // every 1.2 s once Certain.
        if (_placing is not { } placing || placing.Blueprint != key
            || placing.Origin != origin || placing.Turns != turns)
        {
            var pieces = CatalogGhosts.Pieces(blueprint, origin, turns);
            _placing = (key, origin, turns, pieces,
                InTheWay(blueprint, pieces, origin, turns),
                now, Certain: false);
        }
        else if (now - placing.LastCheck > (placing.Certain ? StandsCheckEvery * 3 : StandsCheckEvery))
            _placing = placing with
            {
                Problem = InTheWay(blueprint, placing.Pieces, origin, turns) ?? Unstood(blueprint, origin, turns),
                LastCheck = now, Certain = true,
            };
        return (_placing.Value.Pieces, _placing.Value.Problem);
    }

    /// <summary>Why the blueprint would not stand there, if it would not.</summary>
    private string? Unstood(Blueprint blueprint, BlockPos origin, int turns)
    {
        var spaces = blueprint.Spaces(origin, turns);
        // Your own planned builds nearby count as built.
        var near = PlannedWorld.Near(Planned(), spaces, 32);
        var mine = Own().Select(b => b.Id).ToHashSet();
        var your = near.Where(b => mine.Contains(b.Id)).ToList();
        // Support is first judged against your own nearby planned builds only.
        var field = PlannedWorld.Unstood(client.Catalog, blueprint, your.Count == 0 ? client.World : PlannedWorld.Of(client.Catalog, client.World, your), origin, turns, client.Items);
        // If it stands, or every nearby build is yours, that answer is final.
        if (field is null || near.Count <= your.Count)
            return field;
        // If it fails on your own builds but would stand on everyone's, the refusal is that it
        // leans on others' builds.
        return PlannedWorld.Unstood(client.Catalog, blueprint, PlannedWorld.Of(client.Catalog, client.World, near), origin, turns, client.Items) is null
            ? "You can only build on your own unfinished builds."
            : field;
    }

    /// <summary>What is in the way of the blueprint's pieces, if anything, yourself included.</summary>
    private string? InTheWay(Blueprint blueprint, IReadOnlyList<GhostPiece> pieces, BlockPos origin, int turns)
    {
        var spaces = blueprint.Spaces(origin, turns);
        // The blueprint's own whole pieces count as occupied when fitting its piece entries.
        var whole = Enumerable.Range(0, spaces.Count)
            .Where(i => !blueprint.Pieces[i].IsPieceEntry)
            .Select(i => spaces[i])
            .ToHashSet();
        var reserved = GhostSpaces();
        var near = PlannedWorld.Near(Planned(), spaces, 32);
        if (CatalogGhosts.InTheWay(near.Count == 0 ? client.World : PlannedWorld.Of(client.Catalog, client.World, near),
                pieces, s => reserved.ContainsKey(s) || whole.Contains(s), client.Items) is { } blocked)
            return blocked;

        // The player box is 0.45 wide and runs from Position up by CurrentHeight. At (10, 64, 10)
        // with height 1.8 it spans X 9.775..10.225 and Y 64..65.8. Strict comparisons let boxes
        // that only touch faces pass.
        const float footprint = 0.225f;
        var center = client.LocalBody.Position;
        var low = center - new Vector3(footprint, 0, footprint);
        var high = center + new Vector3(footprint, client.LocalBody.CurrentHeight, footprint);
        return pieces.Any(p => PieceGeometry.Boxes(p.Space, p.Piece, client.Items)
            .Any(b => b.Min.X < high.X && b.Max.X > low.X
                   && b.Min.Y < high.Y && b.Max.Y > low.Y
                   && b.Min.Z < high.Z && b.Max.Z > low.Z))
            ? "You're in the way."
            : null;
    }

    /// <summary>
    /// Adds the palette piece at a space to the design, unless the space is
    /// already in it or the design is full.
    /// </summary>
    public void AddDesignPiece(BlockPos position)
    {
        // Duplicates are ignored, and adding stops silently at the catalog's MaxPieces.
        if (_design.All(d => d.Position != position) && _design.Count < client.Catalog.Design.MaxPieces)
            _design.Add((position, PalettePiece.Key));
    }

    public void RemoveDesignPiece(BlockPos position) => _design.RemoveAll(d => d.Position == position);

    /// <summary>The fashioned design, relative to its first piece.</summary>
    public IReadOnlyList<BlueprintPiece> DesignPieces()
    {
        if (_design.Count == 0)
            return [];
        // The first piece added becomes the origin. Pieces at (5,2,7) and (6,2,7) become (0,0,0)
        // and (1,0,0). Removing the first piece shifts every offset.
        var origin = _design[0].Position;
        return _design.Select(d => new BlueprintPiece(d.Piece, d.Position.X - origin.X, d.Position.Y - origin.Y, d.Position.Z - origin.Z)).ToList();
    }

    /// <summary>Takes the construction at <paramref name="start"/> into the hand, or records why not.</summary>
    public void CopyAt(BlockPos start, PieceSlot? slot)
    {
        // Both are overwritten on every call, so an earlier copy is dropped.
        var (taken, refusal) = DesignCopy.Take(client.Catalog, client.World, start, slot, client.Items);
        Copied = taken;
        CopyRefusal = refusal;
    }

    /// <summary>Where each ghost block belongs, and which piece is in it.</summary>
    public IReadOnlyDictionary<BlockPos, (int Site, int Piece)> GhostSpaces() =>
        (_ghosts ??= WorkOutGhosts()).Spaces;

    /// <summary>
    /// The ghosts' reading of the world, for shapes that are not one kind per
    /// block: what has been built as other pieces, and how they would meet.
    /// </summary>
    public (IBlockReader World, IReadOnlyDictionary<(BlockPos, PieceSlot), (int Site, GhostPiece Piece)> Pieces) GhostPieces()
    {
        var ghosts = _ghosts ??= WorkOutGhosts();
        return (ghosts.World, ghosts.Pieces);
    }

    /// <summary>Where some build site has a piece yet to be built.</summary>
    public IReadOnlySet<BlockPos> Reserved() => (_ghosts ??= WorkOutGhosts()).Reserved;

    /// <summary>Every build site the client knows of, as a planned build.</summary>
    public IReadOnlyList<PlannedBuild> Planned() => (_ghosts ??= WorkOutGhosts()).Planned;

    /// <summary>The planned builds that are this player's own.</summary>
    public IReadOnlyList<PlannedBuild> Own() => (_ghosts ??= WorkOutGhosts()).Own;

    /// <summary>How built a site's piece is, from 0 to 1: its poorest need, where there are needs at all.</summary>
    public float Progress(BuildSiteMessage site, int piece)
    {
        // An unknown blueprint, or a piece index beyond either the blueprint or the site's fill
        // list, reads as 0.
        if (client.FindBlueprint(site.Blueprint) is not { } blueprint
            || piece >= blueprint.Pieces.Count || piece >= site.Filled.Count)
            return 0;
        var needs = Types(blueprint)[piece].Needs;
        return needs.Count == 0
            ? 1
            : needs.Select((need, i) => i < site.Filled[piece].Count
                ? (float)Math.Min(1, site.Filled[piece][i] / need.Amount)
                : 0).Min();
    }

    /// <summary>
    /// Works out the ghosts of every known build site: the spaces still to be
    /// built, the ghost pieces and the world they are read against, the reserved
    /// spaces, and the planned builds, all and own.
    /// </summary>
    private Ghosts WorkOutGhosts()
    {
        var spaces = new Dictionary<BlockPos, (int Site, int Piece)>();
        var reserved = new HashSet<BlockPos>();
        var siteOfGhost = new List<(int Site, GhostPiece Piece)>();
        var planned = new List<PlannedBuild>();
        var own = new List<PlannedBuild>();
        // Sites are taken in id order so the result is repeatable. Where sites overlap, the higher
        // id wins the space.
        foreach (var site in client.BuildSites.Values.OrderBy(s => s.Id))
        {
            if (client.FindBlueprint(site.Blueprint) is not { } blueprint)
                continue; // a blueprint this client does not know
            var at = blueprint.Spaces(site.Origin, site.Turns);
            // Which whole pieces are already solid in the world.
            var restsAt = new bool[at.Count];
            for (var i = 0; i < at.Count; i++)
            {
                // Whole pieces already solid are neither reserved nor listed as spaces to build;
                // restsAt marks them instead.
                if (!blueprint.Pieces[i].IsPieceEntry && !client.World.IsSolid(at[i]))
                {
                    spaces[at[i]] = (site.Id, i);
                    reserved.Add(at[i]);
                }
                restsAt[i] = !blueprint.Pieces[i].IsPieceEntry && client.World.IsSolid(at[i]);
            }
            foreach (var piece in CatalogGhosts.Pieces(blueprint, site.Origin, site.Turns))
            {
                siteOfGhost.Add((site.Id, piece));
                reserved.Add(piece.Space);
            }
            var built = new PlannedBuild(site.Id, blueprint, site.Origin, site.Turns, restsAt);
            planned.Add(built);
            // Ownership compares the owner with the client's name, ignoring case.
            if (string.Equals(site.Owner, client.Name, System.StringComparison.OrdinalIgnoreCase))
                own.Add(built);
        }
        var reader = new GhostReader(client.World, spaces.Keys.ToHashSet(), client.Blocks.ByKey("dry_stone").Id);
        // With no ghost pieces the overlay is skipped and the plain reader serves as the world.
        if (siteOfGhost.Count == 0)
            return new Ghosts(spaces, reader, new Dictionary<(BlockPos, PieceSlot), (int, GhostPiece)>(), reserved, planned, own);
        var (overlay, byGhostKey) = CatalogGhosts.Overlay(reader, siteOfGhost.Select(p => p.Piece));
        // Which site each ghost piece belongs to.
        var siteOf = new Dictionary<GhostPiece, int>();
        // If two sites give equal ghost pieces, the later site is kept.
        foreach (var (site, piece) in siteOfGhost)
            siteOf[piece] = site;
        return new Ghosts(spaces, overlay,
            byGhostKey.ToDictionary(pair => pair.Key, pair => (siteOf[pair.Value], pair.Value)),
            reserved, planned, own);
    }

    private sealed record Ghosts(
        IReadOnlyDictionary<BlockPos, (int Site, int Piece)> Spaces,
        IBlockReader World,
        IReadOnlyDictionary<(BlockPos, PieceSlot), (int Site, GhostPiece Piece)> Pieces,
        IReadOnlySet<BlockPos> Reserved,
        IReadOnlyList<PlannedBuild> Planned,
        IReadOnlyList<PlannedBuild> Own);
}

/// <summary>The names callers give a design block's and a preview block's position and a preview block's fit.</summary>
public static class BuilderNames
{
    extension((BlockPos Position, string Piece) block)
    {
        public BlockPos Space => block.Position;
    }

    extension((BlockPos Position, PieceType Type, bool Ok) ghost)
    {
        public BlockPos Space => ghost.Position;
        public bool Fits => ghost.Ok;
    }
}
