/*
 * Keeps one scene-graph prop per station block in the loaded chunks, and rebuilds, swings or frees
 * it as chunk models, block edits and smoke updates arrive. SetChunk matches a chunk's station
 * list against the views it already holds. Add, Refresh and Swing all end in Dress, which uses
 * LookOf to read the neighbouring blocks and pick facing, mirroring, openness and a dressing spot,
 * then builds a fresh root node. A block edit refreshes every view near enough to have read that
 * block, and a smoke update re-runs Light on every view. Each frame, _Process pushes the night
 * glow, flickers fire lights and eases leaf swings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>Props for the stations in the loaded chunks: body, cap, swinging leaves, goods, dressings, glow and fire light.</summary>
public partial class StationViews : Node3D
{
    /// <summary>
    /// World units per block; Dress multiplies block coordinates by it, so block (3, 2, 0) gets its
    /// root at (1.75, 1, 0.25).
    /// </summary>
    private const float Size = 0.5f;
    /// <summary>
    /// Visibility range ends: bodies, caps and lone dressings stay drawn out to BodyRange, while
    /// goods, leaf tops, fire and partnered dressings vanish beyond DetailRange.
    /// </summary>
    private const float BodyRange = 150f;
    private const float DetailRange = 50f;
    private const float LightFadeBegins = 60f;
    /// <summary>
    /// Most laid-stone blocks LookOf will climb above a station when looking for the top of its
    /// chimney.
    /// </summary>
    private const int ChimneyBlocks = 4;
    // The four sides, offset on x and z.
    private static readonly (int X, int Z)[] Sides = { (0, 1), (1, 0), (0, -1), (-1, 0) };

    private const int LeafBlocks = 3;
    /// <summary>
    /// Length of a leaf swing, which _Process eases from the old angle to the model's LeafTurn.
    /// </summary>
    private const float SwingSeconds = 0.4f;

    private static readonly Color FireLightColour = new(1f, 0.62f, 0.32f, 1f);

    /// <summary>
    /// One view per station block that has a model; positions whose block has no StationModel get
    /// no entry.
    /// </summary>
    private readonly Dictionary<BlockPos, View> _views = new();
    /// <summary>
    /// The positions last passed to SetChunk for each chunk, so that later calls and ClearChunk can
    /// drop views that are gone.
    /// </summary>
    private readonly Dictionary<ChunkPos, HashSet<BlockPos>> _byChunk = new();
    /// <summary>
    /// Only positions whose smoke is not None; Light reads a missing entry as None.
    /// </summary>
    private readonly Dictionary<BlockPos, SmokeKind> _burning = new();
    /// <summary>
    /// Views that currently own a fire light, flickered each frame.
    /// </summary>
    private readonly HashSet<View> _lit = new();
    /// <summary>
    /// Views in the middle of a leaf swing; _Process removes each one when its swing ends.
    /// </summary>
    private readonly HashSet<View> _swinging = new();
    // The night glow, as it was last set.
    private float _glow = 0.25f;

    /// <summary>The glow last handed to the materials; -1 until a draw says otherwise, so the first draw cannot match it.</summary>
    private float _glowShown = -1f;

    /// <summary>
    /// Set by Initialize; every block lookup goes through it, so Initialize must run before chunks
    /// or events arrive.
    /// </summary>
    private GameClient? _client;
    /// <summary>
    /// Seconds of _Process time added up, used as the clock for the flicker.
    /// </summary>
    private double _time;

    public void Initialize(GameClient client)
    {
        _client = client;
        client.BlockChanged += OnBlockChanged;
        client.SmokeChanged += OnSmokeChanged;
        client.ColumnUnloaded += ClearColumn;
    }

    /// <summary>
    /// Matches a chunk's station views to its new model list: unchanged blocks are refreshed, a
    /// leafed station that becomes another leafed station swings, and any other block is rebuilt.
    /// </summary>
    public void SetChunk(ChunkPos chunk, IReadOnlyList<ModelledBlock> models) {
        // Nothing to show and nothing held for this chunk, so there is nothing to do.
        if (models.Count == 0 && !_byChunk.ContainsKey(chunk)) {
            return;
        }

        var origin = chunk.Origin;
        var now = new HashSet<BlockPos>();

        foreach (var model in models) {
            var b = origin.Offset(model.X, model.Y, model.Z);
            now.Add(b);
            // Same block as before, so only the neighbours can have changed the look.
            if (_views.TryGetValue(b, out var view) && view.Block == model.Block) {
                Refresh(b);
            }
            else if (view is { Model.Leaf: not null } && StationModels.For(_client!.Blocks[model.Block].Key) is { Leaf: not null } swung) {
                // Both the old and the new model have a leaf, so the view is kept and its leaf
                // turns from the current angle to the new LeafTurn rather than jumping.
                Swing(b, view, model.Block, swung);
            }
            else {
                // Remove does nothing where no view exists, and Add makes none where the block has
                // no model.
                Remove(b);
                Add(b, model.Block);
            }
        }

        // Positions that were in the chunk before but are missing from this list lose their views.
        if (_byChunk.TryGetValue(chunk, out var before))
        {
            foreach (var gone in before.Where(p => !now.Contains(p)))
            {
                Remove(gone);
            }
        }

        if (now.Count > 0)
        {
            _byChunk[chunk] = now;
        }
        else
        {
            _byChunk.Remove(chunk);
        }
    }

    /// <summary>
    /// Frees every view recorded for the chunk and forgets the chunk.
    /// </summary>
    public void ClearChunk(ChunkPos chunk)
    {
        if (_byChunk.Remove(chunk, out var positions))
        {
            foreach (var pos in positions)
            {
                Remove(pos);
            }
        }
    }

    /// <summary>
    /// Only stored here; _Process hands it to the materials on the next frame that has views.
    /// </summary>
    public void SetNightGlow(float glow) => _glow = glow;

    /// <summary>Where smoke rises from a station, in world space, or null where it gives none.</summary>
    public Vector3? SmokeFrom(BlockPos station) {
        // Stations with no view give no smoke point.
        if (!_views.TryGetValue(station, out var view)) {
            return null;
        }

        // An open station with an upper smoke point uses it; Root.Transform carries facing and
        // mirroring, so the point turns with the prop.
        if (view.Look.Open && view.Model.UpperSmoke is { } upper) {
            return view.Root.Transform * upper;
        }

        // Otherwise only an unpartnered station with a placed dressing, in practice the chimney
        // top, smokes from a quarter unit above that dressing.
        return view.Model.Partner == StationPartner.None
            && view.Model.Dressing is not null && view.Look.Dressing is { } at
                ? view.Root.Transform * (at + new Vector3(0f, 0.25f, 0f))
                : null;
    }

    /// <summary>
    /// ToList copies the matching keys first, because ClearChunk removes entries from _byChunk
    /// during the loop.
    /// </summary>
    private void ClearColumn(int x, int z) {
        _byChunk.Keys.Where(chunk => chunk.X == x && chunk.Z == z).ToList().ForEach(ClearChunk);
    }

    public override void _Process(double delta) {
        // Pushes the glow only when it has changed and some view exists; a glow set while no views
        // exist waits until one appears.
        if (_views.Count > 0 && _glow != _glowShown) {
            ModelMaterials.SetNightGlow(_glowShown = _glow);
        }

        _time += delta;

        foreach (var view in _lit) {
            if (view.Light is not { } light) {
                continue;
            }

            // Phase is random for each view, so lights next to each other do not flicker together.
            var t = (float)_time + view.Phase;
            // Three sines around 0.88 keep the factor roughly between 0.75 and 1.01 of the view's
            // LightEnergy.
            var flicker = 0.88f
                + 0.06f * Mathf.Sin(t * 8.1f)
                + 0.04f * Mathf.Sin(t * 19.7f + 1.3f)
                + 0.03f * Mathf.Sin(t * 2.1f + SwingSeconds);
            light.LightEnergy = view.LightEnergy * flicker;
        }

        foreach (var view in _swinging) {
            // SwingTime is clamped at SwingSeconds, so the last frame lands exactly on LeafTurn.
            view.SwingTime = Math.Min(SwingSeconds, view.SwingTime + (float)delta);
            var f = view.SwingTime / SwingSeconds;
            // Smoothstep: halfway through (f = 0.5) the leaf has covered 0.5 of its turn, but at f
            // = 0.25 it has covered only about 0.16, so it starts and stops gently.
            var eased = f * f * (3f - 2f * f);
            view.LeafAngle = Mathf.Lerp(view.SwingFrom, view.Model.LeafTurn, eased);
            if (view.Leaf is { } leaf) {
                leaf.Rotation = new Vector3(0f, Mathf.DegToRad(view.LeafAngle), 0f);
            }
        }

        // Removed after the loop, since a HashSet cannot be changed while it is being enumerated.
        _swinging.RemoveWhere(view => view.SwingTime >= SwingSeconds);
    }

    /// <summary>
    /// Creates and dresses a view with its leaf already at LeafTurn, so a new station does not
    /// swing.
    /// </summary>
    private void Add(BlockPos at, ushort block)
    {
        var model = StationModels.For(_client!.Blocks[block].Key);
        if (model is null)
        {
            return;
        }

        var view = new View(block, model)
        {
            Phase = Godot.GD.RandRange(0, 100),
            LeafAngle = model.LeafTurn,
        };
        _views[at] = view;
        Dress(at, view, LookOf(at, model));
    }

    /// <summary>
    /// Frees the prop and drops the view from the per-frame sets, so _Process stops touching its
    /// nodes.
    /// </summary>
    private void Remove(BlockPos at)
    {
        if (!_views.Remove(at, out var view))
        {
            return;
        }

        view.Root.QueueFree();
        _lit.Remove(view);
        _swinging.Remove(view);
    }

    /// <summary>
    /// Keeps the old Leaf node and starts the swing from its current angle; Refresh rebuilds only
    /// when the look changed, otherwise _Process turns the same node.
    /// </summary>
    private void Swing(BlockPos at, View view, ushort block, StationModel model) {
        view.Block = block;
        view.Model = model;
        view.SwingFrom = view.LeafAngle;
        view.SwingTime = 0;
        _swinging.Add(view);
        Refresh(at);
    }

    /// <summary>
    /// Cheap when nothing changed: Look is a record struct, so equal facing, mirror, openness and
    /// dressing mean no rebuild.
    /// </summary>
    private void Refresh(BlockPos at)
    {
        if (!_views.TryGetValue(at, out var view))
        {
            return;
        }

        var look = LookOf(at, view.Model);
        if (look != view.Look)
        {
            // The old root is queued for freeing before Dress builds the new one, so the old fire
            // light goes with it.
            view.Root.QueueFree();
            Dress(at, view, look);
        }
    }

    /// <summary>
    /// Builds a fresh root node for the view from its model and look, then applies the current fire
    /// state.
    /// </summary>
    private void Dress(BlockPos at, View view, Look look)
    {
        var model = view.Model;
        // Facing counts quarter turns about Up and uses the same index as Sides; mirroring flips
        // local x after that turn.
        var basis = new Basis(Vector3.Up, look.Facing * Mathf.Pi / 2f);
        if (look.Mirror)
        {
            basis *= Basis.FromScale(new Vector3(-1f, 1f, 1f));
        }

        // The root sits at the centre of the block in x and z and at its floor in y.
        var root = new Node3D
        {
            Name = $"Station_{at.X}_{at.Y}_{at.Z}",
            Transform = new Transform3D(basis, new Vector3((at.X + 0.5f) * Size, at.Y * Size, (at.Z + 0.5f) * Size)),
        };
        root.AddChild(Part(model.Body, model.Range, true));

        // An open station gets its upper part and a covered one its capped part; either may be
        // missing.
        if ((look.Open ? model.Upper : model.Capped) is { } top)
        {
            root.AddChild(Part(top, BodyRange, true));
        }

        // Cleared first, so a model without a leaf leaves no stale node for _Process to turn.
        view.Leaf = null;
        if (model.Leaf is { } leaf)
        {
            view.Leaf = new Node3D
            {
                Name = "Leaf",
                Position = model.Hinge,
                Rotation = new Vector3(0f, Mathf.DegToRad(view.LeafAngle), 0f),
            };
            view.Leaf.AddChild(Part(leaf, model.Range, true));
            if (look.Open && model.LeafTop is { } leafTop)
            {
                view.Leaf.AddChild(Part(leafTop, DetailRange, false));
            }

            root.AddChild(view.Leaf);
        }

        // Goods show only when the station is open.
        if (look.Open && model.Goods is { Length: > 0 } goods)
        {
            // Hashing the position picks the same goods every rebuild; for (1, 0, 0) with three
            // goods, 73856093 % 3 gives index 2.
            var pick = (uint)(at.X * 73856093 ^ at.Y * 19349663 ^ at.Z * 83492791) % (uint)goods.Length;
            root.AddChild(Part(goods[pick], DetailRange, false));
        }

        // This glow light is fixed and never flickers; it fades out from 60 to 75 units away.
        if (model.Light is { } glow)
        {
            root.AddChild(new OmniLight3D
            {
                Name = "Glow",
                LightColor = glow.Colour,
                LightEnergy = glow.Energy,
                LightSpecular = 0.3f,
                OmniRange = glow.Range,
                ShadowEnabled = false,
                Position = glow.At,
                DistanceFadeEnabled = true,
                DistanceFadeBegin = LightFadeBegins,
                DistanceFadeLength = 15f,
            });
        }

        // An unpartnered dressing, the chimney top, is drawn far and casts shadows; a partnered
        // one counts as small detail.
        if (look.Dressing is { } dressingAt && model.Dressing is { } dressing)
        {
            var part = Part(
                dressing,
                model.Partner == StationPartner.None ? BodyRange : DetailRange,
                model.Partner == StationPartner.None);
            part.Position = dressingAt;
            root.AddChild(part);
        }

        view.Root = root;
        view.Look = look;
        // The old fire and light went with the old root, so the view drops them and leaves _lit
        // until Light adds a new light.
        view.Fire = null;
        view.Light = null;
        _lit.Remove(view);

        if (model.Fire is { } fire)
        {
            view.Fire = Part(fire, DetailRange, false);
            root.AddChild(view.Fire);
        }

        AddChild(root);
        // Re-applies the burning state for this position to the new fire part.
        Light(at, view);
    }

    /// <summary>
    /// Builds one mesh instance that fades itself out over the last tenth of its range.
    /// </summary>
    private static MeshInstance3D Part(ArrayMesh mesh, float range, bool shadows) => new()
    {
        Mesh = mesh,
        CastShadow = shadows ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off,
        VisibilityRangeEnd = range,
        VisibilityRangeEndMargin = range / 10f,
        VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self,
    };

    /// <summary>
    /// Works out facing, mirror, openness and dressing spot from neighbouring blocks, according to
    /// the kind of partner the model needs.
    /// </summary>
    private Look LookOf(BlockPos at, StationModel model)
    {
        // A station counts as open when the block above it is air.
        var wicketed = IsAir(at.Offset(0, 1, 0));

        switch (model.Partner)
        {
            case StationPartner.LaidStone:
            case StationPartner.Anvil:
            case StationPartner.Water:
                // Takes the first side, in Sides order, whose block fits the partner: laid stone,
                // laid stone or an anvil, or a liquid.
                var fills = SideWhere(at, type => model.Partner switch
                {
                    StationPartner.Anvil => IsLaidStone(type) || type.Key == "hald_anvil",
                    StationPartner.Water => type.IsLiquid,
                    _ => IsLaidStone(type),
                });
                // No partner beside it, so the station just faces an open side.
                if (fills is not int against)
                {
                    return new Look(OpenSide(at), false, wicketed, null);
                }

                var (facing, mirrored) = Beside(at, against);
                var (fx, fz) = Sides[against];
                // The dressing appears only for non-water partners whose laid-stone block has air
                // above it.
                return new Look(
                    facing,
                    mirrored,
                    wicketed,
                    model.Partner != StationPartner.Water && IsLaidStone(Type(at.Offset(fx, 0, fz))) && IsAir(at.Offset(fx, 1, fz))
                        ? new Vector3(0.5f, 0.5f, 0f)
                        : null);

            case StationPartner.Forge:
                return new Look(
                    SideWhere(at, type => type.Key == "forge") ?? OpenSide(at),
                    false,
                    wicketed,
                    null);

            case StationPartner.Fixed:
                return new Look(0, false, wicketed, null);

            // Lies along whichever axis has a neighbour of the same block id: x neighbours or no
            // neighbours give facing 0, and z neighbours alone give facing 1.
            case StationPartner.Row:
                var medium = Type(at).Id;
                var x = Type(at.Offset(1, 0, 0)).Id == medium || Type(at.Offset(-1, 0, 0)).Id == medium;
                var z = Type(at.Offset(0, 0, 1)).Id == medium || Type(at.Offset(0, 0, -1)).Id == medium;
                return new Look(!x && z ? 1 : 0, false, wicketed, null);

            case StationPartner.Gate:
                return GateLook(at);

            case StationPartner.Furnace:
                // Faces toward the nearest furnace, along whichever axis its offset is larger,
                // with ties going to x.
                var hearth = NearestFurnace(at);
                if (hearth is not BlockPos h) {
                    return new Look(OpenSide(at), false, wicketed, null);
                }

                var far = h.X - at.X;
                var wide = h.Z - at.Z;
                var x2 = far;
                // For a furnace at offset (-2, 0, 1), |x| >= |z| and x < 0 give side 3, the -x
                // side.
                var side = Math.Abs(x2) >= Math.Abs(wide) ? x2 > 0 ? 1 : 3 : wide > 0 ? 0 : 2;
                var (partner, flipped) = Beside(at, side);
                // A door dressing needs the furnace on the same level exactly two blocks away
                // along one axis, with air in the block between them.
                var door = h.Y == at.Y && ((far is -2 or 2 && wide == 0) || (far == 0 && wide is -2 or 2));
                return new Look(
                    partner,
                    flipped,
                    wicketed,
                    door && IsAir(at.Offset(Sides[side].X, 0, Sides[side].Z)) ? new Vector3(0.5f, 0f, 0f) : null);
        }

        // Partnerless models without a dressing just face an open side.
        if (model.Dressing is null)
        {
            return new Look(OpenSide(at), false, wicketed, null);
        }

        // Climbs up to ChimneyBlocks of laid stone; with two above and air over them, rise is 2
        // and the dressing sits at local y 1.5, the top of that stack.
        var rise = 0;
        while (rise < ChimneyBlocks && IsLaidStone(Type(at.Offset(0, rise + 1, 0)))) {
            rise++;
        }

        return new Look(
            OpenSide(at),
            false,
            wicketed,
            IsAir(at.Offset(0, rise + 1, 0)) ? new Vector3(0f, (rise + 1) * 0.5f, 0f) : null);
    }

    /// <summary>
    /// Gate blocks pair with a neighbouring gate and face across the pair, toward the side where
    /// the ground holds.
    /// </summary>
    private Look GateLook(BlockPos at) {
        // For gates, open means no gate stacked above.
        var wicketed = !IsGate(Type(at.Offset(0, 1, 0)));

        // The grounded one.
        var feet = at;
        // Walks down through at most three gate blocks to reach the lowest one.
        for (var fallen = 0; fallen < 3 && IsGate(Type(feet.Offset(0, -1, 0))); feet = feet.Offset(0, -1, 0), fallen++) {
        }

        // The first side of that lowest block that has a gate gives the direction of the partner
        // post.
        if (SideWhere(feet, IsGate) is not int side) {
            return new Look(OpenSide(at), false, wicketed, null);
        }

        var posts = new[] { feet, feet.Offset(Sides[side].X, 0, Sides[side].Z) };
        // A facing is grounded when either post has a solid block below its neighbour on that
        // side.
        bool Grounded(int seat) => posts.Any(f => Type(f.Offset(Sides[seat].X, -1, Sides[seat].Z)).IsSolid);
        // The two sides at right angles to the pair, in ascending index order.
        var first = Math.Min((side + 1) % 4, (side + 3) % 4);
        var second = Math.Max((side + 1) % 4, (side + 3) % 4);
        // Prefers the lower-indexed side unless only the other one is grounded.
        var facing = Grounded(first) || !Grounded(second) ? first : second;
        // With the partner on side 0 and facing 1, (1 + 3) % 4 is 0, so the gate is mirrored; with
        // facing 3 it is not.
        return new Look(facing, side == (facing + 3) % 4, wicketed, null);
    }

    private static bool IsGate(BlockType type) => StationModels.For(type.Key) is { Partner: StationPartner.Gate };

    /// <summary>
    /// Picks one of the two sides at right angles to the partner, taking the first in index order
    /// with air in front; turn means mirrored.
    /// </summary>
    private (int Facing, bool Mirror) Beside(BlockPos at, int partner) {
        var clear = (partner + 3) % 4;
        var turn = (partner + 1) % 4;
        for (var i = 0; i < 4; i++)
        {
            if (i != clear && i != turn)
            {
                continue;
            }

            var (x, z) = Sides[i];
            if (IsAir(at.Offset(x, 0, z)))
            {
                return (i, i == turn);
            }
        }

        // Neither side is air, so it falls back to the lower index; for partner 0 that is side 1,
        // mirrored.
        return Math.Min(clear, turn) != clear ? (turn, true) : (clear, false);
    }

    /// <summary>
    /// First side in Sides order with air beside it, or 0 when the station is enclosed.
    /// </summary>
    private int OpenSide(BlockPos at)
    {
        for (var i = 0; i < 4; i++)
        {
            var (x, z) = Sides[i];
            if (IsAir(at.Offset(x, 0, z)))
            {
                return i;
            }
        }

        return 0;
    }

    /// <summary>
    /// First side in Sides order whose neighbouring block passes the test, or null.
    /// </summary>
    private int? SideWhere(BlockPos at, Func<BlockType, bool> wanted)
    {
        for (var i = 0; i < 4; i++)
        {
            var (x, z) = Sides[i];
            if (wanted(Type(at.Offset(x, 0, z))))
            {
                return i;
            }
        }

        return null;
    }

    /// <summary>
    /// Searches a 5 by 3 by 5 box, excluding the station itself, for the furnace with the smallest
    /// squared distance.
    /// </summary>
    private BlockPos? NearestFurnace(BlockPos at)
    {
        BlockPos? nearest = null;
        var distance = int.MaxValue;
        for (var y2 = -1; y2 <= 1; y2++)
        {
            for (var y1 = -2; y1 <= 2; y1++)
            {
                for (var x = -2; x <= 2; x++)
                {
                    var far = x * x + y2 * y2 + y1 * y1;
                    // The strict comparison keeps the first one found on ties, which means the
                    // lowest y offset, then z, then x.
                    if (far > 0 && far < distance && Type(at.Offset(x, y2, y1)).Key == "furnace")
                    {
                        nearest = at.Offset(x, y2, y1);
                        distance = far;
                    }
                }
            }
        }

        return nearest;
    }

    /// <summary>
    /// Maps the world's block id at a position to its registered type.
    /// </summary>
    private BlockType Type(BlockPos at) => _client!.Blocks[_client.World.GetBlock(at)];

    private bool IsAir(BlockPos at) => Type(at).Kind == BlockKind.AirlikeNonSolid;

    private static bool IsLaidStone(BlockType type) => type.Key == "dry_stone" || type.Key.StartsWith("laid_", StringComparison.Ordinal);

    /// <summary>
    /// Refreshes looks around an edited block, since LookOf reads neighbours and a station's own
    /// block list does not change.
    /// </summary>
    private void OnBlockChanged(BlockPos changed, ushort block)
    {
        // No views means no looks to refresh.
        if (_views.Count == 0)
        {
            return;
        }

        // Refreshes every station up to two blocks away sideways, from five below to four above the
        // change. That span covers the chimney stack, the gate walk and the furnace search that
        // read nearby blocks.
        for (var y = -4; y <= 5; y++)
        for (var z = -2; z <= 2; z++)
        for (var x = -2; x <= 2; x++)
        {
            Refresh(changed.Offset(x, -y, z));
        }
    }

    /// <summary>
    /// Rebuilds the burning map from the client's smoke table, then re-lights every view to match
    /// it.
    /// </summary>
    private void OnSmokeChanged()
    {
        _burning.Clear();
        foreach (var (at, kind) in _client!.Smoke) {
            if (kind != SmokeKind.None) {
                _burning[at] = kind;
            }
        }

        foreach (var (at, view) in _views) {
            Light(at, view);
        }
    }

    /// <summary>
    /// Applies the burning state at this position to the view's fire part and fire light; views
    /// without a fire part are ignored.
    /// </summary>
    private void Light(BlockPos at, View view)
    {
        if (view.Fire is not { } fire) {
            return;
        }

        // A position missing from _burning reads as None, which is the enum default.
        var smoke = _burning.GetValueOrDefault(at);
        fire.MaterialOverride = smoke switch
        {
            SmokeKind.None => null,
            SmokeKind.Pale => ModelMaterials.CoalsDim,
            _ => ModelMaterials.CoalsLit,
        };
        // An existing light picks up the new energy on the next frame, because _Process scales
        // view.LightEnergy each time.
        view.LightEnergy = smoke == SmokeKind.Pale ? 0.35f : 0.9f;

        if (smoke == SmokeKind.None)
        {
            view.Light?.QueueFree();
            view.Light = null;
            _lit.Remove(view);
        }
        else if (view.Light is null)
        {
            // A light is made only when one is missing, so repeated smoke updates do not stack
            // lights.
            view.Light = new OmniLight3D
            {
                Name = "Fire",
                LightColor = FireLightColour,
                LightEnergy = view.LightEnergy,
                LightSpecular = 0.3f,
                OmniRange = 4,
                ShadowEnabled = false,
                Position = view.Model.FireLight,
            };
            view.Root.AddChild(view.Light);
            _lit.Add(view);
        }
    }

    /// <summary>
    /// State for one station prop; Root and Look are replaced on each Dress, while the leaf angle
    /// and swing fields carry over between rebuilds.
    /// </summary>
    private sealed class View(ushort block, StationModel model)
    {
        public ushort Block { get; set; } = block;

        public StationModel Model { get; set; } = model;

        public Node3D Root { get; set; } = null!;

        public Look Look { get; set; }

        public MeshInstance3D? Fire { get; set; }

        public OmniLight3D? Light { get; set; }

        public float LightEnergy { get; set; }

        public float Phase { get; init; }

        public Node3D? Leaf { get; set; }

        public float LeafAngle { get; set; }

        public float SwingFrom { get; set; }

        public float SwingTime { get; set; }
    }

    /// <summary>What a station looks like: the side it faces, whether it is mirrored, whether it is open, and where its dressing
    /// sits if anywhere.</summary>
    private readonly record struct Look(int Facing, bool Mirror, bool Open, Vector3? Dressing);
}
