using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Interior;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.InteriorLighting;

/// <summary>The interior lighting rig: per-room light sets, per-room reflection probes, per-room state
/// machines, authored strip emission. Owns its lights and probes, and hides the lamps it is given to
/// suppress until it is detached.</summary>
public partial class InteriorLightRig : Node3D
{
    /// <summary>Rooms beyond this distance (plus their 0.5 AABB grow) have every rig light hidden.</summary>
    public const float ActiveRange = 14.0f;
    public const int MaxFillPerRoom = 4;
    public const int MaxWarmPerRoom = 3;
    public const int MaxKeyPerRoom = 2;

    public static readonly Color KeyColor = new Color(0.9f, 0.95f, 1f);
    public static readonly Color FillColor = new Color("dce8ff");
    public static readonly Color WarmColor = new Color("ffd6a0");
    public static readonly Color CombatColor = new Color(1f, 0.62f, 0.25f);
    public static readonly Color EmergencyColor = new Color(1f, 0.16f, 0.1f);

    public int Tier => _tier;
    public int Rooms => _rooms.Count;
    public int LightCount => _rooms.Sum(r => r.Keys.Count + r.Fill.Count + r.Warm.Count);
    public int ShadowedCount => _rooms.Sum(r => r.Keys.Count(k => k.Visible && k.ShadowEnabled));
    public int ProbeCount => _rooms.Count(r => r.Probe != null);
    public Godot.Environment Environment => _env;

    /// <summary>The state each non-player room shows. Assignable, so a caller can point it at whatever
    /// drives the rooms.</summary>
    public Func<int, RoomLightState> StateOf
    {
        get => _stateOf;
        // Assignments are ignored once a --interior-state override is in place, which is why
        // Attach sets the override before raising _devState.
        set => _stateOf = _devState ? _stateOf : value; // an explicit --interior-state freezes the rig
    }
    private Func<int, RoomLightState> _stateOf;
    private bool _devState;
    private Camera3D _cam;
    private Godot.Environment _prevEnv, _env;
    private int _tier;
    private double _time;
    private double _nextCull;
    private Room _eyeRoom;
    private readonly List<Room> _rooms = new();
    private readonly Dictionary<Int3, Room> _byCell = new();
    private readonly List<(Light3D Light, bool Visible)> _suppressed = new();
    private (RoomLight Mode, double At)? _shotPending;
    private readonly HashSet<RoomLight> _shotModes = new();

    private sealed class Room
    {
        public int Slot;
        public readonly List<Int3> Cells = new();
        public Aabb Box;
        public readonly List<SpotLight3D> Keys = new();
        public readonly List<OmniLight3D> Fill = new();
        public readonly List<OmniLight3D> Warm = new();
        public ReflectionProbe Probe;
        public FogVolume Haze;
        public bool Active = true;
        public RoomLight Mode;
        public double ProbeAt;
    }

    // ---------------------------------------------------------------- attach

    public static InteriorLightRig Attach(Node3D frame, ShipGrid grid, InteriorGrid g, Node3D visual,
        Camera3D cam, IEnumerable<Light3D> suppress = null)
    {
        var rig = new InteriorLightRig { Name = "InteriorLightRig" };
        frame.AddChild(rig);
        rig._tier = InteriorLook.Tier;
        // Screens attach before the --interior-rig-off exit, so they appear at any tier and even
        // with the rig off.
        InteriorScreens.Attach(rig, frame, grid, visual, rig); // screen glass, any tier
        // With the rig off, no lamps are suppressed and the camera environment is left alone.
        if (Args.Has("--interior-rig-off")) return rig;
        rig.Build(frame, grid, g, visual);
        rig.AttachRoomStyles(visual, grid);
        var dev = Args.Get("--interior-state");
        if (dev != null && Enum.TryParse<RoomLight>(dev, true, out var mode))
        {
            // This must come before _devState is set, or the setter would drop this function.
            rig.StateOf = _ => new RoomLightState(mode, Args.Has("--interior-nopower"), 0);
            rig._devState = true;
        }
        foreach (var l in suppress ?? Array.Empty<Light3D>())
        {
            // The prior visibility is kept so Detach or _ExitTree can put each lamp back as it
            // was.
            rig._suppressed.Add((l, l.Visible));
            l.Visible = false;
        }
        if (cam != null)
        {
            rig._cam = cam;
            rig._prevEnv = cam.Environment;
            rig._env = InteriorLook.Create(cam.GetWorld3D()?.Environment, rig._tier);
            rig._env.TonemapExposure = 0.55f; // eased up to 1 in _Process
            cam.Environment = rig._env;
            DisplaySettings.ApplyTo(cam);
        }
        if (Args.Has("--interior-debug"))
            foreach (var room in rig._rooms)
                Log.Info("ilight", $"ILIGHT room {room.Slot} cells {room.Cells.Count} box {room.Box.Position}..{room.Box.End} keys {room.Keys.Count} fill {room.Fill.Count} warm {room.Warm.Count}");
        Log.Info("ilight", $"ILIGHT rig tier {rig._tier}: {rig.Rooms} rooms, {rig.LightCount} lights ({rig._rooms.Sum(r => r.Warm.Count)} warm), {rig.ProbeCount} probes, {rig.EmissiveSurfaces} strip surfaces, max shadowed {InteriorLook.MaxShadowed(rig._tier)}");
        return rig;
    }

    /// <summary>The visible omni lamps of every InteriorDressing under the given roots.</summary>
    public static IEnumerable<Light3D> DressingLights(params Node[] roots)
        => roots.Where(r => r != null)
            .SelectMany(r => r.FindChildren("*", "Node3D", true, false).Prepend(r))
            .OfType<InteriorDressing>().Distinct()
            .SelectMany(d => d.GetChildren().OfType<OmniLight3D>()).Where(l => l.Visible).ToList();

    public void Detach()
    {
        // The environment is restored only while the camera still shows this rig's one, so an
        // environment set by someone else is kept.
        if (_cam != null && GodotObject.IsInstanceValid(_cam) && _cam.Environment == _env) _cam.Environment = _prevEnv;
        foreach (var (light, visible) in _suppressed)
            if (GodotObject.IsInstanceValid(light)) light.Visible = visible;
        _suppressed.Clear();
        RestoreEmissive();
        // QueueFree later triggers _ExitTree, and the lists cleared above make that second pass
        // restore nothing twice.
        QueueFree();
    }

    public override void _ExitTree()
    {
        if (_cam != null && GodotObject.IsInstanceValid(_cam) && _cam.Environment == _env) _cam.Environment = _prevEnv;
        foreach (var (light, visible) in _suppressed.Where(s => GodotObject.IsInstanceValid(s.Light)))
            light.Visible = visible;
        _suppressed.Clear();
        RestoreEmissive();
    }

    // ------------------------------------------------------------- build

    private void Build(Node3D frame, ShipGrid grid, InteriorGrid g, Node3D visual)
    {
        foreach (var m in grid.Modules.Values.Where(m => m.Definition.Walkable).OrderBy(m => m.Slot))
        {
            var room = new Room { Slot = m.Slot };
            // A module keeps its walkable cells if it has any, otherwise only its cells at the
            // lowest Y. Cells are sorted by Y, then X, then Z, so Cells[0] is always a lowest
            // cell; BuildRoom takes the floor height from it and ApplyRoomStyles the style lookup.
            room.Cells.AddRange(m.Cells
                .Where(m.Cells.Any(g.IsWalkable) ? (Func<Int3, bool>)g.IsWalkable
                    : q => m.Cells.All(o => o.Y >= q.Y)) // no walkable cell -> lowest cells
                .OrderBy(q => q.Y).ThenBy(q => q.X).ThenBy(q => q.Z));
            // A module with no cells gets no room and no _byCell entries, so every built room has
            // a Cells[0].
            if (room.Cells.Count == 0) continue;
            var min = Vector3.Inf; var max = -Vector3.Inf;
            foreach (var c in room.Cells)
            {
                var p = InteriorGrid.CellCenter(c);
                // Each cell adds a 2.5 m cube around its centre: one cell gives a 2.5 x 2.5 x 2.5
                // box, and two cells side by side give one 5 m long.
                min = min.Min(p - Vector3.One * 1.25f); max = max.Max(p + Vector3.One * 1.25f);
                // A cell shared by two modules belongs to the later one, which is the higher slot.
                _byCell[c] = room;
            }
            room.Box = new Aabb(min, max - min);
            _rooms.Add(room);
        }

        // Scan in the frame's space: LIGHT_* markers, dressing lamps, and every authored emissive surface.
        var inv = frame.GlobalTransform.AffineInverse();
        var markers = new List<Vector3>(); var warmMarkers = new List<Vector3>();
        var warm = new List<Vector3>();
        Scan(frame, inv, markers, warmMarkers, warm, _emissive);
        // The visual is scanned separately only when it lies outside the frame, so nothing is
        // counted twice.
        if (visual != null && !frame.IsAncestorOf(visual) && visual != frame) Scan(visual, inv, markers, warmMarkers, warm, _emissive);

        foreach (var room in _rooms)
        {
            // Warm lobes: the warm markers when the ship has any, else clusters of the warm strips' vertices.
            List<Vector3> lobes;
            if (warmMarkers.Count > 0)
                lobes = warmMarkers.Where(p => RoomAt(p - new Vector3(0, 0.1f, 0)) == room).ToList();
            else
                lobes = Cluster(warm.Where(p => RoomAt(p) == room), 0.7f);
            var pts = markers.Where(p => RoomAt(p - new Vector3(0f, 0.3f, 0)) == room).ToList();
            BuildRoom(room, pts, lobes);
        }
        BuildEmissive(grid);
    }

    private Room RoomAt(Vector3 local) => _byCell.GetValueOrDefault(InteriorGrid.CellOf(local));

    private static void Scan(Node n, Transform3D toFrame, List<Vector3> markers, List<Vector3> warmMarkers,
        List<Vector3> warm, List<(MeshInstance3D Mesh, int Surface, Material Original)> emissive)
    {
        foreach (var child in n.GetChildren())
        {
            // Skipping here also skips the node's whole subtree, because the recursion is further
            // down.
            if (child is Node3D v && !v.Visible) continue; // hidden panelling doesn't glow
            var name = child.Name.ToString();
            if (child is Node3D nn && name.StartsWith("LIGHT", StringComparison.OrdinalIgnoreCase))
                (name.StartsWith("LIGHT_NICHE", StringComparison.OrdinalIgnoreCase) ||
                 name.StartsWith("LIGHT_WARM", StringComparison.OrdinalIgnoreCase) ? warmMarkers : markers)
                    .Add(toFrame * nn.GlobalPosition);
            if (child is MeshInstance3D mi && mi.Mesh is { } mesh)
            {
                var lt = toFrame * mi.GlobalTransform;
                for (var i = 0; i < mesh.GetSurfaceCount(); i++)
                {
                    if ((mi.GetSurfaceOverrideMaterial(i) ?? mesh.SurfaceGetMaterial(i)) is { } mat
                        && EmissiveKind(mat.ResourceName) >= 0)
                        emissive.Add((mi, i, mat));
                    // A warm strip is both retinted and used as a source of warm lamp positions.
                    if ((mi.GetSurfaceOverrideMaterial(i) ?? mesh.SurfaceGetMaterial(i))?.ResourceName
                            is { } wm && wm.StartsWith("FR_Emit_Warm", StringComparison.Ordinal))
                        foreach (var p in mesh.SurfaceGetArrays(i)[(int)Mesh.ArrayType.Vertex].AsVector3Array())
                            warm.Add(lt * p);
                }
            }
            Scan(child, toFrame, markers, warmMarkers, warm, emissive);
        }
    }

    private static List<Vector3> Cluster(IEnumerable<Vector3> pts, float size)
    {
        var buckets = new Dictionary<Vector3I, (Vector3 Sum, int Count)>();
        foreach (var p in pts)
        {
            // The floor comes before the cast so negative coordinates bucket downward: -0.1 / 0.7
            // lands in bucket -1, not 0.
            var k = (Vector3I)(p / size).Floor();
            var (sum, count) = buckets.GetValueOrDefault(k);
            buckets[k] = (sum + p, count + 1);
        }
        var seen = new HashSet<Vector3I>(); var groups = new List<(Vector3 Centre, int Count)>();
        // Buckets that touch in any of the 26 neighbour directions merge into one group, and
        // starting in sorted order keeps the result the same from run to run. With size 0.7,
        // points at x 0.1 and 0.8 fall in buckets 0 and 1, merge, and give one centre at 0.45.
        foreach (var start in buckets.Keys.OrderBy(k => k.X).ThenBy(k => k.Y).ThenBy(k => k.Z))
        {
            if (!seen.Add(start)) continue;
            var sum = Vector3.Zero; var count = 0;
            var q = new Queue<Vector3I>(new[] { start });
            while (q.Count > 0)
            {
                var k = q.Dequeue();
                sum += buckets[k].Sum; count += buckets[k].Count;
                for (var dx = -1; dx <= 1; dx++) for (var dy = -1; dy <= 1; dy++) for (var dz = -1; dz <= 1; dz++)
                {
                    var o = k + new Vector3I(dx, dy, dz);
                    if (buckets.ContainsKey(o) && seen.Add(o)) q.Enqueue(o);
                }
            }
            groups.Add((sum / count, count));
        }
        // Largest groups come first, so the Take(MaxWarmPerRoom) in BuildRoom keeps the densest
        // lobes.
        return groups.OrderByDescending(o => o.Count).Select(o => o.Centre).ToList();
    }

    /// <summary>Up to <paramref name="max"/> points, greedily the most spread (farthest-point sampling,
    /// starting from the point nearest the centre) so lamps sit apart rather than bunched at one wall.</summary>
    private static List<Vector3> Spread(List<Vector3> pts, int max, Vector3 centre)
    {
        pts = pts.Distinct().ToList();
        return SpreadDistinct(pts, max, centre);
    }

    /// <summary>Same, but the caller removes duplicates first.</summary>
    private static List<Vector3> SpreadDistinct(List<Vector3> pts, int max, Vector3 centre)
    {
        // At or under the limit, the input list is returned as it is.
        if (pts.Count <= max) return pts;
        // Sampling starts at the point nearest the centre, then keeps adding the point farthest
        // from all those already chosen.
        var chosen = new List<Vector3> { pts.OrderBy(v => v.DistanceSquaredTo(centre)).First() };
        while (chosen.Count < max)
            chosen.Add(pts.Where(v => !chosen.Contains(v))
                .OrderByDescending(v => chosen.Min(q => q.DistanceSquaredTo(v))).First());
        return chosen;
    }

    /// <summary>Up to <paramref name="d"/> (at most half the way) along the xz direction from
    /// <paramref name="p"/> toward <paramref name="centre"/>.</summary>
    private static Vector3 Inward(Vector3 p, Vector3 centre, float d)
    {
        // Y is dropped so the lamp only slides horizontally, and within 0.05 m of the centre it
        // stays put rather than normalise a near-zero vector. With d 0.4, a lamp 2 m out moves 0.4
        // m, while one 0.6 m out moves 0.3 m, half the way.
        var v = (centre - p) with { Y = 0 };
        return v.Length() < 0.05f ? p : p + v.Normalized() * Mathf.Min(d, v.Length() * 0.5f);
    }

    private void BuildRoom(Room r, List<Vector3> markers, List<Vector3> warm)
    {
        var c = r.Box.GetCenter();
        var floorY = InteriorGrid.FloorPos(r.Cells[0]).Y;
        var ceilY = floorY + 2.3f; // rig lights hang just under the deck frames
        // A room counts as big with at least four cells or a box over 2.6 m tall; this sets key
        // energy and cone angle and enables haze.
        var big = r.Cells.Count >= 4 || r.Box.Size.Y > 2.6f;

        // Key: a downward spot hung under the ceiling; Cull decides which cast shadows.
        // Two over rooms of three or more cells; energy and angle by the size class.
        var keyPts = Spread(r.Cells.Where(q => q.Y == r.Cells[0].Y).Select(q =>
        { var p = InteriorGrid.CellCenter(q); p.Y = ceilY - 0.12f; return p; }).ToList(), r.Cells.Count >= 3 ? 2 : 1,
            c with { Y = ceilY });
        if (keyPts.Count == 2 && r.Cells.Count < 3) keyPts.RemoveAt(1);
        // This is reached by a two-cell room with both cells on one level, whose single key moves
        // to the box centre.
        if (keyPts.Count == 1 && r.Cells.Count(q => q.Y == r.Cells[0].Y) >= 2)
            keyPts[0] = new Vector3(c.X, ceilY - 0.12f, c.Z); // a single key at the middle, not behind a corner
        foreach (var p in keyPts)
        {
            var l = new SpotLight3D
            {
                Name = $"Key{r.Slot}_{r.Keys.Count}", Position = p,
                LightColor = KeyColor, LightEnergy = big ? 3.4f : 2.8f,
                SpotRange = 4.2f, SpotAngle = big ? 68f : 60f, SpotAngleAttenuation = 1.6f,
                SpotAttenuation = 1.1f, // rolled-off cone, not a hard circle on the floor
                LightSize = 0.18f,
                ShadowEnabled = false, ShadowBlur = 1.6f, ShadowBias = 0.03f, ShadowNormalBias = 1.2f, // spot only
                LightSpecular = 0.7f, LightVolumetricFogEnergy = 1.4f,
            };
            AddChild(l);
            l.Basis = Basis.LookingAt(Vector3.Down, Vector3.Forward); // points straight down, up-axis "forward" stays valid
            l.SetMeta("ilight_energy", l.LightEnergy);
            r.Keys.Add(l);
        }

        // Fill: ceiling point lamps at the room's markers (up to 4), else at cell centres,
        // inset 0.4m toward the room centre. Never shadowed.
        foreach (var p in markers.Count > 0
            ? Spread(markers, MaxFillPerRoom, c)
            : Spread(r.Cells.Select(q => InteriorGrid.CellCenter(q) with { Y = ceilY - 0.25f }).ToList(), MaxFillPerRoom, c))
        {
            var pos = Inward(p, c, 0.4f) - new Vector3(0, 0.15f, 0);
            var o = new OmniLight3D
            {
                Name = $"Fill{r.Slot}_{r.Fill.Count}", Position = pos,
                LightColor = FillColor, LightEnergy = 0.42f, OmniRange = 3.0f, OmniAttenuation = 1.6f,
                LightSpecular = 0.35f, ShadowEnabled = false, // fill never casts
                LightVolumetricFogEnergy = 0.5f,
            };
            AddChild(o);
            o.SetMeta("ilight_energy", o.LightEnergy);
            r.Fill.Add(o);
        }

        // Warm task cones: the room's warm lobes, up to MaxWarmPerRoom. Low energy, never shadowed.
        foreach (var p in InteriorLook.Off("warm") ? Array.Empty<Vector3>().ToList() : warm.Take(MaxWarmPerRoom))
        {
            var pos = Inward(p, c, 0.3f);
            var o = new OmniLight3D
            {
                Name = $"Warm{r.Slot}_{r.Warm.Count}", Position = pos,
                LightColor = WarmColor, LightEnergy = 0.55f, OmniRange = 2.5f, OmniAttenuation = 1.8f,
                LightSpecular = 0.6f, ShadowEnabled = false, LightVolumetricFogEnergy = 0.3f,
            };
            AddChild(o);
            o.SetMeta("ilight_energy", o.LightEnergy);
            r.Warm.Add(o);
        }

        // Reflection probe: per walkable module. Box = the room's cell bounds; origin 1.6m above the floor;
        // first captures staggered room by room.
        if (_tier >= 1 && !InteriorLook.Off("probe"))
        {
            var probe = new ReflectionProbe
            {
                Name = $"Probe{r.Slot}", Position = c,
                Size = r.Box.Size + new Vector3(0.2f, 0.1f, 0.2f),
                BoxProjection = true, Interior = true, UpdateMode = ReflectionProbe.UpdateModeEnum.Once,
                BlendDistance = 0.6f, Intensity = 1.0f,
                OriginOffset = new Vector3(0, floorY + 1.6f - c.Y, 0),
                AmbientMode = ReflectionProbe.AmbientModeEnum.Disabled, // the rig's own ambient fill, not the probe's
                MeshLodThreshold = 4f, MaxDistance = r.Box.Size.Length() + 1f,
            };
            r.Probe = probe; AddChild(probe);
            // First captures come at 0.5 s, 0.7 s, 0.9 s and so on in room order. A later value of
            // 0 marks the capture done, and _Process checks for that.
            r.ProbeAt = 0.5 + _rooms.IndexOf(r) * 0.2;
        }

        // Top tier: a fog volume inside the biggest rooms (their own haze, separate from the global fog).
        if (_tier >= 3 && big)
        {
            var haze = new FogVolume
            {
                Name = $"Haze{r.Slot}", Position = c,
                Size = r.Box.Size - new Vector3(0.3f, 0.3f, 0.3f),
                Shape = RenderingServer.FogVolumeShape.Box,
                Material = new FogMaterial { Density = 0.02f, Albedo = new Color(0.8f, 0.86f, 0.95f), HeightFalloff = 0.4f, EdgeFade = 0.6f },
            };
            r.Haze = haze; AddChild(haze);
        }
    }

    // --------------------------------------------------------------- frame

    public override void _Process(double delta)
    {
        _time += delta;
        // Starting from the 0.55 set in Attach and rising 0.9 per second, exposure reaches 1 after
        // 0.5 s.
        if (_env != null && _env.TonemapExposure < 1f)
            _env.TonemapExposure = Mathf.MoveToward(_env.TonemapExposure, 1f, (float)delta * 0.9f);
        // The eye is taken in the frame's space, where the room boxes live. Light positions live
        // there too, since the rig's own transform is never moved under the frame. Without a
        // camera the origin is used.
        var eye = _cam != null && GodotObject.IsInstanceValid(_cam)
            ? GetParent<Node3D>().GlobalTransform.AffineInverse() * _cam.GlobalPosition : Vector3.Zero;
        if (_time >= _nextCull)
        {
            // Culling runs at most every 0.2 s, and the first frame culls at once because
            // _nextCull starts at 0.
            _nextCull = _time + 0.2;
            Cull(eye);
        }
        foreach (var r in _rooms)
        {
            // Rooms out of range keep whatever state they last showed.
            if (r.Active) ApplyState(r);
            if (r.Probe is { } probe && r.ProbeAt > 0 && _time >= r.ProbeAt)
            {
                r.ProbeAt = 0;
                Recapture(r);
            }
        }
        UpdateEmissive();
        StateShots();
    }

    private void Cull(Vector3 eye)
    {
        // The lookup tries 1.2 m below the eye first and falls back to the eye's own cell.
        _eyeRoom = RoomAt(eye - new Vector3(0, 1.2f, 0)) ?? RoomAt(eye); // room under the camera, with headroom
        foreach (var r in _rooms)
        {
            // The eye room, and any room whose box grown by 0.5 m holds the eye, stays lit even
            // beyond ActiveRange.
            var active = r == _eyeRoom || r.Box.Grow(0.5f).HasPoint(eye) || DistTo(r.Box, eye) < ActiveRange;
            // Visibility is written only when it changes.
            if (active == r.Active) continue;
            r.Active = active;
            foreach (var l in r.Keys.Cast<Light3D>().Concat(r.Fill).Concat(r.Warm)) l.Visible = active;
        }

        // At most N real reflection maps: the room under the camera plus nearest others.
        var maxProbes = InteriorLook.MaxProbes(_tier);
        // The eye room comes first, then rooms by distance to the nearest point of their box;
        // probes past MaxProbes are hidden.
        var probes = _rooms.Where(r => r.Probe != null)
            .OrderBy(r => r == _eyeRoom ? 0 : 1).ThenBy(r => DistTo(r.Box, eye)).ToList();
        for (var i = 0; i < probes.Count; i++)
        {
            var on = i < maxProbes;
            if (probes[i].Probe.Visible == on) continue;
            probes[i].Probe.Visible = on;
            if (on) Recapture(probes[i]); // a baked map reappearing would show the room empty
        }

        // Shadowed lights: sort by distance to the eye, the room under the camera forced first — and
        // emergency rooms forced off.
        var maxShadow = InteriorLook.Off("shadow") ? 0 : InteriorLook.MaxShadowed(_tier);
        // Only active rooms compete. Keys in inactive rooms keep their shadow flag but are hidden,
        // so ShadowedCount leaves them out.
        var spots = _rooms.Where(r => r.Active).SelectMany(r => r.Keys.Select(k => (Light: k, Room: r)))
            .OrderBy(x => x.Room == _eyeRoom ? 0 : 1).ThenBy(x => x.Light.Position.DistanceSquaredTo(eye)).ToList();
        for (var i = 0; i < spots.Count; i++)
        {
            // An emergency room's keys still hold their place in the order, so they use up slots
            // without casting.
            var on = i < maxShadow && spots[i].Room.Mode != RoomLight.Emergency;
            if (spots[i].Light.ShadowEnabled != on) spots[i].Light.ShadowEnabled = on;
        }
    }

    /// <summary>
    /// The distance is zero inside the box.
    /// </summary>
    private static float DistTo(Aabb b, Vector3 p) => (p.Clamp(b.Position, b.End) - p).Length();

    /// <summary>--interior-state-shots=<dir>: writes one PNG per distinct state mode of the room under
    /// the camera, once it has settled.</summary>
    private void StateShots()
    {
        var dir = Args.Get("--interior-state-shots");
        if (dir == null || _eyeRoom == null || _time < 4) return;
        var mode = _eyeRoom.Mode;
        // A mode change before the shot restarts the 1.2 s settle.
        if (_shotPending is { Mode: var m } && m != mode) _shotPending = null;
        // Each mode is saved once per run, and never before 4 s of running.
        if (!_shotModes.Contains(mode) && _shotPending == null) _shotPending = (mode, _time + 1.2); // settle: decals + probe refresh
        if (_shotPending is not { } pending || _time < pending.At) return;
        _shotPending = null;
        _shotModes.Add(mode);
        System.IO.Directory.CreateDirectory(dir);
        // There is one file per mode name, so a later run overwrites it.
        var path = System.IO.Path.Combine(dir, "raid_" + mode.ToString().ToLowerInvariant() + ".png");
        GetViewport().GetTexture().GetImage().SavePng(path);
        Log.Info("ilight", $"ILIGHT shot {path} room {_eyeRoom.Slot} mode {mode} tint {StripTintOf(_eyeRoom.Slot)} shadowed {ShadowedCount} probes live {_rooms.Count(r => r.Probe is { Visible: true })}");
    }

    /// <summary>Puts a room's current state on its lamps and strips: normal shows the room's own style (or the
    /// rig colours), combat turns amber, emergency flickers red, dark or unpowered goes out (an emergency room
    /// without power keeps a faint flicker), and smoke dims everything by up to 30%.</summary>
    private void ApplyState(Room r)
    {
        var st = _stateOf?.Invoke(r.Slot) ?? new RoomLightState(RoomLight.Normal);
        r.Mode = st.Mode;
        var level = st.Mode switch
        {
            RoomLight.Dark => 0f,
            RoomLight.Emergency => Flicker(r.Slot),
            RoomLight.Combat => 0.8f,
            _ => 1f,
        };
        if (st.NoPower) level = st.Mode == RoomLight.Emergency ? level * 0.3f : 0f;
        level *= 1f - 0.3f * Mathf.Clamp(st.Smoke, 0f, 1f);
        var style = _style.TryGetValue(r.Slot, out var s) ? s : ((Color Color, float Energy, bool Fill)?)null;
        Color Lamp(Color own) => st.Mode switch
        {
            RoomLight.Combat => CombatColor,
            RoomLight.Emergency => EmergencyColor,
            _ => style is { Fill: false } sty ? sty.Color : own,
        };
        void Set(Light3D l, Color own, float scale)
        {
            var rest = l.HasMeta("ilight_energy") ? (float)l.GetMeta("ilight_energy") : l.LightEnergy;
            l.LightColor = Lamp(own);
            l.LightEnergy = rest * scale * level;
        }
        var energy = style?.Energy ?? 1f;
        foreach (var k in r.Keys) Set(k, KeyColor, energy);
        foreach (var f in r.Fill) Set(f, FillColor, energy);
        // Warm task lamps are work lights: off in emergency as well as without power.
        foreach (var w in r.Warm) Set(w, WarmColor, st.Mode == RoomLight.Emergency ? 0f : 1f);
        var tint = st.Mode switch
        {
            RoomLight.Combat => CombatColor,
            RoomLight.Emergency => EmergencyColor,
            _ => style is { Fill: false } sty2 ? sty2.Color : Colors.White,
        };
        SetRoomTint(r, tint with { A = level }, st.Mode is RoomLight.Normal or RoomLight.Combat ? level : 0f);
    }

    /// <summary>A hidden map is stale: re-bake by moving the origin by a hair.</summary>
    private static void Recapture(Room r)
    {
        if (r.Probe is not { } p) return;
        // The nudge is toward the box centre: a probe at the centre steps up 1 mm, then back down,
        // so repeated recaptures oscillate instead of drifting.
        p.Position += new Vector3(0, p.Position.Y > r.Box.GetCenter().Y ? -0.001f : 0.001f, 0);
    }

    /// <summary>The emergency flicker: three summed sines, dipping to 0.15 where they peak.
    /// Deterministic in <paramref name="room"/> + time: same frame, same picture.</summary>
    private float Flicker(int room)
    {
        var t = _time * 13.0 + room * 1.7;
        var slot = Math.Sin(t) * 0.5 + Math.Sin(t * 2.71 + 1.3) * 0.3 + Math.Sin(t * 7.9 + 0.4) * 0.2;
        // The sines sum to at most 1, and anything above 0.55 drops to 0.15. Otherwise the level
        // runs from 0.5 (a sum of -1) to about 0.89 just under the threshold.
        return slot > 0.55 ? 0.15f : 0.75f + 0.25f * (float)slot;
    }

    // ------------------------------------------------------ emissive strips

    /// <summary>(mesh, surface, original material), so the overrides can be restored on exit.</summary>
    private readonly List<(MeshInstance3D Mesh, int Surface, Material Original)> _emissive = new();
    /// <summary>One per original material: emission colour from the room's tint, brightness from the
    /// tint's alpha (or the room's warm factor for warm strips).</summary>
    private readonly Dictionary<Material, ShaderMaterial> _stripMats = new();
    /// <summary>
    /// Rooms with no state yet show their strips unchanged, since a white tint keeps the original
    /// hue and a warm factor of 1 keeps full brightness. Rooms at index 128 and beyond always stay
    /// this way.
    /// </summary>
    private readonly Color[] _tints = Enumerable.Repeat(Colors.White, MaxTintRooms).ToArray();
    private readonly float[] _warm = Enumerable.Repeat(1f, MaxTintRooms).ToArray();
    private bool _tintDirty = true;
    private Node3D _frame;

    /// <summary>
    /// This must equal the array length in the strip shader, and it stays below 255 so an index
    /// plus one fits the R8 room map.
    /// </summary>
    public const int MaxTintRooms = 128;

    public int EmissiveSurfaces => _emissive.Count;

    /// <summary>The colour a room's strips show right now (white outside rooms / unassigned).</summary>
    public Color StripTintOf(int slot)
    {
        var i = _rooms.FindIndex(r => r.Slot == slot);
        return i < 0 || i >= MaxTintRooms ? Colors.White : _tints[i];
    }

    // The strips: the room is looked up per pixel in a room-id map built once here; tint and brightness
    // come from the per-room arrays.
    private static Shader _stripShader;
    private static Shader StripShader => _stripShader ??= new Shader
    {
        Code = """
            shader_type spatial;
            render_mode cull_disabled;
            uniform vec4 albedo : source_color = vec4(0.3);
            uniform vec4 emission : source_color = vec4(1.0);
            uniform float emission_energy = 3.0;
            uniform float roughness = 0.4;
            uniform bool warm_kind = false;
            uniform sampler2D room_map : filter_nearest;
            uniform ivec3 grid_min;
            uniform ivec3 grid_size = ivec3(1);
            uniform float cell_size = 2.5;
            uniform mat4 to_ship;
            uniform vec4 room_tint[128];
            uniform float room_warm[128];
            varying vec3 ship_pos;
            varying vec3 ship_nrm;
            void vertex() {
            	vec4 w = MODEL_MATRIX * vec4(VERTEX, 1.0);
            	ship_pos = (to_ship * w).xyz;
            	ship_nrm = normalize(mat3(to_ship) * (MODEL_NORMAL_MATRIX * NORMAL));
            }
            int room_at(vec3 p) {
            	ivec3 c = ivec3(floor(p / cell_size)) - grid_min;
            	if (any(lessThan(c, ivec3(0))) || any(greaterThanEqual(c, grid_size))) { return -1; }
            	return int(round(texelFetch(room_map, ivec2(c.x, c.y * grid_size.z + c.z), 0).r * 255.0)) - 1;
            }
            void fragment() {
            	// strips sit on room surfaces (cell borders): look a little into the room along the normal, then the other side
            	int r = room_at(ship_pos + ship_nrm * 0.12);
            	if (r < 0) { r = room_at(ship_pos - ship_nrm * 0.12); }
            	vec3 tint = vec3(1.0);
            	float k = 1.0;
            	if (r >= 0) {
            		if (warm_kind) { k = room_warm[r]; }
            		else { tint = room_tint[r].rgb; k = room_tint[r].a; }
            	}
            	// a state colour replaces the strip's own hue at its brightness (blue accents turn amber/red, not green)
            	vec3 e = emission.rgb;
            	bool keep = all(greaterThan(tint, vec3(0.99)));
            	vec3 col = keep ? e : max(e.r, max(e.g, e.b)) * tint;
            	ALBEDO = keep ? albedo.rgb : albedo.rgb * 0.4 + col * 0.15;
            	ROUGHNESS = roughness;
            	EMISSION = col * emission_energy * k;
            }
            """,
    };

    private void BuildEmissive(ShipGrid grid)
    {
        if (_emissive.Count == 0 || _rooms.Count == 0) return;
        var mn = new Int3(int.MaxValue, int.MaxValue, int.MaxValue);
        var mx = new Int3(int.MinValue, int.MinValue, int.MinValue);
        foreach (var m in grid.Modules.Values)
            foreach (var c in m.Cells)
            {
                mn = new Int3(Math.Min(mn.X, c.X), Math.Min(mn.Y, c.Y), Math.Min(mn.Z, c.Z));
                mx = new Int3(Math.Max(mx.X, c.X), Math.Max(mx.Y, c.Y), Math.Max(mx.Z, c.Z));
            }
        // One pixel per cell in an (X, Y*Z) 2D texture, value = (room index + 1)/255.
        var grid3 = new Int3(mx.X - mn.X + 1, mx.Y - mn.Y + 1, mx.Z - mn.Z + 1);
        // A 4 x 2 x 3 grid makes a 4 x 6 image, and relative cell (1, 1, 2) is pixel (1, 5). Room
        // index 2 is written as 3/255, which the shader rounds back to 3 and lowers to 2; an
        // untouched pixel is 0 and reads as no room.
        var img = Image.CreateEmpty(grid3.X, grid3.Y * grid3.Z, false, Image.Format.R8);
        // The index into _rooms here is the same index SetRoomTint and StripTintOf use for the
        // tint arrays.
        for (var i = 0; i < _rooms.Count && i < MaxTintRooms; i++)
            // Cells are the modules that are ACTUALLY here (upgrade packs change them), not _rooms'
            // build-time list — which would stamp the base footprint onto whatever ended up here.
            foreach (var c in grid.Modules.TryGetValue(_rooms[i].Slot, out var pm) ? pm.Cells : (IReadOnlyList<Int3>)_rooms[i].Cells)
            {
                var p = new Int3(c.X - mn.X, c.Y - mn.Y, c.Z - mn.Z);
                img.SetPixel(p.X, p.Y * grid3.Z + p.Z, new Color((i + 1) / 255f, 0, 0));
            }
        var map = ImageTexture.CreateFromImage(img);

        foreach (var (mesh, surface, original) in _emissive)
        {
            // There is one shader material per source material, shared by every surface that used
            // it.
            if (!_stripMats.TryGetValue(original, out var mat))
            {
                var bm = original as BaseMaterial3D;
                mat = new ShaderMaterial
                {
                    Shader = StripShader,
                    ResourceName = original.ResourceName + "_room",
                };
                mat.SetShaderParameter("albedo", bm?.AlbedoColor ?? new Color(0.3f, 0.3f, 0.3f));
                mat.SetShaderParameter("emission", bm?.Emission ?? Colors.White);
                mat.SetShaderParameter("emission_energy", bm?.EmissionEnergyMultiplier ?? 3f);
                mat.SetShaderParameter("roughness", bm?.Roughness ?? 0.4f);
                mat.SetShaderParameter("warm_kind", EmissiveKind(original.ResourceName) == 2);
                mat.SetShaderParameter("room_map", map);
                mat.SetShaderParameter("grid_min", new Vector3I(mn.X, mn.Y, mn.Z));
                mat.SetShaderParameter("grid_size", new Vector3I(grid3.X, grid3.Y, grid3.Z));
                // This matches the 2.5 m cells boxed in Build.
                mat.SetShaderParameter("cell_size", 2.5f);
                _stripMats[original] = mat;
            }
            // Remember what was there (a freshly-created resource when unset: restoring it still
            // uninstalls the override) and stamp only the surface.
            mesh.SetMeta($"ilight_prev_{surface}", mesh.GetSurfaceOverrideMaterial(surface) ?? new Resource());
            mesh.SetSurfaceOverrideMaterial(surface, mat);
        }
    }

    /// <summary>
    /// CoveBlue must be tested before Cove, which is its prefix. Kind 2 marks warm strips, and -1
    /// leaves the surface alone.
    /// </summary>
    private static int EmissiveKind(string name) => name.StartsWith("FR_Emit_CoveBlue", StringComparison.Ordinal) ? 1
        : name.StartsWith("FR_Emit_Cove", StringComparison.Ordinal) ? 0
        : name.StartsWith("FR_Emit_Warm", StringComparison.Ordinal) ? 2
        : name.StartsWith("FR_Emit_White", StringComparison.Ordinal) ? 3
        : -1;

    /// <summary>Every frame: ship-local transform for the strips' room lookup (cheap, one matrix),
    /// and the per-room tint arrays when a state changed.</summary>
    private void UpdateEmissive()
    {
        // There is nothing to drive when no strip was found or the ship had no rooms.
        if (_stripMats.Count == 0) return;
        _frame ??= GetParent<Node3D>();
        // This is sent every frame so the lookup follows the ship as it moves. The tint arrays go
        // out only after a change, and the first call always sends them.
        var to = new Projection(_frame.GlobalTransform.AffineInverse());
        foreach (var mat in _stripMats.Values)
        {
            mat.SetShaderParameter("to_ship", to);
            if (!_tintDirty) continue;
            mat.SetShaderParameter("room_tint", _tints);
            mat.SetShaderParameter("room_warm", _warm);
        }
        _tintDirty = false;
    }

    /// <summary>Stores a room's strip tint and warm factor; marks the arrays dirty when they change.</summary>
    private void SetRoomTint(Room r, Color tint, float warm)
    {
        var i = _rooms.IndexOf(r);
        if (i < 0 || i >= MaxTintRooms) return;
        // Unchanged values leave the dirty flag alone, so the arrays upload only on a real change.
        if (_tints[i].IsEqualApprox(tint) && Mathf.IsEqualApprox(_warm[i], warm)) return;
        _tints[i] = tint; _warm[i] = warm; _tintDirty = true;
    }

    private void RestoreEmissive()
    {
        foreach (var (mesh, surface, _) in _emissive)
            if (GodotObject.IsInstanceValid(mesh))
            {
                if (mesh.HasMeta($"ilight_prev_{surface}"))
                {
                    var prev = mesh.GetMeta($"ilight_prev_{surface}");
                    // Still ours? (an upgrade install re-bakes the module's materials)
                    if (mesh.GetSurfaceOverrideMaterial(surface) is ShaderMaterial sm && _stripMats.ContainsValue(sm))
                        mesh.SetSurfaceOverrideMaterial(surface, prev.AsGodotObject() as Material);
                    mesh.RemoveMeta($"ilight_prev_{surface}");
                }
            }
        _emissive.Clear();
    }

    /// <summary>A room's lamp style from the blueprint's room light spec, or null when the ship says
    /// nothing about it.</summary>
    public (Color Color, float Energy)? StyleOf(int slot)
        => _style.TryGetValue(slot, out var s) ? (s.Color, s.Energy) : ((Color, float)?)null;
    private readonly Dictionary<int, (Color Color, float Energy, bool Fill)> _style = new();

    /// <summary>Picks up the room styles from the visual's blueprint when it has one; other callers
    /// supply theirs via ApplyRoomStyles.</summary>
    private void AttachRoomStyles(Node3D visual, ShipGrid grid)
    {
        if (visual is ShipVisual { Blueprint: { } bp }) ApplyRoomStyles(bp, grid);
    }

    public void ApplyRoomStyles(Blueprint bp, ShipGrid grid)
    {
        // Rooms whose spec is missing or whose colour does not parse get no entry, so StyleOf
        // returns null for them.
        _style.Clear();
        foreach (var r in _rooms)
            if (RoomDecor.LightOf(bp, grid.Rooms, r.Cells[0]) is { } spec
                && RoomDecor.ParseColor(spec.Color) is { } rgb)
            {
                var color = new Color(rgb.Item1, rgb.Item2, rgb.Item3);
                // The standard fill colour, or any colour with every channel above 0.97, counts as
                // fill.
                var fill = color.IsEqualApprox(FillColor) || (color.R > 0.97f && color.G > 0.97f && color.B > 0.97f);
                _style[r.Slot] = (color, spec.Energy, fill);
            }
    }
}
