using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Blueprints;
using Brarato.Core.Blueprints.Catalog;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using Godot;
using Vector3 = Godot.Vector3;

namespace Brarato.Client;

/// <summary>
/// Blueprints shown at their real size where they will stand: build sites, the placement preview,
/// the design being drawn and a copied structure.
/// </summary>
public partial class BuildViews : Node3D
{
    /// <summary>
    /// Edge length of one block space in world units. Every grid-to-world conversion below scales
    /// by this.
    /// </summary>
    private const float Size = 0.5f;

    /// <summary>How far faces are pushed outward, so the blueprint drawn where the player is
    /// aiming is never the same surface as the faces already built there.</summary>
    private const float CoverM = 0.004f;

    private GameClient _client = null!;
    private Builder _builder = null!;
    private PlayerController _player = null!;
    private ChunkRenderer? _renderer;
    private BoxMesh _box = null!;
    private BoxMesh _cover = null!;
    private BoxMesh _fill = null!;
    private MeshInstance3D _pieces = null!;
    private object? _piecesShown;

    private readonly Dictionary<int, Node3D> _sites = new();
    private readonly HashSet<BlockPos> _changedBlocks = new();
    private readonly List<MeshInstance3D> _preview = [];
    private readonly Dictionary<string, StandardMaterial3D> _materials = new();

    private static readonly Color Fits = new(0.35f, 1, 0.45f, 0.35f);
    private static readonly Color WontFit = new(1, 0.3f, 0.25f, 0.4f);
    private static readonly Color Copying = new(1, 0.78f, 0.35f, 0.4f);

    public void Initialize(GameClient client, Builder builder, PlayerController player,
        ChunkRenderer renderer)
    {
        _client = client;
        _builder = builder;
        _player = player;
        _renderer = renderer;
        client.BuildSiteChanged += Rebuild;
        // Changes are only collected here and handled once per frame in _Process, so many block
        // updates in one frame cost one pass over the sites.
        client.BlockChanged += (position, _) => _changedBlocks.Add(position);
    }

    public override void _Ready()
    {
        // 0.98 of a block, so 0.49 per side: a ghost box stays just inside its space and never
        // shares a plane with a neighbouring block's faces.
        _box = new BoxMesh { Size = Vector3.One * Size * 0.98f };
        // A little wider than a block, so the blueprint drawn in the aimed space is not the
        // same box as the one already built there: face and preview exactly coincide otherwise,
        // and which of the two the renderer draws first is not guaranteed.
        _cover = new BoxMesh { Size = Vector3.One * (Size + 2 * CoverM) };
        _fill = new BoxMesh { Size = new Vector3(0.4f, 0.5f, 0.4f) };

        // A sub-block shape fits inside one block; where several go there is nothing to draw them
        // on. They are geometry, so they are drawn with it, one mesh for the lot.
        _pieces = new MeshInstance3D { CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false, TopLevel = true };
        AddChild(_pieces);
    }

    public override void _Process(double delta)
    {
        if (_changedBlocks.Count > 0)
        {
            // Loops over a copy of the keys, so the loop does not depend on _sites staying the
            // same while Rebuild runs.
            foreach (var id in _sites.Keys.ToList())
                if (_client.BuildSites.TryGetValue(id, out var s)
                    && _client.FindBlueprint(s.Blueprint) is { } blueprint
                    && blueprint.Spaces(s.Origin, s.Turns).Any(_changedBlocks.Contains)) Rebuild(id);
            // Cleared even when no site matched, so changes outside every shown site are dropped.
            _changedBlocks.Clear();
        }

        var ghosts = new List<(BlockPos Space, Color Colour)>();
        var showPieces = false;
        var pieceGhosts = false;

        if (_builder.Mode == BuildMode.Placing && _player.PlaceTarget is { } aim)
        {
            var (pieces, blocked) = _builder.PiecesPreview(aim.Before, _player.Yaw);
            var preview = _builder.Preview(aim.Before, _player.Yaw);
            ghosts.AddRange(preview.Select(p => (p.Space, p.Fits ? Fits : WontFit)));

            if (pieces.Count > 0)
            {
                ShowPieces(pieces, pieces.Select(g => (g.Space, g.Piece)),
                    blocked is null ? Fits : WontFit);
                showPieces = true;
            }
        }
        else if (_builder.Mode == BuildMode.Designing)
        {
            ghosts.AddRange(_builder.Design.Select(d =>
                (d.Space, Tint(_client.Catalog.Piece(d.Piece), 0.45f))));
            if (_player.DesignTarget is { } aimed)
                ghosts.Add((aimed, Tint(_builder.PalettePiece, 0.2f)));
        }
        else if (_builder.Mode == BuildMode.Copying && _builder.Copied is { } copied)
        {
            var here = copied.Spaces.Select(s => (Space: s, Pieces: _client.World.PiecesAt(s))).ToList();
            // Empty spaces of the copy get plain boxes; spaces already holding pieces are drawn as
            // those pieces instead, pushed out by CoverM.
            ghosts.AddRange(here.Where(t => t.Pieces is null).Select(t => (t.Space, Copying)));

            pieceGhosts = true;
            var taken = here.Where(t => t.Pieces is not null)
                .SelectMany(t => t.Pieces!.Select(p => (t.Space, p))).ToList();
            if (taken.Count > 0)
            {
                ShowPieces(copied, taken, Copying, CoverM);
                showPieces = true;
            }
        }

        _pieces.Visible = showPieces;
        // Forgetting what was shown makes the next ShowPieces build the mesh again, even for the
        // same object.
        if (!showPieces) _piecesShown = null;

        // The pool only grows; spare nodes are hidden rather than freed.
        while (_preview.Count < ghosts.Count)
        {
            var node = new MeshInstance3D
            {
                Mesh = _box,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(node);
            _preview.Add(node);
        }
        for (var i = 0; i < _preview.Count; i++)
        {
            _preview[i].Visible = i < ghosts.Count;
            if (i >= ghosts.Count) continue;
            var (space, colour) = ghosts[i];
            // Copying uses the cover box (0.508 wide) instead of the 0.49 box.
            _preview[i].Mesh = pieceGhosts ? _cover : _box;
            _preview[i].Position = Centre(space);
            _preview[i].MaterialOverride = Material(colour);
        }
    }

    /// <summary>Draws a build site again: a ghost box in each space of its blueprint, or nothing
    /// once the site is gone.</summary>
    private void Rebuild(int id)
    {
        if (_sites.Remove(id, out var old)) old.QueueFree();
        if (!_client.BuildSites.TryGetValue(id, out var site) || _client.FindBlueprint(site.Blueprint) is not { } blueprint)
            return;
        var node = new Node3D();
        foreach (var space in blueprint.Spaces(site.Origin, site.Turns))
            node.AddChild(new MeshInstance3D
            {
                Mesh = _box,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = Centre(space),
                MaterialOverride = Material(Fits),
            });
        AddChild(node);
        _sites[id] = node;
    }

    private void ShowPieces(object what,
        IEnumerable<(BlockPos Space, Piece Piece)> pieces, Color colour, float outward = 0)
    {
        _pieces.MaterialOverride = Material(colour);
        // The mesh is cached by object identity, not contents. The colour is still set each call.
        // A changed object passed again keeps the old mesh.
        if (ReferenceEquals(what, _piecesShown)) return;
        _piecesShown = what;

        var placed = pieces.ToList();
        var at = Lowest(placed.Select(p => p.Space));
        _pieces.Mesh = GhostMesh(placed, at, outward);
        _pieces.GlobalPosition = Corner(at);
    }

    /// <summary>
    /// The given pieces as one mesh, laid out from the lowest space <paramref name="at"/>.
    /// <paramref name="outward"/> scales it out by that much, which is what a ghost that is
    /// on top of something already built has to do: a face in the very plane of a block's side is
    /// the same surface as that side, and which of the two is drawn on top is not decided here.
    /// </summary>
    private ArrayMesh? GhostMesh(
        IReadOnlyList<(BlockPos Space, Piece Piece)> pieces, BlockPos at, float outward = 0)
    {
        var layout = pieces.GroupBy(p => p.Space).Select(group =>
        {
            var space = SpacePieces.Empty;
            foreach (var (_, piece) in group)
                if (space.InTheWayOf(piece.Slot) is null) space = space.With(piece);
            // Spaces are made relative to the lowest corner, e.g. (5,2,7) with at (3,2,4) becomes
            // (2,0,3).
            return (new BlockPos(group.Key.X - at.X, group.Key.Y - at.Y, group.Key.Z - at.Z), space);
        }).ToList();

        var vertices = new MeshData();
        var ids = new MeshData();
        PieceMesher.BuildSpaces(layout, _client.Items, _renderer!.PieceLayers, 1, vertices, ids);

        // The second mesh's indices are shifted past the first one's vertices. With 120 vertices
        // already present, its index 0 becomes 120.
        var offset = vertices.Positions.Count;
        vertices.Positions.AddRange(ids.Positions);
        vertices.Normals.AddRange(ids.Normals);
        vertices.Colors.AddRange(ids.Colors);
        vertices.Uvs.AddRange(ids.Uvs);
        vertices.Extras.AddRange(ids.Extras);
        vertices.Indices.AddRange(ids.Indices.Select(i => i + offset));

        for (var i = 0; outward > 0 && i < vertices.Positions.Count; i++)
            vertices.Positions[i] += vertices.Normals[i] * outward;

        // Can be null, which leaves the node without a mesh.
        return SurfaceArrays.From(vertices)?.ToArrayMesh();
    }

    private static Color Tint(PieceType piece, float alpha) => piece.Kind switch
    {
        PieceKind.Support => new Color(1, 0.7f, 0.3f, alpha),
        PieceKind.Thermal => new Color(0.5f, 0.95f, 0.5f, alpha),
        _ => new Color(0.55f, 0.75f, 1, alpha),
    };

    /// <summary>One material per colour: every preview gets its material set every frame, and a
    /// new material each time would be a per-frame allocation.</summary>
    private StandardMaterial3D Material(Color colour)
    {
        // Colours that give the same HTML string share one material.
        var key = colour.ToHtml();
        if (_materials.TryGetValue(key, out var material)) return material;
        return _materials[key] = new StandardMaterial3D
        {
            AlbedoColor = colour, Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
    }

    private static BlockPos Lowest(IEnumerable<BlockPos> spaces)
    {
        var all = spaces.ToList();
        // Each axis takes its own minimum, so the result need not be an occupied space. An empty
        // input throws, and both callers pass non-empty lists.
        return new BlockPos(all.Min(s => s.X), all.Min(s => s.Y), all.Min(s => s.Z));
    }

    private static Vector3 Corner(BlockPos p) => new Vector3(p.X, p.Y, p.Z) * Size;
    /// <summary>
    /// Example: (1,2,3) gives (0.75, 1.25, 1.75).
    /// </summary>
    private static Vector3 Centre(BlockPos p) => (new Vector3(p.X, p.Y, p.Z) + Vector3.One * 0.5f) * Size;
}
