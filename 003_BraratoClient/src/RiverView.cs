using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Display;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The rivers you are walking over: the far run's points gathered out of every tile that holds
/// some, and turned into a ribbon each. Rebuilt around you as you move.
///
/// Every point keeps the course it drew, and a point repeated from the edge of the tile beside is
/// taken once.
/// </summary>
public partial class RiverView : Node3D
{
    /// <summary>How far out the ribbons are built.</summary>
    private const float BuildMetres = 700f;

    /// <summary>The eye has to walk this far before the ribbons are built again.</summary>
    private const float RebuildMetres = 120f;

    private const double GatherEvery = 0.75;

    private readonly Dictionary<FarTileKey, FarRiverPoint[]> _tiles = new();
    private readonly List<MeshInstance3D> _pieces = new();

    private GameClient? _client;
    private ChunkRenderer? _renderer;
    /// <summary>
    /// Queries read this whole reference and never change it here, so each query sees either the
    /// old set or the new one.
    /// </summary>
    private volatile RiverRibbons? _ribbons;

    private HashSet<(int Course, int Index)> _gathered = new();
    private Dictionary<(int Course, int Index), FarRiverPoint> _points = new();
    private bool _changed, _rebuild;
    private Vector2 _builtAt = new(float.NaN, float.NaN);
    private double _now, _nextGather;
    private Texture2D? _mask;
    private Vector2 _maskOrigin;

    /// <summary>Every point held, ordered by course and then by index.</summary>
    public IReadOnlyList<FarRiverPoint> Points { get; private set; } = Array.Empty<FarRiverPoint>();

    /// <summary>Bind to the client and its one renderer before either is ready.</summary>
    public void Initialize(GameClient client, ChunkRenderer renderer)
    {
        _client = client;
        _renderer = renderer;
    }

    /// <summary>
    /// One tile's rivers, newest overwriting the last.
    /// <para>This only stores: <see cref="Gather"/> reads the tiles at its next turn.</para>
    /// </summary>
    public void SetTile(FarTileKey key, FarRiverPoint[] points)
    {
        // An empty tile that was never held would change nothing, so it is not stored and no
        // gather is asked for.
        if (points.Length == 0 && !_tiles.ContainsKey(key))
            return;
        _tiles[key] = points;
        _changed = true;
    }

    /// <summary>
    /// Out of the view: the tile's points are dropped at the next gather.
    /// </summary>
    public void ClearTile(FarTileKey key)
    {
        // A change is only flagged when a held tile was really removed.
        _changed |= _tiles.Remove(key);
    }

    /// <summary>Whether the drawn rivers hold one over the point.</summary>
    public bool Covers(int x, int z, int top) => _ribbons?.Covers(x, z, top) ?? false;

    /// <summary>The drawn run's word at a point, or none when no river is near it.</summary>
    public RiverRibbons.RiverHere? At(float x, float z, float beyond) => _ribbons?.At(x, z, beyond);

    /// <summary>How calm the water over the point is: 1 where no rivers are drawn.</summary>
    public float Calm(float x, float z) => _ribbons?.Calm(x, z) ?? 1f;

    /// <summary>The water changed: build the ribbons again.</summary>
    public void SetWater() => _rebuild = true;

    /// <summary>
    /// Where the range the relief leaves alone ends: a texture and its origin, handed to the river
    /// water so rivers and sea have one edge.
    /// </summary>
    public void SetMask(Texture2D? mask, Vector2 origin)
    {
        _mask = mask;
        _maskOrigin = origin;
        if (_renderer!.WaterVariant("RIVER_RIBBON") is { } water)
        {
            water.SetShaderParameter("drawn", mask);
            water.SetShaderParameter("drawn_origin", origin);
        }
    }

    public override void _Process(double delta)
    {
        _now += delta;
        // Gathers run at most once every GatherEvery seconds. Changes that arrive in between stay
        // flagged and are taken together.
        if (_changed && _now >= _nextGather)
        {
            _changed = false;
            _nextGather = _now + GatherEvery;
            Gather();
        }
        // Gathering goes on before the client is ready; only building waits for it.
        if (!_client!.IsReady) return;

        var eye = _client.LocalBody.EyePosition;
        var at = new Vector2(eye.X, eye.Z);
        // A NaN position means nothing was built yet, so the first ready frame always builds.
        if (!_rebuild && !float.IsNaN(_builtAt.X) && at.DistanceTo(_builtAt) <= RebuildMetres)
            return;

        _rebuild = false;
        _builtAt = at;
        Build(at);
    }

    /// <summary>
    /// The points of every held tile, a repeat taken once. The dedup key keeps the course, so a
    /// point of one course is not taken for one of another.
    ///
    /// <para>Only when the set of points actually changed; the area around the points that came or
    /// went is redrawn.</para>
    /// </summary>
    private void Gather()
    {
        var points = new Dictionary<(int Course, int Index), FarRiverPoint>();
        foreach (var tile in _tiles.Values)
            foreach (var point in tile)
                points.TryAdd((point.Course, point.Index), point);

        var keys = points.Keys.ToHashSet();
        // Only the keys are compared, so a point sent again with the same course and index but
        // other values is not a change.
        if (keys.SetEquals(_gathered)) return;

        // The fresh list holds both points that came and points that went. The ones that went are
        // read from the old map, so this must run before the map is replaced.
        var fresh = keys.Except(_gathered).Select(k => points[k]).Concat(_gathered.Except(keys).Select(k => _points[k])).ToList();

        _gathered = keys;
        _points = points;
        Points = [.. points.Values.OrderBy(p => p.Course).ThenBy(p => p.Index)];
        // With no points, the ribbons are null and the queries fall back to no cover, no river and
        // calm 1.
        _ribbons = Points.Count > 0 ? new RiverRibbons(Points) : null;
        _rebuild = true;

        if (fresh.Count > 0)
        {
            // The redraw box is the fresh points' extent plus 80 sideways and 12 up and down.
            // Points with X from 100 to 300 redraw X from 20 to 380.
            var pad = 80;
            int x0 = (int)fresh.Min(p => p.X) - pad, z0 = (int)fresh.Min(p => p.Z) - pad;
            int x1 = (int)fresh.Max(p => p.X) + pad, z1 = (int)fresh.Max(p => p.Z) + pad;
            int y0 = (int)fresh.Min(p => p.Level) - 12, y1 = (int)fresh.Max(p => p.Level) + 12;
            _renderer!.Redraw(x0, z0, x1, z1, y0, y1);
        }

        GD.Print(FormattableString.Invariant(
            $"Rivers: {Points.Count} points from {_tiles.Count(t => t.Value.Length > 0)} far tiles, {_ribbons?.Runs ?? 0} ribbons."));
    }

    private void Build(Vector2 eye)
    {
        // Old pieces are freed before the early return, so rivers that are gone stop being drawn.
        foreach (var piece in _pieces)
        {
            piece.QueueFree();
            piece.Mesh?.Dispose();
        }
        _pieces.Clear();

        if (_renderer!.WaterVariant("RIVER_RIBBON") is not { } material || _ribbons is not { IsEmpty: false } ribbons)
            return;

        // The sea's mask is not inherited past a shader's edge, which is what a ribbon is.
        if (_mask != null)
        {
            material.SetShaderParameter("drawn", _mask);
            material.SetShaderParameter("drawn_origin", _maskOrigin);
        }

        var blocks = _client!.Blocks;
        var water = blocks.ByKey("water");
        var colour = new Color(water.ColorRgba.X, water.ColorRgba.Y, water.ColorRgba.Z, 1f);
        const float Here = 0.5f;

        // Pieces works in half-metre units: a 700 m reach is passed as 1400.
        foreach (var (at, surface) in ribbons.Pieces(eye.X / Here, eye.Y / Here, BuildMetres / Here, 48))
        {
            var piece = new MeshInstance3D
            {
                Mesh = SurfaceArrays.From(surface, colour, water.Id).ToArrayMesh(),
                MaterialOverride = material,
                Position = new Vector3(at.X, at.Y, at.Z),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(piece);
            _pieces.Add(piece);
        }
    }
}
